using System.Collections.Concurrent;
using System.Globalization;

namespace Brarato.Core.World.Generation;

/// <summary>
/// Where the deposits of a world lie. Every cell of 512 blocks may hold finds of each
/// kind, as many as the kind's density at the cell's centre allows; a kind lies only in
/// the provinces it weighs and, with a free-zone margin, only far enough from the origin.
///
/// A find is a pod, lens, seam, vein, pipe or disseminated body, oriented by strike and
/// dip. Faults step a vein across its plane, ore shoots enrich it, and a vein may branch.
/// A halo of poorer rock can surround a find, and gas pockets may sit beside it.
/// </summary>
public sealed class DepositField
{
    /// <summary>An edge of a cell, in blocks.</summary>
    public const int CellBlocks = 512;

    /// <summary>Bounds the axes of a find, which keep within 0.8 of it.</summary>
    const double MaxReach = 460.8;
    /// <summary>
    /// Turns a density per square kilometre into an expected count per cell: 512 × 512 / 1e6 =
    /// 0.262144.
    /// </summary>
    const double CellKm2 = (double)CellBlocks * CellBlocks / 1e6;

    readonly ulong _seed;
    readonly IReadOnlyList<DepositKind> _kinds;
    readonly Func<int, int, (int height, Province province, double walk)> _ground;
    readonly GradientNoise _shape;

    /// <summary>
    /// Kinds of one family share their quilt, belt and district noise, so that they
    /// gather in the same places. The weight by province is still per kind.
    /// </summary>
    readonly Dictionary<string, (GradientNoise Quilt, GradientNoise Belt, GradientNoise District)> _families = new();

    readonly ConcurrentDictionary<(int, int), Cell> _cells = new();

    public DepositField(ulong seed, IReadOnlyList<DepositKind> kinds, Func<int, int, (int height, Province province, double walk)> ground)
    {
        _seed = seed;
        _kinds = kinds;
        _ground = ground;
        _shape = new GradientNoise(SplitMix64.Derive(seed, 600));

        foreach (var kind in kinds)
        {
            var family = FamilyOf(kind);
            if (!_families.ContainsKey(family))
            {
                // The family's three noises are seeded from the Feature of its first kind in list
                // order, so reordering kinds can move whole districts. Salts step by three so that
                // each family gets its own three consecutive salts.
                var v = (ulong)kinds.First(k => FamilyOf(k) == family).Feature;
                _families[family] = (new GradientNoise(SplitMix64.Derive(seed, 610 + v * 3)),
                    new GradientNoise(SplitMix64.Derive(seed, 611 + v * 3)),
                    new GradientNoise(SplitMix64.Derive(seed, 612 + v * 3)));
            }
        }
    }

    /// <summary>The deposit kinds of this world.</summary>
    public IReadOnlyList<DepositKind> Kinds => _kinds;

    /// <summary>
    /// Finds and gas pockets that reach this chunk, taken from the nine cells around it
    /// and filtered by their bounds.
    /// </summary>
    public (List<Deposit> Ellipsoids, List<GasPocket> Pockets) Near(ChunkPos chunk)
    {
        var min = chunk.Origin;
        var max = (X: min.X + 32 - 1, Y: min.Y + 32 - 1, Z: min.Z + 32 - 1);
        var ellipsoids = new List<Deposit>();
        var pockets = new List<GasPocket>();
        var fromX = WorldMath.FloorDiv(min.X, CellBlocks);
        var fromZ = WorldMath.FloorDiv(min.Z, CellBlocks);
        // Bounds of a find may reach into neighbouring cells, so the eight around are read too.
        for (var dz = -1; dz <= 1; dz++)
        for (var dx = -1; dx <= 1; dx++)
        {
            var cell = CellAt(fromX + dx, fromZ + dz);
            ellipsoids.AddRange(cell.Deposits.Where(d => d.Max.X >= min.X && d.Min.X <= max.X && d.Max.Y >= min.Y && d.Min.Y <= max.Y && d.Max.Z >= min.Z && d.Min.Z <= max.Z));
            // A block at the far edge extends to max + 1, so a sphere touching that face still
            // counts.
            pockets.AddRange(cell.Pockets.Where(p => p.X + p.Radius >= min.X && p.X - p.Radius <= max.X + 1 && p.Y + p.Radius >= min.Y && p.Y - p.Radius <= max.Y + 1 && p.Z + p.Radius >= min.Z && p.Z - p.Radius <= max.Z + 1));
        }

        return (ellipsoids, pockets);
    }

    /// <summary>
    /// All the finds of the cells that a square of columns touches, branches included.
    /// </summary>
    public IEnumerable<Deposit> Within(int x, int z, int radius) =>
        CellsWithin(x, z, radius).SelectMany(cell => cell.Deposits);

    /// <summary>The gas pockets of the same cells.</summary>
    public IEnumerable<GasPocket> PocketsWithin(int x, int z, int radius) =>
        CellsWithin(x, z, radius).SelectMany(cell => cell.Pockets);

    IEnumerable<Cell> CellsWithin(int x, int z, int radius)
    {
        var fromX = WorldMath.FloorDiv(x - radius, CellBlocks);
        var toX = WorldMath.FloorDiv(x + radius, CellBlocks);
        var fromZ = WorldMath.FloorDiv(z - radius, CellBlocks);
        var toZ = WorldMath.FloorDiv(z + radius, CellBlocks);
        for (var cz = fromZ; cz <= toZ; cz++)
        for (var cx = fromX; cx <= toX; cx++)
            yield return CellAt(cx, cz);
    }

    /// <summary>The statistical density of a kind at a point, per square kilometre.</summary>
    public double Intensity(DepositKind kind, double x, double z, Province province)
    {
        var weight = kind.WeightIn(province);
        if (weight <= 0)
        {
            return 0;
        }

        var reach = Math.Max(Math.Abs(x), Math.Abs(z));
        if (!MayLieAt(kind, x, z))
        {
            return 0;
        }

        return kind.PerKm2 * weight * Concentration(kind, x, z)
            * (kind.FartherRicher ? Farther(reach) : 1);
    }

    /// <summary>
    /// Whether a kind may lie at a point: a kind with a free-zone margin lies only that
    /// far beyond 3600 blocks from the origin on either axis.
    /// </summary>
    public static bool MayLieAt(DepositKind kind, double x, double z) =>
        kind.FreeZoneMargin < 0 || Math.Max(Math.Abs(x), Math.Abs(z)) >= 3600 + kind.FreeZoneMargin;

    /// <summary>The same, on the column's centre.</summary>
    public static bool MayLieAt(DepositKind kind, int x, int z) => MayLieAt(kind, x + 0.5, z + 0.5);

    /// <summary>
    /// The spatial concentration of a kind: the background, the boost of its belt, and
    /// the low-frequency quilting of its districts.
    /// </summary>
    public double Concentration(DepositKind kind, double x, double z)
    {
        var (quilt, belt, district) = _families[FamilyOf(kind)];

        var boost = 1.0;
        if (kind.BeltKm > 0)
        {
            // Domain warp. The +50 moves the second sample so the two axes warp apart.
            var warpX = x + belt.Sample(x / 8000, z / 8000) * 3000;
            var warpZ = z + belt.Sample(x / 8000 + 50, z / 8000) * 3000;
            var cell = kind.BeltKm * 2000;
            var fault = Math.Abs(quilt.Fractal(warpX / cell, warpZ / cell, 2));
            // Belts follow the zero contour of the quilt. Example: BeltWidth 0.1 gives full boost
            // below 0.04 and none above 0.1.
            boost = 1 - SmoothStep(kind.BeltWidth * 0.4, kind.BeltWidth, fault);
        }

        var wave = kind.DistrictKm * 2000;
        // Districts switch on over 0.12 above the cut. The result ranges from Background to 1.
        var rich = SmoothStep(kind.DistrictCut, kind.DistrictCut + 0.12,
            district.Fractal(x / wave, z / wave, 3));

        return kind.Background + (1 - kind.Background) * boost * rich;
    }

    /// <summary>One block of a kind: the mineral, its grade, and whether it's in the halo.</summary>
    public static (ushort Block, float Grade, bool Halo)? At(
        IReadOnlyList<Deposit> deposits, GradientNoise shape, int x, int y, int z, ushort host)
    {
        var inHalo = false;
        foreach (var deposit in deposits)
        {
            if (!deposit.Reaches(x, y, z) || !MayLieAt(deposit.Kind, x, z))
            {
                continue;
            }

            // The first find in list order that covers the block in a host rock wins, so
            // overlapping finds resolve by order. Halo counts only if no find gives ore.
            if (Inside(deposit, shape, x, y, z, out var grade, out var halo)
                && deposit.Kind.Hosts.Contains(host))
            {
                return (deposit.Kind.Block, grade, false);
            }

            inHalo |= halo && deposit.Kind.Hosts.Contains(host);
        }

        if (inHalo)
        {
            return (0, 0f, true);
        }

        return null;
    }

    /// <summary>
    /// The clue shown at a column: that of the first shallow find whose footprint covers it.
    /// </summary>
    public ushort? ClueAt(int x, int z)
    {
        var fromX = WorldMath.FloorDiv(x, CellBlocks);
        var fromZ = WorldMath.FloorDiv(z, CellBlocks);
        for (var dz = -1; dz <= 1; dz++)
        for (var dx = -1; dx <= 1; dx++)
        foreach (var deposit in CellAt(fromX + dx, fromZ + dz).Shallow
                     .Where(d => MayLieAt(d.Kind, x, z)))
        {
            var ex = x + 0.5 - deposit.X;
            var ez = z + 0.5 - deposit.Z;
            var d = ex * ex + ez * ez;
            // The footprint is a horizontal circle of 0.8 times the larger axis, whatever the
            // orientation. Example: A 50 and B 30 give a radius of 40.
            var r = Math.Max(deposit.A, deposit.B) * 0.8;
            if (d <= r * r)
            {
                return deposit.Kind.Clue;
            }
        }

        return null;
    }

    public GradientNoise Shape => _shape;

    static bool Inside(
        Deposit d, GradientNoise shape, int x, int y, int z, out float grade, out bool halo)
    {
        grade = 0;
        halo = false;
        var dx = (x + 0.5) - d.X;
        var dy = (y + 0.5) - d.Y;
        var dz = (z + 0.5) - d.Z;
        var u = dx * d.U.X + dy * d.U.Y + dz * d.U.Z;
        var v = dx * d.V.X + dy * d.V.Y + dz * d.V.Z;
        var n = dx * d.N.X + dy * d.N.Y + dz * d.N.Z;
        var seed = (d.Id % 997) * 13.37;

        double q;
        switch (d.Style)
        {
            case DepositStyle.Vein or DepositStyle.Seam or DepositStyle.Lens:
            {
                var a = u / d.A;
                var b = v / d.B;
                var radial = a * a + b * b;
                if (radial > 1)
                {
                    return false;
                }

                // Past each fault position along the strike the plate moves across by that fault's
                // throw. Throws add up, so beyond the last fault the plate sits offset by their
                // sum.
                foreach (var (along, shift) in d.FaultAt.Zip(d.FaultShift, (f, s) => (f, s)))
                {
                    n -= u > along ? shift : 0;
                }

                // The thickness of the plate at this point, thinning towards the rim.
                double swell;
                if (d.Style == DepositStyle.Vein)
                {
                    // The vein swells between zero and 1.8 times its thickness.
                    var wave = (shape.Sample(u / 14 + seed, v / 14 - seed) + 0.4) / 0.8;
                    // The noise is rescaled to roughly 0 to 1, then spread and clamped to a swell
                    // between 0 and 1.8.
                    swell = d.T * Math.Clamp(wave * 1.6 - 0.2, 0, 1.8) * Math.Sqrt(1 - radial);
                }
                else if (d.Style == DepositStyle.Seam)
                {
                    var (offset, stack) = SeamAt(d, shape, u, v);
                    n -= offset;
                    // Seams keep full thickness out to 0.8 of the radius, then taper: at 0.9 the
                    // factor is about 0.71.
                    swell = stack * (radial > 0.8 ? Math.Sqrt((1 - radial) / 0.2) : 1);
                }
                else
                {
                    swell = d.T * Math.Sqrt(1 - radial);
                }

                var across = Math.Abs(n);
                // The halo is set before the thickness test, so a block just outside the plate or
                // where it pinches out still reports halo. At only uses halo when no find covers
                // the block with ore.
                halo = d.Halo > 0 && across <= swell + d.Halo;
                // A vein pinched below half a block holds no ore there.
                if (across > swell || swell < 0.5)
                {
                    return false;
                }

                var near = 0.0;
                foreach (var at in d.Shoots)
                {
                    // Distance from the shoot's line u − v × plunge = at, scaled by a width of at
                    // least four blocks.
                    var along = (u - at - v * d.ShootPlunge) / Math.Max(4, d.A * 0.12);
                    near = Math.Max(near, Math.Exp(-along * along));
                }

                // Veins always get at least one shoot, so the rim falloff of 1.15 to 0.85 serves
                // seams, lenses and branches. On a shoot q reaches 1.8; far from it, 0.55.
                q = d.Shoots.Length > 0
                    ? 0.55 + 1.25 * near
                    : 1.15 - 0.3 * radial;
                break;
            }

            default:
            {
                // The body has no sharp edge: noise jitters its boundary.
                var jitter = shape.Sample(x / 6.0, y / 6.0, z / 6.0) * 0.5
                             + (Jitter(x, y, z) - 0.5) * 0.25;
                double cx;
                if (d.Style == DepositStyle.Pipe)
                {
                    // A pipe's cross-section changes along its axis.
                    var tv = 0.55 * Math.Clamp((n / d.T + 1) / 2, 0, 1);
                    // The stretch shrinks from 1 at n = −T to 0.45 at n = +T, so the cross-section
                    // narrows towards +T. With dip zero, the third axis of Roll's base is
                    // vertical.
                    var stretch = 1 - tv;
                    var u1 = u / stretch;
                    v /= stretch;
                    u = u1;
                }

                // Squared ellipsoid radius plus jitter. Jitter can push it below zero, hence the
                // Max(cx, 0) in the grades below.
                cx = u / d.A * (u / d.A) + v / d.B * (v / d.B) + n / d.T * (n / d.T) + jitter;
                // Example: Halo 3 and T 10 give a shell at 1 + 0.3 × 2 = 1.6.
                var shell = 1 + d.Halo / Math.Max(d.T, 1) * 2;
                halo = d.Halo > 0 && cx <= shell;
                if (cx >= 1)
                {
                    return false;
                }

                // Disseminated bodies grade from 1.9 at the centre to 0.2 at the edge; other
                // bodies grade from 1.35 to 0.65.
                q = d.Style == DepositStyle.Disseminated
                    ? 1.9 - 1.7 * Math.Sqrt(Math.Max(cx, 0))
                    : 1.35 - 0.7 * Math.Max(cx, 0);
                break;
            }
        }

        var kind = d.Kind;
        // Per-block multiplier drawn from position alone; Normalish has unit variance.
        var patchy = Math.Exp(kind.Patchiness * Normalish(x, y, z));
        grade = (float)Math.Clamp(
            d.Grade * q * patchy,
            kind.GradeMin,
            kind.GradeMax);
        return true;
    }

    /// <summary>A seam's structure at a point: the offset of its median plane, and its local thickness.</summary>
    static (double Offset, double Stack) SeamAt(Deposit d, GradientNoise shape, double u, double v)
    {
        var seed = (d.Id % 997) * 13.37;
        return (
            shape.Sample(u / 70 + seed, v / 70 + seed) * 6,
            d.T * (0.8 + 0.5 * shape.Sample(u / 30 - seed, v / 30)));
    }

    Cell CellAt(int cellX, int cellZ)
    {
        if (_cells.TryGetValue((cellX, cellZ), out var cached))
        {
            return cached;
        }

            var deposits = new List<Deposit>();
            var pockets = new List<GasPocket>();
            var cx = (cellX + 0.5) * CellBlocks;
            var cz = (cellZ + 0.5) * CellBlocks;
            var (_, centreProvince, _) = _ground((int)cx, (int)cz);
            foreach (var kind in _kinds)
        {
                // Each kind draws from its own stream, seeded by world seed, kind and cell. Every
                // draw in Roll, AddBranch and AddPockets comes from it in a fixed order, so
                // adding, removing or reordering a draw moves every later find of that kind in the
                // cell.
                var cellSeed = (ulong)_seed
                               ^ (ulong)kind.Feature * 0x9E3779B97F4A7C15UL
                               ^ (uint)cellX * 0xC2B2AE3D27D4EB4FUL
                               ^ (uint)cellZ * 0x165667B19E3779F9UL;
            // Density is read at the cell's centre and its province, and serves the whole cell.
            // Roll checks the province again at each find's own point.
            var chance = Intensity(kind, cx, cz, centreProvince) * CellKm2;
            var state = cellSeed;
            // Knuth's method, capped at 64 finds per kind and cell. Example: a chance of 0.5 stops
            // once the product falls below e^−0.5 ≈ 0.607.
            var count = Poisson(chance, ref state);
            for (var i = 0; i < count; i++)
            {
                var x = cellX * CellBlocks + Unit(ref state) * CellBlocks;
                var z = cellZ * CellBlocks + Unit(ref state) * CellBlocks;
                var deposit = Roll(kind, x, z, ref state);
                if (deposit is not null)
                {
                        deposits.Add(deposit);
                        AddBranch(deposit, deposits, ref state);
                        AddPockets(deposit, pockets, ref state);
                    }
                }
            }

            // Past 4096 cells the whole cache is dropped; a cell built again starts from the same
            // cellSeed.
            if (_cells.Count > 4096)
            {
                _cells.Clear();
            }

            // The finds near the surface whose kind shows a clue.
            var shallow = deposits.Where(d => d.Shallow && d.Kind.Clue != 0).ToList();
            var cell = new Cell(deposits, pockets, shallow);
            _cells[(cellX, cellZ)] = cell;
            return cell;
    }

    Deposit? Roll(DepositKind kind, double x, double z, ref ulong state)
    {
        var (height, province, walk) = _ground((int)x, (int)z);
        if (kind.WeightIn(province) <= 0 || (kind.FreeZoneMargin >= 0 && Math.Max(Math.Abs(x), Math.Abs(z)) < 3600 + kind.FreeZoneMargin))
        {
            return null;
        }

        var idSeed = SplitMix64.Next(ref state);
        // A skew above one favours the shallow end. Example: skew 2 puts the median a quarter of
        // the way into the range.
        var deep = kind.DepthMinMetres + (kind.DepthMaxMetres - kind.DepthMinMetres) * Math.Pow(Unit(ref state), kind.DepthSkew);

        // Depth in metres to blocks at half a metre each, raised by the uplift of the ground. A
        // negative value lies above the surface.
        var center = deep / 0.5 - Uplift(walk);
        var blocks = Math.Clamp(kind.SizeBlocks * Math.Exp(kind.SizeSpread * Normal(ref state)),
            kind.SizeBlocks / 40, kind.SizeBlocks * 60);
        var grade = (float)Math.Clamp(kind.Grade * Math.Exp(kind.GradeSpread * Normal(ref state)),
            kind.GradeMin, kind.GradeMax);

        var style = kind.Style;
        // A share of veins becomes a giant disseminated body: three hundred times the size, a fifth of the grade.
        if (style == DepositStyle.Vein && kind.GiantShare > 0 && Unit(ref state) < kind.GiantShare)
        {
            // Giants reach the axis cap sooner, so their shape no longer holds all their blocks.
            blocks *= 300;
            grade = (float)Math.Max(kind.GradeMin, grade * 0.2);
            style = DepositStyle.Disseminated;
        }
        else if (style == DepositStyle.Seam && province != Province.Highlands)
        {
            // Outside the highlands a seam becomes a pod.
            style = DepositStyle.Pod;
        }

        // The orientation before the dimensions.
        var strike = Unit(ref state) * 2 * Math.PI;

        double dip;
        double ta, tb, tc;
        double r;
        switch (style)
        {
            case DepositStyle.Vein:
                // Veins dip between about 40.5° and 85.5°; lenses and seams at most 0.15 rad.
                dip = (0.45 + 0.5 * Unit(ref state)) * Math.PI / 2;
                break;
            case DepositStyle.Lens or DepositStyle.Seam:
                dip = Unit(ref state) * 0.15;
                break;
            case DepositStyle.Pipe:
                dip = 0.0;
                break;
            default:
                dip = Unit(ref state) * Math.PI;
                break;
        }

        switch (style)
        {
            case DepositStyle.Vein:
                // The half-thickness grows slowly with size; Clamp keeps it between 0.6 and 3.2.
                tc = Math.Clamp(0.6 + 2.4 * Math.Pow(Unit(ref state), 2.0) * Math.Pow(blocks / kind.SizeBlocks, 0.2), 0.6, 3.2);
                var area = blocks / (tc * 2 * 0.8);
                // Area is split so that A is 1.6 times B: π·A·B = area. Example: 10000 blocks at
                // tc 1 give area 6250, A ≈ 56.4 and B ≈ 35.3.
                ta = Math.Sqrt(area * 1.6 / Math.PI);
                tb = area / (Math.PI * ta);
                break;
            case DepositStyle.Seam:
                tc = Math.Clamp(0.6 + 2.4 * Unit(ref state), 0.6, 3.0);
                ta = tb = Math.Sqrt(blocks / (tc * 2 * Math.PI));
                ta *= 0.8 + 0.4 * Unit(ref state);
                break;
            case DepositStyle.Lens:
                tc = Math.Clamp(Math.Cbrt(blocks) * 0.18, 1.0, 12.0);
                ta = tb = Math.Sqrt(blocks * 1.5 / (tc * 2 * Math.PI));
                tb *= 0.7 + 0.4 * Unit(ref state);
                break;
            case DepositStyle.Pipe:
                // A radius for which an ellipsoid with an eight-times-longer third axis holds the
                // blocks.
                ta = tb = Math.Cbrt(blocks * 3 / (4 * Math.PI * 8));
                tc = ta * 8;
                break;
            default:
                // Three axes around the radius of a sphere of the same volume.
                var angular = Math.Cbrt(blocks * 3 / (4 * Math.PI));
                var c0 = angular * (0.8 + 0.5 * Unit(ref state));
                var b0 = angular * (0.8 + 0.4 * Unit(ref state));
                tc = angular * (0.6 + 0.4 * Unit(ref state));
                tb = b0;
                ta = c0;
                break;
        }
        // Axes are capped at 368.64 blocks. Blocks keeps the uncapped count.
        var length = Math.Min(ta, MaxReach * 0.8);
        var across = Math.Min(tb, MaxReach * 0.8);
        tc = Math.Min(tc, MaxReach * 0.8);
        tb = across;
        ta = length;

        r = Math.Max(Math.Max(ta, tb), tc);
        // A find whose longest axis can't reach down to the surface level is dropped.
        if (center < -r)
        {
            return null;
        }

        // The base: along the strike, down the dip, normal to the plane.
        var u = (Math.Cos(strike), 0.0, Math.Sin(strike));
        var n = (-Math.Sin(strike) * Math.Cos(dip), -Math.Sin(dip), Math.Cos(strike) * Math.Cos(dip));
        var v = Normalise(n);
        var w = Normalise(Cross(u, v));

        // Faults step a vein across its plane at points along the strike.
        var faults = style == DepositStyle.Vein ? (int)(Unit(ref state) * (kind.Halo > 2 ? 4 : 2)) + (kind.Halo > 2 ? 2 : 0) : 0;
        var faultAt = new double[faults];
        var faultShift = new double[faults];
        for (var i = 0; i < faults; i++)
        {
            faultAt[i] = (Unit(ref state) * 1.6 - 0.8) * ta;
            faultShift[i] = (Unit(ref state) < 0.5 ? -1 : 1) * (2.0 + Unit(ref state) * 6.0);
        }

        Array.Sort(faultAt);

        // Ore shoots along a vein.
        var shoots = new double[style == DepositStyle.Vein ? 1 + (int)(Unit(ref state) * 3) : 0];
        for (var i = 0; i < shoots.Length; i++)
        {
            shoots[i] = (Unit(ref state) * 1.4 - 0.7) * ta;
        }

        // Drawn for every style, so it is part of every find's draw order.
        var plunge = (Unit(ref state) - 0.5) * 1.2;

        // Non-vein kinds always get their halo. A vein gets it only if its kind's halo exceeds two
        // or its grade is at least 8% above the kind's mean.
        var shell = kind.Halo > 0 && (kind.Style != DepositStyle.Vein || kind.Halo > 2 || grade >= kind.Grade * 1.08) ? kind.Halo : 0;

        // The bounds: the longest axis, the halo, the fault throws and a margin of eight blocks.
        var depth = height - center;
        // The bounds must hold the plate after the fault throws, which move it by up to their
        // summed size.
        var span = r + shell + faultShift.Select(Math.Abs).DefaultIfEmpty(0).Sum() + 8.0;
        var min = ((int)Math.Floor(x - span), (int)Math.Floor(depth - span), (int)Math.Floor(z - span));
        var max = ((int)Math.Ceiling(x + span), (int)Math.Ceiling(depth + span), (int)Math.Ceiling(z + span));

        // Shallow when the top of the find comes within ten blocks of the ground.
        var shallow = depth + Math.Max(tc, Math.Abs(v.Y) * tb) >= height - 10;

            return new Deposit(kind, style, idSeed, x, depth, z, u, v, w, ta, tb, tc, (int)blocks, grade, shell,
                faultAt, faultShift, shoots, plunge, min, max, shallow);
    }

    /// <summary>
    /// A vein may branch: a smaller vein leaves it at a point along its strike, turned
    /// out of its plane, with a sixth of its blocks. A branch has no faults or shoots,
    /// is never shallow and doesn't branch in turn.
    /// </summary>
    static void AddBranch(Deposit vein, List<Deposit> deposits, ref ulong state)
    {
        // Short-circuit: only veins consume this draw. Veins branch when it is 0.45 or below.
        if (vein.Style != DepositStyle.Vein || Unit(ref state) > 0.45)
        {
            return;
        }

        var along = (Unit(ref state) * 1.2 - 0.6) * vein.A;
        var tipX = vein.X + vein.U.X * along;
        var tipY = vein.Y + vein.U.Y * along;
        var tipZ = vein.Z + vein.U.Z * along;
        var turn = (Unit(ref state) < 0.5 ? -1 : 1) * (0.30 + 0.30 * Unit(ref state));
        // The branch turns 0.3 to 0.6 radians out of the vein's plane.
        var u = Normalise(Add(Scale(vein.U, Math.Cos(turn)), Scale(vein.N, Math.Sin(turn))));
        var v = Normalise(Cross(u, vein.V));
        var a = vein.A * 0.35;
        var area = Math.Max(a, vein.B * 0.5) + vein.Halo + 8.0;

        deposits.Add(vein with
        {
            Id = vein.Id ^ 0xB4A9C4,
            X = tipX + u.X * a,
            Y = tipY + u.Y * a,
            Z = tipZ + u.Z * a,
            U = u,
            N = v,
            A = a,
            B = vein.B * 0.5,
            T = vein.T * 0.7,
            Blocks = vein.Blocks / 6,
            FaultAt = [],
            FaultShift = [],
            Shoots = [],
            Branch = true,
            Shallow = false,
            Min = ((int)(tipX + u.X * a - area), (int)(tipY + u.Y * a - area), (int)(tipZ + u.Z * a - area)),
            Max = ((int)(tipX + u.X * a + area), (int)(tipY + u.Y * a + area), (int)(tipZ + u.Z * a + area))
        });
    }

    void AddPockets(Deposit deposit, List<GasPocket> pockets, ref ulong state)
    {
        // Kinds without gas consume no draws here.
        if (deposit.Kind.Gas is not { } selected || deposit.Kind.GasEvery <= 0)
        {
            return;
        }

        var gas = selected;
        var outlying = deposit.Halo > 2 && deposit.FaultAt.Length > 0;
        if (deposit.Kind.SelithShare > 0 && Unit(ref state) < deposit.Kind.SelithShare)
        {
            gas = GasKind.Selith;
        }

        // On outlying finds there is one pocket per fault, at the fault's position. Others draw a
        // Poisson count from size. At most twelve are placed.
        var count = outlying ? deposit.FaultAt.Length : Poisson(deposit.Blocks / deposit.Kind.GasEvery, ref state);
        for (var i = 0; i < Math.Min(count, 12); i++)
        {
            var u = outlying ? deposit.FaultAt[i] : (Unit(ref state) * 1.6 - 0.8) * deposit.A;
            var v = (Unit(ref state) * 1.2 - 0.6) * deposit.B;
            var radius = 1.1 + Unit(ref state) * 1.0;
            double gap;
            if (deposit.Style is DepositStyle.Lens or DepositStyle.Seam)
            {
                double offset;
                double stack;
                if (deposit.Style == DepositStyle.Seam)
                {
                    (offset, stack) = SeamAt(deposit, _shape, u, v);
                }
                else
                {
                    offset = 0;
                    stack = deposit.T;
                }

                // On a flat find the side is decided by the plane's normal.
                var side = deposit.N.Y < 0 ? -1 : 1;
                // Pockets sit one block clear of the plate, on the same displaced plane Inside
                // uses.
                gap = offset + side * (stack + radius + 1.0);
            }
            else
            {
                gap = (Unit(ref state) < 0.5 ? -1 : 1) * (deposit.T + radius + 1.0);
            }

            pockets.Add(new GasPocket(
                deposit.Id ^ (ulong)(i + 1) * 0x9E3779B9UL,
                gas,
                deposit.X + deposit.U.X * u + deposit.V.X * v + deposit.N.X * gap,
                deposit.Y + deposit.U.Y * u + deposit.V.Y * v + deposit.N.Y * gap,
                deposit.Z + deposit.U.Z * u + deposit.V.Z * v + deposit.N.Z * gap,
                radius));
        }
    }

    /// <summary>How far the ground lifts a find, in blocks: 0.6 metres per metre of height above two hundred.</summary>
    public static double Uplift(double heightMetres) => Math.Max(0, heightMetres - 200) * 0.6 / 0.5;

    /// <summary>The factor for distance: from 0.25 at 3600 blocks out to 3 at 43600 and beyond.</summary>
    public static double Farther(double reach) => 0.25 + 2.75 * Math.Clamp((reach - 3600) / 40000, 0, 1);

    /// <summary>
    /// Kinds without a family form one family per block id.
    /// </summary>
    static string FamilyOf(DepositKind kind) => kind.Family ?? ((int)kind.Block).ToString(CultureInfo.InvariantCulture);

    static double SmoothStep(double from, double to, double value)
    {
        var t = Math.Clamp((value - from) / (to - from), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// The top 53 bits give a uniform value in [0, 1).
    /// </summary>
    static double Unit(ref ulong state) => (SplitMix64.Next(ref state) >> 11) / (double)(1ul << 53);

    static double Normal(ref ulong state)
        => Math.Sqrt(-2 * Math.Log(Math.Max(Unit(ref state), 1e-12))) * Math.Cos(2 * Math.PI * Unit(ref state));

    static int Poisson(double lambda, ref ulong state)
    {
        if (lambda <= 0)
        {
            return 0;
        }

        var limit = Math.Exp(-lambda);
        var p = Unit(ref state);
        var n = 0;
        while (p > limit && n < 64)
        {
            p *= Unit(ref state);
            n++;
        }

        return n;
    }

    static float Jitter(int x, int y, int z)
    {
        // Hashes the coordinates alone, without the world seed, so the jitter is the same in every
        // world.
        var state = (uint)x * 0x9E3779B97F4A7C15UL ^ (uint)y * 0xC2B2AE3D27D4EB4FUL ^ (uint)z * 0x165667B19E3779F9UL;
        return (float)Unit(ref state);
    }

    static double Normalish(int x, int y, int z)
    {
        var state = (uint)x * 15485907386658061715UL ^ (uint)y * 11562461410679940143UL ^ (uint)z * 16646288086500911323UL;
        // A rough normal variate from three uniform ones.
        return (Unit(ref state) + Unit(ref state) + Unit(ref state) - 1.5) * 2.0;
    }

    static (double X, double Y, double Z) Cross((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        => (a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    static (double X, double Y, double Z) Add((double X, double Y, double Z) a, (double X, double Y, double Z) b)
        => (a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    static (double X, double Y, double Z) Scale((double X, double Y, double Z) a, double s) => (a.X * s, a.Y * s, a.Z * s);

    static (double X, double Y, double Z) Normalise((double X, double Y, double Z) a)
    {
        var length = Math.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        // A zero vector becomes straight up.
        return length < 1e-9 ? (0, 1, 0) : (a.X / length, a.Y / length, a.Z / length);
    }

    /// <param name="Shallow">
    /// The finds near the surface whose kind shows a clue.
    /// </param>
    sealed record Cell(List<Deposit> Deposits, List<GasPocket> Pockets, List<Deposit> Shallow);
}
