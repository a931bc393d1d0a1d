/*
 * Resolves each column's ground height, water top and river flag through a fallback chain, from
 * square columns to levelled heights to natural land, which river courses may override. Tree
 * placement, farmed-out deposit boxes, underground rock and ore, and distant-terrain summaries all
 * start from that ground. Random choices come from Roll and Hash, which mix Seed, the coordinates
 * and a purpose constant, so the same column always gets the same outcome. Results for deposit
 * boxes are cached per grid cell; the rest is recomputed on each call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.World.Generation
{
    public sealed partial class TerrainGenerator : IChunkGenerator
    {
        /// <summary>
        /// Square columns win; otherwise levelled ground, which itself falls back to natural
        /// ground.
        /// </summary>
        private (int Height, int WaterTop, bool River) Ground(int x, int z)
        {
            var piece = SquareColumn(x, z);
            return piece is { } square
                ? (square.Height, square.WaterTop, square.River)
                : LevelledGround(x, z);
        }

        private (int Height, int WaterTop, bool River) LevelledGround(int x, int z) =>
            LevelledHeight(x, z) is { } level
                ? (level, 0, false)
                : NaturalGround(x, z);

        /// <summary>
        /// Land ground is always computed; a course result replaces it only when CoursesMayReach
        /// allows the lookup and the lookup returns a value.
        /// </summary>
        private (int Height, int WaterTop, bool River) NaturalGround(
            int x, int z, bool rough = true, int cell = 0)
        {
            var land = LandGround(x, z, rough, cell);
            return CoursesMayReach(x, z) &&
                   CourseGround(x, z, land, cell, rough) is { } course
                ? course
                : land;
        }

        private (int Height, int WaterTop, bool River) LandGround(
            int x, int z, bool rough = true, int cell = 0)
        {
            // The raw height, without roughness, drives the cold test and the river bed, so
            // roughness never moves a river.
            int rough_ = RawHeight(x, z, cell);
            int cut = CanyonCut(x, z);
            int height = rough ? rough_ + Roughness(x, z, rough_, cut) : rough_;

            // A gash is bone, all the way down: no water, no bank.
            if (cut > 0)
            {
                return (height - cut, 0, false);
            }

            double distance = Math.Abs(RiverNoise(x, z));
            // Rivers are skipped at or below 0, above 90, and in Alpine or SaltFlats biomes; a raw
            // height at or below 0 skips the biome lookup.
            bool cold = rough_ <= 0 || rough_ > 90 ||
                        BiomeAt(x, z, rough_) is Biome.Alpine or Biome.SaltFlats;
            if (distance >= RiverWidth || cold)
            {
                return (height, 0, false);
            }

            // OldRiverKept narrows the channel, so a distance between halfWidth and RiverWidth
            // stays dry land.
            double halfWidth = RiverWidth * OldRiverKept(x, z);
            if (distance >= halfWidth)
            {
                return (height, 0, false);
            }

            int surface = BankedWaterTop(x, z, rough_);
            // Depth falls from 3 at the centre to 1 at the edge: distance 0 gives 1 + 2 = 3, and
            // distance halfWidth / 2 gives 1 + 1 = 2.
            int depth = 1 + (int)Math.Round(
                2 * (1 - distance / halfWidth));
            // The bed never rises above raw height, and the water top is clamped to at least 0.
            return (Math.Min(rough_, surface - depth), Math.Max(surface, 0), true);
        }

        /// <summary>
        /// A base temperature of 0.5 gives 3600; 1.0 gives 4400 and 0.0 gives 2800.
        /// </summary>
        private int SnowLine(int x, int z) => 3600 + (int)(1600.0 * (BaseTemperature(x, z) - 0.5));

        private double BaseTemperature(int x, int z)
        {
            double temperature = 0.5 + 1.3 * _temperature.Fractal(x / 11000.0, z / 11000.0, 2);
            // Mild pulls the value toward 0.5: a Mild of 1 gives exactly 0.5 and a Mild of 0
            // leaves the noise value unchanged.
            return temperature + (0.5 - temperature) * Mild(x, z);
        }

        public (int, int) DepositBoxAt(int gridX, int gridZ)
        {
            if (_boxes.TryGetValue((gridX, gridZ), out var box))
            {
                return box;
            }

            // Grid cell (0, 0) takes the market's box; every other cell searches outward for dry
            // land from the cell's centre in world units.
            return _boxes.GetOrAdd((gridX, gridZ), grid =>
                grid.Item1 == 0 && grid.Item2 == 0
                    ? _market.Value.Box
                    : NearestDryLand(grid.Item1 * DepositBoxSpacing, grid.Item2 * DepositBoxSpacing));
        }

        /// <summary>
        /// Math.Round rounds halves to even, so x = 2.5 spacings maps to grid 2, and x = 1.5
        /// spacings also maps to grid 2.
        /// </summary>
        public static (int, int) DepositBoxGrid(int x, int z) =>
            ((int)Math.Round(x / (double)DepositBoxSpacing), (int)Math.Round(z / (double)DepositBoxSpacing));

        private (int, int) NearestDryLand(int startX, int startZ)
        {
            // The strict pass covers the full search area before any relaxed check is tried.
            foreach (bool strict in new[] { true, false })
            {
                for (int radius = 0; radius < 400; radius += 2)
                {
                    // Rings grow by 2 up to radius 398 with 2 * radius samples each; radius 0
                    // tests only the start point, and rounding can repeat points.
                    int steps = Math.Max(1, radius * 2);
                    for (int step = 0; step < steps; step++)
                    {
                        double angle = step * 2 * Math.PI / steps;
                        int x = startX + (int)Math.Round(radius * Math.Cos(angle));
                        int z = startZ + (int)Math.Round(radius * Math.Sin(angle));
                        if (BoxFits(x, z, strict))
                        {
                            return (x, z);
                        }
                    }
                }
            }

            // If neither pass finds a fit, the unadjusted grid point is returned.
            return (startX, startZ);
        }

        private ushort Underground(in Column column, ushort block, int x, int y, int z,
            List<Deposit> deposits, List<GasPocket> pockets)
        {
            // Only blocks equal to the column's rock at or below the surface are changed; all
            // others pass through untouched.
            if (block != column.Rock || y > column.Height)
            {
                return block;
            }

            ushort rock = RockIn(in column, x, y, z);
            block = rock;

            // Ore is placed only below the filler layer; a flagged deposit becomes the rotten
            // block, and any other is weathered by its depth below the surface.
            if (deposits.Count > 0 && y <= column.Height - column.FillerDepth &&
                DepositField.At(deposits, _deposits.Shape, x, y, z, rock) is { } ore)
            {
                block = ore.Item3 ? _rotten : Weathered(ore.Item1, column.Height - y, x, y, z).Item1;
            }

            // Gas pockets are checked after ore and override it with air, but only more than 6
            // blocks below the surface.
            if (pockets.Count > 0 && y < column.Height - 6 && pockets.Exists(p => p.Holds(x, y, z)))
            {
                return _air;
            }

            return block;
        }

        public ushort? PlantAt(int x, int z) => BareColumnAt(x, z, false).Plant;

        public (int Height, int Ground, TreeKind Kind)? TreeAt(int x, int z) => TreeAt(x, z, false);

        /// <summary>
        /// With natural set, planted trees and kept-clear areas are ignored and banyans are not
        /// cleared.
        /// </summary>
        private (int Height, int Ground, TreeKind Kind)? TreeAt(int x, int z, bool natural)
        {
            if (!natural && PlanterTreeAt(x, z) is { } planted)
            {
                return planted;
            }

            // Each purpose constant gives a separate roll, so the grove, weeper and main rolls do
            // not move together.
            double roll = Roll(x, z, 2128940301ul);
            // Outside lodgepole spots groves is 0 and groveRoll is 1.0, so the grove test below
            // cannot pass.
            double groves = LodgepoleSpot(x, z) ? Groves(x, z) : 0.0;
            double groveRoll = groves > 0.0 ? Roll(x, z, 282519811ul) : 1.0;
            bool weeper = WeeperSpot(x, z);
            bool banyan = BanyanSpot(x, z) && (natural || !BanyanKeptClear(x, z));

            // This cheap test exits before any ground or climate lookup when no roll or spot could
            // yield a tree.
            if ((roll >= HighPines && groveRoll >= groves && !weeper && !banyan) ||
                (!natural && KeptClear(x, z)))
            {
                return null;
            }

            var (height, _, river) = NaturalGround(x, z);
            if (river || height <= 0 || ChasmAtSurface(x, z, height) || IsCliff(x, z, height, 0) ||
                ByTracedRiver(x, z, 0))
            {
                return null;
            }

            var climate = ClimateAt(x, z, RawHeight(x, z), Blend.Full, true);
            var biome = climate.Biome;
            var kind = TreeKindFor(biome);
            if (kind is null)
            {
                return null;
            }

            // Lodgepoles take priority over the biome's own kind: with groves 0.4 and a factor of
            // 0.5, any groveRoll below 0.2 gives a lodgepole.
            if (groveRoll < groves * Lodgepoles(biome, climate.Band))
            {
                return (TrunkOf(_lodgepole, x, z), height, _lodgepole);
            }

            if (biome != Biome.Rainforest && UnderBanyan(x, z))
            {
                return null;
            }

            if (biome == Biome.Rainforest)
            {
                if (banyan)
                {
                    return (TrunkOf(_banyan, x, z), height, _banyan);
                }

                // Rainforest is split into 48-block cells with one banyan spot each; floor
                // division keeps negative coordinates in the correct cell.
                int cellX = FloorDiv(x, 48);
                int cellZ = FloorDiv(z, 48);
                var (spotX, spotZ) = BanyanSpotOf(cellX, cellZ);

                if (roll < kind.Chance)
                {
                    // The main kind is suppressed within BanyanReach of this cell's spot when the
                    // cell holds a banyan; comparing squared distances avoids a square root.
                    if ((x - spotX) * (x - spotX) + (z - spotZ) * (z - spotZ) <= BanyanReach * BanyanReach &&
                        BanyanIn(cellX, cellZ))
                    {
                        return null;
                    }

                    return (TrunkOf(kind, x, z), height, kind);
                }

                // The part of the roll above kind.Chance is reused: the next band gives palms, the
                // one after it understory, and anything beyond gives no tree.
                double rest = roll - kind.Chance;
                if (rest < _rainPalm.Chance)
                {
                    return (TrunkOf(_rainPalm, x, z), height, _rainPalm);
                }

                if (rest < _rainPalm.Chance + _understory.Chance)
                {
                    return (TrunkOf(_understory, x, z), height, _understory);
                }

                return null;
            }

            // Swamps grow only weepers, on weeper spots, using their own roll against WeepersIn.
            bool grows = biome == Biome.Swamp
                ? weeper && Roll(x, z, 1055514627ul) < WeepersIn
                : roll < TreeChance(kind, biome, in climate, x, z);
            if (!grows || (biome == Biome.Coast && height > 3) ||
                (biome == Biome.TemperateForest && IsTarSeep(x, z, height)))
            {
                return null;
            }

            return (TrunkOf(kind, x, z), height, kind);
        }

        /// <summary>
        /// The trunk height falls between MinTrunk and MaxTrunk inclusive; for 4..7 it is 4 + hash
        /// % 4.
        /// </summary>
        public int TrunkOf(TreeKind kind, int x, int z) =>
            kind.MinTrunk + (int)(Hash(x, z, 0xC0FFEEu) % (uint)(kind.MaxTrunk - kind.MinTrunk + 1));

        /// <summary>
        /// Leafy kinds count 1.0, a leafless glass cactus 0.25, and other leafless kinds nothing.
        /// </summary>
        public double CleansAs(TreeKind kind) =>
            kind.Leaves != _air ? 1.0 : kind.Trunk == Id("glass_cactus") ? 0.25 : 0.0;

        /// <summary>
        /// Air leaves return null at once, since several leafless kinds could share air; otherwise
        /// the first kind with those leaves is returned, or null.
        /// </summary>
        public TreeKind TreeKindByLeaves(ushort leaves) =>
            leaves == _air ? null : _allTreeKinds.FirstOrDefault(k => k.Leaves == leaves);

        public TreeKind TreeKindOf(ushort trunk, ushort leaves) =>
            _allTreeKinds.FirstOrDefault(k => k.Trunk == trunk && k.Leaves == leaves);

        public IEnumerable<(BlockPos, ushort)> TreeBlocks(TreeKind kind, int x, int groundY, int z, int trunk)
        {
            int top = groundY + trunk;
            // Trunk blocks run from just above the ground up to groundY + trunk inclusive.
            for (int y = groundY + 1; y <= top; y++)
            {
                yield return (new BlockPos(x, y, z), kind.Trunk);
            }

            if (kind.Shape == CanopyShape.Bare)
            {
                yield break;
            }

            int reach = kind.Shape == CanopyShape.Banyan ? BanyanReach : 4;
            for (int dz = -reach; dz <= reach; dz++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    ulong mask = Canopy(kind.Shape, dx, dz, x, z);
                    // Each mask bit is one leaf layer, with bit 0 at top - 6, so bit 6 sits at
                    // top; the loop stops once no higher bits remain.
                    for (int bit = 0; bit < 64 && mask >> bit != 0ul; bit++)
                    {
                        int y = top - 6 + bit;
                        // In the trunk's own column, leaves are placed only above the top so they
                        // never replace trunk blocks.
                        if (((mask >> bit) & 1ul) != 0ul && (!(dx == 0 && dz == 0) || y > top))
                        {
                            yield return (new BlockPos(x + dx, y, z + dz), kind.Leaves);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sums the cleaning weight of every tree, planted ones included, over the 16,384 columns
        /// of a 128 by 128 square.
        /// </summary>
        public double TreesIn(int squareX, int squareZ)
        {
            double cleans = 0.0;
            for (int x = squareX * 128; x < (squareX + 1) * 128; x++)
            {
                for (int z = squareZ * 128; z < (squareZ + 1) * 128; z++)
                {
                    if (TreeAt(x, z) is { } tree)
                    {
                        cleans += CleansAs(tree.Item3);
                    }
                }
            }

            return cleans;
        }

        private bool IsTarSeep(int x, int z, int height) =>
            height > 1 && height <= 13 && _tar.Sample(x / 40.0 + 70.0, z / 40.0 + 70.0) > 0.68;

        /// <summary>
        /// For noise samples in -1..1, this yields a grade from 0.2 to 0.4.
        /// </summary>
        private float BogGrade(int x, int z) =>
            0.2f + 0.1f * (float)(_bog.Sample(x / 7.0 + 30.0, z / 7.0 + 30.0) + 1.0);

        private ushort RockAt(int x, int z, int height)
        {
            if (height >= GraniteAbove)
            {
                return _graniteLike;
            }

            double kind = _rockType.Fractal(x / 2600.0, z / 2600.0, 2);
            // Below GraniteAbove, noise under -0.15 gives basalt and noise over 0.2 gives
            // limestone; granite fills the range between.
            return kind < -0.15 ? _basaltLike : kind > 0.2 ? _limestone : _graniteLike;
        }

        private ushort Id(string key) => _blocks.ByKey(key).Id;

        private double Roll(int x, int z, ulong purpose)
        {
            ulong state = Seed ^ (uint)x * 11400714819323198485ul ^ (uint)z * 14029467366897019727ul ^ purpose;
            // The top 53 bits are divided by 2^53, giving a value in [0, 1).
            return (SplitMix64.Next(ref state) >> 11) / (double)(1ul << 53);
        }

        private uint Hash(int x, int z, uint purpose)
        {
            ulong state = Seed ^ (uint)x * 15111065706836454659ul ^ (uint)z * 10140184033053478359ul ^ purpose;
            return (uint)(SplitMix64.Next(ref state) >> 32);
        }

        /// <summary>
        /// Cell is the sampled span: roughness applies only at 8 or less, and biome blending drops
        /// from full to broad to none as cells grow.
        /// </summary>
        public FarLook FarLookAt(int x, int z, int cell = 8)
        {
            if (SquareFarLook(x, z) is { } court)
            {
                return court;
            }

            int level, landWater;
            bool river;
            if (MarketHeight(x, z) is { } yard)
            {
                (level, landWater, river) = (yard, 0, false);
            }
            else
            {
                (level, landWater, river) = NaturalGround(x, z, cell <= 8, cell);
            }

            int rawSurface = RawHeight(x, z, cell);
            var climate = ClimateAt(x, z, rawSurface,
                cell <= 9 ? Blend.Full : cell <= 75 ? Blend.Broad : Blend.None, false);
            var biome = climate.Biome;
            ushort rock = RockAt(x, z, rawSurface);
            int water = Math.Max(landWater, 0);

            if (water > level)
            {
                // A submerged river floor is gravel; water is fresh only in a river with a
                // positive water top, and salt otherwise.
                ushort floor = river ? Id("gravel") : SurfaceFor(biome, x, z, level, rock, climate.Band).Top;
                return new FarLook(level, floor, water, river && landWater > 0 ? _water : _saltWater, _air, 0f, level);
            }

            if (IsCliff(x, z, level, cell))
            {
                return new FarLook(level, rock, int.MinValue, _air, _air, 0f, level);
            }

            if (InMarketGrounds(x, z, 0))
            {
                return new FarLook(level, _paving, int.MinValue, _air, _air, 0f, level);
            }

            ushort top = SurfaceFor(biome, x, z, level, rock, climate.Band).Top;
            ushort frost = Id("frost_moss");
            // On coarse Alpine cells, frost moss or bare rock is chosen by climate band alone,
            // split at 3900.
            if (biome == Biome.Alpine && cell > 9 && (top == frost || top == rock))
            {
                top = climate.Band < 3900.0 ? frost : rock;
            }

            var kind = TreeKindFor(biome);
            if (kind is null || kind.Leaves == _air || (biome == Biome.Coast && level > 3) ||
                MarketKeptClear(x, z) || ByTracedRiver(x, z, cell))
            {
                return new FarLook(level, top, int.MinValue, _air, _air, 0f, level);
            }

            // The single-column chance is scaled by 24 into a coverage estimate, and the combined
            // coverage is capped at 1.
            double trees = TreeChance(kind, biome, in climate, x, z) * 24.0;
            double lodgepoles = Lodgepoles(biome, climate.Band);
            double groves = lodgepoles > 0.0 ? lodgepoles * Groves(x, z) : 0.0;
            var shown = groves > trees ? _lodgepole : kind;
            // The canopy height is estimated from the mean trunk plus 2; rainforest always shows
            // banyans, using their mean trunk plus 6 and the BanyansIn density.
            int canopy = level + (shown.MinTrunk + shown.MaxTrunk) / 2 + 2;
            if (biome == Biome.Rainforest)
            {
                canopy = level + (_banyan.MinTrunk + _banyan.MaxTrunk) / 2 + 6;
                trees = BanyansIn;
                shown = _banyan;
            }

            return new FarLook(level, top, int.MinValue, _air, shown.Leaves, (float)Math.Min(1.0, trees + groves), canopy);
        }

        public DepositField Deposits => _deposits;
    }
}
