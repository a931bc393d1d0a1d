/*
 * Turns a ship grid's placed modules into a cell-level walking graph, optionally limited to a set
 * of intact slots, and answers walkability, path and stair/ladder queries over it. IsWalkable
 * gates every query; Neighbors applies per cell the same face, door, passage, hatch and ladder
 * rules that the grid uses between modules; FindPath runs a breadth-first search over Neighbors.
 * Links are built lazily from walkable cells and Neighbors, then cached, since the grid is only
 * read.
 */
using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>Walkable cell graph + grid pathfinding over a ship's blueprint interior.</summary>
public sealed class ShipInterior
{
    private readonly ShipGrid _grid;
    /// <summary>
    /// Null means every slot counts as intact; otherwise the given slots are copied into a set at
    /// construction.
    /// </summary>
    private readonly HashSet<int>? _allowedSlots;
    /// <summary>
    /// Filled on the first Links access and never rebuilt.
    /// </summary>
    private List<InteriorLink>? _links;

    /// <summary>
    /// Distance ladder endpoints are pushed toward the ladder's side.
    /// </summary>
    public const float LadderClimbOffset = 0.01f;
    /// <summary>
    /// Fraction of a cell size placed either side of a stair's midpoint; with the 2.5 default the
    /// reach is 2.4.
    /// </summary>
    public const float StairMarkerOffset = 0.96f;

    public ShipInterior(ShipGrid grid, IEnumerable<int>? intactSlots = null)
    {
        _grid = grid;
        _allowedSlots = intactSlots is null ? null : new HashSet<int>(intactSlots);
    }

    public float CellSize => _grid.Catalog.CellSize;

    /// <summary>Pressurisation rooms (walkable volumes + declared doors) for the Pressure algorithm.</summary>
    public ShipRooms Rooms => _grid.Rooms;

    /// <summary>
    /// Cell (1,0,2) at size 2.5 gives centre (3.75,1.25,6.25); CellFloor gives (3.75,0,6.25).
    /// </summary>
    public static Vector3 CellCenter(Int3 cell, float cellSize = 2.5f) =>
        (cell.ToVector3() + new Vector3(0.5f)) * cellSize;
    public static Vector3 CellFloor(Int3 cell, float cellSize = 2.5f) =>
        new((cell.X + 0.5f) * cellSize, cell.Y * cellSize, (cell.Z + 0.5f) * cellSize);
    /// <summary>
    /// Floor rather than a plain cast, so a local X of -0.1 maps to cell -1, not 0.
    /// </summary>
    public static Int3 CellAt(Vector3 local, float cellSize = 2.5f) =>
        new((int)MathF.Floor(local.X / cellSize), (int)MathF.Floor(local.Y / cellSize), (int)MathF.Floor(local.Z / cellSize));

    public bool IsWalkable(Int3 cell)
    {
        if (!_grid.TryGetSlotAt(cell, out var slot)) return false;
        // A cell is walkable only if it is occupied, its slot is allowed and its module is
        // interior-walkable.
        return (_allowedSlots is null || _allowedSlots.Contains(slot)) && _grid.Modules[slot].InteriorWalkable;
    }

    public bool IsWalkable(Vector3 local) => IsWalkable(CellAt(local, CellSize));

    /// <summary>All walkable cells (sorted iteration is the caller's job, e.g. for nav graph generation).</summary>
    public IEnumerable<Int3> WalkableCells() =>
        _grid.Modules.Values
             .Where(m => m.InteriorWalkable && (_allowedSlots is null || _allowedSlots.Contains(m.Slot)))
             .SelectMany(m => m.Cells)
             .Where(IsWalkable);

    /// <summary>Walkable neighbours of a cell. Crossing into another module needs attachable faces on
    /// both sides, an open face or a door horizontally, and passages, hatches and a ladder vertically.</summary>
    public IEnumerable<Int3> Neighbors(Int3 cell)
    {
        if (!IsWalkable(cell)) yield break;
        // Cannot fail here because IsWalkable already found the slot.
        _grid.TryGetSlotAt(cell, out var slot);
        var info = _grid.Modules[slot];
        foreach (var d in Directions.All)
        {
            var n = cell + Directions.ToInt3(d);
            if (!IsWalkable(n)) continue;
            _grid.TryGetSlotAt(n, out var other);
            // Moves inside one module skip every check; crossing modules needs attachable faces on
            // both sides.
            if (other != slot && ((info.Faces & Directions.ToMask(d)) == 0 ||
                (_grid.Modules[other].Faces & Directions.ToMask(Directions.Opposite(d))) == 0)) continue;
            // Horizontal crossings need the ship-wide face to be open or a door.
            if (other != slot && d is not (Direction.NegY or Direction.PosY) && Rooms.Face(cell, d) is not (FaceMode.Open or FaceMode.Door)) continue;
            // Vertical crossings need passages on both faces, no hatchless mark on either, and a
            // ladder in one of the two modules.
            if (other != slot && d is Direction.NegY or Direction.PosY &&
                (!(ShipGrid.PassageAllowed(info, cell, _grid.Modules[other], d) && ShipGrid.HatchAllowed(info, _grid.Modules[other], d)) ||
                !ShipGrid.VerticalAllowed(info, _grid.Modules[other], d))) continue;
            yield return n;
        }
    }

    /// <summary>BFS shortest cell path. Null when unreachable or endpoints aren't walkable.</summary>
    public List<Int3>? FindPath(Int3 from, Int3 to)
    {
        if (!IsWalkable(from) || !IsWalkable(to)) return null;
        // Each discovered cell maps to its predecessor; from maps to itself so the backtrack stops
        // there and from is never re-enqueued.
        var prev = new Dictionary<Int3, Int3> { [from] = from };
        // Cells leave in order of step count, so the first time to is dequeued the path is a
        // shortest one; from equal to to yields a one-cell path.
        var brarato = new Queue<Int3>();
        brarato.Enqueue(from);
        while (brarato.Count > 0)
        {
            var c = brarato.Dequeue();
            if (c == to)
            {
                var path = new List<Int3> { c };
                while (c != from) path.Add(c = prev[c]);
                path.Reverse();
                return path;
            }
            foreach (var n in Neighbors(c))
                if (prev.TryAdd(n, c)) brarato.Enqueue(n);
        }
        return null;
    }

    // --- vertical traversal ---

    public IReadOnlyList<InteriorLink> Links => _links ??= BuildLinks();

    /// <summary>
    /// Linear scan that matches the pair in either order; returns false with a default link when
    /// none matches.
    /// </summary>
    public bool TryGetLink(Int3 a, Int3 b, out InteriorLink link)
    {
        foreach (var l in Links)
            if ((l.Lower == a && l.Upper == b) || (l.Lower == b && l.Upper == a))
            {
                link = l;
                return true;
            }
        link = default;
        return false;
    }

    /// <summary>One link per walkable cell with a reachable walkable cell above it: stairs where a landing
    /// leads off both levels in the same direction, otherwise a ladder.</summary>
    private List<InteriorLink> BuildLinks()
    {
        var links = new List<InteriorLink>();
        // Distinct drops cells listed by more than one overlapping module; the Y, X, Z order fixes
        // link order.
        var cells = WalkableCells().Distinct().OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z).ToList();
        var walkable = new HashSet<Int3>(cells);
        var size = CellSize;
        foreach (var lower in cells)
        {
            var upper = lower + new Int3(0, 1, 0);
            if (!walkable.Contains(upper) || !Neighbors(lower).Contains(upper)) continue;
            InteriorLink? link = null;
            // A ladder module on either cell forces a ladder, so the stair search gets an empty
            // direction list.
            var ladderShaft = (_grid.TryGetSlotAt(lower, out var lowerSlot) && _grid.Modules[lowerSlot].Definition.HasTag("ladder")) ||
                              (_grid.TryGetSlotAt(upper, out var upperSlot) && _grid.Modules[upperSlot].Definition.HasTag("ladder"));
            foreach (var d in ladderShaft ? Array.Empty<Direction>() : Horizontal)
            {
                // Stairs in direction d: for PosX and lower (2,0,0), foot is (1,0,0) with no
                // walkable cell above it, and top is (3,1,0) reachable from upper (2,1,0).
                var foot = lower - Directions.ToInt3(d);
                var top = upper + Directions.ToInt3(d);
                if (walkable.Contains(foot) && Neighbors(lower).Contains(foot) && !walkable.Contains(foot + new Int3(0, 1, 0)) &&
                    walkable.Contains(top) && Neighbors(upper).Contains(top))
                {
                    var forward = Directions.ToVector3(d);
                    // Midpoint between the foot and lower floors; start and end sit reach before
                    // and after it, the end one cell higher.
                    var mid = (CellFloor(foot, size) + CellFloor(lower, size)) * 0.5f;
                    var reach = StairMarkerOffset * size;
                    link = new InteriorLink(lower, upper, InteriorLinkKind.Stairs, d, foot,
                        mid - forward * reach, mid + forward * reach + new Vector3(0f, size, 0f),
                        GridRotation.FromForwardUp(d, Direction.PosY), top, mid + new Vector3(0f, size * 0.5f, 0f));
                    break;
                }
            }
            if (link is null)
            {
                // Side falls back from the ladder module's facing on lower then upper, to the
                // first horizontal direction lower cannot step to, to NegZ.
                var side = Direction.NegZ;
                if ((LadderSide(lower) ?? LadderSide(upper)) is { } ladderSide) side = ladderSide;
                else
                    foreach (var d in Horizontal)
                        if (!Neighbors(lower).Contains(lower + Directions.ToInt3(d))) { side = d; break; }
                var offset = Directions.ToVector3(side) * LadderClimbOffset;
                link = new InteriorLink(lower, upper, InteriorLinkKind.Ladder, side, lower,
                    CellFloor(lower, size) + offset, CellFloor(upper, size) + offset,
                    GridRotation.FromForwardUp(side, Direction.PosY), upper, CellCenter(lower, size));
            }
            links.Add(link.Value);
        }
        return links;
    }

    /// <summary>The horizontal side a ladder module's rungs face, or null when the cell holds no ladder.</summary>
    private Direction? LadderSide(Int3 cell)
    {
        if (!_grid.TryGetSlotAt(cell, out var slot) || !_grid.Modules[slot].Definition.HasTag("ladder")) return null;
        // The module's rotated +Z; a vertical result means no usable side.
        var side = GridRotation.Rotate(_grid.Modules[slot].Rotation, Direction.PosZ);
        return side is Direction.NegY or Direction.PosY ? null : side;
    }

    public IReadOnlyList<Int3> CellsOf(int slot) => _grid.Modules[slot].Cells;

    /// <summary>
    /// Order matters: the stair search and the ladder side fallback both take the first match.
    /// </summary>
    private static readonly Direction[] Horizontal = { Direction.PosX, Direction.NegX, Direction.PosZ, Direction.NegZ };
}
