using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Int3 = Brarato.Core.Int3;
using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

/// Doorway panels: a passage between two walkable, connected cells.
public readonly record struct Passage(Int3 A, Int3 B, Godot.Vector3 Floor, Godot.Vector3 Normal);

public static class InteriorPassages
{
    /// <summary>Doorway opening across the passage, metres.</summary>
    public const float Width = 1.2f;
    /// <summary>Doorway opening above the floor, metres.</summary>
    public const float Height = 2.1f;

    /// `moduleOf` names which ship module a cell belongs to (`null` when
    /// there is none). Without rooms, a door stands where two cells belong
    /// to different modules; with rooms, where the room face is a door.
    public static List<Passage> Of(InteriorGrid g, Func<Int3, int>? moduleOf = null)
    {
        var result = new List<Passage>();
        foreach (var c in g.Walkable.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
            foreach (var d in new[] { new Int3(1, 0, 0), new Int3(0, 0, 1) })
            {
                var n = c + d;
                // Room faces take priority over module membership whenever rooms exist.
                var same = g.Rooms is not null
                    ? g.Rooms.Face(c, Directions.FromInt3(d)) == FaceMode.Door
                    : moduleOf is null || moduleOf(c) != moduleOf(n);
                if (g.IsWalkable(n) && g.Connected(c, n) && same)
                {
                    var nrm = new Godot.Vector3(d.X, d.Y, d.Z);
                    // The floor point is half a cell from c toward n, on the shared face. The
                    // normal points from A to B.
                    result.Add(new Passage(c, n, InteriorGrid.FloorPos(c) + nrm * (InteriorGrid.CellSize / 2f), nrm));
                }
            }
        return result;
    }
}
