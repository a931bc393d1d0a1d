using System;

namespace Brarato.Core.Content;

/// <summary>Behaviour knobs for an NPC faction (PRD 8.6), per-faction.</summary>
public sealed record FactionAi
{
    /// <summary>Detection radius in world units, i.e. how close a hostile
    /// must be before this NPC engages. PRD 4.5 sets 3500 as the
    /// hunter-faction default.</summary>
    public float DetectRange { get; init; } = 3_500f;

    /// <summary>Range to hold while shooting, so players can't close a
    /// gun/missile boat's comfort zone.</summary>
    public float PreferredRange { get; init; } = 800f;

    /// <summary>Flee when structure falls below this fraction, unless
    /// Aggression is high.</summary>
    public float RetreatHpFraction { get; init; } = 0f;

    /// <summary>0 = flee at the first sign of real trouble, 1 = never retreats.</summary>
    public float Aggression { get; init; } = 0.7f;

    /// <summary>Max lead/bearing error in degrees. Lower = more accurate.</summary>
    public float AimErrorDeg { get; init; } = 2f;

    /// <summary>Whether this faction's NPCs path to and claim free wreck
    /// clusters.</summary>
    public bool Salvages { get; init; }

    /// <summary>PRD 17.9 — minimum reaction time before opening fire.</summary>
    public float ReactionDelaySeconds { get; init; } = 0.25f;

    /// <summary>How far a target is chased. 0 falls back to 1.5 × DetectRange
    /// when the profile is scaled.</summary>
    public float ChaseRange { get; init; } = 0f;

    /// <summary>How long a hunter that lost its target keeps searching before
    /// breaking off.</summary>
    public float SearchSeconds { get; init; } = 20f;

    /// <summary>Structure fraction below which the NPC breaks off rather than
    /// holding a losing fight.</summary>
    public float EscapeHpFraction { get; init; } = 0f;

    /// <summary>Threat ratio, as a multiple of the target's, that brings
    /// reinforcements running, up to ReinforcementCount.</summary>
    public float ReinforceThreatRatio { get; init; } = 1.5f;

    /// <summary>Ships sent per (cooldown-limited) dispatch.</summary>
    public int ReinforcementCount { get; init; } = 2;

    public float ReinforceCooldownSeconds { get; init; } = 90f;

    /// <summary>
    /// Scaled leaves this and the cooldown unchanged, so difficulty alters wave size but not wave
    /// count or pacing.
    /// </summary>
    public int MaxReinforcementWaves { get; init; } = 2;

    /// <summary>Defenders return toward home once a fight moves farther than this.</summary>
    public float EscortRadius { get; init; } = 800f;

    /// <summary>Base-defence targeting weights — which attacker an owner
    /// answers first.</summary>
    public float PlayerPriority { get; init; } = 1f;
    public float NpcPriority { get; init; } = 0.6f;
    /// <summary>
    /// Zero by default, so cargo attackers weigh nothing unless set; these weights ignore
    /// difficulty.
    /// </summary>
    public float CargoPriority { get; init; }

    /// <summary>Blend of raw draw against current hp when a defender looks
    /// for the thing to actually kill.</summary>
    public float ThreatPriority { get; init; } = 0.5f;

    /// <summary>PRD 17.10 — apply a NpcDifficultyProfile's combat multipliers.
    /// Pure, so tests can pin the difficulty curve.</summary>
    public FactionAi Scaled(NpcDifficultyProfile p)
    {
        // Scaled multiplies stored values, so apply it once to base settings; a second call
        // compounds. Example: 3500 × 1.2 = 4200, PreferredRange stays 800 under the 3360 cap, and
        // a zero ChaseRange becomes 3500 × 1.5 × 1.2 = 6300.
        var range = DetectRange * p.EngageRangeMultiplier;
        // Max lets a profile only raise retreat and reaction. Two reinforcements at difficulty 0.5
        // give 2 × 0.5 = 1; at 0 the factor is −0.1 and the floor gives 0. Search time spans half
        // to full over difficulty 0 to 1.
        return this with
        {
            DetectRange = range,
            // Hold position inside the bubble, never a sniper at the edge.
            PreferredRange = MathF.Min(PreferredRange, range * 0.8f),
            // Less aim error when accurate; guard the divisor.
            AimErrorDeg = AimErrorDeg / MathF.Max(0.05f, p.AccuracyMultiplier),
            Aggression = Math.Clamp(Aggression * p.AggressionMultiplier, 0f, 1f),
            RetreatHpFraction = MathF.Max(RetreatHpFraction, p.RetreatHpFraction),
            ReactionDelaySeconds = MathF.Max(ReactionDelaySeconds, p.ReactionDelaySeconds),
            ChaseRange = (ChaseRange > 0f ? ChaseRange : DetectRange * 1.5f)
                         * p.EngageRangeMultiplier,
            ReinforcementCount =
                Math.Max(0, (int)MathF.Round(ReinforcementCount * (p.Difficulty * 1.2f - 0.1f))),
            SearchSeconds = SearchSeconds * (0.5f + 0.5f * p.Difficulty),
        };
    }
}
