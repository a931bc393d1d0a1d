namespace Brarato.Core.Items;

/// <summary>
/// Casting costs 0.5 toughness, floored at 1: 3 gives 2.5, and 1.2 gives 1.
/// </summary>
public static class Casting
{
    /// <summary>
    /// The toughness a material loses when it is cast.
    /// </summary>
    public const double ToughnessLoss = 0.5;

    /// <summary>
    /// What a melt poured is.
    /// </summary>
    public static MaterialInfo AsCast(MaterialInfo material) =>
        material with { Toughness = Math.Max(1, material.Toughness - ToughnessLoss) };
}
