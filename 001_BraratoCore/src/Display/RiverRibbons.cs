using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Display;

/// <summary>
/// Flowing river water next to the trench: ribbons hung over the same corridor the ground
/// carver cuts, laid on the terrain rather than swept across it, and each carries its own
/// WaterSurface field so the shader can run a channel plane downhill while the rest of the
/// mesh holds it still. Built from the baked course's samples, curved between them so the
/// flowline bends smoothly; a course and a tributary are separate runs, so neither fans over
/// the other at the junction.
/// </summary>
public sealed class RiverRibbons
{
    /// <summary>Clearance around each segment, in half-courses, used when filling the lookup grid.</summary>
    public const float Reach = 8.5f;
    /// <summary>
    /// Where the margin ribbon's outer edge sits, in half-courses out from the ribbon's
    /// half-width; vertices this far out take the margin dip on top of the whole-course dip.
    /// </summary>
    public const float Margin = 4.25f;
    /// <summary>
    /// Where the whole-course ribbon's edge sits, in half-courses out from the ribbon's
    /// half-width; vertices this far out take the whole-course dip.
    /// </summary>
    public const float Whole = 3.25f;

    /// <summary>How far past the ribbon's half-width a cell still counts as covered.</summary>
    public const float CoverReach = 2.5f;

    /// <summary>How far the water level may stand from the cell's top and still cover it.</summary>
    public const float CoverRise = 5f;

    /// <summary>The largest index jump a run bridges; a bigger one starts a new run.</summary>
    public const int Joins = 64;

    /// <summary>How far a run's last piece overruns its true end when that end is a lip.</summary>
    public const float LipReach = 1.5f;

    /// <summary>
    /// How far a run's end pieces overrun its true ends, in half-courses, so the ribbon
    /// doesn't pull back exactly at the course's last point.
    /// </summary>
    public const float EndReach = 1f;

    /// <summary>The curve is sampled every this many world units between corridor points.</summary>
    private const float SampleEvery = 2f;

    private const int GridCell = 16;    // world units per cell: one large tile

    /// <summary>Where a fall churns the water level, in steps.</summary>
    public const float ChurnReach = 8f;

    /// <summary>
    /// Reach past the fall itself and the churn level fades over, in steps of the churn.
    /// </summary>
    public const float ChurnPerHalf = 3f;

    /// <summary>Base reach of the calm-field shrink around a free run end.</summary>
    public const float FallChurnReach = 30f;

    /// <summary>Reach past the fall's lip and the churn level fades over, in steps.</summary>
    public const float FallChurnPerHalf = 4f;

    /// <summary>Extra dip of the margin ribbon on top of the whole-course dip.</summary>
    public const float MarginDip = 0.6f;

    public RiverRibbons(IEnumerable<FarRiverPoint> points)
    {
        foreach (var course in points.GroupBy(p => p.Course))
        {
            // A course and its tributaries are separate runs.
            var ordered = course.DistinctBy(p => p.Index).OrderBy(p => p.Index).ToList();
            var run = new List<FarRiverPoint>();

            foreach (var p in ordered)
            {
                // A baked break or an index jump means the two points are not neighbours on
                // one stretch, so a curve drawn between them would bridge a gap: start a new run.
                if (run.Count > 0 && (run[^1].Breaks || p.Index - run[^1].Index > Joins))
                    Flush(run);

                run.Add(p);
            }

            Flush(run);
        }

        // Uniform grid on segment bounding boxes: nearest-segment searches become a few
        // cells instead of a sweep over every run.
        foreach (var (r, run) in _runs.Index())
            for (var k = 0; k + 1 < run.Length; k++)
            {
                var (a, b) = (run[k], run[k + 1]);
                // This is the padding used when filling the grid, Half + max(Margin, Reach). With
                // halves 3 and 4 it comes to 4 + 8.5 = 12.5 world units on each side.
                var reach = MathF.Max(a.Half, b.Half) + MathF.Max(Margin, Reach);
                var minX = MathF.Min(a.At.X, b.At.X) - reach;
                var minZ = MathF.Min(a.At.Y, b.At.Y) - reach;
                var maxX = MathF.Max(a.At.X, b.At.X) + reach;
                var maxZ = MathF.Max(a.At.Y, b.At.Y) + reach;
                // MathF.Floor rather than an int cast, so negative coordinates fall in the right
                // cell: -5 / 16 floors to -1, while truncation would give 0.
                for (var cz = (int)MathF.Floor(minZ / GridCell); cz <= (int)MathF.Floor(maxZ / GridCell); cz++)
                for (var cx = (int)MathF.Floor(minX / GridCell); cx <= (int)MathF.Floor(maxX / GridCell); cx++)
                {
                    var key = Key(cx, cz);
                    if (!_grid.TryGetValue(key, out var cell))
                        _grid[key] = cell = [];
                    cell.Add((r, k));
                }
            }
    }

    private readonly List<Sample[]> _runs = [];
    private readonly Dictionary<long, List<(int Run, int Seg)>> _grid = [];

    /// <summary>Where a run's end stands: over the sheet beyond it, it drops the calm field.</summary>
    private readonly List<(Vector2 Pos, float Half, bool Free)> _ends = [];

    public int Runs => _runs.Count;
    public bool IsEmpty => _runs.Count == 0;

    /// <summary>
    /// Whether the corridor's water is laid over the ground at this cell: its surface within
    /// CoverRise of the terrain top means it belongs over the bank, not out in the sheet.
    /// Measured on the cell's top face.
    /// </summary>
    public bool Covers(int x, int z, int top)
    {
        var hit = Nearest(x + 0.5f, z + 0.5f);
        return hit is { D: var d, Half: var half, Level: var level } && d < half + CoverReach
            && MathF.Abs(level - (top + 1)) <= CoverRise;
    }

    /// <summary>
    /// How much of the calm field a point keeps: 0 right at a run's end, easing up to 1 once
    /// the point is clear of every end's reach. A free end (a lip) reaches farther than a
    /// plain one, and both scale with the run's half-width there.
    /// </summary>
    public float Calm(float x, float z)
    {
        var near = 1f;
        var p = new Vector2(x, z);
        foreach (var (pos, half, free) in _ends)
        {
            var reach = free ? FallChurnReach + 4 * half : 8 + 3 * half;
            // Smoothstep over the outer half of the reach. Inside reach/2 the calm is 0, and past
            // reach it is 1. A free end with Half 2 has reach 38, so calm is 0 within 19 and full
            // beyond 38.
            var f = Math.Clamp((Vector2.Distance(p, pos) / reach - 0.5f) * 2f, 0f, 1f);
            // Taking the minimum means the closest end decides, however many ends are in range.
            near = Math.Min(near, f * f * (3 - 2 * f));
        }
        return near;
    }

    /// <summary>
    /// The water level a point stands at: inside the corridor it is the ribbon's; outside,
    /// null.
    /// </summary>
    public float? LevelAt(float x, float z)
        => Nearest(x, z) is { D: var d, Level: var level, Half: var half } && d < half ? level : null;

    /// <summary>
    /// Where the corridor's water stands next to the sample point: its slope, the ribbon's
    /// half-width, the flow direction and the level. Null off every run beyond the given reach.
    /// </summary>
    public RiverHere? At(float x, float z, float beyond)
        => Nearest(x, z) is { D: var d, Run: var run, Seg: var seg, Half: var half, Level: var level } && d < half + beyond
            ? new RiverHere(Slope(_runs[run], seg), half, _runs[run][seg].Way, level)
            : null;

    private (float D, float Half, float Level, int Run, int Seg)? Nearest(float x, float z)
    {
        // Only the query's own cell is read. This works because every segment is entered in each
        // cell its padded box touches, so a point more than Half + 8.5 from every segment finds
        // nothing and returns null.
        if (!_grid.TryGetValue(Key((int)MathF.Floor(x / GridCell), (int)MathF.Floor(z / GridCell)), out var cell))
            return null;

        var p = new Vector2(x, z);
        (float D, float Half, float Level, int Run, int Seg)? best = null;

        foreach (var (r, k) in cell)
        {
            var run = _runs[r];
            var (a, b) = (run[k], run[k + 1]);
            var d = b.At - a.At;
            var lenSq = d.LengthSquared();
            // A segment of near-zero length is measured to its first point.
            var t = lenSq < 1e-6f ? 0 : Vector2.Dot(p - a.At, d) / lenSq;

            // The area past a run's two ends is not its river: clamping there would read every
            // query beyond the end as the end's own level.
            if (k == 0 && t < 0 || k + 2 == run.Length && t > 1)
                continue;

            t = Math.Clamp(t, 0, 1);
            var e = Vector2.Distance(p, a.At + d * t);
            // The strict comparison keeps the first segment found when two are equally close.
            if (best is null || e < best.Value.D)
                best = (e, a.Half + (b.Half - a.Half) * t, a.Level + (b.Level - a.Level) * t, r, k);
        }

        return best;
    }

    /// <summary>
    /// The ribbon pieces near a point: each run cut into stretches of `samples` samples, and
    /// every stretch with a sample within `reach` becomes one WaterSurface whose origin is
    /// the stretch's first sample.
    /// </summary>
    public List<(Vector3 Pos, WaterSurface Surface)> Pieces(float x, float z, float reach, int samples = 48)
    {
        var found = new List<(Vector3, WaterSurface)>();
        // This must match Piece's scale of 0.5, because each vertex is scaled first and then has
        // this origin subtracted.
        var scale = 0.5f;
        foreach (var run in _runs)
            for (var from = 0; from + 1 < run.Length; from += samples)
            {
                // Neighbouring stretches share their boundary sample (0..48, then 48..96), so the
                // pieces meet without a gap. The last stretch is clipped to the run's final
                // sample.
                var to = Math.Min(run.Length - 1, from + samples);
                var near = false;
                for (var i = from; i <= to && !near; i++)
                    near = Vector2.Distance(run[i].At, new Vector2(x, z)) < reach;
                if (!near) continue;

                // From the run's own first sample, so one mesh covers the whole stretch.
                var p = new Vector3(run[from].At.X * scale, run[from].Level * scale, run[from].At.Y * scale);
                found.Add((p, Piece(run, from, to, p)));
            }
        return found;
    }

    /// <summary>
    /// One stretch's water field: nine vertices across every sample, from the margin edge on
    /// one side through the flowline to the margin edge on the other, joined into a strip of
    /// two triangles per quad.
    /// </summary>
    private static WaterSurface Piece(Sample[] run, int from, int to, Vector3 origin)
    {
        ReadOnlySpan<float> rhw = [-1f, -1f, -1, -0.5f, 0, .5f, 1, 1, 1];
        ReadOnlySpan<float> rhx = [-4.25f, -Whole, 0, 0, 0, 0, 0, Whole, Margin];
        const float half = 0.5f;
        var (w, n) = (rhx.Length, (to - from + 1) * rhx.Length);
        var v = new Vector3[n];
        var dh = new Vector3[n];
        var u = new Vector2[n];
        var rh = new Vector4[n];
        var rw = new float[n];
        for (var i = from; i <= to; i++)
        {
            var s = run[i];
            var right = new Vector2(-s.Way.Y, s.Way.X);
            var slope = Slope(run, i);
            // The normal leans downstream by the slope, which matches a surface that falls along
            // Way.
            var n0 = Vector3.Normalize(new Vector3(s.Way.X * slope, 1, s.Way.Y * slope));
            for (var j = 0; j < rhw.Length; j++)
            {
                // This is the lateral offset from the flowline. With Half 2 the nine columns sit
                // at -6.25, -5.25, -2, -1, 0, 1, 2, 5.25 and 6.25.
                var o = rhw[j] * s.Half + rhx[j];
                var at = s.At + right * o;
                var k = (i - from) * w + j;
                // Edge vertices dip below the flowline level: the whole-course edge by
                // DipWhole, the margin edge by MarginDip on top of that.
                var margin = Math.Abs(rhx[j]) >= Margin;
                // At slope 0.1 the whole-course columns dip 0.27 and the margin columns dip 0.87.
                var dip = Math.Abs(rhx[j]) >= Whole ? DipWhole(slope) + (margin ? MarginDip : 0) : 0;
                v[k] = new Vector3(at.X, s.Level - dip, at.Y) * half - origin;
                dh[k] = n0;
                // Along runs through the whole run, so texture coordinates carry on across piece
                // boundaries. Both axes use the same half scale as the positions.
                u[k] = new Vector2(o * half, s.Along * half);
                // Margin columns keep a fade of at least 0.5 even where the sample's own Fade is
                // 0.
                rh[k] = new Vector4(FlowSpeed(slope), margin ? Math.Max(s.Fade, .5f) : s.Fade,
                    s.Way.X, s.Way.Y);
                rw[k] = s.White;
            }
        }

        // The capacity is (to - from) rows of quads, times 8 quads per row, times 6 indices.
        var tris = new List<int>((to - from) * (w - 1) * 6);
        for (var i = 0; i < to - from; i++)
        for (var j = 0; j + 1 < rhw.Length; j++)
        {
            // a and b lie on sample row i, and c and e lie on row i + 1. Each row is w = 9
            // vertices wide.
            var (a, b, c, e) = (i * w + j, i * w + j + 1, (i + 1) * w + j, (i + 1) * w + j + 1);
            // Both triangles of a quad take the same winding, picked from the actual
            // positions so every front face points up.
            tris.AddRange(Cwi(v, a, b, e) ? [a, b, e, a, e, c] : [a, e, b, a, c, e]);
        }
        return new WaterSurface(v, dh, u, rh, [..tris]) { White = rw };
    }

    /// <summary>
    /// How far a ribbon's edges dip below its flowline: 0.15 at standstill, rising with slope
    /// up to 0.75 at a slope of 0.5 and held there.
    /// </summary>
    public static float DipWhole(float slope) => .15f + 1.2f * Math.Min(slope, .5f);

    /// <summary>
    /// The water's flow speed: 0.7 at standstill, rising with slope to a cap of 2.6.
    /// </summary>
    public static float FlowSpeed(float slope) => Math.Clamp(.7f + 4 * slope, .7f, 2.6f);

    public readonly record struct RiverHere(float Slope, float Half, Vector2 Way, float Level = 0);

    private readonly record struct Sample(Vector2 At, Vector2 Way, float Half, float Level, float Along, float White, float Fade);

    /// <summary>
    /// The drop in level per unit along the run, read over two samples either side of the
    /// given one (clamped at the run's ends); never negative.
    /// </summary>
    private static float Slope(Sample[] run, int k)
    {
        // The window is two samples either side of k, clamped at the run ends, so the end samples
        // use a one-sided window.
        var a = run[Math.Max(0, k - 2)];
        var b = run[Math.Min(run.Length - 1, k + 2)];
        var along = b.Along - a.Along;
        // This guards against a zero-length window. A rise in level reads as slope 0.
        return along > .001f ? Math.Max(0, (a.Level - b.Level) / along) : 0;
    }

    /// <summary>
    /// Catmull-Rom through the course's own points, with the first and last points reflected
    /// so the curve starts and ends where the run does. Width, level, distance along and white
    /// water are blended linearly between each pair of source points.
    /// </summary>
    private static Sample[] Curve(List<FarRiverPoint> run)
    {
        var ribbon = new List<Sample>();
        for (var i = 0; i + 1 < run.Count; i++)
        {
            Vector2 Near(int i) => new(run[Math.Clamp(i, 0, run.Count - 1)].X, run[Math.Clamp(i, 0, run.Count - 1)].Z);
            var (p0, p1, p2, p3) = (Near(i - 1), Near(i), Near(i + 1), Near(i + 2));
            if (i == 0) p0 = p1 - (p2 - p1);            // reflect at the run's own ends
            if (i + 2 == run.Count) p3 = p2 + (p2 - p1);

            // At least one step even for coincident points. A gap of 5 world units gives ceil(2.5)
            // = 3 steps.
            var steps = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(p1, p2) / SampleEvery));
            // Only the run's last segment also emits t = 1. Every other segment leaves that point
            // to the next segment's t = 0, so no sample is duplicated.
            for (var s = 0; s < steps || i + 2 == run.Count && s == steps; s++)
            {
                var t = (float)s / steps;
                var (t2, t3) = (t * t, t * t * t);
                var at = .5f * (2 * p1 + (p2 - p0) * t
                    + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2 + (3 * p1 - p0 - 3 * p2 + p3) * t3);
                var tangent = .5f * (p2 - p0 + (2 * p0 - 5 * p1 + 4 * p2 - p3) * 2 * t
                    + (3 * p1 - p0 - 3 * p2 + p3) * 3 * t2);
                // When the tangent vanishes, a fixed direction stands in so that Normalize never
                // divides by zero.
                var way = tangent.LengthSquared() > 1e-8f ? Vector2.Normalize(tangent) : Vector2.UnitY;
                var (a, b) = (run[i], run[i + 1]);
                // Along is interpolated from the points' Index. Slope is therefore a level drop
                // per index step, not per world unit.
                ribbon.Add(new Sample(at, way,
                    a.Half + (b.Half - a.Half) * t, a.Level + (b.Level - a.Level) * t,
                    a.Index + (b.Index - a.Index) * t, a.White + (b.White - a.White) * t, 0));
            }
        }

        // One extra sample past each end, half faded; a lip end reaches LipReach instead of
        // EndReach.
        var first = ribbon[0];
        ribbon.Insert(0, first with { At = first.At - first.Way * EndReach, Along = first.Along - EndReach, Fade = .5f });
        var last = ribbon[^1];
        var tail = run[^1].Lip;
        ribbon.Add(last with { At = last.At + last.Way * (tail ? LipReach : EndReach),
            Along = last.Along + (tail ? LipReach : EndReach), Fade = .5f });
        return [.. ribbon];
    }

    /// <summary>
    /// Finish one course's run: only a run with two points can make a ribbon. Its two ends
    /// are recorded for the calm field; the last one counts as free when it is a lip.
    /// </summary>
    private void Flush(List<FarRiverPoint> run)
    {
        // A run of zero or one point is dropped, but it is still cleared so the caller can go on
        // filling the same list.
        if (run.Count >= 2)
        {
            _runs.Add(Curve(run));
            // Ends are recorded at the raw course points, not at the overrun samples Curve adds.
            _ends.Add((new Vector2(run[0].X, run[0].Z), run[0].Half, false));
            _ends.Add((new Vector2(run[^1].X, run[^1].Z), run[^1].Half, run[^1].Lip));
        }
        run.Clear();
    }

    /// <summary>
    /// The high 32 bits hold x and the low 32 bits hold z; casting z to uint stops a negative z
    /// from sign-extending over x. For example, x = 1 and z = -1 give 0x00000001_FFFFFFFF.
    /// </summary>
    private static long Key(int x, int z) => (long)x << 32 | (uint)z;

    /// <summary>
    /// Winding sign in plan: true when the triangle's cross product points down (negative Y).
    /// </summary>
    internal static bool Cwi(Vector3[] p, int a, int b, int c)
        => Vector3.Cross(p[b] - p[a], p[c] - p[a]).Y < 0;
}
