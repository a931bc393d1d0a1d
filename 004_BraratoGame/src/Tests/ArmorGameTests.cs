using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Brarato.Game.Tests.Systems;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>Armor gameplay checks, run as duels on the server's RaidSim and driven through its regular step path.</summary>
public static class ArmorGameTests
{
    public static void Run(TestRunner t)
    {
        Guard(t, "armor.angling", () => Angling(t));
        Guard(t, "armor.facings", () => Facings(t));
        Guard(t, "armor.hit_results", () => HitResults(t));
    }

    static void Guard(TestRunner t, string name, System.Action a)
    {
        // Turns a thrown exception into a failed report so the remaining checks still run.
        try { a(); } catch (System.Exception e) { t.Report(name, false, e.ToString()); }
    }

    /// <summary>A duel: a piloted Dart against a piloted <paramref name="target"/>, placed 500 m apart with
    /// spawn protection cleared on both ships.</summary>
    static (RaidSim sim, SimShip a, SimShip b) Duel(string target)
    {
        var sim = SystemsTests.NewSim(
            SystemsTests.Starter("starter_fighter_dart"),
            [new CrewAssignment(SystemsTests.P1, CrewStation.Pilot)],
            SystemsTests.Starter(target), [new CrewAssignment(SystemsTests.P3, CrewStation.Pilot)]);
        var a = System.Linq.Enumerable.First(sim.Ships.Values, s => s.ShipId == SystemsTests.ShipA);
        var b = System.Linq.Enumerable.First(sim.Ships.Values, s => s.ShipId == SystemsTests.ShipB);
        SystemsTests.Place(a, new Vector3(0, 0, 0));
        SystemsTests.Place(b, new Vector3(0, 0, -500));
        // Both ships start with protection cleared so the volleys land as normal hits.
        a.ProtectedUntil = 0;
        b.ProtectedUntil = 0;
        return (sim, a, b);
    }

    /// <summary>Fire rounds from the attacker into the defender along its local-space <paramref name="localTravel"/>
    /// direction, with slightly dispersed origins.</summary>
    static void Volley(RaidSim sim, SimShip a, SimShip b, Vector3 localTravel, int n,
        float damage = 36f, float pen = 16f)
    {
        // The fixed seed gives every call the same origin offsets, so the broadside and angled
        // runs in Angling differ only in travel direction.
        var rng = new RandomNumberGenerator { Seed = 42 };
        for (int i = 0; i < n; i++)
        {
            var dir = (b.Basis * localTravel).Normalized();
            var origin = b.Pos + new Vector3(
                rng.RandfRange(-1.5f, 1.5f), rng.RandfRange(-1.5f, 1.5f), rng.RandfRange(-1.5f, 1.5f));
            // Each round starts 40 m behind its origin and moves at 1400 relative to the target's
            // velocity. It covers those 40 m in about 0.03 s, well inside its 0.25 s life.
            sim.Projectiles.Add(new SimProjectile
            {
                Id = sim.NewId(), Owner = a.Id,
                Pos = origin - dir * 40f,
                Vel = b.Vel + dir * 1400f, Damage = damage, Type = DamageType.Ballistic,
                Life = 0.25f, Pen = pen
            });
            sim.Step();
            sim.Step();
        }
        // Runs 0.3 s, longer than a round's 0.25 s life, so no round is still in flight when hull
        // or shields are read.
        SystemsTests.Run(sim, 0.3f);
    }

    /// <summary>
    /// Hull here is the sum of all module hp.
    /// </summary>
    static float Hp(SimShip s) => System.Linq.Enumerable.Sum(s.Runtime.Modules.Values, m => m.Hp);

    /// <summary>Broadside versus angled volleys into the same ship: the angled run must ricochet more, have a third
    /// of its outcomes be ricochets or shatters, and lose clearly less hull.</summary>
    static void Angling(TestRunner t)
    {
        var local = new Vector3(-1, 0, 0);
        var angled = ShipGeometry.V(ArmorDuel.IncomingDir(45f, 30f));
        const int Volleys = 60;

        var (sim, a, b) = Duel("starter_fighter_dart");
        float h0 = Hp(b);
        Volley(sim, a, b, local, Volleys);
        float lostB = h0 - Hp(b);

        var (sim2, a2, b2) = Duel("starter_fighter_dart");
        float h2 = Hp(b2);
        Volley(sim2, a2, b2, angled, Volleys);
        float lostA = h2 - Hp(b2);

        int vb = sim.ArmorPenetrations + sim.ArmorOverpens + sim.ArmorShatters + sim.ArmorRicochets;
        int va = sim2.ArmorPenetrations + sim2.ArmorOverpens + sim2.ArmorShatters + sim2.ArmorRicochets;
        string text = $"broadside: lost {lostB:0} hp, pen {sim.ArmorPenetrations} overpen {sim.ArmorOverpens} " +
                      $"shatter {sim.ArmorShatters} rico {sim.ArmorRicochets}; angled: lost {lostA:0} hp, " +
                      $"pen {sim2.ArmorPenetrations} overpen {sim2.ArmorOverpens} shatter {sim2.ArmorShatters} " +
                      $"rico {sim2.ArmorRicochets}";
        // Both runs need over 30 outcomes out of 60 volleys. The ratio uses integer division: 45
        // outcomes need at least 15 ricochets or shatters. With 500 hp lost broadside, the angled
        // run must lose under 400.
        bool ok = va > 30 && vb > 30
                  && sim2.ArmorRicochets > sim.ArmorRicochets
                  && sim2.ArmorRicochets + sim2.ArmorShatters >= va / 3
                  && lostA < lostB * 0.8f;
        t.Report("armor.angling", ok, text);
    }

    /// <summary>Directional shields: fire along the Gunship's local +Z drains its front facing and leaves the rear
    /// and left facings untouched.</summary>
    static void Facings(TestRunner t)
    {
        var (sim, a, b) = Duel("starter_gunship_bastion");
        float cap = b.Runtime.Stats.ShieldCapacity;
        Volley(sim, a, b, new Vector3(0, 0, 1), 8);
        float front = b.Runtime.ShieldFacingHp(ShieldFacing.Front);
        float right = b.Runtime.ShieldFacingHp(ShieldFacing.Right);
        float rear = b.Runtime.ShieldFacingHp(ShieldFacing.Rear);
        float left = b.Runtime.ShieldFacingHp(ShieldFacing.Left);
        // The front must drop more than 50 below capacity, while rear and left allow only 1 hp of
        // slack. Right is reported but not checked.
        bool ok = cap > 0 && front < b.Runtime.ShieldFacingCapacity(ShieldFacing.Front) - 50f
                  && rear >= b.Runtime.ShieldFacingCapacity(ShieldFacing.Rear) - 1f
                  && left >= b.Runtime.ShieldFacingCapacity(ShieldFacing.Left) - 1f
                  && sim.ArmorShieldHits > 0;
        t.Report("armor.facings", ok,
            $"capacity {cap:0}: front {front:0} right {right:0} rear {rear:0} left {left:0}, shield hits {sim.ArmorShieldHits}");
    }

    /// <summary>Heavy rounds into a Dart: every hit result on the target is attributed to the shooter, something is
    /// destroyed, and at least one result is of kind 1 or 2.</summary>
    static void HitResults(TestRunner t)
    {
        var (sim, a, b) = Duel("starter_fighter_dart");
        Volley(sim, a, b, new Vector3(-1, 0, 0), 40, damage: 200f, pen: 60f);
        var hits = sim.RecentHitResults;
        bool attributed = hits.Count > 0
                          && System.Linq.Enumerable.All(hits, h => h.Shooter == a.Id && h.Target == b.Id || h.Target != b.Id);
        // Either a hit result's own flag or the sim's module counter is enough.
        bool destroyed = System.Linq.Enumerable.Any(hits, h => h.Destroyed) || sim.ModulesDestroyed > 0;
        bool resolved = hits.Count > 0 && attributed && destroyed
                        && System.Linq.Enumerable.Any(hits, h => h.Kind is 1 or 2);
        t.Report("armor.hit_results", resolved,
            $"{hits.Count} results, kinds {string.Join(",", System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(hits, h => h.Kind), g => $"{g.Key}:{System.Linq.Enumerable.Count(g)}"))}, " +
            $"destroyed modules {sim.ModulesDestroyed}, detachments {sim.Detachments}");
    }
}
