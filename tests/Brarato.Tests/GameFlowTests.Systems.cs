using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Brarato.Core.Security;
using Xunit;

namespace Brarato.Tests;

public class GameFlowSystemsTests
{
    [Fact]
    public void FixtureFlowWritesAManifestAndJoinTokensTheRaidServerAccepts()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "BraratoGame.dll");
        string? content = null;
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null && content == null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "004_BraratoGame", "content", "modules.json")))
                content = Path.Combine(d.FullName, "004_BraratoGame", "content");
        var data = Directory.CreateTempSubdirectory("brarato-fixture-");
        var outDir = Path.Combine(data.FullName, "out");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--test", "fixture", "--out", outDir, "--minutes", "5" }) psi.ArgumentList.Add(a);
        psi.Environment["BRARATO_CONTENT_DIR"] = content;
        psi.Environment["XDG_DATA_HOME"] = data.FullName;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        try
        {
            Assert.True(output.Contains("TESTS DONE: 1/1 passed"), output + err.Result);
            Assert.Equal(0, p.ExitCode);
            var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(outDir, "manifest.json")))!;
            var raid = Guid.Parse(manifest["raidId"]!.GetValue<string>());
            Assert.Equal(2, manifest["ships"]!.AsArray().Count);
            var token = File.ReadAllText(Path.Combine(outDir, "token_p1.txt"));
            Assert.Equal(JoinTokenError.None, JoinToken.TryRead(token, Encoding.UTF8.GetBytes("test-raid-ticket-secret"), DateTimeOffset.UtcNow, out var claims));
            Assert.Equal(raid, claims!.RaidId);
        }
        finally { data.Delete(true); }
    }
}
