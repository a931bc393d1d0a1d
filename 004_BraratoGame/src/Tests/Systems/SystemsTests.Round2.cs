/*
 * Runs three raid-simulation scenarios: shattering an asteroid, electronic-warfare jamming of
 * sensors, and drones keeping their condition through launch and recall. Each scenario builds a
 * fresh RaidSim from starter blueprints, positions ships, advances time with Run or RunUntil, and
 * reports one pass/fail line with a diagnostic string. The helpers below adjust blueprints.
 * AddBelow places a module under the hull by testing candidate spots, CarrierBp uses it to fit a
 * hangar bay, and Offset measures a ship's distance from a carrier's first hangar bay.
 */
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Tests.Systems;

public static partial class SystemsTests
{
    /// <summary>
    /// Each scenario sits in its own braced block, so sim, p1 and ship can be reused as local names
    /// without clashing.
    /// </summary>
    private static void Round2(TestRunner t)
    {
        // ------------------------------------------------------ asteroid hp & shatter
        {
            var bp = Starter("starter_prospector");
            var sim = NewSim(bp, [new(P1, CrewStation.Pilot)],
                Starter("starter_fighter_dart"), [new(P3, CrewStation.Pilot)]);
            var p1 = sim.JoinLocal(P1);
            var ship = sim.ShipByShipId(ShipA);
            // Picking the lowest-Id asteroid with radius strictly between 15 and 60 gives the same
            // rock on every run.
            var rock = sim.World.Asteroids.Where(a => a.Radius is > 15 and < 60)
                .OrderBy(a => a.Id).First();
            var core = sim.CoreRockFor(rock.Id);
            // The unit count is read before the shot so the debris can be compared with the rock's
            // pre-shatter amount.
            int originalUnits = core.RemainingUnits;

            // lined up on the rock, then fire a killing round
            Place(ship, rock.Pos + new Vector3(1f, 0.2f, 0.4f).Normalized() * (rock.Radius + 300f),
                Vector3.Zero, facing: rock.Pos);
            int containersBefore = sim.Containers.Count;
            // The round starts 40 m outside the surface and moves inward at 800 m/s, so it arrives
            // after about 0.05 s, well inside the 0.3 s run. Damage of MaxHp + 10 destroys the
            // rock in a single hit.
            sim.Projectiles.Add(new SimProjectile { Id = sim.NewId(), Owner = ship.Id,
                Pos = rock.Pos + new Vector3(1f, 0.2f, 0.4f).Normalized() * (rock.Radius + 40f),
                Vel = -new Vector3(1f, 0.2f, 0.4f).Normalized() * 800f,
                Damage = core.MaxHp + 10f, Type = DamageType.Thermal, Life = 2f });
            Run(sim, 0.3f);

            var debris = sim.Containers.Values.FirstOrDefault(c => c.Label == "Asteroid debris");
            // If no debris container exists, this gives 0 and the report fails instead of
            // throwing.
            int debrisUnits = debris?.Items.Sum(i => i.Count) ?? 0;

            // mining a shattered rock doesn't start
            sim.PlayerAction(p1, ActionKind.SysMineStart, rock.Id);
            // Half a second gives the mining start a chance to be refused; the report then expects
            // MineRock to still be 0.
            Run(sim, 0.5f);

            // the client message names the shattered rock too
            p1.ViewPos = ship.Pos;
            // ViewPos is moved to the ship first, so the systems message built for p1 covers the
            // rock before a fresh client decodes it.
            var shattered = new SystemsClient();
            shattered.ReadMessage(sim.SystemsMessageFor(p1));

            // Debris must be within (remaining entries + 1) units of 30 % of the original. For
            // example, 200 original units with 3 remaining entries passes with 56 to 64 debris
            // units.
            t.Report("systems.mining.shatter",
                core.Shattered && sim.ShatteredRocks.Contains(rock.Id)
                && Math.Abs(debrisUnits - originalUnits * 0.3f) <= core.Remaining.Count + 1
                && sim.Sys(ship).MineRock == 0 && shattered.Shattered.Contains(rock.Id)
                && sim.Containers.Count > containersBefore,
                $"rock hp {core.MaxHp:0}: shattered={core.Shattered}; debris {debrisUnits} units of " +
                $"{originalUnits} (Core 30 %); mining after → '{sim.Sys(ship).MineStatus}'; " +
                $"client shattered={shattered.Shattered.Contains(rock.Id)}");
        }

        // ------------------------------------------------------------- ewar sensors
        {
            Guid carrierId = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000a1");
            Guid fighterId = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000a2");
            // ewar module bolted onto the dart
            var ewarBp = Starter("starter_fighter_dart");
            AddAdjacent(ewarBp, "ewar_module");
            var sim = NewSim(ewarBp, [new(P1, CrewStation.Pilot)],
                Starter("starter_fighter_dart"), [new(P3, CrewStation.Pilot)],
                carrierId, fighterId);
            var p1 = sim.JoinLocal(P1);
            var p3 = sim.JoinLocal(P3);
            var ship = sim.ShipByShipId(ShipA);
            var rival = sim.ShipByShipId(ShipB);
            // The two player ships face each other 600 m apart, and the NPC is put 4.5 km beyond
            // the rival along −z.
            Place(ship, new(-40_000, 0, 0), Vector3.Zero, facing: new(-40_000, 0, -600));
            Place(rival, new(-40_000, 0, -600), Vector3.Zero, facing: new(-40_000, 0, 0));
            var hostile = sim.Ships.Values.First(s => s.IsNpc && !s.IsDebris);
            Place(hostile, rival.Pos + new Vector3(0, 0, -4500f), Vector3.Zero);
            hostile.Brain = null;   // pin it where we put it (no weapon exchange in this test)
            Run(sim, 0.5f);
            // The baseline is measured after a 0.5 s settle; the report requires it to be exactly
            // 7000 m.
            float before = sim.SensorInterest(p3);
            // lock on the hostile 4.5 km away
            sim.PlayerAction(p3, ActionKind.CmdTargetShip, hostile.Id);
            // The lock is checked straight after the target command, before the jammer is switched
            // on.
            bool lockedBefore = rival.LockTarget == hostile.Id;
            // switch the module on
            sim.PlayerAction(p1, ActionKind.SysEwSet, 1);
            // After 2.2 s of jamming, the test passes only if the contact radius is below 70 % of
            // the baseline (under 4900 m from 7000), lock range is under 4500 m, and the lock on
            // the 4.5 km target is gone.
            Run(sim, 2.2f);
            float after = sim.SensorInterest(p3);
            t.Report("systems.ewar.sensors",
                lockedBefore && before == 7000f && after < before * 0.7f
                && rival.LockTarget == 0 && sim.LockRange(rival) < 4500f,
                $"contact radius {before:0} → {after:0} m; lock range {sim.LockRange(rival):0} m; " +
                $"lock on a ship 4.5 km away: before {lockedBefore}, after jamming {(rival.LockTarget == hostile.Id ? "kept" : "dropped")}");
        }

        // --------------------------------------------------- drone conditions
        {
            // give the carrier a drone bay
            Blueprint Bay2Carrier()
            {
                var bp = Starter("starter_gunship_bastion");
                AddAdjacent(bp, "drone_bay");
                return bp;
            }
            // The manifest supplies a combat drone at condition 1 and a scout at 0.5, so the two
            // can be told apart after recall.
            var sim = NewSim(Bay2Carrier(), [new(P1, CrewStation.Pilot), new(P2, CrewStation.Gunner)],
                Starter("starter_fighter_dart"), [new(P3, CrewStation.Pilot)],
                manifest: [new ItemStack("drone_combat", 1, 1f), new ItemStack("drone_scout", 1, 0.5f)]);
            var p1 = sim.JoinLocal(P1);
            var crew = sim.JoinLocal(P2);
            var carrier = sim.ShipByShipId(ShipA);
            Place(carrier, new(-40_000, 0, 0), Vector3.Zero);
            Run(sim, 0.2f);
            sim.PlayerAction(crew, ActionKind.CmdDrones, 1);               // launch
            var combat = sim.Drones.Values.First(d => d.Core.Definition.Id == "drone_combat");
            var scout = sim.Drones.Values.First(d => d.Core.Definition.Id == "drone_scout");
            // Reading the scout's hp ratio right after launch checks that a launched drone takes
            // its condition from the manifest stack.
            float scoutHpBefore = scout.Core.Hp / scout.Core.Definition.MaxHp;
            Run(sim, 3f);
            sim.DamageDrone(combat, 100f, DamageType.Kinetic);             // knock the combat drone about
            // After 100 kinetic damage, this ratio is the condition the recalled combat stack must
            // show, within 0.01.
            float combatHpBefore = combat.Core.Hp / combat.Core.Definition.MaxHp;
            sim.PlayerAction(crew, ActionKind.CmdDrones, 2);               // recall back into the cargo manifest
            // The loop stops as soon as no drones are outside the carrier, with 40 s as the upper
            // limit.
            RunUntil(sim, 40f, () => sim.DronesOut(carrier) == 0);
            var back = sim.CargoStacks(carrier).FirstOrDefault(s => s.ItemId == "drone_combat");
            var scoutBack = sim.CargoStacks(carrier).FirstOrDefault(s => s.ItemId == "drone_scout");
            t.Report("systems.drones.condition",
                Mathf.IsEqualApprox(scoutHpBefore, 0.5f) && back != null
                && Mathf.Abs(back.Condition - combatHpBefore) < 0.01f && back.Count == 1
                && scoutBack != null && Mathf.Abs(scoutBack.Condition - 0.5f) < 0.01f,
                $"manifest scout at 50 % launched with hp {scoutHpBefore:P0}; combat drone damaged to {combatHpBefore:P0} → " +
                $"result stack {back?.ItemId}×{back?.Count} @ {back?.Condition:P0}; scout @ {scoutBack?.Condition:P0}");
        }
    }

    public static void AddBelow(Blueprint bp, string moduleId)
    {
        // The blueprint is validated once to get the hull bounds used by the search.
        var stats = ShipValidator.Validate(bp, GameData.Modules).Stats;
        GameData.Modules.TryGet(moduleId, out var def);
        var size = def.Size;
        // try each slot under the hull until something fits
        for (int x = stats.BoundsMin.X - size.X + 1; x <= stats.BoundsMax.X; x++)
        for (int z = stats.BoundsMin.Z - size.Z + 1; z <= stats.BoundsMax.Z; z++)
        {
            // Each trial works on a clone, so rejected spots leave bp unchanged.
            var trial = bp.Clone();
            trial.Add(moduleId, new Int3(x, stats.BoundsMin.Y - size.Y, z), 0);
            var rep = ShipValidator.Validate(trial, GameData.Modules);
            if (!rep.Has("overlap") && !rep.Has("disconnected"))
            {
                // The first spot that reports neither "overlap" nor "disconnected" is applied to
                // the real blueprint.
                bp.Add(moduleId, new Int3(x, stats.BoundsMin.Y - size.Y, z), 0);
                return;
            }
        }
        // The method throws if the whole sweep finds no valid spot.
        throw new InvalidOperationException("no spot under the hull for " + moduleId);
    }

    private static Blueprint CarrierBp()
    {
        var bp = Starter("starter_gunship_bastion");
        AddBelow(bp, "hangar_bay_l");
        return bp;
    }

    private static float Offset(RaidSim sim, SimShip carrier, SimShip ship)
    {
        var bay = carrier.Runtime.Stats.HangarBays[0];
        // The distance runs from the ship to the world position of the carrier's first hangar bay,
        // as given by BayWorld.
        return ship.Pos.DistanceTo(sim.BayWorld(carrier, bay));
    }
}
