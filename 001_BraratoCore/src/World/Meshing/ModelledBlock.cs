/*
 * Immutable value joining integer X, Y, Z coordinates with a ushort Block, compared field by
 * field.
 */
namespace Brarato.Core.World.Meshing;

public readonly record struct ModelledBlock(int X, int Y, int Z, ushort Block);
