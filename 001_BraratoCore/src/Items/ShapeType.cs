/*
 * Immutable description of one shape kind; required members must be set in its initializer, others
 * default.
 */
using System.Collections.Generic;

namespace Brarato.Core.Items;

public sealed record ShapeType
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    public required double VolumeM3 { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, not by contents.
    /// </summary>
    public required IReadOnlyList<string> Classes { get; init; }
    public string? Wear { get; init; }
    public ShapeDesign? Design { get; init; }
    /// <summary>
    /// Used when no group is given.
    /// </summary>
    public string Group { get; init; } = "Building";
    public string? Makes { get; init; }
    public bool Handle { get; init; }
    public IReadOnlyList<string>? StockHandles { get; init; }
    public string? Mechanism { get; init; }
}
