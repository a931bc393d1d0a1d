/*
 * Runs one carrier-and-docked-dart scenario twice against a local server and client, first with
 * the client's normal systems stats and then with plain stats as a control, and reports whether
 * the client's prediction corrections stay small. Carry builds the manifest, server-side sim and
 * client for one run. Pump advances real time frame by frame, stepping the shared sim at fixed
 * ticks and polling the client once per frame. Carry must set _sim before Pump runs. The static
 * PlainStatsForTest flag is cleared in finally so later tests start from the default.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;

using Godot;

namespace Brarato.Game.Tests.Systems;

/// Systems reconciliation end to end: a carrier and a dart together, the pilot burns and
/// turns while the dart stays docked, the client predicts through its own copy of the world,
/// and the amount of snap correction is measured.
public sealed class SystemsSyncTest(TestRunner t)
{
    private RaidSim _sim;

    private async Task Pump(float seconds, Action perTick, RaidClient c)
    {
        // Fixed-timestep accumulator: a frame longer than two ticks runs two Steps, and the
        // remainder carries into the next frame. perTick runs before each Step, so that tick's
        // input is applied in the same tick.
        double acc = 0, elapsed = 0;
        ulong last = Time.GetTicksUsec();
        while (elapsed < seconds)
        {
            await t.Frame();
            ulong now = Time.GetTicksUsec();
            double dt = (now - last) / 1e6; last = now;
            elapsed += dt; acc += dt;
            while (acc >= RaidSim.DtF)
            {
                acc -= RaidSim.DtF;
                perTick?.Invoke();
                _sim.Step();
            }
            // The client is polled once per frame with the real frame time, not once per sim tick.
            c.Poll(dt);
        }
    }

    public async Task Run()
    {
        int port = Args.GetInt("--port", 7913);

        var (combined, peak, n, predicted) = await Carry(port, plain: false);
        // The control run uses the next port so it does not reuse the first run's port. Its
        // numbers only appear in the message and do not affect pass or fail.
        var (comb2, max2, _, _) = await Carry(port + 1, plain: true);

        // To pass, the run must be docked and predicting, have more than 30 snapshots, and have an
        // average correction under 2 cm and a maximum under 0.25 m.
        const float bar = 0.02f;
        t.Report("systems_sync.carrier_prediction",
            predicted && n > 30
                && combined < bar && peak < 0.25f,
            $"carrier pilot, coupled burn + turn with a docked dart: reconciliation avg {combined:0.0000} m, max {peak:0.000} m over {n} snapshots; "
            + $"control (plain stats) avg {comb2:0.000} m, max {max2:0.00} m");
    }

    private async Task<(float,float,int,bool)> Carry(int port, bool plain)
    {
        var server = new ServerTransport();
        // On a bind failure, the 99 values and the false flag make the caller's check fail.
        if (server.Start(port, 8) != Error.Ok) { t.Report("systems_sync.bind", false, $"cannot bind {port}"); return (99,99,0,false); }

        try
        {
            var raid = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000ab");
            var claim = Guid.NewGuid();
            var hull = SystemsTests.Starter("starter_gunship_bastion");
            SystemsTests.AddBelow(hull, "hangar_bay_l");

            var manifest = new RaidManifest(claim, GameData.Content.Raids.Keys.Order().First(), Seed: 777, "local",
                Players:
                [
                    new ManifestPlayer(SystemsTests.P1, "Carrier", PartyId: raid),
                    new ManifestPlayer(SystemsTests.P3, "Dart",    PartyId: raid),
                ],
                Ships:
                [
                    new ManifestShip(SystemsTests.ShipA, SystemsTests.P1, "Carrier", hull, new(), [], [],
                        [ new CrewAssignment(SystemsTests.P1, CrewStation.Helm) ]),
                    new ManifestShip(SystemsTests.ShipB, SystemsTests.P3, "Dart", SystemsTests.Starter("starter_fighter_dart"), new(), [], [],
                        [ new CrewAssignment(SystemsTests.P3, CrewStation.Helm) ]),
                ],
                DateTimeOffset.UtcNow, 25, 0.1f, null, false);

            _sim = new RaidSim(manifest, Encoding.UTF8.GetBytes("test-raid-ticket-secret"), server);
            // keep the NPCs well away from this corridor so none of them tags it.
            foreach (var n in _sim.Ships.Values.Where(s => s.IsNpc))
            {
                // Each NPC is offset by Id times 300 on every axis so they do not share one spot.
                n.State.Position = ShipGeometry.N(new Vector3(60000, 0, 60000) + Vector3.One * n.Id * 300f);
                n.InvalidateXform();
            }
            SimShip carrier = _sim.ShipByShipId(SystemsTests.ShipA), dart = _sim.ShipByShipId(SystemsTests.ShipB);
            bool docked = _sim.DockAtStart(dart, carrier);

            SystemsClient.PlainStatsForTest = plain;
            var client = new RaidClient();
            client.Connect("127.0.0.1", port, TestFixture.Token(SystemsTests.P1, claim, 600));
            // This warm-up has no input and lets the client connect and settle. The counters are
            // zeroed next, so only the piloted phase is measured.
            await Pump(2.5f, null, client);

            client.CorrectionMax = 0; client.CorrectionSum = 0; client.CorrectionCount = 0;
            int tick = 0;
            await Pump(6f, () =>
            {
                tick++;
                Vector3 fwd = carrier.Basis * Vector3.Forward;
                client.SendPilot(
                    new Vector3(0.3f, 0, -1f),
                    new Vector3(0.2f, tick % 240 < 120 ? 0.6f : -0.6f, 0),
                    PilotFlags.None, fwd);
            }, client);

            // The dart must still be carried and docked after the manoeuvres. If no snapshots
            // arrived, the average becomes 99 and fails the bar.
            bool still = _sim.Carried.TryGetValue(dart.Id, out var c) && c.Docked;
            float avg = client.CorrectionCount > 0 ? client.CorrectionSum / client.CorrectionCount : 99;
            var r = (avg, client.CorrectionMax, client.CorrectionCount, docked && still && client.Predicting);
            // The result is captured before Close, and the short pump after it gives the
            // disconnect time to process.
            client.Close(); await Pump(0.3f, null, client);
            return r;
        }
        finally { SystemsClient.PlainStatsForTest = false; }
    }
}
