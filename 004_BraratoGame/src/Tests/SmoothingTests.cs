using System.Linq;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Visual-smoothness checks for the 60 Hz-authority / 144 Hz-render split. The offline half steps a client at
/// 144 fps, running the 60 Hz ticks that fall due in each frame, feeds a synthetic 3 m correction, and compares
/// consecutive-frame velocity (frame-to-frame position jumps expressed as m/s, so 60 Hz steps and a 3 m snap read
/// as velocity jumps) of the raw-tick pose vs the smoothed render sample. The networked half stages a real ENet
/// session with simulated latency + jitter at MaxFps 144 and requires the own ship's render pose and an observed
/// remote ship to stay under a 60 m/s velocity jump per frame.
/// </summary>
public static class SmoothingTests
{
    /// <summary>
    /// Largest change in per-frame velocity between consecutive frames, in m/s. It needs at least
    /// three samples, and fewer return 0. Example: a 3 m move inside one 1/144 s frame reads as 432
    /// m/s, so a snap produces a jump of about that size.
    /// </summary>
    private static float MaxJerk(List<(float Dt, Vector3 Pos)> frames)
    {
        var max = 0f;
        Vector3? prevV = null;
        for (var i = 1; i < frames.Count; i++)
        {
            // A zero-length frame would divide by zero, so dt is floored at 0.1 ms.
            var dt = Mathf.Max(frames[i].Dt, 1e-4f);
            var v = (frames[i].Pos - frames[i - 1].Pos) / dt;
            // The first velocity has nothing to compare against, so jumps start at the third
            // sample.
            if (prevV is Vector3 pv) max = Mathf.Max(max, (v - pv).Length());
            prevV = v;
        }
        return max;
    }

    public static async Task Run(TestRunner t)
    {
        Offline(t);
        await Networked(t);
    }

    private static void Offline(TestRunner t)
    {
        // --- deterministic offline smoothness at 144 fps ---
        var c = new RaidClient();
        var bp = GameData.Content.Blueprints["starter_fighter_dart"].Blueprint;
        var ship = new ClientShip { Id = 1, Bp = bp, Grid = new ShipGrid(bp, GameData.Modules) };
        foreach (var m in bp.Modules)
            ship.Modules[m.Slot] = (GameData.Modules.Get(m.ModuleId).MaxHp, ModuleStatus.Operational);
        ship.RecomputeStats();
        c.Ships[1] = ship;
        c.MyShip = 1;
        // First throws if the hull has no pilot seat, so this hull must have one.
        c.MySeat = (short)ship.Interior.Seats.First(s => s.Station == CrewStation.Pilot).Slot;
        c.Predicted = new FlightState { Orientation = System.Numerics.Quaternion.Identity };
        c.PredictedPrev = c.Predicted;

        // Drive the 144 Hz client like `Raid._Process`: each frame runs the 60 Hz `SendPilot` ticks that have
        // fallen due, and the render pose is sampled with that frame's residual (alpha). Halfway through, a 3 m
        // correction is reconciled. The raw-tick position moves in whole ticks and jumps on the snap; the smoothed
        // sample's per-frame velocity jump must stay far below that.
        var raw = new List<(float, Vector3)>();
        var smooth = new List<(float, Vector3)>();
        const float rDt = 1f / 144f, sDt = 1f / 60f;
        double rAcc = 0;
        const int frames = 432;          // 3 s at 144 fps
        uint prevTick = 0;
        for (var i = 0; i < frames; i++)
        {
            rAcc += rDt;
            // rDt is less than sDt, so each frame runs zero or one tick. 60 ticks over 144 frames
            // works out to 5 ticks every 12 frames, so the raw pose stands still on some frames
            // and steps on others.
            while (rAcc >= sDt)
            {
                rAcc -= sDt;
                c.SendPilot(new Vector3(0, 0, -1), new Vector3(0, 0.2f, 0), PilotFlags.None, Vector3.Forward);
                prevTick++;
            }
            // frames / 2 is frame 216, 1.5 s in. prevTick, the count of ticks sent so far, goes
            // with the corrected pose.
            if (i == frames / 2)
            {
                var ss = c.Predicted;
                ss.Position += new System.Numerics.Vector3(3, 0, 0);
                c.TestReconcile(new ShipPoseNet { Id = 1, Pos = ShipGeometry.V(ss.Position), Rot = ShipGeometry.Q(ss.Orientation), Vel = ShipGeometry.V(ss.LinearVelocity), AngVel = ShipGeometry.V(ss.AngularVelocity) }, prevTick);
            }
            // raw pose = the predicted pose after the whole ticks run so far
            raw.Add((rDt, ShipGeometry.V(c.Predicted.Position)));
            // the smoothed render pose, blended by the frame's residual
            smooth.Add((rDt, c.PredictedRenderPose((float)(rAcc / sDt), rDt).pos));
        }
        var offRaw = MaxJerk(raw);
        var offSmooth = MaxJerk(smooth);
        // Passing requires the smoothed jump to be under a tenth of the raw one.
        t.Report("smoothing.offline_60_144", offSmooth < offRaw * 0.1f,
            $"max per-frame velocity jump: raw tick pose {offRaw:0.0} m/s (60 Hz steps + 3 m snap) vs smoothed render pose {offSmooth:0.0} m/s");
    }

    // --- networked with simulated latency + jitter ---
    private static async Task Networked(TestRunner t)
    {
        const float sDt = 1f / 60f;
        var port = Args.GetInt("--port", 7792);
        var tr = new ServerTransport();
        // A bind failure returns before MaxFps is changed, so nothing needs restoring.
        if (tr.Start(port, 8) != Error.Ok) { t.Report("smoothing.lag_bind", false, $"port {port} busy"); return; }
        var prevFps = Engine.MaxFps;
        Engine.MaxFps = 144;                           // render at 144 fps; server and both clients share this process
        var sim = new RaidSim(TestFixture.Manifest(25), System.Text.Encoding.UTF8.GetBytes(TestFixture.Secret), tr);
        // move the NPCs far away so they don't interfere
        foreach (var s in sim.Ships.Values.Where(s => s.IsNpc)) s.State.Position = ShipGeometry.N(new Vector3(50_000, 0, 50_000) + Vector3.One * s.Id * 300);
        var pilot = new RaidClient();
        var observer = new RaidClient();
        pilot.Net.SimLatencyMs = observer.Net.SimLatencyMs = 40;
        pilot.Net.SimJitterMs = observer.Net.SimJitterMs = 15;
        pilot.Connect("127.0.0.1", port, TestFixture.Token(TestFixture.P1));
        observer.Connect("127.0.0.1", port, TestFixture.Token(TestFixture.P2));
        var shipA = sim.ShipByShipId(TestFixture.ShipA);
        var own = new List<(float Dt, Vector3 Pos)>();
        var remote = new List<(float Dt, Vector3 Pos)>();
        var remoteRaw = new List<(float Dt, Vector3 Pos)>();
        double serverAcc = 0, clientAcc = 0, elapsed = 0;
        var last = Time.GetTicksUsec();
        var tick = 0;
        while (elapsed < 7)
        {
            await t.Frame();
            var now = Time.GetTicksUsec();
            // dt is measured wall time, so frame lengths vary. The server and the clients each
            // keep their own 60 Hz accumulator against it.
            var dt = (now - last) / 1e6;
            last = now;
            elapsed += dt;
            serverAcc += dt;
            while (serverAcc >= sDt)
            {
                serverAcc -= sDt;
                sim.Step();
            }
            pilot.Poll(dt);
            observer.Poll(dt);
            clientAcc += dt;
            while (clientAcc >= sDt)
            {
                clientAcc -= sDt;
                tick++;
                // steer on a sine so the position genuinely curves
                if (pilot.Welcomed)
                    pilot.SendPilot(new Vector3(0, 0, -1), new Vector3(0, Mathf.Sin(tick * 0.02f) * 0.5f, 0), PilotFlags.None, Vector3.Forward);
            }
            // The first 2.5 s are skipped, as are frames before prediction starts or before the
            // observer knows ship A, so connection warm-up is not measured.
            if (elapsed > 2.5 && pilot.Predicting && observer.Ships.TryGetValue(shipA.Id, out var remoteShip))
            {
                own.Add(((float)dt, pilot.PredictedRenderPose((float)(clientAcc / sDt), (float)dt).pos));
                remote.Add(((float)dt, remoteShip.Sample(observer.RenderTime).Item1));
                // Baseline: the same remote ship sampled a fixed 0.1 s behind server time.
                remoteRaw.Add(((float)dt, remoteShip.Sample(observer.ServerTime - 0.1f).Item1));
            }
        }
        var ownMax = MaxJerk(own);
        var remoteMax = MaxJerk(remote);
        // -1 marks a run with no corrections and avoids dividing by zero.
        var avgCorrection = pilot.CorrectionCount > 0 ? pilot.CorrectionSum / pilot.CorrectionCount : -1f;
        var maxWorst = own.Count > 0 ? own.Max(o => o.Dt) : 0f;
        // Requiring more than 100 frames stops a run with almost no samples from passing with a
        // jump of 0.
        var smoothOk = own.Count > 100 && ownMax < 60 && remoteMax < 60;
        t.Report("smoothing.lag_80ms_jitter", smoothOk,
            $"{own.Count} frames @~144 fps: own-ship render max velocity jump {ownMax:0.0} m/s, " +
            $"remote (observer) {remoteMax:0.0} m/s with the smoothed render clock vs {MaxJerk(remoteRaw):0.0} m/s with the old snapshot clock; " +
            $"reconciliation avg {avgCorrection:0.000} m max {pilot.CorrectionMax:0.000} m over {pilot.CorrectionCount} snapshots; " +
            $"ship speed {shipA.Vel.Length():0} m/s; observer clock snaps {observer.ClockSnaps}, extrapolated {(observer.Ships.TryGetValue(shipA.Id, out var rs) ? rs.Extrapolated : -1)}, " +
            $"worst frame {maxWorst * 1000:0} ms, server input gaps {sim.InputGaps} holds {sim.InputHolds}");
        pilot.Close();
        observer.Close();
        tr.Close();
        Engine.MaxFps = prevFps;
    }
}
