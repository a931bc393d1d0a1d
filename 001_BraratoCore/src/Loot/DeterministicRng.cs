namespace Brarato.Core.Loot;

/// <summary>
/// Tiny deterministic PRNG (SplitMix64). Same seed, same loot -- rolls are
/// never a bare <c>Random()</c>, so loot is reproducible.
/// </summary>
public sealed class DeterministicRng
{
    private ulong _state;

    public DeterministicRng(ulong seed) => _state = seed;

    public ulong NextULong()
    {
        var z = _state += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>Inclusive integer range via modulo on a 64-bit draw; returns <paramref name="min"/> when the range is empty.</summary>
    public int Range(int min, int max)
    {
        if (max <= min)
        {
            return min;
        }

        // The span is computed in ulong, so max - min + 1 can't overflow. Range(-5, 5) gives a
        // span of 11.
        var span = (ulong)max - (ulong)min + 1UL;
        return min + (int)(NextULong() % span);
    }

    /// <summary>
    /// The top 53 bits are scaled by 2^-53, which gives a value in [0, 1).
    /// </summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

    /// <summary>Stable seed combiner: identical inputs always produce the same seed.</summary>
    public static ulong Mix(ulong seed, ulong salt)
    {
        // A fresh generator is built on every call, so the result depends only on seed and salt.
        var rng = new DeterministicRng(seed ^ (salt * 15111065706836454659UL));
        return rng.NextULong();
    }
}
