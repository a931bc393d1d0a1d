using Brarato.Core.Elements;
using Brarato.Core.Items;
using static System.FormattableString;

namespace Brarato.Core.Stations;

/// <summary>
/// A furnace: a fuel bed and a charge to heat, air through it, a crucible for what melts,
/// a rack of moulds to cast in, and a temperature to read on a gauge.
/// </summary>
public sealed partial class Furnace
{
    public const double FuelCapacityKg = 1000;
    public const double ChargeCapacityKg = 50000;
    public const double BurnKgPerSecond = 1.0;
    public const double LossWattsPerKelvin = 16_500;
    public const double BodyKjPerKelvin = 800;
    public const double ContentsKjPerKgKelvin = 0.04;
    public const double CharKgPerSecond = 6;
    public const double KindlingC = 300;
    public const double TransformKgPerSecond = 50;
    public const double ReactionHeatShare = 0.5;

    public const double TakeUpDravonShare = 0.0025;
    public const double BurnOutDravonShare = 0.0025;

    public const double ShutBelow = 0.15;
    public const double BellowsDraught = 0.6;
    public const double CoolingSeconds = 30;

    public const int RackSize = 4;
    public const double FillSlackKg = 0.001;

    public const double SettledSeconds = 10;
    public const double GiveUpSeconds = 900;
    public const double FlameSeenFromC = 500;
    public const double DoesntBurnSeconds = 30;
    public const int SeenKept = 8;

    private const double Epsilon = 1e-6;

    public const string AutoIsOn = "Auto is at work: stop it first.";

    private ItemChemistry _chemistry;
    private readonly double _ambientC;
    private readonly List<string> _events = [];
    private readonly List<ProcedureStep> _recording = [];
    private readonly List<RackSlot> _rack = [];
    private readonly List<Sighting> _sightings = [];
    private readonly HashSet<(SightKind, string, string)> _sighted = [];
    private readonly Dictionary<string, double> _unburntSeconds = [];
    private readonly Dictionary<string, Research.Composition> _compositions = [];

    public double TemperatureC { get; private set; }
    public bool Lit { get; private set; }
    public bool Charring { get; private set; }

    public double Air { get; set; }

    private RunLog? _log;
    private readonly List<FurnaceRun> _finishedRuns = [];
    private bool _wasLit;
    private readonly Dictionary<string, double> _fumes = new(StringComparer.Ordinal);
    private readonly HashSet<(string, string)> _fumedBy = [];
    private readonly Dictionary<string, double> _unitsTurning = new(StringComparer.Ordinal);
    private double _pumpLeft;

    private double _quietSeconds;
    private bool _busy;
    private bool _wasBusySinceStep;
    private double _sinceStep;
    private double _temperatureAtStep;
    private bool _molten;
    private double _dravonWaiting;
    private bool _pumpedSinceStep;
    private bool _runBusy;
    private bool _recordingOpen;
    private IReadOnlyList<ProcedureStep>? _running;
    private int _runStep;
    private double _runWaited;

    public Furnace(ItemChemistry chemistry, double ambientC = 20)
    {
        _chemistry = chemistry;
        _ambientC = ambientC;
        TemperatureC = ambientC;
        Air = 1;
        Contents = new Inventory();
        Done = new Inventory();
        Hopper = new Inventory();
        Status = "Cold";
        LastRun = [];
    }

    /// Whether the damper is open: an air setting at or below `ShutBelow` counts as shut.
    public bool AirOpen
    {
        get => Air > ShutBelow;
        // Setting it opens the air fully or shuts it fully.
        set => Air = value ? 1 : 0;
    }

    /// Whether the bellows are still adding draught.
    public bool Pumping => _pumpLeft > 0;

    public double LitSeconds { get; private set; }

    /// Everything in the furnace: fuel, charge, hearth and crucible.
    public Inventory Contents { get; }

    /// What has come out, waiting to be taken out.
    public Inventory Done { get; }

    /// What a run has taken from the carrier and not yet put in.
    public Inventory Hopper { get; }

    /// An ingot cooling after a pour: what it is, how much, and the seconds it has left.
    public (string Item, double Kg, double TimeLeft)? Casting { get; private set; }

    /// What's in each mould. `PourMould` adds one, `TakeOutDone` takes out the ones that have cooled.
    public IReadOnlyList<RackSlot> Rack => _rack;
    public string Status { get; private set; }
    /// "The same again": the last run done by hand, written out step by step.
    public IReadOnlyList<ProcedureStep> LastRun { get; private set; }

    /// What the furnace is doing at the walk: the steps, and how far through them.
    public (IReadOnlyList<ProcedureStep> Steps, int Step)? Running =>
        _running is { } steps ? (steps, _runStep) : null;

    public FurnaceAuto? Auto { get; private set; }

    public double FuelFreeKg => FuelCapacityKg - KgInside(fuel: true);
    public double ChargeFreeKg => ChargeCapacityKg - KgInside(fuel: false);

    public double FreeKgFor(string item) => IsFuel(item) ? FuelFreeKg : ChargeFreeKg;
    public double CapacityFor(string item) => IsFuel(item) ? FuelCapacityKg : ChargeCapacityKg;

    public bool IsFuel(string item) => _chemistry[item].HeatingMjPerKg > 0;

    /// <summary>
    /// Moulds waiting in the hopper take up no room.
    /// </summary>
    private double KgInside(bool fuel) =>
        Contents.Entries.Where(e => IsFuel(e.Item) == fuel).Sum(e => e.Stack.MassKg) +
        Hopper.Entries.Where(e => _chemistry.Items[e.Item].Kind != ItemKind.Mould && IsFuel(e.Item) == fuel).Sum(e => e.Stack.MassKg);

    /// The fuel bed's flame, in °C: its fuels' flames weighted by the heat each gives. With no fuel in it there's no flame, and it reads zero.
    public double FlameC
    {
        get
        {
            var massMj = 0.0;
            var weighted = 0.0;
            foreach (var (item, stack) in Contents.Entries.Where(e => IsFuel(e.Item)))
            {
                var process = _chemistry[item];
                massMj += stack.MassKg * process.HeatingMjPerKg;
                weighted += stack.MassKg * process.HeatingMjPerKg * process.FlameC;
            }
            return massMj > 1e-6 ? weighted / massMj : 0;
        }
    }

    public void Restore(double temperatureC, bool lit, double air, IReadOnlyList<ProcedureStep>? lastRun = null,
        (string Item, double Kg, double TimeLeft)? casting = null)
    {
        TemperatureC = temperatureC;
        Lit = lit;
        Air = VentAt(air);
        LastRun = lastRun ?? [];
        Casting = casting;
    }

    public void RestoreRack(IEnumerable<RackSlot> rack)
    {
        _rack.Clear();
        // Slots beyond RackSize are dropped.
        _rack.AddRange(rack.Take(RackSize));
    }

    public IReadOnlyList<string> TakeEvents()
    {
        var events = _events.ToList();
        _events.Clear();
        return events;
    }
    public IReadOnlyList<Sighting> TakeSightings()
    {
        var sightings = _sightings.ToList();
        _sightings.Clear();
        return sightings;
    }

    /// The runs finished since the last call.
    public IReadOnlyList<FurnaceRun> TakeFinishedRuns()
    {
        var runs = _finishedRuns.ToList();
        _finishedRuns.Clear();
        return runs;
    }

    /// The fumes given off since the last call.
    public IReadOnlyDictionary<string, double> TakeFumes()
    {
        // A copy, so clearing the fumes doesn't empty what was returned.
        var fumes = new Dictionary<string, double>(_fumes, StringComparer.Ordinal);
        _fumes.Clear();
        return fumes;
    }
    public IReadOnlyCollection<(string Body, string Fume)> TakeFumesFrom()
    {
        var pairs = _fumedBy.ToList();
        _fumedBy.Clear();
        return pairs;
    }

    private void Fume(string item, ItemProcess process, double kg)
    {
        foreach (var (gas, moles) in process.Fumes)
        {
            _fumes[gas] = _fumes.GetValueOrDefault(gas) + kg * moles;
            // Only gases actually given off record their source.
            if (kg * moles > 0) _fumedBy.Add((item, gas));
        }
    }

    /// Notes a caught sighting and says its line once: false if the line has already been said.
    public bool SawCaught(string item, string what, string how, string line)
    {
        Sight(SightKind.Caught, item, what, how);
        // The line is keyed with an empty item, so the same line is said once whichever item
        // caught it.
        if (!_sighted.Add((SightKind.SawLine, "", line)))
            return false;
        Saw(line);
        return true;
    }

    private void Sight(SightKind kind, string item, string other = "", string text = "")
    {
        // Each sighting is reported once, keyed by kind, item, and other and text joined with "|".
        if (_sighted.Add((kind, item, other + "|" + text)))
            _sightings.Add(new Sighting(kind, item, TemperatureC, other, text));
    }

    private void Saw(string text)
    {
        _events.Add(text);
        _log?.Saw(text);
    }

    private Research.Composition? CompositionOf(string item)
    {
        if (!_compositions.TryGetValue(item, out var composition))
        {
            var items = _chemistry.Items;
            var substance = Research.Substances.OfItem(items, item);
            composition = substance is null ? null : Research.Substances.CompositionOf(substance, items);
            // An item with no substance is cached as null too, so it isn't looked up again.
            _compositions[item] = composition;
        }
        return composition;
    }

    /// Where an item sits: fuel in the bed, what transforms in the charge, molten metal in the crucible, the rest on the hearth.
    public StationPlace PlaceOf(string item)
    {
        var mix = _chemistry.Items.MixOf(item);
        // A metal mix is placed by its melting point alone, before fuel or charge are considered.
        if (mix is not null) return TemperatureC >= Chemistry.MetalRules.Of(mix).MeltC ? StationPlace.Crucible : StationPlace.Hearth;

        var process = _chemistry[item];
        return process.HeatingMjPerKg > 0
            ? StationPlace.Fuel
            : process.TransformAtC is not null
                ? StationPlace.Charge
                : StationPlace.Hearth;
    }

    public bool HasKindling => Contents.Entries.Any(e => _chemistry[e.Item].Chars);

    public bool Light()
    {
        if (!Contents.Entries.Any(e => _chemistry[e.Item].HeatingMjPerKg > 0)) return false;
        // Above kindling heat the fire relights without kindling.
        if (TemperatureC < KindlingC && !HasKindling) return false;
        // Lit time restarts only when the fire was out.
        if (!Lit) LitSeconds = 0;
        Record(new ProcedureStep(StepKind.Light));
        Lit = true;
        // Lighting brings the furnace at once up to kindling heat.
        TemperatureC = Math.Max(TemperatureC, KindlingC);
        return true;
    }

    /// Works the bellows for up to a second: the draught rises while it lasts.
    public void Pump(double seconds)
    {
        // Taking the larger means a shorter pump never cuts a longer one short.
        _pumpLeft = Math.Max(_pumpLeft, Math.Clamp(seconds, 0, 1));
        // Only pumping by hand is written into the recording.
        _pumpedSinceStep |= _running is null;
        if (_log is not null) _log.Bellows = true;
    }

    public void SetAir(double air)
    {
        Air = VentAt(air);
        Record(new ProcedureStep(StepKind.Air, "", 0, Air));
    }

    /// Air settings are kept between 0 and 1, to two decimals.
    public static double VentAt(double air) => Math.Round(Math.Clamp(air, 0, 1), 2);

    public void PutIn(string item, double kg, double mineralKg = 0)
    {
        // A new recording and log start when nothing is being recorded, or when the furnace is
        // empty, but never during a run or Auto.
        if ((!_recordingOpen || Contents.TotalKg <= 1e-6) && _running is null && Auto is null)
        {
            _recording.Clear();
            _recordingOpen = true;
            _log = new RunLog(null, TemperatureC, Air);
        }
        _log?.Put(item, kg);
        Contents.Add(item, kg, mineralKg);
        Record(new ProcedureStep(StepKind.PutIn, item, Math.Round(kg, 2)));
    }

    /// Pours all the molten metal from the crucible into the ingot mould, where it cools into an ingot; what the melt sheds goes to the slag. Returns why it couldn't pour, or null.
    public string? Pour()
    {
        if (Casting is not null) return "The ingot mould is still full: let the ingot cool first.";
        if (!Contents.Entries.Any(e => PlaceOf(e.Item) == StationPlace.Crucible)) return "There's no molten metal to pour.";

        var jug = TakeMolten(1);
        var (metal, kg, ash) = Chemistry.MetalMix.Named(jug, 1)!.Value;
        AddSlag(ash);
        var ingot = _chemistry.Items.ItemFor(metal);
        Casting = (ingot, kg, CoolingSeconds);
        _events.Add(Invariant($"Poured {kg:0.##} kg of {_chemistry.Items[ingot].Name.ToLowerInvariant()} into the ingot mould. It cools for about {CoolingSeconds:0} seconds."));
        Record(new ProcedureStep(StepKind.Pour));
        return null;
    }

    /// Pours molten metal from the crucible into a carried mould, which goes on the rack to cool. A pour too short to fill the mould is scrap, and what it sheds goes to the slag. Returns why it couldn't pour, or null.
    public string? PourMould(Inventory from, string mould)
    {
        var items = _chemistry.Items;
        var def = items.MouldOf(mould);
        if (def is null) return "That isn't a mould.";
        if (from.MassOf(mould) < items[mould].UnitKg - 1e-6) return "You aren't carrying that mould.";
        if (_rack.Count >= RackSize) return $"The rack holds {RackSize} moulds: take out what's cooled first.";
        if (!Contents.Entries.Any(e => PlaceOf(e.Item) == StationPlace.Crucible)) return "There's no molten metal to pour.";

        var molten = MoltenMasses();
        var metal = molten.Sum(m => m.Kg);
        var (target, _, _) = Chemistry.MetalMix.Named(molten, 1)!.Value;
        var wantItem = items.CastIn(mould, items.ItemFor(target));
        if (wantItem == null) return $"That metal can't be cast in it.";
        var wantKg = items[wantItem].UnitKg;
        // The pour counts as full when the melt is within FillSlackKg of the part's unit mass.
        var whole = metal >= wantKg - FillSlackKg;
        // Takes just enough of the melt for one part, or all of it for a short pour.
        var jug = TakeMolten(Math.Min(1, wantKg / metal));
        var (_, leftover, ash) = Chemistry.MetalMix.Named(jug, 1)!.Value;
        if (!whole)
            AddSlag(ash);
        from.Remove(mould, items[mould].UnitKg);
        // A short slot holds the melt's kg as scrap, and a full one holds the part's unit mass.
        _rack.Add(new RackSlot(mould, wantItem, whole ? wantKg : leftover, CoolingSeconds, Short: !whole));
        _events.Add(whole
            ? Invariant($"Poured {wantKg:0.##} kg into the {def.Kind.Name} for a {def.What}. It cools for about {CoolingSeconds:0} seconds.")
            : Invariant($"Poured the last {leftover:0.##} kg into the {def.Kind.Name} for a {def.What}: not enough to fill it."));
        Record(new ProcedureStep(StepKind.PourMould, mould));
        return null;
    }

    // The element masses in the crucible, with the dravon dissolved in the melt.
    private List<(Element Element, double Kg)> MoltenMasses()
    {
        var items = _chemistry.Items;
        var masses = Contents.Entries
            .Where(e => PlaceOf(e.Item) == StationPlace.Crucible)
            .SelectMany(e => items.MixOf(e.Item)!.Parts
                .Select(p => (p.Element, e.Stack.MassKg * p.Percent / 100)))
            .ToList();
        masses.Add((items.Elements.BySymbol("Dv"), Math.Max(0, _dravonWaiting)));
        return masses;
    }

    /// Takes the given share of the melt out of the crucible, as element masses, with the same share of the dissolved dravon.
    private List<(Element Element, double Kg)> TakeMolten(double share)
    {
        var items = _chemistry.Items;
        var masses = new List<(Element, double)>();
        foreach (var (item, stack) in Contents.Entries.Where(e => PlaceOf(e.Item) == StationPlace.Crucible).ToList())
        {
            // A full share removes the whole stack, so no rounding remainder is left.
            var kg = Contents.Remove(item, share >= 1 ? stack.MassKg : stack.MassKg * share).MassKg;
            masses.AddRange(items.MixOf(item)!.Parts
                .Select(p => (p.Element, kg * p.Percent / 100)));
        }
        var dravon = Math.Max(0, _dravonWaiting) * Math.Min(1, share);
        masses.Add((items.Elements.BySymbol("Dv"), dravon));
        // A share of 1 or more clears the waiting dravon outright.
        _dravonWaiting = share >= 1 ? 0 : _dravonWaiting - dravon;
        return masses;
    }

    /// What comes out of a cooled mould: the part, or a short pour as the metal it's made of, and whatever is left of the mould.
    private List<(string Item, double Kg)> Unmould(RackSlot slot, bool say = true)
    {
        var items = _chemistry.Items;
        var part = items[slot.Part];
        List<(string Item, double Kg)> outputs =
            [slot.Short ? (part.MadeOf!, slot.Kg) : (slot.Part, part.UnitKg)];
        var mould = items.MouldOf(slot.Mould);
        // A mould with no after-pour gives only the part.
        if (mould is null || items.AfterPour(slot.Mould) is not var (rest, back)) return outputs;
        if (rest is not null)
            outputs.Add((rest, items[rest].UnitKg));
        else
            outputs.AddRange(back.Select(l => (l.Item, l.Kg)));
        if (say)
        {
            var left = mould.PoursLeft - 1;
            var given = string.Join(" and ", back.Select(l => Invariant($"{l.Kg:0.#} kg of {items[l.Item].Name.ToLowerInvariant()}")));
            _events.Add(rest is not null
                ? $"The {mould.Kind.Name} for a {mould.What} has {left} {(left == 1 ? "pour" : "pours")} left."
                : mould.Kind.Pours > 1
                    ? $"The {mould.Kind.Name} for a {mould.What} is used up."
                    : $"The {mould.Kind.Name} broke as the {mould.What} came out"
                      + (given.Length > 0 ? "; " + given + " is left of it." : "."));
        }
        return outputs;
    }

    /// What an item comes out as: a mix that isn't pure comes out coarsened, and what that sheds goes to the slag.
    public (string Item, double Kg) ComesOutAs(string item, double kg)
    {
        if (_chemistry.Items.MixOf(item) is not { IsPure: false } mix) return (item, kg);
        var (metal, metalKg, ash) = mix.Coarse(kg);
        AddSlag(ash);
        return (_chemistry.Items.ItemFor(metal), metalKg);
    }

    private void AddSlag(double kg)
    {
        if (kg > 1e-6) Contents.Add("slag", kg);
    }

    // Takes out the cooled moulds that fit in the room there is, then what's done and what's on the hearth.
    public IReadOnlyList<(string Item, double Kg)> TakeOutDone(Inventory into, double roomKg)
    {
        List<(string Item, double Kg)> taken = [];
        foreach (var slot in _rack.Where(s => s.Cool).ToList())
        {
            // A mould comes out only if all it gives fits in the room. With say false, Unmould
            // only sizes it and raises no events. A mould that doesn't fit is skipped, and the
            // later ones are still tried.
            if (Unmould(slot, say: false).Sum(o => o.Kg) > roomKg + 1e-6) continue;
            _rack.Remove(slot);
            foreach (var (item, kg) in Unmould(slot))
            {
                into.Add(item, kg);
                taken.Add((item, kg));
                roomKg -= kg;
            }
        }
        foreach (var source in new[] { Done, Contents })
        foreach (var (item, stack) in source.Entries.Where(e => source == Done || PlaceOf(e.Item) == StationPlace.Hearth).ToList())
        {
            // Takes as much as fits, in whole units where the item has one.
            var took = source.Remove(item, Whole(item, stack.MassKg, Math.Min(stack.MassKg, roomKg)));
            if (took.MassKg <= 1e-6) continue;
            var (comesOut, kg) = ComesOutAs(item, took.MassKg);
            into.Add(comesOut, kg, took.MineralKg);
            taken.Add((comesOut, kg));
            // Room goes down by the mass removed, before coarsening.
            roomKg -= took.MassKg;
        }
        if (taken.Count > 0)
        {
            foreach (var (item, kg) in taken) _log?.Took(item, kg);
            Record(new ProcedureStep(StepKind.TakeOut));
            // Taking anything out ends a hand run: the recording becomes LastRun and the log is
            // finished.
            Finish();
        }
        return taken;
    }

    // Finished bars come out first: they're what the furnace made. What's in the furnace is only taken if it isn't molten.
    public ItemStack TakeOut(string item, double kg) =>
        Done.MassOf(item) > 1e-6
            ? Done.Remove(item, Whole(item, Done.MassOf(item), kg))
            : PlaceOf(item) == StationPlace.Crucible
                ? default
                : Contents.Remove(item, Whole(item, Contents.MassOf(item), kg));

    // Materials are whole things: an item with a unit mass gives up only whole units, unless less than one is left.
    private double Whole(string item, double haveKg, double kg)
    {
        var unit = _chemistry.Items.Contains(item) ? _chemistry.Items[item].UnitKg : 0;
        // With a 2 kg unit, 7 kg held and 5 kg asked, it gives 4 kg. With 1.5 kg held, less than a
        // unit, it gives what was asked.
        return unit <= 0 || haveKg < unit - 1e-6 ? kg : Math.Floor(Math.Min(kg, haveKg) / unit + 1e-6) * unit;
    }

    /// Does the last run again, with what the carrier holds now.
    public string? Again(Inventory from) => Run(LastRun, from);

    /// Starts a run: takes everything it needs from the carrier into the hopper, or says why it can't.
    public string? Run(IReadOnlyList<ProcedureStep> steps, Inventory from)
    {
        if (steps.Count == 0) return "There's no run to do again yet. Do one by hand first.";
        if (_running is not null) return "It's already doing a run.";
        if (Auto is not null) return AutoIsOn;

        // The whole carry is decided before anything leaves the carrier, and all of it at once or none: a hopper half full is something a walk can't take back.
        var needs = steps
            .Where(s => s.Kind == StepKind.PutIn)
            .GroupBy(s => s.Item)
            .Select(g => (Item: g.Key, Kg: g.Sum(s => s.Kg)))
            .ToList();
        foreach (var (item, kg) in needs)
            if (from.MassOf(item) < kg - FillSlackKg)
                return Invariant($"Again needs {kg:0.#} kg of {_chemistry.Items[item].Name.ToLowerInvariant()}; you carry {from.MassOf(item):0.#} kg.");

        var moulds = MouldsFor(steps, from);
        // FirstOrDefault on tuples gives one with a null mould when nothing is lacking, so this
        // matches only a real shortfall.
        if (moulds.FirstOrDefault(m => m.Carried.Count < m.Need) is var lacking && lacking.Mould is { } missing)
            return $"Again needs {lacking.Need} {missing.Kind.Name}{(lacking.Need == 1 ? "" : "s")} for a {missing.What}; you carry {lacking.Carried.Count}.";

        // Only pours before the first take-out count against the rack, since that take-out empties
        // the cooled moulds.
        var pours = steps.TakeWhile(s => s.Kind != StepKind.TakeOut).Count(s => s.Kind == StepKind.PourMould);
        if (_rack.Count + pours > RackSize)
        {
            var room = RackSize - _rack.Count;
            return $"The run pours into {pours} {(pours == 1 ? "mould" : "moulds")}, and the rack has room for "
                 + (room > 0 ? $"{room} more" : "none") + ": take out what's in it first.";
        }

        if (needs.Where(n => IsFuel(n.Item)).Sum(n => n.Kg) > FuelFreeKg + 1e-6
         || needs.Where(n => !IsFuel(n.Item)).Sum(n => n.Kg) > ChargeFreeKg + 1e-6)
            return "There isn't room in it for another run. Take out what's done first.";

        // Everything was checked above, so the items and moulds move all together.
        foreach (var (item, kg) in needs)
        {
            var stack = from.Remove(item, kg);
            Hopper.Add(item, stack.MassKg, stack.MineralKg);
        }
        // Moulds with the fewest pours left go first, in the order MouldsFor gives.
        foreach (var mould in moulds)
        foreach (var mouldItem in mould.Carried.Take(mould.Need))
            Hopper.Add(mouldItem, from.Remove(mouldItem, _chemistry.Items[mouldItem].UnitKg).MassKg);

        _running = steps;
        _runStep = 0;
        _runWaited = 0;
        _runBusy = false;
        // The hand recording is dropped, and Record writes nothing while a run goes.
        _recording.Clear();
        _events.Add("Started the run again. The furnace carries it on if you walk away.");
        _log = new RunLog(steps, TemperatureC, Air);
        return null;
    }

    /// The moulds a run pours into, by kind: how many of each it needs, and the ones of that kind the carrier holds, those with the fewest pours left first.
    private List<(Items.Mould? Mould, int Need, List<string> Carried)> MouldsFor(
        IReadOnlyList<ProcedureStep> run, Inventory from)
    {
        var items = _chemistry.Items;
        var carried = from.Entries
            .Select(e => (Item: e.Item, Mould: items[e.Item].Kind == ItemKind.Mould ? items.MouldOf(e.Item) : null, e.Stack.MassKg))
            .Where(e => e.Mould is not null)
            .ToList();
        return run.Where(s => s.Kind == StepKind.PourMould)
            .Select(s => items.MouldOf(s.Item))
            .GroupBy(m => (m?.Casts, m?.Kind.Key))
            .Select(g => (
                Mould: g.First(),
                Need: g.Count(),
                Carried: carried
                    .Where(c => c.Mould!.Casts == g.Key.Item1 && c.Mould.Kind.Key == g.Key.Item2)
                    .OrderBy(c => c.Mould!.PoursLeft)
                    .SelectMany(c => Enumerable.Repeat(c.Item,
                        (int)Math.Floor(c.MassKg / items[c.Item].UnitKg + 1e-6)))
                    .ToList()))
            .ToList();
    }

    /// Stops Auto and the run: what the run hadn't put in yet goes with what's done.
    public void Stop()
    {
        // Stopping turns Auto off even when no run is going.
        StopAuto();
        if (_running is null) return;
        EmptyHopper();
        _running = null;
        _events.Add("Stopped the run. What it hadn't put in yet is with what's done.");
    }

    private void EmptyHopper()
    {
        foreach (var (item, stack) in Hopper.Entries.ToList())
        {
            Hopper.Remove(item, stack.MassKg);
            Done.Add(item, stack.MassKg, stack.MineralKg);
        }
    }

    /// The temperature Auto holds: its target, or the fuel's flame if that is lower.
    public double HoldC
    {
        get
        {
            if (Auto is not { } auto) return 0;
            var flame = FlameC;
            return flame > 0 ? Math.Min(auto.TargetC, flame) : auto.TargetC;
        }
    }

    /// What Auto says while it holds: steady with nothing wrong, asking for what it needs when it's waiting on something.
    public string AutoWords =>
        Auto?.Words(HoldC, Contents.Entries.Any(e => _chemistry.Items[e.Item].Kind == ItemKind.Ore)) ?? "";

    /// Starts Auto on what's charged, with the melting points known from the notebook.
    public string? StartAuto(string by, Func<string, double?> knownMeltC)
    {
        if (Auto is not null) return "Auto is already at work.";
        if (_running is not null) return "It's doing a run again: stop it first.";
        var charge = ChargeMetals();
        if (charge.Count == 0) return "Auto smelts ore and melts metal: there's none in it.";
        var meltingPoints = charge.Select(knownMeltC).ToList();
        if (meltingPoints.Any(m => m is null))
            return "Auto needs the melting point of every metal this charge gives, from your notebook: watch each melt first.";
        if (!Contents.Entries.Any(e => IsFuel(e.Item))) return "There's no fuel in it.";
        var meltC = meltingPoints.Max(m => m!.Value);
        // The fuel's flame must reach 25 °C above the highest melting point.
        if (FlameC < meltC + 25)
            return "Its fuel can't burn hot enough to melt it: put in a hotter fuel.";
        if (!Lit && TemperatureC < KindlingC && !HasKindling)
            return "It needs kindling to light from cold: twigs or wood in the fuel bed.";
        // The plan is made from what's at the furnace when it starts, and not what arrives later.
        StartLog();
        _recording.Clear();
        // Auto holds 50 °C above the highest melting point.
        Auto = new FurnaceAuto(by, meltC + 50, meltC, AutoStep.Smelting);
        _autoQuiet = 0;
        _autoSaidStays = false;
        if (!Lit) Light();
        _events.Add(Invariant($"Auto will smelt it by itself, holding about {HoldC:#,0} °C, and pour the metal into bars."));
        return null;
    }

    /// Turns Auto off; what is in the furnace stays as it is.
    public void StopAuto()
    {
        if (Auto is null) return;
        Auto = null;
        _pumpLeft = 0;
        _events.Add("Auto is off.");
    }

    /// A furnace Auto was working, saved and brought back: its log starts from what's in it now.
    public void RestoreAuto(FurnaceAuto auto)
    {
        Auto = auto;
        StartLog();
    }

    private void StartLog()
    {
        _recordingOpen = true;
        if (_log is not null) return;
        _log = new RunLog(null, TemperatureC, Air);
        foreach (var (item, stack) in Contents.Entries)
            _log.Put(item, stack.MassKg);
    }

    /// What the machine deals in is whole metals.
    public IReadOnlyList<string> ChargeMetals() =>
        new SortedSet<string>(Contents.Entries
            .Where(e => !IsFuel(e.Item))
            .SelectMany(e => MetalsOf(e.Item)), StringComparer.Ordinal)
        .ToArray();

    /// The metals in a charged item: those of a metal mix itself, or of what an ore yields.
    public IReadOnlyList<string> MetalsOf(string item)
    {
        var items = _chemistry.Items;
        var metals = new SortedSet<string>(StringComparer.Ordinal);
        if (IsFuel(item)) return [];
        IEnumerable<string> outputs = items.MixOf(item) is null ? _chemistry[item].Yields.Select(y => y.Item) : [item];
        foreach (var mix in outputs.Select(items.MixOf).OfType<Chemistry.MetalMix>())
        foreach (var (element, _) in mix.Parts.Where(p => Chemistry.Bonding.IsMetal(p.Element)))
        {
            var metal = items.All.FirstOrDefault(i => i.Kind is ItemKind.Metal or ItemKind.Currency && i.Formula == element.Symbol);
            if (metal is not null) metals.Add(metal.Key);
        }
        return metals.ToArray();
    }

    /// Checks an item put in while Auto works: refuses one that gives a metal with no known melting point, and raises the heat Auto holds if it melts higher.
    public string? AutoTakes(string item, Func<string, double?> knownMeltC)
    {
        if (Auto is not { } auto || IsFuel(item)) return null;
        var meltingPoints = MetalsOf(item).Select(knownMeltC).ToList();
        if (meltingPoints.Any(m => m is null))
            return $"Auto is at work by {auto.By}'s notebook, which has no melting point for a metal this gives: stop Auto to put it in.";
        if (meltingPoints.Count > 0)
        {
            var meltC = meltingPoints.Max(m => m!.Value);
            if (meltC > auto.MeltC)
            {
                Auto = auto with { TargetC = meltC + TransformKgPerSecond, MeltC = meltC };
                _events.Add(Invariant($"Auto will hold about {HoldC:#,0} °C to melt what was put in."));
            }
        }
        return null;
    }

    /// One step of Auto: keeps the fire going at the heat to hold, waits while the charge works, pours once it has settled, and is done when the cast has cooled.
    private void WorkAuto(double seconds, List<string> status)
    {
        if (Auto is not { } auto) return;

        // Quiet time counts up only while nothing smelts, calcines or boils off.
        _autoQuiet = status.Any(s => s is "Smelting" or "Calcining" or "Boiling off") ? 0 : _autoQuiet + seconds;

        if (auto.Step == AutoStep.Cooling)
        {
            // The cooling step ends once the ingot has gone to Done.
            if (Casting is null) DoneAuto();
            return;
        }

        if (!Contents.Entries.Any(e => IsFuel(e.Item))) { AutoAt(AutoStep.WaitingForFuel); return; }
        if (!Lit)
        {
            if (TemperatureC < KindlingC && !HasKindling) { AutoAt(AutoStep.WaitingForKindling); return; }
            Light();
        }

        var hold = HoldC;
        var charge = Contents.Entries.Where(e => !IsFuel(e.Item)).Select(e => e.Item).ToList();
        var transforming = charge.Where(i => _chemistry[i].TransformAtC <= hold).ToList();
        var onHearth = charge.Where(i => _chemistry.Items.MixOf(i) is not null && PlaceOf(i) == StationPlace.Hearth).ToList();

        // The fuel can't reach the melt, or a metal on the hearth won't melt at the heat held: all the fire there is.
        if (FlameC < auto.MeltC + 25 || onHearth.Any(i => Chemistry.MetalRules.Of(_chemistry.Items.MixOf(i)!).MeltC > hold))
        {
            AutoAt(AutoStep.TooCool);
            AutoAir(double.PositiveInfinity, seconds);
            return;
        }

        if (!_autoSaidStays && charge.Any(i => _chemistry[i].TransformAtC > hold))
        {
            _autoSaidStays = true;
            Saw("Some of the charge doesn't change at this heat.");
        }
        AutoAir(hold, seconds);

        // Auto keeps heating while anything still transforms or unmelted metal sits on the hearth,
        // and for 10 seconds after things go quiet.
        if (transforming.Count > 0 || onHearth.Count > 0 || _autoQuiet < SettledSeconds)
        {
            var noCharcoal = !Contents.Entries.Any(e => _chemistry[e.Item].ReductantMolesPerKg > 0);
            // Heating is said only after a quiet spell, when the furnace is still 25 °C short of
            // the hold.
            AutoAt(noCharcoal && transforming.Any(i => _chemistry[i].DravonMolesPerKg > 0)
                ? AutoStep.WaitingForCharcoal
                : _autoQuiet > 0 && TemperatureC < hold - 25 ? AutoStep.Heating : AutoStep.Smelting);
        }
        else if (!charge.Any(i => PlaceOf(i) == StationPlace.Crucible)) DoneAuto();
        else if (Casting is not null) AutoAt(AutoStep.Pouring);
        else
        {
            Pour();
            // The air is shut after the pour, so no draught feeds the fire while the ingot cools.
            Air = 0;
            AutoAt(AutoStep.Cooling);
        }
    }

    private double _autoQuiet;
    private bool _autoSaidStays;

    // Below the heat to hold: air open and the bellows going. Above it: the air eased off.
    private void AutoAir(double holdC, double seconds)
    {
        if (TemperatureC < holdC)
        {
            Air = 1;
            _pumpLeft = Math.Max(_pumpLeft, seconds);
        }
        else Air = TemperatureC < holdC + 15 ? 1 : 0.3;
    }

    private void AutoAt(AutoStep step)
    {
        if (Auto is not { } auto || auto.Step == step) return;
        Auto = auto with { Step = step };
        if (FurnaceAuto.WaitSaid(step) is { } said) _events.Add(said);
    }

    private void DoneAuto()
    {
        foreach (var (item, stack) in Contents.Entries.Where(e => PlaceOf(e.Item) == StationPlace.Hearth).ToList())
        {
            var took = Contents.Remove(item, stack.MassKg);
            var (comesOut, kg) = ComesOutAs(item, took.MassKg);
            Done.Add(comesOut, kg, took.MineralKg);
        }
        Air = 0;
        _pumpLeft = 0;
        Auto = null;
        _events.Add("Auto is done: the bars and slag are ready to take out.");
    }

    /// Moves the furnace on by some seconds: burning, charring, transforming and melting, heat lost to the air, cooling casts, and whatever a run or Auto does next.
    public void Step(double seconds)
    {
        var heatKj = 0.0;
        var status = new List<string>();
        // Air at or below ShutBelow gives no draught. The bellows add 0.6 on top, so full air with
        // the bellows going is 1.6.
        var draught = (Air > ShutBelow ? Air : 0) + (Pumping ? BellowsDraught : 0);
        // Counted down after the draught is taken, so the step in which the pumping ends still
        // gets the bellows.
        _pumpLeft = Math.Max(0, _pumpLeft - seconds);

        var burnKj = 0.0;
        var flameC = 0.0;
        if (Lit && draught > 0)
        {
            (burnKj, flameC) = Burn(seconds, draught, status);
            heatKj += burnKj;
            LitSeconds += seconds;
        }
        // Charring needs no draught at all, so air below ShutBelow with no bellows.
        if (draught <= 0 && TemperatureC >= KindlingC)
            heatKj += Char(seconds, status);
        heatKj += Transform(seconds, status, draught > 0);
        Melt(seconds, status, draught > 0);
        // Loss is 16.5 kW per kelvin above ambient, in kJ. At 1000 °C with 20 °C ambient that is
        // 16 500 × 980 / 1000 = 16 170 kJ a second, about 20 °C a second on an 804 kJ/K furnace.
        heatKj -= LossWattsPerKelvin * (TemperatureC - _ambientC) * seconds / 1000;

        // The fire heats no further than its own flame; above it, only the other heat counts.
        var heatCapacity = BodyKjPerKelvin + ContentsKjPerKgKelvin * Contents.TotalKg;
        // Below the flame, the heat is clamped to the flame. Above it, the burn's own heat is left
        // out, so a cooler flame can't push a hotter furnace higher, but reactions and loss still
        // move it. With no flame the ceiling is 1950 °C, and the floor is always ambient.
        TemperatureC = flameC <= 0
            ? Math.Clamp(TemperatureC + heatKj / heatCapacity, _ambientC, 1950)
            : TemperatureC > flameC
                ? Math.Clamp(TemperatureC + (heatKj - burnKj) / heatCapacity, _ambientC, 1950)
                : Math.Clamp(TemperatureC + heatKj / heatCapacity, _ambientC, flameC);

        // The fire goes out only with no draught, below kindling heat, and nothing going on in any
        // process this step.
        if (Lit && draught <= 0 && TemperatureC < KindlingC && status.Count == 0)
            Lit = false;

        // Cooling, watching and looking come before the run and Auto, so those act on this step's
        // busy state and quiet time.
        Cool(seconds);
        Watch(seconds, status);
        Look(seconds);
        Charring = status.Contains("Charring");
        Status = status.Count > 0
            ? string.Join(", ", status.Distinct())
            : Casting is not null || RackCooling
                ? "Cooling the cast"
                : TemperatureC > _ambientC + 30 ? (Lit ? "Burning" : "Cooling") : "Cold";
        // Run comes before Auto. The two never act together, since each refuses to start while the
        // other works.
        Run(seconds);
        WorkAuto(seconds, status);
    }

    private (double Kj, double FlameC) Burn(double seconds, double draught, List<string> status)
    {
        var fuels = Contents.Entries.Where(e => _chemistry[e.Item].HeatingMjPerKg > 0).ToList();
        var fuelKg = fuels.Sum(e => e.Stack.MassKg);
        // An empty bed puts the fire out, so the shares below never divide by zero.
        if (fuelKg <= Epsilon)
        {
            Lit = false;
            Saw("The fire has gone out: there's nothing left to burn.");
            return (0, 0);
        }

        var kj = 0.0;
        var weighted = 0.0;
        foreach (var (item, stack) in fuels)
        {
            var process = _chemistry[item];
            // Each fuel burns by its share of the bed. Draught 1.6 for 1 s over 30 kg and 10 kg of
            // fuel burns 1.2 kg and 0.4 kg.
            var burnt = Contents.Remove(item, BurnKgPerSecond * draught * seconds * stack.MassKg / fuelKg).MassKg;
            var released = burnt * process.HeatingMjPerKg * 1000;
            kj += released;
            weighted += released * process.FlameC;
            Fume(item, process, burnt);
            if (burnt > Epsilon) Sight(SightKind.Burns, item);
        }
        status.Add(Pumping ? "Roaring" : "Burning");
        // The flame is weighted by the heat each fuel released this step, not by its mass.
        return (kj, kj > Epsilon ? weighted / kj : 0);
    }

    // With the air shut and the bed hot, what chars turns to charcoal.
    private double Char(double seconds, List<string> status)
    {
        var kj = 0.0;
        var charring = Contents.Entries.Where(e => _chemistry[e.Item].Chars).ToList();
        var charringKg = charring.Sum(e => e.Stack.MassKg);
        foreach (var (item, stack) in charring)
        {
            var process = _chemistry[item];
            // Charring runs at 6 kg/s, shared by mass among what chars and capped at what each
            // stack holds.
            var charred = Contents.Remove(item, Math.Min(stack.MassKg, CharKgPerSecond * seconds * stack.MassKg / charringKg)).MassKg;
            Contents.Add("charcoal", charred * process.CharcoalPerKg);
            // Half the charring heat counts. The sign of CharringMjPerKg decides whether it heats
            // or cools.
            kj -= charred * process.CharringMjPerKg * 1000 * ReactionHeatShare;
            if (charred > Epsilon)
            {
                Sight(SightKind.TurnsInto, item, "charcoal", "with the air shut");
                Sight(SightKind.Smell, item, "", "thick, sharp smoke");
            }
        }
        // "Charring" shows only when the net heat came out above zero.
        if (kj > 0) status.Add("Charring");
        return kj;
    }

    // What is hot enough to change does, a whole unit at a time where it has one: ores smelt with charcoal, and the rest calcines or boils off.
    private double Transform(double seconds, List<string> status, bool air)
    {
        var kj = 0.0;
        // Partial progress is dropped once none of an item is left, so a later charge of it starts
        // from nothing.
        foreach (var gone in _unitsTurning.Keys.Where(k => Contents.MassOf(k) <= Epsilon).ToList())
            _unitsTurning.Remove(gone);

        foreach (var (item, stack) in Contents.Entries.ToList())
        {
            var process = _chemistry[item];
            if (process.TransformAtC is not { } atC || TemperatureC < atC || process.TransformNeedsAir && !air) continue;

            var ore = _chemistry.Items[item].Kind == ItemKind.Ore;
            // Pace ramps with heat: 0.2 right at the transform point, full from 80 °C above it. At
            // 30 °C above, the pace is 0.5, or 25 kg a second.
            var pace = Math.Min(1, (TemperatureC - atC + 20) / 100);
            var kg = Math.Min(stack.MassKg, TransformKgPerSecond * pace * seconds);
            var grade = ore ? stack.Grade : 1;
            if (process.DravonMolesPerKg > 0)
            {
                var have = Contents.Entries.Sum(e => e.Stack.MassKg * _chemistry[e.Item].ReductantMolesPerKg);
                // Reduction needs dravon moles per kg, times the grade for ores. When the
                // reductant is short, the kg is cut to what it covers and all of it is used.
                var need = kg * grade * process.DravonMolesPerKg;
                if (have < need)
                {
                    kg *= have / Math.Max(need, Epsilon);
                    need = have;
                    status.Add("Out of charcoal");
                }
                UseReductant(need);
            }

            var unitKg = _chemistry.Items[item].UnitKg;
            if (unitKg > 0)
            {
                // An item with a unit mass turns a whole unit at a time, and its kg so far waits
                // in _unitsTurning. With a 2 kg unit at 0.5 kg a step, a unit turns every fourth
                // step. A last stack smaller than a unit turns whole. The reductant was already
                // used for each step's kg above.
                var unit = Math.Min(unitKg, stack.MassKg);
                var turned = _unitsTurning.GetValueOrDefault(item) + kg;
                kg = Math.Min(stack.MassKg, Math.Floor(turned / unit + 1e-9) * unit);
                _unitsTurning[item] = Math.Max(0, turned - kg);
            }
            if (kg <= Epsilon) continue;

            var taken = Contents.Remove(item, kg);
            // Ores yield by their mineral mass, and the rest of the ore is slag. Other items yield
            // by their full mass, with SlagPerKg of slag.
            var basisKg = ore ? taken.MineralKg : taken.MassKg;
            foreach (var (product, share) in process.Yields)
                Contents.Add(product, basisKg * share);
            Contents.Add("slag", ore ? taken.MassKg - taken.MineralKg : taken.MassKg * process.SlagPerKg);
            Fume(item, process, basisKg);
            SeeTransform(item, process);
            // Only half the reaction heat reaches the furnace (ReactionHeatShare).
            kj -= basisKg * process.TransformMjPerKg * 1000 * ReactionHeatShare;
            status.Add(ore ? "Smelting" : BoilsAway(process) ? "Boiling off" : "Calcining");
        }
        return kj;
    }

    private bool BoilsAway(ItemProcess process) =>
        process.Yields.Count == 0 && process.Fumes.Count > 0 && _chemistry.Items[process.Item].Kind != ItemKind.Ore;

    // Molten metals run together into one melt. A metal that takes up small atoms dissolves charcoal with the air shut, up to 4.5% of the melt, and loses it again with the fire blowing.
    private void Melt(double seconds, List<string> status, bool air)
    {
        var items = _chemistry.Items;
        var molten = Contents.Entries
            .Select(e => (e.Item, Kg: e.Stack.MassKg, Mix: items.MixOf(e.Item)))
            .Where(e => e.Mix is not null && TemperatureC >= Chemistry.MetalRules.Of(e.Mix).MeltC)
            .ToList();
        if (molten.Count == 0)
        {
            // With nothing molten, any dravon waiting in the melt is dropped.
            _molten = false;
            _dravonWaiting = 0;
            return;
        }

        if (!_molten)
        {
            Saw(molten.Count > 1 ? "The metals in the crucible have run together." : "Metal is molten in the crucible.");
            _molten = true;
        }
        foreach (var (item, _, _) in molten)
            Sight(SightKind.Melts, item);
        status.Add("Metal molten");

        var masses = molten
            .SelectMany(m => m.Mix!.Parts.Select(p => (Element: p.Element, Kg: m.Kg * p.Percent / 100)))
            .ToList();
        var dravon = items.Elements.BySymbol("Dv");
        // The base metal is the first metal in the mix named from the element masses. Only it
        // decides whether dravon is taken up.
        var baseMetal = Chemistry.MetalMix.FromMasses(masses, 3).Parts.First(p => Chemistry.Bonding.IsMetal(p.Element)).Element;
        if (Chemistry.MetalRules.TakesUpSmallAtoms(baseMetal))
        {
            // dravonKg counts the dravon already in the mixes plus what is waiting. metalKg is the
            // melt without any dravon.
            var dravonKg = masses.Where(m => m.Element == dravon).Sum(m => m.Kg) + _dravonWaiting;
            var metalKg = masses.Sum(m => m.Kg) - dravonKg + _dravonWaiting;
            if (!air)
            {
                // Saturation is 4.5% of the melt: dravon / (metal + dravon) = 0.045. So 100 kg of
                // metal holds at most 4.5 / 95.5 × 100 ≈ 4.71 kg.
                var saturatedKg = 0.045 / 0.955 * metalKg;
                // Taken up at 0.25% of the metal mass a second, e.g. 0.25 kg/s for 100 kg, and
                // never past saturation. Past it, the amount asked is negative and TakeDravon
                // takes nothing.
                var dissolved = TakeDravon(Math.Min(TakeUpDravonShare * metalKg * seconds, saturatedKg - dravonKg));
                if (dissolved > Epsilon)
                {
                    _dravonWaiting += dissolved;
                    status.Add("Charcoal dissolving into the metal");
                }
            }
            else if (Lit && dravonKg > Epsilon)
            {
                // Burnt out at the same 0.25% a second, never more than there is.
                _dravonWaiting -= Math.Min(dravonKg, BurnOutDravonShare * metalKg * seconds);
                status.Add("Sparks fly from the metal");
            }
        }

        var slackKg = masses.Sum(m => m.Kg) * 1e-5;
        // A single molten item with no dravon waiting (within 1e-5 of the melt mass) is left as it
        // is rather than re-mixed each step.
        if (molten.Count == 1 && Math.Abs(_dravonWaiting) < slackKg) return;

        // All molten stacks come out and are replaced by one merged item.
        foreach (var (item, itemKg, _) in molten)
            Contents.Remove(item, itemKg);
        masses.Add((dravon, _dravonWaiting));
        var merged = masses
            .GroupBy(m => m.Element)
            .Select(g => (Element: g.Key, Kg: Math.Max(0, g.Sum(m => m.Kg))))
            .ToList();
        var (mix, mixKg, slagKg) = Chemistry.MetalMix.Named(merged, 3)!.Value;
        Contents.Add(items.ItemFor(mix), mixKg);
        // Dravon beyond what the named mix holds stays waiting. It is taken off slagKg so it
        // doesn't go to the slag.
        var waiting = Math.Max(0, merged.Where(m => m.Element == dravon).Sum(m => m.Kg) - mix.PercentOf("Dv") / 100 * mixKg);
        _dravonWaiting = waiting;
        AddSlag(slagKg - waiting);
    }

    private bool RackCooling => _rack.Any(s => !s.Cool);

    private void Cool(double seconds)
    {
        var items = _chemistry.Items;
        for (var i = 0; i < _rack.Count; i++)
        {
            var slot = _rack[i];
            if (slot.Cool) continue;
            _rack[i] = slot with { SecondsLeft = Math.Max(0, slot.SecondsLeft - seconds) };
            // Said once, on the step the slot's time runs out.
            if (!_rack[i].Cool) continue;
            var part = items[slot.Part];
            _events.Add(slot.Short
                ? Invariant($"The short pour has cooled: {slot.Kg:0.##} kg of {items[part.MadeOf!].Name.ToLowerInvariant()}, scrap to melt again.")
                : "The " + part.Name.ToLowerInvariant() + " has cooled in its mould, ready to take out.");
        }

        if (Casting is not { } casting) return;
        var left = casting.TimeLeft - seconds;
        if (left > 0)
        {
            Casting = casting with { TimeLeft = left };
            return;
        }
        Done.Add(casting.Item, casting.Kg);
        Casting = null;
        _events.Add(Invariant($"The ingot has cooled: {casting.Kg:0.##} kg of {items[casting.Item].Name.ToLowerInvariant()}, ready to take out."));
    }

    private void Watch(double seconds, List<string> status)
    {
        _busy = status.Any(s => s is "Smelting" or "Calcining" or "Boiling off" or "Charring"
            or "Charcoal dissolving into the metal" or "Sparks fly from the metal");
        _wasBusySinceStep |= _busy;
        _quietSeconds = _busy ? 0 : _quietSeconds + seconds;
        _sinceStep += seconds;
    }

    // A step done by hand is written down with what it waited for: the charge settling, a change of heat, or time.
    private void Record(ProcedureStep step)
    {
        if (_running is not null || Auto is not null) return;
        var wait = WaitKind.None;
        var until = 0.0;
        if (_recording.Count > 0)
        {
            // One wait per step, tried in this order: the charge settled after being busy, then a
            // change of 40 °C or more, then 3 seconds or more.
            if (_wasBusySinceStep && !_busy)
                wait = WaitKind.Settled;
            else if (Math.Abs(TemperatureC - _temperatureAtStep) >= 40)
            {
                var hotter = TemperatureC > _temperatureAtStep;
                wait = hotter ? WaitKind.HotterThan : WaitKind.CoolerThan;
                // Rounded by 25 °C back toward the start, so a replay waits for a heat the hand
                // run passed. Rising to 963 °C gives HotterThan 950, and falling to 612 °C gives
                // CoolerThan 625.
                until = (hotter ? Math.Floor(TemperatureC / 25) : Math.Ceiling(TemperatureC / 25)) * 25;
            }
            else if (_sinceStep >= 3)
            {
                wait = WaitKind.Seconds;
                until = Math.Round(_sinceStep);
            }
        }
        // The bellows are noted only on a step that waits, and only if pumped by hand since the
        // last step.
        _recording.Add(step with { Wait = wait, Until = until, Bellows = wait != WaitKind.None && _pumpedSinceStep });
        _sinceStep = 0;
        _temperatureAtStep = TemperatureC;
        _wasBusySinceStep = _busy;
        _pumpedSinceStep = false;
    }

    private void Finish()
    {
        // Nothing is finished while Auto is at work.
        if (Auto is not null) return;
        // Only a hand run that put something in becomes "the same again".
        if (_running is null && _recording.Any(s => s.Kind == StepKind.PutIn))
            LastRun = _recording.ToList();
        if (_running is null && _log is { } log)
        {
            // A replayed run's log keeps the steps it was started with, and a hand log keeps the
            // recording.
            _finishedRuns.Add(log.Finished(log.Steps
                ?? (_recording.Any(s => s.Kind == StepKind.PutIn) ? _recording.ToList() : [])));
            _log = null;
        }
        _recording.Clear();
        _recordingOpen = false;
    }

    private void SeeTransform(string item, ItemProcess process)
    {
        // "|" is the key Sight makes for an empty other and text, so this asks whether the boiling
        // was already seen.
        if (BoilsAway(process) && !_sighted.Contains((SightKind.Boils, item, "|")))
        {
            Sight(SightKind.Boils, item);
            Saw(_chemistry.Items[item].Name + " boils away.");
        }
        if (process.Yields.Count > 0)
        {
            var how = process.DravonMolesPerKg > 0 ? "with charcoal" : process.TransformNeedsAir ? "in open air" : "";
            Sight(SightKind.TurnsInto, item, process.Yields[0].Item1, how);
        }
        if (process.TransformNeedsAir)
        {
            Sight(SightKind.Smell, item, "", "sour, choking fumes");
            if (CompositionOf(item) is { } composition && composition.Shares.Any(s => s.Item1.Symbol == "Mv"))
                Sight(SightKind.Smell, item, "", "a smell of garlic");
        }
    }

    // What can be seen of the fire: flame colours, and what sits in it without burning. Put out, it is all new again.
    private void Look(double seconds)
    {
        if (Lit && TemperatureC >= FlameSeenFromC)
        {
            foreach (var (item, _) in Contents.Entries)
            {
                var composition = CompositionOf(item);
                if (composition is not null && _chemistry.Items.Contains(item))
                {
                    Sight(SightKind.Flame, item, "", Research.Flames.FlameOf(composition, _chemistry.Items[item]));
                    var tint = Research.Flames.TintOf(composition);
                    // Each tint is said once, keyed with an empty item so it is shared by
                    // everything that gives it.
                    if (tint is not null && _sighted.Add((SightKind.Flame, "", tint)))
                        Saw("The flames turn " + tint + ".");
                }
                if (_chemistry[item].HeatingMjPerKg <= 0 && !_chemistry[item].Chars)
                {
                    _unburntSeconds[item] = _unburntSeconds.GetValueOrDefault(item) + seconds;
                    // Something that neither burns nor chars is noted after 30 seconds in a lit
                    // fire at 500 °C or more, summed over steps.
                    if (_unburntSeconds[item] >= DoesntBurnSeconds)
                        Sight(SightKind.DoesntBurn, item);
                }
            }
        }
        // Going out clears what has been seen, so the next fire reports it all again.
        if (_wasLit && !Lit)
        {
            _sighted.Clear();
            _unburntSeconds.Clear();
        }
        _wasLit = Lit;
        _log?.Watch(seconds, TemperatureC, Air, Pumping);
    }

    // Carries the run on: each step waits for what it was written down with, then is done; a step that waits too long gives the run up.
    private void Run(double seconds)
    {
        if (_running is not { } steps) return;
        while (_runStep < steps.Count)
        {
            var step = steps[_runStep];
            // A tick's seconds count once, for the first step. Steps that are ready at once after
            // it are done in the same tick with no further time.
            _runWaited += seconds;
            seconds = 0;
            _runBusy |= _busy;

            var waited = step.Wait switch
            {
                WaitKind.Seconds => _runWaited >= step.Until,
                WaitKind.HotterThan => TemperatureC >= step.Until,
                WaitKind.CoolerThan => TemperatureC <= step.Until,
                WaitKind.Settled => _runBusy && _quietSeconds >= SettledSeconds && Casting is null && !RackCooling,
                _ => true,
            };
            var ready = waited && step.Kind switch
            {
                StepKind.Pour or StepKind.PourMould => Contents.Entries.Any(e => PlaceOf(e.Item) == StationPlace.Crucible),
                StepKind.TakeOut => !RackCooling,
                _ => true,
            };
            if (!ready)
            {
                // While it waits, a step recorded with the bellows keeps them going.
                if (step.Bellows) _pumpLeft = 1;
                // After 900 seconds on one step the run stops, and what's left in the hopper goes
                // to Done.
                if (_runWaited > GiveUpSeconds)
                {
                    _events.Add("The run gave up waiting (" + step.Describe(_chemistry.Items) + ").");
                    Stop();
                }
                return;
            }

            switch (step.Kind)
            {
                case StepKind.PutIn:
                    var put = Hopper.Remove(step.Item, step.Kg);
                    Contents.Add(step.Item, put.MassKg, put.MineralKg);
                    _log?.Put(step.Item, put.MassKg);
                    break;
                case StepKind.Light:
                    if (!Light())
                        _events.Add("The run couldn't light the fire: there's nothing to kindle it.");
                    break;
                case StepKind.Air:
                    Air = VentAt(step.Value);
                    break;
                case StepKind.Pour:
                    Pour();
                    break;
                case StepKind.PourMould:
                    // The mould is matched by what it casts and its kind, not by item key.
                    var mould = Hopper.Entries.Select(e => e.Item).FirstOrDefault(m => SameMould(m, step.Item));
                    var failed = mould is null ? "it has no mould for it." : PourMould(Hopper, mould);
                    if (failed is not null)
                        _events.Add($"The run couldn't pour into the mould: {char.ToLowerInvariant(failed[0])}{failed[1..]}");
                    break;
                // The take-out step sends hearth items and cooled moulds to Done, with no room
                // limit.
                default:
                    foreach (var (item, stack) in Contents.Entries.Where(e => PlaceOf(e.Item) == StationPlace.Hearth).ToList())
                    {
                        var took = Contents.Remove(item, stack.MassKg);
                        var (comesOut, kg) = ComesOutAs(item, took.MassKg);
                        Done.Add(comesOut, kg, took.MineralKg);
                    }
                    foreach (var slot in _rack.Where(s => s.Cool).ToList())
                    {
                        _rack.Remove(slot);
                        foreach (var (part, kg) in Unmould(slot))
                            Done.Add(part, kg);
                    }
                    break;
            }
            _runStep++;
            _runWaited = 0;
            _runBusy = false;
        }
        // Whatever the steps didn't use comes back with what's done.
        EmptyHopper();
        _running = null;
        _events.Add("The run is finished. What it made is ready to take out.");
    }

    private bool SameMould(string carried, string wanted) =>
        _chemistry.Items[carried].Kind == ItemKind.Mould
        && _chemistry.Items.MouldOf(carried) is { } have
        && _chemistry.Items.MouldOf(wanted) is { } want
        && have.Casts == want.Casts
        && have.Kind.Key == want.Kind.Key;

    // Takes up to the given kg of dravon from the reductants; what else is in them goes to the slag.
    private double TakeDravon(double kg)
    {
        var taken = 0.0;
        foreach (var (item, stack) in Contents.Entries.Where(e => _chemistry[e.Item].ReductantMolesPerKg > 0).ToList())
        {
            if (kg - taken <= Epsilon) break;
            var purity = _chemistry.Items[item].Purity;
            // Purity is the dravon share of the reductant. At 0.9, 1 kg of dravon uses 1.11 kg,
            // and 0.11 kg goes to slag.
            var used = Contents.Remove(item, Math.Min(stack.MassKg, (kg - taken) / purity)).MassKg;
            taken += used * purity;
            Contents.Add("slag", used * (1 - purity));
        }
        return taken;
    }

    private void UseReductant(double moles)
    {
        foreach (var (item, stack) in Contents.Entries.Where(e => _chemistry[e.Item].ReductantMolesPerKg > 0).ToList())
        {
            if (moles <= Epsilon) return;
            var molesPerKg = _chemistry[item].ReductantMolesPerKg;
            // Taken stack by stack until the moles are covered, and the impure part goes to slag.
            var used = Contents.Remove(item, Math.Min(stack.MassKg, moles / molesPerKg)).MassKg;
            moles -= used * molesPerKg;
            AddSlag(used * (1 - _chemistry.Items[item].Purity));
        }
    }

    // The log of one run: what went in and came out, the peak heat and the air at it, how long, and what was seen.
    private sealed class RunLog
    {
        private readonly Dictionary<string, double> _in = new(StringComparer.Ordinal);
        private readonly Dictionary<string, double> _out = new(StringComparer.Ordinal);
        private readonly List<string> _seen = [];
        private double _peakC;
        private double _air;
        private double _seconds;

        public RunLog(IReadOnlyList<ProcedureStep>? steps, double startC, double air)
        {
            _peakC = startC;
            _air = air;
            Steps = steps;
        }

        public IReadOnlyList<ProcedureStep>? Steps { get; }
        public bool Bellows { get; set; }

        public void Put(string item, double kg) => _in[item] = _in.GetValueOrDefault(item) + kg;
        public void Took(string item, double kg) => _out[item] = _out.GetValueOrDefault(item) + kg;

        public void Saw(string text)
        {
            // Keeps the first 8 different lines.
            if (_seen.Count < SeenKept && !_seen.Contains(text))
                _seen.Add(text);
        }

        public void Watch(double seconds, double temperatureC, double air, bool pumping)
        {
            _seconds += seconds;
            Bellows |= pumping;
            // The air noted is the air at the peak heat.
            if (temperatureC > _peakC)
                (_peakC, _air) = (temperatureC, air);
        }

        public FurnaceRun Finished(IReadOnlyList<ProcedureStep> steps) =>
            new(steps, Amounts(_in), Amounts(_out), _peakC, _seconds, _air, Bellows, [.. _seen]);

        private static List<ItemAmount> Amounts(Dictionary<string, double> kg) =>
            kg.Where(e => e.Value > Epsilon)
                .Select(e => new ItemAmount { Item = e.Key, Kg = Math.Round(e.Value, 3) })
                .ToList();
    }
}
