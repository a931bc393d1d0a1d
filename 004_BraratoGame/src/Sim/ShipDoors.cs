using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;

namespace Brarato.Game.Sim;

/// <summary>A ship's doors as <see cref="DoorLoc"/>s, and the cells each door's leaves move through.</summary>
public static class ShipDoors
{
    /// <summary>
    /// Every door of the ship: a <see cref="DoorLoc.CrossDoor"/> per doorway between two rooms,
    /// keyed by its ordinal in the rooms' door list, and a <see cref="DoorLoc.OutwardDoor"/> per
    /// entry module, keyed by its slot.
    /// </summary>
    public static Dictionary<int, DoorLoc> Doors(ShipGrid grid)
    {
        var doors = new Dictionary<int, DoorLoc>();
        for (int i = 0; i < grid.Rooms.Doors.Count; i++) doors[i] = new DoorLoc.CrossDoor(i);
        foreach (var m in grid.Modules.Values.Where(m => m.Definition.Entry).OrderBy(m => m.Slot))
            doors[m.Slot] = new DoorLoc.OutwardDoor(m.Slot);
        return doors;
    }

    /// <summary>The module standing in each occupied cell.</summary>
    public static Dictionary<Int3, PlacedModuleInfo> SlotsOf(ShipGrid grid)
    {
        var slots = new Dictionary<Int3, PlacedModuleInfo>();
        foreach (var m in grid.Modules.Values)
            foreach (var c in m.Cells) slots[c] = m;
        return slots;
    }

    /// <summary>
    /// The door's layer cut: every occupied cell, on every deck, in the cell layers (by Z) the
    /// door stands in; for a doorway between rooms the layers on both sides of its wall, for an
    /// entry module's outward door the module's own layers.
    /// </summary>
    public static List<Int3> ShifterCells(ShipGrid grid, int ordinal, IReadOnlyDictionary<Int3, PlacedModuleInfo> slots, DoorLoc door)
    {
        HashSet<int> layers;
        switch (door)
        {
            case DoorLoc.CrossDoor:
                var d = grid.Rooms.Doors[ordinal];
                layers = new HashSet<int> { d.Cell.Z, (d.Cell + Directions.ToInt3(d.Face)).Z };
                break;
            case DoorLoc.OutwardDoor { Slot: var s }:
                layers = slots.Where(kv => kv.Value.Slot == s).Select(kv => kv.Key.Z).ToHashSet();
                break;
            default:
                return new List<Int3>();
        }
        return slots.Keys.Where(c => layers.Contains(c.Z)).OrderBy(c => (c.Z, c.Y, c.X)).ToList();
    }
}
