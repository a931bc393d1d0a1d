using System;
using System.Collections.Generic;
using Brarato.Core.Content;

namespace Brarato.Game.Server;

public sealed record NpcProfile(
    string FactionId,
    IReadOnlyList<string> HostileTo,
    float DetectRange,
    float PreferredRange,
    float RetreatHpFraction,   // retreat below this fraction of base hull integrity (0 = never)
    float Aggression,          // 0..1; below 0.5 the faction warns before attacking
    float AimError,            // degrees; Machines tight, Biological loose
    bool Salvages)
{
    /// <summary>Seconds between acquiring a target and firing.</summary>
    public float ReactionDelay { get; init; } = 0.30f;

    /// <summary>Distance at which a NPC breaks off the chase.</summary>
    public float ChaseRange { get; init; } = 6000f;

    /// <summary>Scale applied to the NPC rate of fire.</summary>
    public float FireRateScale { get; init; } = 1f;

    /// <summary>NPCs allowed to press one target at once.</summary>
    public int MaxAttackersPerTarget { get; init; } = 99;

    /// <summary>Broadcast a warning before attacking unprovoked.</summary>
    public bool Warns { get; init; }

    /// <summary>Resolves a faction to its behaviour scaled by difficulty, falling back to kind defaults for factions without AI settings.</summary>
    public static NpcProfile For(FactionDefinition f, NpcDifficultyProfile d)
    {
        // Salvages, FactionId and HostileTo come only from here, because scaling never changes
        // them.
        var baseProfile = For(f);
        // Kind defaults are wrapped in a FactionAi so that factions without AI settings still get
        // difficulty scaling.
        var ai = f.Ai ?? new FactionAi
        {
            DetectRange = baseProfile.DetectRange,
            PreferredRange = baseProfile.PreferredRange,
            RetreatHpFraction = baseProfile.RetreatHpFraction,
            Aggression = baseProfile.Aggression,
            AimErrorDeg = baseProfile.AimError,
            Salvages = baseProfile.Salvages,
        };
        var scaled = ai.Scaled(d);
        // Fire rate is 0.5 + 0.5 × AggressionMultiplier, kept within 0.5..1; a multiplier of 0.6
        // gives 0.8, and 1 or more gives full rate. Attackers per target is at least 1, even when
        // GroupSize is zero. Warns follows the scaled aggression, not the faction's own.
        return baseProfile with
        {
            DetectRange = scaled.DetectRange,
            PreferredRange = scaled.PreferredRange,
            AimError = scaled.AimErrorDeg,
            Aggression = scaled.Aggression,
            RetreatHpFraction = scaled.RetreatHpFraction,
            ReactionDelay = scaled.ReactionDelaySeconds,
            ChaseRange = scaled.ChaseRange,
            FireRateScale = Math.Clamp(0.5f + 0.5f * d.AggressionMultiplier, 0.5f, 1f),
            MaxAttackersPerTarget = Math.Max(1, d.GroupSize),
            Warns = scaled.Aggression < 0.5f,
        };
    }

    /// <summary>
    /// This overload ignores difficulty, so Warns stays false and the reaction, chase and fire-rate
    /// defaults apply.
    /// </summary>
    public static NpcProfile For(FactionDefinition f) => f.Ai is { } ai
        ? new NpcProfile(f.Id, f.HostileTo, ai.DetectRange, ai.PreferredRange, ai.RetreatHpFraction, ai.Aggression, ai.AimErrorDeg, ai.Salvages)
        : f.Kind switch
        {
            // Disciplined, well-armed, pulls back to repair.
            "Machine" => new NpcProfile(f.Id, f.HostileTo, 2800, 900, 0.20f, 0.8f, 0.6f, true),

            // Opportunists — close in, never retreat.
            "Biological" => new NpcProfile(f.Id, f.HostileTo, 2200, 250, 0f, 1.0f, 2.5f, false),

            // Default for all other kinds.
            _ => new NpcProfile(f.Id, f.HostileTo, 2500, 650, 0.35f, 0.7f, 1.4f, true),
        };
}
