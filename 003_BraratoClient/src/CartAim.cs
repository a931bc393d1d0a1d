using Brarato.Core.World;

namespace Brarato.Client;

/// <summary>A moving body under the crosshair: which body, the block of it aimed at (in the body's own
/// blocks), whether that block is one of its parts (a wheel, an axle) rather than a piece, and how far off it is.</summary>
public readonly record struct CartAim(int Body, BlockPos Offset, bool Part = false, float Distance = 0f);
