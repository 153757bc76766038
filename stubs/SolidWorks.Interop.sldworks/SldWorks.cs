// Stand-in for the SolidWorks application: it reads the STEP file it is given (topology and
// vertices; no curve or surface geometry) and computes every answer from it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SolidWorks.Interop.sldworks
{
    /// <summary>The application that the ProgID creates.</summary>
    [ProgId("SldWorks.Application")]
    public class SldWorks : ISldWorks
    {
        readonly Dictionary<int, bool> toggles = new Dictionary<int, bool>();
        readonly Dictionary<string, Doc> docs = new Dictionary<string, Doc>();

        public bool Visible { get; set; }

        public string RevisionNumber() => "stand-in 1.0";

        public void SetUserPreferenceToggle(int preference, bool on) => toggles[preference] = on;

        /// <summary>errors: 2 file not found, 1 not ISO-10303-21 text.</summary>
        public IModelDoc2 LoadFile4(string path, string arguments, object importData, ref int errors)
        {
            path = Path.GetFullPath(path);
            if (docs.TryGetValue(path, out Doc open)) return open;
            if (!File.Exists(path)) { errors = 2; return null; }
            string text = File.ReadAllText(path);
            if (!text.TrimStart().StartsWith("ISO-10303-21;")) { errors = 1; return null; }
            // Entities by #id, white space dropped; a quoted string may hold a ';'.
            var e = new Dictionary<int, string>();
            foreach (Match m in Regex.Matches(text.Substring(Math.Max(0, text.IndexOf("DATA;"))),
                @"#(\d+)\s*=((?:'[^']*'|[^;'])*);"))
                e[int.Parse(m.Groups[1].Value)] = Regex.Replace(m.Groups[2].Value, @"\s", "");
            bool assembly = e.Values.Any(t => t.StartsWith("NEXT_ASSEMBLY_USAGE_OCCURRENCE("));
            return docs[path] = assembly ? new Doc(path, e) : new Part(path, e);
        }

        public void CloseDoc(string title)
        {
            foreach (string k in docs.Keys.Where(k => docs[k].GetTitle() == title).ToList()) docs.Remove(k);
        }

        public void ExitApp() => docs.Clear();
    }

    /// <summary>A document opened from a STEP file: an assembly, or a part.</summary>
    public class Doc : IModelDoc2, IModelDocExtension
    {
        readonly string title;
        /// <summary>Metres per length unit of the file.</summary>
        readonly double unit;
        protected readonly List<Body> bodies = new List<Body>();

        internal Doc(string path, Dictionary<int, string> e)
        {
            title = Path.GetFileName(path);
            unit = e.Values.Any(t => t.Contains("SI_UNIT(.MILLI.,.METRE.)")) ? 1e-3 : 1;
            string Name(int id) => e.TryGetValue(id, out string t) ? t.Substring(0, Math.Max(0, t.IndexOf('('))) : "";
            bool Forward(int id) => !e[id].EndsWith(".F.)");
            int[] Refs(int id, params string[] names) => Regex.Matches(e[id], @"#(\d+)")
                .Select(m => int.Parse(m.Groups[1].Value)).Where(r => names.Contains(Name(r))).ToArray();
            double[] Point(int vertex)
            {
                string t = e[Refs(vertex, "CARTESIAN_POINT")[0]];
                int i = t.LastIndexOf('(') + 1;
                return t.Substring(i, t.IndexOf(')', i) - i).Split(',')
                    .Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            }
            // A loop as its oriented edges (start vertex, end vertex, edge curve), in loop order.
            List<(int S, int E, int Id)> Loop(int bound)
            {
                List<(int S, int E, int Id)> l = Refs(bound, "EDGE_LOOP").SelectMany(x => Refs(x, "ORIENTED_EDGE")).Select(o =>
                {
                    int c = Refs(o, "EDGE_CURVE")[0];
                    int[] v = Refs(c, "VERTEX_POINT");
                    return Forward(o) ? (v[0], v[1], c) : (v[1], v[0], c);
                }).ToList();
                if (!Forward(bound)) l = l.Select(x => (x.E, x.S, x.Id)).Reverse().ToList();
                return l;
            }
            foreach (int b in e.Keys.Where(k => Name(k) == "MANIFOLD_SOLID_BREP"))
                bodies.Add(new Body(Refs(b, "CLOSED_SHELL").SelectMany(s => Refs(s, "ADVANCED_FACE"))
                    .Select(f => new Face(Refs(f, "FACE_OUTER_BOUND", "FACE_BOUND").Select(Loop).ToList(), Point))
                    .ToList()));
        }

        public string GetTitle() => title;

        int IModelDoc2.GetType() => this is IPartDoc ? 1 : 2;

        public IModelDocExtension Extension => this;

        public object CreateMassProperty2() => new MassProperty(bodies, unit);
    }

    public class Part : Doc, IPartDoc
    {
        internal Part(string path, Dictionary<int, string> e) : base(path, e) { }

        public object GetBodies2(int bodyType, bool visibleOnly) => bodies.Count == 0 ? null : bodies.ToArray<object>();
    }

    /// <summary>A solid; Diagnose counts as gaps the edges that only one of its faces uses.</summary>
    public class Body : IBody2, IDiagnoseResult
    {
        internal readonly List<Face> Faces;

        internal Body(List<Face> faces) { Faces = faces; }

        static IEnumerable<int> Edges(Face f) => f.Loops.SelectMany(l => l.Select(x => x.Id)).Distinct();

        public int GetFaceCount() => Faces.Count;

        public int GetEdgeCount() => Faces.SelectMany(Edges).Distinct().Count();

        public object GetFaces() => Faces.ToArray<object>();

        public IDiagnoseResult Diagnose() => this;

        public int GetGapsCount() => Faces.SelectMany(Edges).GroupBy(x => x).Count(g => g.Count() == 1);
    }

    public class Face : IFace2
    {
        internal readonly List<List<(int S, int E, int Id)>> Loops;
        /// <summary>Area vector of the loops' polygons, and a vertex of the face.</summary>
        internal readonly double[] A = new double[3], V = new double[3];

        internal Face(List<List<(int S, int E, int Id)>> loops, Func<int, double[]> point)
        {
            Loops = loops;
            foreach (var l in loops)
            {
                double[][] p = l.Select(x => point(x.S)).ToArray();
                for (int i = 0; i < p.Length; i++)
                {
                    double[] a = p[i], b = p[(i + 1) % p.Length];
                    for (int k = 0; k < 3; k++)
                        A[k] += (a[(k + 1) % 3] * b[(k + 2) % 3] - a[(k + 2) % 3] * b[(k + 1) % 3]) / 2;
                }
                if (p.Length > 0) V = p[0];
            }
        }

        /// <summary>Null when every loop closes, else a fault per loop that doesn't.</summary>
        public object Check
        {
            get
            {
                int n = Loops.Count(l => l.Where((x, i) => x.S != l[(i + l.Count - 1) % l.Count].E).Any());
                return n == 0 ? null : new Fault(n);
            }
        }
    }

    public class Fault : IFaultEntity
    {
        /// <summary>The error code of each fault: 1, a loop that does not close.</summary>
        readonly int[] codes;

        internal Fault(int count) { codes = Enumerable.Repeat(1, count).ToArray(); }

        public int Count => codes.Length;

        [IndexerName("ErrorCode")]
        public int this[int index] => codes[index];
    }

    /// <summary>Σ |A| and |⅓ Σ A · v| over the faces: exact for solids with planar faces.</summary>
    public class MassProperty : IMassProperty2
    {
        readonly List<Body> bodies;
        readonly double unit;

        internal MassProperty(List<Body> bodies, double unit) { this.bodies = bodies; this.unit = unit; }

        public bool UseSystemUnits { get; set; }

        double Scale => UseSystemUnits ? unit : 1;

        IEnumerable<Face> Faces => bodies.SelectMany(b => b.Faces);

        static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

        public double Volume => Math.Abs(Faces.Sum(f => Dot(f.A, f.V)) / 3) * Math.Pow(Scale, 3);

        public double SurfaceArea => Faces.Sum(f => Math.Sqrt(Dot(f.A, f.A))) * Scale * Scale;
    }
}
