/*
 * Runs automated game tests inside a Godot scene and ends the process with an exit code that
 * reflects their outcome. TestRunner's Run method reads Which and starts each suite whose name
 * matches. Suites call Report, which records a result and prints a line, so the final tally counts
 * every reported check. TargetHologramTests is one such suite. It uses a caller-supplied pump
 * delegate to advance the game until a condition holds, then checks how a hologram widget reacts
 * when a target is locked and cleared.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Contracts;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Tests;

public static class TargetHologramTests
{
    /// <summary>
    /// The pump delegate takes a time budget and an optional early-exit condition; passing null
    /// just lets the budget run.
    /// </summary>
    public static async Task Run(TestRunner t, RaidClient c, RaidSim sim, Func<double, Func<bool>?, Task> pump)
    {
        // SyncBuild and the test name are set before AddChild so the node enters the tree already
        // configured.
        var holo = new TargetHologram { Name = "TargetHologramTest", Client = c, SyncBuild = true };
        t.AddChild(holo);
        await pump(0.3, null);
        // Before any lock, the hologram must be invisible and report ShownId 0.
        bool hiddenFirst = !holo.Visible && holo.ShownId == 0;

        // Picks the first range target that also exists in the client's ship table; if none match,
        // FirstOrDefault yields 0 and the report fails through target != 0.
        int target = sim.RangeTargets.Select(x => x.Id).FirstOrDefault(id => c.Ships.ContainsKey(id));
        c.SendAction(ActionKind.SetTarget, target);
        // Waits for the lock to register and for the fade to reach full.
        await pump(8.0, () => c.Own.Lock == target && holo.ShownId == target && holo.Fade >= 1f);
        // Uses a looser fade threshold (0.9) than the wait (1.0), so a wait that times out while
        // nearly faded in still counts as shown.
        bool shown = holo.Visible && holo.ShownId == target && holo.Fade > 0.9f;
        // The debug values are captured now, before clearing, so the report message shows the
        // state at show time.
        float dbgFade = holo.Fade;
        bool dbgVis = holo.Visible;
        int dbgShown = holo.ShownId;
        int meshes = holo.MeshCount, vps = holo.ViewportCount;
        var vpSize = holo.View.Size;
        // On-demand means any update mode other than Always.
        bool onDemand = holo.View.RenderTargetUpdateMode != SubViewport.UpdateMode.Always;
        var r = holo.GetRect();
        var area = holo.GetParentAreaSize();
        // top-right corner
        bool topRight = r.Position.X > area.X * 0.5f && r.Position.Y < area.Y * 0.25f;

        // Target id 0 clears the lock.
        c.SendAction(ActionKind.SetTarget, 0);
        await pump(3.0, () => c.Own.Lock == 0);
        // keep pumping beyond the fade so the hide has run
        await pump(0.6, null);
        // After clearing, the hologram must also have freed its meshes (MeshCount 0), not just
        // hidden them.
        bool hiddenAfter = !holo.Visible && holo.ShownId == 0 && holo.MeshCount == 0;

        // Expects exactly one viewport of at most 256 pixels on each axis.
        t.Report("range.target_hologram",
            hiddenFirst && target != 0 && shown && meshes > 0
            && vps == 1 && vpSize.X <= 256 && vpSize.Y <= 256 && onDemand
            && topRight && hiddenAfter,
            $"no target → hidden={hiddenFirst}; target {target}: shown={shown} (shown id {dbgShown}, visible {dbgVis}, fade {dbgFade:0.00}), "
            + $"meshes {meshes}, viewports {vps} at {vpSize}, on-demand={onDemand}, rect {r} top-right={topRight}; cleared → hidden + freed={hiddenAfter}");

        // QueueFree defers removal, so the node lingers until the frame ends.
        holo.QueueFree();
    }
}

public partial class TestRunner : Node
{
    /// <summary>
    /// Selects the suites to run; "all" runs only the groups gated on the all flag, while the rest
    /// run only when named exactly.
    /// </summary>
    public string Which { get; set; } = "all";
    readonly List<(string name, bool ok, string info)> _results = new();

    /// <summary>
    /// The returned task is discarded, so Run's own try/catch is what keeps a failing suite from
    /// going unnoticed.
    /// </summary>
    public override void _Ready() { _ = Run(); }

    /// <summary>
    /// Each call adds one entry to the tally and prints a "TEST name: PASS|FAIL info" line.
    /// </summary>
    public void Report(string name, bool ok, string info)
    {
        _results.Add((name, ok, info));
        GD.Print($"TEST {name}: {(ok ? "PASS" : "FAIL")} {info}");
    }

    /// <summary>The same report; <paramref name="ownsMesh"/> is not used.</summary>
    public void Report(string name, bool ok, string info, bool ownsMesh) => Report(name, ok, info);

    /// <summary>
    /// Prints only; warnings are not recorded and never affect the exit code.
    /// </summary>
    public void Warn(string name, string info) => GD.Print($"WARN {name}: {info}");

    async Task Run()
    {
        bool all = Which == "all";
        // an exception is reported as a failure and ends the run instead of crashing it
        try
        {
        if (Which == "fleet-gen") { FleetFixtures.Write(); Report("fleet-gen", true, $"wrote {FleetFixtures.Build().Count} fixtures to {FleetFixtures.Dir}"); }
        if (Which == "fixture")
        {
            string dir = Args.Get("--out") ?? ProjectSettings.GlobalizePath("user://fixture");
            Directory.CreateDirectory(dir);
            // The manifest length comes from --minutes and defaults to 3.
            File.WriteAllText(Path.Combine(dir, "manifest.json"), BraratoJson.Serialize(TestFixture.Manifest(Args.GetInt("--minutes", 3)), true));
            File.WriteAllText(Path.Combine(dir, "token_p1.txt"), TestFixture.Token(TestFixture.P1));
            File.WriteAllText(Path.Combine(dir, "token_p2.txt"), TestFixture.Token(TestFixture.P2));
            // token_p1b holds a second token for the same player as token_p1.
            File.WriteAllText(Path.Combine(dir, "token_p1b.txt"), TestFixture.Token(TestFixture.P1));
            Report("fixture", true, $"written to {dir} (secret {TestFixture.Secret})");
        }
        if (all || Which == "world") WorldTests.Run(this);
        if (all || Which == "interior")
        {
            InteriorTests.Run(this);
            await RoomDecorGameTests.Run(this);
            RoomLaneTests.Run(this);
            await InteriorScreensTests.Run(this);
        }
        // first-person arms
        if (all || Which == "interior" || Which == "fp_arms") await FpArmsTests.Run(this);
        // floor z-fighting
        if (all || Which == "interior" || Which == "floor_zfight") await FloorZFightTests.Run(this);
        if (all || Which == "flight") MainEngineTests.Run(this);
        if (all || Which == "sync") await new SyncTest(this).Run();
        if (all || Which == "visuals") await VisualTests.Run(this);
        if (all || Which == "hull") { await HullSkinTests.Run(this); await HullSkinTests.RunRamp(this); }
        if (Which == "parity") await ParityTest.Run(this);
        if (Which == "ui") await new UiDriverTest(this).Run();
        if (Which == "e2e") await new E2ETest(this).Run();
        // first-play economy
        if (Which == "economy" || Which == "economy_ui") await new EconomyUiTest(this).Run();
        if (Which == "e2e_abandon") await new E2EAbandonTest(this).Run();
        if (Which == "e2e_first_raid") await new E2EFirstRaidTest(this).Run();
        if (Which == "e2e_death") await new E2EDeathTest(this).Run();
        if (Which == "bases") BaseScenarios.Run(this);
        if (all || Which == "scenarios") await ScenarioTests.Run(this);
        if (Which == "range") await RangeTests.Run(this);
        if (Which == "gunnery") GunneryScenarios.Run(this);
        if (Which == "naval") NavalScenarios.Run(this);
        if (all || Which == "armor") ArmorGameTests.Run(this);
        if (all || Which == "systems")  await Tests.Systems.SystemsTests.Run(this);
        if (all || Which == "interior_damage") await new Tests.InteriorDamage.InteriorDamageTest(this).Run();
        if (all || Which == "interior_lighting") await InteriorLightingTests.Run(this);
        if (all || Which == "interior_phase2")  await new Tests.InteriorDamage.InteriorPhase2Test(this).Run();
        if (Which == "carrier_frame")  await new Tests.Systems.CarrierFrameTest(this).Run();
        if (Which == "systems_sync")   await new Tests.Systems.SystemsSyncTest(this).Run();
        if (Which == "door_dump")      DoorDump.Run(this);
        if (Which == "kit_dump")       KitDump.Run(this);
        if (all || Which == "interior_camera") { InteriorCameraTests.Run(this); InteriorShellTests.Run(this); ClimbTests.Run(this); DoorwayTests.Run(this); DoorPathTests.Run(this); await DoorVisualTests.Run(this); Corner45Tests.Run(this); await CrewAnimTests.Run(this); }
        if (all || Which == "merge") await MergeTests.Run(this);
        if (Which == "hangar_jitter") await HangarJitterTests.Run(this);
        if (all || Which == "controls") ControlsTests.Run(this);
        if (all || Which == "smoothing") await SmoothingTests.Run(this);
            // The --quick flag is passed through to the perf suite.
            if (all || Which == "perf") PerfTest.Run(this, Args.Has("--quick"));
        }
        catch (Exception e) { Report("exception", false, e.ToString()); }
        // A caught exception adds one failing "exception" entry, so it is counted here.
        int fails = _results.Count(r => !r.ok);
        GD.Print($"TESTS DONE: {_results.Count - fails}/{_results.Count} passed");
        // Exit code 0 needs at least one result and no failures; an unknown Which value reports
        // nothing and so exits with 1.
        GetTree().Quit(fails == 0 && _results.Count > 0 ? 0 : 1);
    }

    // waits for the next process frame
    public async Task Frame() => await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
}
