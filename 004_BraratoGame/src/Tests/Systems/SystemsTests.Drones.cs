/*
 * Runs the drone systems through one shared simulation, stage by stage: seating and bay capacity,
 * launch rights, defend, manual attack, the client network message, repair, salvage, damage to a
 * drone, autonomy after the operator leaves, recall, a typed relaunch and extraction. Each stage
 * reports a pass flag and a diagnostic string through `t.Report`. The stages build on each other's
 * state, so their order matters. For example, recall expects four drone items back in cargo, the
 * typed relaunch then takes one out, and extraction expects three.
 */
using Brarato.Core.Contracts;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid.Systems;
using static Brarato.Game.Common.GameData;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests.Systems;

public static partial class SystemsTests
{
    /// <summary>The full pass over bays, command, repair, salvage and the extraction rule.</summary>
    private static void Drones(TestRunner t)
    {
        // The gunship gets an adjacent drone bay, and the seat check below expects this to give a
        // bay capacity of 4.
        var mom = Starter("starter_gunship_bastion");
        AddAdjacent(mom, "drone_bay");
        // P2 in the drone operator seat is the crew member expected to command drones, while P1 in
        // the captain seat is used to prove that a non-operator is refused.
        var crew = new List<CrewAssignment>
        {
            new CrewAssignment(P1, CrewStation.CaptainSeat),
            new CrewAssignment(P2, CrewStation.DroneOperator),
        };
        var fighter = Starter("starter_fighter_dart");
        var willow = new List<CrewAssignment> { new CrewAssignment(P3, CrewStation.CaptainSeat) };
        // Four drone items (two combat, one salvage, one repair) fill the capacity of 4 exactly,
        // so a single launch can empty the bays.
        var cargo = new List<ItemStack>
        {
            new("drone_combat", 2, 1f), new("drone_salvage", 1, 1f), new("drone_repair", 1, 1f),
        };
        var sim = NewSim(mom, crew, fighter, willow, cargo: cargo);
        var pilot = sim.JoinLocal(P1);
        var operatorP = sim.JoinLocal(P2);
        var momS = sim.ShipByShipId(ShipA);
        var other = sim.ShipByShipId(ShipB);
        // ShipB sits 30000 units away along z and is used later only as the owner of the test
        // projectile.
        Place(momS, new Vector3(-40000, 0, 0));
        Place(other, new Vector3(-40000, 0, 30000));

        // A short run lets the joins and seating settle before `SeatStation` and the bay counts
        // are read.
        Run(sim, 0.2f);
        t.Report(
            "systems.drones.seat",
            operatorP.SeatStation == CrewStation.DroneOperator && sim.CanCommandDrones(operatorP, momS) &&
            !sim.CanCommandDrones(pilot, momS) && momS.Runtime.Stats.DroneCapacity == 4
            && sim.DronesInBays(momS) == 4,
            $"operator seat {operatorP.SeatStation}; operator may command {sim.CanCommandDrones(operatorP, momS)}, " +
            $"pilot {sim.CanCommandDrones(pilot, momS)}; bay capacity {momS.Runtime.Stats.DroneCapacity}, " +
            $"loaded {sim.DronesInBays(momS)}");

        // Launch: the pilot requests, the operator launches, then the aggregate block text.
        sim.PlayerAction(pilot, ActionKind.Drone, 1);                // pilot -> refused server-side
        // `Drones.Count` is sampled after each request: the pilot's request must leave it at 0,
        // and the operator's launch must put all four out at once.
        var launchedByPilot = sim.Drones.Count;
        sim.PlayerAction(operatorP, ActionKind.Drone, 1);
        var launched = sim.Drones.Count;
        // With every drone item used up, the next launch is expected to be blocked with
        // "no_drones_loaded".
        var blockText = sim.DroneLaunchBlock(momS);
        Run(sim, 3f);
        // The empty check avoids calling `Min` on an empty sequence. A minimum distance over 5 m
        // after 3 s shows that every drone left the carrier.
        var droneOut = sim.Drones.Values.Count == 0
            ? 0f : sim.Drones.Values.Min(d => d.Pos.DistanceTo(momS.Pos));
        t.Report(
            "systems.drones.launch",
            launchedByPilot == 0 && launched == 4 && DroneItemCount(momS) == 0
            && blockText == "no_drones_loaded" && droneOut > 5f,
            $"pilot launch -> {launchedByPilot}; operator launch -> {launched}; drone items left " +
            $"{DroneItemCount(momS)}; next launch block '{blockText}'; min distance after 3 s {droneOut:0.0} m");
        // Defend: a hostile close to the carrier pulls the drones into defending it.
        var hostile = sim.Ships.Values.First(s => s.IsNpc && !s.IsDebris);
        Place(hostile, momS.Pos + new Vector3(900, 0, 0));
        // Clearing the brain keeps the hostile at its 900 m spot, so only the drones' reaction is
        // measured.
        hostile.Brain = null;                                              // hold still
        var hp0 = TotalHp(hostile);
        // Both conditions must hold within 25 s: some drone has to be defending against the
        // hostile, and the hostile must lose more than 50 hp.
        var reacted = RunUntil(sim, 25f, () =>
            sim.Drones.Values.Any(d => d.Target == hostile.Id
                && d.Core.ActiveBehaviour == DroneCommandKind.Defend) && TotalHp(hostile) < hp0 - 50);
        t.Report(
            "systems.drones.defend",
            reacted,
            $"hostile at 900 m: behaviours {string.Join(",", sim.Drones.Values.Select(d =>
                $"{d.Core.Definition.Type}:{d.Core.ActiveBehaviour}"))}; npc hp " +
            $"{hp0:0} -> {TotalHp(hostile):0}");

        // Attack: a manual order at a 2.2 km hostile picks the two armed drones and beats 50 hp off.
        Place(hostile, momS.Pos + new Vector3(2200, 300, 0));
        // Drone order 3 carries the hostile's id as its target. The check expects exactly two
        // drones to take the Attack command, matching the two combat drones loaded.
        sim.PlayerAction(operatorP, ActionKind.Drone, 3, hostile.Id);
        var hp1 = TotalHp(hostile);
        // Destruction of the hostile also counts as success, because the ship then leaves
        // `sim.Ships`.
        var attacked = RunUntil(sim, 40f, () =>
            TotalHp(hostile) < hp1 - 50 || !sim.Ships.ContainsKey(hostile.Id));
        var armedDrones = sim.Drones.Values.Count(d => d.Core.Command.Kind == DroneCommandKind.Attack);
        t.Report("systems.drones.attack", attacked && armedDrones == 2,
            $"attack order at 2.2 km -> {armedDrones} armed drones; npc hp {hp1:0} -> " +
            $"{(sim.Ships.ContainsKey(hostile.Id) ? TotalHp(hostile) : 0):0}");
        // The hostile is removed so it cannot interfere with the stages that follow.
        sim.DestroyShip(hostile);

        // Network: the drone state travels to a client and reports the blockers.
        operatorP.ViewPos = momS.Pos;
        // A fresh client decodes the message built for the operator, and it must mirror every
        // server drone by id, position to within 0.01, mothership and type index.
        var client = new SystemsClient();
        client.ReadMessage(sim.SystemsMessageFor(operatorP));
        var shown = client.Drones.Count == sim.Drones.Count
            && client.Own is { Valid: true, CanCommand: true }
            && client.Own.DronesOut == sim.Drones.Count
            && client.Drones.Values.All(cd => sim.Drones.TryGetValue(cd.Id, out var d)
                && cd.Pos.DistanceTo(d.Pos) < 0.01f && cd.Mothership == momS.Id && cd.Type == d.TypeIndex);
        t.Report("systems.drones.net", shown,
            $"client sees {client.Drones.Count}/{sim.Drones.Count} drones, own capacity " +
            $"{client.Own!.DroneCapacity}, out {client.Own.DronesOut}, " +
            $"in bays {client.Own.DronesInBays}, block '{client.Own.LaunchBlock}'");

        // Repair: a damaged carrier module is brought back up by the repair order.
        var victim = momS.Runtime.Modules.Values.First(m =>
            !m.Definition.IsPilotStation && m.Definition.MaxHp > 300 && !m.Definition.HasTag("drones"));
        // Each hit is 30% of max hp, and the loop stops once hp is at or below 60%, or after 40
        // hits. If the hits land in full, a 500 hp module goes 500 → 350 → 200 and stops after two
        // hits.
        for (var i = 0; i < 40 && momS.Runtime.Modules[victim.Slot].Hp > victim.MaxHp * 0.6f; i++)
        {
            sim.ApplyHit(momS, victim.Slot, victim.MaxHp * 0.3f, DamageType.Kinetic, null, momS.Pos);
        }

        var vhp0 = momS.Runtime.Modules[victim.Slot].Hp;
        // Drone order 6 needs no target. Success means the damaged module gains more than 60 hp
        // within 25 s.
        sim.PlayerAction(operatorP, ActionKind.Drone, 6);
        var repaired = RunUntil(sim, 25f,
            () => momS.Runtime.Modules[victim.Slot].Hp > vhp0 + 60);
        t.Report(
            "systems.drones.repair",
            repaired,
            $"{victim.Definition.Name} hp {vhp0:0} -> {momS.Runtime.Modules[victim.Slot].Hp:0}/{victim.MaxHp:0}");

        // Salvage: a wreck is stripped and the pieces end up in the carrier's cargo.
        var wreck = sim.CreateShip(
            Starter("starter_fighter_dart"), null, momS.Pos + new Vector3(0, 0, 400), Quaternion.Identity);
        // Flagging the ship as debris, with the debris faction, turns the fresh dart into a wreck
        // that salvage order 5 can target.
        wreck.IsDebris = true;
        wreck.Faction = "debris";
        // `cargo0` is the total item count across the carrier's cargo, and salvage passes once at
        // least two items have been added to it.
        int wreckModules = wreck.Runtime.Modules.Count, cargo0 = momS.Cargo.Values.Sum();
        sim.PlayerAction(operatorP, ActionKind.Drone, 5, wreck.Id);
        var salvaged = RunUntil(sim, 30f, () => momS.Cargo.Values.Sum() >= cargo0 + 2);
        t.Report("systems.drones.salvage", salvaged,
            $"wreck {wreckModules} modules -> {(sim.Ships.ContainsKey(wreck.Id) ? wreck.Runtime.Modules.Count : 0)}; " +
            $"carrier cargo items {cargo0} -> {momS.Cargo.Values.Sum()}");

        // Damage: a kinetic shot hits a drone; then the operator leaves and the autonomous drones return.
        var combat = sim.Drones.Values.First();
        var combatHp = combat.Core.Hp;
        // The shot starts 3 m behind the drone, advanced by one 1/60 s step of the drone's own
        // motion, and closes at 300 m/s relative to it. That is 5 m per step, so it reaches the
        // drone within the short 0.1 s run.
        sim.Projectiles.Add(new SimProjectile
        {
            Id = sim.NewId(), Owner = other.Id,
            Pos = combat.Pos - new Vector3(3, 0, 0) + combat.Vel * (1f / 60f),
            Vel = new Vector3(300, 0, 0) + combat.Vel, Damage = 40, Type = DamageType.Kinetic, Life = 2,
        });
        Run(sim, 0.1f);
        t.Report("systems.drones.damage", combat.Core.Hp < combatHp,
            $"drone hp {combatHp:0} -> {combat.Core.Hp:0} (40 kinetic, armor {combat.Core.Definition.Armor})");

        // Once the operator is gone, every autonomous drone must be Returning, and the salvage
        // drone must be back in cargo as one item.
        sim.LeaveSeat(operatorP, momS, "request");
        var switched = RunUntil(sim, 30f, () =>
            sim.Drones.Values.Where(d => d.Core.Definition.Autonomy == DroneAutonomy.Autonomous)
                .All(d => d.Core.Mode == DroneMode.Returning)
            && momS.Cargo.GetValueOrDefault("drone_salvage") == 1);
        t.Report("systems.drones.autonomy", switched,
            $"operator gone: modes {string.Join(",", sim.Drones.Values.Select(d => $"{d.Core.Definition.Type}:{d.Core.Mode}"))}; " +
            $"salvage drone back in cargo {momS.Cargo.GetValueOrDefault("drone_salvage")}");

        // Recall: the operator takes the seat again and calls every drone back into cargo.
        var back = momS.Interior.Seats.First(s => s.Station == CrewStation.DroneOperator);
        // The Station action with the operator seat's slot puts the operator back in that seat
        // before the recall order 2.
        sim.PlayerAction(operatorP, ActionKind.Station, back.Slot);
        sim.PlayerAction(operatorP, ActionKind.Drone, 2);
        // This captures the out count straight after the recall order, before any drone has flown
        // home.
        var recalled = sim.DronesOut(momS);
        var flown = RunUntil(sim, 40f, () => sim.DronesOut(momS) == 0);
        t.Report("systems.drones.recall", operatorP.SeatStation == CrewStation.DroneOperator &&
            flown && DroneItemCount(momS) == 4,
            $"re-seated {operatorP.SeatStation}; recalled {recalled} -> out {sim.DronesOut(momS)}; " +
            $"drone items in cargo {DroneItemCount(momS)}/4");
        // The launch parameter is the salvage type index plus one, and the check expects exactly
        // one drone out, of that type.
        sim.PlayerAction(operatorP, ActionKind.Drone, 1, TypeIndex("drone_salvage") + 1);
        var reLaunched = sim.DronesOut(momS) == 1
            && sim.Drones.Values.Single(d => d.Mothership == momS.Id).Core.Definition.Id == "drone_salvage";
        // Extraction: jump away; the salvage item survives, the launched drone does not.
        var gate = sim.World.Gates[0];
        // With the carrier at the first gate, the pilot triggers the jump. After 4 s, `Finish`
        // builds the result that is read next.
        Place(momS, gate.Pos);
        sim.PlayerAction(pilot, ActionKind.JumpGate, 0);
        Run(sim, 4f);
        sim.Finish("systems");
        var result = sim.Result?.Ships.FirstOrDefault(s => s.ShipId == ShipA);
        // Only cargo entries that `Content.Drones` maps to a drone are counted, and -1 marks a
        // missing result. Three are expected, which is the four items minus the launched salvage
        // drone.
        var returned = result == null
            ? -1 : result.Cargo.Where(c => Content.Drones.ForItem(c.ItemId) != null).Sum(c => c.Count);
        t.Report("systems.drones.extraction", reLaunched && result != null
            && result.Outcome == ShipOutcome.Extracted && returned == 3,
            $"typed launch ok={reLaunched}; carrier {result?.Outcome}; drone items in result {returned} " +
            $"(the launched salvage drone is lost)");
    }
}
