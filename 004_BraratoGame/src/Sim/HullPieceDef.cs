using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

/// <summary>One catalog entry: a hull GLB, its kind, and which faces it may
/// close.</summary>
public sealed record HullPieceDef(string Name, string File, string Kind,
    float Weight, string[] AllowedFaces, string[] RequiresTagsAny, float MaxPerShipFraction)
{
    /// <summary>True when the piece may close a face of this kind ("top", "side", "bottom") on a
    /// module carrying the given tags: the face is allowed and, if the piece asks for tags, the
    /// module has one of them.</summary>
    public bool Accepts(string face, string[] tags) =>
        AllowedFaces.Contains(face) && (RequiresTagsAny.Length == 0 || RequiresTagsAny.Any(tags.Contains));
}
