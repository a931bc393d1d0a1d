/*
 * Classifies each surface column into a biome from temperature, rain and height, picks the exact
 * blocks where individual trees may stand, and decides which underground blocks are hollow.
 * ClimateAt shifts the point where climate is sampled by layered blend noise, lets Plain choose an
 * ordinary biome, and then lets the signed depth helpers override it with rarer biomes. Tree spots
 * come from hashes of fixed patch-grid coordinates, not from any per-chunk state. Caves
 * interpolate noise from a 4-block lattice whose corner samples are held in a dictionary the
 * caller supplies. Chasms come from seeded rolls per 6000-block cell, and InitCaves must assign
 * the six cave noise fields before any cave or chasm query reads them.
 */
using System.Collections.Concurrent;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator {
    private const int AlpineFrom = 3600;
    private const int PinesThinTo = 4200;
    /// <summary>
    /// Serves as the floor of PineThinning, and elsewhere as an offset and divisor in the Groves,
    /// VolcanicDepth and CaveStrength formulas.
    /// </summary>
    private const double HighPines = 0.05;
    private const int LodgepolesFrom = 2800;
    private const int LodgepolesOnlyFrom = 3200;
    private const int LodgepolePatch = 3;
    /// <summary>
    /// Lowest value Groves returns, about 0.067, where the grove noise is low.
    /// </summary>
    private const double LodgepolesBetween = 1.0 / 15.0;
    private const int WeeperPatch = 16;
    private const double WeepersIn = 0.85;
    private const int PinesFrom = 3000;
    private const int TundraBelow = 1200;
    private const double OpenPines = 1.0 / 3.0;
    private const int DesertBelow = 1200;
    private const int RainforestBelow = 1400;
    private const int FensBelow = 400;
    private const int FumeBelow = 800;
    private const int CrystalsBelow = 2600;
    private const double Cold = 0.3;
    private const double Hot = 0.64;
    private const double GrassBelow = 0.36;
    private const double TundraBelowRain = 0.35;
    private const double DesertBelowRain = 0.27;
    private const double RainforestFromRain = 0.5;
    private const double SwampFromRain = 0.72;
    /// <summary>
    /// Width of a climate blend zone in temperature or rain units; the depth helpers divide by it,
    /// so a depth of 1 means one margin inside a region.
    /// </summary>
    private const double Margin = 0.02;
    /// <summary>
    /// The height counterpart of Margin: 40 blocks count as one unit of depth.
    /// </summary>
    private const double HeightMargin = 40.0;
    /// <summary>
    /// Rare biomes are tried only where rarity noise times openness exceeds this; VolcanicDepth
    /// uses the same threshold on its own noise.
    /// </summary>
    private const double RareAbove = 0.3;
    private const int ValleyReach = 240;
    private const double ValleyMargin = 24.0;
    private const double BroadScale = 300.0;
    private const double BroadReach = 90.0;
    private const double FineScale = 36.0;
    private const double FineReach = 150.0;
    private const double BandBroad = 50.0;
    private const double BandFine = 90.0;
    private const double TreeReach = 60.0;
    private const double TreeBandReach = 30.0;
    private const int TunnelBottom = -400;
    /// <summary>
    /// Hollow treats y from CavernBottom to CavernTop inclusive as the cavern layer, with its swell
    /// peaking at -3500.
    /// </summary>
    public const int CavernTop = -3000;
    public const int CavernBottom = -4000;
    /// <summary>
    /// Spacing of the lattice whose corner samples CaveFields interpolates.
    /// </summary>
    private const int CaveGrid = 4;
    /// <summary>
    /// Each square cell of this many blocks holds at most one chasm.
    /// </summary>
    private const int ChasmCell = 6000;
    private const int CampCell = 300;
    private GradientNoise _tunnelA;
    private GradientNoise _tunnelB;
    private GradientNoise _caverns;
    private GradientNoise _cavernDetail;
    private GradientNoise _caveRegion;
    private GradientNoise _chasmShape;
    public const ulong WaterLookSeed = 20261026UL;
    private const int TraceStep = 8;
    private const int TraceWays = 24;
    private const double TurnCost = 1.6;
    private const int MostTraceSteps = 7500;
    private const int MostLakeCells = 250000;
    private const int LeastLakeCells = 400;
    private const int LeastLakeDepth = 3;
    public const int FallBlocks = 6;
    private const double SpringHalf = 2.0;
    private const double MoreHalf = 4.5;
    private const double WidensOver = 9000.0;
    private const double FallHalf = 8.0;
    private const int FallSpread = 28;
    private const int BankReach = 20;
    private const double BankSlope = 0.8;
    private const int CirqueAbove = 2360;
    private const int CirqueBelow = 3600;
    private const int Headwall = 52;
    private const int TarnDepth = 14;
    private const double BowlAlong = 118.0;
    private const double BowlAcross = 92.0;
    private Lazy<WaterCourse[]> _waterCourses;
    private const int WaterLookReach = 12000;
    private readonly ThreadLocal<IReadOnlyList<CourseBowl>> _tracingBowls;
    private const int OldRiversBelow = 100;
    private const double GentleBank = 8.0;
    private const double GentleBankSlope = 0.4;
    private const double OldRiversGone = 160.0;
    private const double OldRiversBack = 460.0;
    private const double OldRiverRise = 0.5;
    private const int BanksRejoin = 48;
    private const double RiverClearing = 6.0;
    private const int SnowAbove = 3600;
    private const int GraniteAbove = 600;
    public const int MoltenTop = -4950;
    private const int BedSortFrom = 2;
    private const int BedSortTo = 12;
    private const int WildBegins = 2600;
    private const int WildFrom = 8000;
    private const int BeachTop = 1;
    private const int BeachBottom = -3;
    private const int BogTop = 5;
    private const int MaxTrunk = 30;
    private const int BanyanPatch = 48;
    private const double BanyansIn = 0.9;
    private const int BanyanReach = 36;
    private const int CanopyReach = 4;
    private const int MildRadius = 1600;
    private readonly GradientNoise _continent;
    private readonly GradientNoise _hills;
    private readonly GradientNoise _detail;
    private readonly GradientNoise _mountainMask;
    private readonly GradientNoise _ridges;
    private readonly GradientNoise _rockType;
    private readonly GradientNoise _soil;
    private readonly GradientNoise _bog;
    private readonly GradientNoise _plants;
    private readonly GradientNoise _trees;
    private readonly GradientNoise _tar;
    private readonly GradientNoise _temperature;
    private readonly GradientNoise _rain;
    private readonly GradientNoise _rarity;
    private readonly GradientNoise _river;
    private readonly GradientNoise _volcanic;
    private readonly GradientNoise _patches;
    private readonly GradientNoise _rangeBelts;
    private readonly GradientNoise _massif;
    private readonly GradientNoise _ridgeLines;
    private readonly GradientNoise _crags;
    private readonly GradientNoise _crossRidges;
    private readonly GradientNoise _crestHeights;
    private readonly GradientNoise _cliffFaces;
    private readonly GradientNoise _basins;
    private readonly GradientNoise _canyons;
    private readonly GradientNoise _canyonDepth;
    private readonly GradientNoise _canyonRegion;
    private readonly GradientNoise _blendBroad;
    private readonly GradientNoise _blendFine;
    private readonly BlockRegistry _blocks;
    /// <summary>
    /// The concurrent dictionaries are shared by every generating thread, while the ThreadLocal
    /// dictionaries give each thread a private cache that needs no locking.
    /// </summary>
    private readonly ConcurrentDictionary<(int, int), (int, int)> _boxes;
    private readonly ConcurrentDictionary<(int, int), Column[]> _columnCache;
    private readonly ThreadLocal<Dictionary<(int, int), int>> _rawHeights;
    private readonly ThreadLocal<Dictionary<(int, int), double>> _smoothHeights;
    private readonly Dictionary<Biome, TreeKind> _treeKinds;
    private readonly TreeKind _lodgepole;
    private readonly TreeKind _banyan;
    private readonly TreeKind _rainPalm;
    private readonly TreeKind _understory;
    private readonly TreeKind[] _allTreeKinds;
    private readonly ushort _air;
    private readonly ushort _water;
    private readonly ushort _saltWater;
    private readonly ushort _bogOre;
    private readonly ushort _tarSeep;
    private readonly ushort _block13;
    private readonly ushort _depositBox;
    private readonly ushort _graniteLike;
    private readonly ushort _basaltLike;
    private readonly ushort _limestone;
    private readonly ushort _molten;
    public const int LandShape = 3;
    private readonly ThreadLocal<Dictionary<(int, int), (double, double, double)>> _wornSlopes;
    private readonly ThreadLocal<(bool, int, int, int, (double, double, double))> _lastWorn;
    private const int FallLineSpacing = 32;
    private const int CoarsestFullyWornCell = 16;
    private const double WornFrom = 400.0;
    private const double SpurBlocks = 240.0;
    private const double MassifBlocks = 3900.0;
    private const double RidgeBlocks = 2400.0;
    private const double PeakFrom = 4600.0;
    private const double PeakEasing = 0.25;
    private const double PeakKnee = 150.0;
    private readonly ThreadLocal<Dictionary<(int, int), int>> _roughness;
    public const int DepositBoxSpacing = 2000;
    private const float CanopyColumns = 24f;
    private DepositField _deposits;
    private GradientNoise _basinFloor;
    private GradientNoise _folds;
    private GradientNoise _bands;
    private GradientNoise _cluePatches;
    private DepositKind _imberKind;
    private DepositKind _liskKind;
    private ushort _sandstone;
    private ushort _shale;
    private ushort _rotten;
    private ushort _rustySoil;
    private ushort _greenCrust;
    private ushort _foolsGold;
    private ushort _imberGravel;
    private ushort _liskGravel;
    private ushort _brassy;
    private ushort _redRudane;
    private ushort _rudaneNuggets;
    private ushort _seraltGravel;
    private ushort _sodaCrust;
    private ushort _boronCrust;
    private ushort _caveCrust;
    private ushort _brine;
    private DepositKind _seraltKind;
    private const int MarketGap = 24;
    private const int MarketClear = 3;
    private const int GreenPast = 16;
    private const int GreenSide = 28;
    public const int BoxWide = 2;
    public const int BoxHigh = 3;
    private const int BoxSearch = 400;
    private Lazy<MarketPlan> _market;
    private Lazy<(int, int)> _spawnBase;
    private ushort _casing;
    private ushort _paving;
    private ushort _foundersDark;
    private ushort[] _boxAnchorColumn;
    private ushort[] _boxCasingColumn;
    private IReadOnlyList<MarketStallPlace> _marketStalls;
    private const int LevelEasing = 8;
    private readonly ConcurrentDictionary<WaterCourse, float[]> _drawnLevels;
    private readonly ConcurrentDictionary<WaterCourse, float[]> _drawnWhite;
    public const double LevelCurrentMps = 0.5;
    public const double SteepCurrentMps = 3.0;
    public const double CurrentPerFall = 20.0;
    private const double RiverWidth = 0.007;
    private const int FallStep = 8;
    private const int FallSteps = 4;
    private const int FarFall = 128;
    private const int SiteReach = 5;
    private const int SiteCell = 8;
    private const double RiverNoiseSlope = 0.008;
    private Lazy<ShowcasePlan> _showcases;
    private ushort _torch;
    private ushort _foundersTimber;
    private ushort _foundersGate;
    private ushort _hoistPlaque;
    private ushort _conveyorPlaque;
    private Dictionary<PartKind, ushort> _partBlocks;
    private const double BankNoise = 0.08;
    private const double BankLineFrom = 15.0;
    private const double BankLineTo = 16.5;
    private const int MarketMargin = 2;
    private const int ChannelMargin = 2;
    private const int FountainStep = 48;
    private const int FountainMoves = 3;
    private const int CrossingSearch = 24;
    private readonly ConcurrentDictionary<(int, bool), ushort[]> _culverts;
    private readonly ConcurrentDictionary<(bool, int, int), bool> _crossings;
    private Lazy<SquarePlan> _square;
    private TreeKind _planterTree;
    private ushort _avenuePaving;
    private ushort _wallStone;
    private ushort _markerInlay;
    private ushort _foundersPale;
    private ushort _grassySoil;
    private ushort _soilBlock;
    private ushort[] _parapet;
    private ushort[] _kerb;
    private ushort[] _fountainRim;
    private ushort[] _fountainBasin;
    private ushort[] _fountainBowlRing;
    private ushort[] _fountainPedestal;
    private ushort[] _lampPost;
    private ushort[] _bollard;
    private const int FountainStandOff = 2;
    private const int BankStandOff = 3;
    private const int StairStandOff = 2;
    public const int WaystoneSpacing = 128;
    public const int WaystoneSteps = 27;
    private const int WaystoneSlide = 8;
    private const int WaystoneRise = 2;
    private readonly ConcurrentDictionary<(int, int), Waystone?> _waystones;
    private ushort[] _wardPlinth;
    private ushort[] _wardShaft;
    private ushort[] _wardCornerShaft;
    private ushort[] _wardCornerHeart;

    /// <summary>
    /// Climate with full blending and no tree jitter, reduced to its biome.
    /// </summary>
    private Biome BiomeAt(int x, int z, int height) => ClimateAt(x, z, height).Biome;

    /// <summary>
    /// Heights below BeachBottom are seabed and heights from BeachBottom to BeachTop are coast,
    /// both with zero rain and no noise read; for example -4 gives Seabed, while -3 and 1 give
    /// Coast. Above that, rain and temperature are read at a nudged point, and Plain's biome may
    /// then be replaced by a rare or volcanic one.
    /// </summary>
    private Climate ClimateAt(int x, int z, int height, Blend blend = Blend.Full, bool tree = false) {
        if (height < BeachBottom) {
            return new Climate(Biome.Seabed, height, 0d);
        }

        if (height <= BeachTop) {
            return new Climate(Biome.Coast, height, 0d);
        }

        var band = (double)height;
        var rise = (double)height;
        var wetX = x;
        var wetZ = z;
        var windX = x;
        var windZ = z;
        // night is 1 - Mild; where it is zero or below no nudge is applied, so climate is read at
        // the true coordinates.
        var night = 1.0 - Mild(x, z);
        if (night > 0.0 && blend != Blend.Off) {
            var nudge = Nudge(x, z, blend);
            var altitude = nudge.X;
            var rain = nudge.Z;
            var temperature = nudge.Band;
            // Trees get extra per-block jitter on top of the smooth nudge; with 32-bit hashes
            // Spread lies in [-1, 1], adding up to 60 blocks of shift and 30 of band.
            if (tree) {
                altitude += TreeReach * Spread(x, z, 0x0B100001u);
                rain += TreeReach * Spread(x, z, 0x0B100003u);
                temperature += TreeBandReach * Spread(x, z, 0x0B100005u);
            }
            // Offsets are scaled by night and rounded to whole blocks; the X and Z nudges move the
            // point for rain and temperature, while the broad-only offsets move a separate point
            // that FumeDepth uses.
            wetX += (int)Math.Round(night * altitude);
            wetZ += (int)Math.Round(night * rain);
            windX += (int)Math.Round(night * nudge.BroadX);
            windZ += (int)Math.Round(night * nudge.BroadZ);
            band += night * temperature;
            // rise moves by only a tenth of the band nudge; Plain receives it as the height for
            // its swamp and salt-flat checks.
            rise += 0.1 * night * temperature;
        }

        // Temperature falls by 1/4000 per unit of band above TreeReach: a band of 1060 subtracts
        // 0.25.
        var temperature2 = BaseTemperature(wetX, wetZ) - Math.Max(0.0, band - TreeReach) / 4000.0;
        var rain2 = Rain(wetX, wetZ);
        var top = Math.Max(band, height);
        var plain = Plain(temperature2, rain2, band, top, rise, wetX, wetZ);
        // Cold forest and alpine return at once, so no rare or volcanic biome can replace them.
        if (plain is Biome.ColdForest or Biome.Alpine) {
            return new Climate(plain, band, rain2);
        }

        var open = 1.0 - Mild(wetX, wetZ);
        var volcanicStrength = double.NaN;
        // Memoised with NaN as the not-yet-computed marker, so VolcanicDepth runs at most once per
        // call and not at all if no branch asks for it.
        double VolcanicField() => double.IsNaN(volcanicStrength) ? volcanicStrength = VolcanicDepth(temperature2, rain2, top, wetX, wetZ, open) : volcanicStrength;
        // Rare biomes are tried in a fixed order and the first whose test passes wins.
        if (open > 0.0 && _rarity.Fractal(wetX / 6000.0 + 900.0, wetZ / 6000.0 + 900.0, 2) * open > RareAbove) {
            // Each term is a signed depth, so min > 0 means all hold: more than one margin inside
            // wet climate, more than one margin outside volcanic ground, and top below 400.
            if (Math.Min(Math.Min(WetDepth(temperature2, rain2) - 1.0, -1.0 - VolcanicField()), (WornFrom - top) / HeightMargin) > 0.0) {
                return new Climate(Biome.OozeFens, band, rain2);
            }

            // Sampled at the wind point, which carries only the broad nudge.
            var fume = FumeDepth(temperature2, rain2, top, height, windX, windZ, VolcanicField());
            if (fume > 0.0) {
                return new Climate(Biome.FumeValleys, band, rain2);
            }

            // Crystal fields must also lie more than one unit outside fume valleys and have top
            // below 2600.
            if (Math.Min(Math.Min(CrystalHostDepth(temperature2, rain2, band) - 1.0, -1.0 - VolcanicField()), Math.Min(-1.0 - fume, (2600.0 - top) / HeightMargin)) > 0.0) {
                return new Climate(Biome.CrystalFields, band, rain2);
            }
        }

        // Badlands do not depend on the rarity roll: any open column with positive volcanic depth
        // becomes badlands.
        return new Climate(open > 0.0 && VolcanicField() > 0.0 ? Biome.VolcanicBadlands : plain, band, rain2);
    }

    /// <summary>
    /// Thresholds are checked in order: band, then temperature, then rain. Example: band below
    /// 3000, temperature 0.5, rain 0.8 and low 10 reach the temperate branch; rain is at least
    /// SwampFromRain and low is not above 29, so the result is Swamp.
    /// </summary>
    private Biome Plain(double temperature, double rain, double band, double top, double low, int x, int z) {
        if (band >= AlpineFrom) {
            return Biome.Alpine;
        }

        if (temperature < Cold || band >= PinesFrom) {
            // Cold or high land is tundra only when it is both dry and below 1200; otherwise it is
            // cold forest.
            return rain < TundraBelowRain && band < TundraBelow ? Biome.Tundra : Biome.ColdForest;
        }

        if (temperature < Hot) {
            if (rain < GrassBelow) {
                return Biome.Grassland;
            }

            return rain < SwampFromRain || low > 29.0 ? Biome.TemperateForest : Biome.Swamp;
        }

        if (rain < DesertBelowRain) {
            // Hot and dry ground at or above 1200 is grassland; lower, a salt-flat patch needs low
            // under 40 and patch noise above 0.2.
            return top >= DesertBelow ? Biome.Grassland :
                low < HeightMargin && _patches.Sample(x / 400.0 + 7.0, z / 400.0 + 7.0) > 0.2 ? Biome.SaltFlats : Biome.Desert;
        }

        if (rain < RainforestFromRain) {
            return Biome.Grassland;
        }

        // Hot, wet land at or above 1400 turns to temperate forest instead of rainforest.
        return top >= RainforestBelow ? Biome.TemperateForest : Biome.Rainforest;
    }

    /// <summary>
    /// Signed depth, in margins, into the union of warm wet rainforest climate and the temperate
    /// band between GrassBelow rain and Hot. Example: temperature 0.5 and rain 0.6 give max(min(10,
    /// 5), min(10, 7, 12)) = 7.
    /// </summary>
    private static double WetDepth(double temperature, double rain) {
        var rainForest = (rain - RainforestFromRain) / Margin;
        return Math.Max(Math.Min((temperature - Cold) / Margin, rainForest),
            Math.Min(Math.Min((temperature - Cold) / Margin, (Hot - temperature) / Margin), (rain - GrassBelow) / Margin));
    }

    /// <summary>
    /// Positive only when temperature is above Hot and rain is below 0.5.
    /// </summary>
    private static double HotDryDepth(double temperature, double rain) => Math.Min((temperature - Hot) / Margin, (0.5 - rain) / Margin);

    /// <summary>
    /// Union of a cool dry host (rain below TundraBelowRain, and either temperature above Cold
    /// below the pine line or any temperature with band below 1200) and the hot dry host.
    /// </summary>
    private static double CrystalHostDepth(double temperature, double rain, double band) {
        var cool = Math.Min((TundraBelowRain - rain) / Margin, Math.Max(
            Math.Min((temperature - Cold) / Margin, (PinesFrom - band) / HeightMargin),
            (TundraBelow - band) / HeightMargin));
        return Math.Max(cool, Math.Min((temperature - Hot) / Margin, (0.5 - rain) / Margin));
    }

    /// <summary>
    /// Signed depth of volcanic ground as a min of climate, height and two noise tests; each early
    /// return at -1 or below skips the remaining noise samples, since a further min could only
    /// lower the value.
    /// </summary>
    private double VolcanicDepth(double temperature, double rain, double top, int x, int z, double open) {
        // A positive value needs rain below 0.48 (one margin drier than 0.5), temperature above
        // 0.5 and top below 600.
        var depth = Math.Min(Math.Min((0.5 - rain) / Margin - 1.0, (temperature - 0.5) / Margin), (600.0 - top) / HeightMargin);
        if (depth <= -1.0) {
            return depth;
        }

        // The openness-scaled volcanic fractal must pass RareAbove; dividing by 0.05 makes the
        // edge steep.
        depth = Math.Min(depth, (_volcanic.Fractal(x / 5000.0 + HeightMargin, z / 5000.0 + HeightMargin, 2) * open - RareAbove) / HighPines);
        if (depth <= -1.0) {
            return depth;
        }

        // The rock-type fractal must also be below -0.15.
        return Math.Min(depth, (-0.15 - _rockType.Fractal(x / 2600.0, z / 2600.0, 2)) / HighPines);
    }

    private double FumeDepth(double temperature, double rain, double top, int height, int x, int z, double volcanic) {
        // Needs hot-dry or volcanic depth above one unit, and top below FumeBelow.
        var depth = Math.Min(Math.Max(HotDryDepth(temperature, rain), volcanic) - 1.0, (FumeBelow - top) / HeightMargin);
        // Rejecting here skips the four raw-height lookups below.
        if (depth <= -1.0) {
            return depth;
        }

        // Mean raw height 240 blocks away along both axes; the column must lie below it, one unit
        // per 24 blocks, so a mean of 700 at height 652 gives 2.
        var around = (RawHeight(x + ValleyReach, z) + RawHeight(x - ValleyReach, z) + RawHeight(x, z + ValleyReach) + RawHeight(x, z - ValleyReach)) / 4.0;
        return Math.Min(depth, (around - height) / ValleyMargin);
    }

    /// <summary>
    /// Three broad samples give offsets of amplitude 90 for X and Z and 50 for the band; only
    /// Blend.Full adds three fine samples of amplitude 150 and 90. The constant offsets make the
    /// three samples of each field differ, and BroadX and BroadZ always carry only the broad part.
    /// </summary>
    private Nudges Nudge(int x, int z, Blend blend) {
        var broadX = _blendBroad.Sample(x / BroadScale + 17.3, z / BroadScale - 4.1);
        var broadZ = _blendBroad.Sample(x / BroadScale - 31.7, z / BroadScale + 23.9);
        var broadBand = _blendBroad.Sample(x / BroadScale + 59.1, z / BroadScale + 71.3);
        var shaped = new Nudges(BroadReach * broadX, BroadReach * broadZ, BandBroad * broadBand, BroadReach * broadX, BroadReach * broadZ);
        if (blend != Blend.Full) {
            return shaped;
        }

        var fineX = _blendFine.Sample(x / FineScale + 17.3, z / FineScale - 4.1);
        var fineZ = _blendFine.Sample(x / FineScale - 31.7, z / FineScale + 23.9);
        var fineBand = _blendFine.Sample(x / FineScale + 59.1, z / FineScale + 71.3);
        return shaped with {
            X = shaped.X + FineReach * fineX,
            Z = shaped.Z + FineReach * fineZ,
            Band = shaped.Band + BandFine * fineBand
        };
    }

    private double Spread(int x, int z, uint purpose) {
        // The sum of two hashes gives a triangle-shaped spread centred on zero rather than a flat
        // one.
        return ((double)Hash(x, z, purpose) + Hash(x, z, purpose + 1u)) / 4294967295.0 - 1.0;
    }

    /// <summary>
    /// Alpine shares the cold forest entry; a biome with no entry gets the default TreeKind.
    /// </summary>
    private TreeKind TreeKindFor(Biome biome) => _treeKinds.GetValueOrDefault(biome == Biome.Alpine ? Biome.ColdForest : biome);

    /// <summary>
    /// Temperate forest drops to an eighth of the chance where tree noise is 0.2 or less. In cold
    /// forest and alpine, dry ground (rain below GrassBelow) keeps a third, and the thinned total
    /// is split with lodgepoles.
    /// </summary>
    private double TreeChance(TreeKind kind, Biome biome, in Climate climate, int x, int z) {
        if (biome == Biome.TemperateForest) {
            return _trees.Sample(x / TreeReach, z / TreeReach) > 0.2 ? kind.Chance : kind.Chance / 8.0;
        }

        if (biome is Biome.ColdForest or Biome.Alpine) {
            // At band 3000 half of the thinned chance goes to lodgepoles; at 3200 and above pines
            // get none of it.
            return kind.Chance * (climate.Rain < GrassBelow ? OpenPines : 1.0) * PineThinning(climate.Band) * (1.0 - LodgepoleShare(climate.Band));
        }

        return kind.Chance;
    }

    /// <summary>
    /// Lodgepole chance multiplier, zero outside cold forest and alpine.
    /// </summary>
    private static double Lodgepoles(Biome biome, double band) =>
        biome is Biome.ColdForest or Biome.Alpine ? LodgepoleShare(band) * PineThinning(band) : 0.0;

    /// <summary>
    /// Ramps from 0 at 2800 to 1 at 3200: a band of 3000 gives 0.5.
    /// </summary>
    private static double LodgepoleShare(double band) => Math.Clamp((band - LodgepolesFrom) / 400.0, 0.0, 1.0);

    /// <summary>
    /// One spot per 3×3 patch, at offset 0 or 1 on each axis chosen by two hash bits, so spots in
    /// neighbouring patches are at least two blocks apart along the axis where they differ.
    /// </summary>
    private bool LodgepoleSpot(int x, int z) {
        var px = FloorDiv(x, LodgepolePatch);
        var pz = FloorDiv(z, LodgepolePatch);
        var slot = Hash(px, pz, 0x10D6E901u);
        return x - px * LodgepolePatch == (int)(slot & 1u) && z - pz * LodgepolePatch == (int)((slot >> 1) & 1u);
    }

    /// <summary>
    /// One spot per 16-block patch, at offsets 5 to 10 on each axis, so spots in neighbouring
    /// patches are at least 11 blocks apart along that axis.
    /// </summary>
    private bool WeeperSpot(int x, int z) {
        var px = FloorDiv(x, WeeperPatch);
        var pz = FloorDiv(z, WeeperPatch);
        var slot = Hash(px, pz, 0x3EE9E001u);
        return x - px * WeeperPatch == 5 + (int)(slot % 6u) && z - pz * WeeperPatch == 5 + (int)((slot / 6u) % 6u);
    }

    /// <summary>
    /// Rounds toward negative infinity for positive b: FloorDiv(-1, 3) = 0 / 3 - 1 = -1 and
    /// FloorDiv(-4, 3) = -1 - 1 = -2.
    /// </summary>
    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : (a + 1) / b - 1;

    /// <summary>
    /// Each 48-block patch has one candidate trunk at offsets 12 to 35 on each axis.
    /// </summary>
    private (int X, int Z) BanyanSpotOf(int px, int pz) =>
        (px * BanyanPatch + 12 + (int)(Hash(px, pz, 0xBA27A001u) % 24u),
         pz * BanyanPatch + 12 + (int)(Hash(px, pz, 0xBA27A002u) % 24u));

    /// <summary>
    /// The patch holds a banyan when its Roll is below BanyansIn.
    /// </summary>
    private bool BanyanIn(int px, int pz) => Roll(px, pz, 0xBA27A003UL) < BanyansIn;

    /// <summary>
    /// Scans every patch whose range can reach within BanyanReach of the block and reports whether
    /// an active banyan trunk that close stands in rainforest.
    /// </summary>
    private bool UnderBanyan(int x, int z) {
        const int Reach = BanyanReach;
        for (var pz = FloorDiv(z - Reach, BanyanPatch); pz <= FloorDiv(z + Reach, BanyanPatch); pz++) {
            for (var px = FloorDiv(x - Reach, BanyanPatch); px <= FloorDiv(x + Reach, BanyanPatch); px++) {
                var (cx, cz) = BanyanSpotOf(px, pz);
                if (!BanyanIn(px, pz) || (x - cx) * (x - cx) + (z - cz) * (z - cz) > Reach * Reach) {
                    continue;
                }

                // The trunk's own jittered climate decides, so a block just outside rainforest can
                // still lie under a rainforest banyan.
                var at = RawHeight(cx, cz);
                var under = ClimateAt(cx, cz, at, Blend.Full, tree: true);
                if (under.Biome == Biome.Rainforest) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True only at the patch's exact trunk block; climate is not checked here.
    /// </summary>
    private bool BanyanSpot(int x, int z) {
        var px = FloorDiv(x, BanyanPatch);
        var pz = FloorDiv(z, BanyanPatch);
        var spot = BanyanSpotOf(px, pz);
        return spot.X == x && spot.Z == z && BanyanIn(px, pz);
    }

    /// <summary>
    /// Smoothstep of grove noise between 0.05 and 0.2, mapped from 1/15 to 1. Example: noise 0.125
    /// gives t = 0.5 and a result of 1/15 + 14/15 × 0.5 ≈ 0.533.
    /// </summary>
    private double Groves(int x, int z) {
        var warp = _trees.Sample(x / 47.0 + 410.37, z / 47.0 - 290.61);
        var t = Math.Clamp((warp - HighPines) / 0.15, 0.0, 1.0);
        return LodgepolesBetween + (1.0 - LodgepolesBetween) * t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// Linear between 3600 and 4200: a band of 3900 gives 1 - 0.95 × 0.5 = 0.525.
    /// </summary>
    private static double PineThinning(double band) => band <= 3600.0 ? 1.0 : band >= 4200.0 ? HighPines : 1.0 - 0.95 * (band - 3600.0) / 600.0;

    /// <summary>
    /// The derive indices 20 to 25 tie each field to the seed; changing any of them reshapes every
    /// cave.
    /// </summary>
    private void InitCaves() {
        _tunnelA = new GradientNoise(SplitMix64.Derive(Seed, 20));
        _tunnelB = new GradientNoise(SplitMix64.Derive(Seed, 21));
        _caverns = new GradientNoise(SplitMix64.Derive(Seed, 22));
        _cavernDetail = new GradientNoise(SplitMix64.Derive(Seed, 23));
        _caveRegion = new GradientNoise(SplitMix64.Derive(Seed, 24));
        _chasmShape = new GradientNoise(SplitMix64.Derive(Seed, 25));
    }

    /// <summary>
    /// Rock adds a bias (limestone 0.25, basalt-like 0.05, other -0.15) to the region fractal
    /// before the clamp. Example: limestone with fractal 0 gives (0 + 0.25 - 0.05) / 0.3 ≈ 0.67.
    /// </summary>
    private double CaveStrength(int x, int z, ushort rock) {
        var bias = rock == _limestone ? 0.25 : rock == _basaltLike ? HighPines : -0.15;
        return Math.Clamp((_caveRegion.Fractal(x / 3000.0 + 500.0, z / 3000.0 + 500.0, 2) + bias - HighPines) / 0.3, 0.0, 1.0);
    }

    /// <summary>
    /// The cavern field is sampled only within four blocks of the layer, so lattice corners one
    /// step outside it still have real values to interpolate; elsewhere it is zero.
    /// </summary>
    private (double Tunnel, double Ceiling, double Cavern) CaveCorner(int x, int y, int z) => (
        _tunnelA.Sample(x / 40.0, y / 28.0, z / 40.0),
        _tunnelB.Sample(x / 40.0 + 31.7, y / 28.0 - 17.3, z / 40.0 + 9.1),
        y is < CavernTop + 4 and > CavernBottom - 4 ? _caverns.Sample(x / 110.0, y / 45.0, z / 110.0) + PeakEasing * _cavernDetail.Sample(x / 30.0, y / 20.0, z / 30.0) : 0.0);

    // Trilinearly interpolated tunnel and cavern fields at a block; cached per lattice corner
    private (double Tunnel, double Ceiling, double Cavern) CaveFields(int x, int y, int z, Dictionary<(int, int, int), (double, double, double)> cache) {
        // Floors to a multiple of CaveGrid, negatives included: -1 maps to -4 and -4 stays -4.
        int ax(int v) => v >= 0 ? v / CaveGrid * CaveGrid : (v - CaveGrid + 1) / CaveGrid * CaveGrid;
        var originX = ax(x);
        var originY = ax(y);
        var originZ = ax(z);
        var fx = (x - originX) / (double)CaveGrid;
        var fy = (y - originY) / (double)CaveGrid;
        var fz = (z - originZ) / (double)CaveGrid;
        double tunnel = 0, ceiling = 0, cavern = 0;
        for (var corner = 0; corner < 8; corner++) {
            var cx = corner & 1;
            var cy = (corner >> 1) & 1;
            var cz = (corner >> 2) & 1;
            // The eight weights sum to 1, so a block on a lattice corner takes that corner's
            // sample unchanged.
            var weight = (cx == 1 ? fx : 1 - fx) * (cy == 1 ? fy : 1 - fy) * (cz == 1 ? fz : 1 - fz);
            var key = (originX + cx * CaveGrid, originY + cy * CaveGrid, originZ + cz * CaveGrid);
            // Neighbouring blocks share corners, so the cache cuts noise sampling to about once
            // per corner.
            if (!cache.TryGetValue(key, out var corners)) {
                corners = CaveCorner(key.Item1, key.Item2, key.Item3);
                cache[key] = corners;
            }

            tunnel += corners.Item1 * weight;
            ceiling += corners.Item2 * weight;
            cavern += corners.Item3 * weight;
        }

        return (tunnel, ceiling, cavern);
    }

    private bool Hollow(int x, int y, int z, in Column column, Dictionary<(int, int, int), (double, double, double)> cache) {
        // Tunnels only run from TunnelBottom up to TunnelCeiling, and only where the column's cave
        // strength is positive.
        var inTunnel = y >= TunnelBottom && column.CaveStrength > 0.0 && y <= TunnelCeiling(in column);
        var inCavern = y <= CavernTop && y >= CavernBottom;
        if (!inTunnel && !inCavern) {
            return false;
        }

        var (tunnel, ceiling, cavern) = CaveFields(x, y, z, cache);
        if (inTunnel) {
            var width = 0.06 * column.CaveStrength;
            // A tunnel follows the line where both fields are near zero at once, which yields a
            // winding tube whose width grows with cave strength.
            if (tunnel * tunnel + ceiling * ceiling < width * width) {
                return true;
            }
        }

        if (inCavern) {
            const double centre = -3500.0;
            const double halfWidth = 500.0;
            // swell is 1 at -3500 and 0 at the layer's edges, so a cavern needs field above 0.0875
            // at the centre but above 0.525 at the boundary.
            var swell = 1.0 - Math.Abs(y - centre) / halfWidth;
            return cavern * 0.8 + swell * 0.35 - 0.42 > 0.0;
        }

        return false;
    }

    /// <summary>
    /// Under water tunnels stop 6 below the surface, under a plant, trunk or building 2 below, and
    /// elsewhere they may reach the surface.
    /// </summary>
    private static int TunnelCeiling(in Column column) =>
        column.Height < column.WaterTop ? column.Height - 6 :
        column.Plant != null || column.TrunkTop != int.MinValue || column.Building != null ? column.Height - 2 : column.Height;

    /// <summary>
    /// Each cell's roll comes from the seed mixed with the cell coordinates, so the result does not
    /// depend on which cell is asked first.
    /// </summary>
    private Chasm? ChasmIn(int cellX, int cellZ) {
        const ulong ChasmTag = 0xC4A53A11;
        const double ChasmsIn = 0.35;
        const int ChasmInset = 600;
        // Values are drawn in the order roll, X, Z, shape; reordering the draws moves every chasm.
        var s = Seed ^ ((uint)cellX * 11694633085474628615ul) ^ ((uint)cellZ * 11507291218515648293ul) ^ ChasmTag;
        var roll = (SplitMix64.Next(ref s) >> 11) / (double)(1ul << 53);
        if (roll >= ChasmsIn) {
            return null;
        }

        // Centres lie 600 to 5399 blocks into the cell on each axis, keeping them away from the
        // cell edges.
        var x = cellX * ChasmCell + ChasmInset + (int)(SplitMix64.Next(ref s) % 4800ul);
        var z = cellZ * ChasmCell + ChasmInset + (int)(SplitMix64.Next(ref s) % 4800ul);
        var (boxX, boxZ) = DepositBoxGrid(x, z);
        // No chasm has its centre within 3800 blocks of the origin on both axes.
        if (Math.Abs(x) < 3800 && Math.Abs(z) < 3800) {
            return null;
        }

        // Chasms are also dropped within 120 blocks of the deposit-box grid point for their
        // position.
        if (Math.Abs(x - boxX * DepositBoxSpacing) < 120 && Math.Abs(z - boxZ * DepositBoxSpacing) < 120) {
            return null;
        }

        return new Chasm(x, z, SplitMix64.Next(ref s));
    }

    /// <summary>
    /// Scans every cell touching the box grown by 40 blocks and keeps chasms whose centre lies
    /// strictly inside that grown box.
    /// </summary>
    private List<Chasm> ChasmsNear(int minX, int minZ, int maxX, int maxZ) {
        const int Reach = 40;
        var found = new List<Chasm>();
        for (var cellX = (int)Math.Floor((minX - Reach) / (double)ChasmCell); cellX <= (int)Math.Floor((maxX + Reach) / (double)ChasmCell); cellX++) {
            for (var cellZ = (int)Math.Floor((minZ - Reach) / (double)ChasmCell); cellZ <= (int)Math.Floor((maxZ + Reach) / (double)ChasmCell); cellZ++) {
                if (ChasmIn(cellX, cellZ) is { } chasm && chasm.X > minX - Reach && chasm.X < maxX + Reach && chasm.Z > minZ - Reach && chasm.Z < maxZ + Reach) {
                    found.Add(chasm);
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Only blocks from the surface down to -3300 can be inside. The radius is 4 + 2.5 × (1 +
    /// noise), which is 6.5 where the noise is 0, and the centre wanders up to 8 times the noise as
    /// y changes.
    /// </summary>
    private bool InChasm(Chasm chasm, int x, int y, int z, int surface) {
        if (y > surface || y < -3300) {
            return false;
        }

        // Each chasm reads its own row of the shape noise, picked from its Shape value.
        var seed = (chasm.Shape % 1000) * 7.3;
        var outer = 4.0 + 2.5 * (1.0 + _chasmShape.Sample(y / 60.0, seed));
        var centerX = chasm.X + 8.0 * _chasmShape.Sample(y / 90.0, seed + 100.0);
        var centerZ = chasm.Z + 8.0 * _chasmShape.Sample(y / 90.0, seed + 200.0);
        // Distances are measured from block centres.
        var dx = x + 0.5 - centerX;
        var dz = z + 0.5 - centerZ;
        return dx * dx + dz * dz < outer * outer;
    }

    /// <summary>
    /// Tests only the surface block itself, against chasms whose centres are within 40 blocks of
    /// the column.
    /// </summary>
    private bool ChasmAtSurface(int x, int z, int height) => ChasmsNear(x, z, x, z).Any(chasm => InChasm(chasm, x, height, z, height));
}
