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
    /// The occupied cells a door's leaves shift through: for a doorway between rooms, the cells on
    /// both sides of its wall; for an entry module's outward door, the module's own cells.
    /// </summary>
    public static List<Int3> ShifterCells(ShipGrid grid, int ordinal, IReadOnlyDictionary<Int3, PlacedModuleInfo> slots, DoorLoc door)
    {
        switch (door)
        {
            case DoorLoc.CrossDoor:
                var d = grid.Rooms.Doors[ordinal];
                var across = Directions.ToInt3(d.Face);
                return new[] { d.Cell, d.Cell + across, d.Cell - across }.Where(slots.ContainsKey).Distinct().ToList();
            case DoorLoc.OutwardDoor { Slot: var s }:
                return slots.Where(kv => kv.Value.Slot == s).Select(kv => kv.Key).OrderBy(c => (c.Z, c.Y, c.X)).ToList();
            default:
                return new List<Int3>();
        }
    }
}
