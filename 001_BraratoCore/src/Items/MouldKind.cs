/*
 * Defines a kind of mould, with its pour count, roughness, feedstock, making time and what making
 * it leaves over.
 */
namespace Brarato.Core.Items;

public sealed record MouldKind
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    public required int Pours { get; init; }

    public required double RoughMm { get; init; }

    public required IReadOnlyList<ItemAmount> Needs { get; init; }

    public required double Seconds { get; init; }

    /// <summary>
    /// Defaults to an empty array, so kinds that leave nothing can omit it and readers never get
    /// null.
    /// </summary>
    public IReadOnlyList<ItemAmount> Leaves { get; init; } = Array.Empty<ItemAmount>();

    /// <summary>
    /// The mould's whole feedstock: the sum of what it needs.
    /// </summary>
    public double Kg => Needs.Sum(n => n.Kg);

    public string Title => char.ToUpperInvariant(Name[0]) + Name[1..];
}
