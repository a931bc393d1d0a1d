using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarato.Core.Ships;

/// <summary>
/// Pure rules for room props: faces, snapping, clearance, pathing. No Godot types here.
/// </summary>
public static class RoomDecor
{
    /// <summary>One interior cell, in metres.</summary>
    public const float Cell = 2.5f;
    /// <summary>Wall-mounted centre sits WallInset plus half its depth off the wall.</summary>
    public const float WallInset = 0.14f;
    /// <summary>Floor props keep a little cover from a wall behind them.</summary>
    public const float FloorBack = 0.32f;
    /// <summary>Crew capsule radius.</summary>
    public const float CrewRadius = 0.3f;
    /// <summary>Walk-path grid step (quarter metre), used only for reachability BFS.</summary>
    public const float Step = 0.25f;
    public const int MaxProps = 192, MaxWindows = 256, MaxRoomLights = 64;

    /// <summary>Rooms that get hull windows by default; everything else only where a mark says On.</summary>
    public static readonly HashSet<string> DefaultWindowRooms = new(StringComparer.Ordinal)
    {
        "crew_quarters", "rec_room", "galley", "medbay",
        "briefing_room", "command_bridge", "sensor_console",
    };

    /// <summary>Modules that must stay clear for people and cargo: no blocking floor props ever.</summary>
    public static readonly HashSet<string> NoFloorProps = new(StringComparer.Ordinal)
    {
        "corridor_ladder", "corridor_ramp", "airlock", "docking_port", "cockpit",
    };

    /// <summary>Modules that never get windows even in a Default room.</summary>
    public static readonly HashSet<string> NoWindows = new(StringComparer.Ordinal)
    {
        "airlock", "docking_port", "corridor_ladder", "corridor_ramp",
    };

    static readonly Direction[] Horizontal = { Direction.PosX, Direction.NegX, Direction.PosZ, Direction.NegZ };

    /// <summary>Colour chips for the Light tile; the picker still accepts any hex.</summary>
    public static readonly (string Name, string Hex)[] LightPresets =
    {
        ("Cool 6500K", "#DCE8FF"), ("Neutral 5000K", "#FFF4E5"), ("Warm 3500K", "#FFD6A0"),
        ("Amber 2200K", "#FFB36B"), ("Ice blue", "#A9D8FF"), ("Teal", "#8FF0E0"),
        ("Violet", "#C6B2FF"), ("Rose", "#FFB8C8"),
    };

    // -------- windows ---------------------------------------------------------

    public static Dictionary<(Int3 Cell, Direction Face), bool> WindowMap(Blueprint bp)
    {
        var map = new Dictionary<(Int3 Cell, Direction Face), bool>();
        // A later override for the same cell and face replaces an earlier one. A null list gives
        // an empty map.
        foreach (var w in bp.Windows ?? new List<WindowOverride>())
            map[(w.Cell, w.Face)] = w.On;
        return map;
    }

    /// <summary>
    /// The effective default: No on NoWindows modules, otherwise the mark in `map`
    /// if there is one, else On in DefaultWindowRooms and Off elsewhere. `map` is WindowMap(bp).
    /// </summary>
    public static bool HasWindow(IReadOnlyDictionary<(Int3 Cell, Direction Face), bool> map,
        string moduleId, Int3 cell, Direction face)
    {
        // NoWindows modules ignore any mark, even On.
        if (NoWindows.Contains(moduleId)) return false;
        return map.TryGetValue((cell, face), out var on) ? on : DefaultWindowRooms.Contains(moduleId);
    }

    /// <summary>Every exterior face that has a window. `grid` is a Blueprint's grid.</summary>
    public static HashSet<(Int3 Cell, Direction Face)> WindowFaces(ShipGrid grid)
    {
        var map = new Dictionary<(Int3 Cell, Direction Face), bool>();
        // Built from the grid's overrides, with the last one winning as in WindowMap.
        foreach (var w in grid.WindowOverrides)
            map[(w.Cell, w.Face)] = w.On;
        return ExteriorFaces(grid)
            .Where(f => HasWindow(map, f.Module.Definition.Id, f.Cell, f.Face))
            .Select(f => (f.Cell, f.Face)).ToHashSet();
    }

    /// <summary>
    /// The exterior faces a hull window may sit on: a walkable module's face into an
    /// unoccupied neighbour, outside NoWindows modules and open corridor faces.
    /// Deterministic slot -> cell -> face order.
    /// </summary>
    public static IEnumerable<(Int3 Cell, Direction Face, PlacedModuleInfo Module)> ExteriorFaces(ShipGrid grid)
    {
        foreach (var m in grid.Modules.Values
            .Where(m => m.InteriorWalkable && !NoWindows.Contains(m.Definition.Id))
            .OrderBy(m => m.Slot))
            foreach (var c in m.Cells)
                foreach (var d in Horizontal)
                {
                    // A face counts as exterior only when the neighbouring cell holds no module.
                    if (grid.IsOccupied(c + Directions.ToInt3(d))) continue;
                    // Open corridor faces are passages, not hull.
                    if (m.Definition.HasTag("corridor") && (m.OpenFaces & Directions.ToMask(d)) != 0) continue;
                    yield return (c, d, m);
                }
    }

    public static RoomLightSpec? LightOf(Blueprint bp, ShipRooms rooms, Int3 cell)
    {
        int room = rooms.RoomIdOf(cell);
        // Returns null when the cell is in no room or there is no lighting list. Scanning from the
        // end lets the last entry whose cell lies in this room win.
        if (room < 0 || bp.RoomLighting is not { Count: > 0 } list) return null;
        for (int i = list.Count - 1; i >= 0; i--)
            if (rooms.RoomIdOf(list[i].Cell) == room) return list[i];
        return null;
    }

    public static (float R, float G, float B)? ParseColor(string? hex)
    {
        string s = (hex ?? string.Empty).TrimStart('#');
        // Parses only exactly six hex digits after leading '#' characters. Example: "#FF8000"
        // gives (1, 0.502, 0).
        if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, null, out int v)) return null;
        return ((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
    }

    /// <summary>Oriented footprint of a prop: X/Z, half-extents, yaw.</summary>
    public readonly record struct Rect(float X, float Z, float Hx, float Hz, float Yaw)
    {
        public (float X, float Z) Axis(int i)
        {
            // Yaw is in degrees. Example: yaw 90 gives width axis (0, -1) and depth axis (1, 0).
            float a = Yaw * MathF.PI / 180f, c = MathF.Cos(a), s = MathF.Sin(a);
            return i == 0
                ? (c, -s) // +X rotated by yaw about +Y
                : (s, c); // +Z rotated by yaw about +Y
        }

        /// <summary>N×N points spanning the footprint, corners included (a 5×5 grid by default).</summary>
        public IEnumerable<(float X, float Z)> Samples(int n = 5)
        {
            var (ax, az) = Axis(0);
            var (bx, bz) = Axis(1);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    // u and v run from -1 to 1, so n = 5 gives -1, -0.5, 0, 0.5 and 1 along each
                    // axis. n must be at least 2; n = 1 yields NaN points.
                    float u = i / (float)(n - 1) * 2f - 1f, v = j / (float)(n - 1) * 2f - 1f;
                    yield return (X + ax * u * Hx + bx * v * Hz, Z + az * u * Hx + bz * v * Hz);
                }
        }

        public bool Contains(float x, float z, float pad = 0f)
        {
            float dx = x - X, dz = z - Z;
            var (ax, az) = Axis(0);
            var (bx, bz) = Axis(1);
            return MathF.Abs(dx * ax + dz * az) <= Hx + pad && MathF.Abs(dx * bx + dz * bz) <= Hz + pad;
        }

        /// <summary>Separating-axis test; a negative pad shrinks it.</summary>
        public bool Overlaps(Rect o, float pad = 0f)
        {
            foreach (var r in new[] { this, o })
                for (int axis = 0; axis < 2; axis++)
                {
                    var (nx, nz) = r.Axis(axis);
                    // d is the distance between the centres along this axis. The rects are apart
                    // on it when d exceeds both projected radii plus pad on each side. Example:
                    // two unrotated 1 m wide props 1 m apart give d = 1 against 0.5 + 0.5 - 0.02
                    // with pad -0.01, so touching edges do not count.
                    float d = MathF.Abs((X * nx + Z * nz) - (o.X * nx + o.Z * nz));
                    if (d > Extent(nx, nz) + o.Extent(nx, nz) + 2f * pad) return false;
                }
            return true;
        }

        float Extent(float nx, float nz)
        {
            var (ax, az) = Axis(0);
            var (bx, bz) = Axis(1);
            // Projected half-size of this rect on the unit axis (nx, nz).
            return Hx * MathF.Abs(ax * nx + az * nz) + Hz * MathF.Abs(bx * nx + bz * nz);
        }
    }

    /// <summary>
    /// Collision extent is half-width × half-depth, rotated by the prop's yaw.
    /// </summary>
    public static Rect Footprint(RoomProp p, PropDef d)
    {
        var (wx, _, wz) = p.Position(Cell);
        return new Rect(wx, wz, d.W / 2f, d.D / 2f, p.Yaw);
    }

    /// <summary>Wall under a world point inside a room: nearest unit-cell boundary no OPEN face passes through.</summary>
    public static (float Dist, Direction Face) NearestWall(ShipRooms rooms, int room, int deckY, float x, float z)
    {
        var q = new Int3((int)MathF.Floor(x / Cell), deckY, (int)MathF.Floor(z / Cell));
        float best = float.MaxValue;
        Direction dir = Direction.PosX;
        foreach (var d in Horizontal)
        {
            // Faces open into the same room are not walls, so distance is only to this cell's own
            // closed boundaries. With all four open, the result stays (float.MaxValue, PosX),
            // which fails every caller's distance limit.
            if (OpenToRoom(rooms, room, q, d)) continue;
            float dist = d switch
            {
                Direction.PosX => (q.X + 1) * Cell - x,
                Direction.NegX => x - q.X * Cell,
                Direction.PosZ => (q.Z + 1) * Cell - z,
                _ => z - q.Z * Cell,
            };
            // Strict < keeps the earlier direction in Horizontal order on a tie.
            if (dist < best) { best = dist; dir = d; }
        }

        return (best, dir);
    }

    static bool OpenToRoom(ShipRooms rooms, int room, Int3 q, Direction d) =>
        rooms.Face(q, d) == FaceMode.Open && rooms.RoomIdOf(q + Directions.ToInt3(d)) == room;

    /// <summary>True when the whole disc (centre + radius) is over the room's cells.</summary>
    public static bool Inside(ShipRooms rooms, int room, int deckY, float x, float z, float clear)
    {
        var q = new Int3((int)MathF.Floor(x / Cell), deckY, (int)MathF.Floor(z / Cell));
        if (rooms.RoomIdOf(q) != room) return false;
        float u = x - q.X * Cell, v = z - q.Z * Cell;
        // u and v are the offset within the cell, 0 to 2.5 m. Example: x = 7.4 with clear 0.28
        // gives q.X = 2 and u = 2.4; Cell - u = 0.1 < 0.28, so the +X edge is near.
        bool e = Cell - u < clear, w = u < clear, n = Cell - v < clear, s = v < clear;
        // A weak edge is cured if the wall is an open doorway into a room cell.
        if ((e && !OpenToRoom(rooms, room, q, Direction.PosX)) ||
            (w && !OpenToRoom(rooms, room, q, Direction.NegX)) ||
            (n && !OpenToRoom(rooms, room, q, Direction.PosZ)) ||
            (s && !OpenToRoom(rooms, room, q, Direction.NegZ))) return false;
        // No corners without both edges.
        int ex = e ? 1 : w ? -1 : 0, ez = n ? 1 : s ? -1 : 0;
        // Near both an X and a Z edge, the diagonal cell must also belong to the room. This
        // catches a corner post where two open faces meet. Callers pass clear of 0.4 m or less,
        // well under half a cell, so at most one edge per axis can be near.
        return ex == 0 || ez == 0 || rooms.RoomIdOf(q + new Int3(ex, 0, ez)) == room;
    }

    /// <summary>Snap a proposed centre: wall props flush to the wall under them.</summary>
    public static (RoomProp Prop, bool Snapped) Snap(ShipRooms rooms, PropDef def, int deckY, float x, float z, int yaw, float reach = 0.9f)
    {
        int room = rooms.RoomIdOf(new Int3((int)MathF.Floor(x / Cell), deckY, (int)MathF.Floor(z / Cell)));
        if (room >= 0 && (def.Mount == PropMount.Wall || def.WallBacked))
        {
            var (dist, face) = NearestWall(rooms, room, deckY, x, z);
            // Example: reach 0.9 and a 0.6 m deep prop snap when the nearest wall is within 1.2 m.
            // Snap does not test Inside; Check does.
            if (dist <= reach + def.D / 2f)
            {
                // Example: a wall prop 0.4 m deep sits 0.14 + 0.2 = 0.34 m from the wall, and a
                // wall-backed floor prop 0.6 m deep sits 0.32 + 0.3 = 0.62 m off.
                float off = (def.Mount == PropMount.Wall ? WallInset : FloorBack) + def.D / 2f;
                // Only the coordinate across the wall moves; the one along it is kept. Each yaw
                // turns the depth axis away from the wall, which is what WallOf checks.
                var q = new Int3((int)MathF.Floor(x / Cell), deckY, (int)MathF.Floor(z / Cell));
                (x, z, yaw) = face switch
                {
                    // World positions are cell * Cell.
                    Direction.PosX => ((q.X + 1) * Cell - off, z, 270),
                    Direction.NegX => (q.X * Cell + off, z, 90),
                    Direction.PosZ => (x, (q.Z + 1) * Cell - off, 180),
                    _ => (x, q.Z * Cell + off, 0),
                };

                return (RoomProp.At(def.Id, deckY, x, z, yaw, Cell), true);
            }
        }

        return (RoomProp.At(def.Id, deckY, x, z, yaw, Cell), false);
    }

    /// <summary>The wall a wall prop actually sits on, or null when nothing backs it.</summary>
    public static Direction? WallOf(ShipRooms rooms, RoomProp p, PropDef d)
    {
        var (x, _, z) = p.Position(Cell);
        var (ax, az) = Footprint(p, d).Axis(1); // depth axis, back face = centre minus (depth/2) along it
        // Point on the prop's back face: centre minus half the depth along the depth axis.
        float bx = x - ax * d.D / 2f, bz = z - az * d.D / 2f;
        int room = rooms.RoomIdOf(p.Cell);
        var (dist, face) = room >= 0 ? NearestWall(rooms, room, p.Y, bx, bz) : (float.MaxValue, Direction.PosX);
        var (ox, oz) = Vector(face);
        // The depth axis must point within about 26 degrees of straight away from the wall, since
        // cos 26° is about 0.9. The back must also lie within 0.2 m of the wall; a snapped wall
        // prop's back sits WallInset = 0.14 m off.
        bool backed = -ax * ox + -az * oz > 0.9f; // depth axis points away from the wall's outward normal
        return dist <= 0.2f && backed ? face : null;
    }

    static (float X, float Z) Vector(Direction d) => d switch
    {
        Direction.PosX => (1, 0),
        Direction.NegX => (-1, 0),
        Direction.PosZ => (0, 1),
        _ => (0, -1),
    };

    /// <summary>Lookups resolved once for a batch of checks.</summary>
    public sealed class Context
    {
        /// <summary>Cells of interior links (ladders, ramps) that must stay clear.</summary>
        public HashSet<Int3> LinkCells { get; } = new();

        public Context(Blueprint bp, ShipGrid grid)
        {
            Bp = bp;
            Grid = grid;
            Rooms = grid.Rooms;
            var keepClear = new ShipInterior(grid, null);
            foreach (var link in keepClear.Links)
            {
                // A link whose both ends lie in one module is skipped.
                if (grid.TryGetSlotAt(link.Lower, out int low) && grid.TryGetSlotAt(link.Upper, out int up) && low == up) continue;
                // Both ends plus the entry and exit cells are reserved; Check reports Ladder when
                // any footprint sample falls in one.
                LinkCells.UnionWith(new[] { link.Lower, link.Upper, link.EntryCell, link.ExitCell });
            }
            Windows = WindowMap(bp);
        }

        public Blueprint Bp { get; }
        public ShipGrid Grid { get; }
        public ShipRooms Rooms { get; }
        public Dictionary<(Int3 Cell, Direction Face), bool> Windows { get; }
    }

    /// <summary>
    /// Example: twoC = 4 maps cell 0 to 3 and cell 1 to 2, mirroring about X = 2 cells (5 m).
    /// </summary>
    public static Int3 MirrorX(Int3 c, int twoC) => c with { X = twoC - c.X - 1 };

    /// <summary>
    /// Mirroring swaps the ±X faces; ±Z faces keep their direction.
    /// </summary>
    public static WindowOverride MirrorX(WindowOverride w, int twoC) =>
        w with { X = twoC - w.X - 1, Face = w.Face == Direction.PosX ? Direction.NegX : w.Face == Direction.NegX ? Direction.PosX : w.Face };

    /// <summary>Mirror a prop across X = twoC * Cell / 2.</summary>
    public static RoomProp MirrorX(RoomProp p, int twoC)
    {
        var (x, _, z) = p.Position(Cell);
        // Negating yaw mirrors the axes. Yaw 90 has depth axis (1, 0), and yaw -90 gives (-1, 0).
        return RoomProp.At(p.Id, p.Y, twoC * Cell - x, z, -p.Yaw, Cell);
    }

    /// <summary>True for Unknown, NotInRoom and Wall.</summary>
    public static bool Hidden(PropIssue i) => i is PropIssue.Unknown or PropIssue.NotInRoom or PropIssue.Wall;

    public static string Reason(PropIssue i) => i switch
    {
        PropIssue.Unknown => "Unknown prop.",
        PropIssue.NotInRoom => "Props go inside a room (a walkable module).",
        PropIssue.Wall => "Too close to a wall (or a wall prop with no wall behind it).",
        PropIssue.Overlap => "Overlaps another prop.",
        PropIssue.Door => "Keep the door clear (1.2 m wide, 1.5 m deep).",
        PropIssue.Window => "Would cover a window.",
        PropIssue.Ladder => "Keep ladders, ramps and stairs clear.",
        PropIssue.Station => "Keep the crew station clear.",
        PropIssue.Path => "Blocks the walk path between the room's doors.",
        PropIssue.NoFloorProps => "No floor props in shafts, ramps, airlocks or cockpits.",
        _ => string.Empty,
    };

    /// <summary>One issue per prop of the blueprint, in order.</summary>
    public static List<PropIssue> CheckAll(Blueprint bp, ShipGrid grid)
    {
        var props = bp.Props ?? new List<RoomProp>();
        // With no props, returns an empty list without building a Context.
        if (props.Count == 0) return new();
        var ctx = new Context(bp, grid);
        var issues = new List<PropIssue>(props.Count);
        for (int i = 0; i < props.Count; i++)
            issues.Add(Check(ctx, props, i));
        return issues;
    }

    /// <summary>Validity of one prop against the rest of the list.</summary>
    public static PropIssue Check(Context ctx, IReadOnlyList<RoomProp> props, int index)
    {
        // Each step returns at the first failure, so a prop reports one issue, tested in this
        // order: Unknown, NotInRoom, NoFloorProps, Wall, Overlap, Door, Window, Ladder, Station,
        // Path.
        var p = props[index];
        if (!PropCatalog.TryGet(p.Id, out var def)) return PropIssue.Unknown;
        var rooms = ctx.Rooms;
        int room = rooms.RoomIdOf(p.Cell);
        if (room < 0 || !ctx.Grid.TryGetSlotAt(p.Cell, out int slot)) return PropIssue.NotInRoom;
        var module = ctx.Grid.Modules[slot];
        if (def.Mount == PropMount.Floor && def.Blocking && NoFloorProps.Contains(module.Definition.Id))
            return PropIssue.NoFloorProps;
        var rect = Footprint(p, def);
        float clear = def.Mount == PropMount.Wall ? 0.1f : 0.28f;
        // All 25 samples, corners included, must be inside with this margin.
        if (rect.Samples().Any(s => !Inside(rooms, room, p.Y, s.X, s.Z, clear))) return PropIssue.Wall;
        var wall = def.Mount != PropMount.Wall ? null : WallOf(rooms, p, def);
        if (def.Mount == PropMount.Wall && wall is null) return PropIssue.Wall;

        for (int i = 0; i < props.Count; i++)
        {
            // The -0.01 pad lets footprints touch without counting as an overlap.
            if (i == index || props[i].Y != p.Y || !PropCatalog.TryGet(props[i].Id, out var o) || !Footprint(props[i], o).Overlaps(rect, -0.01f)) continue;
            // Props at different heights cannot collide; a non-blocking floor prop shares space with anything.
            if (def.Elev >= o.Elev + o.H - 0.01f || (o.Elev >= def.Elev + def.H - 0.01f) ||
                !(def.Blocking || def.Mount != PropMount.Floor) || (!o.Blocking && o.Mount == PropMount.Floor) ||
                (!def.Blocking && !o.Blocking && def.Mount != PropMount.Wall && o.Mount != PropMount.Wall)) continue;
            return PropIssue.Overlap;
        }

        foreach (var c in RoomCells(rooms, room, p.Y))
            foreach (var d in Horizontal)
            {
                var (fx, fz) = Vector(d);
                // Example: the +X face of cell (2, _, 4) has its centre at (7.5, 11.25).
                float px = (c.X + 0.5f + fx * 0.5f) * Cell, pz = (c.Z + 0.5f + fz * 0.5f) * Cell; // centre of that face
                var mode = rooms.Face(c, d);
                ctx.Grid.TryGetSlotAt(c, out int cellSlot);
                // True only when the neighbour cell lies in a different module from this cell.
                bool throughSlots = ctx.Grid.TryGetSlotAt(c + Directions.ToInt3(d), out int nextSlot) && nextSlot != cellSlot;
                // Door faces keep a 1.5 m deep throat clear; open faces into another
                // room's module keep 0.9 m.
                if (mode == FaceMode.Door ||
                    (mode == FaceMode.Open && throughSlots && rooms.RoomIdOf(c + Directions.ToInt3(d)) != room))
                {
                    float depth = mode == FaceMode.Door ? 1.5f : 0.9f;
                    // The throat runs depth metres inward from the face and 1.2 m along it.
                    // Example: a door on +X gives a box 1.5 m along X by 1.2 m along Z, ending at
                    // the face.
                    var gap = new Rect(px - fx * depth / 2f, pz - fz * depth / 2f, fz != 0 ? 0.6f : depth / 2f, fz != 0 ? depth / 2f : 0.6f, 0);
                    // Non-blocking floor props may sit in a throat. A wall prop is caught only
                    // when it hangs on this same face.
                    if ((def.Blocking || def.Mount == PropMount.Wall && wall == d) && gap.Overlaps(rect, -0.01f)) return PropIssue.Door;
                }

                // The window zone is 1.5 m along the face and 0.4 m deep, centred on it. There is
                // no pad, so a prop just touching it counts as covering.
                if (def.Mount == PropMount.Wall && wall == d && mode is null && ctx.Grid.TryGetSlotAt(c, out int exteriorSlot) &&
                    !ctx.Grid.IsOccupied(c + Directions.ToInt3(d)) &&
                    HasWindow(ctx.Windows, ctx.Grid.Modules[exteriorSlot].Definition.Id, c, d) &&
                    new Rect(px, pz, fz != 0 ? 0.75f : 0.2f, fz != 0 ? 0.2f : 0.75f, 0).Overlaps(rect)) return PropIssue.Window;
            }

        if (!def.Blocking) return PropIssue.None; // non-blocking props can sit on a link (26h) and need no path
        if (rect.Samples().Any(s => ctx.LinkCells.Contains(new Int3((int)MathF.Floor(s.X / Cell), p.Y, (int)MathF.Floor(s.Z / Cell))))) return PropIssue.Ladder;

        foreach (var (sx, sz) in Stations(ctx, room, p.Y))
            if (rect.Contains(sx, sz, 0.6f)) return PropIssue.Station;

        // Reachable looks at every blocking floor prop on this deck of the room, so when the room
        // is cut off, each blocking prop that gets this far reports Path, not only the one that
        // closed the gap.
        return Reachable(ctx, props, room, p.Y) ? PropIssue.None : PropIssue.Path;
    }

    static IEnumerable<Int3> RoomCells(ShipRooms rooms, int room, int deckY) =>
        room < 0 || room >= rooms.Rooms.Count ? Array.Empty<Int3>() : rooms.Rooms[room].Cells.Where(c => c.Y == deckY);

    static IEnumerable<(float X, float Z)> Stations(Context ctx, int room, int deckY)
    {
        // Out-of-range room ids yield nothing instead of throwing.
        if (room < 0 || room >= ctx.Rooms.Rooms.Count) yield break;
        foreach (int s in ctx.Rooms.Rooms[room].Slots)
        {
            var m = ctx.Grid.Modules[s];
            if (m.Definition.CrewStation == CrewStation.None) continue;
            var cells = m.Cells.Where(c => c.Y == deckY).ToList();
            // The station point is the mean of the module's cell centres on this deck; a module
            // with no cells here adds none.
            if (cells.Count > 0) yield return (cells.Average(c => (c.X + 0.5f) * Cell), cells.Average(c => (c.Z + 0.5f) * Cell));
        }
    }

    /// <summary>BFS on a 0.25 m grid for a path between the room's doors, link cells and stations.</summary>
    public static bool Reachable(Context ctx, IReadOnlyList<RoomProp> props, int room, int deckY)
    {
        var rooms = ctx.Rooms;
        var cells = RoomCells(rooms, room, deckY).ToList();
        if (cells.Count == 0) return true;
        // Only blocking floor props in this room on this deck obstruct walking.
        var blockers = props.Where(q => q.Y == deckY && PropCatalog.TryGet(q.Id, out var d) && d.Blocking && d.Mount == PropMount.Floor && rooms.RoomIdOf(q.Cell) == room)
            .Select(q => Footprint(q, PropCatalog.All.First(d => d.Id == q.Id))).ToList();
        // With no blockers the room counts as walkable without building the grid.
        if (blockers.Count == 0) return true;
        float minX = cells.Min(c => c.X) * Cell, minZ = cells.Min(c => c.Z) * Cell;
        // There are ten 0.25 m steps per 2.5 m cell. Example: cells spanning X 3 to 5 give (5 - 3
        // + 1) * 10 = 30 columns.
        int nx = (cells.Max(c => c.X) - (int)(minX / Cell) + 1) * 10, nz = (cells.Max(c => c.Z) - (int)(minZ / Cell) + 1) * 10;
        var free = new bool[nx, nz];
        for (int i = 0; i < nx; i++)
            for (int j = 0; j < nz; j++)
            {
                float x = minX + (i + 0.5f) * Step, z = minZ + (j + 0.5f) * Step;
                // A node is free when its centre keeps 0.4 m from closed edges and CrewRadius from
                // every blocker footprint.
                free[i, j] = Inside(rooms, room, deckY, x, z, 0.4f) && !blockers.Any(b => b.Contains(x, z, CrewRadius));
            }

        // Endpoints: each door or cross-module open face of the room's cells, plus link cells and stations.
        var pts = new List<(float X, float Z)>();
        foreach (var c in cells)
        {
            ctx.Grid.TryGetSlotAt(c, out int mods);
            foreach (var d in Horizontal)
            {
                var mode = rooms.Face(c, d);
                bool next = ctx.Grid.TryGetSlotAt(c + Directions.ToInt3(d), out int n) && n != mods;
                if (mode != FaceMode.Door && !(mode == FaceMode.Open && next && rooms.RoomIdOf(c + Directions.ToInt3(d)) != room)) continue;
                var (ox, oz) = Vector(d);
                // The endpoint sits 0.75 m from the cell centre toward the face, which is 0.5 m
                // inside the boundary.
                pts.Add(((c.X + 0.5f) * Cell + ox * 0.75f, (c.Z + 0.5f) * Cell + oz * 0.75f));
            }
            if (ctx.LinkCells.Contains(c)) pts.Add(((c.X + 0.5f) * Cell, (c.Z + 0.5f) * Cell));
        }
        pts.AddRange(Stations(ctx, room, deckY));
        // No endpoints needs no path; a single endpoint only needs a free node near it.
        if (pts.Count < 2) return pts.Count == 0 || GridCell(pts[0]) is { } one && free[one.I, one.J];

        (int I, int J)? GridCell((float X, float Z) p)
        {
            // Snaps an endpoint to the nearest free node within two steps (0.5 m) each way.
            // Returns null when the point is off the grid or no node there is free.
            int i = (int)MathF.Floor((p.X - minX) / Step), j = (int)MathF.Floor((p.Z - minZ) / Step);
            if (i < 0 || j < 0 || i >= nx || j >= nz) return null;
            (int I, int J)? best = null;
            float bd = float.MaxValue;
            for (int a = Math.Max(0, i - 2); a <= Math.Min(nx - 1, i + 2); a++)
                for (int b = Math.Max(0, j - 2); b <= Math.Min(nz - 1, j + 2); b++)
                {
                    float d = (a - i) * (a - i) + (b - j) * (b - j);
                    if (free[a, b] && d < bd) { best = (a, b); bd = d; }
                }
            return best;
        }

        var pcs = pts.Select(p => GridCell(p)).ToList();
        // An endpoint with no free node nearby makes the room unreachable.
        if (pcs.Any(t => t is null)) return false;
        var seen = new bool[nx, nz];
        var q = new Queue<(int I, int J)>();
        (int I0, int J0) = pcs[0]!.Value;
        seen[I0, J0] = true;
        q.Enqueue((I0, J0));
        // Four-way flood fill from the first endpoint; the room passes only when every endpoint's
        // node is reached.
        while (q.Count > 0)
        {
            var (a, b) = q.Dequeue();
            foreach (var (da, db) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int ia = a + da, ib = b + db;
                if (ia < 0 || ib < 0 || ia >= nx || ib >= nz || !free[ia, ib] || seen[ia, ib]) continue;
                seen[ia, ib] = true;
                q.Enqueue((ia, ib));
            }
        }
        return pcs.All(t => seen[t!.Value.I, t.Value.J]);
    }
}
