using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>The interior shell: walls stand on walkable cells only, each wall quad has an area,
/// and no wall closes a passage between two connected cells.</summary>
public static class InteriorShellTests
{
    public static void Run(TestRunner t)
    {
        var g = new InteriorGrid(new ShipGrid(InteriorTests.Deck(), GameData.Modules));
        var quads = InteriorShellGeometry.Build(g);
        int offCell = quads.Count(q => !g.IsWalkable(q.Cell));
        int flat = quads.Count(q => (q.B - q.A).Cross(q.D - q.A).Length() < 1e-4f);
        int acrossPassage = quads.Count(q => q.Dir.Y == 0 && g.Connected(q.Cell, q.Cell + q.Dir));
        t.Report("interior_shell.quads", quads.Count > 0 && offCell == 0 && flat == 0 && acrossPassage == 0,
            $"{quads.Count} quads; off walkable cells {offCell}, zero-area {flat}, closing a passage {acrossPassage}");
    }
}
