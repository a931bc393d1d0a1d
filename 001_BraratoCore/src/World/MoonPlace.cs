using System.Numerics;

namespace Brarato.Core.World;

/// <summary>Where the large moon is: the direction towards it, its elevation, and how far
/// it has risen, 0 below the horizon to 1 fully up.</summary>
public readonly record struct MoonPlace(Vector3 Towards, float Elevation, float Up);
