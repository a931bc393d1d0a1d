using System.Numerics;

namespace Brarato.Core.Flight;

/// <summary>
/// Shared flight handling values.
/// </summary>
public sealed record FlightTuning
{
    /// <summary>Craft speed ceiling that boost may exceed.</summary>
    public float MaxAssistedSpeed { get; init; } = 180f;

    /// <summary>Compatibility name for the craft speed ceiling.</summary>
    public float MaxOperatingSpeed
    {
        // Both accessors go through MaxAssistedSpeed, so there is only one stored value. If an
        // initializer sets both names, whichever is assigned later wins.
        get => MaxAssistedSpeed;
        init => MaxAssistedSpeed = value;
    }

    /// <summary>Maximum yaw and pitch turn rate.</summary>
    public float MaxTurnRate { get; init; } = 2.5f;

    /// <summary>Multiplier applied to the turn rate for roll.</summary>
    public float RollRateMultiplier { get; init; } = 1.5f;

    /// <summary>Seconds to stop spinning once turn input is released.</summary>
    public float TurnStopTime { get; init; } = 0.12f;

    public float RotationGain { get; init; } = 40f;

    public float CoupledGain { get; init; } = 10f;

    /// <summary>Absolute speed ceiling.</summary>
    public float MaxSpeed { get; init; } = 400f;

    /// <summary>Maximum craft angular speed around each axis.</summary>
    public float MaxAngularSpeed { get; init; } = 4f;

    /// <summary>Boost adds up to this many times base thrust.</summary>
    public float BoostThrustMultiplier { get; init; } = 1.6f;

    /// <summary>Boost uses this factor to reach a higher cruise ceiling.</summary>
    public float BoostSpeedMultiplier { get; init; } = 1.5f;

    public float ShipReferenceAcceleration { get; init; } = 60f;

    public float ShipMinFullSpeed { get; init; } = 45f;

    /// <summary>Vertical thruster fraction.</summary>
    public float ShipVerticalFraction { get; init; } = 0.35f;

    /// <summary>Lateral thruster fraction.</summary>
    public float ShipLateralFraction { get; init; } = 0.25f;

    public float ShipCoordination { get; init; } = 1.0f;

    public float ShipMinYawFraction { get; init; } = 0.05f;

    public float ShipPitchRateFraction { get; init; } = 0.50f;

    public float ShipMaxPitch { get; init; } = 1.05f;

    public float ShipLevelGain { get; init; } = 2.0f;

    public float ShipBoostSpeedFactor { get; init; } = 1.3f;

    public Vector3 ShipUp { get; init; } = Vector3.UnitY;

    /// <summary>
    /// Init-only properties mean this shared instance cannot be changed after construction. Derive
    /// variants with a with expression instead.
    /// </summary>
    public static readonly FlightTuning Default = new();
}
