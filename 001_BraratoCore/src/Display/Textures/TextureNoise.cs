using System;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// Deterministic, seedable noise primitives on the unit square, tileable over the given period.
/// Everything here is a pure function of its inputs: the same inputs give the same value.
/// </summary>
public static class TextureNoise
{
    /// <summary>Integer hash of two coordinates, folded to [0,1).</summary>
    public static float Hash(int x, int y, uint salt)
    {
        // The products and sums are meant to wrap on overflow, which C# allows in its default
        // unchecked context. Each salt gives an independent stream, so the same cell can yield
        // several unrelated values.
        var h = (uint)(x * 374761393 + y * 668265263) + salt * 2246822519u;
        h = (h ^ (h >> 13)) * 1274126177u;
        h ^= h >> 16;
        // The low 24 bits over 2^24 fit a float's mantissa exactly, so the result never rounds up
        // to 1.
        return (h & 0xFFFFFF) / 16777216f;
    }

    /// <summary>Smooth value noise on an integer lattice of the given period, in [0,1).</summary>
    public static float Value(int x, int y, int periodX, int periodY, uint salt, int size)
    {
        // This maps pixel coordinates onto the lattice. For example, size 256, period 4 and x 200
        // give fx 3.125, so x0 is 3 and the fraction is 0.125.
        float fx = (float)(x * periodX) / size, fy = (float)(y * periodY) / size;
        // Truncation only matches floor when the coordinates are non-negative.
        int x0 = (int)fx, y0 = (int)fy;
        float tx = Fade(fx - x0), ty = Fade(fy - y0);
        // Wrapping the lattice index lets x0 + 1 == periodX read cell 0, so opposite edges match.
        // The double modulo also maps negative indices into range.
        float h(int i, int j) => Hash(((i % periodX) + periodX) % periodX, ((j % periodY) + periodY) % periodY, salt);
        float a = Lerp(h(x0, y0), h(x0 + 1, y0), tx),
              b = Lerp(h(x0, y0 + 1), h(x0 + 1, y0 + 1), tx);
        return Lerp(a, b, ty);
    }

    /// <summary>
    /// Each octave doubles the period and halves the weight, and dividing by the total weight keeps
    /// the result in [0,1). With 3 octaves the weights are 1, 0.5 and 0.25, giving a norm of 1.75.
    /// Zero octaves gives 0/0, which is NaN.
    /// </summary>
    public static float Fbm(int x, int y, int periodX, int periodY, uint salt, int octaves, int size)
    {
        float sum = 0, amp = 1, norm = 0;
        for (int o = 0; o < octaves; o++)
        {
            // Offsetting the salt per octave keeps the octaves uncorrelated.
            sum += Value(x, y, periodX << o, periodY << o, salt + (uint)o, size) * amp;
            norm += amp;
            amp *= 0.5f;
        }
        return sum / norm;
    }

    /// <summary>
    /// Distance to the nearest point of a jittered point grid of the given period and the gap to the
    /// second-nearest, both clamped to 1, found by checking the surrounding 3×3 neighborhood. Also returns
    /// a per-cell hash in [0,1), stable across the whole texture (including the tile seam), for variety.
    /// </summary>
    public static (float Cell, float Edge, float Jitter) Cells(int x, int y, int period, uint salt, int size)
    {
        // s is pixels per cell, and u and v are in cell units. For example, size 256 and period 8
        // give s = 32.
        float s = size / (float)period, u = x / s, v = y / s;
        int cx = (int)u, cy = (int)v;
        float d1 = float.MaxValue, d2 = float.MaxValue, cell = 0;
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                int gi = cx + i, gj = cy + j;
                // The hash uses the wrapped index so that points across the seam repeat. The
                // position keeps the unwrapped index so that distances stay continuous.
                int wi = ((gi % period) + period) % period, wj = ((gj % period) + period) % period;
                float px = gi + Hash(wi, wj, salt), py = gj + Hash(wi, wj, salt + 1);
                float d = MathF.Sqrt((px - u) * (px - u) + (py - v) * (py - v));
                // A new nearest point pushes the old nearest down to second place.
                if (d < d1) { d2 = d1; d1 = d; cell = Hash(wi, wj, salt + 2); }
                else if (d < d2) d2 = d;
            }
        return (MathF.Min(d1, 1f), MathF.Min(d2 - d1, 1f), cell);
    }

    /// <summary>
    /// Faceted cells: for the nearest jittered point, a randomly oriented and tilted plane through it plus a
    /// per-cell offset, and the gap to the second-nearest point (clamped to 1) for the facet edges.
    /// </summary>
    public static (float Light, float Edge) Facets(int x, int y, int period, uint salt, int size)
    {
        float s = size / (float)period, u = x / s, v = y / s;
        int cx = (int)u, cy = (int)v;
        float d1 = float.MaxValue, d2 = float.MaxValue, facet = 0;
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                int gi = cx + i, gj = cy + j;
                int wi = ((gi % period) + period) % period, wj = ((gj % period) + period) % period;
                float px = gi + Hash(wi, wj, salt), py = gj + Hash(wi, wj, salt + 1);
                float d = MathF.Sqrt((px - u) * (px - u) + (py - v) * (py - v));
                if (d < d1)
                {
                    float angle = Hash(wi, wj, salt + 2) * 2 * MathF.PI;
                    // Tilt falls in [0.08, 0.22) and the per-cell offset in [-0.07, 0.07).
                    float tilt = 0.08f + 0.14f * Hash(wi, wj, salt + 3);
                    float slope = ((u - px) * MathF.Cos(angle) + (v - py) * MathF.Sin(angle)) * tilt;
                    facet = (Hash(wi, wj, salt + 4) - 0.5f) * 0.14f + slope;
                    d2 = d1; d1 = d;
                }
                else if (d < d2) d2 = d;
            }
        return (facet, MathF.Min(d2 - d1, 1f));
    }

    /// <summary>
    /// Short tapered strokes, one per cell at a random angle through its jittered point. Returns the
    /// strongest coverage in [0,1], that stroke's hash in [0,1), and the coverage of its narrower core.
    /// </summary>
    public static (float Mask, float Tint, float Taper) Strokes(int x, int y, int period, uint salt, float length, float width, int size)
    {
        float s = size / (float)period, u = x / s, v = y / s;
        int cx = (int)MathF.Floor(u), cy = (int)MathF.Floor(v);
        float ink = 0, tint = 0, core = 0;
        for (int j = -1; j <= 1; j++)
            for (int i = -1; i <= 1; i++)
            {
                int gi = cx + i, gj = cy + j;
                int wi = ((gi % period) + period) % period, wj = ((gj % period) + period) % period;
                float px = gi + Hash(wi, wj, salt), py = gj + Hash(wi, wj, salt + 1);
                float angle = Hash(wi, wj, salt + 2) * 2 * MathF.PI;
                float hx = MathF.Cos(angle) * length / 2, hy = MathF.Sin(angle) * length / 2;
                // t projects the pixel onto the stroke's half-vector and is clamped to the
                // segment. A length of 0 makes the divisor 0.
                float t = Math.Clamp(((u - px) * hx + (v - py) * hy) / (hx * hx + hy * hy), -1f, 1f);
                float ex = u - (px + hx * t), ey = v - (py + hy * t);
                float d = MathF.Sqrt(ex * ex + ey * ey);
                // The stroke narrows towards its ends, and at t = ±1 the half-width is 0.15 ×
                // width.
                float half = width * (1 - t * t * 0.85f);
                float cover = Math.Clamp(1 - d / Math.Max(half, 0.0001f), 0f, 1f);
                // Only a strictly stronger stroke replaces the current one, so on a tie the
                // earlier cell wins.
                if (cover > ink)
                {
                    core = Math.Clamp(1 - d / (half * 0.15f), 0f, 1f);
                    tint = Hash(wi, wj, salt + 3);
                    ink = cover;
                }
            }
        return (ink, tint, core);
    }

    /// <summary>
    /// Smoothstep has zero slope at 0 and 1, so adjacent cells join without visible creases.
    /// </summary>
    private static float Fade(float t) => t * t * (3 - 2 * t);

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;
}
