using System.Collections.Concurrent;
using Brarato.Core;
using Godot;

namespace Brarato.Client;

/// <summary>A light a model carries: where it sits, its colour, reach and strength.</summary>
internal readonly record struct ModelLight(Vector3 At, Color Colour, float Range, float Energy);

/// <summary>
/// A settlement's model: its meshes, the fire and light it carries, its goods and an optional
/// hinged leaf.
/// </summary>
internal sealed class StationModel
{
    /// <summary>
    /// Only the body must be set; every other mesh defaults to null, and Goods to a null array
    /// rather than an empty one.
    /// </summary>
    public required ArrayMesh Body { get; init; }
    public ArrayMesh Upper { get; init; }
    public ArrayMesh Capped { get; init; }
    public ArrayMesh Fire { get; init; }
    public Vector3 FireLight { get; init; }
    public ArrayMesh Dressing { get; init; }
    public Vector3? UpperSmoke { get; init; }
    public StationPartner Partner { get; init; }
    public ArrayMesh[] Goods { get; init; }
    public ModelLight? Light { get; init; }
    public ArrayMesh Leaf { get; init; }
    public ArrayMesh LeafTop { get; init; }
    public Vector3 Hinge { get; init; }
    public float LeafTurn { get; init; }
    /// <summary>
    /// Stays 150 when an initializer leaves it unset.
    /// </summary>
    public float Range { get; init; } = 150f;
}
