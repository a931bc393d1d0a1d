using System.Collections.Generic;

namespace Brarato.Core.Content;

/// <summary>Raid compositions decide how a room behaves after entry (PRD 17.10).</summary>
public sealed record RaidDefinition
{
    /// <summary>
    /// Marked required, so an initializer that omits Id or Name does not compile.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// Empty string, like the empty lists below, so an omitted value reads as empty rather than
    /// null.
    /// </summary>
    public string Description { get; init; } = "";
    /// <summary>Duration is always shown before entry; equal bounds are allowed.</summary>
    public int MinDurationMinutes { get; init; }
    public int MaxDurationMinutes { get; init; }
    public int Risk { get; init; }
    public bool SoloFriendly { get; init; }
    /// <summary>
    /// Left at 0 unless set; MinPlayers alone has a nonzero default.
    /// </summary>
    public int MaxPlayers { get; init; }
    public int MaxShips { get; init; }
    /// <summary>Minimum number of players for this raid.</summary>
    public int MinPlayers { get; init; } = 1;
    /// <summary>Loot tables this raid draws from.</summary>
    public IReadOnlyList<string> LootTableIds { get; init; } = System.Array.Empty<string>();
    /// <summary>Faction ids are data, not UI labels.</summary>
    public IReadOnlyList<string> FactionIds { get; init; } = System.Array.Empty<string>();
    public string Objective { get; init; } = "";
    /// <summary>Number of extraction points in the raid.</summary>
    public int ExtractionPoints { get; init; } = 3;

    /// <summary>Ordered room content for area-control raids.</summary>
    public IReadOnlyList<string> BaseIds { get; init; } = System.Array.Empty<string>();

    /// <summary>PRD 17.17: the per-raid ceilings.</summary>
    public NpcBudget NpcBudget { get; init; }

    /// <summary>PRD 9.7 / 9.6 — progress after which late waves may spawn.</summary>
    public float LateWaveAtFraction { get; init; } = 0.6f;
    /// <summary>PRD 17.19/20-21 — further late-wave gates: the minimum
    /// difficulty and the distance at which the fight counts as near the
    /// objective.</summary>
    public const float LateWaveMinDifficulty = 0.3f;
    /// <summary>
    /// Constants rather than init properties, so every raid shares these gates and no definition
    /// can override them.
    /// </summary>
    public const float LateWaveGateDistance = 2_500f;
}
