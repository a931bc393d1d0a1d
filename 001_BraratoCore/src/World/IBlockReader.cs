namespace Brarato.Core.World;

/// <summary>Read access to the world's blocks.</summary>
public interface IBlockReader
{
    /// <summary>
    /// Its IsSolid is what Cast, Clear and CanSee use when no predicate is given.
    /// </summary>
    BlockRegistry Blocks { get; }

    ushort GetBlock(BlockPos position);

    /// <summary>The pieces at this exact cell, or null if there are none here.</summary>
    Pieces.SpacePieces? PiecesAt(BlockPos position) => null;

    /// <summary>Whether any piece may overlap the cell range.</summary>
    bool MayHavePieces(BlockPos min, BlockPos max) => false;
}
