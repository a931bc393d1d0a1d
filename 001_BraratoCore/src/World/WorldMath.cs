namespace Brarato.Core.World;

/// <summary>
/// Integer-exact arithmetic for <em>negative</em> world coordinates, where C#'s
/// truncating <c>/</c> and <c>%</c> would map two different places to the same
/// chunk or to a negative in-chunk voxel.
/// </summary>
public static class WorldMath
{
    public static int FloorDiv(int value, int divisor)
    {
        int quotient = value / divisor;
        // Truncation equals the floor when the division is exact or both signs agree; otherwise it
        // is one too high, e.g. -33 / 32 gives -1, floor -2.
        return value % divisor == 0 || (value < 0 == divisor < 0) ? quotient : quotient - 1;
    }

    /// <summary>
    /// Modulo that takes the sign of the divisor (<c>-1 mod 32</c> is <c>31</c>).
    /// </summary>
    public static int FloorMod(int value, int divisor)
    {
        int remainder = value % divisor;
        return remainder < 0 ? remainder + divisor : remainder;
    }
}
