using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.World;
using Brarato.Core.Display.Textures;

namespace Brarato.Client;

/// <summary>The code-made textures (the sets drawn from texture detail up) laid out for a look, and their tones:
/// how bright each block's and piece's texture reads on average.</summary>
public static class TextureSheet
{
    /// <summary>The size each texture is drawn at on the sheet and for its tone.</summary>
    private const int Size = 256;

    /// <summary>One column per key: the block's code-made colour on top, and, with maps, its relief (the
    /// normal's two slopes as red and green) under it.</summary>
    public static Image Draw(BlockRegistry blocks, IReadOnlyList<string> keys, bool maps)
    {
        var sheet = Image.CreateEmpty(Size * keys.Count, maps ? 2 * Size : Size, false, Image.Format.Rgb8);
        for (int i = 0; i < keys.Count; i++)
        {
            var block = blocks.ByKey(keys[i]);
            byte[] colour = FineTextures.CodeLayer(block, Size, cut: false);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int p = (y * Size + x) * 4;
                    sheet.SetPixel(i * Size + x, y, new Color(colour[p] / 255f, colour[p + 1] / 255f, colour[p + 2] / 255f));
                }
            if (!maps) continue;
            float[] heights = FineTextures.CodeHeights(block, Size, cut: false) ?? Brightness(colour);
            byte[] normals = SurfaceMaps.Normals(heights, Size, 2f / Size, 0.030f);
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++)
                {
                    int p = (y * Size + x) * 2;
                    sheet.SetPixel(i * Size + x, Size + y, new Color(normals[p] / 255f, normals[p + 1] / 255f, 1f));
                }
        }
        return sheet;
    }

    /// <summary>How bright a block's code-made texture reads: the mean of its pixels' luminance, 0 to 1.</summary>
    public static float Tone(BlockType type) => Mean(FineTextures.CodeLayer(type, Size, cut: false));

    /// <summary>How bright a piece's texture reads: the mean of its pixels' luminance, 0 to 1.</summary>
    public static float PieceTone(int piece) => Mean(PieceTextures.Layer(piece, Size, 4));

    private static float Mean(byte[] rgba)
    {
        double sum = 0;
        int pixels = rgba.Length / 4;
        for (int i = 0; i < pixels; i++)
        {
            sum += 0.2126 * rgba[i * 4] + 0.7152 * rgba[i * 4 + 1] + 0.0722 * rgba[i * 4 + 2];
        }
        return pixels == 0 ? 0f : (float)(sum / pixels / 255.0);
    }

    private static float[] Brightness(byte[] rgba) =>
        Enumerable.Range(0, rgba.Length / 4)
            .Select(i => (rgba[i * 4] + rgba[i * 4 + 1] + rgba[i * 4 + 2]) / (3f * 255f)).ToArray();
}
