using System.Text.Json.Serialization;

namespace Brarato.Core.Content;

// An item's definition - the prototype from which an item instance is created.
public sealed record ItemDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public ItemCategory Category { get; init; }
    /// <summary>
    /// Defaults to 1, not 0, when the file omits the key.
    /// </summary>
    public int StackSize { get; init; } = 1;
    public float Volume { get; init; }
    public Rarity Rarity { get; init; }
    public int BaseValue { get; init; }

    public string? ModuleId { get; init; }

    // How much a consumable repairs modules: the base + the same slice of the
    // module's max HP. Files without these keys have 0 - the default.
    public float RepairAmount { get; init; }
    /// <summary>
    /// E.g. RepairAmount 20, RepairFraction 0.1 and a 300 HP module: 20 + 0.1 * 300 = 50 restored.
    /// </summary>
    public float RepairFraction { get; init; }

    // The composed restoration: for the fitting UI, the economy and the round
    // replay - one rule, one answer.
    public float RepairFor(float moduleMaxHp) => RepairAmount + RepairFraction * moduleMaxHp;

    public float Mass { get; init; }
    /// <summary>
    /// Omitted keys leave an empty string and empty lists here, not null.
    /// </summary>
    public string IconKey { get; init; } = "";
    public IReadOnlyList<string> Acquisition { get; init; } = [];
    public IReadOnlyList<string> UsedIn { get; init; } = [];

    // For containers: the ItemCategory enum values that the container accepts.
    public IReadOnlyList<string> CompatibleWith { get; init; } = [];
}
