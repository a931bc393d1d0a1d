/*
 * Models a box that can be turned only about the vertical Y axis and answers geometry queries on
 * it: bounds, containment, nearest point, overlap, ray entry distance, and gaps between XZ
 * outlines. Boxes built from an axis-aligned range keep that exact range, so bounds and nearest
 * points skip trigonometry. Most queries move points into the box's local frame with Turn, work
 * against Half there, and map results back. XZ queries use the four-corner Footprint loop, where
 * each consecutive pair of entries is one edge.
 */
using System.Numerics;

using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// Box turned about the Y axis; built either from a centre, half size and heading
/// or exactly from an axis-aligned range.
/// </summary>
public readonly record struct TurnedBox
{
	/// <summary>
	/// Used both as the angle tolerance for quarter turns, in radians, and as the distance below
	/// which a footprint gap counts as zero.
	/// </summary>
	private const float SquareWithin = 1e-6f;

	/// <summary>
	/// Side length of one grid cell.
	/// </summary>
	private static readonly float Size = 0.5f;

	private readonly Vector3 _min;
	private readonly Vector3 _max;
	private readonly bool _exact;

    /// <summary>
    /// Chains to the public constructor with the range's midpoint and half extent at heading 0; for
    /// example (0,0,0)-(1,2,4) gives centre (0.5,1,2) and half (0.5,1,2). It then keeps the exact
    /// corners.
    /// </summary>
    private TurnedBox((Vector3, Vector3) box) : this((box.Item1 + box.Item2) / 2, (box.Item2 - box.Item1) / 2, 0)
    {
		var (min, max) = box;

		_min = min;
		_max = max;
		_exact = true;
	}

    public TurnedBox(Vector3 centre, Vector3 half, float heading)
    {
        Centre = centre;
        // Taking absolute values lets a negative half size describe the same box, which Contains
        // and Nearest rely on when comparing against Half.
        Half = Vector3.Abs(half);
        // A NaN or infinite heading falls back to 0.
        Heading = float.IsFinite(heading) ? heading : 0;
    }

    public Vector3 Centre { get; }

    public Vector3 Half { get; }

    public float Heading { get; }

    /// <summary>Bounding range.</summary>
    public (Vector3 Min, Vector3 Max) Bounds
    {
        get
        {
            if (_exact) return (_min, _max);

			// The X half extent of a turned rectangle is |cos|·Half.X + |sin|·Half.Z, and Z is the
			// mirror. At heading π/4 with Half (1,1,1), both are about 1.414.
			var cos = MathF.Abs(MathF.Cos(Heading));
			var sin = MathF.Abs(MathF.Sin(Heading));

			var z = new Vector3(cos * Half.X + sin * Half.Z, Half.Y, sin * Half.X + cos * Half.Z);

			// On quarter turns the box's half sizes are used directly, so no sine residue leaks
			// into the bounds. An odd count swaps X and Z: π/2 and -π/2 both give an odd count,
			// since -1 % 2 is -1.
			if(Square)
			{
				z = (int)MathF.Round(Heading / (MathF.PI / 2)) % 2 != 0
					? new Vector3(Half.Z, Half.Y, Half.X)
					: Half;
			}

            return (Centre - z, Centre + z);
		}
    }

	/// <summary>Whether the heading is a whole number of quarter turns.</summary>
	public bool Square
	{
		get
		{
			var q = Heading / (MathF.PI / 2);

            // The distance to the nearest whole quarter turn is turned back into radians before it
            // is compared with the tolerance.
            return MathF.Abs(q - MathF.Round(q)) * (MathF.PI / 2) <= SquareWithin;
		}
	}

	/// <summary>XZ outline; axis-aligned when square.</summary>
	public IReadOnlyList<Vector2> Footprint
    {
        get
        {
            // Square boxes take their corners from Bounds, so exact ranges keep their exact
            // values. Turned boxes compute corners through World, in the same winding order.
            if (Square)
            {
                var (min, max) = Bounds;

                return
				[
                    new(min.X, min.Z), new(max.X, min.Z),
                    new(max.X, max.Z), new(min.X, max.Z),
                ];
			}

			return
			[
                Corner(-1, -1), Corner(1,-1), Corner(1, 1), Corner(-1, 1),
			];
        }
    }

    public static TurnedBox Of((Vector3 Min, Vector3 Max) box) => new(box);

    public static TurnedBox OfCell(BlockPos cell)
    {
        // Cell indices scale by the 0.5 cell size; cell (2,-1,3) gives min (1,-0.5,1.5) and max
        // (1.5,0,2).
        var min = new Vector3(cell.X, cell.Y, cell.Z) * Size;

        return new((min, min + new Vector3(Size)));
    }

    /// <summary>
    /// Local and World undo each other by turning with opposite headings around Centre.
    /// </summary>
    public Vector3 Local(Vector3 world) => Turn(world - Centre, -Heading);

    public Vector3 World(Vector3 local) => Centre + Turn(local, Heading);

    public bool Contains(Vector3 point)
    {
        var local = Local(point);

        // Faces count as inside.
        return MathF.Abs(local.X) <= Half.X && MathF.Abs(local.Y) <= Half.Y &&
               MathF.Abs(local.Z) <= Half.Z;
    }

    public Vector3 Nearest(Vector3 point)
    {
        if (_exact)
            return Vector3.Clamp(point, _min, _max);

        // Clamping in the local frame gives the nearest point of a turned box. It is then mapped
        // back to world space.
        return World(Vector3.Clamp(Local(point), -Half, Half));
    }

    public bool Overlaps(TurnedBox other, float clear = 1e-4f)
	{
		var (min, max) = Bounds;
		var (min2, max2) = other.Bounds;

		// Heights are tested separately because turning never tilts a box. Gaps no larger than
		// clear, including touching faces, count as not overlapping.
		if (min.Y >= max2.Y - clear || min2.Y >= max.Y - clear) return false;

		if (min.X >= max2.X - clear || min2.X >= max.X - clear
			|| min.Z >= max2.Z - clear || min2.Z >= max.Z - clear) return false;

		// When both boxes are on quarter turns, their bounds are the boxes themselves, so the
		// range test above already decides.
		if (Square && other.Square) return true;

		// Separating-axis test on the XZ outlines, using each box's two edge directions.
		foreach(var axis in Axes(this).Concat(Axes(other)))
		{
			var (minp, maxp) = Project(Footprint, axis);
			var (minq, maxq) = Project(other.Footprint, axis);

			if(minp >= maxq - clear || minq >= maxp - clear) return false;
		}

		return true;
	}

    public bool OverlapsCell(BlockPos cell, float clear = 1e-4f) => Overlaps(OfCell(cell), clear);

	/// <summary>
	/// Distance along <paramref name="way"/> at which a ray from <paramref name="from"/> enters the box,
	/// or null when it misses within <paramref name="reach"/>.
	/// </summary>
    public float? Along(Vector3 from, Vector3 way, float reach)
	{
		// Slab method in the local frame. Turn keeps length, so the result is in multiples of
		// way's length, not world units.
		var start = Local(from);
		var ray = Turn(way, -Heading);
		var step = 0f;
		var stop = reach;

		foreach(var (@origin, @direct, @edge) in new (float, float, float)[]
		{
			(start.X, ray.X, Half.X),
			(start.Y, ray.Y, Half.Y),
			(start.Z, ray.Z, Half.Z)
		})
		{
			switch(MathF.Abs(direct))
			{
				// A ray parallel to a slab misses unless its start lies within that slab.
				case < 1e-9f:
					if (MathF.Abs(@origin) > edge) return null;

					break;

				default:
					var smallSkill = (-edge - @origin) / direct;
					var biggerSkill = (edge - @origin) / direct;

					// Step keeps the latest entry and stop the earliest exit. Step starts at 0, so
					// a start inside returns 0. Local start (-3,0,0) moving +X into Half.X 1 gives
					// entries 2 and 4, so the result is 2.
					step = MathF.Max(step, MathF.Min(smallSkill, biggerSkill));
					stop = MathF.Min(stop, MathF.Max(smallSkill, biggerSkill));

					if (step > stop) return null;

					break;
			}
		}

		// An infinite entry distance is reported as a miss.
		return float.IsFinite(step) ? step : null;
	}

    /// <summary>
	/// The gap between the XZ footprint and an axis-aligned square, with the direction pointing away from it.
    /// </summary>
    public (float Gap, Vector2 Normal) FootprintGap((float MinX, float MinZ, float MaxX, float MaxZ) square)
    {
        Vector2[] mine =
        [
            new(square.MinX, square.MinZ), new(square.MaxX, square.MinZ),
            new(square.MaxX, square.MaxZ), new(square.MinX, square.MaxZ),
        ];
        var footprint = Footprint;

        var best = float.MaxValue;
        var pointing = (Inside: Vector2.Zero, Outside: Vector2.Zero);

        // Nearest points are gathered in two ways: each footprint corner clamped into the square,
        // and each square corner projected onto each footprint edge.
        foreach (var point in footprint)
        {
            var inside = Vector2.Clamp(point, mine[0], mine[2]);
            var distance = Vector2.DistanceSquared(point, inside);
            if (distance < best)
            {
                best = distance;
                pointing = (inside, point);
            }
        }

        foreach (var corners in mine)
        {
            for (var n = 0; n < footprint.Count; n++)
            {
                var mark = OnSegment(footprint[n], footprint[(n + 1) % footprint.Count], corners);
                var distance = Vector2.DistanceSquared(corners, mark);
                if (distance < best)
                {
                    best = distance;
                    pointing = (corners, mark);
                }
            }
        }

        var distanced = MathF.Sqrt(best);
        var centre = new Vector2(Centre.X, Centre.Z)
                   - new Vector2((square.MinX + square.MaxX) / 2, (square.MinZ + square.MaxZ) / 2);
        // On touch or overlap the gap is 0, and the normal runs from the square's centre toward
        // this box's centre. When the centres coincide, the normal is zero.
        return distanced <= SquareWithin || Overlapping(footprint, mine)
            ? (0, centre.LengthSquared() > 1e-12f ? Vector2.Normalize(centre) : Vector2.Zero)
            : (distanced, Vector2.Normalize(pointing.Outside - pointing.Inside));
    }

    /// <summary>
	/// The gap between the XZ footprints of both boxes, with the direction pointing away from the other.
    /// </summary>
    public (float Gap, Vector2 Normal) FootprintGap(TurnedBox other)
    {
        // A square other is exactly its bounds, so the cheaper square overload applies.
        if (other.Square)
        {
            var (min, max) = other.Bounds;
            return FootprintGap((min.X, min.Z, max.X, max.Z));
        }

        var mine = Footprint;
        var theirs = other.Footprint;

        var best = float.MaxValue;
        var result = (Mine: Vector2.Zero, Theirs: Vector2.Zero);

        foreach (var (left, right, own) in new[] { (mine, theirs, true), (theirs, mine, false) })
        {
            foreach (var world in left)
            {
                for (var n = 0; n < right.Count; ++n)
                {
                    var mark = OnSegment(right[n], right[(n + 1) % right.Count], world);
                    var distance = Vector2.DistanceSquared(world, mark);
                    if (distance >= best)
						continue;

					best = distance;
					// Pairs are always stored as (this box's point, other's point), whichever
					// polygon gave the corner, so the normal points away from other.
					result = own ? (world, mark) : (mark, world);
                }
            }
        }

        var distanced = MathF.Sqrt(best);

        var centre = new Vector2(Centre.X - other.Centre.X, Centre.Z - other.Centre.Z);
        return distanced <= SquareWithin || Overlapping(mine, theirs)
            ? (0, centre.LengthSquared() > 1e-12f ? Vector2.Normalize(centre) : Vector2.Zero)
            : (distanced, Vector2.Normalize(result.Mine - result.Theirs));
    }

    /// <summary>
	/// Span of the footprint along X (axis 0) or Z within the band between <paramref name="bandLow"/> and <paramref name="bandHigh"/>
	/// on the other axis, or null when the footprint does not reach the band.
    /// </summary>
    public (float Low, float High)? SpanAlong(int axis, float bandLow, float bandHigh)
    {
        // Each corner becomes (coordinate along axis, coordinate across). Clipping then keeps the
        // part with across between bandLow and bandHigh, and the span is the min and max of what
        // remains.
        var cross = Footprint.Select(c => axis == 0 ? (c.X, c.Y) : (c.Y, c.X)).ToList();
        cross = Clip(cross, p => p.Item2 - bandLow);
        cross = Clip(cross, p => bandHigh - p.Item2);
        return cross.Count == 0 ? null : (cross.Min(p => p.Item1), cross.Max(p => p.Item1));
    }

    /// <summary>Turns a vector about the Y axis.</summary>
    public static Vector3 Turn(Vector3 v, float heading)
    {
        // A zero heading returns v unchanged without trigonometry. At heading π/2, (1,0,0) turns
        // to (0,0,-1).
        if (heading == 0) return v;

        var cosine = MathF.Cos(heading);
        var sine = MathF.Sin(heading);

        return new(v.X * cosine + v.Z * sine,
                   v.Y,
                   -v.X * sine + v.Z * cosine);
    }

    private Vector2 Corner(int x, int z)
    {
        var world = World(new(x * Half.X, 0, z * Half.Z));
        return new(world.X, world.Z);
    }

    private static IEnumerable<Vector2> Axes(TurnedBox box)
    {
        // The box's local X direction and its perpendicular are the edge normals of its rectangle.
        var along = Turn(Vector3.UnitX, box.Heading);
        yield return new(along.X, along.Z);

        yield return new(-along.Z, along.X);
    }

    private static (float Min, float Max) Project(IReadOnlyList<Vector2> corners, Vector2 axis)
    {
        var min = float.MaxValue;
        var max = float.MinValue;

        foreach (var corner in corners)
        {
            var scalar = Vector2.Dot(corner, axis);
            min = MathF.Min(min, scalar);
            max = MathF.Max(max, scalar);
        }

        return (min, max);
    }

    private static bool Overlapping(IReadOnlyList<Vector2> a, IReadOnlyList<Vector2> b)
    {
        foreach (var polygon in new[] { a, b })
        {
            for (var n = 0; n < polygon.Count; ++n)
            {
                var edge = polygon[(n + 1) % polygon.Count] - polygon[n];
                var axis = new Vector2(-edge.Y, edge.X);

                // Skips zero-length edges, which have no usable normal.
                if (axis.LengthSquared() < 1e-12f)
					continue;

				var (minP, maxP) = Project(a, axis);
                var (minQ, maxQ) = Project(b, axis);

                // Strict comparisons make touching outlines count as separate.
                if (minP >= maxQ || minQ >= maxP) return false;
            }
        }
        return true;
    }

    private static Vector2 OnSegment(Vector2 from, Vector2 to, Vector2 point)
    {
        var ray = to - from;
        var lengthSquared = ray.LengthSquared();
        // The projection factor is clamped to the segment. A zero-length segment returns from.
        var t = lengthSquared > 1e-12f
            ? Math.Clamp(Vector2.Dot(point - from, ray) / lengthSquared, 0, 1)
            : 0;
        return from + ray * t;
    }

    private static List<(float Point, float Distance)> Clip(List<(float Point, float Distance)> points,
                                                     Func<(float Point, float Distance), float> inside)
    {
        var output = new List<(float, float)>();
        for (var n = 0; n < points.Count; ++n)
        {
            var a = points[n];
            var b = points[(n + 1) % points.Count];
            var insideA = inside(a);
            var insideB = inside(b);

            if (insideA >= 0) output.Add(a);

            // Where an edge crosses the line, a point is inserted at fraction
            // insideA/(insideA−insideB). With values -1 and 1 it lands at the edge midpoint.
            if (insideA >= 0 != insideB >= 0)
            {
                var stroke = insideA / (insideA - insideB);
                output.Add((a.Item1 + (b.Item1 - a.Item1) * stroke,
                            a.Item2 + (b.Item2 - a.Item2) * stroke));
            }
        }
        return output;
    }
}
