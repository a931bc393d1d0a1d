namespace Brarato.Core.World.Generation;

/// <summary>One ribbon centre, and the width it was carved to.</summary>
public readonly record struct CoursePoint(float X, float Z, int Water, float Half, int Lake, bool Lip);

/// <summary>A lake heart, remembered as cells so the water can answer “how far to the shore”.</summary>
public sealed class CourseLake
{
    /// <summary>The cell size in blocks.</summary>
    public const int Cell = 4;

    /// <summary>Cells of margin kept around the lake, and the furthest distance reported.</summary>
    public const int Around = 8;

    private readonly byte[] _from;

    internal CourseLake(int water, int minCellX, int minCellZ, int width, int depth, bool[] cells)
    {
        Water = water;
        MinCellX = minCellX; MinCellZ = minCellZ; Width = width; Depth = depth; Cells = cells;

        // The grid is padded by Around cells on every side so distances out to Around fit past
        // each edge of the lake's box.
        var stride = width + 2 * Around;
        var height = depth + 2 * Around;
        _from = new byte[stride * height];
        // 255 marks a cell not reached yet; any smaller distance overwrites it.
        Array.Fill(_from, byte.MaxValue);

        // Shore in, multi-source.
        var queue = new Queue<(int x, int z)>();
        for (var i = 0; i < cells.Length; i++)
            if (cells[i])
            {
                // Cells is row-major with Width columns, shifted here by the margin.
                var p = (i % width + Around, i / width + Around);
                _from[p.Item1 + p.Item2 * stride] = 0;
                queue.Enqueue(p);
            }
        // Breadth-first from all lake cells at once, so the first distance written to a cell is
        // already its least. Diagonal steps count as one.
        while (queue.TryDequeue(out var p))
        {
            var d = (byte)(_from[p.x + p.z * stride] + 1);
            for (var dz = -1; dz <= 1; dz++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var nx = p.x + dx;
                    var nz = p.z + dz;
                    // A cell is rewritten and queued only when the new distance is smaller, so no
                    // cell is queued twice.
                    if (nx < 0 || nz < 0 || nx >= stride || nz >= height || _from[nx + nz * stride] <= d) continue;
                    _from[nx + nz * stride] = d;
                    queue.Enqueue((nx, nz));
                }
        }
    }

    /// <summary>Cells to the lake from a world block, zero inside it; null beyond <see cref="Around"/> cells.</summary>
    public int? CellsFrom(int x, int z)
    {
        var stride = Width + 2 * Around;
        // Shifting by 2 divides by Cell (4) rounding down, negatives included: block -1 lands in
        // cell -1, not 0. The shift has to change along with Cell.
        var ix = (x >> 2) - MinCellX + Around;
        var iz = (z >> 2) - MinCellZ + Around;
        return ix < 0 || iz < 0 || ix >= stride || iz >= Depth + 2 * Around || _from[ix + iz * stride] > Around
            ? null
            : _from[ix + iz * stride];
    }

    /// <summary>The level it stands at.</summary>
    public int Water { get; }
    internal int MinCellX { get; }
    internal int MinCellZ { get; }
    internal int Width { get; }
    internal int Depth { get; }
    internal bool[] Cells { get; }

    /// <summary>The lake's box, in blocks, so a scan can reach it without walking the index.</summary>
    public (int MinX, int MinZ, int MaxX, int MaxZ) Bounds =>
        (MinCellX * Cell, MinCellZ * Cell, (MinCellX + Width) * Cell - 1, (MinCellZ + Depth) * Cell - 1);

    /// <summary>Whether a world block is in it.</summary>
    public bool Holds(int x, int z)
    {
        var ix = (x >> 2) - MinCellX;
        var iz = (z >> 2) - MinCellZ;
        return ix >= 0 && iz >= 0 && ix < Width && iz < Depth && Cells[ix + iz * Width];
    }

    public int CellCount => Cells.Count(c => c);
}

/// <summary>The source end: a bowl of standing water with a lip the flow leaves over.</summary>
internal sealed record CourseBowl(
    double Cx,
    double Cz,
    int Ux,
    int Uz,
    double Along,
    double Across,
    int Floor,
    int Depth,
    double LipX,
    double LipZ)
{
    public const double MoraineReach = 0.9;

    public const double MoraineCrest = 0.1;

    public const double WallBand = 0.11;

    public (int MinX, int MinZ, int MaxX, int MaxZ) Bounds
    {
        get
        {
            // For Along 20, Across 10 the reach is 20 × 1.9 × 1.15 = 43.7 blocks each side of the
            // centre; the edges round outward.
            var reach = Math.Max(Along, Across) * 1.9 * 1.15;
            return ((int)Math.Floor(Cx - reach), (int)Math.Floor(Cz - reach),
                    (int)Math.Ceiling(Cx + reach), (int)Math.Ceiling(Cz + reach));
        }
    }
}

/// <summary>
/// A water body's course: its points, the lakes along it and the bowls at its source,
/// indexed so that distances to it can be looked up quickly.
/// </summary>
public sealed class WaterCourse
{
    const int GridCell = 64;
    const int GridReach = 28;

    /// <summary>The coarse index's cell: 256 blocks, reached to 136.</summary>
    const int CoarseCell = 256;
    const int CoarseReach = 136;

    /// <summary>The far index's cell: 512 blocks, reached to 520, used by <see cref="Roughly"/>.</summary>
    const int FarCell = 512;
    const int FarReach = 520;

    private readonly Dictionary<long, int[]> _grid;
    private readonly Dictionary<long, int[]> _coarse;
    private readonly Dictionary<long, int[]> _far;

    internal WaterCourse(
        CoursePoint[] points,
        CourseLake[] lakes,
        CourseBowl[] bowls,
        bool endsInSea)
    {
        Points = points;
        Lakes = lakes;
        Bowls = bowls;
        EndsInSea = endsInSea;
        // The fine index holds every point, the coarse one every 4th and the far one every 8th.
        // Nearest relies on the coarse stride equalling CoarseCell / GridCell.
        _grid = Index(points, GridCell, GridReach, 1);
        _coarse = Index(points, CoarseCell, CoarseReach, 4);
        _far = Index(points, FarCell, FarReach, 8);

        var lips = new List<int>();
        // The last point is left out so FallAt can always read the point after a lip. An empty
        // point array gives a count of -1, which Enumerable.Range rejects.
        lips.AddRange(Enumerable.Range(0, points.Length - 1).Where(i => points[i].Lip));
        Lips = lips.AsReadOnly();

        var minX = float.MaxValue;
        var minZ = float.MaxValue;
        var maxX = float.MinValue;
        var maxZ = float.MinValue;
        foreach (var p in points)
        {
            minX = MathF.Min(minX, p.X);
            minZ = MathF.Min(minZ, p.Z);
            maxX = MathF.Max(maxX, p.X);
            maxZ = MathF.Max(maxZ, p.Z);
        }
        foreach (var lake in lakes)
        {
            var (lx, lz, lMx, lMz) = lake.Bounds;
            minX = MathF.Min(minX, lx);
            minZ = MathF.Min(minZ, lz);
            maxX = MathF.Max(maxX, lMx);
            maxZ = MathF.Max(maxZ, lMz);
        }
        foreach (var bowl in bowls)
        {
            var (bx, bz, bMx, bMz) = bowl.Bounds;
            minX = MathF.Min(minX, bx);
            minZ = MathF.Min(minZ, bz);
            maxX = MathF.Max(maxX, bMx);
            maxZ = MathF.Max(maxZ, bMz);
        }
        Bounds = ((int)minX - CoarseReach, (int)minZ - CoarseReach,
                  (int)maxX + CoarseReach, (int)maxZ + CoarseReach);
    }

    public IReadOnlyList<CoursePoint> Points { get; }
    public IReadOnlyList<CourseLake> Lakes { get; }
    internal IReadOnlyList<CourseBowl> Bowls { get; }

    /// <summary>
    /// Whether walking to the far end finds the sea rather than steps out of the range.
    /// </summary>
    public bool EndsInSea { get; }

    /// <summary>Indices of the points that leave a drop, in the course's own order.</summary>
    public IReadOnlyList<int> Lips { get; }

    /// <summary>
    /// The lip segment a block stands in, by its index into <see cref="Points"/>.
    /// </summary>
    public int? FallAt(double x, double z)
    {
        foreach (var i in Lips)
        {
            var a = Points[i];
            var b = Points[i + 1];
            var ex = b.X - a.X;
            var ez = b.Z - a.Z;
            var length = Math.Sqrt(ex * ex + ez * ez);
            // A zero-length segment has no direction; skipping it avoids dividing by zero.
            if (length < 1e-6) continue;
            var dx = x - a.X;
            var dz = z - a.Z;
            var along = (dx * ex + dz * ez) / length;
            var across = Math.Abs(dx * ez - dz * ex) / length;
            // The fall is a band one block long, starting half a block past the lip point, and
            // half a block wider than the ribbon on each side. The first matching lip in course
            // order wins.
            if (along >= 0.5 && along < 1.5 && across < a.Half + 0.5) return i;
        }
        return null;
    }

    /// <summary>The course's box in world blocks, for reaching it without walking its index.</summary>
    public (int MinX, int MinZ, int MaxX, int MaxZ) Bounds { get; }

    /// <summary>
    /// The nearest point within <paramref name="reach"/>, and the distance to the ribbon
    /// through it and its neighbours.
    /// </summary>
    public (int Index, double Distance)? Nearest(double x, double z, double reach)
    {
        // The fine grid for short reaches, the coarse one otherwise.
        Dictionary<long, int[]> grid;
        int cell;
        // A reach of exactly GridReach still uses the fine grid.
        if (reach <= GridReach) { grid = _grid; cell = GridCell; }
        else { grid = _coarse; cell = CoarseCell; }

        var key = Key((int)Math.Floor(x / cell), (int)Math.Floor(z / cell));
        if (!grid.TryGetValue(key, out var near)) return null;

        // Only points strictly closer than reach count; if none are, the result is null.
        var best = reach * reach;
        var at = -1;
        foreach (var i in near)
        {
            var dx = Points[i].X - x;
            var dz = Points[i].Z - z;
            var d2 = dx * dx + dz * dz;
            if (d2 < best) { best = d2; at = i; }
        }
        if (at < 0) return null;

        // The indexed points either side of it.
        var step = cell == GridCell ? 1 : cell / GridCell;
        var distance = Math.Sqrt(best);
        // The coarse index holds only every 4th point, so the neighbours there are 4 apart. The
        // segments to them can only lower the distance.
        foreach (var j in new[] { at - step, at + step })
            if (j >= 0 && j < Points.Count)
                distance = Math.Min(distance, ToSegment(x, z, Points[at], Points[j]));
        return (at, distance);
    }

    /// <summary>
    /// How far from the course, thinking only in 512-block cells; null beyond 480 blocks.
    /// </summary>
    public double? Roughly(double x, double z)
    {
        if (!_far.TryGetValue(Key((int)Math.Floor(x / FarCell), (int)Math.Floor(z / FarCell)), out var near))
            return null;
        var best = double.MaxValue;
        foreach (var i in near)
        {
            var dx = Points[i].X - x;
            var dz = Points[i].Z - z;
            best = Math.Min(best, dx * dx + dz * dz);
        }
        // FarReach of 520 exceeds 480, so every point within 480 blocks of the query is in its
        // bucket.
        return best < 480 * 480 ? Math.Sqrt(best) : null;
    }

    private static double ToSegment(double x, double z, CoursePoint a, CoursePoint b)
    {
        var ex = b.X - a.X;
        var ez = b.Z - a.Z;
        var len2 = ex * ex + ez * ez;
        // t is the projection clamped to the segment's ends; a near-zero segment is treated as the
        // point a.
        var t = len2 < 1e-9 ? 0 : Math.Clamp(((x - a.X) * ex + (z - a.Z) * ez) / len2, 0, 1);
        var dx = a.X + ex * t - x;
        var dz = a.Z + ez * t - z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>A point indexed to every cell within <paramref name="reach"/> of it.</summary>
    static Dictionary<long, int[]> Index(CoursePoint[] points, int cell, int reach, int every)
    {
        var grid = new Dictionary<long, List<int>>();
        for (var i = 0; i < points.Length; i += every)
        {
            var (x, z) = (points[i].X, points[i].Z);
            // Each point goes into every cell its ±reach square touches: x 100, reach 28, cell 64
            // covers cells 1 to 2 on that axis.
            for (var cellZ = (int)Math.Floor((z - reach) / cell); cellZ <= (int)Math.Floor((z + reach) / cell); cellZ++)
                for (var cellX = (int)Math.Floor((x - reach) / cell); cellX <= (int)Math.Floor((x + reach) / cell); cellX++)
                {
                    var key = Key(cellX, cellZ);
                    if (!grid.TryGetValue(key, out var bucket)) grid[key] = bucket = [];
                    bucket.Add(i);
                }
        }
        return grid.ToDictionary(p => p.Key, p => p.Value.ToArray());
    }

    /// <summary>
    /// cz goes through uint so a negative value does not sign-extend into cx's half: (1, -1) packs
    /// to 0x00000001FFFFFFFF.
    /// </summary>
    private static long Key(int cx, int cz) => ((long)cx << 32) | (uint)cz;
}
