using System.Numerics;

namespace Brarato.Core.Flight;

/// <summary>
/// 6-DOF state of a flying object.
/// </summary>
public struct FlightState
{
    /// <summary>World position in meters.</summary>
    public Vector3 Position;

    /// <summary>World orientation.</summary>
    public Quaternion Orientation;

    /// <summary>World linear velocity in meters per second.</summary>
    public Vector3 LinearVelocity;

    /// <summary>World angular velocity in radians per second. Zero at rest.</summary>
    public Vector3 AngularVelocity;

    /// <summary>
    /// Velocities stay zero. Orientation must be set, because a default Quaternion is all zeros
    /// rather than identity and would collapse every transformed vector.
    /// </summary>
    public static FlightState AtRest(Vector3 position) => new()
    {
        Position = position,
        Orientation = Quaternion.Identity
    };

    /// <summary>Forward direction (-Z in local space).</summary>
    public readonly Vector3 Forward => Vector3.Transform(-Vector3.UnitZ, Orientation);

    /// <summary>
    /// The conjugate inverts a unit orientation, turning world velocity into body axes, so this
    /// relies on Orientation being normalized.
    /// </summary>
    public readonly Vector3 LocalVelocity => Vector3.Transform(
        LinearVelocity,
        Quaternion.Conjugate(Orientation));
}
