using System.Numerics;
using Brarato.Core.Content;
using Brarato.Core.Loot;

namespace Brarato.Core.Ships;

/// <summary>
/// Monte-Carlo plinking harness: one shooter blueprint against one target
/// blueprint, both sides deterministic. Each fixed timestep every gun that is
/// off cooldown fires one shot from a jittered bearing at the target's centre
/// of mass, shots resolve through <see cref="ShipRuntime.ApplyImpact"/>, and
/// continuations carry the remaining damage and penetration forward along the
/// ray. The clock stops when the target reports dead.
/// </summary>
public static class ArmorDuel
{
    /// <summary>
    /// Fixed step in seconds. It also floors fire rate in the cooldown maths, so a gun slower than
    /// 0.05 shots/s still fires every 20 s.
    /// </summary>
    public const float Dt = 0.05f;

    /// <summary>Extra random miss on top of <c>accuracy</c> chance-to-hit, in
    /// metres, applied to homing and non-homing shots alike.</summary>
    public const float AimScatter = 1.6f;

    /// <summary>Gaussian bearing jitter per yaw/pitch axis, so shots do not all
    /// arrive along the same line.</summary>
    public const float BearingJitterDeg = 6f;

    /// <summary>Continuation cap per shot.</summary>
    public const int MaxContinuations = 3;

    /// <summary>
    /// Times are in seconds. Kinds sums impact kinds over all seeds, because one dictionary is
    /// shared across the runs.
    /// </summary>
    public sealed record Result(float MeanSeconds, float MinSeconds, float MaxSeconds, int Unkilled,
                                Dictionary<ImpactKind, int> Kinds);

    /// <summary>
    /// seeds must be at least 1, because with none the times list is empty and Average throws. A
    /// run that never kills enters the mean at maxSeconds, so MaxSeconds and MeanSeconds are capped
    /// by it.
    /// </summary>
    public static Result Ttk(
        GameContent c, Blueprint shooter, Blueprint target,
        float yawDeg, float pitchDeg = 0f, float accuracy = 0.25f,
        int seeds = 24, float maxSeconds = 600f, bool armor = true)
    {
        var times = new List<float>();
        var kinds = new Dictionary<ImpactKind, int>();
        int unkilled = 0;
        for (int s = 0; s < seeds; s++)
        {
            // Seeds are 1-based multiples, so no run gets seed zero, and each run repeats exactly
            // for the same inputs.
            float t = Once(c, shooter, target, yawDeg, pitchDeg, accuracy,
                           (ulong)(s + 1) * 104729UL, maxSeconds, armor, kinds);
            // Once returns exactly maxSeconds for a survivor, which is what this test counts.
            if (t >= maxSeconds)
            {
                unkilled++;
            }
            times.Add(t);
        }
        return new Result(times.Average(), times.Min(), times.Max(), unkilled, kinds);
    }

    /// <summary>Unit travel direction of a shot arriving from an engagement
    /// sector: yaw is clockwise-positive off the fwd (-Z) axis, pitch tips
    /// toward up (+Y).</summary>
    public static Vector3 IncomingDir(float yawDeg, float pitchDeg)
    {
        // Example: yaw 0, pitch 0 gives toShooter (0,0,-1) and travel (0,0,1). Yaw 90 gives travel
        // (-1,0,0).
        float yaw = yawDeg * MathF.PI / 180f;
        float pit = pitchDeg * MathF.PI / 180f;
        var toShooter = new Vector3(MathF.Sin(yaw) * MathF.Cos(pit),
                                    MathF.Sin(pit),
                                   -MathF.Cos(yaw) * MathF.Cos(pit));
        return -Vector3.Normalize(toShooter);
    }

    private static float Once(
        GameContent c, Blueprint shooterBp, Blueprint targetBp,
        float yawDeg, float pitchDeg, float accuracy, ulong seed, float maxSeconds,
        bool armor, Dictionary<ImpactKind, int> kinds)
    {
        var guns = TtkHarness.Guns(c, shooterBp);
        var rt = new ShipRuntime(targetBp, c.Modules);
        var rng = new DeterministicRng(seed);
        var phase = new float[guns.Count];
        var drip = new float[guns.Count];
        for (int i = 0; i < guns.Count; i++)
        {
            // A random start phase within one cooldown keeps the guns from all firing on the first
            // tick.
            phase[i] = (float)rng.NextDouble() / MathF.Max(guns[i].FireRate, Dt);
        }
        // One magazine of six rounds is shared by all homing guns together, per run.
        int seekers = 6;

        float t = 0f;
        while (t < maxSeconds)
        {
            t += Dt;
            for (int i = 0; i < guns.Count; i++)
            {
                // A gun fires at most once per tick. The cooldown is added rather than reset, so
                // leftover time carries over. Rates above 1/Dt = 20 shots/s therefore still fire
                // only 20.
                phase[i] -= Dt;
                if (phase[i] > 0f)
                {
                    continue;
                }
                var g = guns[i];
                bool seeker = g.Guidance == WeaponGuidance.Homing;
                phase[i] += 1f / MathF.Max(g.FireRate, Dt);
                // Seekers have a fixed magazine: once it is spent they stop firing.
                if (seeker)
                {
                    if (seekers <= 0)
                    {
                        continue;
                    }
                    // The round is spent before the hit accumulator is checked, so a seeker shot
                    // that misses still drains the magazine.
                    seekers--;
                }
                // Hits are metered, not rolled. Each shot adds its hit chance, and a shot lands
                // each time the sum reaches 1. With accuracy 0.25, every fourth shot lands.
                drip[i] += seeker ? 0.6f : accuracy;
                if (drip[i] < 1f)
                {
                    continue;
                }
                drip[i] -= 1f;

                var dir = IncomingDir(
                    yawDeg + Gauss(rng) * BearingJitterDeg,
                    pitchDeg + Gauss(rng) * BearingJitterDeg);
                // The aim point is the centre of mass plus a Gaussian offset of sigma 1.6 m per
                // axis.
                var aim = rt.Stats.CenterOfMass
                        + new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)) * AimScatter;
                // The ray starts 80 m before the aim point, on the shooter's side.
                var origin = aim - dir * 80f;
                if (g.BlastRadius > 0f)
                {
                    // Blast weapons detonate at the first module the ray meets.
                    if (Trace(rt, origin, dir, -1, out _, out var blastAt, out _))
                    {
                        // Blast shots ignore the armor flag and never add to the kinds tally.
                        rt.ApplyBlast(blastAt, g.Damage, g.BlastRadius, g.DamageType);
                    }
                }
                else if (!armor)
                {
                    // Bulk-pool branch: plain damage to the nearest module hit.
                    if (Trace(rt, origin, dir, -1, out int slot, out _, out _))
                    {
                        rt.ApplyDamage(slot, g.Damage, g.DamageType);
                    }
                }
                else
                {
                    foreach (var k in Strike(rt, origin, dir, g.Damage, g.DamageType, g.Penetration, rng))
                    {
                        kinds[k] = kinds.GetValueOrDefault(k) + 1;
                    }
                }
                // This is checked after each shot, so the kill time is the tick of the killing
                // shot, and later guns in this tick do not fire.
                if (TtkHarness.Killed(rt))
                {
                    return t;
                }
            }
            // The runtime advances once per step, after every gun has had its turn.
            rt.Tick(Dt);
        }
        return maxSeconds;
    }

    /// Resolve one shot and up to <see cref="MaxContinuations"/> continuations,
    /// never hitting the module just left again; stops when the damage drops to
    /// 0.5 or below, the shot does not continue, or the target dies. Returns the
    /// impact kinds resolved, in order, with an extra entry per destroyed module.
    public static List<ImpactKind> Strike(ShipRuntime rt, Vector3 origin, Vector3 dir,
                                          float damage, DamageType type, float penetration,
                                          DeterministicRng rng)
    {
        var kinds = new List<ImpactKind>();
        // A value of -1 skips nothing on the first trace.
        int skip = -1;
        // Using <= allows the first hit plus three continuations, so four impacts at most.
        for (int rg = 0; rg <= MaxContinuations && damage > 0.5f; rg++)
        {
            if (!Trace(rt, origin, dir, skip, out int slot, out var point, out _))
            {
                break;
            }
            var impact = rt.ApplyImpact(new ImpactRequest(
                slot, damage, type, penetration, point, dir, rng.NextDouble()));
            kinds.Add(impact.Kind);
            if (impact.ModuleDestroyed)
            {
                kinds.Add(ImpactKind.ModuleDestroyed);
            }
            if (!impact.Continues || TtkHarness.Killed(rt))
            {
                break;
            }
            damage = impact.ContinueDamage;
            penetration = impact.ContinuePenetration;
            dir = impact.ContinueDir;
            // The restart point is nudged 0.02 m off the point just hit so the new ray does not
            // begin on that face. A ricochet is nudged along the normal, anything else along the
            // new direction.
            origin = point + (impact.Kind == ImpactKind.Ricochet ? impact.Normal * 0.02f : dir * 0.02f);
            // Only the module just left is skipped, so a ricochet can still hit a module met
            // earlier.
            skip = slot;
        }
        return kinds;
    }

    /// Nearest module the ray hits, ignoring <paramref name="skipSlot"/>
    /// (the continuation skip-repeat rule). The running best starts at +inf and
    /// keeps the strict less-than, so an exact distance tie goes to the module
    /// met first.
    public static bool Trace(
        ShipRuntime rt, Vector3 origin, Vector3 dir, int skipSlot,
        out int slot, out Vector3 point, out float dist)
    {
        float cell = rt.Grid.Catalog.CellSize;
        slot = -1;
        dist = float.MaxValue;
        foreach (var m in rt.Modules.Values)
        {
            if (m.Slot == skipSlot)
            {
                continue;
            }
            // Module bounds are stored in grid cells and scaled here to metres. RotatedSize makes
            // the box fit turned modules.
            var min = m.Info.Min.ToVector3() * cell;
            if (ArmorModel.RayBox(origin, dir, min, min + m.Info.RotatedSize.ToVector3() * cell, out float t)
                && t < dist)
            {
                dist = t;
                slot = m.Slot;
            }
        }
        // With no hit, point is the origin and dist stays float.MaxValue.
        point = origin + dir * (slot >= 0 ? dist : 0f);
        return slot >= 0;
    }

    /// <summary>
    /// Box-Muller standard normal, which consumes two uniform draws per call.
    /// </summary>
    private static float Gauss(DeterministicRng r)
    {
        // The floor keeps Log finite and caps one draw near 6.44 sigma, since sqrt(-2 ln 1e-9) ≈
        // 6.44.
        double u1 = Math.Max(1e-9, r.NextDouble());
        double u2 = r.NextDouble();
        return (float)(Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2));
    }
}
