using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>
/// Which surface effects a graphics level shows.
/// </summary>
public readonly record struct SurfaceShineSettings(bool OwnLook, bool SkySheen, bool Damp, bool CloseGlints);

/// <summary>
/// What a surface shows of what it has seen, as a function of the light and how shiny it is. Pure, so each rule can be worked out in a test.
/// </summary>
public static class SurfaceShine
{
    public const float MainRoughness = 1f;

    public const float MainSheen = 0.5f;

    public const float GlossRoughness = 0.25f;

    /// <summary>The roughness a fully damp surface goes down to at most.</summary>
    public const float DampRoughness = 0.3f;

    /// <summary>How much a fully damp surface darkens.</summary>
    public const float DampDarkening = 0.1f;

    public const float DampFrom = 0.5f;

    public const float PhotoRoughnessRange = 0.2f;

    /// <summary>The roughness range over which the sky's sheen fades out.</summary>
    public const float SkySheenFrom = 0.3f;

    public const float SkySheenTo = 0.8f;

    public const float SkySheenStrength = 0.5f;

    public const float LeafTranslucency = 0.25f;

    public const float GlintRoughness = 0.2f;

    public const float GlintsFrom = 2f;

    public const float GlintsTo = 4f;

    /// <summary>The darkest light the sky reach is measured from.</summary>
    public const float Darkest = 0.18f;

    /// <summary>The settings for a graphics level, or null for an unknown one.</summary>
    public static SurfaceShineSettings? For(GraphicsLevel level)
        => level switch
        {
            GraphicsLevel.Low => new SurfaceShineSettings(OwnLook: true, SkySheen: false, Damp: false, CloseGlints: false),
            GraphicsLevel.Medium => new SurfaceShineSettings(OwnLook: true, SkySheen: true, Damp: true, CloseGlints: false),
            GraphicsLevel.High => new SurfaceShineSettings(OwnLook: true, SkySheen: true, Damp: true, CloseGlints: true),
            _ => null,
        };

    public static float SkyReach(float light)
    {
        // This is 0.18 put through the same 2.2 power as SkyLights, about 0.023. Light at or below
        // it gives 0, full light gives 1, and 0.5 gives about 0.49.
        var floor = MathF.Pow(Darkest, 2.2f);
        return Math.Clamp((light - floor) / (1f - floor), 0f, 1f);
    }

    /// <summary>How much of the sky's sheen a surface of this roughness shows: all when smooth, none when rough.</summary>
    public static float SkySheenShare(float roughness)
    {
        // A surface keeps full sheen up to roughness 0.3 and has none from 0.8. Roughness 0.55
        // gives 0.5.
        var blend = Math.Clamp((roughness - SkySheenFrom) / (SkySheenTo - SkySheenFrom), 0f, 1f);
        return 1f - (blend * blend * (3.0f - (2.0f * blend)));
    }

    /// <summary>How damp a surface is, from how much it has seen.</summary>
    public static float Dampness(float seen) => Math.Clamp((0.5f - seen) / 0.32f, 0f, 1f);

    /// <summary>A damp surface's roughness and brightness factor.</summary>
    public static (float Seed, float So) Damp(float roughness, float dampness)
    {
        // Roughness only moves down towards DampRoughness, so a surface already smoother than 0.3
        // keeps its own. Roughness 0.9 fully damp becomes 0.3 with brightness 0.9. Half damp, it
        // becomes 0.6 with brightness 0.95.
        var quarter = Math.Clamp(dampness, 0f, 1f);
        return (roughness + ((Math.Min(roughness, DampRoughness) - roughness) * quarter), 1f - (DampDarkening * quarter));
    }
}
