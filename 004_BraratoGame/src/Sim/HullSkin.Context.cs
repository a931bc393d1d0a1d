/*
 * Shared settings, caches, lookup tables and geometry helpers for building a hull skin over a grid
 * of occupied module cells. The section statistics group the occupied cells into Z slices and
 * compare each slice's X/Y span and cell count with its neighbours. EnvCtx collects keep-out
 * cells, cones and sight lines, and its Blocked method reports the first of them that a candidate
 * point falls into. ProcMeshes and SectionCache are concurrent dictionaries, so they can be read
 * and filled from several threads.
 */
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Game.Sim;

public static partial class HullSkin
{
    /// <summary>
    /// Unit offsets to the six face neighbours, in +X, -X, +Y, -Y, +Z, -Z order.
    /// </summary>
    private static readonly Int3[] Dirs6 =
    {
        new(1,0,0), new(-1,0,0), new(0,1,0), new(0,-1,0), new(0,0,1), new(0,0,-1),
    };

    public static bool ShellEnabled { get; set; } = true;

    public static bool IntegratedModules { get; set; } = true;

    /// <summary>
    /// Ordinal comparison, so kind names match only with exact case.
    /// </summary>
    private static readonly HashSet<string> ShellKeepKinds = new(StringComparer.Ordinal) { "face", "panel", "frame", "window", "barbette", "cowl", "mount", "nacelle", "stern_frame", "transition" };

    public static readonly ConcurrentDictionary<string, ProcMesh> ProcMeshes = new(StringComparer.Ordinal);

    /// <summary>
    /// The value is nullable, so a null result can be cached as well as a computed tuple.
    /// </summary>
    private static readonly ConcurrentDictionary<(HullCellShape, byte, int), (float, float, float, float)?> SectionCache = new();

    /// <summary>
    /// Panel sizes as (m, n) pairs, ordered by area from 9 down to 2 cells.
    /// </summary>
    private static readonly (int m, int n)[] Panels = { (3, 3), (2, 3), (2, 2), (1, 3), (1, 2) };

    public static bool SilhouetteV2 { get; set; } = true;

    // Lowest or highest Z reached by the opening's flared aperture over its depth, with a 0.3 margin.
    private static float ZExtent(Opening o, bool max)
    {
        float deep = o.Center.Z;
        float flare = SightFlare(o, float.MaxValue);
        float x = Mathf.Abs(o.U.Z) * (o.HalfU + flare * FlareU);
        float y = Mathf.Abs(o.V.Z) * Mathf.Max(Mathf.Abs(o.V0) + flare * FlareV, Mathf.Abs(o.V1));
        // The aperture runs in Z from the centre to centre + N.Z * Depth, and x and y project the
        // flared half-sizes along U and V onto Z.
        if (!max) return Mathf.Min(deep, deep + o.N.Z * o.Depth) - (x + y) - 0.3f;
        return Mathf.Max(deep, deep + o.N.Z * o.Depth) + (x + y) + 0.3f;
    }

    // Bilinear point within the panel's patch of the station grid; the ring index wraps at k0.
    private static Vector3 PanelPoint(float u, float w, Panel p, int k0, IReadOnlyList<IReadOnlyList<Vector3>> pts)
    {
        // The clamp maps u == L to the last patch with fu = 1; for example, L = 3 and u = 3 give i
        // = 2 and fu = 1.
        int i = Mathf.Min((int)u, p.L - 1);
        int j = Mathf.Min((int)w, p.G - 1);
        float fu = u - i, fw = w - j;
        int bi = p.I + i, b0 = (p.J + j) % k0, b0n = (p.J + j + 1) % k0;
        // Each station row is blended around the ring by fw, then the two rows are blended by fu,
        // so pts needs a row at index p.I + p.L.
        return pts[bi][b0].Lerp(pts[bi][b0n], fw).Lerp(pts[bi + 1][b0].Lerp(pts[bi + 1][b0n], fw), fu);
    }

    /// <summary>
    /// Returns the first component whose magnitude exceeds 0.5, so a vector with no such component
    /// falls through to 2.
    /// </summary>
    internal static int AxisIndex(Vector3 v) => Mathf.Abs(v.X) > 0.5f ? 0 : Mathf.Abs(v.Y) > 0.5f ? 1 : 2;
    internal static int Axis(Vector3 v) => AxisIndex(v);

    private static Int3 FaceDir(Mod m, Direction f) => I(m.R * V(Directions.ToInt3(f)));

    private static bool OpensToward(Mod m, Int3 d) => m.Rule.OpenFaces.Keys.Any(f => FaceDir(m, f) == d);

    private static bool IsShape(Mod m) => IsShapeModule(m.Info.Definition);

    /// <summary>
    /// The face mask is tested against towardUs directly, without the rotation that FaceDir
    /// applies.
    /// </summary>
    private static bool HasFaceToward(Mod sm, Int3 towardUs) => (sm.Info.Faces & Directions.ToMask(Directions.FromInt3(towardUs))) != 0;

    internal static Transform3D UprightFrame(Int3 a, Int3 b, Vector3 pos)
    {
        var x = V(a);
        var z = V(b);
        // Swaps the axes when x · (Up × z) is negative; for example, a = +Z and b = +X give Up × X
        // = -Z and a dot product of -1, so they swap.
        if (x.Dot(Vector3.Up.Cross(z)) < 0f) (x, z) = (z, x);
        return Frame(x, Vector3.Up, z, pos);
    }

    // ---------- axis-aligned sections: count, width steps, necks ----------
    private static void Sections(Result r, Dictionary<Int3, Mod> occ, Dictionary<(Int3, Int3), Mod> exposed, float C, float H, Action<string, Transform3D, Int3[], Int3[]> put, Func<Int3, bool> hull, bool shaping)
    {
        // Groups occupied cells into Z slices in ascending order.
        var slices = occ.Keys.GroupBy(c => c.Z).OrderBy(g => g.Key).ToList();
        r.SectionCount = slices.Count != 0 ? 1 : 0;
        for (int i = 1; i < slices.Count; i++)
        {
            var (prevLat, prevUp) = CrossSpan(slices[i - 1]);
            var (lat, up) = CrossSpan(slices[i]);
            // A new section starts at a Z gap or wherever the X or Y span changes.
            if (slices[i].Key != slices[i - 1].Key + 1 || prevLat != lat || prevUp != up) r.SectionCount++;
            if (lat > prevLat || up > prevUp) r.WidthSteps++;
            int before = slices[i - 1].Count(), here = slices[i].Count();
            // A neck is an interior slice with fewer than 2/5 of its smaller neighbour's cells;
            // for example, 3 cells between 10 and 12 gives 15 < 20.
            if (i + 1 < slices.Count && here * 5 < Math.Min(before, slices[i + 1].Count()) * 2) r.Necks++;
        }
    }

    /// <summary>
    /// Splits sorted values into runs of consecutive integers, so [1,2,3,5,6] gives [1,2,3] and
    /// [5,6]; a duplicate starts a new run, and an empty list throws at sorted[0].
    /// </summary>
    private static IEnumerable<List<int>> Runs(List<int> sorted)
    {
        var run = new List<int> { sorted[0] };
        foreach (int v in sorted.Skip(1))
        {
            if (v == run[^1] + 1) run.Add(v);
            else
            {
                yield return run;
                run = [v];
            }
        }
        yield return run;
    }

    private sealed class EnvCtx
    {
        public required Dictionary<Int3, HullSkin.Mod> Occ;
        public required float C;
        public readonly HashSet<Int3> Hard = new(); // cells no panel may occupy
        public readonly List<(Vector3 C, Vector3 A, float R, float Half, HashSet<Int3> Own)> Cones = new(); // origin, axis, reach, half-angle, own cells
        public readonly List<(Vector3 P, Vector3 A, Vector3 axis, float LatLo, float LatHi, float Sill)> Sights = new(); // origin, along, across, near, far, height
        public (float, float, float, float, float)? Prow;
        public List<(Vector3 C, Vector3 A, float R, float Half, HashSet<Int3> Own)> Active;
        /// <summary>
        /// Floor division puts negative coordinates in the lower cell, so -0.1 with c = 1 gives
        /// cell -1.
        /// </summary>
        public static Int3 CellOf(Vector3 p, float c) => new(Mathf.FloorToInt(p.X / c), Mathf.FloorToInt(p.Y / c), Mathf.FloorToInt(p.Z / c));

        // Distance from p to the nearest face of the cell.
        private float Depth(Vector3 p, Int3 cell)
        {
            var l = p - new Vector3(cell.X, cell.Y, cell.Z) * C;
            return Mathf.Min(Mathf.Min(Mathf.Min(l.X, C - l.X), Mathf.Min(l.Y, C - l.Y)), Mathf.Min(l.Z, C - l.Z));
        }

        private bool Shadowed(Vector3 o, Vector3 p, HashSet<Int3> own)
        {
            // Samples about every 0.4 units and skips both endpoints; the point is shadowed if a
            // sample sits more than 0.03 inside an occupied cell that the cone does not own.
            int n = Mathf.CeilToInt((p - o).Length() / 0.4f);
            for (int i = 1; i < n; i++)
            {
                var m = o.Lerp(p, (float)i / n);
                var cv = CellOf(m, C);
                if (!own.Contains(cv) && Occ.ContainsKey(cv) && Depth(m, cv) > 0.03f) return true;
            }
            return false;
        }

        /// What blocks point p ("module", "keep-out cell", a cone or "sight line"), or null.
        public string Blocked(Vector3 p)
        {
            var c = CellOf(p, C);
            // The 0.04 depth tolerance keeps points on or near a cell face from counting as inside
            // it.
            if (Occ.ContainsKey(c) && Depth(p, c) > 0.04f) return "module";
            if (Hard.Contains(c) && Depth(p, c) > 0.04f) return "keep-out cell";
            // When Active is set it replaces the full Cones list.
            foreach (var (O, A, Reach, Half, Own) in Active ?? Cones)
            {
                var d = p - O;
                float l = d.Length();
                // A point within 0.05 of the origin always counts, and otherwise reach and angle
                // both get a 0.3-unit margin whose angular share shrinks with distance.
                if (l < 0.05f || (l <= Reach + 0.3f && d.AngleTo(A) <= Half + MathF.Atan2(0.3f, l)))
                {
                    if (!Shadowed(O, p, Own)) return $"cone ({O.X:0.0},{O.Y:0.0},{O.Z:0.0}) dir ({A.X:0},{A.Y:0},{A.Z:0})";
                }
            }
            foreach (var (O, A, axis, near, far, z) in Sights)
            {
                var d = p - O;
                float along = d.Dot(A), across = d.Dot(axis);
                // Blocks points ahead of the origin, inside the across band, and above a floor
                // that drops at 8 degrees from the sill height as the point moves further along.
                if (along > -0.05f && across >= near && across <= far && p.Y > z - Mathf.Tan(Mathf.DegToRad(8f)) * Mathf.Max(along, 0f)) return "sight line";
            }
            return null;
        }
    }

    private sealed record Opening(Vector3 Center, Vector3 N, Vector3 U, Vector3 V, float HalfU, float V0, float V1, float Depth, bool Window = false, bool Ring = false, float Wall = float.MaxValue);

    private static readonly (Direction f, Int3 d)[] Dirs = {
        (Direction.PosX, new(1,0,0)), (Direction.NegX, new(-1,0,0)),
        (Direction.PosY, new(0,1,0)), (Direction.NegY, new(0,-1,0)),
        (Direction.PosZ, new(0,0,1)), (Direction.NegZ, new(0,0,-1)) };
    private readonly partial struct Panel(int I, int L, int J, int G, float D, byte Zone, bool Slit, int Side)
    {
        public int I { get; init; } = I; public int L { get; init; } = L; public int J { get; init; } = J; public int G { get; init; } = G;
        public float D { get; init; } = D; public byte Zone { get; init; } = Zone; public bool Slit { get; init; } = Slit; public int Side { get; init; } = Side;
    }

    /// <summary>
    /// The standard reflected CRC-32 lookup table for polynomial 0xEDB88320.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; return c; }).ToArray();

    /// <summary>
    /// Inclusive cell extents in X and Y, so X from 2 to 4 gives 3; cs is enumerated four times.
    /// </summary>
    internal static (int lat, int up) CrossSpan(IEnumerable<Int3> cs) => (cs.Max(c=>c.X)-cs.Min(c=>c.X)+1, cs.Max(c=>c.Y)-cs.Min(c=>c.Y)+1);
}
