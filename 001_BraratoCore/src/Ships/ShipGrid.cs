using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>Placed modules resolved against the catalog: cell occupancy, attachments and validation.</summary>
public sealed class ShipGrid
{
    /// <summary>
    /// A contested cell stays with the lowest slot, because modules are placed in slot order. The
    /// later module still keeps that cell in its own Cells list.
    /// </summary>
    private readonly Dictionary<Int3, int> _cellToSlot = new();
    private readonly Dictionary<int, PlacedModuleInfo> _modules = new();
    private readonly Dictionary<int, HashSet<int>> _attached = new();

    public ShipGrid(Blueprint blueprint, ModuleCatalog catalog)
        : this(blueprint.Modules, catalog, blueprint.Joins, blueprint.FaceOverrides)
    {
        WindowOverrides = blueprint.Windows ?? new List<WindowOverride>();
    }

    public IReadOnlyList<WindowOverride> WindowOverrides { get; private set; } = [];

    public ShipGrid(IEnumerable<PlacedModule> modules, ModuleCatalog catalog,
                    IReadOnlyList<RoomJoin>? joins = null, IReadOnlyList<FaceOverride>? faceOverrides = null)
    {
        Catalog = catalog;
        Joins = joins ?? Array.Empty<RoomJoin>();
        FaceOverrides = faceOverrides ?? Array.Empty<FaceOverride>();
        // Slot order makes duplicate, overlap and cell-owner resolution independent of the order
        // of the input.
        foreach (var pm in modules.OrderBy(m => m.Slot))
        {
            if (_modules.ContainsKey(pm.Slot)) { DuplicateSlots.Add(pm.Slot); continue; }     // first wins, deterministic
            if (!catalog.TryGet(pm.ModuleId, out var def)) { UnknownModules.Add(pm); continue; }
            if (!GridRotation.IsValid(pm.Rotation)) { InvalidRotations.Add(pm); continue; }
            var info = Resolve(pm, def);
            _modules[pm.Slot] = info;
            foreach (var cell in info.Cells)
            {
                // Recorded as (owner, newcomer, cell). The newcomer is still placed, but it owns
                // no map entry for this cell.
                if (_cellToSlot.TryGetValue(cell, out var other)) Overlaps.Add((other, pm.Slot, cell));
                else _cellToSlot[cell] = pm.Slot;
            }
        }
        // Runs only after every module is placed, so edges see the final cell owners.
        BuildAdjacency();
    }

    public ModuleCatalog Catalog { get; }
    public IReadOnlyList<RoomJoin> Joins { get; }
    public IReadOnlyList<FaceOverride> FaceOverrides { get; }
    /// <summary>
    /// Built on first use because it takes this grid. Horizontal walk links ask it for face modes.
    /// </summary>
    private ShipRooms? _rooms;
    /// <summary>Pressurisation topology: connected volumes separated by walls and doors/hatches ship-wide.</summary>
    public ShipRooms Rooms => _rooms ??= new ShipRooms(this, Joins, FaceOverrides);
    public IReadOnlyDictionary<int, PlacedModuleInfo> Modules => _modules;
    public List<(int A, int B, Int3 Cell)> Overlaps { get; } = new();          // design validation, never rewrites
    public List<PlacedModule> UnknownModules { get; } = new();
    public List<PlacedModule> InvalidRotations { get; } = new();
    public List<int> DuplicateSlots { get; } = new();

    public bool TryGetSlotAt(Int3 cell, out int slot) => _cellToSlot.TryGetValue(cell, out slot);
    public bool IsOccupied(Int3 cell) => _cellToSlot.ContainsKey(cell);
    public bool IsFree(Int3 cell) => !IsOccupied(cell);

    /// <summary>
    /// Returns the live set, or one shared empty set for slots without edges. The shared set must
    /// never be modified.
    /// </summary>
    public IReadOnlySet<int> AttachedTo(int slot) => _attached.TryGetValue(slot, out var s) ? s : EmptySet;

    // lazily built on first movement query — the grid is immutable after construction.
    private Dictionary<int, HashSet<int>>? _walkLinks;

    /// <summary>Walk graph: attached walkable modules whose shared face can be crossed.</summary>
    private Dictionary<int, HashSet<int>> BuildWalkLinks()
    {
        var g = new Dictionary<int, HashSet<int>>();
        // Mirrors the cross-module checks in ShipInterior.Neighbors, at module level. Cells that
        // went to another slot in an overlap are skipped.
        foreach (var (slot, m) in _modules)
            foreach (var cell in m.Cells)
            {
                if (_cellToSlot[cell] != slot) continue;       // anchor cell only
                foreach (var d in Directions.All)
                {
                    // Neighbouring cells inside the same module are not edges.
                    if (!_cellToSlot.TryGetValue(cell + Directions.ToInt3(d), out var other) || other == slot) continue;
                    var om = _modules[other];
                    if (!m.InteriorWalkable || !om.InteriorWalkable) continue;
                    if ((m.Faces & Directions.ToMask(d)) == 0) continue;
                    if ((om.Faces & Directions.ToMask(Directions.Opposite(d))) == 0) continue;
                    // Vertical crossings need passages, hatches and a ladder; horizontal ones an open face or a door.
                    var crossable = d is Direction.NegY or Direction.PosY
                        ? PassageAllowed(m, cell, om, d) && HatchAllowed(m, om, d) && VerticalAllowed(m, om, d)
                        : Rooms.Face(cell, d) is FaceMode.Open or FaceMode.Door;
                    if (crossable) Link(g, slot, other);
                }
            }
        return g;
    }

    /// <summary>Vertical movement needs a ladder on at least one side. Horizontal movement never asks this.</summary>
    public static bool VerticalAllowed(PlacedModuleInfo from, PlacedModuleInfo to, Direction d) =>
        d is not (Direction.NegY or Direction.PosY) || from.Definition.HasTag("ladder") || to.Definition.HasTag("ladder");

    /// <summary>Both modules need a passage on the shared face.</summary>
    public static bool PassageAllowed(PlacedModuleInfo from, Int3 cell, PlacedModuleInfo to, Direction d) =>
        from.PassageAt(cell, d) && to.PassageAt(cell + Directions.ToInt3(d), Directions.Opposite(d));

    /// <summary>Vertical-only explicit hatches. A face not marked as hatchless is open.</summary>
    public static bool HatchAllowed(PlacedModuleInfo from, PlacedModuleInfo to, Direction d) =>
        d is not (Direction.NegY or Direction.PosY) ||
        ((from.NoHatchFaces & Directions.ToMask(d)) == 0 && (to.NoHatchFaces & Directions.ToMask(Directions.Opposite(d))) == 0);

    /// <summary>
    /// Undirected and idempotent: both sides get the edge, and repeats found from other shared
    /// cells fold into the sets.
    /// </summary>
    private static void Link(Dictionary<int, HashSet<int>> g, int a, int b)
    {
        if (!g.TryGetValue(a, out var sa)) g[a] = sa = new HashSet<int>();
        if (!g.TryGetValue(b, out var sb)) g[b] = sb = new HashSet<int>();
        sa.Add(b); sb.Add(a);
    }

    private static readonly HashSet<int> EmptySet = new();

    /// <summary>Connected groups of the given slots over the attach graph, each sorted.</summary>
    public List<List<int>> Components(IEnumerable<int> slots)
    {
        // Edges to slots outside this set are not followed. Two slots joined only through an
        // excluded one end up in separate groups, and empty input gives no groups.
        var set = new HashSet<int>(slots);
        var seen = new HashSet<int>();
        var groups = new List<List<int>>();
        // Sorted starts order the group list by each group's smallest slot.
        foreach (var start in set.OrderBy(s => s))
        {
            if (!seen.Add(start)) continue;
            var group = new List<int>();
            var q = new Queue<int>(); q.Enqueue(start);
            while (q.Count > 0)
            {
                var s = q.Dequeue(); group.Add(s);
                foreach (var n in AttachedTo(s)) if (set.Contains(n) && seen.Add(n)) q.Enqueue(n);
            }
            group.Sort();
            groups.Add(group);
        }
        return groups;
    }

    /// <summary>Slots reachable from <paramref name="start"/> over walk links, optionally limited to <paramref name="allowed"/>.</summary>
    public HashSet<int> WalkableRegion(int start, IReadOnlySet<int>? allowed = null)
    {
        // The start is always included, even when it lies outside allowed or has no links.
        var seen = new HashSet<int> { start };
        var q = new Queue<int>(); q.Enqueue(start);
        while (q.Count > 0)
            foreach (var n in WalkLinks(q.Dequeue()))
                if ((allowed == null || allowed.Contains(n)) && seen.Add(n)) q.Enqueue(n);
        return seen;
    }

    /// <summary>Walk-graph neighbours of a slot.</summary>
    public IReadOnlySet<int> WalkLinks(int slot) =>
        (_walkLinks ??= BuildWalkLinks()).TryGetValue(slot, out var s) ? s : EmptySet;

    /// <summary>One module's world placement: its rotated cells and rotated face masks.</summary>
    public static PlacedModuleInfo Resolve(PlacedModule pm, ModuleDefinition def)
    {
        var rot = pm.Rotation;
        // shift so the rotated cells start at the placed position
        var e = GridRotation.Rotate(rot, def.Size - Int3.One);
        var ee = Int3.Min(e, Int3.Zero);
        var cells = new List<Int3>(def.Size.Volume);
        for (int x = 0; x < def.Size.X; x++)
            for (int y = 0; y < def.Size.Y; y++)
                for (int z = 0; z < def.Size.Z; z++)
                    cells.Add(pm.Position + GridRotation.Rotate(rot, new Int3(x, y, z)) - ee);
        return new PlacedModuleInfo
        {
            Placed = pm,
            Definition = def,
            Min = pm.Position,
            Cells = cells,
            RotatedSize = GridRotation.Rotate(rot, def.Size).Abs(),
            Faces = GridRotation.RotateMask(rot, def.AttachFaces),
            NoHatchFaces = GridRotation.RotateMask(rot, def.NoHatchFaces),
            PassageFaces = GridRotation.RotateMask(rot, def.EffectivePassageFaces),
            OpenFaces = GridRotation.RotateMask(rot, def.EffectiveOpenFaces),
            HangarDoorFace = GridRotation.RotateMask(rot, def.HangarDoorFace),
        };
    }

    /// <summary>Attach edges: adjacent cells of two modules whose facing faces are both attachable.</summary>
    private void BuildAdjacency()
    {
        foreach (var info in _modules.Values)
            foreach (var cell in info.Cells)
            {
                if (_cellToSlot[cell] != info.Slot) continue;   // anchor cell only
                foreach (var d in Directions.All)
                {
                    if (!_cellToSlot.TryGetValue(cell + Directions.ToInt3(d), out var other) || other == info.Slot) continue;
                    var o = _modules[other];
                    if ((info.Faces & Directions.ToMask(d)) == 0) continue;
                    if ((o.Faces & Directions.ToMask(Directions.Opposite(d))) == 0) continue;
                    Link(_attached, info.Slot, other);
                }
            }
    }
}
