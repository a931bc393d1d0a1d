/*
 * Gives the damage view its own names for RoomFlags values. Each constant holds the same value as
 * its RoomFlags member, so a flag test passes or fails alike under either name.
 */
using Brarato.Core.Interior;

namespace Brarato.Game.Client.Raid.Interior;

/// <summary>Room flags under the names the damage view reads them by.</summary>
public static class RoomDamageFlags
{
    public const RoomFlags None = RoomFlags.None;
    public const RoomFlags Fire = RoomFlags.Fire;
    public const RoomFlags Smoke = RoomFlags.Smoke;
    /// <summary>
    /// From here several names differ from the flag they stand for, such as Alarm for Combat and
    /// Suppressed for Sealed.
    /// </summary>
    public const RoomFlags Sparking = RoomFlags.Sparks;
    public const RoomFlags ElectricalArc = RoomFlags.Electrical;
    public const RoomFlags CoolantSpray = RoomFlags.Coolant;
    public const RoomFlags Vented = RoomFlags.Vented;
    public const RoomFlags LightsFlicker = RoomFlags.NoPower;
    public const RoomFlags Alarm = RoomFlags.Combat;
    public const RoomFlags Breach = RoomFlags.Breach;
    public const RoomFlags Suppressed = RoomFlags.Sealed;
    public const RoomFlags ZeroGravityFail = RoomFlags.NoGravity;
}
