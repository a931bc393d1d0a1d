using Brarato.Core.Elements;
using static System.FormattableString;

namespace Brarato.Core.Chemistry;

/// <summary>
/// Every compound the rules make from a pair of elements, and every reaction the tech tree keys on,
/// run through checks of what the rules say about them. Nothing here is expected to fail.
/// </summary>
public static class ChemistryCheck
{
    /// <summary>The hottest a flame gets; what needs more than this needs electricity.</summary>
    public const double FlameLimitC = 1950;

    /// <summary>What a wood fire reaches.</summary>
    public const double WoodFireC = 750;

    /// <summary>What a charcoal fire reaches.</summary>
    public const double CharcoalFireC = 1300;

    /// <summary>Natural minerals, by the name they are given in the tech tree, written as formulas.</summary>
    public static readonly string[] NaturalMinerals =
    [
        "Hd2Oz3", "Hd3Oz4", "HdZa2", "HdOz2Av", "RdHdZa2", "RdDvOz3", "Rd2Oz", "Lk2Oz3", "Kl2Za3", "HdOt2Oz4", "OtZa",
        "LtZa", "BnZaOz4", "OmTdOz4", "QeOz2", "GlQeOz3", "OmDvOz3", "MwHn", "VsHn", "KmHn", "MwCt", "Mw2DvOz3",
        "OmZaOz4", "VsNsOz3", "OmVk2", "Gl2QeOz4", "OrOz2", "HdCvOz3", "CvOz2", "Av2Oz"
    ];

    /// <summary>
    /// Fuels by name, with their formulas. Wood and charcoal are the benchmarks; the Ooze chains show how
    /// far above charcoal longer chains go.
    /// </summary>
    public static readonly (string Name, string Formula)[] Fuels =
    [
        ("wood", "Dv6Av10Oz5"),
        ("charcoal", "Dv"),
        ("swamp gas", "DvAv4"),
        ("Ooze chain of 5", "Dv5Av12"),
        ("Ooze chain of 8", "Dv8Av18"),
        ("Ooze chain of 12", "Dv12Av26"),
        ("Ooze chain of 20", "Dv20Av42"),
        ("Ooze chain of 40", "Dv40Av82")
    ];

    /// <summary>Acids by the name given to them in the tech tree.</summary>
    public static readonly string[] Acids = ["Av2ZaOz4", "AvHn", "AvNsOz3", "AvVk", "Av3PeOz4"];

    /// <summary>Metals the wet checks push into each other's salts.</summary>
    private static readonly string[] VesselMetals = ["Hd", "Rd", "Lk", "Ot", "Kl", "Im", "St"];

    /// <summary>
    /// Runs the checks, walking every pair of elements once.
    /// </summary>
    public static CheckReport Run(ElementTable elements)
    {
        var reactions = new Reactions(elements);
        var problems = new List<string>();
        var compounds = new List<CheckedCompound>();
        var pairs = 0;

        foreach (var earlier in elements.All)
        {
            foreach (var later in elements.All.Where(e => e.Number > earlier.Number))
            {
                pairs++;
                foreach (var formula in Bonding.BinaryCompounds(earlier, later))
                {
                    var properties = Properties.Of(formula);
                    compounds.Add(new CheckedCompound(earlier, later, properties));
                    CheckCompound(properties, problems);
                }
            }
        }

        var key = new List<string>();
        CheckFuels(reactions, key, problems);
        CheckMinerals(reactions, key, problems);
        CheckSmeltingOrder(elements, reactions, key, problems);
        CheckEnergyConservation(compounds, reactions, problems);
        CheckNobleMetals(elements, problems);
        CheckWetChemistry(elements, key, problems);
        CheckFumes(elements, reactions, key, problems);

        return new CheckReport(compounds, key, problems, pairs);
    }

    /// <summary>
    /// The wet-chemistry branch: every acid against the stock salts, every vessel metal against every
    /// other's sulfate, the pairs the tech tree keys on, and the solubilities it depends on.
    /// </summary>
    private static void CheckWetChemistry(ElementTable elements, List<string> key, List<string> problems)
    {
        var wet = new WetReactions(elements);
        Formula F(string text) => Formula.Parse(text, elements);

        string[] reagents = ["RdZaOz4", "HdZaOz4", "Mw2ZaOz4", "MwAvOz", "OmAv2Oz2", "OmOz", "RdOz", "Hd2Oz3", "VsHn"];
        var stock = NaturalMinerals.Concat(reagents)
            .Select(F)
            .Distinct()
            .Where(f =>
            {
                var salt = wet.Salts.Parse(f);
                return salt != null && !salt.IsAcid;
            })
            .ToList();

        foreach (var acid in Acids.Select(F))
        {
            var salt = wet.Salts.Parse(acid);
            if (salt == null || !salt.IsAcid)
            {
                problems.Add($"{acid} should be an acid, but the rules don't read it as one.");
                continue;
            }

            foreach (var other in stock.Where(s => wet.Salts.Parse(s).Radical != salt.Radical))
            {
                if (wet.Swap(acid, other) == null)
                {
                    // What the two would make does not hold together, so the rules stop there rather than
                    // promising a mix that had nowhere to come from.
                    problems.Add($"{acid} with {other}: what it would make doesn't hold together.");
                }
            }
        }

        // The vessel half: each metal pushing another out of its sulfate and back, per mole, so the round
        // trip can be held exactly.
        var sulfate = wet.Salts.Of(RadicalKind.Sulfate);
        foreach (var metal in VesselMetals.Select(elements.BySymbol))
        {
            foreach (var other in VesselMetals.Select(elements.BySymbol).Where(o => o.Number != metal.Number))
            {
                Formula? own = null, taken = null;
                int ownMoles = 0, takenMoles = 0;
                if (wet.Salts.MakeHeld(metal, metal.BondsMin, sulfate) is (var o, var oMoles, _) && o != null &&
                    wet.Salts.MakeHeld(other, other.BondsMin, sulfate) is (var t, var tMoles, _) && t != null)
                {
                    (own, ownMoles) = (o, oMoles);
                    (taken, takenMoles) = (t, tMoles);
                }

                var forward = own != null && taken != null ? wet.Displacement(metal, taken) : null;
                var back = forward != null ? wet.Displacement(other, own!) : null;
                if (back == null)
                {
                    problems.Add($"{metal.Name} and {other.Name} can't push each other out of their salts: what it would make doesn't hold together.");
                }
                else if (Math.Abs(forward!.EnthalpyKj / takenMoles + back.EnthalpyKj / ownMoles) > 1e-6)
                {
                    problems.Add($"{metal.Name} pushing {other.Name} out of its salt and back doesn't give back what it took.");
                }
            }
        }

        // The pairs the tech tree keys on. Hald pushes Rudane out of its salt but not the other way round,
        // and limestone fizzes in Zarn acid at room temperature.
        var hald = wet.Displacement(elements.BySymbol("Hd"), F("RdZaOz4"));
        var rudane = wet.Displacement(elements.BySymbol("Rd"), F("HdZaOz4"));
        if (hald == null || !wet.Goes(hald, 20) || rudane == null || wet.Goes(rudane, 20))
        {
            problems.Add("Hald should push Rudane out of its salt, and Rudane shouldn't push Hald out of its.");
        }

        var limestone = wet.Swap(F("Av2ZaOz4"), F("OmDvOz3"));
        if (limestone == null || !wet.Goes(limestone, 20) || !limestone.Products.Any(t => wet.LeavesAsGas(t.Formula, 20)))
        {
            problems.Add("Limestone should fizz in Zarn acid at 20 C.");
        }

        // What will not dissolve is part of the chemistry: a salt that came out of solution as soon as it
        // was made would read as ruined mixes everywhere else this branch runs.
        foreach (var salt in new[] { "QeOz2", "OmZaOz4" })
        {
            if (wet.Solubility.Dissolves(F(salt)))
            {
                problems.Add(Invariant($"{salt} dissolves {wet.Solubility.LimitKgPerKg(F(salt), 20):0.###} kg in a kilogram of water, but it shouldn't."));
            }
        }

        // Rock salt dissolves 0.36 kg in a kilogram of water at room temperature.
        var rock = wet.Solubility.LimitKgPerKg(F("MwHn"), 20);
        if (Math.Abs(rock - 0.36) > 1e-9)
        {
            problems.Add(Invariant($"Rock salt should dissolve 0.36 kg in a kilogram of water at 20 C, not {rock:0.###}."));
        }

        // What the branch makes of the mixes the tech tree names.
        foreach (var (name, reaction) in new (string Name, Reaction? Reaction)[]
        {
            ("Green crust in Zarn acid", wet.Swap(F("Av2ZaOz4"), F("RdDvOz3"))),
            ("Limestone in Zarn acid", limestone),
            ("Red Hald ore in Zarn acid", wet.Swap(F("Av2ZaOz4"), F("Hd2Oz3"))),
            ("Red Rudane ore in Zarn acid", wet.Swap(F("Av2ZaOz4"), F("Rd2Oz"))),
            ("Hald in Rudane's salt", hald),
            ("Rudane in Hald's salt", rudane),
            ("Hald in Zarn acid", wet.Displacement(elements.BySymbol("Hd"), F("Av2ZaOz4"))),
            ("Lime in water", wet.Slaking(F("OmOz"))),
            ("Soda with slaked lime", wet.Swap(F("Mw2DvOz3"), F("OmAv2Oz2"))),
            ("Lye with Zarn acid", wet.Swap(F("Av2ZaOz4"), F("MwAvOz"))),
            ("Lye with Hessin acid", wet.Swap(F("AvHn"), F("MwAvOz"))),
            ("Rock salt in Zarn acid", wet.Swap(F("Av2ZaOz4"), F("MwHn"))),
            ("Purple cubes in Zarn acid", wet.Swap(F("Av2ZaOz4"), F("OmVk2")))
        })
        {
            key.Add(reaction == null ? $"{name}: no reaction" : $"{name}: {wet.Describe(reaction)}");
        }
    }

    private static void CheckCompound(CompoundProperties p, List<string> problems)
    {
        var formula = p.Formula.ToString();
        if (p.FormationKj == null)
        {
            problems.Add($"{formula}: the bonding rules made a formula whose bonds don't balance.");
            return;
        }
        if (p.RawHardness is > 10 or < 0)
        {
            problems.Add(Invariant($"{formula}: hardness {p.RawHardness:0.0} is outside the 1-10 scale."));
        }
        if (p.MeltC is > 4000 or < -273 || p.BoilC < p.MeltC)
        {
            problems.Add(Invariant($"{formula}: melting point {p.MeltC:0} C / boiling point {p.BoilC:0} C make no sense."));
        }
        var energyPerKg = -p.FormationKj.Value / p.Formula.MolarMass;
        if (energyPerKg > 25)
        {
            problems.Add(Invariant($"{formula}: forming it releases {energyPerKg:0} MJ/kg, more than any real reaction."));
        }
    }

    private static void CheckFuels(Reactions reactions, List<string> key, List<string> problems)
    {
        foreach (var (name, text) in Fuels)
        {
            var fuel = reactions.Parse(text);
            var value = reactions.HeatingValueMjPerKg(fuel);
            key.Add(Invariant($"Burning {name} ({fuel}): {value:0.0} MJ/kg"));
            if (value is < 5 or > 60)
            {
                problems.Add(Invariant($"{name}: a heating value of {value:0.0} MJ/kg is outside the believable range of 5-60."));
            }
        }

        // Charcoal's fumes and water are already burnt; the rules must not be able to burn them again.
        foreach (var text in new[] { "DvOz2", "Av2Oz" })
        {
            if (reactions.Combustion(reactions.Parse(text)) != null)
            {
                problems.Add($"{text} is already burnt, but the rules say it burns again.");
            }
        }

        var charcoal = reactions.Pyrolysis(reactions.Parse("Dv6Av10Oz5"));
        if (charcoal is { } r)
        {
            var carbon = r.Products.Where(t => t.Formula.ToString() == "Dv").Sum(t => t.Moles * t.Formula.MolarMass);
            key.Add(Invariant($"Charring wood without air: {r}, {carbon / r.Reactants[0].Formula.MolarMass * 100:0}% charcoal by weight, dH {r.EnthalpyKj:0} kJ"));
        }
        else
        {
            problems.Add("Wood can't be charred into charcoal.");
        }
    }

    private static void CheckMinerals(Reactions reactions, List<string> key, List<string> problems)
    {
        foreach (var text in NaturalMinerals)
        {
            var mineral = reactions.Parse(text);
            var formation = Thermo.FormationKj(mineral);
            if (formation == null)
            {
                problems.Add($"Natural mineral {text}: its bonds don't balance under the rules.");
                continue;
            }
            // Every mineral the tech tree names is found in nature, so every one of them has to hold together.
            if (formation >= 0)
            {
                problems.Add(Invariant($"Natural mineral {text} is found in nature, but the rules say it doesn't hold together ({formation:0} kJ/mol)."));
                continue;
            }
            // A natural mineral must not fall apart by itself at everyday heat.
            if (reactions.Decomposition(mineral).ThresholdC(-273, 5000) is { } splitsAt and < 200)
            {
                problems.Add(Invariant($"Natural mineral {text} would fall apart at {splitsAt:0} C."));
            }

            foreach (var react in new[] { reactions.Calcination(mineral), reactions.Smelting(mineral), reactions.Roasting(mineral) })
            {
                if (react != null)
                {
                    key.Add($"{char.ToUpperInvariant(react.Kind[0])}{react.Kind[1..]} {text}: {Reactions.Describe(react)}");
                }
            }
        }
    }

    private static void CheckSmeltingOrder(ElementTable elements, Reactions reactions, List<string> key, List<string> problems)
    {
        double? ThresholdFor(string mineral) => reactions.SmeltingThresholdC(reactions.Parse(mineral));

        // Rudane ore has to smelt before Hald ore, and bog ore has to need charcoal rather than wood.
        var rudane = ThresholdFor("Rd2Oz");
        var hald = ThresholdFor("Hd2Oz3");
        var bog = ThresholdFor("HdOz2Av");
        if (rudane == null || hald == null || rudane > hald)
        {
            problems.Add("Rudane ore should smelt at a lower temperature than Hald ore.");
        }
        if (bog == null || bog <= WoodFireC || bog > CharcoalFireC)
        {
            problems.Add(Invariant($"Bog ore should need charcoal, not wood: it smelts from {bog?.ToString("0", System.Globalization.CultureInfo.InvariantCulture) ?? "never"} C."));
        }

        // These oxides must not give up their metal to any flame; they are left for electricity.
        foreach (var symbol in new[] { "Gl", "Om", "Cv" })
        {
            var element = elements.BySymbol(symbol);
            var oxide = reactions.HighestOxide(element);
            if (oxide != null && reactions.Smelting(oxide)?.ThresholdC(400, 5000) is { } fireless and < FlameLimitC)
            {
                problems.Add(Invariant($"{element.Name} oxide smelts with charcoal at {fireless:0} C, but it should need electricity."));
            }
        }

        // Every metal's highest oxide smelted with charcoal, for the key.
        foreach (var element in elements.All.Where(Bonding.IsMetal))
        {
            var oxide = reactions.HighestOxide(element);
            var react = oxide == null ? null : reactions.Smelting(oxide);
            if (react == null)
            {
                continue;
            }
            var threshold = react.ThresholdC(400, 5000);
            key.Add(Invariant($"Smelting {element.Name} oxide {oxide} with charcoal: {(threshold is double c ? $"from {c:0} C" : "not with any fire")}"));
        }
    }

    private static void CheckEnergyConservation(IReadOnlyList<CheckedCompound> compounds, Reactions reactions, List<string> problems)
    {
        // Decomposing a compound and forming it again has to come out even.
        foreach (var c in compounds.Where(c => !Bonding.IsAlloy(c.Properties.Formula)))
        {
            var down = reactions.Decomposition(c.Properties.Formula);
            var up = new Reaction("formation", down.Products, down.Reactants);
            if (!down.IsBalanced || Math.Abs(down.EnthalpyKj + up.EnthalpyKj) > 1e-6)
            {
                problems.Add($"{c.Properties.Formula}: a loop through its elements doesn't conserve energy.");
            }
        }

        // Smelting Hald ore and letting the Hald burn back has to come to what the charcoal used gives off.
        var smelting = reactions.Smelting(reactions.Parse("Hd2Oz3"))!;
        var rusting = reactions.Combustion(reactions.Parse("Hd"))!;
        var charcoal = reactions.Combustion(reactions.Parse("Dv"))!;
        var ironEnergy = smelting.EnthalpyKj + 2 * rusting.EnthalpyKj;
        var charcoalEnergy = smelting.Reactants.First(t => t.Formula.ToString() == "Dv").Moles * charcoal.EnthalpyKj;
        if (Math.Abs(ironEnergy - charcoalEnergy) > 1e-6)
        {
            problems.Add("Smelting Hald and letting it rust back doesn't balance with the energy of the charcoal burnt.");
        }
    }

    private static void CheckFumes(ElementTable elements, Reactions reactions, List<string> key, List<string> problems)
    {
        // Zarn burns to the fumes a flue catches.
        var crust = reactions.Parse("Za");
        var combustion = reactions.Combustion(crust);
        if (combustion != null)
        {
            var fumes = combustion.Products.Single().Formula;
            key.Add(Invariant($"Burning Zarn ({crust}), as in Zarn crust: {reactions.HeatingValueMjPerKg(crust):0.0} MJ/kg, {fumes.MolarMass / crust.MolarMass:0.00} kg of {fumes} fumes a kg"));
        }
        else
        {
            problems.Add("Zarn crust can't burn, so a flue has no Zarn fumes to catch without roasting ore.");
        }

        // Water taking Zarn fumes up as acid must not take heat, or a flue's water would cool as it works.
        var uptake = reactions.Absorption();
        key.Add(Invariant($"Catching Zarn fumes in a flue's water: {uptake}  dH {uptake.EnthalpyKj:0} kJ"));
        if (!uptake.IsBalanced || !(uptake.EnthalpyKj <= 1e-9))
        {
            problems.Add(Invariant($"Zarn fumes taken up by water as acid take heat ({uptake.EnthalpyKj:0} kJ/mol), so a flue's water would cool as it catches them."));
        }

        // Ores whose metal has to boil off as fume at the heat they are roasted and smelted at, so a flue
        // can catch it.
        foreach (var (ore, metal) in new[] { ("LtZa", "Lt"), ("Rd3MvZa4", "Mv") })
        {
            var roast = reactions.Roasting(reactions.Parse(ore));
            var oxidesWithMetals = roast?.Products
                .Where(t => t.Formula.Elements.Any(Bonding.IsMetal))
                .Select(t => reactions.Smelting(t.Formula)?.ThresholdC(400, 5000));
            var flueAt = roast == null ? null
                : oxidesWithMetals!.Prepend(roast.ThresholdC(500, 5000)).Aggregate((double?)0.0, (a, b) => a == null || b == null ? null : Math.Max(a.Value, b.Value));
            var boils = elements.BySymbol(metal).BoilC;
            key.Add(Invariant($"Roasting and smelting {ore}: from {flueAt:0} C, its {elements.BySymbol(metal).Name} boiling off at {boils:0} C"));
            if (flueAt == null || !(boils <= flueAt))
            {
                problems.Add(Invariant($"{elements.BySymbol(metal).Name} boils at {boils:0} C, above the heat {ore} is worked at, so a flue would never catch it."));
            }
        }
    }

    private static void CheckNobleMetals(ElementTable elements, List<string> problems)
    {
        // Bux, Imtin and Sterling have to stay pure: nothing they form with oxygen, Zarn or Hessin may give
        // off much heat.
        foreach (var noble in new[] { "Bx", "Im", "St" })
        {
            foreach (var other in new[] { "Oz", "Za", "Hn" })
            {
                foreach (var f in Bonding.BinaryCompounds(elements.BySymbol(noble), elements.BySymbol(other)))
                {
                    if (Thermo.FormationKj(f) is { } e and < -15)
                    {
                        problems.Add(Invariant($"{elements.BySymbol(noble).Name} should stay pure, but {f} gives off {-e:0} kJ/mol when it forms."));
                    }
                }
            }
        }
    }
}
