namespace Brarato.Core.Display;

/// <summary>
/// The Display settings' own dials where each level keeps its own value.
/// </summary>
public static class GraphicsLevels
{
    /// <summary>The bounce is worth its cost at any level greater than off.</summary>
    public const GraphicsLevel DefaultBouncedLight = GraphicsLevel.Medium;

    /// <summary>The clouds' dial's default.</summary>
    public const GraphicsLevel DefaultClouds = GraphicsLevel.Medium;

    /// <summary>The second sun's light dial's default.</summary>
    public const GraphicsLevel DefaultSecondSunLight = GraphicsLevel.Medium;

    /// <summary>The light shafts' dial's default.</summary>
    public const GraphicsLevel DefaultLightShafts = GraphicsLevel.Medium;

    /// <summary>The Moon's light dial's default.</summary>
    public const GraphicsLevel DefaultMoonlight = GraphicsLevel.Medium;

    /// <summary>The texture detail dial's default - changing a default changes
    /// what new worlds look like.</summary>
    public const GraphicsLevel DefaultTextureDetail = GraphicsLevel.Medium;

    /// <summary>The texture variety dial's default.</summary>
    public const GraphicsLevel DefaultTextureVariety = GraphicsLevel.Medium;

    /// <summary>The water surface's shine dial's default.</summary>
    public const GraphicsLevel DefaultSurfaceShine = GraphicsLevel.Medium;

    /// <summary>The water's drawing dial's default.</summary>
    public const GraphicsLevel DefaultWater = GraphicsLevel.Medium;

    /// <summary>Grass, flowers and mushrooms.</summary>
    public const GraphicsLevel DefaultGroundCover = GraphicsLevel.Medium;

    /// <summary>Trees.</summary>
    public const GraphicsLevel DefaultTrees = GraphicsLevel.Medium;

    /// <summary>The level a stored setting maps to, clamped to Off..High, or
    /// <paramref name="fallback"/> when the key is missing: an older file never
    /// carries it and must neither fail nor invent a level.</summary>
    public static GraphicsLevel FromSaved(long? saved, GraphicsLevel fallback) =>
        saved is < 0 ? GraphicsLevel.Off :
        saved is > 3 ? GraphicsLevel.High : saved is { } word ? (GraphicsLevel)word : fallback;

    /// <summary>Reads '<c>off|low|medium|high</c>', or the digits 0 to 3; 'flat'
    /// is the clouds' spelling of Off. <c>null</c> for anything else.</summary>
    public static GraphicsLevel? Parse(string word) => word.Trim().ToLowerInvariant() switch
    {
        "off" or "flat" or "0" => GraphicsLevel.Off,
        "low" or "1" => GraphicsLevel.Low,
        "medium" or "2" => GraphicsLevel.Medium,
        "high" or "3" => GraphicsLevel.High,
        _ => null,
    };

    /// <summary>The unquoted word the settings file stores, where 'flat' is the
    /// clouds' spelling of Off.</summary>
    public static string Word(GraphicsLevel level, bool clouds) => level switch
    {
        GraphicsLevel.Off => clouds ? "flat" : "off",
        GraphicsLevel.Low => "low",
        GraphicsLevel.Medium => "medium",
        _ => "high",
    };

    /// <summary>The word for a level of any dial but the clouds.</summary>
    public static string Word(GraphicsLevel level) => Word(level, false);

    /// <summary>The one level for each of the eleven dials a measured mix sets.</summary>
    public static GraphicsLevel[] StandTogether(GraphicsLevel level) => Enumerable.Repeat(level, 11).ToArray();

    /// <summary>Other names of the levels: None and Flat are Off, Good and Graphics2 are Medium, Best is High.</summary>
    extension(GraphicsLevel)
    {
        public static GraphicsLevel None => GraphicsLevel.Off;
        public static GraphicsLevel Flat => GraphicsLevel.Off;
        public static GraphicsLevel Good => GraphicsLevel.Medium;
        public static GraphicsLevel Graphics2 => GraphicsLevel.Medium;
        public static GraphicsLevel Best => GraphicsLevel.High;
    }
}
