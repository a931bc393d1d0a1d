using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The path a belt runs along from a drum over a chain of wheels toward a tie-on point, with
/// the length of belt in it.
///
/// Wheels that share a plane are laid together as one run, the belt going straight from the rim
/// of one to the rim of the next on the side each is wrapped. Runs on different planes are
/// joined by the straight line between the point the belt leaves one run and the point it meets
/// the next. The runs are settled against each other a few rounds so that they agree.
/// </summary>
public sealed class RopePath
{
    /// Least radius a wheel is counted with when its turning is measured.
    private const double LeastRadiusM = 0.01;

    /// The most the belt may wrap round one wheel, three quarters of a turn; a path that wraps
    /// further is refused.
    private const double BendsAway = 0.25 * 2 * Math.PI * 3;

    /// How far inside a wheel's rim the belt is checked against the ground, and the shortest
    /// piece a line is drawn in.
    private const double InsideRimM = 0.005;

    /// What is left off either end of a straight run when it is checked against the ground.
    private const double EndM = 0.01;

    /// Short enough that the round bit reads as round.
    private const double ArcPieceM = 0.05;

    /// How near two crossings of cell faces are to count as one.
    private const double SameCrossingM = 1e-6;

    /// Rounds in which runs on different planes are settled against each other before the
    /// last one.
    private const int LegRounds = 3;

    private readonly int[] _axes;
    private readonly double[] _radii;
    private readonly double[] _planes;
    private readonly (double u, double v)[] _centres;

    /// Per wheel, in its own plane: the way the belt comes in and goes out, and the rim points
    /// where it leaves and meets the wheel.
    private readonly (double u, double v)[] _ins, _outs, _leaves, _meets;

    /// The way of each straight run between two wheels, in the world.
    private readonly Vector3[] _spanWays;

    private RopePath(
        IReadOnlyList<(BlockPos wheel, double radiusM)> wheels,
        int[] axes, double[] planes, int[] sides,
        (double u, double v)[] centres, (double u, double v)[] ins, (double u, double v)[] outs,
        (double u, double v)[] leaves, (double u, double v)[] meets, double[] wraps, int[] legs)
    {
        Wheels = wheels;
        Sides = sides;
        _axes = axes;
        _planes = planes;
        _centres = centres;
        _radii = wheels.Select(w => w.radiusM).ToArray();
        _ins = ins;
        _outs = outs;
        _leaves = leaves;
        _meets = meets;
        Wraps = wraps;

        int wheelCount = wheels.Count;
        var spans = new RopeSpan[Math.Max(0, wheelCount - 1)];
        _spanWays = new Vector3[Math.Max(0, wheelCount - 1)];
        for (int w = 0; w < wheelCount - 1; w++)
        {
            // Wheels in the same run share a plane, so the flat distance is the span's length.
            if (legs[w] == legs[w + 1])
            {
                spans[w] = new RopeSpan(InWorld(w, leaves[w]), InWorld(w + 1, meets[w + 1]), Apart(leaves[w], meets[w + 1]));
                _spanWays[w] = Way(w, outs[w]);
            }
            else
            {
                // Different planes, so the straight line between the answering points.
                var from = Exact(w, leaves[w]);
                var to = Exact(w + 1, meets[w + 1]);
                double dx = to.x - from.x, dy = to.y - from.y, dz = to.z - from.z;
                double measured = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                spans[w] = new RopeSpan(InWorld(w, leaves[w]), InWorld(w + 1, meets[w + 1]), measured);
                // A zero-length join falls back to the wheel's way out in its plane, so the stored
                // way stays a unit vector.
                _spanWays[w] = measured > 1e-12
                    ? new Vector3((float)(dx / measured), (float)(dy / measured), (float)(dz / measured))
                    : Way(w, outs[w]);
            }
        }
        Spans = spans;

        // Wheel 0 adds no arc, since the length starts where the belt leaves the drum. Every other
        // wheel adds radius times wrap: 0.25 m wrapped π/2 adds about 0.39 m.
        InPlaneM = Spans.Sum(s => s.LengthM) + Enumerable.Range(1, wheelCount - 1).Sum(i => _radii[i] * wraps[i]);
        Departure = InWorld(wheelCount - 1, leaves[wheelCount - 1]);
        WindSense = Turning(axes[0], sides[0]) > 0 ? 1 : -1;
        // Radius times 200 gives the diameter in centimetres: 0.25 m gives 50.
        SmallestWheelCm = wheels.Min(w => w.radiusM) * 200d;

        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        float reach = 0.25f;
        for (int w = 0; w < wheelCount; w++)
        {
            // Each wheel's box reaches at least a quarter metre from its centre and a quarter
            // metre either side of its plane, so small wheels still cover part of their cell.
            double r = Math.Max(_radii[w], reach);
            low = Vector3.Min(low, InWorld(w, (centres[w].u - r, centres[w].v - r), -reach));
            high = Vector3.Max(high, InWorld(w, (centres[w].u + r, centres[w].v + r), reach));
        }
        Bounds = (Vector3.Min(low, high), Vector3.Max(low, high));
    }

    /// <summary>The first wheel's axis.</summary>
    public int Axis => _axes[0];

    /// <summary>Each wheel's own axis; they can differ from wheel to wheel.</summary>
    public IReadOnlyList<int> Axes => _axes;

    public IReadOnlyList<(BlockPos At, double RadiusM)> Wheels { get; }

    /// <summary>Which way round each wheel is wrapped.</summary>
    public IReadOnlyList<int> Sides { get; }

    /// <summary>Each length of free belt between two wheels.</summary>
    public IReadOnlyList<RopeSpan> Spans { get; }

    /// <summary>The angle each wheel sweeps, in radians.</summary>
    public IReadOnlyList<double> Wraps { get; }

    /// <summary>The belt's length from where it leaves the drum to where it leaves the last
    /// wheel.</summary>
    public double InPlaneM { get; }

    /// <summary>Where the belt leaves the last wheel.</summary>
    public Vector3 Departure { get; }

    /// <summary>The drum's turning sense for the side the belt is wrapped on.</summary>
    public int WindSense { get; }

    /// <summary>The smallest wheel's diameter, in centimetres.</summary>
    public double SmallestWheelCm { get; }

    public (Vector3 low, Vector3 high) Bounds { get; }

    public static RopePath? Build(int axis, (BlockPos wheel, double radiusM) drum,
        IReadOnlyList<(BlockPos wheel, double radiusM)> pulleys, Vector3 toward)
    {
        var parts = new List<(BlockPos wheel, double radiusM)>
        {
            drum
        };

        foreach (var wheel in pulleys)
            parts.Add(wheel);

        // Only axes 0 and 2 are accepted here, and every pulley must lie on the drum's plane. !(r
        // >= 0) also refuses NaN radii. Summing the three components checks all of them for NaN
        // and infinity at once.
        if ((axis == 0 || axis == 2) && pulleys.Count <= 16
            && !parts.Any(w => !(w.radiusM >= 0) || !double.IsFinite(w.radiusM))
            && !parts.Any(w => PlaneOf(axis, w.wheel) != PlaneOf(axis, drum.wheel))
            && float.IsFinite(toward.X + toward.Y + toward.Z))
        {
            var indexed = new List<(BlockPos wheel, double radiusM, int axis)>();
            indexed.AddRange(parts.Select(w => (w.wheel, w.radiusM, axis)));
            return Solve(indexed, toward);
        }

        return null;
    }

    public static RopePath? Build(IReadOnlyList<(BlockPos wheel, double radiusM, int axis)> wheels, Vector3 toward)
    {
        // The drum must turn about axis 0 or 2, while later wheels may also use axis 1. At most 16
        // wheels may follow the drum.
        if (wheels.Count == 0
            || wheels[0].axis is not (0 or 2)
            || wheels.Count - 1 > 16
            || wheels.Any(w => w.axis is not (0 or 1 or 2) || !(w.radiusM >= 0) || !double.IsFinite(w.radiusM))
            || !float.IsFinite(toward.X + toward.Y + toward.Z))
            return null;

        for (int i = 1; i < wheels.Count; i++)
        {
            BlockPos a = wheels[i - 1].wheel, b = wheels[i].wheel;
            // Block steps times 0.5 give metres. Neighbours closer than their two radii would
            // overlap and are refused. The 1e-9 allowance lets wheels that just touch pass.
            double centres = Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2) + Math.Pow(a.Z - b.Z, 2)) * 0.5;
            if (centres < wheels[i - 1].radiusM + wheels[i].radiusM - 1e-9)
                return null;
        }

        return Solve(wheels, toward);
    }

    /// <summary>The point of a box nearest to <paramref name="from"/>, where a belt coming from
    /// there is tied on.</summary>
    public static Vector3 TieOn((Vector3 low, Vector3 high) piece, Vector3 from) =>
        Vector3.Clamp(from, piece.low, piece.high);

    /// <summary>The point of a turned box nearest to <paramref name="from"/>, where a belt
    /// coming from there is tied on.</summary>
    public static Vector3 TieOn(TurnedBox piece, Vector3 from) => piece.Nearest(from);

    /// <summary>
    /// How fast a wheel turns for each metre of belt run over it: its turning sense over its
    /// radius, the radius kept off zero.
    /// </summary>
    public double SpinAt(int wheel) => Turning(_axes[wheel], Sides[wheel]) / Math.Max(0.01, _radii[wheel]);

    /// <summary>
    /// Where the belt leaves the last wheel to run straight to the point given. Where no straight
    /// line leaves the rim toward it, the rim point facing it, or <see cref="Departure"/> when
    /// the point is at the wheel's centre.
    /// </summary>
    public Vector3 DepartureToward(Vector3 point)
    {
        int last = Wheels.Count - 1;
        (double u, double v) toward = Flat(_axes[last], point), way = default;
        double dx, dy, from;

        // A straight line leaves the rim toward the point only when the point lies outside the
        // wheel.
        if (Tangent(_centres[last], _radii[last], Sides[last], toward, 0, 1) is { } exit)
        {
            way = exit;
            return InWorld(last, OnRim(_centres[last], _radii[last], Sides[last], way));
        }

        (dx, dy) = Minus(toward, _centres[last]);
        from = Math.Sqrt(dx * dx + dy * dy);
        // When the point is inside the wheel, the rim point on the ray from the centre toward it
        // is used.
        return from > 1e-9
            ? InWorld(last, (_centres[last].u + _radii[last] * dx / from, _centres[last].v + _radii[last] * dy / from))
            : Departure;
    }

    /// <summary>
    /// Points along the belt from where it leaves the drum, round each wheel in pieces of about
    /// <paramref name="everyM"/>, ending at the tie-on.
    /// </summary>
    public IReadOnlyList<Vector3> Line(Vector3 tieAt, double everyM = ArcPieceM)
    {
        int last = Wheels.Count - 1;
        // Pieces are kept no shorter than the rim clearance.
        double piece = double.IsFinite(everyM) ? Math.Max(InsideRimM, everyM) : ArcPieceM;
        // With the drum alone, the line starts where the belt leaves it toward the tie-on.
        var line = new List<Vector3> { last > 0 ? InWorld(0, _leaves[0]) : DepartureToward(tieAt) };

        for (int w = 1; w <= last; w++)
        {
            double start = Math.Atan2(_meets[w].v - _centres[w].v, _meets[w].u - _centres[w].u);
            // The last wheel's wrap runs round to the way toward the tie-on.
            double wrap = w < last ? Wraps[w] : Wrap(_ins[w], Flat(_axes[w], WaysRound(w, tieAt).off), Sides[w]);
            // Arc length over piece length, kept between 1 and 256. Example: radius 0.25, wrap π
            // and piece 0.05 give 16 pieces.
            int pieces = Math.Clamp((int)Math.Ceiling(_radii[w] * wrap / piece), 1, 256);

            // k runs up to pieces inclusive, so both ends of each arc are added.
            for (int k = 0; k <= pieces; k++)
            {
                double angle = start + Sides[w] * wrap * k / pieces;
                line.Add(InWorld(w, (_centres[w].u + _radii[w] * Math.Cos(angle), _centres[w].v + _radii[w] * Math.Sin(angle))));
            }
        }

        line.Add(tieAt);
        return line;
    }

    /// <summary>
    /// The friction of the belt over every wheel past the drum: how sharply the belt turns
    /// across each wheel, times a smaller factor where <paramref name="greased"/> says the wheel
    /// is greased, summed.
    /// </summary>
    public double DragShare(Vector3 tieAt, System.Func<int, bool> greased)
    {
        double m = 0;
        for (int w = 1; w < Wheels.Count; w++)
        {
            var (past, off) = WaysRound(w, tieAt);
            // For unit ways the difference has length 2·sin(θ/2): 0 straight through, √2 for a
            // right angle and 2 for a full reversal. A dry right-angle wheel adds about 0.085.
            double u = greased(w) ? 0.04 : 0.06;
            m += u * (off - past).Length();
        }

        // A non-finite sum reads as no friction.
        return double.IsFinite(m) ? m : 0;
    }

    /// <summary>
    /// What one pull over this belt puts against each wheel of it, given in the same order as
    /// <paramref name="wheels"/>: the belt's turn across the wheel (its way out alone for the
    /// drum) times the pull, with the wheel's own weight added downward.
    /// </summary>
    public IReadOnlyList<WheelPush> Pushes(double pullN, Vector3 tieAt, IReadOnlyList<MechanismPart> wheels)
    {
        // Negative or non-finite pulls count as zero.
        double f = double.IsFinite(pullN) ? Math.Max(0, pullN) : 0;
        var pushes = new List<WheelPush>();
        // The loop stops at the shorter list, so parts beyond the path's wheels get no push.
        for (int w = 0; w < Wheels.Count && w < wheels.Count; w++)
        {
            var (past, off) = WaysRound(w, tieAt);
            // The drum has no way in, so only its way out counts.
            Vector3 vector = w == 0 ? off : off - past;
            // The wheel's own weight pulls down along with the belt's push.
            double own = double.IsFinite(wheels[w].MassKg) ? Math.Max(0, wheels[w].MassKg) : 0;
            double ax = vector.X * f;
            // Y is up, so the weight, mass times 9.81, is taken off the vertical. Example: 100 N
            // turned from (1,0,0) to (0,-1,0) on a 2 kg wheel gives (-100, -119.62, 0), about
            // 155.9 N.
            double ay = vector.Y * f - own * 9.81;
            double az = vector.Z * f;
            double push = Math.Sqrt(ax * ax + ay * ay + az * az);
            // A non-finite push is reported as zero.
            pushes.Add(new WheelPush(wheels[w], double.IsFinite(push) ? push : 0));
        }
        return pushes;
    }

    /// <summary>
    /// The first solid block the belt would pass through, or null. The way round each wheel is
    /// checked just inside its rim, then the straight run after it.
    ///
    /// Its own blocks do not count: the wheel's own hub occupies its centre cell, and the first
    /// step below crosses it, so without <paramref name="own"/> the geometry would always
    /// read as a cross-through and <see cref="RopeWorld.DirectionGateFor"/> could never accept
    /// the cast that produced it.
    /// </summary>
    public BlockPos? RunsIntoTheGround(Func<BlockPos, bool> solid, Vector3 tieAt, IEnumerable<BlockPos> own)
    {
        // The own blocks are gathered into a set once and checked before solid is asked.
        var skip = own.ToHashSet();
        bool Hits(BlockPos space) => !skip.Contains(space) && solid(space);
        for (int w = 0; w < Wheels.Count; w++)
        {
            // The drum's arc is never walked. Wheels no larger than the clearance are skipped too,
            // since their inset radius would be zero or less.
            if (w > 0 && _radii[w] > InsideRimM)
            {
                double start = Math.Atan2(_meets[w].v - _centres[w].v, _meets[w].u - _centres[w].u);
                double radius = _radii[w] - InsideRimM;

                double wrap = w < Wheels.Count - 1 ? Wraps[w] : Wrap(_ins[w], Flat(_axes[w], WaysRound(w, tieAt).off), Sides[w]);
                int pieces = Math.Clamp((int)Math.Ceiling(radius * wrap / ArcPieceM), 1, 1024);
                for (int k = 0; k < pieces; k++)
                {
                    // Arc pieces are walked untrimmed, so consecutive pieces meet end to end.
                    if (FirstThrough(
                        InWorld(w, ArcPoint(w, Sides[w], start, wrap, radius, pieces, k)),
                        InWorld(w, ArcPoint(w, Sides[w], start, wrap, radius, pieces, k + 1)), 0, Hits) is { } hit)
                        return hit;
                }
            }

            (Vector3 from, Vector3 to) = w < Wheels.Count - 1 ? (Spans[w].Start, Spans[w].End) : (DepartureToward(tieAt), tieAt);
            // Straight runs drop EndM at each end, so a cell touched only at a run's very ends
            // does not count.
            if (FirstThrough(from, to, EndM, Hits) is { } span)
                return span;
        }

        return null;

        (double u, double v) ArcPoint(int wheel, int side, double start, double wrap, double radius, int pieces, int k)
        {
            double angle = start + side * wrap * k / pieces;
            return (_centres[wheel].u + radius * Math.Cos(angle), _centres[wheel].v + radius * Math.Sin(angle));
        }
    }

    /// <summary>
    /// The first block the straight segment from one point to another passes through, leaving
    /// <paramref name="endM"/> off either end, or null. Where the line crosses several cell faces
    /// at once, every cell touched at that corner is checked as well.
    /// </summary>
    private static BlockPos? FirstThrough(Vector3 from, Vector3 to, double endM, Func<BlockPos, bool> hits)
    {
        float length = Vector3.Distance(from, to);
        // A segment that is non-finite, or too short to leave anything once both ends are trimmed,
        // crosses nothing.
        if (!float.IsFinite(length) || length <= 2 * endM) return null;
        var direction = (to - from) / length;
        var current = from + direction * (float)endM;
        double distance = length - 2 * endM;
        // Cells are half a metre, matching the halving of block coordinates in PlaneOf and
        // CentreOf.
        float side = 0.5f;

        var cell = new int[3];
        var step = new int[3];
        var next = new double[3];
        var delta = new double[3];

        for (int axis = 0; axis < 3; axis++)
        {
            float position = Get(current, axis);
            double component = Get(direction, axis);
            // Math.Floor keeps negative positions in their own cell: -0.1 lands in cell -1, not 0.
            cell[axis] = (int)Math.Floor(position / side);
            step[axis] = Math.Sign(component);
            delta[axis] = component != 0 ? side / Math.Abs(component) : double.PositiveInfinity;
            // Example: position 1.2 with side 0.5 gives cell 2 and a face at 1.5, so next is 0.3
            // over the direction's share on that axis.
            next[axis] = component > 0 ? ((cell[axis] + 1) * side - position) / component
                : component < 0 ? (cell[axis] * side - position) / component
                : double.PositiveInfinity;
        }

        // A guard so the walk always ends.
        for (int guard = 0; guard < 100_000; guard++)
        {
            var space = new BlockPos(cell[0], cell[1], cell[2]);
            if (hits(space)) return space;
            // next holds, per axis, the distance along the line to that axis' next cell face. The
            // smallest is the face crossed first, and once it lies past the trimmed length the
            // walk is done.
            double reached = Math.Min(next[0], Math.Min(next[1], next[2]));
            if (reached > distance) return null;

            var crossed = System.Linq.Enumerable.Where(Enumerable.Range(0, 3), a => next[a] <= reached + SameCrossingM).ToList();
            if (crossed.Count > 1)
            {
                // Every mix of the crossed axes except none and all is tried, so a line through an
                // edge or corner cannot slip diagonally between two solid cells. The all-axes step
                // is the one taken below. Two crossed axes give choices 1 and 2; three give six.
                for (int choice = 1; choice < (1 << crossed.Count) - 1; choice++)
                {
                    int x = cell[0], y = cell[1], z = cell[2];
                    for (int pick = 0; pick < crossed.Count; pick++)
                    {
                        if ((choice & (1 << pick)) == 0) continue;
                        switch (crossed[pick])
                        {
                            case 0:
                                x += step[0];
                                break;
                            case 1:
                                y += step[1];
                                break;
                            default:
                                z += step[2];
                                break;
                        }
                    }

                    if (hits(new BlockPos(x, y, z))) return new BlockPos(x, y, z);
                }
            }

            // All crossed axes step together, so a corner crossing moves diagonally in one go.
            foreach (int axis in crossed)
            {
                cell[axis] += step[axis];
                next[axis] += delta[axis];
            }
        }

        return null;
    }

    private static float Get(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };

    /// <summary>
    /// The belt's way onto a wheel and off it: the way of the run before it and of the run after
    /// it, the last wheel leaving toward the tie-on. The drum has no way in, so it gives its way
    /// out for both.
    /// </summary>
    private (Vector3 past, Vector3 off) WaysRound(int wheel, Vector3 tieAt)
    {
        int last = Wheels.Count - 1;
        // The last wheel leaves towards the point the belt is paid out to.
        Vector3 off;
        if (wheel < last)
            off = _spanWays[wheel];
        else
        {
            // The last wheel leaves toward the tie-on. When the tie-on sits on its leaving point,
            // the wheel's way out in its plane is used instead.
            Vector3 way = tieAt - DepartureToward(tieAt);
            off = way.LengthSquared() > 1e-12f ? Vector3.Normalize(way) : Way(wheel, _outs[wheel]);
        }
        // The drum has no run before it, so its way in is its way out.
        return (wheel > 0 ? _spanWays[wheel - 1] : off, off);
    }

    /// <summary>The turning sense of a wheel wrapped on the given side, as seen along its
    /// axis.</summary>
    private static int Turning(int axis, int side) => (axis == 2 ? 1 : -1) * -side;

    /// <summary>The unit way of the straight line that leaves the circle round
    /// <paramref name="from"/> on its side and meets the circle round <paramref name="to"/> on
    /// its side, or null when the two are too close for one.</summary>
    private static (double u, double v)? Tangent((double u, double v) from, double fromRadius, int fromSide,
        (double u, double v) to, double toRadius, int toSide)
    {
        (double dx, double dy) = Minus(to, from);
        // The radii are signed by side, and a shared tangent needs the centre gap to exceed their
        // difference. Example: from (0,0), radius 0.5, side 1, to the point (2,0): also is -0.5
        // and bit is 3.75. The way comes out near (0.968, 0.25), and OnRim puts the leaving point
        // near (0.125, -0.484).
        double also = toSide * toRadius - fromSide * fromRadius;
        double all = dx * dx + dy * dy, bit = all - also * also;
        // At or below zero no tangent exists, as when the target point lies inside the wheel.
        if (bit <= 1e-12) return null;
        double through = Math.Sqrt(bit);

        // The way is unit length. OnRim steps one radius at right angles to it, and the side picks
        // which of the two perpendiculars.
        return ((dx * through + dy * also) / all, (dy * through - dx * also) / all);
    }

    /// <summary>The rim point of <paramref name="centre"/>'s wheel on the side the belt lets go
    /// of it by <paramref name="way"/>.</summary>
    private static (double u, double v) OnRim((double u, double v) centre, double radius, int side, (double u, double v) way) =>
        (centre.u + side * radius * way.v, centre.v - side * radius * way.u);

    /// <summary>The angle the belt turns through between two ways on its side, from zero up to
    /// a whole turn.</summary>
    private static double Wrap((double u, double v) inWay, (double u, double v) outWay, int side)
    {
        // Example: in (1,0) and out (0,1) give π/2 on side 1. On side -1 they give -π/2, which is
        // lifted to 3π/2, the long way round.
        double angle = Math.Atan2(Cross(inWay, outWay), inWay.u * outWay.u + inWay.v * outWay.v) * side;
        // Tiny negatives from rounding count as no turn, not as a whole turn.
        return angle < -1e-12 ? angle + 2 * Math.PI : Math.Max(0, angle);
    }

    private static double Cross((double u, double v) a, (double u, double v) b) => a.u * b.v - a.v * b.u;
    private static (double u, double v) Minus((double u, double v) a, (double u, double v) b) => (a.u - b.u, a.v - b.v);
    private static double Apart((double u, double v) a, (double u, double v) b) => Math.Sqrt(Math.Pow(b.u - a.u, 2) + Math.Pow(b.v - a.v, 2));

    private static (double u, double v) CentreOf(int axis, BlockPos wheel) =>
        axis == 1 ? ((wheel.X + 0.5) * 0.5, (wheel.Z + 0.5) * 0.5) : BeltPath.CentreOf(axis, wheel);

    /// <summary>
    /// Flat must stay the inverse of World and InWorld. Axis 0 maps u to Z and v to Y, and changing
    /// one of them alone twists every path.
    /// </summary>
    private static (double u, double v) Flat(int axis, Vector3 point) => axis switch
    {
        0 => (point.Z, point.Y),
        1 => (point.X, point.Z),
        _ => (point.X, point.Y)
    };

    private static (double u, double v) Flat(int axis, (double x, double y, double z) point) => axis switch
    {
        0 => (point.z, point.y),
        1 => (point.x, point.z),
        _ => (point.x, point.y)
    };

    /// <summary>The plane a wheel is set on: the centre of its block along its axis, in
    /// metres.</summary>
    private static double PlaneOf(int axis, BlockPos wheel) =>
        ((axis == 0 ? wheel.X : axis == 1 ? wheel.Y : wheel.Z) + 0.5) * 0.5;

    private static (double, double, double) World(int axis, double plane, (double u, double v) point) =>
        axis switch
        {
            0 => (plane, point.v, point.u),
            1 => (point.u, plane, point.v),
            _ => (point.u, point.v, plane)
        };

    private (double x, double y, double z) Exact(int wheel, (double u, double v) point) =>
        World(_axes[wheel], _planes[wheel], point);

    private Vector3 Way(int wheel, (double u, double v) way) => _axes[wheel] switch
    {
        0 => new Vector3(0, (float)way.v, (float)way.u),
        1 => new Vector3((float)way.u, 0, (float)way.v),
        _ => new Vector3((float)way.u, (float)way.v, 0)
    };

    /// <summary>
    /// off shifts the point along the wheel's axis only; the bounds use it to pad either side of
    /// the plane.
    /// </summary>
    private Vector3 InWorld(int wheel, (double u, double v) point, double off = 0)
    {
        double plane = _planes[wheel] + off;
        return _axes[wheel] switch
        {
            0 => new Vector3((float)plane, (float)point.v, (float)point.u),
            1 => new Vector3((float)point.u, (float)plane, (float)point.v),
            _ => new Vector3((float)point.u, (float)point.v, (float)plane)
        };
    }

    /// <summary>
    /// Settles run <paramref name="k"/> of wheels sharing a plane: picks the side each wheel is
    /// wrapped on from how the line turns there, lays the straight runs between them, and joins
    /// the run to the one before from that one's leaving point. False when no straight line
    /// fits between two neighbours.
    /// </summary>
    private static bool Settle(int k, ref Walk a)
    {
        int first = a.starts[k], last = k + 1 < a.count ? a.starts[k + 1] - 1 : a.n - 1;
        int axis = a.axes[first];
        double plane = a.planes[first];
        (double u, double v) was = k > 0 ? Flat(axis, a.departs[k - 1]) : default;
        (double u, double v) next = Flat(axis, k + 1 < a.count ? a.arrives[k + 1] : a.tie);

        // Starts at 1 so the drum's side is set only by the rule below.
        for (int i = Math.Max(1, first); i <= last; i++)
        {
            bool circling = i > first;
            (double u, double v) earlier = circling ? a.centres[i - 1] : was;
            (double u, double v) later = i < last ? a.centres[i + 1] : next;
            double turn = Cross(Minus(a.centres[i], earlier), Minus(later, a.centres[i]));
            // The side follows which way the line bends at the wheel. A dead straight line, with a
            // turn within 1e-9, is taken as -1.
            a.sides[i] = turn > 1e-9 ? 1 : -1;
        }

        if (first == 0)
        {
            // A drum alone in its run takes its side from where the next point lies: at or beyond
            // its centre along u gives -1.
            a.sides[0] = last > 0 ? a.sides[1] : next.u >= a.centres[0].u ? -1 : 1;
        }

        for (int i = first; i <= last; i++)
        {
            (double u, double v) way;
            int farSide;
            double farRadius;
            if (i < last)
            {
                way = a.centres[i + 1];
                farRadius = a.radii[i + 1];
                farSide = a.sides[i + 1];
            }
            else
            {
                way = next;
                // The run's last wheel aims at a point, the next run's arrival or the tie-on, so
                // the far circle has radius zero and side 1.
                farRadius = 0;
                farSide = 1;
            }

            if (Tangent(a.centres[i], a.radii[i], a.sides[i], way, farRadius, farSide) is not { } reached)
                return false;

            a.outs[i] = reached;
            a.leaves[i] = OnRim(a.centres[i], a.radii[i], a.sides[i], reached);
            if (i < last)
            {
                a.ins[i + 1] = reached;
                a.meets[i + 1] = OnRim(a.centres[i + 1], a.radii[i + 1], a.sides[i + 1], reached);
            }
        }

        if (k > 0)
        {
            // The belt comes in from the previous run's leaving point, treated as a circle of
            // radius zero.
            if (Tangent(was, 0, 1, a.centres[first], a.radii[first], a.sides[first]) is not { } reached)
                return false;

            a.ins[first] = reached;
            a.meets[first] = OnRim(a.centres[first], a.radii[first], a.sides[first], reached);
            // arrives and departs are what neighbouring runs aim at on their next settle, so each
            // round moves the joins toward agreement.
            a.arrives[k] = World(axis, plane, a.meets[first]);
        }

        a.departs[k] = World(a.axes[last], a.planes[last], a.leaves[last]);
        return true;
    }

    private static RopePath? Solve(IReadOnlyList<(BlockPos wheel, double radiusM, int axis)> wheels, Vector3 toward)
    {
        // Each wheel's axis is its own; the way round it is in its axis' two planes.
        int n = wheels.Count;
        int[] axes = wheels.Select(w => w.axis).ToArray();
        // Each wheel's centre plane is the block centre its axis runs through.
        double[] planes = wheels.Select(w => PlaneOf(w.axis, w.wheel)).ToArray();
        (double u, double v)[] centres = wheels.Select(w => CentreOf(w.axis, w.wheel)).ToArray();
        double[] radii = wheels.Select(w => w.radiusM).ToArray();

        // Neighbours on the same plane form one run and are settled together.
        int[] legs = new int[n];
        var starts = new List<int> { 0 };
        for (int i = 1; i < n; i++)
        {
            // Comparing planes with == is exact here, because both come from PlaneOf on integer
            // block coordinates.
            bool turnsTogether = axes[i] == axes[i - 1] && planes[i] == planes[i - 1];
            legs[i] = turnsTogether ? legs[i - 1] : legs[i - 1] + 1;
            if (!turnsTogether) starts.Add(i);
        }

        int count = starts.Count;
        var departs = new (double x, double y, double z)[count];
        var arrives = new (double x, double y, double z)[count];

        (double x, double y, double z) tie = (toward.X, toward.Y, toward.Z);

        // Each run starts out joined to its neighbours at its first and last wheels' centres.
        for (int s = 0; s < count; s++)
        {
            // Centres are only a first guess for the joins; the rounds move them onto the rims.
            int first = starts[s], last = s + 1 < count ? starts[s + 1] - 1 : n - 1;
            arrives[s] = World(axes[first], planes[first], centres[first]);
            departs[s] = World(axes[last], planes[last], centres[last]);
        }

        var a = new Walk
        {
            starts = starts,
            count = count,
            n = n,
            axes = axes,
            planes = planes,
            departs = departs,
            arrives = arrives,
            tie = tie,
            centres = centres,
            sides = new int[n],
            radii = radii,
            ins = new (double u, double v)[n],
            outs = new (double u, double v)[n],
            leaves = new (double u, double v)[n],
            meets = new (double u, double v)[n]
        };

        // Runs on different planes are settled against each other's latest points a few rounds
        // so that they agree; a single run needs none.
        for (int pass = 0; pass < Math.Max(0, count > 1 ? LegRounds : 0); pass++)
        {
            for (int s = 0; s < count; s++)
            {
                if (!Settle(s, ref a))
                {
                    return null;
                }
            }
        }

        // Then settle every run once more, which is what the path is drawn from.
        for (int s = 0; s < count; s++)
        {
            if (!Settle(s, ref a))
            {
                return null;
            }
        }

        var settled = new double[n];
        for (int w = 1; w < n; w++)
        {
            settled[w] = Wrap(a.ins[w], a.outs[w], a.sides[w]);
            // The drum, w = 0, is never measured and keeps a wrap of zero.
            if (settled[w] > BendsAway) return null;
        }

        // Any NaN or infinity among the rim points makes the sum non-finite, so this one check
        // refuses them all.
        if (!double.IsFinite(a.leaves.Concat(a.meets).Sum(p => p.u + p.v))) return null;

        return new RopePath(wheels.Select(w => (w.wheel, w.radiusM)).ToList(), axes, planes, a.sides, a.centres, a.ins, a.outs, a.leaves, a.meets, settled, legs);
    }

    /// The state of one solve, shared by every run as it is settled.
    private struct Walk
    {
        public List<int> starts;
        public int count;
        public int n;
        public int[] axes;
        public double[] planes;
        public (double x, double y, double z)[] departs;
        public (double x, double y, double z)[] arrives;
        public (double x, double y, double z) tie;
        public (double u, double v)[] centres;
        public int[] sides;
        public double[] radii;
        public (double u, double v)[] outs;
        public (double u, double v)[] leaves;
        public (double u, double v)[] ins;
        public (double u, double v)[] meets;
    }
}
