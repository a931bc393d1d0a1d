using Brarato.Core;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>One cacheable hull placement</summary>
public sealed record HullPiece(string Name, string Kind, Transform3D Xform,
    (Int3 Cell, Int3 Normal)[] Covers, Int3[] Occupies, Int3[] Deps)
{
    /// <summary>The scene node the view built for this piece, once it has one.</summary>
    public Node? Node { get; set; }
    /// <summary>Name of the group node the piece is placed under.</summary>
    public string? Parent { get; set; }
}
