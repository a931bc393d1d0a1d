using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.World.Pieces;

/// <summary>A read overlay: changed spaces answer with their new pieces, every other space with the world.</summary>
public sealed class PieceOverlay : IBlockReader
{
    private readonly IBlockReader world;
    private readonly Dictionary<BlockPos, SpacePieces> _changed = new();

    public PieceOverlay(IBlockReader world) => this.world = world;

    public BlockRegistry Blocks => world.Blocks;

    /// <summary>The spaces whose pieces differ from the world's.</summary>
    public System.Collections.Generic.IEnumerable<BlockPos> Changed => _changed.Keys;

    /// <summary>The pieces in <paramref name="space"/> from now on.</summary>
    public void Set(BlockPos space, SpacePieces pieces) => _changed[space] = pieces ?? SpacePieces.Empty;

    /// <summary>Add a piece into <paramref name="space"/>.</summary>
    public void Add(BlockPos space, Piece piece) => _changed[space] = (PiecesAt(space) ?? SpacePieces.Empty).With(piece);

    /// <summary>Remove one slot of <paramref name="space"/>.</summary>
    public void Remove(BlockPos space, PieceSlot slot) => _changed[space] = (PiecesAt(space) ?? SpacePieces.Empty).Without(slot);

    public ushort GetBlock(BlockPos position)
    {
        ushort inner = world.GetBlock(position);
        if (!_changed.TryGetValue(position, out SpacePieces changed)) return inner;
        // A changed space with pieces answers one of two pieces blocks, picked by Covers.
        if (changed.Count > 0) return changed.Covers ? (ushort)209 : (ushort)208;
        // Emptied, it answers 0 over a world pieces block and keeps any other world block.
        return BlockRegistry.IsPieces(inner) ? (ushort)0 : inner;
    }

    /// <summary>
    /// An empty change answers null, hiding the world's pieces; Add and Remove build on this.
    /// </summary>
    public SpacePieces? PiecesAt(BlockPos position) =>
        _changed.TryGetValue(position, out SpacePieces? changed) ? changed.Count > 0 ? changed : null : world.PiecesAt(position);

    /// <summary>
    /// Only non-empty changes inside the inclusive box count; emptied spaces cannot make the
    /// world's answer false.
    /// </summary>
    public bool MayHavePieces(BlockPos min, BlockPos max) => world.MayHavePieces(min, max)
        || _changed.Any(c => c.Value.Count > 0
            && c.Key.X >= min.X && c.Key.X <= max.X && c.Key.Y >= min.Y && c.Key.Y <= max.Y && c.Key.Z >= min.Z && c.Key.Z <= max.Z);
}
