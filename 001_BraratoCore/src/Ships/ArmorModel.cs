using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>
/// What a round did when it met armour. Pure value so the projectile/beam pass
/// can both report it and the tests can assert the pipeline without a world.
/// </summary>
public readonly record struct ArmorImpact(
    ImpactKind Kind,
    float AngleDeg,            // strike angle off the plate normal, 0 = head-on
    float EffectiveArmor,      // thickness after the obliquity divide
    float DamageFraction,      // share of the round that left the hull
    bool Overmatch)            // penetration ≥ 3× thickness: normalisation / ricochet bypassed
{
    /// <summary>A projectile that keeps flying (a ricochet or a plate-through).</summary>
    public bool Continues => Kind is ImpactKind.Overpenetration or ImpactKind.Ricochet;
}

/// <summary>
/// The armour resolution, kept deliberately small and deterministic: strike
/// obliquity is a divide on thickness, oblique kinetic rounds may ricochet,
/// overmatch and overpenetration follow from the penetration ratio, and
/// energy and EMP ignore plates altogether.
/// </summary>
public static class ArmorModel
{
    /// <summary>
    /// Between these two angles the ricochet chance rises linearly, so 55° gives 0.5.
    /// </summary>
    public const float RicochetStartDeg = 45f;
    public const float RicochetAlwaysDeg = 65f;
    /// <summary>
    /// Overmatch compares against raw thickness, not effective thickness. Penetration 30 against a
    /// 10 plate overmatches at any angle.
    /// </summary>
    public const float OvermatchRatio = 3f;
    /// <summary>
    /// Overpenetration compares against effective thickness. A 10 plate at 60° is 20 effective, so
    /// it needs penetration 120.
    /// </summary>
    public const float OverpenRatio = 6f;
    public const float ShatterFraction = 0.15f;
    public const float PenetrationFraction = 0.75f;
    public const float OverpenFraction = 0.3f;
    public const float RicochetDamageFactor = 0.6f;
    public const float RicochetPenFactor = 0.5f;
    public const float RicochetSpeedFactor = 0.6f;
    public const float OverpenContinueFactor = 0.5f;
    /// <summary>
    /// The floor caps obliquity at 10× thickness, which is reached beyond about 84°.
    /// </summary>
    public const float MinCos = 0.1f;   // cos floor: 60° is already 2× the plate

    /// <summary>Angle off the plate normal in degrees (0 = dead-on, 90 = grazing).</summary>
    public static float ImpactAngleDeg(Vector3 dir, Vector3 normal)
    {
        // Dir points into the plate and the normal points out, so the negated dot is the head-on
        // cosine. Abs gives a reversed normal the same angle, and Clamp keeps Acos inside its
        // domain despite rounding.
        var cos = -Vector3.Dot(Vector3.Normalize(dir), Vector3.Normalize(normal));
        return MathF.Acos(MathF.Abs(Math.Clamp(cos, -1f, 1f))) * 180f / MathF.PI;
    }

    /// <summary>Obliquity: thickness along the ray is thickness / cos, with the near-grazing floor.</summary>
    public static float EffectiveArmor(float thickness, float angleDeg)
        => thickness / MathF.Max(MathF.Cos(angleDeg * MathF.PI / 180f), MinCos);

    /// <summary>Linear 45°→65° ramp; past 65° always.</summary>
    public static float RicochetChance(float angleDeg)
        => Math.Clamp((angleDeg - RicochetStartDeg) / (RicochetAlwaysDeg - RicochetStartDeg), 0f, 1f);

    /// <summary>
    /// Zero or negative thickness always counts as overmatch, so such a hit never ricochets or
    /// shatters.
    /// </summary>
    public static bool Overmatches(float penetration, float thickness)
        => thickness <= 0f || penetration >= OvermatchRatio * thickness;

    /// <summary>
    /// The decision. <paramref name="type"/> is the round's damage type; energy
    /// and EMP, like a round without penetration, pass as a plain hit. Only
    /// kinetic rounds ricochet or overpenetrate, and an armour module is never
    /// overpenetrated.
    /// </summary>
    public static ArmorImpact Resolve(float penetration, float thickness, float angleDeg,
        DamageType type, bool armorModule, double roll)
    {
        // Plain hits report raw thickness and full damage, and the angle is carried only for
        // reporting.
        if (penetration <= 0 || type is DamageType.Energy or DamageType.EMP)
            return new(ImpactKind.Hit, angleDeg, thickness, 1f, false);

        var effective = EffectiveArmor(thickness, angleDeg);
        var overmatch = Overmatches(penetration, thickness);

        // Ricochet is rolled before penetration is compared, so an oblique round can bounce even
        // when it would have penetrated. With roll in [0,1), a strike at 45° or less never
        // ricochets and one past 65° always does.
        if (!overmatch && type == DamageType.Kinetic && roll < RicochetChance(angleDeg))
            return new(ImpactKind.Ricochet, angleDeg, effective, DamageFraction: 0f, Overmatch: false);
        // Overmatch skips this test too, so an overmatching round always at least penetrates.
        if (!overmatch && penetration < effective)
            return new(ImpactKind.Shatter, angleDeg, effective, ShatterFraction, Overmatch: false);
        // This is reached only once shatter is ruled out. Armour modules and non-kinetic types
        // fall through to plain penetration.
        if (!armorModule && type == DamageType.Kinetic && penetration >= OverpenRatio * effective)
            return new(ImpactKind.Overpenetration, angleDeg, effective, OverpenFraction, overmatch);
        return new(ImpactKind.Penetration, angleDeg, effective, PenetrationFraction, overmatch);
    }

    /// <summary>Specular reflection off a unit normal (normalised internally).</summary>
    public static Vector3 Reflect(Vector3 dir, Vector3 normal)
    {
        // Normalising n keeps dir's length, so (1,-1,0) off a normal of (0,5,0) gives (1,1,0).
        var n = Vector3.Normalize(normal);
        return dir - 2f * Vector3.Dot(dir, n) * n;
    }

    /// <summary>
    /// The entry normal: the outward normal of the hull-box face nearest the
    /// point among the faces the ray enters through. Faces parallel to the ray
    /// or facing along it are skipped; with none left, the reversed ray
    /// direction is returned.
    /// </summary>
    public static Vector3 EntryNormal(Vector3 min, Vector3 size, Vector3 point, Vector3 dir)
    {
        // Distance from the point to each face plane, in the same order as Normal(i): +X, -X, +Y,
        // -Y, +Z, -Z.
        Span<float> d = stackalloc float[6];
        var max = min + size;
        d[0] = MathF.Abs(point.X - max.X); d[1] = MathF.Abs(point.X - min.X);
        d[2] = MathF.Abs(point.Y - max.Y); d[3] = MathF.Abs(point.Y - min.Y);
        d[4] = MathF.Abs(point.Z - max.Z); d[5] = MathF.Abs(point.Z - min.Z);
        // Ties keep the first face in scan order.
        var n = -Vector3.Normalize(dir);
        var best = float.MaxValue;
        for (var i = 0; i < 6; i++)
        {
            var face = Normal(i);
            // A face can be entered only when its outward normal opposes the ray. The tolerance
            // drops faces that are nearly parallel.
            if (Vector3.Dot(face, dir) >= -1e-4f) continue;   // parallel or exit face
            if (d[i] < best) { best = d[i]; n = face; }
        }
        return n;
    }

    private static Vector3 Normal(int i) => i switch
    {
        0 => Vector3.UnitX, 1 => -Vector3.UnitX, 2 => Vector3.UnitY,
        3 => -Vector3.UnitY, 4 => Vector3.UnitZ, _ => -Vector3.UnitZ,
    };

    /// <summary>Shield facing of a local offset from the centre: sideways when X dominates, otherwise +Z is the rear.</summary>
    public static ShieldFacing FacingOf(Vector3 localFromCenter)
    {
        // When |X| equals |Z| the offset goes to front or rear, and the exact centre counts as
        // Front.
        if (MathF.Abs(localFromCenter.X) > MathF.Abs(localFromCenter.Z))
            return localFromCenter.X >= 0f ? ShieldFacing.Right : ShieldFacing.Left;
        return localFromCenter.Z > 0f ? ShieldFacing.Rear : ShieldFacing.Front;
    }

    /// <summary>Share of the shield pool held by a facing.</summary>
    public static float FacingShare(ShieldFacing f) => f switch
    {
        ShieldFacing.Front => 0.35f,
        ShieldFacing.Rear => 0.15f,
        _ => 0.25f,
    };

    /// <summary>Slab test of a ray against an axis-aligned box; <paramref name="t"/> is the entry distance (0 when starting inside).</summary>
    public static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, out float t)
    {
        // Near starts at 0, so intersections behind the origin are clipped and an origin inside
        // the box yields 0.
        var near = 0f;
        var far = float.MaxValue;
        for (var axis = 0; axis < 3; axis++)
        {
            var origin = Component(o, axis);
            var dir = Component(d, axis);
            var lo = Component(min, axis);
            var hi = Component(max, axis);
            // The ray runs parallel to this slab, so it can hit only if the origin already lies
            // between the two planes.
            if (MathF.Abs(dir) < 1e-8f)
            {
                if (origin < lo || origin > hi) { t = 0f; return false; }
            }
            else
            {
                var t1 = (lo - origin) / dir;
                var t2 = (hi - origin) / dir;
                // Swapping makes t1 the entry plane whatever the sign of dir.
                if (t1 > t2) (t1, t2) = (t2, t1);
                near = MathF.Max(near, t1);
                far = MathF.Min(far, t2);
                // The slab intervals no longer overlap. This also rejects a box wholly behind the
                // origin, where far drops below 0.
                if (near > far) { t = 0f; return false; }
            }
        }
        t = near;
        return true;
    }

    private static float Component(Vector3 v, int axis) => axis switch
    {
        0 => v.X, 1 => v.Y, _ => v.Z,
    };
}
