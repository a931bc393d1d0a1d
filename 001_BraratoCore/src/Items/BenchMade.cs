/*
 * Record of an item made at a bench: its group, description, needed input amounts and making time
 * in seconds.
 */
namespace Brarato.Core.Items;

public sealed record BenchMade
{
    public required string Group { get; init; }

    public required string Description { get; init; }

    public required IReadOnlyList<ItemAmount> Needs { get; init; }

    public required double Seconds { get; init; }
}
