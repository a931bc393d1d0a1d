using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace Brarato.Core.Items;

/// <summary>2-D point in a thing's frame of reference. U is along its width, V along its height.</summary>
internal readonly record struct Pt(double U, double V);

/// <summary>Interval along U or along V, for a fixed V or a fixed U respectively.</summary>
internal readonly record struct Span(double Lo, double Hi)
{
    public double Length => Hi - Lo;
}

/// <summary>
/// A hole subtracted from a section, centred at (A, B) with half-width Half, either round or
/// square. Its half chord is a function of the offset from the centre line and is zero outside
/// the hole; the offset is taken as an absolute value, so both sides give the same chord.
/// </summary>
internal readonly record struct HoleCut(OutlineView View, double A, double B, double Half, bool Round)
{
    public double HalfChord(double offset)
        => Abs(offset) >= Half ? 0 : Round ? Sqrt(Half * Half - offset * offset) : Half;

    /// <summary>
    /// Break a set of spans at the given offset from the hole's centre line, removing the chord
    /// around <paramref name="centre"/>.
    /// </summary>
    public List<Span> CutFrom(List<Span> spans, double offset, double centre)
    {
        double half = HalfChord(offset);
        // With no chord, the same list instance comes back rather than a copy.
        return half > 0 ? Spans.Subtract(spans, centre - half, centre + half) : spans;
    }
}

/// <summary>
/// A cross-section in its own frame of reference: 2-D outlines with the holes inside them
/// subtracted. The constructor precomputes the bounding extents of the pieces; the moments are
/// supplied by the caller.
/// </summary>
internal sealed class Section
{
    /// <summary>
    /// default Moments has every component zero.
    /// </summary>
    public static readonly Section Empty = new([], default, []);

    private readonly HoleCut[] _holes;

    public Section(List<Pt[]> pieces, Moments moments, HoleCut[] holes)
    {
        Pieces = pieces;
        Moments = moments;
        _holes = holes;
        // With no pieces, the extents stay zero. Each piece needs at least one point, or Min and
        // Max throw.
        if (pieces.Count > 0)
        {
            MinU = pieces.Min(p => p.Min(q => q.U));
            MaxU = pieces.Max(p => p.Max(q => q.U));
            MinV = pieces.Min(p => p.Min(q => q.V));
            MaxV = pieces.Max(p => p.Max(q => q.V));
        }
    }

    public IReadOnlyList<Pt[]> Pieces { get; }
    public Moments Moments { get; }
    public bool IsEmpty => Pieces.Count == 0;
    public double MinU { get; }
    public double MaxU { get; }
    public double MinV { get; }
    public double MaxV { get; }
    public double Width => MaxU - MinU;
    public double Height => MaxV - MinV;
    public double MidU => (MinU + MaxU) / 2;
    public double MidV => (MinV + MaxV) / 2;

    /// <summary>Material across U at a fixed V (a plan through the thing), holes broken out.</summary>
    public List<Span> AlongU(double v)
    {
        var s = Pieces.SelectMany(p => Polygons.SpansAcross(p, v)).OrderBy(s => s.Lo).ToList();
        foreach (var h in _holes)
            s = h.CutFrom(s, v - h.B, h.A);
        return s;
    }

    /// <summary>Material across V at a fixed U (a side elevation), holes broken out.</summary>
    public List<Span> AlongV(double u)
    {
        var s = Pieces.SelectMany(p => Polygons.SpansAt(p, u)).OrderBy(s => s.Lo).ToList();
        foreach (var h in _holes)
            s = h.CutFrom(s, u - h.A, h.B);
        return s;
    }

    /// <summary>
    /// Length covered by the extents of the pieces projected onto U (<paramref name="across"/>
    /// true) or onto V, with overlapping extents counted once.
    /// </summary>
    public double Shadow(bool across)
    {
        var s = Pieces.Select(p => across
            ? new Span(p.Min(q => q.U), p.Max(q => q.U))
            : new Span(p.Min(q => q.V), p.Max(q => q.V)))
            .OrderBy(s => s.Lo).ToList();
        // Starting reach at double.MinValue counts the first extent whole. For extents [0,2] and
        // [1,3] this gives 2 + 1 = 3. No pieces gives 0.
        double exposed = 0, reach = double.MinValue;
        foreach (var g in s)
        {
            double lo = Max(g.Lo, reach);
            if (g.Hi > lo)
                exposed += g.Hi - lo;
            reach = Max(reach, g.Hi);
        }
        return exposed;
    }
}

/// <summary>Area and first/second moments of a polygon. Second moments are signed and about
/// the origin; a moment about another axis is <c>I + area · off²</c> with off measured from
/// that axis.</summary>
internal readonly record struct Moments(double A, double U, double V, double UU, double VV, double UV)
{
    public static Moments operator +(Moments a, Moments b) => new(
        a.A + b.A, a.U + b.U, a.V + b.V, a.UU + b.UU, a.VV + b.VV, a.UV + b.UV);

    public static Moments operator -(Moments a, Moments b) => new(
        a.A - b.A, a.U - b.U, a.V - b.V, a.UU - b.UU, a.VV - b.VV, a.UV - b.UV);

    public static Moments Of(IReadOnlyList<Pt> p)
    {
        double a = 0, u = 0, v = 0, uu = 0, vv = 0, uv = 0;
        for (int i = 0; i < p.Count; i++)
        {
            var (u1, v1) = p[i];
            // The modulo wraps the last vertex back to the first, so the outline must not repeat
            // its first point at the end.
            var (u2, v2) = p[(i + 1) % p.Count];
            double x = u1 * v2 - u2 * v1;
            a += x;
            u += (u1 + u2) * x;
            v += (v1 + v2) * x;
            uu += (u1 * u1 + u1 * u2 + u2 * u2) * x;
            vv += (v1 * v1 + v1 * v2 + v2 * v2) * x;
            uv += (u1 * v2 + 2 * u1 * v1 + 2 * u2 * v2 + u2 * v1) * x;
        }
        // A is the shoelace area, positive for counter-clockwise vertex order and negative for
        // clockwise, and every other sum carries the same sign. For the unit square
        // (0,0),(1,0),(1,1),(0,1) this gives A=1, U=V=0.5, UU=VV=1/3. An empty list gives all
        // zeros.
        return new(a / 2, u / 6, v / 6, uu / 12, vv / 12, uv / 24);
    }
}

/// <summary>Spans are sorted and disjoint throughout; these keep them so.</summary>
internal static class Spans
{
    public static bool Contains(IReadOnlyList<Span> spans, double at)
    {
        for (int i = 0; i < spans.Count; i++)
            if (spans[i].Lo <= at && at < spans[i].Hi)
                return true;
        return false;
    }

    public static double Length(IReadOnlyList<Span> spans)
    {
        double total = 0;
        for (int i = 0; i < spans.Count; i++)
            total += spans[i].Length;
        return total;
    }

    public static List<Span> Subtract(IReadOnlyList<Span> spans, double lo, double hi)
    {
        // One extra slot, because a span straddling the removed range splits in two.
        var result = new List<Span>(spans.Count + 1);
        foreach (var s in spans)
        {
            // Spans are half-open, so a span that only touches the removed range is kept whole.
            if (s.Hi <= lo || s.Lo >= hi)
                result.Add(s);
            else
            {
                if (s.Lo < lo)
                    result.Add(new(s.Lo, lo));
                if (s.Hi > hi)
                    result.Add(new(hi, s.Hi));
            }
        }
        return result;
    }

    public static List<Span> Intersect(IReadOnlyList<Span> a, IReadOnlyList<Span> b)
    {
        var both = new List<Span>();
        Intersect(a, b, both);
        return both;
    }

    /// <summary>
    /// Results are appended to both, which is not cleared first.
    /// </summary>
    public static void Intersect(IReadOnlyList<Span> a, IReadOnlyList<Span> b, List<Span> both)
    {
        int i = 0, j = 0;
        while (i < a.Count && j < b.Count)
        {
            double lo = Max(a[i].Lo, b[j].Lo), hi = Min(a[i].Hi, b[j].Hi);
            if (hi > lo)
                both.Add(new(lo, hi));
            // Advance whichever span ends first, since the other may still overlap the next one.
            // Both inputs must be sorted and disjoint.
            if (a[i].Hi < b[j].Hi) i++; else j++;
        }
    }
}
