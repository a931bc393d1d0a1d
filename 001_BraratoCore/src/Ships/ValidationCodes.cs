/*
 * Twenty-six distinct snake case string codes for ship layout validation results. As consts, their
 * text is compiled into each assembly that reads them, so changing a value means rebuilding those
 * assemblies.
 */
namespace Brarato.Core.Ships;

public static class ValidationCodes
{
    /// <summary>
    /// Empty is the text "empty", not an empty string.
    /// </summary>
    public const string Empty = "empty";
    public const string UnknownModule = "unknown_module";
    public const string InvalidRotation = "invalid_rotation";
    public const string DuplicateSlot = "duplicate_slot";
    /// <summary>
    /// It shares its name, not its type, with PropIssue.Overlap; that enum value does not convert
    /// to this string.
    /// </summary>
    public const string Overlap = "overlap";
    public const string TooManyModules = "too_many_modules";
    public const string TooLarge = "too_large";
    public const string Disconnected = "disconnected";
    /// <summary>
    /// Its text differs from the deployment code no_pilot_seat, so the two do not compare equal as
    /// strings.
    /// </summary>
    public const string NoPilotStation = "no_pilot_station";
    public const string NoPowerSource = "no_power_source";
    public const string PowerDeficit = "power_deficit";
    public const string ZeroThrust = "zero_thrust";
    public const string UnreachableCrewStation = "unreachable_crew_station";
    public const string RotationNotAllowed = "rotation_not_allowed";
    public const string HeatDeficit = "heat_deficit";
    public const string NoForwardThrust = "no_forward_thrust";
    public const string NoRedundancy = "no_redundancy";
    public const string WeaponArcBlocked = "weapon_arc_blocked";
    public const string ThrustTorque = "thrust_torque";
    public const string DeckUnreachable = "deck_unreachable";
    public const string InvalidJoin = "invalid_join";
    public const string InvalidFaceOverride = "invalid_face_override";
    public const string RoomTooLarge = "room_too_large";
    public const string RoomExtensionBonus = "room_extension_bonus";
    public const string TooMuchDecor = "too_much_decor";
    public const string DecorBlocked = "decor_blocked";
}
