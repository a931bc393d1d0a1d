using System;
using System.Numerics;
using Brarato.Core.Items;

namespace Brarato.Core.World.Pieces;

/// <summary>A piece found mid-cell rather than a cell found first.</summary>
/// <param name="Space">The cell the piece lies in.</param>
/// <param name="Slot">The slot inside it. It is null when a whole cell, not a piece, stopped the ray.</param>
/// <param name="Distance">Along the ray from its start.</param>
/// <param name="Point">Where it was struck.</param>
/// <param name="Normal">Which way that point faces.</param>
/// <param name="Before">The empty cell in front of it along the ray, where a piece coming the other way would be placed.</param>
/// <remarks>The whole of the picture a ray has of the world beyond the voxels: which piece in the cell it found and where.</remarks>
public readonly record struct PieceHit(BlockPos Space, PieceSlot? Slot, float Distance, Vector3 Point, Vector3 Normal, BlockPos Before);

/// <summary>
/// Which piece a ray strikes first, slot by slot rather than cell by cell. Inside a cell of pieces, each piece's aim shapes
/// are tested, so a piece is found where it stands rather than where its cell is.
/// </summary>
public static class PieceRaycast
{
    /// <summary>The first piece or stopping cell struck within <paramref name="reach"/> metres, or null where there is none.
    /// A whole (non-piece) cell that <paramref name="stops"/> holds is a stop; by default that means a solid one.
    /// <paramref name="items"/>, where given, lets panels and members be felt by their shapes.</summary>
    public static PieceHit? Cast(IBlockReader world, Vector3 origin, Vector3 direction, float reach,
        Func<ushort, bool>? stops = null, ItemRegistry? items = null)
    {
        if (direction.LengthSquared() < 1e-12f) return null;    // a zero direction would normalise to NaN
        // With no test given, a cell stops the ray when the world's block table calls it solid.
        stops ??= world.Blocks.IsSolid;
        // Distances are measured along this unit vector, so origin + way × distance is the struck
        // point.
        var way = Vector3.Normalize(direction);

        // Cells come in order along the ray, so the first one that yields a hit is the nearest.
        foreach (var (space, before, distance) in VoxelRaycast.Walk(origin, direction, reach))
        {
            var key = world.GetBlock(space);
            // A piece cell is never taken as a stop itself: only its pieces can stop the ray, and
            // the walk goes on past it if they are missed.
            if (BlockRegistry.IsPieces(key))
            {
                var set = world.PiecesAt(space);
                if (set != null && Nearest(space, set, origin, way, reach, items) is { } near)
                    return new PieceHit(space, near.Item1, near.Item2, origin + way * near.Item2, near.Item3, before);
            }
            else if (stops(key))
            {
                // the normal points back along the step the ray took into this cell
                var (dx, dy, dz) = (before.X - space.X, before.Y - space.Y, before.Z - space.Z);
                return new PieceHit(space, null, distance, origin + way * distance, new Vector3(dx, dy, dz), before);
            }
        }
        // Reach ran out before anything stopped the ray.
        return null;
    }

    /// <summary>The nearest strike among a cell's pieces as the ray goes from <paramref name="origin"/> along
    /// <paramref name="way"/> (a unit vector). Each piece is tested against each of <c>PieceGeometry.AimShapes</c>'s boxes
    /// and against its slab, where it has one. Null where nothing is struck.</summary>
    public static (PieceSlot Slot, float Distance, Vector3 Normal)? Nearest(BlockPos space, SpacePieces pieces, Vector3 origin, Vector3 way, float reach,
        ItemRegistry? items)
    {
        (PieceSlot slot, float distance, Vector3 normal)? best = null;

        foreach (var piece in pieces)
        {
            // Without a registry each piece is shaped with a null part.
            var part = items == null ? null : PieceParts.Of(items, piece.Part);
            var (shapes, slab) = PieceGeometry.AimShapes(space, piece, part);

            foreach (var (origin2, size) in shapes)
            {
                if (PieceGeometry.Hit((origin2, size), origin, way, reach) is not { } hit) continue;
                // A strict less-than keeps the piece tested first when two hits are equally far.
                if (best == null || hit.Item1 < best.Value.distance) best = (piece.Slot, hit.Item1, hit.Item2);
            }
            // The slab is tested even when a box was struck, since it may lie nearer.
            if (slab == null || slab.Value.Hit(origin, way, reach) is not { } slabHit) continue;
            if (best == null || slabHit.Item1 < best.Value.distance) best = (piece.Slot, slabHit.Item1, slabHit.Item2);
        }
        return best;
    }
}
