/*
 * Splits the interior-walkable cells of a ShipGrid into rooms and decides whether each face
 * between two different modules is open, a door or a wall. All the work happens in the
 * constructor. A union-find merges cells of the same module and cells across faces judged open,
 * and faces it cannot decide yet are queued. Room ids are then assigned, RoomInfo records are
 * built, each queued room pair gets one door, and the doors are listed. The public query methods
 * only read this finished state.
 */
using System.Numerics;

namespace Brarato.Core.Ships;

public sealed class ShipRooms
{
    private readonly ShipGrid _grid;
    /// <summary>
    /// Keyed by normalized positive faces, and holds only faces between different modules; Face
    /// reports faces inside one module as open without a lookup.
    /// </summary>
    private readonly Dictionary<(Int3 Cell, Direction Face), FaceMode> _faces = [];
    /// <summary>
    /// Maps every walkable cell to a dense room id starting at 0, numbered in the Y, X, Z order of
    /// each room's first cell.
    /// </summary>
    private readonly Dictionary<Int3, int> _roomOf = [];
    private readonly List<RoomInfo> _rooms = [];
    private readonly List<RoomDoor> _doors = [];
    /// <summary>
    /// Slots of room_extension modules merged into a neighbour by a manual join or by an Open
    /// override.
    /// </summary>
    private readonly HashSet<int> _joinedExtensions = [];

    public ShipRooms(
        ShipGrid grid,
        IEnumerable<RoomJoin>? joins = null,
        IEnumerable<FaceOverride>? overrides = null)
    {
        _grid = grid;
        // Joins are normalized so that either side of a face names the same key, and only X and Z
        // faces are kept, so vertical joins are ignored.
        var manual = new HashSet<(Int3 Cell, Direction Face)>(
            (joins ?? []).Select(j => Normalize(j.Cell, j.Face))
                .Where(k => k.Face is Direction.PosX or Direction.PosZ));
        // When two overrides name the same face, the later one wins.
        var directed = new Dictionary<(Int3 Cell, Direction Face), FaceMode>();
        foreach (var o in overrides ?? [])
        {
            var k = Normalize(o.Cell, o.Face);
            if (k.Face is Direction.PosX or Direction.PosZ)
                directed[k] = o.Mode;
        }

        // Only interior-walkable modules take part in rooms.
        var cells = _grid.Modules.Values.Where(m => m.InteriorWalkable)
            .SelectMany(m => m.Cells)
            .Where(c => _grid.TryGetSlotAt(c, out var s) && _grid.Modules[s].InteriorWalkable)
            .Distinct().OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z)
            .ToList();
        // Union-find forest in which every cell starts as its own root.
        var parent = cells.ToDictionary(c => c, c => c);
        var pending = new List<(Int3 Cell, Direction Face)>();
        foreach (var cell in cells)
        {
            _grid.TryGetSlotAt(cell, out var slot);
            foreach (var d in Directions.All)
            {
                var next = cell + Directions.ToInt3(d);
                // Only pairs where both cells are walkable are considered.
                if (!parent.ContainsKey(next) || !_grid.TryGetSlotAt(next, out var otherSlot))
                    continue;
                // Cells of one module are merged in all six directions. Faces between modules are
                // judged once, from the PosX or PosZ side, and only when both modules expose that
                // face.
                if (slot == otherSlot)
                    Union(cell, next);
                else if (d is Direction.PosX or Direction.PosZ
                    && Shared(cell, d, out var a, out var b))
                {
                    FaceMode? mode;
                    // Precedence is manual join, then a Door override where passage is disallowed
                    // (which becomes Wall), then any other override, then the automatic rule.
                    if (manual.Contains((cell, d)))
                    {
                        mode = FaceMode.Open;
                        MarkJoined(a);
                        MarkJoined(b);
                    }
                    else if (directed.TryGetValue((cell, d), out var m) &&
                             m == FaceMode.Door && !ShipGrid.PassageAllowed(a, cell, b, d))
                        mode = FaceMode.Wall;
                    else if (directed.TryGetValue((cell, d), out m))
                    {
                        mode = m;
                        // An Open override between modules of different functions is stored but
                        // not unioned, so the rooms stay separate; OpenMask filters such faces
                        // out.
                        if (m == FaceMode.Open && (a.Definition.HasTag("room_extension") ||
                            b.Definition.HasTag("room_extension")))
                        {
                            MarkJoined(a);
                            MarkJoined(b);
                        }
                        else if (m == FaceMode.Open && Function(a) != Function(b))
                        {
                            // Directed openings are meaningful only for compatible neighbours.
                            _faces[(cell, d)] = m;
                            continue;
                        }
                    }
                    else
                    {
                        // Same non-null function opens the face, with corridors needing open faces
                        // on both sides. Otherwise a disallowed passage becomes a wall, and
                        // anything else is queued.
                        var fa = Function(a);
                        if (fa != null && fa == Function(b) && (fa != "corridor" ||
                            CorridorOpen(a, cell, b, d)))
                            mode = FaceMode.Open;
                        else if (!ShipGrid.PassageAllowed(a, cell, b, d))
                            mode = FaceMode.Wall;
                        else
                            mode = null;
                    }

                    if (mode == null)
                        pending.Add((cell, d));
                    else
                        _faces[(cell, d)] = mode.Value;
                    if (mode == FaceMode.Open)
                        Union(cell, next);
                }
            }
        }

        // Because cells are sorted by Y, X, Z and a root is always the smallest cell of its set,
        // each room gets its id from its first cell. A null placeholder is added and filled in
        // later.
        foreach (var cell in cells)
        {
            var root = Root(cell);
            if (!_roomOf.TryGetValue(root, out var id))
            {
                id = _rooms.Count;
                _roomOf[root] = id;
                _rooms.Add(null!);
            }
            _roomOf[cell] = id;
        }

        foreach (var group in cells.GroupBy(c => _roomOf[c]))
        {
            var roomCells = group.ToList();
            var slots = roomCells.Select(c =>
            {
                _grid.TryGetSlotAt(c, out var s);
                return s;
            })
                .Distinct().Order().ToList();
            // The room type comes from the lowest-slot module that is not an extension. A room
            // made only of extensions is typed "room_extension".
            var main = slots.Select(s => _grid.Modules[s])
                .FirstOrDefault(m => !m.Definition.HasTag("room_extension"));
            _rooms[group.Key] = new RoomInfo(group.Key, main == null
                ? "room_extension"
                : Function(main) ?? main.Definition.Id, roomCells, slots);
        }

        // Each undecided pair of rooms gets one door, preferring corridor faces, then the
        // face nearest the group's centre, then canonical order. Pairs already connected
        // by an opening or a door get walls only.
        var treatedPairs = new HashSet<(int, int)>(
            _faces.Where(f => f.Value is FaceMode.Open or FaceMode.Door)
                .Select(f => Pair(f.Key.Cell, f.Key.Face)));
        // Pairs are handled in ascending order, so door placement is deterministic.
        foreach (var group in pending
                     .GroupBy(f => Pair(f.Cell, f.Face))
                     .OrderBy(g => g.Key))
        {
            var faces = group.ToList();
            var declared = treatedPairs.Contains(group.Key);
            // Two PosX faces at cells (0,0,0) and (0,0,1) have centres (1,.5,.5) and (1,.5,1.5),
            // giving a mean of (1,.5,1). Both are equally near it, so the Y, X, Z tie-break picks
            // z=0.
            var centre = faces.Aggregate(Vector3.Zero, (s, f) => s + FaceCentre(f.Cell, f.Face)) /
                faces.Count;
            foreach (var choice in faces.OrderBy(f => IsCorridorFace(f.Cell, f.Face) ? 0 : 1)
                         .ThenBy(f => Vector3.DistanceSquared(FaceCentre(f.Cell, f.Face), centre))
                         .ThenBy(f => f.Cell.Y).ThenBy(f => f.Cell.X).ThenBy(f => f.Cell.Z)
                         .ThenBy(f => f.Face))
            {
                // Only the first face of an untreated pair becomes a door; every other face in the
                // group becomes a wall.
                _faces[choice] = declared ? FaceMode.Wall : FaceMode.Door;
                declared = true;
            }
        }

        // A door between cells of the same room is not listed.
        foreach (var bay in _faces.Where(f => f.Value == FaceMode.Door)
                                  .OrderBy(f => f.Key.Cell.Y).ThenBy(f => f.Key.Cell.X)
                                  .ThenBy(f => f.Key.Cell.Z).ThenBy(f => f.Key.Face))
        {
            var a = RoomIdOf(bay.Key.Cell);
            var b = RoomIdOf(bay.Key.Cell + Directions.ToInt3(bay.Key.Face));
            if (a != b)
                _doors.Add(new(bay.Key.Cell, bay.Key.Face, a, b));
        }

        // Path halving shortens the chains while walking up to the root.
        Int3 Root(Int3 c)
        {
            while (parent[c] != c)
            {
                parent[c] = parent[parent[c]];
                c = parent[c];
            }
            return c;
        }

        void Union(Int3 a, Int3 b)
        {
            a = Root(a);
            b = Root(b);
            if (a != b)
                parent[Compare(a, b) < 0 ? b : a] = Compare(a, b) < 0 ? a : b;
        }
    }

    public IReadOnlyList<RoomInfo> Rooms => _rooms;
    public IReadOnlyList<RoomDoor> Doors => _doors;

    public int RoomIdOf(Int3 cell) => _roomOf.TryGetValue(cell, out var id) ? id : -1;
    public RoomInfo? RoomOf(Int3 cell) => RoomIdOf(cell) is >= 0 and var i ? _rooms[i] : null;

    /// <summary>
    /// Returns null if either cell is outside all rooms. A face that was never decided, such as a
    /// vertical face between modules, reads as Wall.
    /// </summary>
    public FaceMode? Face(Int3 cell, Direction d)
    {
        var next = cell + Directions.ToInt3(d);
        if (RoomIdOf(cell) < 0 || RoomIdOf(next) < 0)
            return null;
        _grid.TryGetSlotAt(cell, out var a);
        _grid.TryGetSlotAt(next, out var b);
        return a == b ? FaceMode.Open :
            _faces.TryGetValue(Normalize(cell, d), out var m) ? m : FaceMode.Wall;
    }

    /// <summary>
    /// Covers only the four horizontal directions, and only openings whose neighbour lies in the
    /// same room.
    /// </summary>
    public FaceMask OpenMask(Int3 cell)
    {
        var mask = FaceMask.None;
        foreach (var d in new[] { Direction.PosX, Direction.NegX, Direction.PosZ, Direction.NegZ })
            if (Face(cell, d) == FaceMode.Open && RoomIdOf(cell + Directions.ToInt3(d)) == RoomIdOf(cell))
                mask |= Directions.ToMask(d);
        return mask;
    }

    /// <summary>
    /// For an extension module in a typed room, the suffix after a "room_extension" id prefix is
    /// kept. For example, "room_extension_b" in a "galley" room yields "galley_extension_b".
    /// Returns null outside rooms or for modules that are not extensions.
    /// </summary>
    public string? PieceOf(Int3 cell)
    {
        if (!_grid.TryGetSlotAt(cell, out var slot) || RoomOf(cell) is not { } room)
            return null;
        var module = _grid.Modules[slot].Definition;
        if (!module.HasTag("room_extension"))
            return null;

        var suffix = module.Id.StartsWith("room_extension", StringComparison.Ordinal)
            ? module.Id["room_extension".Length..]
            : "";
        return room.Type == "room_extension"
            ? module.Id
            : room.Type + "_extension" + suffix;
    }

    public IReadOnlySet<int> JoinedExtensions => _joinedExtensions;

    private void MarkJoined(PlacedModuleInfo m)
    {
        if (m.Definition.HasTag("room_extension"))
            _joinedExtensions.Add(m.Slot);
    }

    /// <summary>
    /// Both cells must have slots. The result is true only if each module's Faces mask includes the
    /// face toward the other.
    /// </summary>
    private bool Shared(Int3 c, Direction d, out PlacedModuleInfo a, out PlacedModuleInfo b)
    {
        _grid.TryGetSlotAt(c, out var sa);
        _grid.TryGetSlotAt(c + Directions.ToInt3(d), out var sb);
        a = _grid.Modules[sa];
        b = _grid.Modules[sb];
        return (a.Faces & Directions.ToMask(d)) != 0 && (b.Faces & Directions.ToMask(Directions.Opposite(d))) != 0;
    }

    private static readonly Direction[] Positive = [Direction.PosX, Direction.PosZ];
    /// <summary>
    /// Extension and entry modules have no function. Every corridor-tagged module counts as
    /// "corridor", and any other module is matched by definition id.
    /// </summary>
    private static string? Function(PlacedModuleInfo m) => m.Definition.HasTag("room_extension") ||
        m.Definition.HasTag("entry") ? null :
        m.Definition.HasTag("corridor") ? "corridor" : m.Definition.Id;
    /// <summary>
    /// Requires both OpenFaces masks to include the shared face, and requires the grid to allow
    /// passage.
    /// </summary>
    private static bool CorridorOpen(PlacedModuleInfo a, Int3 c, PlacedModuleInfo b, Direction d) =>
        (a.OpenFaces & Directions.ToMask(d)) != 0 && (b.OpenFaces & Directions.ToMask(Directions.Opposite(d))) != 0 &&
        ShipGrid.PassageAllowed(a, c, b, d);

    private bool IsCorridorFace(Int3 c, Direction d) =>
        Shared(c, d, out var a, out var b) &&
        (a.Definition.HasTag("corridor") || b.Definition.HasTag("corridor"));

    /// <summary>
    /// Returns the two room ids in ascending order; both cells must already have ids.
    /// </summary>
    private (int A, int B) Pair(Int3 c, Direction d)
    {
        var a = _roomOf[c];
        var b = _roomOf[c + Directions.ToInt3(d)];
        return a < b ? (a, b) : (b, a);
    }

    /// <summary>
    /// Takes the cell's centre and moves half a unit toward the face.
    /// </summary>
    private static Vector3 FaceCentre(Int3 c, Direction d) =>
        c.ToVector3() + new Vector3(.5f) + Directions.ToVector3(d) * .5f;

    // Positive faces are canonical. A negative face refers to the neighbouring cell.
    private static (Int3 Cell, Direction Face) Normalize(Int3 cell, Direction d) =>
        d is Direction.NegX or Direction.NegY or Direction.NegZ
            ? (cell + Directions.ToInt3(d), Directions.Opposite(d)) : (cell, d);

    /// <summary>
    /// Orders by Y, then X, then Z, the same order used to sort cells.
    /// </summary>
    private static int Compare(Int3 a, Int3 b) => a.Y != b.Y
        ? a.Y.CompareTo(b.Y) : a.X != b.X ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z);
}
