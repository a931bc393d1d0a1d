/*
 * Foot position plus a yaw angle in radians.
 */
using System.Numerics;

namespace Brarato.Core.World.Generation;

public readonly record struct SquareLookout(System.Numerics.Vector3 Feet, float Yaw)
{
    /// <summary>
    /// Rounds to whole degrees, so π/2 gives 90; a negative yaw stays negative.
    /// </summary>
    public int Degrees => (int)Math.Round((double)(Yaw * 180f / float.Pi)) % 360;
}
