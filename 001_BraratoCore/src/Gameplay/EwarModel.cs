using System.Numerics;
using Brarato.Core.Content;

namespace Brarato.Core.Gameplay;

/// <summary>Per-jammer contribution to a lock stack. Computed while the mod
/// is cycling; the pure layer never reads clocks or mutates anything.</summary>
public readonly record struct JammerExposure(
    float Strength,      // weapon.jamStrength
    float ConeDegrees,   // weapon.arcDegrees
    float MaxRange,      // weapon.range
    float AngleDeg,      // boresight-to-target angle
    float Distance)      // meters
{
    /// <summary>
    /// Compute exposure from a jammer's world transform and a target point.
    /// The angle is 0 when the target sits on the jammer or the boresight is degenerate.
    /// </summary>
    public static JammerExposure From(WeaponDefinition jammer, Vector3 jammerPos, Vector3 boresight, Vector3 targetPos)
    {
        var to = targetPos - jammerPos;
        var d = to.Length();
        // Below 1e-4 m of separation, or with a near-zero boresight, there is no direction to
        // normalize, so the angle is taken as 0 (on-axis) instead of NaN. The dot is clamped
        // because rounding can push it just past ±1, where Acos returns NaN.
        var ang = d < 1e-4f || boresight.LengthSquared() < 1e-8f
            ? 0f
            : MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(boresight), to / d), -1f, 1f)) * 180f / MathF.PI;
        return new JammerExposure(jammer.JamStrength, jammer.ArcDegrees, jammer.Range, ang, d);
    }
}

/// <summary>The ECM output applied to a sensor-lock attempt. Pure value;
/// None when no jammer applies.</summary>
public readonly record struct EwarEffect(
    float Pressure,            // 0..1 total, the input to every lock-time formula
    float SensorRangeMultiplier,   // 1 - 0.6 * pressure
    float LockTimeMultiplier,      // 1 + 2 * pressure
    float LockBreakChance,         // pressure
    float SeekerPenalty)           // 0.5 * pressure, subtracted from missile quality
{
    public static readonly EwarEffect None = new(0f, 1f, 1f, 0f, 0f);
}

/// <summary>
/// Hybrid ECM math: each source contributes *= (1 - s/(s+sensorStrength)).
/// Fights dogpiling via diminishing returns and caps total pressure at 0.75
/// so a group can never turn sensors fully off.
/// </summary>
public static class Ewar
{
    public const float StackCap = 0.75f;
    public const float MinSensorStrength = 5f;

    /// <summary>Falloff 0..1: full inside the cone at point-blank, halving at MaxRange and 0 beyond it. The angle gate is half the cone.</summary>
    public static float Falloff(in JammerExposure j)
    {
        // Outside range or outside half the cone width nothing applies. Inside, strength drops
        // linearly from 1 at point-blank to 0.5 at MaxRange, so 400 m into a 1000 m range gives
        // 0.8.
        if (j.Distance > j.MaxRange || j.AngleDeg > j.ConeDegrees * 0.5f) return 0f;
        return 1f - 0.5f * (j.Distance / MathF.Max(1f, j.MaxRange));
    }

    /// <summary>Aggregate the jammers affecting this target into a single jam effect. Sources that miss the cone contribute nothing.</summary>
    public static EwarEffect Evaluate(float targetSensorStrength, IEnumerable<JammerExposure> jammers)
    {
        // Floored at 5 so weak sensors still resist and inEffect + s can never reach zero.
        var s = MathF.Max(MinSensorStrength, targetSensorStrength);
        float residual = 1f;
        foreach (var j in jammers)
        {
            var inEffect = j.Strength * Falloff(j);
            if (inEffect <= 0f) continue;
            // Each source leaves s/(inEffect+s) of the remaining lock. With s = 10, one jammer at
            // inEffect 10 leaves 0.5 (pressure 0.5), and a second leaves 0.25 (pressure 0.75).
            residual *= 1f - inEffect / (inEffect + s);
        }
        var pressure = MathF.Min(StackCap, 1f - residual);
        // With no effective jammers the residual stays 1, so pressure is 0 and None is returned.
        if (pressure <= 0f) return EwarEffect.None;

        // At the 0.75 cap this gives 0.55 sensor range, 2.5x lock time, 0.75 break chance and a
        // 0.375 seeker penalty.
        return new EwarEffect(
            Pressure: pressure,
            SensorRangeMultiplier: 1f - 0.6f * pressure,
            LockTimeMultiplier: 1f + 2f * pressure,
            LockBreakChance: pressure,
            SeekerPenalty: 0.5f * pressure);
    }

    /// <summary>Host-deterministic "did this lock break?" roll.</summary>
    public static bool BreaksLock(in EwarEffect effect, ulong raidSeed, ulong pulseId, ulong lockId)
        => effect.LockBreakChance > 0f
            && new Loot.DeterministicRng(Loot.DeterministicRng.Mix(Loot.DeterministicRng.Mix(raidSeed, pulseId), lockId)).NextDouble() < effect.LockBreakChance;

    /// <summary>Jammed seeker quality, clamped 0..1.</summary>
    public static float JammedSeeker(float seekerQuality, in EwarEffect effect)
        => Math.Clamp(seekerQuality - effect.SeekerPenalty, 0f, 1f);

    /// <summary>Capacitor drain and heat added by <paramref name="dt"/> of ECM cycling.</summary>
    public static (float Capacitor, float Heat) PulseCost(WeaponDefinition jammer, float dt)
        => (jammer.EnergyPerShot * jammer.FireRate * dt, jammer.HeatPerShot * jammer.FireRate * dt);

    /// <summary>Capacitor drain and heat added by one second of ECM cycling.</summary>
    public static (float Capacitor, float Heat) PulseCost(WeaponDefinition jammer) => PulseCost(jammer, 1f);
}
