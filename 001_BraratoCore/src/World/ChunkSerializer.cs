/*
 * Packs a chunk's block storage, and its pieces if it has any, into one byte layout. The layout is
 * brotli-compressed behind a 4-byte little-endian length, and Deserialize reverses it, throwing
 * InvalidDataException on anything out of range. Serialize reads the storage and the pieces in one
 * ReadStorage call and builds a table of part keys so that each piece stores a one-byte part
 * index. It then sizes the buffer exactly and fills it in order. Deserialize rebuilds the block
 * storage first, because ReadPieces checks each piece space against the blocks and ClearMarkers
 * removes pieces markers that have no pieces.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.World;

/// <summary>
/// A chunk, packed. The packed form starts with a version byte and holds the palette
/// storage's parts: the palette of block ids, the bits per block and the words those
/// bits are packed into. Version 2 adds the chunk's pieces after them, with a table of
/// the part keys they use. The whole is brotli-compressed behind its unpacked length.
/// </summary>
public static class ChunkSerializer
{
    /// <summary>
    /// Version 1 has no pieces, so its word count is whatever bytes remain; in version 2 the word
    /// count is derived from the bits per block, because the pieces follow the words.
    /// </summary>
    private const byte FormatVersion = 1;
    private const byte PiecesFormatVersion = 2;

    /// <summary>The most bytes a part's key may take, as UTF-8.</summary>
    public const int MostPartKeyBytes = 4096;

    /// <summary>
    /// Each piece is eight one-byte fields: slot, part index, style, along, length, fit, swing and
    /// light.
    /// </summary>
    private const int BytesPerPiece = 8;
    private const int MostPiecesBytes = 1135105;

    public static byte[] Serialize(Chunk chunk)
    {
        // Spaces are ordered by index so the output doesn't depend on dictionary order; a null
        // piece map means the chunk is written as version 1.
        var (palette, bits, words, pieces) = chunk.ReadStorage(static (storage, spaces) =>
        {
            var parts = storage.CopyParts();
            return (parts.Item1, parts.Item2, parts.Item3,
                spaces != null ? spaces.OrderBy(e => e.Key).Select(e => (e.Key, e.Value)).ToList() : null);
        });

        List<byte[]> partKeys;
        Dictionary<string, int>? partIndex;
        if (pieces != null)
        {
            (partKeys, partIndex) = PartPalette(pieces);
        }
        else
        {
            partKeys = new List<byte[]>();
            partIndex = null;
        }

        // Part count byte, then 2 + length for each key, a 2-byte space count, then 3 + 8 per
        // piece for each space. One key "oak" and one space with 2 pieces give 1 + 5 + 2 + 19 =
        // 27.
        var piecesLength = pieces == null
            ? 0
            : 1 + partKeys.Sum(k => 2 + k.Length) + 2 + pieces.Sum(s => 3 + s.Value.Count * BytesPerPiece);
        // Version byte, 2-byte palette count, 2 per id, a bits byte and 8 per word. A 2-id palette
        // at 1 bit with 512 words gives 3 + 4 + 1 + 4096 = 4104.
        var blocksLength = 3 + palette.Length * 2 + 1 + words.Length * 8;
        var total = blocksLength + piecesLength;

        var span = new byte[total];
        span[0] = pieces == null ? FormatVersion : PiecesFormatVersion;
        BinaryPrimitives.WriteUInt16LittleEndian(span.AsSpan(1), (ushort)palette.Length);
        var offset = 3;
        foreach (var id in palette)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span.AsSpan(offset), id);
            offset += 2;
        }
        span[offset++] = (byte)bits;
        foreach (var word in words)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(span.AsSpan(offset), word);
            offset += 8;
        }

        if (pieces != null)
        {
            // These narrowing casts rely on PartPalette's limits of 255 keys, 4096-byte keys and
            // 65535 spaces.
            span[offset++] = (byte)partKeys.Count;
            foreach (var key in partKeys)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(span.AsSpan(offset), (ushort)key.Length);
                key.CopyTo(span.AsSpan(offset + 2));
                offset += 2 + key.Length;
            }
            BinaryPrimitives.WriteUInt16LittleEndian(span.AsSpan(offset), (ushort)pieces.Count);
            offset += 2;
            foreach (var (index, space) in pieces)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(span.AsSpan(offset), (ushort)index);
                span[offset + 2] = (byte)space.Count;
                offset += 3;
                foreach (var piece in space)
                {
                    span[offset] = (byte)piece.Slot;
                    // partIndex is set whenever pieces is non-null, so the null-forgiving operator
                    // holds here.
                    span[offset + 1] = (byte)partIndex![piece.Part];
                    span[offset + 2] = (byte)piece.Style;
                    span[offset + 3] = piece.Along;
                    span[offset + 4] = piece.Length;
                    span[offset + 5] = (byte)piece.Fit;
                    span[offset + 6] = piece.Swing;
                    span[offset + 7] = piece.Light;
                    offset += BytesPerPiece;
                }
            }
        }

        // The buffer has room for the length prefix plus brotli's worst case; only the bytes
        // actually written are copied out. Quality 1 favors speed over size, and window 22 is the
        // log2 of the window size.
        var packed = new byte[4 + BrotliEncoder.GetMaxCompressedLength(span.Length)];
        BinaryPrimitives.WriteInt32LittleEndian(packed, span.Length);
        if (!BrotliEncoder.TryCompress(span, packed.AsSpan(4), out var written, quality: 1, window: 22))
            throw new InvalidOperationException("Compressing a chunk failed.");
        return packed.AsSpan(0, 4 + written).ToArray();
    }

    /// <param name="data">What <see cref="Serialize"/> returned.</param>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is broken or isn't a chunk.</exception>
    public static Chunk Deserialize(ChunkPos position, ReadOnlySpan<byte> data)
    {
        if (data.Length < 4) throw new InvalidDataException("Chunk data is too short.");
        var size = BinaryPrimitives.ReadInt32LittleEndian(data);
        // Anything larger than the biggest chunk with the most pieces is a made-up size
        // to make a buffer big.
        if (size < 4 || size > 1331717) throw new InvalidDataException("Chunk data has an impossible size.");

        var span = new byte[size];
        // Requiring exactly size bytes rejects data whose stated length disagrees with its
        // contents.
        if (!BrotliDecoder.TryDecompress(data[4..], span, out var written) || written != size)
            throw new InvalidDataException("Chunk data couldn't be decompressed.");
        if (span[0] is not (FormatVersion or PiecesFormatVersion))
            throw new InvalidDataException($"Unknown chunk format version {span[0]}.");

        var paletteCount = BinaryPrimitives.ReadUInt16LittleEndian(span.AsSpan(1));
        var offset = 3;
        // Checks that the whole palette and the bits byte fit before reading them.
        if (span.Length < offset + paletteCount * 2 + 1)
            throw new InvalidDataException("Chunk data is too short for its palette.");

        var palette = new ushort[paletteCount];
        for (var i = 0; i < paletteCount; i++)
        {
            palette[i] = BinaryPrimitives.ReadUInt16LittleEndian(span.AsSpan(offset));
            offset += 2;
        }

        var bits = span[offset++];
        // 32768 is 32 cubed blocks. At 4 bits this gives 32768 * 4 / 64 = 2048 words; at 0 bits it
        // gives none.
        var wordCount = span[0] == FormatVersion ? (span.Length - offset) / 8 : 32768 * bits / 64;
        if (bits > 16 || span.Length < offset + wordCount * 8)
            throw new InvalidDataException("Chunk data is too short for its blocks.");

        var words = new ulong[wordCount];
        for (var i = 0; i < wordCount; i++)
        {
            words[i] = BinaryPrimitives.ReadUInt64LittleEndian(span.AsSpan(offset));
            offset += 8;
        }

        var chunk = new Chunk(position, PaletteStorage.FromParts(palette, bits, words));
        // A version 1 chunk carries no pieces, so any pieces markers in its blocks are cleared
        // against an empty map.
        if (span[0] == PiecesFormatVersion)
            ReadPieces(chunk, span.AsSpan(offset));
        else if (palette.Any(BlockRegistry.IsPieces))
            ClearMarkers(chunk, new Dictionary<int, SpacePieces>());
        return chunk;
    }

    /// <summary>
    /// Indices are handed out in first-seen order over the sorted spaces, with ordinal comparison,
    /// so equal keys share one entry.
    /// </summary>
    private static (List<byte[]> Keys, Dictionary<string, int> Index) PartPalette(List<(int Key, SpacePieces Value)> pieces)
    {
        var keys = new List<byte[]>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var (_, space) in pieces)
        {
            foreach (var piece in space)
            {
                if (!index.ContainsKey(piece.Part))
                {
                    index[piece.Part] = keys.Count;
                    keys.Add(Encoding.UTF8.GetBytes(piece.Part));
                }
            }
        }

        // These limits match the one-byte part index, the 2-byte key length and the 2-byte space
        // count that Serialize writes.
        if (keys.Count > 255 || keys.Any(k => k.Length is 0 or > MostPartKeyBytes) || pieces.Count > 65535)
            throw new InvalidOperationException("A chunk's pieces are made of too many kinds of part, or a part's key is too long.");
        return (keys, index);
    }

    private static void ReadPieces(Chunk chunk, ReadOnlySpan<byte> span)
    {
        var offset = 0;
        var partCount = Byte(span, ref offset);
        var parts = new string[partCount];
        // Throwing on invalid bytes turns malformed UTF-8 into the DecoderFallbackException caught
        // below.
        var utf8 = new UTF8Encoding(false, true);
        for (var i = 0; i < partCount; i++)
        {
            var length = UShort(span, ref offset);
            if (length is 0 or > MostPartKeyBytes || offset + length > span.Length)
                throw new InvalidDataException("A part's key in a chunk's pieces is missing or too long.");
            try
            {
                // Interning lets equal part keys from many chunks share one string.
                parts[i] = string.Intern(utf8.GetString(span.Slice(offset, length)));
            }
            catch (DecoderFallbackException e)
            {
                throw new InvalidDataException("A part's key in a chunk's pieces isn't text.", e);
            }
            offset += length;
        }

        var spaceCount = UShort(span, ref offset);
        var spaces = new Dictionary<int, SpacePieces>(spaceCount);
        var total = 0;
        for (var n = 0; n < spaceCount; n++)
        {
            var index = UShort(span, ref offset);
            var count = Byte(span, ref offset);
            // A space must lie within the chunk's 32768 places, hold 1 to 25 pieces, and appear
            // only once.
            if (index >= 32768 || count is 0 or > 25 || spaces.ContainsKey(index))
                throw new InvalidDataException("A space of a chunk's pieces is out of place, empty or overfull.");
            total += count;
            // The total is capped across all spaces, not just within one space.
            if (total > 8192) throw new InvalidDataException("A chunk holds too many pieces.");

            var row = new Piece[count];
            for (var p = 0; p < count; p++)
            {
                if (offset + BytesPerPiece > span.Length)
                    throw new InvalidDataException("Chunk data ends inside its pieces.");
                var slot = span[offset];
                var part = span[offset + 1];
                var style = span[offset + 2];
                var along = span[offset + 3];
                var length = span[offset + 4];
                var fit = span[offset + 5];
                var swing = span[offset + 6];
                var light = span[offset + 7];
                offset += BytesPerPiece;

                // Length must be 1 to 15 with along below it, fit must have its high bit clear and
                // swing its top two bits clear, and only Edge or Span slots may be longer than 1.
                if (!PieceSlots.IsSlot(slot) || part >= partCount || style > 5 || length is 0 or > 15
                    || along >= length || (fit & 0x80) != 0 || (swing & 0xC0) != 0 || !PieceLight.IsValid(light)
                    || (length > 1 && PieceSlots.KindOf((PieceSlot)slot) is not (SlotKind.Edge or SlotKind.Span)))
                    throw new InvalidDataException("A piece in a chunk is out of range.");

                row[p] = new Piece((PieceSlot)slot, parts[part], (PieceStyle)style, along, length, (PieceFit)fit, swing, light);
            }

            // SpacePieces.Of returning null is treated as two pieces sharing a place.
            spaces[index] = SpacePieces.Of(row) ?? throw new InvalidDataException("Two pieces in a chunk's space can't share it.");
            var (x, y, z) = Coordinates(index);
            // This check depends on the block storage having been loaded before the pieces are
            // read.
            if (!BlockRegistry.IsPieces(chunk.Get(x, y, z)))
                throw new InvalidDataException("A chunk keeps pieces for a space that holds a block.");
        }

        // Trailing bytes after the last space are rejected.
        if (offset != span.Length) throw new InvalidDataException("Chunk data runs on past its pieces.");
        // Markers are cleared before the pieces are loaded, so afterwards every marker left in the
        // chunk has pieces.
        ClearMarkers(chunk, spaces);
        chunk.LoadPieces(spaces);
    }

    private static void ClearMarkers(Chunk chunk, Dictionary<int, SpacePieces> pieces)
    {
        // Indices are collected during the walk and cleared after it, so the chunk isn't changed
        // while ReadBox visits it.
        var empty = new List<int>();
        chunk.ReadBox(0, 0, 0, 32, 32, 32, (x, y, z, id) =>
        {
            if (BlockRegistry.IsPieces(id) && !pieces.ContainsKey(Chunk.Index(x, y, z)))
                empty.Add(Chunk.Index(x, y, z));
        });
        foreach (var index in empty)
        {
            var (x, y, z) = Coordinates(index);
            chunk.ClearMarker(x, y, z);
        }
    }

    private static byte Byte(ReadOnlySpan<byte> span, ref int offset)
    {
        // Every read in ReadPieces goes through this bounds check, so truncated data fails with
        // InvalidDataException instead of an index error.
        if (offset >= span.Length) throw new InvalidDataException("Chunk data ends inside its pieces.");
        return span[offset++];
    }

    private static ushort UShort(ReadOnlySpan<byte> span, ref int offset) =>
        (ushort)(Byte(span, ref offset) | Byte(span, ref offset) << 8);

    /// <summary>
    /// Decodes an index as x = index % 32, z = index / 32 % 32, y = index / 1024. For example, 1091
    /// = 1024 + 2 * 32 + 3 gives (3, 1, 2).
    /// </summary>
    private static (int X, int Y, int Z) Coordinates(int index) => (index % 32, index / 1024, index / 32 % 32);
}
