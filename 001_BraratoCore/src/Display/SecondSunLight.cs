using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>
/// How a Low, Medium or High computer shows the second sun the moon throws. Low has no shadows; Medium draws them from two cascades; High draws four and reaches further.
/// </summary>
public readonly record struct SecondSunLightSettings(
    bool Shadows,
    int ShadowSplits,
    float ShadowMetres);

/// <summary>
/// What the moon's own light is as a thing you put into the maths: how strongly it lights the world and the colour it casts. Pure, so each rule can be worked out in a test.
/// </summary>
public static class SecondSunLight
{
    /// <summary>At full day, how hard the moon's light is against the sun — far short of even, so the under-side keeps the one-sun look.</summary>
    public const float DayStrength = 0.35f;

    /// <summary>At night, how hard it is alone in the sky.</summary>
    public const float NightStrength = 0.08f;

    /// <summary>At full day off a lit cloud level.</summary>
    public const float OnCloudDay = 0.30f;

    /// <summary>At night off a lit cloud level.</summary>
    public const float OnCloudNight = 0.35f;

    /// <summary>What the moon's light is at one place, given how high the moon is and how much daylight there is.</summary>
    public static float Strength(float up, float daylight)
        => up * Lerp(NightStrength, DayStrength, daylight);

    /// <summary>What the strength is off a lit cloud level, by the same two numbers.</summary>
    public static float OnCloud(float up, float daylight)
        => up * Lerp(OnCloudNight, OnCloudDay, daylight);

    /// <summary>How much of this comes through at <paramref name="skyLight"/> without shadows, from <see cref="SkyLights"/>.</summary>
    public static float WithoutShadows(int skyLight) => SkyLights.UnderCover(skyLight);

    /// <summary>The colour at the horizon and up high it passes through.</summary>
    public static Vector3 Colour(float elevation)
    {
        // Elevation 0 or below gives the horizon colour, and 0.5 or above gives the high colour.
        // An elevation of 0.25 lands halfway, because smoothing leaves 0.5 at 0.5.
        var blend = Math.Clamp(elevation / 0.50f, 0f, 1f);
        // Smoothstep eases the colour in and out at both ends, so there is no kink where the clamp
        // starts.
        blend = blend * blend * (3.0f - (2.0f * blend));
        return Vector3.Lerp(LowColour, HighColour, blend);
    }

    /// <summary>
    /// Only t is clamped, and up scales the result as given. Strength(1, 0.5) = 0.5 × 0.08 + 0.5 ×
    /// 0.35 = 0.215. OnCloud's night value is the larger, so it falls as daylight rises.
    /// </summary>
    private static float Lerp(float from, float to, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        return (from * (1f - t)) + (to * t);
    }

    /// <summary>The settings for a graphics level, or null for an unknown one.</summary>
    public static SecondSunLightSettings? For(GraphicsLevel level)
        => level switch
        {
            GraphicsLevel.Low => new SecondSunLightSettings(Shadows: false, ShadowSplits: 0, ShadowMetres: 0f),
            GraphicsLevel.Medium => new SecondSunLightSettings(Shadows: true, ShadowSplits: 2, ShadowMetres: 60f),
            GraphicsLevel.High => new SecondSunLightSettings(Shadows: true, ShadowSplits: 4, ShadowMetres: 120f),
            _ => null,
        };

    /// <summary>The colour high in the sky.</summary>
    public static readonly Vector3 HighColour = new(1.00f, 0.46f, 0.24f);

    /// <summary>The colour at the horizon.</summary>
    public static readonly Vector3 LowColour = new(0.92f, 0.26f, 0.12f);
}
