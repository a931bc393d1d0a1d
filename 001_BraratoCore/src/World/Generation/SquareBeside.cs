namespace Brarato.Core.World.Generation;

/// <summary>The side of the square a column outside it lies on, in the order of <see cref="SquareStairPlace.Side"/>.</summary>
public enum StairSide
{
    East,
    West,
    South,
    North
}

/// <summary>
/// A column just outside the square: its square coordinates <c>(A, B)</c>, its world position
/// (<c>EW</c> is x, <c>NS</c> is z), whether a tree stands on it, and the top laid on it (0 keeps
/// the natural one).
/// </summary>
public readonly record struct OutsideSpot(int A, int B, int NS, int EW, bool Tree, ushort Surface);

/// <summary>
/// What lies beside the square at a column outside it: the stair place it falls on, the
/// pavement it is part of where it lies on an avenue's line, and the land it shows. <c>Out</c>
/// counts columns past the edge on <c>Side</c>, and <c>A</c> is the coordinate along that edge.
/// </summary>
public sealed record SquareBeside(SquareStairPlace? Stair, SquareBeside? Pavement, OutsideSpot Display, StairSide Side, int Out, int A);
