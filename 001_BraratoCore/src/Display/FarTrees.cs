using Brarato.Core.World;
using Brarato.Core.World.Generation;

namespace Brarato.Core.Display;

/// <summary>A level's settings for the trees pictured out past the loaded
/// ground: how far they are pictured to and how densely.</summary>
public readonly record struct FarTreesSettings(float PicturesTo, float Density);

/// <summary>
/// Trees out past the loaded ground, at the Trees setting: small pictures
/// scattered where the forest map grows trees - to 900 metres out at Low,
/// 1500 at Medium and 2500 at High - computed once per tile build.
/// </summary>
public static class FarTrees
{
    /// <summary>Tiles past this level are never pictured.</summary>
    public const int MostLevel = 3;

    /// <summary>The share a picture's own canopy keeps open underneath.</summary>
    public const float CanopyUnderPictures = 0.35f;

    /// <summary>The share of a picture's shade that varies from tree to
    /// tree.</summary>
    public const float FadeShare = 0.25f;

    public const float CrownMetres = 4.5f;

    /// <summary>The steepest a cell may be, in height per cell block, for a
    /// tree to be pictured on it.</summary>
    public const float SteepestCell = 1.2f;

    /// <summary>This Trees setting's settings; nothing pictured at
    /// <see cref="GraphicsLevel.Off"/>.</summary>
    public static FarTreesSettings For(GraphicsLevel trees) => trees switch
    {
        GraphicsLevel.Low => new(PicturesTo: 900f, Density: 0.6f),
        GraphicsLevel.Medium => new(PicturesTo: 1500f, Density: 1f),
        GraphicsLevel.High => new(PicturesTo: 2500f, Density: 1f),
        _ => new(0f, 0f),
    };

    /// <summary>A level's clump length: coarser tiles picture bigger
    /// clumps.</summary>
    public static float ClumpOf(int level) => level switch
    {
        <= 0 => 1f,
        1 => 1.3f,
        2 => 1.7f,
        _ => 2.2f,
    };

    /// <summary>The chance a candidate is pictured at this cover, stretched so
    /// sparse and dense stands both read.</summary>
    public static float Chance(float cover) =>
        Math.Clamp(cover * 1.5f, 0f, 1f);

    /// <summary>A cover cell's pictured chance once patchiness is woven in:
    /// the clump noise pushes the chance up or down around its mean, so
    /// stands gather into patches.</summary>
    public static float ClumpedChance(float cover, int x, int z)
    {
        float mean = Chance(cover);
        double patchiness = Math.Clamp(0.5 + 0.9 * Clumps.Sample(x / 90.0, z / 90.0), 0, 1);
        // The swing is capped by the mean's distance to 0 or 1, so a mean of 0 or 1 never moves.
        // Mean 0.3 with patchiness 1 gives 0.3 + 0.5 × 3.2 × 0.3 = 0.78. With patchiness 0 it
        // clamps to 0.
        return Math.Clamp(mean + ((float)patchiness - 0.5f) * 3.2f * Math.Min(mean, 1 - mean), 0f, 1f);
    }

    /// <summary>The noise that gathers trees into clumps.</summary>
    static readonly GradientNoise Clumps = new(15740503UL);

    /// <summary>Where one tile's pictured trees stand: one roll per cover
    /// cell that grows forest, skipping cells too steep for a tree.</summary>
    public static List<FarTreePicture> Place(FarTile tile)
    {
        List<FarTreePicture> placed = [];
        FarTileKey key = tile.Key;
        if (key.Level > MostLevel)
        {
            return placed;
        }

        // Turns block units into metres: a 4-block cell spans 2 m.
        const float Band = 0.5f;
        int cellBlocks = key.CellBlocks;
        (int blockX, int blockZ) = key.Origin;
        float baked = ClumpOf(key.Level);
        for (int j = 0; j < 32; j++)
        {
            for (int i = 0; i < 32; i++)
            {
                FarForest stand = FarLand.ForestAt(tile, i, j);
                if (!stand.Grows)
                {
                    continue;
                }

                // These are world block coordinates, so a cell's rolls and clump noise depend on
                // where it lies, not on its index within the tile.
                int metresX = blockX + i * cellBlocks;
                int metresZ = blockZ + j * cellBlocks;
                if (Roll(metresX, metresZ, key.Level, 0)
                    >= ClumpedChance(CoverRound(tile, i, j), metresX, metresZ))
                {
                    continue;
                }

                short cornerNW = tile.HeightAt(i, j);
                short cornerNE = tile.HeightAt(i + 1, j);
                short cornerSW = tile.HeightAt(i, j + 1);
                short cornerSE = tile.HeightAt(i + 1, j + 1);
                // With 4-block cells, a corner spread over 4.8 skips the cell.
                if (Math.Max(Math.Max(cornerNW, cornerNE), Math.Max(cornerSW, cornerSE))
                    - Math.Min(Math.Min(cornerNW, cornerNE), Math.Min(cornerSW, cornerSE))
                    > SteepestCell * cellBlocks)
                {
                    continue;
                }

                // A random spot inside the cell, its ground interpolated
                // from the four corners.
                float fx = Roll(metresX, metresZ, key.Level, 1);
                float fz = Roll(metresX, metresZ, key.Level, 2);
                float ground = cornerNW * (1 - fx) * (1 - fz) + cornerNE * fx * (1 - fz)
                    + cornerSW * (1 - fx) * fz + cornerSE * fx * fz;
                int band = Trees.Pictured[stand.Row];
                // Four variants per band. The roll stays below 1, so the offset is 0 to 3.
                int variant = band * 4 + (int)(Roll(metresX, metresZ, key.Level, 3) * 4f);
                // Canopy 10 gives 11.3 × 0.5 = 5.65 m, varied by ±15 % to 4.80–6.50 m.
                float metres = (stand.CanopyBlocks + 1.3f) * Band * (0.85f + 0.3f * Roll(metresX, metresZ, key.Level, 4));
                // X and Z are measured from the tile's origin. The foot sits 0.15 m under the top
                // of its ground block, and shade runs 0.85 to 1.10.
                placed.Add(new(
                    X: (i + fx) * cellBlocks * Band,
                    Z: (j + fz) * cellBlocks * Band,
                    FootMetres: (ground + 1) * Band - 0.15f,
                    Variant: variant,
                    HeightMetres: metres,
                    Clump: baked,
                    Yaw: Roll(metresX, metresZ, key.Level, 5) * MathF.Tau,
                    Rank: Roll(metresX, metresZ, key.Level, 6),
                    Shade: 0.85f + FadeShare * Roll(metresX, metresZ, key.Level, 7)));
            }
        }
        return placed;
    }

    /// <summary>A cell's cover averaged with its eight neighbours, the cell
    /// itself counting twice.</summary>
    static float CoverRound(FarTile tile, int i, int j)
    {
        float sum = 0;
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                FarForest stand = FarLand.ForestAt(tile, i + dx, j + dy);
                sum += (stand.Grows ? stand.Cover : 0f) * ((dx == 0 && dy == 0) ? 2 : 1);
            }
        }
        // The weights sum to 10. Cells that grow nothing add 0 but stay in the divisor, so a lone
        // cell of cover 0.8 averages 0.16.
        return sum / 10f;
    }

    /// <summary>A roll in [0, 1) for <c>(x, z)</c> the cover cell, the tile's
    /// level and <c>salt</c> the property being rolled.</summary>
    static float Roll(int x, int z, int level, int salt)
    {
        // Unchecked so the products wrap. The same cell, level and salt always give the same roll,
        // and each salt gives one property its own roll.
        uint packed = unchecked((uint)((uint)(x * 73856093) ^ (uint)(z * 19349663)
            ^ (uint)(level * 83492791) ^ (uint)(salt * 2654435761U)));
        packed ^= packed >> 16;
        packed *= 0x7FEB352Du;
        packed ^= packed >> 15;
        packed *= 0x846CA68Bu;
        packed ^= packed >> 16;
        // Keeps 24 bits, which a float holds exactly, so the roll is never 1.
        return (packed & 0xFFFFFFu) / 16777216f;
    }
}
