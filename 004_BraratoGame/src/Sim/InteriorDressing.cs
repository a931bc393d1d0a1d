using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>
/// Interior dressing: the pieces that furnish a ship's interior (ladders and their hatches,
/// stairs, lamps, window infills, blueprint props).  <see cref="Generate"/> works out the
/// plan from the interior link graph; the node builds one MeshInstance3D per piece, grouped
/// into chunks that are only rebuilt when their pieces change.
/// </summary>
public partial class InteriorDressing : Node3D
{
    /// <summary>At most this many real lights per room.</summary>
    public const int MaxLightsPerRoom = 3;

    public readonly record struct Piece(string Name, Transform3D Xform, Int3 Cell);

    public readonly record struct Light(int Room, Vector3 Position);

    public sealed class Plan
    {
        public List<Piece> Pieces { get; } = new();
        public List<Light> Lights { get; } = new();
        public List<Int3> Hides { get; } = new();
        public int Fixtures;
        public int Ladders, Stairs, Hatches, OwnShafts;
        public int Windows, WindowsWithoutInfill;

        /// <summary>A hash of the pieces and lights that does not depend on their order.</summary>
        public ulong Hash()
        {
            var keys = Pieces.Select(Key).Concat(Lights.Select(l => $"L{l.Room}:{R(l.Position)}")).ToList();
            keys.Sort(StringComparer.Ordinal);
            return Fnv(string.Join("|", keys));
        }
    }

    static string R(Vector3 v) => $"{MathF.Round(v.X, 2)},{MathF.Round(v.Y, 2)},{MathF.Round(v.Z, 2)}";

    static string Key(Piece p) =>
        $"{p.Name}@{p.Cell.X},{p.Cell.Y},{p.Cell.Z}:{R(p.Xform.Origin)}:{R(p.Xform.Basis.Z)}";

    static ulong Fnv(string s)
    {
        ulong h = 14695981039346656037UL;
        foreach (var ch in s) { h ^= ch; h *= 1099511628211UL; }
        return h;
    }

    static Basis Facing(Direction d)
    {
        var f = ShipGeometry.V(Directions.ToVector3(d));
        // The piece's -Z points along the facing.
        return new Basis(Vector3.Up, MathF.Atan2(-f.X, -f.Z));
    }

    /// <summary>
    /// The dressing plan of <paramref name="bp"/>: a ladder and its hatch per ladder link between
    /// two modules, a stair per stair link, nothing for links through a ladder module (the shaft
    /// is its own), a lamp per module with lamps <paramref name="fixtures"/> adds, window infills
    /// and the blueprint's props.  <paramref name="alive"/> lists the slots still standing (null:
    /// all).
    /// </summary>
    public static Plan Generate(Blueprint bp, ModuleCatalog modules, IEnumerable<int>? alive,
        Func<string, Vector3[]> fixtures, ShipGrid? shipGrid = null)
    {
        var aliveSet = alive?.ToHashSet();
        var grid = shipGrid ?? new ShipGrid(bp, modules);
        var interior = new ShipInterior(grid, aliveSet);
        var c = modules.CellSize;
        var plan = new Plan();
        float Mid(Int3 cell) => (cell.Y + 0.5f) * c;

        foreach (var l in interior.Links.OrderBy(l => (l.Lower.Y, l.Lower.X, l.Lower.Z, l.Upper.Y, l.Upper.X, l.Upper.Z)))
        {
            if (!grid.TryGetSlotAt(l.Lower, out var a) || !grid.TryGetSlotAt(l.Upper, out var b) || a == b) continue;
            if (grid.Modules[a].Definition.HasTag("ladder") || grid.Modules[b].Definition.HasTag("ladder"))
            {
                plan.OwnShafts++;
                continue;
            }
            var basis = Facing(l.Facing);
            if (l.Kind == InteriorLinkKind.Ladder)
            {
                // The ladder's hinge, 0.25 along its local +Z, stands on the link's entry.
                var hinge = basis * new Vector3(0, 0, 0.25f);
                var origin = new Vector3(l.Entry.X - hinge.X, Mid(l.Lower), l.Entry.Z - hinge.Z);
                plan.Pieces.Add(new Piece("int_ladder", new Transform3D(basis, origin), l.Lower));
                plan.Pieces.Add(new Piece("int_hatch", new Transform3D(basis, InteriorGrid.CellCenter(l.Upper) with { Y = Mid(l.Upper) }), l.Upper));
                plan.Hides.Add(l.Upper);
                plan.Ladders++;
                plan.Hatches++;
            }
            else
            {
                // The stair tops out 1.4 up and 2.4 ahead of its origin, on the link's exit.
                var top = basis * new Vector3(0, 0, -2.4f);
                var origin = new Vector3(l.Exit.X - top.X, Mid(l.Lower), l.Exit.Z - top.Z);
                plan.Pieces.Add(new Piece("int_stair", new Transform3D(basis, origin), l.Lower));
                plan.Stairs++;
            }
        }

        var walk = interior.WalkableCells().ToHashSet();
        var perRoom = new Dictionary<int, int>();
        var inner = new InteriorGrid(grid, aliveSet);
        foreach (var slot in grid.Modules.Keys.OrderBy(s => grid.Modules[s].Min.Y).ThenBy(s => grid.Modules[s].Min.X).ThenBy(s => grid.Modules[s].Min.Z))
        {
            if (aliveSet != null && !aliveSet.Contains(slot)) continue;
            var mod = grid.Modules[slot];
            var cells = mod.Cells.Where(walk.Contains).OrderBy(x => (x.Y, x.X, x.Z)).ToList();
            if (cells.Count == 0) continue;
            var lamp = cells[0];
            plan.Pieces.Add(new Piece("int_light", new Transform3D(Basis.Identity, InteriorGrid.CellCenter(lamp) with { Y = Mid(lamp) }), lamp));
            var lamps = new List<Vector3> { InteriorGrid.CellCenter(lamp) with { Y = (lamp.Y + 0.9f) * c } };
            lamps.AddRange(fixtures(mod.Definition.Id));
            plan.Fixtures += lamps.Count;
            var room = lamp.Y;
            foreach (var at in lamps)
            {
                perRoom.TryGetValue(room, out var n);
                if (n >= MaxLightsPerRoom) break;
                perRoom[room] = n + 1;
                plan.Lights.Add(new Light(room, at));
            }
            foreach (var cell in cells)
                foreach (var d in new[] { Direction.PosX, Direction.NegX, Direction.PosZ, Direction.NegZ })
                {
                    var dir = d.ToInt3();
                    if (grid.IsOccupied(cell + dir) || !inner.IsWindow(cell, dir)) continue;
                    var centre = InteriorGrid.CellCenter(cell) + ShipGeometry.V(Directions.ToVector3(d)) * (c * 0.5f);
                    plan.Pieces.Add(new Piece("interior_window", new Transform3D(Facing(d), centre with { Y = cell.Y * c }), cell));
                    plan.Windows++;
                    if (!WindowInfillAt(mod, cell, d, c)) plan.WindowsWithoutInfill++;
                }
        }

        InteriorProps.AddTo(plan, bp, grid, aliveSet!, c);
        return plan;
    }

    /// <summary>Whether the module's interior fills a window recess on this face of the cell.</summary>
    public static bool WindowInfillAt(PlacedModuleInfo mod, Int3 cell, Direction dir, float c)
        => c > 0 && dir is not Direction.PosY and not Direction.NegY && mod.Cells.Contains(cell)
           && RoomDecor.DefaultWindowRooms.Contains(mod.Definition.Id);

    static readonly Dictionary<string, StandardMaterial3D> Materials = new();

    static StandardMaterial3D MaterialOf(string name)
    {
        if (Materials.TryGetValue(name, out var m)) return m;
        var colour = name switch
        {
            "int_ladder" or "int_stair" => new Color(0.55f, 0.56f, 0.58f),
            "int_hatch" => new Color(0.35f, 0.37f, 0.40f),
            "int_light" => new Color(1f, 0.9f, 0.75f),
            "interior_window" => new Color(0.6f, 0.75f, 0.9f, 0.4f),
            _ => new Color(0.5f, 0.45f, 0.4f),
        };
        return Materials[name] = new StandardMaterial3D { AlbedoColor = colour, ResourceName = "INT_" + name };
    }

    /// <summary>The material name used for pieces called <paramref name="name"/>, "" before any was built.</summary>
    public static string DebugMaterialOf(string name) => Materials.TryGetValue(name, out var m) ? m.ResourceName : "";

    static Mesh MeshOf(string name) => name switch
    {
        "int_ladder" => new BoxMesh { Size = new Vector3(0.6f, 2.5f, 0.1f) },
        "int_stair" => new BoxMesh { Size = new Vector3(1f, 0.2f, 2.4f) },
        "int_hatch" => new BoxMesh { Size = new Vector3(1f, 0.1f, 1f) },
        "int_light" => new BoxMesh { Size = new Vector3(0.4f, 0.05f, 0.4f) },
        "interior_window" => new BoxMesh { Size = new Vector3(1.2f, 0.9f, 0.05f) },
        _ => new BoxMesh { Size = new Vector3(0.5f, 0.5f, 0.5f) },
    };

    readonly Dictionary<(int X, int Y, int Z), (ulong Hash, Node3D Node)> _chunks = new();

    public Plan? Last { get; private set; }
    public int ChunksRebuilt { get; private set; }
    public int ChunkCount => _chunks.Count;
    public int RealLights { get; private set; }
    /// <summary>Per-cell floor and ceiling nodes the last build hid to open its shafts.</summary>
    public int HiddenNodes { get; private set; }
    /// <summary>Floor and ceiling meshes wider than a cell that the last build opened with an
    /// <c>interior_holes</c> rectangle instead, having no per-cell node to hide.</summary>
    public int MaskedMeshes { get; private set; }

    static (int, int, int) ChunkOf(Int3 cell) => (cell.X >> 2, cell.Y, cell.Z >> 2);

    /// <summary>Builds the plan of <paramref name="bp"/> and rebuilds only the chunks whose pieces changed.</summary>
    public void Build(Blueprint bp, ModuleCatalog cat, IEnumerable<int>? alive = null)
    {
        var plan = Generate(bp, cat, alive, _ => Array.Empty<Vector3>());
        Last = plan;
        ChunksRebuilt = 0;
        var groups = plan.Pieces.GroupBy(p => ChunkOf(p.Cell)).ToDictionary(g => g.Key, g => g.ToList());
        foreach (var key in _chunks.Keys.Where(k => !groups.ContainsKey(k)).ToList())
        {
            RemoveChild(_chunks[key].Node);
            _chunks[key].Node.QueueFree();
            _chunks.Remove(key);
            ChunksRebuilt++;
        }
        foreach (var (key, pieces) in groups)
        {
            var hash = Fnv(string.Join("|", pieces.Select(Key).OrderBy(k => k, StringComparer.Ordinal)));
            if (_chunks.TryGetValue(key, out var old))
            {
                if (old.Hash == hash) continue;
                RemoveChild(old.Node);
                old.Node.QueueFree();
            }
            var node = new Node3D { Name = $"Chunk_{key.Item1}_{key.Item2}_{key.Item3}" };
            foreach (var p in pieces)
                node.AddChild(new MeshInstance3D { Name = p.Name, Mesh = MeshOf(p.Name), MaterialOverride = MaterialOf(p.Name), Transform = p.Xform });
            AddChild(node);
            _chunks[key] = (hash, node);
            ChunksRebuilt++;
        }

        foreach (var l in GetChildren().OfType<OmniLight3D>().ToList()) { RemoveChild(l); l.QueueFree(); }
        foreach (var l in plan.Lights)
            AddChild(new OmniLight3D { Position = l.Position, OmniRange = 6f, LightEnergy = 1f, LightColor = new Color(1f, 0.9f, 0.8f) });
        RealLights = plan.Lights.Count;
        OpenShafts(plan, bp, cat);
    }

    /// <summary>
    /// Opens each hatch's shaft in the parent ship's slot interiors: the floor over the hatch cell
    /// and the ceiling under it. A floor or ceiling node no wider than the cell is hidden; a wider
    /// one gets the cell's rectangle (min X, min Z, max X, max Z in its own space) added to its
    /// <c>interior_holes</c>.
    /// </summary>
    void OpenShafts(Plan plan, Blueprint bp, ModuleCatalog cat)
    {
        HiddenNodes = 0;
        MaskedMeshes = 0;
        // The ship's visual holds one root per slot, named S{slot}, beside this node.
        if (GetParent() is not Node3D visual || plan.Hides.Count == 0) return;
        var grid = new ShipGrid(bp, cat);
        var c = cat.CellSize;
        var toVisual = visual.GlobalTransform.AffineInverse();
        foreach (var up in plan.Hides)
            foreach (var (cell, part) in new[] { (up, "Floor"), (up - new Int3(0, 1, 0), "Ceiling") })
            {
                if (!grid.TryGetSlotAt(cell, out var slot) || visual.GetNodeOrNull<Node3D>($"S{slot}") is not { } node) continue;
                if (node.FindChild("Interior", true, false) is not Node3D interior
                    || interior.GetNodeOrNull<Node3D>(part) is not { } layer) continue;
                float x0 = cell.X * c, x1 = x0 + c, z0 = cell.Z * c, z1 = z0 + c;
                var meshes = layer.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>()
                    .Prepend(layer as MeshInstance3D).OfType<MeshInstance3D>().ToList();
                foreach (var mesh in meshes)
                {
                    if (mesh.Mesh is null || !mesh.Visible) continue;
                    var toMesh = toVisual * mesh.GlobalTransform;
                    var box = toMesh * mesh.Mesh.GetAabb();
                    // Not over this cell at all.
                    if (box.End.X <= x0 || box.Position.X >= x1 || box.End.Z <= z0 || box.Position.Z >= z1) continue;
                    if (box.Position.X >= x0 - 0.05f && box.End.X <= x1 + 0.05f && box.Position.Z >= z0 - 0.05f && box.End.Z <= z1 + 0.05f)
                    {
                        mesh.Visible = false;
                        HiddenNodes++;
                        continue;
                    }
                    var inv = toMesh.AffineInverse();
                    Vector3 a = inv * new Vector3(x0, box.Position.Y, z0), b = inv * new Vector3(x1, box.Position.Y, z1);
                    var holes = mesh.HasMeta("interior_holes") ? mesh.GetMeta("interior_holes").AsGodotArray() : new Godot.Collections.Array();
                    holes.Add(new Vector4(Mathf.Min(a.X, b.X), Mathf.Min(a.Z, b.Z), Mathf.Max(a.X, b.X), Mathf.Max(a.Z, b.Z)));
                    mesh.SetMeta("interior_holes", holes);
                    MaskedMeshes++;
                }
            }
    }
}
