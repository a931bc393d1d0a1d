using System.Numerics;

namespace Brarato.Core.Flight;

/// <summary>
/// What the flight model reports about the ship after a step. It is deterministic, so tests can
/// assert against it.
/// </summary>
public readonly record struct FlightTelemetry
{
    /// <summary>The assist mode the step was requested with.</summary>
    public required FlightAssist Assist { get; init; }

    /// <summary>
    /// Copied from the input's boost request, so it is true even when boosting added no thrust.
    /// </summary>
    public required bool Boosting { get; init; }

    // ---- velocity ----

    /// <summary>Magnitude of velocity, in world units per second.</summary>
    public required float Speed { get; init; }

    /// <summary>Velocity expressed in the ship's own frame (+x right, +y up, −z ahead).</summary>
    public required Vector3 LocalVelocity { get; init; }

    /// <summary>Speed measured along the nose. Negative while retreating.</summary>
    public float ForwardSpeed => -LocalVelocity.Z;

    /// <summary>
    /// Positive to the ship's right, negative to its left.
    /// </summary>
    public float LateralSpeed => LocalVelocity.X;

    /// <summary>
    /// Positive toward the ship's up, negative below.
    /// </summary>
    public float VerticalSpeed => LocalVelocity.Y;

    /// <summary>Unit vector the ship is moving in, world space. Zero when stationary.</summary>
    public required Vector3 VelocityDirectionWorld { get; init; }

    // ---- acceleration & rotation ----

    /// <summary>Acceleration actually applied this step, world space.</summary>
    public required Vector3 LinearAccelerationWorld { get; init; }

    /// <summary>Angular velocity in the ship's frame (x pitch, y yaw, z roll).</summary>
    public required Vector3 AngularVelocity { get; init; }

    /// <summary>Angular acceleration applied this step.</summary>
    public required Vector3 AngularAcceleration { get; init; }

    // ---- braking ----

    /// <summary>
    /// Peak retro thrust the engines could deliver against current velocity, in newtons. Zero when
    /// there is nothing to brake against.
    /// </summary>
    public required float RetroThrust { get; init; }

    /// <summary>Seconds to reach zero at full retro thrust: <c>speed / (thrust / mass)</c>.</summary>
    public required float StoppingTime { get; init; }

    /// <summary>Metres needed to stop at full retro thrust: <c>speed² / (2·(thrust/mass))</c>.</summary>
    public required float StoppingDistance { get; init; }

    // ---- thrust ----

    /// <summary>Thrust output of this step's allocation.</summary>
    public required float ThrustOutput { get; init; }

    /// <summary><see cref="ThrustOutput"/> as a fraction of capacity.</summary>
    public required float ThrustOutputFraction { get; init; }
}
