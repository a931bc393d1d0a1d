namespace Brarato.Core.Display.Textures;

/// <summary>The photographed-material pipeline's pure math: linearising, normalising and
/// grading colour, packing surface planes, converting normal conventions, and checking seams
/// and normal agreement.</summary>
public static class PhotoGrading
{
    /// <summary>The sRGB transfer exponent.</summary>
    public const float Power = 2.4f;

    /// <summary>
    /// These are Rec. 709 weights summing to 1, so an equal-channel ratio keeps its value as luma.
    /// </summary>
    private const float LumaR = 0.2126f;
    private const float LumaG = 0.7152f;
    private const float LumaB = 0.0722f;

    /// <summary>An sRGB byte to linear light [0,1].</summary>
    public static float ToLinear(byte value)
    {
        float channel = value / 255f;
        // Below 0.04045 the curve is linear, so byte 10 gives about 0.003.
        return channel <= 0.04045f ? channel / 12.92f : System.MathF.Pow((channel + 0.055f) / 1.055f, Power);
    }

    /// <summary>A luminance ratio to a stored byte: a ratio of 1 lands on the half-point.</summary>
    public static byte Encode(float ratio) => (byte)
        System.Math.Clamp(System.MathF.Round(0.5f * System.MathF.Pow(System.Math.Max(ratio, 0f), 1f / 2.4f) * 255f), 0f, 255f);

    /// <summary>The inverse of <see cref="Encode"/>: a stored byte back to its luminance ratio.</summary>
    public static float Decode(byte value) => System.MathF.Pow(2 * value / 255f, Power);

    /// <summary>Normalises an RGB set in place to the mean of its own linear light per channel,
    /// storing each texel's ratio to that mean; returns the mean.</summary>
    public static (float R, float G, float B) Normalise(System.Span<byte> rgb, int size)
    {
        // rgb needs at least size·size·3 bytes; with size 0 the means are NaN and nothing is
        // written.
        int texels = size * size;
        double sr = 0, sg = 0, sb = 0;
        for (int t = 0; t < texels; t++)
        { sr += ToLinear(rgb[t * 3]); sg += ToLinear(rgb[t * 3 + 1]); sb += ToLinear(rgb[t * 3 + 2]); }
        (float R, float G, float B) card = ((float)(sr / texels), (float)(sg / texels), (float)(sb / texels));
        // The means are final before this pass overwrites any byte. A texel at the mean encodes to
        // 128, twice the mean to 170, and ratios above about 5.28 clamp at 255.
        for (int t = 0; t < texels; t++)
        {
            // The 1e-5 floor keeps an all-black channel from dividing by zero.
            rgb[t * 3] = Encode(ToLinear(rgb[t * 3]) / System.Math.Max(card.R, 1e-5f));
            rgb[t * 3 + 1] = Encode(ToLinear(rgb[t * 3 + 1]) / System.Math.Max(card.G, 1e-5f));
            rgb[t * 3 + 2] = Encode(ToLinear(rgb[t * 3 + 2]) / System.Math.Max(card.B, 1e-5f));
        }
        return card;
    }

    /// <summary>The seam index: the summed wrap step — each channel's opposite-edge pairs,
    /// rows then columns — over the summed step across the set's middle.</summary>
    public static float SeamError(System.ReadOnlySpan<byte> pixels, int size, int channels)
    {
        double wrap = 0, interior = 0;
        // size must be at least 2, since the middle step reads index mid − 1.
        for (int i = 0; i < size; i++)
        {
            for (int c = 0; c < channels; c++)
            {
                wrap += System.Math.Abs(pixels[(i * size + size - 1) * channels + c] - pixels[i * size * channels + c]);
                wrap += System.Math.Abs(pixels[((size - 1) * size + i) * channels + c] - pixels[i * channels + c]);
                int mid = size / 2;
                interior += System.Math.Abs(pixels[(i * size + mid) * channels + c] - pixels[(i * size + mid - 1) * channels + c]);
                interior += System.Math.Abs(pixels[(mid * size + i) * channels + c] - pixels[((mid - 1) * size + i) * channels + c]);
            }
        }
        // The floor of 1 keeps a flat set from dividing by zero. A wrap sum of 200 over an
        // interior sum of 100 gives 2, a seam twice as harsh as the middle.
        return (float)(wrap / System.Math.Max(interior, 1));
    }

    /// <summary>Height, roughness and ambient occlusion into one three-plane surface: height in
    /// the red plane, roughness in the green, occlusion in the blue; a missing plane takes 128,
    /// 217 or 255.</summary>
    public static byte[] PackSurface(
        System.ReadOnlySpan<byte> height, System.ReadOnlySpan<byte> roughness, System.ReadOnlySpan<byte> occlusion, int size)
    {
        int texels = size * size;
        var packed = new byte[texels * 3];
        for (int i = 0; i < texels; i++)
        {
            // An empty span marks a missing plane; a non-empty one needs size·size bytes.
            packed[i * 3] = height.IsEmpty ? (byte)128 : height[i];
            packed[i * 3 + 1] = roughness.IsEmpty ? (byte)217 : roughness[i];
            packed[i * 3 + 2] = occlusion.IsEmpty ? (byte)255 : occlusion[i];
        }
        return packed;
    }

    /// <summary>DirectX-convention normals onto the OpenGL convention: the green plane flips —
    /// 255 − g — in place.</summary>
    public static void FlipGreen(System.Span<byte> normal)
    {
        for (int i = 1; i < normal.Length; i += 3)
        {
            normal[i] = (byte)(255 - normal[i]);
        }
    }

    /// <summary>The agreement, per axis, between a normal map's encoded slopes and a height
    /// field's wrapped central differences, as normalised correlations.</summary>
    public static (float MeltAgree, float FaceAgree) NormalAgreement(
        System.ReadOnlySpan<byte> normal, System.ReadOnlySpan<byte> height, int size)
    {
        double melt = 0, face = 0, mx = 0, my = 0, fx = 0, fy = 0;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int dx = height[y * size + (x + 1) % size] - height[y * size + (x - 1 + size) % size];
                int dy = height[((y - 1 + size) % size) * size + x] - height[((y + 1) % size) * size + x];
                // the slopes are the encoded colour's offset from mid grey
                double gx = normal[(y * size + x) * 3] - 127.5, gy = normal[(y * size + x) * 3 + 1] - 127.5;
                // The products are negated because a normal leans away from uphill. A result near
                // 1 means agreement and near −1 an inverted axis; flipping the green plane negates
                // FaceAgree.
                melt += dx * -gx;
                face += dy * -gy;
                mx += gx * gx; my += gy * gy; fx += dx * dx; fy += dy * dy;
            }
        // The 1e-9 floor yields 0, not NaN, when either field is flat.
        return ((float)(melt / System.Math.Sqrt(System.Math.Max(mx * fx, 1e-9))),
                (float)(face / System.Math.Sqrt(System.Math.Max(my * fy, 1e-9))));
    }

    /// <summary>Colour-preserving tone compression at contrast c and saturation s: the luma
    /// raised to c gives the lightness, and each channel keeps its share of the luma, scaled
    /// by s.</summary>
    public static (float R, float G, float B) Grade((float R, float G, float B) ratio, float contrast, float chroma)
    {
        float luma = System.Math.Max(ratio.R * LumaR + ratio.G * LumaG + ratio.B * LumaB, 1e-5f);
        float lightness = System.MathF.Pow(luma, contrast);
        // A grey ratio (2, 2, 2) at contrast 0.5 grades to about 1.41 per channel whatever the
        // chroma. Chroma 0 drops all colour, and chroma 1 keeps each channel's share of the luma.
        float grade(float c) => lightness * (1f + (c / luma - 1f) * chroma);
        return (grade(ratio.R), grade(ratio.G), grade(ratio.B));
    }
}
