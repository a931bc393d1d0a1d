using System.Globalization;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    // Rivers and lakes.

    /// <summary>
    /// The bare ground a trace walks over: the raw height less any canyon cut, with the trace's
    /// own bowls carved into it.
    /// </summary>
    private int CourseGround(IReadOnlyList<CourseBowl> bowls, int x, int z) =>
        Carved(bowls, x, z, RawHeight(x, z) - CanyonCut(x, z));

    /// <summary>
    /// The bare ground, raised to the level of any lake already flooded over its cell.
    /// </summary>
    private int FloodedGround(Dictionary<(int, int), int> filled, IReadOnlyList<CourseBowl> bowls, int x, int z)
    {
        var bare = CourseGround(bowls, x, z);
        return filled.TryGetValue((x >> 2, z >> 2), out var level) ? Math.Max(level, bare) : bare;
    }

    /// <summary>
    /// Whether the straight run from (x, z) to (toX, toZ) passes over ground higher than here,
    /// sampled every four blocks.
    /// </summary>
    private static bool CrossesRise(double x, double z, double toX, double toZ, int here, Func<int, int, int> h)
    {
        var length = Math.Sqrt((toX - x) * (toX - x) + (toZ - z) * (toZ - z));
        var samples = (int)Math.Ceiling(length / 4d);
        for (var i = 1; i < samples; i++)
        {
            var t = i / (double)samples;
            if (h((int)Math.Round(x + (toX - x) * t), (int)Math.Round(z + (toZ - z) * t)) > here) return true;
        }

        return false;
    }

    /// <summary>
    /// Fills the hollow a trace is stuck in, cell by cell from the lowest rim up, until the water
    /// finds a cell lower than its level: that cell is the outlet. The hollow becomes a lake when
    /// it is big and deep enough; otherwise the water only passes through. Null when the hollow
    /// outgrows <see cref="MostLakeCells"/>.
    /// </summary>
    private (CourseLake? Lake, List<(double, double)> Spill, (double X, double Z) Outlet, List<(int, int)> Cells, int Level)? Flood(
        double px, double pz, Func<int, int, int> wet, Func<int, int, int> bare)
    {
        const int cell = CourseLake.Cell;
        int Height((int X, int Z) c) => wet(c.X * cell + cell / 2, c.Z * cell + cell / 2);
        var start = ((int)Math.Floor(px) >> 2, (int)Math.Floor(pz) >> 2);
        var open = new PriorityQueue<(int X, int Z), (int, int)>();
        var from = new Dictionary<(int X, int Z), (int X, int Z)?> { [start] = null };
        var cells = new List<(int, int)>();
        var level = int.MinValue;
        var lowest = int.MaxValue;
        var order = 0;
        open.Enqueue(start, (Height(start), order++));
        (int X, int Z)? outlet = null;
        while (open.TryDequeue(out var here, out var key))
        {
            var height = key.Item1;
            // The first cell lower than the water already standing lies past the rim: the water
            // leaves there. Ground at sea level always lets it out.
            if (cells.Count > 0 && (height < level || height <= 0))
            {
                outlet = here;
                break;
            }

            level = Math.Max(level, height);
            lowest = Math.Min(lowest, height);
            cells.Add(here);
            if (cells.Count > MostLakeCells) return null;
            foreach (var (dx, dz) in BankSides)
            {
                var next = (here.X + dx, here.Z + dz);
                if (from.ContainsKey(next)) continue;
                from[next] = here;
                open.Enqueue(next, (Height(next), order++));
            }
        }

        if (outlet is not { } mouth) return null;

        // The spill runs from where the trace stuck to the last flooded cell before the outlet.
        var spill = new List<(double, double)>();
        for (var at = from[mouth]; at is { } step && step != start; at = from[step])
            spill.Add((step.X * cell + cell / 2d, step.Z * cell + cell / 2d));
        spill.Reverse();

        CourseLake? lake = null;
        var under = cells.Where(c => Height(c) < level).ToList();
        if (under.Count >= LeastLakeCells && level - lowest >= LeastLakeDepth)
        {
            var minX = under.Min(c => c.Item1);
            var minZ = under.Min(c => c.Item2);
            var width = under.Max(c => c.Item1) - minX + 1;
            var depth = under.Max(c => c.Item2) - minZ + 1;
            var held = new bool[width * depth];
            foreach (var (cx, cz) in under) held[cx - minX + (cz - minZ) * width] = true;
            lake = new CourseLake(level, minX, minZ, width, depth, held);
        }

        return (lake, spill, (mouth.X * cell + cell / 2d, mouth.Z * cell + cell / 2d), cells, level);
    }

    /// <summary>
    /// A traced path made into a course: points every few blocks, their water never rising
    /// downstream, a lip before every drop of <see cref="FallBlocks"/> or more, and a ribbon that
    /// widens from <see cref="SpringHalf"/> by up to <see cref="MoreHalf"/> over
    /// <see cref="WidensOver"/> blocks.
    /// </summary>
    private static WaterCourse Course(List<(double, double)> path, List<CourseLake> lakes, List<CourseBowl> bowls, bool toSea, Func<int, int, int> bare)
    {
        var dense = new List<(double X, double Z)>();
        for (var i = 0; i < path.Count; i++)
        {
            if (i == 0)
            {
                dense.Add(path[0]);
                continue;
            }

            var (ax, az) = path[i - 1];
            var (bx, bz) = path[i];
            var steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((bx - ax) * (bx - ax) + (bz - az) * (bz - az)) / 4d));
            for (var s = 1; s <= steps; s++) dense.Add((ax + (bx - ax) * s / steps, az + (bz - az) * s / steps));
        }

        var points = new CoursePoint[dense.Count];
        var water = int.MaxValue;
        var run = 0d;
        for (var i = 0; i < dense.Count; i++)
        {
            var (x, z) = dense[i];
            if (i > 0) run += Math.Sqrt((x - dense[i - 1].X) * (x - dense[i - 1].X) + (z - dense[i - 1].Z) * (z - dense[i - 1].Z));
            var (bx, bz) = ((int)Math.Floor(x), (int)Math.Floor(z));
            var lake = lakes.FindIndex(l => l.Holds(bx, bz));
            var level = lake >= 0 ? lakes[lake].Water : bare(bx, bz);
            water = Math.Min(water, level);
            var half = SpringHalf + MoreHalf * Math.Min(1d, run / WidensOver);
            points[i] = new CoursePoint((float)x, (float)z, water, (float)half, lake, false);
        }

        for (var i = 0; i + 1 < points.Length; i++)
            if (points[i].Water - points[i + 1].Water >= FallBlocks && points[i + 1].Lake < 0)
                points[i] = points[i] with { Lip = true };

        return new WaterCourse(points, lakes.ToArray(), bowls.ToArray(), toSea);
    }

    /// <summary>
    /// The ground a traced course makes of a column: lake water over a lake's cells, a channel
    /// inside the ribbon, a bank sloping down to the water beside it, and null where the course
    /// leaves the land alone.
    /// </summary>
    private (int Height, int WaterTop, bool River)? CourseGround(int x, int z, (int Height, int WaterTop, bool River) land, int cell, bool rough)
    {
        if (_tracingBowls.Value is not null) return null;
        (int Height, int WaterTop, bool River)? best = null;
        foreach (var course in WaterCourses)
        {
            var (minX, minZ, maxX, maxZ) = course.Bounds;
            if (x < minX || x > maxX || z < minZ || z > maxZ) continue;
            foreach (var lake in course.Lakes)
                if (lake.Holds(x, z) && land.Height < lake.Water)
                    return (land.Height, lake.Water, true);

            if (course.Nearest(x + 0.5, z + 0.5, 28) is not { } near) continue;
            var point = course.Points[near.Index];
            var half = point.Half + cell / 2d;
            if (near.Distance < half)
            {
                // Three deep on the centre line, one at the edge.
                var depth = 1 + (int)Math.Round(2 * (1 - near.Distance / half));
                var bed = Math.Min(land.Height, point.Water - depth);
                return (bed, point.Water, true);
            }

            if (near.Distance < half + BankReach)
            {
                var bank = point.Water + 1 + (int)Math.Floor((near.Distance - half) * BankSlope);
                if (bank < land.Height && (best is null || bank < best.Value.Height)) best = (bank, 0, false);
            }
        }

        return best;
    }

    /// <summary>The flow of a traced course over a column in its ribbon, or null off every course.</summary>
    private RiverFlow? CourseFlow(int x, int z)
    {
        if (!CoursesMayReach(x, z)) return null;
        foreach (var course in WaterCourses)
        {
            if (course.Nearest(x + 0.5, z + 0.5, 28) is not { } near) continue;
            var points = course.Points;
            var point = points[near.Index];
            if (near.Distance >= point.Half && !(point.Lake >= 0 && course.Lakes[point.Lake].Holds(x, z))) continue;
            var (a, b) = near.Index + 1 < points.Count ? (point, points[near.Index + 1]) : (points[Math.Max(0, near.Index - 1)], point);
            double dx = b.X - a.X, dz = b.Z - a.Z;
            var length = Math.Sqrt(dx * dx + dz * dz);
            if (length < 1e-6) continue;
            // A lake barely moves; a river runs faster the more it falls, up to the steep cap.
            var speed = point.Lake >= 0 ? LevelCurrentMps
                : Math.Clamp(LevelCurrentMps + CurrentPerFall * (a.Water - b.Water) / length, LevelCurrentMps, SteepCurrentMps);
            return new RiverFlow(dx / length * speed, dz / length * speed);
        }

        return null;
    }

    /// <summary>
    /// Draws one reach's levels, from <paramref name="start"/> to <paramref name="end"/>: each
    /// the mean over <see cref="LevelEasing"/> points either side within the reach, never rising
    /// downstream.
    /// </summary>
    private static void DrawReach(IReadOnlyList<CoursePoint> points, float[] levels, int start, int end)
    {
        var eased = new float[end - start + 1];
        for (var i = start; i <= end; i++)
        {
            float sum = 0f;
            var taken = 0;
            for (var k = Math.Max(start, i - LevelEasing); k <= Math.Min(end, i + LevelEasing); k++)
            {
                sum += points[k].Water + 1;
                taken++;
            }

            eased[i - start] = sum / taken;
        }

        for (var i = start; i <= end; i++)
            levels[i] = i == start ? eased[0] : Math.Min(levels[i - 1], eased[i - start]);
    }

    /// <summary>The water's fall per point over the <paramref name="span"/> points upstream of point <paramref name="i"/>.</summary>
    private static float FallOver(IReadOnlyList<CoursePoint> points, int i, int span)
    {
        var from = Math.Max(0, i - span);
        return i == from ? 0f : (points[from].Water - points[i].Water) / (float)(i - from);
    }

    /// <summary>
    /// How much of the old river line's width stands here: none within
    /// <see cref="OldRiversGone"/> of a traced course, all of it again from
    /// <see cref="OldRiversBack"/>.
    /// </summary>
    private double OldRiverKept(int x, int z)
    {
        if (_tracingBowls.Value is not null || !CoursesMayReach(x, z)) return 1d;
        var kept = 1d;
        foreach (var course in WaterCourses)
            if (course.Roughly(x, z) is { } away)
                kept = Math.Min(kept, SmoothStep(OldRiversGone, OldRiversBack, away));
        return kept;
    }

    /// <summary>Whether a column lies in a traced course's water or within <see cref="RiverClearing"/> of it.</summary>
    private bool ByTracedRiver(int x, int z, int cell)
    {
        if (_tracingBowls.Value is not null || !CoursesMayReach(x, z)) return false;
        foreach (var course in WaterCourses)
        {
            if (course.Lakes.Any(lake => lake.CellsFrom(x, z) is { } cells && cells * CourseLake.Cell <= RiverClearing + cell)) return true;
            if (course.Nearest(x + 0.5, z + 0.5, 28) is { } near
                && near.Distance < course.Points[near.Index].Half + RiverClearing + cell) return true;
        }

        return false;
    }

    // Relief.

    /// <summary>
    /// The raw height at a column, cut by its own canyon when the column asking stands in one.
    /// </summary>
    private int CutHeight(int x, int z, int canyon) => RawHeight(x, z) - (canyon > 0 ? CanyonCut(x, z) : 0);

    /// <summary>
    /// The largest rise or fall from a column to its four neighbours. Coarse cells read the slope
    /// of the smooth height plus its wear instead.
    /// </summary>
    private int StepAt(int x, int z, int cell, double worn, double wornX, double wornZ)
    {
        if (cell <= 8)
        {
            var here = CutHeight(x, z, 1);
            return Math.Max(
                Math.Max(Math.Abs(CutHeight(x + 1, z, 1) - here), Math.Abs(CutHeight(x - 1, z, 1) - here)),
                Math.Max(Math.Abs(CutHeight(x, z + 1, 1) - here), Math.Abs(CutHeight(x, z - 1, 1) - here)));
        }

        var slopeX = (Smooth(x + cell, z) - Smooth(x - cell, z)) / (2d * cell) + wornX;
        var slopeZ = (Smooth(x, z + cell) - Smooth(x, z - cell)) / (2d * cell) + wornZ;
        return (int)Math.Round(Math.Max(Math.Abs(slopeX), Math.Abs(slopeZ)));
    }

    /// <summary>Whether the ground at a neighbouring column drops away under a ledge at <paramref name="height"/>.</summary>
    private bool LedgeAt(int x, int z, int height, int cell)
    {
        var raw = RawHeight(x, z, cell);
        var cut = CanyonCut(x, z);
        var ground = raw - cut + Roughness(x, z, raw, cut);
        return height - ground > (height > MildRadius ? 5 : 6);
    }

    /// <summary>The way down at a corner of the fall-line grid: the smooth height's downhill slope there.</summary>
    private (double X, double Z) CornerFall(int cellX, int cellZ, int spacing)
    {
        int x = cellX * spacing, z = cellZ * spacing, half = spacing / 2;
        return ((Smooth(x - half, z) - Smooth(x + half, z)) / spacing,
                (Smooth(x, z - half) - Smooth(x, z + half)) / spacing);
    }

    /// <summary>
    /// Joins a leaf mask standing at <paramref name="low"/> into a layer: the layer's base moves
    /// down to the lower of the two and both masks are shifted onto it. Bits past 64 are lost.
    /// </summary>
    private static (int Base, ulong Mask, ushort Block) Or(int layerBase, ulong layerMask, ushort block, int low, ulong mask)
    {
        if (layerBase == int.MaxValue) return (low, mask, block);
        var bottom = Math.Min(layerBase, low);
        static ulong Up(ulong bits, int by) => by >= 64 ? 0ul : bits << by;
        return (bottom, Up(layerMask, layerBase - bottom) | Up(mask, low - bottom), block);
    }

    /// <summary>The plant <paramref name="key"/> where the roll falls under its chance.</summary>
    private ushort? PlantByChance(double chance, string key, double roll) => roll < chance ? Id(key) : null;

    // Spawn.

    /// <summary>Land to stand on: above the sea, with no river or lake over it.</summary>
    private static bool Lands((int Height, int WaterTop, bool River) ground) =>
        ground.Height > 0 && !ground.River && ground.WaterTop <= ground.Height;

    /// <summary>The block at one height of a spawn column, as Generate places it.</summary>
    private ushort SpawnBlock(int x, int z, int y, in Column column, List<Chasm> chasms, Dictionary<(int, int, int), (double, double, double)> cache)
    {
        var (near, vents) = _deposits.Near(new BlockPos(x, y, z).Chunk);
        return Cave(Underground(in column, column.BlockAt(y, _air), x, y, z, near, vents), x, y, z, in column, chasms, cache);
    }

    /// <summary>Whether the block <paramref name="up"/> over the ground leaves room to stand: neither solid nor liquid.</summary>
    private bool SpawnHeadroom(int x, int z, int height, int up, in Column column, List<Chasm> chasms, Dictionary<(int, int, int), (double, double, double)> cache)
    {
        var block = SpawnBlock(x, z, height + up, in column, chasms, cache);
        return !_blocks.IsSolid(block) && !_blocks[block].IsLiquid;
    }

    /// <summary>
    /// Ground no wild tree grows on: the market and its hall, the town square, the showcases,
    /// the waystones and the deposit boxes, each with <see cref="MarketClear"/> columns around.
    /// </summary>
    private bool KeptClear(int x, int z) =>
        MarketKeptClear(x, z) || InTownSquare(x, z, MarketClear) || InShowcases(x, z, MarketClear)
        || WaystoneNear(x, z, MarketClear) is not null || BoxOver(x, z) is not null;

    // Town square.

    /// <summary>Whether a wild tree stands at a square column.</summary>
    private bool OnTree((int A, int B) at)
    {
        var (x, z) = TownSquare.ToWorld(_market.Value.Site, at.A, at.B);
        return TreeAt(x, z, true) is not null;
    }

    /// <summary>A fountain's square coordinate moved <see cref="FountainStep"/> toward the middle, stopping there.</summary>
    private static int StepInward(int t) => Math.Sign(t) * Math.Max(0, Math.Abs(t) - FountainStep);

    /// <summary>Whether a square column is already built on: the market's buildings and grounds, a box or a waystone.</summary>
    private bool TreeClipsBuilt((int A, int B) at)
    {
        var (x, z) = TownSquare.ToWorld(_market.Value.Site, at.A, at.B);
        return BuildingAt(x, z) is not null || InMarketGrounds(x, z);
    }

    /// <summary>Whether a plot corner can seat a bollard: dry ground, clear of the river and of trees.</summary>
    private bool HangingArcadeMarks((int A, int B) brim)
    {
        var (x, z) = TownSquare.ToWorld(_market.Value.Site, brim.A, brim.B);
        return Math.Abs(RiverNoise(x, z)) >= RiverWidth + BankNoise && !OnTree(brim);
    }

    /// <summary>
    /// A deck's column over the channel, from the block over the bed up to the paving: air over
    /// the water, the deck at the paving, and a parapet stone on top where asked.
    /// </summary>
    private ushort[] ToBlocks(ushort deck, bool parapet)
    {
        var paving = _market.Value.Plaza;
        var bed = Math.Max(paving - 2, 1) - 4;
        var blocks = new ushort[paving - bed + (parapet ? 1 : 0)];
        blocks[paving - bed - 1] = deck;
        if (parapet) blocks[^1] = _wallStone;
        return blocks;
    }

    /// <summary>Whether the founders built on a column: the square, the market grounds, the showcases or a waystone.</summary>
    private bool FoundersBuiltOn(int x, int z, int margin) =>
        InTownSquare(x, z, margin) || InMarketGrounds(x, z, margin) || InShowcases(x, z, margin)
        || WaystoneNear(x, z, margin) is not null;

    /// <summary>The natural ground under a square column.</summary>
    private int SquareHeight(MarketSite site, int a, int b)
    {
        var (x, z) = TownSquare.ToWorld(site, a, b);
        return NaturalGround(x, z).Height;
    }

    /// <summary>Whether the band's middle row is channel at <paramref name="along"/>.</summary>
    private bool BandBrim(SquarePlan plan, int middle, int along, bool bandOfB)
    {
        var (x, z) = bandOfB ? TownSquare.ToWorld(plan.Site, along, middle) : TownSquare.ToWorld(plan.Site, middle, along);
        return IsChannel(plan, x, z);
    }

    /// <summary>Whether a folded coordinate lies on a footbridge's band or on the steps down beside it.</summary>
    private static bool BridgeReach(int m) => TownSquare.InBridgeBand(m) || TownSquare.StepsFromBridge(m) > 0;

    /// <summary>The column just outside a stair: its landing, or the paving where the plan dropped the stair.</summary>
    private Column StairColumn(SquarePlan plan, SquareStairPlace place)
    {
        var height = plan.Stairs.FirstOrDefault(s => s.Place == place) is { } stair ? plan.Paving + stair.Rise : plan.Paving;
        return new Column(height, _paving, null, _wallStone, 0, _wallStone);
    }

    /// <summary>
    /// The natural ground at a world column: its height, the top it lies with, and the top laid
    /// on it; a tree keeps its own ground, and no surface keeps the natural one.
    /// </summary>
    private (int Height, ushort Lie, ushort Lay) GroundColumn(int ns, int ew, bool tree, ushort surface)
    {
        var natural = GroundColumnAt(ew, ns, true);
        return (natural.Height, natural.Top, tree || surface == 0 ? natural.Top : surface);
    }

    /// <summary>The block under a top that lies on the ground: soil under turf, the top itself otherwise.</summary>
    private ushort SurfaceBlock(ushort lie) => lie == _grassySoil ? _soilBlock : lie;

    // Deposits.

    /// <summary>The host rocks a deposit kind lives in.</summary>
    private static IReadOnlySet<ushort> H(params ushort[] hosts) => new HashSet<ushort>(hosts);

    /// <summary>The family of the kind whose block is <paramref name="key"/>, so another kind can join it.</summary>
    private string Ax(string key) => Id(key).ToString(CultureInfo.InvariantCulture);
}
