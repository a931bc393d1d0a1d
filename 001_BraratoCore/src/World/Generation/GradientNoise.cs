using System.Runtime.CompilerServices;

namespace Brarato.Core.World.Generation;

/// <summary>
/// A seeded, deterministic Perlin-style gradient noise in two and three dimensions.
/// </summary>
public sealed class GradientNoise
{
    private readonly byte[] _permutation;

    public GradientNoise(ulong seed)
    {
        // Doubled to 512 entries so perm[ix] + iy + 1, at most 255 + 255 + 1 = 511, indexes
        // without a second wrap.
        _permutation = new byte[512];
        var p = new byte[256];
        for (var i = 0; i < p.Length; i++) p[i] = (byte)i;
        var state = seed;
        // Fisher–Yates shuffle: j falls in [0, i], and the same seed always yields the same table.
        for (var i = p.Length - 1; i > 0; i--)
        {
            var j = (int)(SplitMix64.Next(ref state) % (ulong)(i + 1));
            (p[i], p[j]) = (p[j], p[i]);
        }
        for (var i = 0; i < _permutation.Length; i++) _permutation[i] = p[i & 255];
    }

    /// <summary>One octave of 2D gradient noise, roughly [-1, 1].</summary>
    public double Sample(double x, double y)
    {
        var xi = Math.Floor(x);
        var yi = Math.Floor(y);
        // Masking the long wraps negative cells too (-1 becomes 255), so the field repeats every
        // 256 units.
        var ix = (int)((long)xi & 255);
        var iy = (int)((long)yi & 255);
        var xf = x - xi;
        var yf = y - yi;
        var u = Fade(xf);
        var v = Fade(yf);

        var perm = _permutation;
        var aa = perm[perm[ix] + iy];
        var ab = perm[perm[ix] + iy + 1];
        var ba = perm[perm[ix + 1] + iy];
        var bb = perm[perm[ix + 1] + iy + 1];

        var x1 = Lerp(Gradient(aa, xf, yf), Gradient(ba, xf - 1, yf), u);
        var x2 = Lerp(Gradient(ab, xf, yf - 1), Gradient(bb, xf - 1, yf - 1), u);
        return Lerp(x1, x2, v);
    }

    /// <summary>Fractal (octaved) noise — longer, breakier wavelengths, still roughly [-1, 1].</summary>
    public double Fractal(double x, double y, int octaves)
    {
        // norm sums the amplitudes so the result keeps the single-octave range; three octaves give
        // 1 + 0.5 + 0.25 = 1.75. Zero or fewer octaves leave norm at 0 and return NaN.
        double total = 0, amp = 1, freq = 1, norm = 0;
        for (var i = 0; i < octaves; i++)
        {
            // A small per-octave offset — octaves sampled through the *same* point, each scaled by
            // freq, sum into a field that climbs and drops together near integer lattice lines.
            var offset = i * 37.77;
            total += Sample(x * freq + offset, y * freq - offset) * amp;
            norm += amp;
            amp *= 0.5;
            freq *= 2.0;
        }
        return total / norm;
    }

    /// <summary>One octave of 3D gradient noise, roughly [-1, 1].</summary>
    public double Sample(double x, double y, double z)
    {
        var xi = Math.Floor(x);
        var yi = Math.Floor(y);
        var zi = Math.Floor(z);
        var ix = (int)((long)xi & 255);
        var iy = (int)((long)yi & 255);
        var iz = (int)((long)zi & 255);
        var xf = x - xi;
        var yf = y - yi;
        var zf = z - zi;
        var u = Fade(xf);
        var v = Fade(yf);
        var w = Fade(zf);

        var perm = _permutation;
        // A can reach 510, so A + 1 is masked back into the 512-entry table.
        int A = perm[ix] + iy, AA = perm[A & 511] + iz, AB = perm[(A + 1) & 511] + iz;
        int B = perm[ix + 1] + iy, BA = perm[B & 511] + iz, BB = perm[(B + 1) & 511] + iz;

        var x1 = Lerp(Lerp(Grad(AA, xf, yf, zf), Grad(BA, xf - 1, yf, zf), u),
            Lerp(Grad(AB, xf, yf - 1, zf), Grad(BB, xf - 1, yf - 1, zf), u), v);
        var x2 = Lerp(Lerp(Grad(AA + 1, xf, yf, zf - 1), Grad(BA + 1, xf - 1, yf, zf - 1), u),
            Lerp(Grad(AB + 1, xf, yf - 1, zf - 1), Grad(BB + 1, xf - 1, yf - 1, zf - 1), u), v);
        return Lerp(x1, x2, w);

        double Grad(int hash, double gx, double gy, double gz) => Gradient3(perm[hash & 511], gx, gy, gz);
    }

    private static double Gradient3(int hash, double x, double y, double z)
    {
        // Twelve cube-edge directions; 12 to 15 repeat some of them so a 4-bit hash covers all.
        var h = hash & 15;
        var u = h < 8 ? x : y;
        var vv = h < 4 ? y : (h is 12 or 14 ? x : z);
        return ((h & 1) == 0 ? u : -u) + ((h & 2) == 0 ? vv : -vv);
    }

    /// <summary>
    /// Smoothstep 6t⁵ − 15t⁴ + 10t³ has zero first and second derivatives at 0 and 1, hiding
    /// lattice seams; Fade(0.5) = 0.5.
    /// </summary>
    private static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);
    private static double Lerp(double a, double b, double t) => a + (b - a) * t;

    private static double Gradient(int hash, double x, double y)
    {
        return (hash & 7) switch
        {
            0 => x + y,
            1 => -x + y,
            2 => x - y,
            3 => -x - y,
            4 => x,
            5 => -x,
            6 => y,
            _ => -y,
        };
    }
}

/// <summary>A SplitMix64 step — a well-mixed 64-bit value from a 64-bit state.</summary>
public static class SplitMix64
{
    public static ulong Next(ref ulong state)
    {
        // State advances by the fixed SplitMix64 increment on every call, so repeated calls walk
        // one sequence.
        state += 0x9E3779B97F4A7C15;
        var z = state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    /// <summary>
    /// Derives a deterministic value from a world seed and a per-feature constant.
    /// </summary>
    public static ulong Derive(ulong worldSeed, ulong feature)
    {
        // The odd multiplier wraps modulo 2⁶⁴ and spreads neighbouring feature constants far apart
        // before mixing.
        var state = worldSeed ^ (feature * 15111065706836454659UL);
        return Next(ref state);
    }
}
