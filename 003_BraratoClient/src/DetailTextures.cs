/*
 * Builds every block-material texture layer as raw bytes and then turns those bytes into Godot
 * arrays. MakeBytes fills each layer set through keep.Get, handing it a key, the sizes and a
 * factory that runs Layers in parallel, and packs the results into a Made record. Upload is the
 * second stage: it wraps each Made list with ArrayOf. Normal maps are built only when relief is
 * enabled, and they run after the colour and cut sets because their fallback heights are read from
 * those layers' brightness. Release disposes the arrays once they are no longer used.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.Display.Textures;
using Brarato.Core.World;

namespace Brarato.Client;

/// <summary>The layered material arrays, split in two. MakeBytes is the expensive part
/// (painting, noise, normal maps, mipmaps) and touches no Godot object, so it can run
/// off the main thread; Upload turns it into arrays. Images are copied once, so the
/// Made bytes can be released as soon as Upload has returned.</summary>
public sealed class DetailTextures
{
    DetailTextures(
        TextureDetailSettings settings, int codeSize, Texture2DArray colour, Texture2DArray cut,
        Texture2DArray close, Texture2DArray? relief, Texture2DArray? cutRelief, PhotoTextures? photos)
    {
        Settings = settings;
        CodeSize = codeSize;
        Colour = colour;
        Cut = cut;
        Close = close;
        Relief = relief;
        CutRelief = cutRelief;
        Photos = photos;
    }

    public TextureDetailSettings Settings { get; }
    public int CodeSize { get; }
    public Texture2DArray Colour { get; }
    /// <summary>Moved fabric: the overlay patterns, then one arrangement per block.</summary>
    public Texture2DArray Cut { get; }
    /// <summary>Close-up material.</summary>
    public Texture2DArray Close { get; }
    public Texture2DArray? Relief { get; }
    public Texture2DArray? CutRelief { get; }
    public PhotoTextures? Photos { get; }

    public static Made MakeBytes(
        BlockRegistry blocks, CodeLayout layout, TextureDetailSettings settings, int codeSize, TextureKeeper keep, int threads)
    {
        // Byte lengths including the full mip chain: 4 bytes per pixel for the Rgba8 colour, cut
        // and close layers, 2 for the Rg8 normal maps, matching the formats Upload gives ArrayOf.
        int mipped = SurfaceMaps.MipmappedLength(codeSize, 4);
        int mapped = SurfaceMaps.MipmappedLength(codeSize, 2);
        var colour = keep.Get("code-colour", codeSize, layout.ColourCount, mipped,
            () => Layers(threads, layout.ColourCount, slot =>
            {
                // A layer index below the block count is a block; anything above it is a piece, so
                // with 40 blocks, layer 43 becomes piece 3.
                int layer = layout.ColourLayers[slot], piece = layer - blocks.All.Count;
                byte[] pixels = layer < blocks.All.Count
                    ? FineTextures.CodeLayer(blocks.All[layer], codeSize, cut: false)
                    : PieceTextures.Layer(piece, codeSize, 4, MaterialLooks.OfPiece(piece).LaidOver);
                return SurfaceMaps.WithMipmaps(pixels, codeSize, 4);
            }));
        var cut = keep.Get("code-cut", codeSize, layout.CutCount, mipped,
            () => Layers(threads, layout.CutCount, slot =>
            {
                // The first OverlayCount slots are patterns stored two per kind, so slot 5 is kind
                // 2, variant 1. Later slots map through CutLayers to a block.
                var pixels = slot < SurfacePatterns.OverlayCount
                    ? SurfacePatterns.Layer((CutKind)(slot / 2), slot % 2, codeSize)
                    : FineTextures.CodeLayer(blocks.All[layout.CutLayers[slot - SurfacePatterns.OverlayCount]], codeSize, cut: true);
                return SurfaceMaps.WithMipmaps(pixels, codeSize, 4);
            }));
        // Close-up layers always use a fixed 256-pixel size, whatever codeSize is, and there is
        // one layer per family.
        var closeUp = keep.Get("close", 256, CloseUpTextures.Count,
            SurfaceMaps.MipmappedLength(256, 4),
            () => Layers(threads, CloseUpTextures.Count, family =>
                SurfaceMaps.WithMipmaps(CloseUpTextures.Layer((CloseUpFamily)family, 256), 256, 4)));

        // Without relief, both normal-map sets stay null, and Upload then skips them.
        if (!settings.Relief)
            return new(settings, codeSize, colour, cut, closeUp, Relief: null, CutRelief: null);

        var relief = keep.Get("code-relief", codeSize, layout.ColourCount, mapped,
            () => Layers(threads, layout.ColourCount, slot =>
            {
                int layer = layout.ColourLayers[slot];
                // Block normals use a bump strength four times that of piece normals. The value is
                // divided by codeSize before it is passed on.
                float scale = layer < blocks.All.Count ? 2f : 0.5f;
                float[]? heights = layer < blocks.All.Count ? FineTextures.CodeHeights(blocks.All[layer], codeSize, cut: false) : null;
                // Pieces never have their own heights, and blocks may lack them. In both cases the
                // height comes from the brightness of the colour layer at the same slot.
                heights ??= Heights(colour[slot], codeSize);
                return SurfaceMaps.WithMipmaps(SurfaceMaps.Normals(heights, codeSize, scale / codeSize, 0.030f), codeSize, 2);
            }));
        var cutRelief = keep.Get("code-cut-relief", codeSize, layout.CutCount, mapped,
            () => Layers(threads, layout.CutCount, slot =>
            {
                float[] heights;
                if (slot < SurfacePatterns.OverlayCount)
                {
                    heights = SurfacePatterns.Heights((CutKind)(slot / 2), slot % 2, codeSize);
                }
                else
                {
                    float[] carved = FineTextures.CodeHeights(blocks.All[layout.CutLayers[slot - SurfacePatterns.OverlayCount]], codeSize, cut: true)
                        ?? Heights(cut[slot], codeSize);
                    heights = carved;
                }
                // Cut normals use a fixed strength of 2 and a larger final argument than colour
                // normals.
                return SurfaceMaps.WithMipmaps(SurfaceMaps.Normals(heights, codeSize, 2f / codeSize, 0.066f), codeSize, 2);
            }));
        return new(settings, codeSize, colour, cut, closeUp, relief, cutRelief);
    }

    public static DetailTextures Upload(Made made, PhotoTextures? photos) => new(
        made.Settings,
        made.CodeSize,
        ArrayOf(made.Colour, made.CodeSize, Godot.Image.Format.Rgba8),
        ArrayOf(made.Cut, made.CodeSize, Godot.Image.Format.Rgba8),
        ArrayOf(made.Close, 256, Godot.Image.Format.Rgba8),
        made.Relief is null ? null : ArrayOf(made.Relief, made.CodeSize, Godot.Image.Format.Rg8),
        made.CutRelief is null ? null : ArrayOf(made.CutRelief, made.CodeSize, Godot.Image.Format.Rg8),
        photos);

    /// <summary>
    /// Each byte array must already hold its mip chain, because every image is created with
    /// useMipmaps set. All layers share one size and format.
    /// </summary>
    public static Texture2DArray ArrayOf(IReadOnlyList<byte[]> layers, int size, Godot.Image.Format format)
    {
        var images = new Godot.Collections.Array<Image>();
        foreach (byte[] layer in layers)
            images.Add(Image.CreateFromData(size, size, useMipmaps: true, format, layer));
        var array = new Texture2DArray();
        array.CreateFromImages(images);
        return array;
    }

    /// <summary>Each slot is independent, so they fill in parallel; order is preserved.</summary>
    static IReadOnlyList<byte[]> Layers(int threads, int count, Func<int, byte[]> make)
    {
        var layers = new byte[count][];
        // At least one worker is used even if threads is zero or negative. Each task writes only
        // its own index, so the array needs no locking.
        Parallel.For(0, count,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) },
            i => layers[i] = make(i));
        return layers;
    }

    public void Release(bool keepPhotos)
    {
        foreach (var texture in (Texture2DArray?[])[Colour, Cut, Close, Relief, CutRelief])
            texture?.Dispose();
        // Photos are released here unless the caller wants to keep them alive, for example to
        // reuse them elsewhere.
        if (!keepPhotos) Photos!.Release();
    }

    /// <summary>
    /// Only the first size*size RGBA pixels are read, taken from the start of the layer. Each
    /// height is the RGB average scaled to 0..1: a pixel of (51, 102, 153) gives 306/765 = 0.4, and
    /// pure white gives 1.
    /// </summary>
    static float[] Heights(byte[] layer, int size)
    {
        var heights = new float[size * size];
        for (int i = 0; i < heights.Length; i++)
            heights[i] = (layer[i * 4] + layer[i * 4 + 1] + layer[i * 4 + 2]) / 765f;
        return heights;
    }

    /// <summary>
    /// The hand-off between the two stages. It holds only plain byte lists, so it can be built off
    /// the main thread and uploaded later.
    /// </summary>
    public sealed record Made(
        TextureDetailSettings Settings, int CodeSize, IReadOnlyList<byte[]> Colour,
        IReadOnlyList<byte[]> Cut, IReadOnlyList<byte[]> Close,
        IReadOnlyList<byte[]>? Relief, IReadOnlyList<byte[]>? CutRelief);
}
