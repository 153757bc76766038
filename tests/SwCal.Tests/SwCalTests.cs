/*
 * Checks the SwCal console program end to end by launching it through the dotnet host from the
 * test output folder, keeping only its stderr log and exit code, and matching log lines with
 * regular expressions. Cube tests write an edited copy of cube.step to a temp file, so each change
 * to the STEP text maps to an expected line in the log. The program makes two passes, with
 * 3DInterconnect on and then off, so most checks demand each pattern exactly twice.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Runs the built program as its users do, `dotnet SwCal.dll ARGS`, and reads its
/// stderr and exit code.</summary>
public class SwCalTests
{
    /// <summary>
    /// Also the working directory of every run, so relative names such as SwCal.dll and
    /// missing.step resolve here.
    /// </summary>
    static readonly string Dir = AppContext.BaseDirectory;

    static (int Code, string Err) Run(string args)
    {
        var p = Process.Start(new ProcessStartInfo("dotnet", args)
        {
            WorkingDirectory = Dir,
            RedirectStandardError = true,
        });
        // Reading stderr to its end before waiting keeps a full pipe from blocking the child;
        // stdout is not redirected.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, err);
    }

    /// <summary>Loads the cube's text, changed as given, and returns the log of a run that ended 0.</summary>
    static string RunCube(string from = "", string to = "")
    {
        string f = Path.GetTempFileName();
        string cube = File.ReadAllText(Dir + "cube.step");
        // String.Replace throws on an empty search string, so an empty from means the unedited
        // cube.
        File.WriteAllText(f, from == "" ? cube : cube.Replace(from, to));
        var (code, err) = Run("SwCal.dll " + f);
        Assert.Equal(0, code);
        Assert.EndsWith("[cal] done\n", err);
        return err;
    }

    /// <summary>Asserts that the log holds the pattern once in each pass.</summary>
    static void InBothPasses(string err, string pattern) => Assert.Equal(2, Regex.Matches(err, pattern).Count);

    [Fact]
    public void NoArgumentPrintsUsage()
    {
        var (code, err) = Run("SwCal.dll");
        Assert.Equal(1, code);
        Assert.Contains("usage: SwCal <step-file>", err);
    }

    [Fact]
    public void ScanRunsThenCreateFailsWithoutStartupHook()
    {
        // Renaming the STARTUP_HOOKS key in a copied config drops the startup hook from the run.
        File.WriteAllText(Dir + "nohook.json",
            File.ReadAllText(Dir + "SwCal.runtimeconfig.json").Replace("STARTUP_HOOKS", "UNUSED"));
        // dotnet exec --runtimeconfig makes the run use the copied config.
        var (code, err) = Run("exec --runtimeconfig nohook.json SwCal.dll missing.step");
        Assert.Equal(2, code);
        Assert.Contains("[cal] == IDiagnoseResult ==\n[cal]   Int32 GetGapsCount()", err);
        Assert.Contains("[cal] create fail", err);
    }

    [Fact]
    public void CubeLoadsAndMeasuresInBothPasses()
    {
        string err = RunCube();
        // The ready line with its timing and revision must come before the ON pass header, which
        // must come before the OFF one.
        Assert.Matches(@"ready @\d+ms rev=.+\n.+3DInterconnect=ON ===\n(.+\n)+.+3DInterconnect=OFF ===\n", err);
        // Here . does not match a newline, so these lines must be consecutive.
        InBothPasses(err, @"LoadFile4 -> doc=True err=0\n.*title=.* type=1\n.*bodies=1\n.*body: faces=6 edges=12");
        InBothPasses(err, "TOTAL faces=6 edges=12 gaps=0 checkBad=0");
        var mass = Regex.Matches(err, @"mm3=(\S+) mm2=(\S+)");
        Assert.Equal(2, mass.Count);
        foreach (Match m in mass)
        {
            // A 10 mm cube gives 10³ = 1000 mm³ and 6 × 10² = 600 mm²; rounding to six places
            // absorbs floating-point noise.
            Assert.Equal(1000, Math.Round(double.Parse(m.Groups[1].Value), 6));
            Assert.Equal(600, Math.Round(double.Parse(m.Groups[2].Value), 6));
        }
    }

    [Fact]
    public void MissingFileFailsBothPasses()
    {
        var (code, err) = Run("SwCal.dll missing.step");
        // A failed load is only logged, so the run still exits 0.
        Assert.Equal(0, code);
        InBothPasses(err, "LoadFile4 -> doc=False err=2");
    }

    /// <summary>
    /// Each row gives a text edit and the patterns it must produce, e.g. flipping edge #41's flag
    /// from .T. to .F. must give one face fault.
    /// </summary>
    [Theory]
    [InlineData("ISO-10303-21;", "", "doc=False err=1")]
    [InlineData(",#96)", ")", "body: faces=5 edges=12", "Diagnose gaps=4")]
    [InlineData("#41=ORIENTED_EDGE('',*,*,#25,.T.)", "#41=ORIENTED_EDGE('',*,*,#25,.F.)", "face Check -> faultCount=1 \\[0\\]=1")]
    [InlineData("MANIFOLD_SOLID_BREP", "NEXT_ASSEMBLY_USAGE_OCCURRENCE", "type=2\n.*\\(not a part doc\\)")]
    [InlineData("MANIFOLD_SOLID_BREP", "BREP_WITH_VOIDS", "bodies=0\n")]
    public void CubeVariantsAreReportedInBothPasses(string from, string to, params string[] patterns)
    {
        string err = RunCube(from, to);
        foreach (string p in patterns) InBothPasses(err, p);
    }
}
