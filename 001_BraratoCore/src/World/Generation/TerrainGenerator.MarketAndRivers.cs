using Brarato.Core.Mechanisms;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// <summary>How an ore looks near the surface: brassy ore weathers to a green crust, then red rudane with the odd nugget.</summary>
    private (ushort Block, float Share, float? Grade) Weathered(ushort ore, int depth, int x, int y, int z)
    {
        // Brassy ore 120 or more deep, and every other ore, comes back unchanged with factor 1 and
        // no grade.
        if (ore != _brassy || depth >= 120) return (ore, 1f, null);
        if (depth < 10) return (_greenCrust, 1.5f, null);
        if (depth < 80)
        {
            // Multiplication binds tighter than XOR, so the first argument is x ^ (y * 7919).
            double roll = Roll(x ^ y * 7919, z, 778991521UL);
            // The nugget grade runs from 0.45 to 0.85 across the 8% band: roll 0.04 gives 0.45 +
            // 0.5 * 0.4 = 0.65.
            return roll < 0.08 ? (_rudaneNuggets, 1f, 0.45f + (float)(roll / 0.08 * 0.4)) : (_redRudane, 1.3f, null);
        }
        // Brassy ore from 80 to 119 deep keeps its block with factor 2.
        return (ore, 2f, null);
    }

    /// <summary>The top block of a salt flat: brine pools, boron and soda crusts, or plain salt.</summary>
    private ushort SaltFlatTop(int x, int z, double patch)
    {
        if (_soil.Sample(x / 20.0 + 300, z / 20.0 - 300) > 0.42) return _brine;
        // Boron needs patch above 0.45, which also clears soda's 0.3, so boron wins wherever its
        // rare zone reaches.
        if (_rarity.Fractal(x / 1500.0 - 77, z / 1500.0 + 77, octaves: 2) > 0.12 && patch > 0.45) return _boronCrust;
        return patch > 0.3 ? _sodaCrust : Id("salt_crust");
    }

    private bool Dry(int x, int z) => Rain(x, z) < GrassBelow;

    /// <summary>The grade of a surface deposit block, rolled per column; null for blocks that carry none.</summary>
    private float? SurfaceGrade(ushort block, int x, int z)
    {
        // The roll scales each range: roll 0.5 gives green crust 0.1 + 0.125 = 0.225.
        float roll = (float)Roll(x, z, 1781392833UL);
        if (block == _greenCrust) return 0.1f + 0.25f * roll;
        if (block == _imberGravel) return 0.0003f + 0.0004f * roll;
        if (block == _liskGravel) return 0.01f + 0.03f * roll;
        if (block == _seraltGravel) return 0.0006f + 0.001f * roll;
        if (block == _sodaCrust) return 0.6f + 0.3f * roll;
        if (block == _boronCrust) return 0.25f + 0.2f * roll;
        return null;
    }

    private void InitMarket()
    {
        _casing = Id("deposit_box_casing");
        _paving = Id("paving");
        _foundersDark = Id("founders_dark_stone");
        _boxAnchorColumn = new[] { _depositBox, _casing, _casing };
        _boxCasingColumn = new[] { _casing, _casing, _casing };
        // PlanMarket reads SpawnBase, so _spawnBase must be set before _market is first read.
        // ExecutionAndPublication runs each factory on one thread only.
        _spawnBase = new(FindSpawnBase, LazyThreadSafetyMode.ExecutionAndPublication);
        _market = new(PlanMarket, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>The spawn column, found once from the site.</summary>
    public (int X, int Z) SpawnBase => _spawnBase.Value;

    /// <summary>The spot the market stands on.</summary>
    public MarketSite Market => _market.Value.Site;

    /// <summary>What is built on the spot, for whatever has to find a shelf or a bench there.</summary>
    public MarketHall MarketHall => _market.Value.Hall;

    /// <summary>A settler spawns facing the market's gate.</summary>
    public float SpawnYaw => Market.YawTowardsGate;

    /// <summary>
    /// The market's stalls, laid out once: each with its counter columns and the
    /// streetward columns in front of them.
    /// </summary>
    public IReadOnlyList<MarketStallPlace> MarketStalls =>
        _marketStalls ??= new Brarato.Core.Chain.Seq<MarketStallPlace>(MarketHall.Stalls.Select(PlaceStall).ToList());

    /// <summary>The deposit box's stand, by world number.</summary>
    public BlockPos BoxStand => Market.ToWorld(MarketHall.BoxStand.Item1, 0, MarketHall.BoxStand.Item2);

    /// <summary>The casings' tops, by world number.</summary>
    public IReadOnlyList<BlockPos> BoxSides =>
        new Brarato.Core.Chain.Seq<BlockPos>(MarketHall.BoxSides.Select(s => Market.ToWorld(s.Item1, 0, s.Item2)).ToList());

    /// <summary>The claim-court's stand, facing the market's gate.</summary>
    public (BlockPos Spot, float Yaw) CourtStand
    {
        get
        {
            var (cx, cz) = MarketHall.CourtStand;
            return (Market.ToWorld(cx, 0, cz), Market.YawTowardsGate);
        }
    }

    /// <summary>
    /// A column of the market grounds. <paramref name="margin"/> stands the ground
    /// further out than the paved square.
    /// </summary>
    public bool InMarketGrounds(int x, int z, int margin = 0)
    {
        var plan = _market.Value;
        var (rx0, rz0, rx1, rz1) = plan.Reach;
        // The box test rejects far columns before the costlier Outside distance is taken.
        if (x < rx0 - margin + BedSortTo || x > rx1 + margin - BedSortTo
            || z < rz0 - margin + BedSortTo || z > rz1 + margin - BedSortTo) return false;
        return plan.Site.Outside(x, z) <= margin;
    }

    private MarketStallPlace PlaceStall(MarketStallPlan stall)
    {
        var site = Market;
        var footprint = stall.Counter.Select(c => site.ToWorld(c.Item1, 0, c.Item2)).ToList();
        var (fdx, fdz) = site.Turn(stall.Front.Item1, stall.Front.Item2);
        return new MarketStallPlace(
            footprint,
            new Brarato.Core.Chain.Seq<BlockPos>(footprint.Select(c => c.Offset(fdx, 0, fdz)).ToList()));
    }

    private MarketPlan PlanMarket()
    {
        var hall = new MarketHall(_blocks);
        var (spawnX, spawnZ) = SpawnBase; // the square stands on this, so what surrounds it follows
        MarketSite? chosen = null;
        int chosenCleared = int.MaxValue, chosenSpread = int.MaxValue, chosenMedian = 0;

        // Turn 2 is tried first. A later turn replaces it only with strictly fewer cleared
        // samples, or equal cleared and strictly smaller spread, so ties keep the earlier turn.
        foreach (var turn in new[] { 2, 0, 1, 3 })
        {
            var probe = new MarketSite(0, 0, 0, turn);
            // This is where local (68, 136) lands for this turn at the origin. Shifting by it puts
            // that local point on the spawn column whatever the turn.
            var (blX, blZ) = probe.ToWorld(68, 136);
            var site = new MarketSite(spawnX - blX, 0, spawnZ - blZ, turn);

            int cleared = 0;
            var seen = new List<int>();

            // 17 by 14 samples, one every 8 blocks across the 136 by 112 square.
            for (int lz = 0; lz < 112; lz += 8)
                for (int lx = 0; lx < 136; lx += 8)
                {
                    var (wx, wz) = site.ToWorld(lx, lz);
                    var (top, _, water) = NaturalGround(wx, wz);
                    if (water || top <= 0) { cleared++; continue; } // lake, river or a hole in the world: nothing to stand on
                    seen.Add(top);
                }

            seen.Sort();
            // With 238 samples the 95% index is 226. Spread is int.MaxValue when every sample was
            // cleared.
            int spread = seen.Count == 0 ? int.MaxValue : seen[(int)(seen.Count * 0.95)] - seen[(int)(seen.Count * HighPines)];
            int median = seen.Count == 0 ? 0 : seen[seen.Count / 2];

            // The first turn always wins, since cleared is at most 238, so chosen is set by the
            // loop's end.
            if (cleared < chosenCleared || (cleared == chosenCleared && spread < chosenSpread))
            { chosen = site; chosenCleared = cleared; chosenSpread = spread; chosenMedian = median; }
        }

        // The floor of 2 gives even an all-water site a plaza, and the site stands one above it.
        int plaza = Math.Max(chosenMedian, 2);
        var placed = chosen!.Value;
        placed = placed with { Y = plaza + 1 };

        var boxColumns = new[] { (0, 0), (1, 0), (0, 1), (1, 1) }
            .Select(c => placed.ToWorld(MarketHall.BoxCorner.Item1 + c.Item1, MarketHall.BoxCorner.Item2 + c.Item2))
            .ToList();
        // The turn can change which local corner is lowest in world numbers, so the footprint
        // corner is the minimum over all four columns.
        var boxFootprint = (boxColumns.Min(c => c.Item1), boxColumns.Min(c => c.Item2));

        return new MarketPlan(hall, placed, plaza, placed.Bounds(BedSortTo), boxFootprint);
    }

    /// <summary>
    /// The spawn column: the nearest standable spot to the nominal base, walking
    /// outward in rings on a deterministic sweep, so every boot finds the same point.
    /// </summary>
    private (int X, int Z) FindSpawnBase()
    {
        for (int radius = 0; radius < 4000; radius += 2)
        {
            // Radius 0 has one point, then each ring has 2 × radius points: radius 10 gives 20
            // points about 3 blocks apart. Neighbouring points may round to the same column.
            int ringCount = Math.Max(1, radius * 2);
            for (int i = 0; i < ringCount; i++)
            {
                double a = i * 2 * Math.PI / ringCount;
                int x = (int)Math.Round(radius * Math.Cos(a)), z = (int)Math.Round(radius * Math.Sin(a));
                int height = NaturalGround(x, z).Item1;
                if (height < 2) continue; // lake, river or out at the margin
                var column = ColumnAt(x, z, true);
                var chasms = ChasmsNear(x, z, x, z);
                var cache = new Dictionary<(int, int, int), (double, double, double)>();
                // Five clear blocks above the ground and a solid one at it. The cache is shared by
                // these six checks for this column only.
                if (Enumerable.Range(1, 5).All(dy => SpawnHeadroom(x, z, height, dy, column, chasms, cache))
                    && _blocks.IsSolid(SpawnBlock(x, z, height, column, chasms, cache)))
                    return (x, z);
            }
        }
        // Reached only after every ring out to radius 3998 fails.
        return (0, 0); // nothing standable anywhere near: the nominal base
    }

    /// <summary>
    /// The top of a special area's levelled floor, if the land is one: the plaza
    /// square and its sort inside the market grounds, a deposit box's ground, or a
    /// waystone's ground.
    /// </summary>
    private int? LevelledHeight(int x, int z) =>
        MarketHeight(x, z) is { } market ? market
        : BoxOver(x, z) is { } box ? NaturalGround(box.X, box.Z).Item1
        : WaystoneNear(x, z) is { } waystone ? waystone.Ground
        : null;

    private int? MarketHeight(int x, int z)
    {
        var plan = _market.Value;
        var (rx0, rz0, rx1, rz1) = plan.Reach;
        if (x < rx0 || x > rx1 || z < rz0 || z > rz1) return null;
        int outside = plan.Site.Outside(x, z);
        if (outside == 0) return plan.Plaza;          // the paved square itself
        if (outside > BedSortTo) return null;         // past the soft sort by the market's side
        int terrain = NaturalGround(x, z).Item1;
        // Dividing by BedSortTo + 1 keeps t below 1 at the last sorted column, so the blend never
        // quite meets the terrain. Plaza 64, terrain 70 and t 0.5 give 67.
        double t = SmoothStep(0, 1, outside / (BedSortTo + 1.0));
        return (int)Math.Round(plan.Plaza + (terrain - plan.Plaza) * t);
    }

    private (int X, int Z)? BoxOver(int x, int z)
    {
        var (gx, gz) = DepositBoxGrid(x, z);
        // A column more than 402 from its cell's nominal spot can't be under that cell's box.
        if (Math.Abs(x - gx * DepositBoxSpacing) > 402 || Math.Abs(z - gz * DepositBoxSpacing) > 402) return null;
        var (bx, bz) = DepositBoxAt(gx, gz);
        // A box covers the 2 by 2 columns from its anchor at (bx, bz) upward in x and z.
        return x - bx is >= 0 and < 2 && z - bz is >= 0 and < 2 ? (bx, bz) : null;
    }

    /// <summary>
    /// Whether a column near the market is kept clear: everything within 15 blocks
    /// of the square, and the hall's footprint and canopy beyond that.
    /// </summary>
    private bool MarketKeptClear(int x, int z)
    {
        var plan = _market.Value;
        var (rx0, rz0, rx1, rz1) = plan.Reach;
        if (x < rx0 - 40 || x > rx1 + 40 || z < rz0 - 40 || z > rz1 + 40) return false;
        if (plan.Site.Outside(x, z) <= 15) return true;
        var (lx, lz) = plan.Site.ToLocal(x, z);
        // The spawn column, local (68, 136), lies inside this rectangle.
        return lx >= 28 && lx < 108 && lz >= 112 && lz < 152; // the hall's footprint and canopy
    }

    /// <summary>
    /// Whether a banyan standing here would reach over ground that is kept clear,
    /// sampled every 4 blocks out to its reach.
    /// </summary>
    private bool BanyanKeptClear(int x, int z)
    {
        for (int dz = -BanyanReach; dz <= BanyanReach; dz += 4)
            for (int dx = -BanyanReach; dx <= BanyanReach; dx += 4)
                if (KeptClear(x + dx, z + dz)) return true;
        return false;
    }

    /// <summary>
    /// What is built on a column: a deposit box, a waystone, or the market hall.
    /// </summary>
    private ushort[] BuildingAt(int x, int z)
    {
        // Boxes are tested before waystones and the hall, so a box column takes precedence over
        // both.
        if (BoxOver(x, z) is { } bl)
            return x == bl.X && z == bl.Z ? _boxAnchorColumn : _boxCasingColumn;
        if (WaystoneNear(x, z) is { } w) return WaystoneColumn(w, x, z);
        var plan = _market.Value;
        var (mx, mz) = plan.Site.ToLocal(x, z);
        return plan.Hall.ColumnAt(mx, mz);
    }

    private bool BoxFits(int x, int z, bool level)
    {
        var site = NaturalGround(x, z);
        // Unlevelled, only the site itself must land. Levelled, every column from -1 to +2 around
        // the 2 by 2 box must land within one block of the site.
        if (!Lands(site) || !level) return Lands(site);
        for (int dz = -1; dz <= 2; dz++)
            for (int dx = -1; dx <= 2; dx++)
            {
                var ground = NaturalGround(x + dx, z + dz);
                if (!Lands(ground) || Math.Abs(ground.Item1 - site.Item1) > 1) return false;
            }
        return true;
    }

    /// <summary>
    /// How white each point of a course's water runs, from 0 to 1: steep falls, sharp
    /// changes of slope and the approach to a lip, smoothed along the course.  Computed
    /// once per course.
    /// </summary>
    public float[] DrawnWhite(WaterCourse course) => _drawnWhite.GetOrAdd(course, a =>
    {
        var points = a.Points;
        int count = points.Count;
        var white = new float[count];
        for (int i = 1; i < count; i++)
        {
            // Point 0 and lake points get whiteness only from the lip ramp and the smoothing
            // below.
            if (points[i].Lake >= 0) continue;
            float fall = FallOver(points, i, 6);
            int drop = 0;
            // The step just after a lip is left out here; lips get their own ramp below.
            for (int k = Math.Max(1, i - 3); k <= Math.Min(count - 1, i + 3); k++)
                if (!points[k - 1].Lip && points[k].Lake < 0)
                    drop = Math.Max(drop, points[k - 1].Water - points[k].Water);
            // This is the drop beyond what the local fall accounts for, with at least 1 expected.
            // Fall 2.3 expects ceil(2.25) = 3, so a drop of 5 gives step 2 and white 1.2, clamped
            // to 1.
            int step = drop - Math.Max(1, (int)Math.Ceiling((double)(fall - 0.05f)));
            // A short span falling faster than the long span marks a sharp change of slope.
            float bend = FallOver(points, i, 2) - FallOver(points, i, 12);
            white[i] = Math.Clamp(Math.Max(Math.Max(step * 0.6f, (bend - 0.25f) / 0.4f), (fall - 0.7f) / 0.6f * 0.5f), 0f, 1f);
        }

        // Up to 12 points upstream of a lip ramp down from 0.7, so six points back gets 0.35. The
        // ramp can reach lake points.
        foreach (int lip in a.Lips)
            for (int p = 0; p <= 12 && lip - p >= 0; p++)
                white[lip - p] = Math.Max(white[lip - p], 0.7f * (1f - p / 12f));

        var smoothed = new float[count];
        for (int i = 0; i < count; i++)
        {
            float sum = 0f;
            int taken = 0;
            for (int k = Math.Max(0, i - 2); k <= Math.Min(count - 1, i + 2); k++)
            {
                sum += white[k];
                taken++;
            }
            // This is a five-point mean, but never below 80% of the raw value, so a lone 1.0 still
            // shows 0.8.
            smoothed[i] = Math.Max(white[i] * 0.8f, sum / taken);
        }
        return smoothed;
    });

    /// <summary>
    /// The course points inside a box, for drawing rivers far out: every
    /// <paramref name="every"/>th point plus the ends, lips and lake mouths.  Only the
    /// world with the checked seed has courses to show, and only near its spring.
    /// </summary>
    public FarRiverPoint[] RiverPoints(int minX, int minZ, int maxX, int maxZ, int every)
    {
        var (springX, springZ) = WaterLookSpring;
        if (Seed != WaterLookSeed
            || maxX < springX - WaterLookReach || minX > springX + WaterLookReach
            || maxZ < springZ - WaterLookReach || minZ > springZ + WaterLookReach)
            return Array.Empty<FarRiverPoint>();

        var result = new List<FarRiverPoint>();
        var courses = WaterCourses;
        for (int c = 0; c < courses.Count; c++)
        {
            var course = courses[c];
            var (bx0, bz0, bx1, bz1) = course.Bounds;
            if (maxX < bx0 || minX > bx1 || maxZ < bz0 || minZ > bz1) continue;

            var points = course.Points;
            var levels = DrawnLevels(course);
            var white = DrawnWhite(course);
            for (int n = 0; n < points.Count; n++)
            {
                var point = points[n];
                if (point.X < minX || point.X > maxX || point.Z < minZ || point.Z > maxZ) continue;

                bool outlet = point.Lake >= 0 && n + 1 < points.Count && points[n + 1].Lake < 0;
                bool inlet = point.Lake >= 0 && n > 0 && points[n - 1].Lake < 0;
                if (point.Lake >= 0 && !outlet && !inlet) continue; // the lake's own points stay out

                // The first and last point tests come first, so points[n - 1] and points[n + 1]
                // are read only in range.
                bool key = n == 0 || n == points.Count - 1 || point.Lip || points[n - 1].Lip || outlet || inlet
                           || points[n + 1].Lake >= 0 || points[n - 1].Lake >= 0;
                if (n % every != 0 && !key) continue;

                // Whiteness is quantised to steps of 1/255.
                result.Add(new FarRiverPoint(c, n, point.X, point.Z, point.Half, levels[n],
                    point.Lip || (inlet && !outlet) || n == points.Count - 1,
                    point.Lip, point.Lake >= 0,
                    MathF.Round(Math.Clamp(white[n], 0f, 1f) * 255f) / 255f));
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// Each course's drawn water levels: one above each point's water, each river
    /// reach drawn between its breaks, and never climbing back up except past a lip.
    /// Computed once per course.
    /// </summary>
    public float[] DrawnLevels(WaterCourse course) => _drawnLevels.GetOrAdd(course, a =>
    {
        var points = a.Points;
        var levels = new float[points.Count];
        int start = 0;
        for (int i = 0; i < points.Count; i++)
        {
            levels[i] = points[i].Water + 1;
            // A reach ends at the last point, at a lip, or where the course passes between lake
            // and river.
            if (i == points.Count - 1 || points[i].Lip || (points[i].Lake < 0) != (points[i + 1].Lake < 0))
            {
                // Lake stretches keep water + 1 as set above.
                if (points[i].Lake < 0) DrawReach(points, levels, start, i);
                start = i + 1;
            }
        }

        // This pass runs after DrawReach, so it can lower what a reach drew. Only the point after
        // a lip may rise.
        for (int i = 1; i < points.Count; i++) // a natural drop never climbs back up
            if (!points[i - 1].Lip && levels[i] > levels[i - 1]) levels[i] = levels[i - 1];
        return levels;
    });

    /// <summary>
    /// What flows where: a course's own flow where one answers, otherwise the flow
    /// along the old river line where it holds water, otherwise none.
    /// </summary>
    public RiverFlow? CurrentAt(int x, int z) =>
        CourseFlow(x, z) ?? (OldRiverTopAt(x, z) is not null ? FlowAlong(x, z) : null);

    /// <summary>
    /// The flow along the old river line: the slope of the water top sampled every 8
    /// blocks each way along the line, flowing from the higher end to the lower, with
    /// a token slope on a flat reach so a direction always answers.
    /// </summary>
    private RiverFlow FlowAlong(int x, int z)
    {
        double nx = (RiverNoise(x + 1, z) - RiverNoise(x - 1, z)) / 2, nz = (RiverNoise(x, z + 1) - RiverNoise(x, z - 1)) / 2;
        double len = Math.Sqrt(nx * nx + nz * nz);
        // Turning the noise gradient a quarter turn gives the direction along the line. Where the
        // gradient vanishes, +x stands in.
        double ax = len < 1e-12 ? 1 : -nz / len, az = len < 1e-12 ? 0 : nx / len; // a unit tangent along the line
        double dot = 0, wsq = 0;
        for (int k = -4; k <= 4; k++)
        {
            int d = k * 8;
            dot += d * WaterTopOf((int)Math.Round(x + d * ax), (int)Math.Round(z + d * az));
            wsq += d * (double)d;
        }
        // This is a least-squares slope over nine samples from -32 to 32. The weight sum is 64 ×
        // 60 = 3840.
        double grad = dot / wsq;
        if (grad == 0) // a flat reach carries no flow, but a sign must always answer somewhere on it
        {
            int dy = WaterTopOf((int)Math.Round(x + 128 * ax), (int)Math.Round(z + 128 * az)) - WaterTopOf((int)Math.Round(x - 128 * ax), (int)Math.Round(z - 128 * az));
            // If the ends 128 out match as well, grad stays 0 and the flow runs along the
            // tangent's own direction.
            grad = Math.Sign(dy) * 1e-9;
        }

        // A positive grad means the water rises along the tangent, so flow goes against it.
        int side = grad > 0 ? -1 : 1; // along the slope from the higher end to the lower
        // Speed never drops below 0.5, even on a flat reach, and caps at 3.
        double speed = Math.Clamp(0.5 + CurrentPerFall * Math.Abs(grad), 0.5, 3);
        return new(side * ax * speed, side * az * speed);
    }

    /// <summary>The water top of a river column: a course's ground top, or the old river line's.</summary>
    public int? RiverTopAt(int x, int z) =>
        CourseFlow(x, z) is not null ? Ground(x, z).Item2 : OldRiverTopAt(x, z);

    private int? OldRiverTopAt(int x, int z)
    {
        if (Math.Abs(RiverNoise(x, z)) >= RiverWidth) return null;
        var (_, top, water) = Ground(x, z);
        // Inside the noise band, the column still needs Ground to report water above 0.
        if (!water || top <= 0) return null;
        return top;
    }

    private int WaterTopOf(int x, int z) => Math.Max(0, BankedWaterTop(x, z, RawHeight(x, z)));

    // One below the lowest of the raw ground here and three blocks out each way.
    private int BankedWaterTop(int x, int z, int raw) =>
        Math.Min(raw, Math.Min(Math.Min(RawHeight(x + 3, z), RawHeight(x - 3, z)), Math.Min(RawHeight(x, z + 3), RawHeight(x, z - 3)))) - 1;

    private double RiverNoise(int x, int z) => _river.Fractal(x / 900.0, z / 900.0, octaves: 2);

    private void InitShowcases()
    {
        _torch = Id("torch");
        _foundersTimber = Id("founders_timber");
        _foundersGate = Id("founders_gate");
        _hoistPlaque = Id("hoist_plaque");
        _conveyorPlaque = Id("conveyor_plaque");
        // Every part kind gets its block up front.
        _partBlocks = Enum.GetValues<PartKind>()
            .Where(k => k != PartKind.None)
            .ToDictionary(k => k, k => Id(MechanismParts.BlockKey(k)));
        _showcases = new(PlanShowcases, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public HoistShowcase HoistShowcase => _showcases.Value.Hoist;
    public ConveyorShowcase ConveyorShowcase => _showcases.Value.Conveyor;

    /// <summary>
    /// Whether a column is on the showcase strip's own footprint, or within
    /// <paramref name="margin"/> columns of it.
    /// </summary>
    public bool InShowcases(int x, int z, int margin = 0)
    {
        var plan = _showcases.Value;
        // Bounds is checked first, with the same margin, to skip the walk over every area.
        if (plan.Bounds is not { } b || !b.Holds(x, z, margin)) return false;
        foreach (var area in plan.Footprint)
            if (area.Holds(x, z, margin)) return true;
        return false;
    }

    /// <summary>Whether a column is part of the hoist's gate work.</summary>
    public bool InHoistGate(int x, int z)
    {
        var plan = _showcases.Value;
        return plan.Bounds is { } b && b.Holds(x, z, 0) && plan.Hoist is { } hoist
            && hoist.GateWork.Any(a => a.Holds(x, z, 0));
    }

    /// <summary>The showcase piece at a column, if it holds one.</summary>
    private SquarePiece? ShowcaseColumn(int x, int z)
    {
        var plan = _showcases.Value;
        return plan.Bounds is { } b && b.Holds(x, z, 0)
               && plan.Pieces.TryGetValue((x, z), out var piece) ? piece : null;
    }
}
