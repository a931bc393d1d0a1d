using System.Numerics;

namespace Brarato.Core.Content;

/// <summary>
/// Behavioural weapon systems — the pure maths of how a shot becomes a hit.
/// <list type="bullet">
/// <item><b>Spread is dispersion that accumulates, not a pattern</b>:
/// base cone x (1+bloom), and bloom rises while you turn, accelerate or snap-aim.</item>
/// <item><b>Ellipse, not circle</b>: the cone is narrower vertically.</item>
/// <item><b>Guided rounds lead moving targets</b>: they steer toward the target advanced by its
/// velocity over the time-to-go, limited by their turn rate.</item>
/// <item><b>Lock acquisition</b>: time shortens with seeker quality and target size
/// (<see cref="LockTime"/>).</item>
/// </list>
/// All functions are pure (state in, state out) so they are reusable for PvE, PvP, NPC AI and the
/// headless balance sweep.
/// </summary>
public static class Gunnery
{
    public const float MinSpreadDeg = 0.12f;   // floor on the nominal cone
    public const float EllipseVertical = 0.6f; // vertical axis = horizontal x this
    public const float MaxBloom = 3f;
    public const float BloomRiseSeconds = 0.12f;
    public const float BloomSettleSeconds = 0.9f;
    public const float LockConeDeg = 9f;
    public const float LockGraceSeconds = 0.35f;
    public const float AlignedDeg = 1.5f;
    public const float DefaultMissileTurnDeg = 55f;
    public const float DefaultMissileFuel = 6f;

    /// <summary>
    /// Multiply degrees by this to get radians, e.g. 90 * Deg = π/2. Per-second rates are converted
    /// this way before scaling by dt.
    /// </summary>
    public const float Deg = MathF.PI / 180f;

    /// <summary>
    /// What a gun trains at: the data value, else a derivation from damage
    /// (heavier guns train slower), clamped to 20-180 deg/s.
    /// </summary>
    public static float TraverseRate(WeaponDefinition w) => w.TraverseDegPerSec > 0f
        ? w.TraverseDegPerSec
        : Math.Clamp(140f / MathF.Pow(MathF.Max(w.Damage, 1f), 0.25f) - 10f, 20f, 180f);

    /// <summary>
    /// With no elevation data, elevation follows TraverseRate, whether that comes from data or from
    /// damage. Damage 16 gives 140/16^0.25 − 10 = 60 deg/s traverse and 78 deg/s elevation.
    /// </summary>
    public static float ElevationRate(WeaponDefinition w) => w.ElevationDegPerSec > 0f
        ? w.ElevationDegPerSec
        : TraverseRate(w) * 1.3f; // elevation defaults to 1.3x the traverse rate

    /// <summary>
    /// Zero or negative data means unset and falls back to the default, as in MissileFuel.
    /// </summary>
    public static float MissileTurnRate(WeaponDefinition w) =>
        w.MissileTurnDegPerSec > 0f ? w.MissileTurnDegPerSec : DefaultMissileTurnDeg;

    public static float MissileFuel(WeaponDefinition w) =>
        w.MissileFuelSeconds > 0f ? w.MissileFuelSeconds : DefaultMissileFuel;

    /// <summary>
    /// Wants that fall OUTSIDE the arc are clamped to its rim.
    /// </summary>
    public static Vector3 ClampToArc(Vector3 want, Vector3 axis, float arcRad, out bool outside)
    {
        want = Vector3.Normalize(want);
        float a = Angle(axis, want);
        // The 1e-4 rad tolerance keeps a want already clamped onto the rim from reading as outside
        // through rounding.
        outside = a > arcRad + 1e-4f;
        // The slerp fraction lands exactly on the rim. A want 30° off the axis with a 20° arc
        // gives t = 2/3.
        return outside ? Slerp(axis, want, arcRad / MathF.Max(a, 1e-5f)) : want;
    }

    /// <summary>
    /// One rate-limited step of a mount toward a SHIP-LOCAL want. Fixed mounts rotate directly;
    /// turrets slew bearing and elevation about the mount axis independently.
    /// </summary>
    public static Vector3 StepMount(Vector3 cur, Vector3 want, Vector3 axis, float arcRad,
        bool turret, float traverseDeg, float elevDeg, float dt, out bool outside)
    {
        // Clamp first so both mount kinds only head for a reachable direction. The outside flag
        // goes back to the caller either way.
        Vector3 b = ClampToArc(want, axis, arcRad, out outside);
        // Fixed mounts take one great-circle step at the traverse rate, and elevDeg is ignored.
        if (!turret)
            return RotateToward(cur, b, traverseDeg * Deg * dt);
        // The frame depends only on the axis, so the bearings of cur and want are measured against
        // the same reference.
        var (r1, r2) = Frame(axis);
        var (az, th) = Polar(cur, axis, r1, r2);
        var (waz, wth) = Polar(b, axis, r1, r2);
        float azDelta = wth < 0.02f ? 0f // no defined bearing at the pole
            : WrapPi(waz - az);          // shortest way across the rear
        // Per-step caps in radians: 60 deg/s at dt 0.05 allows 3° of bearing.
        float mx = traverseDeg * Deg * dt, my = elevDeg * Deg * dt;
        // At the pole the bearing is undefined: take the wanted bearing directly.
        float az2 = th < 0.02f ? waz : az + Math.Clamp(azDelta, -mx, mx);
        // Elevation steps at the same time as bearing, so the slower axis decides when the mount
        // arrives.
        float th2 = th + Math.Clamp(wth - th, -my, my);
        return FromPolar(az2, th2, axis, r1, r2);
    }

    /// <summary>
    /// How long a mount takes to bring <paramref name="cur"/> onto <paramref name="want"/>
    /// (ship-local, clamped to the arc) under the same rule <see cref="StepMount"/> uses.
    /// </summary>
    public static float TimeToAlign(Vector3 cur, Vector3 want, Vector3 axis, float arcRad,
        bool turret, float traverseDeg, float elevDeg)
    {
        // Same clamp as StepMount, so the estimate targets what stepping can actually reach.
        Vector3 b = ClampToArc(want, axis, arcRad, out _);
        if (!turret)
            return Angle(cur, b) / MathF.Max(traverseDeg * Deg, 1e-3f);
        var (r1, r2) = Frame(axis);
        var (az, th) = Polar(cur, axis, r1, r2);
        var (waz, wth) = Polar(b, axis, r1, r2);
        float azDelta = wth < 0.02f || th < 0.02f ? 0f // mirrors StepMount's pole guard
            : MathF.Abs(WrapPi(waz - az)); // shortest way across the rear, as StepMount
        // Both axes slew at once, so the time is the larger of the two, not their sum. A 90°
        // bearing at 60 deg/s (1.5 s) with 30° elevation at 78 deg/s (0.38 s) gives 1.5 s. The
        // 1e-3 floor avoids dividing by a zero rate.
        return MathF.Max(azDelta / MathF.Max(traverseDeg * Deg, 1e-3f),
                         MathF.Abs(wth - th) / MathF.Max(elevDeg * Deg, 1e-3f));
    }

    // ------------------------------------------------------------------ bloom

    /// <summary>
    /// Bloom target from angular rate (rad/s), translational accel (m/s2) and aim rate (rad/s),
    /// clamped to <see cref="MaxBloom"/>.
    /// </summary>
    public static float BloomTarget(float angRate, float accel, float aimRate) =>
        Math.Clamp(angRate * 1.6f + accel / 45f + aimRate * 1.1f, 0f, MaxBloom);

    public static float StepBloom(float bloom, float target, float dt)
    {
        // Bloom rises quickly and settles slowly. From 0 toward 2 with dt 0.12, bloom reaches 2·(1
        // − e^-1) ≈ 1.26.
        float tau = target > bloom ? BloomRiseSeconds : BloomSettleSeconds;
        // Exact first-order lag for any dt — never overshoots the target.
        return target + (bloom - target) * MathF.Exp(-dt / tau);
    }

    /// <summary>Dispersion half-angle: nominal cone x (1+bloom), bloom clamped.</summary>
    public static float DispersionRad(WeaponDefinition w, float bloom) =>
        MathF.Max(w.SpreadDegrees, MinSpreadDeg) * Deg * (1f + Math.Clamp(bloom, 0f, MaxBloom));

    /// <summary>
    /// Sample an elliptical spread offset on the aim plane: radius u1^0.65,
    /// vertical axis narrowed by <see cref="EllipseVertical"/>. (u1,u2) in [0,1].
    /// </summary>
    public static Vector2 EllipseSample(float u1, float u2)
    {
        // u1 is clamped to [0,1] and the exponent is below 1, so r stays in [0,1]. u2 is not
        // clamped; values outside [0,1] only wrap the angle.
        float r = MathF.Pow(Math.Clamp(u1, 0f, 1f), 0.65f);
        float th = u2 * 2f * MathF.PI;
        // The vertical component lies in [-0.6, 0.6] and the horizontal in [-1, 1].
        return new Vector2(MathF.Cos(th) * r, MathF.Sin(th) * r * EllipseVertical);
    }

    /// <summary>
    /// Apply a dispersion offset to a fire direction: rotate <paramref name="dir"/> by the
    /// right / up offsets on its tangent plane.
    /// </summary>
    public static Vector3 Disperse(Vector3 dir, Vector3 up, Vector2 offsetRad)
    {
        dir = Vector3.Normalize(dir);
        Vector3 right = Vector3.Cross(dir, up);
        // When dir is parallel to up the cross product vanishes. The fallback axis is chosen so it
        // is not nearly parallel to dir.
        if (right.LengthSquared() < 1e-6f)
            right = Vector3.Cross(dir, MathF.Abs(dir.X) < 0.9f ? Vector3.UnitX : Vector3.UnitZ);
        right = Vector3.Normalize(right);
        // right and dir are unit and orthogonal, so trueUp is unit and the two offsets act
        // independently.
        Vector3 trueUp = Vector3.Cross(right, dir);
        // tan turns an angular offset into a tangent-plane displacement at unit range, so a lone
        // 0.01 rad offset deflects by 0.01 rad.
        return Vector3.Normalize(dir + right * MathF.Tan(offsetRad.X) + trueUp * MathF.Tan(offsetRad.Y));
    }

    // ------------------------------------------------------------------ lock

    /// <summary>
    /// Seconds from "target in gate" to "locked": an angular-size term scaled by seeker quality.
    /// </summary>
    public static float LockTime(float targetRadius, float seekerQuality) =>
        (1.2f + 32f / (MathF.Max(targetRadius, 1f) + 8f)) * (1.15f - 0.30f * Math.Clamp(seekerQuality, 0f, 1f));

    // ------------------------------------------------------------------ missiles

    /// <summary>
    /// Lead-pursuit steering: head at the target advanced by its velocity over the time-to-go
    /// (capped at 6s). Turn rate caps the path change.
    /// </summary>
    public static Vector3 GuideMissile(Vector3 pos, Vector3 vel, Vector3 targetPos, Vector3 targetVel,
        float turnRad, float dt)
    {
        float speed = vel.Length();
        // A stationary missile has no heading to steer, so its velocity is returned unchanged.
        if (speed < 1e-3f) return vel;
        Vector3 to = targetPos - pos;
        // Time-to-go uses straight range over own speed and ignores closure.
        float timeToGo = to.Length() / speed;
        // The 6 s cap bounds the lead on far targets. At 3000 m and 500 m/s the cap applies, so a
        // 100 m/s target is led by 600 m.
        Vector3 lead = to + targetVel * MathF.Min(timeToGo, 6f);
        // A near-zero lead has no direction, so the current course is kept.
        if (lead.LengthSquared() < 1e-4f) return vel;
        // Only the direction turns; speed is preserved.
        return RotateToward(vel / speed, Vector3.Normalize(lead), turnRad * dt) * speed;
    }

    // ------------------------------------------------------------------ math

    public static float Angle(Vector3 a, Vector3 b)
    {
        float la = a.Length(), lb = b.Length();
        // Zero-length vectors report 0, so callers treat them as aligned.
        if (la < 1e-6f || lb < 1e-6f) return 0f;
        // The clamp keeps Acos from returning NaN when rounding pushes the cosine past ±1.
        return MathF.Acos(Math.Clamp(Vector3.Dot(a, b) / (la * lb), -1f, 1f));
    }

    /// <summary>Rotate <paramref name="from"/> toward <paramref name="to"/> by at most <paramref name="maxRad"/> (spherical).</summary>
    public static Vector3 RotateToward(Vector3 from, Vector3 to, float maxRad)
    {
        from = Vector3.Normalize(from); to = Vector3.Normalize(to);
        float ang = Angle(from, to);
        // Within reach it snaps exactly onto the target, so repeated steps converge rather than
        // creep.
        if (ang <= maxRad || ang < 1e-6f) return to;
        return Slerp(from, to, maxRad / ang);
    }

    public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
    {
        a = Vector3.Normalize(a); b = Vector3.Normalize(b);
        float ang = Angle(a, b);
        if (ang < 1e-5f) return b;
        // Near π the great circle is undefined and sin(ang) is close to zero, so instead rotate
        // about a perpendicular axis.
        if (MathF.PI - ang < 1e-3f) // antiparallel
        {
            // The helper axis switches away from X when a is close to X, so the cross product
            // never vanishes.
            Vector3 ax = Vector3.Normalize(Vector3.Cross(a, MathF.Abs(a.X) < 0.9f ? Vector3.UnitX : Vector3.UnitY));
            return Vector3.Normalize(Vector3.Transform(a, Quaternion.CreateFromAxisAngle(ax, ang * t)));
        }
        float sin = MathF.Sin(ang);
        // Normalising absorbs rounding, so the result stays unit length.
        return Vector3.Normalize(a * (MathF.Sin((1f - t) * ang) / sin) + b * (MathF.Sin(t * ang) / sin));
    }

    // ------------------------------------------------------------------ turret kinematics
    // Spherical-coordinate slew: the want decomposes about the mount axis into bearing and
    // elevation; each steps independently and rate-limited.

    static (Vector3 r1, Vector3 r2) Frame(Vector3 axis)
    {
        // The helper is UnitY unless the axis is near Y. For a unit axis, r1, r2 and axis form an
        // orthonormal frame.
        var r = Vector3.Normalize(Vector3.Cross(axis, MathF.Abs(axis.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX));
        return (r, Vector3.Cross(axis, r));
    }

    /// <summary>
    /// The bearing lies in (-π, π] and is measured in the r1/r2 plane. The second value is the
    /// angle from the axis, in [0, π].
    /// </summary>
    static (float az, float el) Polar(Vector3 d, Vector3 axis, Vector3 r1, Vector3 r2) =>
        (MathF.Atan2(Vector3.Dot(d, r2), Vector3.Dot(d, r1)), Angle(axis, d));

    /// <summary>
    /// This is the inverse of Polar. th = 0 returns the axis whatever az is.
    /// </summary>
    static Vector3 FromPolar(float az, float th, Vector3 axis, Vector3 r1, Vector3 r2) =>
        Vector3.Normalize(axis * MathF.Cos(th) + (r1 * MathF.Cos(az) + r2 * MathF.Sin(az)) * MathF.Sin(th));

    /// <summary>
    /// Wraps into [-π, π], e.g. 3π/2 → −π/2. Each loop pass moves by 2π, so huge inputs take many
    /// passes.
    /// </summary>
    static float WrapPi(float a)
    {
        while (a > MathF.PI) a -= 2 * MathF.PI;
        while (a < -MathF.PI) a += 2 * MathF.PI;
        return a;
    }
}

/// <summary>The mount steps with the outside flag passed by ref: the same calls, the flag overwritten.</summary>
public static class GunneryRefFlag
{
    extension(Gunnery)
    {
        public static Vector3 ClampToArc(Vector3 want, Vector3 axis, float arcRad, ref bool outside)
            => Gunnery.ClampToArc(want, axis, arcRad, out outside);

        public static Vector3 StepMount(Vector3 cur, Vector3 want, Vector3 axis, float arcRad,
            bool turret, float traverseDeg, float elevDeg, float dt, ref bool outside)
            => Gunnery.StepMount(cur, want, axis, arcRad, turret, traverseDeg, elevDeg, dt, out outside);
    }
}
