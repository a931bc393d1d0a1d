/*
 * Rules for flare decoys against inbound guided missiles: launcher cadence from fire rate, salvo
 * capping, the angle a flare makes from a missile's viewpoint, and a distraction chance combined
 * over several flares. Resolve turns each contact into an outcome by computing that chance and
 * comparing it against a generator seeded by mixing the raid seed, event id and missile id.
 */
using System.Numerics;
using Brarato.Core.Loot;

namespace Brarato.Core.Content;

/// <summary>One inbound guided torpedo considered for flare decoys.</summary>
public readonly record struct MissileContact(
    ulong MissileId,
    float SeekerQuality,
    float AngleDeg,
    float RangeMeters);

/// <summary>Deterministic resolved flare outcome for one inbound missile.</summary>
public readonly record struct DistractionOutcome(
    ulong MissileId,
    float Chance,
    bool Distracted,
    int FlareIndex);

/// <summary>
/// Pure flare-decoy rules: cadence, geometry tuning, and deterministic
/// seeker-distraction resolution.
/// </summary>
public static class Countermeasures
{
    public const float BaseLure = 0.6f;
    public const float MaxChance = 0.95f;
    public const float MaxAngleDeg = 60f;
    public const float CommitRange = 150f;
    public const float FarRange = 2500f;

    /// <summary>
    /// The gap between salvos is the reciprocal of fire rate, so FireRate 0.5 gives 2. A zero or
    /// negative rate gives 0, which makes IsReady true whenever now is not earlier than
    /// lastSalvoTime.
    /// </summary>
    public static float Cooldown(WeaponDefinition launcher)
        => launcher.FireRate > 0f ? 1f / launcher.FireRate : 0f;

    public static bool IsReady(WeaponDefinition launcher, float lastSalvoTime, float now)
        => now - lastSalvoTime >= Cooldown(launcher);

    /// <summary>Requested cartridges, capped by the launcher's SalvoSize.</summary>
    public static int SalvoFlares(WeaponDefinition launcher, int cartridges)
        => Math.Clamp(cartridges, 0, Math.Max(1, launcher.SalvoSize));

    /// <summary>
    /// Returns the degrees between the missile-to-target and missile-to-flare directions. If either
    /// point is within 0.0001 of the missile it returns 0, and the cosine is clamped so rounding
    /// cannot push Acos out of range.
    /// </summary>
    public static float ReleaseAngle(Vector3 missile, Vector3 target, Vector3 flare)
    {
        Vector3 toTarget = target - missile;
        Vector3 toFlare = flare - missile;
        float a = toTarget.Length();
        float b = toFlare.Length();
        if (a < 0.0001f || b < 0.0001f)
            return 0f;
        float cos = Vector3.Dot(toTarget, toFlare) / (a * b);
        return MathF.Acos(Math.Clamp(cos, -1f, 1f)) * (180f / MathF.PI);
    }

    /// <summary>0..MaxChance cumulative odds for a lock over several flares.</summary>
    public static float DistractionChance(float seekerQuality, float flareStrength,
        float angleDeg, float rangeMeters, int flares)
    {
        if (flares <= 0 || flareStrength <= 0f)
            return 0f;
        // Alignment falls linearly from 1 at 0° to 0 at MaxAngleDeg, so 30° gives 0.5.
        float alignment = Math.Clamp(1f - angleDeg / MaxAngleDeg, 0f, 1f);
        float rangeFactor;
        // Range factor ramps from 0 at the missile to 1 at CommitRange and stays 1 up to FarRange.
        // Beyond that it falls linearly with a floor of 0.2, so 3750 m gives 0.5.
        if (rangeMeters < CommitRange)
            rangeFactor = Math.Max(0f, rangeMeters) / CommitRange;
        else if (rangeMeters > FarRange)
            rangeFactor = Math.Max(0.2f, 1f - (rangeMeters - FarRange) / FarRange);
        else
            rangeFactor = 1f;
        float single = Math.Clamp(flareStrength
                * (1f - Math.Clamp(seekerQuality, 0f, 1f))
                * alignment
                * rangeFactor
                * BaseLure,
            0f, 1f);
        // Treats flares as independent tries: single 0.3 with 2 flares gives 1 − 0.7² = 0.51, then
        // caps at MaxChance.
        return MathF.Min(MaxChance, 1f - MathF.Pow(1f - single, flares));
    }

    public static List<DistractionOutcome> Resolve(ulong raidSeed, ulong eventId,
        WeaponDefinition launcher, int flares,
        IReadOnlyList<MissileContact> missiles)
    {
        var outcomes = new List<DistractionOutcome>(missiles.Count);
        foreach (MissileContact missile in missiles)
        {
            float chance = DistractionChance(missile.SeekerQuality,
                launcher.FlareStrength, missile.AngleDeg, missile.RangeMeters, flares);
            var rng = new DeterministicRng(
                DeterministicRng.Mix(DeterministicRng.Mix(raidSeed, eventId), missile.MissileId));
            bool distracted = rng.NextDouble() < chance;
            // A flare index is drawn only on a successful distraction; otherwise -1 marks that no
            // flare took the lock.
            int flareIndex = distracted ? rng.Range(0, flares - 1) : -1;
            outcomes.Add(new DistractionOutcome(missile.MissileId, chance, distracted, flareIndex));
        }
        return outcomes;
    }
}
