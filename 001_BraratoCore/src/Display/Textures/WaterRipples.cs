using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Brarato.Core.Display.Textures;

/// <summary>
/// A tileable ripple field on the unit water texture: a sum of sinusoidal modes on the integer
/// wavenumber lattice, limited to a band of wavelengths, spread around a fixed wind heading, with
/// Rayleigh-distributed amplitudes falling off with wavenumber.
/// </summary>
public static class WaterRipples
{
    /// <summary>Version of this generator's output.</summary>
    public const int Version = 2;

    /// <summary>Dominant propagation heading, as a unit vector.</summary>
    private static readonly (float X, float Y) Wind = (0.857f, 0.514f);
    /// <summary>
    /// Per layer: longest and shortest wavelength as fractions of the tile, angular spread around the
    /// wind heading in radians, the amplitude the layer's slope is calibrated to, and the hash salt.
    /// </summary>
    private static readonly (float longest, float shortest, float spread, float amplitude, uint salt)[] Layers = [
        (1.0f / 3,  1.0f / 24, 1.0f   , 0.12f, 7717),
        (1.0f / 2, 1.0f / 14, 0.75f , 0.07f, 9133),
        (1.0f / 4, 1.0f / 30, 1.4f  , 0.10f, 4421) ];

    /// <summary>
    /// A layer's normal map, at the same size as its <see cref="Heights"/>, with the slope scaled so
    /// that its root-mean-square matches the layer's amplitude.
    /// </summary>
    /// <param name="which">Index into <see cref="Layers"/>.</param>
    public static byte[] Layer(int size, int which)
    {
        float[] waves = Heights(size, which);
        double accumulated = 0;
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // These are central differences wrapped on both axes, since the field tiles.
                // Halving gives the slope per sample.
                float sx = (waves[y * size + (x + 1) % size] - waves[y * size + (x - 1 + size) % size]) / 2;
                float sy = (waves[((y + 1) % size) * size + x] - waves[((y - 1 + size) % size) * size + x]) / 2;
                accumulated += sx * sx + sy * sy;
            }
        double mean = Math.Sqrt(accumulated / (size * size));
        // A flat field has zero RMS slope, so it gets scale 0 instead of a division by zero.
        float scale = mean > 0 ? (float) (Layers[which].amplitude / mean) : 0;
        return SurfaceMaps.Normals(waves, size, 1, scale);
    }

    public static float[] Heights(int size, int which)
    {
        var (longest, shortest, spread, _, salt) = Layers[which];
        // This heading is about 0.54 rad, roughly 31°.
        float heading = MathF.Atan2(Wind.Y, Wind.X);
        // Wavenumbers are in cycles per tile. For layer 0 the band is 3 to 24.
        float low = 1 / longest, high = 1 / shortest;
        var modes = new List<(int k1, int k2, float amplitude, float phase)>();
        int reach = (int) MathF.Ceiling(high);
        for (int k2 = -reach; k2 <= reach; k2++)
            for (int k1 = 0; k1 <= reach; k1++)
            {
                if (k1 == 0 && k2 <= 0) continue; // Skip the zero mode and the lower half-plane, which only duplicates the upper one.
                float magnitude = MathF.Sqrt(k1 * k1 + k2 * k2);
                if (magnitude < low || magnitude > high) continue;
                // Gaussian spread around the heading (either way along it), then a Rayleigh-distributed
                // amplitude falling off as k^-3/2 and a uniform random phase per mode.
                float offset = MathF.Abs(MathF.IEEERemainder(MathF.Atan2(k2, k1) - heading, MathF.PI));
                float span = MathF.Exp(-(offset / spread) * (offset / spread));
                // A weight below 0.02 means the mode is more than about 1.98 × spread off the
                // heading.
                if (span < 0.02f) continue;
                // The clamp avoids log(0) when the hash is 0 and caps the amplitude at about 4.29.
                // For example, magnitude 4 is later divided by 8.
                float rayleigh = MathF.Sqrt(-2 * MathF.Log(Math.Max(1e-4f, TextureNoise.Hash(k1, k2, salt))));
                modes.Add((k1, k2, span * rayleigh / MathF.Pow(magnitude, 3 / 2f), TextureNoise.Hash(k1, k2, salt + 1) * 2 * MathF.PI));
            }
        // Each mode's sine and cosine are tabulated once per column and row and combined per sample.
        var alongX = new (float sin, float cos)[modes.Count * size];
        var alongY = new (float sin, float cos)[modes.Count * size];
        for (int m = 0; m < modes.Count; m++)
        {
            var (k1, k2, _, phase) = modes[m];
            for (int x = 0; x < size; x++)
            {
                alongX[m * size + x] = MathF.SinCos(2 * MathF.PI * k1 * x / size);
                alongY[m * size + x] = MathF.SinCos(2 * MathF.PI * k2 * x / size + phase);
            }
        }
        var amplitudes = modes.Select(p => p.amplitude).ToArray();
        float[] heights = new float[size * size];
        // Each iteration writes only its own row, and the tables are only read.
        Parallel.For(0, size, y =>
        {
            for (int x = 0; x < size; x++)
            {
                float sum = 0;
                for (int m = 0; m < amplitudes.Length; m++)
                {
                    var (sinX, cosX) = alongX[m * size + x];
                    var (sinY, cosY) = alongY[m * size + y];
                    float wave = sinX * cosY + cosX * sinY;
                    // The squared term makes crests 0.75 and troughs -1.25. It also adds a mean
                    // offset of about -0.125 per unit amplitude, which is removed below.
                    sum += amplitudes[m] * (wave - 0.25f * wave * wave);
                }
                heights[y * size + x] = sum;
            }
        });
        // Centre the surface on zero height.
        float average = heights.Average();
        for (int i = 0; i < heights.Length; i++) heights[i] -= average;
        return heights;
    }
}
