using System.Numerics;

namespace Brarato.Core.World.Generation;

/// <summary>
/// A stamped settlement's placement: the anchor corner the footprints write relative to and a
/// quarter-turn <see cref="Facing"/>, with conversions between site-local cells and world space.
/// </summary>
/// <param name="X">World x of the anchor corner.</param>
/// <param name="Y">World y of the anchor corner.</param>
/// <param name="Z">World z of the anchor corner.</param>
/// <param name="Facing">Quarter turns the footprints rotate by.</param>
public readonly record struct MarketSite(int X, int Y, int Z, int Facing)
{
    /// <summary>World (x, z) of site-local footprint cell (x, z) under this facing.</summary>
    public (int X, int Z) ToWorld(int x, int z) => Facing switch
    {
        0 => (X - x, Z - z),
        1 => (X - z, Z + x),
        3 => (X + z, Z - x),
        _ => (X + x, Z + z),
    };

    /// <summary>A whole cell's world position — y carries over flat.</summary>
    public BlockPos ToWorld(int x, int y, int z)
    {
        var (wx, wz) = ToWorld(x, z);
        return new BlockPos(wx, Y + y, wz);
    }

    /// <summary>A fractional world position (a scene actor authored in local cells, e.g. a merchant's x = 30.5).</summary>
    public (float X, float Y, float Z) ToWorld(float x, float y, float z) => Facing switch
    {
        0 => (X + 1 - x, Y + y, Z + 1 - z),
        1 => (X + 1 - z, Y + y, Z + x),
        3 => (X + z, Y + y, Z + 1 - x),
        _ => (X + x, Y + y, Z + z),
    };

    /// <summary>The inverse of <see cref="ToWorld(int,int)"/> — site-local (x, z) of a world cell.</summary>
    public (int X, int Z) ToLocal(int x, int z)
    {
        var dx = x - this.X;
        var dz = z - Z;
        // Each case undoes the matching ToWorld case, e.g. Facing 1 stores dx = −z, dz = x.
        return Facing switch
        {
            0 => (-dx, -dz),
            1 => (dz, -dx),
            3 => (-dz, dx),
            _ => (dx, dz),
        };
    }

    /// <summary>A site-local unit vector rotated the same quarter turns — a footprint's open side.</summary>
    public (int X, int Z) Turn(int x, int z) => new MarketSite(0, 0, 0, Facing).ToWorld(x, z);

    /// <summary>
    /// How far outside the settlement's 135×111 plate a cell is, Chebyshev — 0 inside, growing
    /// past it. Read in the site's own frame so it holds whatever Facing is.
    /// </summary>
    public int Outside(int x, int z)
    {
        var (lx, lz) = ToLocal(x, z);
        // Zero or negative across local 0–135 inclusive; lx = −3 gives 3, lx = 140 gives 5.
        var dx = Math.Max(-lx, lx - 135);
        var dz = Math.Max(-lz, lz - 111);
        return Math.Max(0, Math.Max(dx, dz));
    }

    /// <summary>
    /// The world bounding box of the 135×111 plate, its corners turned by
    /// <see cref="ToWorld(int,int)"/>, grown by a margin on every side.
    /// </summary>
    /// <param name="margin">Ring around the plate.</param>
    public (int X0, int Z0, int X1, int Z1) Bounds(int margin)
    {
        // Quarter turns keep the rectangle axis-aligned, so two opposite corners fix the box.
        var (ax, az) = ToWorld(0, 0);
        var (bx, bz) = ToWorld(135, 111);
        return (Math.Min(ax, bx) - margin, Math.Min(az, bz) - margin,
            Math.Max(ax, bx) + margin, Math.Max(az, bz) + margin);
    }

    /// <summary>A yaw in radians, two quarter turns on from <see cref="Facing"/>.</summary>
    public float YawTowardsGate => (Facing + 2) % 4 * MathF.PI / 2f;
}

/// <summary>
/// A merchant stall's footprint: its counter cells and the open side it faces.
/// </summary>
public sealed record MarketStallPlan(
    IReadOnlyList<(int X, int Z)> Counter,
    (int X, int Z) Front
);
