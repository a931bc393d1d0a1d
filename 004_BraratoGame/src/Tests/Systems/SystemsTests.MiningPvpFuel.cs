using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Godot;

namespace Brarato.Game.Tests.Systems;

/// <summary>Mining, PvP and jump fuel through the real simulation.</summary>
public static partial class SystemsTests
{
    /// <summary>
    /// The prospector's mining laser, held on a rock, moves ore from the rock into the hold unit for
    /// unit; out of range it reports so and takes nothing.
    /// </summary>
    private static void Mining(TestRunner t)
    {
        var sim = NewSim(Starter("starter_prospector"), [new(P1, CrewStation.Pilot)],
            Starter("starter_fighter_dart"), [new(P3, CrewStation.Pilot)]);
        var pilot = sim.JoinLocal(P1);
        var ship = sim.ShipByShipId(ShipA);
        var rock = sim.World.Asteroids.Where(a => a.Radius is > 15 and < 60).OrderBy(a => a.Id).First();
        var core = sim.CoreRockFor(rock.Id);
        var laser = ship.Weapons.First(w => ship.Runtime.Modules.TryGetValue(w.Slot, out var m) && m.Definition.HasTag("mining"));
        var dir = new Vector3(1f, 0.2f, 0.4f).Normalized();
        Place(ship, rock.Pos + dir * (rock.Radius + laser.Def.Range * 0.5f), Vector3.Zero, lookAt: rock.Pos);
        int left0 = core.RemainingUnits;
        var cargo0 = ship.Cargo.ToDictionary(kv => kv.Key, kv => kv.Value);
        sim.PlayerAction(pilot, ActionKind.SysMineStart, rock.Id);
        Run(sim, 10f);
        int mined = left0 - core.RemainingUnits;
        int gained = ship.Cargo.Sum(kv => kv.Value - cargo0.GetValueOrDefault(kv.Key));
        string status = sim.Sys(ship).MineStatus;
        t.Report("systems.mining.yield", mined > 0 && gained == mined && sim.Sys(ship).MineRock == rock.Id,
            $"rock {rock.Id} (r {rock.Radius:0} m): {left0} → {core.RemainingUnits} units; hold +{gained}; status '{status}'");

        // Backed off past the laser's range: the status says so and the rock keeps its units.
        Place(ship, rock.Pos + dir * (rock.Radius + laser.Def.Range + 500f), Vector3.Zero, lookAt: rock.Pos);
        int left1 = core.RemainingUnits;
        Run(sim, 1f);
        t.Report("systems.mining.range", sim.Sys(ship).MineStatus.StartsWith("out of range") && core.RemainingUnits == left1,
            $"at {laser.Def.Range + 500f:0} m off the surface: '{sim.Sys(ship).MineStatus}', units {left1} → {core.RemainingUnits}");
    }

    /// <summary>
    /// Rival parties are hostile and hit in full, and a rival kill counts as a player kill; party
    /// mates are friendly and hit only as the mode's friendly-fire policy allows.
    /// </summary>
    private static void Pvp(TestRunner t)
    {
        var partyA = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000b1");
        var partyB = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000b2");

        // Ship A's hull and shield lost to one 40-point kinetic hit from ship B.
        (float loss, RaidSim sim) Hit(Guid party, FriendlyFirePolicy ff)
        {
            var sim = NewSim(Starter("starter_fighter_dart"), [new(P1, CrewStation.Pilot)],
                Starter("starter_fighter_dart"), [new(P3, CrewStation.Pilot)], partyA, party);
            sim.SetMode(sim.Mode with { PartyHostility = PartyHostility.Hostile, FriendlyFire = ff });
            sim.JoinLocal(P1); sim.JoinLocal(P3);
            var ship = sim.ShipByShipId(ShipA); var other = sim.ShipByShipId(ShipB);
            Place(ship, new(-40_000, 0, 0)); Place(other, new(-40_000, 0, -600));
            float hp0 = TotalHp(ship);
            sim.ApplyHit(ship, ship.Runtime.Modules.Keys.First(), 40f, DamageType.Kinetic, other, ship.Pos);
            return (hp0 - TotalHp(ship), sim);
        }

        var (rivalLoss, rivals) = Hit(partyB, FriendlyFirePolicy.None);
        var (mateNone, mates) = Hit(partyA, FriendlyFirePolicy.None);
        var (mateReduced, _) = Hit(partyA, FriendlyFirePolicy.Reduced);
        var a = rivals.ShipByShipId(ShipA); var b = rivals.ShipByShipId(ShipB);
        var ma = mates.ShipByShipId(ShipA); var mb = mates.ShipByShipId(ShipB);
        t.Report("systems.pvp.hostility",
            rivals.PvpHostile(a, b) && !rivals.Friendly(a, b) && !mates.PvpHostile(ma, mb) && mates.Friendly(ma, mb)
            && rivalLoss > 0f && mateNone == 0f && mateReduced > 0f && mateReduced < rivalLoss,
            $"rival hit -{rivalLoss:0.0} HP (hostile {rivals.PvpHostile(a, b)}); party mate hit -{mateNone:0.0} HP with friendly fire off, " +
            $"-{mateReduced:0.0} HP reduced (hostile {mates.PvpHostile(ma, mb)})");

        int kills0 = rivals.PlayerKills;
        rivals.DestroyShip(a, b);
        t.Report("systems.pvp.kill", rivals.PlayerKills == kills0 + 1 && a.Outcome == ShipOutcome.Destroyed && !rivals.Ships.ContainsKey(a.Id),
            $"player kills {kills0} → {rivals.PlayerKills}; ship A {a.Outcome}");
    }

    /// <summary>
    /// A gate jump needs the fuel cells Core asks for the ship's mass: with none aboard it is
    /// refused and the ship stays; with cells it extracts and burns exactly that many.
    /// </summary>
    private static void Fuel(TestRunner t)
    {
        var sim = NewSim(Starter("starter_fighter_dart"), [new(P1, CrewStation.Pilot)],
            Starter("starter_fighter_dart"), [new(P3, CrewStation.Pilot)]);
        var pilot = sim.JoinLocal(P1);
        var ship = sim.ShipByShipId(ShipA);
        var gate = sim.World.Gates[0];
        Place(ship, gate.Pos);
        int need = Extraction.FuelRequired(ship.Runtime.Stats.Mass, sim.HasJumpDrive(ship), false);
        int cells = ship.Cargo.GetValueOrDefault(Extraction.FuelItemId);
        ship.Cargo.Remove(Extraction.FuelItemId);
        var dry = sim.CheckExtraction(ship, gate.Pos, gate.Radius, false);
        sim.PlayerAction(pilot, ActionKind.Jump, 0, 0);
        Run(sim, 4f);
        bool stayed = sim.Ships.ContainsKey(ship.Id) && ship.Outcome == null;
        t.Report("systems.fuel.empty", !dry.Allowed && dry.Reason == "no_fuel" && dry.FuelRequired == need && dry.FuelAvailable == 0 && stayed,
            $"no cells: '{dry.Reason}' need {dry.FuelRequired} (Core {need}), have {dry.FuelAvailable}; ship stayed={stayed}");

        ship.Cargo[Extraction.FuelItemId] = cells;
        sim.PlayerAction(pilot, ActionKind.Jump, 0, 0);
        Run(sim, 4f);
        sim.Finish("systems");
        var left = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == ShipA);
        t.Report("systems.fuel.burn", left?.Outcome == ShipOutcome.Extracted && ship.Cargo.GetValueOrDefault(Extraction.FuelItemId) == cells - need,
            $"{cells} cells aboard: ship {left?.Outcome}, cells left {ship.Cargo.GetValueOrDefault(Extraction.FuelItemId)} (Core {need} for {ship.Runtime.Stats.Mass:0} mass)");
    }
}
