using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>The ground's two tint layers, each with its amount.</summary>
/// <param name="Under">The under layer's colour.</param>
/// <param name="Far">The distance haze colour.</param>
public readonly record struct GroundTint(
    Vector3 Under,
    float UnderAmount,
    Vector3 Far,
    float FarAmount);
