/*
 * Shapes terrain blocks with caves, chasms and camps, and traces one water course downhill from a
 * spring. The course records the lakes it fills and the cirque bowls that later reshape the ground
 * around it. Cave settles each block below a column's surface: chasms first, then hollows, which
 * may become camp stones, caches or glowcaps, and finally crust on the solid block just under a
 * hollow. Trace walks downhill with Lower and floods basins with Flood when stuck, and it may cut
 * one bowl through Bench and Bowl. While a trace runs, its bowls sit in _tracingBowls, so
 * CirqueWall and CirqueRoughness read those bowls instead of the lazily built WaterCourses.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Brarato.Core.World;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// <summary>
    /// True only for the seed that owns a course, and only inside a square of half-width
    /// WaterLookReach around the spring. This lets wall and roughness queries elsewhere avoid
    /// forcing WaterCourses to be built.
    /// </summary>
    private bool CoursesMayReach(int x, int z) => Seed == WaterLookSeed && Math.Abs(x - WaterLookSpring.X) < WaterLookReach && Math.Abs(z - WaterLookSpring.Z) < WaterLookReach;
    private ushort Cave(ushort block, int x, int y, int z, in Column column, List<Chasm> chasms, Dictionary<(int, int, int), (double, double, double)>? cache)
    {
        // Air, liquids, anything more than one block above the surface, and anything above the
        // surface of a column with a building are returned unchanged.
        if (block == _air || _blocks[block].IsLiquid || y > column.Height + 1 || (column.Building is not null && y > column.Height)) return block;
        // A chasm clears the block before caves or camps are considered.
        foreach (var steep in chasms) if (InChasm(steep, x, y, z, column.Height + 1)) return _air;
        if (Hollow(x, y, z, column, cache)) {
            // Hollows above CavernTop are plain air, so camp blocks and glowcaps appear only at or
            // below it.
            if (y > CavernTop) return _air;
            // A floor cell is a hollow whose cell below is solid, so caches and glowcaps always
            // rest on ground.
            var floor = !Hollow(x, y - 1, z, column, cache);
            if (CampAt(x, z) is { } camp) {
                if (camp.Stone) return Id("inscribed_stone");
                if (camp.Cache && floor) return Id("hoard_cache");
            }
            // About one floor cell in thirty gets a glowcap. Mixing y into x gives stacked floors
            // in the same column separate rolls.
            return floor && Roll(x ^ (y * 7919), z, 3395182853ul) < 0.033333333333333333d ? Id("glowcap") : _air;
        }
        // Any failing test keeps the block. Crust replaces a solid block only when the cell above
        // is hollow, the column has cave strength, y lies between TunnelBottom and four below the
        // surface, the column is Dry, and a one-in-four roll passes.
        return column.CaveStrength <= 0 || y <= TunnelBottom || y >= column.Height - 4 || !_blocks[block].IsSolid ||
                Roll(x ^ (y * 4421), z, 3397304613ul) >= 0.25d || !Hollow(x, y + 1, z, column, cache) || !Dry(x, z) ? block : _caveCrust;
    }
    // The camp placed in one cell of the broad grid, or null where the cell draws none or its reach touches the free zone.
    private (int X, int Z)? CampIn(int cellX, int cellZ)
    {
        // Each cell hashes its own coordinates with the seed, so cells are decided independently
        // and repeatably.
        var s = Seed ^ (uint)cellX * 10285213230658275043ul ^ (uint)cellZ * 6384245875588680899ul ^ 1779056357ul;
        // The top 53 bits divided by 2^53 give a uniform value in [0, 1), and TundraBelowRain acts
        // as the chance that a cell holds a camp.
        if ((SplitMix64.Next(ref s) >> 11) / 9007199254740992.0 >= TundraBelowRain) return null;
        // The camp sits 50 to 249 blocks in from the cell's corner on each axis. For example,
        // cellX = 2 gives x = 2 * CampCell + 50 through 2 * CampCell + 249.
        var x = cellX * CampCell + 50 + (int)(SplitMix64.Next(ref s) % 200);
        var z = cellZ * CampCell + 50 + (int)(SplitMix64.Next(ref s) % 200);
        // Only the two opposite corners of the square of half-width BankReach are tested; if
        // either lies in the free zone, the camp is dropped.
        return !WorldLayout.IsInFreeZone(new BlockPos(x - BankReach, 0, z - BankReach)) && !WorldLayout.IsInFreeZone(new BlockPos(x + BankReach, 0, z + BankReach))
            ? (x, z)
            : null;
    }
    // The camp around a column: its inscribed stones and its one cache at the centre.
    private (bool Stone, bool Cache)? CampAt(int x, int z)
    {
        // Flooring keeps negative coordinates in the correct cell. Only the column's own cell is
        // consulted.
        if (CampIn((int)Math.Floor(x / BroadScale), (int)Math.Floor(z / BroadScale)) is not { } camp) return null;
        var dx = x - camp.X; var dz = z - camp.Z;
        // A camp reaches 14 blocks from its centre, measured as a disc.
        if (dx * dx + dz * dz > 14 * 14) return null;
        // Stones lie on a 5-block lattice around the centre, and 60% of lattice points are kept.
        // C#'s remainder gives -10 % 5 == 0, so offsets such as (5, -10) qualify. The centre
        // itself holds only the cache.
        return (dx % 5 == 0 && dz % 5 == 0 && (dx | dz) != 0 && Roll(x, z, 9507236ul) < 0.6, dx == 0 && dz == 0);
    }
    /// <summary>
    /// Searches the 3×3 block of cells around the point and keeps camps within CampCell on both
    /// axes. It picks the smallest larger-axis distance; ties keep the first camp found, because
    /// the comparison is strict.
    /// </summary>
    public (int X, int Z)? NearestCamp(int x, int z)
    {
        (int X, int Z)? near = null;
        for (var ddx = -1; ddx <= 1; ddx++)
            for (var ddz = -1; ddz <= 1; ddz++)
                if (CampIn((int)Math.Floor(x / BroadScale) + ddx, (int)Math.Floor(z / BroadScale) + ddz) is { } camp && Math.Abs(camp.X - x) < CampCell
                    && Math.Abs(camp.Z - z) < CampCell && (near is not {} nearCamp || Math.Max(Math.Abs(camp.X - x), Math.Abs(camp.Z - z)) < Math.Max(Math.Abs(nearCamp.X - x), Math.Abs(nearCamp.Z - z))))
                    near = (camp.X, camp.Z);
        return near;
    }
    // The nearest chasm within reach, or null.
    public (int X, int Z)? NearestChasm(int x, int z)
        => ChasmsNear(x - WaterLookReach, z - WaterLookReach, x + WaterLookReach, z + WaterLookReach)
            .OrderBy(c => (long)(c.X - x) * (c.X - x) + (long)(c.Z - z) * (c.Z - z))
            .FirstOrDefault() is var chasm && chasm != default(Chasm) ? (chasm.X, chasm.Z) : null;
    public IReadOnlyList<WaterCourse> WaterCourses
    {
        get
        {
            // CompareExchange installs a single Lazy even when readers race, and the Lazy then
            // runs TraceAll once, so the course array is shared by all callers.
            if (_waterCourses is null) Interlocked.CompareExchange(ref _waterCourses, new Lazy<WaterCourse[]>(TraceAll), null);
            return _waterCourses.Value;
        }
    }
    public (int Surface, int Water) WaterAt(int x, int z)
    {
        // The water level is never reported below the surface; the third value from Ground is not
        // used.
        var (top, water, _) = Ground(x, z);
        return (top, Math.Max(top, water));
    }
    /// <summary>
    /// Seeds other than WaterLookSeed have no courses at all.
    /// </summary>
    private WaterCourse[] TraceAll() => Seed == WaterLookSeed ? [Trace(WaterLookSpring.X, WaterLookSpring.Z, cirque: true)] : [];
    public WaterCourse Trace(int x, int z, bool cirque)
    {
        var bowls = new List<CourseBowl>();
        // The previous bowls list is saved and restored in finally, so a nested or throwing trace
        // leaves the outer value in place.
        var outer = _tracingBowls.Value;
        _tracingBowls.Value = bowls;
        try {
            return TraceWith(x, z, cirque, bowls);
        } finally {
            _tracingBowls.Value = outer;
        }
    }
    private WaterCourse TraceWith(int x, int z, bool cirque, List<CourseBowl> bowls)
    {
        var lakes = new List<CourseLake>();
        var filled = new Dictionary<(int, int), int>();
        // Bare reads ground with the bowls carved. Wet also applies the levels of filled lake
        // cells, so flooded basins read as flat water.
        int Bare(int gx, int gz) => CourseGround(bowls, gx, gz);
        int Wet(int gx, int gz) => FloodedGround(filled, bowls, gx, gz);
        var path = new List<(double, double)> { (x, z) };
        double px = x, pz = z;
        double dx = 0d, dz = 0d;
        var here = Bare(x, z);
        var toSea = false;
        // The walk ends at the step limit, on reaching ground at or below zero (the sea), or when
        // Flood finds no outlet.
        for (var step = 0; step < MostTraceSteps; step++) {
            if (here <= 0) {
                toSea = true;
                break;
            }
            // At most one bowl is cut. That needs cirque mode, ground below 3600, enough height
            // above CirqueAbove after Headwall, and a known heading, which rules out the first
            // step.
            if (cirque && bowls.Count == 0 && here < 3600 && here - Headwall > CirqueAbove && (dx != 0d || dz != 0d) && Bench(path, px, pz, dx, dz, Bare)) {
                var bowl = Bowl(px, pz, dx, dz, here);
                bowls.Add(bowl);
                (px, pz) = (bowl.LipX + bowl.Ux * 8, bowl.LipZ + bowl.Uz * 8);
                path.Add((bowl.LipX, bowl.LipZ));
                path.Add((px, pz));
                (dx, dz) = (bowl.Ux, bowl.Uz);
                here = Bare((int)Math.Round(px), (int)Math.Round(pz));
            } else {
                here = Wet((int)Math.Round(px), (int)Math.Round(pz));
                // The heading becomes the unit vector toward the chosen lower point.
                if (Lower(px, pz, dx, dz, here, Wet) is { } next) {
                    var (nx, nz, nh) = next;
                    var run = Math.Sqrt((nx - px) * (nx - px) + (nz - pz) * (nz - pz));
                    (dx, dz) = ((nx - px) / run, (nz - pz) / run);
                    (px, pz, here) = (nx, nz, nh);
                    path.Add((px, pz));
                } else {
                    if (Flood(px, pz, Wet, Bare) is not { } flood) break;
                    var (lake, spill, (ox, oz), cells, level) = flood;
                    if (lake is not null) {
                        var holds = cells.ToHashSet();
                        // Earlier lakes with any cell inside the new flood are discarded, because
                        // the new lake swallows them.
                        lakes.RemoveAll(before => Enumerable.Range(0, before.Width * before.Depth)
                            .Any(i => before.Cells[i] && holds.Contains((before.MinCellX + i % before.Width, before.MinCellZ + i / before.Width))));
                        lakes.Add(lake);
                    }
                    // Recording each cell's level makes later Wet reads see the water surface.
                    foreach (var cell in cells) filled[cell] = level;
                    path.AddRange(spill);
                    var (lx, lz) = path[^1];
                    var gap = Math.Sqrt((ox - lx) * (ox - lx) + (oz - lz) * (oz - lz));
                    // The heading points from the last spill point to the outlet; it is skipped
                    // when they coincide, which avoids dividing by zero.
                    if (gap > 1e-06) (dx, dz) = ((ox - lx) / gap, (oz - lz) / gap);
                    path.Add((ox, oz));
                    (px, pz) = (ox, oz);
                    here = Wet((int)Math.Round(px), (int)Math.Round(pz));
                }
            }
        }
        return Course(path, lakes, bowls, toSea, Bare);
    }
    /// <summary>
    /// The method looks back for the newest path point at least 60 blocks away (3600 squared). That
    /// point must stand at least MaxTrunk above here, and the ground 2 * BowlAlong ahead must drop
    /// less than 70. With no such point, the answer is false.
    /// </summary>
    private static bool Bench(List<(double, double)> path, double x, double z, double wx, double wz, Func<int, int, int> h)
    {
        var here = h((int)Math.Round(x), (int)Math.Round(z));
        (double, double)? back = null;
        for (var i = path.Count - 1; i >= 0; i--) {
            if ((path[i].Item1 - x) * (path[i].Item1 - x) + (path[i].Item2 - z) * (path[i].Item2 - z) >= 3600d) {
                back = path[i];
                break;
            }
        }
        if (back is not { } behind || h((int)Math.Round(behind.Item1), (int)Math.Round(behind.Item2)) - here < MaxTrunk) return false;
        return here - h((int)Math.Round(x + wx * 2d * BowlAlong), (int)Math.Round(z + wz * 2d * BowlAlong)) < 70;
    }
    private static CourseBowl Bowl(double x, double z, double wx, double wz, int ground)
    {
        // The heading snaps to its dominant axis, and a tie goes to x.
        var (ux, uz) = Math.Abs(wx) >= Math.Abs(wz) ? (Math.Sign(wx), 0) : (0, Math.Sign(wz));
        var (lipX, lipZ) = (Math.Floor(x) + 0.5, Math.Floor(z) + 0.5);
        // The centre lies BowlAlong ahead of the lip, centred on the lip block, and the floor sits
        // Headwall below the ground.
        return new CourseBowl(lipX + ux * BowlAlong, lipZ + uz * BowlAlong, ux, uz, BowlAlong, BowlAcross, ground - Headwall, TarnDepth, lipX, lipZ);
    }
    private (double Side, double Skate, double Bearing) BowlPlace(CourseBowl bowl, int x, int z)
    {
        var lip = LipSheer(bowl, x, z, 9d, 12d, true);
        var (fx, fz) = WallWander(x, z, 1d - lip);
        var ox = fx + 0.5 - bowl.Cx;
        // This rotates the offset into the bowl's frame, with ax along its axis and az across it.
        var (ax, az) = (ox * bowl.Ux + (fz + 0.5 - bowl.Cz) * bowl.Uz, -ox * bowl.Uz + (fz + 0.5 - bowl.Cz) * bowl.Ux);
        var bearing = Math.Atan2(az, ax);
        // Bearing ±π points back toward the lip. Noise fades to zero there, so the outline stays
        // smooth near the lip.
        var trees = SmoothStep(5d / 100, 0.5d, Math.PI - Math.Abs(bearing));
        var (cx, sn) = (Math.Cos(bearing), Math.Sin(bearing));
        var skate = 1d + trees * (0.10d * _river.Sample(cx * 1.7 + 40.3, sn * 1.7 - 12.9) + 0.04d * _river.Sample(cx * 5.1 - 7.7, sn * 5.1 + 3.1) + 0.035d * _river.Sample(cx * 16.3 + 11.9, sn * 16.3 - 27.4));
        // The first value is an elliptical distance scaled by noise, where 1 marks the outer edge.
        // The second shrinks by up to 0.11 as LipSheer approaches 1.
        return (Math.Sqrt(ax / bowl.Along * (ax / bowl.Along) + az / bowl.Across * (az / bowl.Across)) / skate, 1d - 0.11d * (1d - lip), bearing);
    }
    private (int Wall, bool Bench)? CirqueWall(int x, int z)
    {
        // During a trace, only the bowls being built count. Otherwise the tallest wall across all
        // courses wins.
        if (_tracingBowls.Value is { } bowls) return CirqueWall(bowls, x, z);
        if (!CoursesMayReach(x, z)) return null;
        (int Wall, bool Bench)? best = null;
        foreach (var course in WaterCourses)
            if (CirqueWall(course.Bowls, x, z) is { } wall && wall.Wall > (best?.Wall ?? 0)) best = wall;
        return best;
    }
    private (int Wall, bool Bench)? CirqueWall(IReadOnlyList<CourseBowl> bowls, int x, int z)
    {
        (int Wall, bool Bench)? best = null;
        foreach (var bowl in bowls) {
            var (west, north, eastern, southern) = bowl.Bounds;
            if (x < west || x > eastern || z < north || z > southern) continue;
            var (side, skate, _) = BowlPlace(bowl, x, z);
            var height = RawHeight(x, z) - bowl.Floor;
            if (side >= 1 || height <= 0) continue;   // outside, or nothing rising
            // Inside the skate the whole rise above the floor is wall. Between skate and 1, the
            // rise is scaled by the shelf profile. For example, side 0.95 with skate 0.89 gives up
            // = 0.06 / 0.11 ≈ 0.55.
            var shelf = side < skate ? (height, false) : ((int)(height * CirqueShelves((side - skate) / (1 - skate), x, z)), true);
            if (shelf.Item1 > (best?.Wall ?? 0)) best = shelf;
        }
        return best;
    }
    private double CirqueShelves(double up, int x, int z)
    {
        // The noise terms shift the position fed to WallShelves, so shelf edges wander across the
        // face.
        var faces = 0.12d * _cliffFaces.Sample(x / 2.9 + 41.3, z / 2.9 - 7.7) + 0.09d * _cliffFaces.Sample(x / 6.3 - 19.1, z / 6.3 + 33.6);
        var run = 0.05d * Math.Sin(2 * Math.PI * (up * 8.3 + 1.2 * _cliffFaces.Sample(x / 47d + 5.9, z / 47d - 28.2))) * (0.4d + 0.6 * Math.Abs(_cliffFaces.Sample(x / 31d - 12.6, z / 31d + 3.4)));
        return WallShelves(up + faces + run, x, z);
    }
    private int Carved(IReadOnlyList<CourseBowl> bowls, int x, int z, int ground)
    {
        foreach (var bowl in bowls) {
            var (west, north, eastern, southern) = bowl.Bounds;
            if (x < west || x > eastern || z < north || z > southern) continue;
            var (d, topSkate, ang) = BowlPlace(bowl, x, z);
            if (d < topSkate) {
                var m = d / topSkate;                         // 0 at the lip, 1 at the outer reach
                // A plunge pool centred 7 blocks past the lip adds up to 9 blocks of depth, fading
                // to zero 16 blocks away.
                var ox = x + 0.5 - (bowl.LipX + bowl.Ux * 7);
                var oz = z + 0.5 - (bowl.LipZ + bowl.Uz * 7);
                var fromFall = Math.Sqrt(ox * ox + oz * oz);
                var plunge = 9d * Math.Max(0d, 1d - fromFall / 16d);
                // The depth scales with 1 − m², so it is full where m = 0 and nothing where m = 1;
                // m = 0.5 gives three quarters of Depth.
                var bed = bowl.Floor
                    - (int)Math.Round(bowl.Depth * (1d - m * m) * (0.75 + PeakEasing * _river.Sample(x / 23.0, z / 23.0)) + plunge);
                // A bank builds only toward the outer edge, at least 20 blocks from the pool,
                // where the raw ground already rises above the floor. Min keeps the carved result
                // from ever rising above the ground.
                var bank = SmoothStep(BanyansIn, 1d, m) * SmoothStep(20d, 34d, fromFall)
                    * SmoothStep(bowl.Floor + 4, bowl.Floor + 24, RawHeight(x, z)) * (5d + 3d * _river.Sample(x / 7d + 3.3, z / 7d - 9.1));
                var rim = bank > 0.01 ? bowl.Floor - 2 + (int)Math.Round(bank) : int.MinValue;
                ground = Math.Min(ground, Math.Max(bed, rim));
            } else {
                // Just past the edge, in a band BanyansIn wide, the ground is raised into a ridge;
                // Max means the ridge only adds.
                var side = d - 1d;
                if (side >= 0d && side < BanyansIn) {
                    var along = Math.Abs(ang) / Math.PI;
                    var raise = bowl.Floor + 1
                        + 2d * SmoothStep(0.06, 0.3, along) + 2d * SmoothStep(0.04, 0.14, along) * Math.Abs(_river.Sample(x / 9.0 - 31.1, z / 9.0 + 8.4));
                    var wane = Math.Max(0d, side - 0.1);
                    // The ridge starts sinking 0.1 past the edge, and it sinks faster the farther
                    // out it goes.
                    var ridge = raise - wane * bowl.Along * (0.38d + BanyansIn * wane);
                    ground = Math.Max(ground, (int)Math.Floor(ridge));
                }
            }
        }
        return ground;
    }
    /// <summary>
    /// This is the sideways distance from the line through the lip along the bowl's axis.
    /// </summary>
    private static double LipAside(CourseBowl bowl, int x, int z) => Math.Abs(-((x + 0.5 - bowl.LipX) * bowl.Uz - (z + 0.5 - bowl.LipZ) * bowl.Ux));
    private static double LipSheer(CourseBowl bowl, int x, int z, double from = 10d, double to = 18d, bool onBench = false)
    {
        var along = (x + 0.5 - bowl.LipX) * bowl.Ux + (z + 0.5 - bowl.LipZ) * bowl.Uz;
        // The weight fades in between 8 and 2 blocks behind the lip unless onBench is set, and it
        // fades out between 24 and 48 blocks ahead.
        return (1d - SmoothStep(from, to, LipAside(bowl, x, z))) * (onBench ? 1d : SmoothStep(-8d, -2d, along))
            * (1d - SmoothStep(24d, 48d, along));
    }
    private double CirqueRoughness(int x, int z)
    {
        var roughness = 1d;
        // Tracing skips this. Overlapping bowls multiply, so their smoothing compounds.
        if (_tracingBowls.Value is null && CoursesMayReach(x, z)) {
            foreach (var course in WaterCourses) {
                foreach (var bowl in course.Bowls) {
                    var (west, north, eastern, southern) = bowl.Bounds;
                    if (x >= west && x <= eastern && z >= north && z <= southern) roughness *= 1d - LipSheer(bowl, x, z, 9d, 12d);
                }
            }
        }
        return roughness;
    }
    private static (double X, double Z, int Ground)? Lower(double x, double z, double wx, double wz, int here, Func<int, int, int> h)
    {
        // Radii are tried from short to long, and the first radius that yields any lower point
        // wins.
        foreach (var reach in new[] { 8, 16, FallLineSpacing }) {
            (double X, double Z, int Ground, double Cost)? best = null;
            for (var i = 0; i < 24; i++) {
                var (sin, cos) = Math.SinCos(2 * Math.PI * i / 24d);
                // With no heading yet, every direction counts as straight ahead.
                var facing = wx == 0d && wz == 0d ? 1d : cos * wx + sin * wz;
                // Directions more than about 107° from the heading are never taken.
                if (facing < -0.3) continue;
                var (lx, lz) = (x + cos * reach, z + sin * reach);
                var ground = h((int)Math.Round(lx), (int)Math.Round(lz));
                if (ground >= here) continue;
                // The turn penalty grows with the angle and scales with reach over 8.
                var cost = ground + TurnCost * (1d - facing) * reach / 8d;
                // CrossesRise rejects jumps over ground higher than here.
                if ((best is null || cost < best.Value.Cost) && !CrossesRise(x, z, lx, lz, here, h)) best = (lx, lz, ground, cost);
            }
            if (best is { } found) return (found.X, found.Z, found.Ground);
        }
        // Null means nothing lower was found at any radius, and the caller then floods.
        return null;
    }
}
