/*
 * Runs five separate NPC behaviour scenarios in the server simulation: escaping at low hull,
 * calling reinforcements, searching for a lost target, escorting and defending a leader, and
 * picking a loaded hauler as a target. Each block builds a fresh sim with NewSim from two player
 * ships, positions ships with Place and spawns an NPC with NpcOf. It then advances time with Run
 * or RunUntil and reports a pass flag and a diagnostic string to the TestRunner. The blocks share
 * no state, and ProtectedUntil is zeroed on each player ship that the NPC should engage.
 */
using System.Linq;
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Tests.Systems;

public static partial class SystemsTests
{
    /// <summary>
    /// Registers the five scenarios under the systems.npc.* report names, in this order: escape,
    /// reinforce, search, protect_cargo, target_pick.
    /// </summary>
    private static void NpcBehaviours(TestRunner t)
    {
        // ── escape: hull thinned to ~28% at 900 m — state machine, then the ship burns away and jumps out ──
        {
            var sim = NewSim(Starter("starter_gunship_bastion"), [new CrewAssignment(P1, CrewStation.Pilot)],
                Starter("starter_fighter_dart"), [new CrewAssignment(P3, CrewStation.Pilot)]);
            sim.JoinLocal(P1);
            var gunship = sim.ShipByShipId(ShipA);
            gunship.ProtectedUntil = 0f;
            Place(gunship, new Vector3(-40_000, 0, 0));
            Place(sim.ShipByShipId(ShipB), new Vector3(-40_000, 0, 40_000));

            var corsair = NpcOf(sim, "free_corsairs", gunship.Pos + new Vector3(900f, 0, 0), "patrol");
            Run(sim, 0.1f);
            // Copies the corsair's current AI with a with-expression so that only two thresholds
            // change: escape triggers below 50% hp and retreat never triggers, which leaves Escape
            // as the only low-hp reaction.
            corsair.Brain.OverrideAi(corsair.Brain.CurrentAi(sim) with { EscapeHpFraction = 0.50f, RetreatHpFraction = 0f });
            float maxHull = corsair.Runtime.Modules.Values.Sum(x => x.MaxHp);
            // Iterates over a ToList snapshot because ApplyHit may remove modules from the
            // dictionary during the loop.
            foreach (var m in corsair.Runtime.Modules.Values.ToList())           // thin every module's hp to ~28% of max
            {
                // Each pass sizes a hit to bring the module to 28% of its max; a 100-hp module at
                // full hp gets a 72-point hit. The loop stops after 20 hits, once hp is at or
                // below 30%, or when the module is no longer in the dictionary.
                for (int k = 0; k < 20 && corsair.Runtime.Modules.TryGetValue(m.Slot, out var now) && now.Hp > now.MaxHp * 0.30f; k++)
                {
                    sim.ApplyHit(corsair, m.Slot, now.Hp - now.MaxHp * 0.28f, DamageType.Thermal, null, corsair.Pos);
                }
            }
            // Destroyed modules drop out of the sum but not out of maxHull, so this is the
            // fraction of the original hull that is left; it is only used in the report.
            float hullFrac = corsair.Runtime.Modules.Values.Sum(x => x.Hp) / maxHull;

            bool escaping = RunUntil(sim, 3f, () => corsair.Brain.State == NpcState.Escape);
            float distJustAfter = corsair.Pos.DistanceTo(gunship.Pos);
            string info = $"thrust {corsair.Runtime.Stats.TotalThrust:0} N, modules {corsair.Runtime.Modules.Count}, pilot {corsair.Runtime.HasPilotStation}, debris {corsair.IsDebris}, gun present {sim.Ships.ContainsKey(gunship.Id)}";
            Run(sim, 10f);
            // If the corsair has already left the sim, the distance counts as infinite, so the
            // distance check still passes.
            float distAfter = sim.Ships.ContainsKey(corsair.Id) ? corsair.Pos.DistanceTo(gunship.Pos) : float.PositiveInfinity;
            bool jumped = RunUntil(sim, 90f, () => !sim.Ships.ContainsKey(corsair.Id));
            // Passes only if Escape is reached, the gap grows by more than 300 m over the 10 s
            // run, and the corsair disappears within 90 s.
            t.Report("systems.npc.escape", escaping && distAfter > distJustAfter + 300f && jumped,
                $"corsair at {hullFrac:P0} hull: state Escape={escaping}; distance {distJustAfter:0} → {distAfter:0} m in 10 s; jumped out={jumped}; {info}");
        }

        // ── reinforce: an attacked NPC calls a wave that joins the attack ──
        {
            var sim = NewSim(Starter("starter_gunship_bastion"), [new CrewAssignment(P1, CrewStation.Pilot)],
                Starter("starter_gunship_bastion"), [new CrewAssignment(P3, CrewStation.Pilot)]);
            sim.JoinLocal(P1);
            sim.JoinLocal(P3);
            var a = sim.ShipByShipId(ShipA);
            var b = sim.ShipByShipId(ShipB);
            a.ProtectedUntil = b.ProtectedUntil = 0f;
            Place(a, new Vector3(-40_000, 0, 0));
            Place(b, new Vector3(-40_000, 0, 150));
            int before = sim.Ships.Count;
            var axiom = NpcOf(sim, "axiom_collective", a.Pos + new Vector3(1500, 0, 0), "patrol");
            // Calls OnAttacked directly with ship a as the attacker; no real hit is involved.
            axiom.Brain.OnAttacked(a);
            bool spawned = RunUntil(sim, 6f, () => sim.ReinforcementsSpawned > 0);
            // Counts same-faction NPCs whose Id is above the caller's, and requires this count to
            // equal ReinforcementsSpawned and every one of them to be in Attack.
            var wave = sim.Ships.Values.Where(s => s.IsNpc && s.Faction == "axiom_collective" && s.Id > axiom.Id).ToList();
            t.Report("systems.npc.reinforce",
                spawned && wave.Count == sim.ReinforcementsSpawned
                    && wave.All(w => w.Brain.State == NpcState.Attack),
                $"threat ratio vs 2 gunships → reinforcements {sim.ReinforcementsSpawned} (Core count scaled by difficulty {sim.Difficulty:0.0}); wave states {string.Join(",", wave.Select(w => w.Brain.State))}; ships {before} → {sim.Ships.Count}");
        }

        // ── search: the target vanished → Search around its last position → Patrol ──
        {
            var sim = NewSim(Starter("starter_fighter_dart"), [new CrewAssignment(P1, CrewStation.Pilot)],
                Starter("starter_fighter_dart"), [new CrewAssignment(P3, CrewStation.Pilot)]);
            sim.JoinLocal(P1);
            var dart = sim.ShipByShipId(ShipA);
            dart.ProtectedUntil = 0f;
            Place(dart, new Vector3(-40_000, 0, 0));
            Place(sim.ShipByShipId(ShipB), new Vector3(-40_000, 0, 40_000));
            var vesper = NpcOf(sim, "vesper_swarm", dart.Pos + new Vector3(1200, 0, 0), "patrol");
            bool attacking = RunUntil(sim, 10f, () => vesper.Brain.State == NpcState.Attack);
            // Moves the target 20 km away in one step, outside the NPC's engagement, so Attack
            // should give way to Search.
            Place(dart, dart.Pos + new Vector3(0, 0, -20_000));           // ran 20 km away
            bool searching = RunUntil(sim, 5f, () => vesper.Brain.State == NpcState.Search);
            // Runs on from the Search check, so Patrol has to follow Search within 20 s.
            bool patrolling = RunUntil(sim, 20f, () => vesper.Brain.State == NpcState.Patrol);
            t.Report("systems.npc.search", attacking && searching && patrolling,
                $"attack={attacking}; target vanished → Search={searching}; after SearchSeconds (vesper 10 s, scaled) → Patrol={patrolling}; visited {string.Join(",", vesper.Brain.Visited)}");
        }

        // ── escort: guard the leader, then defend it ──
        {
            var sim = NewSim(Starter("starter_fighter_dart"), [new CrewAssignment(P1, CrewStation.Pilot)],
                Starter("starter_fighter_dart"), [new CrewAssignment(P3, CrewStation.Pilot)]);
            sim.JoinLocal(P1);
            var esort = sim.ShipByShipId(ShipA);
            esort.ProtectedUntil = 0f;
            var leaderPos = new Vector3(-40_000, 0, 0);
            var lead = NpcOf(sim, "free_corsairs", leaderPos, "patrol", 777);
            var convoy = NpcOf(sim, "free_corsairs", leaderPos + new Vector3(60, 0, 40), "escort", 777);
            Place(esort, leaderPos + new Vector3(0, 0, 3000));             // 3 km from the convoy
            Place(sim.ShipByShipId(ShipB), new Vector3(-40_000, 0, 40_000));
            // The predicate always returns false, so the full 8 s runs while the leader is put
            // back at leaderPos on every check, which keeps it still.
            RunUntil(sim, 8f, () => { Place(lead, leaderPos); return false; });
            var escState = convoy.Brain.State;
            Place(esort, leaderPos + new Vector3(0, 0, 500));              // now 500 m from the leader
            // Keeps pinning the leader the same way and stops once the escort is attacking this
            // specific ship, not just any ship.
            bool attacks = RunUntil(sim, 6f, () => { Place(lead, leaderPos); return convoy.Brain.State == NpcState.Attack && convoy.Brain.AttackTarget == esort.Id; });
            // Needs Escort while the threat is 3 km away, an attack on it at 500 m, and the
            // AttackLeaderThreats core behaviour.
            t.Report("systems.npc.protect_cargo", escState == NpcState.Escort && attacks && convoy.Brain.CoreBehaviour == NpcBehaviour.AttackLeaderThreats,
                $"threat 3 km from the convoy → escort state {escState}; threat 500 m from the leader → attacks it={attacks} (Core {convoy.Brain.CoreBehaviour})");
        }

        // ── target_pick: at equal range the loaded hauler is preferred over the empty fighter ──
        {
            var sim = NewSim(Starter("starter_fighter_dart"), [new CrewAssignment(P1, CrewStation.Pilot)],
                Starter("starter_fighter_dart"), [new CrewAssignment(P3, CrewStation.Pilot)],
                null, null, [new ItemStack("ore_titanium", 100, 1f)]);
            sim.JoinLocal(P1);
            sim.JoinLocal(P3);
            var esort = sim.ShipByShipId(ShipA);
            var partner = sim.ShipByShipId(ShipB);
            // Clearing ShipB's cargo leaves ShipA as the only ship that can carry the ore stack.
            partner.Cargo.Clear();
            esort.ProtectedUntil = partner.ProtectedUntil = 0f;
            var pos = new Vector3(-40_000, 0, 0);
            // Both ships sit at 1000 m along x and ±60 m along z, so they are the same distance
            // from the corsair.
            Place(esort, pos + new Vector3(1000, 0, 60));
            Place(partner, pos + new Vector3(1000, 0, -60));
            var corsair = NpcOf(sim, "free_corsairs", pos, "patrol");
            RunUntil(sim, 12f, () => corsair.Brain.State == NpcState.Attack);
            // The target is read 1.1 s after Attack is first seen, not at that moment.
            Run(sim, 1.1f);
            t.Report("systems.npc.target_pick", corsair.Brain.AttackTarget == esort.Id,
                $"corsair, hauler with {esort.CargoUsed():0.0} m³ cargo at equal range → targets {(corsair.Brain.AttackTarget == esort.Id ? "hauler" : corsair.Brain.AttackTarget == partner.Id ? "fighter" : corsair.Brain.AttackTarget.ToString())}");
        }
    }
}
