using System.Collections.Generic;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>The first-person eye never leaves the reachable interior: an eye pushed far past
/// each wall of each cell is clamped back to a place with clearance, and an eye at the cell's
/// centre is left alone.</summary>
public static class InteriorCameraTests
{
    public static void Run(TestRunner t)
    {
        var g = new InteriorGrid(new ShipGrid(InteriorTests.Deck(), GameData.Modules));
        int checks = 0; var bad = new List<string>();
        foreach (var cell in g.Walkable)
        {
            var mid = (new Vector3(cell.X, cell.Y, cell.Z) + Vector3.One * 0.5f) * InteriorGrid.CellSize;
            if (InteriorView.ClampEye(g, cell, mid).DistanceTo(mid) > 1e-3f) bad.Add($"{cell} centre moved");
            foreach (var d in new[] { Vector3.Right, Vector3.Left, Vector3.Forward, Vector3.Back })
            {
                checks++;
                var eye = InteriorView.ClampEye(g, cell, mid + d * 10f);
                if (InteriorView.Clearance(g, cell, eye) < 0) bad.Add($"{cell}+{d}→{eye}");
            }
        }
        t.Report("interior_camera.clamp", checks > 0 && bad.Count == 0,
            $"{g.Walkable.Count} cells, {checks} pushed eyes; " + (bad.Count == 0 ? "all clamped inside" : "OUTSIDE: " + string.Join(" | ", bad)));
    }
}
