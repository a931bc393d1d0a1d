/*
 * Stores 32768 block ids compactly as indices into a palette of distinct ids. The indices are
 * packed into 64-bit words at 0, 1, 2, 4, 8 or 16 bits each; these widths divide 64, so no entry
 * spans two words. At 0 bits every entry is palette[0] and no words exist. Set appends unseen ids
 * and widens the packing through Repack when the palette outgrows its width; nothing here removes
 * palette entries. FromArray builds storage from raw ids, and FromParts rebuilds it from saved
 * parts after checking every packed index.
 */
using System.Runtime.InteropServices;

namespace Brarato.Core.World;

public sealed class PaletteStorage
{
    private const int Size = 32768;

    private readonly List<ushort> _palette;
    private int _bitsPerEntry;
    private ulong[] _words;

    public PaletteStorage(ushort fill)
    {
        _palette = new List<ushort> { fill };
        _bitsPerEntry = 0;
        _words = Array.Empty<ulong>();
    }

    private PaletteStorage(List<ushort> palette, int bitsPerEntry, ulong[] words)
    {
        _palette = palette;
        _bitsPerEntry = bitsPerEntry;
        _words = words;
    }

    public int PaletteCount => _palette.Count;
    public int BitsPerEntry => _bitsPerEntry;

    public bool IsUniform(ushort id) => _bitsPerEntry == 0 && _palette[0] == id;

    public ushort Get(int index)
    {
        if (_bitsPerEntry == 0) return _palette[0];

        // e.g. at 4 bits, 16 entries share a word, so index 37 sits in word 2 at shift 5 × 4 = 20.
        var perWord = 64 / _bitsPerEntry;
        var word = _words[index / perWord];
        var shift = index % perWord * _bitsPerEntry;
        var mask = (1UL << _bitsPerEntry) - 1UL;
        return _palette[(int)((word >> shift) & mask)];
    }

    public void Set(int index, ushort id)
    {
        // Linear search over the palette, which holds at most 65536 distinct ids.
        var paletteIndex = _palette.IndexOf(id);
        if (paletteIndex < 0)
        {
            _palette.Add(id);
            paletteIndex = _palette.Count - 1;
            // e.g. uniform storage that gains a second id goes from 0 to 1 bit; the freshly zeroed
            // words give every old entry index 0, which is the original fill.
            if (_palette.Count > Capacity(_bitsPerEntry))
                Repack(BitsFor(_palette.Count));
        }
        else if (_bitsPerEntry == 0)
        {
            // Uniform storage that's already all this block: nothing to do.
            return;
        }

        Write(index, paletteIndex);
    }

    public static PaletteStorage FromArray(ReadOnlySpan<ushort> ids)
    {
        if (ids.Length != Size)
            throw new ArgumentException($"Expected {Size} block ids, got {ids.Length}.", nameof(ids));

        var storage = new PaletteStorage(ids[0]);
        // Ids are kept in first-seen order, so ids[0] stays palette index 0, and the dictionary
        // gives constant-time lookups while packing.
        var lookup = new Dictionary<ushort, int> { [ids[0]] = 0 };
        foreach (var id in ids)
        {
            if (lookup.TryAdd(id, storage._palette.Count))
                storage._palette.Add(id);
        }

        // A single distinct id stays uniform, with no words.
        if (storage._palette.Count == 1) return storage;

        storage._bitsPerEntry = BitsFor(storage._palette.Count);
        storage._words = new ulong[WordsFor(storage._bitsPerEntry)];
        for (var i = 0; i < ids.Length; i++)
            storage.Write(i, lookup[ids[i]]);
        return storage;
    }

    /// <summary>
    /// Returns copies, so the caller can't change this storage through the returned arrays.
    /// </summary>
    internal (ushort[] palette, int bitsPerEntry, ulong[] words) CopyParts()
        => (_palette.ToArray(), _bitsPerEntry, (ulong[])_words.Clone());

    internal static PaletteStorage FromParts(ushort[] palette, int bitsPerEntry, ulong[] words)
    {
        // The width must be exactly the one BitsFor picks, which also forces a one-entry palette
        // to 0 bits and no words.
        if (palette.Length == 0 || bitsPerEntry != BitsFor(palette.Length))
            throw new InvalidDataException(
                $"A palette of {palette.Length} entries can't use {bitsPerEntry} bits per block.");

        if (words.Length != WordsFor(bitsPerEntry))
            throw new InvalidDataException(
                $"Expected {WordsFor(bitsPerEntry)} packed words, got {words.Length}.");

        var storage = new PaletteStorage(palette.ToList(), bitsPerEntry, words);

        // A saved palette has to point inside itself, or Get would index off the end.
        if (bitsPerEntry > 0)
        {
            for (var index = 0; index < Size; index++)
            {
                var perWord = 64 / bitsPerEntry;
                var read = (int)((long)(words[index / perWord] >> (index % perWord * bitsPerEntry))
                                 & ((1L << bitsPerEntry) - 1));
                if (read >= palette.Length)
                    throw new InvalidDataException("A packed block index points outside the palette.");
            }
        }

        return storage;
    }

    private void Write(int index, int paletteIndex)
    {
        var perWord = 64 / _bitsPerEntry;
        var word = index / perWord;
        var shift = index % perWord * _bitsPerEntry;
        var mask = ((1UL << _bitsPerEntry) - 1UL) << shift;
        // Clears the slot, then ORs in the index. The index must fit the width, which Set and
        // FromArray ensure by widening first.
        _words[word] = (_words[word] & ~mask) | ((ulong)paletteIndex << shift);
    }

    private void Repack(int newBits)
    {
        var oldBits = _bitsPerEntry;
        var oldWords = _words;

        _bitsPerEntry = newBits;
        _words = new ulong[WordsFor(newBits)];
        if (oldBits == 0) return; // Fresh storage: every entry defaults to palette[0].

        var perWord = 64 / oldBits;
        var mask = (1UL << oldBits) - 1UL;
        // Each entry is read at the old width and written again at the new one.
        for (var index = 0; index < Size; index++)
        {
            var paletteIndex = (int)((oldWords[index / perWord] >> (index % perWord * oldBits)) & mask);
            Write(index, paletteIndex);
        }
    }

    /// <summary>
    /// How many palette entries a given width can address.
    /// </summary>
    private static int Capacity(int bits) => bits == 0 ? 1 : 1 << bits;

    /// <summary>
    /// 16 bits covers every possible ushort id, so the palette can never outgrow the widest
    /// packing.
    /// </summary>
    private static int BitsFor(int paletteCount) => paletteCount switch
    {
        <= 1 => 0,
        <= 2 => 1,
        <= 4 => 2,
        <= 16 => 4,
        <= 256 => 8,
        _ => 16,
    };

    /// <summary>
    /// e.g. 4 bits needs 32768 × 4 / 64 = 2048 words.
    /// </summary>
    private static int WordsFor(int bits) => Size * bits / 64;
}
