using Brarato.Core.Stations;

namespace Brarato.Core.Items;

/// <summary>
/// A load in the pan. Swirling washes it from what was filled towards what the washer keeps - the grains kept,
/// as <see cref="Brarato.Core.Stations.Washing.Pan(ItemRegistry, string, ItemStack)"/> keeps them. Each second
/// washes one eighth of the way across, so eight seconds pan a load clean. While mineral is left in it, a load of a
/// metal glints.
/// </summary>
public sealed record PanLoad(string Item, double FilledKg, double FilledMineralKg, string Into, double KeepsKg, double KeepsMineralKg)
{
    /// <summary>The least heavy metal, as a share of what a load holds, it still shows after: above it a load stays glinting.</summary>
    public const double GlintShare = 0.002;

    /// <summary>How long the load has been swirled, in seconds.</summary>
    public double Seconds { get; init; }

    /// <summary>Whether the mineral the load carries is a metal.</summary>
    public bool Metal { get; init; }

    /// <summary>What the washer's book says it refuses in the pan, as spoken - or null if it accepts it.</summary>
    public static string? Refuses(ItemRegistry items, string item) => Washing.Refuses(items, item);

    /// <summary>A pan-load of as much of the stack as fits (at most ten kilograms) - null if what it holds cannot be panned.</summary>
    public static PanLoad? Fill(ItemRegistry items, string item, ItemStack stack)
    {
        // A mass that is zero, negative or NaN fails the > 0 test, and an infinite one fails
        // IsFinite. So the share taken below never divides by zero or infinity.
        if (Refuses(items, item) != null || !(stack.MassKg > 0) || !double.IsFinite(stack.MassKg)) return null;
        const double panfulKg = 10;
        double filled = Math.Min(stack.MassKg, panfulKg);
        // The mineral is scaled by the share of the stack taken: a 25 kg stack holding 5 kg of
        // mineral fills 10 kg holding 2 kg. A mineral mass that isn't finite counts as none, and
        // the clamp keeps it between zero and the filled mass.
        double filledMineral = double.IsFinite(stack.MineralKg)
            ? Math.Clamp(stack.MineralKg * filled / stack.MassKg, 0, filled) : 0;
        var load = new ItemStack(filled, filledMineral);
        // The washer is asked what it keeps of this pan-load, not of the whole stack, so the kept
        // masses match what was filled.
        var kept = Washing.Pan(items, item, load).Item1;
        string? oreOf = items[item].Mineral;
        // A load counts as a metal only when its item names a mineral and that symbol is a known
        // element; otherwise it never glints.
        var element = oreOf == null ? null : items.Elements.FindBySymbol(oreOf);
        return new PanLoad(item, load.MassKg, load.MineralKg, Washing.WashedInto(items, item), kept.MassKg, kept.MineralKg)
            { Metal = element != null && Brarato.Core.Chemistry.Bonding.IsMetal(element) };
    }

    /// <summary>How far a load of panned gravel has been washed through - a second of swirling washes an eighth of the way across.</summary>
    public double Washed => Math.Clamp(Seconds / 8.0, 0.0, 1.0);

    /// <summary>Whether a load has panned clean.</summary>
    public bool Done => Washed >= 1.0;

    /// <summary>What the load now holds - the mixed stock while there is still washing to do, then what the washer keeps.</summary>
    public string Holds => Done ? Into : Item;

    /// <summary>How much the load holds now - all that was filled at first, dwindling to what is kept as it is washed through.</summary>
    public double Kg => FilledKg + (KeepsKg - FilledKg) * Washed;

    /// <summary>How much of the mineral the load holds now.</summary>
    public double MineralKg => FilledMineralKg + (KeepsMineralKg - FilledMineralKg) * Washed;

    /// <summary>How much of what has gone into the pan has been washed away so far.</summary>
    public double WashedAwayKg => FilledKg - Kg;

    /// <summary>Whether what the dish holds still glints with the mineral - it does, until enough has been washed free.</summary>
    public bool Glints => Metal && Kg > 0 && MineralKg / Kg >= GlintShare;

    /// <summary>Swirl a little longer, in seconds - at most one second at a time, eight in all.</summary>
    public PanLoad Swirl(double seconds) => this with { Seconds = Math.Min(8, Seconds + Math.Clamp(double.IsFinite(seconds) ? seconds : 0, 0.0, 1.0)) };

    /// <summary>What the pan now holds, as a stack.</summary>
    public ItemStack Stack => new(Kg, MineralKg);

    /// <summary>The panning as a washer's work done by the given hands - what went in and what was kept; null until the pan is clean.</summary>
    public WashingWork? Work(IReadOnlyList<string> hands) => !Done ? null : new WashingWork("pan", [new ItemAmount { Item = Item, Kg = Math.Round(FilledKg, 3) }], [new ItemAmount { Item = Into, Kg = Math.Round(KeepsKg, 3) }],
        FormattableString.Invariant($"swirled in water for {Seconds:0} s; {WashedAwayKg:0.##} kg washed away"))
    { Hands = hands };
}
