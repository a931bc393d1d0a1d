/*
 * Runs a chain of hull-skin checks and reports each one through the TestRunner as a named
 * pass/fail line with a detail string. Command-line flags pick a mode first: layout dumps,
 * vertex-cache baking or the parity run each return early, and otherwise the full sequence runs.
 * The sequence builds skins with HullSkin.Build for hand-made and stock blueprints and inspects
 * pieces, procedural mesh vertices, windows, brush cells and hashes. It also drives HullSkinView
 * and ShipVisual in the scene tree, awaiting frames between steps, and hands off to the cosmetics,
 * sight-line and interior-dressing checks along the way. Most checks share one kit and the
 * WindowShip skin built near the start.
 */
using System.Diagnostics;
using System.IO;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
namespace Brarato.Game.Tests;
public static partial class HullSkinTests
{
    public static async Task RunRamp(TestRunner t)
    {
        // RampClimb runs in every mode except parity, including the dump and bake modes, which
        // return below.
        if (!Args.Has("--parity")) RampClimb(t);
        if (Args.Has("--dump-layout"))
        {
            // The search pattern is an exact file name, so this loop sees at most the one owner
            // fixture; the file is deserialized once for the layout text and again for the ring
            // dump.
            foreach (var f in Directory.GetFiles(Path.Combine(FleetFixtures.Dir, "owner"), "owner_current.json"))
            { GD.Print("== " + Path.GetFileName(f) + "\n" + Layout(BlueprintSerializer.Deserialize(File.ReadAllText(f)))); DumpRings(BlueprintSerializer.Deserialize(File.ReadAllText(f))); }
            // The same layout and ring dump follows for three stock blueprints, after which the
            // method returns without running any check.
            foreach (var n in new[] { "starter_fighter_dart", "starter_gunship_bastion", "starter_prospector" })
            { GD.Print("== " + n + "\n" + Layout(GameData.Content.Blueprints[n].Blueprint)); DumpRings(GameData.Content.Blueprints[n].Blueprint); }
            return;

        }
        if (Args.Has("--bake-vertex-cache"))
        {
            // The bake reports its piece count, total size in bytes and output path; the pass
            // needs more than 200 pieces, and bytes are shown divided down to KiB.
            var (pieces, total, path) = HullSkinView.BakeCache(HullKit.Default!);
            t.Report("hull.bake_vertex_cache", pieces > 200, $"{pieces} pieces, {total / 1024} KiB -> {path} (run before every release export)");
            return;
        }

        // Parity mode skips everything below, including the kit check.
        if (Args.Has("--parity")) { await HullParity.Run(t); return; }
        // Without a default kit nothing below can build, so the run stops after one failing
        // report.
        var kit = HullKit.Default; if (kit == null) { t.Report("hull.kit", false, "game/assets/hull/hull_kit.json missing"); return; }
        // Minimum catalogue size: at least 80 named pieces and more than 30 module rules.
        t.Report("hull.kit", kit.ByName.Count >= 80 && kit.Rules.Count > 30, $"{kit.ByName.Count} pieces, {kit.Rules.Count} module rules");
        // This WindowShip skin is kept in skin and reused by the window-clearance check further
        // down, then released.
        var skin = HullSkin.Build(WindowShip(), GameData.Modules, null, kit, includeWindows: true);
        // golden counts convex edge pieces that border a window, and tilted counts those that
        // reach into the glazed opening.
        var golden = 0; var tilted = 0;
        foreach (var w in skin.Windows)
        {
            var d = w.Item2; var off = new Vector3(d.X, d.Y, d.Z);
            // Window origin sits at the centre of the window's outer face: cell (2,0,3) with
            // direction (1,0,0) gives (2.5,0.5,3.5)+(0.5,0,0) = (3,0.5,3.5) cells, scaled by
            // kit.Cell.
            var origin = (new Vector3(w.Item1.X, w.Item1.Y, w.Item1.Z) + Vector3.One * 0.5f + off * 0.5f) * kit.Cell;
            foreach (var c in skin.Pieces.Where(p => p.Kind == "edge_convex"))
            {
                // dir is the piece's normalized local Y axis, compared below against the window
                // normal.
                var rel = c.Xform.Origin - origin; var b = c.Xform.Basis; var dir = b.Y.Normalized();
                // Keep only edges lying in the window face plane, within 0.15 along the normal.
                if (Mathf.Abs(rel.Dot(off)) > 0.15f) continue;
                // The edge must have its local Y or local Z axis within about 25 degrees of the
                // window normal (dot above 0.9).
                if (!(dir.Dot(off) > 0.9f || b.Z.Normalized().Dot(off) > 0.9f)) continue;
                // Limit to edges within 1.35 on each axis of the window origin, that is, around
                // that one face.
                if (Mathf.Abs(rel.X) > 1.35f || Mathf.Abs(rel.Y) > 1.35f || Mathf.Abs(rel.Z) > 1.35f) continue;
                // The basis axis that does not point along the normal gives the chamfer's reach
                // into the face; scaled by 0.65, it counts as tilted once its length exceeds 0.5 /
                // 0.65, about 0.77.
                golden++; tilted += 0.65f * (dir.Dot(off) > 0.9f ? b.Z.Length() : b.Y.Length()) > 0.5f ? 1 : 0;
            }
        }
        // windowBad collects up to four sample offending triangles plus per-ship summary lines,
        // and all of them end up in the hull.envelope detail text.
        var windowBad = new List<string>(); var windowOk = true;
        // Ships checked: the owner fixture plus the three stock starters, each as a (name,
        // blueprint) pair.
        foreach (var (name, bp) in new[] { ("owner", BlueprintSerializer.Deserialize(File.ReadAllText(Path.Combine(FleetFixtures.Dir, "owner", "owner_current.json")))) }.Concat(new[] { "starter_fighter_dart", "starter_gunship_bastion", "starter_prospector" }.Select(s => (s, GameData.Content.Blueprints[s].Blueprint))))
        {
            // Cloning keeps the shared content blueprint unchanged while HullShaping is forced to
            // Full.
            var s = bp.Clone(); s.HullShaping = HullShaping.Full;
            var bake = HullSkin.Build(s, GameData.Modules, null, kit, includeWindows: true);
            // A second build from reversed module order must hash the same as the first.
            var rev = s.Clone(); rev.Modules.Reverse();
            var again = HullSkin.Build(rev, GameData.Modules, null, kit, includeWindows: true);
            var offGrid = 0;
            // Only procedural pieces have vertex data in ProcMeshes, so only they are scanned for
            // vertices inside rooms.
            foreach (var p in bake.Pieces.Where(q => HullSkin.IsProcPiece(q.Name)))
            {
                var mesh = HullSkin.ProcMeshes[p.Name];
                for (var i = 0; i < mesh.V.Count; i++)
                {
                    // The vertex's world position divided by the cell size and floored gives the
                    // cell it lies in.
                    var cell = new Int3((int)Mathf.Floor((mesh.V[i] + p.Xform.Origin).X / kit.Cell), (int)Mathf.Floor((mesh.V[i] + p.Xform.Origin).Y / kit.Cell), (int)Mathf.Floor((mesh.V[i] + p.Xform.Origin).Z / kit.Cell));
                    var lp = (mesh.V[i] + p.Xform.Origin) / kit.Cell - new Vector3(cell.X, cell.Y, cell.Z);
                    // depth is the distance from the vertex to the nearest face of its own cell,
                    // in metres: a local position of (0.1,0.5,0.5) with a 2 m cell gives 0.2 m.
                    var depth = Mathf.Min(Mathf.Min(Mathf.Min(lp.X, 1 - lp.X), Mathf.Min(lp.Y, 1 - lp.Y)), Mathf.Min(lp.Z, 1 - lp.Z)) * kit.Cell;
                    // A vertex counts as bad only inside a walkable cell and more than 5 cm from
                    // every cell face, so vertices resting on a room's boundary are allowed.
                    var bad = bake.Walkable.Contains(cell) && depth > 0.05f; offGrid += bad ? 1 : 0;
                    // The cap counts entries starting with "bad" across all ships, so at most four
                    // sample triangles are recorded for the whole loop; i/3 gives the triangle
                    // index and i/3*3 its first vertex.
                    if (bad && windowBad.Count(x => x.StartsWith("bad")) < 4) windowBad.Add($"bad {p.Kind} zone {mesh.Zone[i / 3]} tri {mesh.V[i / 3 * 3] + p.Xform.Origin} {mesh.V[i / 3 * 3 + 1] + p.Xform.Origin} {mesh.V[i / 3 * 3 + 2] + p.Xform.Origin} cell {cell} depth {depth:0.00}");
                }
            }
            var envOk = bake.Pieces.Any(p => p.Kind == "env_prow");
            // windowOk is ANDed across every ship: each needs an env_prow piece, an envelope of at
            // least 1, no vertices inside rooms and a hash that ignores module order.
            windowOk &= envOk && bake.Envelope >= 1 && offGrid == 0 && again.Hash() == bake.Hash();
            // Bulk check: the shell extent against the occupied cell bounds.
            var shell = bake.Pieces.Where(p => p.Kind is "env_shell" or "env_prow").SelectMany(p => HullSkin.ProcMeshes[p.Name].V.Select(v => v + p.Xform.Origin)).ToList();
            // The guard keeps Max and Min off empty sequences, since LINQ throws on those.
            if (shell.Count > 0 && bake.Occupied.Count > 0)
            {
                var sx = shell.Max(v => v.X) - shell.Min(v => v.X); var sy = shell.Max(v => v.Y) - shell.Min(v => v.Y);
                // Cell extents count the occupied cells inclusively: cells X from -2 to 3 span
                // (3-(-2)+1) = 6 cells.
                var cx = (bake.Occupied.Max(c => c.X) - bake.Occupied.Min(c => c.X) + 1) * kit.Cell; var cy = (bake.Occupied.Max(c => c.Y) - bake.Occupied.Min(c => c.Y) + 1) * kit.Cell;
                // pz is how far the shell reaches ahead of the frontmost occupied cell along -Z.
                var pz = bake.Occupied.Min(c => c.Z) * kit.Cell - shell.Min(v => v.Z);
                windowBad.Add($"{name} bulk: shell {sx:0.0}x{sy:0.0} m vs cells {cx:0.0}x{cy:0.0} m, prow {pz:0.0} m, pods {bake.ShellAppendagePods}");
            }
            // The summary groups procedural pieces by kind and counts zone 5 and zone 3 triangles
            // under the labels glow and nav.
            windowBad.Add($"{name}: {bake.Envelope} ({string.Join(",", bake.Pieces.Where(p => HullSkin.IsProcPiece(p.Name)).GroupBy(p => p.Kind).Select(g => $"{g.Key}:{g.Count()}"))}), vertices in rooms {offGrid}, shell rings {bake.ShellRings}, cut-outs {bake.ShellCutouts}, deterministic {again.Hash() == bake.Hash()}, panels {bake.ShellPanels}, wings {bake.ShellWings}, fins {bake.ShellFins}, glow tris {bake.Pieces.Where(p => HullSkin.IsProcPiece(p.Name)).Sum(p => HullSkin.ProcMeshes[p.Name].Zone.Count(z => z == 5))}, nav tris {bake.Pieces.Where(p => HullSkin.IsProcPiece(p.Name)).Sum(p => HullSkin.ProcMeshes[p.Name].Zone.Count(z => z == 3))}");
            // Setting BRARATO_HULL_NOTES to 1 also prints the build's shell notes.
            if (System.Environment.GetEnvironmentVariable("BRARATO_HULL_NOTES") == "1")
                GD.Print($"NOTES {name}: {string.Join(" | ", bake.EnvNotes.Where(x => x.StartsWith("shell")))}");
        }
        t.Report("hull.envelope", windowOk, string.Join("; ", windowBad));

        // Walkable brush: three On cells ahead of the nose and one Off cell; no triangle
        // may sit in the Off cell, nothing intrudes into a room, and the result is deterministic.
        var brushed = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone();
        brushed.HullShaping = HullShaping.Full;
        // Clearing HullCells first gives the unbrushed baseline front position.
        brushed.HullCells = null;
        var frontBefore = FrontNoseTop(HullSkin.Build(brushed, GameData.Modules, null, kit, includeWindows: true));
        var noseZ = brushed.Modules.Min(m => m.Position.Z);
        var onCells = new List<HullCell>();
        // The three On cells fill the z values just ahead of the foremost module: with noseZ = -4
        // they are z = -7, -6 and -5 at x = 0, y = 0.
        for (var z = noseZ - 3; z < noseZ; z++) onCells.Add(new HullCell(0, 0, z, HullCellMode.On, HullCellShape.Full, 0));
        // The Off cell sits at a fixed cell, (0,1,5).
        var offCell = new Int3(0, 1, 5);
        // The brush list holds the three On cells followed by the one Off cell.
        brushed.HullCells = [.. onCells, new HullCell(offCell.X, offCell.Y, offCell.Z, HullCellMode.Off, HullCellShape.Full, 0)];
        var r1 = HullSkin.Build(brushed, GameData.Modules, null, kit, includeWindows: true);
        var frontAfter = FrontNoseTop(r1);
        var swap = brushed.Clone();
        // Reversing both the modules and the brush cells checks that neither list's order changes
        // the hash.
        swap.Modules.Reverse(); swap.HullCells!.Reverse();
        var deterministic = HullSkin.Build(swap, GameData.Modules, null, kit, includeWindows: true).Hash() == r1.Hash();
        // The probe is the Off cell's box grown by 5 cm on each side, so triangles touching its
        // faces count too.
        var probe = new Aabb(new Vector3(offCell.X, offCell.Y, offCell.Z) * kit.Cell, Vector3.One * kit.Cell).Grow(0.05f);
        var onAtCell = 0; var offHits = 0;
        foreach (var p in r1.Pieces.Where(q => q.Kind is "env_shell" or "env_prow"))
        {
            var m = HullSkin.ProcMeshes[p.Name].V;
            // Vertices are read as consecutive triangles; the i + 2 bound skips any incomplete
            // triple at the end.
            for (var i = 0; i + 2 < m.Count; i += 3)
            {
                var pt = (m[i] + m[i + 1] + m[i + 2]) / 3 + p.Xform.Origin;
                onAtCell += probe.HasPoint(pt) ? 1 : 0;
                // Only the first two triangles found in the Off cell are printed.
                if (probe.HasPoint(pt) && onAtCell <= 2) GD.Print($"hull.brush off-cell triangle {p.Kind} zone {HullSkin.ProcMeshes[p.Name].Zone[i / 3]} at {pt}");
                var cp = pt / kit.Cell; var cc_ = new Int3((int)Mathf.Floor(cp.X), (int)Mathf.Floor(cp.Y), (int)Mathf.Floor(cp.Z));
                var lp = cp - new Vector3(cc_.X, cc_.Y, cc_.Z);
                // The same room test as the envelope check, applied to triangle centroids instead
                // of vertices.
                offHits += r1.Walkable.Contains(cc_) && Mathf.Min(Mathf.Min(Mathf.Min(lp.X, 1 - lp.X), Mathf.Min(lp.Y, 1 - lp.Y)), Mathf.Min(lp.Z, 1 - lp.Z)) * kit.Cell > 0.05f ? 1 : 0;
            }
        }
        // Three On cells must move the shell front forward by more than 2.5 cells, with nothing in
        // the Off cell or in rooms, the same hash after reordering, and exactly 3 On and 1 Off
        // brush cells applied.
        t.Report("hull.brush", frontAfter < frontBefore - 2.5f * kit.Cell && onAtCell == 0 && offHits == 0 && deterministic && r1.ShellBrushOn == 3 && r1.ShellBrushOff == 1,
            $"shell front z {frontBefore:0.0} -> {frontAfter:0.0} m with 3 On cells, triangles in the Off cell {onAtCell}, in rooms {offHits}, deterministic {deterministic}, on {r1.ShellBrushOn} off {r1.ShellBrushOff}");

        // Shaped brush: a Slope45 front cell lowers the front-cell top, and a mirrored
        // Corner45 pair stays symmetric.
        var brushBp = brushed.Clone(); brushBp.HullCells = onCells.ToList();
        // firstZ is the frontmost of the three On cells.
        var firstZ = noseZ - 3;
        var cc = kit.Cell;
        var plain = HullSkin.Build(brushBp, GameData.Modules, null, kit, includeWindows: true);
        // The front cell's top is sampled over the first half of that cell along Z, from firstZ*cc
        // to (firstZ+0.5)*cc.
        var gp = FrontCellTop(plain, firstZ * cc, (firstZ + 0.5f) * cc);
        // The record with-expression changes only the frontmost cell to Slope45; the other On
        // cells stay Full.
        var sloped = brushBp.Clone(); sloped.HullCells = onCells.Select(c => c.Z == firstZ ? c with { Shape = HullCellShape.Slope45 } : c).ToList();
        // Only the build of the sloped blueprint is timed, and the time is reported in the detail
        // text, not checked.
        var t0 = Stopwatch.GetTimestamp();
        var r5 = HullSkin.Build(sloped, GameData.Modules, null, kit, includeWindows: true);
        var buildMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        var sp = FrontCellTop(r5, firstZ * cc, (firstZ + 0.5f) * cc);
        var pairBp = brushBp.Clone();
        var cowlN = BlueprintSymmetry.DetectTwoC(pairBp, GameData.Modules);
        byte rot = 0;
        // Integer division places p1 just past the middle column: cowlN = 5 gives X = 1 + 2 = 3,
        // and p2 below mirrors it to 5 - 3 - 1 = 1, so both sit one column from centre column 2.
        var p1 = new HullCell(1 + (cowlN - 1) / 2, 0, firstZ + 1, HullCellMode.On, HullCellShape.Corner45, rot);
        // The mirrored partner also takes the rotation that HullShapes.MirrorX returns for
        // Corner45, so the two shapes face each other.
        var p2 = p1 with { X = cowlN - p1.X - 1, Rot = HullShapes.MirrorX(HullCellShape.Corner45, rot) };
        pairBp.HullCells = [.. onCells, p1, p2];
        var r4 = HullSkin.Build(pairBp, GameData.Modules, null, kit, includeWindows: true);
        var p1Rings = SideRings(r4, firstZ, cc);
        // mid is half the width of cowlN cells, in metres.
        var mid = cowlN * cc / 2;
        // pairAsym compares the ring top at mid between the Corner45 pair build and the plain
        // build, so a symmetric pair should leave it unchanged.
        var pairAsym = Mathf.Abs(RingTop(p1Rings, mid) - RingTop(SideRings(plain, firstZ, cc), mid));
        var swapBp = pairBp.Clone(); swapBp.HullCells!.Reverse(); swapBp.Modules.Reverse();
        var pairDet = HullSkin.Build(swapBp, GameData.Modules, null, kit, includeWindows: true).Hash() == r4.Hash();
        var pairIn = 0;
        // Triangles from both the Slope45 and Corner45 builds are scanned, and each centroid's
        // cell is looked up in r5.Walkable.
        foreach (var p in r5.Pieces.Concat(r4.Pieces).Where(p => p.Kind is "env_shell" or "env_prow"))
        {
            var m = HullSkin.ProcMeshes[p.Name].V;
            for (var i = 0; i + 2 < m.Count; i += 3)
            {
                var cp = ((m[i] + m[i + 1] + m[i + 2]) / 3 + p.Xform.Origin) / cc;
                var cell = new Int3((int)Mathf.Floor(cp.X), (int)Mathf.Floor(cp.Y), (int)Mathf.Floor(cp.Z));
                var lp = cp - new Vector3(cell.X, cell.Y, cell.Z);
                pairIn += r5.Walkable.Contains(cell) && Mathf.Min(Mathf.Min(Mathf.Min(lp.X, 1 - lp.X), Mathf.Min(lp.Y, 1 - lp.Y)), Mathf.Min(lp.Z, 1 - lp.Z)) * cc > 0.05f ? 1 : 0;
            }
        }
        // reverts needs a rebuild of a clone of the plain brush blueprint to hash the same, and
        // the plain build to report no shaped cells.
        var reverts = plain.Hash() == HullSkin.Build(brushBp.Clone(), GameData.Modules, null, kit, includeWindows: true).Hash() && plain.ShellBrushShaped == 0;
        // The Slope45 cell must lower the front top by more than a quarter cell; shaped counts
        // must be 1 for the slope build and 2 for the pair build.
        t.Report("hull.brush_shape", sp < gp - 0.25f * cc && pairAsym < 0.05f && pairDet && pairIn == 0 && reverts && r5.ShellBrushShaped == 1 && r4.ShellBrushShaped == 2,
            $"front-cell top {gp:0.00} m (Full) -> {sp:0.00} m (Slope), mirrored Corner45 pair asymmetry {pairAsym:0.000} m, deterministic {pairDet}, triangles in rooms {pairIn}, shaped {r5.ShellBrushShaped}/{r4.ShellBrushShaped}, build with shapes {buildMs:0} ms");
        await HullCosmeticsTests.Run(t, kit);
        var blocked = 0;
        // This check reuses the WindowShip skin built at the start and looks for triangles in
        // front of each window.
        foreach (var (wc, dir) in skin.Windows)
        {
            var normal = new Vector3(dir.X, dir.Y, dir.Z);
            var origin = (new Vector3(wc.X, wc.Y, wc.Z) + Vector3.One * 0.5f + normal * 0.5f) * kit.Cell;
            // across is horizontal and perpendicular to the normal; the normalization needs a
            // non-vertical normal, and window normals are checked below to have Y = 0.
            var across = normal.Cross(Vector3.Up).Normalized();
            foreach (var p in skin.Pieces.Where(q => HullSkin.IsProcPiece(q.Name)))
            {
                var v = HullSkin.ProcMeshes[p.Name].V;
                for (var i = 0; i + 2 < v.Count; i += 3)
                {
                    var rel = (v[i] + v[i + 1] + v[i + 2]) / 3 + p.Xform.Origin - origin;
                    // The box in front of a window runs 0.05 to 3 along the normal, within 0.6
                    // sideways, and from -0.25 to 0.75 vertically around the origin.
                    var hit = rel.Dot(normal) > 0.05f && rel.Dot(normal) < 3f && Mathf.Abs(rel.Dot(across)) < 0.6f && rel.Y > -0.25f && rel.Y < 0.75f;
                    blocked += hit ? 1 : 0;
                    if (hit) GD.Print($"window block {p.Kind} window {wc} dir {dir} rel {rel} zone {HullSkin.ProcMeshes[p.Name].Zone[i / 3]}");
                }
            }
        }
        // The pass needs at least one window, no chamfer reaching into a glazed opening and no
        // triangle in front of any glazing.
        t.Report("hull.window_clear", skin.Windows.Count > 0 && tilted == 0 && blocked == 0, $"{skin.Windows.Count} windows, {golden} bordering chamfers, {tilted} reach into the glazed opening, shell triangles in front of a glazing {blocked}");
        await WindowSightLines(t, kit);
        // Dropping the reference lets the WindowShip skin be released once its checks are done.
        skin = null;

        // A second kit is parsed from the JSON resource; some hash checks build one side with it,
        // so the two compared builds use different kit instances.
        var raw = HullKit.Parse(Godot.FileAccess.GetFileAsString("res://assets/hull/hull_kit.json"));
        var bars = HullSkin.Build(Layout(("corridor", 0, 0, 0), ("corridor", 1, 0, 0)), GameData.Modules, null, kit, includeWindows: false);
        // The expected counts match two unit cells side by side: 12 faces minus the 2 shared gives
        // 10 exposed, the 4 long edges split into 2 segments each plus 4 edges at each end gives
        // 16 convex edges, and the box has 8 corners.
        t.Report("hull.bar_counts", bars.Exposed.Count == 10 && bars.Count("edge_convex") == 16 && bars.Count("corner_convex") == 8 && bars.Count("edge_concave") == 0,
            $"exposed {bars.Exposed.Count}, convex edges {bars.Count("edge_convex")}, convex corners {bars.Count("corner_convex")}, panels {bars.Count("panel")}, faces {bars.Count("face")}");
        var l = HullSkin.Build(Layout(("corridor", 0, 0, 0), ("corridor", 1, 0, 0), ("corridor", 0, 0, 1)), GameData.Modules, null, kit, includeWindows: false);
        // Adding a third corridor at z = 1 forms an L, which has exactly one inner concave edge.
        t.Report("hull.l_concave", l.Count("edge_concave") == 1 && l.Count("edge_convex") == 21 && l.Count("corner_convex") == 10, $"concave edges {l.Count("edge_concave")}, convex edges {l.Count("edge_convex")}, convex corners {l.Count("corner_convex")}");

        // Grown(150, 3) is a generated blueprint used beside the three stock ships and the
        // irregular layout.
        var local = new[] { ("fighter", GameData.Content.Blueprints["starter_fighter_dart"].Blueprint), ("gunship", GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint), ("prospector", GameData.Content.Blueprints["starter_prospector"].Blueprint), ("irregular", Irregular()), ("grown150", Grown(150, 3)) };
        foreach (var (name, bp) in local)
        {
            var (ok, msg) = Check(bp, kit);
            t.Report("hull.coverage_" + name, ok, msg);
        }
        // The fixture fleet gets the same checks plus determinism under a module reorder.
        foreach (var (name, bp) in FleetFixtures.Load())
        {
            var (ok, msg) = Check(bp, kit);
            var big = HullSkin.Build(bp, GameData.Modules, null, kit, includeWindows: true);
            // Sorting modules by slot in descending order changes the build order without changing
            // the layout.
            var re = bp.Clone(); re.Modules = re.Modules.OrderByDescending(m => m.Slot).ToList();
            // The reordered build uses the parsed kit, so a matching hash needs both the same
            // result across module order and across the two kit instances.
            var det = big.Hash() == HullSkin.Build(re, GameData.Modules, null, raw, includeWindows: true).Hash();
            t.Report("hull.fleet_" + name, ok && det, $"{bp.Modules.Count} modules; deterministic={det}; sections {big.SectionCount} steps {big.WidthSteps} necks {big.Necks} gaps {big.Gaps} spine {big.SpineRuns} keel {big.KeelRuns} protrusions {big.Protrusions}; pending pieces [{string.Join(",", big.Pending.Order())}]; {msg}");
        }
        // Walkable clearance: no hull piece may intrude into a walkable cell.
        var suite = new[] { ("fighter", GameData.Content.Blueprints["starter_fighter_dart"].Blueprint), ("gunship", GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint), ("prospector", GameData.Content.Blueprints["starter_prospector"].Blueprint), ("irregular", Irregular()), ("hauler", ParityTest.Hauler()) }.Concat(FleetFixtures.Load().Select(kv => (kv.Key, kv.Value))).ToList();
        var intrude = 0; var n2 = 0; var hits = new Dictionary<string, int>(); var first = "";
        foreach (var (nm, bp) in suite)
        {
            // Each ship returns its intrusion count, how many pieces were checked, per-reason
            // counts merged into hits, and a first example message.
            var (a, b, c, e) = WalkableIntrusions(bp, kit); intrude += a; n2 += b; foreach (var kv in c) hits[kv.Key] = hits.GetValueOrDefault(kv.Key) + kv.Value;
            if (first.Length == 0 && e.Length > 0) first = nm + ": " + e;
        }
        var uDrop = hits.GetValueOrDefault("dropped");
        // Drops may reach 1/50 of the checked pieces under integer division: 120 checked pieces
        // allow 2 drops and fail on 3.
        t.Report("hull.walkable_clearance", intrude == 0 && !(uDrop > n2 / 50), $"{suite.Count} ships, {n2} pieces next to walkable cells checked; intruding {intrude} (after squash; dropped {uDrop}) [{string.Join(" ", hits.Select(kv => $"{kv.Key}:{kv.Value}"))}] {first}");

        // Barbette orientation: for every grid rotation the mount's up axis is the yaw
        // axis and its mesh stays inside the hull+weapon box grown by 0.3 m.
        int to = 0, tr = 0, ui = 0, up = 0; var uv = "";
        // Counters: to is the number of rotations tried, ui the barbettes placed, tr those whose
        // axis matches yaw, and up the meshes leaving the box; uv keeps the first failure message.
        var vc = kit.Cell;
        // All 24 axis-aligned grid rotations of a cube are tried.
        for (byte ri = 0; ri < 24; ri++)
        {
            var bp = new Blueprint { Id = Guid.NewGuid(), Name = "barbette" };
            // A solid 3x3x3 block of structure cells centred on the origin serves as the hull.
            for (var x = -1; x <= 1; x++) for (var y = -1; y <= 1; y++) for (var z = -1; z <= 1; z++)
                        bp.Add("structure_block_s", new Int3(x, y, z));
            // baseCell is the rotated up neighbour of the centre, and it sets the yaw axis the
            // mount must follow.
            var baseCell = GridRotation.Rotate(ri, new Int3(0, 1, 0));
            var donor = GridRotation.Rotate(ri, new Int3(1, 1, 2));
            // Absolute values of the rotated (1,1,2) are passed with baseCell to AxisOffset to
            // position the cannon for this rotation.
            donor = new Int3(Math.Abs(donor.X), Math.Abs(donor.Y), Math.Abs(donor.Z));
            bp.Add("cannon_s", new Int3(AxisOffset(baseCell.X, donor.X), AxisOffset(baseCell.Y, donor.Y), AxisOffset(baseCell.Z, donor.Z)), ri);
            var bk = HullSkin.Build(bp, GameData.Modules, null, kit, includeWindows: true);
            to++;
            var mnt = bk.Pieces.FirstOrDefault(p => p.Name.StartsWith("hull_barbette", StringComparison.Ordinal));
            // A missing barbette records the first failure message and skips the axis and bounds
            // checks for this rotation.
            if (mnt == null) { uv = uv.Length > 0 ? uv : $"rot {ri}: no barbette"; continue; }
            ui++;
            var yaw = new Vector3(baseCell.X, baseCell.Y, baseCell.Z);
            // A dot above 0.999 accepts only a mount up axis that lines up with the yaw direction.
            if (mnt.Xform.Basis.Y.Normalized().Dot(yaw) > 0.999f) tr++;
            else if (uv.Length == 0) uv = $"rot {ri}: axis {mnt.Xform.Basis.Y} vs yaw {yaw}";
            var ringCells = new ShipGrid(bp.Modules, GameData.Modules).Modules.Values.SelectMany(m => m.Cells).ToList();
            // The hull+weapon box spans every module cell; the max corner adds one cell so the
            // last cell is included.
            var ringMin = new Vector3(ringCells.Min(q => q.X), ringCells.Min(q => q.Y), ringCells.Min(q => q.Z)) * vc;
            var ringMax = (new Vector3(ringCells.Max(q => q.X), ringCells.Max(q => q.Y), ringCells.Max(q => q.Z)) + Vector3.One) * vc;
            var ring = new Aabb(ringMin, ringMax - ringMin);
            var clear = ring.Grow(0.30f);
            // Pieces without local bounds skip the check; otherwise the transformed bounds must
            // fit inside the box grown by 0.3 m.
            if (HullSkinView.LocalBounds(mnt.Name) is { } lb && !clear.Encloses(mnt.Xform * lb)) { up++; uv = uv.Length > 0 ? uv : $"rot {ri}: barbette {mnt.Xform * lb} leaves hull+weapon box"; }
        }
        // A gun beside a hull module, not on it, gets no barbette.
        var freeGun = new Blueprint { Id = Guid.NewGuid(), Name = "freegun" };
        freeGun.Add("structure_block_s", new Int3(0, 0, 0));
        // The cannon's cell is next to the block, not on it, so no barbette is expected.
        freeGun.Add("cannon_s", new Int3(1, 0, 0));
        var freeBk = HullSkin.Build(freeGun, GameData.Modules, null, kit, includeWindows: true);
        var standGunsClean = !freeBk.Pieces.Any(p => p.Name.StartsWith("hull_barbette", StringComparison.Ordinal));
        // Every rotation must place a barbette aligned with yaw and inside the box, and the free
        // gun must get none.
        t.Report("hull.barbette_orientation", ui == to && tr == to && up == 0 && standGunsClean, $"{to} rotations: placed {ui}, axis = yaw axis {tr}, intrusions >0.3 m {up}; gun beside (not on) hull gets none={standGunsClean} {uv}");

        // Bow-element structural rules: an extension column at the bow carries no prow,
        // chins stay off the lowest row, at most one tip, and shaping pieces grow None < Subtle <= Full.
        {
            // zc counts rule violations across all sub-checks, and zf collects their detail lines.
            int zc = 0; var zf = new List<string>();
            foreach (var name in new[] { "starter_gunship_bastion", "starter_fighter_dart", "starter_prospector" })
            {
                var alt = GameData.Content.Blueprints[name].Blueprint.Clone();
                alt.HullShaping = HullShaping.Full;
                var altCells = new ShipGrid(alt.Modules, GameData.Modules).Modules.Values.SelectMany(mm => mm.Cells).ToList();
                // The extension is attached on the ship's minimum-X side, at the frontmost Z and
                // lowest Y of that side.
                var minX = altCells.Min(q => q.X);
                var zFront = altCells.Where(q => q.X == minX).Min(q => q.Z);
                var ang = altCells.Where(q => q.X == minX && q.Z == zFront).Min(q => q.Y);
                // Two blocks extend that point further along -X, at minX-1 and minX-2.
                Int3[] added = [new Int3(minX - 1, ang, zFront), new Int3(minX - 2, ang, zFront)]; foreach (var p in added) alt.Add("structure_block_s", p);
                var bk = HullSkin.Build(alt, GameData.Modules, null, kit, includeWindows: true);
                // Prow and cheek pieces depending on either added cell break the rule that an
                // extension carries no prow.
                var prowN = bk.Pieces.Count(p => (p.Kind.StartsWith("prow", StringComparison.Ordinal) || p.Name.StartsWith("hull_cheek", StringComparison.Ordinal)) && p.Deps.Any(d => added.Contains(d)));
                // minY includes the added cells, so the lowest row covers the extension too.
                var minY = altCells.Concat(added).Min(q => q.Y);
                // Chins depending on any cell at or below the lowest row are violations.
                var chinN = bk.Pieces.Count(p => p.Name.StartsWith("hull_prow_chin", StringComparison.Ordinal) && p.Deps.Any(d => d.Y <= minY));
                var tipN = bk.Pieces.Count(p => p.Name == "hull_prow_tip");
                // A ship with more than one tip adds one violation, not one per extra tip.
                zc += prowN + chinN + (tipN > 1 ? 1 : 0);
                zf.Add($"{name}: bow pieces on extension {prowN}, chins on lowest row {chinN}, tips {tipN}, bow rows {bk.BowRows}");
            }
            // The gunship is cloned once and its HullShaping is changed in place for each mode.
            var gun = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone();
            var ths = new Dictionary<HullShaping, int>();
            foreach (var mode in new[] { HullShaping.None, HullShaping.Subtle, HullShaping.Full })
            {
                gun.HullShaping = mode;
                // Base skin kinds are filtered out, so what remains counts as shaping pieces.
                var depth = HullSkin.Build(gun, GameData.Modules, null, kit, includeWindows: true).Pieces.Where(p => p.Kind is not ("face" or "panel" or "frame" or "mount" or "edge_convex" or "edge_concave" or "corner_convex" or "corner_concave" or "transition" or "window")).ToList();
                ths[mode] = depth.Count;
                // Any shaping piece in None mode is listed by kind in the detail text.
                if (mode == HullShaping.None && depth.Count > 0) zf.Add("None has: " + string.Join(",", depth.GroupBy(p => p.Kind).Select(k => $"{k.Key}:{k.Count()}")));
                // Each shaping mode must also pass the coverage check.
                zc += Check(gun, kit).Item1 ? 0 : 1;
            }
            var confine = new Blueprint { Id = Guid.NewGuid(), Name = "bow", HullShaping = HullShaping.Full };
            // The bow test block is 3 wide, 2 high and 5 deep, with a two-block side extension at
            // x = -2 and -3 on the bottom row.
            for (var cx = -1; cx <= 1; cx++) for (var cy = 0; cy <= 1; cy++) for (var cz = 0; cz <= 4; cz++)
                        confine.Add("structure_block_s", new Int3(cx, cy, cz));
            Int3[] side = [new Int3(-2, 0, 0), new Int3(-3, 0, 0)];
            foreach (var p in side) confine.Add("structure_block_s", p);
            var cb = HullSkin.Build(confine, GameData.Modules, null, kit, includeWindows: true);
            var extProw = cb.Pieces.Count(p => p.Kind.StartsWith("prow", StringComparison.Ordinal) || p.Kind == "env_prow");
            var extPart = cb.Pieces.Count(p => (p.Kind.StartsWith("prow", StringComparison.Ordinal) || p.Kind == "env_prow" || p.Name.StartsWith("hull_cheek", StringComparison.Ordinal)) && p.Deps.Any(d => side.Contains(d)));
            var extChins = cb.Pieces.Count(p => p.Name.StartsWith("hull_prow_chin", StringComparison.Ordinal));
            zf.Add($"bow block + 2-block side extension: main bow rows {cb.BowRows}, prow pieces {extProw}, on extension {extPart}, chins {extChins} (lowest row = ship bottom -> none)");
            // The main bow needs bow rows and prow pieces, while the extension gets no prow pieces
            // and the block gets no chins, since its lowest row is the ship bottom.
            zc += cb.BowRows > 0 && extProw > 0 && extPart == 0 && extChins == 0 ? 0 : 1;
            // Shaping counts must grow from zero in None mode to a positive count in Subtle, with
            // Full at least as large as Subtle.
            var asym = ths[HullShaping.None] == 0 && ths[HullShaping.Subtle] > 0 && ths[HullShaping.Full] >= ths[HullShaping.Subtle];
            t.Report("hull.bow_rules", zc == 0 && asym, string.Join("; ", zf) + $"; shaping pieces None/Subtle/Full = {ths[HullShaping.None]}/{ths[HullShaping.Subtle]}/{ths[HullShaping.Full]}");
        }

        // Armour shapes: no skin, shaping or transition piece lands on a shape cell,
        // None mode adds no shaping pieces, and the bake is deterministic.
        {
            var beveled = BeveledBox();
            beveled.HullShaping = HullShaping.Full;
            var box = new ShipGrid(beveled.Modules, GameData.Modules);
            // Shape cells are the cells of modules that HullSkin.IsShapeModule accepts.
            var shapeCells = new HashSet<Int3>(box.Modules.Values.Where(m => HullSkin.IsShapeModule(m.Definition)).SelectMany(m => m.Cells));
            var shaped = HullSkin.Build(beveled, GameData.Modules, null, kit, includeWindows: true);
            var (ok, msg) = Check(beveled, kit);
            // Covers entries give a cell first; any skin piece covering a shape cell counts.
            var coverN = shaped.Pieces.Count(p => p.Covers.Any(cv => shapeCells.Contains(cv.Item1)));
            // Pieces occupying a shape cell or a ShapeOpen cell count as intruders.
            var intruders = shaped.Pieces.Count(p => p.Occupies.Any(q => shapeCells.Contains(q) || shaped.ShapeOpen.Contains(q)));
            var onShape = shaped.Pieces.Count(p => p.Kind == "transition" && p.Deps.Any(shapeCells.Contains));
            // Block faces exposed against sloped sides are reported but do not affect the pass.
            var exposedOnShape = shaped.Exposed.Count(e => shapeCells.Contains(e.Item1 + e.Item2));
            beveled.HullShaping = HullShaping.None;
            var noneBuild = HullSkin.Build(beveled, GameData.Modules, null, kit, includeWindows: true);
            // In None mode, any piece that occupies cells counts as a shaping piece.
            var degenerateShaping = noneBuild.Pieces.Count(p => p.Occupies.Length > 0);
            // The determinism check here uses the None-mode blueprint and the default kit on both
            // sides.
            var rev = beveled.Clone(); rev.Modules = rev.Modules.OrderByDescending(m => m.Slot).ToList();
            var det = noneBuild.Hash() == HullSkin.Build(rev, GameData.Modules, null, kit, includeWindows: true).Hash();
            t.Report("hull.armor_shapes", shapeCells.Count > 0 && ok && coverN == 0 && intruders == 0 && onShape == 0 && degenerateShaping == 0 && det,
                $"{shapeCells.Count} shape cells; skin on shape faces {coverN}, shaping into shape/open space {intruders}, ramps onto shapes {onShape}, block faces exposed against sloped sides {exposedOnShape}, None-mode shaping pieces {degenerateShaping}, deterministic={det}; {msg}");
        }

        // Windows: one pane per exposed horizontal face of a window room, none on shared
        // faces, independent of slot order, and matched by the interior dressing.
        var wBp = WindowShip();
        var wGrid = new ShipGrid(wBp.Modules, GameData.Modules);
        var occ = new HashSet<Int3>(wGrid.Modules.Values.SelectMany(m => m.Cells));
        var wSkin = HullSkin.Build(wBp, GameData.Modules, null, kit, includeWindows: true);
        // A window whose neighbour across the face is occupied sits on a shared face.
        var durinExposed = wSkin.Windows.Count(w => occ.Contains(w.Item1 + w.Item2));
        // A window counts as wrong if its cell has no slot, the slot's module is not a window
        // room, or its face is vertical.
        var roomEnds = wSkin.Windows.Count(w => !wGrid.TryGetSlotAt(w.Item1, out var s) || !HullKit.WindowRooms.Contains(wGrid.Modules[s].Definition.Id) || w.Item2.Y != 0);
        var panels = wSkin.Pieces.Count(p => p.Name == "hull_window_panel");
        var wChecks = Check(wBp, kit).Item1;
        var wEx = wBp.Clone();
        wEx.Modules = wEx.Modules.OrderByDescending(m => m.Slot).ToList();
        // Both the window list, in order, and the hash must match after the slot reorder.
        var wExtra = wSkin.Windows.SequenceEqual(HullSkin.Build(wEx, GameData.Modules, null, kit, includeWindows: true).Windows) && wSkin.Hash() == HullSkin.Build(wEx, GameData.Modules, null, kit, includeWindows: true).Hash();
        // The expected window count is each window-room cell's exposed horizontal faces with an
        // unoccupied neighbour, summed over four directions.
        var eyehole = wGrid.Modules.Values.Where(m => HullKit.WindowRooms.Contains(m.Definition.Id)).SelectMany(m => m.Cells).Sum(c => new Int3[] { new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1) }.Count(d => !occ.Contains(c + d) && wSkin.Exposed.Contains((c, d))));
        // Interior dressing is generated with a provider that returns nothing, and its window
        // count must equal the skin's.
        var fDress = InteriorDressing.Generate(wBp, GameData.Modules, null, _ => []);
        t.Report("hull.windows", wSkin.Windows.Count > 0 && durinExposed == 0 && roomEnds == 0 && panels == wSkin.Windows.Count && wSkin.Windows.Count == eyehole && wChecks && wExtra && fDress.Windows == wSkin.Windows.Count,
            $"{wSkin.Windows.Count} windows (expected {eyehole}), on shared faces {durinExposed}, wrong room/face {roomEnds}, outside panels {panels}, inside {fDress.Windows} ({fDress.WindowsWithoutInfill} without a wall infill yet), coverage ok={wChecks}, deterministic={wExtra}");

        // The irregular layout must give open faces, at least four frames, and at least one cowl
        // and one barbette.
        var open = HullSkin.Build(Irregular(), GameData.Modules, null, kit, includeWindows: true);
        t.Report(
            "hull.openings",
            open.OpenFaces.Count > 0 && open.Count("frame") >= 4
                && open.Pieces.Any(p => p.Name.StartsWith("hull_cowl"))
                && open.Pieces.Any(p => p.Name.StartsWith("hull_barbette")),
            $"open faces {open.OpenFaces.Count}; frames {string.Join(",", open.Pieces.Where(p => p.Kind == "frame").Select(p => p.Name.Replace("hull_frame_", "")))}; cowls {open.Pieces.Count(p => p.Name.StartsWith("hull_cowl"))}; barbettes {open.Pieces.Count(p => p.Name.StartsWith("hull_barbette"))}; prows {open.Count("prow")}, wedges {open.Count("wedge")}, belts {open.Count("belt")}, nacelles {open.Count("nacelle")}"
        );

        // Determinism: module add/remove order must not change the bake.
        var grown = GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint;
        // Slot*7919 % 101 scrambles the order: slot 1 gives key 41 and slot 2 gives key 82, and
        // equal keys keep their original order.
        var reorder = grown.Clone(); var mods = reorder.Modules; reorder.Modules = [.. mods.OrderBy(m => m.Slot * 7919 % 101)];
        var h1 = HullSkin.Build(grown, GameData.Modules, null, kit, includeWindows: true).Hash();
        // Client B uses the parsed kit, so the hash also has to agree across kit instances.
        var h2 = HullSkin.Build(reorder, GameData.Modules, null, raw, includeWindows: true).Hash();
        t.Report("hull.determinism", h1 == h2, $"client A {h1:x16} client B {h2:x16}");

        var view = new HullSkinView();
        t.AddChild(view);
        var mats = HullSkin.Build(grown, GameData.Modules, null, kit, includeWindows: true);
        // The first Apply sets the baseline chunk and draw-call numbers read just below.
        view.Apply(mats, mats.Exposed);
        var chunks = view.ChunkCount;
        var cells = view.DrawCalls;
        var legacy = view.LegacyDrawCalls;

        // Incremental update: removing one module rebuilds only some chunks, and
        // re-applying the same result rebuilds nothing.
        var lost = grown.Modules.First(m => m.ModuleId == "structure_block_s").Slot;
        // order lists every slot but the first structure_block_s, so the partial build leaves that
        // module out.
        var order = grown.Modules.Where(m => m.Slot != lost).Select(m => m.Slot).ToList();
        var partial = HullSkin.Build(grown, GameData.Modules, order, kit, includeWindows: true);
        view.Apply(partial, mats.Exposed);
        // Losing one module must rebuild at least one group and no more than the chunk count.
        var rebuilt = view.GroupsRebuilt;
        view.Apply(partial, mats.Exposed);
        // Applying the identical partial result again must rebuild nothing.
        var reappliedRebuilt = view.GroupsRebuilt;
        // lostCell is the first cell of the removed module, taken from a grid of the full
        // blueprint.
        var lostCell = new ShipGrid(grown.Modules, GameData.Modules).Modules[lost].Cells[0];

        // No remaining piece may depend on the lost cell, and the view must show scorched pieces.
        var noScorch = partial.Pieces.All(p => !p.Deps.Contains(lostCell));
        var (okPartial, msgPartial) = Check(grown, kit, order);
        t.Report(
            "hull.incremental",
            noScorch && okPartial && view.Scorched > 0 && rebuilt >= 1 && rebuilt <= view.ChunkCount && reappliedRebuilt == 0,
            $"gunship draw calls {cells} near / {view.DrawCallsFar} far (legacy MultiMesh renderer: {legacy}); chunks {chunks}, rebuilt after loss {rebuilt}, re-apply unchanged {reappliedRebuilt}; scorched pieces {view.Scorched}; no piece depends on the lost cell={noScorch}; coverage after loss ok={okPartial}"
        );
        // One frame passes before the view is freed.
        await t.Frame(); view.QueueFree();

        // Same question through ShipVisual: adding a block in the editor rebuilds the skin,
        // turning the skin off shows the raw exteriors, and turning it back on hides them again.
        var visual = new ShipVisual { SkinSync = true };
        // ShipVisual with SkinSync on rebuilds its skin as part of Build.
        t.AddChild(visual);
        var editorShip = Irregular();
        visual.Build(editorShip, GameData.Modules);
        // baseN falls back to 0 when there is no skin or no result yet.
        var baseN = visual.Skin?.Last?.Pieces.Count ?? 0;
        var open2 = new ShipGrid(editorShip.Modules, GameData.Modules).Modules.Values.SelectMany(m => m.Cells).ToHashSet();
        // The new cell is a free +X neighbour of an occupied cell, the one with the largest X and
        // then the largest Z.
        var extra = open2.Select(c => c + new Int3(1, 0, 0)).Where(c => !open2.Contains(c)).OrderBy(c => c.X).ThenBy(c => c.Z).Last();
        editorShip.Add("structure_block_s", extra);
        visual.Build(editorShip, GameData.Modules);
        var extraSkin = visual.Skin?.Last;
        var extraChecks = Check(editorShip, kit).Item1;
        // After adding the block, the pass allows at most ChunkCount + 1 groups rebuilt and needs
        // a changed piece count.
        var afterAdd = extraSkin != null && extraSkin.Occupied.Contains(extra) && extraSkin.Pieces.Count != baseN && extraChecks && visual.Skin!.GroupsRebuilt >= 1 && visual.Skin.GroupsRebuilt <= visual.Skin.ChunkCount + 1;
        var quietAdd = visual.Skin?.GroupsRebuilt ?? -1;
        // Turning the skin off and rebuilding should hide the skin and show the raw block
        // exteriors.
        visual.SkinEnabled = false;
        visual.Build(editorShip, GameData.Modules);
        // A frame passes before visibility is read.
        await t.Frame();
        var exteriorsShown = Exteriors(visual).Count(e => e.IsVisibleInTree());
        var rawShown = visual.Skin is { Visible: false } && exteriorsShown > 0;
        visual.SkinEnabled = true;
        visual.Build(editorShip, GameData.Modules);
        await t.Frame();
        var exteriorsAfter = Exteriors(visual).Count(e => e.IsVisibleInTree());
        // With the skin back on, it must be visible, still contain the added cell, and show fewer
        // exteriors than when it was off.
        var afterRemove = visual.Skin is { Visible: true } && (visual.Skin.Last?.Occupied.Contains(extra) ?? false) && exteriorsAfter < exteriorsShown;
        t.Report(
            "hull.builder_live",
            afterAdd && rawShown && afterRemove,
            $"add structure_block_s at {extra}: pieces {baseN} -> {extraSkin?.Pieces.Count}, coverage ok={extraChecks}, chunks rebuilt {quietAdd}/{visual.Skin?.ChunkCount}; raw blocks: skin hidden + {exteriorsShown} exteriors shown={rawShown}; skin back on, exteriors {exteriorsAfter}={afterRemove}"
        );
        visual.QueueFree();
        // Freeing the visual gets a frame to settle before the interior dressing checks start.
        await t.Frame();

        await InteriorDressingTests.Run(t);

        // Performance runs on generated ships of 50, 150 and 256 modules.
        var sizes = new[] { 50, 150, 256 };
        foreach (var n in sizes)
        {
            var big = Grown(n, n);
            // r is assigned on every pass of the loop below, so it is set before use.
            var ms = 0.0; HullSkin.Result r = null!;
            // Build time is averaged over three builds, and the average must stay under 250 ms.
            for (var i = 0; i < 3; i++) { r = HullSkin.Build(big, GameData.Modules, null, kit, includeWindows: true); ms += r.Milliseconds; }
            // Each result is applied to a fresh view only to read draw-call and chunk counts for
            // the report.
            var v = new HullSkinView(); t.AddChild(v); v.Apply(r, r.Exposed);
            if (System.Environment.GetEnvironmentVariable("BRARATO_HULL_NOTES") == "1")
                GD.Print($"NOTES perf_{n}: {string.Join(" | ", r.EnvNotes.Where(x => x.StartsWith("shell timing")))}");
            t.Report(
                $"hull.perf_{n}",
                ms / 3 < 250,
                $"{big.Modules.Count} modules: {ms / 3:0.0} ms generation (worker thread; envelope {r.EnvelopeMs:0.0} ms), {r.Pieces.Count} pieces, {v.DrawCalls} draw calls near / {v.DrawCallsFar} beyond {800f:0} m (legacy MultiMesh renderer: {v.LegacyDrawCalls}), {v.ChunkCount} chunks"
            );
            v.QueueFree();
        }
    }

}
