namespace Brarato.Core.World;

/// <summary>
/// Where the named stretches of a world lie: the regions blocks belong to, and the free
/// zone around the world's origin.
/// </summary>
public static class WorldLayout
{
    /// <summary>The half-width of the free zone, in metres.</summary>
    public const float FreeZoneHalfWidthMeters = 1800.0f;

    /// <summary>The region a block belongs to — 14,400 blocks a side</summary>
    public static RegionPos RegionOf(BlockPos block) => new(
        WorldMath.FloorDiv(block.X, 14400), WorldMath.FloorDiv(block.Z, 14400));
    /// <summary>
    /// Half-open: −3600 is inside and 3600 is not.
    /// </summary>
    public static bool IsInFreeZone(BlockPos block) =>
        block.X is >= -3600 and < 3600 && block.Z is >= -3600 and < 3600;

    /// <summary>Metres inside the free zone, or, outside it, the distance to its edge as a negative number.</summary>
    public static float MetresInsideFreeZone(float x, float z)
    {
        var dx = MathF.Abs(x) - FreeZoneHalfWidthMeters;
        var dz = MathF.Abs(z) - FreeZoneHalfWidthMeters;
        // Inside, this is the distance to the nearest edge. Outside, it is the distance to the
        // square, measured diagonally past a corner, so a point 3 m past one edge and 4 m past the
        // other gives −5.
        return dx <= 0 && dz <= 0
            ? -MathF.Max(dx, dz)
            : -MathF.Sqrt((MathF.Max(dx, 0) * MathF.Max(dx, 0)) + (MathF.Max(dz, 0) * MathF.Max(dz, 0)));
    }

    /// <summary>The nearest point on the free zone's boundary.</summary>
    public static (float X, float Z) NearestFreeZoneEdge(float x, float z)
    {
        // Outside: the nearest point of the square
        if (MetresInsideFreeZone(x, z) < 0)
            return (Math.Clamp(x, -FreeZoneHalfWidthMeters, FreeZoneHalfWidthMeters),
                    Math.Clamp(z, -FreeZoneHalfWidthMeters, FreeZoneHalfWidthMeters));

        // Inside or on the edge, the point is pushed out along the axis whose edge is nearer, and
        // along x on a tie. For example, (1000, 1700) goes to (1000, 1800).
        return FreeZoneHalfWidthMeters - MathF.Abs(x) <= FreeZoneHalfWidthMeters - MathF.Abs(z)
            ? (MathF.CopySign(FreeZoneHalfWidthMeters, x), z)
            : (x, MathF.CopySign(FreeZoneHalfWidthMeters, z));
    }
}
