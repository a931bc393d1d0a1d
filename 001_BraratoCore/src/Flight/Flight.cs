using System.Numerics;

using Brarato.Core.Ships;

namespace Brarato.Core.Flight;

/// <summary>Quantized throttle setting, -2..+4. Each is an ABSOLUTE speed setting;
/// negative settings run the main drive in reverse.</summary>
public enum Telegraph : sbyte { FullReverse = -2, HalfReverse = -1, Stop = 0, Quarter = 1, Half = 2, ThreeQuarter = 3, Full = 4, Ahead = Full, Associate = Full, FullAhead = Full, ThreeQuarters = ThreeQuarter }

/// <summary>The active control mode. Coupled and Decoupled are aliases of
/// Assisted and Inertial.</summary>
public enum FlightMode { Assisted, Inertial, Coupled = Assisted, Decoupled = Inertial }

/// <summary>
/// A bit set; values combine.
/// </summary>
[Flags]
public enum FlightAssist
{
    None = 0,
    // Other names for the three bits stand before them, so a value prints with its own name.
    Translation = Coupled,
    LinearDamper = Coupled,
    Operations = ShipMode,
    /// <summary>
    /// A separate bit from FlightMode.Coupled, which is an alias of Assisted.
    /// </summary>
    Coupled = 1 << 0,
    RotationAssist = 1 << 1,
    ShipMode = 1 << 2,
    // A value prints with the last name declared for it, so Cruise and Dampers stand after their other names.
    Nav = Coupled | RotationAssist,
    Full = Coupled | RotationAssist,
    Cruise = Coupled | RotationAssist,
    Rotation = RotationAssist,
    Decoupled = RotationAssist,
    Off = None,
    Dampers = RotationAssist,
}

/// <summary>More names for the three bits. They are properties, not members: a flags value prints with the last
/// name declared for it and serialises with the first, so another member would change one of the two.</summary>
public static class FlightAssistNames
{
    extension(FlightAssist)
    {
        public static FlightAssist CoupledThrust => FlightAssist.Coupled;
        public static FlightAssist NewtonianThrust => FlightAssist.ShipMode;
        public static FlightAssist Augmented => FlightAssist.RotationAssist;
        public static FlightAssist RotationalOnly => FlightAssist.RotationAssist;
        public static FlightAssist NoseToCamera => FlightAssist.RotationAssist;
        public static FlightAssist All => FlightAssist.Coupled | FlightAssist.RotationAssist | FlightAssist.ShipMode;
        public static FlightAssist MouseFlight => FlightAssist.RotationAssist;
        public static FlightAssist Hybrid => FlightAssist.ShipMode;
        public static FlightAssist Precision => FlightAssist.Cruise;
    }
}

/// <summary>One simulation frame's intent, in ship-local frame.</summary>
public struct FlightInput
{
    /// <summary>
    /// Axes are in the ship-local frame; +z is forward throttle.
    /// </summary>
    public Vector3 Translate;   // x strafe, y climb/dive, z throttle(+forward)
    /// <summary>
    /// Each axis is expected in -1..1.
    /// </summary>
    public Vector3 Rotate;      // pitch, yaw, roll; -1..1
    public bool Brake;          // hard stop
    public bool Boost;
}
