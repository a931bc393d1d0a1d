/*
 * Runs three of the game's own test flows in a child process. Each run gets its own temporary data
 * folder and the API host's content folder. The run must print a summary, contain no failed line,
 * and exit with code zero.
 */
using System.Diagnostics;
using Xunit;

namespace Brarato.Tests;

public class GameFlowTests
{
    [Theory]
    [InlineData("world")]
    [InlineData("bases")]
    [InlineData("gunnery")]
    public void TestFlowRunsThroughTheProgramStart(string flow)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "BraratoGame.dll");
        var data = Directory.CreateTempSubdirectory("brarato-" + flow + "-");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--test", flow }) psi.ArgumentList.Add(a);
        // Points the child at the same content folder the API host loads.
        psi.Environment["BRARATO_CONTENT_DIR"] = Brarato.GameApi.GameApiHost.ContentDir();
        psi.Environment["XDG_DATA_HOME"] = data.FullName;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        data.Delete(true);
        // Any line containing ": FAIL" fails the run, even when the summary is printed.
        Assert.True(output.Contains("TESTS DONE:") && !output.Contains(": FAIL"), output + err.Result);
        Assert.Equal(0, p.ExitCode);
    }
}
