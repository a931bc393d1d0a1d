using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The belt's closed centreline in its board. Straight <c>BeltSpan</c>s run from each passage wheel to the
/// next, along the tangent the two radii give. Each joint wraps its wheel by an arc of the wheel's radius.
///
/// Every arc turns the way the belt winds. A joint that would turn further than three quarter turns
/// bends away instead of round. Such a joint is bridged by a straight chord from the end of one span to
/// the start of the next.
///
/// The turns must add up to one full turn, or the ring does not close. <see cref="Build"/> then returns
/// null. The sense the belt travels the loop is <see cref="Winding"/>.
/// </summary>
public sealed class BeltPath {
    /// A joint turning further than three quarter turns bends away and is bridged by a chord; the first
    /// arc after the zeroth wrapping at least a quarter turn ends the carrying run; an arc's level is
    /// sampled in this many steps.
    const double BendsAway = 3 * Math.PI / 2, TurnsBack = Math.PI / 2, ArcSteps = 16;

    /// The least radius a passage's spin is taken over, so a zero radius still spins finitely.
    const double LeastRadiusM = 0.01;

    /// The coordinate across the belt's plane, shared by every wheel.
    readonly double _plane;
    readonly Piece[] _pieces;

    BeltPath(int axis, double plane, int winding, Piece[] pieces,
        IReadOnlyList<BeltSpan> segments, IReadOnlyList<BeltArc> arcs,
        IReadOnlyList<(BlockPos Wheel, double Radius)> passages) {
        Axis = axis; _plane = plane; Winding = winding;
        _pieces = pieces; Segments = segments; Arcs = arcs; Passages = passages;
        LengthM = pieces.Sum(p => p.Length);
        // FirstOrDefault gives 0 when no arc qualifies. The range starts at 1, so 0 can never be a
        // real match and serves as "none found".
        HeadIndex = Enumerable.Range(1, arcs.Count - 1).FirstOrDefault(i => arcs[i].Wrap >= TurnsBack);
        // This fallback only runs when every arc after the zeroth wraps under a quarter turn, so
        // the widest of them ends the carrying run.
        if (HeadIndex == 0) HeadIndex = Enumerable.Range(1, arcs.Count - 1).MaxBy(i => arcs[i].Wrap);
        CarryingEndM = arcs[HeadIndex].StartS;
        // For example, a ring that is half level span and half vertical span gives 0.5.
        MeanAbsCos = LengthM > 0 ? pieces.Sum(Level) / LengthM : 1;
        // Build guarantees at least two passages, so both extremes are always replaced.
        var lo = new Vector3(float.MaxValue); var hi = new Vector3(float.MinValue);
        foreach (var (wheel, r) in passages) {
            var (u, y) = CentreOf(axis, wheel);
            // A zero-radius wheel still gets a box a quarter either side of its centre.
            double pad = Math.Max(r, 0.25);
            lo = Vector3.Min(lo, InWorld(u - pad, y - pad, -0.25));
            hi = Vector3.Max(hi, InWorld(u + pad, y + pad, 0.25));
        }
        Bounds = (lo, hi);
    }

    /// The board the centreline lies in: 0 for a y-z plane spreading along Z, 2 for an x-y plane spreading along X.
    public int Axis { get; }
    /// The sense the belt travels the loop, +1 or −1, read off the sign of the centres' polygon area.
    public int Winding { get; }
    /// The passage wheels in board order, each with the radius the belt wraps it to.
    public IReadOnlyList<(BlockPos Wheel, double Radius)> Passages { get; }
    /// The ring's total length, the period <see cref="PointAt"/> and the others read their parameter mod.
    public double LengthM { get; }
    /// The first passage after the zeroth whose arc wraps at least a quarter turn, or failing that the
    /// one wrapping most; its joint ends the carrying run.
    public int HeadIndex { get; }
    /// Where along the ring the joint at <see cref="HeadIndex"/> begins: the end of the carrying run.
    public double CarryingEndM { get; }
    /// The straight spans, one from each passage wheel to the next.
    public IReadOnlyList<BeltSpan> Segments { get; }
    /// The joints, one per passage wheel, indexed like <see cref="Passages"/>.
    public IReadOnlyList<BeltArc> Arcs { get; }
    /// The length-weighted mean of |u| in the travel's direction over the ring; 1 for a ring of no length.
    public double MeanAbsCos { get; }
    /// The box spanned by every wheel centre padded by its radius (at least a quarter), and a quarter
    /// either side of the plane.
    public (Vector3 Min, Vector3 Max) Bounds { get; }
    /// The spans before <see cref="HeadIndex"/>.
    public IEnumerable<BeltSpan> CarryingSpans => Segments.Take(HeadIndex);
    /// A passage's wrap in radians; <i>i</i> indexes <see cref="Passages"/> and <see cref="Arcs"/> both.
    public double WrapAt(int passage) => Arcs[passage].Wrap;
    /// The signed spin a wheel takes per unit belt speed round its passage: the winding over its radius,
    /// the radius floored at <see cref="LeastRadiusM"/> and the sign flipped on axis 2.
    public double SpinAt(int passage) {
        double r = Math.Max(LeastRadiusM, Passages[passage].Radius);
        // Axis 0 puts u on Z and axis 2 puts it on X, so the same board turn reads with opposite
        // sign about the world axis.
        return (Axis == 0 ? Winding : -Winding) / r;
    }

    /// Where along the ring a passage's joint hands back to the next span, mod <see cref="LengthM"/>;
    /// an end at the seam reads back as 0.
    public double LeavesAt(int passage) {
        double s = (Arcs[passage].StartS + Arcs[passage].LengthM) % LengthM;
        // The last joint ends at LengthM up to rounding. Without this it could read back as a hair
        // under the period instead of 0.
        return s > LengthM - 1e-9 ? 0 : s;
    }

    /// Returns null for fewer than two passages, an axis other than 0 or 2, a negative or non-finite
    /// radius, wheels off one plane, wheels that overlap, turns that do not add up to one full turn, or
    /// a ring of no length.
    public static BeltPath Build(int axis, IReadOnlyList<(BlockPos Wheel, double Radius)> passages) {
        int n = passages.Count;
        // Every wheel must share the first wheel's plane coordinate exactly. The coordinates come
        // from integer blocks, so equal planes compare equal.
        if (n < 2 || axis is not (0 or 2) || passages.Any(p => p.Radius < 0 || !double.IsFinite(p.Radius))
            || passages.Any(p => PlaneOf(axis, p.Wheel) != PlaneOf(axis, passages[0].Wheel))) return null;
        var ctr = passages.Select(p => CentreOf(axis, p.Wheel)).ToArray();
        var rad = passages.Select(p => p.Radius).ToArray();
        int winding = WindingOf(ctr);
        var travel = new (double U, double Y)[n];           // each step's outward side, at the wheel it leaves
        var onto = new (double U, double Y)[n];             // the same side, at the wheel the step reaches
        var landing = new (double U, double Y)[n];          // where each step leaves its wheel
        var otherEnd = new (double U, double Y)[n];
        var otherLength = new double[n];
        var way = new (double U, double Y)[n];
        for (int i = 0; i < n; i++) {
            int j = (i + 1) % n;
            double du = ctr[j].Item1 - ctr[i].Item1, dy = ctr[j].Item2 - ctr[i].Item2;
            double d = Math.Sqrt(du * du + dy * dy);
            // Coincident centres get a bow of 2 so the next check rejects them before d is used as
            // a divisor. For example, r 1 and 0.5 at d 2 give bow 0.25.
            double bow = d > 1e-9 ? (rad[i] - rad[j]) / d : 2;
            // At |bow| ≥ 1 one wheel sits inside the other and k below would be the root of a
            // negative number.
            if (Math.Abs(bow) >= 1) return null;            // the two wheels would cross
            // d is nonzero here, because coincident centres were rejected just above.
            var (tu, ty) = (du / d, dy / d);
            var (bu, by) = Side(winding, tu, ty);
            double k = Math.Sqrt(1 - bow * bow);
            // This is unit length because bow² + k² = 1. For bow 0.25 it tilts the outward side
            // about 14.5° off the pure side toward the centre line.
            var os = (bow * tu + k * bu, bow * ty + k * by);
            travel[i] = os;
            landing[i] = (ctr[i].Item1 + rad[i] * os.Item1, ctr[i].Item2 + rad[i] * os.Item2);
            // The step runs along the common tangent: the centre distance shortened by the radii's difference.
            double half = d * k;
            onto[j] = os;
            otherEnd[i] = (ctr[j].Item1 + rad[j] * os.Item1, ctr[j].Item2 + rad[j] * os.Item2);
            otherLength[i] = half;
            // A span of no length has no direction of its own, so it borrows the line between the
            // centres.
            way[i] = half > 1e-12 ? ((otherEnd[i].Item1 - landing[i].Item1) / half,
                (otherEnd[i].Item2 - landing[i].Item2) / half) : (tu, ty);
        }
        var bends = new bool[n];
        var lengths = new double[n];
        // The turn at each joint, from the side the belt arrives on to the side it leaves on; a joint that
        // bends away counts its turn less a full one.
        double shortfall = 0;
        for (int i = 0; i < n; i++) {
            double before = Math.Atan2(onto[i].Item2, onto[i].Item1);
            double after = Math.Atan2(travel[i].Item2, travel[i].Item1);
            // The turn lies in [0, 2π), measured the way the belt winds. A straight-through joint
            // reads 0.
            double turn = Turn(winding > 0 ? before - after : after - before);
            bends[i] = turn > BendsAway;
            lengths[i] = bends[i] ? 0 : turn;
            // A bent joint turns the other way, so its turn counts less a full one and subtracts
            // from the total.
            shortfall += bends[i] ? turn - 2 * Math.PI : turn;
        }
        // The turns must add up to one full turn, or the ring does not close.
        if (Math.Abs(shortfall - 2 * Math.PI) > 1e-3) return null;
        var pieces = new List<Piece>();
        var segments = new BeltSpan[n];
        var arcs = new BeltArc[n];
        double s = 0;
        double plane = PlaneOf(axis, passages[0].Wheel);
        for (int i = 0; i < n; i++) {
            int j = (i + 1) % n;
            var (bu, by) = Side(winding, way[i].Item1, way[i].Item2);
            pieces.Add(Piece.Line(s, otherLength[i], landing[i], way[i], (bu, by)));
            segments[i] = new BeltSpan(i, j, World(axis, plane, landing[i]), World(axis, plane, otherEnd[i]), otherLength[i], s);
            s += otherLength[i];
            double length;
            // The joint at wheel j follows span i. Joint 0 is therefore built last and ends
            // exactly at the seam, at LengthM.
            if (bends[j]) {
                // The joint bends away: a straight chord from this span's end to the next span's start
                // stands in for its arc.
                var a = otherEnd[i]; var b = landing[j];
                double chord = Math.Sqrt((b.Item1 - a.Item1) * (b.Item1 - a.Item1) + (b.Item2 - a.Item2) * (b.Item2 - a.Item2));
                // A chord of no length keeps the direction of the span it follows.
                var dir = chord > 1e-12 ? ((b.Item1 - a.Item1) / chord, (b.Item2 - a.Item2) / chord) : way[i];
                pieces.Add(Piece.Line(s, chord, a, dir, Side(winding, dir.Item1, dir.Item2)));
                length = chord;
            } else {
                length = rad[j] * lengths[j];
                // The arc starts at the arriving side's angle. It sweeps against the winding,
                // matching the before − after sign used for the turn.
                pieces.Add(Piece.Arc(s, length, ctr[j], rad[j], Math.Atan2(onto[j].Item2, onto[j].Item1), -winding));
            }
            // A bent joint records zero wrap. Its length is the chord's, so StartS plus LengthM
            // still lands on the next span.
            arcs[j] = new BeltArc(j, lengths[j], s, length, Way(axis, way[i]), Way(axis, way[j]), bends[j]);
            s += length;
        }
        // This also rejects sums that overflowed to infinity or went NaN.
        if (s <= 1e-9 || !double.IsFinite(s)) return null;
        return new BeltPath(axis, plane, winding,
            pieces.Where(p => p.Length > 1e-12).ToArray(), segments, arcs, passages.ToArray());
    }

    readonly record struct Piece(double S, double Length, bool IsArc,
        (double U, double Y) From, (double U, double Y) Way, (double U, double Y) Normal,
        (double U, double Y) Centre, double Radius, double Angle, int Sweep) {
        public static Piece Line(double s, double length, (double U, double Y) from,
            (double U, double Y) way, (double U, double Y) normal) =>
            new(s, length, false, from, way, normal, default, 0, 0, 0);
        public static Piece Arc(double s, double length, (double U, double Y) centre,
            double radius, double angle, int sweep) =>
            new(s, length, true, default, default, default, centre, radius, angle, sweep);
        /// <summary>
        /// The floor keeps a zero radius from dividing by zero.
        /// </summary>
        double AngleAt(double along) => Angle + Sweep * along / Math.Max(Radius, 1e-12);
        /// <summary>The piece's point, as (u, y) in its own board — the arc's centre being <i>its</i> centre.</summary>
        public (double U, double Y) PointAt(double along) {
            if (!IsArc) return (From.Item1 + Way.Item1 * along, From.Item2 + Way.Item2 * along);
            double a = AngleAt(along);
            return (Centre.Item1 + Radius * Math.Cos(a), Centre.Item2 + Radius * Math.Sin(a));
        }
        public (double U, double Y) WayAt(double along) {
            if (!IsArc) return Way;
            double a = AngleAt(along);
            // This is the derivative of the radial (cos a, sin a) taken in the sweep's sense, so
            // it is a unit vector.
            return (-Sweep * Math.Sin(a), Sweep * Math.Cos(a));
        }
        /// <summary>The outward normal at <paramref name="along"/> — the arc's is its radial.</summary>
        public (double U, double Y) NormalAt(double along) {
            if (!IsArc) return Normal;
            double a = AngleAt(along);
            return (Math.Cos(a), Math.Sin(a));
        }
    }

    /// A wheel's centre in board coordinates (u, y): its block's centre, halved.
    public static (double U, double Y) CentreOf(int axis, BlockPos wheel) =>
        ((Across(axis, wheel) + 0.5) / 2.0, (wheel.Y + 0.5) / 2.0);

    /// The centreline's point at <i>s</i> (mod <see cref="LengthM"/>), in the world.
    public Vector3 PointAt(double s) {
        var (piece, along) = Find(s);
        var (u, y) = piece.PointAt(along);
        return InWorld(u, y, 0);
    }
    /// The unit direction the belt travels at <i>s</i> (mod <see cref="LengthM"/>).
    public Vector3 DirectionAt(double s) {
        var (piece, along) = Find(s);
        return Way(Axis, piece.WayAt(along));
    }
    /// The unit outward normal at <i>s</i> (mod <see cref="LengthM"/>) — on an arc, its radial.
    public Vector3 NormalAt(double s) {
        var (piece, along) = Find(s);
        return Way(Axis, piece.NormalAt(along));
    }
    /// The travel's elevation at <i>s</i> (mod <see cref="LengthM"/>), in radians.
    public double SlopeAt(double s) {
        var (piece, along) = Find(s);
        return Math.Asin(Math.Clamp(piece.WayAt(along).Item2, -1, 1));
    }

    /// +1 or −1 from the sign of the centres' polygon area, a positive area giving −1; a polygon of no
    /// area falls back to the direction of its first step.
    static int WindingOf((double U, double Y)[] centres) {
        double signed = 0;
        var o = centres[0];
        for (int i = 1; i < centres.Length - 1; i++) {
            var (a, b) = centres[i];
            var (c, d) = centres[i + 1];
            // Each term is twice the signed area of a triangle fanned from the first centre, so
            // only the sign of the sum matters.
            signed += (a - o.Item1) * (d - o.Item2) - (c - o.Item1) * (b - o.Item2);
        }
        // Centres in a line have no area. For them, a first step toward smaller u chooses −1.
        return signed > 1e-6 ? -1 : signed < -1e-6 ? 1 : centres[1].Item1 < centres[0].Item1 ? -1 : 1;
    }

    /// <summary>The coordinate the belt spreads along, by <paramref name="axis"/>: Z on axis 0, X on axis 2.</summary>
    static int Across(int axis, BlockPos wheel) => axis == 0 ? wheel.Z : wheel.X;
    /// <summary>Which plane the belt lies in: the coordinate across it, of the block's centre, halved.</summary>
    static double PlaneOf(int axis, BlockPos wheel) => ((axis == 0 ? wheel.X : wheel.Z) + 0.5) / 2.0;
    /// A step's outward side: its travel turned a quarter turn, one way or the other by <paramref name="winding"/>.
    static (double U, double Y) Side(int winding, double tu, double ty) =>
        winding > 0 ? (-ty, tu) : (ty, -tu);
    /// <summary>The angle reduced into [0, 2π).</summary>
    static double Turn(double radians) { double t = radians % (2 * Math.PI); return t < 0 ? t + 2 * Math.PI : t; }
    /// <summary>An (<paramref name="axis"/>, plane, u, y) point, in the world's shape.</summary>
    static Vector3 World(int axis, double plane, (double U, double Y) point) => axis == 0
        ? new((float)plane, (float)point.Y, (float)point.U)
        : new((float)point.U, (float)point.Y, (float)plane);
    static Vector3 Way(int axis, (double U, double Y) way) => axis == 0
        ? new(0, (float)way.Y, (float)way.U) : new((float)way.U, (float)way.Y, 0);
    Vector3 InWorld(double u, double y, double off) => World(Axis, _plane + off, (u, y));
    /// A piece's |u| of travel integrated over its length; an arc's is sampled at the midpoints of
    /// <see cref="ArcSteps"/> equal steps.
    static double Level(Piece piece) {
        if (!piece.IsArc) return Math.Abs(piece.Way.Item1) * piece.Length;
        double sum = 0;
        for (int i = 0; i < ArcSteps; i++) sum += Math.Abs(piece.WayAt((i + 0.5) * piece.Length / ArcSteps).Item1);
        return sum * piece.Length / ArcSteps;
    }

    /// The piece holding <i>s</i> (mod <see cref="LengthM"/>) and how far along it <i>s</i> lies, by binary
    /// search over the pieces' starts; at a join the later piece is taken.
    (Piece Piece, double Along) Find(double s) {
        // A non-finite parameter reads as the start of the ring. % keeps the dividend's sign, so
        // negatives are lifted next.
        s = double.IsFinite(s) ? s % LengthM : 0;
        if (s < 0) s += LengthM;
        int lo = 0, hi = _pieces.Length - 1;
        while (lo < hi) {
            // Rounding mid up lets lo = mid always advance. The loop ends on the last piece whose
            // start is at or before s.
            int mid = (lo + hi + 1) / 2;
            if (_pieces[mid].S <= s) lo = mid; else hi = mid - 1;
        }
        // The clamp keeps rounding from stepping past either end of the piece.
        return (_pieces[lo], Math.Clamp(s - _pieces[lo].S, 0, _pieces[lo].Length));
    }
}
