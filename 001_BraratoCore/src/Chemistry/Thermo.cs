using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>The numbers and rules the energies of formulas are built from — not measured, but a scale for telling one from the next.
/// </summary>
public static class Thermo
{
    /// <summary>Kilojoules per mole for a bond whose atoms' electronegativities differ by one; a bond's energy goes with the square of that gap.
    /// </summary>
    public const double BondKj = 87d;

    /// <summary>Kilojoules per mole per kelvin of a metal's boiling point: the estimate of its cohesion where the data has none.
    /// </summary>
    public const double MetalCohesionKjPerK = 0.125d;

    /// <summary>Kilojoules per kelvin for each mole of gas a reaction gives off.</summary>
    public const double GasEntropyKjPerK = 0.18d;

    /// <summary>Zero Celsius in kelvin.</summary>
    public const double KelvinOffset = 273.15d;

    /// <summary>A bond is fully ionic once the atoms' electronegativities differ by this much.
    /// </summary>
    public const double FullyIonicGap = 1.7d;

    /// <summary>The cohesion of a metal: its <see cref="Element.CohesionKj"/> where measured, else its <see cref="Element.BoilC"/> in kelvin times
    /// <see cref="MetalCohesionKjPerK"/>, and zero where neither is known or the element is no metal.
    /// </summary>
    public static double CohesionKj(Element element)
    {
        if (!Bonding.IsMetal(element)) return 0d;
        if (element.CohesionKj is { } measured) return measured;
        // Example: a boiling point of 2000 C gives 0.125 × 2273.15 ≈ 284 kJ.
        return element.BoilC is { } boil ? MetalCohesionKjPerK * (boil + KelvinOffset) : 0d;
    }

    /// <summary>The energy of forming a formula, kilojoules per mole of it as written: <see cref="BondKj"/> times each bond's squared electronegativity gap,
    /// given back in part by the cohesion of any metal in an ionic bond. An element and an alloy cost none; a formula with no bond structure gets null.
    /// </summary>
    public static double? FormationKj(Formula formula)
    {
        if (formula.IsElement) return 0d;
        var bonds = Bonding.Bonds(formula);
        if (bonds is null) return null;
        // Runs after the null check, so an alloy with no bond structure still gets null.
        if (Bonding.Classify(formula) == CompoundClass.Alloy) return 0d;
        // Negative means energy given off. Example: 2 bonds with a gap of 1.0 give −174 kJ.
        var energy = -BondKj * bonds.Sum(b => b.Count * b.ElectronegativityGap * b.ElectronegativityGap);
        foreach (var bond in bonds.Where(b => b.A.Number != b.B.Number))
        {
            var metal = Bonding.IsMetal(bond.A) ? bond.A : Bonding.IsMetal(bond.B) ? bond.B : null;
            // The metal's cohesion is split across its most bonds and weighted by how ionic the
            // bond is. If both ends are metals, A is taken.
            if (metal is not null) energy += bond.Count * CohesionKj(metal) / metal.BondsMax * IonicShare(bond.ElectronegativityGap);
        }
        return energy;
    }

    /// <summary>The share of a bond's charge that is the metal's: none of it as the bond becomes covalent, all of it by <see cref="FullyIonicGap"/>.</summary>
    public static double IonicShare(double gap) => Math.Min(1d, gap * gap / (FullyIonicGap * FullyIonicGap));

    /// <summary>The form an element takes on its own: a pair of atoms for Av, Ns, Oz and group 7, a single atom for the rest.
    /// </summary>
    public static Formula StandardForm(Element element)
    {
        var molecular = element.Symbol is "Av" or "Ns" or "Oz" || element.MainGroup == 7;
        return Formula.Of(element, molecular ? 2 : 1);
    }

    public static double ToKelvin(double celsius) => celsius + KelvinOffset;
}
