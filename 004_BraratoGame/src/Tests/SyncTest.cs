/*
 * Runs one end-to-end networked raid test over a localhost socket and reports a pass or fail, with
 * diagnostic text, to the TestRunner after each phase. Run starts the server transport, builds a
 * RaidSim on it, and connects RaidClients using fixture tokens. It then works through join, token
 * rejection, interpolation and prediction, crew walking, reconnect, steering, flip-and-burn, an
 * input flood, extraction and the final result. Pump is the shared clock: it turns real frame time
 * into fixed simulation ticks and runs a per-tick callback before each step. The phases run in
 * order on the same shipA, so each one inherits the ship state and client counters that earlier
 * phases left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>The sync exit bar on a real localhost socket: two clients join a raid, predict their own ship and reconcile
/// from every snapshot, render every other ship interpolated, trigger and see every fight, walk their crew through the
/// ship-local frame while it flies, survive a drop into the same seat, and are rejected outright on a bad or replayed
/// ticket.</summary>
public sealed class SyncTest
{
    /// <summary>
    /// Receives every Report call and supplies the frame awaits that Pump advances on.
    /// </summary>
    private readonly TestRunner _t;
    /// <summary>
    /// Owned by this test: started in Run and closed at its end; its byte counters feed the
    /// bandwidth report.
    /// </summary>
    private readonly ServerTransport _tr = new();
    /// <summary>
    /// Assigned in Run before the first Pump; Pump steps it, so Pump cannot run before Run has
    /// built it.
    /// </summary>
    private RaidSim _sim = null!;

    public SyncTest(TestRunner t) => _t = t;

    /// <summary>
    /// A fixed-step accumulator loop driven by real time, so the number of sim steps per call
    /// depends on frame timing. For example, a frame worth 2.5 ticks runs two steps and carries
    /// half a tick into the next frame. perTick runs just before each Step, so commands it sends
    /// are queued ahead of that step. Clients are polled once per frame with the real delta, not
    /// once per tick.
    /// </summary>
    private async Task Pump(float seconds, Action? perTick = null, List<RaidClient>? clients = null)
    {
        double acc = 0;
        ulong last = Time.GetTicksUsec();
        double elapsed = 0;
        while (elapsed < seconds)
        {
            await _t.Frame();
            ulong now = Time.GetTicksUsec();
            double realDt = (now - last) / 1e6;
            last = now;
            elapsed += realDt;
            acc += realDt;
            // The remainder stays in acc, so time is carried forward rather than dropped between
            // frames.
            while (acc >= Tick.Dt) { acc -= Tick.Dt; perTick?.Invoke(); _sim.Step(); }
            // A null list means no client is polled; the server still steps.
            foreach (RaidClient c in clients ?? [])
                c.Poll(realDt);
        }
    }

    public async Task Run()
    {
        int port = Args.GetInt("--port", 7791);
        // On a bind failure the whole test reports once and returns without running any later
        // phase.
        if (_tr.Start(port, 16) != Error.Ok) { _t.Report("sync.bind", false, $"cannot bind {port}"); return; }

        // The byte key given to the sim is what fixture tokens must match to be welcomed.
        _sim = new RaidSim(TestFixture.Manifest(25), Encoding.UTF8.GetBytes("test-raid-ticket-secret"), _tr)
        { FastExtraction = true };   // short extraction timer for the test
        RaidResult? result = null;
        // The closure captures the result for the final sync.result check.
        _sim.ResultReady += r => result = r;

        SimShip shipA = _sim.ShipByShipId(TestFixture.ShipA)!;
        // The NPC wing sits out of the way 50 km off so they can't legitimately shoot PvP targets during the test.
        foreach (var s in _sim.Ships.Values.Where(s => s.IsNpc))
            s.State.Position = ShipGeometry.N(new Vector3(50000, 0, 50000) + Vector3.One * s.Id * 300);

        string p1 = TestFixture.Token(TestFixture.P1);                 // pilot
        string p2 = TestFixture.Token(TestFixture.P2);                 // gunner
        var c1 = new RaidClient();
        var c2 = new RaidClient();
        var clients = new List<RaidClient> { c1, c2 };
        c1.Connect("127.0.0.1", port, p1);
        c2.Connect("127.0.0.1", port, p2);

        await Pump(2.0f, clients: clients);
        // Both clients must be welcomed and seated on shipA before anything else runs.
        bool joined = c1.Welcomed && c2.Welcomed && c1.MyShip == shipA.Id && c2.MyShip == shipA.Id;
        _t.Report("sync.join", joined,
            $"c1 ship={c1.MyShip} seat={c1.MySeat} predicting={c1.Predicting}; c2 ship={c2.MyShip} seat={c2.MySeat}; server shipA={shipA.Id}");
        if (!joined) return;

        // Ticket security, reported inside this test because its own fixture raid can be long over by section end.
        var badToken = new RaidClient();
        // Dropping the last four characters and appending others leaves the token intact but
        // breaks its signature.
        badToken.Connect("127.0.0.1", port, p1[..^4] + "AAAA");                        // signature mismatch
        var replay = new RaidClient();
        // Reuses p1 after c1 has already joined with it.
        replay.Connect("127.0.0.1", port, p1);                                         // nonce already spent
        var wrongRaid = new RaidClient();
        // A validly built token, but for a freshly generated raid id.
        wrongRaid.Connect("127.0.0.1", port, TestFixture.Token(TestFixture.P1, Guid.NewGuid()));
        // c1 and c2 keep being polled while the three bad clients wait for their rejections.
        await Pump(1.5f, clients: [c1, c2, badToken, replay, wrongRaid]);
        _t.Report("sync.reject_tokens", badToken.RejectReason is not null && replay.RejectReason is not null && wrongRaid.RejectReason is not null
            && !badToken.Welcomed && !replay.Welcomed && !wrongRaid.Welcomed,
            $"bad='{badToken.RejectReason}' replay='{replay.RejectReason}' wrongRaid='{wrongRaid.RejectReason}'");
        badToken.Close();
        replay.Close();
        wrongRaid.Close();

        Vector3 serverStart = shipA.Pos;
        // --- Server snapshots for shipA, driven into both clients' remote interpolation --------------------------------
        float maxRemoteErr = 0;
        // Per-tick simulation time and server ship position, which serve as ground truth for the
        // interpolation check.
        var history = new List<(float T, Vector3 Ship)>();
        int p1SawFire = 0, p2SawFire = 0;
        // Counts fire events on each client regardless of who fired.
        c1.Fired += (_, _, _, _, _) => p1SawFire++;
        c2.Fired += (_, _, _, _, _) => p2SawFire++;
        int tick = 0;
        await Pump(3.0f, perTick: () =>
        {
            tick++;
            // Pilot: ahead with the trigger flickering on and off, turning. Gunner: aiming + held fire.
            Vector3 fwd = shipA.Basis * Vector3.Forward;
            // The trigger is held for 10 ticks and then released for 10, repeating.
            c1.SendPilot(new Vector3(0, 0, -1), new Vector3(0, 0.3f, 0), (tick % 20) < 10 ? PilotFlags.FirePrimary : PilotFlags.None, fwd);
            c2.SendGunner(fwd, true);

            // The client's buffered sample against the simulation trail it derives from, minus the error of sampling at
            // a slightly different time — what’s left is true interpolation error.
            if (tick % 3 == 0 && tick > 30
                && c2.Ships.TryGetValue(shipA.Id, out var remote) && c2.SnapshotsReceived > 10)
            {
                // The pose this client would render for the remote ship at its current render
                // time.
                Vector3 pose = remote.Sample(c2.RenderTime).Pos;
                // Finds the history entry nearest in time by scanning the full list.
                var (trueT, trueP) = history.OrderBy(h => Mathf.Abs(h.T - c2.RenderTime)).First();
                // Allowance for the time mismatch between the sample and that entry; at 50 m/s, a
                // 0.01 s gap excuses 0.5 m.
                float honest = shipA.Vel.Length() * Mathf.Abs(trueT - c2.RenderTime);
                maxRemoteErr = Mathf.Max(maxRemoteErr, pose.DistanceTo(trueP) - honest);
            }
            // Recorded after the check and before this tick's Step, so it holds the pose at the
            // current sim time.
            history.Add((_sim.Time, shipA.Pos));
        }, clients);

        int projectiles = _sim.Projectiles.Count;
        float moved = shipA.Pos.DistanceTo(serverStart);
        // Passes if the server ship moved more than 30 m in the 3 s phase.
        _t.Report("sync.authoritative_move", moved > 30, $"server ship moved {moved:0.0} m in 3 s (speed {shipA.Vel.Length():0.0} m/s)");
        _t.Report("sync.remote_interp", maxRemoteErr < 2.0f && c2.SnapshotsReceived > 40,
            $"remote interpolated pose vs server pose at the same render time: ≤ {Mathf.Max(maxRemoteErr, 0):0.00} m; snapshots={c2.SnapshotsReceived}");

        // The mean correction per snapshot; 99 is a sentinel that fails the 0.5 m bound when
        // nothing was reconciled.
        float rms = c1.CorrectionCount > 0 ? c1.CorrectionSum / c1.CorrectionCount : 99;
        _t.Report("sync.prediction", c1.CorrectionCount > 30 && rms < 0.5f,
            $"own-ship reconciliation: avg {rms:0.0000} m, max {c1.CorrectionMax:0.000} m over {c1.CorrectionCount} snapshots (ack {c1.LastAck})");
        _t.Report("sync.weapons", p1SawFire > 0 && p2SawFire > 0,
            $"fire events seen by pilot={p1SawFire} gunner={p2SawFire}, live projectiles={projectiles}");

        // --- Crew: walk a step inside the hull, prove the server takes it, prove it can't teleport ------------------
        c2.SendAction(ActionKind.CrewInteract, 2, 0, Vector3.Zero);
        await Pump(0.3f, clients: clients);
        SimPlayer gunner = _sim.Players[TestFixture.P2];
        Vector3 start = gunner.Crew.LocalPos;
        // Starts client-side crew motion from the server's position so the walk begins from an
        // agreed point.
        c2.MyCrew.LocalPos = start;
        int crewTick = 0;
        await Pump(2.0f, perTick: () =>
        {
            crewTick++;
            if (!c2.Ships.TryGetValue(c2.MyShip, out var ship)) return;
            // Constant forward input, a sideways weave from the sine, and a slowly growing yaw,
            // all stepped locally in the ship interior frame.
            CrewMotor.Step(ref c2.MyCrew, new CrewInput { Move = new Vector2(Mathf.Sin(crewTick * 0.05f), 1.0f), Yaw = crewTick * 0.01f },
                ship.Interior, Tick.Dt);
            // Sends crew state on every second tick only.
            if (crewTick % 2 == 0) c2.SendCrew();
        }, clients);
        float walked = gunner.Crew.LocalPos.DistanceTo(start);
        // The pilot's replicated view of the gunner must lie within 1 m of the server's value.
        bool followed = c1.Crew.TryGetValue(c2.MyIndex, out var seen) && seen.Pos.DistanceTo(gunner.Crew.LocalPos) < 1.0f;

        Vector3 agreed = gunner.Crew.LocalPos;                               // what the server now holds
        // A 40 m jump in one send; the server is expected to keep the crew within 1 m of agreed.
        c2.MyCrew.LocalPos = agreed + new Vector3(40, 0, 0);                 // "walk" 40 m in one step
        c2.SendCrew();
        await Pump(0.3f, clients: clients);
        bool clamped = gunner.Crew.LocalPos.DistanceTo(agreed) < 1.0f;
        _t.Report("sync.crew_walk", followed && clamped && gunner.SeatSlot < 0,
            $"walked {walked:0.00} m in ship-local space while ship flew; seen by pilot={followed}; 40 m teleport blocked={clamped}");

        // --- Reconnect: drop, rejoin the same seat ------------------------------------------------------------------
        c2.Close();
        // Only c1 is polled, so the server sees the gunner's connection gone.
        await Pump(0.6f, clients: new() { c1 });
        // The server must mark the player as disconnected before the rejoin.
        bool droppedCleanly = !_sim.Players[TestFixture.P2].Connected;
        var c2b = new RaidClient();
        c2b.Connect("127.0.0.1", port, p2);
        await Pump(1.2f, clients: new() { c1, c2b });
        _t.Report("sync.reconnect", droppedCleanly && c2b.Welcomed && c2b.MyShip == shipA.Id,
            $"dropped={droppedCleanly} rewelcomed={c2b.Welcomed} ship={c2b.MyShip}");

        // --- Ship mode over the wire: the default mode, then a commanded heading -------------------------------------
        // Reset the ship to rest and let the client's reconciliation settle.
        bool assistOff = shipA.Assist.HasFlag(FlightAssist.LinearDamper) && !c1.Assist.HasFlag(FlightAssist.LinearDamper);
        // Puts the ship back at rest at a fixed point so this phase does not inherit motion from
        // earlier ones.
        shipA.State.Position = ShipGeometry.N(new Vector3(0, 5000, 0));
        shipA.State.LinearVelocity = default;
        shipA.State.AngularVelocity = default;
        // Neutral inputs give reconciliation time to settle before the counters are reset.
        await Pump(0.3f, perTick: () => c1.SendPilot(default, default, PilotFlags.None, Vector3.Forward),
            new() { c1, c2b });
        // Zeroing the counters makes the next report measure only this phase.
        c1.CorrectionMax = 0; c1.CorrectionSum = 0; c1.CorrectionCount = 0;

        float maxRoll = 0, headingTurned = 0, simT0 = _sim.Time;
        Vector3 prevFwd = shipA.Basis * Vector3.Forward;
        int smTick = 0;
        await Pump(5.0f, perTick: () =>
        {
            // Drift, yaw to port for a second, then full ahead — driven through the telegraph orders.
            float thr = smTick++ < 150 ? 0 : 1;
            float yaw = smTick > 60 && smTick < 120 ? 1 : 0;
            var o = Telegraphs.Orders(Telegraph.Associate, thr, smTick < 60 ? 0.5f : 0, yaw, 0);
            c1.SendPilot(ShipGeometry.V(o.Translate), ShipGeometry.V(o.Rotate), PilotFlags.None, Vector3.Forward);
            // Tracks the peak roll magnitude, which must stay under 0.05 rad.
            maxRoll = Mathf.Max(maxRoll, Mathf.Abs(ShipComputer.Attitude(ref shipA.State, System.Numerics.Vector3.UnitY).Roll));
            var fwd = shipA.Basis * Vector3.Forward;
            // Signed yaw change per tick from atan2(cross.Y, dot). For a small turn θ about +Y
            // this gives sinθ/cosθ, so θ itself, and summing gives the net heading change.
            headingTurned += Mathf.Atan2(prevFwd.Cross(fwd).Y, prevFwd.Dot(fwd));
            prevFwd = fwd;
        }, new() { c1, c2b });

        float rms2 = c1.CorrectionCount > 0 ? c1.CorrectionSum / c1.CorrectionCount : 99;
        _t.Report("sync.ship_mode",
            assistOff && rms2 < 0.5f && c1.CorrectionMax < 3.0f && maxRoll < 0.05f && headingTurned > 0.2f
            && shipA.Vel.Length() > 30,
            $"default ship mode={assistOff}; full ahead {shipA.Vel.Length():0} m/s after {_sim.Time - simT0:0.0} s, turned "
            + $"{Mathf.RadToDeg(headingTurned):0} deg to port, max roll {Mathf.RadToDeg(maxRoll):0.00} deg; reconciliation avg "
            + $"{rms2:0.000} m max {c1.CorrectionMax:0.00} m over {c1.CorrectionCount} snapshots");

        // Steer to a commanded heading with predicted attitude hold: ahead swung 60° to starboard and up 15°.
        Vector3 fwd2 = shipA.Basis * Vector3.Forward;
        var toHorizon = new Vector3(fwd2.X, 0, fwd2.Z).Normalized();
        // Yaws the horizontal nose by −60° about up, then pitches 15° about the horizontal axis
        // perpendicular to the original heading.
        Vector3 want = toHorizon.Rotated(Vector3.Up, Mathf.DegToRad(-60)).Rotated(-toHorizon.Cross(Vector3.Up).Normalized(), Mathf.DegToRad(15));
        c1.CorrectionMax = 0; c1.CorrectionSum = 0; c1.CorrectionCount = 0;
        float steerRoll = 0;
        int stTick = 0;
        await Pump(9.0f, perTick: () =>
        {
            // Uses the client's replicated stats for its own ship when present, and otherwise
            // falls back to the server's runtime stats.
            var fresh = c1.Ships.TryGetValue(c1.MyShip, out var rs);
            // Orders are computed from the client's predicted state, which exercises the predicted
            // path rather than the server's view.
            var (thr, yaw) = ShipComputer.SteerOrders(ref c1.Predicted, ShipGeometry.N(want),
                fresh && rs is not null ? rs.Stats : shipA.Runtime.Stats, GameFlight.Tuning);
            var o = Telegraphs.Orders(Telegraph.Ahead, thr, 0, yaw, stTick > 60 && stTick < 180 ? 1 : 0);
            // Boost is held for the first 120 ticks only.
            c1.SendPilot(ShipGeometry.V(o.Translate), ShipGeometry.V(o.Rotate), stTick++ < 120 ? PilotFlags.Boost : PilotFlags.None, want);
            steerRoll = Mathf.Max(steerRoll, Mathf.Abs(ShipComputer.Attitude(ref shipA.State, System.Numerics.Vector3.UnitY).Roll));
        }, new() { c1, c2b });
        float aim = Mathf.RadToDeg((shipA.Basis * Vector3.Forward).AngleTo(want));
        // Predicted nose: −Z rotated by the predicted orientation, matching Vector3.Forward's −Z.
        Vector3 predFwd = ShipGeometry.V(System.Numerics.Vector3.Transform(-System.Numerics.Vector3.UnitZ, c1.Predicted.Orientation));
        float rms3 = c1.CorrectionCount > 0 ? c1.CorrectionSum / c1.CorrectionCount : 99;
        // Passes only if the predicted nose is within 1° of the server's.
        float predError = Mathf.RadToDeg(predFwd.AngleTo(shipA.Basis * Vector3.Forward));
        _t.Report("sync.ship_mode_steer",
            aim < 3f && predError < 1f && rms3 < 0.5f && c1.CorrectionMax < 3.0f && steerRoll < 0.05f,
            $"wanted 60° starboard / 15° up: server nose off by {aim:0.00}° after 9 s, predicted vs server nose {predError:0.000}°, max roll "
            + $"{Mathf.RadToDeg(steerRoll):0.00}°; reconciliation avg {rms3:0.000} m max {c1.CorrectionMax:0.00} m over {c1.CorrectionCount} snapshots");

        // --- Decoupled flip-and-burn with assist off (the player's mode) -------------------------------------------
        c1.SendAction(ActionKind.SetAssist, GameFlight.Pack(FlightAssist.Off), 0);
        shipA.State.Position = ShipGeometry.N(new Vector3(0, 5000, 0));
        // 300 m/s along the nose, so a flip must turn the ship a full half circle before braking.
        shipA.State.LinearVelocity = ShipGeometry.N(shipA.Basis * Vector3.Forward * 300);
        shipA.State.AngularVelocity = default;
        // The initial direction of travel, used as the reference for progress.
        Vector3 v0 = (shipA.Vel).Normalized();
        await Pump(0.4f, perTick: () => c1.SendPilot(default, default, PilotFlags.None, Vector3.Forward), new() { c1, c2b });
        c1.CorrectionMax = 0; c1.CorrectionSum = 0; c1.CorrectionCount = 0;
        bool flipped = false;
        float flipAt = -1, t0 = _sim.Time, speedAtFlip = 0, minSat = 1, lastSat = shipA.Power.PowerSatisfaction;
        int satChanges = 0, boostTicks = 0;
        await Pump(9.0f, perTick: () =>
        {
            minSat = Mathf.Min(minSat, shipA.Power.PowerSatisfaction);
            // Counts the ticks in which power satisfaction moved by more than 1e-4.
            satChanges += Mathf.Abs(shipA.Power.PowerSatisfaction - lastSat) > 1e-4f ? 1 : 0;
            lastSat = shipA.Power.PowerSatisfaction;
            boostTicks += shipA.Telemetry.Boosting ? 1 : 0;
            // The cosine between the nose and the original velocity; −0.97 means within about 14°
            // of retrograde.
            float prog = (shipA.Basis * Vector3.Forward).Dot(v0);
            if (!flipped && prog < -0.97f) { flipped = true; flipAt = _sim.Time - t0; speedAtFlip = shipA.Vel.Length(); }
            // The yaw rate is 1.5 × the remaining angle, clamped to [0, 1]; at prog = −0.99 the
            // angle is 0.14 rad, giving 0.21. The sign follows the cross product toward −v0.
            var turn = new Vector3(0, Mathf.Clamp(Mathf.Acos(Mathf.Clamp(-prog, -1, 1)) * 1.5f, 0, 1)
                * ((shipA.Basis * Vector3.Forward).Cross(-v0).Y >= 0 ? 1 : -1), 0);
            // Burns only within about 26° of retrograde (prog < −0.9).
            float braking = prog < -0.9f ? 1 : 0;
            c1.SendPilot(new Vector3(0, 0, -braking), turn, PilotFlags.None, Vector3.Forward);
        }, new() { c1, c2b });
        float rms4 = c1.CorrectionCount > 0 ? c1.CorrectionSum / c1.CorrectionCount : 99;
        float speedNow = shipA.Vel.Length();
        // Passes if speed fell more than 50 m/s below its value at the flip.
        _t.Report("sync.flip_burn",
            flipped && speedNow < speedAtFlip - 50 && rms4 < 0.5f && c1.CorrectionMax < 3.0f,
            $"decoupled flip at {speedAtFlip:0} m/s after {flipAt:0.00} s, retro burn → {speedNow:0} m/s; reconciliation "
            + $"avg {rms4:0.000} m max {c1.CorrectionMax:0.00} m over {c1.CorrectionCount} snapshots; server power sat min "
            + $"{minSat:0.000} changes {satChanges}, boost ticks {boostTicks}; server assist {shipA.Assist} ω {shipA.State.AngularVelocity.Length():0.00} fwd·v0 {((shipA.Basis * Vector3.Forward).Dot(v0)):0.00}");

        // --- Anti-cheat flood: three commands per tick on every axis, boost held all at once --------------------------
        shipA.State.LinearVelocity = default; shipA.State.AngularVelocity = default;
        ShipStats st = shipA.Runtime.Stats;
        // Upper-bound acceleration: all thruster forces summed and boosted, divided by mass. For
        // example, 1e6 N × 2 / 1e5 kg = 20 m/s², so 2 s caps speed at 40 m/s.
        float maxAccel = st.Thrusters.Sum(t => t.MaxForce) * GameFlight.Tuning.BoostThrustMultiplier / st.Mass;
        float t1 = _sim.Time;
        await Pump(2.0f, perTick: () =>
        {
            // Three full-deflection, boost-held commands per tick.
            for (int k = 0; k < 3; k++)
                c1.SendPilot(new(100, -100, -1000), new(50, 50, 50), PilotFlags.Boost, Vector3.Forward);
        }, new() { c1, c2b });
        float speedCap = maxAccel * (_sim.Time - t1);
        float floodSpeed = shipA.Vel.Length();
        // Allows 2% slack over the bound and requires some motion (> 1 m/s).
        _t.Report("sync.cheat_physics", floodSpeed > 1 && floodSpeed <= speedCap * 1.02f,
            $"flooded 3 cmds/tick (violations {_sim.Players.Values.Sum(p => p.Violations)}) with axes ×1000 + boost: speed {floodSpeed:0.0} m/s in {_sim.Time - t1:0.00} s ≤ thrust/mass bound {speedCap:0.0} m/s");

        // Extraction: brake with assist off, then park at rest inside the gate's sphere and hold the brake.
        Gate gate = _sim.World.Gates[0];
        c1.SendAction(ActionKind.SetAssist, GameFlight.Pack(FlightAssist.Off), 0);
        c1.SendPilot(default, default, PilotFlags.Brake, Vector3.Forward);
        await Pump(0.25f, perTick: () => c1.SendPilot(default, default, PilotFlags.Brake, Vector3.Forward), new() { c1, c2b });
        // Places the ship at the gate's centre at rest rather than flying it there.
        shipA.State.Position = ShipGeometry.N(gate.Pos);
        shipA.State.LinearVelocity = default;
        c1.SendAction(ActionKind.Extract, 0, 0);

        // Brake is held throughout; FastExtraction keeps the timer within this 3.2 s window.
        await Pump(3.2f, perTick: () => c1.SendPilot(default, default, PilotFlags.Brake, Vector3.Forward), new() { c1, c2b });

        // Both the pilot and the rejoined gunner must receive an Extracted end.
        bool sawEnd = c1.End is { Reason: EndReason.Extracted } && c2b.End is { Reason: EndReason.Extracted };
        _t.Report("sync.extraction", sawEnd,
            $"p1={c1.End?.Reason} p2={c2b.End?.Reason} speed {shipA.Vel.Length():0.0} extracting {shipA.Extracting} pilot {shipA.Pilot}");

        // Extra time for ResultReady to deliver the result captured above.
        await Pump(0.5f, clients: new() { c1, c2b });
        // ShipA must be Extracted, ShipB LootedAndLeft, and every player extracted on ShipA.
        bool resultOk = result is not null && result.Ships.First(s => s.ShipId == TestFixture.ShipA).Outcome == ShipOutcome.Extracted
            && result.Ships.First(s => s.ShipId == TestFixture.ShipB).Outcome == ShipOutcome.LootedAndLeft
            && result.Players.All(p => p.Outcome == PlayerOutcome.Extracted && p.ExtractedOnShipId == TestFixture.ShipA);
        // Only the last two characters of each ship id are printed, to keep the line short.
        _t.Report("sync.result", resultOk, result is null ? "no result" : "ships: "
            + string.Join(", ", result.Ships.Select(s => $"{s.ShipId.ToString()[^2..]}={s.Outcome} hp={s.ModuleHp.Count} cargo={s.Cargo.Count} ammo={s.Ammo.Sum(a => a.Count)}"))
            + "; players: " + string.Join(", ", result.Players.Select(p => p.Outcome)));

        // Always passes; it only records traffic totals.
        _t.Report("sync.bandwidth", true,
            $"server sent {_tr.BytesSent / 1024f:0} KiB, received {_tr.BytesReceived / 1024f:0} KiB in {_sim.Time:0.0} s for 2 clients");
        c1.Close();
        c2b.Close();
        _tr.Close();
    }
}
