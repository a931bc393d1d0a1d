using System.Diagnostics;
using Brarato.Core;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Sim throughput: synthetic projectile worst-case (every projectile alive far from ships,
/// so the collision pass scans everything) + real NPC ships.
/// Budget is 16.67 ms per tick at 60 Hz. Reports the numbers so future changes can be
/// compared; only flags an average tick time over budget.
/// </summary>
public static class PerfTest
{
    private static readonly Dictionary<int, double> totalMs = new();
    private static double flightMs;

    public static void Run(TestRunner t, bool quick)
    {
        (int ships, int projectiles)[] cases = quick
            ? new[] { (60, 1000) }
            : new[] { (30, 500), (100, 2000), (200, 4000) };

        foreach ((int ships, int projectiles) in cases)
        {
            var raid = new RaidSim(TestFixture.Manifest(25), System.Text.Encoding.UTF8.GetBytes("test-raid-ticket-secret"));
            // A fixed seed keeps spawn positions and velocities identical between runs, so timings
            // can be compared.
            var rng = new Random(7);

            // spread out so nothing is touching (collision worst case: full N*M scan with
            // no early-outs)
            var factionIds = GameData.Content.Factions.Keys.ToArray();
            int i = 0;
            while (raid.Ships.Count < ships)
            {
                var pos = new Vector3(rng.Next(-1500, 1500), rng.Next(-300, 300), rng.Next(-1500, 1500));
                // NPC ids start at 10000, and factions are assigned round-robin over the content's
                // faction list.
                raid.SpawnNpc(new NpcSpawn(10000 + i, factionIds[i % factionIds.Length], "patrol", pos, 0));
                i++;
            }
            for (int p = 0; p < projectiles; p++)
            {
                // keep them all alive (huge life): every collision check runs every
                // step - worst case for the per-projectile N-ship scan
                var dir = new Vector3(rng.Next(-1, 2), 0, rng.Next(-1, 2));
                raid.Projectiles.Add(new SimProjectile
                {
                    Id = raid.NewId(),
                    Owner = -1,
                    Pos = new Vector3(rng.Next(-2000, 2000), rng.Next(-400, 400), rng.Next(-2000, 2000)),
                    Vel = dir.Normalized() * 1200f,
                    Damage = 10,
                    Life = 1_000_000f,
                });
            }

            // warm up
            for (int w = 0; w < 30; w++)
                raid.Step();

            double worstMs = 0;
            int destroyed = 0;
            int projSum = 0;
            int ticks = quick ? 300 : 600;
            // Life 2 on replenished projectiles makes them expire during the run. The refill loop
            // then adds new ones, so spawning cost is part of the measured step.
            for (int tick = 0; tick < ticks; tick++)
            {
                // replenish to the target count before every step
                while (raid.Projectiles.Count < projectiles)
                    raid.Projectiles.Add(new SimProjectile
                    {
                        Id = raid.NewId(),
                        Owner = -1,
                        Pos = new Vector3(rng.Next(-2000, 2000), rng.Next(-400, 400), rng.Next(-2000, 2000)),
                        Vel = new Vector3(rng.Next(-1, 2), 1, rng.Next(-1, 2)).Normalized() * 1200f,
                        Damage = 10,
                        Life = 2f,
                    });
                // GameFlight.StepTicks is a Stopwatch tick counter, so its growth across one step,
                // times 1000 / Frequency, is that step's flight time in ms. For example, 50,000
                // ticks at a 10 MHz frequency is 5 ms.
                long flightBefore = GameFlight.StepTicks;
                long t0 = Stopwatch.GetTimestamp();
                raid.Step();
                double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                worstMs = Math.Max(worstMs, ms);
                // Sampled after the step, so the average reflects how many projectiles survived
                // each tick.
                projSum += raid.Projectiles.Count;
                totalMs[ships] = totalMs.GetValueOrDefault(ships) + ms;
                flightMs += (GameFlight.StepTicks - flightBefore) * 1000.0 / Stopwatch.Frequency;
            }

            double avgMs = totalMs[ships] / ticks;
            double avgFlightMs = flightMs / ticks;
            // Reset so the next case's flight average starts from zero.
            flightMs = 0;
            destroyed = raid.ShipsDestroyed;
            // Only the average is compared against the budget, and the threshold of 16.6 is
            // slightly under 16.67. The worst tick is reported but cannot fail the check.
            t.Report($"perf.ships{ships}_proj{projectiles}", avgMs < 16.6,
                $"avg {avgMs:0.00} ms/tick, max {worstMs:0.00} ms (budget 16.67 ms @60 Hz); " +
                $"ships alive {raid.Ships.Count}, destroyed {destroyed}, " +
                $"avg projectiles {projSum / ticks}, " +
                $"modules {raid.Ships.Values.Sum(s => s.Runtime.Modules.Count)}; " +
                $"FlightModel.Step {avgFlightMs:0.00} ms/tick; " +
                $"phases ships/proj/coll/rest {string.Join(" / ", raid.PhaseTicks.Select(x => (x * 1000.0 / Stopwatch.Frequency / ticks).ToString("0.00")))} ms");
        }
    }
}
