/*
 * Computes melting and boiling points, hardness, coordination and conductivity for a formula, and
 * memoizes each result in a process-wide concurrent cache. Of looks up the cache; on a miss,
 * Calculate classifies the bonding and sends the formula down an element, alloy or compound path.
 * Elements copy data from their first form, and alloys take most values from the metal rules.
 * Compounds use empirical formulas driven by the widest electronegativity gap and the average
 * metal coordination. Molecular compounds use the saturated chain series or a mass-and-polarity
 * estimate.
 */
using System.Collections.Concurrent;
using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

public static class Properties
{
    /// <summary>
    /// Keys ignore part order, so equal formulas written in different orders share one entry; under
    /// contention GetOrAdd may run Calculate more than once.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CompoundProperties> Cache = new();

    public static CompoundProperties Of(Formula formula) =>
        Cache.GetOrAdd(Key(formula), _ => Calculate(formula));

    /// <summary>The boiling point (°C) of a saturated `Dv`p `Av`q chain, `q = 2p + 2`.
    /// It grows with the logarithm of the chain length `p`.</summary>
    public static double ChainBoilC(int length) => 230 * Math.Log(Math.Max(1, length)) - 335;

    /// <summary>The melting point (°C) of the same saturated chain series. It also grows with
    /// the logarithm of the chain length, and stays below `ChainBoilC`.</summary>
    public static double ChainMeltC(int length) => 105 * Math.Log(Math.Max(1, length)) - 295;

    private static CompoundProperties Calculate(Formula formula)
    {
        var kind = Bonding.Classify(formula);
        var formation = Thermo.FormationKj(formula);
        return kind switch
        {
            CompoundClass.Element => OfElement(formula),
            CompoundClass.Alloy => OfAlloy(formula),
            _ => OfCompound(formula, kind, formation),
        };
    }

    private static CompoundProperties OfElement(Formula formula)
    {
        var element = formula.Parts[0].Element;
        var form = element.Forms[0];
        // A missing boiling point becomes 0, and a missing melting point falls back to that
        // boiling value.
        var boil = element.BoilC ?? 0;
        return new CompoundProperties(formula, CompoundClass.Element, 0,
            element.MeltC ?? boil, boil,
            form.Hardness, form.Toughness,
            form.Conductivity.Kind, form.Conductivity.Relative, form.Conductivity.BandGapEv,
            form.Hardness ?? 0);
    }

    private static CompoundProperties OfAlloy(Formula formula)
    {
        int total = formula.AtomCount;
        var mix = MetalMix.FromMasses(
            formula.Parts.Select(p => (p.Element, p.Count * p.Element.Mass)), 3);
        var metal = MetalRules.Of(mix);
        // Atom-fraction average: for A2B, total 3, the result is 2/3 of A's value plus 1/3 of B's.
        double Weighted(Func<Element, double> value) =>
            formula.Parts.Sum(p => value(p.Element) * p.Count / total);
        return new CompoundProperties(formula, CompoundClass.Alloy, 0,
            metal.MeltC, Weighted(e => e.BoilC ?? 0),
            metal.Hardness, metal.Toughness,
            ConductivityKind.Conductor, metal.ConductivityRelative, null,
            metal.Hardness);
    }

    private static CompoundProperties OfCompound(Formula formula, CompoundClass kind, double? formation)
    {
        // With no bonds, the widest gap is 0 and every bond-driven term drops out.
        var bonds = Bonding.Bonds(formula) ?? [];
        double bondWidest = bonds.Count > 0 ? bonds.Max(b => b.ElectronegativityGap) : 0;
        var metals = formula.Parts.Where(p => Bonding.IsMetal(p.Element)).ToList();
        // Average bonds per atom over the metal parts only, or 0 when the formula has no metal.
        double avgCoordination = metals.Count > 0
            ? metals.Average(p => Bonding.BondsPerAtom(formula, p.Element, bonds))
            : 0;

        double melt, boil, hardness;
        double? coordination;
        var conductivityKind = ConductivityKind.Insulator;
        double? bandGapEv = null;
        switch (kind)
        {
            case CompoundClass.SaltLike:
                coordination = 1.5;
                // Example: gap 2 and coordination 2 give 250 + 100·4·2 = 1050 °C, boil 1875 °C,
                // hardness ≈ 1.5 + 1.8·1.41 ≈ 4.05.
                melt = 250 + 100 * bondWidest * bondWidest
                             * Math.Min(avgCoordination, 3);
                boil = melt * 1.5 + 300;
                hardness = 1.5 + 0.9 * bondWidest
                                  * Math.Sqrt(Math.Min(avgCoordination, 4));
                break;
            case CompoundClass.MetalCompound:
                coordination = 2;
                melt = 300 + 250 * Math.Min(avgCoordination, 3) * bondWidest;
                boil = melt + 800;
                hardness = 2.5 + 1.2 * Math.Sqrt(Math.Min(avgCoordination, 4)) * bondWidest;
                conductivityKind = ConductivityKind.Semiconductor;
                bandGapEv = 0.3 + bondWidest;
                break;
            case CompoundClass.Network:
                // Takes the largest bond capacity among elements other than the most
                // electronegative one.
                int latticeCoord = formula.Elements
                    .Where(e => e != Bonding.MostElectronegative(formula))
                    .Max(e => e.BondsMax);
                coordination = 2;
                // Example: latticeCoord 4 and gap 0.5 give melt 900 °C, boil 1800 °C, hardness 6,
                // and a semiconductor with a 2 eV band gap.
                melt = 300 * latticeCoord * (1 + bondWidest) / 2;
                boil = melt + 900;
                hardness = 3 + latticeCoord * (0.5 + 0.5 * bondWidest);
                if (bondWidest < 0.8)
                {
                    conductivityKind = ConductivityKind.Semiconductor;
                    bandGapEv = 1 + 2 * bondWidest;
                }
                break;
            default:
                coordination = 1;
                (melt, boil) = MolecularMeltAndBoil(formula, bonds, bondWidest);
                hardness = 1.0;
                break;
        }

        // Clamped hardness and coordination are reported only when melt exceeds 20 °C; the
        // unclamped hardness is also passed as the last argument.
        return new CompoundProperties(formula, kind, formation, melt, boil,
            melt > 20 ? Math.Clamp(hardness, 0.5, 10.0) : null,
            melt > 20 ? coordination : null,
            conductivityKind, null, bandGapEv,
            hardness);
    }

    // Molecular substances are electrically inert; their cohesion scales with heft and with
    // how polar the bonds between them are, so heavier and more polar molecules run warmer.
    private static (double Melt, double Boil) MolecularMeltAndBoil(
        Formula formula, IReadOnlyList<Bond> bonds, double bondWidest)
    {
        // length is the Dv count and dv is the Av count, as the names stand.
        int length = formula.Parts.FirstOrDefault(p => p.Element.Symbol == "Dv").Count;
        int dv = formula.Parts.FirstOrDefault(p => p.Element.Symbol == "Av").Count;
        // Only a two-element chain with Av = 2·Dv + 2 and at least four Dv uses the series; Dv8
        // Av18 gives about -76.7 °C melt and 143.3 °C boil.
        if (Bonding.IsChain(formula) && formula.Parts.Count == 2 && dv == 2 * length + 2 && length >= 4)
        {
            return (ChainMeltC(length), ChainBoilC(length));
        }
        // Other chains of 12 or more atoms get fixed values of 300 and 600 °C.
        if (Bonding.IsChain(formula) && formula.AtomCount >= 12)
        {
            return (300, 600);
        }

        // Polar means any bond pairs Av with Oz, Ns or Vk, in either order.
        bool polarBonds = bonds.Any(b => b.A.Symbol == "Av" && b.B.Symbol is "Oz" or "Ns" or "Vk"
                                      || b.B.Symbol == "Av" && b.A.Symbol is "Oz" or "Ns" or "Vk");
        // Example: molar mass 18, gap 1 and polar bonds give 289.2 K, so boil ≈ 16.05 °C and melt
        // = 0.6·289.2 − 273.15 ≈ −99.63 °C.
        double kelvin = 25 + formula.MolarMass * 1.9 + 90 * bondWidest * bondWidest
                           + (polarBonds ? 140 : 0);
        return (0.6 * kelvin - 273.15, kelvin - 273.15);
    }

    /// <summary>
    /// Sorting by element number makes the key independent of part order, for example "1:2,8:1".
    /// </summary>
    private static string Key(Formula formula) =>
        string.Join(",", formula.Parts
            .OrderBy(p => p.Element.Number)
            .Select(p => $"{p.Element.Number}:{p.Count}"));
}
