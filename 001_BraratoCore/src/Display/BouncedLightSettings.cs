namespace Brarato.Core.Display;

/// <summary>Bounced light at one graphics level: its quality and size, and the shared reach, strength and fade.</summary>
public sealed record BouncedLightSettings(
    int Quality,
    bool HalfSize,
    int BlurPasses,
    float RadiusMetres,
    float Intensity,
    float Sharpness,
    float NormalRejection,
    float FadeFromMetres,
    float FadeToMetres,
    float AmbientOcclusionScale,
    float AmbientScale);
