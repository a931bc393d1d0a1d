using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Brarato.Core.Display.Textures;

namespace Brarato.Client;

/// <summary>
/// The photographic materials: the imported photographs' colour, normal and surface maps,
/// as layered textures whose layers follow the catalogue's order, folded to whatever size
/// that tier draws (the imported sets are 1024).
/// </summary>
public sealed class PhotoTextures
{
    public int Size { get; }
    public Texture2DArray Colour { get; }
    public Texture2DArray? Normal { get; }
    public Texture2DArray? Surface { get; }
    public double LoadMs { get; }
    public string Formats { get; }
    /// <summary>
    /// Normal and Surface are null when loaded without relief.
    /// </summary>
    public void Release() { Colour.Dispose(); Normal?.Dispose(); Surface?.Dispose(); }

    private PhotoTextures(int size, Texture2DArray colour, Texture2DArray? normal,
        Texture2DArray? surface, double loadMs, string formats)
    {
        Size = size; Colour = colour; Normal = normal; Surface = surface; LoadMs = loadMs; Formats = formats;
    }

    /// <summary>
    /// Loads every photo set's colour map, and with <paramref name="relief"/> its normal and
    /// surface maps, as layered textures at <paramref name="size"/>. The textures are handed
    /// to <paramref name="keep"/> and read back from it when it holds them.
    /// </summary>
    public static PhotoTextures Load(int size, bool relief, TextureKeeper keep)
    {
        var timer = Stopwatch.StartNew();
        var colour = Array("colour.jpg", size, Image.Format.BptcRgba, keep);
        var normal = relief ? Array("normal.png", size, Image.Format.RgtcRg, keep) : default;
        var surface = relief ? Array("surface.png", size, Image.Format.BptcRgba, keep) : default;
        // Without relief the tuples are default, so their Format is null and OfType leaves it out
        // of the list.
        var formats = string.Join('/', new[] { colour.Format, normal.Format, surface.Format }.OfType<string>());
        return new PhotoTextures(size, colour.Texture, normal.Texture, surface.Texture,
            timer.Elapsed.TotalMilliseconds, formats);
    }

    /// <summary>Ties any kept texture to the catalogue it was built from.</summary>
    private static string Stamp => FormattableString.Invariant(
        $"{TextureKeep.HashOf(string.Join(',', PhotoSets.All.Select(set => set.Id))) % (1UL << 32):x8}");

    /// <summary>The set's textures at <paramref name="size"/>, folded down by halving from 1024.
    /// They are read from the keep if it holds them; otherwise they are built from the imported
    /// files and kept when these came back as expected. Mixed formats are warned about through
    /// the engine log and used uncompressed.</summary>
    private static (Texture2DArray Texture, string? Format) Array(
        string map, int size, Image.Format expected, TextureKeeper keep)
    {
        const int srcRes = 1024;
        // The key holds the map, the expected format and the catalogue stamp. Adding, removing or
        // reordering sets therefore misses the old kept textures.
        var key = $"photo-{Path.GetFileNameWithoutExtension(map)}-{expected}-{Stamp}";
        // This is the byte length of one 1024 layer with its full mip chain in the expected
        // format, which is what each kept layer should hold.
        var bytesPerMip = Image.CreateEmpty(srcRes, srcRes, true, expected).GetData().Length;
        var read = keep.Read(key, srcRes, PhotoSets.All.Count, bytesPerMip);
        if (read != null)
        {
            var images = new List<Image>();
            foreach (var mips in read)
            {
                var image = Image.CreateFromData(srcRes, srcRes, true, expected, mips);
                while (image.GetWidth() > size) image.ShrinkX2();
                images.Add(image);
            }

            var kept = new Texture2DArray();
            kept.CreateFromImages(new Godot.Collections.Array<Image>(images));
            return (kept, expected.ToString());
        }

        var sources = ReadBack(map);
        // Kept at full size before the tier folds them, so every tier can read them back.
        if (sources.All(image => image.GetFormat() == expected && image.GetWidth() == srcRes && image.HasMipmaps()))
            keep.Keep(key, srcRes, sources.Select(image => image.GetData()).ToList());

        foreach (var source in sources)
            while (source.GetWidth() > size) source.ShrinkX2();
        // All layers of a layered texture must share one format and size, so mixed formats fall
        // back to Rgba8 for every layer.
        var format = sources[0].GetFormat();
        if (sources.Any(image => image.GetFormat() != format))
        {
            GD.PushWarning($"The photographs' {map} maps came back in different formats ({string.Join(", ", sources.Select(i => i.GetFormat()).Distinct())}): they're used uncompressed.");
            foreach (var source in sources)
            {
                // Convert needs uncompressed data, so the image is decompressed first.
                if (source.IsCompressed()) source.Decompress();
                source.Convert(Image.Format.Rgba8);
            }
            format = Image.Format.Rgba8;
        }

        var array = new Texture2DArray();
        array.CreateFromImages(new Godot.Collections.Array<Image>(sources));
        return (array, format.ToString());
    }

    /// <summary>The catalogue's maps, read back from the imported files: mipmaps are kept if
    /// they are there and generated if not, and the set that can't be read is a plain grey.</summary>
    private static List<Image> ReadBack(string map)
    {
        var sources = new List<Image>();
        foreach (var set in PhotoSets.All)
        {
            var path = $"res://textures/photo/{set.Id}/{map}";
            var image = ResourceLoader.Load<Texture2D>(path, cacheMode: ResourceLoader.CacheMode.Reuse)?.GetImage();
            if (image == null || image.IsEmpty())
            {
                GD.PushError($"The photographed map {path} is missing: a plain grey stands in.");
                image = Image.CreateEmpty(1024, 1024, true, Image.Format.Rgba8);
                image.Fill(new Color(0.5f, 0.5f, 0.5f));
            }

            if (image.GetWidth() != 1024 || image.GetHeight() != 1024 || !image.HasMipmaps())
            {
                GD.PushWarning(FormattableString.Invariant($"{path} came back {image.GetWidth()}x{image.GetHeight()}{(image.HasMipmaps() ? "" : " without mipmaps")}, not as imported."));
                // The image is decompressed before resizing. The mipmaps are generated again
                // afterwards because the resize leaves the image without them.
                if (image.IsCompressed()) image.Decompress();
                image.Resize(1024, 1024, Image.Interpolation.Lanczos);
                image.GenerateMipmaps();
            }

            sources.Add(image);
        }

        return sources;
    }
}
