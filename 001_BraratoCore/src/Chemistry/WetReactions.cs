using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>Reactions in water: salts swapping radicals, metals displacing others from their salts, and oxides slaking.
/// </summary>
public sealed class WetReactions
{
    public const string SwapKind = "swap";
    public const string DisplacementKind = "displacement";
    public const string SlakingKind = "slaking";

    /// <summary>Free energy within this many kilojoules of zero counts as zero.
    /// </summary>
    private const double Tolerance = 1e-6d;

    private readonly Formula _dravonOxide;
    private readonly Formula _carbonicAcid;

    public WetReactions(ElementTable elements)
    {
        Salts = new Salts(elements);
        Solubility = new Solubility(Salts);
        _dravonOxide = new Formula([(elements.BySymbol("Dv"), 1), (elements.BySymbol("Oz"), 2)]);
        // Built by Make, so it is in canonical order like the salts Make gives. Add compares
        // against it.
        _carbonicAcid = Salts.Make(elements.BySymbol("Av"), 1, Salts.Of(RadicalKind.Carbonate)).Salt;
    }

    public Salts Salts { get; }
    public Solubility Solubility { get; }
    public Formula Water => Salts.Water;

    /// <summary>Two salts swapped: each gives its radical to the other, as much as its charges allow. Carbonic acid made by a swap parts into water and
    /// dravon oxide.</summary>
    public Reaction? Swap(Formula a, Formula b)
    {
        var salt = Salts.Parse(a);
        var other = Salts.Parse(b);
        // Two salts with the same giver or the same radical have nothing to swap.
        if (salt is null || other is null || salt.Giver.Number == other.Giver.Number || salt.Radical == other.Radical) return null;
        // a is scaled to 1 mole, and b is scaled to carry the same equivalents.
        double equivalents = salt.Equivalents;
        var products = new List<Term>();
        return AddSalt(products, equivalents, salt.Giver, salt.Bonds, other.Radical)
            && AddSalt(products, equivalents, other.Giver, other.Bonds, salt.Radical)
            ? Checked(new Reaction(SwapKind, [new Term(1d, a), new Term(equivalents / other.Equivalents, b)], products)) : null;
    }

    /// <summary>A metal, at its least bonds, takes the radical of another's salt; the displaced giver comes out in its standard form.
    /// </summary>
    public Reaction? Displacement(Element metal, Formula salt) => Displacement(metal, metal.BondsMin, salt);

    /// <summary>As <see cref="Displacement(Element, Formula)"/>, but the metal gives the bonds asked, raised to what it can hold.</summary>
    public Reaction? Displacement(Element metal, int bonds, Formula salt)
    {
        if (!Bonding.IsMetal(metal) || bonds < metal.BondsMin || bonds > metal.BondsMax) return null;
        var displaced = Salts.Parse(salt);
        if (displaced is null || displaced.Giver.Number == metal.Number) return null;
        // No bond count from the one asked up to the metal's most holds, so there is no reaction.
        if (Salts.MakeHeld(metal, bonds, displaced.Radical) is not ({ } made, var radicals, var held) || made is null) return null;
        var standard = Thermo.StandardForm(displaced.Giver);
        // Example: 2 equivalents and 1 held bond take 2 moles of metal. The giver's atoms are
        // divided by its standard form's atom count to give moles.
        return Checked(new Reaction(DisplacementKind, [new Term(1d, salt), new Term((double)displaced.Equivalents / held, Formula.Of(metal, 1))],
        [
            new Term((double)displaced.Equivalents / radicals, made),
            new Term((double)salt.CountOf(displaced.Giver) / standard.AtomCount, standard),
        ]));
    }

    /// <summary>An oxide of a group 1 or 2 metal taking up water to make its hydroxide: <see cref="SlakingKind"/>.
    /// </summary>
    public Reaction? Slaking(Formula oxide)
    {
        if (Salts.Parse(oxide) is not { Radical.Kind: RadicalKind.Oxide } salt || salt.Giver.MainGroup is not (1 or 2) || !Bonding.IsMetal(salt.Giver)) return null;
        var (made, radicals) = Salts.Make(salt.Giver, salt.Bonds, Salts.Of(RadicalKind.Hydroxide));
        // Half a mole of water for each equivalent of the oxide.
        return Checked(new Reaction(SlakingKind, [new Term(1d, oxide), new Term(salt.Equivalents / 2d, Water)],
        [
            new Term((double)salt.Equivalents / radicals, made),
        ]));
    }

    /// <summary>
    /// Water never counts as a gas, even above boiling, so it adds no gas entropy.
    /// </summary>
    public bool LeavesAsGas(Formula formula, double celsius) => !formula.Equals(Water) && Properties.Of(formula).StateAt(celsius) == MatterState.Gas;

    public bool Harms(Formula gas) => Salts.IsAcid(gas);

    /// <summary>A reaction's free energy at a temperature: its enthalpy less the disorder of what leaves as a gas.</summary>
    public double FreeEnergyKj(Reaction reaction, double celsius) =>
        reaction.EnthalpyKj - Thermo.ToKelvin(celsius) * Thermo.GasEntropyKjPerK
        * reaction.Products.Where(t => LeavesAsGas(t.Formula, celsius)).Sum(t => t.Moles);

    /// <summary>True if a product is water, leaves as a gas or settles out of the mixture.</summary>
    public bool Driven(Reaction reaction, double celsius) => reaction.Products.Any(t =>
        t.Formula.Equals(Water) || LeavesAsGas(t.Formula, celsius) || Solubility.Settles(t.Formula, celsius));

    /// <summary>A reaction goes if its free energy is not above zero and either a product drives it or, for any kind but a swap, the free energy is below zero.</summary>
    public bool Goes(Reaction reaction, double celsius)
    {
        var freeEnergy = FreeEnergyKj(reaction, celsius);
        // A NaN or infinite free energy never goes.
        if (!double.IsFinite(freeEnergy) || freeEnergy > Tolerance) return false;
        // A swap needs a driving product even when its free energy is below zero.
        return (freeEnergy < -Tolerance && reaction.Kind != SwapKind) || Driven(reaction, celsius);
    }

    /// <summary>The reaction with its enthalpy and free energy at 20 C, and whether it goes.</summary>
    public string Describe(Reaction reaction)
    {
        var text = new System.Text.StringBuilder(reaction.ToString());
        // Invariant culture keeps the numbers the same on every machine.
        text.Append(System.Globalization.CultureInfo.InvariantCulture, $"  dH {reaction.EnthalpyKj:0} kJ, dG {FreeEnergyKj(reaction, 20d):0} kJ at 20 C");
        text.Append(Goes(reaction, 20d) ? ", goes" : ", doesn't go");
        return text.ToString();
    }

    /// <summary>Puts the held salt of a giver and a radical in the products, and any giver left over in its standard form; false if no salt holds.
    /// </summary>
    private bool AddSalt(List<Term> products, double equivalents, Element giver, int bonds, Radical radical)
    {
        if (Salts.MakeHeld(giver, bonds, radical) is not ({ } made, var radicals, var held) || made is null) return false;
        Add(products, equivalents / radicals, made);
        // Giver atoms at the bonds asked, less those at the bonds held. Example: 6 equivalents,
        // bonds 2, held 3 leave 3 − 2 = 1 atom over. The threshold keeps rounding noise out.
        var remainder = equivalents / bonds - equivalents / held;
        if (remainder > 1e-12d)
        {
            var standard = Thermo.StandardForm(giver);
            products.Add(new Term(remainder / standard.AtomCount, standard));
        }
        return true;
    }

    /// <summary>Adds a product; carbonic acid parts into water and dravon oxide.
    /// </summary>
    private void Add(List<Term> products, double moles, Formula formula)
    {
        if (formula.Equals(_carbonicAcid))
        {
            // One mole of water and one of dravon oxide for each mole of carbonic acid.
            products.Add(new Term(moles, Water));
            products.Add(new Term(moles, _dravonOxide));
            return;
        }
        products.Add(new Term(moles, formula));
    }

    /// <summary>
    /// Unbalanced reactions and those with a non-finite enthalpy come back null.
    /// </summary>
    private static Reaction? Checked(Reaction reaction) => reaction.IsBalanced && double.IsFinite(reaction.EnthalpyKj) ? reaction : null;
}
