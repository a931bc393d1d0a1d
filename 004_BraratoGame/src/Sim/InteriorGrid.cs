using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// The ship interior at runtime — the Godot face of ShipInterior (Core). Built from
/// the ShipGrid's modules, derived fresh on every edit; cells of modules that were cut
/// away simply aren't walkable anymore. Converts between ship-local Godot positions
/// and interior cells.
/// </summary>
public sealed class InteriorGrid
{
    /// <summary>
    /// Also the edge length CellOf, FloorPos and CellCenter use when turning ship-local positions
    /// into cells and back.
    /// </summary>
    public const float CellSize = 2.5f;
    private readonly ShipInterior? _core;
    private readonly ShipGrid? _ship;
    private List<InteriorLink>? _links2;
    private HashSet<(Int3 cell, Direction dir)>? _roomWindows;
    public ShipRooms? Rooms => _core?.Rooms;
    /// <summary>Core's ladders plus one ramp link per corridor ramp whose two ends are walkable.</summary>
    public IReadOnlyList<InteriorLink> Links => _links2 ??= BuildLinks();

    private List<InteriorLink> BuildLinks()
    {
        var ramps = _ship?.Modules.Values
            .Where(m => m.Definition.Id == "corridor_ramp").ToList() ?? new();
        var rampCells = ramps.SelectMany(m => m.Cells).ToHashSet();
        // Core links that touch any ramp cell are dropped, so each ramp ends up with only the
        // single link built below.
        var links = (_core?.Links ?? Array.Empty<InteriorLink>())
            .Where(l => !rampCells.Contains(l.Lower) && !rampCells.Contains(l.Upper)).ToList();
        foreach (var m in ramps)
        {
            var tf = ShipGeometry.ModuleTransform(m.Definition, m.Placed.Position, m.Rotation);
            var entryLocal = tf * new Vector3(0f, -2.35f, 2.07f);
            var exitLocal = tf * new Vector3(0f, 0.15f, -1.97f);
            // Lifting the point 0.3 above the feet puts it inside the cell being stood in. The
            // same offset is used wherever feet are turned into a cell.
            var lower = CellOf(entryLocal + new Vector3(0, 0.3f, 0));
            var upper = CellOf(exitLocal + new Vector3(0, 0.3f, 0));
            // A ramp whose top or bottom cell isn't walkable, for example because the neighbour
            // was cut away, gets no link.
            if (!Walkable.Contains(lower) || !Walkable.Contains(upper)) continue;
            var up = tf.Basis * Vector3.Forward;
            // Facing is the horizontal direction closest to the module's forward axis. AutoAttach
            // and StepClimb read it as the ramp's way.
            var facing = Directions.All.Where(d => d is not Direction.PosY and not Direction.NegY)
                .MaxBy(d => ShipGeometry.V(d.ToInt3().ToVector3()).Dot(up));
            // The first cell is upper's column at lower's height.
            links.Add(new InteriorLink(new Int3(upper.X, lower.Y, upper.Z), upper,
                InteriorLinkKind.Ramp, facing, lower,
                ShipGeometry.N(entryLocal), ShipGeometry.N(exitLocal), 0, upper, ShipGeometry.N(tf.Origin)));
        }
        return links;
    }

    /// <summary>Window recess on a room's exterior wall.</summary>
    public bool IsWindow(Int3 cell, Int3 dir)
    {
        // Windows never face down. Only the cockpit can get one facing up, because IsRoomWindow
        // accepts only unit horizontal directions.
        if (_ship == null || dir.Y < 0 || !_ship.TryGetSlotAt(cell, out var slot)) return false;
        // Rooms other than the cockpit use their decor windows; the cockpit has one
        // on every face without a neighbouring module.
        if (_ship.Modules[slot].Definition.CrewStation != CrewStation.Cockpit) return IsRoomWindow(cell, dir);
        return !_ship.TryGetSlotAt(cell + dir, out _);
    }

    // Core rooms' real windows, taken from their plans (RoomDecor.WindowFaces) and
    // memoized for the grid's life.
    public bool IsRoomWindow(Int3 cell, Int3 dir)
    {
        if (_ship == null || dir.Y != 0 || Mathf.Abs(dir.X) + Mathf.Abs(dir.Z) != 1
            || !_ship.TryGetSlotAt(cell, out var slot)
            || _ship.Modules[slot].Definition.CrewStation == CrewStation.Cockpit) return false;
        // Computed on first use and never refreshed. This holds only because an edit builds a new
        // grid.
        _roomWindows ??= RoomDecor.WindowFaces(_ship);
        return _roomWindows.Contains((cell, Directions.FromInt3(dir)));
    }
    // Per-cell adjacency: every walkable cell maps to the cells directly reachable from it.
    // Links are immutable per InteriorGrid, so this table is valid for the grid's whole
    // life; a layout change builds a NEW grid.
    private readonly Dictionary<Int3, HashSet<Int3>> _links = new();

    public HashSet<Int3> Walkable { get; } = new();
    public HashSet<Int3> Entries { get; } = new();
    public List<InteriorSeat> Seats { get; } = new();

    // Authored diagonal walls: (world→local, cell set, inside-is-plane>plane) — see RoomColliders.DiagPlane.
    private readonly List<(Transform3D Inv, HashSet<Int3> Cells, float Plane)> _diags = new();

    public InteriorGrid() { }

    /// <summary>Build from a live ship grid (what's bolted together right now). Modules whose
    /// slot is missing from intactSlots add no entries, seats or station cells.
    /// Null keeps everything alive.</summary>
    public InteriorGrid(ShipGrid grid, IEnumerable<int>? intactSlots = null)
    {
        HashSet<int>? alive = intactSlots == null ? null : [.. intactSlots];
        _ship = grid;
        _core = new ShipInterior(grid, alive);
        // Doors ride ShipRooms: its FaceMode decides whether two cells are joined.
        bool Door(Int3 a, Int3 b) => _core.Rooms.Face(a, Directions.FromInt3(b - a))
            is null or FaceMode.Open or FaceMode.Doorway;
        foreach (var c in _core.WalkableCells()) Walkable.Add(c);
        foreach (var m in grid.Modules.Values)
        {
            if (alive != null && !alive.Contains(m.Slot)) continue; // cut away
            if (m.Definition.Entry) foreach (var c in m.Cells) Entries.Add(c);
            if (m.Definition.CrewStation != CrewStation.None)
            {
                // The seat sits on the module's first cell, so a crewed module must have at least
                // one cell.
                var c0 = m.Cells[0];
                Seats.Add(new InteriorSeat(m.Slot, m.Definition.CrewStation, FloorPos(c0), c0));
                // Stations are walkable wherever they are planted.
                foreach (var c in m.Cells) Walkable.Add(c);
            }
        }
        // Each cell reaches itself and Core's neighbours; a cell outside Core's walk set
        // (or next to one) also reaches a horizontal walkable neighbour where a door joins them.
        foreach (var c in Walkable)
        {
            // Each set contains its own cell, so Connected's two-step search skips it explicitly.
            var links = new HashSet<Int3> { c };
            foreach (var n in _core.Neighbors(c)) links.Add(n);
            foreach (var dir in Directions.All)
            {
                var n = c + Directions.ToInt3(dir);
                // This adds a door edge only when at least one side lies outside Core's walk set,
                // for example seat cells added above. Cells Core already joins keep Core's answer.
                bool floor = Walkable.Contains(n) && (!_core.IsWalkable(c) || !_core.IsWalkable(n))
                    && dir is not Direction.PosY and not Direction.NegY && Door(c, n);
                if (floor) links.Add(n);
            }
            _links[c] = links;
        }
        // The table is undirected, so mirror any one-sided edge.
        _alive = alive;
        // Cells outside Walkable have no entry, so an edge pointing at them stays one-sided.
        foreach (var (cell, set) in _links.ToList())
            foreach (var n in set) if (_links.TryGetValue(n, out var back)) back.Add(cell);
    }

    public static Int3 CellOf(Vector3 local) => ShipInterior.CellAt(ShipGeometry.N(local), CellSize);
    public static Vector3 FloorPos(Int3 c) => ShipGeometry.V(ShipInterior.CellFloor(c, CellSize));
    public static Vector3 CellCenter(Int3 c) => ShipGeometry.V(ShipInterior.CellCenter(c, CellSize));

    public bool IsWalkable(Int3 c) => Walkable.Contains(c);

    private List<Aabb>? _blockers;

    // Slots still attached (null = all); BuildBlockers skips modules outside it.
    private readonly HashSet<int>? _alive;

    private List<Aabb> BuildBlockers()
    {
        var blockers = new List<Aabb>();
        if (_ship == null || _core == null) return blockers;
        // Modules that hold a ladder cell get no blockers, so a climber is never stopped against
        // the shaft.
        var ladder = (_core.Links ?? Array.Empty<InteriorLink>()).SelectMany(l => new[] { l.Lower, l.Upper }).ToHashSet();
        foreach (var m in _ship.Modules.Values)
        {
            if (_alive != null && !_alive.Contains(m.Slot)) continue;
            if (!m.Definition.Walkable || m.Definition.Id == "corridor_ramp" || m.Cells.Any(ladder.Contains)) continue;
            var tf = ShipGeometry.ModuleTransform(m.Definition, m.Placed.Position, m.Rotation);
            foreach (var box in RoomColliders.Of(m.Definition.Id)) blockers.Add(tf * box);
            // Diagonal inner walls don't fit an Aabb: kept as a half-plane in module
            // space, applied only within the module's own cells.
            if (RoomColliders.DiagPlane(m.Definition.Id) is { } plane)
                _diags.Add((tf.AffineInverse(), m.Cells.ToHashSet(), plane));
        }
        return blockers;
    }

    public IReadOnlyList<Aabb> Blockers => _blockers ??= BuildBlockers();

    /// <summary>True when head-height blockers stop a feet move.</summary>
    public bool BlockedMove(Vector3 from, Vector3 to)
    {
        foreach (var b in Blockers)
        {
            // Only entering a box is blocked. A crewman already overlapping one can still move out
            // or along it.
            if (Touches(b, to) && !Touches(b, from)) return true; // entering the wall's band
        }
        foreach (var (inv, cells, plane) in _diags)
        {
            // A diagonal wall applies only while the target is in that module's own cells.
            if (!cells.Contains(CellOf(to + new Vector3(0, 0.3f, 0)))) continue;
            // Allow retreat inside; block only crossing to the plane or deeper.
            float t = (inv * to).Dot(RoomColliders.DiagNormal) - plane;
            if (t < 0.32f && (!cells.Contains(CellOf(from + new Vector3(0, 0.3f, 0)))
                              || t < (inv * from).Dot(RoomColliders.DiagNormal) - plane)) return true;
        }
        return false;
    }

    static bool Touches(Aabb b, Vector3 feet)
    {
        // A box counts only between 0.3 and 1.7 above the feet. With feet at Y=0, a box from 0.0
        // to 0.25 is ignored.
        if (feet.Y + 0.3f > b.End.Y || feet.Y + 1.8f - 0.1f < b.Position.Y) return false; // vertical band only
        float dx = feet.X - Mathf.Clamp(feet.X, b.Position.X, b.End.X), dz = feet.Z - Mathf.Clamp(feet.Z, b.Position.Z, b.End.Z);
        // This is a circle of radius 0.32, the motor's Radius, against the box footprint.
        return dx * dx + dz * dz < 0.32f * 0.32f;
    }
    /// <summary>Slots held shut. Connected() refuses to cross between two different slots
    /// when either of them is sealed.</summary>
    public Func<int, bool>? SlotSealed { get; set; }
    public bool SealedBetween(Int3 a, Int3 b)
    {
        var f = SlotSealed;
        // Sealing acts only across two different slots. Cells with no slot are never sealed apart.
        return f != null && _ship != null && _ship.TryGetSlotAt(a, out var sa) && _ship.TryGetSlotAt(b, out var sb)
               && sa != sb && (f(sa) || f(sb));
    }

    public bool Connected(Int3 from, Int3 to)
    {
        // A cell is connected to itself only when it is walkable.
        if (from == to) return Walkable.Contains(to);
        if (SealedBetween(from, to)) return false;
        if (!_links.TryGetValue(from, out var set)) return false;
        if (set.Contains(to)) return true;
        // Two steps through a shared neighbour count only as a horizontal corner diagonal.
        foreach (var cell in set)
        {
            if (cell == from || !_links.TryGetValue(cell, out var ns) || !ns.Contains(to)) continue;
            var d = to - from;
            // A two-step path passes only when the net offset is like (1,0,1). Straight two-cell
            // hops and vertical combinations are refused.
            if (Math.Abs(d.X) + Math.Abs(d.Y) + Math.Abs(d.Z) == 2 && d.Y == 0) return true; // corner diagonal only
        }
        return false;
    }

    /// <summary>Where a new crewman appears: a seat, else any floor cell. Null if there is neither.</summary>
    public Vector3? SpawnPoint(CrewStation? prefer = null)
    {
        // The first matching seat in build order wins. The 0.02 lift matches CrewMotor's Skin.
        foreach (var s in Seats)
            if (prefer == null || s.Station == prefer)
                return s.LocalPos + new Vector3(0, 0.02f, 0);
        // HashSet order is unspecified, so the fallback cell is arbitrary.
        foreach (var c in Walkable) return FloorPos(c) + new Vector3(0, 0.02f, 0);
        return null;
    }

    /// <summary>Nearest seat within reach whose cell is the crewman's own or connected to it.</summary>
    public InteriorSeat? SeatNear(Vector3 local, float maxDist = 1.8f)
    {
        InteriorSeat? best = null;
        float bd = maxDist;
        foreach (var s in Seats)
        {
            var here = CellOf(local + new Vector3(0, 0.3f, 0));
            if (s.Cell != here && !Connected(here, s.Cell)) continue;
            // A seat exactly maxDist away is not chosen.
            float d = s.LocalPos.DistanceTo(local);
            if (d < bd) { bd = d; best = s; }
        }
        return best;
    }

    public bool NearEntry(Vector3 local) => Entries.Contains(CellOf(local + new Vector3(0, 0.3f, 0)));
}
