/*
 * Integration tests that drive a real RaidSim through ship condition, rescue, towing, gate
 * extraction and electronic warfare, then check both the simulation state and what a SystemsClient
 * decodes from the server's systems message. Each test builds a two-ship sim, moves ships with
 * Place, advances time with Run, Step or RunUntil, and issues commands through PlayerAction as a
 * client would. Results are passed to TestRunner.Report as a pass flag plus a diagnostic string.
 * Later steps in each test rely on the state left by earlier ones, so the order of the steps
 * matters.
 */
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Sim;
using Brarato.Game.Server;
using Brarato.Game.Common.Net;

namespace Brarato.Game.Tests.Systems;

/// <summary>Ship condition, rescue and tow, EWAR, all of it through the real simulation.</summary>
public static partial class SystemsTests
{
    // --- integration -----------------------------------------------------------------------------

    private static void Towing(TestRunner t)
    {
        // The same party id is passed for both ships, so the tug's client should see the dart as
        // friendly.
        var partyId = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000cc");
        var prospector = Starter("starter_prospector");
        // The tug is a prospector piloted by P1, and the dart is a fighter piloted by P3.
        var sim = NewSim(prospector, [new CrewAssignment(P1, CrewStation.Pilot)], Starter("starter_fighter_dart"), [new CrewAssignment(P3, CrewStation.Pilot)], partyId, partyId);
        var tug = sim.JoinLocal(P1);
        var dartPilot = sim.JoinLocal(P3);
        var ship = sim.ShipByShipId(ShipA);
        var dart = sim.ShipByShipId(ShipB);
        Place(ship, new(-40000, 0, 0), new(), new(-40000, 0, -5000)); // a quiet stretch of channel
        Place(dart, new(-40000, 0, 200));
        // The dart's pilot station is disabled before any time runs, so its first computed
        // condition should be Disabled.
        DisablePilotStation(sim, dart);
        Run(sim, 1f);
        // condition shows on the HUD's contact line
        var systems = new SystemsClient();
        // The systems message is built for the tug's viewpoint, so its view position is moved onto
        // the tug first.
        tug.ViewPos = ship.Pos;
        systems.ReadMessage(sim.SystemsMessageFor(tug));
        // If TryGetValue fails, entry keeps its default value, and the report message below prints
        // those defaults.
        var seen = systems.ShipConditions.TryGetValue(dart.Id, out var entry) && entry.Condition == (byte)ShipCondition.Disabled && entry.Friendly;
        t.Report("systems.condition", sim.ConditionOf(dart) == ShipCondition.Disabled && sim.ConditionOf(ship) == ShipCondition.Healthy && seen,
            $"dart {sim.ConditionOf(dart)}, tug {sim.ConditionOf(ship)}; tug's client sees dart condition {(ShipCondition)entry.Condition} friendly={entry.Friendly}");

        // rescue out of an empty cockpit needs the kit
        Place(dart, ship.Pos + new Godot.Vector3(0, 0, 25));
        // The first rescue is attempted with no kit in cargo, and the dart must stay Disabled.
        sim.PlayerAction(tug, (ActionKind)(byte)ClientActionKind.Rescue, dart.Id, 0);
        var stillDisabled = sim.ConditionOf(dart) == ShipCondition.Disabled; // no kit, no repair
        // A single kit is added, and the check expects the key to be removed afterwards, meaning
        // the rescue consumed it.
        ship.Cargo["emergency_repair_kit"] = 1;
        sim.PlayerAction(tug, (ActionKind)(byte)ClientActionKind.Rescue, dart.Id, 0);
        Run(sim, 0.6f);
        // The check passes for any condition at or below Damaged in enum order, not only for
        // Healthy.
        t.Report("systems.rescue.emergency_repair", stillDisabled && sim.ConditionOf(dart) <= ShipCondition.Damaged && !ship.Cargo.ContainsKey("emergency_repair_kit"),
            $"without kit still {(stillDisabled ? "Disabled" : "?")}; with kit → {sim.ConditionOf(dart)}, functional={Core.Gameplay.ShipConditions.IsFunctional(dart.Runtime)}, kit used={!ship.Cargo.ContainsKey("emergency_repair_kit")}");
        // The rescue repaired the dart, so it is disabled again to give the tow step a disabled
        // target.
        DisablePilotStation(sim, dart); // disable again for the tow

        // tow: 800 m too far; 150 m works; anchored in line; then the force pulls
        Place(dart, ship.Pos + new Godot.Vector3(0, 0, 800));
        // SetTow returns a reason string when it refuses; at 800 m the test expects
        // "out_of_range".
        var refused = sim.SetTow(ship, dart.Id);
        Place(dart, ship.Pos + new Godot.Vector3(0, 0, 150));
        // The dart's pilot leaves the seat before the tow, so the tow is tried on a ship with an
        // empty cockpit.
        sim.LeaveSeat(dartPilot, dart, "request"); // the dart's pilot leaves the seat
        Run(sim, 0.6f);
        // This tow goes through the client action path rather than SetTow, and linked records
        // whether it took.
        sim.PlayerAction(tug, (ActionKind)(byte)ClientActionKind.Tow, dart.Id, 0);
        var linked = sim.TowedBy(ship) == dart;
        var dartAt = dart.Pos;
        // The tug's input is set again on every step, thrusting along -Z for 600 steps.
        for (int i = 0; i < 600; i++)
        {
            ship.Input = new PilotCmd { Translate = new(0, 0, -1) };
            sim.Step();
        }
        var moved = dart.Pos.DistanceTo(dartAt);
        var gap = dart.Pos.DistanceTo(ship.Pos);
        // The dart must move more than 150 m, stay within 625 m of the tug, and still be linked at
        // the end.
        t.Report("systems.tow.pull", refused == "out_of_range" && linked && moved > 150 && gap < 625f && sim.TowedBy(ship) == dart,
            $"800 m → '{refused}'; linked={linked}; towed ship moved {moved:0} m in 10 s, gap {gap:0} m, tug {ship.Vel.Length():0} m/s, dart {dart.Vel.Length():0} m/s");

        // a towed ship rides through the tug's gate; the jump costs fuel for the mass of both ships
        ship.Input = default;
        // The dart is placed 40 m from the gate so it can ride through with the tug.
        Place(ship, sim.World.Gates[0].Pos); // at the gate's mouth
        Place(dart, sim.World.Gates[0].Pos + new Godot.Vector3(0, 0, 40));
        var fuelBefore = ship.Cargo.GetValueOrDefault("jump_fuel_cell");
        sim.PlayerAction(tug, (ActionKind)(byte)ClientActionKind.Jump, 0, 0);
        Run(sim, 4f);
        // The expected fuel uses the combined mass of tug and dart, so the jump bills both ships.
        var gateFuel = Core.Gameplay.Extraction.FuelRequired(ship.Runtime.Stats.Mass + dart.Runtime.Stats.Mass, sim.HasJumpDrive(ship), false);
        sim.Finish("systems");
        var result = sim.Result;
        var tugLeft = result?.Ships.FirstOrDefault(s => s.ShipId == ShipA);
        var dartLeft = result?.Ships.FirstOrDefault(s => s.ShipId == ShipB);
        // This looks up P3's record, the dart's pilot who left the seat, although the variable is
        // named tugCrew.
        var tugCrew = result?.Players.FirstOrDefault(p => p.PlayerId == P3);
        var ok = tugLeft?.Outcome == ShipOutcome.Extracted && dartLeft?.Outcome == ShipOutcome.Extracted && tugCrew?.Outcome == PlayerOutcome.Extracted
            && ship.Cargo.GetValueOrDefault("jump_fuel_cell") == fuelBefore - gateFuel;
        t.Report("systems.tow.extract", ok,
            $"tug {tugLeft?.Outcome}, towed {dartLeft?.Outcome}, towed crew {tugCrew?.Outcome}; fuel {fuelBefore}→{ship.Cargo.GetValueOrDefault("jump_fuel_cell")} (Core {gateFuel} for both)");
    }

    private static void EwarTest(TestRunner t)
    {
        // Two different parties are used here, because a jammer in the target's own party has no
        // effect.
        var partyA = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000e1");
        var partyB = Guid.Parse("aaaaaaaa-0000-0000-0000-0000000000e2");
        var dart = Starter("starter_fighter_dart");
        // Only ship A gets the EWAR module, so A is the jammer and B is the target.
        AddAdjacent(dart, "ewar_module");
        var sim = NewSim(dart, [new CrewAssignment(P1, CrewStation.Pilot)], Starter("starter_fighter_dart"), [new CrewAssignment(P3, CrewStation.Pilot)], partyA, partyB);
        var p1 = sim.JoinLocal(P1);
        var p3 = sim.JoinLocal(P3);
        var a = sim.ShipByShipId(ShipA);
        var b = sim.ShipByShipId(ShipB);
        // The ships start 800 m apart; the third argument of each Place points at the other ship.
        Place(a, new(-40000, 0, 0), new(), new(-40000, 0, -800));
        Place(b, new(-40000, 0, -800), new(), new(-40000, 0, 0));
        Run(sim, 1.1f);
        // The jammer is not on yet, so the pressure is expected to be 0.
        var before = sim.EwarOn(b).Pressure;
        sim.PlayerAction(p1, (ActionKind)ClientActionKind.ConvertEwar, 1, 0);
        Run(sim, 2.1f);
        var after = sim.EwarOn(b);
        var client = new SystemsClient();
        p3.ViewPos = b.Pos;
        client.ReadMessage(sim.SystemsMessageFor(p3));
        // The test checks the sim's penalties and also the client's decoded jam pressure and its
        // jammer marker for A.
        t.Report("systems.ewar.jam", before == 0 && after.Pressure > 0 && after.LockTimeMultiplier > 1 && client.Own.JamPressure > 0 && client.Jammers.Contains(a.Id),
            $"jammer at 800 m: pressure {before:0.00} → {after.Pressure:0.00} (target sensor strength {b.Runtime.Stats.SensorStrength}); sensors ×{after.SensorRangeMultiplier:0.00}, lock ×{after.LockTimeMultiplier:0.00}; client JAMMED {client.Own.JamPressure:0.00}, jammer marker {client.Jammers.Contains(a.Id)}");

        // lock breaks under the pulse and will not be acquired
        sim.PlayerAction(p3, (ActionKind)ClientActionKind.LockTarget, a.Id, 0);
        Run(sim, 0.1f);
        // After 0.1 s under pressure, B must not yet hold a lock on A.
        var heldBack = b.LockTarget == 0; // pressured: acquisition is refused
        // the lock comes through eventually, then a jam pulse breaks it
        var eventuallyLocks = RunUntil(sim, 6f, () => b.LockTarget == a.Id);
        var overpowered = RunUntil(sim, 30f, () => b.LockTarget == 0);
        t.Report("systems.ewar.lock", heldBack && eventuallyLocks && overpowered,
            $"lock held back={heldBack}, acquired after ≈{1.2f * after.LockTimeMultiplier:0.0} s={eventuallyLocks}, broken by a jam pulse within 30 s={overpowered}");

        // missiles: the same status spoils the guidance (seeker quality)
        var missile = new SimProjectile
        {
            Id = sim.NewId(), Owner = b.Id, Pos = b.Pos + new Godot.Vector3(0, 10, 0), Vel = new(0, 0, 400),
            Damage = 10, Type = DamageType.Electromagnetic, Life = 5, Kind = 1, Homing = a.Id, Seeker = 0.55f,
        };
        // The missile is added directly to the projectile list, homing on A with a seeker quality
        // of 0.55.
        sim.Projectiles.Add(missile);
        // one tick for the homing loop to apply the penalty
        Run(sim, 0.05f);
        // Any drop below the starting 0.55 counts as a pass.
        t.Report("systems.ewar.seeker", missile.Seeker < 0.55f,
            $"missile seeker 0.55 → {missile.Seeker:0.00} (penalty 0.5·P)");

        // a jammer in the target's own party does not bite
        sim.Players[P3].PartyId = partyA;
        // B is moved into A's party for 1.1 s; its pressure should fall to 0.
        Run(sim, 1.1f);
        var sameParty = sim.EwarOn(b).Pressure;
        // B's original party is restored so the remaining checks run against an opposing jammer.
        sim.Players[P3].PartyId = partyB;
        // behind the jammer, 800 m away: the effect is gone
        Place(b, a.Pos + new Godot.Vector3(0, 0, 800));
        // B is now 800 m on A's +Z side, behind the jammer, which faces -Z.
        Run(sim, 1.1f);
        var outOfRange = sim.EwarOn(b).Pressure;
        // B is put back at its original in-range spot, so the last check isolates the jammer being
        // switched off.
        Place(b, new Godot.Vector3(-40000, 0, -800));
        sim.PlayerAction(p1, (ActionKind)ClientActionKind.ConvertEwar, 0, 0);
        Run(sim, 1.1f);
        var jammerOff = sim.EwarOn(b).Pressure;
        t.Report("systems.ewar.rules", sameParty == 0 && outOfRange == 0 && jammerOff == 0,
            $"same party {sameParty:0.00}, behind the jammer {outOfRange:0.00}, jammer off {jammerOff:0.00}");
    }

    /// <summary>
    /// Helper that places a ship at the first gate, sends its pilot's Jump action, and runs 4 s for
    /// the jump to finish.
    /// </summary>
    private static void Extract(RaidSim sim, SimPlayer pilot, SimShip s)
    {
        Place(s, sim.World.Gates[0].Pos);
        sim.PlayerAction(pilot, (ActionKind)(byte)ClientActionKind.Jump, 0, 0);
        Run(sim, 4f);
    }
}
