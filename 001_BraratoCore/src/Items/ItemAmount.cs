namespace Brarato.Core.Items;

/// <summary>An item and an amount of it, in kilograms.</summary>
public sealed record ItemAmount
{
    public required string Item { get; init; }
    /// <summary>
    /// A mass, not a count of units.
    /// </summary>
    public required double Kg { get; init; }
}
