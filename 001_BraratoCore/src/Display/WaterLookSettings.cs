namespace Brarato.Core.Display;

/// <summary>What one graphics level draws of water.</summary>
public readonly record struct WaterLookSettings(
    bool Ripples, bool Depth, bool FineRipples, bool Refraction);
