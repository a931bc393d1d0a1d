// The belt, rope and drum heads: value records of the sizes and strengths
// that describe each piece of conveying equipment.

namespace Brarato.Core.Items;

/// <summary>
/// Only Cleated may be left out, and then it is false; every size must be set.
/// </summary>
public sealed record BeltInfo
{
    public required double LengthM { get; init; }
    /// <summary>
    /// Width is in centimetres and thickness in millimetres.
    /// </summary>
    public required double WidthCm { get; init; }
    public required double ThicknessMm { get; init; }
    public required double StrengthMpa { get; init; }
    public bool Cleated { get; init; }
}

public sealed record RopeInfo
{
    public required double LengthM { get; init; }
    public required double ThicknessCm { get; init; }
    public required double StrengthMpa { get; init; }
}

public sealed record DrumInfo
{
    public required double AcrossM { get; init; }
    public required double WidthM { get; init; }
    public required double HoldsM { get; init; }
}
