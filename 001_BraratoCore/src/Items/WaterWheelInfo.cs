// The water wheel, modelled as a value: its diameter, width and paddle depth.

namespace Brarato.Core.Items;

/// <summary>
/// All three sizes must be set when a wheel is created.
/// </summary>
public sealed record WaterWheelInfo
{
    public required double AcrossM { get; init; }
    public required double WidthM { get; init; }
    public required double PaddleM { get; init; }
}
