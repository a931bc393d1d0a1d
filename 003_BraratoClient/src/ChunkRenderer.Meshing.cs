/*
 * Builds the meshes for one chunk column from a padded copy of its blocks and from the world
 * around it, and reports which surrounding chunks the world lacks. Mesh rents pooled buffers for
 * sky light and, on non-flat terrain, for surround blocks, doors and heaps, and its finally block
 * hands every one back even if the build throws. Settings such as shape, trees and cover are read
 * from fields during the call, and the result is wrapped by GodotMeshes.From. MissingNeighbours
 * gives the bit mask that Apply compares with a mesh's own missing mask to decide whether to
 * re-mesh.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.World.Pieces;
using Godot;

namespace Brarato.Client;

// The mesh, what goes into it: the world, the settings, and the build itself.
public partial class ChunkRenderer
{
    // Meshes one column: everything a chunk's look is made of, drawn once.
    // null when the chunk or a neighbour it faces is not loaded.
    private GodotMeshes? Mesh(ChunkPos position, ushort[] buffer, int missing = 0)
    {
        // Nothing is rented yet, so returning null here leaves no buffer out of the pool.
        if (!_client.World.CopyPadded(position, buffer)) return null;
        // Reading the shape once means every check below sees the same value.
        var shape = _shape;
        var column = ArrayPool<byte>.Shared.Rent(46656);
        ushort[]? surround = null;
        bool[]? doors = null;
        float[]? heaps = null;
        try
        {
            if (shape != TerrainShape.Flat)
            {
                // On flat terrain surround and doors stay null and go to Build as null.
                surround = ArrayPool<ushort>.Shared.Rent(46656);
                doors = ArrayPool<bool>.Shared.Rent(46656);
                _client.World.CopySurround(position, surround, doors);
                if (!_heaps.IsEmpty)
                {
                    heaps = ArrayPool<float>.Shared.Rent(46656);
                    // When PutHeaps returns false, the buffer is returned at once and set to null,
                    // so the finally block does not return it a second time.
                    if (!ChunkMesher.PutHeaps(position, _heaps, _client.World.Blocks, surround, heaps))
                    {
                        ArrayPool<float>.Shared.Return(heaps);
                        heaps = null;
                    }
                }
            }
            SkyLight.Fill(_client.World, position, column);
            // Flat terrain is always fine; any other shape is fine only within BuildMetres of
            // ground distance.
            bool fine = shape == TerrainShape.Flat
                        || GroundDistance(position) <= BuildMetres;
            IReadOnlyList<(int, SpacePieces)>? pieces = _client.World.TryGetChunk(position) is { HasPieces: true } columnNow
                                                            ? columnNow.ReadPieces()
                                                            : null;
            HashSet<int>? coverFloors = _coverNow is null || _client.World.TryGetChunk(position.Offset(0, 1, 0)) is not { HasPieces: true } above
                                            ? null
                                            : above.ReadPieces().Where(p => p.Item1 < 1024).Select(p => p.Item1).ToHashSet();
            TreeSettings? trees = shape == TerrainShape.Flat ? null : _treesNow;
            int treeLod = TreeDetail(trees, GroundDistance(position));
            // A tree detail level below 2 merges strata; levels 1 and 3 also go to Build as their
            // own flags.
            bool mergedStrata = treeLod < 2;
            VoxelWorld world = _client.World;
            var meshes = ChunkMesher.Build(
                buffer, _client.World.Blocks, column, position.Y * 32,
                shape, surround, doors, heaps, position.X * 32, position.Z * 32,
                _scratch ??= new(),
                fine, pieces, _client.Items, PieceLayers, HiddenPieces, _softEdgesNow, _swampGroundNow, _coverNow,
                coverFloors, trees, mergedStrata, trees is null && _swampGroundNow is null
                                                   ? null
                                                   : (x, y, z) => world.GetBlock(new BlockPos(x, y, z)), treeLod == 1, treeLod == 3, missing,
                Rivers is { } r ? new ChunkMesher.RibbonCovers(r.Covers) : null,
                Rivers is { } w ? new ChunkMesher.RiverBy(w.At) : null,
                Rivers is { } a ? new ChunkMesher.CalmAt(a.Calm) : null);
            return GodotMeshes.From(meshes, fine, mergedStrata, treeLod);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(column);
            if (heaps is not null) ArrayPool<float>.Shared.Return(heaps);
            if (surround is not null) ArrayPool<ushort>.Shared.Return(surround);
            if (doors is not null) ArrayPool<bool>.Shared.Return(doors);
        }
    }

    // Which of a column's 27 surround parts are chunks the world does not
    // hold. Faces onto them go unmade, so a chunk caught in this is re-meshed
    // the moment that part streams in.
    private int MissingNeighbours(ChunkPos position)
    {
        int missing = 0;
        // 13 is the column itself.
        for (int part = 0; part < 27; part++)
            if (part != 13 && _client.World.TryGetChunk(position.Offset(part % 3 - 1, part / 3 % 3 - 1, part / 9 - 1)) is null)
                missing |= 1 << part;
        return missing;
    }
}
