using System.Numerics;
using Brarato.Core.Ships;

namespace Brarato.Core.Flight;

/// <summary>
/// The flight integrator. Deterministic and fixed step.
///
/// <para>
/// Each tick: transform velocity into the ship frame, derive the wanted force and torque per the
/// assist mode, allocate them to the thrusters, and integrate velocity and orientation at a fixed dt.
/// </para>
/// </summary>
public static partial class FlightModel
{
    /// <summary>Allocator iteration cap.</summary>
    public const int AllocatorIterations = 12;

    /// <summary>Above this rotation per tick (radians), orientation is integrated by <see cref="IntegrateFastSpin"/>.</summary>
    public const float FastSpinStep = 0.1f;

    /// <summary>Rotation per substep of the fast-spin integrator, radians.</summary>
    public const float FastSpinSubstep = 0.02f;

    public const float ConvergenceTolerance = 1e-3f;

    /// <summary>One fixed step, full envelope health.</summary>
    public static void Step(
        ref FlightState state,
        in FlightInput input,
        ShipStats stats,
        FlightMode mode,
        float dt) => Step(ref state, in input, stats, FlightModes.ToAssist(mode), dt, FlightTuning.Default, 1f, out _);


    /// <summary>One fixed step with the given tuning, full envelope health.</summary>
    public static void Step(
        ref FlightState state,
        in FlightInput input,
        ShipStats stats,
        FlightMode mode,
        float dt,
        FlightTuning tuning) => Step(ref state, in input, stats, FlightModes.ToAssist(mode), dt, tuning, 1f, out _);


    /// <summary>
    /// <paramref name="thrustScale"/> multiplies every thruster's force — 1 healthy, 0 none.
    /// </summary>
    public static void Step(
        ref FlightState state,
        in FlightInput input,
        ShipStats stats,
        FlightMode mode,
        float dt,
        FlightTuning tuning,
        float thrustScale) => Step(ref state, in input, stats, FlightModes.ToAssist(mode), dt, tuning, thrustScale, out _);


    /// <summary>
    /// Telemetry is skipped here, which saves the stopping-estimate work on every tick.
    /// </summary>
    public static void Step(
        ref FlightState state,
        in FlightInput input,
        ShipStats stats,
        FlightAssist assist,
        float dt,
        FlightTuning tuning,
        float thrustScale) => Step(ref state, in input, stats, assist, dt, tuning, thrustScale, out _, withTelemetry: false, default);

    /// <summary>Primary step — also reports telemetry.</summary>
    public static void Step(
        ref FlightState state,
        in FlightInput input,
        ShipStats stats,
        FlightAssist assist,
        float dt,
        FlightTuning tuning,
        float thrustScale,
        out FlightTelemetry telemetry) => Step(ref state, in input, stats, assist, dt, tuning, thrustScale, out telemetry, withTelemetry: true, default);

    /// <summary>Step that also hands per-thruster throttles to a caller-owned span (empty = no output).</summary>
    public static void Step(
        ref FlightState state,
        in FlightInput input,
        ShipStats stats,
        FlightAssist assist,
        float dt,
        FlightTuning tuning,
        float thrustScale,
        out FlightTelemetry telemetry,
        Span<float> throttles) => Step(ref state, in input, stats, assist, dt, tuning, thrustScale, out telemetry, withTelemetry: true, throttles);

    private static void Step(
        ref FlightState state,
        in FlightInput input,
        ShipStats stats,
        FlightAssist assist,
        float dt,
        FlightTuning tuning,
        float thrustScale,
        out FlightTelemetry telemetry,
        bool withTelemetry,
        Span<float> throttles)
    {
        // Negative scale is floored to 0. There is no upper clamp, so values above 1 raise every
        // force and torque limit below.
        thrustScale = Math.Max(0f, thrustScale);
        // Applied only to the −Z (ahead) capacity, so boost strengthens forward thrust and leaves
        // the other five directions unchanged.
        var boostNeg = input.Boost ? tuning.BoostThrustMultiplier : 1f;

        // With no time step or no usable mass, no force is computed. The ship only drifts, and
        // telemetry reports zero acceleration.
        if (dt <= 0f || stats.Mass <= 0f)
        {
            // Clears only entries that map to thrusters, so a short span is not overrun and a
            // longer span keeps its tail.
            throttles.Slice(0, Math.Min(throttles.Length, stats.Thrusters.Count)).Clear();
            if (dt > 0f) state.Position += state.LinearVelocity * dt;
            telemetry = withTelemetry
                ? Measure(in state, stats, assist, input.Boost, thrustScale, default, Vector3.Zero, Vector3.Zero)
                : default;
            return;
        }

        var q = state.Orientation;
        // For a unit quaternion the conjugate is the inverse, which gives velocity in the ship
        // frame.
        var localVel = Vector3.Transform(state.LinearVelocity, Quaternion.Conjugate(q));
        var omega = state.AngularVelocity;
        var cache = AllocatorCache.For(stats);
        var j = cache.Inertia;
        // Gyroscopic term ω × Jω from Euler's rotation equations. The assisted torque cancels it,
        // and the integration subtracts it.
        var gyro = Vector3.Cross(omega, j.Transform(omega));

        var ship = (assist & FlightAssist.ShipMode) != 0;
        var vTarget = default(Vector3);
        var wTarget = default(Vector3);
        if (ship)
        {
            ShipComputer.Targets(in state, in input, stats, tuning, thrustScale, out vTarget, out wTarget);
        }

        var wantLocal = Vector3.Zero;
        if (ship || (assist & FlightAssist.Coupled) != 0)
        {
            // Brake targets zero velocity whatever the stick says. Coupled mode targets stick ×
            // MaxAssistedSpeed per axis.
            wantLocal = (input.Brake ? Vector3.Zero : ship ? vTarget : Clamp1(input.Translate) * tuning.MaxAssistedSpeed) - localVel;
            // Gain is capped at 1/dt so one step can at most cancel the velocity error, never
            // overshoot it. At dt = 0.02 the cap is 50 per second.
            wantLocal *= stats.Mass * MathF.Min(tuning.CoupledGain, 1f / dt);
            wantLocal = new(
                ClampAxis(wantLocal.X, stats.Thrust(Direction.PosX), stats.Thrust(Direction.NegX)),
                ClampAxis(wantLocal.Y, stats.Thrust(Direction.PosY), stats.Thrust(Direction.NegY)),
                ClampAxis(wantLocal.Z, stats.Thrust(Direction.PosZ), stats.Thrust(Direction.NegZ) * boostNeg));
            // Scaled after clamping, so a damaged ship's ceiling drops in proportion.
            wantLocal *= thrustScale;
        }
        else
        {
            // Open-loop force proportional to the stick, with no velocity feedback.
            var raw = Clamp1(input.Translate);
            wantLocal = new(
                raw.X * Capacity(stats, raw.X, Direction.PosX, Direction.NegX, 1f),
                raw.Y * Capacity(stats, raw.Y, Direction.PosY, Direction.NegY, 1f),
                raw.Z * Capacity(stats, raw.Z, Direction.PosZ, Direction.NegZ, boostNeg));
            wantLocal *= thrustScale;
        }

        Vector3 wantTorque;
        if (ship || (assist & FlightAssist.RotationAssist) != 0)
        {
            var wWant = ship ? wTarget : Clamp1(input.Rotate) * MaxTurnRates(stats, tuning, thrustScale);
            var limit = stats.TorqueAuthority * thrustScale;
            var gain = MathF.Min(tuning.RotationGain, 1f / dt);
            // Adding gyro makes the resulting angular acceleration exactly gain × (target − ω)
            // while unclamped. The clamp is per axis, so saturation can change the torque's
            // direction.
            wantTorque = Vector3.Clamp(j.Transform((wWant - omega) * gain) + gyro, -limit, limit);
        }
        else
        {
            wantTorque = Clamp1(input.Rotate) * stats.TorqueAuthority * thrustScale;
        }

        // Integration uses what the allocator delivers, which can fall short of the wanted force
        // and torque.
        var alloc = Allocate(stats, wantLocal, wantTorque, thrustScale, boostNeg, throttles);

        // Translation.
        var accelWorld = Vector3.Transform(alloc.Force / stats.Mass, q);
        // Velocity is updated first and position uses the new velocity (semi-implicit Euler).
        state.LinearVelocity += accelWorld * dt;
        state.Position += state.LinearVelocity * dt;

        // Rotation. Small spin integrates directly; large spin is substepped by the
        // fast-spin integrator.
        Vector3 angAccelBody;
        // |ω|·dt is the angle turned this tick. For example, 6 rad/s at dt = 1/60 turns 0.1 rad
        // and still takes the direct path.
        if (omega.Length() * dt <= FastSpinStep)
        {
            var angAccel = cache.InverseInertia.Transform(alloc.Torque - gyro);
            omega += angAccel * dt;
            state.AngularVelocity = omega;
            var angle = omega.Length();
            if (angle > 0f)
            {
                // ω is in the body frame, so the increment is multiplied on the right.
                var dq = Quaternion.CreateFromAxisAngle(omega / angle, angle * dt);
                // Normalising each tick stops rounding from drifting the quaternion off unit
                // length.
                state.Orientation = Quaternion.Normalize(q * dq);
            }
            angAccelBody = angAccel;
        }else{
                var prevOmega = omega;
                state.AngularVelocity = IntegrateFastSpin(ref q, omega, alloc.Torque, j, cache.InverseInertia, dt);
                state.Orientation = q;
                // Average angular acceleration over the tick, since the substeps expose no
                // instantaneous value.
                angAccelBody = (state.AngularVelocity - prevOmega) / dt;
            }

        telemetry = withTelemetry
            ? Measure(in state, stats, assist, input.Boost, thrustScale, alloc, accelWorld, angAccelBody)
            : default;
    }

    /// <summary>
    /// Integrate orientation and angular momentum while spinning fast, substepped so each substep turns about <see cref="FastSpinSubstep"/> radians, with a midpoint rotation of the angular momentum. Returns final angular velocity.
    /// </summary>
    public static Vector3 IntegrateFastSpin(
        ref Quaternion q,
        Vector3 w,
        Vector3 torque,
        InertiaTensor inertia,
        InertiaTensor inverseInertia,
        float dt)
    {
        // Torque is applied once to angular momentum up front. The substeps below are torque-free
        // rotation.
        var h = inertia.Transform(w) + torque * dt;
        w = inverseInertia.Transform(h);
        // n = ceil(|ω|·dt / 0.02), clamped to 1..256. 30 rad/s at dt = 1/60 turns 0.5 rad and
        // takes 25 substeps. Above 5.12 rad per tick, each substep exceeds FastSpinSubstep.
        var n = Math.Clamp((int)MathF.Ceiling(w.Length() * dt / FastSpinSubstep), 1, 256);
        var step = dt / n;
        for (var k = 0; k < n; k++)
        {
            // In the body frame, angular momentum turns opposite to the body, hence the negative
            // angle. The half-step estimate gives the midpoint rate.
            var mid = inverseInertia.Transform(RotateBy(h, w, -0.5f * step));
            // A pure rotation keeps |h| unchanged, so the substeps preserve the magnitude of
            // angular momentum.
            h = RotateBy(h, mid, -step);
            w = inverseInertia.Transform(h);
            var angle = mid.Length();
            if (angle > 0f)
            {
                q = Quaternion.Normalize(q * Quaternion.CreateFromAxisAngle(mid / angle, angle * step));
            }
        }
        return w;
    }

    /// <summary>Rotate <paramref name="v"/> around axis <paramref name="w"/> by |w| · t.</summary>
    private static Vector3 RotateBy(Vector3 v, Vector3 w, float t)
    {
        var angle = w.Length();
        return angle > 0f ? Vector3.Transform(v, Quaternion.CreateFromAxisAngle(w / angle, angle * t)) : v;
    }

    /// <summary>Per-axis turn-rate ceiling: the rate reachable within <see cref="FlightTuning.TurnStopTime"/> at full torque, capped by the tuning's maximum turn rate (roll scaled by its multiplier).</summary>
    public static Vector3 MaxTurnRates(ShipStats stats, FlightTuning tuning, float thrustScale = 1f)
    {
        // Moments are floored at 1, as in InertiaTensor.From, so a zero moment cannot divide by
        // zero.
        var accel = stats.TorqueAuthority * thrustScale / Vector3.Max(stats.Inertia, Vector3.One * 1f);
        var cap = new Vector3(tuning.MaxTurnRate, tuning.MaxTurnRate, tuning.MaxTurnRate * tuning.RollRateMultiplier);
        // accel × TurnStopTime is the fastest rate that full torque can stop within that time.
        return Vector3.Min(cap, accel * tuning.TurnStopTime);
    }

    /// <summary>Apply a world-space impulse J: velocity changes by J/m. Ignored for zero, negative or non-finite mass.</summary>
    public static void ApplyImpulse(ref FlightState state, Vector3 impulseWorld, float mass)
    {
        if (mass > 0f && float.IsFinite(mass)) state.LinearVelocity += impulseWorld / mass;
    }

    /// <summary>Thrust available along one axis on the side <paramref name="sign"/> asks for; the negative side is scaled by <paramref name="boostForNeg"/>.</summary>
    private static float Capacity(ShipStats s, float sign, Direction pos, Direction neg, float boostForNeg)
        => sign >= 0f ? s.Thrust(pos) : s.Thrust(neg) * boostForNeg;

    /// <summary>Retro thrust, stopping time and stopping distance at full retro thrust, using the thrust allocator.</summary>
    public static (float Thrust, float Time, float Distance) StoppingEstimate(
        in FlightState state, ShipStats stats, float thrustScale = 1f)
    {
        var speed = state.LinearVelocity.Length();
        if (speed <= 1e-4f) return (0f, 0f, 0f);
        if (stats.Mass <= 0f) return (0f, float.PositiveInfinity, float.PositiveInfinity);

        var dirLocal = Vector3.Transform(
            state.LinearVelocity / speed,
            Quaternion.Conjugate(state.Orientation));

        // Requests four times more than total thrust so the allocator saturates and returns its
        // largest achievable retro force.
        var wantedLocal = -dirLocal * ((stats.TotalThrust + 1f) * 4f);
        var fullBleed = Allocate(stats, wantedLocal, Vector3.Zero, thrustScale, 1f);
        // Only the component opposing motion counts. A result that pushes along the motion gives
        // 0.
        var retro = MathF.Max(0f, -Vector3.Dot(fullBleed.Force, dirLocal));

        var axisMax = stats.ThrustPerDirection.Max() * thrustScale;
        // Never reported below the strongest single direction's thrust.
        var retroThrust = MathF.Max(retro, axisMax);
        if (retroThrust <= 0f) return (0f, float.PositiveInfinity, float.PositiveInfinity);

        var decel = retroThrust / stats.Mass;
        var time = speed / decel;
        var distance = speed * speed / (2f * decel);
        return (retroThrust, time, distance);
    }

    /// <summary>Stopping estimate from the per-direction thrust capacities, without an allocator solve.</summary>
    public static (float Thrust, float Time, float Distance) FastStoppingEstimate(
        in FlightState state, ShipStats stats, float thrustScale = 1f)
    {
        var speed = state.LinearVelocity.Length();
        if (speed <= 1e-4f) return (0f, 0f, 0f);
        if (stats.Mass <= 0f) return (0f, float.PositiveInfinity, float.PositiveInfinity);
        var dirLocal = Vector3.Transform(state.LinearVelocity / speed, Quaternion.Conjugate(state.Orientation));
        var t = stats.ThrustPerDirection;
        // Each local velocity component's magnitude weights the capacity entry that its sign
        // selects from that axis's pair.
        var axisRetro = MathF.Abs(dirLocal.X) * (dirLocal.X > 0f ? t[1] : t[0])
            + MathF.Abs(dirLocal.Y) * (dirLocal.Y > 0f ? t[3] : t[2])
            + MathF.Abs(dirLocal.Z) * (dirLocal.Z > 0f ? t[5] : t[4]);
        // Floored at the largest per-direction thrust before thrust scale is applied.
        var retro = MathF.Max(axisRetro, AllocatorCache.For(stats).MaxAxisThrust) * thrustScale;
        if (retro <= 0f) return (0f, float.PositiveInfinity, float.PositiveInfinity);
        var decel = retro / stats.Mass;
        return (retro, speed / decel, speed * speed / (2f * decel));
    }

    /// <summary>Telemetry for a state without stepping it.</summary>
    public static FlightTelemetry Telemetry(in FlightState state, ShipStats stats,
        FlightAssist assist, float thrustScale = 1f)
        => Measure(in state, stats, assist, false, thrustScale, default, Vector3.Zero, Vector3.Zero);

    /// <summary>Speed, stopping estimates and thrust draw; stopping figures come from <see cref="FastStoppingEstimate"/>.</summary>
    private static FlightTelemetry Measure(in FlightState s, ShipStats stats, FlightAssist assist,
        bool boost, float thrustScale, ThrustAllocation alloc, Vector3 accelWorld, Vector3 alpha)
    {
        var speed = s.LinearVelocity.Length();
        var (retro, time, dist) = FastStoppingEstimate(in s, stats, thrustScale);
        return new()
        {
            Assist = assist,
            Boosting = boost,
            Speed = speed,
            LocalVelocity = s.LocalVelocity,
            VelocityDirectionWorld = speed > 1e-6f ? s.LinearVelocity / speed : Vector3.Zero,
            LinearAccelerationWorld = accelWorld,
            AngularVelocity = s.AngularVelocity,
            AngularAcceleration = alpha,
            RetroThrust = retro,
            StoppingTime = time,
            StoppingDistance = dist,
            ThrustOutput = alloc.ThrustOutput,
            ThrustOutputFraction = alloc.ThrustOutputFraction,
        };
    }

    /// <summary>A single axis saturates at its own capacity, and the opposite polarity has its own.</summary>
    private static float ClampAxis(float v, float pos, float neg) => Math.Clamp(v, -neg, pos);

    /// <summary>
    /// Clamps each component separately, so diagonal input is not normalised: (1,1,1) keeps length
    /// √3.
    /// </summary>
    internal static Vector3 Clamp1(Vector3 v) => Vector3.Clamp(v, -Vector3.One, Vector3.One);

    // ===================== collision & impact damage =====================

    /// <summary>Resolve a collision between two bodies along <paramref name="normal"/> (from a towards b) with the given restitution, conserving momentum; returns the impulse magnitude J (0 for separating bodies or when both are immovable). Zero, negative or infinite mass counts as immovable.</summary>
    public static float ResolveCollision(
        ref FlightState a, float massA,
        ref FlightState b, float massB,
        Vector3 normal,
        float restitution = 0.2f)
    {
        var approach = Vector3.Dot(b.LinearVelocity - a.LinearVelocity, normal);
        // A zero or positive approach means the bodies are separating or sliding, so no impulse is
        // applied.
        if (approach >= 0f) return 0f;

        // An inverse mass of 0 makes a body immovable, so it gets no velocity change.
        var ma = float.IsPositiveInfinity(massA) || massA <= 0f ? 0f : 1f / massA;
        var mb = float.IsPositiveInfinity(massB) || massB <= 0f ? 0f : 1f / massB;
        if (ma + mb <= 0f) return 0f;

        // Example: masses 1000 and 1000, approach −10, restitution 0.2 give J = 1.2·10 / 0.002 =
        // 6000, and each body's speed changes by 6.
        var j = -(1f + restitution) * approach / (ma + mb);
        a.LinearVelocity -= normal * (j * ma);
        b.LinearVelocity += normal * (j * mb);
        return j;
    }

    /// <summary>Kinetic damage from a collision impulse: damage = max(0, (J/mass − threshold) × factor × sqrt(mass/1000)); 0 for non-positive mass.</summary>
    public static float CollisionDamage(float impulse, float mass, float threshold = 5f, float factor = 4f)
    {
        if (mass <= 0f) return 0f;
        var spec = impulse / mass;
        // Example: impulse 20000 on mass 1000 gives 20 per unit mass, and (20 − 5) × 4 × 1 = 60
        // damage. The sqrt term gives heavier ships more damage for the same velocity change.
        return spec <= threshold ? 0f : (spec - threshold) * factor * MathF.Sqrt(mass / 1000f);
    }
}

/// <summary>The telemetry steps with the telemetry passed by ref: the same calls, the telemetry overwritten.</summary>
public static class FlightModelRefTelemetry
{
    extension(FlightModel)
    {
        public static void Step(ref FlightState state, in FlightInput input, ShipStats stats, FlightAssist assist, float dt,
            FlightTuning tuning, float thrustScale, ref FlightTelemetry telemetry)
            => FlightModel.Step(ref state, in input, stats, assist, dt, tuning, thrustScale, out telemetry);

        public static void Step(ref FlightState state, in FlightInput input, ShipStats stats, FlightAssist assist, float dt,
            FlightTuning tuning, float thrustScale, ref FlightTelemetry telemetry, Span<float> throttles)
            => FlightModel.Step(ref state, in input, stats, assist, dt, tuning, thrustScale, out telemetry, throttles);
    }
}
