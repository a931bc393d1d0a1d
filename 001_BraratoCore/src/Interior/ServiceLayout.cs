/*
 * Builds, from a ship grid and an optional set of surviving slots, the room graph the crew walks
 * and one service point per serviceable component, plus the engineering stations. The constructor
 * first gathers walkable cells and rooms and links rooms whose walkable cells touch. It then
 * classifies each module with Access and places its point at a room door, on a wall, floor or
 * ceiling beside it, or remotely in the nearest walkable cell. Points are numbered in the order
 * they are added, and PointOf maps a component slot to its point index. The local helpers close
 * over the walkable set and point list, so they run only during construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Ships;

namespace Brarato.Core.Interior;

/// <summary>Where the crew services each component of a ship: the room a component opens into, a panel on the wall
/// of a neighbouring walkable cell, or a remote panel in the nearest walkable cell, plus the engineering stations.</summary>
public sealed class ServiceLayout
{
    public const string ComponentRoomTag = "component_room";
    public const string ExternalTag = "external";
    public const float PanelHeight = 1.2f;
    public const float MachineHalfWidth = 0.8f;

    /// <summary>
    /// A module carrying any of these tags is serviced remotely, even when a walkable cell lies
    /// beside it.
    /// </summary>
    private static readonly HashSet<string> ExternalTags = new()
    {
        "mining", "salvage", "tractor", "point_defense", "countermeasures", "external",
    };

    /// <summary>
    /// Horizontal directions only; the order PosX, NegX, PosZ, NegZ decides ties wherever the first
    /// match is taken.
    /// </summary>
    private static readonly Direction[] Horizontal = { Direction.PosX, Direction.NegX, Direction.PosZ, Direction.NegZ };

    public IReadOnlyList<ServicePoint> Points { get; }
    public IReadOnlyList<int> Rooms { get; }
    public IReadOnlyDictionary<int, int[]> RoomLinks { get; }
    public IReadOnlyDictionary<int, int> PointOf { get; }
    public float CellSize { get; }

    /// <summary>
    /// Checks run in order: walkable modules count as rooms only with the room tag, crew stations
    /// and hull pieces get nothing, and weapons, thrusters (Thrust above zero) and externally
    /// tagged modules are External. Anything left is a Panel.
    /// </summary>
    public static ComponentAccess Access(ModuleDefinition d)
    {
        if (d.Walkable) return d.HasTag(ComponentRoomTag) ? ComponentAccess.Room : ComponentAccess.None;
        if (d.CrewStation != CrewStation.None) return ComponentAccess.None;
        var category = d.Category;
        if (category is ModuleCategory.Structure or ModuleCategory.Armor or ModuleCategory.HullShape) return ComponentAccess.None;
        if (category == ModuleCategory.Weapon || d.Thrust > 0f || d.Tags.Any(ExternalTags.Contains)) return ComponentAccess.External;
        return ComponentAccess.Panel;
    }

    /// <summary>The box a component's machine occupies: from its floor to just under its ceiling.</summary>
    public static (Vector3, Vector3) MachineBox(PlacedModuleInfo m, float cs)
    {
        // The footprint is a fixed 1.6 m square around the centre, whatever the module's width;
        // for example cs 2, Min.Y 1 and a rotated height of 2 cells give Y from 2 to 5.7.
        var centre = m.CenterMeters(cs);
        var height = m.RotatedSize.Y * cs;
        return (new Vector3(centre.X - MachineHalfWidth, m.Min.Y * cs, centre.Z - MachineHalfWidth),
                new Vector3(centre.X + MachineHalfWidth, m.Min.Y * cs + height - 0.3f, centre.Z + MachineHalfWidth));
    }

    public ServiceLayout(ShipGrid grid, IEnumerable<int>? intactSlots = null,
        Func<string, IReadOnlyDictionary<Direction, Vector3>>? serviceMarkers = null)
    {
        CellSize = grid.Catalog.CellSize;
        var cs = CellSize;
        // A null set means every module in the grid counts as intact.
        var alive = intactSlots == null ? null : new HashSet<int>(intactSlots);
        var interior = new ShipInterior(grid, alive);
        var walk = interior.WalkableCells().ToHashSet();
        // Sorting by slot makes point numbering and tie-breaks repeat from build to build.
        var modules = grid.Modules.Values.Where(m => alive == null || alive.Contains(m.Slot)).OrderBy(m => m.Slot).ToList();

        // A walkable module counts as a room only if at least one of its cells is walkable in the
        // interior.
        Rooms = modules.Where(m => m.Definition.Walkable && m.Cells.Any(walk.Contains)).Select(m => m.Slot).ToList();
        var links = new Dictionary<int, SortedSet<int>>();
        foreach (var room in Rooms) links[room] = new SortedSet<int>();
        // For each walkable cell, each interior neighbour in a different slot links the two slots,
        // but only when both are rooms; SortedSet drops duplicates and the link is added both
        // ways.
        foreach (var p in walk)
        {
            grid.TryGetSlotAt(p, out var from);
            foreach (var n in interior.Neighbors(p))
            {
                if (grid.TryGetSlotAt(n, out var to) && from != to && links.ContainsKey(from) && links.ContainsKey(to))
                {
                    links[from].Add(to);
                    links[to].Add(from);
                }
            }
        }
        RoomLinks = links.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());

        var points = new List<ServicePoint>();
        var pointOf = new Dictionary<int, int>();

        foreach (var m in modules)
        {
            switch (Access(m.Definition))
            {
                case ComponentAccess.Room:
                {
                    if (!m.Cells.Any(walk.Contains)) break;
                    // Only the bottom layer of the module is searched for a door.
                    var floorCells = m.Cells.Where(c => c.Y == m.Min.Y).ToHashSet();
                    var facing = Direction.NegZ;
                    Int3? doorCell = null;
                    // Cells are scanned by X then Z, and the first one with a horizontal neighbour
                    // outside the module that the interior connects to becomes the door; if none
                    // exists, facing stays NegZ and no door is set.
                    foreach (var cell in floorCells.OrderBy(c => c.X).ThenBy(c => c.Z))
                    {
                        var open = Horizontal
                            .Where(d => !floorCells.Contains(cell + Directions.ToInt3(d))
                                        && interior.Neighbors(cell).Contains(cell + Directions.ToInt3(d)))
                            .Cast<Direction?>()
                            .FirstOrDefault();
                        if (open is { } dir)
                        {
                            facing = dir;
                            doorCell = cell;
                            break;
                        }
                    }

                    var centre = m.CenterMeters(cs);
                    // The point sits 1.35 m from the centre toward the door, at panel height, and
                    // is then lined up with the door cell on the other axis.
                    var pos = new Vector3(centre.X, m.Min.Y * cs + PanelHeight, centre.Z) + Directions.ToVector3(facing) * 1.35f;
                    if (doorCell is { } door)
                    {
                        var doorCentre = ShipInterior.CellCenter(door, cs);
                        if (facing is Direction.PosX or Direction.NegX) pos.Z = doorCentre.Z;
                        else pos.X = doorCentre.X;
                    }

                    // Markers are keyed in the module's own frame, so the world facing is turned
                    // back by the inverse rotation, and a matching marker's offset is rotated
                    // forward and replaces the computed position entirely.
                    var localFacing = GridRotation.Rotate(GridRotation.Inverse(m.Rotation), facing);
                    var markers = serviceMarkers != null ? serviceMarkers(m.Definition.Id) : null;
                    if (markers != null && markers.TryGetValue(localFacing, out var marker))
                        pos = centre + GridRotation.Rotate(m.Rotation, marker);
                    // The stored facing is reversed, pointing from the door side back toward the
                    // module.
                    Add(m.Slot, ShipInterior.CellAt(pos, cs), pos, Directions.Opposite(facing), ServiceKind.ComponentRoom);
                    break;
                }
                case ComponentAccess.Panel:
                {
                    (Int3 Cell, Direction Facing)? spot = null;
                    // Every cell is tried with horizontal neighbours before any vertical one, so a
                    // wall panel wins over a floor or ceiling panel; cells are scanned lowest Y
                    // first.
                    foreach (var vertical in new[] { false, true })
                    {
                        foreach (var cell in m.Cells.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
                        {
                            foreach (var d in vertical ? new[] { Direction.PosY, Direction.NegY } : Horizontal)
                            {
                                var next = cell + Directions.ToInt3(d);
                                if (walk.Contains(next))
                                {
                                    // The walkable neighbour hosts the panel, and the reversed
                                    // direction points from it back into the component.
                                    spot = (next, Directions.Opposite(d));
                                    break;
                                }
                            }
                            if (spot.HasValue) break;
                        }
                        if (spot.HasValue) break;
                    }

                    if (spot is { } s)
                    {
                        // PosY facing means the component is overhead, so the panel sits 0.25 m
                        // under the cell's ceiling; NegY puts it 0.1 m above the floor.
                        var pos = s.Facing switch
                        {
                            Direction.PosY => ShipInterior.CellFloor(s.Cell, cs) + new Vector3(0f, cs - 0.25f, 0f),
                            Direction.NegY => ShipInterior.CellFloor(s.Cell, cs) + new Vector3(0f, 0.1f, 0f),
                            _ => WallPanel(s.Cell, s.Facing),
                        };
                        Add(m.Slot, s.Cell, pos, s.Facing, ServiceKind.Panel);
                    }
                    else if (Remote(m) is { } remote)
                    {
                        // Used only when no walkable cell touches the component.
                        Add(m.Slot, remote.RoomCell, remote.Position, remote.Facing, ServiceKind.RemotePanel);
                    }
                    break;
                }
                case ComponentAccess.External:
                {
                    // External components never get an adjacent panel; they are always serviced
                    // from the nearest walkable cell, and get no point when the ship has no
                    // walkable cells.
                    if (Remote(m) is { } remote)
                        Add(m.Slot, remote.RoomCell, remote.Position, remote.Facing, ServiceKind.RemotePanel);
                    break;
                }
            }
        }

        // When the ship has no engineer station, pilot stations stand in for it.
        var stations = modules.Where(m => m.Definition.CrewStation == CrewStation.Engineer).ToList();
        if (stations.Count == 0) stations = modules.Where(m => m.Definition.IsPilotStation).ToList();
        foreach (var station in stations)
        {
            // Takes the station's lowest walkable cell, falling back to its first cell if none is
            // walkable.
            var cell = station.Cells.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z)
                .FirstOrDefault(walk.Contains, station.Cells[0]);
            // The panel goes on the first horizontal side the interior does not connect through,
            // or NegZ when all four are open.
            var facing = Horizontal.FirstOrDefault(d => !interior.Neighbors(cell).Contains(cell + Directions.ToInt3(d)), Direction.NegZ);
            Add(station.Slot, cell, WallPanel(cell, facing), facing, ServiceKind.Engineering);
        }

        Points = points;
        PointOf = pointOf;

        int RoomOf(Int3 cell) => grid.TryGetSlotAt(cell, out var slot) ? slot : -1;

        Vector3 WallPanel(Int3 room, Direction toward) =>
            ShipInterior.CellFloor(room, cs) + new Vector3(0f, PanelHeight, 0f) + Directions.ToVector3(toward) * (cs * 0.5f - 0.15f);

        void Add(int slot, Int3 roomCell, Vector3 pos, Direction facing, ServiceKind kind)
        {
            // Engineering points are kept out of PointOf, so they cannot replace a component's
            // entry for the same slot.
            if (kind != ServiceKind.Engineering) pointOf[slot] = points.Count;
            // The index is taken before the add, so each point's Id equals its position in Points.
            points.Add(new ServicePoint(points.Count, slot, RoomOf(roomCell), roomCell, pos, facing, kind));
        }

        // Picks the walkable cell whose centre is closest to the module centre, breaking ties by
        // Y, X then Z, and faces the horizontal direction best aligned with the module; its Id of
        // 0 is not used, since Add numbers the point itself.
        ServicePoint? Remote(PlacedModuleInfo module)
        {
            if (walk.Count == 0) return null;
            var centre = module.CenterMeters(cs);
            var nearest = walk
                .OrderBy(c => Vector3.DistanceSquared(ShipInterior.CellCenter(c, cs), centre))
                .ThenBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z)
                .First();
            var toward = centre - ShipInterior.CellCenter(nearest, cs);
            var facing = Horizontal.OrderByDescending(d => Vector3.Dot(Directions.ToVector3(d), toward)).First();
            return new ServicePoint(0, module.Slot, RoomOf(nearest), nearest, WallPanel(nearest, facing), facing, ServiceKind.RemotePanel);
        }
    }

    /// <summary>
    /// Yields the component points whose room is this slot, leaving out engineering points.
    /// </summary>
    public IEnumerable<ServicePoint> PointsIn(int room) =>
        Points.Where(p => p.RoomSlot == room && p.Kind != ServiceKind.Engineering);

    public IEnumerable<ServicePoint> EngineeringPoints => Points.Where(p => p.Kind == ServiceKind.Engineering);
}
