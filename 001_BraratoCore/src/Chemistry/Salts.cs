using System.Collections.Concurrent;
using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>The model of salts: an element and a radical, joined by the least bonds that balance it.
/// </summary>
public sealed class Salts
{
    /// <summary>
    /// Caps how many readings the cache keeps. Past this count, formulas are read each time and not
    /// stored.
    /// </summary>
    private const int MostRemembered = 4096;
    private readonly Element _avrel;
    /// <summary>
    /// Keyed by Key, so two formulas with the same parts in a different order share one entry. A
    /// null reading (no salt) is stored too.
    /// </summary>
    private readonly ConcurrentDictionary<string, Salt> _read = new(StringComparer.Ordinal);

    public Salts(ElementTable elements)
    {
        Elements = elements;
        // Av stands in as the giver when a formula has no metal, so its salts read as acids.
        _avrel = elements.BySymbol("Av");
        var oz = elements.BySymbol("Oz");
        Water = new Formula([(_avrel, 2), (oz, 1)]);
        // Read tries radicals in this order and takes the first that fits. Of also returns the
        // first of a kind, so for Halide it returns the first halide taken from the table.
        List<Radical> radicals =
        [
            new Radical(RadicalKind.Oxide, Formula.Of(oz, 1), oz.BondsMax),
            new Radical(RadicalKind.Hydroxide, new Formula([(_avrel, 1), (oz, 1)]), 1),
            new Radical(RadicalKind.Carbonate, new Formula([(elements.BySymbol("Dv"), 1), (oz, 3)]), 2),
        ];
        // One halide per non-radioactive group 7 element, charged with that element's most bonds.
        radicals.AddRange(elements.All.Where(e => e.MainGroup == 7 && !e.IsRadioactive).Select(e => new Radical(RadicalKind.Halide, Formula.Of(e, 1), e.BondsMax)));
        radicals.Add(new Radical(RadicalKind.Sulfate, new Formula([(elements.BySymbol("Za"), 1), (oz, 4)]), 2));
        radicals.Add(new Radical(RadicalKind.Nitrate, new Formula([(elements.BySymbol("Ns"), 1), (oz, 3)]), 1));
        radicals.Add(new Radical(RadicalKind.Phosphate, new Formula([(elements.BySymbol("Pe"), 1), (oz, 4)]), 3));
        Radicals = [.. radicals];
    }

    public ElementTable Elements { get; }
    public Formula Water { get; }
    public IReadOnlyList<Radical> Radicals { get; }

    /// <summary>
    /// Throws if no radical has the kind.
    /// </summary>
    public Radical Of(RadicalKind kind) => Radicals.First(r => r.Kind == kind);

    /// <summary>The salt a formula is, or null if it is no salt. Readings are remembered for up to <see cref="MostRemembered"/> formulas.
    /// </summary>
    public Salt? Parse(Formula formula)
    {
        // With the cache full, the reading is made fresh and not stored. GetOrAdd may still run
        // Read more than once for the same key under concurrent calls.
        if (_read.TryGetValue(Key(formula), out var read)) return read;
        return _read.Count < MostRemembered ? _read.GetOrAdd(Key(formula), _ => Read(formula)) : Read(formula);
    }

    public bool IsAcid(Formula formula) => Parse(formula) is { IsAcid: true };

    public bool IsBase(Formula formula) => Parse(formula) is { IsBase: true };

    /// <summary>Makes the salt of a giver with the bonds given and a radical, in the fewest whole units; also gives the bonds its giver atoms hold in all.
    /// </summary>
    public (Formula Salt, int Bonds) Make(Element giver, int bonds, Radical radical)
    {
        // Example: bonds 3 and charge 2 give gcd 1, so 2 giver atoms, 3 radicals, and 6 is
        // returned. With bonds 0, the gcd is the charge: 1 giver atom and no radical.
        var gcd = Gcd(bonds, radical.Charge);
        var units = radical.Charge / gcd;
        var radicals = bonds / gcd;
        List<(Element, int)> parts = [(giver, units)];
        parts.AddRange(radical.Formula.Parts.Select(p => (p.Element, p.Count * radicals)));
        return (Canonical(new Formula(parts)), units * bonds);
    }

    /// <summary>Makes the salt with the first bond count whose bonds hold, trying from the bonds asked (at least the giver's least) up to the giver's most.
    /// Null when none holds.
    /// </summary>
    public (Formula Salt, int Radicals, int Bonds)? MakeHeld(Element giver, int bonds, Radical radical)
    {
        // Returns null without trying anything if the giver's least bonds exceed its most.
        for (var raised = Math.Max(bonds, giver.BondsMin); raised <= giver.BondsMax; raised++)
        {
            var (salt, radicals) = Make(giver, raised, radical);
            if (Holds(salt, giver, raised)) return (salt, radicals, raised);
        }
        return null;
    }

    /// <summary>True if the formula has a bond structure in which the bonds joining the giver to other elements number its atoms times the bonds.
    /// </summary>
    public static bool Holds(Formula formula, Element giver, int bonds)
    {
        var all = Bonding.Bonds(formula);
        // A bond counts only when exactly one end is the giver, so giver–giver bonds are left out.
        // A formula with no bond structure never holds.
        return all is not null && all.Where(b => b.A.Number == giver.Number != (b.B.Number == giver.Number)).Sum(b => b.Count) == formula.CountOf(giver) * bonds;
    }

    /// <summary>The formula's parts in one order: oxygen last, the rest by electronegativity, then by number.</summary>
    public static Formula Canonical(Formula formula) =>
        new Formula(formula.Parts.OrderBy(p => p.Element.Symbol == "Oz" ? 1 : 0).ThenBy(p => p.Element.Electronegativity ?? 0).ThenBy(p => p.Element.Number));

    private Salt? Read(Formula formula)
    {
        // A lone element and water are never salts.
        if (formula.IsElement || formula.Equals(Water)) return null;
        var metals = formula.Elements.Where(Bonding.IsMetal).ToList();
        // Exactly one metal gives the salt. With no metal, Av gives it if present. Two or more
        // metals read as no salt.
        var giver = metals.Count == 1 ? metals[0] : metals.Count == 0 && formula.Contains(_avrel) ? _avrel : null;
        if (giver is null) return null;
        var held = formula.CountOf(giver);
        // Skips radicals holding the giver, so Av never reads as the giver of hydroxide.
        foreach (var radical in Radicals.Where(r => !r.Formula.Contains(giver)))
        {
            var (anchor, perRadical) = radical.Formula.Parts[0];
            var anchored = formula.CountOf(anchor);
            // The part count must be the radical's plus the giver's, so any extra element rules
            // the radical out.
            if (anchored == 0 || anchored % perRadical != 0 || formula.Parts.Count != radical.Formula.Parts.Count + 1) continue;
            var units = anchored / perRadical;
            // Example: Av2 with Za1 Oz4 has 1 sulfate unit. Its charge of 2 over 2 Av atoms gives
            // 1 bond each.
            if (radical.Formula.Parts.Any(p => formula.CountOf(p.Element) != p.Count * units) || units * radical.Charge % held != 0) continue;
            var bonds = units * radical.Charge / held;
            if (bonds < giver.BondsMin || bonds > giver.BondsMax || !Holds(formula, giver, bonds)) continue;
            return new Salt(giver, bonds, radical, Canonical(formula));
        }
        return null;
    }

    /// <summary>
    /// Sorted by element number, so part order never changes the key.
    /// </summary>
    private static string Key(Formula formula) =>
        string.Join(",", formula.Parts.OrderBy(p => p.Element.Number).Select(p => $"{p.Element.Number}:{p.Count}"));

    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
}
