namespace Brarato.Core.Gameplay;

/// <summary>
/// Covers live states and terminal ones together.
/// </summary>
public enum ShipCondition
{
    Operational,
    Damaged,
    Disabled,
    Abandoned,
    Destroyed,
    Extracted,
}

public enum NpcBehaviour { Patrol, Engage, Search, Escape, Retreat, ProtectCargo, Reinforce, Salvage }

public enum DroneMode { Docked, Commanded, Autonomous, Returning, Recovered, Lost }

public enum DroneType { Combat, Salvage, Repair, Scout }

public enum DroneCommandKind { Attack, DefendShip, Salvage, Repair, Scout, Return }

/// <summary>
/// What a drone does when it is not under direct command.
/// </summary>
public enum DroneAutonomy { ReturnToBay, DefendShip, HoldPosition, SelfDestruct }

public enum RaidMode { SoloExpedition, StandardExtraction, HighRiskExtraction, CooperativeOperation, FactionMission, WarOperation }

public enum ObjectiveKind { Extract, ExtractWithLoot, PartyNpcKills, FactionKills, ObjectiveEvents }

public enum FriendlyFirePolicy { None, Reduced, Full }

/// <summary>Party force posture.</summary>
public enum PartyHostility { Hostile, Neutral }
