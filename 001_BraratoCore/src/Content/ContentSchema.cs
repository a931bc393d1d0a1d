namespace Brarato.Core.Content;

/// <summary>An item dropped with certainty.</summary>
public sealed record GuaranteedLoot(string ItemId, int Min, int Max);

/// <summary>
/// Weighted, repeatable loot roll. The table is rolled <see cref="Rolls"/>
/// times; <see cref="Guaranteed"/> items always drop.
/// </summary>
public sealed record LootTable
{
    public required string Id { get; init; }
    /// <summary>
    /// Defaults to exactly one roll when the data leaves it out.
    /// </summary>
    public IntRange Rolls { get; init; } = new(1, 1);
    /// <summary>
    /// An empty array default keeps an omitted list non-null. Record equality compares these lists
    /// by reference, so two tables with equal contents are only equal if they share the same list
    /// instances.
    /// </summary>
    public IReadOnlyList<LootEntry> Entries { get; init; } = Array.Empty<LootEntry>();
    public IReadOnlyList<GuaranteedLoot> Guaranteed { get; init; } = Array.Empty<GuaranteedLoot>();
}

/// <summary>
/// A political faction / owner blueprint. The <see cref="Ai"/> block is the
/// faction's war doctrine.
/// </summary>
public sealed record FactionDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Kind { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>Hull library tag faction ships are built from (optional).</summary>
    public string ShipStyle { get; init; } = "";
    /// <summary>Faction ids this one is hostile to.</summary>
    public IReadOnlyList<string> HostileTo { get; init; } = Array.Empty<string>();
    /// <summary>Loot table ids eliminated ships pay out.</summary>
    public IReadOnlyList<string> LootTableIds { get; init; } = Array.Empty<string>();
    /// <summary>NPC blueprint ids this faction's ships are drawn from.</summary>
    public IReadOnlyList<string> NpcBlueprintIds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to 1 when unset, giving a faction unit weight.
    /// </summary>
    public float WarWeight { get; init; } = 1f;
    public FactionAi Ai { get; init; }
}
