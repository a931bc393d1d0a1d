/*
 * Runs a local raid simulation with a real server transport and two `RaidClient` instances over
 * loopback for about 24 seconds of wall time, stepping the server at a fixed 60 Hz from
 * accumulated frame time. Each server tick feeds the carrier's scripted maneuver, records the
 * dart's carrier-relative pose while it is framed, sends the pilot's inputs and dock/launch
 * actions, and moves the observer's suit. Between ticks both clients are polled, and their
 * rendered carrier-relative poses are compared against the recorded server history through
 * `TruthAt`. After the loop, predictions keyed by input sequence are matched to server poses and
 * four reports summarize the results.
 */
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Brarato.Game.Tests.Systems;

/// <summary>
/// Hangar bay in a moving carrier: a fighter flies into the carrier's bay, docks
/// and launches again while the carrier maneuvers, and a crew member in a suit
/// floats through the same bay. Checks that the server's world poses do not jump
/// at bay entry/exit, and that the pilot's prediction and the observer's rendering
/// follow the server's carrier-relative poses.
/// </summary>
public sealed class CarrierFrameTest
{
    private TestRunner _runner;
    private RaidSim _sim;
    // Camera scale at 1440p, for the report: chase distance and vertical FOV;
    // pixels = meters * 1440 / (2 * 30 * tan(37.5 deg)).
    private const float CamDistance = 30f, CamFovDeg = 75f;
    /// <summary>
    /// Converts meters at the chase distance to pixels on a 1440-pixel-tall screen. Visible height
    /// is 2·30·tan(37.5°) ≈ 46.0 m, so one meter is about 31.3 px and 1 cm is about 0.31 px.
    /// </summary>
    private static float Px(float meters) =>
        meters * 1440f / (2f * CamDistance * Mathf.Tan(Mathf.DegToRad(CamFovDeg * 0.5f)));

    public CarrierFrameTest(TestRunner t) { _runner = t; }

    /// <summary>
    /// Both clients and the simulation are driven from this one method. The local functions below
    /// share its locals (`time`, `tick`, the flags and the maxima) by closure.
    /// </summary>
    public async Task Run()
    {
        // Fixed server step. At this rate tick 540 is 9 s and tick 1080 is 18 s, counted from the
        // first recorded tick.
        const float Dt = 1f / 60f;
        int port = Args.GetInt("--port", 7915);
        var server = new ServerTransport();
        // If the port cannot be bound, a failed report is written and nothing else is set up.
        if (server.Start(port, 8) != Error.Ok) { _runner.Report("carrier_frame.bind", false, $"cannot bind {port}"); return; }

        // Carrier with one bay, crewed by P1 (pilot) and P2 (later the suit);
        // the dart is flown by P3.
        Guid shipA = SystemsTests.ShipA, shipB = SystemsTests.ShipB;
        var fleet = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000fa");
        var raid = Guid.NewGuid();
        // The hangar bay is added below the gunship's starter layout. The test later uses the
        // carrier's first hangar bay.
        var bp = SystemsTests.Starter("starter_gunship_bastion"); SystemsTests.AddBelow(bp, "hangar_bay_l");
        // The raid content is the first key in sorted order, so every run picks the same one.
        var manifest = new RaidManifest(raid, GameData.Content.Raids.Keys.Order().First(),
            777L, "local",
            [new ManifestPlayer(SystemsTests.P1, "Carrier", fleet), new ManifestPlayer(SystemsTests.P2, "Observer", fleet), new ManifestPlayer(SystemsTests.P3, "Dart", fleet)],
            [new ManifestShip(shipA, SystemsTests.P1, "Carrier", bp, [], [], [],
                [new CrewAssignment(SystemsTests.P1, CrewStation.Pilot), new CrewAssignment(SystemsTests.P2, CrewStation.Gunner)]),
             new ManifestShip(shipB, SystemsTests.P3, "Dart", SystemsTests.Starter("starter_fighter_dart"), [], [], [],
                [new CrewAssignment(SystemsTests.P3, CrewStation.Pilot)])],
            DateTimeOffset.UtcNow, 25, 0.1f, null, false);
        _sim = new RaidSim(manifest, System.Text.Encoding.UTF8.GetBytes("test-raid-ticket-secret"), server);
        // Only carrier and dart take part; move the NPCs far away.
        foreach (var s in _sim.Ships.Values.Where(s => s.IsNpc))
        {
            // Each NPC is offset by its Id times 300 m on all three axes so they stay apart. For
            // example, Id 2 adds 600 m per axis.
            s.State.Position = ShipGeometry.N(new Vector3(60000f, 0f, 60000f) + Vector3.One * s.Id * 300f);
            // Position was written directly, so the ship's transform is invalidated afterwards.
            s.InvalidateXform();
        }
        // P1 joins locally as the carrier's pilot so the assist action below has a player to act
        // for.
        var pilotPlayer = _sim.JoinLocal(SystemsTests.P1);

        var carrier = _sim.ShipByShipId(shipA); var dart = _sim.ShipByShipId(shipB);
        SystemsTests.Place(carrier, new Vector3(-40000f, 0f, 0f));
        var bay = carrier.Runtime.Stats.HangarBays[0];
        // World-space outward unit direction of the bay door: the cell-space door axis rotated by
        // the carrier's basis.
        Vector3 door = (carrier.Basis * ShipGeometry.V(Directions.ToVector3(bay.Door))).Normalized();
        // Half the bay's extent along the door axis at 2.5 m per cell. A bay 4 cells deep gives
        // 4·2.5·0.5 = 5 m. The absolute value covers a door facing a negative axis.
        float halfDepth = Mathf.Abs((ShipGeometry.V(bay.SizeCells) * 2.5f * 0.5f).Dot(ShipGeometry.V(Directions.ToVector3(bay.Door))));
        Vector3 bayCenter = _sim.BayWorld(carrier, bay);
        // Start 14 m outside the door, facing the bay; the carrier maneuvers from t=6 s.
        SystemsTests.Place(dart, bayCenter + door * (halfDepth + 14f), Vector3.Zero, bayCenter);
        _sim.PlayerAction(pilotPlayer, ActionKind.SetAssist, 0, 1);
        var pilot = new RaidClient();
        var observer = new RaidClient();
        // The pilot client authenticates as P3 and flies the dart; the observer authenticates as
        // P2, the crew member who later becomes the suit.
        pilot.Connect("127.0.0.1", port, TestFixture.Token(SystemsTests.P3, raid, 600));
        pilot.NoticeReceived += n => Log.Info("carrier_frame", $"pilot notice: {n}");
        observer.Connect("127.0.0.1", port, TestFixture.Token(SystemsTests.P2, raid, 600));

        // Server history of the dart's framed local position, timestamped with sim time; `TruthAt`
        // interpolates it for the observer check.
        var serverLocal = new List<(float t, Vector3 pos)>();
        var serverBySeq = new Dictionary<uint, Vector3>();
        float maxJump = 0f; int transitions = 0; bool wasFramed = false; Vector3 lastPos = dart.Pos;
        // Client-predicted local position keyed by input sequence, paired later with
        // `serverBySeq`.
        var predBySeq = new Dictionary<uint, Vector3>();
        float obsMax = 0f, controlMax = 0f, obsJitter = 0f; int obsFrames = 0;
        Vector3? prevLocal = null, prevTruth = null;
        bool docked = false, launched = false, entered = false;
        float time = 0f; int tick = 0;

        // The suit: P2 leaves the carrier just outside the door, slightly above the
        // dart's path, and floats in and out of the bay.
        var p2 = _sim.Players[SystemsTests.P2];
        Vector3 evaSide = carrier.Basis * new Vector3(0f, 2.2f, 0f);
        bool evaStarted = false, evaEntered = false, evaLeft = false;
        int evaTransitions = 0; float evaMaxJump = 0f, evaRenderErr = 0f, evaMaxDriftHull = 0f;
        bool evaWasFramed = false; Vector3 evaLastPos = Vector3.Zero, evaHull0 = Vector3.Zero;
        var evaTruth = new List<(float t, Vector3 pos)>();

        // `accum` holds unspent wall time for the fixed-step loop. `elapsed` bounds the whole run
        // at 24 s.
        double accum = 0d, elapsed = 0d;
        ulong lastTick = Time.GetTicksUsec();
        while (elapsed < 24d)
        {
            await _runner.Frame();
            ulong now = Time.GetTicksUsec();
            double wall = (now - lastTick) / 1000000.0; lastTick = now;
            elapsed += wall;
            accum += wall;
            // Runs zero or more ticks per frame. A 25 ms frame runs one tick and carries about 8.3
            // ms forward.
            while (accum >= Dt)
            {
                accum -= Dt;
                // The first 2.5 s only let the clients connect and spawn.
                if (elapsed > 2.5)
                {
                    ServerTick();
                    PilotInput();
                    ObserverSuit();
                }
                else _sim.Step();
            }
            pilot.Poll(wall);
            // Compares the pilot client's view of the suit at its render time with the server's
            // hull-relative history.
            if (evaEntered && pilot.Frames.EvaLocalAt(p2.Index, pilot.RenderTime, out _, out Vector3 evaLocal)
                && TruthAt(evaTruth, pilot.RenderTime) is Vector3 evaTruthNow)
                evaRenderErr = Mathf.Max(evaRenderErr, evaLocal.DistanceTo(evaTruthNow));
            observer.Poll(wall);
            // Checks start after 3 s and only while the observer has the dart in a carrier frame.
            if (elapsed > 3d && observer.Frames.Framed(dart.Id, out _) && observer.Frames.LocalAt(dart.Id, observer.RenderTime, out Vector3 obsLocal, out _)
                && TruthAt(serverLocal, observer.RenderTime) is Vector3 truth)
            {
                // Logs only new maxima above 5 cm, to keep the log short.
                if (obsLocal.DistanceTo(truth) > obsMax && obsLocal.DistanceTo(truth) > 0.05f)
                    Log.Info("carrier_frame", $"obs err {obsLocal.DistanceTo(truth):0.000} at render {observer.RenderTime:0.000} (server {_sim.Time:0.000}) lp={obsLocal} truth={truth} hist={string.Join(";", observer.Frames.History!.GetValueOrDefault(dart.Id)?.TakeLast(3).Select(s => $"{s.T:0.000}:{ShipGeometry.V(s.Local.Position)}") ?? [])}");
                obsMax = Mathf.Max(obsMax, obsLocal.DistanceTo(truth));
                // Control: the same pose from the two world-interpolated ships.
                if (observer.Ships.TryGetValue(dart.Id, out var dartView) && observer.Ships.TryGetValue(carrier.Id, out var carrierView))
                {
                    Vector3 dartWorld = dartView.Sample(observer.RenderTime).Item1;
                    var (carrierPos, carrierRot, _) = carrierView.Sample(observer.RenderTime);
                    // Control value: both ships are interpolated in world space and the dart is
                    // moved into carrier space. It is reported but not part of the pass condition.
                    controlMax = Mathf.Max(controlMax, (carrierView.Xform(carrierPos, carrierRot).AffineInverse() * dartWorld).DistanceTo(truth));
                }
                if (prevLocal is Vector3 pl && prevTruth is Vector3 pt)
                    obsJitter = Mathf.Max(obsJitter, (obsLocal - pl - (truth - pt)).Length());
                prevTruth = truth; prevLocal = obsLocal;
                obsFrames++;
            }
        }

        float pilotMax = 0f; int pilotChecked = 0;
        // Only sequences that appear in both maps are compared. Sequences never acknowledged while
        // framed are skipped.
        foreach (var (seq, pred) in predBySeq)
        {
            if (serverBySeq.TryGetValue(seq, out Vector3 srv))
            {
                if (pred.DistanceTo(srv) > 0.01f && pred.DistanceTo(srv) > pilotMax)
                    Log.Info("carrier_frame", $"pilot err {pred.DistanceTo(srv):0.000} at seq {seq} (t≈{seq * Dt:0.00}) pred={pred} srv={srv}");
                pilotMax = Mathf.Max(pilotMax, pred.DistanceTo(srv));
                pilotChecked++;
            }
        }

        // Pass requires entry and exit, at least two frame changes, jump and render error under 1
        // cm, and hull drift under 1 m.
        _runner.Report("carrier_frame.eva", evaEntered && evaLeft && evaTransitions >= 2 && evaMaxJump < 0.01f && evaRenderErr < 0.01f && evaMaxDriftHull < 1f,
            $"suit floated in={evaEntered}, out={evaLeft}; transitions {evaTransitions}, max world pose jump {evaMaxJump * 100f:0.000} cm; during the carrier maneuver the suit stayed within {evaMaxDriftHull:0.00} m in the bay (carrier {carrier.Vel.Length():0} m/s); observer render vs server {evaRenderErr * 100f:0.000} cm");
        // The dart counts as having left when the sim holds no frame link for it at the end.
        bool exited = !_sim.Frames.ContainsKey(dart.Id);
        _runner.Report("carrier_frame.entry_exit", entered && docked && launched && exited && transitions >= 2 && maxJump < 0.01f,
            $"entered bay={entered}, docked={docked}, launched and left={exited}; frame transitions {transitions}, max world pose jump at entry/exit {maxJump * 100f:0.000} cm");
        _runner.Report("carrier_frame.observer", obsFrames > 100 && obsMax < 0.01f && obsJitter < 0.01f,
            $"observer: rendered carrier-relative pose vs server {obsMax * 100f:0.000} cm max, frame-to-frame jitter {obsJitter * 100f:0.000} cm ({Px(obsJitter):0.00} px at 1440p) over {obsFrames} frames; control (world-interpolated) {controlMax * 100f:0.0} cm");
        _runner.Report("carrier_frame.pilot", pilotChecked > 100 && pilotMax < 0.01f,
            $"pilot: local prediction vs server local pose {pilotMax * 100f:0.000} cm max over {pilotChecked} inputs ({Px(pilotMax):0.00} px camera jitter at 1440p, chase {CamDistance} m, fov {CamFovDeg}°); reconcile corrections max {pilot.Frames.CorrectionMax * 100f:0.000} cm");
        pilot.Close(); observer.Close();

        void ServerTick()
        {
            tick++;
            // Time comes from the tick count, not the wall clock, so scripted events fall on exact
            // ticks.
            time = tick * Dt;
            // 6–16 s: the carrier thrusts, turns and boosts.
            bool maneuver = time > 6f && time < 16f;
            carrier.Input = new PilotCmd { Translate = maneuver ? new Vector3(0.4f, 0.2f, -1f) : Vector3.Zero, Rotate = maneuver ? new Vector3(0.15f, 0.5f, 0.2f) : Vector3.Zero, Flags = maneuver ? PilotFlags.Boost : PilotFlags.None };
            _sim.Step();
            bool framed = _sim.Frames.TryGetValue(dart.Id, out FrameLink link);
            entered |= framed;
            // A discontinuity at bay entry/exit, not the ship's own motion.
            Vector3 dartVel = dart.Vel;
            // Removes one tick of the ship's own velocity, leaving only discontinuity. At 10 m/s
            // the expected 0.167 m step cancels. The value is kept only on frame changes.
            float jump = (dart.Pos - lastPos - dartVel * Dt).Length();
            if (framed != wasFramed) { transitions++; maxJump = Mathf.Max(maxJump, jump); }
            wasFramed = framed; lastPos = dart.Pos;
            if (framed)
            {
                // The recorded value is the link's local position plus `carrier.Com`. Client
                // `LocalAt` and `PredLocal` values are compared against this sum.
                serverLocal.Add((_sim.Time, ShipGeometry.V(link.Local.Position) + carrier.Com));
                // `TryAdd` keeps the first tick on which a given input sequence was acknowledged.
                serverBySeq.TryAdd(dart.AckSeq, ShipGeometry.V(link.Local.Position) + carrier.Com);
            }
            // Every 120 ticks (2 s) a diagnostic line is logged.
            if (tick % 120 == 0)
                Log.Info("carrier_frame", $"t={time:0.0} dart→bay {dart.Pos.DistanceTo(_sim.BayWorld(carrier, bay)):0.0} m, inBay={_sim.InBay(carrier, dart.Pos)}, framed={framed}, pilot={dart.Pilot}, vel={dart.Vel.Length():0.0} ack={dart.AckSeq} in={dart.Input.Translate} assist={dart.Assist} fwdDot={(dart.Basis * Vector3.Forward).Dot((_sim.BayWorld(carrier, bay) - dart.Pos).Normalized()):0.00}, door={_sim.DoorOpen(carrier, bay.Slot)} pair={_sim.CarrierPair(carrier, dart)} in25={_sim.InBay(carrier, dart.Pos, 25f)} lp={carrier.Xform.AffineInverse() * dart.Pos} c={ShipGeometry.V(bay.Center)} size={bay.SizeCells} hp={SystemsTests.TotalHp(dart):0}, carrier v={carrier.Vel.Length():0} w={carrier.AngVelWorld.Length():0.00}, predicting={pilot.Predicting}");
            // Latches true once the carried entry reports docked.
            docked |= _sim.Carried.TryGetValue(dart.Id, out var carried) && carried.Docked;
            EvaTick();
        }

        void EvaTick()
        {
            // Starts the suit once, 3 m beyond the door plus the side offset, moving with the
            // carrier. The observer client's own suit state is mirrored because that client
            // integrates it. Returning skips jump measurement on this tick.
            if (!evaStarted && time > 0.5f)
            {
                _sim.ToEva(p2, carrier, null);
                p2.EvaPos = _sim.BayWorld(carrier, bay) + door * (halfDepth + 3f) + evaSide;
                p2.EvaVel = carrier.Vel;
                observer.EvaPos = p2.EvaPos;
                observer.EvaVel = p2.EvaVel;
                evaStarted = true;
                evaLastPos = p2.EvaPos;
                return;
            }
            // While P2 is aboard a ship or before the start, only the last position is tracked.
            if (!evaStarted || p2.ShipEntity != 0)
            {
                evaLastPos = p2.EvaPos;
                return;
            }
            bool framed = _sim.EvaFrames.TryGetValue(p2.PlayerId, out EvaFrameLink link);
            // Up to three steps of drift between samples count as motion, not a jump.
            Vector3 step = p2.EvaVel * Dt;
            // Takes the smallest residual over zero to three velocity steps. This tolerates up to
            // three ticks of motion between samples.
            float jump = new[] { 0, 1, 2, 3 }.Min(k => (p2.EvaPos - evaLastPos - step * k).Length());
            if (framed != evaWasFramed)
            {
                evaTransitions++;
                if (jump > 0.01f)
                    GD.Print($"EVADBG t={time:0.000} framed={framed} jump={jump:0.000} pos={p2.EvaPos} last={evaLastPos} vel={p2.EvaVel} carrier={carrier.Pos} cvel={carrier.Vel}");
                evaMaxJump = Mathf.Max(evaMaxJump, jump);
            }
            evaEntered |= framed;
            evaLeft |= evaWasFramed && !framed;
            evaWasFramed = framed;
            evaLastPos = p2.EvaPos;
            if (framed)
            {
                evaTruth.Add((_sim.Time, link.HullPos));
                // The first framed sample inside the maneuver window becomes the reference. A zero
                // vector marks it unset.
                if (time > 6f && time < 16f && evaHull0 == Vector3.Zero)
                    evaHull0 = link.HullPos;
                if (time > 6f && time < 16f)
                    evaMaxDriftHull = Mathf.Max(evaMaxDriftHull, link.HullPos.DistanceTo(evaHull0));
            }
        }

        void ObserverSuit()
        {
            // The suit is only driven while the observer has no ship and the suit has started.
            if (observer.MyShip != 0 || !evaStarted) return;
            // Push into the bay, brake inside it, and push out again after 19 s.
            bool inFrame = observer.Frames.OwnEvaCarrier != 0;
            Vector3 thrust = Vector3.Zero;
            Basis facing = Basis.Identity;
            // Before 6 s and outside: face into the bay (`-door`) and thrust along -Z.
            if (!inFrame && time < 6f)
            {
                facing = Basis.LookingAt(-door, Vector3.Up);
                thrust = new Vector3(0f, 0f, -1f);
            }
            else if (inFrame && time < 6f)
                thrust = observer.EvaVel.Length() > 0.05f ? -observer.EvaVel.Normalized() : Vector3.Zero;
            else if (inFrame && time > 19f)
            {
                facing = Basis.LookingAt(ShipGeometry.V(Directions.ToVector3(bay.Door)), Vector3.Up);
                thrust = new Vector3(0f, 0f, -1f);
            }
            else if (inFrame)
                thrust = observer.EvaVel.Length() > 0.05f ? -observer.EvaVel.Normalized() : Vector3.Zero;
            // The observer's suit state is integrated locally, then sent to the server.
            EvaMotor.Step(ref observer.EvaPos, ref observer.EvaVel, facing, thrust, false, Dt);
            observer.SendCrew();
        }

        void PilotInput()
        {
            // Slow forward creep before 6 s, a stronger push after 18.5 s, and zero in between,
            // leaving the dart to dock.
            pilot.SendPilot(time < 6f ? new Vector3(0f, 0f, -0.02f) : time > 18.5f ? new Vector3(0f, 0f, -0.06f) : Vector3.Zero, Vector3.Zero, PilotFlags.None, Vector3.Forward);
            // Keys the predicted pose by the newest pending input's sequence, or 0 if none is
            // pending.
            if (pilot.Frames.OwnFramed) predBySeq[pilot.PendingInputs.Count > 0 ? pilot.PendingInputs[^1].Seq : 0u] = ShipGeometry.V(pilot.Frames.PredLocal.Position);
            // Dock at 9 s, launch at 18 s.
            if (tick == 540)
            {
                // The action carries the sequence of the input just sent, and the same sequence
                // goes to the pilot's frame predictor.
                uint seq = pilot.PendingInputs[^1].Seq;
                pilot.SendAction(ActionKind.Dock, carrier.Id, (int)seq);
                pilot.Frames.PredictDock(seq);
            }
            if (tick == 1080)
            {
                uint seq = pilot.PendingInputs[^1].Seq;
                pilot.SendAction(ActionKind.Launch, 0, (int)seq);
                pilot.Frames.PredictLaunch(seq);
                // `launched` is set when the launch is sent, not when the server confirms it.
                launched = true;
            }
        }
    }

    private static Vector3? TruthAt(List<(float t, Vector3 pos)> history, float time)
    {
        // Scans newest-first for a pair of samples that brackets the query time and interpolates
        // between them. Samples at 1.000 and 1.0167 s queried at 1.008 give f ≈ 0.48. With fewer
        // than two samples or a time outside the range, it returns null.
        for (int i = history.Count - 1; i > 0; i--)
        {
            if (time >= history[i - 1].t && time <= history[i].t)
            {
                // The divisor is clamped to 1e-5 so equal timestamps do not divide by zero.
                float f = (time - history[i - 1].t) / Mathf.Max(history[i].t - history[i - 1].t, 1e-5f);
                return history[i - 1].pos.Lerp(history[i].pos, f);
            }
        }
        return null;
    }
}
