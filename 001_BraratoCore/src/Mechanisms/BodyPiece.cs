using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// One block of a body, at its offset in the body's own frame.
/// </summary>
/// <param name="Offset">The block's offset in the body's frame.</param>
/// <param name="Block">The block id.</param>
public sealed record BodyPiece(BlockPos Offset, ushort Block)
{
    /// <summary>The mass mined to get this block, in kilograms.</summary>
    public double MinedKg { get; init; }

    /// <summary>The rock grade the block was mined at, where known.</summary>
    public double? Grade { get; init; }

    /// <summary>The pieces the block is made of, when it is built from pieces.</summary>
    public SpacePieces Pieces { get; init; }

    /// <summary>The shape of those pieces.</summary>
    public PiecesShape Shape { get; init; }

    /// <summary>Makes a body piece from a space's pieces at an offset.</summary>
    public static BodyPiece OfPieces(BlockPos offset, SpacePieces pieces, ItemRegistry items) =>
        new(offset, pieces.Covers ? (ushort)209 : (ushort)208) { Pieces = pieces, Shape = PiecesShape.Of(pieces, items) };
}
