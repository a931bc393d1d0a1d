/*
 * Tests that start the game build as a child process and one that runs the flight model directly.
 * The fixture flow writes a manifest and join tokens to a temporary folder. The test then checks
 * the ship count and verifies the player-one token against the raid id in the manifest. The flight
 * test adds an off-centre module to a starter ship, flies it forward for six seconds, and requires
 * the turn rate to stay near zero.
 */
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
        // Walks up from the test output folder until one holds
        // 004_BraratoGame/content/modules.json. If none is found, content stays null.
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null && content == null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "004_BraratoGame", "content", "modules.json")))
                content = Path.Combine(d.FullName, "004_BraratoGame", "content");
        var data = Directory.CreateTempSubdirectory("brarato-fixture-");
        var outDir = Path.Combine(data.FullName, "out");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Asks the game to run its fixture flow, write its files to outDir, and use a value of 5
        // for --minutes.
        foreach (var a in new[] { dll, "--test", "fixture", "--out", outDir, "--minutes", "5" }) psi.ArgumentList.Add(a);
        psi.Environment["BRARATO_CONTENT_DIR"] = content;
        psi.Environment["XDG_DATA_HOME"] = data.FullName;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        // Waits at most 120 s. If the wait times out, the assert throws before the try, so the
        // finally cleanup is skipped.
        Assert.True(p.WaitForExit(120_000));
        try
        {
            // Exactly one test must have run and passed, not just any summary line.
            Assert.True(output.Contains("TESTS DONE: 1/1 passed"), output + err.Result);
            Assert.Equal(0, p.ExitCode);
            var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(outDir, "manifest.json")))!;
            var raid = Guid.Parse(manifest["raidId"]!.GetValue<string>());
            // The manifest lists two ships.
            Assert.Equal(2, manifest["ships"]!.AsArray().Count);
            var token = File.ReadAllText(Path.Combine(outDir, "token_p1.txt"));
            // The player-one token must verify under the same secret at the current time, and its
            // raid must match the manifest's raid.
            Assert.Equal(JoinTokenError.None, JoinToken.TryRead(token, Encoding.UTF8.GetBytes("test-raid-ticket-secret"), DateTimeOffset.UtcNow, out var claims));
            Assert.Equal(raid, claims!.RaidId);
        }
        finally { data.Delete(true); }
    }
}

public class FlightAllocatorTests
{
    [Fact]
    public void DecoupledForwardBurnWithThrustOffTheBalancePointDoesNotSpinTheShip()
    {
        var content = Brarato.Core.Content.GameContent.Load(Brarato.GameApi.GameApiHost.ContentDir());
        // Cloned so that adding a module does not change the loaded content's blueprint.
        var bp = content.Blueprints["starter_fighter_dart"].Blueprint.Clone();
        var hull = Brarato.Core.Ships.ShipValidator.Validate(bp, content.Modules).Stats;
        // A heavy bay hung under one corner puts the balance point well off the engines' line.
        bp.Add("hangar_bay_l", Enumerable.Range(hull.BoundsMin.X - 4, 5).SelectMany(x => Enumerable.Range(hull.BoundsMin.Z - 4, 5)
            .Select(z => new Brarato.Core.Int3(x, hull.BoundsMin.Y - 2, z))).First(at =>
            {
                var trial = bp.Clone(); trial.Add("hangar_bay_l", at, 0);
                var r = Brarato.Core.Ships.ShipValidator.Validate(trial, content.Modules);
                return !r.Has("overlap") && !r.Has("disconnected");
            }), 0);
        // Stats are recomputed so that mass and balance include the added bay.
        var stats = Brarato.Core.Ships.ShipValidator.Validate(bp, content.Modules).Stats;
        var state = new Brarato.Core.Flight.FlightState { Orientation = System.Numerics.Quaternion.Identity };
        var input = new Brarato.Core.Flight.FlightInput { Translate = new System.Numerics.Vector3(0, 0, -1) };
        float spin = 0;
        // 360 steps of 1/60 s is six seconds of forward thrust with dampers on.
        for (int i = 0; i < 360; i++)
        {
            Brarato.Core.Flight.FlightModel.Step(ref state, in input, stats, Brarato.Core.Flight.FlightAssist.Dampers, 1f / 60f,
                Brarato.Core.Flight.FlightTuning.Default, 1f, out _);
            // The peak rate is kept, not the final one, so a spin that builds and then settles
            // still fails.
            spin = MathF.Max(spin, state.AngularVelocity.Length());
        }
        // Speed above 1 m/s shows the burn actually moved the ship while spin stayed under 0.05
        // rad/s.
        Assert.True(spin < 0.05f && state.LinearVelocity.Length() > 1f, $"spin {spin} rad/s, speed {state.LinearVelocity.Length()} m/s");
    }
}
