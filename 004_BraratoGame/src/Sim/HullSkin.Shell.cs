using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

public static partial class HullSkin
{
    /// <summary>
    /// The silhouette shell of a hull with a pilot station: one lofted octagonal skin per run of
    /// cell layers, wrapped just outside the skinned modules' cells, with stations every half cell
    /// along Z, plated and shaped by the ship's hull tuning; a prow ahead of the bow; then the
    /// appendages.
    /// </summary>
    private static void Shell(Result r, Blueprint bp, ModuleCatalog cat, HullKit kit, HashSet<int> alive, float C, HullShaping mode)
    {
        var grid = new ShipGrid(bp.Modules, cat, null, null);
        var mods = new List<Mod>();
        foreach (var info in grid.Modules.Values.OrderBy(m => m.Slot))
        {
            if (alive != null && !alive.Contains(info.Slot)) continue;
            Vector3 min = V(info.Min), max = min + V(info.RotatedSize);
            mods.Add(new Mod
            {
                Info = info, Rule = ShapeRule(kit, info.Definition), Lo = min, Hi = max,
                Center = (min + max) * 0.5f * C,
                R = new Basis(ShipGeometry.Q(GridRotation.ToQuaternion((int)info.Rotation))),
            });
        }
        var cells = new HashSet<Int3>(mods.Where(m => m.Rule.Skin != "none").SelectMany(m => m.Info.Cells));
        var bridgeCells = new HashSet<Int3>(mods.Where(m => m.Info.Definition.IsPilotStation).SelectMany(m => m.Info.Cells));
        // The blueprint's hull brush: On cells join the shell (shaped ones by their own section), Off cells leave it.
        var brush = bp.HullCellEntries().Values.ToList();
        var shaped = brush.Where(e => e.Shaped).ToDictionary(e => e.Cell);
        foreach (var e in brush)
            if (e.Mode == HullCellMode.On) cells.Add(e.Cell); else cells.Remove(e.Cell);
        r.ShellBrushOn = brush.Count(e => e.Mode == HullCellMode.On);
        r.ShellBrushOff = brush.Count - r.ShellBrushOn;
        r.ShellBrushShaped = shaped.Count;
        // The shell wraps hulls with a pilot station; other layouts keep their kit pieces.
        if (cells.Count < 2 || bridgeCells.Count == 0) return;
        // Only the kinds the shell does not replace stay.
        r.Pieces.RemoveAll(p => !ShellKeepKinds.Contains(p.Kind) && !IsProcPiece(p.Name));

        float h = C / 2, dil = ShellGap;
        int zc0 = cells.Min(c => c.Z), zc1 = cells.Max(c => c.Z);
        var byZ = cells.GroupBy(c => c.Z).ToDictionary(g => g.Key, g => g.ToList());
        int n = (zc1 - zc0 + 1) * 2 + 1;
        var main = (top: new float[n], bot: new float[n], y0: new float[n], y1: new float[n]);
        for (int k = 0; k < n; k++)
        {
            // A station on a layer boundary takes both layers, one inside a layer only that layer.
            var at = new[] { zc0 + (k - 1) / 2, zc0 + k / 2 }
                .Where(z => z <= zc1 && byZ.ContainsKey(z))
                .Distinct().SelectMany(z => byZ[z])
                .Select(c => (c, s: shaped.TryGetValue(c, out var e) ? ShapeSection(e.Shape, e.Rot, Mathf.Clamp(zc0 + k * 0.5f - c.Z, 0f, 1f)) : (0f, 1f, 0f, 1f)))
                .Where(q => q.s != null).Select(q => (q.c, s: q.s.Value)).ToList();
            if (at.Count == 0)
            {
                main.top[k] = main.bot[k] = main.y0[k] = main.y1[k] = float.NaN;
                continue;
            }
            main.top[k] = at.Min(q => q.c.X + q.s.L) * C - dil;
            main.bot[k] = at.Max(q => q.c.X + q.s.R) * C + dil;
            main.y0[k] = at.Min(q => q.c.Y + q.s.B) * C - dil;
            // Bridge cells raise the top bound by 0.45 * C * Tune.Step.
            main.y1[k] = at.Max(q => q.c.Y + q.s.T) * C + dil + (at.Any(q => bridgeCells.Contains(q.c)) ? 0.45f * C * Tune.Step : 0f);
        }
        // One loft per run of stations with a section; the bow end is capped.
        var occ = new Dictionary<Int3, Mod>();
        foreach (var m in mods) foreach (var c in m.Info.Cells) occ[c] = m;
        var ctx = BuildEnvCtx(r, mods, occ, C);
        // A window's sight line cuts its opening out of the loft within half a cell of the glazing: each sight's funnel
        // across the glazing, its floor falling at ShellSightDeg from the sill, as planes n·q <= d that hold inside it.
        float fall = Mathf.Tan(Mathf.DegToRad(ShellSightDeg));
        var funnels = ctx.Sights.Select(s => new[] { (-s.A, 0.05f - s.P.Dot(s.A)), (s.A, s.P.Dot(s.A) + h), (-s.axis, -s.P.Dot(s.axis) - s.LatLo),
            (s.axis, s.P.Dot(s.axis) + s.LatHi), (-(Vector3.Up + s.A * fall), -s.Sill - fall * s.P.Dot(s.A)) }).ToList();
        var solid = new HashSet<Int3>(cells.Concat(r.Walkable));
        int start = 0;
        for (int k = 0; k <= n; k++)
        {
            if (k < n && !float.IsNaN(main.top[k])) continue;
            if (k - start >= 2)
            {
                var secs = new List<(float, float, float, float, float, float)>();
                for (int j = start; j < k; j++)
                {
                    float w = main.bot[j] - main.top[j], t = main.y1[j] - main.y0[j];
                    float ch = Mathf.Min(Mathf.Min(0.3f * C, 0.25f * Mathf.Min(w, t)) * Tune.Chamfer, MaxChamfer(byZ, zc0 * C + j * h, h, C, main.top[j], main.bot[j], main.y0[j], main.y1[j]));
                    secs.Add((zc0 * C + j * h, main.top[j], main.bot[j], main.y0[j], main.y1[j], ch));
                }
                var segs = SideSegments(secs, h, 2);
                var rings = secs.Select(g => Octagon(g.Item1, g.Item2, g.Item3, g.Item4, g.Item5, g.Item6, segs)).ToArray();
                var deps = cells.Where(c => c.Z >= zc0 + start / 2 && c.Z <= zc0 + (k - 1) / 2).ToArray();
                var loft = Loft(rings.ToList(), (_, _) => 0, true);
                var pm = new ProcMesh();
                for (int t = 0; t < loft.N.Count; t++)
                {
                    var kept = OutsideFunnels(loft.V.GetRange(3 * t, 3), funnels);
                    if (kept.Count != 1 || kept[0].Count != 3) r.ShellCutouts++;
                    foreach (var poly in kept)
                        for (int i = 1; i + 1 < poly.Count; i++)
                            if ((poly[i] - poly[0]).Cross(poly[i + 1] - poly[0]).LengthSquared() > 1e-10f)
                            { pm.V.Add(poly[0]); pm.V.Add(poly[i]); pm.V.Add(poly[i + 1]); pm.N.Add(loft.N[t]); pm.Zone.Add(loft.Zone[t]); }
                }
                // Plating panels on full hulls only, as on the shell's tiers; a panel reaching into a cell, a room, a keep-out or a sight line is left out.
                if (mode == HullShaping.Full)
                    foreach (var p in PlanPanels(rings.Length - 1, segs, (_, _) => 0, i => (secs[i].Item1 - zc0 * C) / ((zc1 + 1 - zc0) * C), 0.03f))
                    {
                        var pp = new ProcMesh();
                        if (!EmitPanel(pp, rings, p with { Slit = p.Slit && p.Side is 2 or 6, Zone = 0 }, new Vector3((secs[p.I].Item2 + secs[p.I].Item3) / 2f, (secs[p.I].Item4 + secs[p.I].Item5) / 2f, 0), v => InCell(v, solid, C))
                            || Enumerable.Range(0, pp.N.Count).Any(t => InCell((pp.V[3 * t] + pp.V[3 * t + 1] + pp.V[3 * t + 2]) / 3f, solid, C)) || Validate(pp, ctx) != null) continue;
                        pm.V.AddRange(pp.V); pm.N.AddRange(pp.N); pm.Zone.AddRange(pp.Zone);
                        r.ShellPanels++;
                    }
                // One env_shell piece per cell its triangles stand in, so no piece's box wraps the rooms inside the shell.
                foreach (var g in Enumerable.Range(0, pm.N.Count).GroupBy(t => EnvCtx.CellOf((pm.V[3 * t] + pm.V[3 * t + 1] + pm.V[3 * t + 2]) / 3f, C)))
                {
                    var part = new ProcMesh();
                    foreach (int t in g) { part.V.AddRange(pm.V.GetRange(3 * t, 3)); part.N.Add(pm.N[t]); part.Zone.Add(pm.Zone[t]); }
                    AddProc(r, "env_shell", part, deps);
                }
                r.ShellRings += rings.Length;
                if (start == 0) ShellProw(r, ctx, cells, secs[0], zc0, zc1, h, C);
            }
            start = k + 1;
        }
        if (mode != HullShaping.Full) return;
        int yLow = cells.Min(c => c.Y), yHigh = cells.Max(c => c.Y);
        float deckY = (MainDeckTop(cells, yLow, yHigh) + 1) * C;
        ShellAppendages(r, mods, cells, main, new List<(float[] top, float[] bot, float[] y0, float[] y1)>(), zc0, n, h, C, deckY);
    }

    /// <summary>How steeply a window's cut-out funnel falls from the sill, so the view down out of the glazing stays clear.</summary>
    private const float ShellSightDeg = 32f;

    /// <summary>The parts of a convex polygon outside every funnel (each the planes n·q &lt;= d that hold inside it), as convex polygons.</summary>
    private static List<List<Vector3>> OutsideFunnels(List<Vector3> poly, List<(Vector3 N, float D)[]> funnels)
    {
        var parts = new List<List<Vector3>> { poly };
        foreach (var planes in funnels)
        {
            var next = new List<List<Vector3>>();
            foreach (var part in parts)
            {
                var rest = part;
                // What lies outside a plane is kept; what lies inside goes on to the next plane; inside them all is cut away.
                foreach (var (n, d) in planes)
                {
                    var (inside, outside) = (new List<Vector3>(), new List<Vector3>());
                    for (int i = 0; i < rest.Count; i++)
                    {
                        Vector3 a = rest[i], b = rest[(i + 1) % rest.Count];
                        float sa = n.Dot(a) - d, sb = n.Dot(b) - d;
                        (sa <= 0f ? inside : outside).Add(a);
                        if ((sa <= 0f) != (sb <= 0f)) { var x = a + (b - a) * (sa / (sa - sb)); inside.Add(x); outside.Add(x); }
                    }
                    if (outside.Count >= 3) next.Add(outside);
                    rest = inside;
                    if (rest.Count < 3) break;
                }
            }
            parts = next;
        }
        return parts;
    }

    /// <summary>
    /// The shell's prow: ProwLen ahead of the bow ring over the bow cells' columns, its section
    /// narrowing by the taper curve to the tip and kept under the forward sights' sills.
    /// </summary>
    private static void ShellProw(Result r, EnvCtx ctx, HashSet<Int3> cells, (float z, float l, float r, float b, float t, float ch) bow, int zc0, int zc1, float h, float C)
    {
        var bowDeps = BowDeps(cells, zc0);
        if (bowDeps.Length == 0) return;
        float l = Mathf.Max(bow.l, bowDeps.Min(c => c.X) * C), rr = Mathf.Min(bow.r, (bowDeps.Max(c => c.X) + 1) * C), t = bow.t;
        foreach (var s in ctx.Sights.Where(s => s.A.Z < -0.9f && Math.Abs(s.P.Z - bow.z) < 0.1f && s.P.X + s.LatLo < rr && s.P.X + s.LatHi > l))
            t = Mathf.Min(t, s.Sill - 0.06f);
        if (t <= bow.b) return;
        // Ahead of the cells nothing caps the chamfer.
        float len = ProwLen((zc1 - zc0 + 1) * C, h), cx = (l + rr) / 2f, ch = Mathf.Min(0.3f * C, 0.25f * Mathf.Min(rr - l, t - bow.b)) * Tune.Chamfer;
        int m0 = Math.Max(2, Mathf.CeilToInt(len / h));
        var secs = new List<(float, float, float, float, float, float)>();
        for (int j = 0; j <= m0; j++)
        {
            float f = TaperF(1f - (float)j / m0);
            secs.Add((bow.z - len * j / m0, cx - (cx - l) * f, cx + (rr - cx) * f, bow.b, bow.b + (t - bow.b) * f, ch * f));
        }
        var segs = SideSegments(secs, h, 2);
        var rings = secs.Select(g => Octagon(g.Item1, g.Item2, g.Item3, g.Item4, g.Item5, g.Item6, segs)).ToList();
        AddProc(r, "env_prow", Loft(rings, (_, _) => 0, false), bowDeps);
        r.BowRows = Math.Max(r.BowRows, 1);
    }
}
