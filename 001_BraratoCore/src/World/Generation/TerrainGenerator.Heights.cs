/*
 * Builds the ground column for one block position and the height fields it stands on.
 * GroundColumnAt takes a square's column, or else the levelled or the natural ground height. It
 * reads climate and rock from the raw noise height, and lets SurfaceFor pick layers by biome. It
 * then runs an ordered chain of overrides: market paving, river bed, cliff rock, surface clue,
 * tree and plant, and the first rule that returns wins. The raw height is a smooth multi-scale
 * noise surface plus a wear term of grooves cut along a blended fall line. The canyon and cliff
 * helpers test those same fields to find steep ground.
 */
using System;
using System.Collections.Concurrent;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// <summary>
    /// With natural set, squares and levelling are skipped and the untouched terrain comes back;
    /// callers such as the market paving depth use it to measure how far the levelled ground moved.
    /// </summary>
    private Column GroundColumnAt(int x, int z, bool natural)
    {
        // Squares first. Only natural columns miss them, which is what lets a square
        // pave the land out.
        if (!natural && SquareColumn(x, z) is { } piece)
        {
            return SquareGroundColumn(x, z, piece);
        }

        int height;
        bool underWater;
        int depth;
        if (!natural)
        {
            // Only what the base built reads the levelling back.
            (height, depth, underWater) = LevelledGround(x, z);
        }
        else
        {
            // The water rule takes its depth from rung zero's profile.
            (height, depth, underWater) = NaturalGround(x, z, true);
        }

        // Climate and rock are keyed to the raw noise height, not the levelled or square height,
        // so levelling never changes a column's biome or stratum.
        int raw = RawHeight(x, z);

        var climate = ClimateAt(x, z, raw);
        var biome = climate.Biome;
        var rock = RockAt(x, z, raw);

        // Fresh water needs both the underWater flag and a positive depth; a column with depth 0
        // or below gets _saltWater even when underWater is set.
        ushort waterBlock = underWater && depth > 0 ? _water : _saltWater;

        var column = SurfaceFor(biome, x, z, height, rock, climate.Band);

        // The bed's water table.
        column.WaterTop = Math.Max(depth, 0);
        column.WaterBlock = waterBlock;

        // ground holds the column as built so far; each later rule starts again from ground, and a
        // rule that falls through writes its change back into ground so the rules after it keep
        // that change.
        Column ground = column;
        if (rock == _limestone)
        {
            // Basin floor and fold layers are only filled in where the stratum is limestone.
            var (basinFloor, fold) = BasinLayers(x, z, height);
            column = ground;
            column.BasinFloor = basinFloor;
            column.Fold = fold;
            ground = column;
        }

        if (!natural && InMarketGrounds(x, z))
        {
            // Paving filler reaches three blocks below the natural ground, and never less than 3
            // deep. For example, levelled height 12 over natural height 8 gives 12 - 8 + 3 = 7;
            // levelled ground below the natural height falls back to 3.
            var top = Math.Max(3, height - NaturalGround(x, z, true).Item1 + 3);
            column = ground;
            column.Top = _paving;
            column.SubTop = null;
            column.Filler = _foundersDark;
            column.FillerDepth = top;
            column.Plant = null;
            return column;
        }

        // The channel's bed cuts into whatever ground lies where the river runs,
        // so it sits before every surface rule below and wins over each of them.
        if (underWater && height < depth)
        {
            // banks runs from 0 at two blocks of water or less up to 1 at twelve or more. For
            // example, depth 20 over bed height 13 gives (20 - 13 - 2) / 10 = 0.5.
            double banks = Math.Clamp((depth - height - 2) / 10d, 0d, 1d);
            double blend = 0.6 * _soil.Sample(x / TreeBandReach + 11d, z / TreeBandReach)
                + GentleBankSlope * _soil.Sample(x / 9d + 37d, z / 9d - 5d);
            double dither = GentleBankSlope * (Roll(x, z, 3201632894UL) - 0.5);
            // A block from Placer takes precedence. Otherwise, deep water adds up to +0.6 toward
            // clay and shallow water up to -0.6 toward gravel, on top of two noise scales and a
            // small per-column dither that breaks up the border.
            ushort pan = Placer(x, z) ?? (blend + 1.2 * (banks - 0.5) + dither > 0d
                ? Id("clay")
                : Id("gravel"));
            column = ground;
            column.Top = pan;
            column.SubTop = null;
            column.Plant = null;
            return column;
        }

        // Columns below zero, columns SurfaceFor already gave a plant, and chasm openings keep
        // their biome surface with no cliff, clue, tree or plant rule.
        if (height < 0 || column.Plant is not null || ChasmAtSurface(x, z, height))
        {
            return column;
        }

        // Cliff faces show bare stratum rock all the way down, with no soil layer.
        if (IsCliff(x, z, height))
        {
            column = ground;
            column.Top = rock;
            column.SubTop = null;
            column.Filler = rock;
            column.FillerDepth = 0;
            return column;
        }

        // A clue mineral showing through the soil marks what runs beneath: it
        // does not change which stratum the column reads, only what the surface
        // is made of.
        if (SurfaceClue(x, z) is { } clue && column.Top != _tarSeep)
        {
            column = ground;
            column.Top = clue;
            ground = column;
        }

        // A tree returns at once, so a tree column never also gets a plant.
        if (TreeAt(x, z, natural) is { } tree)
        {
            // Bare alpine rock under a trunk is replaced by frost moss; any other top under a tree
            // stays as it was.
            ushort treeTop = biome == Biome.Alpine && column.Top == rock
                ? Id("frost_moss") : column.Top;
            column = ground;
            column.Top = treeTop;
            column.TrunkTop = height + tree.Height;
            column.TrunkBlock = tree.Kind.Trunk;
            return column;
        }

        column = ground;
        // _greenCrust tops never grow plants.
        column.Plant = column.Top != _greenCrust ? PlantFor(biome, x, z, height) : null;
        return column;
    }

    /// <summary>
    /// Maps a biome to its layered surface. patches is one shared noise field that several biomes
    /// threshold differently to scatter alternate tops.
    /// </summary>
    private Column SurfaceFor(Biome biome, int x, int z, int height, ushort rock, double band)
    {
        // The soil layer's depth, 3..6. Sampled at its own scale so it does not
        // track the edge of whatever is above it.
        int soilDepth = 3 + (int)Math.Round((_soil.Sample(x / HeightMargin, z / HeightMargin) + 1d) * 1.5);

        double patches = _patches.Sample(x / 18d, z / 18d);

        ushort soil = Id("soil");
        switch (biome)
        {
            case Biome.Seabed:
                return new Column(height,
                    _soil.Sample(x / 90d + BandBroad, z / 90d + BandBroad) > 0.1 ? Id("clay") : Id("gravel"),
                    null,
                    Id("sand"), 2, rock);
            case Biome.Coast:
                ushort coast = patches > 0.45 && rock == _basaltLike ? Id("black_sand") : Id("sand");
                return new Column(height, coast, null, Id("sand"), 3, rock);
            // The guarded case must stay above the plain Alpine case; above the snow line the
            // whole column is snow over rock.
            case Biome.Alpine when band >= SnowLine(x, z):
                return new Column(height, Id("snow"), null, rock, 0, rock);
            case Biome.Alpine:
                // rise climbs from 0 at band 3600 to 1 at band 4200, raising the moss threshold.
                // At band 3900, rise is 0.5 and the threshold is -0.25 + 0.6 = 0.35, so moss thins
                // out toward the snow line.
                double rise = Math.Clamp((band - 3600d) / 600d, 0d, 1d);
                return new Column(height, patches > -0.25 + 1.2 * rise ? Id("frost_moss") : rock, null, rock, 0, rock);
            case Biome.Grassland:
                return new Column(height, Id("grassy_soil"), BogOreUnder(x, z, height), soil, soilDepth, rock);
            case Biome.TemperateForest:
                return IsTarSeep(x, z, height)
                    ? new Column(height, _tarSeep, _tarSeep, soil, soilDepth, rock)
                    : new Column(height, Id("moss_turf"), BogOreUnder(x, z, height), soil, soilDepth, rock);
            case Biome.ColdForest:
                return new Column(height, patches > TundraBelowRain ? Id("snow") : Id("frost_moss"), null, soil, soilDepth, rock);
            case Biome.Tundra:
                return new Column(height, patches > 0.1 ? Id("snow") : Id("frost_moss"), Id("peat"), soil, soilDepth, rock);
            case Biome.Swamp:
                return new Column(height, Id("mire"), patches > 0.2 ? _bogOre : Id("peat"), Id("peat"), soilDepth, rock);
            case Biome.Rainforest:
                return new Column(height, Id("crimson_turf"), null, soil, soilDepth + 1, rock);
            case Biome.Desert:
                return new Column(height, Id("rust_sand"), null, Id("rust_sand"), 5, rock);
            case Biome.SaltFlats:
                return new Column(height, SaltFlatTop(x, z, patches), Id("salt_crust"), Id("clay"), 3, rock);
            case Biome.VolcanicBadlands:
                return new Column(height,
                    patches > 0.62 ? Id("vent_rock") : Id("black_ash"),
                    null, Id("basalt_rubble"), 2, rock);
            case Biome.OozeFens:
                return _tar.Sample(x / 12d + 70d, z / 12d + 70d) > PeakEasing
                    ? new Column(height, _tarSeep, _tarSeep, Id("fen_mud"), soilDepth, rock)
                    : new Column(height, Id("fen_mud"), null, Id("fen_mud"), soilDepth, rock);
            case Biome.CrystalFields:
                return new Column(height, Id("glass_grit"), null, Id("glass_grit"), 3, rock);
            default: // FumeValleys
                return new Column(height,
                    patches > 0.55 ? Id("vent_rock") : patches > PeakEasing ? Id("zarn_crust") : Id("black_ash"),
                    null, Id("basalt_rubble"), 2, rock);
        }
    }

    /// <summary>
    /// Bog ore shows under the top only at heights of 5 or less, and only where the bog noise
    /// passes PeakEasing.
    /// </summary>
    private ushort? BogOreUnder(int x, int z, int height) =>
        height <= 5 && _bog.Sample(x / TreeBandReach, z / TreeBandReach) > PeakEasing ? _bogOre : null;

    /// <summary>
    /// roll is a per-column value from a fixed seed, so the same column always picks the same
    /// plant. colony marks patches where the plant noise passes TundraBelowRain, and there several
    /// biomes use denser odds.
    /// </summary>
    private ushort? PlantFor(Biome biome, int x, int z, int height)
    {
        double roll = Roll(x, z, 0x5EED_B0C4UL);
        bool colony = _plants.Sample(x / 25d, z / 25d) > TundraBelowRain;

        switch (biome)
        {
            case Biome.Grassland:
                // The colony chain is cumulative: each plant takes the band between its threshold
                // and the one before it, and rolls above the last threshold get no plant.
                return !colony ? PlantByChance(0.0033333333333333335, "sunbulb", roll)
                    : roll < 0.07142857142857142 ? Id("sunbulb")
                    : roll < 0.08809523809523809 ? Id("pale_sunbulb")
                    : roll < 0.12142857142857141 ? Id("berry_bush")
                    : null;
            case Biome.TemperateForest:
                return colony ? PlantByChance(0.1, "berry_bush", roll)
                    : roll < 0.0025 ? Id("berry_bush")
                    : PlantByChance(0.008333333333333333, "glowcap", roll);
            case Biome.ColdForest:
                return PlantByChance(colony ? HighPines : 0.005, "frostberry_bush", roll);
            case Biome.Tundra:
                return PlantByChance(colony ? 0.03333333333333333 : 0.0033333333333333335, "frostberry_bush", roll);
            case Biome.Swamp:
                return roll < 0.04 ? Id("bogroot") : PlantByChance(0.054285714285714284, "glowcap", roll);
            case Biome.Rainforest:
                return PlantByChance(colony ? 0.025 : 0.008333333333333333, "drippod", roll);
            case Biome.Coast:
                // Shellweed only grows at height 2 or lower.
                return height <= 2 ? PlantByChance(0.04, "shellweed", roll) : null;
            case Biome.VolcanicBadlands:
                return PlantByChance(0.04, "ember_moss", roll);
            case Biome.OozeFens:
                return PlantByChance(0.05555555555555555, "glowcap", roll);
            case Biome.FumeValleys:
                return PlantByChance(0.016666666666666666, "ember_moss", roll);
            default:
                return null;
        }
    }

    // The pure noise field: the smooth height plus its wear, cached per column.
    private int RawHeight(int x, int z)
    {
        var cache = _rawHeights.Value;
        if (cache.TryGetValue((x, z), out var hit)) return hit;
        // Once the cache holds 65536 entries it is emptied wholesale, not evicted one entry at a
        // time. Values are recomputed on the next read, so this only bounds memory.
        if (cache.Count >= 65536) cache.Clear();

        double smooth = Smooth(x, z);
        double worn = Worn(x, z, smooth);
        int raw = (int)Math.Floor(smooth + worn);

        cache[(x, z)] = raw;
        return raw;
    }

    /// <summary>
    /// The smooth height underneath every sweep, cached per column.
    /// </summary>
    private double Smooth(int x, int z)
    {
        var cache = _smoothHeights.Value;
        if (cache.TryGetValue((x, z), out var hit)) return hit;
        if (cache.Count >= 65536) cache.Clear();

        hit = SmoothHeight(x, z);
        cache[(x, z)] = hit;
        return hit;
    }

    private double Worn(int x, int z, double smooth, int cell = 0) => WornSloped(x, z, smooth, cell).Item1;

    // Fine cells share the per-column cache; coarse cells only remember the last read.
    private (double, double, double) WornSloped(int x, int z, double smooth, int cell)
    {
        if (cell <= 16)
        {
            var cache = _wornSlopes.Value;
            if (cache.TryGetValue((x, z), out var hit)) return hit;
            if (cache.Count >= 65536) cache.Clear();

            hit = WornAfresh(x, z, smooth, 0);
            cache[(x, z)] = hit;
            return hit;
        }

        var (filled, lastX, lastZ, lastCell, lastValue) = _lastWorn.Value;
        if (filled && lastX == x && lastZ == z && lastCell == cell) return lastValue;

        var fresh = WornAfresh(x, z, smooth, cell);
        _lastWorn.Value = (true, x, z, cell, fresh);
        return fresh;
    }

    // The wear's uplift and its slope, grooved along the fall line.
    private (double, double, double) WornAfresh(int x, int z, double smooth, int cell)
    {
        // The wear is zero below WornFrom and inside the tame radius where Wildness is 0.
        if (smooth < WornFrom || Wildness(x, z) <= 0d) return (0d, 0d, 0d);

        var (fallX, fallZ, coherence) = FallLine(x, z, cell);
        // alpine is 1 for smooth heights between 3100 and 3600 and tapers to 0 outside 2900..3800.
        // There it cuts the wear strength by 60%.
        double alpine = SmoothStep(2900d, 3100d, smooth) * (1d - SmoothStep(3600d, 3800d, smooth));
        // Strength needs a steep enough fall line, height above WornFrom, and corners that agree
        // on the downhill direction.
        double strength = SmoothStep(TundraBelowRain, 1.2, Math.Sqrt(fallX * fallX + fallZ * fallZ))
            * SmoothStep(WornFrom, 1000d, smooth)
            * (1d - 0.6 * alpine)
            * SmoothStep(0.55, BanyansIn, coherence);
        if (strength <= 0d) return (0d, 0d, 0d);

        double uplift = 0d;
        double slopeX = 0d;
        double slopeZ = 0d;
        foreach (var (size, weight, purpose) in WornSets)
        {
            // With cell 0, from and to are both 0, so any positive size divides to infinity,
            // clamps to 1 and counts in full. With cell 32, sets smaller than 80 drop out and sets
            // of 128 or more count fully, which keeps coarse samples free of grooves finer than
            // the cell.
            double share = SmoothStep(2.5 * cell, 4d * cell, size);
            if (share <= 0d) continue;

            var (groove, grooveX, grooveZ) = Grooves(x, z, size, fallX, fallZ, purpose);
            uplift += weight * share * groove;
            slopeX += weight * share * strength * grooveX;
            slopeZ += weight * share * strength * grooveZ;
            // Each set's slope bends the fall line that the next set grooves along, so the order
            // of WornSets changes the result.
            fallX += weight * share * strength * grooveX;
            fallZ += weight * share * strength * grooveZ;
        }

        // The slopes already carry strength from inside the loop, so only the uplift is scaled
        // here.
        return (uplift * strength, slopeX, slopeZ);
    }

    // The fall line blended from the four surrounding grid corners, with how well they agree.
    private (double, double, double) FallLine(int x, int z, int cell)
    {
        int spacing = Math.Max(FallLineSpacing, cell);
        int cellX = (int)Math.Floor((double)x / spacing);
        int cellZ = (int)Math.Floor((double)z / spacing);
        double fracX = (double)(x - cellX * spacing) / spacing;
        double fracZ = (double)(z - cellZ * spacing) / spacing;

        double sumX = 0d;
        double sumZ = 0d;
        double sumLength = 0d;
        foreach (var (offsetX, offsetZ, weight) in new[]
        {
            (0, 0, (1d - fracX) * (1d - fracZ)),
            (1, 0, fracX * (1d - fracZ)),
            (0, 1, (1d - fracX) * fracZ),
            (1, 1, fracX * fracZ),
        })
        {
            var (cornerX, cornerZ) = CornerFall(cellX + offsetX, cellZ + offsetZ, spacing);
            sumX += cornerX * weight;
            sumZ += cornerZ * weight;
            sumLength += Math.Sqrt(cornerX * cornerX + cornerZ * cornerZ) * weight;
        }

        // Coherence is the length of the blended vector over the blended lengths. It is 1 when all
        // four corners point the same way and drops toward 0 as they cancel; with no fall at any
        // corner it is 0.
        return (sumX, sumZ, sumLength > 1e-9 ? Math.Sqrt(sumX * sumX + sumZ * sumZ) / sumLength : 0d);
    }

    private int RawHeight(int x, int z, int cell)
    {
        // Fine cells share the cached full-detail height, while coarse cells recompute with the
        // wear at their own cell and are not cached.
        if (cell <= 16) return RawHeight(x, z);

        double smooth = Smooth(x, z);
        return (int)Math.Floor(smooth + Worn(x, z, smooth, cell));
    }

    // Jittered grooves running down the fall line, with their slope.
    private (double, double, double) Grooves(int x, int z, double size, double gx, double gz, uint purpose)
    {
        double length = Math.Sqrt(gx * gx + gz * gz);
        double downX;
        double downZ;
        if (length > 1e-9)
        {
            downX = gx / length;
            downZ = gz / length;
        }
        else
        {
            downX = 0d;
            // With no fall line the grooves default to running along z.
            downZ = 1d;
        }

        double acrossX = -downZ;
        double acrossZ = downX;
        double fx = x / size;
        double fz = z / size;
        int baseX = (int)Math.Floor(fx);
        int baseZ = (int)Math.Floor(fz);

        double wave = 0d;
        double total = 0d;
        double slopeX = 0d;
        double slopeZ = 0d;
        for (int offsetZ = -2; offsetZ <= 2; offsetZ++)
        {
            for (int offsetX = -2; offsetX <= 2; offsetX++)
            {
                int pointX = baseX + offsetX;
                int pointZ = baseZ + offsetZ;
                // The hash's low 16 bits jitter a point in x and its high 16 bits jitter it in z,
                // each within one grid cell.
                uint hash = Hash(pointX, pointZ, purpose);
                double u = fx - pointX - (hash & 0xFFFFu) / 65536d;
                double v = fz - pointZ - (hash >> 16) / 65536d;
                double across = u * acrossX + v * acrossZ;
                double along = u * downX + v * downZ;
                double distance = across * across + TundraBelowRain * along * along;
                // Points more than 2.3 away in the stretched distance are skipped; a 5x5 block of
                // neighbouring grid points covers the rest.
                if (distance > 2.3) continue;

                double falloff = Math.Exp(-3d * distance);
                var (sin, cos) = Math.SinCos(2d * Math.PI * across);
                wave += falloff * cos;
                double ridge = falloff * sin;
                // The slope is the derivative of the cosine across the groove, -sin times the
                // across direction, with the falloff weights held fixed.
                slopeX -= ridge * acrossX;
                slopeZ -= ridge * acrossZ;
                total += falloff;
            }
        }

        // Converts the slope from grid units to blocks, using 2π for the cosine period and 1/size
        // for the coordinate scale, and applies the same normalisation as the wave.
        double scale = 2d * Math.PI / size / total;
        return (wave / total, slopeX * scale, slopeZ * scale);
    }

    private double SmoothHeight(int x, int z)
    {
        double continent = _continent.Fractal(x / RidgeBlocks, z / RidgeBlocks, 3);
        double hills = _hills.Fractal(x / 320d, z / 320d, 4);
        double detail = _detail.Fractal(x / 48d, z / 48d, 2);
        // The mountain mask is shifted down by 0.1, so only its upper part raises mountains. Where
        // it is positive, the peak height is mask^1.5 × 520, scaled between 0.55 and 1.0 by ridge
        // sharpness.
        double mountainMask = (_mountainMask.Fractal(x / 1800d + 100d, z / 1800d + 100d, 3) - 0.1) / BanyansIn;
        double mountains = 0d;
        if (mountainMask > 0d)
        {
            double ridge = 1d - Math.Abs(_ridges.Fractal(x / 260d, z / 260d, 3));
            mountains = Math.Pow(mountainMask, 1.5) * 520d * (0.55 + 0.45 * ridge);
        }

        double height = 10d + continent * TreeReach + hills * TreeBandReach + detail * 3d + mountains;
        double wildness = Wildness(x, z);
        if (wildness > 0d)
        {
            double sea = SeaDepth(x, z);
            // Away from the centre, ranges are added in proportion to how much is not sea, and sea
            // basins sink the ground by up to 560.
            height += wildness * (Ranges(x, z) * (1d - sea) - 560d * sea);
            // A softplus cap that is near zero well below PeakFrom and takes 112.5 × ln 2 ≈ 78 at
            // PeakFrom. Far above PeakFrom it removes three quarters of the excess, so peaks keep
            // rising at only a quarter of the rate.
            height -= 112.5 * Math.Log(1d + Math.Exp((height - PeakFrom) / 150d));
        }

        return height;
    }

    private static double Wildness(int x, int z) =>
        SmoothStep(2600d, 8000d, Math.Sqrt((double)x * x + (double)z * z));

    private double Ranges(int x, int z)
    {
        double belt = SmoothStep(-0.6, WeepersIn,
            _rangeBelts.Fractal(x / 18000d + HeightMargin, z / 18000d + HeightMargin, 2) / 0.3);
        // Outside a range belt no range relief is added at all.
        if (belt <= 0d) return 0d;

        double massif = Math.Clamp(0.45 + _massif.Fractal(x / 12000d, z / 12000d, 2) / 0.55, 0d, 1d);
        double crags = _crags.Fractal(x / BroadScale, z / BroadScale, 3);
        double lift = MassifBlocks * Math.Pow(massif, 1.5);
        double ridging = SmoothStep(0.15, 0.65, massif);
        // Low massifs get lift and crags only; crest lines start where massif passes 0.15.
        if (ridging <= 0d) return belt * (lift + TreeBandReach * crags);

        double lines = Ridged(_ridgeLines, x / 8000d, z / 8000d, 3);
        // Rotates the coordinates by 60 degrees, so the cross ridges and cliff faces run at an
        // angle to the main ridge lines.
        double turnedX = x * 0.5 - z * 0.866;
        double turnedZ = x * 0.866 + z * 0.5;
        double cross = Ridged(_crossRidges, turnedX / 5200d + 17.3, turnedZ / 5200d - 9.1, 3);
        double crest = Math.Clamp((Math.Max(lines, BankSlope * cross) + 0.6 * lines * cross) / 1.25, 0d, 1d);
        double crestHeight = 0.5 + 0.5 * Math.Clamp(_crestHeights.Fractal(x / 1700d, z / 1700d, 2) / 0.3 + 0.5, 0d, 1d);
        double faces = Ridged(_cliffFaces, turnedX / 1300d - 41.7, turnedZ / 1300d + 23.9, 2)
            * SpurBlocks * SmoothStep(0.3, BankSlope, crest);
        return belt * (lift + (RidgeBlocks * crest * crestHeight + faces) * ridging + TreeBandReach * crags);
    }

    /// <summary>
    /// The cache is keyed on position alone, so whichever raw and canyon values the first call used
    /// decide the stored result for that column.
    /// </summary>
    private int Roughness(int x, int z, int? raw = null, int? canyon = null)
    {
        var cache = _roughness.Value;
        if (cache.TryGetValue((x, z), out var hit)) return hit;
        if (cache.Count >= 65536) cache.Clear();

        hit = CliffRoughness(x, z, raw ?? RawHeight(x, z), canyon ?? CanyonCut(x, z));
        if (hit != 0 && CoursesMayReach(x, z))
        {
            // The roughness is only rescaled by the cirque factor where CoursesMayReach holds, and
            // zero roughness skips that test.
            hit = (int)Math.Round(hit * CirqueRoughness(x, z));
        }

        cache[(x, z)] = hit;
        return hit;
    }

    private int CliffRoughness(int x, int z, int raw, int canyon = 0)
    {
        int cut = raw - canyon;
        // Only ground at least 200 above the canyon cut, outside the tame radius, gets rough.
        if (cut < 200 || Wildness(x, z) <= 0d) return 0;

        int slopeX = CutHeight(x + 2, z, canyon) - CutHeight(x - 2, z, canyon);
        int slopeZ = CutHeight(x, z + 2, canyon) - CutHeight(x, z - 2, canyon);
        // Central differences across four blocks give the gradient; dividing by 4 makes it a rise
        // per block. For example, slopes of 8 and 6 give 10 / 4 = 2.5, which is fully steep, and
        // below 1.2 there is no roughness.
        double steep = SmoothStep(1.2, 2.5, Math.Sqrt((double)(slopeX * slopeX + slopeZ * slopeZ)) / 4d);
        if (steep <= 0d) return 0;

        int offsetX = (int)Math.Round(7d * _cliffFaces.Sample(x / ValleyMargin + 3.3, z / ValleyMargin - 8.1)
            + 3d * _cliffFaces.Sample(x / 9d - 1.7, z / 9d + 5.5));
        int offsetZ = (int)Math.Round(7d * _cliffFaces.Sample(x / ValleyMargin - 15.2, z / ValleyMargin + 2.9)
            + 3d * _cliffFaces.Sample(x / 9d + 12.4, z / 9d - 6.6));
        // reach compares this column's cut height with one a noise-jittered distance away, clamped
        // to -20..BankReach, so a face juts or recedes.
        int reach = Math.Clamp(CutHeight(x + offsetX, z + offsetZ, canyon) - cut, -20, BankReach);
        double knobs = _cliffFaces.Sample(x / 14d, z / 14d) * 10d;
        double phase = _cliffFaces.Sample(x / TreeReach + 31.7, z / TreeReach - 12.9) * 1.5;
        // Two sine strata with periods of 11 and 6.7 blocks of height, shifted by noise, lay
        // horizontal banding along the face.
        double bands = (Math.Sin(2d * Math.PI * (cut / 11d + phase)) * 3.2
                + Math.Sin(2d * Math.PI * (cut / 6.7 - phase * 0.7 + 0.3)) * 2.1)
            * (0.55 + 0.45 * _cliffFaces.Sample(x / 37d - 7.1, z / 37d + 19.4));
        double grain = _cliffFaces.Sample(x / 3.7 - 54.1, z / 3.7 + 22.6) * 3d;
        return (int)Math.Round(steep * (reach + knobs + bands + grain));
    }

    private double SeaDepth(int x, int z) =>
        SmoothStep(PeakEasing, 0.95, -_basins.Fractal(x / 20000d + 70d, z / 20000d + 70d, 3) / 0.3);

    private static double Ridged(GradientNoise noise, double x, double z, int octaves)
    {
        double sum = 0d;
        double norm = 0d;
        double amplitude = 1d;
        double frequency = 1d;
        double weight = 1d;
        for (int octave = 0; octave < octaves; octave++)
        {
            double offset = octave * 51.3;
            // Each octave's ridge is squared and multiplied by a weight taken from the previous
            // octave. Finer octaves therefore show mostly along existing crests. Offsets of 51.3
            // per octave keep the octaves from lining up, and the sum is divided by the total
            // amplitude.
            double ridge = Math.Clamp(1d - Math.Abs(noise.Sample(x * frequency + offset, z * frequency - offset) * TurnCost), 0d, 1d);
            ridge *= ridge * weight;
            weight = Math.Clamp(ridge * 1.5, 0d, 1d);
            sum += ridge * amplitude;
            norm += amplitude;
            amplitude *= GentleBankSlope;
            frequency *= 2d;
        }

        return sum / norm;
    }

    private int CanyonCut(int x, int z) => Canyon(x, z).Item1;

    // A cirque wall wins over the canyon's own cut where it cuts deeper.
    private (int, bool) Canyon(int x, int z)
    {
        var own = CanyonOwn(x, z);
        // The wall flag comes along with whichever cut is chosen.
        return CirqueWall(x, z) is { } wall && wall.Item1 > own.Item1 ? wall : own;
    }

    private (double, double) WallWander(int x, int z, double share = 1d) =>
        (x + share * (14d * _cliffFaces.Sample(x / 70d + 13.1, z / 70d - 4.4) + 4d * _cliffFaces.Sample(x / 18d - 8.8, z / 18d + 2.7)),
         z + share * (14d * _cliffFaces.Sample(x / 70d - 21.5, z / 70d + 9.2) + 4d * _cliffFaces.Sample(x / 18d + 6.6, z / 18d - 17.3)));

    private double WallShelves(double up, int x, int z)
    {
        // A small ripple on the wall fraction turns the falloff into stepped shelves. up 0 gives
        // about 1 and up 1 about 0.
        up += 0.03 * Math.Sin(2d * Math.PI * (up * 5d + 1.5 * _cliffFaces.Sample(x / 90d - 40.2, z / 90d + 7.7)));
        return 1d - SmoothStep(0d, 1d, up);
    }

    private (int, bool) CanyonOwn(int x, int z)
    {
        double wildness = Wildness(x, z);
        if (wildness <= 0d) return (0, false);

        double region = SmoothStep(0d, GentleBankSlope,
            _canyonRegion.Fractal(x / WidensOver + TreeReach, z / WidensOver + TreeReach, 2) / 0.3) * wildness;
        if (region <= 0d) return (0, false);

        var (wanderX, wanderZ) = WallWander(x, z, 1d);
        // The canyon runs where the warped noise crosses zero, and width sets how close to zero
        // counts as inside.
        double channel = Math.Abs(_canyons.Fractal(wanderX / 2600d, wanderZ / 2600d, 3));
        double width = 0.016 * (0.75 + 0.5 * (_canyonDepth.Sample(x / 1500d, z / 1500d) + 1d) / 2d)
            * (1d + 0.14 * _cliffFaces.Sample(x / HeightMargin + 71.3, z / HeightMargin - 5.9)
                + HighPines * _cliffFaces.Sample(x / 11d - 33.2, z / 11d + 48.6));
        if (channel >= width) return (0, false);

        double depth = (HeightMargin + 140d * (_canyonDepth.Sample(x / 3000d + 9d, z / 3000d + 9d) + 1d) / 2d) * region;
        double across = channel / width;
        // The inner 55% of the width is flat floor at full depth and not a wall. The outer 45%
        // fades through WallShelves: across 0.775 maps to up 0.5, which gives roughly half the
        // depth.
        if (across < 0.55) return ((int)depth, false);

        return ((int)(depth * WallShelves((across - 0.55) / 0.45, x, z)), true);
    }

    private bool IsCliff(int x, int z, int height, int cell = 0)
    {
        if (Wildness(x, z) <= 0d) return false;

        var (cut, wall) = Canyon(x, z);
        // Any canyon wall with a positive cut is a cliff, whatever its step.
        if (wall && cut > 0) return true;

        double smooth = Smooth(x, z);
        double worn = 0d;
        double wornX = 0d;
        double wornZ = 0d;
        // Only coarse cells feed the wear and its slopes into StepAt; finer cells pass zeros.
        if (cell > 8)
        {
            (worn, wornX, wornZ) = WornSloped(x, z, smooth, cell);
        }

        int step = StepAt(x, z, cell, worn, wornX, wornZ);
        // Ground above MildRadius becomes a cliff at a smaller step: 5 there instead of 6.
        int limit = height > MildRadius ? 5 : 6;
        bool cliff = step > limit;
        // Steps of limit or limit + 1 are borderline at fine cells. There the mean of this column
        // and its four neighbours, plus noise, must pass limit + 0.5, so a step of limit + 1 can
        // come out as no cliff and a step of limit as one.
        if (cell <= 8 && (step == limit || step == limit + 1))
        {
            double mean = (step
                + StepAt(x + 1, z, cell, worn, wornX, wornZ)
                + StepAt(x - 1, z, cell, worn, wornX, wornZ)
                + StepAt(x, z + 1, cell, worn, wornX, wornZ)
                + StepAt(x, z - 1, cell, worn, wornX, wornZ)) / 5d;
            cliff = mean + BankSlope * _patches.Sample(x / TreeBandReach + 7d, z / TreeBandReach - 3d) > limit + 0.5;
        }

        return cliff
            || (cell <= 8 && Math.Abs(Roughness(x, z)) >= 2)
            || (cell == 0 && (LedgeAt(x - 1, z, height, cell)
                || LedgeAt(x + 1, z, height, cell)
                || LedgeAt(x, z - 1, height, cell)
                || LedgeAt(x, z + 1, height, cell)));
    }

    private static double SmoothStep(double from, double to, double value)
    {
        // Clamped Hermite step. For example, SmoothStep(0, 10, 5) gives t = 0.5 and 0.25 × 2 =
        // 0.5. With from equal to to, any value above them gives 1.
        double t = Math.Clamp((value - from) / (to - from), 0d, 1d);
        return t * t * (3d - 2d * t);
    }
}
