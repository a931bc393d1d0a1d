using System.Globalization;
using Brarato.Core.Chemistry;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// A bench for doing chemistry with: a brazier, vessels standing on its places, a filter with a vessel under it,
/// an acid hood that draws fumes off, and a balance. It keeps its own inventories, so a mistake with fuel or
/// reagents loses those units rather than conjuring new ones, and what is taken off it is filed as finished work
/// along with what was used and how it was worked.
/// </summary>
public sealed class ChemistryBench
{
    /// <summary>The named places besides the lettered ones: the brazier top, under the filter, the filter itself and the balance.</summary>
    public const string Heat = "heat", Under = "under", Filter = "filter", Balance = "balance";

    /// <summary>The places a vessel can stand.</summary>
    public static IReadOnlyList<string> Places { get; } = ["a", "b", "c", "d", Heat, Under];

    public static bool IsPlace(string place) => Places.Contains(place, StringComparer.Ordinal);

    public static string PlaceWords(string place) => place switch { Heat => "on the brazier", Under => "under the filter", Filter => "in the filter", _ => "at " + place.ToUpperInvariant() };

    /// <summary>The length of one tick: time is stepped in these rather than in whatever slices it arrives.</summary>
    public const double TickSeconds = 0.5;

    /// <summary>A call to <see cref="Step"/> runs at most this many ticks: past it the rest of the time is left, not queued.</summary>
    public const int MostTicks = 120;

    /// <summary>
    /// What the brazier holds of fuel, and the mass that burns per second while it is lit, scaled by the air.
    /// 5 kg of fuel against this is roughly three hours of burning.
    /// </summary>
    public const double BrazierHoldsKg = 5d, BurnKgPerSecond = 0.0005;

    /// <summary>What the brazier loses to the air per kelvin above it, and its heat capacity.</summary>
    public const double BrazierLossWattsPerKelvin = 15, BrazierKjPerKelvin = 1;

    /// <summary>How hot the brazier must be to light without fuel that catches of itself, and the heat it is raised to when lit.</summary>
    public const double KindlingC = 300;

    /// <summary>What a vessel on the brazier exchanges with it per kelvin, and what a vessel loses to the air per kelvin.</summary>
    public const double OnBrazierWattsPerKelvin = 15, InAirWattsPerKelvin = 2;

    /// <summary>What the filter keeps of the liquid poured through it, and what it holds of solids.</summary>
    public const double FilterKeeps = 0.1, FilterHoldsKg = 3;

    /// <summary>How much the balance holds, and how strong an acid must be to burn the hands that tip it out, and how badly.</summary>
    public const double BalanceHoldsKg = 5, SpillAcidShare = 0.2, SpillHealthPerKg = 30, SpillMostHealth = 30;

    /// <summary>How much harm each kilogram of fumes breathed does, and how far the fumes reach.</summary>
    public const double FumesHealthPerKg = 200, FumesReachM = 4;

    /// <summary>How strong and how hot a vessel's acid is before its contents may spit.</summary>
    public const double SpitsAcidShare = 0.4, SpitsFromC = 60, SpitHealth = 3, SpitReachM = 2;

    /// <summary>How long a lump goes on not dissolving before an onlooker is told.</summary>
    public const double DoesntDissolveSeconds = 60;

    /// <summary>The liquid a vessel may hold and still count as dry.</summary>
    public const double DampKg = 0.005;

    /// <summary>How many of the things said of the bench a finished piece of work keeps.</summary>
    public const int SeenKept = 8;

    /// <summary>How many kinds of lump a vessel's look names before counting the rest.</summary>
    public const int LumpsSaid = 4;

    /// <summary>
    /// A mass of a milligram or less counts as nothing throughout.
    /// </summary>
    private const double Epsilon = 1e-6;

    /// <summary>The filter cloth, held as a vessel so what is caught in the filter is handled like any other contents.</summary>
    private static readonly VesselInfo Cloth = new() { HoldsKg = FilterHoldsKg, MaxC = 250 };

    private readonly ItemChemistry _chemistry;
    private readonly double _ambientC;

    private readonly Dictionary<string, Vessel> _vessels = new(StringComparer.Ordinal);
    private readonly Dictionary<Vessel, Watched> _watched = [];

    private readonly List<string> _events = [], _seen = [];
    private readonly List<ChemistryHarm> _harms = [];
    private readonly List<Sighting> _sightings = [];

    /// <summary>The harmful gases given off, in kilograms, accumulated until <see cref="TakeFumes"/> takes them.</summary>
    private readonly Dictionary<string, double> _fumes = new(StringComparer.Ordinal);

    private readonly List<ChemistryWork> _finished = [];
    private readonly Inventory _in = new();

    /// <summary>The fuel on the brazier.</summary>
    public Inventory Fuel { get; } = new();

    /// <summary>How much air the brazier has, as a fraction of full: it scales the burn.</summary>
    public double Air { get; private set; } = 1;

    public string Worker { get; set; } = "";
    private double _pending, _fumesBreathedKg, _peakC;
    private bool _stirred;
    private int _filtered;
    private bool _boiledDry;
    private List<string> _hands = [];
    private const string GritRgb = "#8C877C";

    public ChemistryBench(ItemChemistry chemistry, double ambientC = 20)
    {
        _chemistry = chemistry;
        _ambientC = ambientC;
        BrazierC = _peakC = ambientC;
        // The cloth starts at ambient. Because it is not in _vessels, Tick never steps or watches
        // it.
        Cake = new Vessel(chemistry, Cloth, ambientC);
    }

    /// <summary>What stands where: no entry is nothing there.</summary>
    public IReadOnlyDictionary<string, Vessel> Vessels => _vessels;

    /// <summary>What is caught in the filter.</summary>
    public Vessel Cake { get; }

    /// <summary>How hot the brazier's top is, in °C.</summary>
    public double BrazierC { get; private set; }

    public bool Lit { get; private set; }
    public bool Hood { get; set; }

    /// <summary>The last reading: the place named and the mass weighed, for the client to say what it was.</summary>
    public (string Place, double Kg)? LastWeighing { get; private set; }

    /// <summary>What the brazier is doing, as a client says of it.</summary>
    public string Status => Lit ? "Burning" : BrazierC > _ambientC + 30 ? "Cooling" : "Cold";

    private ItemRegistry Items => _chemistry.Items;

    /// <summary>This place's vessel, or null.</summary>
    public Vessel? At(string place) => _vessels.GetValueOrDefault(place);

    /// <summary>Whether an item is a vessel that can stand on the bench.</summary>
    public static bool IsVessel(ItemRegistry items, string item) => items.Contains(item) && items[item].Vessel is { HoldsKg: > 0 };

    /// <summary>Whether an item is a fuel the brazier can burn.</summary>
    public bool IsFuel(string item) => Items.Contains(item) && Items[item] is
    {
        Kind: ItemKind.Fuel,
        Chains: null,
    }
        && _chemistry[item].HeatingMjPerKg > 0;

    /// <summary>
    /// Puts from the workspace onto a place: fuel on the brazier, else a vessel, else reagent into the vessel
    /// standing there. Returns what went on, in kilograms, or why not.
    /// </summary>
    public (double Kg, string? Error) PutIn(string place, string item, double kg, double mineralKg = 0)
    {
        if (!Items.Contains(item) || !double.IsFinite(kg) || kg <= Epsilon)
            return (0, "There's nothing to put in.");
        if (!IsPlace(place))
            return (0, "There's no such place on the bench.");

        // The fuel: the brazier's top holds what the brazier burns, and nothing else.
        if (place == Heat && IsFuel(item))
        {
            var left = BrazierHoldsKg - Fuel.TotalKg;
            if (left <= Epsilon)
                return (0, string.Create(CultureInfo.InvariantCulture, $"The brazier holds no more fuel: {BrazierHoldsKg:0} kg at most."));
            // Capped at what the brazier has left: with 4.2 kg on it, at most 0.8 kg more goes on.
            // Fuel counts neither as an input of the work nor as a hand in it.
            Fuel.Add(item, Math.Min(kg, left), 0);
            return (Math.Min(kg, left), null);
        }

        var type = Items[item];

        // A vessel is taken out of the workspace and stood where the bench puts it.
        if (IsVessel(Items, item))
        {
            if (_vessels.ContainsKey(place)) return (0, "There's a vessel there already.");
            if (kg < type.UnitKg - Epsilon) return (0, "Only a whole one goes on the bench.");
            _vessels[place] = new Vessel(_chemistry, item, _ambientC);
            Hand();
            // Only one unit is stood on the bench whatever kg was offered, so the caller takes off
            // UnitKg rather than the amount asked.
            return (type.UnitKg, null);
        }

        var vessel = At(place);
        if (vessel is null)
            return (0, IsFuel(item) ? "Fuel goes on the brazier." : "Put a vessel there first.");

        // Fuel reaching here was put somewhere other than the brazier, because the branch above
        // catches fuel on Heat.
        if (vessel.Refuses(item) is { } why)
            // Fuel in a vessel is the commonest mistake, and is said plainly rather than wasted.
            return (0, IsFuel(item) ? "Fuel goes on the brazier, not in a vessel." : why);

        var room = vessel.RoomFor(item);
        if (room <= Epsilon)
            return (0, string.Create(CultureInfo.InvariantCulture, $"It's full: it holds {vessel.Info.HoldsKg:0.#} kg."));

        var actual = Math.Min(kg, room);
        // The mineral share goes in in the same proportion as the rest.
        var mineral = double.IsFinite(mineralKg) ? Math.Clamp(mineralKg, 0, kg) * actual / kg : 0;

        // Read before the addition, so Spat can tell whether this addition is what started the
        // spitting.
        var spits = Spits(vessel);
        vessel.Add(item, new ItemStack(actual, mineral));
        // Reagents are gathered here until File lists them as the inputs of the next finished
        // piece of work. Fuel and vessels are never gathered.
        _in.Add(item, actual, mineral);
        Hand();
        Spat(place, vessel, before: spits);
        return (actual, null);
    }

    /// <summary>Pours one vessel's contents into another, as much as the target has room for.</summary>
    public (double Kg, string? Error) Pour(string from, string to, double kg = 0, bool liquidOnly = false)
    {
        var source = At(from);
        if (source is null) return (0, "There's no vessel there to pour from.");
        if (from == to) return (0, "It can't be poured into itself.");

        var target = At(to);
        if (target is null) return (0, "There's no vessel there to pour into.");

        var liquid = source.LiquidKg;
        var solid = liquidOnly ? 0 : source.SolidKg;
        if (liquid + solid <= Epsilon)
            return (0, liquidOnly && source.SolidKg > Epsilon ? "There's no liquid in it to pour off." : "It's empty.");

        // What goes is a share of the contents, no more than the target has room for.
        var share = kg > Epsilon && double.IsFinite(kg) ? Math.Min(1, kg / (liquid + solid)) : 1.0;
        // Liquid and solid each have the full HoldsKg of room on their own. The share is the
        // smallest of what was asked and what each allows. A source with 1 kg of liquid, poured
        // into a 1 kg vessel already holding 0.6 kg of liquid, goes at most 0.4 of the way, solids
        // included.
        if (liquid > Epsilon)
            share = Math.Min(share, Math.Max(0, target.Info.HoldsKg - target.LiquidKg) / liquid);
        if (solid > Epsilon)
            share = Math.Min(share, Math.Max(0, target.Info.HoldsKg - target.SolidKg) / solid);
        if (share <= Epsilon) return (0, "There's no room in it.");

        var spits = Spits(target);
        // wash is passed only when the whole of the contents goes, solids too. A decant or a
        // partial pour never passes it.
        var taken = source.Take(share, liquidOnly ? 0 : share, lumps: !liquidOnly && share >= 1 - Epsilon);
        target.Put(taken);
        Hand();
        // A vessel poured out to nothing loses its watch record. When it is refilled, its fizzing,
        // colour and settling are said afresh.
        Emptied(source);

        Spat(to, target, before: spits);
        return (taken.Kg, null);
    }

    /// <summary>Pours the liquid off, leaving the settled solids in the vessel: what decanting is for.</summary>
    public (double Kg, string? Error) Decant(string from, string to, double kg = 0) => Pour(from, to, kg, liquidOnly: true);

    /// <summary>Moves a vessel from one place to another.</summary>
    public string? Move(string from, string to)
    {
        var vessel = At(from);
        if (vessel is null) return "There's no vessel there.";
        if (!IsPlace(to)) return "There's no such place on the bench.";
        if (_vessels.ContainsKey(to))
        {
            // Reached only with from occupied, so a move onto itself reads as already there.
            if (from == to) return "It's there already.";
            return "There's a vessel there already.";
        }

        _vessels.Remove(from);
        _vessels[to] = vessel;
        Hand();
        return null;
    }

    /// <summary>Sets whether a vessel is being stirred.</summary>
    public string? Stir(string place, bool on)
    {
        var vessel = At(place);
        if (vessel is null) return "There's no vessel there.";
        vessel.Stirred = on;
        // Turning stirring off does not clear _stirred. Once anything is stirred, the work stays
        // noted as stirred until it is filed.
        _stirred |= on;
        Hand();
        return null;
    }

    /// <summary>Pours a vessel onto the filter, for the vessel under it to catch the filtrate.</summary>
    public (double Kg, string? Error) FilterFrom(string from, double kg = 0)
    {
        if (from == Under) return (0, "It's under the filter: move it, and put another vessel there.");

        var source = At(from);
        if (source is null) return (0, "There's no vessel there.");

        var filtrate = At(Under);
        if (filtrate is null) return (0, "Put a vessel under the filter first.");

        var liquid = source.LiquidKg;
        var solid = source.SolidKg;
        if (liquid + solid <= Epsilon) return (0, "It's empty.");

        // What goes is no more than the vessel under the filter and the filter itself have room for.
        var share = kg > Epsilon && double.IsFinite(kg) ? Math.Min(1, kg / (liquid + solid)) : 1.0;
        if (liquid > Epsilon)
            share = Math.Min(share, Math.Clamp((filtrate.Info.HoldsKg - filtrate.LiquidKg - Cake.LiquidKg) / ((1 - FilterKeeps) * liquid), 0, 1));
        if (solid > Epsilon)
            share = Math.Min(share, Math.Max(0, FilterHoldsKg - Cake.SolidKg) / solid);
        if (share <= Epsilon)
            return (0, Cake.SolidKg >= FilterHoldsKg - Epsilon ? "The filter is full: take what's in it first." : "The vessel under the filter is full.");

        var spits = Spits(filtrate);
        var taken = source.Take(share, share, lumps: share >= 1 - Epsilon);
        Cake.Put(taken);
        // What the filter could not keep is what went through it as the filtrate, carrying whatever it had
        // dissolved.
        if (taken.LiquidKg > Epsilon && Cake.LiquidKg > Epsilon)
        {
            // through is the fraction of all the liquid on the cloth that passes, including what
            // earlier pours left there. So only FilterKeeps of this pour's liquid stays behind.
            // With 0.05 kg held and 1 kg poured, 1.05 kg sits on the cloth, through is 0.95 /
            // 1.05, and 0.95 kg reaches the vessel below, leaving 0.1 kg.
            var through = Math.Max(0, Cake.LiquidKg - FilterKeeps * taken.LiquidKg) / Cake.LiquidKg;
            // The solid share is zero, so everything caught stays on the cloth.
            filtrate.Put(Cake.Take(through, 0, lumps: false));
        }
        _filtered++;
        Hand();
        Emptied(source);
        Spat(Under, filtrate, before: spits);
        return (taken.Kg, null);
    }

    /// <summary>Scrapes what was caught in the filter into the vessel given, or into the first empty one.</summary>
    public (string Place, string? Error) ScrapeCake(string? place = null)
    {
        if (Cake.ContentsKg <= Epsilon) return ("", "There's nothing in the filter.");

        // With nowhere named, the first empty vessel not under the filter is where it goes.
        var target = place ?? Places.Where(p => p != Under).FirstOrDefault(p => At(p) is { } v && v.ContentsKg <= Epsilon);
        // Null only when no place was named and no empty vessel stands anywhere other than under
        // the filter. The brazier top counts here.
        if (target is null) return ("", "There's no empty vessel to scrape it into.");

        var vessel = At(target);
        if (vessel is null) return ("", "There's no vessel there.");
        // Liquid and solid must each fit whole, so a partial scrape is never made.
        if (Cake.LiquidKg > vessel.Info.HoldsKg - vessel.LiquidKg + Epsilon
            || Cake.SolidKg > vessel.Info.HoldsKg - vessel.SolidKg + Epsilon)
            return ("", "It won't all fit in that.");

        var spits = Spits(vessel);
        vessel.Put(Cake.Take(1, 1, lumps: true));
        Cake.Clear();
        Hand();
        Spat(target, vessel, before: spits);
        return (target, null);
    }

    /// <summary>Takes what is caught in the filter off it, as items.</summary>
    public IReadOnlyList<(string Item, ItemStack Stack)> TakeCake()
    {
        var taken = new List<(string Item, ItemStack Stack)>();
        if (Cake.ContentsKg <= Epsilon) return taken;

        // The burn is worked out before anything is taken, on the acid still in the cloth. Taking
        // the cake files it as finished work; Empty hands back the same items without filing.
        Spill(Cake, Filter);
        if (Cake.TakeSolids() is { } solid)
            taken.Add(solid);
        taken.AddRange(Cake.TakeLumps());
        Cake.Clear();
        Hand();
        File(taken);
        return taken;
    }

    /// <summary>Empties a place (or the filter), returning what was in it, one stack per item.</summary>
    public IReadOnlyList<(string Item, ItemStack Stack)> Empty(string place)
    {
        var taken = new List<(string Item, ItemStack Stack)>();
        var vessel = place == Filter ? Cake : At(place);
        if (vessel is null || vessel.ContentsKg <= Epsilon) return taken;
        Spill(vessel, place);
        if (vessel.TakeSolids() is { } solid)
            taken.Add(solid);
        taken.AddRange(vessel.TakeLumps());
        vessel.Clear();
        Hand();
        Emptied(vessel);
        return taken;
    }

    /// <summary>Weighs the vessel at a place, with what it holds, on the balance.</summary>
    public (double? Kg, string? Error) Weigh(string place)
    {
        var vessel = At(place);
        if (vessel is null) return (null, "There's no vessel there to weigh.");

        var kg = Items[vessel.Item].UnitKg + vessel.ContentsKg;
        // Half a gram over still rounds to what the balance holds.
        if (kg > BalanceHoldsKg + 0.0005)
            return (null, string.Create(CultureInfo.InvariantCulture, $"The balance weighs up to {BalanceHoldsKg:0} kg."));

        // Stored rounded to the gram, and the same rounded value is returned.
        LastWeighing = (place, Math.Round(kg, 3, MidpointRounding.AwayFromZero));
        return (LastWeighing.Value.Kg, null);
    }

    /// <summary>Takes an empty vessel off the bench and back into the workspace.</summary>
    public (string Item, double Kg, string? Error) TakeVessel(string place)
    {
        var vessel = At(place);
        if (vessel is null) return ("", 0, "There's no vessel there.");
        // A vessel that still holds something must be emptied first.
        if (vessel.ContentsKg > Epsilon) return ("", 0, "Empty it first.");

        _vessels.Remove(place);
        _watched.Remove(vessel);
        // Otherwise the last reading would name a vessel no longer there.
        if (LastWeighing?.Place == place) LastWeighing = null;
        return (vessel.Item, Items[vessel.Item].UnitKg, null);
    }

    /// <summary>Takes the liquid off a vessel as one item, where only one thing is dissolved in it.</summary>
    public ((string Item, ItemStack Stack)? Taken, string? Error) TakeLiquid(string place)
    {
        var vessel = At(place);
        if (vessel is null) return (null, "There's no vessel there.");
        if (vessel.LiquidKg <= Epsilon) return (null, "There's no liquid in it.");

        if (vessel.TakeLiquid() is not { } taken)
            return (null, "More than one thing is dissolved in it: it can't be carried off as it is.");

        Hand();
        Emptied(vessel);
        File([taken]);
        return (taken, null);
    }

    /// <summary>Takes what is settled at the bottom of a dry vessel as one item.</summary>
    public ((string Item, ItemStack Stack)? Taken, string? Error) TakeSolids(string place)
    {
        var vessel = At(place);
        if (vessel is null) return (null, "There's no vessel there.");
        if (vessel.Solids.Count == 0) return (null, "There's nothing at the bottom of it.");
        if (vessel.LiquidKg > DampKg) return (null, "It's wet: pour the liquid off, or boil it dry, first.");

        var solids = vessel.TakeSolids()!.Value;
        // Cleared only when no lumps remain, so lumps stay behind for TakeLumps.
        if (vessel.Lumps.Count == 0) vessel.Clear();
        Hand();
        Emptied(vessel);
        File([solids]);
        return (solids, null);
    }

    /// <summary>Takes the coarse solids off a place as items, each kept as it is rather than turned into dust.</summary>
    public IReadOnlyList<(string Item, ItemStack Stack)> TakeLumps(string place)
    {
        var vessel = At(place);
        if (vessel is null) return [];

        var lumps = vessel.TakeLumps();
        if (lumps.Count > 0)
        {
            Hand();
            Emptied(vessel);
            File(lumps);
        }
        return lumps;
    }

    /// <summary>Takes fuel off the brazier, up to what it holds.</summary>
    public ItemStack TakeFuel(string item, double kg) =>
        Fuel.Remove(item, double.IsFinite(kg) ? Math.Max(0, kg) : 0);

    /// <summary>
    /// Lights the brazier, if it has fuel and is either past kindling already or carrying fuel that catches.
    /// </summary>
    public bool Light()
    {
        // Below KindlingC at least one fuel on the brazier must be one that catches of itself.
        // Past it, any fuel will do.
        if (Fuel.TotalKg <= Epsilon
            || (BrazierC < KindlingC && !Fuel.Entries.Any(e => _chemistry[e.Item].Chars)))
            return false;
        Lit = true;
        // Already past kindling it stays as hot as it is; lighting never cools it.
        BrazierC = Math.Max(BrazierC, KindlingC);
        return true;
    }

    /// <summary>Sets how much air the brazier has, as a fraction of full; it scales the burn.</summary>
    public void SetAir(double air) => Air = double.IsFinite(air) ? Math.Clamp(air, 0, 1) : Air;

    /// <summary>
    /// Advances the bench by <paramref name="seconds"/>, in whole ticks, then reports the harm done by the
    /// fumes breathed so far.
    /// </summary>
    public void Step(double seconds)
    {
        // Written as !(seconds > 0) so that NaN is turned away along with zero and negatives.
        if (!(seconds > 0) || !double.IsFinite(seconds)) return;
        _pending += seconds;

        // Time is stepped in whole ticks, at most MostTicks a call; what is left over is kept for the next call,
        // but never more than a tick of it.
        var ticks = 0;
        // The 1e-9 slack lets sums that drift just under a tick, such as 0.1 + 0.4, still run one,
        // so _pending may end a hair below zero. The post-increment stops the loop after exactly
        // MostTicks ticks.
        while (_pending >= TickSeconds - 1e-9 && ticks++ < MostTicks)
        {
            _pending -= TickSeconds;
            Tick(TickSeconds);
        }
        // With the cap, Step(100) runs 120 ticks, or 60 s, and keeps only 0.5 s of the 40 s left
        // over, rather than catching up on later calls.
        _pending = Math.Min(_pending, TickSeconds);

        // Every whole unit of harm in the fumes breathed so far is reported; the rest is kept.
        var harmed = Math.Floor(_fumesBreathedKg * FumesHealthPerKg);
        // This runs even when the call ran no tick. At 0.012 kg breathed the product is 2.4, so 2
        // is reported and 0.002 kg stays for the next call.
        if (harmed >= 1)
        {
            _fumesBreathedKg -= harmed / FumesHealthPerKg;
            _harms.Add(new ChemistryHarm(ChemistryHarmKind.Fumes, harmed,
                "Choking, sharp fumes from the bench catch in your throat.", FumesReachM));
        }
    }

    public VesselLooks? LooksAt(string place) => place == Filter ? LooksOf(Cake) : _vessels.TryGetValue(place, out var v) ? LooksOf(v) : null;

    public VesselLooks LooksOf(Vessel vessel)
    {
        // What the bottom is.
        var (bottom, bottomRgb) = WetItems.SolidsLook(Items, vessel.Solids);

        if (vessel.ContentsKg <= Epsilon)
            return new("Empty.", "", SaltColours.Rgb("white", true), GritRgb, "");

        // What the liquid is, as the work would name it rather than as the item table does.
        var say = new List<string>();
        var liquid = LiquidColour(vessel);
        // Liquid and solids of 0.0005 kg or less, the value of BurnKgPerSecond, are not named. A
        // vessel holding only such traces reads "A trace of something."
        if (vessel.LiquidKg > BurnKgPerSecond)
            say.Add($"{Amount(vessel.LiquidKg)} of {liquid} liquid, {(vessel.Stirred && vessel.Solids.Count > 0 ? "cloudy as it's stirred" : "clear")}");
        if (vessel.Fizzing) say.Add("fizzing");
        if (vessel.Boiling) say.Add("boiling");

        var amount = vessel.Solids.Values.Sum();
        if (amount > BurnKgPerSecond)
            say.Add(Amount(amount) + " of " + bottom + " at the bottom");

        // Only the heaviest few kinds of lump are named, and the rest are counted.
        foreach (var (item, stack) in vessel.Lumps.OrderByDescending(l => l.Value.MassKg).Take(LumpsSaid))
            say.Add(Amount(stack.MassKg) + " of " + Items[item].Name.ToLowerInvariant() + " in lumps");
        // With six kinds, the four heaviest are named and the rest read "lumps of 2 other kinds".
        if (vessel.Lumps.Count > LumpsSaid)
        {
            var other = vessel.Lumps.Count - LumpsSaid;
            say.Add(other == 1 ? "lumps of one other kind" : string.Create(CultureInfo.InvariantCulture, $"lumps of {other} other kinds"));
        }

        return new(
            Looks: say.Count == 0 ? "A trace of something." : Capital(string.Join("; ", say)) + ".",
            Smell: Smell(vessel),
            LiquidRgb: LiquidRgb(vessel, liquid),
            SolidRgb: SolidRgb(bottom),
            SolidsItem: bottom);
    }

    /// <summary>The colour a liquid reads as: a salt's own, washed out when it is only a trace of it.</summary>
    private string LiquidColour(Vessel vessel)
    {
        var water = vessel.LiquidKg;
        var shown = vessel.Dissolved
            .Select(d => (d.Value, Salt: _chemistry.Wet.Salts.Parse(_chemistry.Reactions.Parse(d.Key))))
            .Where(d => d.Salt is not null && SaltColours.Of(d.Salt) != "white")
            .OrderByDescending(d => d.Value).FirstOrDefault();
        // Only the most plentiful coloured salt is shown, and under 1 % of the water it reads
        // faintly. With 0.5 kg of water, 0.004 kg of salt is under 0.005 kg and reads faintly.
        if (shown.Salt is not null)
            return shown.Value >= 0.01 * water ? SaltColours.Of(shown.Salt) : "faintly " + SaltColours.Of(shown.Salt);
        // With no coloured salt in it, enough acid tints it faintly yellow.
        return water > Epsilon && vessel.AcidKg >= 0.02 * water ? "faintly yellow" : "colourless";
    }

    /// <summary>
    /// The colour word, with "faintly " stripped, is looked up as a salt colour. The acid's faint
    /// yellow has a value of its own.
    /// </summary>
    private static string LiquidRgb(Vessel vessel, string colour) => colour switch
    {
        "faintly yellow" => "#BEBA82",
        "colourless" => SaltColours.Rgb("white", true),
        _ => SaltColours.Rgb(colour.Replace("faintly ", "", StringComparison.Ordinal), true),
    };

    /// <summary>
    /// Empty, grit, unknown, ore and formula-less bottoms all show as grit. A formula that parses
    /// to no salt shows grey.
    /// </summary>
    private string SolidRgb(string bottom) =>
        bottom.Length == 0 || bottom == "grit" || !Items.Contains(bottom) || Items[bottom] is not { Kind: not ItemKind.Ore, Formula: { } formula }
            ? GritRgb
            : _chemistry.Wet.Salts.Parse(_chemistry.Reactions.Parse(formula)) is { } salt
                ? SaltColours.Rgb(SaltColours.Of(salt), false)
                : "#9A9A9A";

    /// <summary>What the air in a vessel smells like. A salt is given none, and neither is water.</summary>
    private string Smell(Vessel vessel)
    {
        if (vessel.LiquidKg <= Epsilon) return "No smell to speak of.";

        // A vessel fuming as of its last tick smells of fumes, whatever the acid. Otherwise acid
        // at 5 % of the liquid smells sharp, and at 0.5 % faintly sour.
        var acid = vessel.AcidKg / vessel.LiquidKg;
        return _watched.TryGetValue(vessel, out var watched) && watched.Fuming ? "It gives off choking, sharp fumes."
            : acid >= 0.05 ? "It smells sharp and sour."
            : acid >= 0.005 ? "A faint sour smell."
            : "No smell to speak of.";
    }

    /// <summary>Takes what has been said of the bench since it was last asked, so each is spoken once.</summary>
    public IReadOnlyList<string> TakeEvents()
    {
        // Each Take method copies and then clears, so every entry is handed out exactly once.
        var events = _events.ToList();
        _events.Clear();
        return events;
    }

    /// <summary>Takes the harms done since they were last asked for: what choked somebody and what burned them.</summary>
    public IReadOnlyList<ChemistryHarm> TakeHarms()
    {
        var harms = _harms.ToList();
        _harms.Clear();
        return harms;
    }

    /// <summary>Takes what an onlooker could have seen since it was last asked for.</summary>
    public IReadOnlyList<Sighting> TakeSightings()
    {
        var sightings = _sightings.ToList();
        _sightings.Clear();
        return sightings;
    }

    /// <summary>Takes the harmful gases given off since it was last asked for, in kilograms by gas.</summary>
    public IReadOnlyDictionary<string, double> TakeFumes()
    {
        var fumes = new Dictionary<string, double>(_fumes, StringComparer.Ordinal);
        _fumes.Clear();
        return fumes;
    }

    /// <summary>Takes what has been finished since it was last asked, which is what the station files down.</summary>
    public IReadOnlyList<ChemistryWork> TakeFinished()
    {
        var finished = _finished.ToList();
        _finished.Clear();
        return finished;
    }

    /// <summary>Stands a vessel with the given contents on a place, as it was saved.</summary>
    public bool RestoreVessel(string place, string item, double waterKg, IEnumerable<(string Item, double Kg)> dissolved,
        IEnumerable<(string Item, double Kg)> solids, IEnumerable<(string Item, ItemStack Stack)> lumps, double temperatureC, bool stirred)
    {
        if (!IsPlace(place) || !IsVessel(Items, item))
            return false;

        var vessel = new Vessel(_chemistry, item, _ambientC);
        vessel.Restore(waterKg, dissolved, solids, lumps, temperatureC, stirred);
        _vessels[place] = vessel;
        return true;
    }

    /// <summary>Puts back what was caught in the filter, as it was saved.</summary>
    public void RestoreCake(double waterKg, IEnumerable<(string Item, double Kg)> dissolved,
        IEnumerable<(string Item, double Kg)> solids, IEnumerable<(string Item, ItemStack Stack)> lumps) =>
        Cake.Restore(waterKg, dissolved, solids, lumps, _ambientC, false);

    /// <summary>Puts the brazier back as it was saved.</summary>
    public void RestoreBrazier(double temperatureC, bool lit, double air)
    {
        // A non-finite temperature falls back to ambient.
        BrazierC = double.IsFinite(temperatureC) ? Math.Clamp(temperatureC, _ambientC, 1950) : _ambientC;
        Lit = lit;
        SetAir(air);
    }

    /// <summary>
    /// One tick moves heat in kilojoules: watts times seconds over 1000. With BrazierKjPerKelvin at
    /// 1, each kilojoule is one kelvin. A brazier at 320 °C with nothing on it, in 20 °C air, loses
    /// 15 × 300 × 0.5 / 1000 = 2.25 kJ a tick, so it drops 2.25 K unless the burn makes that up.
    /// </summary>
    private void Tick(double seconds)
    {
        // The brazier's top: what the fire gives it, what it loses to the air, and what it gives the vessel
        // standing on it.
        var top = At(Heat);
        // This is worked out from both temperatures before either moves. The same figure leaves
        // the brazier here and enters the vessel in the loop below, so what one loses the other
        // gains in the same tick.
        var touching = top is null ? 0 : BrazierLossWattsPerKelvin * (BrazierC - top.TemperatureC);
        var heat = Lit ? Burn(seconds) : 0;
        heat -= (BrazierLossWattsPerKelvin * (BrazierC - _ambientC) + touching) * seconds / 1000;
        // Clamped between ambient and 1950 °C, the same bounds RestoreBrazier uses, so no loss
        // takes it below the air round it.
        BrazierC = Math.Clamp(BrazierC + heat / BrazierKjPerKelvin, _ambientC, 1950);

        // With its air shut and below kindling it goes out.
        if (Lit && Air <= 0 && BrazierC < KindlingC)
        {
            // With any air open it never goes out here. With the air shut it stays lit until it
            // falls below kindling, and Burn puts it out once the fuel is gone.
            Lit = false;
            Say("The brazier has gone out: its air is shut.");
        }

        // The vessel standing on the brazier takes what it gives; every vessel loses heat to the air round it.
        foreach (var (place, vessel) in _vessels.ToList())
        {
            var toBrazier = ReferenceEquals(vessel, top) ? touching : 0;
            vessel.Step(seconds, toBrazier - InAirWattsPerKelvin * (vessel.TemperatureC - _ambientC));
            Watch(place, vessel, seconds);
        }
    }

    /// <summary>Burns the fuel at the rate an air of this strength supports, returning the heat given off.</summary>
    private double Burn(double seconds)
    {
        var total = Fuel.TotalKg;
        if (total <= Epsilon)
        {
            Lit = false;
            Say("The brazier has gone out: there's nothing left to burn.");
            return 0;
        }

        var heat = 0.0;
        foreach (var (item, stack) in Fuel.Entries)
        {
            // Each fuel burns in proportion to its share of the total, which is read before the
            // loop. So the mass burnt in a tick always sums to BurnKgPerSecond × Air × seconds,
            // 0.00025 kg a tick at full air, whatever the mix. At a fuel of 20 MJ/kg that is 5 kJ,
            // about 5 K on the brazier.
            var burnt = Fuel.Remove(item, BurnKgPerSecond * Air * seconds * stack.MassKg / total).MassKg;
            heat += burnt * _chemistry[item].HeatingMjPerKg * 1000;
        }
        return heat;
    }

    /// <summary>
    /// What a vessel has done that someone watching it would have seen: what it gave off, whether it fizzed or
    /// boiled, what settled and what formed in it, whether it had boiled dry. Each is said once per run of it.
    /// </summary>
    private void Watch(string place, Vessel vessel, double seconds)
    {
        var watched = WatchedOf(vessel);
        var changes = vessel.TakeChanges();
        var name = NameOf(place, vessel);
        var fuming = false;

        // Only harmful gases are caught as fumes; with the hood on none of them is breathed.
        foreach (var (gas, kg) in changes.Gases)
            if (_chemistry.Wet.Harms(_chemistry.Reactions.Parse(gas)))
            {
                _fumes[gas] = _fumes.GetValueOrDefault(gas) + kg;
                // Fumes are totalled for TakeFumes even with the hood on. The hood only keeps them
                // from being breathed.
                _fumesBreathedKg += Hood ? 0 : kg;
                fuming = true;
            }
        if (fuming && !watched.Fuming)
            Said(watched, "Choking, sharp fumes rise from " + name + (Hood ? ", and the hood draws them off." : "."));
        if (vessel.Fizzing && !watched.Fizzing)
            Said(watched, Capital(name) + " fizzes.");
        // The colour is only read once there is enough liquid to see, and turning clear or faintly yellow is not said.
        var colour = vessel.LiquidKg > BurnKgPerSecond ? LiquidColour(vessel) : null;
        // A first colour is never announced. A colour must already be recorded, and WatchedOf
        // seeds one when the record is made.
        if (colour is not null && watched.Colour is not null && colour != watched.Colour
            && colour is not "colourless" and not "faintly yellow")
            Said(watched, $"The liquid in {name} turns {colour}.");
        if (vessel.Boiling && !watched.Boiling)
            Said(watched, Capital(name) + " is boiling.");
        else if (!vessel.Boiling && watched.Boiling && vessel.WaterKg <= DampKg)
        {
            // Said only as a boiling spell ends with no more than DampKg of water left. Boiling
            // that stops with water still in says nothing.
            Said(watched, Capital(name) + " has boiled dry.");
            _boiledDry = true;
        }
        // The Add inside the filter both records the item and lets through only its first settling
        // in this vessel.
        foreach (var item in changes.Settled.Keys.Where(watched.Settled.Add))
        {
            var look = WetItems.LookOf(Items, item);
            // A look ending in s takes the plural verb.
            Said(watched, $"{Capital(look)} {(look.EndsWith('s') ? "settle" : "settles")} in {name}.");
        }
        foreach (var item in changes.Crystallised.Keys.Where(watched.Crystallised.Add))
            Said(watched, Capital(WetItems.LookOf(Items, item)) + " are forming in " + name + ".");

        Sight(vessel, watched, changes, seconds);

        Spat(place, vessel, before: watched.Spat, byHand: false);
        watched.Fuming = fuming;
        watched.Fizzing = vessel.Fizzing;
        watched.Boiling = vessel.Boiling;
        watched.Colour = colour ?? watched.Colour;
        // Only a vessel holding something raises the peak, so an empty one warming on the brazier
        // does not count as the work being warmed.
        if (vessel.ContentsKg > Epsilon) _peakC = Math.Max(_peakC, vessel.TemperatureC);
    }

    /// <summary>
    /// Records what an onlooker could have seen this vessel do this tick, traced back to the items put in it.
    /// </summary>
    private void Sight(Vessel vessel, Watched watched, VesselChanges changes, double seconds)
    {
        var heat = vessel.TemperatureC;
        // What dissolved, traced to the item it came from.
        foreach (var dissolved in changes.Dissolved.Keys)
            if (vessel.SourceOf(dissolved) is { } source)
            {
                watched.Worked.Add(source);
                Sight(watched, new Sighting(SightKind.Dissolved, source, heat, dissolved, ""));
            }

        // What reacted: each non-acid reactant traced to its item, with whether the reaction gave off gas and
        // what settled out of it.
        foreach (var reaction in changes.Reacted)
        {
            var mixture = reaction.Reactants.Select(t => Salts.Canonical(t.Formula).ToString()).ToList();
            var acid = reaction.Reactants.Where(t => _chemistry.Wet.Salts.IsAcid(t.Formula))
                .Select(t => vessel.SourceOf(Salts.Canonical(t.Formula).ToString())).FirstOrDefault(s => s is not null);
            var fumed = reaction.Products.Any(t => _chemistry.Wet.LeavesAsGas(t.Formula, heat));
            var settles = reaction.Products.Select(t => Salts.Canonical(t.Formula).ToString())
                .Where(changes.Settled.ContainsKey).ToList();
            foreach (var (reactant, species) in reaction.Reactants.Zip(mixture))
            {
                // Acid reactants are never the subject. Each other reactant traced to an item put
                // in is, and what it worked with is the first traceable acid, else another
                // reactant's source, else empty.
                if (_chemistry.Wet.Salts.IsAcid(reactant.Formula) || vessel.SourceOf(species) is not { } metal)
                    continue;
                watched.Worked.Add(metal);
                if (fumed)
                    Sight(watched, new Sighting(SightKind.Fizzed, metal, heat, acid ?? mixture.Where(r => r != species).Select(vessel.SourceOf).FirstOrDefault(s => s is not null) ?? "", FizzWords(reaction, heat)));
                foreach (var item in settles)
                {
                    var look = WetItems.LookOf(Items, item);
                    Sight(watched, new Sighting(SightKind.Settled, metal, heat, WetItems.ItemOf(Items, item) ?? "grit", look + " settled"));
                }
            }
        }

        // What crystallised out, and whether it did so boiling down or cooling.
        foreach (var item in changes.Crystallised.Keys)
        {
            var producedBy = WetItems.ItemOf(Items, item) ?? "grit";
            var metal = vessel.SourceOf(item) ?? producedBy;
            // A crystal counts as boiled down if the vessel is boiling or any water boiled off
            // this tick; otherwise it formed as it cooled.
            Sight(watched, new Sighting(SightKind.Crystallised, metal, heat, producedBy, vessel.Boiling || changes.BoiledKg > 0 ? "as it boiled down" : "as it cooled"));
        }

        // What sits in wet, acid-free liquid without working: once it has sat long enough, it is seen not to dissolve.
        if (vessel.WaterKg <= DampKg || vessel.AcidKg > Epsilon)
            return;

        // The early return above leaves the Still counts as they are, so time spent wet and
        // acid-free adds up across spells rather than restarting. At 0.5 s a tick, 120 ticks reach
        // DoesntDissolveSeconds.
        var undissolved = vessel.Solids.Keys.Select(vessel.SourceOf).OfType<string>()
            .Concat(vessel.Lumps.Keys).Distinct(StringComparer.Ordinal);
        foreach (var item in undissolved.Where(i => !watched.Worked.Contains(i)).ToList())
        {
            // An item that has dissolved or reacted is never counted again, since Worked only
            // grows.
            var waited = watched.Still.GetValueOrDefault(item) + seconds;
            watched.Still[item] = waited;
            if (waited >= DoesntDissolveSeconds)
                Sight(watched, new Sighting(SightKind.DoesntDissolve, item, heat, "", ""));
        }
    }

    /// <summary>What a reaction looked like: whether it fizzed with fumes, and what colour the liquid turned.</summary>
    private string FizzWords(Reaction reaction, double heat)
    {
        var wet = _chemistry.Wet;
        var words = reaction.Products.Any(t => wet.LeavesAsGas(t.Formula, heat) && wet.Harms(t.Formula))
            ? "it fizzed, giving off choking fumes"
            : "it fizzed";
        var colour = reaction.Products
            .Where(t => !t.Formula.Equals(wet.Water) && !wet.LeavesAsGas(t.Formula, heat) && !wet.Solubility.Settles(t.Formula, heat))
            .Select(t => wet.Salts.Parse(t.Formula)).Select(s => s is null ? "white" : SaltColours.Of(s)).FirstOrDefault(c => c != "white");
        return colour is null ? words : words + ", and the liquid turned " + colour;
    }

    private void Sight(Watched watched, Sighting sighting)
    {
        // The key joins Other and Text with a bar. The same kind on the same item is recorded
        // again only when what it worked with, or how it looked, differs. This holds
        // DoesntDissolve, checked every tick once past the wait, to one sighting.
        if (watched.Sighted.Add((sighting.Kind, sighting.Item, sighting.Other + "|" + sighting.Text)))
            _sightings.Add(sighting);
    }

    /// <summary>Says, once per spell of it, that hot acid has spat out of a vessel, and harms whoever is in reach.</summary>
    private void Spat(string place, Vessel vessel, bool before, bool byHand = true)
    {
        var watched = WatchedOf(vessel);

        var spits = Spits(vessel);
        // Only a change into spitting counts. Callers pass whether the vessel already spat before
        // their change, so adding to a vessel that was already spitting hurts nobody again.
        if (spits && !before && !watched.Spat)
        {
            var acid = "Hot acid spits from " + NameOf(place, vessel) + ".";
            Say(acid);
            // Spitting while it is handled hurts the hand; otherwise it reaches as far as it spits.
            _harms.Add(new ChemistryHarm(ChemistryHarmKind.Acid, SpitHealth, acid, byHand ? 0 : SpitReachM));
        }
        // A spell outlasts the heat. Once a vessel has spat, falling below SpitsFromC does not end
        // the spell. Only losing the liquid, the acid share falling under SpitsAcidShare, or the
        // metal going ends it. So cooling and reheating the same batch is neither said nor harmful
        // twice.
        watched.Spat = spits || watched.Spat && vessel.HoldsMetal && vessel.LiquidKg > Epsilon && vessel.AcidKg / vessel.LiquidKg >= SpitsAcidShare;
    }

    /// <summary>
    /// All four must hold: some liquid, acid at least 40 % of that liquid, at least 60 °C, and
    /// metal in it.
    /// </summary>
    private static bool Spits(Vessel vessel) => vessel.LiquidKg > Epsilon && vessel.AcidKg / vessel.LiquidKg >= SpitsAcidShare
        && vessel.TemperatureC >= SpitsFromC && vessel.HoldsMetal;

    /// <summary>Burns the hands of whoever tips out a strong acid.</summary>
    private void Spill(Vessel vessel, string place)
    {
        var acid = vessel.AcidKg;
        // The acid must be strictly over 20 % of the liquid.
        if (vessel.LiquidKg <= Epsilon || acid / vessel.LiquidKg <= SpillAcidShare) return;

        var text = place == Filter
            ? "The acid in the filter's cloth burns your hands."
            : "Acid splashes your hands as you tip it out, and burns.";
        // 30 health per kilogram of acid, capped at 30 and rounded to a tenth: 0.5 kg gives 15,
        // and 2 kg gives 30.
        _harms.Add(new ChemistryHarm(ChemistryHarmKind.Acid, Math.Round(Math.Min(SpillMostHealth, SpillHealthPerKg * acid), 1), text, 0));
    }

    private void Emptied(Vessel vessel)
    {
        if (vessel.ContentsKg <= Epsilon)
            _watched.Remove(vessel);
    }

    private void File(IReadOnlyList<(string Item, ItemStack Stack)> taken)
    {
        if (taken.Count == 0)
            return;

        var notes = new List<string>();
        // A peak within 5 K of ambient is left out of the notes.
        if (_peakC >= _ambientC + 5)
            notes.Add(string.Create(CultureInfo.InvariantCulture, $"warmed to {_peakC:0} °C"));
        if (_stirred)
            notes.Add("stirred");
        if (_filtered > 0)
            notes.Add(_filtered == 1 ? "filtered" : string.Create(CultureInfo.InvariantCulture, $"filtered {_filtered} times"));
        if (_boiledDry)
            notes.Add("boiled dry");

        _finished.Add(new ChemistryWork(
            [.. _in.Entries.Select(e => Rounded(e.Item, e.Stack.MassKg))],
            [.. taken.Select(t => Rounded(t.Item, t.Stack.MassKg))],
            notes.Count == 0 ? "left to stand" : string.Join(", ", notes),
            [.. _seen]) { Hands = [.. _hands] });

        // Every reagent put in since the last filing has just been listed as an input, whichever
        // vessel it went into.
        _in.Clear();
        _seen.Clear();
        _hands = [];
        // The peak restarts from the hottest vessel that still holds something, or from ambient
        // when none does. Heat already on the bench carries into the next record.
        _peakC = _vessels.Values.Where(v => v.ContentsKg > Epsilon).Select(v => v.TemperatureC).DefaultIfEmpty(_ambientC).Max();
        // A vessel still being stirred counts as stirred for the next piece of work.
        var stirredStill = _vessels.Values.Any(v => v.Stirred);
        _stirred = stirredStill;
        _filtered = 0;
        _boiledDry = false;
    }

    /// <summary>Notes the current worker as having had a hand in the work.</summary>
    private void Hand()
    {
        // An empty Worker is never recorded.
        if (Worker.Length > 0 && !_hands.Contains(Worker, StringComparer.Ordinal))
            _hands.Add(Worker);
    }

    /// <summary>Says something of a vessel, once.</summary>
    private void Said(Watched watched, string text)
    {
        // Keyed on the exact text, per vessel, for as long as that vessel keeps its watch record.
        if (watched.Said.Add(text))
            Say(text);
    }

    private void Say(string text)
    {
        _events.Add(text);
        // _seen keeps only the first eight different sayings since the last filing, while _events
        // keeps every saying until TakeEvents.
        if (_seen.Count < SeenKept && !_seen.Contains(text, StringComparer.Ordinal))
            _seen.Add(text);
    }

    private Watched WatchedOf(Vessel vessel)
    {
        if (!_watched.TryGetValue(vessel, out var watched))
        {
            // A vessel first watched with liquid in it starts from the colour it has then.
            watched = new()
            {
                Colour = vessel.LiquidKg > BurnKgPerSecond ? LiquidColour(vessel) : null,
            };
            _watched[vessel] = watched;
        }
        return watched;
    }

    /// <summary>What a vessel is called: the filter's cloth has no name of its own.</summary>
    private string NameOf(string place, Vessel vessel) => ReferenceEquals(vessel, Cake) ? "the filter" : "the " + Items[vessel.Item].Name.ToLowerInvariant() + " " + PlaceWords(place);

    /// <summary>An amount of an item, rounded to the gram.</summary>
    private static ItemAmount Rounded(string item, double kg) => new() { Item = item, Kg = Math.Round(kg, 3) };

    private static string Capital(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>A mass under a kilogram reads as grams, else as kilograms.</summary>
    private static string Amount(double kg) => kg < 1 ? string.Create(CultureInfo.InvariantCulture, $"{kg * 1000:0} g") : string.Create(CultureInfo.InvariantCulture, $"{kg:0.##} kg");

    private sealed class Watched
    {
        public bool Fuming { get; set; }

        public bool Fizzing { get; set; }

        public bool Boiling { get; set; }

        public bool Spat { get; set; }

        /// <summary>The liquid's colour, as last said.</summary>
        public string? Colour { get; set; }

        /// <summary>What has been said of this vessel, so nothing is said twice.</summary>
        public HashSet<string> Said { get; } = new(StringComparer.Ordinal);

        /// <summary>What an onlooker has been told about, so the same thing happening twice is not said twice.</summary>
        public HashSet<(SightKind Kind, string Item, string Other)> Sighted { get; } = [];

        /// <summary>What has settled in it, for what an onlooker would see settle of itself.</summary>
        public HashSet<string> Settled { get; } = new(StringComparer.Ordinal);

        /// <summary>What has crystallised out of it, for what an onlooker would see form.</summary>
        public HashSet<string> Crystallised { get; } = new(StringComparer.Ordinal);

        /// <summary>What in it has dissolved or reacted.</summary>
        public HashSet<string> Worked { get; } = new(StringComparer.Ordinal);

        /// <summary>What is in it and has not worked, and for how long by now.</summary>
        public Dictionary<string, double> Still { get; } = new(StringComparer.Ordinal);
    }
}
