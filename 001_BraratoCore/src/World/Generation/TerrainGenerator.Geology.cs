/*
 * Builds the underground geology for terrain generation. InitGeology seeds four noise fields,
 * looks up the block ids, and registers the ore deposit kinds with a DepositField, passing
 * DepositGround as its ground callback. Every other method reads fields that InitGeology sets, so
 * it has to run first. BasinLayers gives a column its basin floor and fold, and RockIn then turns
 * those values into layered sedimentary rock or granite basement. ProvinceAt sorts columns into
 * volcanic, limestone or granite. GasPocketAt, SurfaceClue and Placer read from the built deposit
 * field.
 */
using System;
using System.Linq;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    private void InitGeology()
    {
        // Each noise is built with the same Seed but a distinct salt from 40 to 43, so no two of
        // the four fields are created from the same call.
        _basinFloor = new GradientNoise(SplitMix64.Derive(Seed, 40));   // where the basin's floor is
        _folds      = new GradientNoise(SplitMix64.Derive(Seed, 41));   // the folding in the floor
        _bands      = new GradientNoise(SplitMix64.Derive(Seed, 42));   // strata banding
        _cluePatches = new GradientNoise(SplitMix64.Derive(Seed, 43));  // surface clues, where they show

        _sandstone = Id("sandstone");
        _shale = Id("shale");
        _rotten = Id("rotten_rock");
        _rustySoil = Id("rusty_soil");
        _greenCrust = Id("green_crust");
        _foolsGold = Id("fools_gold");
        _imberGravel = Id("imber_gravel");
        _liskGravel = Id("lisk_gravel");
        _brassy = Id("brassy_ore");
        _redRudane = Id("red_rudane_ore");
        _rudaneNuggets = Id("rudane_nuggets");
        _seraltGravel = Id("seralt_gravel");
        _sodaCrust = Id("soda_crust");
        _boronCrust = Id("boron_crust");
        _caveCrust = Id("cave_crust");
        _brine = Id("brine");

        // These sets read _limestone, _graniteLike and _basaltLike, which this method does not
        // assign. Those fields must already hold their ids when InitGeology runs.
        var hosts = H(_limestone, _sandstone, _shale, _graniteLike, _basaltLike);
        var sedimentary = H(_limestone, _sandstone, _shale);
        var stone = H(_graniteLike, _basaltLike);
        var brassyId = Id("brassy_ore");
        string brassyFelding = Ax("brassy_ore");
        // The imber, lisk and seralt kinds are stored in fields, not only added to the list,
        // because Placer queries them again directly to decide where placer gravel lies.
        _imberKind = new DepositKind(Id("imber_vein"), DepositStyle.Vein, stone, 0x6CUL, HighPines, 1d, 0.60, 12.0, 0.035, 3.0, HighPines, 1e-2, 10.0, 200d, 2000d, 1d, 1500d, 0.6, RiverNoiseSlope, 0.15, 0.006, 0.012, 0.12, 0, true, 2);
        _liskKind = new DepositKind(Id("lisk_ore"), DepositStyle.Vein, H(_graniteLike), 0x69UL, 0d, 1d, 0d, 0d, 0d, 2.0, 0.12, 0d, 2.5, 100d, 1000d, 1d, 600d, 1.2, BankNoise, 0.5, Margin, PeakEasing, TundraBelowRain);
        _seraltKind = new DepositKind(Id("seralt_gravel"), DepositStyle.Pod, stone, 0x85UL, 1d, 1d, 1d, CurrentPerFall, Margin, 4d, 0.15, 0d, 0d, 0d, 0d, 1d, 1d, 0d, 1e-3, 0.2, 6e-4, 1.6e-3, 1e-1);

        // DepositField gets the seed, the kind list and DepositGround as a callback. rock_salt
        // appears twice, once as a Seam and once as a Pipe with its own settings, so one block can
        // come from two deposit shapes.
        _deposits = new DepositField(Seed, new[]
        {
            new DepositKind(Id("red_hald_ore"), DepositStyle.Seam, hosts, 0x65UL, 1d, BankSlope, 0.7, 0d, 0d, 3d, HighPines, 0.12, 3d, 0d, 1500d, 2.5, 3000d, 1.5, 0.2, 0.6, 0.04, 0.6, 0.45,
                -1, false, 0, null, 0d, null, _rustySoil),
            new DepositKind(Id("coal"), DepositStyle.Seam, sedimentary, 0x67UL, 1d, 0d, 0d, 0d, 0d, 9d, 0d, 0d, 0.6, 10d, 500d, 1d, 40000d, 1d, 0.7, PeakEasing, GentleBankSlope, BanyansIn, 0.15,
                -1, false, 2, GasKind.Redan, 2000d),
            new DepositKind(brassyId, DepositStyle.Vein, hosts, 0x66UL, 0.15, 1d, 1d, 9d, 0.06, 2.5, HighPines, 0.04, 6d, CurrentPerFall, 1200d, 2d, 800d, 1.3, 0.1, 0.55, Margin, TundraBelowRain, GentleBankSlope,
                -1, false, 0, GasKind.Yeast, 1000d, null, _greenCrust, 0d, 0.04),
            _liskKind,
            new DepositKind(Id("kael_ore"), DepositStyle.Pod, H(_limestone, _graniteLike), 0x6BUL, 1d, TundraBelowRain, 0.1, 0d, 0d, 2.5, BankNoise, 0.03, 2.5, BandBroad, 1000d, 1.3, 1500d, 1.2, 0.07, 0.5, Margin, 0.2, TundraBelowRain,
                -1, false, 0, GasKind.Yeast, 1000d),
            new DepositKind(Id("ostrel_ore"), DepositStyle.Vein, H(_basaltLike), 0x6AUL, 0d, 0d, 1d, 0d, 0d, 1.2, 0.15, 0d, 6d, 100d, 1500d, 1d, 150d, 1.1, 0.45, 0.3, PeakEasing, 0.75, 0.2,
                -1, false, 2, null, 0d, null, Id("glassy_float")),
            _imberKind,
            new DepositKind(_block13, DepositStyle.Vein, stone, 0x68UL, GentleBankSlope, 1d, 1d, 16d, 0.025, 6d, 0.1, 0d, 1.1, 500d, 2500d, 1d, 2000d, 0.5, 0.025, BankNoise, Margin, 0.03, HighPines,
                DepositBoxSpacing, true, 4, GasKind.Redan, 1.0),
            new DepositKind(_foolsGold, DepositStyle.Pod, H(_graniteLike, _basaltLike, _shale), 0x6DUL, 0.3, 1d, 1d, 9.0, 0.06, 2.5, HighPines, 0.04, 4d, 0d, 1500d, 1.3, BroadScale, 1.4, 0.15, 0.6, 0.03, 0.5, 0.5,
                -1, false, 0, null, 0d, brassyFelding),
            new DepositKind(Id("black_hald_ore"), DepositStyle.Pod, stone, 0x6EUL, 0d, 1d, 1d, 0d, 0d, 3d, HighPines, 0.1, 0.45, 100d, 1500d, 1d, 2000d, 1.4, TundraBelowRain, 0.5, BankNoise, 0.7, 0.45),
            new DepositKind(Id("morv_ore"), DepositStyle.Vein, hosts, 0x6FUL, 0.15, 1d, 1d, 9.0, 0.06, 2.5, HighPines, 0.04, 1.5, 100d, 1000d, 1d, BroadScale, 1.2, BankNoise, 0.5, Margin, PeakEasing, TundraBelowRain,
                -1, false, 0, GasKind.Yeast, 1000d, brassyFelding),
            new DepositKind(Id("vairn_ore"), DepositStyle.Vein, H(_graniteLike, _basaltLike, _limestone), 0x70UL, 0.5, 1d, 1d, 9d, 0.06, 2.5, HighPines, 0.04, 1.2e-2, BandBroad, 800d, 1d, TreeReach, 0.6, 0.03, 0.2, Margin, 4.5e-2, 0.12,
                0, true, 0, null, 0d, brassyFelding),
            new DepositKind(Id("brann_ore"), DepositStyle.Pod, sedimentary, 0x71UL, 1d, 0.2, 0d, 0d, 0d, 2.5, BankNoise, 0.03, WeepersIn, CurrentPerFall, 600d, 1.2, 800d, 1.2, 0.3, 0.45, BankNoise, 0.7, TundraBelowRain,
                -1, false, 0, null, 0d, Ax("kael_ore")),
            new DepositKind(Id("ostrel_needles"), DepositStyle.Vein, H(_basaltLike), 0x72UL, 0d, 0d, 1d, 0d, 0d, 1.2, 0.15, 0d, BankSlope, 6e2, 2000d, 1d, 200d, 1d, 0.12, TundraBelowRain, HighPines, PeakEasing, PeakEasing,
                -1, false, 0, null, 0d, Ax("ostrel_ore")),
            new DepositKind(Id("cinnabar"), DepositStyle.Pod, H(_basaltLike), 0x73UL, 0d, 0d, 1d, 0d, 0d, 2d, 0.1, 0d, 0.6, 0d, 200d, 1d, 120d, BanyansIn, 0.06, TundraBelowRain, Margin, 0.15, PeakEasing),
            new DepositKind(Id("tordane_ore"), DepositStyle.Lens, H(_limestone, _graniteLike), 0x74UL, 1d, 0.3, 0d, 0d, 0d, 3.0, 0.1, 0d, 0.1, BroadScale, 1.5e3, 1d, 6e2, 1d, 0.04, TundraBelowRain, 0.015, 0.1, PeakEasing),
            new DepositKind(Id("oriax_ore"), DepositStyle.Vein, H(_graniteLike, _sandstone), 0x75UL, 0.33, 1d, 0d, 0d, 0d, 4d, 0.1, 0d, 0.2, 1.0e2, 1.5e3, 1d, 5e2, 1d, 0.01, TundraBelowRain, 0.003, 0.03, PeakEasing),
            new DepositKind(Id("quartz_vein"), DepositStyle.Vein, H(_graniteLike), 0x76UL, 0d, 1d, 0d, 0d, 0d, 2d, 0d, 0.3, 0.45, 0d, 1.5e3, 1.5, 200d, 1.3, 0.6, GentleBankSlope, 0.2, 0.95, 0.3),
            new DepositKind(Id("kolm_crystals"), DepositStyle.Vein, H(_graniteLike), 0x77UL, 0d, 1d, 0d, 0d, 0d, 3d, 0.1, 0d, 0.09, 200d, 1.5e3, 1d, 1200d, 1d, 0.12, TundraBelowRain, HighPines, PeakEasing, PeakEasing),
            new DepositKind(Id("bressim_gems"), DepositStyle.Vein, H(_graniteLike), 0x78UL, 0d, 1d, 0d, 0d, 0d, 3d, 0.1, 0d, 6e-3, 200d, 1.5e3, 1d, TreeBandReach, 6e-1, Margin, 0.2, 0.012, 0.03, 0.1,
                0, true, 0, null, 0d, Ax("kolm_crystals")),
            new DepositKind(Id("quessa_crystals"), DepositStyle.Vein, H(_graniteLike), 0x79UL, 0d, 1d, 0d, 0d, 0d, 3d, 0.1, 0d, 0.005, 200d, 1.5e3, 1d, CurrentPerFall, 0.6, BankNoise, 0.2, HighPines, 0.12, 0.1,
                0, true, 0, null, 0d, Ax("kolm_crystals")),
            new DepositKind(Id("velk_cubes"), DepositStyle.Vein, H(_graniteLike, _limestone), 0x7AUL, 0.6, 1d, 0.2, 0d, 0d, 2.5, HighPines, HighPines, TundraBelowRain, CurrentPerFall, 800d, 1.2, 500d, 1.2, PeakEasing, 0.45, BankNoise, 0.6, TundraBelowRain),
            new DepositKind(Id("olivine"), DepositStyle.Pod, H(_basaltLike), 0x7BUL, 0d, 0d, 1d, 0d, 0d, 3d, 0.1, 0d, 1.5, BandBroad, 1500d, 1d, 5000d, 1.3, GentleBankSlope, GentleBankSlope, 0.15, WeepersIn, 0.3),
            new DepositKind(Id("graphite"), DepositStyle.Lens, H(_graniteLike), 0x7CUL, 0d, 1d, 0d, 0d, 0d, 3d, 0.1, 0d, 0.2, 1.0e2, 1.5e3, 1d, 1500d, 1.2, 0.1, 0.45, 0.03, 0.3, TundraBelowRain),
            new DepositKind(Id("pipe_rock"), DepositStyle.Pipe, hosts, 0x7DUL, 0.3, 1d, 0.5, 0d, 0d, 8d, 0.15, 0d, 0.005, BroadScale, 2000d, 1d, 2.0e4, 0.5, 5e-6, 0.2, 3e-6, 1.0e-5, 0.1,
                0, true, 0, null, 0d, null, Id("blue_float")),
            new DepositKind(Id("rock_salt"), DepositStyle.Seam, sedimentary, 0x7EUL, 1d, 0d, 0d, 0d, 0d, 6d, 0.1, 0d, 0.6, 0d, BroadScale, 1.5, 5.0e4, 1d, 0.95, 0.1, BankSlope, 0.99, HighPines),
            new DepositKind(Id("rock_salt"), DepositStyle.Pipe, sedimentary, 0x7FUL, 1d, 0d, 0d, 0d, 0d, 8d, 0.1, 0d, 0.15, 100d, 1000d, 1d, 5.0e5, BankSlope, 0.95, 0.1, BankSlope, 0.99, HighPines),
            new DepositKind(Id("bitter_salt"), DepositStyle.Lens, sedimentary, 0x80UL, 1d, 0d, 0d, 0d, 0d, 6d, 0.1, 0d, 0.2, 0d, BroadScale, 1.5, 2.0e4, 1d, 0.3, GentleBankSlope, 0.1, 0.6, 0.2,
                -1, false, 0, null, 0d, Ax("rock_salt")),
            new DepositKind(Id("plaster_stone"), DepositStyle.Seam, sedimentary, 0x81UL, 1d, 0d, 0d, 0d, 0d, 4d, 0d, 0d, 1.5, 0d, 600d, 1.5, 2.0e4, 1.2, WeepersIn, 0.2, 0.5, 0.98, 0.1),
            new DepositKind(Id("phosphate_rock"), DepositStyle.Seam, sedimentary, 0x82UL, 1d, 0d, 0d, 0d, 0d, 5d, 0.1, 0d, 1d, 0d, BroadScale, 1.5, 1.5e4, 1.2, PeakEasing, GentleBankSlope, BankNoise, TundraBelowRain, 0.3),
            new DepositKind(Id("oily_sandstone"), DepositStyle.Lens, H(_sandstone), 0x83UL, 1d, 0d, 0d, 0d, 0d, 8d, 0.1, 0d, 0.12, 2.0e2, 1.2e3, 1d, 2.0e5, 1d, 0.15, 0.3, HighPines, PeakEasing, 0.2,
                -1, false, 0, GasKind.Redan, 2.0e4, null, 0, PeakEasing),
            new DepositKind(Id("drusk_nodules"), DepositStyle.Pod, stone, 0x84UL, 0.3, 1d, 1d, 0d, 0d, 3d, HighPines, 0.15, 0.3, 150d, 1.2e3, 1d, 5d, 0.3, 0.1, 0.2, 0.07, 0.14, 0.1,
                0),
            _seraltKind,
        }, DepositGround);
    }

    /// <summary>
    /// Surface height comes from the rough natural ground, but the province is computed from
    /// RawHeight. The third value is half the surface, computed in float and widened to double. For
    /// example, a surface of 120 gives (120, province, 60.0).
    /// </summary>
    private (int, Province, double) DepositGround(int x, int z)
    {
        int surface = NaturalGround(x, z, rough: true).Height;
        return (surface, ProvinceAt(x, z, RawHeight(x, z)), surface * 0.5f);
    }

    /// <summary>
    /// Public entry point: computes the raw height itself and then delegates, so callers need only
    /// coordinates.
    /// </summary>
    public Province ProvinceAt(int x, int z) => ProvinceAt(x, z, RawHeight(x, z));

    /// <summary>
    /// Checks run in a fixed order. A basalt column, or any column in the VolcanicBadlands or
    /// FumeValleys biome, is Volcanic, even when its rock is limestone. Otherwise limestone gives
    /// Limestone, and every other rock, including sandstone and shale, falls through to Granite.
    /// </summary>
    private Province ProvinceAt(int x, int z, int raw)
    {
        var column = RockAt(x, z, raw);
        bool volcanic = column == _basaltLike
                        || BiomeAt(x, z, raw) is Biome.VolcanicBadlands or Biome.FumeValleys;
        return volcanic ? Province.Volcanic : column == _limestone ? Province.Limestone : Province.Granite;
    }

    public GasPocket GasPocketAt(BlockPos position)
    {
        // Only pockets that the field reports near this position's chunk are checked, so a pocket
        // missing from that list is never found here.
        var pockets = _deposits.Near(position.Chunk).Pockets;
        // Returns the first pocket in list order that holds the block, so where pockets overlap
        // the earlier one wins. Returns the default when no pocket holds it.
        return pockets.FirstOrDefault(p => p.Holds(position.X, position.Y, position.Z));
    }

    private ushort RockIn(in Column column, int x, int y, int z)
    {
        // int.MinValue marks a column with no basin, so the column's own rock is used at every
        // depth.
        if (column.BasinFloor == int.MinValue) return column.Rock;          // open ground - one answer
        if (y < column.BasinFloor) return _graniteLike;                      // below the basin: basement
        // Bands slope along the broad wave (BroadScale).
        double phase = (y + column.Fold) / 20d + _bands.Sample(x / BroadScale, z / BroadScale) * 0.6;
        // The state depends only on Seed and the band index, not on x or z, so a band keeps one
        // rock type across every column it passes through. The multiply is unchecked so it wraps
        // instead of throwing.
        var state = Seed ^ unchecked((ulong)((long)Math.Floor(phase) * -6752110988234923001L)) ^ 0xBA5E1A7EUL;
        // The top 53 bits divided by 2^53 give a value in [0, 1).
        var roll = (SplitMix64.Next(ref state) >> 11) / 9007199254740992d;
        // A roll below 0.45 gives limestone. Otherwise the roll is compared with SwampFromRain to
        // choose between sandstone and shale.
        return roll < 0.45 ? _limestone : roll < SwampFromRain ? _sandstone : _shale;
    }

    private (int Floor, int Fold) BasinLayers(int x, int z, int height)
    {
        // Floor 200-2000 below this column's own surface.
        int floor = height - (200 + (int)((_basinFloor.Fractal(x / 6000d, z / 6000d, 2) + 0.5) * 1800d));
        // The fold changes on a 1600-block scale and is truncated toward zero. A fractal of 0.25
        // gives 15.
        int fold = (int)(_folds.Fractal(x / 1600d, z / 1600d, 2) * 60);
        return (floor, fold);
    }

    /// <summary>The clue of a nearby deposit, shown only along noise crests (~9-block patches).</summary>
    private ushort? SurfaceClue(int x, int z) =>
        _cluePatches.Sample(x / 9d, z / 9d) > -0.05 ? _deposits.ClueAt(x, z) : null;

    /// <summary>Placer gravel over seralt, imber and (in granite) lisk deposits, each on a share of the columns.</summary>
    private ushort? Placer(int x, int z)
    {
        // One roll per column, with a fixed salt, is shared by all three checks, so the same
        // column tends to pass or fail all of them together.
        double roll = Roll(x, z, 0x91ACE4A1UL);
        // Seralt is checked first, so where its ore overlaps imber or lisk, seralt gravel wins.
        if (_seraltKind.OreAt(x, z, Seed, 0.50, out _) && roll < PeakEasing) return _seraltGravel;
        if (_imberKind.OreAt(x, z, Seed, 0.45, out _) && roll < TundraBelowRain) return _imberGravel;
        // Because && short-circuits, ProvinceAt and its RawHeight lookup run only after both the
        // ore and roll tests pass. Granite here also covers sandstone and shale columns, as
        // ProvinceAt classifies them.
        if (_liskKind.OreAt(x, z, Seed, 0.45, out _) && roll < 0.30
            && ProvinceAt(x, z) == Province.Granite) return _liskGravel;
        // Returns null when no placer applies, and the column keeps whatever surface it would
        // otherwise have.
        return null;
    }
}
