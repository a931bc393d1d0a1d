/*
 * Gameplay state enums for ship condition, NPC behaviour, drones, raids and friendly fire. Several
 * members are aliases that share an earlier member's value, and two static classes add further
 * names as static extension properties on the enum types.
 */
namespace Brarato.Core.Gameplay;

public enum ShipCondition
{
    Operational,
    Damaged,
    Disabled,
    Abandoned,
    Destroyed,
    Extracted,
    /// <summary>
    /// Healthy, Intact and Functional all equal Operational, so comparisons treat them as the same
    /// state.
    /// </summary>
    Healthy = Operational,
    Hulk = Abandoned,
    Intact = Operational,
    Functional = Operational,
}

public enum NpcBehaviour { Patrol, Engage, Search, Escape, Retreat, ProtectCargo, Reinforce, Salvage, AttackLeaderThreats = ProtectCargo }

public enum DroneMode { Docked, Commanded, Autonomous, Returning, Recovered, Lost }

public enum DroneType { Combat, Salvage, Repair, Scout }

public enum DroneAutonomy { ReturnToBay, DefendShip, HoldPosition, SelfDestruct }

/// <summary>Autonomous: another name for ReturnToBay.</summary>
public static class DroneAutonomyNames
{
    /// <summary>
    /// DroneAutonomy.Autonomous reads like a member but adds no new enum value.
    /// </summary>
    extension(DroneAutonomy)
    {
        public static DroneAutonomy Autonomous => DroneAutonomy.ReturnToBay;
    }
}

/// <summary>Destroyed: another name for Lost.</summary>
public static class DroneModeNames
{
    extension(DroneMode)
    {
        public static DroneMode Destroyed => DroneMode.Lost;
    }
}

public enum RaidMode { SoloExpedition, StandardExtraction, HighRiskExtraction, CooperativeOperation, FactionMission, WarOperation }

public enum FriendlyFirePolicy { None, Reduced, Full }

