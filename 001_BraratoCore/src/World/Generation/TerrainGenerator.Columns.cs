/*
 * Builds chunk contents from a world seed. Each of a chunk's 32×32 columns is computed once and
 * cached: ground, any building, and the tree leaves that reach it, packed as bit masks. Every
 * block is then filled by passing the column's own block through Underground (deposits) and Cave.
 * Generate and BlockAt use the same steps, so a single-block query returns what a generated chunk
 * holds at that spot. ColumnsOf precomputes trees over a margin around the chunk and hands them to
 * ColumnAt, which merges every nearby canopy into that column's masks.
 */
using Brarato.Core.Mechanisms;
using SimplexNoise = Brarato.Core.World.Generation.GradientNoise;

namespace Brarato.Core.World.Generation;

using Brarato.Core.World.Meshing;


public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// <summary>
    /// Each noise field gets its own seed by XOR with a distinct constant, so one seed and one
    /// registry always rebuild the same fields and block ids.
    /// </summary>
    public TerrainGenerator(ulong seed, BlockRegistry blocks)
    {
        _tracingBowls = new();
        _boxes = new();
        _columnCache = new();
        _rawHeights = new(() => new());
        _smoothHeights = new(() => new());
        _wornSlopes = new(() => new());
        _lastWorn = new();
        _roughness = new(() => new());
        _drawnLevels = new();
        _drawnWhite = new();
        _culverts = new();
        _crossings = new();
        _waystones = new();
        Seed = seed;
        _blocks = blocks;
        _continent = new SimplexNoise(seed ^ 0x1ul);
        _hills = new SimplexNoise(seed ^ 0x2ul);
        _detail = new SimplexNoise(seed ^ 0x3ul);
        _mountainMask = new SimplexNoise(seed ^ 0x4ul);
        _ridges = new SimplexNoise(seed ^ 0x5ul);
        _rockType = new SimplexNoise(seed ^ 0x6ul);
        _soil = new SimplexNoise(seed ^ 0x7ul);
        _bog = new SimplexNoise(seed ^ 0x8ul);
        _plants = new SimplexNoise(seed ^ 0x9ul);
        _trees = new SimplexNoise(seed ^ 0xAul);
        _tar = new SimplexNoise(seed ^ 0xBul);
        _temperature = new SimplexNoise(seed ^ 0xCul);
        _rain = new SimplexNoise(seed ^ 0xDul);
        _rarity = new SimplexNoise(seed ^ 0xEul);
        _river = new SimplexNoise(seed ^ 0xFul);
        _volcanic = new SimplexNoise(seed ^ 0x10ul);
        _patches = new SimplexNoise(seed ^ 0x11ul);
        _rangeBelts = new SimplexNoise(seed ^ 0x1Eul);
        _massif = new SimplexNoise(seed ^ 0x1Ful);
        _ridgeLines = new SimplexNoise(seed ^ 0x20ul);
        _crags = new SimplexNoise(seed ^ 0x21ul);
        _crossRidges = new SimplexNoise(seed ^ 0x26ul);
        _crestHeights = new SimplexNoise(seed ^ 0x27ul);
        _cliffFaces = new SimplexNoise(seed ^ 0x28ul);
        _basins = new SimplexNoise(seed ^ 0x22ul);
        _canyons = new SimplexNoise(seed ^ 0x23ul);
        _canyonDepth = new SimplexNoise(seed ^ 0x24ul);
        _canyonRegion = new SimplexNoise(seed ^ 0x25ul);
        _blendBroad = new SimplexNoise(seed ^ 0x32ul);
        _blendFine = new SimplexNoise(seed ^ 0x33ul);
        // _air is fixed at id 0, not looked up by name. Generate fills all-air chunks with it, and
        // bare tree kinds use it as their leaf block.
        _air = 0; _water = _blocks.Id("water"); _saltWater = _blocks.Id("salt_water"); _bogOre = _blocks.Id("bog_ore");
        _tarSeep = _blocks.Id("tar_seep"); _block13 = _blocks.Id("block13"); _depositBox = _blocks.Id("deposit_box");
        _graniteLike = _blocks.Id("granite_like"); _basaltLike = _blocks.Id("basalt_like"); _limestone = _blocks.Id("limestone");
        _molten = _blocks.Id("molten_rock");
        InitCaves();

        // Kinds whose shape is Bare have _air leaves. ColumnAt skips Bare and Banyan shapes in its
        // leaf scan, so these biomes add no leaves to nearby columns through that scan.
        _treeKinds = new Dictionary<Biome, TreeKind>
        {
            [Biome.Grassland] = new(_blocks.Id("tree_trunk"), _blocks.Id("leaves"),     CanopyShape.Lantern,  6, 9, 1.0 / 30),
            [Biome.Desert]    = new(_blocks.Id("tree_trunk"), _blocks.Id("amber_puffs"), CanopyShape.Puffball, 3, 4, 1.0 / 220),
            [Biome.Taiga]     = new(_blocks.Id("dark_trunk"), _blocks.Id("cyan_needles"), CanopyShape.Spire,    8, 10, 1.0 / 24),
            [Biome.Jungle]    = new(_blocks.Id("dark_trunk"), _blocks.Id("tendrils"),      CanopyShape.Weeper,   10, 16, 0.85 / 256),
            [Biome.Forest]    = new(_blocks.Id("banded_trunk"), _blocks.Id("magenta_fronds"), CanopyShape.FanGiant, 22, 28, 1.0 / 400),
            [Biome.Beach]     = new(_blocks.Id("banded_trunk"), _blocks.Id("teal_fronds"),    CanopyShape.Palm,     5, 7, 1.0 / 45),
            [Biome.Burns] = new(_blocks.Id("char_trunk"), _air, CanopyShape.Bare, 3, 6, 1.0 / 110),
            [Biome.Scrub] = new(_blocks.Id("char_trunk"), _air, CanopyShape.Bare, 4, 7, 1.0 / 55),
            [Biome.Badlands] = new(_blocks.Id("glass_cactus"), _air, CanopyShape.Bare, 2, 4, 1.0 / 90),
            [Biome.Crystal] = new(_blocks.Id("crystal_spire"), _air, CanopyShape.Bare, 2, 6, 1.0 / 28),
            [Biome.Tarn] = new(_blocks.Id("char_trunk"), _air, CanopyShape.Bare, 2, 4, 1.0 / 200)
        };
        _lodgepole = new(_blocks.Id("dark_trunk"), _blocks.Id("lodgepole_needles"), CanopyShape.Lodgepole, 6, 14, 1.0 / 9.0);
        _banyan = new(_blocks.Id("tree_trunk"), _blocks.Id("red_banyan_leaves"), CanopyShape.Banyan, 6, 17, 1.0 / 2560);
        _rainPalm = new(_blocks.Id("banded_trunk"), _blocks.Id("teal_fronds"), CanopyShape.Palm, 5, 8, 1.0 / 120);
        _understory = new(_blocks.Id("dark_trunk"), _blocks.Id("leaves"), CanopyShape.Puffball, 4, 6, 1.0 / 400);
        // Joins the biome map's kinds with the four kinds kept outside the map.
        _allTreeKinds = [.._treeKinds.Values, _lodgepole, _banyan, _rainPalm, _understory];

        InitGeology();
        InitMarket();
        InitWard();
        InitSquare();
        InitShowcases();
    }

    public ulong Seed { get; }
    public BlockRegistry Blocks => _blocks;

    /// <summary>The tag and label of the last landscape change that a world of the given shape predates.</summary>
    public static (string Tag, string Label) LandChangedSince(int shape) => shape switch
    {
        < 2 => ("before-real-peaks", "before the real peaks (2026-11-11)"),
        _ => ("before-traced-rivers", "before the traced rivers (2026-11-12)"),
    };

    /// <summary>Where the ground is at one column.</summary>
    public int SurfaceHeight(int x, int z) => Ground(x, z).Item1;
    /// <summary>The lowest ground and the highest ground-or-building top across one chunk's columns.</summary>
    public (int Min, int Max) SurfaceRange(int chunkX, int chunkZ)
    {
        var columns = ColumnsOf(chunkX, chunkZ);
        // The minimum uses ground height only, while the maximum adds building length so a
        // building's top counts as the highest point.
        return (columns.Min(c => c.Height), columns.Max(c => c.Height + (c.Building?.Length ?? 0)));
    }
    public Biome BiomeAt(int x, int z) => BiomeAt(x, z, RawHeight(x, z));

    /// <summary>
    /// Gives 1 within 1600 blocks of the origin and falls linearly to 0 at 3200. For example, at a
    /// distance of 2400 the result is 1 − 800/1600 = 0.5.
    /// </summary>
    private static double Mild(int x, int z) =>
        Math.Clamp(1 - (Math.Sqrt(x * (double)x + z * (double)z) - 1600) / 1600, 0, 1);

    private double Rain(int x, int z)
    {
        double raw = 0.5 + 1.3 * _rain.Fractal(x / 8500.0 + BroadScale, z / 8500.0 + BroadScale, 2);
        // Pulls rain toward the range 0.20–0.62, weighted by Mild. Near the origin the value is
        // fully clamped, and beyond 3200 it is left unchanged. For example, raw 0.9 at distance
        // 2400 gives 0.9 + (0.62 − 0.9) × 0.5 = 0.76.
        return raw + (Math.Clamp(raw, 0.20, 0.62) - raw) * Mild(x, z);
    }
    public int CanyonDepth(int x, int z) => CanyonCut(x, z);

    /// <summary>The block at one position, computed from the world function alone — exactly what Generate
    /// places.</summary>
    public ushort BlockAt(int x, int y, int z)
    {
        // Everything at or below MoltenTop is molten rock, so the column is never computed there.
        if (y <= MoltenTop) return _molten;
        var column = ColumnAt(x, z);
        // Deposits are found by the chunk that holds the position, the same lookup Generate makes
        // once per chunk.
        var (near, vents) = _deposits.Near(new BlockPos(x, y, z).Chunk);
        var ground = Underground(
            in column, column.BlockAt(y, _air),
            x, y, z, near, vents);
        // Chasms are queried for this single column only, and the cave dictionary is a fresh empty
        // one, not shared as it is in Generate.
        return Cave(ground, x, y, z, in column, ChasmsNear(x, z, x, z), []);
    }

    /// <summary>The grade of ore at one position, or null where there is none.</summary>
    public float? OreGradeAt(BlockPos position)
    {
        var column = ColumnAt(position.X, position.Z);
        // Bog ore lies one block under the surface when it is the column's sub-top block, and its
        // grade comes from BogGrade.
        if (column.SubTop == _bogOre && position.Y == column.Height - 1) return BogGrade(position.X, position.Z);
        if (position.Y == column.Height && SurfaceGrade(column.Top, position.X, position.Z) is { } surface) return surface;

        var deposits = _deposits.Near(position.Chunk).Item1;
        ushort rock = RockIn(in column, position.X, position.Y, position.Z);
        var hit = DepositField.At(deposits, _deposits.Shape, position.X, position.Y, position.Z, rock);
        // Returns null when no deposit is hit or when the hit's third field is true.
        if (hit is not {} away || away.Item3) return null;
        var weathered = Weathered(
            away.Block, column.Height - position.Y,
            position.X, position.Y, position.Z);
        if (weathered.Grade is { } residue) return residue;
        // A full share keeps the deposit's grade. Otherwise the grade is scaled by the share and
        // clamped to a floor and cap chosen by the weathered block. For example, grade 0.9 with
        // share 0.5 on red rudane gives 0.45. Grade 0.1 with share 0.3 gives 0.03, which is raised
        // to the 0.08 floor.
        if (weathered.Share == 1f) return away.Grade;
        var (floor, cap) = weathered.Block == _greenCrust ? (0.05f, 0.5f)
            : weathered.Block == _redRudane ? (0.08f, 0.6f)
            : (0.02f, 0.6f);
        return Math.Clamp(away.Grade * weathered.Share, floor, cap);
    }

    public Chunk Generate(ChunkPos position)
    {
        var origin = position.Origin;
        var columns = ColumnsOf(position.X, position.Z);
        // surfaceMax is the highest point any column can fill: ground plus MaxTrunk + 4 for trees,
        // the water top, or the building top. A chunk starting above it is all air, and deposits
        // and chasms are never looked up for it.
        int surfaceMax = int.MinValue;
        foreach (var column in columns)
            surfaceMax = Math.Max(surfaceMax, Math.Max(Math.Max(column.Height + MaxTrunk + 4, column.WaterTop), column.Height + (column.Building?.Length ?? 0)));
        if (origin.Y > surfaceMax) return new(position, new PaletteStorage(_air));

        var (deposits, vents) = _deposits.Near(position);
        // The chasm query covers the chunk's full 32×32 footprint in world coordinates.
        var chasms = ChasmsNear(origin.X, origin.Z, origin.X + 32 - 1, origin.Z + 32 - 1);
        // Shared by every block of this chunk and passed to each Cave call.
        var caves = new Dictionary<(int, int, int), (double, double, double)>();

        // Rents 32 × 32 × 32 = 32768 entries. The pool may hand back a larger array, so only the
        // first 32768 are passed to FromArray. The finally block returns the array even if
        // generation throws.
        var w = System.Buffers.ArrayPool<ushort>.Shared.Rent(32768);
        try
        {
            for (int dy = 0; dy < 32; dy++)
            {
                int y = origin.Y + dy;
                for (int dz = 0; dz < 32; dz++)
                    for (int dx = 0; dx < 32; dx++)
                    {
                        if (y <= MoltenTop)
                        {
                            w[Chunk.Index(dx, dy, dz)] = _molten;
                            continue;
                        }
                        var ground = Underground(
                            in columns[dx + dz * 32], columns[dx + dz * 32].BlockAt(y, _air),
                            origin.X + dx, y, origin.Z + dz, deposits, vents);
                        w[Chunk.Index(dx, dy, dz)] = Cave(
                            ground,
                            origin.X + dx, y, origin.Z + dz,
                            in columns[dx + dz * 32], chasms, caves);
                    }
            }

            return new(position, PaletteStorage.FromArray(w.AsSpan(0, 32768)));
        }
        finally { System.Buffers.ArrayPool<ushort>.Shared.Return(w); }
    }

    private Column[] ColumnsOf(int chunkX, int chunkZ)
    {
        // Columns are cached by chunk position, so Generate and SurfaceRange on the same chunk
        // share one computation.
        if (_columnCache.TryGetValue(new(chunkX, chunkZ), out var cached)) return cached;
        // The tree grid extends 4 blocks past each edge (32 + 2 × 4 = 40), matching ColumnAt's ±4
        // canopy scan. For chunk 0, columns 0..31 scan from −4 to 35, and fromX = −4 covers
        // exactly those 40 positions.
        int fromX = chunkX * 32 - 4, fromZ = chunkZ * 32 - 4;
        var trees = new (int, int, TreeKind)?[40 * 40];
        for (int tz = 0; tz < 40; tz++)
            for (int tx = 0; tx < 40; tx++) trees[tx + tz * 40] = TreeAt(fromX + tx, fromZ + tz, false);
        (int, int, TreeKind)? Shared(int tx, int tz) => trees[tx - fromX + (tz - fromZ) * 40];
        // One banyan spot per 48-block cell, over every cell within BanyanReach of the chunk.
        // Spots not in this dictionary read as null through GetValueOrDefault.
        var banyans = new Dictionary<(int, int), (int, int, TreeKind)?>();
        for (int dz = FloorDiv(chunkZ * 32 - BanyanReach, 48); dz <= FloorDiv((chunkZ + 1) * 32 + BanyanReach, 48); dz++)
            for (int dx = FloorDiv(chunkX * 32 - BanyanReach, 48); dx <= FloorDiv((chunkX + 1) * 32 + BanyanReach, 48); dx++)
            { var (tx, tz) = BanyanSpotOf(dx, dz); banyans[(tx, tz)] = TreeAt(tx, tz, false); }

        var columns = new Column[32 * 32];
        for (int dz = 0; dz < 32; dz++)
            for (int dx = 0; dx < 32; dx++)
                columns[dx + dz * 32] = ColumnAt(
                    chunkX * 32 + dx, chunkZ * 32 + dz,
                    trees: Shared, banyans: (sx, sz) => banyans.GetValueOrDefault((sx, sz)));
        // Once the cache holds more than 2048 chunks, it is cleared completely instead of evicting
        // single entries.
        if (_columnCache.Count > 2048) _columnCache.Clear();
        _columnCache[new(chunkX, chunkZ)] = columns;
        return columns;
    }

    private Column ColumnAt(int x, int z, bool natural = false, Func<int, int, (int, int, TreeKind)?> trees = null, Func<int, int, (int, int, TreeKind)?> banyans = null)
    {
        // Without the shared lookups from ColumnsOf, each tree is computed directly with this
        // call's natural flag.
        trees ??= (tx, tz) => TreeAt(tx, tz, natural); banyans ??= (tx, tz) => TreeAt(tx, tz, natural);
        var c = BareColumnAt(x, z, natural);
        int leafBase = int.MaxValue; ulong leafMask = 0; ushort leafBlock = _air;
        int otherBase = int.MaxValue; ulong otherMask = 0; ushort otherBlock = _air;
        for (int dz = -4; dz <= 4; dz++)
            for (int dx = -4; dx <= 4; dx++)
            {
                var tree = trees(x + dx, z + dz);
                // Bare kinds add no leaves, and banyans are handled by the loop below.
                if (tree == null || tree.Value.Item3.Shape is CanopyShape.Bare or CanopyShape.Banyan) continue;
                var (treeBase, treeHeight, kind) = tree.Value;
                {
                    var topReach = treeBase + treeHeight;
                    ulong mask = Canopy(kind.Shape, -dx, -dz, x + dx, z + dz);
                    if (mask == 0) continue;

                    // The mask base sits 6 below the tree's top because Canopy sets bit dy + 6.
                    // That way, bit i stands for height lowTrunk + i. For example, base 70 with
                    // height 8 gives top 78 and lowTrunk 72, and Layer(0) sets bit 6, which is y =
                    // 78.
                    var lowTrunk = topReach - 6;
                    // Two leaf slots exist. The first takes the first leaf block seen and any
                    // later tree with the same block. The second takes one other block. Trees with
                    // a third distinct leaf block are dropped.
                    if (leafBase == int.MaxValue || leafBlock == kind.Leaves) (leafBase, leafMask, leafBlock) = Or(leafBase, leafMask, kind.Leaves, lowTrunk, mask);
                    else if (otherBase == int.MaxValue || otherBlock == kind.Leaves) (otherBase, otherMask, otherBlock) = Or(otherBase, otherMask, kind.Leaves, lowTrunk, mask);
                }
            }
        ushort crownBlock2 = _air; ulong crownMask2 = 0; int crownBase2 = int.MaxValue;
        int banyanZ = FloorDiv(z - BanyanReach, 48);
        while (banyanZ <= FloorDiv(z + BanyanReach, 48))
        {
            int banyanX = FloorDiv(x - BanyanReach, 48);
            while (banyanX <= FloorDiv(x + BanyanReach, 48))
            {
                var (cx, cz) = BanyanSpotOf(banyanX, banyanZ);
                // Skips spots whose squared distance exceeds 1296, or whose tree is not a banyan.
                if ((x - cx) * (x - cx) + (z - cz) * (z - cz) > 1296 || banyans(cx, cz) is not { Item3.Shape: CanopyShape.Banyan } tree) { banyanX++; continue; }
                ulong mask = Canopy(CanopyShape.Banyan, x - cx, z - cz, cx, cz);
                var lowTrunk = tree.Item1 + tree.Item2 - 6;
                if (mask == 0) { banyanX++; continue; }
                if (crownBase2 == int.MaxValue) { (crownBase2, crownMask2, crownBlock2) = (lowTrunk, mask, tree.Item3.Leaves); }
                else
                {
                    int shift = lowTrunk - crownBase2;
                    // Later crowns are shifted to line up with the first crown's base, with shifts
                    // capped at 63. Bits pushed past either end of the 64-bit mask are lost, and
                    // the leaf block comes from the first crown only.
                    crownMask2 |= shift >= 0 ? mask << Math.Min(shift, 63) : mask >> Math.Min(-shift, 63);
                }
                banyanX++;
            }
            banyanZ++;
        }
        c.LeafBase = leafBase; c.LeafMask = leafMask; c.LeafBlock = leafBlock;
        c.OtherBase = otherBase; c.OtherMask = otherMask; c.OtherBlock = otherBlock;
        c.CrownBase = crownBase2; c.CrownMask = crownMask2; c.CrownBlock = crownBlock2;
        // Cave strength is zero under buildings and, unless natural is set, inside the town
        // square.
        c.CaveStrength = c.Building == null && (natural || !InTownSquare(x, z, 0))
            ? CaveStrength(x, z, c.Rock) : 0;
        return c;
    }

    private ulong Canopy(CanopyShape shape, int dx, int dz, int treeX, int treeZ)
    {
        ulong mask = 0;
        // Bit dy + 6 means layers from −6 up to 57 fit in the mask. The lowest layer used here is
        // a weeper hang of −6.
        void Layer(int dy) => mask |= 1ul << (dy + 6);

        int distance = dx * dx + dz * dz;
        bool center = dx == 0 && dz == 0;
        switch (shape)
        {
            case CanopyShape.Lantern:
                // A ring at the top that leaves the trunk column out, with a smaller cap one layer
                // above.
                if (!center && distance <= 5) Layer(0);
                if (distance <= 2) Layer(1);
                break;
            case CanopyShape.Puffball:
                for (int dy = 0; dy <= 2; dy++)
                    if (distance + (dy - 1) * (dy - 1) <= 3 && (!center || dy != 0)) Layer(dy);
                break;
            case CanopyShape.Spire:
                for (int dy = -5; dy <= 1; dy++)
                {
                    // The radius narrows upward, from 3 at dy −5 to 0 at dy 1. In C#, odd negative
                    // dy gives a remainder of −1, so odd layers take the narrower test. At dy −5
                    // that test allows distance ≤ 4.5.
                    double radius = (1 - dy) * 0.5;
                    if (distance <= radius * radius + 0.5 && (!center || dy > 0)
                        && (dy % 2 == 0 || distance <= radius * radius * 0.5))
                        Layer(dy);
                }
                break;
            case CanopyShape.Weeper:
                if (!center && distance <= 14)
                {
                    Layer(0);
                    if (distance >= 10)
                    {
                        // Outer-ring cells hang 2 to 6 blocks down, with the length hashed from
                        // world position so neighbouring chunks agree.
                        int hang = 2 + (int)(Hash(treeX + dx, treeZ + dz, 24301u) % 5u);
                        for (int dy = 1; dy <= hang; dy++) Layer(-dy);
                    }
                }
                if (distance <= 10) Layer(1);
                if (distance <= 4) Layer(2);
                break;
            case CanopyShape.Lodgepole:
                for (int dy = -5; dy <= 2; dy++)
                {
                    // The radius is 0 at dy 2 and 1 at dy 1. Below that it is 2 on even layers (0,
                    // −2, −4) and 1 on odd ones.
                    int radius = dy == 2 ? 0
                        : dy == 1 ? 1
                        : dy != -5 && (dy & 1) == 0 ? 2
                        : 1;
                    if (distance <= radius && (!center || dy > 0)) Layer(dy);
                }
                break;
            case CanopyShape.FanGiant:
                if (!center && distance <= 10) Layer(0);
                if (distance <= 4) Layer(1);
                break;
            case CanopyShape.Banyan:
                // The variant comes from the tree position masked to 0–255, and the layer test is
                // ChunkMesher.BanyanCanopy.
                int variant = (treeX * 31 + treeZ * 17) & 255;
                for (int dy = -2; dy <= 9; dy++)
                    if (ChunkMesher.BanyanCanopy(dx, dy, dz, variant) && (!center || dy > 0)) Layer(dy);
                break;
            case CanopyShape.Palm:
                // A single leaf above the trunk, with fronds along the axes and diagonals. Fronds
                // at squared distance 4–8 droop one layer down.
                if (center) Layer(1);
                else if ((dx == 0 || dz == 0 || Math.Abs(dx) == Math.Abs(dz)) && distance <= 8)
                    Layer(distance >= 4 ? -1 : 0);
                break;
        }
        return mask;
    }

    private Column BareColumnAt(int x, int z, bool natural = false)
    {
        var c = GroundColumnAt(x, z, natural);
        // A building replaces the column's plant, and natural columns never get buildings.
        if (!natural && BuildingAt(x, z) is { } body)
        {
            c.Building = body; c.Plant = null;
            c.TrunkTop = int.MinValue; // the body block, not a trunk slice: this surface has none
        }
        return c;
    }
}
