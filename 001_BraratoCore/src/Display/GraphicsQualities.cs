using System;
using System.Linq;

namespace Brarato.Core.Display;

/// <summary>
/// The four named qualities and the settings each stands for. A card's
/// recommended quality comes from <see cref="ForCard"/>.
/// </summary>
public static class GraphicsQualities
{
    /// <summary>The recommended defaults — every tier at Medium, temporal
    /// edge smoothing, full render scale.</summary>
    public static PictureSettings Defaults { get; } = new(
        GraphicsLevel.Medium, GraphicsLevel.Medium, GraphicsLevel.Medium, GraphicsLevel.Medium,
        GraphicsLevel.Medium, GraphicsLevel.Medium, GraphicsLevel.Medium, GraphicsLevel.Medium,
        GraphicsLevel.Medium, GraphicsLevel.Medium, GraphicsLevel.Medium, GraphicsLevel.Medium,
        EdgeSmoothingLevel.Temporal, true, true, 1f, 192, GraphicsLevel.Medium);

    /// <summary>
    /// Medium has no arm of its own and falls through to Defaults, as does any unlisted value, so
    /// Defaults must stay the Medium preset for Matching to report Medium.
    /// </summary>
    public static PictureSettings Of(GraphicsQuality quality)
        => quality switch
        {
            GraphicsQuality.Lowest => new PictureSettings(
                GraphicsLevel.Low, GraphicsLevel.Low, GraphicsLevel.Low, GraphicsLevel.Low,
                GraphicsLevel.Off, GraphicsLevel.Low, GraphicsLevel.Off, GraphicsLevel.Low,
                GraphicsLevel.Off, GraphicsLevel.Low, GraphicsLevel.Off, GraphicsLevel.Low,
                EdgeSmoothingLevel.Quick, false, false, 0.67f, 96, GraphicsLevel.Low),
            GraphicsQuality.Low => new PictureSettings(
                GraphicsLevel.Low, GraphicsLevel.Low, GraphicsLevel.Low, GraphicsLevel.Low,
                GraphicsLevel.Low, GraphicsLevel.Low, GraphicsLevel.Off, GraphicsLevel.Low,
                GraphicsLevel.Low, GraphicsLevel.Low, GraphicsLevel.Low, GraphicsLevel.Low,
                EdgeSmoothingLevel.Quick, false, true, 1f, 128, GraphicsLevel.Low),
            GraphicsQuality.High => new PictureSettings(
                GraphicsLevel.High, GraphicsLevel.High, GraphicsLevel.High, GraphicsLevel.High,
                GraphicsLevel.High, GraphicsLevel.High, GraphicsLevel.High, GraphicsLevel.High,
                GraphicsLevel.High, GraphicsLevel.High, GraphicsLevel.High, GraphicsLevel.High,
                EdgeSmoothingLevel.Temporal, true, true, 1f, 192, GraphicsLevel.High),
            _ => Defaults,
        };

    /// <summary>The recommended quality a card earns, by its name and, where
    /// known, its video memory: software renderers and weak cards get Lowest,
    /// stronger integrated and mid-range cards Low, the rest Medium.</summary>
    public static GraphicsQuality ForCard(string name, bool integrated, long? videoMemoryBytes)
    {
        // Upper-casing once lets every word list below stay upper case and match any casing; name
        // must not be null.
        var card = name.ToUpperInvariant();
        // Software renderers are checked first, so they get Lowest even when also flagged
        // integrated.
        if (Any(["LLVMPIPE", "SWIFTSHADER", "BASIC RENDER", "SOFTWARE"])) return GraphicsQuality.Lowest;

        // An integrated card shares system memory; only the strongest earn Low.
        if (integrated || Any([
            "INTEL(R) HD", "INTEL(R) UHD", "INTEL HD", "INTEL UHD", "IRIS",
            "RADEON(TM) GRAPHICS", "RADEON GRAPHICS", "RADEON VEGA", "VEGA 3", "VEGA 6", "VEGA 8", "VEGA 10", "VEGA 11"]))
            return Any(["680M", "760M", "780M", "880M", "890M", "8060S"])
                ? GraphicsQuality.Low : GraphicsQuality.Lowest;

        // Weak discrete cards by name, or any card with under 3 GB of memory.
        if (Any(["GT 7", "GT 10", "GT 9", "MX1", "MX2", "MX3", "MX4", "MX5",
                "GTX 6", "GTX 7", "R5 ", "R7 ", "R9 ", "HD 7", "HD 8", "RX 460", "RX 550", "RX 560"])
            || videoMemoryBytes is > 0 and < 3L << 30)
            return GraphicsQuality.Lowest;

        // Reached only by cards not named weak and with memory unknown or at least 3 GB. The
        // earlier check must stay first: "RX 4" and "RX 5" would otherwise give Low to the RX 460,
        // 550 and 560. Memory from 3 GB up to 5 GB (5L << 30 = 5368709120 bytes) gives Low, so a 4
        // GB card is Low. Null or zero memory counts as unknown and gives Medium.
        return Any(["GTX 9", "GTX 1050", "GTX 1060", "GTX 16", "RX 4", "RX 5", "RX 64", "RX 65", "ARC A3", "QUADRO"])
            ? GraphicsQuality.Low
            : videoMemoryBytes is > 0 and < 5L << 30 ? GraphicsQuality.Low : GraphicsQuality.Medium;

        // A plain substring test, so "GT 7" also matches "GT 710", and the trailing space in "R5 "
        // keeps it from matching any longer run of digits.
        bool Any(string[] words) => words.Any(card.Contains);
    }

    /// <summary>The matching named quality, or null for custom. RenderScale
    /// is matched within 0.01, since a stored scale rarely comes back
    /// exactly (0.67 may read back as 0.664916...); every other field,
    /// <see cref="PictureSettings.FarLand"/> included, must match exactly.</summary>
    public static GraphicsQuality? Matching(PictureSettings settings)
        => Enum.GetValues<GraphicsQuality>().Cast<GraphicsQuality?>().FirstOrDefault(
            q => Same(Of(q!.Value), settings));

    /// <summary>
    /// Zeroing RenderScale on both copies lets record equality compare every other field; the
    /// scales are then compared by tolerance alone.
    /// </summary>
    private static bool Same(PictureSettings a, PictureSettings b)
        => a with { RenderScale = 0 } == b with { RenderScale = 0 }
            && MathF.Abs(a.RenderScale - b.RenderScale) < 0.01f;

    /// <summary>A quality's word, or "custom".</summary>
    public static string Word(GraphicsQuality? quality) => quality switch
    {
        GraphicsQuality.Lowest => "lowest", GraphicsQuality.Low => "low",
        GraphicsQuality.Medium => "medium", GraphicsQuality.High => "high",
        _ => "custom",
    };

    /// <summary>The named quality a word or digit names, or null when it
    /// names none (custom, or nonsense).</summary>
    public static GraphicsQuality? Parse(string word) => word.Trim().ToLowerInvariant() switch
    {
        "lowest" or "0" => GraphicsQuality.Lowest, "low" or "1" => GraphicsQuality.Low,
        "medium" or "2" => GraphicsQuality.Medium, "high" or "3" => GraphicsQuality.High,
        _ => null,
    };
}
