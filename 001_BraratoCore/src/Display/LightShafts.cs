/*
 * Holds tuning constants for light shafts and the sun, second-sun and moon glows they carry, plus
 * helper maths. For picks a downscale factor and sample count per graphics level, and Decay turns
 * that sample count into a per-sample fade. Outside and Reaching weigh a point against the 0 to 1
 * square, and MoonBeamColour tints moonlight for the beams.
 */
using System;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.Display;

public readonly record struct LightShaftsSettings(
    int Downscale,
    int Samples
);

public static class LightShafts
{
    public const float Strength = 3.0f;
    public const float Reach = 0.9f;
    public const float LastWeight = 0.2f;
    public const float GlowStrength = 0.5f;
    public const float SecondGlowStrength = 0.25f;
    public const float CloudExtinction = 20.0f;
    public const float MostSlant = 4.0f;
    public const float DiscWeight = 0.2f;
    public const float SunCoronaPower = 900.0f;
    public const float SunCoronaWeight = 0.2f;
    public const float SecondCoronaPower = 1600.0f;
    public const float SecondCoronaWeight = 0.2f;
    public const float HaloPower = 40.0f;
    public const float SunHaloWeight = 0.35f;
    public const float SecondHaloWeight = 0.35f;
    public const float MoonDiscWeight = 0.2f;
    public const float MoonCoronaPower = 500.0f;
    public const float MoonCoronaWeight = 0.25f;
    public const float MoonHaloWeight = 0.35f;
    public const float MoonBeams = 0.75f;
    public const float MoonSilver = 0.15f;
    public const float MoonHazeGlow = 0.35f;
    public const float ViewReach = 0.5f;

    /// <summary>
    /// Levels other than Low, Medium and High give null.
    /// </summary>
    public static LightShaftsSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new LightShaftsSettings(4, 24),
        GraphicsLevel.Medium => new LightShaftsSettings(2, 48),
        GraphicsLevel.High => new LightShaftsSettings(2, 96),
        _ => null,
    };

    /// <summary>
    /// Takes the samples-th root of LastWeight, so the weight multiplied over every sample ends at
    /// LastWeight. For example, 24 samples give about 0.935 per step. Zero or negative counts are
    /// treated as 1.
    /// </summary>
    public static float Decay(int samples)
        => MathF.Pow(LastWeight, 1.0f / Math.Max(samples, 1));

    /// <summary>
    /// A reversed smoothstep: a distance of 0.25 or less gives 1, 0.5 or more gives 0, and 0.375
    /// gives 0.5.
    /// </summary>
    public static float Reaching(float outside)
    {
        float x = Math.Clamp((outside - 0.25f) / 0.25f, 0.0f, 1.0f);
        return 1.0f - x * x * (3.0f - 2.0f * x);
    }

    /// <summary>
    /// Gives how far (u, v) lies past the nearest edge of the 0 to 1 square, or 0 inside it. For
    /// example, (1.2, 0.5) gives 0.2.
    /// </summary>
    public static float Outside(float u, float v)
        => Math.Max(Math.Max(-u, u - 1.0f), Math.Max(Math.Max(-v, v - 1.0f), 0.0f));

    /// <summary>
    /// Moves the light 15% toward a grey of its own luminance, then scales the result by 2.25.
    /// </summary>
    public static Vector3 MoonBeamColour(Vector3 light)
    {
        Vector3 move = new(GalaxyLook.Luminance(light));
        return Vector3.Lerp(light, move, MoonSilver) * 2.25f;
    }
}
