namespace Brarato.Core.Display;

/// <summary>
/// One growth scheme's numbers.
/// </summary>
/// <param name="PerSquareMetre">Instances per square metre of terrain.</param>
/// <param name="PatchMetres">The noise-patch scale, in metres.</param>
/// <param name="PatchCover">Where the patch noise decides whether a cell is covered at all.</param>
public readonly record struct CoverGrowth(
    CoverKind Kind,
    float PerSquareMetre,
    float PatchMetres,
    float PatchCover = 1f,
    float NearTrunk = 1f,
    int MaxAboveSea = 100_000);
