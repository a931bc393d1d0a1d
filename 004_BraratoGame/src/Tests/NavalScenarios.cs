/*
 * Runs sea-battle AI checks for the test runner. Duel builds one bastion-versus-corsair fight in a
 * solo sim and steps it at a fixed 1/60 s until a pilot station is lost, the corsair escapes, or
 * time runs out, then returns a Fight record of its metrics. Duels runs four start geometries with
 * naval tactics off and then on, and gates the naval averages against the legacy ones.
 * ShipModeFlight patrols a single corsair and checks its roll and speed. NpcBrain.NavalTactics is
 * a shared static flag that Duel sets for each fight and restores afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Common;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Sea-battle AI scenarios: a gunship and a corsair marauder face off in a
/// vacuum. Verdict: do the pilots behave like believable sea captains — turn to
/// present the armour, keep the enemy in forward fire, hold station at effective range?
/// </summary>
public static class NavalScenarios
{
    /// <summary>
    /// The legacy and naval duels run first and the ship-mode patrol second; each reports its own
    /// result to the runner.
    /// </summary>
    public static void Run(TestRunner t)
    {
        Duels(t);
        ShipModeFlight(t);
    }

    /// <summary>
    /// The spawn id is -4000 minus a fresh sim id, so with non-negative ids it stays at or below
    /// -4000 and apart from the fixed -3999 used for the bastion's brain.
    /// </summary>
    private static NpcBrain Brain(RaidSim sim, string faction, Vector3 pos) => new(
        NpcProfile.For(GameData.Content.Factions[faction], sim.NpcProfileD),
        new Sim.NpcSpawn(-4000 - sim.NewId(), faction, "patrol", pos, 0), sim.World);

    /// <summary>
    /// Hit rates are capped at 1. Bow angles and distance are per-step means. The Hp fields are the
    /// hull fraction left, or 0 if the ship was removed. The max angles are the peak absolute naval
    /// angle seen.
    /// </summary>
    public sealed record Fight(float Seconds, string Outcome, float CorsairHitRate, float BastionHitRate,
        float CorsairBowDeg, float BastionBowDeg, float MeanDist, bool CorsairAttacked, bool BastionAttacked,
        float CorsairHp, float BastionHp, int Missiles, float CorsairMaxAngle, float BastionMaxAngle);

    /// <summary>One bastion-vs-corsair-marauder duel in a vacuum lane, 1 900 m
    /// apart, at a geometry-dependent angle. The naval flag toggles naval tactics.</summary>
    public static Fight Duel(bool naval, int geometry, float difficulty = 0.5f, float maxSeconds = 240f)
    {
        // The flag is static, so the finally block restores it even if the duel throws, keeping
        // the setting out of later scenarios.
        bool old = NpcBrain.NavalTactics; NpcBrain.NavalTactics = naval;
        try
        {
            var sim = BalanceScenarios.SoloSim("derelict_salvage", difficulty);
            var c = new Vector3(-30000, 4000, 30000);
            float ang = geometry * 0.9f;
            // For geometry 0 to 3 the bearing is 0, 0.9, 1.8 and 2.7 rad, and the vertical part
            // runs from -0.12 to +0.12. For example, geometry 0 gives (1, -0.12, 0), which is
            // normalised and scaled to about (1886, -226, 0), 1900 m away.
            var offset = new Vector3(Mathf.Cos(ang), 0.08f * (geometry - 1.5f), Mathf.Sin(ang)).Normalized() * 1900f;
            // The bastion looks toward the corsair, turned about the up axis by 0.7 × geometry
            // rad. Only geometry 0 starts nose-on; geometry 3 starts 2.1 rad off.
            var bastion = sim.CreateShip(GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone(), null, c,
                Basis.LookingAt((-offset).Rotated(Vector3.Up, 0.7f * geometry), Vector3.Up).GetRotationQuaternion());
            bastion.Name = "AI Bastion";
            bastion.Brain = new NpcBrain(new NpcProfile("range_ai", new[] { "free_corsairs" }, 4000, 1000, 0, 0.7f, 1.6f, false),
                new Sim.NpcSpawn(-3999, "player", "patrol", c, 0), sim.World);
            // Every ammo-using bastion weapon gets 5000 rounds so that running dry cannot decide
            // the duel.
            foreach (var w in bastion.Weapons.Where(w => w.Def.AmmoItemId != null)) bastion.Ammo[w.Def.AmmoItemId] = 5000;
            var corsair = sim.CreateShip(GameData.Content.Blueprints["npc_corsair_marauder"].Blueprint.Clone(), null, c + offset,
                Basis.LookingAt(-offset.Normalized(), Vector3.Up).GetRotationQuaternion());
            corsair.IsNpc = true; corsair.Faction = "free_corsairs"; corsair.Name = "Corsair Marauder";
            corsair.Brain = Brain(sim, "free_corsairs", corsair.Pos);
            // Ammo is added to the existing stock: 6 for each homing weapon and 400 for the
            // others, so weapons that share an item add up.
            foreach (var w in corsair.Weapons.Where(w => w.Def.AmmoItemId != null))
                corsair.Ammo[w.Def.AmmoItemId] = corsair.Ammo.GetValueOrDefault(w.Def.AmmoItemId) + (w.Def.Guidance == Core.Content.WeaponGuidance.Homing ? 6 : 400);

            // Starting max HP is the denominator for the hull fraction reported at the end.
            float hp0c = corsair.Runtime.Stats.TotalMaxHp, hp0b = bastion.Runtime.Stats.TotalMaxHp;
            long fired0c = corsair.ShotsFired, fired0b = bastion.ShotsFired;
            int hitsC = 0, hitsB = 0, steps = 0, missiles0 = sim.MissilesLaunched;
            double bowC = 0, bowB = 0, meanDist = 0; float maxC = 0, maxB = 0; int hits0 = sim.HitsApplied;
            string outcome = "timeout"; float seconds = 0;
            // At the default of 240 s this is 14400 steps.
            int maxSteps = Mathf.CeilToInt(maxSeconds / 0.016666668f);
            for (int i = 0; i < maxSteps; i++)
            {
                sim.Step(); seconds = (i + 1) * 0.016666668f;
                // Per-step attribution via the server's hit log delta.
                int newHits = Math.Min(sim.HitsApplied - hits0, sim.RecentHitResults.Count); hits0 = sim.HitsApplied;
                for (int k = sim.RecentHitResults.Count - newHits; k < sim.RecentHitResults.Count; k++)
                {
                    var hr = sim.RecentHitResults[k];
                    if (hr.Shooter == corsair.Id) hitsC++;
                    if (hr.Shooter == bastion.Id) hitsB++;
                }
                // A ship counts as alive only while it is still in the sim and keeps a pilot
                // station.
                bool cL = sim.Ships.ContainsKey(corsair.Id) && corsair.Runtime.HasPilotStation;
                bool bL = sim.Ships.ContainsKey(bastion.Id) && bastion.Runtime.HasPilotStation;
                // A corsair that lost its station counts as killed if it is still in the sim or
                // any NPC kill was recorded. If it was removed with no kill, it counts as escaped.
                if (!cL || !bL) { outcome = !cL && !bL ? "both" : !cL ? (sim.Ships.ContainsKey(corsair.Id) || sim.NpcKills > 0 ? "corsair killed" : "corsair escaped") : "bastion killed"; break; }
                // A corsair in Escape state counts as escaped once it opens more than 3000 m.
                if (corsair.Brain.State == NpcState.Escape && corsair.Pos.DistanceTo(bastion.Pos) > 3000) { outcome = "corsair escaped"; break; }
                // Metrics: angle off each other's nose, standoff distance, peak armour presentation.
                var toB = bastion.Pos - corsair.Pos;
                // This is the angle in degrees between the corsair's forward axis and the line to
                // the bastion; 0 means the bastion is dead ahead.
                bowC += Mathf.RadToDeg((corsair.Basis * Vector3.Forward).AngleTo(toB));
                bowB += Mathf.RadToDeg((bastion.Basis * Vector3.Forward).AngleTo(-toB));
                meanDist += toB.Length();
                maxC = Mathf.Max(maxC, Mathf.Abs(corsair.Brain.NavalAngleDeg));
                maxB = Mathf.Max(maxB, Mathf.Abs(bastion.Brain.NavalAngleDeg));
                steps++;
            }
            long firedC = corsair.ShotsFired - fired0c, firedB = bastion.ShotsFired - fired0b;
            // The hull fraction is the sum of current module HP over the starting TotalMaxHp.
            float cHp = sim.Ships.ContainsKey(corsair.Id) ? corsair.Runtime.Modules.Values.Sum(m => m.Hp) / hp0c : 0f;
            float bHp = sim.Ships.ContainsKey(bastion.Id) ? bastion.Runtime.Modules.Values.Sum(m => m.Hp) / hp0b : 0f;
            // The guards return 0 when no shots were fired or no steps ran, which avoids dividing
            // by zero.
            return new Fight(seconds, outcome, firedC > 0 ? Math.Min(1f, (float)hitsC / firedC) : 0, firedB > 0 ? Math.Min(1f, (float)hitsB / firedB) : 0,
                steps > 0 ? (float)(bowC / steps) : 0, steps > 0 ? (float)(bowB / steps) : 0, steps > 0 ? (float)(meanDist / steps) : 0,
                corsair.Brain.Visited.Contains(NpcState.Attack), bastion.Brain.Visited.Contains(NpcState.Attack), cHp, bHp,
                sim.MissilesLaunched - missiles0, maxC, maxB);
        }
        finally { NpcBrain.NavalTactics = old; }
    }

    /// <summary>
    /// Formats one report line: most fields are averaged over the duels, missiles are summed, and
    /// the armour angles take the peak over all duels.
    /// </summary>
    private static string Line(IReadOnlyList<Fight> f) =>
        $"mean {f.Average(x => x.Seconds):0} s [{string.Join(", ", f.Select(x => $"{x.Seconds:0}s {x.Outcome}"))}], " +
        $"hit rate corsair {f.Average(x => x.CorsairHitRate):P0} / bastion {f.Average(x => x.BastionHitRate):P0}, " +
        $"bow-to-enemy corsair {f.Average(x => x.CorsairBowDeg):0}° / bastion {f.Average(x => x.BastionBowDeg):0}°, mean range {f.Average(x => x.MeanDist):0} m, " +
        $"hull left C {f.Average(x => x.CorsairHp):P0} B {f.Average(x => x.BastionHp):P0}, missiles {f.Sum(x => x.Missiles)}, max armour angle C {f.Max(x => x.CorsairMaxAngle):0}° B {f.Max(x => x.BastionMaxAngle):0}°";

    private static void Duels(TestRunner t)
    {
        // Aggregate grids, not single gunnery samples: 4 geometries x 240 s each.
        var legacy = Enumerable.Range(0, 4).Select(g => Duel(false, g)).ToList();
        var naval = Enumerable.Range(0, 4).Select(g => Duel(true, g)).ToList();
        // The legacy run passes if both ships entered Attack in every duel.
        t.Report("naval.duel_legacy", legacy.All(f => f.CorsairAttacked && f.BastionAttacked), "LEGACY brain, bastion vs corsair marauder (difficulty 0.5): " + Line(legacy));
        bool engaged = naval.All(f => f.CorsairAttacked && f.BastionAttacked);
        // Acceptance gates: the corsair keeps the bastion near its nose while both present armour
        // angles, the engagement range opens beyond the legacy brain's, and most duels are decided.
        bool facing = naval.Average(f => f.CorsairBowDeg) < 35 && naval.Max(f => f.CorsairMaxAngle) >= 20 && naval.Max(f => f.BastionMaxAngle) >= 20;
        // The naval mean range must beat the legacy mean by more than 150 m; for example, a legacy
        // mean of 800 m needs over 950 m.
        bool band = naval.Average(f => f.MeanDist) > legacy.Average(f => f.MeanDist) + 150;
        // At least 3 of the 4 naval duels must end before the timeout.
        bool decided = naval.Count(f => f.Outcome != "timeout") >= 3;
        t.Report("naval.duel", engaged && facing && band && decided, "NAVAL brain, same duels: " + Line(naval));
    }

    /// <summary>A patrolling ship in ship-mode assist must fly level (auto-level roll)
    /// and keep moving over 20 seconds of patrol.</summary>
    private static void ShipModeFlight(TestRunner t)
    {
        var sim = BalanceScenarios.SoloSim("derelict_salvage", 0.5f);
        var ship = sim.SpawnNpc(new Sim.NpcSpawn(9301, "free_corsairs", "patrol", new Vector3(-25000, 3000, 25000), 0));
        // 20 s gives 1200 steps. The peak absolute roll, in radians, is taken from the flight
        // computer's attitude against world up.
        float maxRoll = 0; for (int i = 0; i < Mathf.CeilToInt(20 / 0.016666668f); i++) { sim.Step(); maxRoll = Mathf.Max(maxRoll, Mathf.Abs(Core.Flight.ShipComputer.Attitude(ref ship.State, System.Numerics.Vector3.UnitY).Roll)); }
        bool shipMode = Sim.GameFlight.IsShipMode(ship.Brain.Assist);
        float speed = ship.Vel.Length();
        // The check passes only in ship-mode assist with peak roll under 12° and a final speed
        // over 20 m/s.
        t.Report("naval.ship_mode", shipMode && Mathf.RadToDeg(maxRoll) < 12f && speed > 20f, $"assist ship mode={shipMode}; patrol 20 s: max roll {Mathf.RadToDeg(maxRoll):0.0}° (auto-level), speed {speed:0} m/s");
    }
}
