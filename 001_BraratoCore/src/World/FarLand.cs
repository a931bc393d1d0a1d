using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using Brarato.Core.Display;
using Brarato.Core.World.Generation;

namespace Brarato.Core.World;

/// <summary>
/// The horizon: a vast ring of low ground around the detailed world, so the edge of the
/// detailed world isn't a cliff into nothing. Terrain, canopy and colour only.
///
/// One far tile is [Cells]² cells on a [CellBlocks]-block grid. The stored heights carry
/// the cell beyond each edge as well, so each tile can compute its own normals without
/// reaching into its neighbours.
/// </summary>
public static class FarLand
{
    /// <summary>Cells per tile edge.</summary>
    public const int Cells = 32;

    /// <summary>The grid of heights per tile edge: Cells plus one, and a margin point each side.</summary>
    public const int Points = 35;

    /// <summary>Levels of detail, 0 to 6, sizes 256 to 16384 blocks.</summary>
    public const int Levels = 7;

    /// <summary>The finest level's cell in blocks.</summary>
    public const int FinestCellBlocks = 8;

    /// <summary>How far out the ring reaches.</summary>
    public const int ReachBlocks = 32000;

    /// <summary>
    /// A tile is split when it comes within this many times its own edge.
    /// </summary>
    public const double SplitWithin = 2.5;

    /// <summary>
    /// Relief draws finer than distance alone says: a rugged tile within this many blocks
    /// splits where <see cref="SplitWithin"/> would stop.
    /// </summary>
    public const int RuggedWithinBlocks = 10000;
    /// <summary>
    /// A tile counts as rugged when its highest and lowest heights, margin points included, differ
    /// by this much or more.
    /// </summary>
    public const int RuggedRiseBlocks = 400;

    /// <summary>
    /// The finest level a rugged tile is still split from.
    /// </summary>
    public const int RuggedFinestSplit = 2;

    /// <summary>A colour-channel value meaning "the ground is drawn here, not the water".</summary>
    public const byte Ground = 255;

    /// <summary>A colour-channel value meaning "the water is drawn here".</summary>
    public const byte Water = 0;

    /// <summary>
    /// Decode refuses any tile whose first uncompressed byte differs, so the encoded layout can
    /// change only together with this number.
    /// </summary>
    private const byte FormatVersion = 3;

    /// <summary>The bytes one river point takes in an encoded tile.</summary>
    private const int RiverPointBytes = 23;

    /// <summary>
    /// The cell doubles with each level: 8 blocks at level 0, 512 at level 6.
    /// </summary>
    public static int CellBlocks(int level) => FinestCellBlocks << level;

    /// <summary>The spacing of the river points a tile carries at a level: half its cell,
    /// kept between 8 and 64 blocks.</summary>
    public static int RiverEvery(int level) => Math.Clamp(CellBlocks(level) / 2, 8, 64);

    /// <summary>How far beyond a tile's edges its river points are gathered: two spacings
    /// and 24 blocks more.</summary>
    public static int RiverMargin(int level) => 2 * RiverEvery(level) + 24;

    /// <summary>What a far cell's forest holds, from the three bytes it keeps: the pictured
    /// tree row, its cover and the canopy's height over the ground.</summary>
    public static FarForest ForestAt(FarTile tile, int i, int j)
    {
        // Three bytes per point, at the same margin-shifted row as the heights.
        var at = Index(i, j) * 3;
        // The row was stored plus one so that a zero byte means no forest; such a point reads as
        // row -1, cover 0 and canopy 0.
        return new FarForest(tile.Forests[at] - 1, tile.Forests[at + 1] / 255.0f, tile.Forests[at + 2]);
    }

    /// <summary>
    /// 32 cells of 8 blocks make 256 at level 0; 32 cells of 512 make 16384 at level 6.
    /// </summary>
    public static int SizeBlocks(int level) => Cells * CellBlocks(level);

    /// <summary>The row of a point in a <see cref="FarTile"/>'s arrays. A +1 margin each side,
    /// so a tile computes its own normals from its own data.</summary>
    public static int Index(int i, int j) => (i + 1) + (j + 1) * Points;

    /// <summary>
    /// The tiles that should stand around the reference point: from each root, splitting
    /// while <see cref="Splits"/> says so, and keeping those within <see cref="ReachBlocks"/>.
    /// Within a size, the tiles arrive west to east, south to north, as the loops give them.
    /// </summary>
    public static List<FarTileKey> Wanted(double x, double z, Func<FarTileKey, bool>? rugged = null)
    {
        var wanted = new List<FarTileKey>();
        foreach (var root in Roots(x, z)) Descend(root);
        return wanted;

        void Descend(FarTileKey key)
        {
            // A tile that splits is never kept itself; only its children or their descendants are.
            if (Splits(key, x, z, rugged))
            {
                foreach (var child in key.Children()) Descend(child);
            }
            else if (key.DistanceFrom(x, z) <= ReachBlocks)
            {
                // Unsplit tiles beyond the reach are dropped here, so a root far out can add
                // nothing at all.
                wanted.Add(key);
            }
        }
    }

    /// <summary>The coarsest-level tiles that could come within <see cref="ReachBlocks"/>
    /// of a point, west to east, south to north.</summary>
    public static IEnumerable<FarTileKey> Roots(double x, double z)
    {
        // At x = 0 the size is 16384, and the columns run from floor(-32000/16384) = -2 to
        // floor(32000/16384) = 1. That is four per axis, so 16 roots.
        var size = SizeBlocks(Levels - 1);
        var fromX = (int)Math.Floor((x - ReachBlocks) / size);
        var toX = (int)Math.Floor((x + ReachBlocks) / size);
        var fromZ = (int)Math.Floor((z - ReachBlocks) / size);
        var toZ = (int)Math.Floor((z + ReachBlocks) / size);
        for (var tz = fromZ; tz <= toZ; tz++)
        {
            for (var tx = fromX; tx <= toX; tx++)
            {
                yield return new FarTileKey(Levels - 1, tx, tz);
            }
        }
    }

    /// <summary>Subdivide further: within the reach and closer than <see cref="SplitWithin"/>
    /// times the tile's edge, or, for a rugged tile from level <see cref="RuggedFinestSplit"/> up,
    /// within <see cref="RuggedWithinBlocks"/> and twice that distance.</summary>
    public static bool Splits(FarTileKey key, double x, double z, Func<FarTileKey, bool>? rugged = null)
    {
        var distance = key.DistanceFrom(x, z);
        // Level 0 never splits, and a null rugged callback never counts a tile rugged. A level 2
        // tile of 1024 blocks splits within 2560 blocks, or within 5120 when rugged.
        return key.Level > 0 && distance <= ReachBlocks
            && (distance < SplitWithin * key.SizeBlocks
                || (key.Level >= RuggedFinestSplit && distance < RuggedWithinBlocks
                    && distance < 2 * SplitWithin * key.SizeBlocks && rugged?.Invoke(key) == true));
    }

    /// <summary>A tile whose heights span this much wants the closer look that mountains do;
    /// flat country doesn't.</summary>
    public static bool Rugged(FarTile tile)
    {
        // Margin points count too, so a steep edge just outside the tile can make it rugged.
        var lowest = short.MaxValue;
        var highest = short.MinValue;
        foreach (var height in tile.Heights)
        {
            lowest = Math.Min(lowest, height);
            highest = Math.Max(highest, height);
        }
        return highest - lowest >= RuggedRiseBlocks;
    }

    /// <summary>A tile that could be there at all: a level that exists, and near enough to
    /// the point for its size.</summary>
    public static bool Plausible(FarTileKey key, double x, double z)
    {
        // The level is checked first, before any size is worked out from it.
        if (key.Level < 0 || key.Level >= Levels) return false;
        var distance = key.DistanceFrom(x, z);
        // There are 1000 blocks of slack on both limits, so a level 0 tile stays plausible within
        // 12 × 256 + 1000 = 4072 blocks.
        return distance <= ReachBlocks + 1000
            && distance <= 12 * key.SizeBlocks + 1000;
    }

    /// <summary>
    /// Build one far tile from the generator: a height and a colour per point, water where
    /// the water is drawn, a forest per ground point, and the river points around the tile.
    /// </summary>
    public static FarTile Build(TerrainGenerator generator, BlockRegistry blocks, FarTileKey key)
    {
        // 35 × 35 = 1225 points, with four colour bytes and three forest bytes each.
        var heights = new short[Points * Points];
        var colours = new byte[Points * Points * 4];
        var forests = new byte[Points * Points * 3];
        var (originX, originZ) = key.Origin;
        var cellBlocks = key.CellBlocks;

        var picturedRows = PicturedRows(blocks);

        // One look per point, asked once; the colour, height and forest all read from it.
        var looks = new FarLook[Points * Points];
        // i and j run from -1 to 33: the 33 corners of 32 cells plus one margin point each side,
        // filling all 35 rows.
        for (var j = -1; j <= Points - 2; j++)
        {
            for (var i = -1; i <= Points - 2; i++)
            {
                // Point i stands i cells from the tile's origin, so i = -1 lies one cell outside
                // it.
                looks[Index(i, j)] = generator.FarLookAt(
                    originX + i * cellBlocks, originZ + j * cellBlocks, cellBlocks);
            }
        }

        // Heights and colours into the real cells and the margin alike, because a tile
        // computes its own normals from its own data.
        for (var j = -1; j <= Points - 2; j++)
        {
            for (var i = -1; i <= Points - 2; i++)
            {
                var at = Index(i, j);
                var look = looks[at];
                // WorldSolidWater reads the four neighbours' looks, which is why every look is
                // gathered in the loop above before any is used here.
                var (recorded, colour, colourBlock) = Seen(look, blocks,
                    WorldSolidWater(i, j, looks));
                // A height outside the short range is clamped, not wrapped.
                heights[at] = (short)Math.Clamp(recorded, short.MinValue, short.MaxValue);
                colours[at * 4] = F(colour.X);
                colours[at * 4 + 1] = F(colour.Y);
                colours[at * 4 + 2] = F(colour.Z);
                colours[at * 4 + 3] = colourBlock;
                // Only points drawn as ground get a forest. Drawn water and shallow-water points
                // keep zero forest bytes.
                if (colourBlock == Ground && look.Cover > 0 && picturedRows.TryGetValue(look.Canopy, out var pictured))
                {
                    forests[at * 3] = (byte)(pictured + 1);
                    forests[at * 3 + 1] = F(look.Cover);
                    // A canopy top below the ground stores 0.
                    forests[at * 3 + 2] = (byte)Math.Clamp(look.CanopyTop - look.Height, 0, 255);
                }
            }
        }

        var size = key.SizeBlocks;
        // At levels 0 and 1, points come every 8 blocks within a 40-block margin. From level 4 up
        // they come every 64 blocks within 152.
        var margin = RiverMargin(key.Level);
        return new FarTile(key, heights, colours, forests)
        {
            Rivers = generator.RiverPoints(originX - margin, originZ - margin, originX + size + margin, originZ + size + margin,
                RiverEvery(key.Level)),
        };
    }

    /// <summary>Water that stands more than a block above a wet neighbour falls away to it,
    /// and is drawn as water.</summary>
    private static bool WorldSolidWater(int i, int j, FarLook[] looks)
    {
        var top = looks[Index(i, j)].WaterTop;
        foreach (var (di, dj) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            var ni = i + di;
            var nj = j + dj;
            // Neighbours past the grid are skipped, so a point on the grid's edge compares against
            // only two or three.
            if (ni < -1 || nj < -1 || ni > Points - 2 || nj > Points - 2) continue;
            var neighbour = looks[Index(ni, nj)].WaterTop;
            // int.MinValue marks a dry neighbour, which never draws water away.
            if (neighbour != int.MinValue && neighbour < top - 1) return true;
        }
        return false;
    }

    private static Dictionary<ushort, int> PicturedRows(BlockRegistry blocks)
    {
        var rows = new Dictionary<ushort, int>();
        for (var row = 0; row < Trees.Pictured.Length; row++)
        {
            var leaves = Trees.Species[Trees.Pictured[row]].Leaves;
            // TryAdd keeps the first row when two pictured trees share a leaf block. Leaves
            // missing from the registry give no row.
            if (blocks.Contains(leaves)) rows.TryAdd(blocks.ByKey(leaves).Id, row);
        }
        return rows;
    }

    /// <summary>One point's height, colour and fourth byte: ground at its surface, or water
    /// at its top where it falls, is salt or is deep.</summary>
    private static (int Height, Vector3 Colour, byte Block) Seen(FarLook look, BlockRegistry blocks, bool falls)
    {
        // A WaterTop of int.MinValue means no water stands at the point.
        if (look.WaterTop == int.MinValue)
        {
            return (look.Height, Colour(blocks[look.Top]), Ground);
        }

        var block = blocks[look.Water];
        // A WaterTop of 1799 gives (1799 + 1) × 0.5 = 900, the lowest top drawn as water on this
        // rule.
        var topMetres = (look.WaterTop + 1) * 0.5f;
        if (falls || WaterLook.SaltWater.Contains(block.Key) || topMetres >= 900f)
        {
            return (look.WaterTop, Colour(block), Water);
        }

        // Shallow water: the land keeps its own colour, and the fourth byte remembers
        // how deep the water stands over it.
        return (look.Height, Colour(blocks[look.Top]),
            (byte)Math.Clamp(look.WaterTop - look.Height, 1, 254));
    }

    /// <summary>How deep the water stands over a ground-coloured cell, or <c>null</c> where
    /// the cell is plain ground or drawn water.</summary>
    public static int? ClearDepth(FarTile tile, int i, int j)
    {
        var value = tile.Colours[Index(i, j) * 4 + 3];
        // Only 1 to 254 are depths; 0 and 255 give null.
        return value is > 0 and < Ground ? value : null;
    }

    /// <summary>A block's colour without its alpha.</summary>
    internal static Vector3 Colour(BlockType block) => new(block.ColorRgba.X, block.ColorRgba.Y, block.ColorRgba.Z);

    /// <summary>A value from 0 to 1 as a byte.</summary>
    internal static byte F(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255f), 0, 255);

    /// <summary>An encoded tile: the river point count, then, brotli-compressed, the format
    /// version, the heights as deltas, the colours, the forests and
    /// <see cref="RiverPointBytes"/> bytes per river point.</summary>
    public static byte[] Encode(FarTile tile)
    {
        // The count goes into a two-byte header, so river points past 65535 are dropped.
        var rivers = tile.Rivers.Length > 65535 ? tile.Rivers[..65535] : tile.Rivers;
        // 1 + 1225 × 2 + 4900 + 3675 = 11026, the river offset Decode uses as a literal. Its
        // slices 2451..7351 and 7351..11026 follow from the same sizes.
        var riversAt = 1 + tile.Heights.Length * 2 + tile.Colours.Length + tile.Forests.Length;
        var uncompressed = new byte[riversAt + rivers.Length * RiverPointBytes];
        uncompressed[0] = FormatVersion;
        // Each height is stored as its difference from the one before, starting from 0. Short
        // wrap-around here and in Decode makes the round trip exact.
        short row = 0;
        for (var i = 0; i < tile.Heights.Length; i++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(uncompressed.AsSpan(1 + i * 2), (short)(tile.Heights[i] - row));
            row = tile.Heights[i];
        }
        tile.Colours.CopyTo(uncompressed, 1 + tile.Heights.Length * 2);
        tile.Forests.CopyTo(uncompressed, 1 + tile.Heights.Length * 2 + tile.Colours.Length);
        for (var i = 0; i < rivers.Length; i++)
        {
            var point = rivers[i];
            var record = uncompressed.AsSpan(riversAt + i * RiverPointBytes);
            // Only Course's low byte is kept.
            record[0] = (byte)point.Course;
            // Bits 1, 2 and 4 are read back in this order by Decode.
            record[1] = (byte)((point.Breaks ? 1 : 0) | (point.Lip ? 2 : 0) | (point.InLake ? 4 : 0));
            BinaryPrimitives.WriteInt32LittleEndian(record[2..], point.Index);
            BinaryPrimitives.WriteSingleLittleEndian(record[6..], point.X);
            BinaryPrimitives.WriteSingleLittleEndian(record[10..], point.Z);
            BinaryPrimitives.WriteSingleLittleEndian(record[14..], point.Half);
            BinaryPrimitives.WriteSingleLittleEndian(record[18..], point.Level);
            // White comes back divided by 255, so it returns only to the nearest 1/255.
            record[22] = (byte)Math.Clamp((int)MathF.Round(point.White * 255), 0, 255);
        }
        var compressed = new byte[2 + BrotliEncoder.GetMaxCompressedLength(uncompressed.Length)];
        // The count stays outside the compressed stream so Decode can size its buffer before
        // decompressing.
        BinaryPrimitives.WriteUInt16LittleEndian(compressed, (ushort)rivers.Length);
        if (!BrotliEncoder.TryCompress(uncompressed, compressed.AsSpan(2), out var written, quality: 5,
                window: 18))
        {
            throw new InvalidOperationException("Compressing a far tile failed.");
        }
        // Only the two header bytes and the written stream are returned.
        return compressed.AsSpan(0, 2 + written).ToArray();
    }

    public static FarTile Decode(FarTileKey key, ReadOnlySpan<byte> data)
    {
        // Fewer than three bytes can't hold the two-byte count and any stream.
        if (data.Length < 3) throw new InvalidDataException("A far tile couldn't be read.");
        var rivers = BinaryPrimitives.ReadUInt16LittleEndian(data);
        var uncompressed = new byte[11026 + rivers * RiverPointBytes];
        // The buffer is sized exactly from the count, so a stream that decompresses shorter or
        // longer, or carries another version, is refused.
        if (!BrotliDecoder.TryDecompress(data[2..], uncompressed, out var written) || written != uncompressed.Length
            || uncompressed[0] != FormatVersion)
        {
            throw new InvalidDataException("A far tile couldn't be read.");
        }
        var heights = new short[Points * Points];
        short row = 0;
        for (var i = 0; i < heights.Length; i++)
        {
            // A running sum in short undoes Encode's differences.
            row += BinaryPrimitives.ReadInt16LittleEndian(uncompressed.AsSpan(1 + i * 2));
            heights[i] = row;
        }
        var points = new FarRiverPoint[rivers];
        for (var i = 0; i < rivers; i++)
        {
            var record = uncompressed.AsSpan(11026 + i * RiverPointBytes);
            points[i] = new FarRiverPoint(record[0],
                BinaryPrimitives.ReadInt32LittleEndian(record[2..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[6..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[10..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[14..]),
                BinaryPrimitives.ReadSingleLittleEndian(record[18..]),
                (record[1] & 1) != 0, (record[1] & 2) != 0, (record[1] & 4) != 0,
                record[22] / 255.0f);
        }
        return new FarTile(key, heights, uncompressed[2451..7351], uncompressed[7351..11026]) { Rivers = points };
    }
}
