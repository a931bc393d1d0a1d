namespace Brarato.Core.World.Pieces;

/// <summary>A piece that is a leaf, and the space holding it</summary>
public readonly record struct LeafPanel(BlockPos Space, Piece Piece);
