/*
 * Flow vector in X and Z whose speed is its length; (3, 4) gives 5.
 */
namespace Brarato.Core.World.Generation;

public readonly record struct RiverFlow(double X, double Z)
{
    public double SpeedMps => Math.Sqrt(X * X + Z * Z);
}
