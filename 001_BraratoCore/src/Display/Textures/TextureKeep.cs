using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Brarato.Core.World;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// A file cache of built texture layers. A file holds a magic marker, the layer count, the
/// byte size of each layer, and then every layer deflated on its own behind its length.
/// The key names the data a build depends on, so a changed block set or version reads as
/// a different file.
/// </summary>
public static class TextureKeep
{
    /// <summary>The marker a cache file starts with.</summary>
    private static readonly byte[] Magic = "FTK1"u8.ToArray();

    /// <summary>The folder the cache files are kept in.</summary>
    public const string Folder = "user://textures";

    /// <summary>
    /// <c>{set}-{size}-{hash}</c>: the hash covers the version, the build and every block's
    /// key, colours and kind.
    /// </summary>
    public static string Key(string set, int size, int version, BlockRegistry blocks, string build = "")
    {
        var text = new StringBuilder();
        // The version and build lead the text, so changing either changes every key.
        text.Append(version).Append('|').Append(build);
        foreach (BlockType block in blocks.All)
            text.Append('|').Append(block.Key).Append(':').Append(block.Color).Append(':')
                .Append(block.SideColor).Append(':').Append(block.Kind);
        // Invariant formatting and x16 give 16 zero-padded hex digits whatever the culture.
        return FormattableString.Invariant($"{set}-{size}-{HashOf(text.ToString()):x16}");
    }

    /// <summary>The hash part of a key: what follows its last dash.</summary>
    public static string Stamp(string key) => key[(key.LastIndexOf('-') + 1)..];

    /// <summary>Writes the layers, each deflated in parallel, to a stream.</summary>
    public static void Write(Stream to, IReadOnlyList<byte[]> layers)
    {
        // Each layer is packed alone so Read can inflate them in parallel.
        var packed = new byte[layers.Count][];
        Parallel.For(0, layers.Count, i =>
        {
            using var the = new MemoryStream();
            // The deflater is disposed before ToArray so its last block is flushed; leaveOpen
            // keeps the stream readable.
            using (var deflater = new ZLibStream(the, CompressionLevel.Fastest, leaveOpen: true))
                deflater.Write(layers[i]);
            packed[i] = the.ToArray();
        });
        Span<byte> word = stackalloc byte[4];
        to.Write(Magic);
        BinaryPrimitives.WriteInt32LittleEndian(word, layers.Count);
        to.Write(word);
        // Only the first layer's length is stored, so every layer must be that size; an empty list
        // writes 0.
        BinaryPrimitives.WriteInt32LittleEndian(word, layers.Count > 0 ? layers[0].Length : 0);
        to.Write(word);
        foreach (byte[] one in packed)
        {
            BinaryPrimitives.WriteInt32LittleEndian(word, one.Length);
            to.Write(word);
            to.Write(one);
        }
    }

    /// <summary>
    /// Reads the layers back, or null when the file is not a cache file of this shape, is
    /// cut short or fails to inflate.
    /// </summary>
    public static IReadOnlyList<byte[]> Read(Stream from, int layers, int bytesEach)
    {
        try
        {
            using var raw = new MemoryStream();
            from.CopyTo(raw);
            // GetBuffer avoids a copy, but it can run past the data, hence the slice to Length.
            ReadOnlySpan<byte> all = raw.GetBuffer().AsSpan(0, (int)raw.Length);
            // The 12-byte header must match the expected count and size, or the caller rebuilds.
            if (all.Length < 12 || !all[..4].SequenceEqual(Magic) || BinaryPrimitives.ReadInt32LittleEndian(all[4..]) != layers || BinaryPrimitives.ReadInt32LittleEndian(all[8..]) != bytesEach)
                return null;
            // the start and length of each layer within the file
            var spans = new (int start, int len)[layers];
            int at = 12;
            for (int i = 0; i < layers; i++)
            {
                if (at + 4 > all.Length) return null;
                int len = BinaryPrimitives.ReadInt32LittleEndian(all[at..]);
                // Rejects negative lengths and lengths past the end of the data.
                if (len < 0 || at + 4 + len > all.Length) return null;
                spans[i] = (at + 4, len);
                at += 4 + len;
            }
            // inflate the layers in parallel
            byte[] buffer = raw.GetBuffer();
            var result = new byte[layers][];
            // Only ever set to true, so concurrent writes all agree.
            bool broken = false;
            Parallel.For(0, layers, i =>
                {
                    var texels = new byte[bytesEach];
                    try
                    {
                        using var cut = new ZLibStream(new MemoryStream(buffer, spans[i].start, spans[i].len, writable: false), CompressionMode.Decompress);
                        int have = 0;
                        // Loops because a read may return fewer bytes than asked.
                        while (have < bytesEach)
                        {
                            int got = cut.Read(texels, have, bytesEach - have);
                            if (got == 0) break;
                            have += got;
                        }
                        // A layer that inflates short spoils the whole read.
                        if (have != bytesEach) broken = true;
                    }
                    catch (InvalidDataException) { broken = true; }
                    result[i] = texels;
                }
            );
            return broken ? null : result;
        }
        catch (IOException) { return null; }
    }

    /// <summary>FNV-1a over the text's characters.</summary>
    public static ulong HashOf(string text)
    {
        // The 64-bit FNV offset basis and prime; unlike string.GetHashCode this gives the same
        // value in every process, which the shared key needs.
        ulong hash = 14695981039346656037UL;
        foreach (char character in text)
            hash = (hash ^ character) * 1099511628211UL;
        return hash;
    }
}
