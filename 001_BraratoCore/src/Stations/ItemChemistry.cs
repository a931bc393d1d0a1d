using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.Research;

namespace Brarato.Core.Stations;

/// <summary>
/// What working an item does, read off its composition rather than written down: the element table
/// says what is combustible and what melts, the reaction database says what becoming metal leaves
/// behind, and the vein's mineral says the same for a grain of it. Smelting one mineral and smelting
/// its twin cannot come out different, because they are the same composition.
/// </summary>
public sealed class ItemChemistry
{
    /// <summary>The gas that burning and roasting give off, counted among the fumes.</summary>
    public const string ZarnFumes = "ZaOz2";

    /// <summary>The flame a burning item throws when no item says otherwise.</summary>
    public const double DefaultFlameC = 900;

    readonly Formula zarnFumes;
    readonly Dictionary<string, ItemProcess> processes = [];
    readonly Dictionary<string, string> itemsByFormula = new(StringComparer.Ordinal);

    public ItemChemistry(ItemRegistry items, ElementTable elements)
    {
        Items = items;
        Reactions = new Reactions(elements);
        zarnFumes = Reactions.Parse(ZarnFumes);
        // The first item listed for a composition owns it; a later item with the same formula, in
        // any order of elements, is never returned by ItemFor.
        foreach (var item in items.All)
            if (item.Formula is { } formula && !itemsByFormula.ContainsKey(Key(Reactions.Parse(formula))))
                itemsByFormula[Key(Reactions.Parse(formula))] = item.Key;
        // This must come after the formula index is filled, because Work looks up oxides and
        // metals through ItemFor.
        foreach (var item in items.All) processes[item.Key] = Work(item);
    }

    public ItemRegistry Items { get; }

    public Reactions Reactions { get; }

    /// <summary>What a wet solid is and what water does to one; lives with the items.</summary>
    public WetReactions Wet => Items.Wet;

    /// <summary>
    /// An item missing from the cache is worked out on first use and kept under its type key, so
    /// later calls reuse it.
    /// </summary>
    public ItemProcess this[string item] =>
        processes.TryGetValue(ItemRegistry.TypeKey(item), out var process) ? process : processes[ItemRegistry.TypeKey(item)] = Work(Items[item]);

    /// <summary>The item a formula is - the same ore, whatever order the formula was written in.</summary>
    public string ItemFor(Formula formula) => itemsByFormula.GetValueOrDefault(Key(formula));

    /// <summary>
    /// What burning a stack of a fuel made up of hydrocarbon chains gives off, per kilogram - the sum
    /// over its shares, so the exchange between chain lengths is the stoichiometry and not a number
    /// typed beside the item.
    /// </summary>
    public double ChainHeatingMjPerKg(IEnumerable<(int length, double share)> shares) =>
        shares.Sum(s => s.share * Reactions.HeatingValueMjPerKg(Chain(s.length)));

    /// <summary>The chain that many carbons make: n of them and 2n+2 hydrogens.</summary>
    public Formula Chain(int length) => new([(Reactions.Elements.BySymbol("Dv"), length), (Reactions.Elements.BySymbol("Av"), 2 * length + 2)]);

    /// <summary>
    /// Whether a stack fed to a furnace has anything the equations will burn: a declared fuel does,
    /// and so does an item whose formula burns by the equations.
    /// </summary>
    public static bool BurnsInAFurnace(ItemRegistry items, string item) =>
        items.Contains(item) && items[item] is var type &&
        (type.Kind == ItemKind.Fuel || type.Formula is { } formula && Substances.IsFormula(formula, items.Elements) && Burns(type, Formula.Parse(formula, items.Elements), new Reactions(items.Elements)));

    /// <summary>Whether a stack of this item, of this formula, burns: a fuel, or a non-metal element that combusts.</summary>
    static bool Burns(ItemType item, Formula formula, Reactions reactions) =>
        item.Kind == ItemKind.Fuel || (formula.IsElement && !Bonding.IsMetal(formula.Parts[0].element) && reactions.Combustion(formula) != null);

    /// <summary>What one item can be put to in this world, and what is left afterwards.</summary>
    ItemProcess Work(ItemType item)
    {
        double? transformAt = null;
        var needsAir = false;
        double carbonPerKg = 0, reducerPerKg = 0;
        double transformMj = 0;
        var pyrolysisMj = 0.0;
        var usesFuel = false;
        double dravonPerKg = 0;
        var yields = new List<(string item, double share)>();
        double heatingMjPerKg = 0;
        var fumes = new List<(string gas, double share)>();
        var liberates = 0.0;

        if (item.Chains is { } chain)
            // A kilogram of a chain fuel is one mix of short chains and long ones, which is why the
            // data lists shares and not items.
            heatingMjPerKg = ChainHeatingMjPerKg(chain.Shares());
        else if (item.Formula is { } byFormula)
        {
            var formula = Reactions.Parse(byFormula);
            // Heat scales with purity: at purity 0.8, a formula worth 40 MJ/kg gives 32 MJ/kg.
            heatingMjPerKg = Burns(item, formula, Reactions) ? Reactions.HeatingValueMjPerKg(formula) * item.Purity : 0;
            if (heatingMjPerKg > 0 && Reactions.Combustion(formula) is { } combustion)
                AddFumes(fumes, combustion, formula.MolarMass, item.Purity);
            // An element that does not burn, is no mix and no counted unit boils off when hot enough.
            if (heatingMjPerKg <= 0 && formula.IsElement && Items.MixOf(item.Key) == null && item.UnitKg <= 0 && formula.Parts[0].element.BoilC is { } boil && boil < 1950)
            {
                transformAt = boil;
                fumes.Add((formula.ToString(), item.Purity));
                // What is not the element stays behind when the pure part boils away.
                liberates = 1 - item.Purity;
            }
            // A stack of dravon itself: moles of it per kilogram of the item.
            if (formula.IsElement && formula.Parts[0].element.Symbol == "Dv")
                dravonPerKg = item.Purity * 1000 / formula.MolarMass;
            // Cracking leaves dravon behind, and takes the reaction's heat.
            if (Reactions.Pyrolysis(formula) is { } cracking)
            {
                usesFuel = true;
                var dravon = cracking.Products.Where(t => t.Formula.IsElement && t.Formula.Parts[0].element.Symbol == "Dv").Sum(t => t.Moles);
                carbonPerKg = item.Purity * dravon * 12.2 / formula.MolarMass;
                pyrolysisMj = item.Purity * cracking.EnthalpyKj / formula.MolarMass;
            }
            // Fuels never calcine, and the step is skipped when its first product matches no item,
            // so no yield points at nothing.
            if (item.Kind != ItemKind.Fuel && Reactions.Calcination(formula) is { } calcination &&
                ItemFor(calcination.Products[0].Formula) is { } oxide)
            {
                // This comes after the boiling check, so when both apply, the calcination
                // threshold and remainder win.
                transformAt = calcination.ThresholdC(600);
                // This is a mass share. A 100 g/mol mineral giving 1 mol of a 56 g/mol oxide at
                // purity 1 yields 0.56 kg per kg.
                yields.Add((oxide, item.Purity * calcination.Products[0].Moles * calcination.Products[0].Formula.MolarMass / formula.MolarMass));
                transformMj = item.Purity * calcination.EnthalpyKj / formula.MolarMass;
                liberates = 1 - item.Purity;
            }
        }
        // An ore's chemistry is what the vein's mineral says it is.
        else if (item.Kind == ItemKind.Ore && item.Mineral is { } mineral)
            WorkOre(Reactions.Parse(mineral), ref transformAt, ref needsAir, ref reducerPerKg, ref transformMj, yields, fumes);

        if (item.Heated is { } into)
        {
            // Changed by the heat itself, whatever the mineral's own chemistry had to say about it.
            transformAt = into.AtC;
            // This replaces every yield worked out above, but the fumes found above are kept.
            yields = [(into.Into, into.Share)];
            transformMj = into.MjPerKg;
            liberates = 0;
        }

        // A flame temperature is only given to something that heats. It falls back to
        // DefaultFlameC when the item names none.
        return new ItemProcess(item.Key, heatingMjPerKg, usesFuel, carbonPerKg, pyrolysisMj, transformAt, needsAir, reducerPerKg, transformMj,
            yields, liberates, dravonPerKg, fumes, heatingMjPerKg > 0 ? item.FlameC ?? DefaultFlameC : 0);
    }

    /// <summary>Adds the share of fume gas the reaction gives off, per kilogram of the item at its share.</summary>
    void AddFumes(List<(string gas, double share)> fumes, Reaction reaction, double molarMass, double share)
    {
        // This is kilograms of fume gas per kilogram of item: 2 mol at 30 g/mol from a 100 g/mol
        // item at share 1 gives 0.6.
        var oxide = reaction.Products.Where(t => t.Formula.Equals(zarnFumes)).Sum(t => t.Moles * t.Formula.MolarMass) * share / molarMass;
        if (oxide > 0) fumes.Add((ZarnFumes, oxide));
    }

    /// <summary>Works a mineral out by its own reactions: a native metal by its melt, a compound by roasting or calcining and then smelting.</summary>
    void WorkOre(Formula mineral, ref double? transformAt, ref bool needsAir, ref double dravonPerKg, ref double transformMj,
        List<(string item, double share)> yields, List<(string gas, double share)> fumes)
    {
        // A native metal that matches an item just melts into itself whole, with no air, heat of
        // reaction or fumes.
        if (mineral.IsElement && mineral.Parts[0].element is { MeltC: { } melt } element && Bonding.IsMetal(element) && ItemFor(mineral) is { } itself)
        {
            transformAt = melt;
            yields.Add((itself, 1));
            return;
        }

        var leaves = new List<Term>();
        double enthalpyKj = 0;
        // Each step's threshold can only raise this 400 °C floor. A step with no threshold makes
        // it infinite.
        var meltingAt = 400.0;

        if (Reactions.Roasting(mineral) is { } roasting)
        {
            // A sulfide is worked in oxygen: passing air over it is what its item says it needs.
            needsAir = true;
            enthalpyKj += roasting.EnthalpyKj;
            meltingAt = Math.Max(meltingAt, roasting.ThresholdC(500) ?? double.PositiveInfinity);
            // Only products holding a metal go on to be smelted. The rest leave as fumes or not at
            // all.
            leaves.AddRange(roasting.Products.Where(t => t.Formula.Elements.Any(Bonding.IsMetal)));
            AddFumes(fumes, roasting, mineral.MolarMass, 1);
        }
        else if (Reactions.Calcination(mineral) is { } calcination)
        {
            enthalpyKj += calcination.EnthalpyKj;
            meltingAt = Math.Max(meltingAt, calcination.ThresholdC(300) ?? double.PositiveInfinity);
            leaves.Add(calcination.Products[0]);
        }
        else
            leaves.Add(new Term(1, mineral));

        // Which item each metal becomes, and the kilojoules its route takes. Each metal's split is
        // the split of atoms, which is the split of the masses it takes.
        double molten = 0;
        var outputs = new List<(Formula metal, double share)>();
        foreach (var (moles, formula) in leaves)
        {
            if (Reactions.Smelting(formula) is not { } extraction)
            {
                // One leftover that cannot be smelted abandons the whole route, dropping the fumes
                // gathered so far.
                fumes.Clear();
                return;
            }

            // Each leftover's smelting heat and reactants count as many times as the moles of it
            // the mineral leaves.
            enthalpyKj += moles * extraction.EnthalpyKj;
            molten += moles * extraction.Reactants.Where(t => t.Formula.IsElement).Sum(t => t.Moles);
            meltingAt = Math.Max(meltingAt, extraction.ThresholdC(400) ?? double.PositiveInfinity);
            outputs.AddRange(extraction.Products
                .Where(t => t.Formula.IsElement && Bonding.IsMetal(t.Formula.Parts[0].element))
                .Select(t => (t.Formula, moles * t.Moles * t.Formula.MolarMass / mineral.MolarMass)));
        }

        var released = false;
        var retained = false;
        foreach (var (metal, share) in outputs)
            if (metal.Parts[0].element.BoilC is { } boil && boil <= meltingAt)
            {
                // Vaporised rather than melted, so it leaves with the gases instead of filling anything.
                fumes.Add((metal.ToString(), share));
                // A metal that boils off still counts as a route when it matches an item, so an
                // all-vapour result is not dropped.
                retained |= ItemFor(metal) != null;
            }
            else if (ItemFor(metal) is { } produced)
                yields.Add((produced, share));
            else
                released = true;

        // No route at all: the mineral is left as it is.
        if (released || (yields.Count == 0 && !retained))
        {
            yields.Clear();
            fumes.Clear();
            return;
        }

        // When any step lacked a threshold, no temperature, reducer or heat is set, though the
        // yields stay.
        if (double.IsFinite(meltingAt))
        {
            transformAt = meltingAt;
            // These are moles of the smelting's elemental reactants per kilogram of mineral.
            dravonPerKg = molten * 1000 / mineral.MolarMass;
            transformMj = enthalpyKj / mineral.MolarMass;
        }
    }

    /// <summary>
    /// Parts are sorted by element number, so two written orders give one key: numbers 8×1 and 1×2
    /// both give "1:2,8:1".
    /// </summary>
    static string Key(Formula formula) => string.Join(",", formula.Parts.OrderBy(p => p.element.Number).Select(p => $"{p.element.Number}:{p.count}"));
}
