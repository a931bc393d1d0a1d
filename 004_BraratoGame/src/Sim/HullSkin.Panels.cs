using Brarato.Core;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Game.Sim;

public static partial class HullSkin
{
    /// <summary>
    /// Finds the highest y, from yLow up to yHigh, at which the columns holding a cell at or above
    /// that height still cover at least FlareU of the footprint. The count can only fall as y
    /// rises, so the last y that passes is the top. If none passes the result is yLow. Empty cells
    /// give 0 ≥ 0 at every y, so the result is yHigh.
    /// </summary>
    static int MainDeckTop(HashSet<Int3> cells, int yLow, int yHigh)
    {
        int footprint = cells.Select(c => (c.X, c.Z)).Distinct().Count();
        int top = yLow;
        for (int y = yLow; y <= yHigh; y++)
            if (cells.Where(c => c.Y >= y).Select(c => (c.X, c.Z)).Distinct().Count() >= FlareU * footprint) top = y;
        return top;
    }

    /// <summary>A hull's bow cells: the cells at <paramref name="zc0"/> in the main columns. The main
    /// columns are those spanning at least ~30% of the hull's length (and at least 2 cells).</summary>
    static Int3[] BowDeps(HashSet<Int3> cells, int zc0)
    {
        // Throws on an empty set because of Max. Example: with len 20, a column must span at least
        // 6 cells.
        int len = cells.Max(c => c.Z) - zc0 + 1;
        var main = cells.GroupBy(c => c.X).Where(g => g.Max(c => c.Z) - g.Min(c => c.Z) + 1 >= Math.Max(2f, 0.3f * len)).Select(g => g.Key).ToHashSet();
        return cells.Where(c => c.Z == zc0 && main.Contains(c.X)).ToArray();
    }

    /// <summary>Per-side segment counts for an octagonal cross-section: each side gets enough
    /// segments that no edge is much longer than <paramref name="h"/>; flats have at least
    /// <paramref name="min"/>, corners at least one. Scale factors <paramref name="kx"/>/<paramref name="ky"/>
    /// scale the top chamfers, as in <see cref="Octagon"/>.</summary>
    static int[] SideSegments(List<(float zc, float innerX, float outerX, float yLower, float yUpper, float R)> rings, float h, int min, float kx = 1f, float ky = 1f)
        => SideSegments(rings, h, min, rings.Select(_ => (kx, ky)).ToList());

    /// <summary>
    /// Returns one count per side for all rings, so every ring built from it has the same number of
    /// points and indices line up from ring to ring. Example: a top flat of 3.0 with h 0.5 gets 6
    /// segments. A negative length rounds to zero or below, and the minimum then applies.
    /// </summary>
    static int[] SideSegments(List<(float, float, float, float, float, float)> rings, float h, int min, List<(float kx, float ky)> fac)
    {
        var segs = new int[8];
        for (int r = 0; r < rings.Count; r++)
        {
            var (_, xi, xo, yl, yu, R) = rings[r];
            // Each side's length on this ring; the largest count over all rings wins.
            var (kxr, kyr) = fac[r];
            // The lengths follow Octagon's side order: top, top-right, right, bottom-right,
            // bottom, bottom-left, left, top-left.
            float er = xo - xi - 2f * kxr * R, ec = xo - xi - 2f * R, gr = yu - yl - (1f + kyr) * R;
            float ep = R * 1.4142135f, eo = R * Mathf.Sqrt(kxr * kxr + kyr * kyr);
            var bounds = new[] { er, eo, gr, ep, ec, ep, gr, eo };
            for (int j = 0; j < 8; j++) segs[j] = Math.Max(segs[j], Math.Max(j % 2 == 0 ? min : 1, Mathf.CeilToInt(bounds[j] / h)));
        }
        return segs;
    }

    /// <summary>Which of the octagon's 8 sides (see <see cref="Octagon"/>) ring segment j
    /// (of <paramref name="segs"/>) belongs to.</summary>
    static int SideOf(int j, int[] segs)
    {
        for (int side = 0; side < 8; side++)
        {
            if (j < segs[side]) return side;
            j -= segs[side];
        }
        // An index past the last side falls to side 7.
        return 7;
    }

    /// <summary>A cross-section ring at depth z, starting at the top flat's left end and going
    /// clockwise (in the y-up, +x-right view) - top, top-right, right, bottom-right, bottom,
    /// bottom-left, left, top-left - each side split into segs[j] points. <paramref name="kx"/>/<paramref name="ky"/>
    /// scale the two top chamfers; the bottom ones keep <paramref name="ch"/>.</summary>
    static Vector3[] Octagon(float z, float l, float r, float b, float t, float ch, int[] segs, float kx = 1f, float ky = 1f)
    {
        // This keeps the two top chamfers from meeting, leaving at least 4% of the width as top
        // flat.
        float c = Mathf.Min(kx * ch, 0.48f * (r - l));
        // This keeps the top chamfer above the bottom one, with a floor of 0.02.
        float d = Mathf.Min(ky * ch, Mathf.Max(0.02f, t - b - ch - 0.02f));
        var v = new[] { new Vector2(l + c, t), new Vector2(r - c, t), new Vector2(r, t - d), new Vector2(r, b + ch), new Vector2(r - ch, b), new Vector2(l + ch, b), new Vector2(l, b + ch), new Vector2(l, t - d) };
        var pts = new List<Vector3>();
        for (int j = 0; j < 8; j++)
        {
            var a = v[j]; var e = v[(j + 1) % 8];
            // Each side emits its start point but not its end, which is the next side's start. A
            // ring therefore has exactly sum(segs) points with no duplicates.
            for (int i = 0; i < segs[j]; i++) pts.Add(new Vector3(a.X + (e.X - a.X) * i / segs[j], a.Y + (e.Y - a.Y) * i / segs[j], z));
        }
        return pts.ToArray();
    }

    /// <summary>Outward-wound quad (two triangles).</summary>
    static void Quad(ProcMesh pm, Vector3 a, Vector3 b, Vector3 c, Vector3 d, byte zone, Vector3 outHint)
    {
        Tri(pm, a, b, c, zone, outHint); Tri(pm, a, c, d, zone, outHint);
    }

    static void Tri(ProcMesh pm, Vector3 a, Vector3 b, Vector3 c, byte zone, Vector3 outHint)
    {
        var n = (b - a).Cross(c - a);
        // Near-zero-area triangles are dropped, which also covers zero-width bevels and collapsed
        // cap cores.
        if (n.LengthSquared() < 1e-10f) return;
        // The flag tells Emit whether the computed normal already points toward outHint.
        Emit(pm, a, b, c, zone, n.Dot(outHint) > 0);
    }

    static void Cap(ProcMesh pm, Vector3[] ring, Vector3 outward, ClassifyFn classify, List<Opening> openings)
    {
        var centre = ring.Aggregate(Vector3.Zero, (a, p) => a + p) / ring.Length;
        // Three bands shrinking toward the centre; the small core inside the last one stays open.
        float[] scales = { 1f, 0.66f, 0.33f, 0.02f };
        for (int band = 0; band + 1 < scales.Length; band++)
        {
            float s0 = scales[band], s1 = scales[band + 1];
            for (int j = 0; j < ring.Length; j++)
            {
                var a = centre + (ring[j] - centre) * s0;
                var d = centre + (ring[(j + 1) % ring.Length] - centre) * s0;
                var d1 = centre + (ring[(j + 1) % ring.Length] - centre) * s1;
                var a1 = centre + (ring[j] - centre) * s1;
                byte z = classify((a + d + d1 + a1) / 4, out bool skip);
                // Zone 255 from classify becomes zone 1 here.
                if (!skip && !QuadInOpening(a, d, d1, a1, openings)) Quad(pm, a, d, d1, a1, z == 255 ? (byte)1 : z, outward);
            }
        }
    }

    static uint PHash(int a, int b, int c)
    {
        uint h = 0x811C9DC5u;
        foreach (int v in new[] { a, b, c })
        {
            h = (h ^ (uint)v) * 0x01000193u;
            h ^= h >> 13;
        }
        return h * 0x9E3779B1u;
    }

    static List<Panel> PlanPanels(int rows, int[] segs, Func<int, int, byte?> kept, Func<int, float> zFrac, float lift = 0f)
    {
        // Each of the top flat, the top-right corner and the right flat is cut into runs of
        // segments, each run into blocks of rows; every kept block is mirrored onto the opposite
        // side. A block stands only where all its cells are kept and its surrounding cells known.
        var res = new List<Panel>();
        var off = new int[8];
        // off[j] is where side j starts in a ring, and k0 is the ring's point count.
        for (int j = 1; j < 8; j++) off[j] = off[j - 1] + segs[j - 1];
        int k0 = off[7] + segs[7];
        // A block counts only if every cell inside is 0 or 2 and no cell in its one-cell border is
        // null.
        bool Ok(int ax, int az, int bb, int bc)
        {
            for (int y = ax - 1; y <= ax + bb; y++)
            for (int j = az - 1; j <= az + bc; j++)
            {
                bool inside = y >= ax && y < ax + bb && j >= az && j < az + bc;
                // Wrap around the seam; rows past the hull ends read as 0.
                byte? kc = y < 0 || y >= rows ? (byte?)0 : kept(y, ((j % k0) + k0) % k0);
                if (kc == null ||
                    (inside && !(kc is 0 or 2))) return false;
            }
            return true;
        }
        foreach (int side in new[] { 0, 1, 2 })
        {
            var segs_s = segs[side];
            var runs = new List<(int F0, int N)>();
            // The top flat is planned on its left half and mirrored; an odd middle segment stands alone.
            int half0 = side == 0 ? segs_s / 2 : segs_s;
            for (int f = 0; f < half0;)
            {
                int n = Math.Min(half0 - f, 1 + (int)(PHash(side, f, 17) % 3));
                runs.Add((f, n));
                f += n;
            }
            if (side == 0 && segs_s % 2 == 1)
                runs.Add((segs_s / 2, 1));
            foreach (var (F0, N) in runs)
            for (int p0 = 0; p0 < rows;)
            {
                // Blocks are 2–3 rows when Panels > 1.25, otherwise 2–5. A single leftover row at
                // the end fails pn >= 2.
                int pn = Math.Min(rows - p0, (int)(Tune.Panels > 1.25f ? 2u + PHash(side, F0, p0) % 2u : 2u + PHash(side, F0, p0) % 4u));
                var hp = PHash(p0, F0, side + 31);
                // At Panels exactly 1, three in four blocks are kept. Otherwise about 75% × Panels
                // are kept, so Panels 0.5 keeps about 37.5%.
                if (pn >= 2 && (Tune.Panels == 1f ? hp % 4 != 0 : hp % 1000 < 750 * Tune.Panels))
                {
                    float s0_z = zFrac(p0 + pn / 2);
                    float up = 0.06f + 0.12f * Mathf.SmoothStep(0.1f, FlareV, s0_z) + 0.04f * (hp % 100) / 100 + (side == 0 ? 0.02f : 0f) + lift;
                    bool iris = side is 1 or 2 && F0 == 0 && s0_z > 0.1f && s0_z < 0.32f && (hp >> 3) % 2 == 0;
                    bool slit = iris || (side == 2 && s0_z > 0.5f && s0_z < 0.95f && (hp >> 5) % 2 == 0) || (side is 1 or 2 && s0_z < 0.25f && (hp >> 6) % 3 != 0);
                    // The run's own segments and their mirror on the opposite side.
                    var owners = new List<(int, int)> { (side, off[side] + F0) };
                    // Sides 0, 1 and 2 mirror onto 0, 7 and 6. ns is the run's start counted from
                    // the far end of the mirror side.
                    int el = (8 - side) % 8; int ns = segs[el] - (F0 + N);
                    // The odd middle run of the top flat mirrors onto itself and is added once.
                    // Example: segs 5, F0 2, N 1 gives ns 2.
                    if (el != side || ns != F0) owners.Add((el, off[el] + ns));
                    foreach (var (el2, a) in owners)
                        if (Ok(p0, a, pn, N))
                            res.Add(new Panel(p0, pn, a, N, Mathf.Clamp(up, 0.06f, 0.22f), iris ? (byte)2 : (byte)0, slit, el2));
                }
                p0 += pn;
            }
        }
        return res;
    }

    /// <summary>Raises a planned panel off the ring grid: a bevelled plate, on the top flat, the
    /// top corners and the bottom-left corner sometimes one or two smaller plates stacked on it,
    /// and a slit on slit panels. False where the plate would be degenerate or blocked.</summary>
    static bool EmitPanel(ProcMesh pm, Vector3[][] pts, Panel p, Vector3 axis, Func<Vector3, bool> blocked)
    {
        // Outward normal: the cells' normals summed, each turned away from the axis.
        var n = Vector3.Zero;
        int k0 = pts[0].Length;
        Vector3 S(float y, float z)
        {
            // Indices are clamped so that y == L or z == G lands on the far edge with fraction 1.
            // Segments wrap around the seam.
            int l = Math.Min((int)y, p.L - 1), g = Math.Min((int)z, p.G - 1);
            float f0 = y - l, f1 = z - g; int r0 = p.I + l, s0 = (p.J + g) % k0, s1 = (p.J + g + 1) % k0;
            return pts[r0][s0].Lerp(pts[r0][s1], f1).Lerp(pts[r0 + 1][s0].Lerp(pts[r0 + 1][s1], f1), f0);
        }
        float du = 0, dw = 0; var ctr = Vector3.Zero;
        bool Box(float u0, float u1, float w0, float w1, float lift, float be, byte zone, bool test)
        {
            float d = be, bu = Mathf.Min(0.3f * (u1 - u0), du), bw = Mathf.Min(0.3f * (w1 - w0), dw);
            int nu = Math.Max(1, Mathf.RoundToInt(u1 - u0)), nw = Math.Max(1, Mathf.RoundToInt(w1 - w0));
            Vector3 G(float u, float w) => S(Mathf.Lerp(u0 + bu, u1 - bu, u / nu), Mathf.Lerp(w0 + bw, w1 - bw, w / nw)) + n * (lift + d);
            Vector3 B(float u, float w) => S(Mathf.Lerp(u0, u1, u / nu), Mathf.Lerp(w0, w1, w / nw)) + n * (lift + 0.004f);
            // The test runs before anything is emitted, so a blocked box adds no geometry. Each
            // top point is checked, and so is a point 0.06 further out.
            if (test) for (int a = 0; a <= nu; a++) for (int b = 0; b <= nw; b++) if (blocked(G(a, b)) || blocked(G(a, b) + n * 0.06f)) return false;
            for (int a = 0; a < nu; a++) for (int b = 0; b < nw; b++) Quad(pm, G(a, b), G(a, b + 1), G(a + 1, b + 1), G(a + 1, b), zone, n);
            for (int a = 0; a < nu; a++) foreach (int b in new[] { 0, nw }) { var w0_ = B(a, b); var w1_ = B(a + 1, b); Quad(pm, w0_, w1_, G(a + 1, b), G(a, b), 1, (w0_ + w1_) / 2 - ctr + n * 0.2f); }
            for (int b = 0; b < nw; b++) foreach (int a in new[] { 0, nu }) { var w0_ = B(a, b); var w1_ = B(a, b + 1); Quad(pm, w0_, w1_, G(a, b + 1), G(a, b), 1, (w0_ + w1_) / 2 - ctr + n * 0.2f); }
            return true;
        }
        for (int i = 0; i < p.L; i++) for (int j = 0; j < p.G; j++)
        {
            var a = S(i, j); var b = S(i, j + 1); var c = S(i + 1, j);
            var d = b - a; var e = d.Cross(c - a);
            var f = S(i + 0.5f, j + 0.5f); ctr += f;
            // The axis offset ignores z, so each cell normal is flipped to point away from the
            // axis in the cross-section plane.
            n += e.Dot(new Vector3(f.X - axis.X, f.Y - axis.Y, 0)) < 0 ? -e : e;
        }
        if (n.LengthSquared() < 1e-8f) return false;
        n = n.Normalized(); ctr /= (float)(p.L * p.G);
        float sh = Mathf.Clamp(0.5f * p.D + 0.05f, 0.08f, 0.16f);
        float du0 = 0.05f, dw0 = 0.05f; // floors for the cell lengths below.
        var dude = S(1f, 0.5f) - S(0f, 0.5f); var dwde = S(0.5f, 1f) - S(0.5f, 0f);
        // The bevel becomes a fraction of a cell, at most 0.3. Example: with D 0.12, sh is 0.11,
        // and a 0.5-long cell gives du 0.22.
        du = Mathf.Min(0.3f, sh / Mathf.Max(du0, dude.Length())); dw = Mathf.Min(0.3f, sh / Mathf.Max(dw0, dwde.Length()));
        // 1) The plate, then the stacked plates on it.
        if (!Box(0, p.L, 0, p.G, 0, p.D, p.Zone, true)) return false;
        var h = PHash(p.I, p.J, 77);
        // A failed stacked plate is skipped while the base plate stays. The second stack needs the
        // first to pass and L ≥ 4.
        if (p.Side is 0 or 1 or 7 && p.L >= 3 && p.D > 0.1f && h % 3 != 0)
        {
            float ul = 0.18f + 0.12f * (h % 10) / 10; float rh = 0.07f + 0.06f * ((h >> 4) % 10) / 10;
            if (Box(ul * p.L, (1 - ul) * p.L, p.G > 1 ? 0.2f * p.G : 0, p.G > 1 ? 0.8f * p.G : p.G, p.D, rh, 0, true) && (h >> 9) % 3 == 0 && p.L >= 4)
                Box(ShellGap * p.L, 0.65f * p.L, p.G > 1 ? 0.3f * p.G : 0, p.G > 1 ? 0.7f * p.G : p.G, p.D + rh, 0.06f, 0, true);
        }
        // 2) The slit: a dark strip between two raised rails.
        if (p.Slit)
        {
            var wm = p.G / 2f;
            var e = S(p.L / 2f, Mathf.Min(p.G, wm + 0.25f)) - S(p.L / 2f, Mathf.Max(0, wm - 0.25f)); var ee = e.Normalized();
            Vector3 Slit(float dd, float off, float up) => S(dd, wm) + n * (p.D + up) + ee * off;
            float sm = 0.2f * p.L, sM = 0.8f * p.L;
            // The dark strip is 0.12 wide, with the rails 0.07–0.13 to either side. The rails'
            // inner walls face the strip.
            Quad(pm, Slit(sm, -0.06f, 0.012f), Slit(sm, 0.06f, 0.012f), Slit(sM, 0.06f, 0.012f), Slit(sM, -0.06f, 0.012f), 5, n);
            foreach (var u in new[] { -1f, 1f })
            {
                Quad(pm, Slit(sm, u * 0.07f, 0.035f), Slit(sm, u * 0.13f, 0.035f), Slit(sM, u * 0.13f, 0.035f), Slit(sM, u * 0.07f, 0.035f), 1, n);
                Quad(pm, Slit(sm, u * 0.07f, 0.004f), Slit(sM, u * 0.07f, 0.004f), Slit(sM, u * 0.07f, 0.035f), Slit(sm, u * 0.07f, 0.035f), 1, -ee * u);
            }
        }
        return true;
    }

    /// <summary>A fin: a base strip at the hull lofted up to a narrower tip, tilted sideways by
    /// <paramref name="tiltDeg"/> and set back along z, with a nav box at the tip's rear.</summary>
    static ProcMesh BuildFin(float x, float y, float z0, float z1, float hgt, int side, float tiltDeg, float th)
    {
        // Example: with hgt 1 and tilt 45°, the tip shifts by side × 1.
        float dx = side * hgt * Godot.Mathf.Tan(Godot.Mathf.DegToRad(tiltDeg));
        // The tip starts 62% along the base and ends 25% past z1, so it sweeps back.
        float zI = z0 + 0.62f * (z1 - z0), zT = z1 + 0.25f * (z1 - z0);
        // The foot sits 0.05 below y.
        var foot = new[] { new Vector3(x - th, y - 0.05f, z0), new Vector3(x - th, y - 0.05f, z1), new Vector3(x + th, y - 0.05f, z1), new Vector3(x + th, y - 0.05f, z0) };
        var tip = th * 0.45f;
        var fin = new[] { new Vector3(x + dx - tip, y + hgt, zI), new Vector3(x + dx - tip, y + hgt, zT), new Vector3(x + dx + tip, y + hgt, zT), new Vector3(x + dx + tip, y + hgt, zI) };
        var pm = Loft(new List<Vector3[]> { foot, fin }, (_, q) => (byte)(q == 0 ? 2 : q == 1 ? 1 : 0), false);
        NavBox(pm, new Vector3(x + dx, y + hgt + 0.08f, zT - 0.15f), 0.09f);
        return pm;
    }
}
