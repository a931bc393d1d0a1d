using System.Numerics;

namespace Brarato.Core.Items;

/// <summary>
/// A part's volume, centre and extents, read off its outlines and cut into thin slices along the length.
/// </summary>
public sealed class PartGeometry
{
    private const double SliceCm = 0.05, // The thinnest the slices are cut.
        RowCm = 0.05;                    // The thinnest a row of a cut surface is written at.
    private const int MinSlices = 400, MaxSlices = 4000;
    private const int MaxColumns = 1500,   // The most along-the-length columns a cut surface is split into - past it, the columns are widened.
        MaxRows = 400; // The most rows a view's height is split into.
    /// <summary>
    /// A round hole's radius is scaled up so the polygon's area equals the circle's; with 64 sides
    /// the radius grows by about 0.08%.
    /// </summary>
    private const int HoleSides = 64;      // How many sides a round hole's outline is drawn with.

    private readonly Pt[] _side, _top, _end;                       // The three views' outlines; the end view's counter-clockwise.
    private readonly HoleCut[] _sideHoles, _topHoles, _endHoles;   // Each as its outline, by the view whose tool drilled it.
    private readonly Pt[][] _endHoleShapes;                        // Each as the outline a slice's cross-section is cut by.

    // The part, cut thin along its axis. A slice's cross-section is the end view's outline where both the side view
    // and the top view are solid, less the holes drilled through it. Each slice keeps the smaller of its width and
    // height as its thickness, and the larger as its breadth.
    private readonly double _x0, _step;
    private readonly double[] _thickness, _across;

    internal PartGeometry(Pt[] side, Pt[] top, Pt[] end, IReadOnlyList<HoleCut> holes)
    {
        _side = side; _top = top; _end = Polygons.CounterClockwise(end);
        _sideHoles = holes.Where(h => h.View == OutlineView.Side).ToArray();
        _topHoles = holes.Where(h => h.View == OutlineView.Top).ToArray();
        _endHoles = holes.Where(h => h.View == OutlineView.End).ToArray();
        _endHoleShapes = _endHoles.Select(ShapeOf).ToArray();
        bool closed = _side.Length >= 3 && _top.Length >= 3 && _end.Length >= 3;
        // Only the length both the side and top views cover can be solid, so slicing runs over the
        // overlap of their ranges.
        double X0 = closed ? Math.Max(_side.Min(p => p.U), _top.Min(p => p.U)) : 0;
        double X1 = closed ? Math.Min(_side.Max(p => p.U), _top.Max(p => p.U)) : 0;
        // Slices are about SliceCm thick, but there are never fewer than 400 nor more than 4000. A
        // 30 cm part gets 600 slices, a 1 cm part 400 of 0.0025 cm, a 500 cm part 4000 of 0.125
        // cm. With no overlap, or with fewer than three points in any view, there are none and
        // every measure stays zero.
        int n = X1 > X0 ? Math.Clamp((int)Math.Ceiling((X1 - X0) / SliceCm), MinSlices, MaxSlices) : 0;
        _x0 = X0; _step = n > 0 ? (X1 - X0) / n : 0;
        _thickness = new double[n]; _across = new double[n];

        double volume = 0, topArea = 0, sideArea = 0;
        int first = -1, last = -1; double minV = double.MaxValue, maxV = double.MinValue, minU = double.MaxValue, maxU = double.MinValue;
        for (int i = 0; i < n; i++)
        {
            double x = X0 + (i + .5) * _step;
            var section = SectionAt(x);
            // An empty slice keeps a thickness and breadth of zero, which KeepsThickness reads as
            // a gap rather than as a thin place.
            if (section.IsEmpty) continue;
            first = first < 0 ? i : first; last = i;
            minV = Math.Min(minV, section.MinV); maxV = Math.Max(maxV, section.MaxV); minU = Math.Min(minU, section.MinU); maxU = Math.Max(maxU, section.MaxU);
            _thickness[i] = Math.Min(section.Width, section.Height);
            _across[i] = Math.Max(section.Width, section.Height);
            topArea += section.Shadow(across: true) * _step;
            sideArea += section.Shadow(across: false) * _step;
            var m = section.Moments;
            double da = m.A * _step;
            volume += da;
            _first[0] += x * da; _first[1] += m.V * _step; _first[2] += m.U * _step;
            // Each slice is a slab of width step. So besides x² its along-axis second moment gains
            // step²/12 per unit volume, the slab's own moment about its centre.
            _second[0] += (x * x + _step * _step / 12) * da; _second[1] += m.VV * _step; _second[2] += m.UU * _step;
            _second[3] += x * m.V * _step; _second[4] += x * m.U * _step; _second[5] += m.UV * _step;
        }

        // With no solid slice the volume, areas, centre, extents, XLo and XHi all stay zero.
        if (first >= 0 && volume > 0)
        {
            // Where the solid begins and ends, found by bisection; its extents across are read at every outline
            // point along the length as well as at the slice centres.
            XLo = Edge(X0, X0 + (first + .5) * _step);
            XHi = Edge(X1, X0 + (last + .5) * _step);
            const double d = 1e-7; // How far inside its ends the solid's extents are still read.
            // Slice centres can miss the widest place, which lies at an outline point of the side
            // or top view. So the extents are read there too, and just inside each end.
            foreach (double u in _side.Select(p => p.U).Concat(_top.Select(p => p.U)).Append(XLo + d).Append(XHi - d))
                if (u >= XLo && u <= XHi && SectionAt(u) is { } section && !section.IsEmpty)
                {
                    minV = Math.Min(minV, section.MinV); maxV = Math.Max(maxV, section.MaxV);
                    minU = Math.Min(minU, section.MinU); maxU = Math.Max(maxU, section.MaxU);
                }

            VolumeCm3 = volume; TopAreaCm2 = topArea; SideAreaCm2 = sideArea;
            Min = new Vector3((float)XLo, (float)minV, (float)minU);
            Max = new Vector3((float)XHi, (float)maxV, (float)maxU);
            // The centre is the first moments divided by the volume, held as along, side-view
            // across, top-view across.
            Centre = new Vector3((float)(_first[0] / volume), (float)(_first[1] / volume), (float)(_first[2] / volume));
        }
    }

    /// <summary>How much of the part there is, in cubic centimetres.</summary>
    public double VolumeCm3 { get; }

    /// <summary>Where that much is centred - what it weighs, about.</summary>
    public Vector3 Centre { get; }

    /// <summary>One corner of the part's extent.</summary>
    public Vector3 Min { get; }

    /// <summary>The other.</summary>
    public Vector3 Max { get; }

    /// <summary>How long, wide and deep the part is.</summary>
    public Vector3 Size => Max - Min;

    /// <summary>The part's face seen from above.</summary>
    public double TopAreaCm2 { get; }

    /// <summary>The part's outline seen from the side.</summary>
    public double SideAreaCm2 { get; }

    internal double XLo { get; }

    internal double XHi { get; }

    /// <summary>The thickness of each slice - the smaller of its width and its height, where it is solid at all.</summary>
    internal IEnumerable<(double X, double Thickness)> Slices
        => _thickness.Select((thick, i) => (_x0 + (i + .5) * _step, thick));

    /// <summary>The breadth of each slice - the larger of its width and its height, where it is solid at all.</summary>
    internal IEnumerable<(double X, double Across)> AcrossSlices
        => _across.Select((across, i) => (_x0 + (i + .5) * _step, across));

    internal Pt[] SideOutline => _side;
    internal Pt[] TopOutline => _top;

    /// <summary>The second moment of the part's volume about an axis through a pivot, in cm⁵.</summary>
    public double SecondMomentCm5(Vector3 pivot, Vector3 axis)
    {
        float length = axis.Length();
        // A zero axis cannot be normalised; any other length gives the same result, so (0, 0, 2)
        // acts as (0, 0, 1).
        if (length < 1e-9) throw new ArgumentException("An axis needs a direction.", nameof(axis));
        double nx = (double)axis.X / length, ny = (double)axis.Y / length, nz = (double)axis.Z / length;
        // The squared distance from the pivot less its part along the axis, expanded over the summed moments.
        double px = pivot.X, py = pivot.Y, pz = pivot.Z;
        // This is the sum over the volume of |r − p|² − ((r − p)·n)², expanded into the stored
        // moments; indices 3 to 5 are the xy, xz and yz terms.
        double total = _second[0] + _second[1] + _second[2] - (nx * nx * _second[0] + ny * ny * _second[1] + nz * nz * _second[2] + 2 * (nx * ny * _second[3] + nx * nz * _second[4] + ny * nz * _second[5]))
            - 2 * (px * _first[0] + py * _first[1] + pz * _first[2] - (nx * px + ny * py + nz * pz) * (nx * _first[0] + ny * _first[1] + nz * _first[2]))
            + VolumeCm3 * ((px * px + py * py + pz * pz) - (nx * px + ny * py + nz * pz) * (nx * px + ny * py + nz * pz));
        return total;
    }

    // The volume's first moments about the origin (x, y, z) and its second ones (xx, yy, zz, xy, xz, yz), summed over the slices.
    private readonly double[] _first = new double[3], _second = new double[6];

    /// <summary>The part's cross-section at an along-the-length position.</summary>
    internal Section SectionAt(double x)
    {
        var sides = Polygons.SpansAt(_side, x);
        foreach (var hole in _sideHoles) sides = hole.CutFrom(sides, x - hole.A, hole.B); // Holes drilled through the side view.
        // With no side span left, the top and end views are not worked at all.
        if (sides.Count == 0) return Section.Empty;
        var tops = Polygons.SpansAt(_top, x);
        foreach (var hole in _topHoles) tops = hole.CutFrom(tops, x - hole.A, hole.B);
        var regions = new List<Pt[]>();
        var area = default(Moments);
        // Each pair of a side span and a top span bounds a box, and each box adds its own piece of
        // the end view.
        foreach (var s in sides) foreach (var t in tops)
        {
            // The end view clipped to the box the two spans make.
            var shape = Polygons.ClipToBox(_end, t.Lo, t.Hi, s.Lo, s.Hi);
            var part = shape.Count >= 3 ? Moments.Of(shape) : default;
            // Pieces with fewer than three points or next to no area are dropped; only kept pieces
            // have the end holes taken out.
            if (part.A <= 1e-14) continue;
            regions.Add(shape.ToArray());
            area += part;
            foreach (var hole in _endHoleShapes)
            {
                var inside = Polygons.ClipToConvex(shape, hole);
                // The hole's part inside the piece comes off the moments but not off the outline
                // kept in regions. The hole shapes are convex, as ClipToConvex needs.
                if (inside is { Count: >= 3 }) area -= Moments.Of(inside);
            }
        }
        return regions.Count == 0 ? Section.Empty : new Section(regions, area, _endHoles);
    }

    /// <summary>Whether one point is anywhere the part is in a view at all - silhouette only, no cut of it carved away.</summary>
    internal bool Covers(OutlineView view, double a, double b) => view switch
    {
        OutlineView.Side => Spans.Contains(Polygons.SpansAt(_side, a), b) && Spans.Intersect(Polygons.SpansAt(_top, a), Polygons.SpansAcross(_end, b)).Count > 0,
        OutlineView.Top => Spans.Contains(Polygons.SpansAt(_top, a), b) && Spans.Intersect(Polygons.SpansAt(_side, a), Polygons.SpansAt(_end, b)).Count > 0,
        _ => Polygons.Contains(_end, new Pt(a, b)) && (_shadows ??= [.. Enumerable.Range(0, _thickness.Length).Select(i => _x0 + (i + .5) * _step)
            .Select(x => (Side: Polygons.SpansAt(_side, x), Top: Polygons.SpansAt(_top, x)))])
            .Any(s => Spans.Contains(s.Side, b) && Spans.Contains(s.Top, a)),
    };

    /// <summary>Whether a point lies within the part's outline in all three views - holes not counted.</summary>
    /// <param name="x">Along the axis.</param>
    /// <param name="y">Across it, in the side view.</param>
    /// <param name="z">Across it, in the top view.</param>
    internal bool Holds(double x, double y, double z) => Spans.Contains(Polygons.SpansAt(_side, x), y) && Spans.Contains(Polygons.SpansAt(_top, x), z) && Polygons.Contains(_end, new Pt(z, y));

    /// <summary>Whether the solid keeps at least a given thickness from its first slice that thick to its last, with no more than a given tip beyond either end.</summary>
    internal bool KeepsThickness(double leastCm, double tipCm)
    {
        int first = Array.FindIndex(_thickness, t => t >= leastCm), last = Array.FindLastIndex(_thickness, i => i >= leastCm);
        if (first < 0) return false;
        // Slices of zero thickness between the first and last thick one are passed over; only a
        // solid slice thinner than the least fails.
        for (int i = first; i <= last; i++) if (_thickness[i] > 0 && _thickness[i] < leastCm) return false;
        // The tips run from XLo to the start of the first thick slice, and from the end of the
        // last to XHi. With XLo at 0, step 0.1 and first 3, the near tip is 0.3 cm.
        return (_x0 + first * _step) - XLo <= tipCm && XHi - (_x0 + (last + 1) * _step) <= tipCm;
    }

    /// <summary>Whether the solid, holes and all, is one connected body.</summary>
    internal bool IsOnePiece()
    {
        if (VolumeCm3 <= 0) return false;
        // The part is traced column by column along its length and row by row across it; the solid stretches in
        // each cell are joined to those they overlap in the row below and in the column before.
        double yMin = Min.Y, yMax = Max.Y, dx = (XHi - XLo) / Math.Clamp((int)Math.Ceiling((XHi - XLo) / RowCm), 1, MaxColumns),
            dz = (yMax - yMin) / Math.Clamp((int)Math.Ceiling((yMax - yMin) / RowCm), 1, MaxRows);
        // Rows are about RowCm tall, at most 400: a 10 cm tall part gets 200 rows, a 40 cm one 400
        // rows of 0.1 cm.
        var spans = new List<Span>[Math.Clamp((int)Math.Ceiling((yMax - yMin) / RowCm), 1, MaxRows)];
        for (int j = 0; j < spans.Length; j++)
        {
            double v = yMin + (j + .5) * dz;
            var spans1 = Polygons.SpansAcross(_end, v); // The end view's spans in this row, less its holes.
            // Along a row the end holes are cut with their two coordinates the other way round
            // from the side and top holes.
            foreach (var hole in _endHoles) spans1 = hole.CutFrom(spans1, v - hole.B, hole.A);
            spans[j] = spans1;
        }
        int n = 0; var parents = new List<int>();
        var first = new List<(Span Span, int Piece)>[spans.Length]; var second = new List<(Span Span, int Piece)>[spans.Length];
        for (int j = 0; j < spans.Length; j++) { first[j] = []; second[j] = []; }
        var over = new List<Span>(); // Scratch space for intersecting one view's spans with another's, allocated once.
        for (int i = 0; i < Math.Clamp((int)Math.Ceiling((XHi - XLo) / RowCm), 1, MaxColumns); i++)
        {
            double x = XLo + (i + .5) * dx;
            var sides = Polygons.SpansAt(_side, x); // The side view's spans, less its holes.
            foreach (var hole in _sideHoles) sides = hole.CutFrom(sides, x - hole.A, hole.B);
            var tops = Polygons.SpansAt(_top, x); // And the top view's.
            foreach (var hole in _topHoles) tops = hole.CutFrom(tops, x - hole.A, hole.B);
            for (int j = 0; j < spans.Length; j++)
            {
                second[j].Clear();
                // A cell is solid only where the side view covers the row's centre. There its
                // stretches are the top view's spans overlapping the end view's spans for that
                // row.
                if (Spans.Contains(sides, yMin + (j + .5) * dz))
                {
                    over.Clear(); Spans.Intersect(tops, spans[j], over);
                    // Every stretch starts as its own piece, its own parent in the union-find.
                    foreach (var span in over) { parents.Add(n++); second[j].Add((span, n - 1)); } // A new piece per solid stretch in the cell.
                }
                // Joined to what it overlaps in the row below and in the column before.
                if (j > 0) Join(second[j], second[j - 1]);
                // first still holds the previous column's pieces. The lists swap after each
                // column, and the old one is cleared when reused.
                Join(second[j], first[j]);
            }
            (first, second) = (second, first);
        }
        // One piece means exactly one root; with no solid cells there is none, so the part is not
        // one piece.
        return Enumerable.Range(0, n).Count(j => Root(j) == j) == 1;
        // Each step points a node at its grandparent, keeping the trees shallow.
        int Root(int a) { for (; parents[a] != a; a = parents[a]) parents[a] = parents[parents[a]]; return a; }
        void Join(List<(Span Span, int Piece)> these, List<(Span Span, int Piece)> those)
        {
            foreach (var (t, p) in these) foreach (var (u, q) in those)
                    if (Math.Min(t.Hi, u.Hi) - Math.Max(t.Lo, u.Lo) > 1e-9) parents[Root(p)] = Root(q);
        }
    }

    /// <summary>A drilled hole's outline in the end view - a round one as a polygon of the circle's area, a square one as its square.</summary>
    private static Pt[] ShapeOf(HoleCut hole) => hole.Round
        ? [.. Enumerable.Range(0, HoleSides).Select(i => new Pt(hole.A + hole.Half * Math.Sqrt(2 * Math.PI / (HoleSides * Math.Sin(2 * Math.PI / HoleSides)))
            * Math.Cos(i * 2 * Math.PI / HoleSides), hole.B + hole.Half * Math.Sqrt(2 * Math.PI / (HoleSides * Math.Sin(2 * Math.PI / HoleSides))) * Math.Sin(i * 2 * Math.PI / HoleSides)))]
        : [new Pt(hole.A - hole.Half, hole.B - hole.Half), new Pt(hole.A + hole.Half, hole.B - hole.Half), new Pt(hole.A + hole.Half, hole.B + hole.Half), new Pt(hole.A - hole.Half, hole.B + hole.Half)];

    /// <summary>Where the solid along the axis begins or ends, found by bisecting between a point outside it and one inside.</summary>
    private double Edge(double outside, double inside)
    {
        // If the outside point is already solid, the solid reaches the end of the sliced range,
        // and that is its edge.
        if (!SectionAt(outside).IsEmpty) return outside;
        // Sixty halvings shrink the starting gap below a double's resolution. The point returned
        // is always one found solid.
        for (int i = 0; i < 60; i++)
        {
            double mid = (outside + inside) / 2;
            if (SectionAt(mid).IsEmpty) outside = mid; else inside = mid;
        }
        return inside;
    }

    // The side and top views' spans at each slice's centre, built the first time `Covers` is asked about the end view.
    private List<(List<Span> Side, List<Span> Top)>? _shadows;
}
