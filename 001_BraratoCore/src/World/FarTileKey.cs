using System;
using System.Collections.Generic;

namespace Brarato.Core.World;

/// <summary>
/// The address of one far tile: its lineage level and its tile coordinates at that level.
/// </summary>
public readonly record struct FarTileKey(int Level, int X, int Z)
{
    /// <summary>Blocks one far cell spans at this tile's level.</summary>
    public int CellBlocks => FarLand.CellBlocks(Level);

    /// <summary>Blocks this tile spans on a side.</summary>
    public int SizeBlocks => FarLand.SizeBlocks(Level);

    /// <summary>The world block (x, z) of this tile's lowest corner.</summary>
    public (int, int) Origin => (X * SizeBlocks, Z * SizeBlocks);

    /// <summary>The four tiles one level down that this tile covers.</summary>
    public IEnumerable<FarTileKey> Children()
    {
        // Children come z-row by z-row, x fastest within each row.
        for (int dz = 0; dz < 2; dz++)
        {
            for (int dx = 0; dx < 2; dx++)
            {
                // Tile (3, -1) covers tiles (6..7, -2..-1) one level down.
                yield return new FarTileKey(Level - 1, X * 2 + dx, Z * 2 + dz);
            }
        }
    }

    /// <summary>Horizontal distance from a world point to the nearest edge of this tile (0 inside).</summary>
    public double DistanceFrom(double x, double z)
    {
        var (originX, originZ) = Origin;
        // Only the side the point lies beyond gives a positive gap, so points inside or on an edge
        // give 0.
        double dx = Math.Max(Math.Max(originX - x, x - (originX + SizeBlocks)), 0d);
        double dz = Math.Max(Math.Max(originZ - z, z - (originZ + SizeBlocks)), 0d);
        return Math.Sqrt(dx * dx + dz * dz);
    }
}
