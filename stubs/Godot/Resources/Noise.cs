// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A source of noise values from about -1 to 1.</summary>
public abstract partial class Noise : Resource
{
    public abstract float GetNoise2D(float x, float y);
}

/// <summary>
/// Deterministic noise of its own: gradient noise on a lattice hashed from the seed (the simplex
/// kinds), or the distance to the nearest jittered cell point (cellular), summed over octaves.
/// </summary>
public partial class FastNoiseLite : Noise
{
    public enum NoiseTypeEnum { Simplex = 0, SimplexSmooth = 1, Cellular = 2, Perlin = 3, ValueCubic = 4, Value = 5 }
    public enum FractalTypeEnum { None = 0, Fbm = 1, Ridged = 2, PingPong = 3 }
    public enum CellularReturnTypeEnum { CellValue = 0, Distance = 1, Distance2 = 2, Distance2Add = 3, Distance2Sub = 4, Distance2Mul = 5, Distance2Div = 6 }

    public FastNoiseLite() { }

    public NoiseTypeEnum NoiseType { get; set; } = NoiseTypeEnum.SimplexSmooth;
    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;
    public FractalTypeEnum FractalType { get; set; } = FractalTypeEnum.Fbm;
    public int FractalOctaves { get; set; } = 5;
    public CellularReturnTypeEnum CellularReturnType { get; set; } = CellularReturnTypeEnum.Distance;

    private const float Lacunarity = 2f;
    private const float Gain = 0.5f;

    public override float GetNoise2D(float x, float y)
    {
        x *= Frequency;
        y *= Frequency;
        // Ridged and PingPong use this same weighted sum as Fbm here. Godot shapes each octave
        // differently for those two fractal types.
        if (FractalType == FractalTypeEnum.None || FractalOctaves <= 1) return Single(Seed, x, y);
        float sum = 0, amplitude = 1, total = 0;
        for (int octave = 0; octave < FractalOctaves; octave++)
        {
            sum += Single(Seed + octave, x, y) * amplitude;
            total += amplitude;
            amplitude *= Gain;
            x *= Lacunarity;
            y *= Lacunarity;
        }
        return sum / total;
    }

    /// <summary>
    /// Every type except Cellular uses the one Gradient function here. So Simplex, SimplexSmooth,
    /// Perlin, Value and ValueCubic all give identical values, and none of them match Godot's
    /// FastNoiseLite output for the same seed.
    /// </summary>
    private float Single(int seed, float x, float y) =>
        NoiseType == NoiseTypeEnum.Cellular ? Cellular(seed, x, y) : Gradient(seed, x, y);

    private static uint Hash(int seed, int x, int y)
    {
        unchecked
        {
            uint h = (uint)seed * 0x27d4eb2dU ^ (uint)x * 0x85ebca6bU ^ (uint)y * 0xc2b2ae35U;
            h ^= h >> 15;
            h *= 0x2c1b3c6dU;
            h ^= h >> 12;
            h *= 0x297a2d39U;
            h ^= h >> 15;
            return h;
        }
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    private static float Corner(int seed, int cx, int cy, float dx, float dy)
    {
        float angle = Hash(seed, cx, cy) / (float)uint.MaxValue * MathF.Tau;
        return MathF.Cos(angle) * dx + MathF.Sin(angle) * dy;
    }

    /// <summary>Lattice gradient noise, scaled to about -1..1.</summary>
    private static float Gradient(int seed, float x, float y)
    {
        int x0 = (int)MathF.Floor(x), y0 = (int)MathF.Floor(y);
        float fx = x - x0, fy = y - y0;
        float u = Fade(fx), v = Fade(fy);
        float a = Corner(seed, x0, y0, fx, fy), b = Corner(seed, x0 + 1, y0, fx - 1, fy);
        float c = Corner(seed, x0, y0 + 1, fx, fy - 1), d = Corner(seed, x0 + 1, y0 + 1, fx - 1, fy - 1);
        float value = a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        return Math.Clamp(value * 1.41421356f, -1f, 1f);
    }

    /// <summary>Distance to the nearest point of the jittered grid, mapped to -1..1.</summary>
    private float Cellular(int seed, float x, float y)
    {
        int cx = (int)MathF.Floor(x), cy = (int)MathF.Floor(y);
        float nearest = float.MaxValue, second = float.MaxValue;
        uint nearestHash = 0;
        for (int j = -1; j <= 1; j++)
        for (int i = -1; i <= 1; i++)
        {
            uint h = Hash(seed, cx + i, cy + j);
            float px = cx + i + (h & 0xFFFF) / 65535f, py = cy + j + (h >> 16) / 65535f;
            float dist = MathF.Sqrt((px - x) * (px - x) + (py - y) * (py - y));
            if (dist < nearest)
            {
                second = nearest;
                nearest = dist;
                nearestHash = h;
            }
            else if (dist < second) second = dist;
        }
        float value = CellularReturnType switch
        {
            CellularReturnTypeEnum.CellValue => nearestHash / (float)uint.MaxValue,
            CellularReturnTypeEnum.Distance2 => second,
            CellularReturnTypeEnum.Distance2Add => (nearest + second) * 0.5f,
            CellularReturnTypeEnum.Distance2Sub => second - nearest,
            CellularReturnTypeEnum.Distance2Mul => nearest * second,
            CellularReturnTypeEnum.Distance2Div => second <= 0 ? 0 : nearest / second,
            _ => nearest,
        };
        return Math.Clamp(value * 2f - 1f, -1f, 1f);
    }
}
