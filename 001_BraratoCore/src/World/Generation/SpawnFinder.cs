using System;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.World.Generation;

/// <summary>Picks where a player appears, spread out so newcomers don't all land on the same spot.</summary>
public static class SpawnFinder
{
    /// <summary>Where the given player number appears: around the generator's spawn base,
    /// spread out a little so newcomers don't all stack on the same block.</summary>
    public static Vector3 Find(TerrainGenerator generator, int playerNumber)
    {
        var (x, z) = generator.SpawnBase;
        return FindNear(generator, playerNumber, x, z);
    }

    /// <summary>Same spread as <see cref="Find"/>, but around a supplied world position instead of the
    /// generator's spawn base.</summary>
    public static Vector3 FindNear(TerrainGenerator generator, int playerNumber, int x, int z)
    {
        // Negative player numbers clamp to 0 and start exactly on the base.
        int n = Math.Max(0, playerNumber);
        // a golden-angle spiral a few blocks out from the given spot.
        double ring = n == 0 ? 0 : 2.0 + 1.5 * Math.Sqrt(n);
        double ang = n * 2.39996;  // golden angle, radians
        int startX = x + (int)Math.Round(ring * Math.Cos(ang));
        int startZ = z + (int)Math.Round(ring * Math.Sin(ang));

        var (tx, tz) = FindLandNear(generator, startX, startZ);
        int y = generator.SurfaceHeight(tx, tz);
        float s = 0.5f;
        // Block coordinates are halved into world units, +0.5 centres the column and y + 1 stands
        // on the surface block. Example: tx=10, y=20 gives x=5.25, y=10.51.
        return new Vector3((tx + 0.5f) * s, (y + 1) * s + 0.01f, (tz + 0.5f) * s);
    }

    /// <summary>The nearest column with a solid surface block and 5 clear blocks above it, outside the
    /// market grounds and not too low; falls back to the start position.</summary>
    public static (int X, int Z) FindLandNear(TerrainGenerator generator, int startX, int startZ)
    {
        for (int r = 0; r < 4000; r += 2)
        {
            // Two samples per unit of radius keeps neighbouring samples about π blocks apart on
            // every ring. Radius 0 still gets one sample, the start column itself.
            int samples = Math.Max(1, r * 2);
            for (int i = 0; i < samples; i++)
            {
                double a = i * 2 * Math.PI / samples;
                int x = startX + (int)Math.Round(r * Math.Cos(a));
                int z = startZ + (int)Math.Round(r * Math.Sin(a));
                if (generator.InMarketGrounds(x, z, 12)) continue;  // never spawn into the market ground
                int y = generator.SurfaceHeight(x, z);
                // && binds tighter than ||, so this rejects columns below height 2, and
                // town-square columns whose surface is not at paving height.
                if (y < 2 || y != generator.TownSquarePaving && generator.InTownSquare(x, z, 0)) continue;

                bool room = Enumerable.Range(1, 5).All(up => generator.BlockAt(x, y + up, z) == 0);
                if (room && generator.Blocks.IsSolid(generator.BlockAt(x, y, z)))
                    return (x, z);
            }
        }
        return (startX, startZ); // nothing suitable nearby; take the spot anyway
    }
}
