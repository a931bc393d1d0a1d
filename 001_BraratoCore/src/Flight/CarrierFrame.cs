using System.Numerics;

namespace Brarato.Core.Flight;

/// <summary>
/// A ship flying inside a carrier: its state expressed in the carrier's frame and back, the
/// berth guidance and the clamp tolerance. Angular velocities are body-frame, as in
/// <see cref="FlightModel"/>.
/// </summary>
public static class CarrierFrame
{
    /// <summary>Clamp tolerance: distance from the berth in metres.</summary>
    public const float ClampDistance = 1.5f;

    /// <summary>Clamp tolerance: angle from the berth orientation in radians.</summary>
    public const float ClampAngle = 0.2f;

    /// <summary>The carrier's pose and motion.</summary>
    public readonly record struct Pose(Vector3 Position, Quaternion Orientation, Vector3 LinearVelocity, Vector3 AngularVelocity)
    {
        public static Pose Of(in FlightState s) => new(s.Position, s.Orientation, s.LinearVelocity, s.AngularVelocity);

        /// <summary>The carrier's spin in world axes.</summary>
        public Vector3 SpinWorld => Vector3.Transform(AngularVelocity, Orientation);
    }

    /// <summary>World state → state relative to the carrier (position, orientation and motion in its frame).</summary>
    public static FlightState ToLocal(in FlightState s, Pose carrier)
    {
        var inv = Quaternion.Conjugate(carrier.Orientation);
        var r = s.Position - carrier.Position;
        var frameVel = carrier.LinearVelocity + Vector3.Cross(carrier.SpinWorld, r);
        return new FlightState
        {
            Position = Vector3.Transform(r, inv),
            Orientation = Quaternion.Normalize(inv * s.Orientation),
            LinearVelocity = Vector3.Transform(s.LinearVelocity - frameVel, inv),
            AngularVelocity = s.AngularVelocity - Vector3.Transform(carrier.SpinWorld, Quaternion.Conjugate(s.Orientation)),
        };
    }

    /// <summary>State relative to the carrier → world state; the inverse of <see cref="ToLocal"/>.</summary>
    public static FlightState ToWorld(in FlightState local, Pose carrier)
    {
        var r = Vector3.Transform(local.Position, carrier.Orientation);
        var orientation = Quaternion.Normalize(carrier.Orientation * local.Orientation);
        return new FlightState
        {
            Position = carrier.Position + r,
            Orientation = orientation,
            LinearVelocity = carrier.LinearVelocity + Vector3.Cross(carrier.SpinWorld, r)
                + Vector3.Transform(local.LinearVelocity, carrier.Orientation),
            AngularVelocity = local.AngularVelocity + Vector3.Transform(carrier.SpinWorld, Quaternion.Conjugate(orientation)),
        };
    }

    /// <summary>
    /// Moves a frame-local state toward the berth: at most <paramref name="speed"/> m/s, closing
    /// <paramref name="gain"/> of the remaining distance per second, and turning at most
    /// <paramref name="turnDegrees"/> per second toward the berth orientation.
    /// </summary>
    public static void Guide(ref FlightState local, Vector3 berth, Quaternion berthOrientation, float speed,
        float turnDegrees, float gain, float dt)
    {
        if (dt <= 0f) return;
        var to = berth - local.Position;
        var dist = to.Length();
        var v = dist > 1e-5f ? to / dist * MathF.Min(speed, dist * MathF.Max(gain, 0f) + 0.25f) : Vector3.Zero;
        if (v.Length() * dt > dist) v = to / dt;
        local.LinearVelocity = v;
        local.Position += v * dt;

        var q = Quaternion.Normalize(local.Orientation);
        var target = Quaternion.Normalize(berthOrientation);
        var angle = Angle(q, target);
        var step = turnDegrees * MathF.PI / 180f * dt;
        local.Orientation = angle <= step || angle < 1e-5f ? target : Quaternion.Slerp(q, target, step / angle);
        local.AngularVelocity = Vector3.Zero;
    }

    /// <summary>True when a ship is close enough and turned closely enough to its berth to clamp.</summary>
    public static bool ClampReady(float distance, float angle) => distance <= ClampDistance && angle <= ClampAngle;

    private static float Angle(Quaternion a, Quaternion b)
    {
        var d = MathF.Abs(Quaternion.Dot(a, b));
        return 2f * MathF.Acos(Math.Clamp(d, 0f, 1f));
    }
}
