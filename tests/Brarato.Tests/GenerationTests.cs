/*
 * Checks the terrain generator with 32-block chunks. The same seed gives the same non-uniform
 * chunk. A column's surface lies in its chunk's predicted range, with solid ground under it and
 * empty blocks high above. The spawn finder returns land with five empty blocks of headroom.
 */
using Brarato.Core.World;
using Brarato.Core.World.Generation;
using Xunit;

namespace Brarato.Tests;

public class GenerationTests
{
    /// <summary>
    /// The block registry is shared by all tests here; each builds its own generator.
    /// </summary>
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();

    [Fact]
    public void TheSameSeedGivesTheSameChunk()
    {
        var a = new TerrainGenerator(1234, Blocks);
        var b = new TerrainGenerator(1234, Blocks);
        var x = 7;
        var z = -3;
        var height = a.SurfaceHeight(x * 32 + 5, z * 32 + 5);
        // The chunk's Y is chosen to contain the surface. For example, height 70 gives
        // floor(70/32) = 2, which covers Y 64–95.
        var position = new ChunkPos(x, (int)Math.Floor(height / 32.0), z);
        var first = a.Generate(position);
        var second = b.Generate(position);
        var differs = false;
        for (var dy = 0; dy < 32; dy++)
            for (var dz = 0; dz < 32; dz++)
                for (var dx = 0; dx < 32; dx++)
                {
                    Assert.Equal(first.Get(dx, dy, dz), second.Get(dx, dy, dz));
                    // Tracks whether any block differs from the corner block, so an all-air or
                    // all-solid chunk cannot pass as equal.
                    differs |= first.Get(dx, dy, dz) != first.Get(0, 0, 0);
                }

        Assert.True(differs);
    }

    [Fact]
    public void AGeneratedColumnHasGroundUnderAirWithinTheChunksRange()
    {
        var generator = new TerrainGenerator(99, Blocks);
        // Column (139, 308) lies in chunk (4, 9), the same chunk column passed to SurfaceRange.
        var (x, z) = (4 * 32 + 11, 9 * 32 + 20);
        var (min, max) = generator.SurfaceRange(4, 9);
        var (surface, water) = generator.WaterAt(x, z);
        Assert.InRange(surface, min, max);

        var ground = new BlockPos(x, surface, z);
        var (lx, ly, lz) = ground.Local;
        var chunk = generator.Generate(ground.Chunk);
        Assert.NotEqual(0, chunk.Get(lx, ly, lz));
        // The chunk's block must match the generator's per-block answer at the same spot.
        Assert.Equal(generator.BlockAt(x, surface, z), chunk.Get(lx, ly, lz));
        Assert.True(Blocks.IsSolid(generator.BlockAt(x, surface - 1, z)));
        // Forty blocks above the higher of ground and water, the column must hold block 0.
        Assert.Equal(0, generator.BlockAt(x, Math.Max(surface, water) + 40, z));
    }

    [Fact]
    public void TheSpawnPointFoundIsStandingRoomOnLand()
    {
        var generator = new TerrainGenerator(5, Blocks);
        var (x, z) = SpawnFinder.FindLandNear(generator, 40, -40);
        var y = generator.SurfaceHeight(x, z);

        Assert.True(y >= 2);
        Assert.True(Blocks.IsSolid(generator.BlockAt(x, y, z)));
        // Five empty blocks above the surface give room to stand.
        for (var up = 1; up <= 5; up++) Assert.Equal(0, generator.BlockAt(x, y + up, z));
        Assert.False(generator.InMarketGrounds(x, z, 12));
    }
}
