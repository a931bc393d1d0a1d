using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>Dev harness: prints the doorways of every shipped blueprint (cells, floor point,
/// normal), one line each.</summary>
public static class DoorDump
{
    public static void Run(TestRunner t)
    {
        foreach (var (id, entry) in GameData.Content.Blueprints.OrderBy(kv => kv.Key).Select(kv => (kv.Key, kv.Value)))
        {
            var g = new InteriorGrid(new ShipGrid(entry.Blueprint, GameData.Modules));
            var doors = InteriorPassages.Of(g);
            foreach (var p in doors) GD.Print($"DOOR {id} {p.A}->{p.B} floor {p.Floor} normal {p.Normal}");
            t.Report($"door_dump.{id}", true, $"{doors.Count} doorways, {g.Walkable.Count} walkable cells");
        }
    }
}
