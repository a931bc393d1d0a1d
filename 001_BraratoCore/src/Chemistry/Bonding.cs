using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>Turns a formula into bonds, and bonds into an answer.</summary>
public static class Bonding
{
    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);

    /// <summary>
    /// The gap between a proper ionic bond (at or above it) and a polar
    /// covalent one (below it).
    /// </summary>
    public const double SaltLikeGap = 1.5;

    /// <summary>
    /// A null electronegativity never counts as a metal. Only the first form's conductivity is
    /// read.
    /// </summary>
    public static bool IsMetal(Element element) =>
        !element.IsInert
            && element.Electronegativity is <= 2.5
            && element.Forms[0].Conductivity.Kind is ConductivityKind.Conductor
                or ConductivityKind.Superconductor;

    /// <summary>
    /// The distinct binary formulas a pair of elements can form, one for each bond
    /// count the less electronegative element can take.
    /// </summary>
    /// <param name="a">Thing 1</param>
    /// <param name="b">Thing 2</param>
    /// <returns>Every compound that these two things can form.</returns>
    public static IReadOnlyList<Formula> BinaryCompounds(Element a, Element b)
    {
        if(a.IsInert || b.IsInert || a.Number == b.Number || IsMetal(a) && IsMetal(b))
        {
            return [];
        }

        // The more electronegative element becomes the anion. On a tie, b is the anion. When
        // either electronegativity is null, the lifted comparison is false, so a is the anion.
        var (anion, cation) = a.Electronegativity <= b.Electronegativity ? (b, a) : (a, b);

        // The charge of the anion
        int nHalo = anion.BondsMax;

        // GCD of charges divided into each atom's ideal charge
        // to get the minimal unit of bonds needed to balance
        var min = new List<Formula>();

        // Each cation bond count gives one formula reduced by the GCD. With cation bonds 2..4 and
        // anion charge 2: i=2 gives 1:1, i=3 gives 2:3, i=4 gives 1:2.
        for (int i = cation.BondsMin; i <= cation.BondsMax; i++)
        {
            var gcd = Gcd(i, nHalo);
            var candidate = new Formula([(cation, nHalo / gcd), (anion, i / gcd)]);

            if (!min.Contains(candidate))
            {
                min.Add(candidate);
            }
        }

        return min;
    }

    /// <summary>
    /// The bonds in a formula, or <c>null</c> when the atoms cannot be made to form
    /// one: an inert atom, or some atom left with an unpaired free bond.
    ///
    /// Every atom offers as many shares as its <see cref="Element.BondsMax"/>; every bond
    /// takes one from each of its two atoms. Bonds are taken most electronegative first,
    /// and whatever is left over pairs up with the atom's own kind. When a share is left
    /// unpaired, an atom that can carry fewer bonds gives one up and the allocation is
    /// tried again, for at most 32 rounds.
    /// </summary>
    public static IReadOnlyList<Bond>? Bonds(Formula formula)
    {
        if (formula.IsElement)
        {
            // There is nothing to bond to.

            return [];
        }

        if(formula.Elements.Any(e => e.IsInert))
        {
            // Inert atoms take no bonds.

            return null;
        }

        if (formula.Elements.All(IsMetal))
        {
            // Metals don't bind:
            // they disperse into the surrounding compound and move freely.

            return [];
        }

        var capacity = formula.Parts.ToDictionary(p => p.Element.Number, p => p.Count * p.Element.BondsMax);
        // Each failed round lowers one element's capacity by a single share, never below count ×
        // BondsMin. This can change an odd remainder into an even one.
        for (int round = 0; round < 32; round++)
        {
            List<Bond>? bonds = IsChain(formula) ? ChainBonds(formula, capacity) : Allocate(formula, capacity);
            if (bonds is not null)
            {
                return bonds;
            }

            // Otherwise the first atom that can still carry fewer bonds
            // gives one share up, and the allocation is tried again.
            // Once no atom can give one up,
            // the formula genuinely cannot be formed.
            var loaded = formula.Parts
                .Where(p => p.Element.BondsMin < p.Element.BondsMax
                    && capacity[p.Element.Number] > p.Count * p.Element.BondsMin)
                .Select(p => p.Element);
            if (loaded.FirstOrDefault() is not { } element)
            {
                return null;
            }

            capacity[element.Number]--;
        }

        return null;
    }

    private static List<Bond>? Allocate(Formula formula, Dictionary<int, int> capacity)
    {
        // electronegativity-first order
        var order = formula.Parts
            .Select((p, index) => (p.Element, p.Count, index))
            .OrderByDescending(p => p.Element.Electronegativity ?? 0)
            .ThenByDescending(p => p.index)
            .Select(p => (p.Element, p.Count))
            .ToList();

        // Allocation works on a copy, so a failed round changes capacity only by the one share
        // given up afterwards.
        var shares = new Dictionary<int, int>(capacity);
        var bonds = new List<Bond>();
        for (int i = 0; i < order.Count; i++)
        {
            var e1El = order[i].Element;
            // Partners are visited from the least electronegative up, so each atom bonds first
            // with the least electronegative atom that still has shares.
            for (int j = order.Count - 1; j > i; j--)
            {
                var e2El = order[j].Element;
                // Two atoms share as many bonds as the smaller of their remaining shares. For
                // example, 2 shares against 8 gives 2 bonds and leaves 6 on the second atom, which
                // become 3 bonds with its own kind.
                var atFormAnion = Math.Min(shares[e1El.Number], shares[e2El.Number]);
                if (atFormAnion > 0)
                {
                    // The less electronegative atom is stored as A.
                    bonds.Add(new Bond(e2El, e1El, atFormAnion));
                    shares[e1El.Number] -= atFormAnion;
                    shares[e2El.Number] -= atFormAnion;
                }
            }
        }

        foreach (var (element, _) in order)
        {
            var left = shares[element.Number];
            // An odd remainder cannot pair with its own kind, so the whole round fails.
            if (left % 2 != 0)
            {
                return null;
            }

            if (left > 0)
            {
                bonds.Add(new Bond(element, element, left / 2));
            }
        }

        return bonds;
    }

    private struct AccumulateChain { public List<Bond> bonds; };

    private static List<Bond>? ChainBonds(Formula formula, Dictionary<int, int> capacity)
    {
        // First throws when the symbol is absent, so this runs only after IsChain has held.
        var dvDesc = formula.Elements.First(e => e.Symbol == "Dv");
        var av = formula.Elements.First(e => e.Symbol == "Av");
        var dav = formula.Elements.FirstOrDefault(e => e.Symbol == "Oz");

        var dvShares = capacity[dvDesc.Number];
        var avShares = capacity[av.Number];
        var ozShares = dav == null ? 0 : capacity[dav.Number];


        var ac = default(AccumulateChain);
        ac.bonds = new List<Bond>();

        if (dav is not null)
        {
            // Oz takes at most one Av bond per Oz atom. Its other shares go to Dv. For example,
            // with 2 Av shares and 1 Oz of 2 bonds: 1 Av–Oz bond and 1 Dv–Oz bond, and the last Av
            // share bonds to Dv.
            var dv = Math.Min(avShares, formula.CountOf(dav));
            dbl(av, dav, dv, ref ac);
            avShares -= dv;
            ozShares -= dv;
            dbl(dvDesc, dav, ozShares, ref ac);
            dvShares -= ozShares;
        }

        dbl(dvDesc, av, avShares, ref ac);
        dvShares -= avShares;

        // Dv must cover every partner share and pair the rest among itself. A deficit or an odd
        // remainder fails.
        if (dvShares < 0 || dvShares % 2 != 0)
        {
            return null;
        }

        dbl(dvDesc, dvDesc, dvShares / 2, ref ac);
        return ac.bonds;

        static void dbl(Element a, Element b, int count, 
            ref AccumulateChain acc)
        {
            if(count > 0)
            {
                acc.bonds.Add(new(a, b, count));
            }
        }
    }

    /// <summary>
    /// A formula counts as a chain when it holds both 'Dv' and 'Av' atoms,
    /// and nothing besides 'Dv', 'Av' and 'Oz'.
    /// </summary>
    public static bool IsChain(Formula formula)
    {
        return
            formula.Elements.Any(e => e.Symbol == "Dv")
            && formula.Elements.Any(e => e.Symbol == "Av")
            && formula.Elements.All(e => e.Symbol is "Dv" or "Av" or "Oz");
    }

    /// <summary>
    /// Mean bond count around this element.
    /// </summary>
    /// <param name="bonds">Every bond to average the elements from.</param>
    public static double BondsPerAtom(Formula formula, Element element,
        IReadOnlyList<Bond> bonds)
    {
        var atoms = formula.CountOf(element);
        if (atoms == 0)
        {
            return 0;
        }

        // A bond between two atoms of this element counts on both sides, because it touches two of
        // them. For example, 3 such bonds plus 2 to another element, over 2 atoms, gives (6+2)/2 =
        // 4.
        var toElement = bonds.Sum(b =>
            (b.A.Number == element.Number ? b.Count : 0)
            + (b.B.Number == element.Number ? b.Count : 0));

        return (double)toElement / atoms;
    }

    /// <summary>
    /// A formula of more than one element, all of them metals.
    /// </summary>
    public static bool IsAlloy(Formula formula) => !formula.IsElement && formula.Elements.All(IsMetal);

    /// <summary>
    /// Sorts a formula into its compound class.
    /// </summary>
    public static CompoundClass Classify(Formula formula)
    {
        if (formula.IsElement)
        {
            return CompoundClass.Element;
        }

        // A formula made only of metals is an alloy,
        // before any other rule gets to look at it.
        if (formula.Elements.All(IsMetal))
        {
            return CompoundClass.Alloy;
        }

        if(IsChain(formula))
        {
            return CompoundClass.Chain;
        }

        // A formula that cannot be bonded counts as having no bonds, so it falls through to the
        // covalent rules.
        var bonds = Bonds(formula) ?? [];
        var heterogeneous = bonds
            .Where(b => IsMetal(b.A) != IsMetal(b.B))
            .ToList();

        // The strongest bond between a metal and a non-metal
        // defines the compound's most basic properties.

        if (heterogeneous.Count > 0)
        {
            return heterogeneous.Max(b => b.ElectronegativityGap) >= SaltLikeGap
                ? CompoundClass.Ionic
                : CompoundClass.Mixed;
        }

        var higher = formula.Elements.Any(e => e != MostElectronegative(formula)
            && e.BondsMax >= 3
            && (e.Period >= 3
                || e.MainGroup == 3));

        // Any element other than the most electronegative one that takes three or
        // more bonds, from period 3 on or in main group 3, marks a high-element compound.

        return higher
            ? CompoundClass.HighElements
            : CompoundClass.Covalent;
    }

    /// <summary>
    /// A null electronegativity ranks lowest.
    /// </summary>
    public static Element MostElectronegative(Formula formula)
        => formula.Elements.MaxBy(e => e.Electronegativity ?? double.MinValue)!;
}
