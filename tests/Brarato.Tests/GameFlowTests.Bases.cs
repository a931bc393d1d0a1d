using System.Diagnostics;
using Xunit;

namespace Brarato.Tests;

public class GameFlowBasesTests
{
    [Theory]
    [InlineData("bases", "5/5")]
    [InlineData("gunnery", "9/9")]
    public void BaseAndGunneryFlowsPassThroughTheProgramStart(string flow, string count)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "BraratoGame.dll");
        string? content = null;
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null && content == null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "004_BraratoGame", "content", "modules.json")))
                content = Path.Combine(d.FullName, "004_BraratoGame", "content");
        var data = Directory.CreateTempSubdirectory("brarato-" + flow + "-");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--test", flow }) psi.ArgumentList.Add(a);
        psi.Environment["BRARATO_CONTENT_DIR"] = content;
        psi.Environment["XDG_DATA_HOME"] = data.FullName;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        data.Delete(true);
        Assert.True(output.Contains("TESTS DONE: " + count + " passed"), output + err.Result);
        Assert.Equal(0, p.ExitCode);
    }
}
