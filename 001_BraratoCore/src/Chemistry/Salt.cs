namespace Brarato.Core.Chemistry;

using Brarato.Core.Elements;

// A radical is the charged group a salt is built on; a salt pairs a giving
// element with a radical.
public sealed record Radical(RadicalKind Kind, Formula Formula, int Charge)
{
    public bool MakesAcid => Kind
        is RadicalKind.Halide
        or RadicalKind.Sulfate or RadicalKind.Nitrate or RadicalKind.Phosphate
        or RadicalKind.Peroxide
        or RadicalKind.Superoxide;
}

public sealed record Salt(Element Giver, int Bonds, Radical Radical, Formula Formula)
{
    /// <summary>
    /// Only an avrel giver with an acid-making radical is an acid.
    /// </summary>
    public bool IsAcid => Giver.Symbol == "Av" && Radical.MakesAcid;
    public bool IsBase => Radical.Kind == RadicalKind.Hydroxide && Giver.MainGroup is 1 or 2;
    /// <summary>
    /// For example, a giver counted 2 with 3 bonds gives 6.
    /// </summary>
    public int Equivalents => Formula.CountOf(Giver) * Bonds;
}
