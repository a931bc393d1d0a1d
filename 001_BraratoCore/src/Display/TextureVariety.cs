using System;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core.Display.Textures;

namespace Brarato.Core.Display;

/// <summary>Which of the ways of breaking up a repeated texture a graphics level uses.</summary>
public readonly record struct TextureVarietySettings(bool Broad, bool Pieces, bool Far, bool SoftEdges, bool Hex);

/// <summary>
/// What to make of a surface that is the same tile over and over: the settings, and the looks of it
/// that are not a kind of tile at all. In the game rather than the renderer, because you may want
/// these on the screens as well.
///
/// A stretch of several metres of one texture reads as a poster on the floor, and the hard rim
/// where identical tiles meet is plain to see. This breaks that up with noise that needs nothing
/// written down: broad fields of brightness and tone, a placed surface showing a different slide of
/// its texture according to where it is, and tiles soft where they meet.
/// </summary>
public static class TextureVariety
{
    /// <summary>Size of the broad fields of noise.</summary>
    public const float BroadMetres = 40f;
    /// <summary>Size of the smaller mottling patches.</summary>
    public const float MottleMetres = 9f;
    /// <summary>Longest a field is allowed to go.</summary>
    public const float LargestMetres = 411f;
    /// <summary>How much the brightness drifts across the broad fields.</summary>
    public const float BroadBrightness = 0.08f;
    /// <summary>How much the hue drifts along them.</summary>
    public const float BroadTone = 0.04f;

    /// <summary>How much a built surface varies, at most.</summary>
    public const float BuiltVariation = 0.3f;

    /// <summary>How much a land surface varies in the distance, at most.</summary>
    public const float FarLandVariation = 0.8f;
    /// <summary>Where <see cref="FarLandVariation"/> starts coming in, and where it is fully there.</summary>
    public const float FarFrom = 12f, FarTo = FarFrom * 5f;
    /// <summary>Closest the texture may go to being a flat colour, however close you are.</summary>
    public const float FarScale = 0.25f;
    /// <summary>Side of the cells a hexagon grid is laid on.</summary>
    public const float HexCellMetres = 1f;
    /// <summary>How far from an edge it wanders, and out to where <see cref="TextureVarietySettings.Hex"/> still does.</summary>
    public const float EdgeWanderMetres = 8f, EdgeTexturedTo = 48f;

    /// <summary>How many independent fields, and how big each one.</summary>
    public const int NoisePatches = 4, NoiseSize = 512;

    /// <summary>Distinct slides a surface can come out at.</summary>
    public const int PieceSlideSteps = 16;

    /// <summary>What a level is: all of it, partly, little.</summary>
    public static TextureVarietySettings? For(GraphicsLevel level) => level switch
    {
        GraphicsLevel.Low => new(Broad: true, Pieces: true, Far: false, SoftEdges: false, Hex: false),
        GraphicsLevel.Medium => new(Broad: true, Pieces: true, Far: true, SoftEdges: true, Hex: false),
        GraphicsLevel.High => new(Broad: true, Pieces: true, Far: true, SoftEdges: true, Hex: true),
        _ => null
    };

    /// <summary>Whether edge-blended tiling is used at a level.</summary>
    public static bool SoftEdgesAt(GraphicsLevel level) => For(level) is { SoftEdges: true };

    /// <summary>
    /// The four fields laid out as the four channels of one texture, because a channel each is how
    /// you get four without four textures. Each comes out of <see cref="TextureNoise.Fbm"/> with
    /// its own salt and is stretched to fill 0..1.
    /// </summary>
    public static byte[] NoiseLayer(int size)
    {
        // Four independent fields: the period of each and how it is salted.
        var layers = new float[NoisePatches][];
        // One period per field, read as periods[layer], so this needs NoisePatches entries; each
        // period is used for both x and y.
        var periods = new[] { 4, 4, 6, 8 };
        for (var layer = 0; layer < NoisePatches; layer++)
        {
            var field = new float[size * size];
            // Salts are 977 apart so the four fields differ: layer 0 uses 9301, layer 3 uses
            // 12232.
            var salt = (uint)(9_301 + layer * 977);
            // Rows run in parallel and each writes only its own row of field, so no locking is
            // needed; Parallel.For returns only when every row is done.
            Parallel.For(0, size, y =>
            {
                for (var x = 0; x < size; x++)
                    field[y * size + x] = TextureNoise.Fbm(x, y, periods[layer], periods[layer], salt,
                        octaves: 5, size: size);
            });
            // Stretching waits for the whole field because min and max are taken over all of it;
            // it rewrites field in place.
            layers[layer] = Stretched(field);
        }
        // Four bytes per texel, one channel per layer; size 512 gives 1,048,576 bytes, and a size
        // above 23170 overflows int here.
        var packed = new byte[size * size * 4];
        // Rounding and clamping map 0..1 onto 0..255 and keep float error from wrapping the byte
        // cast.
        for (var i = 0; i < size * size; i++)
            for (var layer = 0; layer < NoisePatches; layer++)
                packed[i * 4 + layer] = (byte)Math.Clamp(MathF.Round(layers[layer][i] * 255f), 0, 255);
        return packed;
    }

    /// <summary>
    /// Which of <see cref="PieceSlideSteps"/> slides a placed surface draws, decided by the cell it
    /// is in, so the same cell always gets the same one.
    /// </summary>
    public static int PieceSlide(int x, int y, int z)
        => (int)(TextureNoise.Hash(x + z * 7919, y, 6113) * PieceSlideSteps) % PieceSlideSteps;

    /// <summary>
    /// <c>(v - min) / (max - min)</c> in place, with the span kept at least 1e-6 so a flat field
    /// does not divide by zero.
    /// </summary>
    private static float[] Stretched(float[] values)
    {
        // Min and Max throw on an empty array, so size 0 fails here. With min 0.2 and max 0.6, 0.4
        // becomes 0.5; a flat field becomes all zeros.
        float min = values.Min(), max = values.Max(), span = Math.Max(max - min, 1e-6f);
        for (var i = 0; i < values.Length; i++) values[i] = (values[i] - min) / span;
        return values;
    }
}
