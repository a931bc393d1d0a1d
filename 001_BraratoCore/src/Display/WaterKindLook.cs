using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>One water kind's look at a graphics level: its tint colour
/// (null = untinted), how many metres down it stays clear, and the alphas
/// its surface runs between.</summary>
public sealed record WaterKindLook(
    WaterKind Kind, Vector3? Colour,
    float MurkMetres, float ClearestAlpha, float LowAlpha);
