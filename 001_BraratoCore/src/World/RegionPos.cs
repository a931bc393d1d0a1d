namespace Brarato.Core.World;

/// <summary>
/// The address of a region by its X and Z coordinates.
/// </summary>
public readonly record struct RegionPos(int X, int Z);
