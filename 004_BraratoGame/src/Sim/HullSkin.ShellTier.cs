using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Core.World;

namespace Brarato.Game.Sim;

public static partial class HullSkin
{
    private static HullTuningSpec Tune => _tune ?? HullTuningSpec.Default;
    /// <summary>Taper curve: x raised to the tuned exponent (x as-is when the exponent is 1).</summary>
    private static float TaperF(float x) {
        float p = Tune.Taper;
        // Negative x is clamped to 0 so Pow with a fractional exponent cannot give NaN.
        return p == 1f ? x : Mathf.Pow(Mathf.Max(x, 0f), p);
    }

    /// <summary>Axis-aligned box as a proc mesh (zone 3), outward-wound.</summary>
    private static void NavBox(ProcMesh pm, Vector3 c, float h)
    {
        // Corners sit at c ± h, so h is the half-size.
        var q = new[] { new Vector3(-1,-1,-1), new Vector3(1,-1,-1), new Vector3(1,1,-1), new Vector3(-1,1,-1), new Vector3(-1,-1,1), new Vector3(1,-1,1), new Vector3(1,1,1), new Vector3(-1,1,1) }.Select(v => c + v * h).ToArray();
        int[][] f = { new[]{0,3,2,1}, new[]{4,5,6,7}, new[]{0,1,5,4}, new[]{2,3,7,6}, new[]{1,2,6,5}, new[]{0,4,7,3} };
        // Each face is split into two triangles fanned from its first corner.
        foreach (var F in f) { Emit(pm, q[F[0]], q[F[1]], q[F[2]], 3, true); Emit(pm, q[F[0]], q[F[2]], q[F[3]], 3, true); }
    }

    private static string? Validate(ProcMesh pm, EnvCtx ctx)
    {
        // The box is seeded from the first vertex, so pm must hold at least one vertex.
        var box = new Aabb(pm.V[0], Vector3.Zero);
        foreach (var v in pm.V) box = box.Expand(v);
        // Only cones whose centre lies within R + 0.5 of the mesh bounds are tested. The finally
        // block clears the filter even when sampling throws.
        ctx.Active = ctx.Cones.Where(cn => (cn.C.Clamp(box.Position, box.End) - cn.C).Length() <= cn.R + 0.5f).ToList();
        try { return ValidateSamples(pm, ctx); } finally { ctx.Active = null; }
    }

    /// <summary>Sample every plating triangle on a barycentric grid (step ~0.9m, at most 8 per
    /// edge). Returns the first blocked sample, or null.</summary>
    private static string? ValidateSamples(ProcMesh pm, EnvCtx ctx)
    {
        for (int i = 0; i + 2 < pm.V.Count; i += 3)
        {
            if (pm.Zone[i / 3] == 3) continue; // nav boxes are not plating
            Vector3 a = pm.V[i], b = pm.V[i + 1], c = pm.V[i + 2];
            // Example: edges of 3.0m and 2.0m give 3 steps, which is 10 samples with p + q <= 3. A
            // 10m edge is capped at 8 steps, which is 45 samples.
            int depth = Mathf.Clamp((int)(Mathf.Max((b - a).Length(), (c - a).Length()) / 0.9f), 1, 8);
            for (int p = 0; p <= depth; p++)
                for (int q = 0; q + p <= depth; q++)
                {
                    // p + q <= depth keeps every sample on the triangle, the corners included.
                    var s = a + (b - a) * (p / (float)depth) + (c - a) * (q / (float)depth);
                    var bad = ctx.Blocked(s);
                    if (bad != null) return $"{bad} at ({s.X:0.0},{s.Y:0.0},{s.Z:0.0})";
                }
        }
        return null;
    }

    private static void AddProc(Result r, string kind, ProcMesh pm, Int3[] deps)
    {
        // Node-local geometry CENTRED at its position (worker renders div-centred at piece.Position).
        var centre = pm.V.Aggregate(Vector3.Zero, (a, p) => a + p) / pm.V.Count;
        // The centre is rounded to centimetres (3.14159 becomes 3.14) so the local coordinates,
        // and with them the id, come out the same for every copy of a shape.
        centre = new Vector3(MathF.Round(centre.X, 2), MathF.Round(centre.Y, 2), MathF.Round(centre.Z, 2));
        // Seed and multiplier are the 64-bit FNV-1a offset basis and prime. The id hashes only the
        // centred vertices and the zones, so the same shape built at two positions gets one id and
        // shares one cached mesh.
        var s = new ProcMesh(); ulong id = 1469598103934665603UL;
        for (int i = 0; i < pm.V.Count; i++)
        {
            var loc = pm.V[i] - centre;
            s.V.Add(loc);
            // Each coordinate is quantised to millimetres (0.0123 becomes 12). Going through long
            // lets negative values wrap into the hash instead of failing.
            foreach (float f in new[] { loc.X, loc.Y, loc.Z }) id = (id ^ (ulong)(long)MathF.Round(f * 1000f)) * 1099511628211UL;
        }
        s.N.AddRange(pm.N); s.Zone.AddRange(pm.Zone);
        foreach (var z in pm.Zone) id = (id ^ z) * 1099511628211UL;
        string meshId = $"proc_{kind}_{id:x16}";
        // TryAdd keeps the first mesh stored under an id; because the id is derived from the
        // content, a repeat adds nothing.
        ProcMeshes.TryAdd(meshId, s);
        r.Pieces.Add(new HullPiece(meshId, kind, new Transform3D(Basis.Identity, centre), System.Array.Empty<(Int3, Int3)>(), System.Array.Empty<Int3>(), deps));
        r.Envelope++;
    }

    /// <summary>Rule A silhouette depths + window envelope.</summary>
    private static (float, float) OpenTopRule(Vector3 n, float depth, bool window, float dil)
    {
        // Faces with |n.Y| > 0.5 get no envelope limit.
        if (Mathf.Abs(n.Y) > 0.5f) return (depth, float.MaxValue);
        if (!window) return (depth, float.MaxValue);   // FLOOR: walkable thickness only, no envelope step
        // Example: dil 0.2 gives an envelope of 0.65.
        return (depth, dil + 0.45f);                   // true silhouette incl. dilation
    }



    /// <summary>One shell tier: a ring per Z station of the section profile, fore/aft caps where
    /// they fit, then quads, plating panels (full hulls) and end caps.</summary>
    private static void ShellTier(Result r, (float[] L, float[] Rr, float[] B, float[] T) st, int zc0, int n, float h, float dil, float C, ClassifyFn classify, Int3[] deps, bool full, Dictionary<int, List<Int3>> byZ, HashSet<Int3> supCells, Func<float, float, List<Opening>> near, float zShip0, float zShipLen, HashSet<Int3>? grilleCells = null, bool nacelle = false)
    {
        List<(float, float, float, float, float, float)> rings = new();
        float dilB = nacelle ? 0f : dil; // nacelle panels: no dilation
        grilleCells ??= new HashSet<Int3>();
        var facL = new List<(float, float)>();
        bool capTier = full && !nacelle;
        // If every station is NaN, both indices are -1, no ring is built and the tier returns
        // below.
        int i0 = Array.FindIndex(st.L, x => !float.IsNaN(x)), i1 = Array.FindLastIndex(st.L, x => !float.IsNaN(x));
        for (int i = 0; i < n; i++)
        {
            if (float.IsNaN(st.L[i])) continue;
            if (capTier)
            {
                float zk = zc0 * C + i * h, t = i1 > i0 ? (i - i0) / (float)(i1 - i0) : 0;
                // sq stays at 0.4 over the fore half of the stations and eases down to 0.25 at the
                // last one.
                float sq = 0.25f + 0.15f * (1f - Mathf.SmoothStep(0.5f, 1f, t));
                float xtl = st.L[i] + dil - 0.1f, xtr = st.Rr[i] - dil + 0.1f;
                float T0 = st.T[i], ft = st.B[i] + dil, top = ft + 0.03f;
                float squ = sq * (T0 - top - 0.12f);
                // A flare fits when its outer edges, at mid wall height, stay out of the support
                // cells and the openings around this station.
                bool dor(float f)
                {
                    float ym = (top + T0) / 2f; var ops = near(zk - h, zk + h);
                    Vector3 pl = new(xtl - f, ym, zk), pr = new(xtr + f, ym, zk);
                    return !InCell(pl, supCells, C) && !InCell(pr, supCells, C) && !InOpening(pl, ops) && !InOpening(pr, ops);
                }
                // Up to five tries: each refusal by dor scales squ by 0.6 and the fifth sets it to
                // 0. For example 0.5, 0.3, 0.18, 0.108, 0.0648, 0, and the floor below then lifts
                // it to 0.05.
                for (int _t = 0; _t < 5 && !dor(squ); _t++) squ *= _t < 4 ? 0.6f : 0f;
                squ = Mathf.Max(squ, 0.05f);
                float xl = xtl - squ, xr = xtr + squ;
                // facL stores the flare and the usable height in units of the 0.12 chamfer; squ
                // 0.24 gives 2.
                rings.Add((zk, xl, xr, top, T0, 0.12f)); facL.Add((squ / 0.12f, (T0 - top - 0.12f - 0.02f) / 0.12f));
            }
            else
            {
                float w = st.Rr[i] - st.L[i], dp = st.T[i] - st.B[i];
                float du = nacelle ? 0f : 0.3f;
                rings.Add((zc0 * C + i * h, st.L[i] + du, st.Rr[i] - du, st.B[i] + dilB, st.T[i],
                    full && !nacelle ? Mathf.Min(Mathf.Min(0.28f * w, 0.34f * dp) * Tune.Chamfer,
                            MaxChamfer(byZ, zc0 * C + i * h, h, C, st.L[i] + du, st.Rr[i] - du, st.B[i] + dilB, st.T[i], TopKx, TopKy))
                        : Mathf.Min((nacelle ? 0.3f : HullSkin.ShellGap) * Tune.Chamfer * Mathf.Min(w, dp),
                            MaxChamfer(byZ, zc0 * C + i * h, h, C, st.L[i] + du, st.Rr[i] - du, st.B[i] + dilB, st.T[i], 1f, 1f))));
                facL.Add((1f, 1f));
            }
        }
        // At least two rings are needed to span a band of quads.
        if (rings.Count < 2) return;
        // An end cap's box fits when none of its 3x3x3 sample points lies in a support cell or
        // an opening.
        bool dos(float z0, float z1, float x0, float x1, float y0, float y1)
        {
            var ops = near(Mathf.Min(z0, z1), Mathf.Max(z0, z1));
            for (int a = 0; a <= 2; a++) for (int b = 0; b <= 2; b++) for (int c = 0; c <= 2; c++)
            {
                var q = new Vector3(Mathf.Lerp(x0, x1, a / 2f), Mathf.Lerp(y0, y1, b / 2f), Mathf.Lerp(z0, z1, c / 2f));
                if (InCell(q, supCells, C) || InOpening(q, ops)) return false;
            }
            return true;
        }
        // Prow cap: the deepest fore wall (full, half or quarter depth) that fits ahead of ring 0.
        {
            var g = rings[0];
            // Tries the full depth, then half, then a quarter; the first that dos accepts is used.
            // If none fits, no prow cap is added.
            foreach (float f in new[] { 1f, 0.5f, 0.25f })
            {
                // Example: on a full hull 2m tall, min(2.4, 1.6) gives 1.6m, then 0.8m and 0.4m.
                float depP = (nacelle ? Mathf.Min(2.2f, 0.7f * (g.Item5 - g.Item4)) : Mathf.Min(2.4f, 0.8f * (g.Item5 - g.Item4))) * f;
                if (dos(g.Item1 - depP, g.Item1 - 0.05f, g.Item2, g.Item3, g.Item4, g.Item5))
                {
                    if (nacelle)
                    {
                        // Nacelle cap: inset 30% of the width on each side, 28% of the height top and bottom.
                        float ins = 0.3f * (g.Item3 - g.Item2);
                        float bot = 0.28f * (g.Item5 - g.Item4);
                        rings.Insert(0, (g.Item1 - depP, g.Item2 + ins, g.Item3 - ins,
                            g.Item4 + bot, g.Item5 - bot, 0.25f * Mathf.Min(g.Item3 - g.Item2 - 2f * ins, g.Item5 - g.Item4 - 2f * bot)));
                        break;
                    }
                    if (full)
                    {
                        // Full hulls: a low fore wall (30% of the height), narrowed by the first ring's flare.
                        float plate = g.Item4 + 0.3f * (g.Item5 - g.Item4);
                        float half = facL[0].Item1 * g.Item6 * 0.5f;
                        rings.Insert(0, (g.Item1 - depP, g.Item2 + half * 0.4f, g.Item3 - half * 0.4f,
                            g.Item4, plate, g.Item6));
                        // facL is inserted in step with rings so that entry k still belongs to
                        // ring k. SideSegments reads it per ring on full hulls.
                        facL.Insert(0, (half / g.Item6, (plate - g.Item4 - g.Item6 - 0.02f) / g.Item6));
                        break;
                    }
                    rings.Insert(0, (g.Item1 - depP, g.Item2 + 0.5f, g.Item3 - 0.5f,
                        g.Item4, g.Item4 + 0.22f * (g.Item5 - g.Item4), 0.2f * Mathf.Min(g.Item3 - g.Item2, g.Item5 - g.Item4)));
                    facL.Insert(0, (1f, 1f));
                    break;
                }
            }
        }
        // Aft cap mirroring the prow (none on nacelles).
        {
            var a = rings[rings.Count - 1];
            foreach (float f in nacelle ? Array.Empty<float>() : new float[] { 1f, 0.5f, 0.25f })
            {
                // Example: on a full hull 2m tall, min(1.8, 1.0) gives 1.0m.
                float depA = (full ? Mathf.Min(1.8f, 0.5f * (a.Item5 - a.Item4)) : Mathf.Min(FlareV, 0.3f * (a.Item5 - a.Item4))) * f;
                if (dos(a.Item1 + 0.05f, a.Item1 + depA, a.Item2, a.Item3, a.Item4, a.Item5))
                {
                    if (full)
                    {
                        // Stern transom: wall up to 58% of the height, narrowed by the last ring's flare.
                        float plateA = a.Item5 - 0.42f * (a.Item5 - a.Item4);
                        // The last ring's flare is split 70% to the bottom and 30% to the rim
                        // inset.
                        float bottomHalf = facL[facL.Count - 1].Item1 * a.Item6 * 0.7f;
                        float rimHalf = facL[facL.Count - 1].Item1 * a.Item6 - bottomHalf;
                        rings.Add((a.Item1 + depA, a.Item2 + rimHalf, a.Item3 - rimHalf, a.Item4, plateA, a.Item6));
                        // The height factor is floored at one chamfer.
                        facL.Add((bottomHalf / a.Item6, Mathf.Max(1f, (plateA - a.Item4 - a.Item6 - 0.02f) / a.Item6)));
                        break;
                    }
                    rings.Add((a.Item1 + depA, a.Item2 + HullSkin.ShellGap, a.Item3 - HullSkin.ShellGap, a.Item4, a.Item4 + 0.7f * (a.Item5 - a.Item4), 0.3f * Mathf.Min(a.Item3 - a.Item2, a.Item5 - a.Item4)));
                    facL.Add((1f, 1f));
                    break;
                }
            }
        }
        float tkx = full && !nacelle ? TopKx : 1f, tky = full && !nacelle ? TopKy : 1f;
        (float, float) dot((float, float, float, float, float, float) g) => (tkx, tky);
        // Only full non-nacelle tiers use facL; every other tier rebuilds its factors from the
        // final rings. This is why the nacelle prow cap does not touch facL.
        var fac = full && !nacelle ? facL : rings.Select(dot).ToList();
        var segs = SideSegments(rings, h, 2, fac);
        Vector3[] dou((float, float, float, float, float, float) g, int k) => Octagon(g.Item1, g.Item2, g.Item3, g.Item4, g.Item5, g.Item6, segs, fac[k].Item1, fac[k].Item2);
        var vc = rings.Select(dou).ToArray();
        // Quads take the same column j from rings k and k+1, so every ring must have at least cols
        // columns.
        int cols = vc[0].Length;
        ProcMesh pm = new();
        var kept = new Dictionary<(int, int), byte>();
        for (int k = 0; k + 1 < vc.Length; k++)
        {
            var rK = new Vector3((rings[k].Item2 + rings[k].Item3) / 2f, (rings[k].Item4 + rings[k].Item5) / 2f, 0);
            var opK = near(Mathf.Min(rings[k].Item1, rings[k + 1].Item1), Mathf.Max(rings[k].Item1, rings[k + 1].Item1));
            for (int j = 0; j < cols; j++)
            {
                int sj = SideOf(j, segs);
                if (sj is >= 3 and <= 5 && !nacelle && !full) continue;
                // (j + 1) % cols wraps the last column onto the first and closes the ring.
                var a = vc[k][j]; var b = vc[k][(j + 1) % cols];
                var d = vc[k + 1][(j + 1) % cols]; var e = vc[k + 1][j];
                var cen = (a + b + d + e) / 4f;
                byte zC = classify(cen, out bool sup);
                // Supported quads and quads inside an opening are left out of kept, so panel
                // planning sees them as absent.
                if (sup || QuadInOpening(a, b, d, e, opK)) continue;
                // 255 means classify gave no zone. Sides 1, 7 and 3 to 5 then default to zone 1,
                // the rest to 0.
                byte zn = zC == 255 ? (byte)(sj == 1 || sj == 7 ? 1 : sj is >= 3 and <= 5 ? 1 : (byte)0) : zC;
                var rc = new Vector3(cen.X - rK.X, cen.Y - rK.Y, 0);
                if (zC == 255 && IsGrilleTop(a, b, d, e, rc, grilleCells, C)) { kept[(k, j)] = 1; EmitGrille(pm, a, b, d, e, rc); }
                else { kept[(k, j)] = (zn == 1 && (sj == 1 || sj == 7)) ? (byte)0 : zn; Quad(pm, a, b, d, e, zn, rc); }
            }
        }
        // Plating panels on full hulls only; slits only on sides 2 and 6.
        if (full) foreach (var p in PlanPanels(vc.Length - 1, segs, (k, j) => kept.TryGetValue((k, j), out var v) ? v : null, k => rings[k].Item5 - rings[k].Item4 - 0.3f, 0.03f))
        {
            var rg = rings[p.I];
            if (EmitPanel(pm, vc, p with { Slit = p.Slit && p.Side is 2 or 6, Zone = 0 }, new Vector3((rg.Item2 + rg.Item3) / 2f, (rg.Item4 + rg.Item5) / 2f, 0), v => InCell(v, supCells, C))) r.ShellPanels++;
        }
        // Each end cap considers only openings within 0.5m of its end ring.
        Cap(pm, vc[vc.Length - 1], new Vector3(0, 0, 1), classify, near(rings[^1].Item1 - 0.5f, rings[^1].Item1 + 0.5f));
        Cap(pm, vc[0], new Vector3(0, 0, -1), classify, near(rings[0].Item1 - 0.5f, rings[0].Item1 + 0.5f));
        if (pm.V.Count > 0) AddProc(r, "env_shell", pm, deps);
    }

    /// <summary>NavBox only near no opening — never seal a hatch/door (volume enumeration).</summary>
    private static void NavBoxClear(ProcMesh pm, Vector3 c, float s, List<Opening> openings)
    {
        if (!InOpening(c, openings) && !InOpening(c + new Vector3(0, 0, s), openings)
            && !InOpening(c - new Vector3(0, 0, s), openings)) NavBox(pm, c, s);
    }

    /// <summary>Prow length clamp(frac x shipLen, min(1,k)c, 4kc) — no fixed rows/depth baseline.</summary>
    private static float ProwLen(float shipLen, float c)
    {
        float k = Tune.Prow;
        // The lower bound min(1,k)·c never exceeds 4k·c for k > 0. Example: k = 1 and c = 2 bound
        // the length to 2..8m.
        return Mathf.Clamp(ProwFrac * k * shipLen, Mathf.Min(1f, k) * c, 4f * k * c);
    }

    /// <summary>
    /// Null acts as an empty box; two nulls give null.
    /// </summary>
    private static (float, float, float, float)? Union((float, float, float, float)? a, (float, float, float, float)? b)
        => a is { } x && b is { } y
            ? (Mathf.Min(x.Item1, y.Item1), Mathf.Max(x.Item2, y.Item2), Mathf.Min(x.Item3, y.Item3), Mathf.Max(x.Item4, y.Item4)) : a ?? b;

    /// <summary>Per-voxel shape SECTION at depth w (9x9 samples of the rotated shape), cached.</summary>
    private static (float L, float R, float B, float T)? ShapeSection(HullCellShape shape, byte rot, float w)
        => SectionCache.GetOrAdd((shape, rot, Mathf.RoundToInt(w * 16)), static key =>
        {
            // The sentinels lie outside [0,1], so l > r only when no sample is inside the shape,
            // and the result is null.
            float l = 9f, r = -9f, b = 9f, t = -9f;
            for (int a = 0; a <= 8; a++)
                for (int p = 0; p <= 8; p++)
                {
                    var u = a / 8f; var v = p / 8f;
                    if (!HullShapes.InsideRotated(key.Item1, key.Item2, u, v, key.Item3 / 16f)) continue;
                    l = Mathf.Min(l, u); r = Mathf.Max(r, u); b = Mathf.Min(b, v); t = Mathf.Max(t, v);
                }
            return l > r ? null : (l, r, b, t);
        });

    /// <summary>Sample points (5x5x5 grid) inside one shaped voxel, in metres.</summary>
    private static Vector3[] ShapePoints(Int3 c, HullCellShape shape, byte rot, float C)
    {
        var pts = new List<Vector3>();
        for (int a = 0; a <= 4; a++) for (int p = 0; p <= 4; p++) for (int q = 0; q <= 4; q++)
            if (HullShapes.InsideRotated(shape, rot, a / 4f, p / 4f, q / 4f))
                pts.Add(new Vector3(c.X + a / 4f, c.Y + p / 4f, c.Z + q / 4f) * C);
        return pts.ToArray();
    }

    /// <summary>Largest chamfer that keeps the ring clear of every voxel near station z: top corners
    /// along the crown ellipse, bottom corners 0.45m clear. Shaped voxels are measured by their own
    /// sample points instead of the full cube.</summary>
    private static float MaxChamfer(Dictionary<int, List<Int3>> byZ, float z, float h, float C, float l, float r, float b, float t, float kx = 1f, float ky = 1f)
    {
        float capL = 99f;
        // The layer range is padded by one cell on each side. The next line trims it to an exact
        // overlap with 1cm slack.
        foreach (var cell in Enumerable.Range(Mathf.FloorToInt((z - h) / C) - 1, 3 + Mathf.CeilToInt(2f * h / C)).SelectMany(zz => byZ.TryGetValue(zz, out var lst) ? lst : new List<Int3>()))
        {
            float zmin = cell.Z * C;
            if ((cell.Z + 1) * C < z - h - 0.01f || zmin > z + h + 0.01f) continue;
            if (_shapedPts != null && _shapedPts.TryGetValue(cell, out var sp))
            {
                foreach (var p in sp) if (p.Z >= z - h - 0.01f && p.Z <= z + h + 0.01f)
                        capL = Mathf.Min(capL, Mathf.Min(Mathf.Min((r - p.X) / kx + (t - p.Y) / ky, (p.X - l) / kx + (t - p.Y) / ky) - HullSkin.FlareV / (kx + ky),
                            Mathf.Min(r - p.X + (p.Y - b), p.X - l + (p.Y - b)) - 0.45f));
            }
            else
            {
                float xmin = cell.X * C, xmax = (cell.X + 1) * C, ymin = cell.Y * C, ymax = (cell.Y + 1) * C;
                float d = Mathf.Min((r - xmax) / kx + (t - ymax) / ky, (xmin - l) / kx + (t - ymax) / ky) - HullSkin.FlareV / (kx + ky);
                capL = Mathf.Min(capL, Mathf.Min(d, Mathf.Min(r - xmax + (ymin - b), xmin - l + (ymin - b)) - 0.45f));
            }
        }
        // 99 is returned as is when no cell is near. Otherwise the result never drops below 0.05.
        return Mathf.Max(0.05f, capL);
    }

    /// <summary>True if p lies inside one of the cells, more than 2cm from any of its faces.</summary>
    private static bool InCell(Vector3 p, HashSet<Int3> cells, float c)
    {
        var cell = new Int3(Mathf.FloorToInt(p.X / c), Mathf.FloorToInt(p.Y / c), Mathf.FloorToInt(p.Z / c));
        if (!cells.Contains(cell)) return false;
        var f = p / c - new Vector3(cell.X, cell.Y, cell.Z);
        // Example: with c = 2, a point 0.005 of a cell from a face is 1cm away and is rejected.
        return Mathf.Min(Mathf.Min(Mathf.Min(f.X, 1 - f.X), Mathf.Min(f.Y, 1 - f.Y)), Mathf.Min(f.Z, 1 - f.Z)) * c > 0.02f;
    }

    /// <summary>True if any point of a 5x5 grid over the quad lies in an opening; only openings
    /// near the quad are tested, so plating there would seal the opening.</summary>
    private static bool QuadInOpening(Vector3 a, Vector3 b, Vector3 c, Vector3 d, List<Opening> openings)
    {
        var qc = (a + b + c + d) / 4f;
        // pr is the farthest corner from the quad centre and pads every bound in the prefilter.
        float pr = Mathf.Sqrt(Mathf.Max(Mathf.Max((a - qc).LengthSquared(), (b - qc).LengthSquared()), Mathf.Max((c - qc).LengthSquared(), (d - qc).LengthSquared())));
        List<Opening>? near = null;
        foreach (var o in openings) // exact plane distance (corners + face centre), not a coarse bbox
        {
            var dlt = qc - o.Center; float pn = dlt.Dot(o.N), pv = dlt.Dot(o.V), fl = SightFlare(o, pn + pr);
            // Wall < 1e6 marks an opening with a wall. Such an opening has no upper limit here,
            // matching InOpening, where anything past the wall counts.
            if (Mathf.Abs(dlt.Dot(o.U)) <= o.HalfU + fl * HullSkin.FlareU + pr && pn >= -pr && pn <= o.Depth + pr && pv >= o.V0 - fl * HullSkin.FlareV - pr && (o.Wall < 1e6f || pv <= o.V1 + pr)) (near ??= new()).Add(o);
        }
        if (near == null) return false;
        openings = near;
        for (int i = 0; i <= 4; i++)
            for (int j = 0; j <= 4; j++)
                if (InOpening(a.Lerp(b, i / 4f).Lerp(d.Lerp(c, i / 4f), j / 4f), openings)) return true;
        return false;
    }

    /// <summary>Point inside an opening's throat column (flared for sight windows), below its top
    /// edge or past its outer wall.</summary>
    private static bool InOpening(Vector3 q, List<Opening> openings)
        => openings.Any(o => { var dlt = q - o.Center; float pn = dlt.Dot(o.N), fl0 = SightFlare(o, pn); return pn > 0.05f && pn < o.Depth && Mathf.Abs(dlt.Dot(o.U)) < o.HalfU + fl0 * HullSkin.FlareU && dlt.Dot(o.V) > o.V0 - fl0 * HullSkin.FlareV && (dlt.Dot(o.V) < o.V1 || pn > o.Wall); });

    /// <summary>Sight-window flare: grows with the distance ahead of the opening, capped at its wall;
    /// zero for rings, non-windows and openings without a wall.</summary>
    private static float SightFlare(Opening o, float ahead)
        => o.Window && !o.Ring && o.Wall < 1e6f ? Mathf.Clamp(ahead, 0f, o.Wall) : 0f; // sight funnel from pn=0 (exterior)

    /// <summary>Moves v to bound when bound lies beyond it (below for min, above otherwise);
    /// returns whether it moved.</summary>
    private static bool Grow(ref float v, float bound, bool min)
    {
        // Differences within 1e-4 do not count as a move.
        if (min ? bound < v - 1e-4f : bound > v + 1e-4f) { v = bound; return true; }
        return false;
    }
}
