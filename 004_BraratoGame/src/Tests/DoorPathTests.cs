/*
 * Checks every doorway of the two-deck fixture's interior; the report fails when there are no
 * doorways or when any doorway fails a check, and it lists each failing pair.
 */
using System;
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Tests;

/// <summary>Every doorway joins two neighbouring walkable cells that the crew can walk between.</summary>
public static class DoorPathTests
{
    public static void Run(TestRunner t)
    {
        var g = new InteriorGrid(new ShipGrid(InteriorTests.Deck(), GameData.Modules));
        var doors = InteriorPassages.Of(g);
        var bad = doors.Where(p =>
        {
            var d = p.B - p.A;
            // The Manhattan length of B minus A must be 1: (0,0,1) passes, while a diagonal such
            // as (1,0,1) gives 2 and is listed as bad.
            return !g.IsWalkable(p.A) || !g.IsWalkable(p.B) || Math.Abs(d.X) + Math.Abs(d.Y) + Math.Abs(d.Z) != 1 || !g.Connected(p.A, p.B);
        }).Select(p => $"{p.A}->{p.B}").ToList();
        t.Report("interior_camera.door_paths", doors.Count > 0 && bad.Count == 0,
            $"{doors.Count} doorways" + (bad.Count == 0 ? ", each between two connected neighbours" : "; BAD: " + string.Join(" ", bad)));
    }
}
