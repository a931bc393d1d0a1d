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
    /// Silhouette shell: one lofted octagonal skin per run of cell layers, wrapped just outside
    /// the skinned modules' cells, with stations every half cell along Z; then the appendages.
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
        // The blueprint's hull brush: On cells join the shell (shaped ones by their own section), Off cells leave it.
        var brush = bp.HullCellEntries().Values.ToList();
        var shaped = brush.Where(e => e.Shaped).ToDictionary(e => e.Cell);
        foreach (var e in brush)
            if (e.Mode == HullCellMode.On) cells.Add(e.Cell); else cells.Remove(e.Cell);
        r.ShellBrushOn = brush.Count(e => e.Mode == HullCellMode.On);
        r.ShellBrushOff = brush.Count - r.ShellBrushOn;
        r.ShellBrushShaped = shaped.Count;
        if (cells.Count < 2) return;
        // Only the kinds the shell does not replace stay.
        r.Pieces.RemoveAll(p => !ShellKeepKinds.Contains(p.Kind) && !IsProcPiece(p.Name));

        float h = C / 2, dil = 0.05f;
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
            main.y1[k] = at.Max(q => q.c.Y + q.s.T) * C + dil;
        }
        // One loft per run of stations with a section; the bow end is capped.
        var segs = Enumerable.Repeat(1, 8).ToArray();
        int start = 0;
        for (int k = 0; k <= n; k++)
        {
            if (k < n && !float.IsNaN(main.top[k])) continue;
            if (k - start >= 2)
            {
                var rings = new List<Vector3[]>();
                for (int j = start; j < k; j++)
                {
                    float w = main.bot[j] - main.top[j], t = main.y1[j] - main.y0[j];
                    float ch = Mathf.Min(Mathf.Min(0.3f * C, 0.25f * Mathf.Min(w, t)), MaxChamfer(byZ, zc0 * C + j * h, h, C, main.top[j], main.bot[j], main.y0[j], main.y1[j]));
                    rings.Add(Octagon(zc0 * C + j * h, main.top[j], main.bot[j], main.y0[j], main.y1[j], ch, segs));
                }
                var deps = cells.Where(c => c.Z >= zc0 + start / 2 && c.Z <= zc0 + (k - 1) / 2).ToArray();
                AddProc(r, "env_shell", Loft(rings, (_, _) => 0, true), deps);
                r.ShellRings += rings.Count;
                r.ShellPanels += (rings.Count - 1) * segs.Sum();
            }
            start = k + 1;
        }
        if (mode != HullShaping.Full) return;
        int yLow = cells.Min(c => c.Y), yHigh = cells.Max(c => c.Y);
        float deckY = (MainDeckTop(cells, yLow, yHigh) + 1) * C;
        ShellAppendages(r, mods, cells, main, new List<(float[] top, float[] bot, float[] y0, float[] y1)>(), zc0, n, h, C, deckY);
    }
}
