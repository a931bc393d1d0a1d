using System.Numerics;
using Brarato.Core.Ships;

namespace Brarato.Core.Flight;

/// <summary>
/// The ship-mode flight computer. The stick becomes orders: throttle is a forward speed (a share of
/// <see cref="FullSpeed"/>), lateral and vertical are slower speed orders, the rudder turns the
/// heading about the tuning's up axis, pitch is rate-limited and capped at
/// <see cref="FlightTuning.ShipMaxPitch"/>, and roll returns to level when not ordered.
/// </summary>
public static class ShipComputer
{
    /// <summary>Forward speed at full ahead: the assisted ceiling scaled by forward acceleration
    /// against the reference, never below the tuning's minimum.</summary>
    public static float FullSpeed(ShipStats stats, FlightTuning tuning)
    {
        if (stats.Mass <= 0f) return tuning.ShipMinFullSpeed;
        var accel = stats.Thrust(Direction.NegZ) / stats.Mass;
        var full = tuning.MaxAssistedSpeed * MathF.Min(1f, accel / MathF.Max(1e-3f, tuning.ShipReferenceAcceleration));
        return Math.Clamp(full, MathF.Min(tuning.ShipMinFullSpeed, tuning.MaxAssistedSpeed), tuning.MaxAssistedSpeed);
    }

    /// <summary>Heading (about up, 0 = world -Z), pitch of the nose above the horizon and roll of
    /// the right wing above it, radians.</summary>
    public static (float Heading, float Pitch, float Roll) Attitude(ref FlightState state, Vector3 up)
    {
        up = up.LengthSquared() > 1e-8f ? Vector3.Normalize(up) : Vector3.UnitY;
        var q = state.Orientation;
        var fwd = Vector3.Transform(-Vector3.UnitZ, q);
        var right = Vector3.Transform(Vector3.UnitX, q);
        var bodyUp = Vector3.Transform(Vector3.UnitY, q);
        var pitch = MathF.Asin(Math.Clamp(Vector3.Dot(fwd, up), -1f, 1f));
        var roll = MathF.Atan2(Vector3.Dot(right, up), Vector3.Dot(bodyUp, up));
        var flat = fwd - up * Vector3.Dot(fwd, up);
        var heading = flat.LengthSquared() > 1e-8f ? HeadingOf(flat, up) : 0f;
        return (heading, pitch, roll);
    }

    /// <summary>
    /// Velocity (ship frame) and angular velocity (body frame) targets for ship mode. Translate is
    /// (lateral, vertical, -throttle); Rotate is (pitch, rudder, roll), each -1..1.
    /// </summary>
    public static void Targets(in FlightState state, in FlightInput input, ShipStats stats, FlightTuning tuning,
        float thrustScale, out Vector3 velocity, out Vector3 angular)
    {
        var t = FlightModel.Clamp1(input.Translate);
        var r = FlightModel.Clamp1(input.Rotate);
        var full = FullSpeed(stats, tuning) * (input.Boost ? tuning.ShipBoostSpeedFactor : 1f);
        var localVel = state.LocalVelocity;
        // Coordination bleeds the sideslip the orders do not ask for, so the ship goes where its nose points.
        var lateral = t.X * full * tuning.ShipLateralFraction + (1f - tuning.ShipCoordination) * localVel.X;
        var vertical = t.Y * full * tuning.ShipVerticalFraction + (1f - tuning.ShipCoordination) * localVel.Y;
        velocity = new Vector3(lateral, vertical, t.Z * full);

        var rates = FlightModel.MaxTurnRates(stats, tuning, Math.Max(thrustScale, 0f));
        var s = state;
        var (_, pitch, roll) = Attitude(ref s, tuning.ShipUp);
        var up = tuning.ShipUp.LengthSquared() > 1e-8f ? Vector3.Normalize(tuning.ShipUp) : Vector3.UnitY;

        // The rudder turns about the world up axis, so a pitched ship turns flat instead of rolling.
        var yawWorld = up * (r.Y * rates.Y);
        var yawBody = Vector3.Transform(yawWorld, Quaternion.Conjugate(state.Orientation));

        var pitchRate = r.X * rates.X * tuning.ShipPitchRateFraction;
        // At the pitch cap, an order to pitch further becomes a return toward the cap.
        if (pitch > tuning.ShipMaxPitch && pitchRate > 0f || pitch < -tuning.ShipMaxPitch && pitchRate < 0f)
            pitchRate = -(pitch - MathF.CopySign(tuning.ShipMaxPitch, pitch)) * tuning.ShipLevelGain;

        var rollRate = r.Z != 0f
            ? r.Z * rates.Z
            : Math.Clamp(-roll * tuning.ShipLevelGain, -rates.Z, rates.Z);

        angular = yawBody + new Vector3(pitchRate, 0f, rollRate);
    }

    /// <summary>
    /// Rudder and pitch orders (-1..1) that swing the nose onto <paramref name="directionWorld"/>:
    /// each axis turns at the rate from which full torque (times <paramref name="powerScale"/>) can
    /// still stop it on the mark.
    /// </summary>
    public static (float Yaw, float Pitch) SteerOrders(ref FlightState state, Vector3 directionWorld, ShipStats stats,
        FlightTuning tuning, float powerScale = 1f)
    {
        if (directionWorld.LengthSquared() < 1e-8f) return (0f, 0f);
        var dir = Vector3.Normalize(directionWorld);
        var up = tuning.ShipUp.LengthSquared() > 1e-8f ? Vector3.Normalize(tuning.ShipUp) : Vector3.UnitY;
        var (heading, pitch, _) = Attitude(ref state, up);
        var flat = dir - up * Vector3.Dot(dir, up);
        var wantHeading = flat.LengthSquared() > 1e-8f ? HeadingOf(flat, up) : heading;
        var wantPitch = Math.Clamp(MathF.Asin(Math.Clamp(Vector3.Dot(dir, up), -1f, 1f)), -tuning.ShipMaxPitch, tuning.ShipMaxPitch);

        var yawErr = WrapPi(wantHeading - heading);
        var pitchErr = wantPitch - pitch;
        var rates = FlightModel.MaxTurnRates(stats, tuning, Math.Max(powerScale, 0f));
        var accel = stats.TorqueAuthority * Math.Max(powerScale, 0f) / Vector3.Max(stats.Inertia, Vector3.One);

        var yaw = Order(yawErr, rates.Y, accel.Y);
        // A small rudder order is raised to the minimum, so a slow ship still closes the last degrees.
        if (MathF.Abs(yawErr) > 0.02f && MathF.Abs(yaw) < tuning.ShipMinYawFraction) yaw = MathF.CopySign(tuning.ShipMinYawFraction, yawErr);
        var pitchOrder = Order(pitchErr, rates.X * tuning.ShipPitchRateFraction, accel.X) ;
        return (yaw, pitchOrder);
    }

    /// <summary>The turn rate that can still stop on the mark, as a share of the maximum rate.</summary>
    private static float Order(float error, float maxRate, float accel)
    {
        if (maxRate <= 0f) return 0f;
        var rate = MathF.Min(maxRate, MathF.Sqrt(2f * MathF.Max(accel, 0f) * MathF.Abs(error)));
        return Math.Clamp(MathF.CopySign(rate / maxRate, error), -1f, 1f);
    }

    /// <summary>Angle of a horizontal direction about <paramref name="up"/>, counter-clockwise seen
    /// from above, 0 along -Z (a turn to port is positive).</summary>
    private static float HeadingOf(Vector3 flat, Vector3 up)
    {
        var refFwd = -Vector3.UnitZ - up * Vector3.Dot(-Vector3.UnitZ, up);
        if (refFwd.LengthSquared() < 1e-6f) refFwd = Vector3.UnitX - up * Vector3.Dot(Vector3.UnitX, up);
        refFwd = Vector3.Normalize(refFwd);
        var refLeft = Vector3.Cross(up, refFwd);
        return MathF.Atan2(Vector3.Dot(flat, refLeft), Vector3.Dot(flat, refFwd));
    }

    private static float WrapPi(float a)
    {
        while (a > MathF.PI) a -= 2f * MathF.PI;
        while (a < -MathF.PI) a += 2f * MathF.PI;
        return a;
    }
}
