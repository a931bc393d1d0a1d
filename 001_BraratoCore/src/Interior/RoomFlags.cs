namespace Brarato.Core.Interior;

/// <summary>
/// Twelve of sixteen ushort bits are used, so four more flags fit.
/// </summary>
[Flags]
public enum RoomFlags : ushort
{
    None = 0,
    // A value prints with the last name declared for its bit, so each second name stands first.
    OnFire = 1 << 0,
    Fire = 1 << 0,
    Smoke = 1 << 1,
    Sparks = 1 << 2,
    Electrical = 1 << 3,
    Coolant = 1 << 4,
    Vacuum = 1 << 5,
    Vented = 1 << 5,
    Unpowered = 1 << 6,
    NoPower = 1 << 6,
    Combat = 1 << 7,
    Breach = 1 << 8,
    Sealed = 1 << 9,
    NoGravity = 1 << 10,
    NoOxygen = 1 << 11,
    LowO2 = 1 << 11,
}

/// <summary>Debris: another name for Breach, outside the enum so its text and JSON names stay as they are.</summary>
public static class RoomFlagsNames
{
    extension(RoomFlags)
    {
        public static RoomFlags Debris => RoomFlags.Breach;
    }
}
