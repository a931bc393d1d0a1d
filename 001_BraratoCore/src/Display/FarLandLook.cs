namespace Brarato.Core.Display;

/// <summary>A level's settings for the relief that shows the far land.</summary>
public readonly record struct FarLandLookSettings(
    int ReliefOctaves, bool RockPhoto, bool FinerMountains);

/// <summary>
/// What the far land - the relief past the loaded ground - carries per Display
/// level.
/// </summary>
/// <remarks>
/// What the Display settings carry is detail: how many octaves of relief are
/// built, whether the rock reads as a picture of rock, and whether mountains
/// get the finer treatment.
/// </remarks>
public static class FarLandLook
{
    /// <summary>The default when nothing the player kept says otherwise - and the
    /// fallback for a player the key is missing from.</summary>
    public const GraphicsLevel Default = GraphicsLevel.Medium;

    /// <summary>Rock over this many metres reads as snow. Not paid for: it is
    /// a colour.</summary>
    public const float SnowLineMetres = 1700f;

    /// <summary>The amplitude of the relief, in metres.</summary>
    public const float ReliefMetres = 160f;

    /// <summary>Within this many metres the rock reads as a picture of rock.
    /// Not paid for: it is a colour.</summary>
    public const float FinerWithinMetres = 5000f;

    /// <summary>The metres one texel of the far land's shadow map covers.</summary>
    public const float ShadowTexelMetres = 32f;

    /// <summary>The side of the far land's shadow map, in texels.</summary>
    public const int ShadowMapTexels = 1024;

    /// <summary>This Display level's settings, or <c>null</c> where there is no
    /// far land.</summary>
    public static FarLandLookSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new(ReliefOctaves: 2, RockPhoto: false, FinerMountains: false),
        GraphicsLevel.Medium => new(ReliefOctaves: 3, RockPhoto: true, FinerMountains: true),
        GraphicsLevel.High => new(ReliefOctaves: 4, RockPhoto: true, FinerMountains: true),
        _ => null,
    };
}
