namespace Brarato.Core.Display;

/// <summary>
/// The sun-shadow map settings for a shadow tier.
/// </summary>
/// <param name="Splits">The cascade splits: 2 at Low, 4 at Medium and High.</param>
/// <param name="Metres">The total cascade distance — 60 m at Low, 120 m at Medium and High.</param>
/// <param name="MapSize">The shadow map's side — 2048 at Low, 4096 at Medium and High.</param>
/// <param name="Filter">The filter tier: 1 at Low up to 3 at High.</param>
public readonly record struct SunShadowSettings(int Splits, float Metres, int MapSize, int Filter);

/// <summary>
/// Medium and High differ only in the filter tier. A saved level always wins over the box. With no
/// saved level, a missing box counts as on and gives Medium, so only an explicit false turns
/// shadows off.
/// </summary>
public static class SunShadows
{
    /// <summary>The tier a profile without a saved tier starts at.</summary>
    public const GraphicsLevel Default = GraphicsLevel.Medium;

    /// <summary>The shadow settings for a tier — null when shadows are off
    /// or the tier is not recognised.</summary>
    public static SunShadowSettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new SunShadowSettings(2, 60, 2048, 1),
        GraphicsLevel.Medium => new SunShadowSettings(4, 120, 4096, 2),
        GraphicsLevel.High => new SunShadowSettings(4, 120, 4096, 3),
        _ => null,
    };

    /// <summary>The tier a box applies — the saved tier wins whenever there is one.
    /// Without it, a box switched off gets Off and any other gets Medium.</summary>
    public static GraphicsLevel FromSaved(long? level, bool? box)
        => level.HasValue ? GraphicsLevels.FromSaved(level, GraphicsLevel.Medium)
            : box == false ? GraphicsLevel.Off : GraphicsLevel.Medium;
}
