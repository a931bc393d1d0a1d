/*
 * Builds procedural hull-skin meshes: a tapering prow loft, at most one swept wing per side, and
 * side strakes along a body row, each checked by Validate against the environment context. Each
 * builder makes cross-section rings and passes them to Loft. Loft joins consecutive rings with
 * quads, caps one end, picks a winding from a signed volume sum, and writes triangles through
 * Emit. BuildProw and BuildWing return null, with Validate's reason in why, when a mesh is
 * rejected. Wings and StrakeLevel search the body cells for attachment spots, retry with smaller
 * shapes until one validates, and register accepted meshes through AddProc with the body cells
 * they depend on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

public static partial class HullSkin {
    /// <summary>
    /// Lofts five rings forward from zr toward zr - len, each narrower and lower than the last. A
    /// ring is the floor point at x0, the profile points, the floor point at x1, and two bevelled
    /// bottom points, so every ring has prof.Count + 4 vertices.
    /// </summary>
    static ProcMesh BuildProw(List<Vector2> prof, float x0, float x1, float yb, float y0, float minTop,
                              float zr, float len, float bevel, EnvCtx ctx, out string why) {
        float cx = (x0 + x1) / 2f;
        // Example: yb = 0, y0 = 1, minTop = 3 gives yBelt = 1 + 0.38·2 = 1.76 and yNose =
        // 0.42·1.76 + 0.1 ≈ 0.84.
        float yBelt = y0 + 0.38f * (minTop - y0);
        float yNose = yb + 0.42f * (yBelt - yb) + 0.1f;
        var zetas = new[] { 0f, 0.12f, 0.32f, 0.66f, 1f };
        // Half-width factor for each row in zetas. Row 3 with cx = 0 maps x0 = -2 to -1.04, and
        // the last row nearly collapses to the centre line.
        var hwF = new[] { 1f, 0.97f, SillAboveCellBottom, 0.52f, 0.025f };
        var rows = new List<Vector3[]>();
        for (int r = 0; r < zetas.Length; r++) {
            // u drives the top sweep toward the nose and v drives the bottom rise. With zetas[0] =
            // 0, the rear ring copies the profile heights unchanged.
            float z = zr - zetas[r] * len, u = MathF.Pow(zetas[r], FlareU), v = MathF.Pow(zetas[r], 1.7f);
            float yfloor = Mathf.Lerp(yBelt, yNose, zetas[r]);
            // Row r narrows the section about its centre by its half-width factor.
            float Xc(float x) => cx + (x - cx) * hwF[r];
            var ring = new List<Vector3> { new(Xc(x0), yfloor, z) };
            foreach (var p in prof) {
                float yp = Mathf.Lerp(p.Y, yNose + 0.12f, u);
                // The rear ring is left unclamped, so it matches the given profile exactly.
                if (r > 0) {
                    // Keep the sweep below every sight line that runs ahead of the point.
                    foreach (var o in ctx.Sights) {
                        var dp = new Vector3(Xc(p.X), yp, z) - o.Item1; float fA = dp.Dot(o.Item2), fS = dp.Dot(o.Item3);
                        // Applies only to points ahead of the sight origin along Item2 (with 0.05
                        // slack) and inside the Item4..Item5 band along Item3, widened by 0.6 on
                        // each side. The cap falls 9° below Item6 - 0.06, so at fA = 2 it lies
                        // about 0.32 lower.
                        if (fA > -0.05f && fS >= o.Item4 - 0.6f && fS <= o.Item5 + 0.6f)
                            yp = Mathf.Min(yp, o.Item6 - 0.06f - Mathf.Tan(9f * Mathf.Pi / 180f) * Mathf.Max(fA, 0f));
                    }
                    // This floor takes precedence over the sight caps, so a point never sinks to
                    // within 0.04 of the line from y0 to yNose.
                    yp = Mathf.Max(yp, Mathf.Lerp(y0, yNose, u) + 0.04f);
                }
                ring.Add(new Vector3(Xc(p.X), yp, z));
            }
            ring.Add(new Vector3(Xc(x1), yfloor, z));
            // The bottom edge rises from yb to just under yNose with the steeper exponent v, so
            // the underside closes faster than the top near the nose.
            float hw = Mathf.Lerp(yb, yNose - 0.06f, v);
            ring.Add(new Vector3(Xc(x1 - bevel), hw, z));
            ring.Add(new Vector3(Xc(x0 + bevel), hw, z));
            rows.Add(ring.ToArray());
        }
        // Equals prof.Count, because each ring adds four non-profile vertices.
        int nTop = rows[0].Length - 4;
        // Loft passes the vertex index as the second argument. Quads 0 to 2 get zone 0, quads 3 to
        // nTop+1 get zone 2, and the last two bottom quads get zone 1. Loft caps only the nose
        // ring here.
        var pm = Loft(rows, (_, r) => r <= 2 ? (byte)0 : (r <= 1 + nTop ? (byte)2 : (byte)1), false);
        // Vertices 0 and nTop+1 are the two floor points, so one nav box is placed on each side, a
        // quarter of the way from row 3 to the nose row.
        foreach (int ci in new[] { 0, nTop + 1 }) {
            var a = rows[3][ci]; var b = rows[4][ci];
            NavBox(pm, a.Lerp(b, 0.25f), 0.2f);
        }
        why = Validate(pm, ctx);
        return why == null ? pm : null;
    }

    /// <summary>Forward wings: per side, ranks the outward z-runs of the body and builds a sponson on the first one that validates.</summary>
    static void Wings(Result r, EnvCtx ctx, List<Int3> body, float scale) {
        float C = ctx.C;
        int zMin = body.Min(c => c.Z), zMax = body.Max(c => c.Z), yMin = body.Min(c => c.Y),
            yMax = body.Max(c => c.Y), xMin = body.Min(c => c.X), xMax = body.Max(c => c.X);
        // Only z slices from 40% of the body's z range onward are searched. Example: zMin = 0,
        // zMax = 10 gives z0 = 4.
        int z0 = zMin + (int)MathF.Ceiling(0.4f * (zMax - zMin));
        // Pr.Item3 is a height in metres, so dividing by C turns it into a cell row. Without a
        // prow, the row a quarter of the way up the body is used.
        float prowRow = ctx.Prow is { } pr ? Mathf.Floor(pr.Item3 / C) : yMin + 0.25f * (yMax - yMin);
        foreach (int s in new[] { -1, 1 }) {
            var cand = new List<(float Score, int Y, int X, int A, int B)>();
            for (int y = yMin; y <= yMax; y++) {
                // z = zMax + 1 serves as a sentinel that closes the last open run.
                int? start = null; int runZ = 0;   // maximal z-runs meeting the same local outer X
                for (int z = z0; z <= zMax + 1; z++) {
                    int? wall = null;
                    var cells = body.Where(c => c.Y == y && c.Z == z).ToList();
                    if (cells.Count > 0) {
                        int localX = s > 0 ? cells.Max(c => c.X) : cells.Min(c => c.X);
                        var outer = new Int3(localX + s, y, z);
                        // A module face that is open outward continues the envelope.
                        var m = ctx.Occ[new(localX, y, z)];
                        // The face direction is rotated by the module's R and must point straight
                        // out along side s.
                        bool covered = m.Rule.OpenFaces.Any(f => I(m.R * V(Directions.ToInt3(f.Key))) == new Int3(s, 0, 0) && f.Value != "none");
                        if (!ctx.Occ.ContainsKey(outer) && !ctx.Hard.Contains(outer) && !covered) wall = localX;
                    }
                    // A run ends whenever the free outer wall X changes, including when it changes
                    // to or from null.
                    if (wall != start || z == zMax + 1) {
                        if (start is int wx && z - runZ >= 1) {
                            // Longer runs, runs farther out, runs near prowRow and runs farther
                            // aft score higher. Example: s = 1, run z 5..8 ending at z = 9, wx =
                            // 3, y = prowRow gives 4 + 2.1 + 0 + 0.45 = 6.55.
                            float score = (z - runZ) + s * wx * 0.7f - MathF.Abs(y - prowRow) * TopKx + z * 0.05f;
                            cand.Add((score, y, wx, runZ, z - 1));
                        }
                        start = wall; runZ = z;
                    }
                }
            }
            float halfSpan = (xMax - xMin + 1) * C;
            // Takes the top four runs. Each is expanded into the full run, its last three cells
            // and its last two cells. Distinct drops the copies that appear when a run is already
            // that short.
            foreach (var c in cand.OrderByDescending(c => c.Score).ThenBy(c => c.Y).ThenBy(c => c.A).Take(4)
                         .SelectMany(c => new[] { c, c with { A = Math.Max(c.A, c.B - 2) }, c with { A = Math.Max(c.A, c.B - 1) } })
                         .Distinct().ToList()) {
                // The span depends only on the body width and scale, not on the candidate.
                // Example: a width of 6 cells with C = 1 gives 2.7·scale.
                float span = Mathf.Clamp(0.45f * halfSpan, 1.3f * C, 3.4f * C) * scale;
                ProcMesh pm = null;
                // Tries shrinking spans and stops once the span falls below 0.9·C.
                foreach (float th in new[] { 1f, 0.8f, 0.62f, 0.48f }) {
                    if (span * th < 0.9f * C) break;
                    // On the prow's row, the wing is raised to clear prow Item4 by 0.25. Otherwise
                    // it sits 0.42·C above the cell floor.
                    float yw = ctx.Prow is { } pw && Mathf.Abs(c.Y * C - pw.Item3) < 0.1f
                        ? Mathf.Max(pw.Item4 + 0.25f, c.Y * C + 0.6f) : c.Y * C + 0.42f * C;
                    pm = BuildWing(ctx, s, s > 0 ? (c.X + 1) * C : c.X * C, yw, c.A * C, (c.B + 1) * C, span * th,
                                   out string wy);
                    r.EnvNotes.Add($"wing {s} y{c.Y} x{c.X} z{c.A}-{c.B} span {span * th:0.0}: {wy ?? "ok"}");
                    if (pm != null) break;
                }
                if (pm == null) continue;
                // The wing depends on the cells of the run at column X. The break keeps at most
                // one wing per side.
                AddProc(r, "env_wing", pm, Enumerable.Range(c.A, c.B - c.A + 1).Select(z => new Int3(c.X, c.Y, z)).ToArray());
                break;
            }
        }
    }

    /// <summary>One sponson, in local metres: xr root sheer, yw outward height, za/zb front/aft, span off axis.</summary>
    static ProcMesh? BuildWing(EnvCtx ctx, int s, float xr, float yw, float za, float zb, float span,
                               out string why, float thick = 1f) {
        float C = ctx.C, chord = zb - za;
        float sweepBack = 0.78f * span;   // strongly swept wing
        float yDrop     = 0f;             // no scoop
        float thickness = Mathf.Min(0.42f * C, 0.75f * chord) * thick;
        float thinIn    = 0.30f * thick;  // thickness at the tip
        // Loft calls this as zone(ring, vertex). Quad 0 gets zone 2 past the root ring, quads 0 to
        // 2 otherwise get zone 0, and the rest get zone 1.
        byte Zone(int y, int z) => z == 0 ? (byte)(y >= 1 ? 2 : 0) : (z <= 2 ? (byte)0 : (byte)1);

        float[] fr = { 0f, 0.55f, 0.85f, 1f };
        var rings = new List<Vector3[]>();
        foreach (float e in fr) {
            // The leading edge moves aft by 0.78·span between root and tip, and x moves outward on
            // side s.
            float x = xr + s * span * e, z0 = za + sweepBack * e;
            float z1 = zb + yDrop * MathF.Min(e, 0.85f) / 0.85f;
            float topMin = Mathf.Max(1.3f, 0.45f * chord);
            // Keeps a chord of at least topMin, which is at least 1.3, even where the sweep would
            // pass zb.
            z1 = Mathf.Max(z1, z0 + topMin);
            // The tip ring's chord is cut by 42%.
            if (e >= 1f)
                z1 = z1 - 0.42f * (z1 - z0);
            float t = Mathf.Lerp(thickness, thinIn, e);
            float y = yw - ShellGap * e;   // roof height drops by ShellGap toward the tip
            // A seven-point section with the leading edge at Zn(0), a flat top and bottom at ±t/2,
            // and a blunt trailing edge at Zn(1) that is ±0.2·t tall.
            var ring = new[] {
                new Vector3(x, y,                      Zn(0f)),
                new Vector3(x, y + t / 2f,             Zn(0.2f)),
                new Vector3(x, y + t / 2f,             Zn(0.76f)),
                new Vector3(x, y + 0.2f * t,           Zn(1f)),
                new Vector3(x, y - 0.2f * t,            Zn(1f)),
                new Vector3(x, y - t / 2f,             Zn(0.76f)),
                new Vector3(x, y - t / 2f,             Zn(0.2f))
            };
            rings.Add(ring);
            float Zn(float w) => z0 + w * (z1 - z0);   // actual ring z for local profile fraction w
        }
        // With capStart false, only the tip ring is capped and the root stays open against the
        // hull.
        var pm = Loft(rings, Zone, false);
        var tip = rings[^1];
        // The nav box sits midway between the tip's leading point and its first top point, raised
        // by 0.05 and moved aft by 0.25.
        NavBox(pm, tip[0].Lerp(tip[1], 0.5f) + new Vector3(0f, 0.05f, 0.25f), 0.2f);
        why = Validate(pm, ctx);
        return why == null ? pm : null;
    }

    /// <summary>
    /// Side strake along body row y: one mesh per maximal run of z slices whose cross-section validates.
    /// </summary>
    static void StrakeLevel(Result r, EnvCtx ctx, List<Int3> body, float scale, int y, float ys,
                            bool fromProw) {
        float C = ctx.C;
        int zA = body.Min(c => c.Z);
        var walls = new Dictionary<int, (float X0, float X1)>();
        // Each z slice maps to the metre extent of row y's cells: min X·C to (max X + 1)·C.
        foreach (var g in body.Where(c => c.Y == y).GroupBy(c => c.Z)) walls[g.Key] = (g.Min(c => c.X) * C, (g.Max(c => c.X) + 1) * C);
        if (walls.Count < 2) return;
        zA = walls.Keys.Min(); int zE = walls.Keys.Max();
        float halfSpan = (body.Max(c => c.X) - body.Min(c => c.X) + 1) * C;
        // Example: a 6-cell-wide body with C = 1 gives clamp(1.8, 1, 2.4) = 1.8, times scale.
        float strakeW = Mathf.Clamp(0.3f * halfSpan, 1f * C, 2.4f * C) * scale;
        foreach (int s in new[] { -1, 1 }) {
            // A prow-led strake starts at the prow's side extent (Item2 for s > 0, Item1
            // otherwise). Otherwise it starts flush with the front slice's wall.
            float xFront = fromProw && ctx.Prow is { } prow ? (s > 0 ? prow.Item2 : prow.Item1)
                : XOut(walls.Keys.Min());
            float xRear = s > 0 ? walls.Values.Max(w => w.X1) + strakeW
                                : walls.Values.Min(w => w.X0) - strakeW;   // ±0.3·halfSpan
            float z0m = zA * C, z1m = (zE + 1) * C;
            float ysat = (y + 1) * C - 0.06f;        // 0.06 m below the section top
            float deckBot = y * C + 0.03f;           // 0.03 m over the deck
            // Build a run only from vertices that meet width, clearance and whole-mesh rules.
            var run = new SortedDictionary<int, (Vector3[] A, Vector3[] B)>();
            // The body's outer wall on this side at cell row z.
            float XOut(int z) => s > 0 ? walls[z].X1 : walls[z].X0;
            // The strake's outer edge at zm: widening from xFront at the run's front to xRear at
            // its back, never inside the wall xo.
            float XOff(float zm, float xo)
            {
                float x = Mathf.Lerp(xFront, xRear, Mathf.Clamp((zm - z0m) / Mathf.Max(z1m - z0m, 0.01f), 0f, 1f));
                return s > 0 ? Mathf.Max(x, xo) : Mathf.Min(x, xo);
            }
            // One slice of the strake at zm: wall edge to outer edge, deck to top h.
            Vector3[] Quad(float xo, float xa, float zm, float h) =>
                new[] { new Vector3(xo, deckBot, zm), new Vector3(xa, deckBot, zm), new Vector3(xa, h, zm), new Vector3(xo, h, zm) };
            foreach (int z in walls.Keys.Order()) {
                float xo = XOut(z);
                // Tries full width up to ysat, then lower and narrower variants. The first one
                // whose capped box validates is kept for that slice.
                foreach ((float f, float h) in new[] { (1f, ysat), (1f, ys + 0.45f), (0.6f, ys + ShellGap), (0.3f, ys + 0.25f) }) {
                    float xa = xo + (XOff(z * C, xo) - xo) * f, xb = xo + (XOff((z + 1) * C, xo) - xo) * f;
                    // The factors only decrease, so once the front width is under 0.12 every later
                    // try is narrower, and the slice is skipped.
                    if (MathF.Abs(xa - xo) < 0.12f) break;   // narrow run
                    var A = Quad(xo, xa, z * C, h);
                    var B = Quad(xo, xb, (z + 1) * C, h);
                    if (Validate(Loft(new() { A, B }, (_, _) => 0, true), ctx) == null) {
                        run[z] = (A, B); break;
                    }
                }
            }
            var rings = new List<Vector3[]>();
            var deps = new List<Int3>();
            int prev = int.MinValue;
            // A run of two rings or more becomes one strake piece; the run then starts afresh.
            void FlushRun()
            {
                if (rings.Count >= 2) { AddProc(r, "env_strake", Loft(rings, (_, _) => 0, false), deps.ToArray()); r.Fairings++; }
                rings.Clear(); deps.Clear();
            }
            foreach (var (z, (A, B)) in run) {
                // SortedDictionary yields z in ascending order, so any missing slice splits the
                // strake. The initial int.MinValue only triggers a flush of empty lists.
                if (z != prev + 1) FlushRun();
                // When the previous slice used the same width and height, its B ring equals this A
                // ring and is shared. Otherwise both rings are kept, which makes a step at that z.
                if (rings.Count == 0 || rings[^1].Zip(A).Any(q => (q.First - q.Second).Length() > .01f)) rings.Add(A);
                rings.Add(B);
                // OrderBy on c.X·s puts the outermost cell on side s last.
                deps.Add(body.Where(c => c.Y == y && c.Z == z).OrderBy(c => c.X * s).Last());
                prev = z;
            }
            FlushRun();
        }
    }

    /// <summary>Extrude ring k → ring k+1 (same ordering, winding determined by signed volume),
    /// optionally capping the first ring with a fan from its centroid.</summary>
    static ProcMesh Loft(List<Vector3[]> rings, Func<int, int, byte> zone, bool capStart) {
        var tris = new List<(Vector3 a, Vector3 b, Vector3 c, byte z)>();
        int n = rings[0].Length;
        for (int k = 0; k + 1 < rings.Count; k++)
            for (int j = 0; j < n; j++) {
                // Quad j joins edge j of ring k to the same edge of ring k+1 and is split into two
                // triangles along a–c.
                Vector3 a = rings[k][j], b = rings[k][(j + 1) % n], c = rings[k + 1][(j + 1) % n], d = rings[k + 1][j];
                byte z = zone(k, j);
                tris.Add((a, b, c, z)); tris.Add((a, c, d, z));
            }
        // Exactly one end is capped: the first ring when capStart is true, otherwise the last
        // ring, with opposite fan orders.
        foreach (var (ring, start) in new[] { (rings[^1], false), (rings[0], true) }) {
            if (!(capStart ? start : !start)) continue;
            var cen = ring.Aggregate(Vector3.Zero, (a, b) => a + b) / ring.Length;
            for (int j = 0; j < n; j++) {
                var p = ring[j]; var q = ring[(j + 1) % n];
                tris.Add(start ? (cen, q, p, (byte)1) : (cen, p, q, (byte)1));
            }
        }
        var c0 = rings[0].Aggregate(Vector3.Zero, (a, b) => a + b) / n;
        // Sums a·(b×c) over the triangles. The loop after it adds a fan over the first ring from
        // c0, and the sign of the total decides whether Emit swaps the winding.
        double vol = tris.Sum(t => (double)t.a.Dot(t.b.Cross(t.c)));
        for (int j = 0; j < n; j++) vol += c0.Dot(rings[0][(j + 1) % n].Cross(rings[0][j]));
        var pm = new ProcMesh();
        foreach (var (a, b, c, z) in tris) Emit(pm, a, b, c, z, swap: vol > 0);
        return pm;
    }

    static void Emit(ProcMesh pm, Vector3 a, Vector3 b, Vector3 c, byte zone, bool swap) {
        // In both branches the stored normal is the reverse of the right-hand normal of the
        // emitted vertex order, so normals and winding stay consistent.
        var n = (b - a).Cross(c - a) * (swap ? 1f : -1f);
        // Degenerate triangles are dropped, so V, N and Zone keep one entry per emitted triangle.
        if (n.LengthSquared() < 1e-10f) return;
        if (swap) (b, c) = (c, b);
        pm.V.Add(a); pm.V.Add(b); pm.V.Add(c); pm.N.Add(n.Normalized()); pm.Zone.Add(zone);
    }
}
