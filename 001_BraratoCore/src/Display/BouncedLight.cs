/*
 * Maps a graphics level to bounced-light settings. Low, Medium and High differ only in quality,
 * half-size rendering and blur passes, and all share the fixed constants below. Any other level
 * yields null.
 */
namespace Brarato.Core.Display;

public static class BouncedLight
{
    // how far colour reaches before it fades, in metres
    public const float RadiusMetres = 3.5f;
    public const float Intensity = 1.3f;
    public const float Sharpness = 0.98f;
    public const float NormalRejection = 1.0f;

    // beyond this range the extra detail stops showing
    public const float FadeFromMetres = 50.0f;
    public const float FadeToMetres = 300.0f;

    public const float AmbientOcclusionScale = 0.5f;
    public const float AmbientScale = 1.05f;

    /// <summary>
    /// Low and Medium render at half size, while High renders at full size with quality 3.
    /// </summary>
    public static BouncedLightSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => Settings(quality: 1, halfSize: true, blurPasses: 2),
        GraphicsLevel.Medium => Settings(quality: 2, halfSize: true, blurPasses: 3),
        GraphicsLevel.High => Settings(quality: 3, halfSize: false, blurPasses: 3),
        _ => null,
    };

    /// <summary>
    /// Arguments are passed by position, so swapping two float constants here would compile and
    /// silently exchange their values.
    /// </summary>
    static BouncedLightSettings Settings(int quality, bool halfSize, int blurPasses) => new(
        quality,
        halfSize,
        blurPasses,
        RadiusMetres,
        Intensity,
        Sharpness,
        NormalRejection,
        FadeFromMetres,
        FadeToMetres,
        AmbientOcclusionScale,
        AmbientScale);
}
