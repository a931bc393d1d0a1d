/*
 * Checks that door openings line up between the simulation and the rendered ship in two passes.
 * Slots compares each walkable module's Core passages on its outer side faces with the DOOR_
 * markers in its glb scene. Run then builds test blueprints and renders each one as a ShipVisual,
 * both unmerged and merged. After hiding door infills, it casts short segments through every
 * passable face between two modules against all visible triangles. Both passes report to the
 * TestRunner, and Run must be awaited because it waits frames for merging and freeing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Checks that Core door passages on module side faces match the DOOR_ slots of the room models,
/// and that no visible geometry blocks a passable face between two modules in the built ship
/// visual. Cases are crew quarters placements, a bridge layout, a stale door override, every
/// shipped blueprint and the owner fixtures on disk.
/// </summary>
public static class DoorVisualTests
{
    /// <summary>
    /// One rotation per horizontal heading, all with PlusY as up, so the crew quarters cases cover
    /// all four yaws.
    /// </summary>
    static readonly byte[] Yaws = new Direction[] { Direction.MinusZ, Direction.PlusX, Direction.PlusZ, Direction.MinusX }
        .Select(f => GridRotation.FromForwardUp(f, Direction.PlusY)).ToArray();

    /// <summary>
    /// Core passages on module-local side faces versus the DOOR_ slots of the room model. A Core
    /// door without a model slot fails; a model slot that Core does not use is only reported.
    /// </summary>
    static void Slots(TestRunner t)
    {
        int faces = 0, coreOnly = 0, modelOnly = 0;
        List<string> missing = new();
        List<string> stale = new();
        // Length of one grid cell in model units, used to turn marker positions into cell indices.
        const float u = 2.5f;
        foreach (var module in GameData.Modules.All.Where(m => m.Walkable).OrderBy(m => m.Id))
        {
            var path = "res://assets/modules/" + GameAssets.VisualIdOf(module.Id) + ".glb";
            if (!ResourceLoader.Exists(path)) continue;
            // A module whose scene is missing or whose root is not a Node3D is skipped silently
            // and contributes no faces.
            if (GD.Load<PackedScene>(path)?.Instantiate() is not Node3D m) continue;
            var model = new HashSet<(Int3 cell, Direction face)>();
            foreach (var mk in m.FindChildren("DOOR_*", recursive: true, owned: false).OfType<Node3D>())
            {
                // Marker names are read as DOOR_<Direction>…; names whose second token does not
                // parse, and floor or ceiling markers, are ignored.
                var p = mk.Name.ToString().Split('_');
                if (p.Length < 2 || !System.Enum.TryParse(p[1], out Direction side)
                    || side is Direction.PlusY or Direction.MinusY) continue;
                // The instance is never added to the tree, so the position is built from local
                // transforms relative to the model root.
                var bp = Accumulated(mk, m).Origin;
                var partOf = Directions.ToInt3(side).ToVector3();
                // The marker is pulled back from the face it sits on and raised slightly, so a
                // marker lying exactly on a cell boundary or the floor falls inside the cell it
                // belongs to when floored.
                var local = bp - ShipGeometry.V(partOf) * 0.3f + new Vector3(0f, 0.3f, 0f);
                // Adding half the module size moves the centred model into cell indices; with
                // Size.X = 2, local.X = -1.0 gives -0.4 + 1 = 0.6, cell 0, and local.X = 2.2 gives
                // 0.88 + 1 = 1.88, cell 1.
                var cell = new Int3(Mathf.FloorToInt(local.X / u + module.Size.X / 2f),
                                    Mathf.FloorToInt(local.Y / u + module.Size.Y / 2f),
                                    Mathf.FloorToInt(local.Z / u + module.Size.Z / 2f));
                model.Add((cell, side));
            }
            // The scene was only instantiated to read markers, so it is freed at once.
            m.Free();
            var place = new PlacedModule { Slot = 1, ModuleId = module.Id };
            // Default position and rotation keep resolved cells module-local, the same frame as
            // the marker cells.
            var resolved = ShipGrid.Resolve(place, module);
            foreach (var c in resolved.Cells)
            {
                foreach (Direction side in new[] { Direction.PlusX, Direction.MinusX, Direction.PlusZ, Direction.MinusZ })
                {
                    var n = c + Directions.ToInt3(side);
                    // Only faces on the module's outer boundary are compared; faces between two of
                    // its own cells are skipped.
                    if (resolved.Cells.Contains(n)) continue;
                    faces++;
                    bool open = resolved.PassageAt(c, side);
                    bool visible = model.Contains((c, side));
                    // A Core door with no model slot is a failure; a model slot with no Core door
                    // is only listed.
                    if (open && !visible)
                    {
                        coreOnly++;
                        missing.Add($"{module.Id} {c} {side}");
                    }
                    else if (visible && !open)
                    {
                        modelOnly++;
                        stale.Add($"{module.Id} {c} {side}");
                    }
                }
            }
        }
        // Passes only if at least one face was checked and no Core-only doors exist; listings are
        // capped at 12 and 8 entries.
        t.Report("interior.door_slots", faces > 0 && coreOnly == 0,
            $"{faces} module-local side cell faces: Core allows a door where the room model has no DOOR slot: {coreOnly} [{string.Join(", ", missing.Take(12))}]; " +
            $"model slots Core does not use: {modelOnly} [{string.Join(", ", stale.Take(8))}{(stale.Count > 8 ? " …" : string.Empty)}]");
    }

    /// <summary>
    /// Composes local transforms from the node up to, but not including, root, with each parent
    /// applied on the left; if root is not an ancestor, the walk runs to the top of the tree.
    /// </summary>
    static Transform3D Accumulated(Node3D n, Node3D root)
    {
        var t = n.Transform;
        for (Node p = n.GetParent(); p is not null && p != root; p = p.GetParent())
        {
            if (p is Node3D node) t = node.Transform * t;
        }
        return t;
    }

    /// <summary>
    /// For each yaw and for the quarters' local +Z and +X sides turned into grid directions, this
    /// places a corridor_corner against each boundary cell of that side alone. When that side has
    /// more than one cell, it also adds a case with all of them at once.
    /// </summary>
    static IEnumerable<(string name, Blueprint bp)> CrewQuartersCases()
    {
        var cq = GameData.Modules.Get("crew_quarters");
        foreach (var yaw in Yaws)
        {
            var self = new PlacedModule { Slot = 1, ModuleId = cq.Id, Position = new Int3(0, 0, 0), Rotation = yaw };
            var cells = ShipGrid.Resolve(self, cq).Cells.ToHashSet();
            foreach (var local in new[] { Direction.PlusZ, Direction.PlusX })
            {
                Int3 dir = Directions.ToInt3(GridRotation.Rotate(yaw, local));
                // Face cells are the quarters' cells whose neighbour in dir lies outside the
                // module; sorting by X then Z keeps case names stable.
                var faceCells = cells.Where(c => !cells.Contains(c + dir)).OrderBy(c => c.X).ThenBy(c => c.Z).ToList();
                // Each face cell alone, then every face cell at once.
                for (int i = 0; i < faceCells.Count; i++)
                {
                    const int stressedSlot = 2;   // slot 1 = CQ
                    yield return ($"cq_r{yaw}_{local}_{i}", new Blueprint
                    {
                        Name = $"cq_r{yaw}_{local}_{i}",
                        Modules = new List<PlacedModule>
                        {
                            self,
                            new() { Slot = stressedSlot, ModuleId = "corridor_corner", Position = faceCells[i] + dir },
                        },
                    });
                }
                // The pair case gives the corners slots 2, 3, … in face-cell order.
                if (faceCells.Count > 1) yield return ($"cq_r{yaw}_{local}_pair", new Blueprint
                {
                    Name = $"cq_r{yaw}_{local}_pair",
                    Modules = new List<PlacedModule> { self }.Concat(faceCells.Select((c, i) =>
                        new PlacedModule { Slot = 2 + i, ModuleId = "corridor_corner", Position = c + dir })).ToList(),
                });
            }
        }
    }

    /// <summary>
    /// Collects every visible mesh triangle in the ShipVisual's own space, tagged with parent and
    /// node name, mesh type and transformed bounds for failure messages.
    /// </summary>
    static List<(Vector3 a, Vector3 b, Vector3 c, string name)> Triangles(ShipVisual v)
    {
        var tris = new List<(Vector3, Vector3, Vector3, string)>();
        var toRoot = v.GlobalTransform.AffineInverse();
        foreach (var mi in v.FindChildren("*", "MeshInstance3D", recursive: true, owned: false).OfType<MeshInstance3D>())
        {
            // Hidden meshes, including anything hidden before this call, are left out.
            if (!mi.IsVisibleInTree() || mi.Mesh is null) continue;
            var xf = toRoot * mi.GlobalTransform;
            var faces = mi.Mesh.GetFaces();
            var tag = $"{mi.GetParent()?.Name}/{mi.Name}[{mi.Mesh.GetType().Name} {xf * mi.Mesh.GetAabb()}]";
            // GetFaces is a flat vertex list, three per triangle; a trailing incomplete group is
            // ignored.
            for (int i = 0; i + 2 < faces.Length; i += 3)
                tris.Add((xf * faces[i], xf * faces[i + 1], xf * faces[i + 2], tag));
        }
        return tris;
    }

    /// <summary>Cheap prefilter: the point lies within 1.6 m of the triangle's bounding box.</summary>
    static bool NearTri(Vector3 a, Vector3 b, Vector3 c, Vector3 p)
    {
        // The box is widened by 1.6 on every axis before the containment test.
        var lo = a.Min(b).Min(c) - Vector3.One * 1.6f;
        var hi = a.Max(b).Max(c) + Vector3.One * 1.6f;
        return p.X >= lo.X && p.Y >= lo.Y && p.Z >= lo.Z && p.X <= hi.X && p.Y <= hi.Y && p.Z <= hi.Z;
    }

    /// <summary>
    /// Segment–triangle intersection in the Möller–Trumbore form: u and v are barycentric
    /// coordinates and s is the fraction along from→to. It returns the first triangle in list order
    /// that is crossed, not the nearest one, or null if none is crossed.
    /// </summary>
    static string FirstHit(List<(Vector3 a, Vector3 b, Vector3 c, string name)> tris, Vector3 from, Vector3 to)
    {
        var dir = to - from;
        foreach (var (a, b, c, name) in tris)
        {
            var e1 = b - a;
            var e2 = c - a;
            var pv = dir.Cross(e2);
            float det = e1.Dot(pv);
            // A near-zero determinant means the segment runs parallel to the triangle's plane, so
            // it cannot cross it.
            if (Mathf.Abs(det) < 1e-9f) continue;
            float inv = 1f / det;
            var t = from - a;
            float u = t.Dot(pv) * inv;
            if (u < 0f || u > 1f) continue;
            var qv = t.Cross(e1);
            float v = dir.Dot(qv) * inv;
            float s = e2.Dot(qv) * inv;
            // The sign of det is never checked, so triangles count from either side; limiting s to
            // [0, 1] keeps hits within the segment.
            if (v >= 0f && u + v <= 1f && s >= 0f && s <= 1f) return $"{name} at {from + dir * s}";
        }
        return null;
    }

    public static async Task Run(TestRunner t)
    {
        // The model slot check runs first and reports on its own, independent of the visual cases
        // below.
        Slots(t);

        // Crew quarters placements, a bridge layout, a stale door override, every shipped
        // blueprint and the owner fixtures on disk.
        var cases = new List<(string name, Blueprint bp)>();
        cases.AddRange(CrewQuartersCases());
        cases.Add(("bridge_sides", new Blueprint
        {
            Name = "bridge_sides",
            Modules = new List<PlacedModule>
            {
                new() { Slot = 1, ModuleId = "command_bridge", Position = new Int3(0, 0, 0) },
                new() { Slot = 2, ModuleId = "corridor", Position = new Int3(-1, 0, 0) },
                new() { Slot = 3, ModuleId = "corridor", Position = new Int3(-1, 0, 1) },
                new() { Slot = 4, ModuleId = "airlock", Position = new Int3(2, 0, 0) },
                new() { Slot = 5, ModuleId = "airlock", Position = new Int3(2, 0, 1) },
            },
        }));
        var staleDoor = new Blueprint
        {
            Name = "cq_stale_negx_door",
            Modules = new List<PlacedModule>
            {
                new() { Slot = 1, ModuleId = "crew_quarters", Position = new Int3(0, 0, 0) },
                new() { Slot = 2, ModuleId = "corridor_corner", Position = new Int3(-1, 0, 0) },
            },
        };
        // Marks the corner's +X face, the side toward the quarters at the origin, as a closed
        // door.
        staleDoor.FaceOverrides.Add(new FaceOverride(new Int3(-1, 0, 0), Direction.PlusX, FaceMode.DoorClosed));
        cases.Add((staleDoor.Name, staleDoor));
        cases.AddRange(GameData.Content.Blueprints.Values.Select(b => (b.Id, b.Blueprint)));
        string fixtures = ProjectSettings.GlobalizePath("res://tests/fixtures/owner");
        // The fixture folder is optional; files are sorted so cases run in a stable order.
        foreach (var c in Directory.Exists(fixtures)
                     ? Directory.GetFiles(fixtures, "*.json").Order().ToArray() : Array.Empty<string>())
            cases.Add((Path.GetFileNameWithoutExtension(c),
                       BraratoJson.Deserialize<Blueprint>(File.ReadAllText(c))!));

        int faces = 0, blocked = 0, visuals = 0;
        var failures = new List<string>();
        // Both presentations: the incremental builder and the merged static mesh used by raids.
        foreach (var (name, bp) in cases)
        {
            ShipGrid grid;
            // A grid that fails to build is recorded with ": grid " in its message, which makes
            // the final report fail.
            try { grid = new ShipGrid(bp, GameData.Modules); }
            catch (Exception e) { failures.Add($"{name}: grid {e.Message}"); continue; }
            var sim = new InteriorGrid(grid);
            // Returns -1 for cells outside every module.
            Func<Int3, int> slotAt = c => grid.TryGetSlotAt(c, out int s) ? s : -1;
            foreach (bool merged in new[] { false, true })
            {
                // The merge cache is cleared so each case's merged mesh is built from its own
                // blueprint.
                ShipVisual.ClearMergeCache();
                var v = new ShipVisual { Name = "DoorVisual", MergeStatic = merged, MergeSkipInterior = false, MergeAsync = false, SkinSync = true };
                t.AddChild(v);
                v.Build(bp, GameData.Modules);
                // In merged mode this waits up to 300 frames for MergedMesh and then checks
                // whatever geometry exists.
                for (int frames = 0; frames < 300 && merged && v.MergedMesh is null; frames++) await t.Frame();
                visuals++;
                var hide = new List<Node3D>();
                // Infills are hidden before collecting triangles, so anything hidden here is
                // skipped by the visibility check in Triangles.
                DoorInfills.HideAll(v, v, sim, slotAt, hide);
                var tris = Triangles(v);
                foreach (var passable in sim.Walkable)
                    foreach (var d in new[] { new Int3(1, 0, 0), new Int3(0, 0, 1) })
                    {
                        var nb = passable + d;
                        // Only connected faces between two walkable cells of different modules are
                        // tested.
                        if (!sim.IsWalkable(nb) || slotAt(passable) == slotAt(nb) || !sim.Connected(passable, nb)) continue;
                        faces++;
                        var axis = new Vector3(d.X, d.Y, d.Z);
                        // The face centre lies 1.25 along the axis from the floor position, half
                        // the 2.5 cell length.
                        var center = InteriorGrid.FloorPos(passable) + axis * 1.25f;
                        var across = Vector3.Up.Cross(axis).Normalized();
                        var mid = center + Vector3.Up * 1.05f;   // a door-shaped box at this face
                        // The prefilter keeps triangles near a point 1.05 up the door face.
                        var near = tris.Where(tr => NearTri(tr.a, tr.b, tr.c, mid)).ToList();
                        string hit = null;
                        foreach (float height in new[] { 0.3f, 1f, 1.8f })
                            foreach (float offset in new[] { -0.4f, 0f, 0.4f })
                            {
                                // Nine segments in a 3×3 pattern, at heights 0.3, 1 and 1.8 and
                                // sideways offsets of ±0.4, each running 0.45 before the face to
                                // 0.45 beyond it; ??= stops testing after the first hit.
                                var start = center + Vector3.Up * height + across * offset - axis * 0.45f;
                                hit ??= FirstHit(near, start, start + axis * 0.9f);
                            }
                        if (hit is null) continue;
                        blocked++;
                        // Every blocked face is counted, but detailed messages stop once ten
                        // failures exist.
                        if (failures.Count < 10)
                        {
                            // The room face mode is added for diagnosis, or "?" when the grid has
                            // no rooms.
                            string mode = sim.Rooms?.Face(passable, Directions.FromInt3(d)).ToString() ?? "?";
                            failures.Add($"{name}{(merged ? " merged" : string.Empty)} {grid.Modules[slotAt(passable)].Definition.Id}{passable}|{grid.Modules[slotAt(nb)].Definition.Id}{nb} {mode}: {hit}");
                        }
                    }
                // The visual is freed and one frame awaited before the next build.
                v.QueueFree();
                await t.Frame();
            }
        }

        // Passes only if faces were checked, none were blocked and every grid was built.
        t.Report("interior.door_visuals", faces > 0 && blocked == 0 && failures.All(f => !f.Contains(": grid ")),
            $"{faces} passable module faces in {visuals} ship visuals (builder unmerged + raid merged): {blocked} blocked by visible geometry; {string.Join(" | ", failures)}");
    }
}
