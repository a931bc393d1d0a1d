using Brarato.Core.Display;
using Godot;

namespace Brarato.Client;

/// <summary>
/// One MultiMesh drawprav. Part = drawprav jednoho kindu drawnyho nad chunkem,
/// Chunk drzi vsechny kindy jednoho chunku pohromade.
/// </summary>
public sealed class CoverChunk
{
    public CoverChunk(Node3D root, List<Part> parts) { Root = root; Parts = parts; }

    public Node3D Root { get; }
    public IReadOnlyList<Part> Parts { get; }

    // vlastní jeste MultiMesh data — bez Dispose by se hromadily
    public void Free()
    {
        Root.QueueFree();
        // QueueFree frees the nodes only at frame end; each MultiMesh is disposed here so its
        // instance data does not pile up.
        foreach (var p in Parts) p.Multimesh.Dispose();
    }

    /// <summary>
    /// Jeden kind v jednom chunku. Ranks je cache per-instance ranku,
    /// Count je aktualni pocet instanci multimeshe.
    /// </summary>
    public sealed record Part(CoverKind Kind, byte Variant, float[] Ranks, MultiMesh Multimesh,
        MultiMeshInstance3D Drawn, Rect2 Square, bool InCell)
    {
        public int Count { get; set; }
        public bool Casts { get; set; }
    }
}

public partial class GroundDrop : Control
{
    public Action<string>? Dropped { get; set; }
    public override bool _CanDropData(Vector2 atPosition, Variant data)
        => data.VariantType is Variant.Type.String && !data.AsString().StartsWith("box|", StringComparison.Ordinal);
    public override void _DropData(Vector2 atPosition, Variant data) => Dropped?.Invoke(data.AsString());
}
