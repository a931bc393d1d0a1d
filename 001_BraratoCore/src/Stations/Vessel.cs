using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Chemistry;
using Brarato.Core.Items;
using Brarato.Core.Research;

namespace Brarato.Core.Stations;

/// <summary>
/// One container's wet chemistry: the water it holds, what is dissolved in it, the solids and
/// lumps in it, the temperature it stands at, and what stepping it sets going: reactions,
/// dissolving, seeping, heating and boiling, and crystallising.
/// </summary>
public sealed class Vessel
{
    private readonly ItemChemistry _chemistry;
    private double _boiled;
    /// <summary>
    /// Sorted with ordinal order, so iteration and the candidate key stay stable from run to run.
    /// </summary>
    private readonly SortedDictionary<string, double> _dissolved = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, double> _solids = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, ItemStack> _lumps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Formula> _formulas = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Candidate>> _candidates = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each species to the first item it came from.
    /// </summary>
    private readonly Dictionary<string, string> _sources = new(StringComparer.Ordinal);
    /// <summary>
    /// Change totals, emptied by TakeChanges.
    /// </summary>
    private readonly Dictionary<string, double> _dissolving = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _settled = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _crystallised = new(StringComparer.Ordinal);
    private readonly Dictionary<string, double> _gases = new(StringComparer.Ordinal);
    private readonly List<Reaction> _reacted = [];

    public Vessel(ItemChemistry chemistry, string item, double temperatureC = 20)
    {
        _chemistry = chemistry;
        Item = item;
        var info = chemistry.Items[item].Vessel;
        if (info is null || info.HoldsKg <= 0)
            throw new ArgumentException($"'{item}' holds nothing.", nameof(item));
        Info = info;
        TemperatureC = temperatureC;
    }

    public Vessel(ItemChemistry chemistry, VesselInfo info, double temperatureC = 20)
    {
        _chemistry = chemistry;
        Item = "";
        Info = info;
        TemperatureC = temperatureC;
    }

    /// <summary>The item this vessel is, or empty when it was built from its info alone.</summary>
    public string Item { get; }

    /// <summary>Capacity, fittings and how far it goes.</summary>
    public VesselInfo Info { get; }

    /// <summary>Water, in kilograms.</summary>
    public double WaterKg
    {
        get;
        private set;
    }

    public IReadOnlyDictionary<string, double> Dissolved => _dissolved;
    /// <summary>Keyed by species: "grit" for inert matter, a formula otherwise.</summary>
    public IReadOnlyDictionary<string, double> Solids => _solids;
    /// <summary>Poured in rather than ground in: lumps, kept whole.</summary>
    public IReadOnlyDictionary<string, ItemStack> Lumps => _lumps;

    public double TemperatureC { get; private set; }

    /// <summary>Something stirs it, and the solids react and dissolve faster while it does.</summary>
    public bool Stirred
    {
        get;
        set;
    }

    /// <summary>Water boiled off in the last step.</summary>
    public bool Boiling
    {
        get;
        private set;
    }

    /// <summary>Gas left the liquid in the last step.</summary>
    public bool Fizzing
    {
        get;
        private set;
    }

    public double LiquidKg => WaterKg + _dissolved.Values.Sum();
    public double SolidKg => _solids.Values.Sum() + _lumps.Values.Sum(l => l.MassKg);
    public double ContentsKg => LiquidKg + SolidKg;

    /// <summary>What is dissolved that is an acid.</summary>
    public double AcidKg => _dissolved
        .Where(d => _chemistry.Wet.Salts.IsAcid(FormulaOf(d.Key)))
        .Sum(d => d.Value);

    /// <summary>Hotter than the vessel is rated for.</summary>
    public bool Overheated => TemperatureC > Info.MaxC;

    /// <summary>Metal in it, as a lump or as an element among the solids.</summary>
    public bool HoldsMetal =>
        _lumps.Keys.Any(l => _chemistry.Items[l].Kind == ItemKind.Metal
            || LumpFormula(l) is { IsElement: true } f && Bonding.IsMetal(f.Parts[0].Item1))
        || _solids.Keys.Any(s => s != "grit" && FormulaOf(s) is { IsElement: true } f && Bonding.IsMetal(f.Parts[0].Item1));

    /// <summary>What it would cost to warm everything in it by a kelvin.</summary>
    public double KjPerKelvin =>
        VesselKjPerKelvin + LiquidKjPerKgKelvin * LiquidKg + SolidKjPerKgKelvin * SolidKg;

    /// <summary>What <see cref="TakeLiquid"/> would pour, or <c>null</c> when it would pour nothing.</summary>
    public string? LiquidItem => Liquid() is { } l ? l.Item1 : null;

    /// <summary>
    /// Why adding <paramref name="item"/> to this is impossible, or <c>null</c> when it can go.
    /// </summary>
    public string? Refuses(string item)
    {
        var type = _chemistry.Items.Contains(item) ? _chemistry.Items[item] : null;
        return type is not null && Where(type) is not null ? null
            : "That doesn't go in a vessel.";
    }

    /// <summary>
    /// How much of <paramref name="item"/> can still go in: a liquid counts against the liquid
    /// already held, anything else against the solids.
    /// </summary>
    public double RoomFor(string item) => Refuses(item) is not null ? 0
        : Math.Max(0, Info.HoldsKg
            - (Where(_chemistry.Items[item]) == Into.Liquid ? LiquidKg : SolidKg));

    /// <summary>
    /// Adds something. A liquid joins the water, its solute dissolved; a lump is kept whole;
    /// anything else is split into the species it is made of and grit.
    /// Ignored when <see cref="Refuses"/> says the vessel cannot hold it.
    /// </summary>
    public void Add(string item, ItemStack stack)
    {
        if (Refuses(item) is not null || stack.MassKg <= 0 || !double.IsFinite(stack.MassKg)) return;

        var type = _chemistry.Items[item];
        // Mineral is clamped into 0 … mass, and a non-finite mineral counts as none.
        var mineralKg = double.IsFinite(stack.MineralKg)
            ? Math.Clamp(stack.MineralKg, 0, stack.MassKg) : 0;
        switch (Where(type))
        {
            case Into.Lump:
                var lump = _lumps.GetValueOrDefault(item);
                _lumps[item] = new(lump.MassKg + stack.MassKg, lump.MineralKg + mineralKg);
                // TryAdd keeps the first item a species came from.
                if (LumpFormula(item) is { } lf) _sources.TryAdd(lf.ToString(), item);
                break;
            // This guarded case must stay above the plain liquid case or it would never match.
            case Into.Liquid when type.Solute is { } solute:
                // For a solution the mineral is the solute. For example, 1 kg with 0.2 kg mineral
                // adds 0.8 kg of water and dissolves 0.2 kg.
                WaterKg += stack.MassKg - mineralKg;
                Add(_dissolved, solute, mineralKg);
                _sources.TryAdd(solute, item);
                break;
            case Into.Liquid:
                WaterKg += stack.MassKg;
                break;
            default:
                foreach (var (species, kg) in FineOf(type, stack.MassKg, mineralKg))
                {
                    if (species == "water") WaterKg += kg;
                    else
                    {
                        Add(_solids, species, kg);
                        if (species != "grit") _sources.TryAdd(species, item);
                    }
                }
                break;
        }
    }

    /// <summary>The item a species was formed from, if this vessel knew one — what
    /// its <see cref="VesselLoad.Sources"/> would be.</summary>
    public string? SourceOf(string species) => _sources.GetValueOrDefault(species);

    /// <summary>
    /// Takes a share of the liquid and of the solids, and, when <paramref name="lumps"/> is
    /// set, all of the lumps, together with the current temperature and the items the taken
    /// species came from.
    /// </summary>
    public VesselLoad Take(double liquidShare, double solidShare, bool lumps)
    {
        liquidShare = Share(liquidShare);
        solidShare = Share(solidShare);
        var waterKg = WaterKg * liquidShare;
        WaterKg -= waterKg;
        var dissolved = Part(_dissolved, liquidShare);
        var solids = Part(_solids, solidShare);
        var lumpsTaken = new Dictionary<string, ItemStack>(StringComparer.Ordinal);
        if (lumps)
        {
            foreach (var (item, l) in _lumps)
            {
                lumpsTaken[item] = l;
            }
            _lumps.Clear();
        }
        // Sources stay in the vessel as well. A lump's species travels with it through its item.
        var sources = _sources
            .Where(s => dissolved.ContainsKey(s.Key) || solids.ContainsKey(s.Key)
                || lumpsTaken.ContainsKey(s.Value))
            .ToDictionary(s => s.Key, s => s.Value, StringComparer.Ordinal);
        return new(waterKg, dissolved, solids, lumpsTaken, TemperatureC) { Sources = sources };
    }

    /// <summary>
    /// Adds what <see cref="Take"/> returned; the temperature settles to the heat-weighted
    /// mean of both.
    /// </summary>
    public void Put(VesselLoad load)
    {
        // Tiny or non-finite loads are ignored whole, sources included.
        if (load.Kg <= Epsilon || !double.IsFinite(load.Kg)) return;
        // Read before any mass is added, because KjPerKelvin grows as the load goes in. The
        // vessel's own 0.5 kJ/K keeps the divisor above zero. For example, 10 kJ/K at 20 °C plus a
        // load of 30 kJ/K at 60 °C settles at (200 + 1800) / 40 = 50 °C.
        var before = KjPerKelvin;
        // The load brings no vessel of its own, so only its liquid and solid capacities count.
        var into = LiquidKjPerKgKelvin * load.LiquidKg + SolidKjPerKgKelvin * load.SolidKg;
        if (double.IsFinite(load.TemperatureC))
            TemperatureC = Math.Clamp((TemperatureC * before + load.TemperatureC * into)
                / (before + into), -40, 1950);
        WaterKg += Kg(load.WaterKg);
        foreach (var (d, kg) in load.Dissolved) Add(_dissolved, d, Kg(kg));
        foreach (var (s, kg) in load.Solids) Add(_solids, s, Kg(kg));
        foreach (var (item, l) in load.Lumps)
        {
            var lump = _lumps.GetValueOrDefault(item);
            _lumps[item] = new(lump.MassKg + Kg(l.MassKg), lump.MineralKg + Kg(l.MineralKg));
        }
        foreach (var (species, item) in load.Sources) _sources.TryAdd(species, item);
    }

    /// <summary>
    /// Moves time on by <paramref name="seconds"/> with <paramref name="heatInWatts"/> going in:
    /// reactions run, solids dissolve, liquid seeps away, the heat warms or boils it, and what
    /// the water can no longer hold crystallises.
    /// </summary>
    public void Step(double seconds, double heatInWatts)
    {
        if (seconds <= 0 || !double.IsFinite(seconds)) return;
        Fizzing = false;
        Boiling = false;
        // Stirring stops once the vessel is empty and stays off until something sets it again.
        Stirred &= ContentsKg > 0;
        // Watts times seconds is joules, and /1000 gives kJ. For example, 500 W for 10 s is 5 kJ.
        // A non-finite heat counts as none.
        var heatKj = (double.IsFinite(heatInWatts) ? heatInWatts : 0) * seconds / 1000;
        // Reaction heat joins the outside heat before Heat runs, so what reactions give out can
        // warm or boil the contents in the same step. Crystallise runs last so it sees the water
        // left after seeping and boiling and the final temperature.
        heatKj += React(seconds);
        Dissolve(seconds);
        Seep(seconds);
        Heat(heatKj);
        Crystallise();
    }

    private bool Reacts(Formula formula) =>
        _chemistry.Wet.Salts.Parse(formula) is not null
        || (formula.IsElement && Bonding.IsMetal(formula.Parts[0].Item1))
        || WetItems.OreFor(_chemistry.Items, formula.ToString()) is not null;

    /// <summary>What a lump is made of — the mineral for an ore, the formula of a pure metal,
    /// <c>null</c> for what would not react.</summary>
    private Formula? LumpFormula(string item)
    {
        var type = _chemistry.Items[item];
        var f = type.Kind == ItemKind.Ore ? type.Mineral
            : _chemistry.Items.MixOf(item) is { IsPure: true } ? type.Formula : null;
        if (f is null || !Substances.IsFormula(f, _chemistry.Items.Elements)) return null;
        // The canonical form keeps lump keys the same as the keys of dissolved and settled
        // species.
        var formula = Salts.Canonical(Formula.Parse(f, _chemistry.Items.Elements));
        return Reacts(formula) ? formula : null;
    }

    /// <summary>
    /// How much of a lump can react: an ore's mineral, or the whole of a metal.
    /// </summary>
    private double ReactiveKg(string item, ItemStack lump) =>
        _chemistry.Items[item].Kind == ItemKind.Ore ? lump.MineralKg : lump.MassKg;

    /// <summary>What the liquid is, as an item — or <c>null</c> when there is none, or when it
    /// cannot be poured as one item. Solutes below <see cref="TraceShare"/> of the liquid are
    /// ignored: with none left it is water, with one it is that solute's solution if the
    /// catalogue has one, and with more it is nothing a single item names.</summary>
    private (string, ItemStack)? Liquid()
    {
        var liquid = LiquidKg;
        if (liquid <= Epsilon) return null;
        // The threshold scales with the liquid: 10 kg of liquid ignores solutes under 0.05 kg.
        var dissolved = _dissolved.Where(d => d.Value >= TraceShare * liquid).ToList();
        return dissolved.Count switch
        {
            0 => ("water", new(WaterKg, 0)),
            1 when _chemistry.Items.Contains(
                WetItems.SolutionKey(FormulaOf(dissolved[0].Key))) =>
                (WetItems.SolutionKey(FormulaOf(dissolved[0].Key)),
                    new(WaterKg + dissolved[0].Value, dissolved[0].Value)),
            _ => null,
        };
    }

    /// <summary>Runs every candidate reaction that goes at the current temperature and
    /// returns the heat they gave out, in kilojoules.</summary>
    private double React(double seconds)
    {
        var heatKj = 0.0;
        foreach (var candidate in Candidates())
        {
            if (!_chemistry.Wet.Goes(candidate.Reaction, TemperatureC)) continue;
            var extent = Extent(candidate, seconds);
            // Written as a negated comparison so a NaN extent is skipped too.
            if (!(extent > 1e-12)) continue;
            Apply(candidate, extent);
            // A negative (exothermic) enthalpy adds heat, and the heat scales with the moles of
            // extent.
            heatKj -= candidate.Reaction.EnthalpyKj * extent;
        }
        return heatKj;
    }

    /// <summary>Every reaction that could run between what this vessel holds, with where
    /// each reactant is taken from, most exothermic first.</summary>
    private List<Candidate> Candidates()
    {
        var dissolved = _dissolved.Where(d => d.Value > Epsilon).Select(d => d.Key).ToList();
        var solids = _solids.Where(s => s.Value > Epsilon && s.Key != "grit").Select(s => s.Key).ToList();
        var lumps = _lumps.Where(l => ReactiveKg(l.Key, l.Value) > Epsilon
            && LumpFormula(l.Key) is not null).Select(l => l.Key).ToList();
        var water = WaterKg > Epsilon;
        // Keyed on what can react at all, not on how much of it there is.
        var key = $"{string.Join(',', dissolved)}|{string.Join(',', solids)}|{string.Join(',', lumps)}|{water}";
        if (_candidates.TryGetValue(key, out var memo)) return memo;
        var found = new List<Candidate>();
        void Add(Reaction? reaction, params Source[] sources)
        {
            if (reaction is not null) found.Add(new(reaction, sources));
        }

        // With j starting after i, each dissolved pair is tried once.
        for (var i = 0; i < dissolved.Count; i++)
            for (var j = i + 1; j < dissolved.Count; j++)
                Add(_chemistry.Wet.Swap(FormulaOf(dissolved[i]), FormulaOf(dissolved[j])),
                    new(Place.Dissolved, dissolved[i]), new(Place.Dissolved, dissolved[j]));
        foreach (var d in dissolved.Where(d => _chemistry.Wet.Salts.IsAcid(FormulaOf(d))))
        {
            foreach (var solid in solids)
                Add(_chemistry.Wet.Swap(FormulaOf(d), FormulaOf(solid)),
                    new(Place.Dissolved, d), new(Place.Solid, solid));
            foreach (var lump in lumps)
                Add(_chemistry.Wet.Swap(FormulaOf(d), LumpFormula(lump)!),
                    new(Place.Dissolved, d), new(Place.Lump, lump));
        }
        foreach (var d in dissolved)
        {
            foreach (var element in solids.Where(s => FormulaOf(s).IsElement))
                Add(_chemistry.Wet.Displacement(FormulaOf(element).Parts[0].Item1, FormulaOf(d)),
                    new(Place.Dissolved, d), new(Place.Solid, element));
            foreach (var metal in lumps.Where(l => LumpFormula(l)!.IsElement))
                Add(_chemistry.Wet.Displacement(LumpFormula(metal)!.Parts[0].Item1, FormulaOf(d)),
                    new(Place.Dissolved, d), new(Place.Lump, metal));
        }
        if (water)
            foreach (var solid in solids)
                Add(_chemistry.Wet.Slaking(FormulaOf(solid)), new(Place.Solid, solid), new(Place.Water, "water"));

        // OrderBy is ascending and stable, so the most negative enthalpy comes first and ties keep
        // the order they were found in. React applies them in this order against shared amounts,
        // so earlier reactions use up reactants before later ones see them.
        var result = found.OrderBy(c => c.Reaction.EnthalpyKj).ToList();
        // Clearing at 64 bounds the memo's size.
        if (_candidates.Count >= 64) _candidates.Clear();  // a handful of keys repeat for a whole run
        _candidates[key] = result;
        return result;
    }

    /// <summary>How far, in moles, the reaction goes this step: no further than the scarcest
    /// reactant allows; with a solid or lump taking part, as far as that reactant's surface
    /// gives up in the time at <see cref="SolidPace"/>; otherwise a
    /// <see cref="DissolvedSharePerSecond"/> share per second.</summary>
    private double Extent(Candidate candidate, double seconds)
    {
        var reaction = candidate.Reaction;
        var extent = double.PositiveInfinity;
        double? solidLimit = null;
        for (var i = 0; i < reaction.Reactants.Count; i++)
        {
            var (coefficient, species) = reaction.Reactants[i];
            var source = candidate.Sources[i];
            var kg = KgAt(source);
            // Molar mass is in grams per mole, so kg × 1000 / molar mass gives moles. For example,
            // 0.1 kg at 100 g/mol with coefficient 2 allows at most 0.5 mol of extent.
            extent = Math.Min(extent, kg * 1000 / species.MolarMass / coefficient);
            if (source.Place is Place.Solid or Place.Lump)
            {
                // Kilograms this solid gives up per second. For example, 1 kg ground at 20 °C
                // unstirred gives 0.002 kg/s, and as a lump it gives 0.0002 kg/s.
                var eaten = SolidKgPerKgSecond * kg
                    * (source.Place == Place.Lump ? LumpPace : 1) * SolidPace;
                solidLimit = eaten * seconds * 1000 / species.MolarMass / coefficient;
            }
        }
        if (extent <= 0 || !double.IsFinite(extent)) return 0;
        // With no solid taking part, a 2 s step runs 40% of the scarcest reactant's limit, and a
        // step of 5 s or more runs all of it.
        return Math.Min(extent, solidLimit ?? extent * Math.Min(1, DissolvedSharePerSecond * seconds));
    }

    private void Apply(Candidate candidate, double extent)
    {
        var reaction = candidate.Reaction;
        for (var i = 0; i < reaction.Reactants.Count; i++)
        {
            var (coefficient, species) = reaction.Reactants[i];
            Take(candidate.Sources[i], coefficient * extent * species.MolarMass / 1000);
        }
        foreach (var (coefficient, product) in reaction.Products)
        {
            var kg = coefficient * extent * product.MolarMass / 1000;
            var key = Salts.Canonical(product).ToString();
            if (product.Equals(_chemistry.Wet.Water)) WaterKg += kg;
            else if (_chemistry.Wet.LeavesAsGas(product, TemperatureC))
            {
                // It leaves as gas: no longer in the vessel, and so no
                // longer what the next reaction in it has to work with.
                Add(_gases, key, kg);
                Fizzing = true;
            }
            else if (_chemistry.Wet.Solubility.Settles(product, TemperatureC))
            {
                Add(_solids, key, kg);
                Add(_settled, key, kg);
            }
            else Add(_dissolved, key, kg);
        }
        // Each reaction is listed once until TakeChanges.
        if (!_reacted.Contains(reaction)) _reacted.Add(reaction);
    }

    /// <summary>Dissolves solids into the water, up to what it can hold of each at the
    /// current temperature, and at <see cref="SolidPace"/>.</summary>
    private void Dissolve(double seconds)
    {
        if (WaterKg <= Epsilon) return;
        // A copy, because the loop changes _solids.
        foreach (var (species, kg) in _solids.Where(s => s.Key != "grit").ToList())
        {
            // Room is the solubility limit times the water, less what is already dissolved.
            var roomKg = _chemistry.Wet.Solubility.LimitKgPerKg(FormulaOf(species), TemperatureC) * WaterKg
                - _dissolved.GetValueOrDefault(species);
            // The negated comparison skips NaN as well as no room.
            if (!(roomKg > Epsilon) || !double.IsFinite(roomKg)) continue;
            // At most 1% of the solid per second, times the pace, and never more than the room or
            // the solid present. For example, 2 kg unstirred at 40 °C has a pace of 2 and moves
            // 0.04 kg/s.
            var movedKg = Math.Min(Math.Min(roomKg, kg), 0.01 * kg * SolidPace * seconds);
            Add(_solids, species, -movedKg);
            Add(_dissolved, species, movedKg);
            Add(_dissolving, species, movedKg);
        }
    }

    /// <summary>Loses liquid, water and solutes alike, at the vessel's seepage rate.</summary>
    private void Seep(double seconds)
    {
        var liquidKg = LiquidKg;
        if (Info.SeepsKgPerMinute <= 0 || liquidKg <= Epsilon) return;
        // The share kept is clamped so the loss never exceeds the liquid. For example, 0.6 kg/min
        // for 30 s from 3 kg loses 0.3 kg and keeps 0.9. Solutes scale by the same factor, so
        // concentrations stay unchanged.
        var kept = 1 - Math.Min(1, Info.SeepsKgPerMinute * seconds / 60 / liquidKg);
        WaterKg *= kept;
        foreach (var species in _dissolved.Keys.ToList())
            _dissolved[species] *= kept;
    }

    /// <summary>Warms the contents by <paramref name="heatKj"/>; past the boiling point the
    /// excess boils water off instead, down to what dissolved acid keeps.</summary>
    private void Heat(double heatKj)
    {
        var temperatureC = TemperatureC + heatKj / KjPerKelvin;
        // Water an acid keeps is AcidKg × (1/0.95 − 1), which is AcidKg / 19. For example, 1.9 kg
        // of acid keeps 0.1 kg of water, so the acid is 95% of acid plus kept water.
        var boilableKg = Math.Max(0, WaterKg - AcidKg * (1 / AcidBoilsDownTo - 1));
        if (temperatureC > BoilingC && boilableKg > Epsilon)
        {
            var excessKj = (temperatureC - BoilingC) * KjPerKelvin;
            // 2.26 × 1000 × 0.25 = 565 kJ per kilogram boiled. For example, 10 K past boiling at
            // 42 kJ/K is 420 kJ, which boils about 0.74 kg.
            var kjPerKg = BoilingMjPerKg * 1000 * BoilingShare;
            var boiledKg = Math.Min(boilableKg, excessKj / kjPerKg);
            WaterKg -= boiledKg;
            _boiled += boiledKg;
            Boiling = boiledKg > Epsilon;
            // Heat left over once the boilable water is gone warms the contents past 100 °C.
            temperatureC = BoilingC + Math.Max(0, excessKj - boiledKg * kjPerKg) / KjPerKelvin;
        }
        // A non-finite result leaves the temperature as it was.
        if (double.IsFinite(temperatureC))
            TemperatureC = Math.Clamp(temperatureC, -40, 1950);
    }

    /// <summary>Settles out what the water can no longer hold; acids stay dissolved.</summary>
    private void Crystallise()
    {
        foreach (var (species, kg) in _dissolved.ToList())
        {
            var formula = FormulaOf(species);
            if (_chemistry.Wet.Salts.IsAcid(formula)) continue;
            var excessKg = kg - _chemistry.Wet.Solubility.LimitKgPerKg(formula, TemperatureC) * WaterKg;
            if (excessKg > Epsilon)
            {
                Add(_dissolved, species, -excessKg);
                Add(_solids, species, excessKg);
                Add(_crystallised, species, excessKg);
            }
        }
    }

    /// <summary>How fast solids react and dissolve: doubling every <see cref="DoublesEveryC"/>
    /// above 20 °C up to <see cref="HottestPace"/>, and <see cref="StirredPace"/> times that
    /// while stirred.</summary>
    private double SolidPace =>
        (Stirred ? StirredPace : 1) * Math.Min(HottestPace, Math.Pow(2, (TemperatureC - 20) / DoublesEveryC));

    /// <summary>Takes what changed since the last call — dissolved, settled, crystallised,
    /// given off as gas, boiled off, and the reactions that ran — and resets it.</summary>
    public VesselChanges TakeChanges()
    {
        var changes = new VesselChanges(
            new Dictionary<string, double>(_dissolving),
            new Dictionary<string, double>(_settled),
            new Dictionary<string, double>(_crystallised),
            new Dictionary<string, double>(_gases),
            _boiled,
            [.. _reacted]);
        _dissolving.Clear();
        _settled.Clear();
        _crystallised.Clear();
        _gases.Clear();
        _reacted.Clear();
        _boiled = 0;
        return changes;
    }

    /// <summary>Takes the whole liquid layer as one item — the solution if there is a single
    /// solute, plain water otherwise — and leaves the vessel without its solutes.</summary>
    public (string Item, ItemStack Stack)? TakeLiquid()
    {
        if (Liquid() is not { } liquid) return null;
        // Trace solutes left out of the poured stack are discarded with the rest.
        WaterKg = 0;
        _dissolved.Clear();
        return liquid;
    }

    /// <summary>Takes the whole solid layer as one item.</summary>
    public (string Item, ItemStack Stack)? TakeSolids()
    {
        var taken = WetItems.SolidsItem(_chemistry.Items, _solids);
        _solids.Clear();
        return taken;
    }

    /// <summary>Takes the lumps whole.</summary>
    public IReadOnlyList<(string Item, ItemStack Stack)> TakeLumps()
    {
        // Lumps at or below Epsilon are dropped rather than handed out.
        var taken = _lumps.Where(l => l.Value.MassKg > Epsilon).Select(l => (l.Key, l.Value)).ToList();
        _lumps.Clear();
        return taken;
    }

    /// <summary>Sets the contents outright — what restoring a saved cell does: it reacts
    /// nothing and skips what it does not recognise.</summary>
    public void Restore(double waterKg, IEnumerable<(string Species, double Kg)> dissolved,
        IEnumerable<(string Species, double Kg)> solids, IEnumerable<(string Item, ItemStack Stack)> lumps,
        double temperatureC, bool stirred)
    {
        WaterKg = Kg(waterKg);
        // Sources are rebuilt from the lumps alone, so restored dissolved and solid species have
        // none.
        _dissolved.Clear(); _solids.Clear(); _lumps.Clear(); _sources.Clear();
        foreach (var (s, kg) in dissolved.Where(d => Known(d.Species)
            // Grit never dissolves.
            && d.Species != "grit")) Add(_dissolved, s, Kg(kg));
        foreach (var (s, kg) in solids.Where(s => Known(s.Species))) Add(_solids, s, Kg(kg));
        foreach (var (item, l) in lumps.Where(l => _chemistry.Items.Contains(l.Item)
            && Where(_chemistry.Items[l.Item]) == Into.Lump))
        {
            _lumps[item] = new(Kg(l.MassKg),
                Math.Clamp(Kg(l.MineralKg), 0, Kg(l.MassKg)));
            if (LumpFormula(item) is { } formula) _sources.TryAdd(formula.ToString(), item);
        }
        // A non-finite temperature falls back to 20 °C.
        TemperatureC = double.IsFinite(temperatureC)
            ? Math.Clamp(temperatureC, -40, 1950) : 20;
        Stirred = stirred;
        _candidates.Clear();
    }

    /// <summary>Empties it.</summary>
    public void Clear()
    {
        // Temperature, Stirred and changes not yet taken stay as they are.
        WaterKg = 0;
        _dissolved.Clear();
        _solids.Clear();
        _lumps.Clear();
        _sources.Clear();
    }

    /// <summary>How an item goes in: as a liquid, ground fine, or as a whole lump —
    /// <c>null</c> for what the vessel cannot hold at all.</summary>
    /// <summary>Whether a thing of this type can go in a vessel at all.</summary>
    public static bool GoesIn(ItemType type) => Where(type) is not null;

    private static Into? Where(ItemType type)
    {
        if (type.Liquid) return Into.Liquid;
        // Vessels, items with a unit weight, individual items, chained items and readings are
        // refused.
        if (type.Vessel is not null || type.UnitKg > 0 || type.Individual || type.Chains is not null || type.Reading) return null;
        return type.Kind switch
        {
            ItemKind.Metal or ItemKind.Currency => Into.Lump,
            ItemKind.Ore => type is { Crushable: true, CrushedFrom: null, WashedFrom: null }
                ? Into.Lump : Into.Fine,
            ItemKind.Bulk or ItemKind.Product => type.SolidShares is not null
                || type.Formula is not null || type.Minerals is { Count: > 0 } ? Into.Fine : null,
            _ => null,
        };
    }

    /// <summary>What a substance ground in becomes: its solid shares if it has them,
    /// otherwise its mineral or formula at its share, and the rest grit.</summary>
    private IEnumerable<(string Species, double Kg)> FineOf(ItemType type, double kg, double mineralKg)
    {
        // The mixed ore's share holds no more mineral than the stack has, and the rest of the
        // share is grit. For example, 10 kg at a 0.3 share with 2 kg of mineral gives 2 kg of
        // mineral and 1 kg of grit.
        if (type.SolidShares is { } parts)
            return parts.SelectMany(s => s.Item1 == type.MixedOre
                ? new (string, double)[]
                {
                    (s.Item1, Math.Min(mineralKg, kg * s.Item2)),
                    ("grit", Math.Max(0, kg * s.Item2 - mineralKg)),
                }
                : [(s.Item1, kg * s.Item2)]);
        var (mineral, share) = type switch
        {
            { Kind: ItemKind.Ore, Mineral: { } m } => (m, mineralKg / kg),
            { Formula: { } f } => ((string?)f, type.Purity),
            { Minerals: [var m] } => ((string?)m, 1.0),
            _ => ((string?)null, 0.0),
        };
        var formula = mineral is not null && Substances.IsFormula(mineral, _chemistry.Items.Elements)
            ? Salts.Canonical(Formula.Parse(mineral, _chemistry.Items.Elements)) : null;
        // A formula that is water joins the water, and one that would not react becomes grit.
        var departure = formula is null ? "grit"
            : formula.Equals(_chemistry.Wet.Water) ? "water"
            : Reacts(formula) ? formula.ToString()
            : "grit";
        share = Math.Clamp(share, 0, 1);
        return
        [
            (departure, kg * share),
            ("grit", kg * (1 - share)),
        ];
    }

    /// <summary>The parsed formula of a species, cached.</summary>
    private Formula FormulaOf(string species)
    {
        if (!_formulas.TryGetValue(species, out var f))
            _formulas[species] = f = Formula.Parse(species, _chemistry.Items.Elements);
        return f;
    }

    /// <summary>A species this vessel recognises: grit, or a formula of at most 24 characters
    /// spelt as <see cref="Salts.Canonical"/> spells it.</summary>
    private bool Known(string species) => species == "grit"
        || (species.Length <= 24 && Substances.IsFormula(species, _chemistry.Items.Elements)
            && Salts.Canonical(FormulaOf(species)).ToString() == species);

    /// <summary>Refuses negative and non-finite masses.</summary>
    private static double Kg(double kg) => double.IsFinite(kg) ? Math.Max(0, kg) : 0;

    /// <summary>Removes a share of every species and returns what was removed.</summary>
    private static Dictionary<string, double> Part(SortedDictionary<string, double> amounts, double share)
    {
        var taken = new Dictionary<string, double>(StringComparer.Ordinal);
        if (share <= 0) return taken;
        foreach (var (species, kg) in amounts.ToList())
        {
            // At a full share the exact amount is moved, so Add removes the entry rather than
            // leaving a float remainder.
            var moved = share >= 1 ? kg : kg * share;
            taken[species] = moved;
            Add(amounts, species, -moved);
        }
        return taken;
    }

    internal static double Share(double share) =>
        double.IsFinite(share) ? Math.Clamp(share, 0, 1) : 0;

    /// <summary>Adds kilograms to a species, dropping what rounds to nothing.</summary>
    private static void Add<TKey>(IDictionary<TKey, double> amounts, TKey key, double kg)
    {
        // Totals at or below Epsilon are removed, so subtracting never leaves a negative or
        // dust-sized entry.
        var total = amounts.TryGetValue(key, out var kgAt) ? kgAt + kg : kg;
        if (total > Epsilon) amounts[key] = total;
        else amounts.Remove(key);
    }

    /// <summary>A reactant's bulk in kilograms: water, dissolved, solid, or a lump's reactive part.</summary>
    private double KgAt(Source source) => source.Place switch
    {
        Place.Water => WaterKg,
        Place.Dissolved => _dissolved.GetValueOrDefault(source.Key),
        Place.Solid => _solids.GetValueOrDefault(source.Key),
        _ => _lumps.TryGetValue(source.Key, out var lump) ? ReactiveKg(source.Key, lump) : 0.0,
    };

    private void Take(Source source, double kg)
    {
        switch (source.Place)
        {
            case Place.Water:
                WaterKg = Math.Max(0, WaterKg - kg);
                break;
            case Place.Dissolved:
                Add(_dissolved, source.Key, -kg);
                break;
            case Place.Solid:
                Add(_solids, source.Key, -kg);
                break;
            default:
                // Extent is above zero only when every reactant has mass, so the lump is present
                // here.
                var lump = _lumps[source.Key];
                // An ore's mineral is a part of the material, so taking some of it takes
                // that much of the mineral too.
                var ore = _chemistry.Items[source.Key].Kind == ItemKind.Ore;
                // A metal lump's mineral is reset to zero, while an ore's mineral loses the same
                // kilograms as its mass.
                var next = new ItemStack(Math.Max(0, lump.MassKg - kg),
                    ore ? Math.Max(0, lump.MineralKg - kg) : 0);
                if (next.MassKg > Epsilon) _lumps[source.Key] = next;
                else _lumps.Remove(source.Key);
                break;
        }
    }

    /// <summary>Kilograms of a solid reactant each kilogram of it gives up per second at 20 °C.</summary>
    public const double SolidKgPerKgSecond = 0.002;

    /// <summary>A lump reacts at this share of the pace of a ground solid.</summary>
    public const double LumpPace = 0.1;

    /// <summary>Share of what could react that reacts per second when only dissolved
    /// reactants and water take part.</summary>
    public const double DissolvedSharePerSecond = 0.2;

    /// <summary>Heat capacity of the liquid.</summary>
    public const double LiquidKjPerKgKelvin = 4.18;
    /// <summary>Heat capacity of the solids.</summary>
    public const double SolidKjPerKgKelvin = 0.8;
    /// <summary>Heat capacity of the empty vessel.</summary>
    public const double VesselKjPerKelvin = 0.5;
    /// <summary>Water's boiling point and latent heat — past the first, what goes in boils
    /// the water rather than warming it.</summary>
    public const double BoilingC = 100, BoilingMjPerKg = 2.26;
    /// <summary>Share of water's latent heat that boiling it off costs here.</summary>
    public const double BoilingShare = 0.25;
    /// <summary>How concentrated a dissolved acid gets before the water it keeps stops boiling off.</summary>
    public const double AcidBoilsDownTo = 0.95;
    /// <summary>Share of the liquid below which a solute does not decide what the liquid is.</summary>
    public const double TraceShare = 0.005;
    /// <summary>Kilograms that round to nothing.</summary>
    private const double Epsilon = 1e-9;
    /// <summary>How much faster solids react and dissolve while stirred.</summary>
    public const double StirredPace = 2;
    /// <summary>Solids react and dissolve twice as fast for every this many degrees above 20 °C.</summary>
    public const double DoublesEveryC = 20;
    /// <summary>The most heat speeds solids up.</summary>
    public const double HottestPace = 16;
    public const double DissolvingPace = 5;

    /// <summary>How an item goes in.</summary>
    private enum Into { Liquid, Fine, Lump }

    /// <summary>Where a reactant's bulk is kept.</summary>
    private enum Place { Water, Dissolved, Solid, Lump }

    /// <summary>Where a reactant is taken from, and under which key.</summary>
    private readonly record struct Source(Place Place, string Key);

    /// <summary>
    /// A reaction over what a vessel holds, with where each reactant is taken from, in the
    /// reaction's own order — the same salt can be dissolved and a solid at once.
    /// </summary>
    private sealed record Candidate(Reaction Reaction, Source[] Sources);
}
