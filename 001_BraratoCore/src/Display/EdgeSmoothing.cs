using System;

namespace Brarato.Core.Display;

/// <summary>
/// The edge-smoothing wording and numbers, in one place.
/// </summary>
public static class EdgeSmoothing
{
    /// <summary>
    /// Same as Highest, so where the GPU has no temporal anti-aliaser, Drawable steps this default
    /// down to TwoSamples.
    /// </summary>
    public const EdgeSmoothingLevel Default = EdgeSmoothingLevel.Temporal;

    /// <summary>The best the app will run, where it has to step down.</summary>
    public const EdgeSmoothingLevel Highest = EdgeSmoothingLevel.Temporal;

    /// <summary>How many jittered samples the level spreads the scene over.</summary>
    public static int Samples(
        EdgeSmoothingLevel level,
        int? temporalSamples = null) => level switch
    {
        EdgeSmoothingLevel.TwoSamples => 2,
        EdgeSmoothingLevel.FourSamples => 4,
        EdgeSmoothingLevel.Temporal => temporalSamples ?? Temporal.JitterSamples,
        _ => 1,
    };

    /// <summary>Whether the level is the quick pass alone.</summary>
    public static bool Quick(EdgeSmoothingLevel level) => level == EdgeSmoothingLevel.Quick;

    /// <summary>Whether the level has a temporal anti-aliaser doing the smoothing.</summary>
    public static bool OverFrames(EdgeSmoothingLevel level) => level == EdgeSmoothingLevel.Temporal;

    /// <summary>The level that can actually run — it falls to supersampling where there's no anti-aliaser on the GPU.</summary>
    public static EdgeSmoothingLevel Drawable(EdgeSmoothingLevel level, bool canSmoothOverFrames) =>
        level == EdgeSmoothingLevel.Temporal && !canSmoothOverFrames
            ? EdgeSmoothingLevel.TwoSamples
            : level;

    /// <summary>
    /// How cutout edges are smoothed at the level: over frames at the temporal
    /// level, not at all otherwise.
    /// </summary>
    public static CutoutEdges Cutouts(EdgeSmoothingLevel level) =>
        level == EdgeSmoothingLevel.Temporal
            ? CutoutEdges.Blended
            : CutoutEdges.Whole;

    /// <summary>The word the level is spoken in.</summary>
    public static string Word(EdgeSmoothingLevel level) => level switch
    {
        EdgeSmoothingLevel.Off => "off",
        EdgeSmoothingLevel.Quick => "quick",
        EdgeSmoothingLevel.TwoSamples => "2x",
        EdgeSmoothingLevel.FourSamples => "4x",
        _ => "temporal",
    };

    /// <summary>The level named by a word, in its new spelling or an old one; <c>null</c> for one that isn't.</summary>
    public static EdgeSmoothingLevel? Parse(string word) => word.Trim().ToLowerInvariant() switch
    {
        "off" or "0" => EdgeSmoothingLevel.Off,
        "quick" or "low" or "1" => EdgeSmoothingLevel.Quick,
        "2x" or "medium" or "2" => EdgeSmoothingLevel.TwoSamples,
        "4x" or "high" or "3" => EdgeSmoothingLevel.FourSamples,
        "temporal" or "4" => EdgeSmoothingLevel.Temporal,
        _ => null,
    };

    /// <summary>The level named by a saved value, or <paramref name="fallback"/> where it was never asked.</summary>
    public static EdgeSmoothingLevel FromSaved(long? saved, EdgeSmoothingLevel fallback)
    {
        // A null value means the level was never chosen, so the caller's fallback applies instead
        // of any level.
        if (saved is not { } stored) return fallback;

        // Negative saved values read as Off rather than failing the cast.
        if (stored < 0) return EdgeSmoothingLevel.Off;
        // Anything past Temporal's number reads as Temporal, so a saved value from outside the
        // range still yields the top level.
        if (stored > (long)EdgeSmoothingLevel.Temporal) return EdgeSmoothingLevel.Temporal;
        // Only values between the two bounds reach the cast.
        return (EdgeSmoothingLevel)stored;
    }

    /// <summary>
    /// The temporal anti-aliaser in use and how many jittered samples it
    /// spreads the scene over.
    /// </summary>
    public static (TemporalWay Way, int JitterSamples) Temporal { get; } = (TemporalWay.Fsr2, 1);
}
