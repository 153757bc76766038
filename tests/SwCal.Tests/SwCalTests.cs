using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>Runs the built program as its users do, `dotnet SwCal.dll ARGS`, and reads its
/// stderr and exit code.</summary>
public class SwCalTests
{
    static (int Code, string Err) Run(string args)
    {
        var p = Process.Start(new ProcessStartInfo("dotnet", args)
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardError = true,
        });
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, err);
    }

    [Fact]
    public void NoArgumentPrintsUsage()
    {
        var (code, err) = Run("SwCal.dll");
        Assert.Equal(1, code);
        Assert.Contains("usage: SwCal <step-file>", err);
    }

    [Fact]
    public void ScanListsDiagnoseMembers()
    {
        var (_, err) = Run("SwCal.dll missing.step");
        Assert.Contains("[cal] == IDiagnoseResult ==\n[cal]   Int32 GetGapsCount()", err);
    }
}
