/*
 * Immutable value grouping a height, top, water and canopy readings.
 */
namespace Brarato.Core.World.Generation;

public readonly record struct FarLook(int Height, ushort Top, int WaterTop, ushort Water, ushort Canopy, float Cover, int CanopyTop);
