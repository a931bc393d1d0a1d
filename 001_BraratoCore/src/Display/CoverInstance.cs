using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>
/// What the renderer consumes per placed cover object.
/// </summary>
/// <param name="Up">The surface normal the object stands along.</param>
public readonly record struct CoverInstance(
    CoverKind Kind,
    byte Variant,
    Vector3 Position,
    Vector3 Up,
    float Yaw,
    float Scale,
    float Rank,
    float Tone);
