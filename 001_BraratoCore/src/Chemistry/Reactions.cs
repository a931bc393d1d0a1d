namespace Brarato.Core.Chemistry;

using System.Globalization;
using Brarato.Core.Elements;

// Reaction maths over an ElementTable and Thermo. Each method builds a
// balanced reaction for the given formulas, or returns null where none applies.
public sealed class Reactions
{
    // Read-only view of the element table.
    public ElementTable Elements { get; private set; }

    private readonly Element _dravon, _avrel, _ozan, _zarn, _nessar;

    public Reactions(ElementTable elements)
    {
        Elements = elements;
        // Each element is looked up once here and compared by reference in every method below.
        _dravon = Elements.BySymbol("Dv");
        _avrel = Elements.BySymbol("Av");
        _ozan = Elements.BySymbol("Oz");
        _zarn = Elements.BySymbol("Za");
        _nessar = Elements.BySymbol("Ns");
    }

    public Formula Parse(string text) =>
        Formula.Parse(text, Elements);

    private Formula DravonOxide =>
        new([(_dravon, 1), (_ozan, 2)]);

    private Formula Water =>
        new([(_avrel, 2), (_ozan, 1)]);

    private Formula ZarnOxide =>
        new([(_zarn, 1), (_ozan, 2)]);

    private Formula OxygenGas => Formula.Of(_ozan, 2);

    // Burning a metal takes it to its highest oxide.
    public Reaction? Combustion(Formula fuel)
    {
        var products = new List<Term>();
        // Oxygen is counted in atoms. It starts at minus the fuel's own oxygen, so that oxygen
        // lowers what must be supplied.
        var oxygen = -(double)fuel.CountOf(_ozan);

        foreach (var (element, count) in fuel.Parts)
        {
            if (element == _ozan)
            {
                // The fuel's oxygen atoms are already counted in the starting value.
                continue;
            }
            else if (element == _dravon)
            {
                products.Add(new Term(count, DravonOxide));
                oxygen += 2 * count;
            }
            else if (element == _avrel)
            {
                products.Add(new Term(count / 2.0, Water));
                oxygen += count / 2.0;
            }
            else if (element == _zarn)
            {
                products.Add(new Term(count, ZarnOxide));
                oxygen += 2 * count;
            }
            else if (element == _nessar)
            {
                // Nessar takes no oxygen. Half a mole of its standard form per atom only balances
                // when that form holds two atoms.
                products.Add(new Term(count / 2.0, Thermo.StandardForm(_nessar)));
            }
            else if (Bonding.IsMetal(element) &&
                HighestOxide(element) is { } oxide)
            {
                var metalAtoms = oxide.CountOf(element);
                products.Add(new Term((double)count / metalAtoms, oxide));
                // For example, 3 metal atoms burning to M2 Oz3 give 1.5 oxide and need 4.5 oxygen
                // atoms.
                oxygen += ((double)count / metalAtoms) * oxide.CountOf(_ozan);
            }
            else
            {
                return null;
            }
        }

        // A fuel carrying enough oxygen of its own would need no, or negative, oxygen gas.
        if (oxygen <= 1e-9)
        {
            return null;
        }

        var reaction = new Reaction(
            "combustion",
            [new Term(1, fuel), new Term(oxygen / 2, OxygenGas)],
            products);
        // Only exothermic, balanced burns count, and HeatingValueMjPerKg relies on this.
        return reaction.IsBalanced && reaction.EnthalpyKj < 0 ? reaction : null;
    }

    // A chain cracks into water and dravon oxide as far as its oxygen goes; the
    // rest leaves as elements, and some dravon must remain.
    public Reaction? Pyrolysis(Formula organic)
    {
        if (!Bonding.IsChain(organic))
        {
            return null;
        }

        // Despite the names, hydrogen counts dravon and water counts avrel.
        double hydrogen = organic.CountOf(_dravon);
        double water = organic.CountOf(_avrel);
        double oxygen = organic.CountOf(_ozan);
        var products = new List<Term>();

        // Oxygen goes first into water, then into dravon oxide. Oxygen left over fails the balance
        // check.
        var waterMade = Math.Min(oxygen, water / 2);
        Add(products, waterMade, Water);
        oxygen -= waterMade;
        water -= 2 * waterMade;

        var oxideMade = Math.Min(oxygen / 2, hydrogen);
        Add(products, oxideMade, DravonOxide);
        hydrogen -= oxideMade;

        // Leftover avrel leaves as half as many moles of its standard form. For example, Dv2 Av4
        // Oz3 gives 2 water, 0.5 Dv Oz2 and 1.5 Dv.
        Add(products, water / 2, Thermo.StandardForm(_avrel));
        Add(products, hydrogen, Formula.Of(_dravon, 1));

        var reaction = new Reaction("pyrolysis", [new Term(1, organic)], products);
        return reaction.IsBalanced && hydrogen > 0 ? reaction : null;
    }

    // Metal oxides reduce with dravon to the metals and dravon oxide; minerals
    // carrying avrel or dravon are calcined first.
    public Reaction? Smelting(Formula mineral)
    {
        if (mineral.Contains(_avrel) || mineral.Contains(_dravon))
        {
            // A calcined oxide holds only metals and ozan, so this recursion stops after one step.
            return CalcinedOxide(mineral) is { } oxide ? Smelting(oxide) : null;
        }

        var metals = mineral.Parts.Where(p => Bonding.IsMetal(p.Element)).
            ToList();
        // Only metals and ozan may be present.
        if (metals.Count == 0 || !mineral.Contains(_ozan) ||
            mineral.Parts.Count != metals.Count + 1)
        {
            return null;
        }

        double oxygen = mineral.CountOf(_ozan);

        var products = metals
            .Select(m => new Term(m.Count, Formula.Of(m.Element, 1)))
            .ToList();
        // Each dravon atom carries off two oxygen atoms. For example, M2 Oz3 takes 1.5 Dv and
        // gives 2 M and 1.5 Dv Oz2.
        products.Add(new Term(oxygen / 2, DravonOxide));

        var reaction = new Reaction(
            "smelting",
            [new Term(1, mineral), new Term(oxygen / 2, Formula.Of(_dravon, 1))],
            products);
        return reaction.IsBalanced ? reaction : null;
    }

    // The temperature from which a mineral can be smelted: the smelting
    // threshold, or calcination's if that is higher. Null when smelting has none.
    public double? SmeltingThresholdC(Formula mineral)
    {
        var smelting = Smelting(mineral)?.ThresholdC(400, 5000);
        if (smelting is null)
        {
            return null;
        }

        // An oxide with no avrel or dravon has no calcination, so its smelting threshold stands
        // alone.
        var calcination = Calcination(mineral)?.ThresholdC(400, 5000);
        return calcination is { } threshold
            ? Math.Max(threshold, smelting.Value)
            : smelting.Value;
    }

    // A metal mineral carrying zarn roasts in oxygen to zarn oxide and each
    // metal's highest oxide.
    public Reaction? Roasting(Formula mineral)
    {
        var metals = mineral.Parts.Where(p => Bonding.IsMetal(p.Element)).ToList();
        if (metals.Count == 0 || !mineral.Contains(_zarn)
            || mineral.Elements.Any(e => !Bonding.IsMetal(e) && e != _zarn))
        {
            return null;
        }

        var products = new List<Term> { new(mineral.CountOf(_zarn), ZarnOxide) };
        // Each zarn atom takes two oxygen atoms into zarn oxide.
        var oxygen = 2.0 * mineral.CountOf(_zarn);
        foreach (var (element, count) in metals)
        {
            // One metal with no known oxide makes the whole roast fail.
            if (HighestOxide(element) is not { } oxide)
            {
                return null;
            }

            var moles = (double)count / oxide.CountOf(element);
            products.Add(new Term(moles, oxide));
            oxygen += moles * oxide.CountOf(_ozan);
        }

        var reaction = new Reaction(
            "roasting", [new Term(1, mineral), new Term(oxygen / 2, OxygenGas)], products);
        return reaction.IsBalanced ? reaction : null;
    }

    // A metal mineral carrying avrel or dravon gives them off as water and
    // dravon oxide, leaving the metal oxide.
    public Reaction? Calcination(Formula mineral)
    {
        var metals = mineral.Parts.Where(p => Bonding.IsMetal(p.Element)).ToList();
        // Hydrogen counts avrel and hydroxide counts dravon.
        var hydrogen = mineral.CountOf(_avrel);
        var hydroxide = mineral.CountOf(_dravon);
        
        if (metals.Count == 0 || hydrogen == 0 && hydroxide == 0
            || mineral.Elements.Any(e => !Bonding.IsMetal(e)
                && e != _ozan && e != _avrel && e != _dravon))
        {
            return null;
        }

        // Left is the oxygen remaining for the metals after water takes one per two avrel and
        // dravon oxide takes two per dravon.
        var left = mineral.CountOf(_ozan) - hydrogen / 2.0 - 2 * hydroxide;
        if (left <= 0)
        {
            return null;
        }

        // Left is a whole or half number, so scale ends at 1 or 2. For example, left 1.5 gives an
        // oxide with doubled metals, Oz3, at 0.5 moles.
        var scale = 1;
        while (Math.Abs((left * scale) - Math.Round(left * scale)) > 1e-9)
        {
            scale *= 2;
        }

        var oxideParts = new List<(Element element, int count)>();
        oxideParts.AddRange(metals.Select(m => (m.Element, m.Count * scale)));
        oxideParts.Add((_ozan, (int)Math.Round(left * scale)));
        var oxide = new Formula(oxideParts);
        // The oxide must stay the first product, because CalcinedOxide reads Products[0].
        var products = new List<Term> { new(1.0 / scale, oxide) };
        Add(products, hydrogen / 2.0, Water);
        Add(products, hydroxide, DravonOxide);

        var reaction = new Reaction("calcination", [new Term(1, mineral)], products);
        // A scaled oxide with no valid bonding is rejected.
        return reaction.IsBalanced && Bonding.Bonds(oxide) is not null ? reaction : null;
    }

    // The metal oxide that calcination leaves, or null.
    public Formula? CalcinedOxide(Formula mineral) =>
        Calcination(mineral)?.Products[0].Formula;

    // A flux of two atoms of one metal with dravon and three oxygen reacts with
    // silica, one Qe over two oxygen, to give the metal silicate and dravon oxide.
    public Reaction? Fusion(Formula flux, Formula silica)
    {
        var silicon = Elements.BySymbol("Qe");
        
        // Silica must be exactly Qe Oz2.
        if (silica.Parts.Count != 2 || silica.CountOf(silicon) != 1
            || silica.CountOf(_ozan) != 2)
        {
            return null;
        }

        var metals = flux.Parts.Where(p => Bonding.IsMetal(p.Element)).ToList();
        if (flux.Parts.Count != 3 || metals.Count != 1 || metals[0].Count != 2
            || flux.CountOf(_dravon) != 1 || flux.CountOf(_ozan) != 3)
        {
            return null;
        }

        var azyl = new Formula(
        [
            (metals[0].Element, 2),
            (silicon, 1),
            (_ozan, 3),
        ]);
        
        // The fixed 1:1 equation balances: oxygen 3 + 2 on the left and 3 + 2 on the right.
        var reaction = new Reaction(
            "fusion", [new Term(1, flux), new Term(1, silica)],
            [new Term(1, azyl), new Term(1, DravonOxide)]);
        return reaction.IsBalanced && Bonding.Bonds(azyl) is not null
            ? reaction : null;
    }

    // Zarn oxide takes up oxygen and water into Av2 Za Oz4.
    public Reaction Absorption()
    {
        return new Reaction(
            "absorption",
            [new Term(1, ZarnOxide), new Term(0.5, OxygenGas), new Term(1, Water)],
            [new Term(1, new Formula([(_avrel, 2), (_zarn, 1), (_ozan, 4)]))]);
    }

    // Heat splits every element in a compound into its standard form.
    public Reaction? Decomposition(Formula compound)
    {
        var products = new List<Term>();
        
        foreach (var (element, count) in compound.Parts)
        {
            var standard = Thermo.StandardForm(element);
            // For example, 2 Oz atoms give 1 mole of a two-atom standard form.
            products.Add(new Term((double)count / standard.AtomCount, standard));
        }

        // Always returns a reaction and never checks its balance.
        return new Reaction("decomposition", [new Term(1, compound)], products);
    }

    // The highest oxide of a metal, or null.
    public Formula? HighestOxide(Element metal)
    {
        // An empty list gives null.
        return Bonding.BinaryCompounds(metal, _ozan).LastOrDefault();
    }

    // Megajoules per kilogram of burning the fuel, negative dH over mass; 0 for
    // anything that will not burn.
    public double HeatingValueMjPerKg(Formula fuel) =>
        Combustion(fuel) is { } reaction
            ? -reaction.EnthalpyKj / fuel.MolarMass
            : 0;

    public static string Describe(Reaction reaction)
    {
        var text = new System.Text.StringBuilder(reaction.ToString());
        // Invariant culture keeps decimal points the same on every locale.
        text.Append(CultureInfo.InvariantCulture, $"  dH {reaction.EnthalpyKj:0} kJ");

        var threshold = reaction.ThresholdC(400, 5000);
        text.Append(threshold is { } c
            ? FormattableString.Invariant($", goes from {c:0} C")
            : ", never goes below 5000 C");
        
        return text.ToString();
    }

    // A negligible amount adds no term.
    private static void Add(List<Term> terms, double moles, Formula formula)
    {
        // This also drops zero and negative amounts left by rounding.
        if (moles > 1e-9)
        {
            terms.Add(new Term(moles, formula));
        }
    }
}
