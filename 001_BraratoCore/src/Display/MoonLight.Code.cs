/*
 * Computes moonlight and starlight weights, moon shadow settings, and the moon disc's colour and
 * specular sheen. Elevation inputs are compared with the sines of angles, so they are sines. Share
 * combines how far up the moon is, its height and daylight into one value, and Strength and
 * Starlight both scale from that share. ShadowOpacity fades shadows in with elevation and out with
 * daylight. DiscColourAt and the Glow lobes shape how the disc looks.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.Display;

public readonly record struct MoonlightSettings(
    bool Shadows,
    int ShadowSplits,
    float ShadowMetres,
    float ShadowBlur
);

public static class MoonLight
{
    public const float FullStrength = 0.4f;
    public const float LowShare = 0.4f;
    public const float StarlightStrength = 0.07333333f;
    public const float FillWithMoon = 0.4f;
    public static readonly float LowSine = MathF.Sin(0.10471976f);
    public static readonly float HighSine = MathF.Sin(0.69813174f);
    public const float StarlightElevation = 65.0f;
    public static readonly Vector3 Colour = new(0.32f, 0.5f, 1.0f);
    public static readonly Vector3 StarlightColour = new(0.62f, 0.68f, 0.8f);
    public const float ShadowsFromDaylight = 0.3f;
    public const float ShadowsDaylightEase = 0.1f;
    public static readonly float ShadowsFrom = MathF.Sin(0.05235988f);
    public static readonly float ShadowsFull = MathF.Sin(0.20943952f);
    public static readonly Vector3 MoonlitTop = new(0.02f, 0.03f, 0.055f);
    public static readonly Vector3 MoonlitHorizon = new(0.05f, 0.06f, 0.085f);
    public static readonly Vector3 MoonlitHaze = new(0.05f, 0.06f, 0.085f);
    public const float OnCloud = 1.0f;
    public const float CloudSilver = 0.9f;
    public const float CloudG = 0.85f;
    public const float DiscDegrees = 1.9f;
    public static readonly Vector3 DiscColour = new(0.1f, 0.3f, 1.0f);
    public const float EdgePixels = 1.5f;
    public const float LowDims = 0.85f;
    public const float LowDegrees = 10.0f;
    public static readonly Vector3 LowDiscColour = new(0.08f, 0.24f, 0.92f);
    public const string FaceTexture = "res://textures/moon/face.png";
    public const float AureolePower = 4000.0f;
    public const float AureoleWeight = 0.35f;
    public static readonly Vector3 HaloColour = new(0.22f, 0.45f, 1.0f);
    public const float GlowPower = 90.0f;
    public const float GlowWeight = 0.05f;
    public const string SmallFaceTexture = "res://textures/moon/small_face.png";
    public const float SmallGlowPower = 600.0f;
    public const float SmallGlowWeight = 0.12f;
    public const float SmallWidePower = 60.0f;
    public const float SmallWideWeight = 0.015f;
    public static readonly Vector3 SmallDiscColour = new(0.55f, 0.20f, 0.14f);
    public const float SheenDiscPower = 2000.0f;
    public const float SheenGlowPower = 60.0f;
    public const float SheenGlowWeight = 0.08f;

    /// <summary>
    /// Roughness r gives spread 2r⁴, which softens two power lobes. A sharp one with power 2000 and
    /// a wide one with power 60 are summed, the wide one weighted 0.08. With r = 0 each lobe keeps
    /// its own power. Negative cosines count as 0.
    /// </summary>
    public static float Mirrored(float cosine, float roughness)
    {
        float blur = roughness * roughness;
        float spread = 2.0f * blur * blur;
        float c = Math.Max(cosine, 0.0f);
        return Glow(SheenDiscPower, c, spread)
            + SheenGlowWeight * Glow(SheenGlowPower, c, spread);
    }

    /// <summary>
    /// The exponent 1/(1/power + spread) drops as spread grows, and the factor (n+1)/(power+1)
    /// rescales it. For example, power 2000 with spread 0.01 gives n ≈ 95.2, and a peak at c = 1 of
    /// about 0.048.
    /// </summary>
    private static float Glow(float power, float c, float spread)
    {
        float spreading = 1.0f / (1.0f / power + spread);
        return MathF.Pow(c, spreading) * (spreading + 1.0f) / (power + 1.0f);
    }

    /// <summary>
    /// Low turns shadows off. Levels other than Low, Medium and High give null.
    /// </summary>
    public static MoonlightSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new MoonlightSettings(false, 0, 0.0f, 0.0f),
        GraphicsLevel.Medium => new MoonlightSettings(true, 2, 50.0f, 2.0f),
        GraphicsLevel.High => new MoonlightSettings(true, 4, 120.0f, EdgePixels),
        _ => null,
    };

    /// <summary>
    /// The height factor runs from 0.4 at or below LowSine up to 1 at HighSine. With up = 1,
    /// elevation at HighSine and daylight 0.25, the share is 0.75.
    /// </summary>
    public static float Share(float up, float elevation, float daylight)
    {
        float held = SmoothStep(LowSine, HighSine, elevation);

        return Math.Clamp(up, 0.0f, 1.0f)
            * (LowShare + (1.0f - LowShare) * held)
            * (1.0f - Math.Clamp(daylight, 0.0f, 1.0f));
    }

    public static float Strength(float share)
        => FullStrength * Math.Clamp(share, 0.0f, 1.0f);

    /// <summary>
    /// The full 0.0733 applies at share 0, falling to 0.0293 at share 1. It is also scaled down by
    /// daylight.
    /// </summary>
    public static float Starlight(float share, float daylight)
        => StarlightStrength * (1.0f - (1.0f - FillWithMoon) * Math.Clamp(share, 0.0f, 1.0f))
            * (1.0f - Math.Clamp(daylight, 0.0f, 1.0f));

    /// <summary>
    /// The daylight factor is 1 at or below 0.2, 0.5 at 0.25 and 0 from 0.3 upward.
    /// </summary>
    public static float ShadowOpacity(float elevation, float daylight)
        => SmoothStep(ShadowsFrom, ShadowsFull, elevation)
            * Math.Clamp((ShadowsFromDaylight - daylight) / ShadowsDaylightEase, 0.0f, 1.0f);

    public static float WithoutShadows(int skyLight) => SkyLights.UnderCover(skyLight);

    /// <summary>
    /// At or below the horizon the colour is LowDiscColour dimmed to 85%. It blends smoothly to
    /// DiscColour by the sine of 10°.
    /// </summary>
    public static Vector3 DiscColourAt(float elevation)
    {
        float far = MathF.Sin(LowDegrees * (MathF.PI / 180.0f));
        float near = SmoothStep(0.0f, far, elevation);
        return Vector3.Lerp(LowDiscColour * LowDims, DiscColour, near);
    }

    /// <summary>
    /// Hermite smoothstep, clamped to 0 outside the from to to range.
    /// </summary>
    private static float SmoothStep(float from, float to, float x)
    {
        float t = Math.Clamp((x - from) / (to - from), 0.0f, 1.0f);
        return t * t * (3.0f - 2.0f * t);
    }
}
