// A panel's build, and what a material becomes when heated: the product, the
// temperature it turns at, the energy per kilogram and the share converted.

namespace Brarato.Core.Items;

public sealed record PanelInfo
{
    public required double ThicknessCm { get; init; }
    /// <summary>
    /// Null means not given, which differs from zero.
    /// </summary>
    public double? StrengthMpa { get; init; }
    public double? SpanM { get; init; }
    public bool SeeThrough { get; init; }
    public int Fastenings { get; init; } = 4;
}

public sealed record HeatedInto
{
    public required string Into { get; init; }
    public required double AtC { get; init; }
    public double MjPerKg { get; init; }
    /// <summary>
    /// Left unset, the share is 1, so all of it converts.
    /// </summary>
    public double Share { get; init; } = 1d;
}
