/*
 * Checks that no two flat, upward-facing deck triangles with different materials overlap at the
 * same height over walkable floor, since such pairs would z-fight on screen. The run covers a
 * short corridor blueprint built in the test and every starter blueprint. Each one gets a grid and
 * a real ShipVisual, with door infills hidden and seam trims placed on side openings. UpFaces
 * collects the deck triangles in ship space and buckets them by XZ footprint. Each pair in a
 * bucket with different materials and heights within Coplanar is measured with OverlapArea, and
 * pairs above MinArea are counted and reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Tests;

/// <summary>
/// Builds the visuals of a test corridor run and every starter ship, adds seam trims
/// on the side openings, and checks that no two upward-facing deck triangles of
/// different materials lie coplanar and overlapping over a walkable cell, which would
/// z-fight on screen.
/// </summary>
public static class FloorZFightTests
{
    public static async Task Run(TestRunner t)
    {
        var ships = new List<(string Id, Blueprint Bp)>();
        // The corridor variants are laid along Z at rotation 0, so their joins form seams between
        // different pieces.
        var seam = new Blueprint { Id = Guid.NewGuid(), Name = "corridor_run" };
        foreach (var z in new[] { 0, 1, 2 })
            seam.Add("corridor", new Int3(0, 0, z), 0);
        seam.Add("corridor_long", new Int3(0, 0, 3), 0);
        seam.Add("corridor_cross", new Int3(0, 0, 6), 0);
        seam.Add("corridor_corner", new Int3(0, 0, 7), 0);
        ships.Add(("corridor_run", seam));
        // Adds every content blueprint whose id starts with "starter_", compared ordinally.
        ships.AddRange(GameData.Content.Blueprints.Values.Where(b =>
            b.Id.StartsWith("starter_", StringComparison.Ordinal)).Select(b => (b.Id, b.Blueprint)));

        // The trim scene is optional, but without it no trims are placed, seams stays 0 and the
        // final report fails.
        var trimScene = ResourceLoader.Exists("res://assets/interior/interior_seam_trim.glb")
            ? GD.Load<PackedScene>("res://assets/interior/interior_seam_trim.glb") : null;
        int pairs = 0, tris0 = 0, seams = 0;
        var issues = new List<string>();
        foreach (var (id, bp) in ships)
        {
            ShipGrid grid;
            // If the grid cannot be built, the error is recorded and the ship is skipped.
            try { grid = new ShipGrid(bp, GameData.Modules); }
            catch (Exception e) { issues.Add(id + ": grid " + e.Message); continue; }
            var g = new InteriorGrid(grid);
            // Maps a cell to its module slot, or -1 when no slot holds that cell.
            int SlotOf(Int3 c) => grid.TryGetSlotAt(c, out int s) ? s : -1;

            // The real visual: a merge-eligible build would merge the deck faces into
            // the hull mesh and this whole module would see nothing.
            ShipVisual.ClearMergeCache();
            var v = new ShipVisual { Name = "FloorZFight", MergeStatic = false, SkinSync = true, SkinEnabled = false };
            t.AddChild(v);
            v.Build(bp, GameData.Modules);
            await t.Frame();
            DoorInfills.HideAll(v, v, g, SlotOf, new List<Node3D>());
            // Only openings whose normal is close to horizontal (|Y| < 0.9) get a trim. Each trim
            // faces along the opening's normal and is lifted 0.15 above its floor point.
            foreach (var pa in InteriorOpenFaces.Of(g, SlotOf).Where(p => Mathf.Abs(p.Normal.Y) < 0.9f))
                if (trimScene?.Instantiate() is Node3D tm)
                {
                    v.AddChild(tm);
                    tm.Transform = new Transform3D(Basis.LookingAt(pa.Normal, Vector3.Up), pa.Floor + new Vector3(0, 0.15f, 0));
                    seams++;
                }

            // The deck is the deck: every upward-facing visible triangle in the band just
            // above floor level over a walkable cell.
            var decks = g.Walkable.Select(c => InteriorGrid.FloorPos(c).Y).Distinct().ToList();
            // A triangle's centroid is raised 0.3 before looking up its cell, so the cell tested
            // is the one it floors. Its height must fall between 0.11 and 0.25 above the floor
            // height of some walkable cell.
            var faces = UpFaces(v, p => g.IsWalkable(InteriorGrid.CellOf(p + new Vector3(0, 0.3f, 0)))
                && decks.Any(d => p.Y > d + 0.11f && p.Y < d + 0.25f));
            tris0 += faces.Count;

            // Bucket by footprint so this stays linear.
            var bins = new Dictionary<(int, int), List<int>>();
            for (int i = 0; i < faces.Count; i++)
            {
                var (lo, hi) = Box(faces[i]);
                // Bins are 0.25 wide. A footprint spanning X 0.1 to 0.6 lands in bins u = 0, 1 and
                // 2, so one triangle can sit in several bins.
                for (int u = Mathf.FloorToInt(lo.X / 0.25f); u <= Mathf.FloorToInt(hi.X / 0.25f); u++)
                    for (int w = Mathf.FloorToInt(lo.Y / 0.25f); w <= Mathf.FloorToInt(hi.Y / 0.25f); w++)
                    {
                        if (!bins.TryGetValue((u, w), out var l)) bins[(u, w)] = l = new List<int>();
                        l.Add(i);
                    }
            }
            var seen = new HashSet<(int, int)>();
            var owners = new HashSet<string>();
            foreach (var l in bins.Values)
                for (int a = 0; a < l.Count; a++)
                    for (int c = a + 1; c < l.Count; c++)
                    {
                        var p = faces[l[a]]; var q = faces[l[c]];
                        // Triangles of the same material are never reported, nor are those whose
                        // heights differ by Coplanar or more.
                        if (p.Mat == q.Mat || Mathf.Abs(p.Y - q.Y) >= Coplanar) continue;
                        // Pairs that share several bins are tested only once, keyed by their
                        // ordered indices.
                        if (!seen.Add((Math.Min(l[a], l[c]), Math.Max(l[a], l[c])))) continue;
                        float ov = OverlapArea(p, q);
                        // Pairs that only touch along an edge give near-zero area and are ignored.
                        if (ov <= MinArea) continue;
                        pairs++;
                        string owner = string.Join(" ~ ", new[] { p.Node, q.Node }.Order());
                        // Every overlapping pair counts toward the result, but each node pair is
                        // described only once and the list stops at 12 entries.
                        if (owners.Add(owner) && issues.Count < 12)
                            issues.Add($"{id}: {p.Node} {Box(p)} y {p.Y:0.0000} ~ {q.Node} {Box(q)} y {q.Y:0.0000}: {ov * 10000:0.0} cm²");
                    }
            // QueueFree takes effect at the end of the frame, so waiting one frame removes this
            // visual before the next ship is built.
            v.QueueFree();
            await t.Frame();
        }
        // The test passes only if deck faces and seam trims were found and no overlapping pair
        // remains.
        t.Report("interior.floor_zfight", tris0 > 0 && seams > 0 && pairs == 0,
            $"{ships.Count} ships, {tris0} upward deck faces, {seams} seam trims: {pairs} coplanar overlapping pairs of different materials (<{Coplanar * 1000:0.0} mm); " + string.Join(" | ", issues));
    }

    /// <summary>Every visible, non-transparent interior triangle that lies flat and faces
    /// up, in the ship's space, projected to its XZ footprint.</summary>
    private static List<Tri> UpFaces(ShipVisual v, Func<Vector3, bool> inBand)
    {
        var outv = new List<Tri>();
        var mats = new Dictionary<ulong, int>();
        // The inverse of the visual's global transform makes xf map each mesh's local vertices
        // into ship space.
        var inv = v.GlobalTransform.AffineInverse();
        foreach (var mi in v.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            if (!mi.IsVisibleInTree()) continue;
            var mesh = mi.Mesh; if (mesh is null) continue;
            var xf = inv * mi.GlobalTransform;
            for (int s = 0; s < mesh.GetSurfaceCount(); s++)
            {
                var arrs = mesh.SurfaceGetArrays(s);
                if (arrs[(int)Mesh.ArrayType.Vertex].VariantType == Variant.Type.Nil) continue;
                var mat = mi.GetActiveMaterial(s);
                // Blended transparent surfaces are skipped, while opaque and alpha-scissor ones
                // are kept. Materials that are not BaseMaterial3D are kept as well.
                if (mat is BaseMaterial3D bm && bm.Transparency is not (BaseMaterial3D.TransparencyEnum.Disabled or BaseMaterial3D.TransparencyEnum.AlphaScissor)) continue;
                ulong mid = mat?.GetInstanceId() ?? 0;
                // Each material instance gets a dense index in the order it is first seen. A
                // missing material uses id 0.
                if (!mats.TryGetValue(mid, out int midx)) mats[mid] = midx = mats.Count;
                string node = $"{mi.GetParent()?.Name}/{mi.Name}:{(string.IsNullOrEmpty(mat?.ResourceName) ? $"surf{s}" : mat!.ResourceName)}";
                var v3 = (Vector3[])arrs[(int)Mesh.ArrayType.Vertex];
                // Surfaces without an index array are read as consecutive vertex triples.
                var idx = arrs[(int)Mesh.ArrayType.Index].VariantType != Variant.Type.Nil ? (int[])arrs[(int)Mesh.ArrayType.Index] : Enumerable.Range(0, v3.Length).ToArray();
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    var a = xf * v3[idx[i]]; var b = xf * v3[idx[i + 1]]; var c = xf * v3[idx[i + 2]];
                    var n = (b - a).Cross(c - a);
                    // Skips degenerate triangles, triangles whose normal is not within about
                    // 0.9999 of vertical, and triangles whose corner heights differ by more than
                    // 0.5 mm.
                    if (n.Length() < 1e-8f || Mathf.Abs(n.Normalized().Y) < 0.9999f || Mathf.Max(Mathf.Max(a.Y, b.Y), c.Y) - Mathf.Min(Mathf.Min(a.Y, b.Y), c.Y) > 0.0005f) continue;
                    // With Godot's clockwise front-face winding, an upward front face has a cross
                    // product pointing down, so a positive Y here means the triangle faces down.
                    if (n.Y > 0) continue;
                    float y = (a.Y + b.Y + c.Y) / 3;
                    if (inBand((a + b + c) / 3))
                        outv.Add(new Tri(new(a.X, a.Z), new(b.X, b.Z), new(c.X, c.Z), y, midx, node));
                }
            }
        }
        return outv;
    }

    /// <summary>
    /// Coplanar is a height tolerance of 0.8 mm. MinArea is in square metres, which is 0.01 cm²
    /// given the ×10000 used in the report.
    /// </summary>
    private const float Coplanar = 0.0008f, MinArea = 1e-6f, Bucket = 0.25f;

    /// <summary>
    /// A, B and C hold the XZ footprint (world Z stored in Y), Y is the mean height, Mat is the
    /// dense material index and Node is a readable label.
    /// </summary>
    private readonly record struct Tri(Vector2 A, Vector2 B, Vector2 C, float Y, int Mat, string Node);
    private static (Vector2 Lo, Vector2 Hi) Box(Tri t) => (new Vector2(t.A.X, t.A.Y).Min(t.B).Min(t.C), new Vector2(t.A.X, t.A.Y).Max(t.B).Max(t.C));

    /// <summary>True intersection area of two triangles (no shrink): the first is
    /// clipped against each edge of the second.</summary>
    private static float OverlapArea(Tri p, Tri q)
    {
        var (plo, phi) = Box(p); var (qlo, qhi) = Box(q);
        // Boxes that only touch give zero, which saves the clipping work.
        if (plo.X >= qhi.X || qlo.X >= phi.X || plo.Y >= qhi.Y || qlo.Y >= phi.Y) return 0;
        // Both triangles are made counterclockwise so that a non-negative Side means inside an
        // edge of q.
        List<Vector2> sp = Ccw([p.A, p.B, p.C]), sq = Ccw([q.A, q.B, q.C]);
        for (int e = 0; e < 3 && sp.Count > 0; e++)
        {
            Vector2 a = sq[e], b = sq[(e + 1) % 3];
            var clip = sp; sp = [];
            for (int i = 0; i < clip.Count; i++)
            {
                var cur = clip[i]; var nxt = clip[(i + 1) % clip.Count];
                float cs = Side(a, b, cur), ns = Side(a, b, nxt);
                if (cs >= 0) sp.Add(cur);
                // When an edge crosses the clip line, the crossing point is found by linear
                // interpolation. With cs = 2 and ns = -1, t = 2/3 along cur→nxt.
                if (cs >= 0 != ns >= 0) sp.Add(cur + (nxt - cur) * (cs / (cs - ns)));
            }
        }
        return Mathf.Abs(Area(sp));
    }
    /// <summary>
    /// Twice the signed area of triangle a, b, p, which is positive when p lies left of a→b.
    /// </summary>
    private static float Side(Vector2 a, Vector2 b, Vector2 p) => (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
    private static float Area(List<Vector2> poly)
    {
        float a = 0;
        // Shoelace sum. For (0,0), (1,0), (0,1) it totals 1, giving an area of 0.5.
        for (int i = 0; i < poly.Count; i++) { var c = poly[i]; var d = poly[(i + 1) % poly.Count]; a += c.X * d.Y - d.X * c.Y; }
        return a / 2;
    }
    /// <summary>
    /// A clockwise triangle is reversed by swapping its last two corners. A zero-area triangle is
    /// returned unchanged.
    /// </summary>
    private static List<Vector2> Ccw(List<Vector2> t) => Area(t) >= 0 ? t : [t[0], t[2], t[1]];
}
