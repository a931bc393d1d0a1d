namespace Brarato.Client;

using Core.Display.Textures;
using Godot;

/// <summary>
/// The ten greyscale surface layers the pieces are drawn with, generated
/// rather than loaded.
/// </summary>
public static class PieceTextures
{
    private const int Layers = 10;
    private const int Fine256Size = 256;

    /// <summary>Every layer at 16x16, mipmapped.</summary>
    public static IEnumerable<Image> Pixel()
    {
        // The same Value function as Layer, so they can't disagree.
        for (int layer = 0; layer < Layers; layer++)
        {
            Image img = Image.CreateEmpty(16, 16, false, Image.Format.Rgba8);
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // Pixel coordinates are scaled by 16 and the shared 256 noise is used, so each
                    // pixel matches the fine texel at that spot. For example, x = 3 samples fine x
                    // = 48.
                    float value = Value(layer, (x + 0.5f) / 16f, (y + 0.5f) / 16f, x * 16, y * 16, Fine256);
                    img.SetPixel(x, y, new Color(value, value, value, 1));
                }
            }

            img.GenerateMipmaps();
            yield return img;
        }
    }

    /// <summary>
    /// Every layer at 256x256, three channels each.
    /// </summary>
    public static IEnumerable<byte[]> Fine()
    {
        // The layers are independent, so they are built in parallel.
        byte[][] layers = new byte[Layers][];
        // Each task writes only its own slot of layers.
        _ = Parallel.For(0, Layers, layer => layers[layer] = Layer(layer, Fine256Size, 3));
        return layers;
    }

    /// <summary>One layer's bytes at the size and channel count asked for.</summary>
    public static byte[] Layer(int layer, int size, int channels, bool grainless = false)
    {
        // Only size 256 reuses the shared noise; any other size builds its own on every call.
        SizedNoise noise = size == Fine256Size ? Fine256 : new SizedNoise(size);
        byte[] bytes = new byte[size * size * channels];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Grain can push a value below 0 or above 1, so it is clamped after scaling.
                byte v = (byte)Math.Clamp(value: Value(
                    layer,
                    (x + 0.5f) / size,
                    (y + 0.5f) / size,
                    x,
                    y,
                    noise,
                    grainless) * 255, 0, 255);
                // Channels must be three or four, since grey fills the first three. At size 256
                // with three channels, pixel (2, 1) starts at byte 774.
                int i = ((y * size) + x) * channels;
                (bytes[i], bytes[i + 1], bytes[i + 2]) = (v, v, v);

                // Alpha, only when four channels are asked for: the banded
                // layer's straps are opaque, everything else is clear.
                if (channels == 4)
                {
                    // These are the same bands as layer 3's straps in Value, so change both
                    // together.
                    bytes[i + 3] = layer == 3 && Strap((y + 0.5f) / size) ? (byte)255 : (byte)0;
                }
            }
        }
        return bytes;
    }

    private static bool Strap(float v) => v is >= 0.17f and <= 0.25f or >= 0.75f and <= 0.83f;

    private static float Value(int layer, float u, float v, int x, int y, SizedNoise noise, bool grainless = false)
    {
        // Layer 0 gets salt 7001 and layer 9 gets 8180, so no two layers share noise.
        uint salt = (uint)(7001 + (layer * 131));
        float grain = grainless ? 0 : (noise.Fbm(x, y, 2, 48, salt, 3) - 0.5f) * 0.22f;
        // Same as grain with its two size arguments swapped; layers whose boards are split along u
        // use this one.
        float grain2 = grainless ? 0 : (noise.Fbm(x, y, 48, 2, salt, 3) - 0.5f) * 0.22f;

        switch (layer)
        {
            case 0: return Planks(v, x, y, salt, grain, noise, grainless);

            case 1:
            {
                // A ledge near the top and one near the bottom, boards between.
                float? ledge = Ledge(v, 0.12f, 0.24f) ?? Ledge(v, 0.76f, 0.88f);
                // The ledges are tested first, and a null from both falls through to boards split
                // along u.
                return ledge ?? Planks(u, x, y, salt, grain2, noise, grainless);
            }

            case 2:
            {
                float edge = MathF.Min(MathF.Min(u, 1 - u), MathF.Min(v, 1 - v));
                if (edge < 0.115f)
                {
                    // The frame's left and right sides take grain2 and the top and bottom take
                    // grain.
                    return 0.54f + (u < 0.14f || u > 0.86f ? grain2 : grain);
                }
                if (edge < 0.14f)
                {
                    return edge < 0.128f ? 0.20f : 0.36f;
                }
                // Between 0.14 and 0.19 from the border, the bevel is lighter on the top and left
                // sides and darker on the bottom and right.
                float band = edge < 0.19f ? MathF.Min(u, v) <= MathF.Min(1 - u, 1 - v) ? 0.06f : -0.06f : 0f;
                return 0.47f + band + grain2;
            }

            case 3:
            {
                foreach ((float from, float to) in new[] { (0.17f, 0.25f), (0.75f, 0.83f) })
                {
                    if (v >= from && v <= to)
                    {
                        // A seam sits within 0.02 of a strap's centre and within 0.14 of each
                        // quarter boundary across u.
                        bool seam = MathF.Abs(v - ((from + to) / 2)) < 0.02f && MathF.Abs(((u * 4) % 1) - 0.5f) > 0.36f;
                        return seam ? 0.44f : 0.16f + ((noise.Hash(x, y, salt) - 0.5f) * 0.05f);
                    }
                }
                return Planks(u, x, y, salt, grain2, noise, grainless);
            }

            case 4:
            {
                float u3 = (u * 4) % 1;
                float ain = MathF.Abs(u3 - 0.5f) * 2;
                // ain is 0 mid-section and 1 at its sides, so the dark notch at the top is 0.14
                // deep at the sides and none in the middle.
                if (u3 < 0.08f || u3 > 0.92f || v < 0.14f * ain)
                {
                    return 0.10f;
                }
                return 0.52f + grain2 + (u3 < 0.15f ? -0.05f : u3 > 0.85f ? 0.04f : 0f);
            }

            case 5:
            {
                float cell = (v * 8) % 1;
                // Eight courses, each fading from 0.62 to about 0.37 and ending in a dark joint
                // over its last 12 percent.
                return cell > 0.88f ? 0.12f : 0.62f - (cell * 0.28f) + grain;
            }

            case 6:
            {
                (float edge, _, _) = noise.Cells(x, y, 3, salt + 5);
                float fillet = v < 0.06f ? 0.06f : v > 0.94f ? -0.08f : 0f;
                // Cell edges darken only with grain on, so grainless output has no cell lines.
                return 0.50f + (grain * 1.2f) + fillet - (!grainless && edge < 0.08f ? 0.14f : 0f);
            }

            case 7:
            {
                (float _, float stone, float hue) = noise.Cells(x, y, 9, salt + 9);
                return 0.50f + ((hue - 0.5f) * 0.06f) - (stone < 0.04f ? 0.03f : 0f) +
                    ((noise.Fbm(x, y, 4, 4, salt + 11, 2) - 0.5f) * 0.05f);
            }

            case 8:
            {
                // Boards down the wall, bevelled at the seams, with a shaft at the
                // centreline on alternate bays.
                int boardRow = (int)(v * 5);
                int board = (int)(u * 4);
                float bevel = (v * 5) % 1;
                float square = (u * 4) % 1;
                // A checkerboard over five rows by four columns; only its even cells carry the
                // shaft, 0.60 at the centre falling to 0.40 at 0.12 off it.
                bool mine = (boardRow + board) % 2 == 0;
                if (MathF.Abs(square - 0.5f) < 0.12f && mine)
                {
                    return 0.40f + (0.20f * (1 - (MathF.Abs(square - 0.5f) / 0.12f))) + (grain2 * 0.6f);
                }
                if (bevel < 0.08f || bevel > 0.92f)
                {
                    return 0.14f;
                }
                float fall = MathF.Sin(bevel * MathF.PI);
                return 0.24f + (fall * 0.38f) + (grain * 0.8f) + (MathF.Abs(square - 0.5f) < 0.16f ? -0.08f : 0f);
            }
            // Layer 9, and any number past it, is flat grey with faint noise.
            default: return 0.5f + ((noise.Fbm(x, y, 2, 12, salt, 2) - 0.5f) * 0.04f);
        }
    }

    // One long grain per board, brightness stepped per board, each board's joint
    // constant along its wall. Nothing that crosses a board's face.
    private static float Planks(float across, int x, int y, uint salt, float grain, SizedNoise noise, bool grainless = false)
    {
        int board = (int)(across * 4);
        float at = (across * 4) % 1;
        // The first 4.5 percent of each board is the dark gap between boards.
        if (at < 0.045f)
        {
            return 0.14f;
        }
        // Keyed by board alone, so a board's tone is the same along its whole length.
        float tone = (noise.Hash(board, 0, salt + 3) - 0.5f) * 0.12f;

        // Dark spots at places seeded per board.
        (float d, _, _) = noise.Cells(x, y, 4, salt + (uint)board);
        float chamfer = at < 0.12f ? 0.05f : at > 0.94f ? -0.07f : 0f;
        return 0.5f + tone + grain + chamfer - (!grainless && d < 0.07f ? 0.12f : 0f);
    }

    // A raised ledge: lit top, shadowed underside, nothing between.
    private static float? Ledge(float v, float from, float to)
    {
        if (v >= from && v <= to)
        {
            // For a ledge from 0.12 to 0.24, the face dims from 0.6 at the top to about 0.56, and
            // its last 0.02 is the dark underside.
            return v > to - 0.02f ? 0.20f : 0.6f - ((v - from) * 0.4f);
        }
        // A 0.025 shadow sits just below the ledge; null elsewhere lets the caller draw something
        // else.
        return v > to && v < to + 0.025f ? 0.3f : null;
    }

    private static readonly SizedNoise Fine256 = new(Fine256Size);
}
