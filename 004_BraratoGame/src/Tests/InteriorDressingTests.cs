using System.IO;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Interior dressing checked against ShipInterior: the plan generated for the test
/// and fixture ships, the floors and ceilings of a built ShipVisual, and the
/// incremental rebuild of the dressing node.
/// </summary>
public static class InteriorDressingTests
{
    // The ladder GLB's two climb markers, read off the authored asset itself
    // (entry = LADDER_BOTTOM, exit = SHAFT_CENTER) rather than derived from the
    // placement the renderer uses - the same numbers out of two formulas can still
    // disagree, which is what this check exists to catch.
    private static readonly Dictionary<string, (Transform3D Entry, Transform3D Exit)?>
        LadderMarkers = new();

    /// <summary>A grid-built two-deck test ship: corridor string + ladder, an engineering console beside the ladder on the lower deck.</summary>
    public static Blueprint TwoDeck()
    {
        var bp = new Blueprint { Id = Guid.Parse("5d1f6a0e-2b7c-4c55-9a51-0d2c1e7b3a10"), Name = "two_deck" };
        foreach (var (id, x, y, z) in new[]
        {
            ("corridor", 0, 0, 0), ("corridor_ladder", 0, 0, 1),
            ("corridor", 0, 0, 2), ("corridor", 0, 0, 3),
            ("engineering_console", 1, 0, 1),
            ("corridor", 0, 1, 0), ("corridor", 0, 1, 1), ("corridor", 0, 1, 2)
        })
            bp.Add(id, new Int3(x, y, z));
        return bp;
    }

    /// <summary>Three decks of corridor, two cells wide and eight long, plus a detached
    /// one-cell shelf on the lower two decks.</summary>
    public static Blueprint ThreeDeckLong()
    {
        var bp = new Blueprint { Id = Guid.Parse("c3a1e5f0-7d2b-4e8c-9b61-2f0a4d6c8e13"), Name = "three_deck_long" };
        for (var y = 0; y <= 2; y++)
            for (var x = 0; x <= 1; x++)
                for (var z = 0; z <= 7; z++)
                    bp.Add("corridor", new Int3(x, y, z));
        // a shelf two cells past the decks' edge
        bp.Add("corridor", new Int3(4, 0, 3));
        bp.Add("corridor", new Int3(4, 1, 3));
        return bp;
    }

    public static int Components(ShipInterior interior, IEnumerable<InteriorLink> links)
    {
        var walk = new HashSet<Int3>(interior.WalkableCells());
        var adj = walk.ToDictionary(c => c, c =>
            interior.Neighbors(c).Where(n => n.Y == c.Y).ToList());
        foreach (var l in links)
        {
            // Every link endpoint must be a walkable cell, otherwise this lookup throws. Cells on
            // different decks are joined only through links, because neighbours are filtered to
            // the same Y.
            adj[l.Lower].Add(l.Upper);
            adj[l.Upper].Add(l.Lower);
        }
        var seen = new HashSet<Int3>();
        var comps = 0;
        // Visiting cells in a fixed order keeps the walk deterministic. The component count does
        // not depend on it.
        foreach (var c0 in walk.OrderBy(c => c.Y).ThenBy(c => c.X).ThenBy(c => c.Z))
        {
            if (!seen.Add(c0)) continue;
            comps++;
            var q = new Queue<Int3>([c0]);
            while (q.Count > 0)
                foreach (var n in adj[q.Dequeue()])
                    if (seen.Add(n)) q.Enqueue(n);
        }
        return comps;
    }

    /// <summary>Is `l` served by a corridor_ladder module whose own ladder (the
    /// LADDER_BOTTOM and SHAFT_CENTER markers in its visual) stands on the link's entry
    /// or exit line, pointing along the link's facing?</summary>
    private static bool OwnLadderOnClimbLine(ShipGrid grid, InteriorLink l)
    {
        // The lower cell is matched against the entry and the upper cell against the exit. The
        // first corridor_ladder cell found decides the result, and the other cell is not tried.
        foreach (var (cell, awayFrom) in new[] { (l.Lower, l.Entry), (l.Upper, l.Exit) })
        {
            if (!grid.TryGetSlotAt(cell, out var at) || grid.Modules[at].Definition.Id != "corridor_ladder")
                continue;
            var mod = grid.Modules[at].Definition;
            // The cache keeps a null for a visual without both markers, so each module's scene is
            // loaded at most once and a marker-less ladder always fails.
            if (!LadderMarkers.TryGetValue(mod.Id, out var m))
            {
                var scene = GameAssets.ModuleVisual(mod.Id, ShipGeometry.Extents(mod), mod.Category.ToString());
                var bottom = scene.FindChild("LADDER_BOTTOM", recursive: true, owned: false) as Node3D;
                var axis = scene.FindChild("SHAFT_CENTER", recursive: true, owned: false) as Node3D;
                m = bottom is null || axis is null
                    ? null
                    : (ShipVisual.RelativeTo(bottom, scene), ShipVisual.RelativeTo(axis, scene));
                // The scene is instanced only to read the two markers, so it is freed at once. The
                // markers are kept relative to its root.
                scene.Free();
                LadderMarkers[mod.Id] = m;
            }
            if (m is not (var entry, var exit)) return false;
            var placed = ShipGeometry.ModuleTransform(mod, grid.Modules[at].Placed.Position, grid.Modules[at].Placed.Rotation);
            var climb = placed * entry.Origin;
            // Horizontal pull from the SHAFT_CENTER marker towards LADDER_BOTTOM; a dot product
            // above 0.99 allows about 8 degrees between it and the link's facing.
            var pull = (climb - placed * exit.Origin) with { Y = 0 };
            var up = new Vector3(Directions.ToInt3(l.Facing).X, 0, Directions.ToInt3(l.Facing).Z);
            if (new Vector2(climb.X - awayFrom.X, climb.Z - awayFrom.Z).Length() < 0.01f)
                return pull.Normalized().Dot(up) > 0.99f;
            return false;
        }
        return false;
    }

    /// <summary>The checks shared between the fixture and the built ship. `alive` lists
    /// the module slots still standing (null: all of them), for the incremental rebuild.</summary>
    private static (bool Pass, string Report) Check(Blueprint bp, IEnumerable<int>? alive = null)
    {
        var grid = new ShipGrid(bp.Modules, GameData.Modules);
        var interior = new ShipInterior(grid, alive);
        var walk = new HashSet<Int3>(interior.WalkableCells());
        var plan = InteriorDressing.Generate(bp, GameData.Modules, alive, _ => []);

        // the links that do not stay within a single module, and the doorways between
        // neighbouring cells of different modules
        var links = interior.Links.Where(l =>
            !grid.TryGetSlotAt(l.Lower, out var a) || !grid.TryGetSlotAt(l.Upper, out var b) || a != b).ToList();
        // Only the +X and +Z neighbours are tried, so each doorway is counted once. The total only
        // feeds the report.
        var hinges = walk.Sum(c => new[] { new Int3(1, 0, 0), new Int3(0, 0, 1) }
            .Count(d => walk.Contains(c + d)
                       && grid.TryGetSlotAt(c, out var here) && grid.TryGetSlotAt(c + d, out var there) && here != there
                       && interior.Neighbors(c).Contains(c + d)));

        // every piece stands on a walkable cell; real lights are capped per room and
        // never outnumber the fixtures
        var allInside = plan.Pieces.All(p => walk.Contains(p.Cell));
        // At most three real lights per room.
        var perRoom = plan.Lights.GroupBy(l => l.Room).All(g => g.Count() <= 3);
        var composed = plan.Fixtures >= plan.Lights.Count;

        // the same build, shipped modules in a different order
        var reordered = bp.Clone();
        // Reversing the slot order must leave the plan hash unchanged, so generation may not
        // depend on the module list's order.
        reordered.Modules = reordered.Modules.OrderByDescending(m => m.Slot).ToList();
        var reorderEq = plan.Hash() == InteriorDressing.Generate(reordered, GameData.Modules, alive, _ => []).Hash();

        // pieces other than windows and props sit at the middle of their cell's height
        var flush = plan.Pieces.Where(p => p.Name != "interior_window" && !InteriorProps.Is(p.Name))
            .All(p =>
            {
                // With a cell size of 3, a piece on deck 1 must have its origin at Y 4.5, within
                // 0.01.
                var offset = p.Xform.Origin.Y - (p.Cell.Y + 0.5f) * GameData.Modules.CellSize;
                return offset is > -0.01f and < 0.01f;
            });

        // each ladder link has a ladder hinged on its entry, or the ship's own corridor
        // ladder; each stair link a stair that tops out at its exit
        var ladderOk = links.Where(l => l.Kind == InteriorLinkKind.Ladder).All(l =>
                plan.Pieces.Any(p => p.Name == "int_ladder" && p.Cell == l.Lower
                                     && new Vector2((p.Xform * new Vector3(0, 0, 0.25f)).X - l.Entry.X,
                                         (p.Xform * new Vector3(0, 0, 0.25f)).Z - l.Entry.Z).Length() < 0.01f)
                       || OwnLadderOnClimbLine(grid, l));
        var stairOk = links.Where(l => l.Kind == InteriorLinkKind.Stair).All(l =>
            plan.Pieces.Any(p => p.Name == "int_stair"
                && (p.Xform * new Vector3(0, 1.4f, -2.4f)).DistanceTo(
                    new Vector3(l.Exit.X, l.Exit.Y + 0.15f, l.Exit.Z)) < 0.12f));

        // every link is served exactly once, every ladder has its hatch, and no door
        // pieces are placed
        var pass = ladderOk && stairOk
                   && plan.Hatches == plan.Ladders
                   && plan.Ladders + plan.Stairs + plan.OwnShafts == links.Count
                   && plan.Pieces.All(p => !p.Name.Contains("door"))
                   && allInside && perRoom && flush && composed && reorderEq;

        var report = $"links {links.Count} (ladders {plan.Ladders}, stairs {plan.Stairs}, hatches {plan.Hatches}, "
            + $"corridor_ladder shafts {plan.OwnShafts}); room doorways {hinges} (frames are part of the room GLBs); "
            + $"hides {plan.Hides.Count}; kit pivots ok={flush}; ladder on Core climb line={ladderOk}; "
            + $"stair top on Core exit={stairOk}; fixtures {plan.Fixtures}, "
            + $"real lights {plan.Lights.Count} on {plan.Lights.Select(l => l.Room).Distinct().Count()} decks; "
            + $"inside walkable={allInside}; deterministic={reorderEq}";
        return (pass, report);
    }

    public static async Task Run(TestRunner t)
    {
        /********** a small ship and the fixture fleet **********/

        var twoDeck = TwoDeck();
        var (p1, r1) = Check(twoDeck);
        var p2 = InteriorDressing.Generate(twoDeck, GameData.Modules, null, _ => []);
        // The two-deck ship must get at least one ladder or corridor_ladder shaft.
        t.Report("interior.two_deck", p1 && p2.Ladders + p2.OwnShafts >= 1, r1);

        // every fleet fixture and the starter gunship must dress consistently; the
        // two-deck ship is written out as a fixture when it is missing
        var twoDeckFixture = Path.Combine(FleetFixtures.Dir, "two_deck.json");
        // The fixture is written before the fleet is loaded, so the same run includes it. An
        // existing file is never overwritten.
        if (!File.Exists(twoDeckFixture))
            File.WriteAllText(twoDeckFixture, BlueprintSerializer.Serialize(twoDeck, true));
        var fixtures = 0;
        List<string> gripes = [];
        foreach (var (name, bp) in FleetFixtures.Load()
                     .Select(kv => (kv.Key, kv.Value))
                     .Concat([("gunship", GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint)]))
        {
            var (ok, report) = Check(bp);
            if (!ok) { fixtures++; gripes.Add($"{name}: {report}"); }
        }
        t.Report("interior.fleet", fixtures == 0, fixtures == 0 ? "all fixture ships + gunship dressed consistently" : string.Join(" | ", gripes));

        /********** multi-cell rooms: a partial floor under a shaft is opened, not skipped **********/

        var multi = new Blueprint { Id = Guid.Parse("2f7c9a14-6b3e-4d21-8f05-9a1c3e7b5d42"), Name = "two_deck_multicell" };
        multi.Add("command_bridge", new Int3(0, 0, 0));
        multi.Add("corridor_ladder", new Int3(2, 0, 1));
        multi.Add("corridor", new Int3(0, 0, 2));
        multi.Add("command_bridge", new Int3(1, 1, 0));
        multi.Add("corridor", new Int3(1, 1, 2));
        var visual = new ShipVisual { SkinSync = true };
        t.AddChild(visual);
        visual.Build(multi, GameData.Modules, null, true);
        await t.Frame();
        var multiDress = visual.GetChildren().OfType<InteriorDressing>().FirstOrDefault();
        var multiGrid = new ShipGrid(multi.Modules, GameData.Modules);
        var multiInterior = new ShipInterior(multiGrid);
        var cell = GameData.Modules.CellSize;

        // a segment up every shaft against the visible floor and ceiling triangles of
        // each slot's Interior: a hit outside the mesh's interior_holes rectangles means
        // the shaft is blocked
        int added = 0, blocked = 0;
        var bad = "";
        var tris = new List<(Vector3 A, Vector3 B, Vector3 C, MeshInstance3D Node, Transform3D Inverse)>();
        foreach (var surface in visual.Slots.Values)
        {
            if (surface.FindChild("Interior", recursive: true, owned: false) is not Node3D walkable) continue;
            foreach (var part in new[] { "Floor", "Ceiling" })
                if (walkable.GetNodeOrNull<Node3D>(part) is { } layer)
                    foreach (var mesh in layer.FindChildren("*", "MeshInstance3D", recursive: true, owned: false)
                                 .OfType<MeshInstance3D>().Prepend(layer as MeshInstance3D).OfType<MeshInstance3D>())
                    {
                        // Hidden floor and ceiling meshes contribute no triangles, so hiding a
                        // per-cell node counts as opening the shaft.
                        if (!mesh.IsVisibleInTree() || mesh.Mesh is null) continue;
                        // Triangles are moved into the visual's local space so they meet probes
                        // built from grid coordinates. The inverse maps a hit back into mesh
                        // space, where the holes are defined.
                        var toLocal = visual.GlobalTransform.AffineInverse() * mesh.GlobalTransform;
                        for (var s = 0; s < mesh.Mesh.GetSurfaceCount(); s++)
                        {
                            var arrays = mesh.Mesh.SurfaceGetArrays(s);
                            var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                            // A surface without an index array is read as consecutive vertex
                            // triples.
                            var index = arrays[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.Nil
                                ? arrays[(int)Mesh.ArrayType.Index].AsInt32Array()
                                : Enumerable.Range(0, verts.Length).ToArray();
                            // A trailing group of fewer than three indices is skipped.
                            for (var i = 0; i + 2 < index.Length; i += 3)
                                tris.Add((toLocal * verts[index[i]], toLocal * verts[index[i + 1]],
                                    toLocal * verts[index[i + 2]], mesh, toLocal.AffineInverse()));
                        }
                    }
        }
        foreach (var link in multiInterior.Links)
        {
            if (multiGrid.TryGetSlotAt(link.Lower, out var a) && multiGrid.TryGetSlotAt(link.Upper, out var b) && a == b)
                continue;
            added++;

            // a ladder link is probed on its entry line, a stair link through the centre
            // of its lower cell; the segment runs from 1.6 m above the lower deck to
            // 0.65 m above the upper one
            var climb = link.Kind == InteriorLinkKind.Ladder
                ? new Vector3(link.Entry.X, 0, link.Entry.Z)
                : new Vector3((link.Lower.X + 0.5f) * cell, 0, (link.Lower.Z + 0.5f) * cell);
            // With a cell size of 3, a link from deck 0 to deck 1 is probed from Y 1.6 to Y 3.65.
            var from = climb with { Y = link.Lower.Y * cell + 1.6f };
            var to = climb with { Y = link.Upper.Y * cell + 0.65f };
            foreach (var (A, B, C, node, inverse) in tris)
            {
                if (Geometry3D.SegmentIntersectsTriangle(from, to, A, B, C) is not { VariantType: not Variant.Type.Nil } at)
                    continue;
                var hit = inverse * at.AsVector3();
                // Each interior_holes entry is read as (min X, min Z, max X, max Z) in the mesh's
                // local space. The comparisons are strict, so a hit on a hole's edge counts as
                // blocked.
                var masked = node.HasMeta("interior_holes") && node.GetMeta("interior_holes").AsGodotArray()
                    .Any(h => { var r = h.AsVector4(); return hit.X > r.X && hit.X < r.Z && hit.Z > r.Y && hit.Z < r.W; });
                if (masked) continue;
                blocked++;
                if (bad.Length == 0) bad = $"{link.Kind} {link.Lower}->{link.Upper} blocked by {node.Name} at {inverse.AffineInverse() * hit}";
                // Each link is counted as blocked at most once, and only the first blocked link is
                // described.
                break;
            }
        }

        // The check also requires that the dressing hid at least one per-cell node and never fell
        // back to a hole material.
        t.Report("interior.shaft_openings", multiDress is not null && added > 0 && blocked == 0
            && tris.Count > 0 && multiDress.MaskedMeshes == 0 && multiDress.HiddenNodes > 0,
            $"{added} shafts across multi-cell rooms, blocked {blocked}; hides {multiDress?.Last?.Hides.Count} "
            + $"(per-cell nodes hidden {multiDress?.HiddenNodes}, hole-material fallbacks {multiDress?.MaskedMeshes}; "
            + $"stairwell rails {multiDress?.Last?.Pieces.Count(p => p.Name == "int_stairwell_rail")}), "
            + $"floor/ceiling triangles {tris.Count} {bad}");

        visual.QueueFree();

        /********** minimal shafts: the expected number of links between modules, each
                      of them through a ladder module **********/

        bool minimalOk = true;
        List<string> minimalGripes = [];
        // The expected counts are of links whose ends lie in two different slots. The all-corridor
        // three-deck ship and every owner fixture expect none. Owner files are sorted so the
        // report order is stable.
        foreach (var (name, fixture, shafts) in new[]
                     { ("two_deck", InteriorDressingTests.TwoDeck(), 1), ("three_deck_long", InteriorDressingTests.ThreeDeckLong(), 0) }
                     .Concat(Directory.GetFiles(Path.Combine(FleetFixtures.Dir, "owner"), "*.json")
                         .OrderBy(x => x)
                         .Select(p => (Path.GetFileNameWithoutExtension(p), BlueprintSerializer.Deserialize(File.ReadAllText(p)), 0))))
        {
            var tested = new ShipGrid(fixture.Modules, GameData.Modules);
            var si = new ShipInterior(tested);
            var own = si.Links.Count(l => tested.TryGetSlotAt(l.Lower, out var a) && tested.TryGetSlotAt(l.Upper, out var b) && a != b);
            // Any link that crosses modules must touch a module tagged ladder.
            var shaftless = si.Links.All(l => !tested.TryGetSlotAt(l.Lower, out var a) || !tested.TryGetSlotAt(l.Upper, out var b) || a == b
                || tested.Modules[a].Definition.HasTag("ladder") || tested.Modules[b].Definition.HasTag("ladder"));
            // Unreachable decks are only reported and do not affect the result.
            var dead = ShipValidator.UnreachableDecks(tested);
            var ok = own == shafts && shaftless;
            minimalOk &= ok;
            minimalGripes.Add($"{name}: shafts {own} (expected {shafts}), ladder-only={shaftless}, unreachable decks [{string.Join(",", dead.Select(d => d.Deck))}]");
        }
        t.Report("interior.minimal_shafts", minimalOk, string.Join("; ", minimalGripes));

        /********** the dressing node: an unchanged rebuild rebuilds nothing, a lost module does **********/

        var three = InteriorDressingTests.TwoDeck();
        three.Add("sensor_console", new Int3(1, 0, 3));
        three.Add("sensor_console", new Int3(1, 1, 2));
        var dress3 = new InteriorDressing();
        t.AddChild(dress3);
        dress3.Build(three, GameData.Modules, null);
        var chunks3 = dress3.ChunkCount;
        var lights = dress3.RealLights;
        // An identical second build must rebuild no chunks.
        dress3.Build(three, GameData.Modules, null);
        var rebuiltStill = dress3.ChunksRebuilt;

        // This is the lower-deck console at (1, 0, 3). First throws if it is missing.
        var lost = three.Modules.First(m => m.ModuleId == "sensor_console" && m.Position.Y == 0).Slot;
        // Leaving that slot out of the alive list must rebuild at least one chunk.
        dress3.Build(three, GameData.Modules, three.Modules.Where(m => m.Slot != lost).Select(m => m.Slot));
        var last = dress3.Last;
        t.Report("interior.view", chunks3 > 0 && rebuiltStill == 0 && dress3.ChunksRebuilt >= 1 && lights <= 6
            && last is not null && last.Ladders + last.OwnShafts >= 1,
            $"chunks {chunks3}, real lights {lights}, unchanged rebuild {rebuiltStill}, after losing the console: rebuilt {dress3.ChunksRebuilt}, stairs {last?.Stairs} ladders {last?.Ladders} corridor_ladder shafts {last?.OwnShafts}");

        await t.Frame();
        dress3.QueueFree();
    }
}
