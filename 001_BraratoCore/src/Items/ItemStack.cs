namespace Brarato.Core.Items;

/// <summary>
/// A carried mass, and the metal held within it.
/// </summary>
public readonly record struct ItemStack(double MassKg, double MineralKg)
{
    /// <summary>
    /// The share of the mass that is metal.
    /// </summary>
    public double Grade => MassKg > 0 ? MineralKg / MassKg : 0;
}
