/*
 * Builds procedural envelope pieces (prow, wings, strakes) around a ship's modules, using only
 * cells whose module skin is not "none". Envelope first has BuildEnvCtx gather the shared context:
 * hard cells that must stay clear, keep-out cones, and window sight lines. It then runs Prow,
 * Wings and Strakes in that order. A successful prow records its geometry in ctx.Prow, and Strakes
 * reads that record to start level with the prow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

/// <summary>Procedural exterior skin: envelope pieces (prow, wings, strakes) shaped around the ship's modules.</summary>
public static partial class HullSkin
{
    /// <summary>Height of a window sight's sill above the bottom of its lowest cell.</summary>
    private const float SillAboveCellBottom = 0.88f;

    private const float SightDeg = 8f;
    private const byte ZScorch = 4, ZGrilleQuad = 250;
    /// <summary>
    /// Each thread sees its own copy of these fields, so builds on separate threads keep separate
    /// tuning and shaped points.
    /// </summary>
    [ThreadStatic]
    private static Brarato.Core.Ships.HullTuningSpec _tune = null!;
    [ThreadStatic]
    private static Dictionary<Int3, Vector3[]> _shapedPts = null!;
    /// <summary>
    /// FlareV is a cosine threshold (about 26 degrees) used to match window faces to keep-out
    /// cones. FlareU scales hull length in the cap on prow length.
    /// </summary>
    private const float FlareU = 0.75f, TopKx = 1.2f, TopKy = 1.1f, FlareV = 0.9f, ProwFrac = 0.14f, ShellGap = 0.35f;

    /// <summary>Procedural hull piece (name starts with "proc_").</summary>
    public static bool IsProcPiece(string name) => name.StartsWith("proc_", StringComparison.Ordinal);

    /// <summary>
    /// C is the world size of one grid cell. Barracuda shaping builds pieces at full size, and
    /// every other mode at 0.7.
    /// </summary>
    private static void Envelope(Result r, List<Mod> mods, Dictionary<Int3, Mod> occ, float C, HullShaping mode)
    {
        var subj = occ.Where(kv => kv.Value.Rule.Skin != "none").Select(kv => kv.Key).ToList();
        // With fewer than two skinned cells, no envelope is built.
        if (subj.Count < 2) return;
        var ctx = BuildEnvCtx(r, mods, occ, C);
        float scale = mode == HullShaping.Barracuda ? 1f : 0.7f;
        bool rest = Prow(r, ctx, subj, scale);
        Wings(r, ctx, subj, scale);
        Strakes(r, ctx, subj, scale);
        // When the envelope prow was built, earlier pieces of kind prow, cheek or prow_tip are
        // dropped.
        if (rest) r.Pieces.RemoveAll(p => p.Kind is "prow" or "cheek" or "prow_tip");
    }

    /// <summary>Belt strakes along the body's lowest deck, running on from the prow when one was built.</summary>
    private static void Strakes(Result r, EnvCtx ctx, List<Int3> body, float scale)
    {
        int y = body.Min(c => c.Y);
        // Without a prow, strakes sit 0.38 of a cell above the lowest deck's floor. For example,
        // C=2 and y=0 gives ys=0.76.
        float ys = ctx.Prow is { } prow ? prow.Item4 : y * ctx.C + 0.38f * ctx.C;
        StrakeLevel(r, ctx, body, scale, y, ys, ctx.Prow != null);
    }

    private static EnvCtx BuildEnvCtx(Result r, List<Mod> mods, Dictionary<Int3, Mod> occ, float C)
    {
        var ctx = new EnvCtx { Occ = occ, C = C };
        foreach (Int3 c in r.ShapeOpen) ctx.Hard.Add(c);
        foreach (Mod m in mods)
        {
            foreach (JsonNode ko in m.Rule.KeepOut)
            {
                string kt = ko["type"]!.GetValue<string>();
                // Listed cell offsets are rotated by the module's R and added to its Lo corner.
                if (kt == "cells") foreach (JsonNode c in ko["cells"]!.AsArray()) ctx.Hard.Add(I(m.Lo + m.R * Arr(c)));
                else if (!(kt == "cone" && m.Rule.OpenFaces.Any(f => f.Value == "window" && m.R * V(Directions.ToInt3(f.Key)) is var v && v.Dot((m.R * Arr(ko["dir"])).Normalized()) > FlareV)))
                {
                    Vector3 origin = m.Center + m.R * Arr(ko["origin"]);
                    var own = new HashSet<Int3>(m.Info.Cells);
                    if (kt == "cone") ctx.Cones.Add((origin, (m.R * Arr(ko["dir"])).Normalized(),
                        (float)ko["length"]!.GetValue<double>(), Mathf.DegToRad((float)ko["angleDeg"]!.GetValue<double>()), own));
                    else
                    {
                        // Other keep-outs become an 89-degree cone around the rotated up vector.
                        // It is added only if at least one cell just beyond the module along up is
                        // unoccupied.
                        Vector3 up = (m.R * Arr(ko["up"])).Normalized(); Int3 ui = I(up);
                        if (!m.Info.Cells.Where(c => !own.Contains(c + ui)).All(c => occ.ContainsKey(c + ui)))
                            ctx.Cones.Add((origin, up, (float)ko["radius"]!.GetValue<double>(), Mathf.DegToRad(89f), own));
                    }
                }
            }
            foreach (var (f, t) in m.Rule.OpenFaces)
            {
                Int3 n = I(m.R * V(Directions.ToInt3(f)));
                // Only horizontal faces get sights or hard cells.
                if (n.Y != 0) continue;
                if (t == "window")
                {
                    Vector3 outward = V(n);
                    Vector3 lat = outward.Cross(Vector3.Up);
                    // These are the face's cells, whose neighbour along n lies outside the module.
                    var cells = m.Info.Cells.Where(c => !m.Info.Cells.Contains(c + n)).ToList();
                    // For a single cell (0,0,0) with n=(0,0,-1) and C=2, p0 is the face centre
                    // (1,1,0).
                    Vector3 p0 = (cells.Aggregate(Vector3.Zero, (a, c) => a + V(c)) / cells.Count + Vector3.One * 0.5f + outward * 0.5f) * C;
                    // The lateral span covers the face cells plus half a cell and a 0.25 margin.
                    // For that single cell it is -1.25..1.25.
                    float lo = cells.Min(c => ((V(c) + Vector3.One * 0.5f) * C - p0).Dot(lat)) - C * 0.5f - 0.25f;
                    float hi = cells.Max(c => ((V(c) + Vector3.One * 0.5f) * C - p0).Dot(lat)) + C * 0.5f + 0.25f;
                    ctx.Sights.Add((p0, outward, lat, lo, hi, cells.Min(c => c.Y) * C + SillAboveCellBottom));
                }
                else if (t is "airlock" or "port")
                    foreach (Int3 c in m.Info.Cells.Where(c => !m.Info.Cells.Contains(c + n))) ctx.Hard.Add(c + n);
            }
            // Cells beside a walkable entry module stay clear unless occupied, or unless the
            // module has an open face pointing in that direction.
            if (m.Info.Definition.Walkable && m.Info.Definition.Entry)
                foreach (Int3 c in m.Info.Cells)
                    foreach (Int3 d in new Int3[] { new(1, 0, 0), new(-1, 0, 0), new(0, 0, 1), new(0, 0, -1) })
                    {
                        bool facing = m.Rule.OpenFaces.Any(f => f.Value != "none" && I(m.R * V(Directions.ToInt3(f.Key))) == d);
                        if (!occ.ContainsKey(c + d) && !facing) ctx.Hard.Add(c + d);
                    }
        }
        // Horizontal windows from r.Windows add one-cell sights with a 0.1 margin and a sill one
        // unit above the cell floor.
        foreach (var (wi, wn) in r.Windows.Where(w => w.Item2.Y == 0))
        {
            Vector3 w2 = V(wn);
            ctx.Sights.Add(((V(wi) + Vector3.One * 0.5f + w2 * 0.5f) * C, w2, w2.Cross(Vector3.Up), -C * 0.5f - 0.1f, C * 0.5f + 0.1f, wi.Y * C + 1f));
        }
        return ctx;
    }

    private static bool Prow(Result r, EnvCtx ctx, List<Int3> body, float scale)
    {
        float C = ctx.C;
        int zf = body.Min(c => c.Z);
        var face = body.Where(c => c.Z == zf).ToList();
        // A front column is rejected if its face cell is not fully skinned or the cell ahead of it
        // is hard.
        var badCols = face.Where(c => ctx.Occ[c].Rule.Skin != "full" || ctx.Hard.Contains(c + new Int3(0, 0, -1)))
            .Select(c => c.X).ToHashSet();
        int zBack = body.Max(c => c.Z);
        foreach (int x in face.Select(c => c.X).Distinct())
        {
            var zs = body.Where(c => c.X == x).Select(c => c.Z).ToList();
            // A column is also rejected if its depth is short. A hull 10 cells long needs columns
            // at least 3 cells deep, and never fewer than 2.
            if (zs.Max() - zs.Min() + 1 < Math.Max(2f, 0.3f * (zBack - zf + 1))) badCols.Add(x);
        }
        var colsF = face.Select(c => c.X).Distinct().Where(x => !badCols.Contains(x)).Order().ToList();
        if (colsF.Count == 0) return false;
        float mid = (body.Min(c => c.X) + body.Max(c => c.X) + 1) / 2f;
        // The slab starts at the good column nearest the midline and grows over contiguous good
        // columns. For X 0..3, mid is 2 and columns 1 and 2 tie, so column 1 is picked because
        // colsF is sorted.
        int lo = colsF.OrderBy(x => Math.Abs(x + 0.5f - mid)).First(), hi = lo;
        while (colsF.Contains(lo - 1)) lo--;
        while (colsF.Contains(hi + 1)) hi++;
        var slab = face.Where(c => c.X >= lo && c.X <= hi).ToList();
        int bot = slab.Min(c => c.X), top = slab.Max(c => c.X), Y0 = slab.Min(c => c.Y);
        float slabLo = bot * C, slabHi = (top + 1) * C, y0 = Y0 * C, zr = zf * C;
        float topH = slabHi - slabLo;

        // per-column heights; forward-facing sights cut the columns under them down below their sill
        var cols = new List<(float lo, float hi, float h)>();
        for (int x = bot; x <= top; x++)
        {
            var zs = slab.Where(c => c.X == x).ToList();
            // A column's height is the top of its highest face cell.
            float h = (zs.Count == 0 ? Y0 + 0.5f : zs.Max(c => c.Y) + 1) * C;
            cols.Add((x * C, (x + 1) * C, h));
        }
        // Only sights facing forward and lying on the front plane, within 0.1, cut the profile.
        foreach (var s in ctx.Sights.Where(s => s.Item2.Z < -0.9f && Math.Abs(s.P.Z - zr) < 0.1f))
        {
            float sLo = s.P.X + s.LatLo, sHi = s.P.X + s.LatHi;
            var nc = new List<(float lo, float hi, float h)>();
            foreach (var (cLo, cHi, h) in cols)
                foreach (var (a, b, cut) in new[] { (cLo, MathF.Min(cHi, sLo), false), (MathF.Max(cLo, sLo), MathF.Min(cHi, sHi), true), (MathF.Max(cLo, sHi), cHi, false) })
                    if (b - a > 0.01f) nc.Add((a, b, cut ? MathF.Min(h, s.Sill - 0.06f) : h));
            cols = nc;
        }
        var vert = new List<Vector2>(); // top outline; corners eased where a neighbouring column steps down
        for (int i = 0; i < cols.Count; i++)
        {
            var (a, b, h) = cols[i];
            // A corner is eased by 0.3 of the step down, at most 0.6. A drop of 1 eases 0.3, and a
            // drop of 3 eases 0.6.
            float dl = i > 0 && cols[i - 1].h < h - 0.01f ? MathF.Min(0.6f, (h - cols[i - 1].h) * 0.3f) : 0;
            float dr = i < cols.Count - 1 && cols[i + 1].h < h - 0.01f ? MathF.Min(0.6f, (h - cols[i + 1].h) * 0.3f) : 0;
            foreach (var p in new[] { new Vector2(a + dl, h), new Vector2(b - dr, h) })
                if (vert.Count == 0 || (vert[^1] - p).Length() > 0.02f) vert.Add(p);
        }
        r.EnvNotes.Add($"bow x {slabLo}..{slabHi} y0 {y0} prof {string.Join(" ", vert.Select(p => $"({p.X:0.0},{p.Y:0.0})"))} sights {string.Join(" ", ctx.Sights.Select(s => $"P{s.P} D{s.Item2} L{s.LatLo:0.0}..{s.LatHi:0.0} sill {s.Sill:0.0}"))}");
        float slopR = MathF.Min(0.6f, topH * 0.18f); // end points pulled in from the slab edges
        vert[0] = new Vector2(Mathf.Max(vert[0].X, slabLo + slopR), vert[0].Y);
        vert[^1] = new Vector2(Mathf.Min(vert[^1].X, slabHi - slopR), vert[^1].Y);
        float hullLen = (zBack - zf + 1) * C;
        // For hullLen 20, topH 6, C 2 and scale 1, the length is 9.8. The cap on the next line is
        // 10.6, so 9.8 stands.
        float len = Mathf.Clamp(0.34f * hullLen + 0.5f * topH, 2f * C, 5f * C) * scale;
        len = MathF.Min(len, MathF.Min(FlareU * hullLen + C, 1.6f * topH + 1f));
        // Variants run from tallest with a chin down to 30% height. Each variant tries five
        // shrinking lengths, giving up to 25 attempts, and the first mesh built wins.
        foreach (var (chin, hf) in new[] { (0.32f * C * scale, 1f), (0f, 1f), (0.32f * C * scale, 0.55f), (0f, 0.55f), (0f, 0.3f) })
        {
            var path = vert.Select(p => new Vector2(p.X, y0 + (p.Y - y0) * hf)).ToList();
            foreach (float sc in new[] { 1f, 0.78f, 0.6f, 0.45f, 0.34f })
            {
                var mesh = BuildProw(path, slabLo, slabHi, y0 - chin, y0, path.Min(p => p.Y), zr, len * sc, slopR, ctx, out string why);
                if (mesh == null)
                {
                    r.EnvNotes.Add($"prow len {len * sc:0.0} chin {chin:0.0} h {hf}: {why}");
                    continue;
                }
                AddProc(r, "env_prow", mesh, slab.ToArray());
                // The record holds the slab bounds, base height, strake height and front z.
                // Strakes reads the fourth value.
                ctx.Prow = (slabLo, slabHi, y0, y0 + 0.38f * (path.Min(p => p.Y) - y0), zr);
                r.BowRows = Math.Max(r.BowRows, 1);
                return true;
            }
        }
        // If every attempt fails, nothing is added and Envelope keeps the earlier prow pieces.
        return false;
    }
}
