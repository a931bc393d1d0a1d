/*
 * Immutable value pairing a Piece and PiecePart with Min and Max vectors; equality compares all
 * four.
 */
using System.Numerics;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.World.Meshing;

public readonly record struct DrawnPiece(Piece Piece, PiecePart Part, Vector3 Min, Vector3 Max);
