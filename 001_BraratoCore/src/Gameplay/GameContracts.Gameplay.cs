using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay
{
    /// What the designer knows. Carried as datatypes on ShipDefinition; not part
    /// of the exchange json schema.
    public sealed record DroneCatalog
    {
        /// Drones one trained operator runs at once. The theoretical max is
        /// StationCount(drone)× this; the hull's DroneSlots caps it again.
        public int DronesPerOperator { get; init; } = 4;

        /// Returning drones are taken back into a bay only within this distance
        /// of the carrier, and only while the bay has room.
        public float RecoveryRange { get; init; } = 60f;

        public IReadOnlyList<DroneDefinition> Drones { get; init; } = Array.Empty<DroneDefinition>();

        public static readonly DroneCatalog Empty = new();

        /// <summary>
        /// Throws for an unknown id, while ForItem returns null. With duplicate ids the first entry
        /// wins.
        /// </summary>
        public DroneDefinition Get(string id)
            => Drones.FirstOrDefault(d => d.Id == id) ?? throw new KeyNotFoundException($"unknown drone '{id}'");

        public DroneDefinition? ForItem(string itemId) => Drones.FirstOrDefault(d => d.ItemId == itemId);
    }

    public enum DroneCommandKind { DefendShip, Scout, Attack, Return, Salvage, Repair, Defend = DefendShip, Recall = Return, RecoverWreckMaterial = Salvage, RepairTarget = Repair }

    /// A standing order. Issued once; the drone keeps it until it changes, so
    /// no client round-trip per tick is needed.
    public readonly record struct DroneCommand(DroneCommandKind Kind, ulong TargetId = 0, Vector3 Point = default);

    /// Runtime state. No Pos of its own — the renderer gets it as a
    /// MessageCarrierEntityPositionUpdate keyed on its id, the way the server
    /// streams NPC positions.
    public sealed class DroneState
    {
        public DroneState(ulong id, DroneDefinition definition, float hp)
        {
            // A new drone starts Commanded with a DefendShip order and full endurance.
            Id = id; Definition = definition; Hp = hp;
            Mode = DroneMode.Commanded;
            Command = new DroneCommand(DroneCommandKind.DefendShip);
            EnduranceLeft = definition.EnduranceSeconds;
            ActiveBehaviour = DroneCommandKind.DefendShip;
        }

        public ulong Id { get; }
        public DroneDefinition Definition { get; }
        public float Hp { get; set; }
        public DroneMode Mode { get; set; }
        public DroneCommand Command { get; set; }
        public float EnduranceLeft { get; set; }
        /// What the drone is doing *now*, which can differ from Command: an
        /// autonomous defender under Commanded mode still defends.
        public DroneCommandKind ActiveBehaviour { get; set; }
    }

    public readonly record struct DroneContext(bool OperatorPresent, float DistanceToCarrier,
                                               bool CarrierAlive, bool BayHasRoom);

    public static class DroneRules
    {
        /// How many drones the crew can have out right now. This is the rule the
        /// design describes: drones-per-operator is limited by the station *and*
        /// by the hull.
        public static int ControlCapacity(ShipStats stats, DroneCatalog catalog, int operatorsAtStations)
            => Math.Min(stats.DroneCapacity,
                        Math.Min(stats.CrewStationCount(CrewStation.Drone), operatorsAtStations) *
                        catalog.DronesPerOperator);

        /// Why a drone can't be launched, or null when it can.
        public static string? CanLaunch(ShipStats stats, DroneCatalog catalog, int operatorsAtStations,
                                        int launched, int dronesInBays)
        {
            if (stats.DroneCapacity <= 0) return "no_drone_bay";
            if (operatorsAtStations <= 0 || stats.CrewStationCount(CrewStation.Drone) <= 0) return "no_operator";
            if (dronesInBays <= 0) return "no_drones_loaded";
            // The earlier checks come first so the most specific reason is reported. Example: 2
            // drone stations, 3 operators and 4 per operator give min(2, 3) × 4 = 8, and a hull
            // DroneCapacity of 6 cuts this to 6.
            if (launched >= ControlCapacity(stats, catalog, operatorsAtStations)) return "control_limit";
            return null;
        }

        /// Unloaded drones keep whatever condition they had.
        public static DroneState Launch(ulong id, DroneDefinition def, float condition = 1f)
            => new(id, def, Math.Clamp(condition, 0.01f, 1f) * def.MaxHp);

        /// The autonomy rule. This is the part of the design that matters:
        /// command range is a property of the drone's *hardware ladder* and the
        /// distance to the carrier, not of nearby enemies.
        public static DroneMode Update(DroneState d, in DroneContext ctx, DroneCatalog catalog, float dt)
        {
            // Drones in a bay or already lost don't tick, so their endurance is not drained.
            if (d.Mode is DroneMode.Docked or DroneMode.Recovered or DroneMode.Lost)
                return d.Mode;

            // Checked before endurance drains. Losing the carrier loses every drone still out,
            // whatever its mode.
            if (d.Hp <= 0f || !ctx.CarrierAlive) return d.Mode = DroneMode.Lost;

            d.EnduranceLeft -= dt;

            // Return when told, when endurance runs out, or when the drone is
            // beyond its control range from the carrier.
            bool returning = d.EnduranceLeft <= 0f ||
                             ctx.DistanceToCarrier > d.Definition.ControlRange ||
                             (ctx.OperatorPresent && d.Command.Kind == DroneCommandKind.Return);

            // Autonomy applies only when the drone is not already returning. Range and endurance
            // send it home even with no operator, so SelfDestruct never overrides them. A Return
            // order counts only while an operator is present.
            if (!returning && !ctx.OperatorPresent)
            {
                switch (d.Definition.Autonomy)
                {
                    case DroneAutonomy.SelfDestruct: return d.Mode = DroneMode.Lost;
                    case DroneAutonomy.ReturnToBay:  returning = true; break;
                    case DroneAutonomy.DefendShip:
                        d.ActiveBehaviour = DroneCommandKind.DefendShip;
                        return d.Mode = DroneMode.Autonomous;
                    default:
                        d.ActiveBehaviour = DroneCommandKind.Scout;
                        return d.Mode = DroneMode.Autonomous;
                }
            }

            if (returning)
            {
                d.ActiveBehaviour = DroneCommandKind.Return;
                // Recovery is checked before the loss cutoff, so a drone within range of a bay
                // with room is still recovered however far its endurance has run below zero.
                if (ctx.DistanceToCarrier <= catalog.RecoveryRange && ctx.BayHasRoom)
                    return d.Mode = DroneMode.Recovered;
                // Too far to fly back *and* to be picked up: it's gone.
                if (d.EnduranceLeft <= -60f) return d.Mode = DroneMode.Lost;
                return d.Mode = DroneMode.Returning;
            }

            // Only a commanded drone with an operator takes its behaviour from its Command.
            d.ActiveBehaviour = d.Command.Kind;
            return d.Mode = DroneMode.Commanded;
        }

        /// Drones have no shields: armor mitigates the hit, but at least a
        /// quarter of it always lands.
        public static float ApplyDamage(DroneState d, float amount, DamageType type)
        {
            // The floor wins whenever armor would remove more than three quarters of the hit.
            // Example: a 100 hit against Armor × ArmorMultiplier(type) of 90 gives max(25, 10), so
            // 25 lands.
            float mitigated = Math.Max(amount * 0.25f,
                                       amount - d.Definition.Armor * ShipRuntime.ArmorMultiplier(type));
            // Capped at the remaining Hp, so a lethal hit on a positive-Hp drone leaves Hp at
            // exactly zero and returns only the damage actually absorbed.
            var taken = Math.Min(d.Hp, mitigated);
            d.Hp -= taken;
            if (d.Hp <= 0f) d.Mode = DroneMode.Lost;
            return taken;
        }

        /// The drone as it comes back into a bay: the same item it left as, at
        /// its current condition. Returns null for a drone that was lost.
        public static ItemStack? ToItem(DroneState d)
            => d.Mode is DroneMode.Docked or DroneMode.Recovered && d.Hp > 0
                ? new ItemStack(d.Definition.ItemId, 1, Math.Clamp(d.Hp / d.Definition.MaxHp, 0f, 1f))
                : null;

        /// After combat, what comes home: docked or recovered drones become
        /// items, every other drone is listed as lost.
        public static (List<ItemStack> items, List<ulong> lost) Extraction(IEnumerable<DroneState> drones)
        {
            var items = new List<ItemStack>();
            var lost = new List<ulong>();
            // Sorting by id makes the output order independent of the order the drones are passed
            // in.
            foreach (var d in drones.OrderBy(d => d.Id))
            {
                var item = ToItem(d);
                // Anything not docked or recovered with Hp above zero counts as lost, including
                // drones still Commanded, Autonomous or Returning.
                if (item != null) items.Add(item); else lost.Add(d.Id);
            }
            return (items, lost);
        }
    }

    /// What an ally or the NPC controller knows about something to shoot. Carved
    /// out of the design's TargetInfo interface so Kulvax can be tested and
    /// balanced without a running game loop.
    public readonly record struct Combatant(ulong EntityId, Guid? PartyId, string? NpcFactionId)
    {
        /// Same faction id as the controller and the NPC frame encoders. A
        /// separate bool would be a second source of truth for the same fact.
        public bool IsNpc => NpcFactionId is not null;
    }

    public readonly record struct TargetInfo(Combatant Who, float Distance, bool IsAttackingMe,
                                             float Threat, bool IsCargoCarrier, float HpFraction);
}
