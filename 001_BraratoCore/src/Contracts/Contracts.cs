namespace Brarato.Core.Contracts;

public enum ShipStatus { Hangar, Deployed, Destroyed }

public enum PlayerOutcome { Extracted, Killed, Disconnected, Survived = Extracted, Left = Disconnected, Died = Killed, Absent = Disconnected }

/// <summary>Matchmaking queue shapes. Solo = 1v1; Duo/Trio = 2v2/3v3.</summary>
public enum QueueType { Solo, Duo, Trio, Squad, Flexible }

/// <summary>
/// These strings are the kind keys; changing a value changes what gets matched.
/// </summary>
public static class WarContributionKinds
{
    public const string NpcKill = "npc_kill";
    public const string Objective = "objective";
    public const string Extraction = "extraction";
}

public enum TicketState { Searching, Assigned, Cancelled, Failed }

/// <summary>
/// Adds Abandoned and Disabled beyond PlayerOutcome's cases.
/// Stranded is another name for Disabled.
/// </summary>
public enum ShipOutcome { Extracted, Destroyed, Abandoned, Disabled, Stranded = Disabled, Survived = Extracted, LootedAndLeft = Abandoned, Lost = Destroyed }
