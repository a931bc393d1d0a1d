/*
 * Immutable data for one fastening size: Key and Name must be set, and unset measures stay zero,
 * or null for EyeUnderCm.
 */
namespace Brarato.Core.Items;

/// <summary>One size of a fastening.</summary>
public sealed record FasteningSize
{
    public required string Key { get; init; }

    public required string Name { get; init; }

    public double VolumeM3 { get; init; }

    public double? EyeUnderCm { get; init; }

    public double Mm { get; init; }

    public double Metres { get; init; }
}
