namespace Brarato.Core.Players;

/// <summary>
/// Per-zone gain for a body part. <see cref="For"/> gives the gain for a
/// zone.
/// </summary>
public sealed record ZoneFactors
{
    public required double Head { get; init; }
    public required double Body { get; init; }
    public required double Hands { get; init; }
    public required double Legs { get; init; }
    public required double Feet { get; init; }

    /// <summary>
    /// Body is the fallback arm, so any zone not listed here, even an undefined value, gets the
    /// Body gain.
    /// </summary>
    public double For(BodyZone zone) => zone switch
    {
        BodyZone.Head => Head,
        BodyZone.Hands => Hands,
        BodyZone.Legs => Legs,
        BodyZone.Feet => Feet,
        _ => Body,
    };
}
