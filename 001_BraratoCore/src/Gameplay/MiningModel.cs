namespace Brarato.Core.Gameplay;

/// <summary>A weighted share of one item in a rock type's composition.</summary>
public sealed record OreShare(string ItemId, int Weight);

/// <summary>Content-driven mineable rock.</summary>
public sealed record RockType
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public int SpawnWeight { get; init; } = 1;
    public float Hardness { get; init; } = 1f;     // HP multiplier per meter of radius
    public float HpPerMeter { get; init; }         // flat HP per meter
    public float YieldPerMeter { get; init; }      // product units per meter of radius
    public IReadOnlyList<OreShare> Composition { get; init; } = [];
}

/// <summary>One generated asteroid.</summary>
public sealed class Asteroid
{
    public required int Index { get; init; }
    public required string RockTypeId { get; init; }
    public required System.Numerics.Vector3 Position { get; init; }
    public required float Radius { get; init; }
    public required float MaxHp { get; init; }
    public float Hp { get; set; }
    /// <summary>
    /// Sorted by item id, so enumerating the ore map gives the same order whatever the insertion
    /// order.
    /// </summary>
    public required SortedDictionary<string, int> Initial { get; init; }
    public required SortedDictionary<string, int> Remaining { get; init; }
    /// <summary>Fractional mining progress (0..1).</summary>
    public float Progress { get; set; }

    /// <summary>
    /// An empty Remaining map counts as depleted. Depletion and shattering are tracked separately:
    /// a rock can run out of ore with Hp left, or shatter with ore remaining.
    /// </summary>
    public int RemainingUnits => Remaining.Values.Sum();
    public bool Depleted => RemainingUnits <= 0;
    public bool Shattered => Hp <= 0f;
}
