using Brarato.Core.Items;

namespace Brarato.Core.Stations;

// Washing removes the waste from gravel, sand and crushed rock: the heavy mineral stays, and what is lighter goes off
// with the water. It is the mirror of concentrating - take what is below the line, keep what is above.
//
// Two tools wash. The pan does it in hand, an amount at a time - `Pan`, and nothing more. The washing table is a
// sluice box fed by water - `WashingTable`.
//
// Everything is a share of the mineral in the stock. A share is worked out once, going in; what then leaves is taken as
// that share of what is now there, so washing never changes one - and 90 percent of a million kilograms is exactly as
// exact as 90 percent of one.

/// <summary>How a water tool washes: what is kept, from what, with what, and which ground it uses.</summary>
public static class Washing
{
    /// <summary>Out of the ground, in kg per m3: rock, sand and gravel alike. The waste is worked out against this.</summary>
    public const double RockKgM3 = 2650;

    /// <summary>What counts as heavy, in kg per m3: heavy sand and above.</summary>
    public const double HeavyKgM3 = 4000;

    /// <summary>What one pass through the pan takes, in kg.</summary>
    public const double PanKg = 10;

    /// <summary>How long one pass through the pan takes, in seconds.</summary>
    public const double PanSeconds = 8;

    /// <summary>The station's key.</summary>
    public const string PanStation = "pan";

    /// <summary>The station's name.</summary>
    public const string PanName = "Pan";

    /// <summary>What the pan keeps of what is heavy.</summary>
    public const double PanKeepsHeavy = 0.9;

    /// <summary>What the pan keeps of the rest.</summary>
    public const double PanKeepsRest = 0.05;

    /// <summary>What the table keeps of rock, and of a mineral no heavier than it.</summary>
    public const double TableKeepsRock = 0.1;

    /// <summary>What the table keeps of a mineral one gap heavier than rock.</summary>
    public const double TableKeepsLeast = 0.6;

    /// <summary>What the table keeps of a mineral two gaps or more heavier than rock - gold, platinum, tin.</summary>
    public const double TableKeepsMost = 0.95;

    /// <summary>The gap in density over rock, in kg per m3, over which the table goes from keeping rock's share to the
    /// least, and again from the least to the most.</summary>
    public const double TableGapKgM3 = 1500;

    /// <summary>What counts as nothing, in kg.</summary>
    private const double Epsilon = 1e-9;

    /// <summary>What a washing station is called in a message.</summary>
    public static string StationName(string station, StationPlans plans) =>
        station == PanStation ? PanName : plans?.ByKey(station)?.Name ?? station;

    /// <summary>Whether an item washes at all: the gravel, sand and crushed rock that still hold rock.</summary>
    public static bool Washes(ItemRegistry items, string key)
    {
        // An unknown key is answered here, so the indexer below is only asked for a known one.
        if (!items.Contains(key))
        {
            return false;
        }

        ItemType item = items[key];
        // Any one of four routes makes an item wash. The list pattern at the end matches only a
        // one-element list of exactly that name, so a bulk carrying more minerals still washes.
        return item is not null &&
            (item.CrushedFrom is not null || item.WashedFrom is not null ||
                item.Kind == ItemKind.Ore && !item.Crushable && item.Mineral is not null ||
                item.Kind == ItemKind.Bulk && !item.Crushable && item.PlaceAs is not null && item.Minerals is not ["Av2Oz"]);
    }

    /// <summary>Why an item will not wash, or nothing if it will.</summary>
    public static string Refuses(ItemRegistry items, string key) => Washes(items, key)
        ? null
        : items.CrushedOf(key) is not null
            ? "It's in chunks: grind it to grit in a mortar first."
            : "Only gravel, sand and crushed rock wash.";

    /// <summary>What an item stops being once it is washed: concentrate of the mineral it carries.</summary>
    public static string WashedInto(ItemRegistry items, string key) => items.ConcentrateOf(key) ?? key;

    /// <summary>Whether what is washed is heavier than the ground it comes out of.</summary>
    public static bool IsHeavy(ItemRegistry items, string key) => items.MineralDensityOf(key) > HeavyKgM3;

    /// <summary>What the table keeps of a mineral of this density: the more, the heavier it is than rock.</summary>
    public static double TableKeeps(double? mineralKgM3)
    {
        // A missing density counts as rock, so its gap is nought. Anything lighter than rock falls
        // to rock's share below.
        double gapKgM3 = (mineralKgM3 ?? RockKgM3) - RockKgM3;
        // Two straight runs meet at a gap of 1500: 0.1 at no gap, 0.6 at 1500, and 0.95 at 3000
        // and over. A mineral at 3400 kg/m3 (gap 750) keeps 0.35; one at 4900 (gap 2250) keeps
        // 0.775.
        return gapKgM3 >= TableGapKgM3
            ? TableKeepsLeast + (TableKeepsMost - TableKeepsLeast) * Math.Clamp(gapKgM3 / TableGapKgM3 - 1, 0, 1)
            : TableKeepsRock + (TableKeepsLeast - TableKeepsRock) * Math.Max(0, gapKgM3) / TableGapKgM3;
    }

    /// <summary>What washing a stock keeps, and what goes off as tailings: one share of the mineral, another of the rest.
    /// The two add up to the stock they came from.</summary>
    public static (ItemStack Kept, ItemStack Tails) Keep(ItemStack stack, double mineralShare, double rockShare)
    {
        // The mineral is held between none and the whole stock, so the rock, mass less mineral, is
        // never negative.
        double mineral = Math.Clamp(stack.MineralKg, 0, stack.MassKg);
        double keptMineral = mineral * mineralShare;
        // What is kept is the kept mineral plus the rock share of the rest. Ten kg with 1 kg heavy
        // mineral in the pan keeps 0.9 + 9 × 0.05 = 1.35 kg, and 8.65 kg with 0.1 kg mineral goes
        // off.
        ItemStack kept = new(keptMineral + (stack.MassKg - mineral) * rockShare, keptMineral);
        // Tailings are whatever is not kept, floored at zero so rounding cannot make a negative
        // stock.
        return (kept, new ItemStack(Math.Max(0, stack.MassKg - kept.MassKg), Math.Max(0, mineral - keptMineral)));
    }

    /// <summary>What one pass through the pan leaves, and what it carries off.</summary>
    public static (ItemStack Kept, ItemStack Tails) Pan(ItemRegistry items, string key, ItemStack stack) =>
        Keep(stack, IsHeavy(items, key) ? PanKeepsHeavy : PanKeepsRest, PanKeepsRest);

    /// <summary>A stock made sound: nothing, or kilograms with at most as much mineral in them, and never less than none.</summary>
    internal static ItemStack Sane(double kg, double mineralKg) =>
        !double.IsFinite(kg) || kg <= Epsilon ? default : new(kg, double.IsFinite(mineralKg) ? Math.Clamp(mineralKg, 0, kg) : 0);
}

/// <summary>One piece of work at a washing station: the station, the ground that came into it, what came out of it, and
/// the conditions it was done in.</summary>
public sealed record WashingWork(
    string Station,
    IReadOnlyList<ItemAmount> In,
    IReadOnlyList<ItemAmount> Out,
    string Conditions)
{
    /// <summary>The hands that worked it, in order; empty when nobody was named.</summary>
    public IReadOnlyList<string> Hands { get; init; } = [];
}

/// <summary>One water tool: it takes one thing at a time and washes it on the game's clock, holding what is kept until it
/// is taken out, while the rest goes off as tailings.
///
/// It is not a store: what is in it is work, begun and unfinished, and what comes out is wash - or, untouched, what went
/// in.</summary>
public abstract class Washer(ItemRegistry items)
{
    /// <summary>What counts as nothing, in kg.</summary>
    private const double Epsilon = 1e-6;

    private readonly List<string> _events = [];
    private readonly List<WashingWork> _finished = [];
    private readonly Inventory _tailings = new();
    /// <summary>
    /// The worked tallies, kept kg and seconds gather everything since the last File; the tailings
    /// gather since the last TakeTailings, so each is emptied on its own.
    /// </summary>
    private readonly Inventory _workedIn = new();
    private readonly Inventory _workedOff = new();
    private double _workedKeptKg;
    private double _workedSeconds;
    /// <summary>
    /// A filed WashingWork holds this very list as its Hands, so it is replaced rather than added
    /// to, or work already filed would change.
    /// </summary>
    private List<string> _hands = [];
    private double _workLeft;

    /// <summary>The station this is.</summary>
    public abstract string Station { get; }

    /// <summary>The most there is of it, in kg.</summary>
    public abstract double HoldsKg { get; }

    /// <summary>What of this moves through it while running, in kg per second.</summary>
    public abstract double KgPerSecond { get; }

    /// <summary>The ground there is in it, not worked yet, and whether there is.</summary>
    public string InItem { get; private set; } = "";

    /// <summary>What that ground is.</summary>
    public ItemStack In { get; private set; }

    /// <summary>The wash it makes of it.</summary>
    public string DoneItem { get; private set; } = "";

    /// <summary>What it has made, waiting out.</summary>
    public ItemStack Done { get; private set; }

    /// <summary>What it has worked through, over the game, in kg.</summary>
    public double ThroughKg { get; private set; }

    /// <summary>What it has set aside, over the game, in kg.</summary>
    public double TailingsKg { get; private set; }

    /// <summary>Who handles it while it works - a player, or an NPC named in a work order - or empty when nobody does.</summary>
    public string Worker { get; set; } = "";

    /// <summary>Whether there is water for it now.</summary>
    public bool HasWater { get; private set; }

    /// <summary>What it is written as in a report.</summary>
    public virtual string Status => In.MassKg <= Epsilon ? "Empty" : Runs(Working) ? "Working" : "Waiting";

    /// <summary>Whether it is being held to work at the moment.</summary>
    public bool Working => _workLeft > 0;

    /// <summary>What share of what it handled is wash.</summary>
    public double Progress => ThroughKg + In.MassKg > Epsilon ? ThroughKg / (ThroughKg + In.MassKg) : 0;

    /// <summary>What more of it is room for, in kg.</summary>
    public double RoomKg => Math.Max(0, HoldsKg - Holding);

    /// <summary>The items it knows.</summary>
    protected ItemRegistry Items => items;

    /// <summary>What it, or the place it is run from, can still put in: its own hold, or a share of a larger one.</summary>
    protected virtual double Holding => In.MassKg + Done.MassKg;

    /// <summary>Refuses an item of the wrong kind, saying why - never throws, never mutates when it refuses. Otherwise takes
    /// as much of it as holds, of the ground and the mineral in it: the amount actually taken and the reason not, which is
    /// nothing when it took all of it.</summary>
    public (double Kg, string Why) PutIn(string item, double kg, double mineralKg = 0)
    {
        // Every refusal below returns before anything is changed, so a refused call leaves it as
        // it was.
        if (!Items.Contains(item) || !double.IsFinite(kg) || kg <= Epsilon)
        {
            return (0, "There's nothing to put in.");
        }

        if (Refuses(item) is { } why)
        {
            return (0, why);
        }

        // One kind of ground at a time; the same item can be topped up while it works.
        if (In.MassKg > Epsilon && item != InItem)
        {
            return (0, "It's working something else: one thing at a time.");
        }

        string done = IntoOf(item);
        // The wash waiting must have the name this item would wash into, or two washes would be
        // held as one stock.
        if (Done.MassKg > Epsilon && done != DoneItem)
        {
            return (0, "Take out what's done first, or it would mix.");
        }

        if (RoomKg <= Epsilon)
        {
            return (0, FormattableString.Invariant($"It holds no more: {HoldsKg:#,0} kg at most."));
        }

        // Starting again from nothing: what was worked through and set aside last time is over and gone, so the counts
        // are cleared where the first new helping goes in.
        if (In.MassKg <= Epsilon && Done.MassKg <= Epsilon)
        {
            ThroughKg = 0;
            TailingsKg = 0;
            Emptied();
        }

        double taken = Math.Min(kg, RoomKg);
        // The mineral follows in proportion to what fits: 40 kg with 4 kg mineral into 25 kg of
        // room takes 25 kg with 2.5 kg mineral. kg is above Epsilon here, so the division is
        // sound.
        double takenMineral = double.IsFinite(mineralKg) ? Math.Clamp(mineralKg, 0, kg) * taken / kg : 0;
        In = new(In.MassKg + taken, In.MineralKg + takenMineral);
        InItem = item;
        DoneItem = done;
        WithWorker();
        return (taken, null);
    }

    /// <summary>Takes out at most what is asked of what has been made, or of what is still in it, and leaves the rest.</summary>
    public ItemStack TakeOut(string item, double kg)
    {
        if (kg <= 0)
        {
            return default;
        }

        // What is made is looked at before what is still in it.
        if (item == DoneItem && Done.MassKg > Epsilon)
        {
            (ItemStack taken, ItemStack left) = Split(Done, kg);
            Done = left;
            TookDone(taken);
            Tidy();
            return taken;
        }

        if (item == InItem && In.MassKg > Epsilon)
        {
            (ItemStack taken, ItemStack left) = Split(In, kg);
            In = left;
            if (In.MassKg <= Epsilon)
            {
                // Taking the last of the ground out by hand still files the work done on it so
                // far.
                RanOut(false);
            }

            Tidy();
            return taken;
        }

        return default;
    }

    /// <summary>Holds it to work for a while, a second at most: the hold is spent as the game steps it forward, so a hand
    /// tool only works while it is held.</summary>
    public void Work(double seconds)
    {
        // The longer of the standing hold and the new one, and never more than a second, so
        // repeated calls within a step do not add up. A value that is not finite counts as no
        // hold.
        _workLeft = Math.Max(_workLeft, Math.Clamp(double.IsFinite(seconds) ? seconds : 0, 0, 1));
        if (_workLeft > 0)
        {
            WithWorker();
        }
    }

    /// <summary>Washes for a time. What runs moves at its own rate; the held moment is spent either way.</summary>
    public void Step(double seconds, bool water)
    {
        // Water is noted even on a step that does nothing else, so the status reads right.
        HasWater = water;
        if (seconds <= 0 || !double.IsFinite(seconds))
        {
            return;
        }

        // Held time lasts only as long as it does, and stops being held to.
        double moment = Math.Min(seconds, _workLeft);
        // The whole step spends the hold, even the part past it.
        _workLeft = Math.Max(0, _workLeft - seconds);

        // A tool that runs on its own works the whole time; one that has to be held works only the held moment.
        double worked = Runs(false) ? seconds : moment > 0 && Runs(true) ? moment : 0;
        if (worked <= 0 || In.MassKg <= Epsilon)
        {
            return;
        }

        // What it goes through, and what becomes of it.
        (ItemStack gone, ItemStack rest) = Split(In, KgPerSecond * worked);
        In = rest;
        (ItemStack kept, ItemStack tails) = Work(gone);
        Done = new(Done.MassKg + kept.MassKg, Done.MineralKg + kept.MineralKg);
        ThroughKg += gone.MassKg;
        TailingsKg += tails.MassKg;
        // Tailings go into two tallies under the ground's item: one to be taken away, one to be
        // filed with this work.
        _tailings.Add(InItem, tails.MassKg, tails.MineralKg);
        _workedIn.Add(InItem, gone.MassKg, gone.MineralKg);
        _workedOff.Add(InItem, tails.MassKg, tails.MineralKg);
        _workedKeptKg += kept.MassKg;
        _workedSeconds += worked;
        Ran(kept);
        if (In.MassKg <= Epsilon)
        {
            RanOut(true);
        }

        Tidy();
    }

    /// <summary>What happened since was last asked - and asking takes it, so nothing is reported twice.</summary>
    public IReadOnlyList<string> TakeEvents()
    {
        List<string> taken = [.. _events];
        _events.Clear();
        return taken;
    }

    /// <summary>What work has been filed since was last asked, and takes it: what came in, what came out, and the
    /// conditions.</summary>
    public IReadOnlyList<WashingWork> TakeFinished()
    {
        List<WashingWork> taken = [.. _finished];
        _finished.Clear();
        return taken;
    }

    /// <summary>What has gone off as tailings since was last asked, and takes it.</summary>
    public IReadOnlyList<(string Item, ItemStack Stack)> TakeTailings()
    {
        IReadOnlyList<(string, ItemStack)> taken = _tailings.Entries;
        _tailings.Clear();
        return taken;
    }

    /// <summary>Puts back what was saved of it: the wash it had made, where that item is known, and the ground in it, where
    /// it still washes here, fits with the wash and has room; and the counts of what it worked through and set aside.
    ///
    /// Returns what could not be put back, with what each was worth, so it can be put somewhere else.</summary>
    public IReadOnlyList<(string Item, ItemStack Stack)> Restore(
        string inItem, ItemStack @in, string doneItem, ItemStack done, double throughKg, double tailingsKg)
    {
        List<(string, ItemStack)> lost = [];
        // Everything held is cleared first; the worked tallies, hands and events are left as they
        // were.
        In = default;
        InItem = "";
        Done = default;
        DoneItem = "";

        ItemStack keptDone = Washing.Sane(done.MassKg, done.MineralKg);
        ItemStack taken = Washing.Sane(@in.MassKg, @in.MineralKg);
        // The wash goes back before the ground, so Holding counts it and the ground is checked
        // against its name.
        if (keptDone.MassKg > 0 && Items.Contains(doneItem))
        {
            (Done, DoneItem) = (keptDone, doneItem);
        }
        else if (keptDone.MassKg > 0)
        {
            lost.Add((doneItem, keptDone));
        }

        if (taken.MassKg > 0)
        {
            // Ground goes back only if it washes here and, when there is wash already, would make
            // that same wash.
            bool washes = Items.Contains(inItem) && Refuses(inItem) is null && (Done.MassKg <= 0 || IntoOf(inItem) == DoneItem);
            double back = washes ? Math.Min(taken.MassKg, Math.Max(0, HoldsKg - Holding)) : 0;
            (ItemStack kept, ItemStack over) = Split(taken, back);
            if (kept.MassKg > Epsilon)
            {
                (In, InItem, DoneItem) = (kept, inItem, IntoOf(inItem));
            }

            if (over.MassKg > Epsilon)
            {
                lost.Add((inItem, over));
            }
        }

        ThroughKg = double.IsFinite(throughKg) ? Math.Max(0, throughKg) : 0;
        // The tailings can never be more than what was worked through.
        TailingsKg = double.IsFinite(tailingsKg) ? Math.Clamp(tailingsKg, 0, ThroughKg) : 0;

        return lost;
    }

    /// <summary>Why it will not take an item, or nothing if it will.</summary>
    protected abstract string Refuses(string item);

    /// <summary>What comes off a passage - the kept, and whatever goes with the water.</summary>
    protected abstract (ItemStack Kept, ItemStack Tails) Work(ItemStack worked);

    /// <summary>Whether what it holds moves at the moment - running and supplied, for a hand tool the handler is there.</summary>
    protected abstract bool Runs(bool working);
    protected abstract string IntoOf(string item);
    protected abstract string Conditions(double seconds);

    /// <summary>Some of what had been made was taken out.</summary>
    protected virtual void TookDone(ItemStack taken)
    {
    }

    /// <summary>Something was washed, and this is what was kept of it.</summary>
    protected virtual void Ran(ItemStack kept)
    {
    }

    /// <summary>What was in it has run out, worked through or taken out.</summary>
    protected virtual void RanOut(bool worked) => File();

    /// <summary>It has nothing in it, and nothing of what it held remains.</summary>
    protected virtual void Emptied()
    {
    }

    /// <summary>Files what was worked since the last filing as one work, if anything was, and starts the count afresh.</summary>
    protected void File()
    {
        if (_workedIn.TotalKg > Epsilon)
        {
            // The wash comes first, then each tailings item; amounts that round to nothing are
            // dropped.
            List<ItemAmount> done = [Rounded(DoneItem, _workedKeptKg), .. _workedOff.Entries.Select(e => Rounded(e.Item, e.Stack.MassKg))];
            _finished.Add(new WashingWork(Station, In: [.. _workedIn.Entries.Select(e => Rounded(e.Item, e.Stack.MassKg))], Out: [.. done.Where(m => m.Kg > 0)], Conditions(_workedSeconds)) with { Hands = _hands });
        }

        // The tallies are cleared even when nothing was filed.
        _workedIn.Clear();
        _workedOff.Clear();
        _hands = [];
        _workedKeptKg = 0;
        _workedSeconds = 0;
    }

    /// <summary>What happened since was last said, unless it is what was just said.</summary>
    protected void Say(string text)
    {
        // Only a repeat of the very last message is dropped; the same text after another one is
        // said again.
        if (_events.Count == 0 || _events[^1] != text)
        {
            _events.Add(text);
        }
    }

    /// <summary>What leaves when this stock of it is taken out, rather than stopping short when there is not enough of it:
    /// what is taken, and what stays, each with its share of the mineral in it - divided in proportion, so taking a half of
    /// this gives a half of that and never more. What is left, when it is next to nothing, is empty, and is said to be: so
    /// taking out what there is, or more, leaves nothing behind.</summary>
    protected static (ItemStack Taken, ItemStack Left) Split(ItemStack stack, double kg)
    {
        double take = Math.Clamp(kg, 0, stack.MassKg);
        // Taking 4 kg of 10 kg holding 2 kg mineral gives 4 kg with 0.8 kg and leaves 6 kg with
        // 1.2 kg. An empty stock gives no mineral rather than dividing by nought.
        double takeMineral = stack.MassKg > 0 ? stack.MineralKg * take / stack.MassKg : 0;
        ItemStack left = new(stack.MassKg - take, stack.MineralKg - takeMineral);
        // A remainder at or under Epsilon is dropped, and its mineral with it.
        return (new(take, takeMineral), left.MassKg <= Epsilon ? default : left);
    }

    /// <summary>Back to nothing: what is empty is nothing, and what is waiting to be taken out of nothing is nothing.</summary>
    private void Tidy()
    {
        if (In.MassKg <= Epsilon)
        {
            In = default;
            InItem = "";
        }

        if (Done.MassKg <= Epsilon)
        {
            Done = default;
            // The wash's name stays while ground is still in, so what is made next lands under it.
            DoneItem = InItem.Length > 0 ? DoneItem : "";
        }
    }

    /// <summary>Notes who is at it, for this work - once each, in the order they came.</summary>
    private void WithWorker()
    {
        if (Worker.Length > 0 && !_hands.Contains(Worker, StringComparer.OrdinalIgnoreCase))
        {
            _hands = [.. _hands, Worker];
        }
    }

    /// <summary>At three decimals, so what is filed reads the same each time.</summary>
    private static ItemAmount Rounded(string item, double kg) => new() { Item = item, Kg = Math.Round(kg, 3) };
}

// A washing table: the camp-side place to wash, on water, one thing at a time. It keeps the most of the heaviest
// mineral in what it washes - gold, platinum, tin nearly all - and barely any of the light rock.
public sealed class WashingTable(ItemRegistry items) : Washer(items)
{
    /// <summary>How much of it it holds.</summary>
    public const double TableKg = 25;

    /// <summary>What it moves, in kg of rock a second, while there is water.</summary>
    public const double RockKgPerSecond = 0.83;

    public override string Station => "washing_table";
    public override double HoldsKg => TableKg;
    public override double KgPerSecond => RockKgPerSecond;

    /// <summary>What it is written as in a report.</summary>
    public override string Status => In.MassKg <= 0 ? Done.MassKg > 0 ? "Washed" : "Empty" : !HasWater ? "No water" : Working ? "Rocking" : "Waiting";

    /// <summary>Only while it is worked and water reaches it.</summary>
    protected override bool Runs(bool working) => working && HasWater;

    protected override string Refuses(string item) => Washing.Refuses(Items, item);
    protected override string IntoOf(string item) => Washing.WashedInto(Items, item);

    /// <summary>
    /// The mineral share comes from the density of the ground's item; the rock keeps the table's
    /// rock share whatever the mineral.
    /// </summary>
    protected override (ItemStack Kept, ItemStack Tails) Work(ItemStack worked) =>
        Washing.Keep(worked, Washing.TableKeeps(Items.MineralDensityOf(InItem)), Washing.TableKeepsRock);

    protected override string Conditions(double seconds) =>
        FormattableString.Invariant($"rocked for {seconds:0} s");

    protected override void RanOut(bool worked)
    {
        if (worked)
        {
            // Said only when it washes through; ground taken out by hand is filed without a word.
            this.Say("It has all washed through.");
        }

        base.RanOut(worked);
    }
}
