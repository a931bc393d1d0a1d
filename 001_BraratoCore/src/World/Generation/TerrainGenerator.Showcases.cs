using Brarato.Core.Mechanisms;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    public readonly record struct SquareStair(SquareStairPlace Place, int Rise);

    /// <summary>
    /// Showcase sites along a square's channel banks, ringed outward from the Home, with the
    /// water, bank and flow tests they are fitted by cached per column.
    /// </summary>
    private sealed partial class ShowcaseSites
    {
        private SquarePlan Square => plan;

        /// <summary>
        /// A site fits only if every channel column it works is plain river with no building and
        /// sits at the bed, every wheel's flow has a dot product of at least 1.0 with the along
        /// direction, and every surface column is open bank. Each test stops at its first failure,
        /// so the later caches fill only for sites that pass the earlier tests.
        /// </summary>
        public bool Fits(ColumnArea riverWork,
            IReadOnlyList<BlockPos> wheels, (int X, int Z) along,
            IReadOnlyList<ColumnArea> surface) =>
            riverWork.Columns().All(column => Known(_water, column, column =>
                generator.PlainSquareColumn(column.Item1, column.Item2) is { River: true, Building: null } plan &&
                plan.Height == Square.Bed)) &&
            wheels.All(wheel =>
                (_flows.TryGetValue((wheel.X, wheel.Z), out var flow) ? flow
                    : _flows[(wheel.X, wheel.Z)] = generator.FlowAlong(wheel.X, wheel.Z)) is var c &&
                c.X * along.X + c.Z * along.Z >= 1.0) &&
            surface.All(area => area.Columns().All(column => Known(_bank, column, column =>
                generator.OpenBank(Square, column.Item1, column.Item2))));

        /// <summary>
        /// Stores false results as well as true ones, so find runs at most once per column for each
        /// cache.
        /// </summary>
        private static bool Known(Dictionary<(int X, int Z), bool> known, (int X, int Z) column,
            Func<(int X, int Z), bool> find)
        {
            if (!known.TryGetValue(column, out var value))
            {
                value = known[column] = find(column);
            }

            return value;
        }

        /// <summary>
        /// One ring of regions around the Home, built on first use along with any before it:
        /// for every channel column in a region within the square's reach and near the river,
        /// a site beside each bank side that is not channel, four blocks along the bank and one
        /// over the water — sites ordered by their distance from <c>_from</c>, ties in the
        /// order found.
        /// </summary>
        private List<ShowcaseSite> Ring(int ring)
        {
            (var minX, var minZ, var maxX, var maxZ) = Square.Reach;
            (var columnX, var columnZ) = Home;
            // This is half the diagonal of an 8-by-8 region, about 5.66 blocks, the farthest any
            // column lies from the centre sample at (x0 + 4, z0 + 4).
            double noiseLimit = Math.Sqrt(2.0) * 8 / 2;
            // Rings are built in order, with the next one numbered _rings.Count, so the list index
            // always equals the ring number.
            while (_rings.Count <= ring)
            {
                var sites = new List<ShowcaseSite>();
                foreach ((var rx, var rz) in MillPlan.Ring(columnX, columnZ, _rings.Count))
                {
                    (var x0, var z0) = (rx * 8, rz * 8);
                    (var x1, var z1) = (x0 + 8, z0 + 8);
                    // Region ends are exclusive and reach bounds inclusive. A region is skipped
                    // when it misses the reach, or when the noise at its centre is too far from
                    // the river for any of its columns to reach it.
                    if (x1 <= minX || x0 > maxX || z1 <= minZ || z0 > maxZ ||
                        Math.Abs(generator.RiverNoise(x0 + 4, z0 + 4)) >=
                        RiverWidth + RiverNoiseSlope * noiseLimit)
                    {
                        continue;
                    }

                    for (var x = x0; x < x1; x++)
                    {
                        for (var z = z0; z < z1; z++)
                        {
                            if (!generator.IsChannel(Square, x, z))
                            {
                                continue;
                            }

                            foreach ((var px, var pz) in BankSides)
                            {
                                if (generator.IsChannel(Square, x + px, z + pz))
                                {
                                    continue;
                                }

                                // This turns the bank side a quarter turn, so (1, 0) becomes (0,
                                // -1). The site then stands four blocks along the bank from the
                                // dry neighbour, one block over the water.
                                var out_ = (pz, -px);
                                var at = new BlockPos(
                                    x + px + 4 * out_.Item1, Square.Water + 1,
                                    z + pz + 4 * out_.Item2);
                                double dx = at.X - _from.Item1;
                                double dz = at.Z - _from.Item2;
                                sites.Add(new ShowcaseSite(at, out_, (px, pz), Math.Sqrt(dx * dx + dz * dz)));
                            }
                        }
                    }
                }

                // Ties in distance keep the order the sites were found.
                _rings.Add([.. sites
                    .Select((site, order) => (site, order))
                    .OrderBy(s => s.site.Distance)
                    .ThenBy(s => s.order)
                    .Select(s => s.site)]);
            }

            return _rings[ring];
        }

    }

    /// <summary>
    /// Showcase cells laid over the plain square: floors set into a column, blocks put over
    /// a floor, and filled runs of a column.
    /// </summary>
    private sealed class ShowcaseLayout(TerrainGenerator generator)
    {
        private readonly Dictionary<(int X, int Z), LaidColumn> _columns = [];

        /// <summary>
        /// A column the storeys are laid over: the plain square the showcase is built on, its floor,
        /// top and fill, with what the class puts over a floor up as it goes in.
        /// </summary>
        private sealed class LaidColumn(SquarePiece plain)
        {
            public SquarePiece Plain { get; } = plain;
            public int Floor { get; set; } = plain.Height;
            public ushort Top { get; set; } = plain.Top;
            public int Down { get; set; } = plain.Down;
            public Dictionary<int, ushort> Over { get; } = [];
        }

        /// <summary>
        /// Sets a column's floor and its top block, moving the fill under it along with the
        /// floor, as deep as before (a column with no fill keeps none).
        /// </summary>
        public void Floor(BlockPos at, ushort block)
        {
            var column = Column(at.X, at.Z);
            // The fill keeps its depth. With floor 64 and fill from 61 the depth is 4, so a new
            // floor at 70 puts the fill from 67. A result under 1 clamps to 0, which leaves no
            // fill.
            var depth = column.Floor - column.Down + 1;
            column.Down = column.Down > 0 ? Math.Max(0, at.Y - depth + 1) : 0;
            (column.Floor, column.Top) = (at.Y, block);
        }

        /// <summary>
        /// A later block at the same height replaces an earlier one.
        /// </summary>
        public void Put(BlockPos at, ushort block) => Column(at.X, at.Z).Over[at.Y] = block;

        public void Fill(int x, int z, int from, int to, ushort block)
        {
            var column = Column(x, z);
            for (var y = from; y <= to; y++)
            {
                column.Over[y] = block;
            }
        }

        /// <summary>
        /// The columns built up, as square pieces — the blocks over each floor up to the highest
        /// one that is not air; columns sharing a block pattern share its array (interned,
        /// Equals by value).
        /// </summary>
        public IReadOnlyDictionary<(int X, int Z), SquarePiece> Pieces()
        {
            var interned = new Dictionary<ushort[], ushort[]>(new BlocksComparer());
            var pieces = new Dictionary<(int X, int Z), SquarePiece>();
            foreach ((var (x, z), var column) in _columns)
            {
                var top = column.Floor;
                foreach ((var y, var block) in column.Over)
                {
                    // Only non-air blocks above the floor raise the top. Air beyond the top is
                    // dropped, while air under it stays in the pattern.
                    if (y > top && block != 0)
                    {
                        top = y;
                    }
                }

                ushort[]? building = null;
                if (top > column.Floor)
                {
                    // Index 0 holds Floor + 1. With floor 64 and top 67, the array holds heights
                    // 65 to 67.
                    var blocks = new ushort[top - column.Floor];
                    foreach ((var y, var block) in column.Over)
                    {
                        if (y > column.Floor && y <= top)
                        {
                            blocks[y - column.Floor - 1] = block;
                        }
                    }

                    // Columns with equal patterns share one array, so changing it would change all
                    // of them.
                    building = interned.TryGetValue(blocks, out var kept) ? kept : interned[blocks] = blocks;
                }

                var plain = column.Plain;
                pieces[(x, z)] = new SquarePiece(column.Floor, plain.WaterTop, plain.River, column.Top,
                    plain.SubTop, plain.Filler, column.Down) { Building = building, Dry = !plain.River };
            }

            return pieces;
        }

        private LaidColumn Column(int x, int z)
        {
            if (!_columns.TryGetValue((x, z), out var column))
            {
                // A column is copied from the plain square when first touched, so any put also
                // fixes its floor at the plain height.
                if (generator.PlainSquareColumn(x, z) is not { } plain)
                {
                    throw new InvalidOperationException(
                        FormattableString.Invariant($"A showcase's column ({x}, {z}) is off the square."));
                }

                column = _columns[(x, z)] = new LaidColumn(plain);
            }

            return column;
        }

        private sealed class BlocksComparer : IEqualityComparer<ushort[]>
        {
            public bool Equals(ushort[]? x, ushort[]? y) =>
                x != null && y != null && x.AsSpan().SequenceEqual(y);

            public int GetHashCode(ushort[] blocks)
            {
                // The hash covers every element in order, matching the element-by-element Equals.
                var hash = default(HashCode);
                foreach (var block in blocks)
                {
                    hash.Add(block);
                }

                return hash.ToHashCode();
            }
        }

    }

    /// <summary>
    /// A square's plan: its market site, paving and water levels, its reach, its stairs,
    /// fountains, lamps, planters and bollards, and the block patterns of its decks.
    /// </summary>
    private sealed record SquarePlan(MarketSite Site, int Paving, int Water,
        (int MinX, int MinZ, int MaxX, int MaxZ) Reach, IReadOnlyList<SquareStair> Stairs,
        int InnerStepsFrom, IReadOnlyList<(int X, int Z)> Fountains, HashSet<(int X, int Z)> Lamps,
        HashSet<(int X, int Z)> Planters, HashSet<(int X, int Z)> Bollards, ushort[] AvenueDeck,
        ushort[] AvenueDeckParapet, ushort[] FootDeck, ushort[] FootDeckParapet)
    {
        /// <summary>
        /// The floor of the square's channel, four blocks under the water.
        /// </summary>
        public int Bed => Water - 4;

        /// <summary>
        /// The block the land just outside the square is paved with.
        /// </summary>
        public ushort OutsidePaving { get; init; }
    }
}
