/*
 * Four kinds of piece type; the design copy looks only for Block.
 */
namespace Brarato.Core.Blueprints;

public enum PieceKind
{
    Block,
    Station,
    Device,
    Piece,
}
