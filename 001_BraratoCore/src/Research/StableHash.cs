namespace Brarato.Core.Research;

// FNV-1a — not Dictionary's randomised string hash, which differs between processes: the same string
// must hash the same from the first save to the last.

/// <summary>A deterministic 32-bit hash: the same input, the same value, in every process and every save.</summary>
public static class StableHash
{
    /// <summary>FNV-1a's offset basis, 32-bit.</summary>
    private const uint OffsetBasis = 0x811C_9DC5;

    /// <summary>FNV-1a's prime, 32-bit.</summary>
    private const uint Prime = 0x0100_0193;

    /// <summary>The hash of a string — its UTF-16 code units, each folded low byte then high.</summary>
    public static uint Of(string text)
    {
        // An empty string hashes to the offset basis.
        var hash = OffsetBasis;

        foreach (var character in text)
        {
            // Both bytes of each UTF-16 unit are folded in. Characters that differ only in the
            // high byte therefore still hash apart.
            hash = Step(hash, (byte)character);
            hash = Step(hash, (byte)(character >> 8));
        }

        return hash;
    }

    /// <summary>Numbers folded into a hash, each low byte first — and avalanched, which FNV steps alone
    /// are not.</summary>
    public static uint Mix(uint hash, params int[] values)
    {
        foreach (var value in values)
        {
            for (var shift = 0; shift < 32; shift += 8)
            {
                // Each int adds four bytes, low first; -1 folds four 0xFF bytes.
                hash = Step(hash, (byte)(value >> shift));
            }
        }

        // fmix32 (MurmurHash3's finaliser): every input bit reaches every output bit.
        hash ^= hash >> 16;
        hash *= 0x85EB_CA6B;
        hash ^= hash >> 13;
        hash *= 0xC2B2_AE35;

        return hash ^ (hash >> 16);
    }

    /// <summary>A hash, as a number from zero up to, not including, one.</summary>
    public static double Unit(uint hash) => hash / 4_294_967_296.0;

    /// <summary>One more byte of input.</summary>
    private static uint Step(uint hash, byte value) => unchecked((hash ^ value) * Prime);
}
