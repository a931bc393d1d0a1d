/*
 * Static helpers for raid modes: choosing a layout from a seed, scaling difficulty, sizing player
 * capacity, scoring objective progress and paying rewards. ComputeOutcome turns a progress DTO
 * into an ObjectiveProgress, runs Evaluate, then Rewards. Verify feeds a reported outcome's own
 * progress back through ComputeOutcome and compares the fields that matter. Nothing here keeps
 * state, so the same inputs give the same outcome.
 */
using Brarato.Core.Contracts;
using Brarato.Core.Content;
using Brarato.Core.Loot;
using Brarato.Core.Matchmaking;

namespace Brarato.Core.Gameplay;

public static class RaidModes
{
    public static bool QueueAllowed(RaidModeDefinition mode, QueueType queue) => mode.AllowedQueues.Contains(queue);

    /// <summary>
    /// Picks an index from 0 to Count - 1 with a generator seeded by seed, ignoring player count;
    /// throws if the mode lists no layouts.
    /// </summary>
    public static string ResolveLayout(RaidModeDefinition mode, ulong seed)
    {
        if (mode.Layouts.Count == 0) throw new InvalidOperationException("mode " + mode.Id + " has no layouts");
        return mode.Layouts[new DeterministicRng(seed).Range(0, mode.Layouts.Count - 1)];
    }

    public static string? TargetFaction(RaidDefinition layout) => layout.FactionIds.Count > 0 ? layout.FactionIds[0] : null;

    /// <summary>
    /// If every player has fewer than 3 completed raids (also true for an empty list), a positive
    /// bias is dropped and the result is capped at 0.25. Example: effective 0.4, bias +0.1 gives
    /// 0.25. Otherwise bias is added and clamped to 0.05..1.
    /// </summary>
    public static float Difficulty(RaidModeDefinition mode, RaidDefinition layout, IReadOnlyList<PlayerExperience> players, QueueType queue)
    {
        var effective = DifficultyRules.ForPlayers(layout, players, queue);
        // New-player protection caps AI strength; expired protection gets the full raid rating.
        if (players.All(p => p.RaidsCompleted < 3)) return MathF.Min(0.25f, effective + MathF.Min(0f, mode.DifficultyBias));
        return Math.Clamp(effective + mode.DifficultyBias, 0.05f, 1f);
    }

    /// <summary>
    /// A mode MaxPlayers of 0 or less means the layout's limit applies. MinPlayers drops to 1
    /// whenever Solo is an allowed queue, and is never below 1.
    /// </summary>
    public static RaidCapacity Capacity(RaidModeDefinition mode, RaidDefinition layout) => new(
        mode.MaxPlayers > 0 ? Math.Min(mode.MaxPlayers, layout.MaxPlayers) : layout.MaxPlayers,
        layout.MaxShips,
        mode.AllowedQueues.Contains(QueueType.Solo) ? 1 : Math.Max(1, layout.MinPlayers));

    /// <summary>
    /// Merges per-layout capacities into the widest range: largest MaxPlayers and MaxShips,
    /// smallest MinPlayers. Layout ids missing from the dictionary are skipped, and if none remain
    /// the result is 1, 1, 1.
    /// </summary>
    public static RaidCapacity Capacity(RaidModeDefinition mode, IReadOnlyDictionary<string, RaidDefinition> layouts)
    {
        var caps = mode.Layouts.Where(layouts.ContainsKey).Select(l => Capacity(mode, layouts[l])).ToList();
        if (caps.Count == 0) return new RaidCapacity(1, 1, 1);
        return new RaidCapacity(caps.Max(c => c.MaxPlayers), caps.Max(c => c.MaxShips), caps.Min(c => c.MinPlayers));
    }

    /// <summary>
    /// Keeps only layouts whose capacity admits the given player count. If none fit, it falls back
    /// to the unfiltered seeded pick, so a layout is still returned.
    /// </summary>
    public static string ResolveLayout(RaidModeDefinition mode, ulong seed, int players, IReadOnlyDictionary<string, RaidDefinition> layouts)
    {
        var eligible = mode.Layouts.Where(l => layouts.TryGetValue(l, out var d)
                                                && players >= Capacity(mode, d).MinPlayers
                                                && players <= Capacity(mode, d).MaxPlayers).ToList();
        if (eligible.Count == 0) return ResolveLayout(mode, seed);
        return eligible[new DeterministicRng(seed).Range(0, eligible.Count - 1)];
    }

    /// <summary>
    /// Example: KillCount with Target 10 and 4 NPC kills gives ratio 0.4. Loot value only counts
    /// after extraction.
    /// </summary>
    public static (bool Completed, float Ratio) Evaluate(ObjectiveDefinition o, ObjectiveProgress p, string? targetFaction)
    {
        float value = o.Kind switch
        {
            ObjectiveKind.Extract => p.Extracted ? 1 : 0,
            ObjectiveKind.ExtractWithLoot => p.Extracted ? p.ExtractedLootValue : 0,
            ObjectiveKind.PartyNpcKills or ObjectiveKind.KillCount => p.NpcKills,
            ObjectiveKind.FactionKills => targetFaction is null ? 0 : p.FactionKills.GetValueOrDefault(targetFaction),
            ObjectiveKind.ObjectiveEvents or ObjectiveKind.SecureOutposts => p.ObjectiveEvents,
            _ => 0
        };
        // Extract always needs exactly 1, and no target drops below 1, so the division cannot be
        // by zero.
        int target = Math.Max(1, o.Kind == ObjectiveKind.Extract ? 1 : o.Target);
        float ratio = Math.Clamp(value / target, 0f, 1f);
        // Kinds other than the two extract kinds also need the player to have extracted before
        // they count as done.
        bool done = ratio >= 1f && (o.Kind is ObjectiveKind.Extract or ObjectiveKind.ExtractWithLoot || p.Extracted);
        return (done, ratio);
    }

    public static string ObjectiveId(RaidModeDefinition mode) => $"{mode.Id}:{mode.Objective.Kind}";

    public static ObjectiveProgress FromDto(ObjectiveProgressDto d)
    {
        var p = new ObjectiveProgress { NpcKills = d.NpcKills, ObjectiveEvents = d.ObjectiveEvents, Extracted = d.Extracted, ExtractedLootValue = d.ExtractedLootValue };
        foreach (var kv in d.FactionKills) p.FactionKills[kv.Key] = kv.Value;
        return p;
    }

    /// <summary>
    /// Copies the kill dictionary so the DTO does not share it with the live progress object.
    /// </summary>
    public static ObjectiveProgressDto ToDto(ObjectiveProgress p) => new(
        p.NpcKills, new Dictionary<string, int>(p.FactionKills, StringComparer.Ordinal), p.ObjectiveEvents, p.Extracted, p.ExtractedLootValue);

    /// <summary>
    /// Deterministic completion + rewards for reported progress. Verify() re-runs the math
    /// to check a reported outcome.
    /// </summary>
    public static ObjectiveOutcome ComputeOutcome(
        RaidModeDefinition mode, Guid playerId, ObjectiveProgressDto progress, float difficulty,
        string? targetFaction, IReadOnlyDictionary<string, FactionDefinition> factions)
    {
        var (completed, ratio) = Evaluate(mode.Objective, FromDto(progress), targetFaction);
        // No sector is passed, so war contributions from this path carry a null sector.
        var rewards = Rewards(mode, completed, difficulty, targetFaction, factions, playerId, null);
        return new ObjectiveOutcome(
            playerId, ObjectiveId(mode), mode.Id, targetFaction, completed, ratio,
            rewards.Credits,
            rewards.Items.Select(i => new ItemStack(i.ItemId, i.Count, 1f)).ToList(),
            new Dictionary<string, int>(rewards.Reputation, StringComparer.Ordinal),
            progress);
    }

    public static (ObjectiveOutcome Recomputed, bool Matches) Verify(
        ObjectiveOutcome reported, RaidModeDefinition mode, float difficulty,
        string? targetFaction, IReadOnlyDictionary<string, FactionDefinition> factions)
    {
        var honest = ComputeOutcome(mode, reported.PlayerId, reported.Progress, difficulty, targetFaction, factions);
        // Ratio is not compared, and items must match in order. A reputation key missing from the
        // recomputed result counts as 0.
        var matches = reported.ObjectiveId == honest.ObjectiveId
            && reported.Completed == honest.Completed
            && reported.Credits == honest.Credits
            && reported.Items.Count == honest.Items.Count
            && reported.Items.Zip(honest.Items).All(p => p.First.ItemId == p.Second.ItemId && p.First.Count == p.Second.Count)
            && reported.Reputation.Count == honest.Reputation.Count
            && reported.Reputation.All(kv => honest.Reputation.GetValueOrDefault(kv.Key) == kv.Value);
        return (honest, matches);
    }

    public static ObjectiveReward Rewards(RaidModeDefinition mode, bool completed, float difficulty,
        string? targetFaction, IReadOnlyDictionary<string, FactionDefinition> factions,
        Guid? playerId, string? sectorId)
    {
        if (!completed) return new ObjectiveReward(0, Array.Empty<ItemAmount>(), new Dictionary<string, int>(), Array.Empty<WarContribution>());
        var o = mode.Objective;
        // Credits scale from 1x to 2x with clamped difficulty. Example: 100 credits at difficulty
        // 0.5 gives 150.
        int credits = (int)MathF.Round(o.RewardCredits * (1f + Math.Clamp(difficulty, 0f, 1f)));
        // Ordinal sorting gives a fixed key order for the reputation map.
        var reputation = new SortedDictionary<string, int>(StringComparer.Ordinal);
        List<WarContribution> war = new();
        // The target must exist in factions; otherwise only credits and items are paid.
        if (targetFaction is not null && factions.TryGetValue(targetFaction, out var target))
        {
            if (o.ReputationReward != 0)
            {
                // Factions hostile to the target gain the reward, and the target faction loses the
                // same amount.
                foreach (var ally in factions.Values.Where(f => f.Id != targetFaction
                    && f.HostileTo.Contains(targetFaction))) reputation[ally.Id] = o.ReputationReward;
                reputation[targetFaction] = -o.ReputationReward;
            }
            if (o.WarContribution > 0) war.Add(new WarContribution(target.Id, playerId, "objective", o.WarContribution, sectorId));
        }
        return new ObjectiveReward(credits, o.RewardItems, reputation, war);
    }
}

public sealed record ObjectiveReward(
    int Credits, IReadOnlyList<ItemAmount> Items,
    IReadOnlyDictionary<string, int> Reputation, IReadOnlyList<WarContribution> War);

public sealed class ObjectiveProgress
{
    public int NpcKills { get; set; }
    public Dictionary<string, int> FactionKills { get; } = new(StringComparer.Ordinal);
    public int ObjectiveEvents { get; set; }
    public bool Extracted { get; set; }
    public int ExtractedLootValue { get; set; }
}
