using System;
using System.Reflection;
using System.Threading;
using SolidWorks.Interop.sldworks;

/// <summary>
/// SwCal: drive ONE SolidWorks session so we can (a) toggle the 3DInterconnect user
/// preference, (b) LoadFile4 a probe STEP, and (c) measure the imported solid
/// (volume/area + face/edge count) for each setting.
///
/// It writes its evidence to stderr. Running this SWAPS THE USER'S USER-PREFERENCE FLAG
/// and SPAWNS A SOLIDWORKS SESSION.
/// </summary>
internal class SwCal
{
    /// <summary>
    /// COM automation of the application needs a single-threaded apartment, so this attribute must
    /// stay on Main.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: SwCal <step-file>"); return 1; }
        string path = args[0];

        ScanImportTypes();

        ISldWorks app = null;
        try
        {
            // An unregistered ProgID gives a null type here; CreateInstance then throws, and the
            // catch reports it and exits with code 2.
            Type t = Type.GetTypeFromProgID("SldWorks.Application");
            app = (ISldWorks)Activator.CreateInstance(t);
        }
        catch (Exception e) { Console.Error.WriteLine("[cal] create fail: " + e.Message); return 2; }

        app.Visible = true;
        WaitReady(app);

        // The ON pass runs before the OFF pass, so the preference is always left OFF when the
        // program ends, whatever it was before.
        foreach (bool want in new[] { true, false })
        {
            // A failed toggle is only logged and the load still runs, so that pass may reflect the
            // previous setting.
            try { app.SetUserPreferenceToggle(691 /*swImp_Use3DInterconnect*/, want); }
            catch (Exception e) { Console.Error.WriteLine("[cal] toggle threw: " + e.Message); }

            Console.Error.WriteLine("[cal] === 3DInterconnect=" + (want ? "ON" : "OFF") + " ===");
            int err = 0;
            IModelDoc2 doc = null;
            try
            {
                doc = app.LoadFile4(path, "", null, ref err);
                Console.Error.WriteLine("[cal] LoadFile4 -> doc=" + (doc != null) + " err=" + err);
                if (doc != null) Probe(doc);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[cal] LoadFile4 threw: " + e.GetType().Name + ": " + e.Message);
            }
            if (doc != null)
            {
                // The document is closed by title so the next pass does not meet the same file
                // still open.
                try { app.CloseDoc(doc.GetTitle()); } catch { }
            }
        }
        Console.Error.WriteLine("[cal] done");
        // The exit code is 0 even when every load failed; only the usage error (1) and the create
        // failure (2) differ.
        try { app.ExitApp(); } catch { }
        return 0;
    }

    /// <summary>Dump what matters: body count, face/edge counts, and any solid-check fault.</summary>
    static void Probe(IModelDoc2 doc)
    {
        Console.Error.WriteLine("[cal]   title=" + doc.GetTitle() + " type=" + doc.GetType());

        IPartDoc part = doc as IPartDoc;
        if (part == null)
        {
            Console.Error.WriteLine("[cal]   (not a part doc)");
            return;
        }
        object[] bodies = null;
        // If this throws, the probe ends early and no mass properties are logged for the document.
        try { bodies = (object[])part.GetBodies2(-1, true); }
        catch (Exception e) { Console.Error.WriteLine("[cal]   GetBodies2 threw: " + e.Message); return; }

        int nb = bodies == null ? 0 : bodies.Length;
        Console.Error.WriteLine("[cal]   bodies=" + nb);
        // A null result is logged as zero bodies and stops here.
        if (bodies == null) return;

        int totalFaces = 0, totalEdges = 0, gaps = 0, checkBad = 0;
        foreach (object o in bodies)
        {
            IBody2 b = (IBody2)o;
            totalFaces += b.GetFaceCount();
            totalEdges += b.GetEdgeCount();
            Console.Error.WriteLine("[cal]   body: faces=" + b.GetFaceCount()
                + " edges=" + b.GetEdgeCount());

            // Native Diagnose: does SW itself see an unhealed stitch / gap?
            try
            {
                IDiagnoseResult dr = b.Diagnose();
                if (dr != null)
                {
                    Console.Error.WriteLine("[cal]   Diagnose gaps=" + dr.GetGapsCount());
                    gaps += dr.GetGapsCount();
                }
            }
            catch (Exception e) { Console.Error.WriteLine("[cal]   Diagnose threw: " + e.Message); }

            // Count faces whose Check reports a fault and dump the first few.
            try
            {
                object[] faces = (object[])b.GetFaces();
                if (faces != null)
                {
                    foreach (object fo in faces)
                    {
                        IFace2 f = (IFace2)fo;
                        object chk = null;
                        // A face whose Check throws is counted as having no fault.
                        try { chk = f.Check; } catch { }
                        if (chk != null)
                        {
                            // checkBad is not reset per body, so the line after this loop shows a
                            // running total, and only the first three faulty faces across all
                            // bodies are dumped.
                            checkBad++;
                            if (checkBad <= 3) Console.Error.WriteLine("[cal]   face Check -> " + DumpFault(chk));
                        }
                    }
                }
                Console.Error.WriteLine("[cal]   faces with Check!=null: " + checkBad);
            }
            catch (Exception e) { Console.Error.WriteLine("[cal]   face loop threw: " + e.Message); }
        }
        Console.Error.WriteLine("[cal]   TOTAL faces=" + totalFaces + " edges=" + totalEdges
            + " gaps=" + gaps + " checkBad=" + checkBad);

        // SW's own mass on the realized body. Force UseSystemUnits (m/kg) and convert
        // ourselves into mm for the report.
        try
        {
            IMassProperty2 m = (IMassProperty2)doc.Extension.CreateMassProperty2();
            // With system units the values are in m³ and m², so they are multiplied by 1e9 and
            // 1e6: 2e-6 m³ is reported as 2000 mm³.
            m.UseSystemUnits = true;
            Console.Error.WriteLine("[cal]   sys vol_m3=" + m.Volume + " area_m2=" + m.SurfaceArea
                + "  -> mm3=" + (m.Volume * 1e9) + " mm2=" + (m.SurfaceArea * 1e6));
        }
        catch (Exception e) { Console.Error.WriteLine("[cal]   mass threw: " + e.Message); }
    }

    /// <summary>Enumerate the fault entity's count and error codes (the codes are read
    /// via reflection).</summary>
    static string DumpFault(object chk)
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            IFaultEntity fe = (IFaultEntity)chk;
            int n = fe.Count;
            sb.Append("faultCount=" + n);
            Type ft = chk.GetType();
            // At most eight codes are dumped; an index whose read throws is silently left out of
            // the string.
            for (int i = 0; i < n && i < 8; i++)
            {
                try
                {
                    // ErrorCode is read as a property that takes the fault index as its argument.
                    object fault = ft.InvokeMember("ErrorCode", BindingFlags.GetProperty,
                        null, chk, new object[] { i });
                    sb.Append(" [" + i + "]=" + fault);
                }
                catch { }
            }
        }
        catch (Exception e) { sb.Append(" dumpFail:" + e.Message); }
        return sb.ToString();
    }

    /// <summary>List the import-related interop types and the members of the diagnose,
    /// fault and import-data interfaces, so the real API surface is in the log.</summary>
    static void ScanImportTypes()
    {
        Console.Error.WriteLine("[cal] -- import-related interop types --");
        try
        {
            foreach (Type t in typeof(ISldWorks).Assembly.GetTypes())
            {
                if (!(t.Name.Contains("Import") || t.Name.Contains("Step")
                    || t.Name.Contains("Interconnect"))) continue;
                if (t.IsEnum)
                {
                    continue;
                }
                Console.Error.WriteLine("[cal]   " + t.FullName);
            }
        }
        catch (Exception e) { Console.Error.WriteLine("[cal]   scan threw: " + e.Message); }

        // Print the members of these interfaces so the exact parameter shapes are in the
        // log, not assumed.
        string[] targets = { "IDiagnoseResult", "IFaultEntity", "IFaultEntityCollection",
            "IImportStepData", "IImport3DInterconnectData", "IImportFileData" };
        foreach (string tn in targets)
        {
            Type it = typeof(ISldWorks).Assembly.GetType("SolidWorks.Interop.sldworks." + tn);
            Console.Error.WriteLine("[cal] == " + tn + " ==" + (it == null ? " (absent)" : ""));
            if (it == null) continue;
            foreach (MethodInfo m in it.GetMethods())
            {
                // Property accessors are skipped here because the loop below lists the properties
                // themselves.
                if (m.IsSpecialName) continue;
                var ps = new System.Collections.Generic.List<string>();
                foreach (ParameterInfo p in m.GetParameters()) ps.Add(p.ParameterType.Name + " " + p.Name);
                Console.Error.WriteLine("[cal]   " + m.ReturnType.Name + " " + m.Name + "(" + String.Join(", ", ps) + ")");
            }
            foreach (PropertyInfo p in it.GetProperties())
            {
                Console.Error.WriteLine("[cal]   prop " + p.PropertyType.Name + " " + p.Name);
            }
        }
    }

    static void WaitReady(ISldWorks sw)
    {
        int t0 = Environment.TickCount;
        // 120 polls of 500 ms allow about 60 s; on timeout this returns silently and Main carries
        // on anyway.
        for (int i = 0; i < 120; i++)
        {
            Thread.Sleep(500);
            try
            {
                // A throw here is taken to mean the application is not ready yet.
                string rev = sw.RevisionNumber();
                Console.Error.WriteLine("[cal] ready @" + (Environment.TickCount - t0) + "ms rev=" + rev);
                return;
            }
            catch { }
        }
    }
}
