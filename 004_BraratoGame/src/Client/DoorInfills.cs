using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Game.Sim;

namespace Brarato.Game.Client;

/// <summary>
/// Hides the wall panels that stand in interior doorways.
/// </summary>
public static class DoorInfills
{
    /// <summary>
    /// Measured in grid metres from the doorway centre.
    /// </summary>
    public const float Radius = 1.2f;

    /// <summary>All wall panels under n (recursively).</summary>
    public static IEnumerable<Node3D> Walls(Node n)
    {
        foreach (var c in n.GetChildren())
        {
            // Matched panels are still searched, so walls nested under walls are found too.
            if (c is Node3D nd && c.Name.ToString().StartsWith("WALL_", System.StringComparison.Ordinal)) yield return nd;
            foreach (var d in Walls(c)) yield return d;
        }
    }

    /// <summary>
    /// Hide every visible panel near p's door, recording it in `hidden` for undo.
    /// `toLocal` maps global positions into the grid's space, so the distance
    /// test is done in grid metres.
    /// </summary>
    public static void HideAt(IEnumerable<Node3D> walls, Transform3D toLocal, Passage p, List<Node3D> hidden)
    {
        var face = p.Floor + new Vector3(0, 1.05f, 0); // the doorway's centre
        // The Visible filter stops a panel shared by two doorways from being recorded twice in the
        // undo list.
        foreach (var w in walls.Where(w => w.Visible && (toLocal * w.GlobalPosition).DistanceTo(face) < Radius).ToList())
        {
            w.Visible = false;
            hidden.Add(w);
        }
    }

    /// <summary>
    /// Hide the wall panels standing across every horizontal passage and
    /// open face of the grid.
    /// </summary>
    public static void HideAll(Node visual, Node3D gridSpace, InteriorGrid g, System.Func<Brarato.Core.Int3, int> slotOf, List<Node3D> hidden)
    {
        var toLocal = gridSpace.GlobalTransform.AffineInverse();
        // Collected once so the recursive walk isn't repeated for every passage.
        var walls = Walls(visual).ToList();
        foreach (var p in InteriorPassages.Of(g, slotOf).Concat(InteriorOpenFaces.Of(g, slotOf))
            .Where(p => Mathf.Abs(p.Normal.Y) < 0.9f)) HideAt(walls, toLocal, p, hidden);
    }
}
