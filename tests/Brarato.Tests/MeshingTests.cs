using System.Numerics;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.World.Pieces;
using Xunit;

namespace Brarato.Tests;

public class MeshingTests
{
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();

    private static ushort[] Padded(params (int X, int Y, int Z, string Key)[] cells)
    {
        var padded = new ushort[VoxelWorld.PaddedLength];
        foreach (var (x, y, z, key) in cells)
        {
            padded[VoxelWorld.PaddedIndex(x, y, z)] = Blocks.Id(key);
        }

        return padded;
    }

    /// <summary>The faces of a mesh, as (normal, a point on the face) per quad.</summary>
    private static List<(Vector3 Normal, Vector3 At)> Quads(MeshData mesh)
    {
        var quads = new List<(Vector3, Vector3)>();
        for (int i = 0; i < mesh.Indices.Count; i += 6)
        {
            quads.Add((mesh.Normals[mesh.Indices[i]], mesh.Positions[mesh.Indices[i]]));
        }

        return quads;
    }

    [Fact]
    public void ASolidBlockShowsItsSixFacesAndNoneAgainstASolidNeighbour()
    {
        var alone = ChunkMesher.Build(Padded((5, 5, 5, "granite_like")), Blocks);
        var faces = Quads(alone.Solid);
        Assert.Equal(6, faces.Count);
        Assert.Equal(36, alone.Solid.Indices.Count);
        Assert.Contains(faces, f => f.Normal == Vector3.UnitY && f.At.Y == 3f);
        Assert.Contains(faces, f => f.Normal == -Vector3.UnitX && f.At.X == 2.5f);
        // Every corner of the block, a 0.5 cube from (2.5, 2.5, 2.5).
        Assert.All(alone.Solid.Positions, p => Assert.True(p.X is 2.5f or 3f && p.Y is 2.5f or 3f && p.Z is 2.5f or 3f));

        var pair = ChunkMesher.Build(Padded((5, 5, 5, "granite_like"), (6, 5, 5, "granite_like")), Blocks);
        // The shared side at x = 3 is drawn by neither block.
        Assert.DoesNotContain(Quads(pair.Solid), f => f.Normal.X != 0f && f.At.X == 3f);
        Assert.Contains(Quads(pair.Solid), f => f.Normal == Vector3.UnitX && f.At.X == 3.5f);
        Assert.True(pair.Liquid.IsEmpty);
    }

    [Fact]
    public void WaterOnGroundGivesASurfaceAndNoFaceAgainstTheGround()
    {
        var chunk = ChunkMesher.Build(Padded((8, 4, 8, "granite_like"), (8, 5, 8, "water")), Blocks);
        var water = Quads(chunk.Liquid);
        Assert.Contains(water, f => f.Normal == Vector3.UnitY && f.At.Y == 3f);
        // Water shows no face down onto the ground under it.
        Assert.DoesNotContain(water, f => f.Normal == -Vector3.UnitY);
        Assert.Equal(5, water.Count);
        // The ground's top stays drawn under the water, as the bed seen through it.
        Assert.Contains(Quads(chunk.Solid), f => f.Normal == Vector3.UnitY && f.At.Y == 2.5f);
    }

    /// <summary>
    /// A chunk's padded cells and its surround, filled with <paramref name="key"/> up to y = 3
    /// over the chunk and two cells round it, and the way to put one more block in both.
    /// </summary>
    static (ushort[] Padded, ushort[] Surround, Action<int, int, int, string> Put) Ground(BlockRegistry blocks, string key)
    {
        var surround = new ushort[VoxelWorld.SurroundLength];
        var padded = new ushort[VoxelWorld.PaddedLength];
        void Put(int x, int y, int z, string key)
        {
            surround[VoxelWorld.SurroundIndex(x, y, z)] = blocks.Id(key);
            if (x >= -1 && x <= 32 && y >= -1 && y <= 32 && z >= -1 && z <= 32)
            {
                padded[VoxelWorld.PaddedIndex(x, y, z)] = blocks.Id(key);
            }
        }

        for (int z = -2; z < 34; z++)
        for (int x = -2; x < 34; x++)
        for (int y = -2; y < 4; y++)
        {
            Put(x, y, z, key);
        }

        return (padded, surround, Put);
    }

    [Fact]
    public void AGrownTreeGivesTrunkAndLeavesOverShapedGround()
    {
        var (padded, surround, Put) = Ground(Blocks, "grassy_soil");

        for (int y = 4; y < 8; y++)
        {
            Put(10, y, 10, "tree_trunk");
        }

        for (int dy = 0; dy <= 2; dy++)
        for (int dz = -2; dz <= 2; dz++)
        for (int dx = -2; dx <= 2; dx++)
        {
            if ((dx != 0 || dz != 0 || dy > 0) && dx * dx + dz * dz <= 5)
            {
                Put(10 + dx, 7 + dy, 10 + dz, "leaves");
            }
        }

        var chunk = ChunkMesher.Build(padded, Blocks, shape: TerrainShape.Smooth, surround: surround,
            trees: new TreeSettings(32f, 96f, 48f));

        Assert.Equal(1, chunk.Trees);
        Assert.False(chunk.Bark.IsEmpty);
        // The trunk stands on the ground at y = 4 (2 m) and rises through its four blocks.
        Assert.InRange(chunk.Bark.Positions.Min(p => p.Y), 1.5f, 2.1f);
        Assert.True(chunk.Bark.Positions.Max(p => p.Y) > 3.5f);
        Assert.All(chunk.Bark.Normals, n => Assert.InRange(n.Length(), 0.99f, 1.01f));
        // The crown is leaf sprays round the leaf blocks, up where they stood.
        Assert.NotEmpty(chunk.Sprays);
        Assert.All(chunk.Sprays, s => Assert.InRange(s.Position.Y, 3f, 5.5f));
        // The ground is one shaped surface, facing up, at its top.
        Assert.False(chunk.Shaped.IsEmpty);
        Assert.Contains(chunk.Shaped.Normals, n => n.Y > 0.9f);
        Assert.All(chunk.Shaped.Positions, p => Assert.InRange(p.Y, 1.5f, 2.5f));
    }

    [Fact]
    public void ACrystalsRockSkirtLiesRoundItsFootAwayFromTheChunkCorner()
    {
        var blocks = new BlockRegistry(Blocks.All.Select(b => b.Key == "crystal_spire" ? b with { Shape = "spire" } : b));
        var (padded, surround, Put) = Ground(blocks, "granite_like");

        Put(20, 4, 20, "crystal_spire");
        Put(20, 5, 20, "crystal_spire");
        var chunk = ChunkMesher.Build(padded, blocks, shape: TerrainShape.Smooth, surround: surround,
            trees: new TreeSettings(32f, 96f, 48f));

        // The one foot stands at cell (20, 20), whose centre is (10.25, 10.25) m.
        Assert.False(chunk.Crystals.IsEmpty);
        Assert.All(chunk.Crystals.Positions, p => Assert.True(
            Vector2.Distance(new(p.X, p.Z), new(10.25f, 10.25f)) < 2f, $"{p} is far from the foot"));
    }

    [Fact]
    public void ASlopePieceIsAWedgeRisingTowardItsSide()
    {
        var slope = SpacePieces.Of([new Piece(PieceSlot.SlopeHighX, "plank")])!;
        var solid = new MeshData();
        var glass = new MeshData();
        PieceMesher.BuildSpaces([(new BlockPos(0, 0, 0), slope)], null, 0, 1f, solid, glass);

        // Top, floor and riser are two triangles each, the two ends one each.
        Assert.Equal(8, solid.Indices.Count / 3);
        // The top leans back from the high x side it climbs to, and the riser stands on that side.
        Assert.Contains(solid.Normals, n => n.Y > 0.5f && n.X < -0.5f);
        Assert.Contains(Enumerable.Range(0, solid.Positions.Count), i => solid.Normals[i] == Vector3.UnitX && solid.Positions[i].X == 0.5f);
        Assert.True(glass.IsEmpty);
    }
}
