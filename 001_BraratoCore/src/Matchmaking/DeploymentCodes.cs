namespace Brarato.Core.Matchmaking;

/// <summary>
/// Stable reason codes for the matchmaking/deployment path. Centralised so every side that produces
/// or renders them can't drift apart on a string literal.
/// </summary>
public static class DeploymentCodes
{
    /// <summary>
    /// These are matched as exact strings by every side that produces or shows them. Renaming a
    /// value silently breaks the match, so add a new code instead of editing one.
    /// </summary>
    public const string EmptyGroup = "empty_group";
    public const string GroupTooLarge = "group_too_large";
    public const string QueueSizeMismatch = "queue_size_mismatch";
    public const string DuplicatePlayer = "duplicate_player";                // a player picked twice in one batch
    public const string NoAssignment = "no_assignment";                      // member has no plan entry
    public const string AmbiguousAssignment = "ambiguous_assignment";
    public const string ShipNotFound = "ship_not_found";
    public const string NotShipOwner = "not_ship_owner";
    /// <summary>
    /// About the ship rather than the member; DuplicatePlayer covers repeated players.
    /// </summary>
    public const string ShipDeployedTwice = "ship_deployed_twice";           // same ship placed for >1 member
    /// <summary>
    /// Its text differs from ValidationCodes.NoPilotStation, so the two don't match.
    /// </summary>
    public const string NoPilotSeat = "no_pilot_seat";
    public const string HostNotDeploying = "host_not_deploying";
    public const string NotPermitted = "not_permitted";
    public const string StationUnavailable = "station_unavailable";
    public const string InvalidStation = "invalid_station";
    public const string CarrierNotDeploying = "carrier_not_deploying";
    public const string NoHangarSpace = "no_hangar_space";
}
