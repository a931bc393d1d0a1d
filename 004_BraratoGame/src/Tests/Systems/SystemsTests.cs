using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;
using Ids = System.Collections.Generic.Dictionary<int, float>;

namespace Brarato.Game.Tests.Systems;

/// <summary>
///     Headless tests for the gameplay systems: drones, mining, PvP, fuel,
///     towing, EWAR, objectives, NPC behaviours and carriers.
/// </summary>
public static partial class SystemsTests
{
    public static async Task Run(TestRunner t)
    {
        // With --demo-out set, only the demo is written and no test group runs.
        var demoOut = Common.Args.Get("--demo-out");
        if (demoOut != null)
        {
            WriteDemo(demoOut);
            return;
        }

        // Each group runs under Guard, so an exception is reported as that group's failure and the
        // remaining groups still run.
        Guard(t, "systems.drones", () => Drones(t));
        Guard(t, "systems.mining", () => Mining(t));
        Guard(t, "systems.pvp", () => Pvp(t));
        Guard(t, "systems.fuel", () => Fuel(t));
        Guard(t, "systems.towing", () => Towing(t));
        Guard(t, "systems.ewar", () => EwarTest(t));
        Guard(t, "systems.objectives", () => ObjectivesTest(t));
        Guard(t, "systems.npc", () => NpcBehaviours(t));
        Guard(t, "systems.round2", () => Round2(t));
        Guard(t, "systems.carrier", () => CarrierTest(t));
        await Task.CompletedTask;
    }

    private static void Guard(TestRunner t, string name, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            t.Report(name, false, ex.ToString());
        }
    }


    /// <summary>
    /// Cloned so a test can change the blueprint without altering shared content.
    /// </summary>
    public static Blueprint Starter(string id) => GameData.Content.Blueprints[id].Blueprint.Clone();

    /// <summary>A clone of the content's first starter blueprint.</summary>
    public static Blueprint Starter() => GameData.Content.StarterBlueprints.First().Blueprint.Clone();

    /// <summary>
    ///     Append a module next to an existing one, at the first spot (one or two
    ///     cells away) where it neither overlaps nor disconnects the ship.
    ///     Throws when no spot fits.
    /// </summary>
    public static void AddAdjacent(Blueprint bp, string moduleId)
    {
        foreach (var anchor in bp.Modules.ToList())
        foreach (var d in Directions.All)
        for (var gap = 1; gap <= 2; gap++)
        {
            // Placement is tried on a clone first, so a rejected spot never changes bp.
            var trial = bp.Clone();
            trial.Add(moduleId, anchor.Position + Directions.ToInt3(d) * gap, 0);
            var trialReport = ShipValidator.Validate(trial, GameData.Modules);
            // Only overlap and disconnection reject a spot; any other validation finding is
            // accepted.
            if (trialReport.Has("overlap") || trialReport.Has("disconnected")) continue;
            bp.Add(moduleId, anchor.Position + Directions.ToInt3(d) * gap, 0);
            return;
        }

        throw new InvalidOperationException($"no free spot for {moduleId}");
    }

    /// <summary>NewSim with ship A in the attacking party and ship B in the defending one.</summary>
    public static RaidSim NewSim(Blueprint a, List<CrewAssignment> crewA, Blueprint b, List<CrewAssignment> crewB,
        Guid? attackerParty, Guid? defenderParty) => NewSim(a, crewA, b, crewB, partyA: attackerParty, partyB: defenderParty);

    /// <summary>NewSim with extra cargo for ship A.</summary>
    public static RaidSim NewSim(Blueprint a, List<CrewAssignment> crewA, Blueprint b, List<CrewAssignment> crewB,
        List<ItemStack> cargo) => NewSim(a, crewA, b, crewB, cargoA: cargo);

    /// <summary>NewSim with extra items in ship A's manifest cargo.</summary>
    public static RaidSim NewSim(Blueprint a, List<CrewAssignment> crewA, Blueprint b, List<CrewAssignment> crewB,
        ItemStack[] manifest) => NewSim(a, crewA, b, crewB, cargoA: [.. manifest]);

    public static RaidSim NewSim(Blueprint a, List<CrewAssignment> crewA, Blueprint b, List<CrewAssignment> crewB,
        Guid? partyA = null, Guid? partyB = null, List<ItemStack>? cargoA = null)
    {
        var raidId = Guid.NewGuid();
        // Picks the first raid type in sorted order, so every run uses the same raid.
        var raidType = GameData.Content.Raids.Keys.Order().First();
        // A fixed seed keeps runs reproducible.
        const long seed = 777;
        var ruling = "local";
        var sim = new RaidSim(new RaidManifest(raidId, raidType, seed, ruling,
            [
                new ManifestPlayer(P1, "Alpha", partyA), new ManifestPlayer(P2, "Bravo", partyA),
                new ManifestPlayer(P3, "Charlie", partyB)
            ],
            [
                new ManifestShip(ShipA, P1, "Alpha One", a, new Ids(),
                    [new ItemStack("repair_kit", 2), new ItemStack("jump_fuel_cell", 4), ..cargoA ?? []],
                    [new ItemStack("ammo_autocannon", 300)], crewA),
                new ManifestShip(ShipB, P3, "Charlie One", b, new Ids(),
                    [new ItemStack("jump_fuel_cell", 4)], [new ItemStack("ammo_autocannon", 300)], crewB)
            ], DateTimeOffset.UtcNow, 25), Encoding.UTF8.GetBytes("systems"));
        sim.FastExtraction = true;
        foreach (var s in sim.Ships.Values.Where(s => s.IsNpc))
        {
            // NPC ships are moved far from the fight and spaced 400 apart per id; id 2 lands at
            // 60800 on each axis.
            s.State.Position = ShipGeometry.N(new Vector3(60000f, 0f, 60000f) + Vector3.One * s.Id * 400f);
            s.InvalidateXform();
        }

        return sim;
    }

    public static void Run(RaidSim sim, float seconds)
    {
        // Steps at a fixed 60 Hz, so 2.5 s gives 150 steps; stops early once the raid ends.
        for (var i = 0; i < Mathf.CeilToInt(seconds / (1f / 60f)) && !sim.Ended; i++) sim.Step();
    }

    public static bool RunUntil(RaidSim sim, float maxSeconds, Func<bool> done)
    {
        for (var i = 0; i < Mathf.CeilToInt(maxSeconds / (1f / 60f)) && !sim.Ended; i++)
        {
            sim.Step();
            if (done()) return true;
        }

        // Checks once more after the loop, so a condition met when the raid ended still counts;
        // with maxSeconds of 0 no step runs.
        return done();
    }

    /// <summary>Places the ship with its nose toward <paramref name="facing"/>.</summary>
    public static void Place(SimShip s, Vector3 pos, Vector3 vel, Vector3 facing) => Place(s, pos, vel, lookAt: facing);

    public static void Place(SimShip s, Vector3 pos, Vector3 vel = default, Vector3? lookAt = null)
    {
        s.State.Position = ShipGeometry.N(pos);
        s.State.LinearVelocity = ShipGeometry.N(vel);
        s.State.AngularVelocity = default;
        if (lookAt is { } target)
            s.State.Orientation = ShipGeometry.N(Basis.LookingAt((target - pos).Normalized(), Vector3.Up).GetRotationQuaternion());
        s.InvalidateXform();
    }

    /// <summary>
    /// Includes shield points as well as module hit points.
    /// </summary>
    public static float TotalHp(SimShip s) => s.Runtime.Modules.Values.Sum(m => m.Hp) + s.Runtime.ShieldHp;

    private static int DroneItemCount(SimShip s)
    {
        return s.Cargo.Where(kv => GameData.Content.Drones.ForItem(kv.Key) != null).Sum(kv => kv.Value);
    }

    private static int TypeIndex(string droneId)
    {
        return RaidSim.DroneTypeIndex(GameData.Content.Drones.Get(droneId));
    }

    /// <summary>
    /// Damages each pilot-station module in small kinetic steps until it stops working, so the
    /// ship is left without a helm while the module stays on board.
    /// </summary>
    public static void DisablePilotStation(RaidSim sim, SimShip s)
    {
        foreach (var m in s.Runtime.Modules.Values.Where(m => m.Definition.IsPilotStation).ToList())
            for (var i = 0; i < 10000 && m.IsOperational && m.Hp > 0f && sim.Ships.ContainsKey(s.Id); i++)
                s.Runtime.ApplyDamage(m.Slot, 5f, DamageType.Kinetic);
    }

    /// <summary>
    /// The carrier alone, or with the dart docked in its bay, makes an optional 2 s yaw flip and
    /// then a 6 s decoupled forward burn. Returns the largest |ω| seen; speed is the carrier's
    /// speed at the end.
    /// </summary>
    private static float BurnTorque(bool docked, out float speed, bool flip)
    {
        var sim = NewSim(CarrierBp(), new List<CrewAssignment> { new(P1, CrewStation.Pilot) }, Starter("starter_fighter_dart"),
                         new List<CrewAssignment> { new(P3, CrewStation.Pilot) });
        sim.JoinLocal(P1);
        sim.JoinLocal(P3);
        var carrier = sim.ShipByShipId(ShipA);
        var dart = sim.ShipByShipId(ShipB);
        Place(carrier, new Vector3(-40_000f, 0, 0));
        var bay = carrier.Runtime.Stats.HangarBays[0];
        if (docked)
        {
            Place(dart, sim.BayWorld(carrier, bay));
            sim.DockAtStart(dart, carrier);
        }
        else Place(dart, new Vector3(-40_000f, 0, 5000f));
        Run(sim, 0.2f);
        carrier.Assist = FlightAssist.Dampers;
        var flipSteps = flip ? 120 : 0;
        var maxSpin = 0f;
        for (var i = 0; i < flipSteps + 360; i++)
        {
            carrier.Input = new PilotCmd
            {
                Rotate = i < flipSteps ? new Vector3(0f, 1f, 0f) : Vector3.Zero,
                Translate = i >= flipSteps ? new Vector3(0f, 0f, -1f) : Vector3.Zero,
            };
            sim.Step();
            maxSpin = Mathf.Max(maxSpin, carrier.AngVelWorld.Length());
        }
        carrier.Input = default;
        speed = carrier.Vel.Length();
        return maxSpin;
    }
}
