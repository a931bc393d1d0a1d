/*
 * Immutable six-integer value holding X, Z, a Bottom/Top pair and a Dx/Dz pair, compared
 * field-wise.
 */
namespace Brarato.Core.World.Meshing;

public readonly record struct FallFace(int X, int Z, int Bottom, int Top, int Dx, int Dz);
