using Brarato.Core.Contracts;

namespace Brarato.Core.Content;

public sealed record NpcBudgetPoint
{
    public float NpcCount { get; init; } = 4;
    public float GroupSize { get; init; } = 1;
    public float ShipTier { get; init; } = 1;
    public float AccuracyMultiplier { get; init; } = 1;
    public float ReactionDelaySeconds { get; init; } = 0.25f;
    public float AggressionMultiplier { get; init; } = 1;
    public float EngageRangeMultiplier { get; init; } = 1;
    public float RetreatHpFraction { get; init; }
}

public sealed record NpcBudget(NpcBudgetPoint Easy, NpcBudgetPoint Hard)
{
    public NpcDifficultyProfile At(float difficulty)
    {
        float t = Math.Clamp(difficulty, 0f, 1f);
        float Linear(float a, float b) => a + ((b - a) * t);
        // NPC count, group size and ship tier escalate along a quadratic curve in t: gentle
        // through the low range, sharp through the top end. Everything else in the budget
        // stays linear in t.
        float NpcCurve(float a, float b) => a + ((b - a) * t * t);
        return new NpcDifficultyProfile(
            Difficulty: t,
            NpcCount: Math.Max(1, (int)MathF.Round(NpcCurve(Easy.NpcCount, Hard.NpcCount))),
            GroupSize: Math.Max(1, (int)MathF.Round(NpcCurve(Easy.GroupSize, Hard.GroupSize))),
            ShipTier: Math.Clamp((int)MathF.Round(NpcCurve(Easy.ShipTier, Hard.ShipTier)), 1, 3),
            AccuracyMultiplier: Linear(Easy.AccuracyMultiplier, Hard.AccuracyMultiplier),
            ReactionDelaySeconds: Linear(Easy.ReactionDelaySeconds, Hard.ReactionDelaySeconds),
            AggressionMultiplier: Linear(Easy.AggressionMultiplier, Hard.AggressionMultiplier),
            EngageRangeMultiplier: Linear(Easy.EngageRangeMultiplier, Hard.EngageRangeMultiplier),
            RetreatHpFraction: Linear(Easy.RetreatHpFraction, Hard.RetreatHpFraction));
    }
}

public sealed record NpcDifficultyProfile(
    float Difficulty,
    int NpcCount,
    int GroupSize,
    int ShipTier,
    float AccuracyMultiplier,
    float ReactionDelaySeconds,
    float AggressionMultiplier,
    float EngageRangeMultiplier,
    float RetreatHpFraction);

public sealed record PlayerExperience(int RaidsCompleted, int RaidsSurvived, long GearValue);

public static class DifficultyRules
{
    /// <summary>
    /// Min is also the 0.05 step per new-player raid, per risk step and for the squad bonus, so
    /// changing it moves those formulas as well.
    /// </summary>
    public const float Min = 0.05f, Max = 1f;
    public const int NewPlayerRaids = 3;

    // The raid budgets are calibrated for groups. A solo player on a raid that is not
    // solo-friendly keeps 60% of the NPC count and gets the group size stepped down by one.
    public const float SoloNpcCountFactor = 0.6f;

    // Per-player difficulty scalar. A player is "new" below NewPlayerRaids completed; a new
    // player's difficulty is 0.10 + 0.05 per completed raid + 0.0125 per risk step above 1,
    // capped at 0.25. From NewPlayerRaids completed on, the scalar formula applies: base 0.25,
    // up to 0.45 from raids played weighted by survival rate, up to 0.10 from log-scaled gear
    // value, plus 0.05 per risk step.
    public static float ForPlayer(PlayerExperience p, int raidRisk)
    {
        // Risk outside 1..5 is clamped, so riskStep runs 0..4.
        int riskStep = Math.Clamp(raidRisk, 1, 5) - 1;
        int played = Math.Max(0, p.RaidsCompleted);
        if (played < NewPlayerRaids)
            return MathF.Min(0.25f, 0.1f + (Min * played) + (0.0125f * riskStep));
        // A survived count above the completed count reads as full survival.
        float survival = Math.Clamp(p.RaidsSurvived / (float)played, 0f, 1f);
        // Zero at exactly NewPlayerRaids, about 0.63 after 15 more raids, approaching 1 with more
        // raids.
        float played01 = 1f - MathF.Exp(-(played - NewPlayerRaids) / 15f);
        // Log-scaled gear value, clamped to 0..1.
        float gear = Math.Clamp(MathF.Log10(1 + (Math.Max(0L, p.GearValue) / 1_000f)) / 3f, 0f, 1f);
        // SoloNpcCountFactor doubles here as the survival base weight, so the raid-count term is
        // scaled by 0.6 at zero survival and 1.0 at full survival; changing the solo factor
        // changes this too. Example: 18 raids, all survived, no gear, risk 1 gives 0.25 + 0.45 ×
        // 0.632 = 0.534.
        float d = 0.25f + (0.45f * played01 * (SoloNpcCountFactor + (0.4f * survival))) + (0.10f * gear) + (Min * riskStep);
        return Math.Clamp(d, Min, Max);
    }

    // Party rule: the hardest member's scalar, nudged 25% toward the party mean, with −0.05 for
    // the solo queue and +0.05 for the squad queue. The party result is capped at 0.25 while
    // every member is still below NewPlayerRaids completed.
    public static float ForPlayers(RaidDefinition raid, IReadOnlyList<PlayerExperience> players, QueueType queue)
    {
        if (players.Count == 0)
            return 0.5f;   // QA/manual runs pass no player data: keep the old slider value at 0.5.
        // Starting max at 0 is fine because every ForPlayer result is at least Min.
        float max = 0, sum = 0;
        foreach (PlayerExperience p in players)
        {
            float d = ForPlayer(p, raid.Risk);
            max = MathF.Max(max, d);
            sum += d;
        }
        float mean = sum / players.Count;
        // Example: members at 0.6 and 0.4 give a mean of 0.5 and a blend of 0.575.
        float blended = max - (0.25f * (max - mean));
        blended += queue == QueueType.Solo ? -0.05f : queue == QueueType.Squad ? Min : 0f;
        if (players.All(p => p.RaidsCompleted < NewPlayerRaids))
            blended = MathF.Min(blended, 0.25f);
        return Math.Clamp(blended, Min, Max);
    }

    // Catalog-driven party rule: resolve the raid from the catalog by id and delegate to the
    // overload above. Throws KeyNotFoundException for a raidType not in the catalog.
    public static float ForPlayers(string raidType, IReadOnlyList<PlayerExperience> players, QueueType queue, IReadOnlyDictionary<string, RaidDefinition> raids)
    {
        if (!raids.TryGetValue(raidType, out RaidDefinition? def))
            throw new KeyNotFoundException($"unknown raid type '{raidType}'");
        return ForPlayers(def, players, queue);
    }

    // Solo scaling: a single player on a raid that is not solo-friendly gets the reduced NPC
    // count and one smaller group size. Parties of two or more, solo-friendly raids and a
    // missing raid pass straight through.
    public static NpcDifficultyProfile ScaleForParty(NpcDifficultyProfile p, RaidDefinition raid, int players)
    {
        if (raid is null || raid.SoloFriendly || players > 1)
            return p;
        return p with
        {
            NpcCount = Math.Max(1, (int)MathF.Round(p.NpcCount * SoloNpcCountFactor)),
            GroupSize = Math.Max(1, p.GroupSize - 1)
        };
    }

    // The profile for a raid at a difficulty. Uses the raid's own NPC budget; a raid without
    // one falls back to the shared default budget.
    public static NpcDifficultyProfile Profile(RaidDefinition raid, float difficulty)
        => (raid.NpcBudget ?? Fallback).At(difficulty);

    // The fallback budget, used for raids without their own NPC budget.
    public static readonly NpcBudget Fallback = new NpcBudget(
        new NpcBudgetPoint
        {
            NpcCount = 2f,
            GroupSize = 1f,
            ShipTier = 1f,
            AccuracyMultiplier = 0.22f,
            ReactionDelaySeconds = 1.6f,
            AggressionMultiplier = 0.35f,
            EngageRangeMultiplier = 0.4f,
            RetreatHpFraction = 0.6f
        },
        new NpcBudgetPoint
        {
            NpcCount = 10f,
            GroupSize = 3f,
            ShipTier = 2f,
            AccuracyMultiplier = 1f,
            ReactionDelaySeconds = 0.3f,
            AggressionMultiplier = 1f,
            EngageRangeMultiplier = 1f,
            RetreatHpFraction = 0f
        });
}
