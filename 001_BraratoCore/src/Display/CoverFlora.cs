using System.Collections.Generic;

namespace Brarato.Core.Display;

/// <summary>One ground cover's look and reach.</summary>
public sealed record CoverKindLook(
    string[] Variants,
    float[] Weights,
    float MinSize,
    float MaxSize,
    float Lean,
    float Reach,
    float Sways,
    bool CastsShadow,
    bool AtLow,
    float Sink = 0f,
    float[]? VariantReach = null,
    int[]? FarVersion = null)
{
    /// <summary>
    /// The reach for one variant, or 1 where the variant carries no reach of its own.
    /// </summary>
    public float ReachOf(int variant) => VariantReach is { } reach && variant < reach.Length ? reach[variant] : 1f;

    /// <summary>
    /// The far-detail version of a variant, or -1 where the variant has none.
    /// </summary>
    public int FarVersionOf(int variant) => FarVersion is { } far && variant < far.Length ? far[variant] : -1;
}

/// <summary>
/// What the prop placer is allowed to scatter. FullTo is how far out the nearest objects appear;
/// FarKeep is the reach at zero density, Density scaling the rest.
/// ShadowsTo and GrassShadowsTo say how far each kind keeps casting its shadow.
/// FullClumps makes the grass clumps cut off cleanly instead of thinning out with distance.
/// </summary>
public sealed record GroundCoverSettings(
    float Reach,
    float FullTo,
    float FarKeep,
    float Density,
    IReadOnlySet<CoverKind> Kinds,
    float ShadowsTo = 0f,
    float GrassShadowsTo = 0f,
    bool FullClumps = false);
