using System.Numerics;
using CutoutShape = Brarato.Core.Items.HoleShape;

namespace Brarato.Core.Items;

internal static class Polygons
{
    // Positive for the usual counter-clockwise outline.
    public static double SignedArea(IReadOnlyList<Pt> p)
    {
        var sum = 0.0;
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            // Shoelace term: the square (0,0),(1,0),(1,1),(0,1) sums to 2, so its area is 1.
            sum += a.U * b.V - b.U * a.V;
        }
        return sum / 2;
    }

    /// <summary>
    /// Returns the same array when already counter-clockwise or of zero area, and a reversed copy
    /// otherwise.
    /// </summary>
    public static Pt[] CounterClockwise(Pt[] p)
        => SignedArea(p) < 0 ? [.. p.Reverse()] : p;

    public static List<Span> SpansAt(IReadOnlyList<Pt> p, double u)
    {
        var cuts = new List<double>();
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            // Half-open test: a vertex exactly at u counts for one edge only, and edges parallel
            // to the V axis never reach the division.
            if ((a.U <= u) == (b.U <= u)) continue;
            cuts.Add(a.V + (u - a.U) * (b.V - a.V) / (b.U - a.U));
        }
        return Paired(cuts);
    }

    public static List<Span> SpansAcross(IReadOnlyList<Pt> p, double v)
    {
        var cuts = new List<double>();
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            if ((a.V <= v) == (b.V <= v)) continue;
            cuts.Add(a.U + (v - a.V) * (b.U - a.U) / (b.V - a.V));
        }
        return Paired(cuts);
    }

    // Even-odd, with the island rule: spans are exactly where SpansAt says.
    public static bool Contains(IReadOnlyList<Pt> p, Pt q) => Spans.Contains(SpansAt(p, q.U), q.V);

    public static double DistanceToEdges(IReadOnlyList<Pt> p, Pt q)
    {
        var best = double.MaxValue;
        for (var i = 0; i < p.Count; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Count];
            var du = b.U - a.U;
            var dv = b.V - a.V;
            var s = du * du + dv * dv;
            // A zero-length edge measures to its start point; otherwise the projection is clamped
            // onto the segment.
            var t = s > 0 ? Math.Clamp(((q.U - a.U) * du + (q.V - a.V) * dv) / s, 0.0, 1.0) : 0;
            var u = a.U + t * du - q.U;
            var v = a.V + t * dv - q.V;
            best = Math.Min(best, u * u + v * v);
        }
        return Math.Sqrt(best);
    }

    // The pole of inaccessibility restricted to the outline: the widest point
    // of a polygon with holes, found by repeatedly splitting the box into
    // cells and keeping the ones that could still do better than the widest
    // found (the Mapbox algorithm). Depth alongside Radius is how much further
    // a circle can grow before it meets an edge, which is what decides whether
    // anything bigger fits at all.
    public static bool HasRoom(IReadOnlyList<Pt> p, double radius)
    {
        var u0 = p.Min(q => q.U);
        var u1 = p.Max(q => q.U);
        var v0 = p.Min(q => q.V);
        var v1 = p.Max(q => q.V);
        var cell = Math.Min(u1 - u0, v1 - v0);
        // A polygon flat in either direction has no interior to fit anything in.
        if (cell <= 0) return false;

        var cells = new PriorityQueue<(Pt Centre, double Half, double Depth), double>();
        void Push(double u, double v, double half)
        {
            var c = new Pt(u, v);
            var d = (Contains(p, c) ? 1 : -1) * DistanceToEdges(p, c);
            // The priority is the deepest any point of the cell could be: centre depth plus half
            // the diagonal. It is negated so the min-queue yields the most promising cell first.
            cells.Enqueue((c, half, d), -(d + half * Math.Sqrt(2)));
        }
        // Covers the box with squares as wide as its shorter side, so a 4 by 1 box starts as four
        // cells.
        for (var u = u0; u < u1; u += cell)
            for (var v = v0; v < v1; v += cell)
                Push(u + cell / 2, v + cell / 2, cell / 2);

        // Gives up with false after 200,000 cells.
        for (var tries = 0; tries < 200_000 && cells.TryDequeue(out var c, out var bound);)
        {
            if (c.Depth >= radius) return true;
            // No cell left in the queue has a higher bound than this one, so none can reach the
            // radius.
            if (-bound < radius) return false;
            var split = c.Half / 2;
            // Cells smaller than this are dropped rather than split.
            if (split > 1e-5)
            {
                Push(c.Centre.U - split, c.Centre.V - split, split);
                Push(c.Centre.U + split, c.Centre.V - split, split);
                Push(c.Centre.U - split, c.Centre.V + split, split);
                Push(c.Centre.U + split, c.Centre.V + split, split);
            }
            tries++;
        }
        return false;
    }

    // The shape cut to a box, one side of the box at a time.
    public static List<Pt> ClipToBox(IReadOnlyList<Pt> p, double u0, double u1, double v0, double v1)
    {
        var q = ClipAxis(p, true, u0, 1);
        q = ClipAxis(q, true, u1, -1);
        q = ClipAxis(q, false, v0, 1);
        return ClipAxis(q, false, v1, -1);
    }

    // Keep the part of the subject inside a convex clip region, clipping
    // against one of its edges at a time.
    public static List<Pt> ClipToConvex(IReadOnlyList<Pt> p, IReadOnlyList<Pt> convex)
    {
        var output = p.ToList();
        // Stops as soon as nothing is left to clip.
        for (var i = 0; i < convex.Count && output.Count > 0; i++)
        {
            var a = convex[i];
            var b = convex[(i + 1) % convex.Count];
            // Positive left of a to b, so the clip region must be counter-clockwise for its
            // interior to be kept. Points on an edge are kept.
            double Side(Pt q) => (b.U - a.U) * (q.V - a.V) - (b.V - a.V) * (q.U - a.U);
            var input = output;
            output = new List<Pt>(input.Count + 2);
            for (var j = 0; j < input.Count; j++)
            {
                var s = input[j];
                var e = input[(j + 1) % input.Count];
                var ds = Side(s);
                var de = Side(e);
                if (ds >= 0) output.Add(s);
                if ((ds >= 0) != (de >= 0))
                {
                    var t = ds / (ds - de);
                    output.Add(new Pt(s.U + t * (e.U - s.U), s.V + t * (e.V - s.V)));
                }
            }
        }
        return output;
    }

    /// <summary>
    /// Keeps the side where sign times (coordinate minus limit) is at least zero: sign 1 keeps at
    /// or above the limit, -1 at or below.
    /// </summary>
    private static List<Pt> ClipAxis(IReadOnlyList<Pt> input, bool onU, double limit, double sign)
    {
        var output = new List<Pt>(input.Count + 2);
        for (var i = 0; i < input.Count; i++)
        {
            var a = input[i];
            var b = input[(i + 1) % input.Count];
            var da = sign * ((onU ? a.U : a.V) - limit);
            var db = sign * ((onU ? b.U : b.V) - limit);
            if (da >= 0) output.Add(a);
            if ((da >= 0) == (db >= 0)) continue;
            var t = da / (da - db);
            output.Add(new Pt(a.U + t * (b.U - a.U), a.V + t * (b.V - a.V)));
        }
        return output;
    }

    /// <summary>
    /// Sorted cuts pair up as enter and leave. Pairs of zero length are dropped, and an odd last
    /// cut is ignored.
    /// </summary>
    private static List<Span> Paired(List<double> cuts)
    {
        cuts.Sort();
        var result = new List<Span>(cuts.Count / 2);
        for (var i = 0; i + 1 < cuts.Count; i += 2)
            if (cuts[i + 1] > cuts[i]) result.Add(new Span(cuts[i], cuts[i + 1]));
        return result;
    }
}

// The part as a closed surface built from its three outline views. A point is
// inside the solid exactly when every view has inward depth there, so the outer
// hull and the holes both fall out of taking the smallest of the three depths.
//
// The depths are sampled on a grid sized to the part and its thinnest walls,
// and the surface is dual-contoured: each cell the surface crosses becomes a
// vertex, and the vertices are joined with quads.
public sealed class PartSurface
{
    public const int Detail = 112;
    public const int MinCells = 12;
    private const int MaxCells = 480;
    private const int MaxNodes = 2_000_000;

    /// <summary>
    /// The 12 cube edges as corner pairs differing in one bit: four along X, four along Y, four
    /// along Z.
    /// </summary>
    private static readonly (int, int)[] CellEdges =
    [
        (0, 1), (2, 3), (4, 5), (6, 7),
        (0, 2), (1, 3), (4, 6), (5, 7),
        (0, 4), (1, 5), (2, 6), (3, 7),
    ];

    /// <summary>
    /// Bit 0 of the corner index is X, bit 1 is Y, bit 2 is Z.
    /// </summary>
    private static Vector3 Corner(int c) => new(c & 1, c >> 1 & 1, c >> 2 & 1);

    private PartSurface(Vector3[] points, Vector3[] normals, int[] triangles)
    {
        Points = points;
        Normals = normals;
        Triangles = triangles;
    }

    public IReadOnlyList<Vector3> Points { get; }
    public IReadOnlyList<Vector3> Normals { get; }
    public IReadOnlyList<int> Triangles { get; }
    public bool IsEmpty => Triangles.Count == 0;

    public double VolumeCm3()
    {
        var sum = 0.0;
        for (var i = 0; i + 2 < Triangles.Count; i += 3)
        {
            var a = Points[Triangles[i]];
            var b = Points[Triangles[i + 1]];
            var c = Points[Triangles[i + 2]];
            // Signed tetrahedra against the origin; the total is positive when triangles are wound
            // outwards, in cubed outline units.
            sum += Vector3.Dot(a, Vector3.Cross(b, c));
        }
        return sum / 6;
    }

    public (Vector3 Lo, Vector3 Hi) Bounds() => Points.Count == 0
        ? (Vector3.Zero, Vector3.Zero)
        : (Points.Aggregate(Vector3.Min), Points.Aggregate(Vector3.Max));

    // The signed distance from a point to a region's outline: positive while
    // the point is inside the outline and not in any cut, negative past it.
    private sealed class Region(IReadOnlyList<Vector2> outline, IEnumerable<PartHole> holes)
    {
        private readonly Vector2[] _outline = outline.ToArray();
        private readonly PartHole[] _holes = holes.ToArray();

        public double MinU { get; } = outline.Count > 0 ? outline.Min(p => p.X) : 0;
        public double MaxU { get; } = outline.Count > 0 ? outline.Max(p => p.X) : 0;
        public double MinV { get; } = outline.Count > 0 ? outline.Min(p => p.Y) : 0;
        public double MaxV { get; } = outline.Count > 0 ? outline.Max(p => p.Y) : 0;

        // Area over perimeter of the outline on its own, before the holes:
        // how thin the region's walls are.
        public double Thickness { get; } = CentreLine(outline);

        private static double CentreLine(IReadOnlyList<Vector2> outline)
        {
            var area = 0.0;
            var perimeter = 0.0;
            for (var i = 0; i < outline.Count; i++)
            {
                var a = outline[i];
                var b = outline[(i + 1) % outline.Count];
                // This sums twice the area, so a 10 by 2 rectangle gives 40 / 24 ≈ 1.67, and a
                // long strip tends to its own width.
                area += (double)a.X * b.Y - (double)b.X * a.Y;
                perimeter += Vector2.Distance(a, b);
            }
            return perimeter > 0 ? Math.Abs(area) / perimeter : 0;
        }

        public double Depth(double u, double v)
        {
            if (_outline.Length < 3) return -1;

            // The outline is clockwise or counter-clockwise depending on which
            // way it was drawn or imported, and its orientation must not
            // decide whether inside is positive.
            var inside = false;
            var best = double.MaxValue;
            for (var i = 0; i < _outline.Length; i++)
            {
                var a = _outline[i];
                var b = _outline[(i + 1) % _outline.Length];
                // Same half-open crossing test as SpansAt; the parity counts the crossings above
                // v.
                if ((a.X <= u) != (b.X <= u))
                {
                    var x = a.Y + (u - a.X) * (b.Y - a.Y) / (b.X - a.X);
                    if (v < x) inside = !inside;
                }
                var du = (double)b.X - a.X;
                var dv = (double)b.Y - a.Y;
                var s = du * du + dv * dv;
                var t = s > 0 ? Math.Clamp(((u - a.X) * du + (v - a.Y) * dv) / s, 0.0, 1.0) : 0;
                var x2 = a.X + t * du - u;
                var y2 = a.Y + t * dv - v;
                best = Math.Min(best, x2 * x2 + y2 * y2);
            }
            var d = (inside ? 1 : -1) * Math.Sqrt(best);
            foreach (var h in _holes)
            {
                var dx = Math.Abs(u - h.Centre.X);
                var dy = Math.Abs(v - h.Centre.Y);
                var r = h.SizeCm / 2;
                // Circle holes have SizeCm as diameter; any other shape is an axis-aligned square
                // of that side, measured by the larger offset.
                var dh = h.Shape == CutoutShape.Circle
                    ? r - Math.Sqrt(dx * dx + dy * dy)
                    : r - Math.Max(dx, dy);
                // A hole's depth is positive inside it, so its negation carves the region; away
                // from the hole the outline's depth stays the smaller.
                d = Math.Min(d, -dh);
            }
            return d;
        }
    }

    // A view that reaches more than three wall thicknesses across the axis
    // asks for a cell of half a wall, so its thin walls stay closed.
    private static double CellFor(double cell, params (Region View, double Extent)[] views)
        => Math.Max(0.005, views.Aggregate(cell, (c, v) => v.Extent > 3 * v.View.Thickness ? Math.Min(c, v.View.Thickness / 2) : c));

    public static PartSurface Of(OutlinePattern pattern)
    {
        // Side spans X by Y, top X by Z and end Z by Y, matching the depth lookups below.
        var side = new Region(pattern.Side, pattern.Holes.Where(h => h.View == OutlineView.Side));
        var top = new Region(pattern.Top, pattern.Holes.Where(h => h.View == OutlineView.Top));
        var end = new Region(pattern.End, pattern.Holes.Where(h => h.View == OutlineView.End));

        var x0 = Math.Max(side.MinU, top.MinU);
        var x1 = Math.Min(side.MaxU, top.MaxU);
        var y0 = Math.Max(side.MinV, end.MinV);
        var y1 = Math.Min(side.MaxV, end.MaxV);
        var z0 = Math.Max(top.MinV, end.MinU);
        var z1 = Math.Min(top.MaxV, end.MaxU);
        // Views that share no extent on some axis leave nothing, and an empty surface results.
        if (x1 <= x0 || y1 <= y0 || z1 <= z0) return new PartSurface([], [], []);

        // Each axis is judged by the two views that contain it.
        var sizes = new double[] { x1 - x0, y1 - y0, z1 - z0 };
        // The longest axis gets Detail cells unless thin walls ask for smaller ones: a part 56
        // long gets cells of 0.5.
        var cell = sizes.Max() / Detail;
        var cells = new double[]
        {
            CellFor(cell, (side, side.MaxV - side.MinV), (top, top.MaxV - top.MinV)),
            CellFor(cell, (side, side.MaxU - side.MinU), (end, end.MaxU - end.MinU)),
            CellFor(cell, (top, top.MaxU - top.MinU), (end, end.MaxV - end.MinV)),
        };
        // Each count is clamped to 12..480 cells.
        int[] Cells(double coarser) => sizes.Select((s, a) => Math.Clamp(
            (int)Math.Ceiling(s / (cells[a] * coarser)), MinCells, MaxCells)).ToArray();

        // Past the node budget the cell grows rather than the part.
        var coarser = 1.0;
        var counts = Cells(coarser);
        // The four padding nodes per axis count too. Growing by 10% always ends, since counts
        // bottom out at MinCells, 16³ nodes.
        while ((long)(counts[0] + 4) * (counts[1] + 4) * (counts[2] + 4) > MaxNodes)
        {
            coarser *= 1.1;
            counts = Cells(coarser);
        }

        // The steps follow the extent rather than the total, so a thin part
        // keeps its real proportions.
        var steps = sizes.Select((s, a) => s / counts[a]).ToArray();
        // Node 0 sits 1.5 steps before the box and the last node 1.5 steps past it, so the outer
        // nodes lie outside the solid and the surface closes; the half-step offset keeps nodes off
        // the box faces.
        double U(int i) => x0 + (i - 1.5) * steps[0];
        double Y(int j) => y0 + (j - 1.5) * steps[1];
        double Z(int k) => z0 + (k - 1.5) * steps[2];

        var nx = counts[0] + 4;
        var ny = counts[1] + 4;
        var nz = counts[2] + 4;

        // Each view is sampled once on its own plane and combined below, not once per 3-D node.
        var sideAt = new double[nx, ny];
        var topAt = new double[nx, nz];
        var endAt = new double[nz, ny];
        for (var i = 0; i < nx; i++)
        {
            for (var j = 0; j < ny; j++) sideAt[i, j] = side.Depth(U(i), Y(j));
            for (var k = 0; k < nz; k++) topAt[i, k] = top.Depth(U(i), Z(k));
        }
        for (var k = 0; k < nz; k++)
            for (var j = 0; j < ny; j++) endAt[k, j] = end.Depth(Z(k), Y(j));

        // At the 2,000,000-node budget the float field takes 8 MB.
        var d = new float[nx, ny, nz];
        for (var i = 0; i < nx; i++)
            for (var j = 0; j < ny; j++)
                for (var k = 0; k < nz; k++)
                    d[i, j, k] = (float)Math.Min(sideAt[i, j], Math.Min(topAt[i, k], endAt[k, j]));

        var points = new List<Vector3>();
        var normals = new List<Vector3>();
        var vertexAt = new int[nx - 1, ny - 1, nz - 1];

        var field = new double[8];
        for (var i = 0; i < nx - 1; i++)
            for (var j = 0; j < ny - 1; j++)
                for (var k = 0; k < nz - 1; k++)
                {
                    vertexAt[i, j, k] = -1;
                    var inside = 0;
                    for (var c = 0; c < 8; c++)
                    {
                        field[c] = d[i + (c & 1), j + (c >> 1 & 1), k + (c >> 2 & 1)];
                        if (field[c] > 0) inside++;
                    }
                    // Cells with no sign change get no vertex, and the -1 marks them for Face.
                    if (inside is 0 or 8) continue;

                    // The vertex inside the cell: the average of where its
                    // edges cross the surface.
                    var q = Vector3.Zero;
                    var crossings = 0;
                    foreach (var (a, b) in CellEdges)
                    {
                        if (field[a] > 0 == field[b] > 0) continue;
                        // Corner signs differ here, so the denominator is never zero.
                        var t = (float)Math.Clamp(field[a] / (field[a] - field[b]), 0, 1);
                        q += Vector3.Lerp(Corner(a), Corner(b), t);
                        crossings++;
                    }

                    // Differences across the four parallel cell edges on each axis, per unit
                    // length.
                    var gradient = new Vector3(
                        (float)((field[1] + field[3] + field[5] + field[7] - field[0] - field[2] - field[4] - field[6]) / (4 * steps[0])),
                        (float)((field[2] + field[3] + field[6] + field[7] - field[0] - field[1] - field[4] - field[5]) / (4 * steps[1])),
                        (float)((field[4] + field[5] + field[6] + field[7] - field[0] - field[1] - field[2] - field[3]) / (4 * steps[2])));

                    // Mixed corners mean at least one edge crosses, so crossings is never zero.
                    var q3 = q / crossings;

                    vertexAt[i, j, k] = points.Count;
                    // q3 is in cell units, 0 to 1 from the corner at node (i, j, k).
                    points.Add(new Vector3((float)(U(i) + q3.X * steps[0]), (float)(Y(j) + q3.Y * steps[1]), (float)(Z(k) + q3.Z * steps[2])));
                    // Depth rises inwards, so the outward normal is the negated gradient; a flat
                    // cell falls back to up.
                    normals.Add(gradient.LengthSquared() > 0 ? -Vector3.Normalize(gradient) : Vector3.UnitY);
                }

        var tris = new List<int>();
        // Two triangles per quad; the flag swaps the winding so the face points from inside to
        // outside.
        void Face(int a, int b, int c, int e, bool outwardsUp)
        {
            if (a < 0 || b < 0 || c < 0 || e < 0) return;
            if (outwardsUp) tris.AddRange([a, b, c, a, c, e]);
            else tris.AddRange([a, c, b, a, e, c]);
        }

        // Each sign change on a grid edge becomes the quad joining the four cells around it, so
        // the loops start at 1 to reach cells at i-1, j-1 and k-1.
        for (var i = 1; i < nx - 1; i++)
            for (var j = 1; j < ny - 1; j++)
                for (var k = 1; k < nz - 1; k++)
                {
                    var inside = d[i, j, k] > 0;
                    if (inside != d[i + 1, j, k] > 0) Face(vertexAt[i, j - 1, k - 1], vertexAt[i, j, k - 1], vertexAt[i, j, k], vertexAt[i, j - 1, k], inside);
                    if (inside != d[i, j + 1, k] > 0) Face(vertexAt[i - 1, j, k - 1], vertexAt[i - 1, j, k], vertexAt[i, j, k], vertexAt[i, j, k - 1], inside);
                    if (inside != d[i, j, k + 1] > 0) Face(vertexAt[i - 1, j - 1, k], vertexAt[i, j - 1, k], vertexAt[i, j, k], vertexAt[i - 1, j, k], inside);
                }

        return new PartSurface([.. points], [.. normals], [.. tris]);
    }
}
