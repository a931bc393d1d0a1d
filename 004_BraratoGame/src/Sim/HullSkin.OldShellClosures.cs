/*
 * Predicates, key selectors and geometry helpers for building a hull shell around a ship's cells.
 * Several are stored in delegate fields (dle, dlf, dlg and others) with ??= so repeated LINQ
 * queries reuse one delegate. SliceBounds is the core step: it measures the picked cells in
 * half-cell Z slices, fills gaps by interpolation, turns the slices into per-ring X/Y bounds and
 * then evens out neighbouring rings. ShellPanel clips those bounds to one cell group and hands
 * them to ShellTier, with Classify as the point test; Classify reads nearO and nearB, so
 * GatherNear or NearOpenings must run first. The small scope classes each hold the values one
 * predicate captures, so it can be passed as a method group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;

namespace Brarato.Game.Sim;

public static partial class HullSkin
{
    private sealed partial class SilhouetteShellClosure
    {
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so dlo or dlp alone is enough to skin the module even
        /// when its Skin is "none" or it has an exhaust face.
        /// </summary>
        internal bool SkinsModule(Mod m) =>
            m.Rule.Skin != "none" && !m.Rule.OpenFaces.ContainsValue("exhaust") && !IsShapeModule(m.Info.Definition)
            || dlo(m) || dlp(m);
        internal bool IsOpenUnoccupied(KeyValuePair<Int3, HullCellMode> kv) => kv.Value == HullCellMode.Open && !occupied.Contains(kv.Key);
        internal bool IsOn(Int3 c) => !offCells.Contains(c);
        internal Vector3[] ShapeOutline(KeyValuePair<Int3, (HullCellShape Shape, byte Dir)> kv) => ShapePoints(kv.Key, kv.Value.Shape, kv.Value.Dir, C);
        /// <summary>
        /// Converts the shape's in-cell fractions to world units by adding the cell coordinate and
        /// scaling by C, then pads every side by dil. For example, c.X = 2, x0 = 0.25 and x1 = 0.75
        /// give X from 2.25*C - dil to 2.75*C + dil. Null from ShapeSection means the shape has no
        /// section at depth w.
        /// </summary>
        internal (float, float, float, float)? ShapedSection(Int3 c, float w)
        {
            (HullCellShape s, byte d) = shaped[c];
            var sc = ShapeSection(s, d, w);
            if (sc == null) return null;
            (float x0, float x1, float y0, float y1) = sc.Value;
            return ((c.X + x0) * C - dil, (c.X + x1) * C + dil, (c.Y + y0) * C - dil, (c.Y + y1) * C + dil);
        }
        /// <summary>
        /// Counts as small when it covers at most two cells, is neither walkable nor a pilot
        /// station, and the cell is not in nac.
        /// </summary>
        internal bool IsSmallLooseModule(Int3 c) =>
            cellMod.TryGetValue(c, out Mod m) && m.Info.Cells.Count <= 2
            && !m.Info.Definition.Walkable && !m.Info.Definition.IsPilotStation && !nac.Contains(c);
        internal bool OffNacelle(Int3 c) => !nac.Contains(c);
        /// <summary>
        /// Needs every cell of the module to be peeled or outside shape, and at least one cell
        /// inside shape.
        /// </summary>
        internal bool IsPeeledShape(Mod m) => m.Info.Cells.All(dle ??= PeeledOrUnshaped) && m.Info.Cells.Any(shape.Contains);
        internal bool PeeledOrUnshaped(Int3 c) => peeled.Contains(c) || !shape.Contains(c);
        /// <summary>
        /// ax 0 measures X and ax 1 measures Y. A negative ring cap on Y lifts the low edge to
        /// ext*C + dil - 0.06. A negative mount direction on the axis leaves only a strip
        /// ShellGap*C thick at the far face. Otherwise the edge is the cell's lower face.
        /// </summary>
        internal float LowEdge(Int3 c, int ax)
        {
            int ext = ax == 0 ? c.X : c.Y;
            if (ax == 1 && ringCap.TryGetValue(c, out int cap) && cap < 0) return ext * C + dil - 0.06f;
            if (!mountDir.TryGetValue(c, out Int3 d)) return ext * C;
            return ((ax == 0 ? d.X : d.Y) < 0 ? (ext + 1) * C - ShellGap * C : ext * C);
        }
        /// <summary>
        /// Mirror of LowEdge: a positive ring cap or a positive mount direction pulls the high edge
        /// in toward the cell's lower side.
        /// </summary>
        internal float HighEdge(Int3 c, int ax)
        {
            int ext = ax == 0 ? c.X : c.Y;
            if (ax == 1 && ringCap.TryGetValue(c, out int cap) && cap > 0) return (ext + 1) * C - dil + 0.06f;
            if (!mountDir.TryGetValue(c, out Int3 d)) return (ext + 1) * C;
            return ((ax == 0 ? d.X : d.Y) > 0 ? ext * C + ShellGap * C : (ext + 1) * C);
        }
        internal bool OffNacelleAndAppendage(Int3 c) => !nac.Contains(c) && !app.Contains(c);
        internal bool OutsideNacelle(Int3 c) => !nac.Contains(c);
        /// <summary>
        /// Returns null when no picked cell exists in any layer. Otherwise returns four arrays of
        /// length n; a NaN in kL marks a ring with no bounds.
        /// </summary>
        internal (float[] kL, float[] kR, float[] sL, float[] sR)? SliceBounds(
            Func<Int3, bool> pick, float capTop = float.NaN)
        {
            // Two half-slices per Z layer: j maps to layer zc0 + j/2, and j % 2 picks the front or
            // back half. With zc0 = 3 and zc1 = 5 there are 6 entries, and j = 4 is the front half
            // of layer 5.
            var sl = new (float L, float R, float lo, float hi)?[(zc1 - zc0 + 1) * 2];
            var b = new (float L, float R, float lo, float hi)?[sl.Length];
            for (int j = 0; j < sl.Length; j++)
            {
                int zc = zc0 + j / 2;
                var raw = byZ.TryGetValue(zc, out var g) ? g.Where(pick).ToList() : new List<Int3>();
                // Shaped cells are left out of the box bounds and added below through their exact
                // sections.
                var lay = shaped.Count == 0 ? raw : raw.Where(dlf ??= Unshaped).ToList();
                if (lay.Count > 0)
                {
                    // A layer with a bridge cell raises its top Y bound by 0.45*C*Tune.Step.
                    float out1 = lay.Any(bridgeCells.Contains) ? 0.45f * C * Tune.Step : 0f;
                    b[j] = (lay.Min(dlg ??= LowX) - dil, lay.Max(dlh ??= HighX) + dil,
                        lay.Min(dli ??= LowY) - dil, lay.Max(dlj ??= HighY) + dil + out1);
                }
                // b keeps box-only bounds and sl also gets the shaped sections; ring bounds later
                // read b first.
                sl[j] = b[j];
                if (lay.Count != raw.Count)
                {
                    // Sections at off and off + 0.5 cover the start and end of this half-slice: 0
                    // to 0.5 for the front half, 0.5 to 1 for the back.
                    float off = (j % 2) * 0.5f;
                    foreach (var c in raw.Where(shaped.ContainsKey))
                        sl[j] = Union(Union(sl[j], ShapedSection(c, off)), ShapedSection(c, off + 0.5f));
                }
            }
            // empty slices between the first and last filled one are interpolated
            if (sl.All(x => x == null)) return null;
            int first = Array.FindIndex(sl, x => x != null), last = Array.FindLastIndex(sl, x => x != null);
            // first and last are filled, so both neighbour searches stop inside the array. With
            // sl[2] and sl[5] filled, i = 3 gets t = 1/3.
            for (int i = first; i <= last; i++) if (sl[i] == null)
            {
                int l = i - 1;
                while (sl[l] == null) l--;
                int rr = i + 1;
                while (sl[rr] == null) rr++;
                float t = (float)(i - l) / (rr - l);
                var p = sl[l].Value;
                var q = sl[rr].Value;
                sl[i] = (Mathf.Lerp(p.L, q.L, t), Mathf.Lerp(p.R, q.R, t), Mathf.Lerp(p.lo, q.lo, t), Mathf.Lerp(p.hi, q.hi, t));
                // b gets the interpolated value too, so rings inside a gap are not left empty.
                b[i] = sl[i];
            }
            var kL = new float[n]; var kR = new float[n]; var sL = new float[n]; var sR = new float[n];
            for (int k = 0; k < n; k++)
            {
                // Ring k lies between half-slices k-1 and k; ob and oh say whether each of them is
                // inside the filled range.
                bool ob = k - 1 >= first && k - 1 <= last, oh = k >= first && k <= last;
                (float L, float R, float lo, float hi)? loH = ob ? b[k - 1] : null;
                (float L, float R, float lo, float hi)? hiH = oh ? b[k] : null;
                var u = Union(loH, hiH);
                if (shaped.Count > 0)
                {
                    // The section depth is the ring's place within layer z in cell units. For k =
                    // 2, za = zc0 samples at 1.0 and zb = zc0 + 1 samples at 0.0. For k = 3, both
                    // are zc0 + 1 and sample at 0.5.
                    int za = zc0 + (k - 1) / 2, zb = zc0 + k / 2;
                    foreach (int z in (ob && oh && za == zb) ? new[] { zb } : ob && oh ? new[] { za, zb } : ob ? new[] { za } : oh ? new[] { zb } : Array.Empty<int>())
                        if (byZ.TryGetValue(z, out var g2))
                            foreach (var c in g2)
                                if (shaped.ContainsKey(c) && pick(c)) u = Union(u, ShapedSection(c, ((k - 2 * (z - zc0)) / 2.0f)));
                    // If no shaped section applies, the ring falls back to the combined slice
                    // bounds.
                    if (u == null)
                        u = Union(ob ? sl[k - 1] : null, oh ? sl[k] : null);
                }
                // Only kL is set to NaN; the other arrays keep 0 for that ring, so callers test
                // kL.
                if (u == null) { kL[k] = float.NaN; continue; }
                (kL[k], kR[k], sL[k], sR[k]) = u.Value;
            }
            // Grow is called against each non-empty neighbour offset by h, for example kL[o] + h.
            // Passes repeat until none reports a change, and n passes at most.
            for (int it = 0; it < n; it++)
            {
                bool changed = false;
                for (int k = 0; k < n; k++) if (!float.IsNaN(kL[k]))
                    foreach (int o in new[] { k - 1, k + 1 }) if (o >= 0 && o < n && !float.IsNaN(kL[o]))
                        changed |= Grow(ref kL[k], kL[o] + h, true) | Grow(ref kR[k], kR[o] - h, false) | Grow(ref sL[k], sL[o] + h, true) | Grow(ref sR[k], sR[o] - h, false);
                if (!changed) break;
            }
            // Clamps the top Y bound to capTop on rings where either adjacent Z layer has a hull
            // cell reaching capTop, with 0.01 tolerance.
            if (!float.IsNaN(capTop)) for (int k = 0; k < n; k++) if (hullCells.Any(c =>
                    c.Y * C >= capTop - 0.01f && (c.Z == zc0 + ((k - 1) / 2) || c.Z == zc0 + (k / 2))
                    && k - 1 >= 0 && k < sl.Length + 1) && !float.IsNaN(kL[k]))
                sR[k] = Mathf.Min(sR[k], capTop);
            return (kL, kR, sL, sR);
        }
        internal bool Unshaped(Int3 c) => !shaped.ContainsKey(c);
        internal float LowX(Int3 c) => LowEdge(c, 0);
        internal float HighX(Int3 c) => HighEdge(c, 0);
        internal float LowY(Int3 c) => LowEdge(c, 1);
        internal float HighY(Int3 c) => HighEdge(c, 1);
        internal bool InMainHull(Int3 c) => c.Y <= mainTop && !nac.Contains(c) && !app.Contains(c);
        internal bool HasMain(int k) => !float.IsNaN(main.kL[k]);
        /// <summary>
        /// Covers the first 45% of rings; with n = 21 that is k from 0 to 9.
        /// </summary>
        internal bool InFrontHalf(int k) => k <= 0.45f * (n - 1);
        internal float MainWidth(int k) => main.kR[k] - main.kL[k];
        internal float MainLeft(int k) => main.kL[k];
        internal float MainRight(int k) => main.kR[k];
        internal bool AboveMainFree(Int3 c) => c.Y > mainTop && !mountDir.ContainsKey(c);
        internal Vector3[] RingOctagon((float z, float x0, float x1, float y0, float y1, float yMin) g) => Octagon(g.z, g.x0, g.x1, g.y0, g.y1, g.yMin, segs, kx, ky);
        /// <summary>
        /// Keeps openings that overlap [z0, z1] in Z and boxes within 2.3 of it. Classify reads
        /// these lists.
        /// </summary>
        internal void GatherNear(float z0, float z1)
        {
            nearO = oz.Where(o => o.z1 >= z0 && o.z0 <= z1).Select(o => o.o).ToList();
            nearB = boxes.Where(b => b.B.End.Z + 2.3f >= z0 && b.B.Position.Z - 2.3f <= z1).ToList();
        }
        /// <summary>
        /// Drops a point inside an opening's flared tunnel: depth from -0.1 to o.Depth, within the
        /// flared half-width along U, and above the flared V0. The drop needs the point to be below
        /// V1 + 0.15 or deeper than the wall. Points inside a box are also dropped. Otherwise it
        /// returns 4 within 2.2 of a face box, else 255.
        /// </summary>
        internal byte Classify(Vector3 q, out bool drop)
        {
            drop = false;
            foreach (Opening o in nearO)
            {
                Vector3 dv = q - o.Center;
                float depth = dv.Dot(o.N); float fl = SightFlare(o, depth);
                if (depth > -0.1f && depth < o.Depth && Mathf.Abs(dv.Dot(o.U)) < o.HalfU + fl * FlareU + 0.15f && dv.Dot(o.V) > o.V0 - fl * FlareV - 0.15f)
                {
                    if (dv.Dot(o.V) < o.V1 + 0.15f || depth > o.Wall) { drop = true; return 0; }
                }
            }
            bool near = false;
            foreach ((Aabb b, bool face) in nearB)
            {
                if (b.Grow(face ? FlareV : 0f).HasPoint(q)) { drop = true; return 0; }
                near |= face && b.Grow(2.2f).HasPoint(q);
            }
            return near ? (byte)4 : (byte)255;
        }
        /// <summary>
        /// Pairs the line with the ring at its first point's Z.
        /// </summary>
        internal ((Vector3, Vector3, Vector3, Vector3, Vector3) l, int li) WithRing((Vector3, Vector3, Vector3, Vector3, Vector3) l) =>
            (l, Mathf.FloorToInt(RingIndex(l.Item1.Z)));
        internal byte? KeptAt(int i, int j) => kept.TryGetValue((i, j), out byte v) ? v : null;
        /// <summary>
        /// Fraction of zLen that ring i lies past the first ring; i is clamped to the last ring.
        /// </summary>
        internal float RingDrift(int i) => (rings[Math.Min(i, rings.Count - 1)].z - rings[0].z) / zLen;
        internal bool FullSkinAlive(Mod m) => m.Rule.Skin == "full" && (alive == null || alive.Contains(m.Info.Slot));
        internal bool InsideCells(Vector3 q) => InCell(q, cells, C);
        internal int SegsAt(int q) => segs[q];
        internal List<Opening> NearOpenings(float z0, float z1) { GatherNear(z0, z1); return nearO; }
        internal void ShellPanel(HashSet<Int3> ec, Int3[] podDeps, HashSet<Int3> grille)
        {
            var pl = SliceBounds(ec.Contains);
            if (pl == null) return;
            var (kL, kR, sL, sR) = pl.Value;
            int x0 = ec.Min(c => c.X), x1 = ec.Max(c => c.X), y0 = ec.Min(c => c.Y), y1 = ec.Max(c => c.Y);
            // True when some cell of ec has a neighbour on that side that is outside ec but is a
            // hull or shape cell. The bounds are then clamped to ec's box on that side.
            bool hasMinus(Func<Int3, Int3> nb) => ec.Any(c => !ec.Contains(nb(c)) && (cells.Contains(nb(c)) || shape.Contains(nb(c))));
            bool xM = hasMinus(c => c + new Int3(-1, 0, 0)), xP = hasMinus(c => c + new Int3(1, 0, 0));
            bool yM = hasMinus(c => c + new Int3(0, -1, 0)), yP = hasMinus(c => c + new Int3(0, 1, 0));
            for (int k = 0; k < n; k++) if (!float.IsNaN(kL[k]))
            {
                kL[k] = xM ? Mathf.Max(kL[k], x0 * C) : kL[k];
                kR[k] = xP ? Mathf.Min(kR[k], (x1 + 1) * C) : kR[k];
                sL[k] = yM ? Mathf.Max(sL[k], y0 * C) : sL[k];
                sR[k] = yP ? Mathf.Min(sR[k], (y1 + 1) * C) : sR[k];
            }
            // Only a panel that borders other cells on -Y alone, with a grille given, counts as an
            // exhaust jet.
            bool exhaustJet = grille != null && yM && !yP && !xM && !xP;
            ShellTier(r, (kL, kR, sL, sR), zc0, n, h, dil * 0.7f, C, new ClassifyFn(Classify), podDeps, full, byZ, cells, NearOpenings, zc0 * C, (zc1 + 1) * C - zc0 * C, grille, !exhaustJet);
        }
        internal bool ModAlive(Mod m) => alive == null || alive.Contains(m.Info.Slot);
        internal bool SlotAlive(Mod m) => alive == null || alive.Contains(m.Info.Slot);
        /// <summary>
        /// Index of the last ring at or before z, with 0.01 tolerance; -1 if z is before every
        /// ring.
        /// </summary>
        internal float RingIndex(float z) => rings.FindLastIndex(g => g.z <= z + 0.01f);
    }
    /// <summary>
    /// NotInShifted is true when c is not a cell of module m moved by d.
    /// </summary>
    private sealed class ModShiftScope
    {
        public Mod m;
        public Int3 d;
        public Func<Int3, bool> notShiftedFilter;
        internal bool NotInShifted(Int3 c) => !m.Info.Cells.Contains(c - d);
    }
    private sealed class SegmentScope
    {
        public int s0;
        public SilhouetteShellClosure owner;
        public Func<(Vector3, Vector3, Vector3, Vector3, Vector3, byte, int, int), bool> quadFilter;
        public Func<((Vector3, Vector3, Vector3, Vector3, Vector3), int), bool> lineFilter;
        public Func<Panel, bool> panelFilter;
        /// <summary>
        /// A segment spans ring indices from s0 up to, but not including, s0 + owner.segZ.
        /// </summary>
        internal bool QuadInSegment((Vector3, Vector3, Vector3, Vector3, Vector3, byte, int, int) q) => q.Item7 >= s0 && q.Item7 < s0 + owner.segZ;
        internal bool LineInSegment(((Vector3, Vector3, Vector3, Vector3, Vector3), int) l) => l.Item2 >= s0 && l.Item2 < s0 + owner.segZ;
        internal bool PanelInSegment(Panel pn) => pn.I >= s0 && pn.I < s0 + owner.segZ;
    }
    private sealed class LiftScope
    {
        public float lift;
        /// <summary>
        /// NaN passes through unchanged, so missing heights stay missing.
        /// </summary>
        internal float Lift(float y) => float.IsNaN(y) ? y : y + lift;
    }
    private sealed class ComponentScope
    {
        public HashSet<Int3> comp;
        internal bool Touches(Mod m) => m.Info.Cells.Any(comp.Contains);
    }
    private sealed class TouchScope
    {
        public Int3 td;
        public ModShiftScope shift;
        public Func<Int3, bool> touchFilter;
        /// <summary>
        /// True when c moved by td is not a cell of the shifted scope's module.
        /// </summary>
        internal bool NotInTouched(Int3 c) => !shift.m.Info.Cells.Contains(c + td);
    }
    private sealed class AxisScope
    {
        public int ax;
        /// <summary>
        /// Along reads X when ax is 0 and Y otherwise; Across reads the other one.
        /// </summary>
        internal int Along(Int3 c) => ax == 0 ? c.X : c.Y;
        internal int Across(Int3 c) => ax == 0 ? c.Y : c.X;
    }
    private sealed class ExtScope
    {
        public int ext;
        public AxisScope axis;
        internal bool AtExt(Int3 c) => axis.Along(c) == ext;
    }
    private sealed class FlareScope
    {
        public float wAfter;
        public int kFull;
        public SilhouetteShellClosure owner;
        public Func<int, bool> beforeFullFilter;
        /// <summary>
        /// Wide enough means the main hull width reaches 92% of FlareV * wAfter.
        /// </summary>
        internal bool WideEnough(int k) => owner.main.kR[k] - owner.main.kL[k] >= FlareV * wAfter * 0.92f;
        internal bool BeforeFull(int k) => k < kFull;
    }
    private sealed class WindowScope
    {
        public float mainTopY;
        public Func<Opening, bool> windowFilter;
        /// <summary>
        /// Picks windows facing -Z (N.Z below -0.9) whose bottom edge, Center.Y + V0, sits below
        /// mainTopY.
        /// </summary>
        internal bool IsLowForwardWindow(Opening o) =>
            o.Window && o.N.Z < -0.9f && o.Center.Y + o.V0 < mainTopY;
    }
}
