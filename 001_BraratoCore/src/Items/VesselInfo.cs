// A vessel, modelled as a value: what it holds, whether it pans, the hottest
// it stands and how fast it seeps.

namespace Brarato.Core.Items;

public sealed record VesselInfo
{
    public double HoldsKg { get; init; }
    public bool Pans { get; init; }
    /// <summary>
    /// Only MaxC is required; unset holding and seep rates stay zero.
    /// </summary>
    public required double MaxC { get; init; }
    public double SeepsKgPerMinute { get; init; }
}
