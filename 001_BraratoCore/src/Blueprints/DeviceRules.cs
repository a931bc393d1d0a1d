using Brarato.Core.Items;

namespace Brarato.Core.Blueprints;

/// <summary>
/// What a pusher's tray, wheels and frame can take, as data. Capacity is the
/// smallest of the tray's limit and the wheel and frame materials' strength
/// (in MPa) scaled by their per-MPa factors.
/// </summary>
public sealed record DeviceRules
{
    /// <summary>The design's own identity.</summary>
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required double TrayKg { get; init; }
    public required double WheelKgPerMpa { get; init; }
    public required double FrameKgPerMpa { get; init; }
    public required double PushShare { get; init; }
    public required double TipKgPerSecond { get; init; }
    public required double CollectMetres { get; init; }

    /// <summary>
    /// A missing wheel or frame counts as 0 MPa, so its limit is 0. Example: tray 100, wheel 2 × 40
    /// = 80, frame 5 × 30 = 150, so capacity is 80.
    /// </summary>
    public double CapacityKg(MaterialInfo? wheel, MaterialInfo? frame)
        => Math.Min(
            TrayKg,
            Math.Min(WheelKgPerMpa * (wheel?.StrengthMpa ?? 0), FrameKgPerMpa * (frame?.StrengthMpa ?? 0)));
}
