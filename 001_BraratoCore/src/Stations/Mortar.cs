using System;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// A bowl and a pestle: grinds ore, broken stone, crystals and crust to grit, refusing what is
/// grit already.
/// </summary>
public sealed class Mortar(ItemRegistry items) : Washer(items)
{
    /// <summary>What the bowl holds.</summary>
    public const double BowlKg = 10;

    /// <summary>How fast the pestle grinds.</summary>
    public const double GrindKgPerSecond = 0.25;

    public override string Station => "mortar";

    public override double HoldsKg => BowlKg;

    public override double KgPerSecond => GrindKgPerSecond;

    /// <summary>
    /// An empty bowl reads "Ground" while finished grit is still waiting to be taken.
    /// </summary>
    public override string Status => In.MassKg <= 0 ? Done.MassKg > 0 ? "Ground" : "Empty" : Working ? "Grinding" : "Waiting";

    /// <summary>
    /// Only items with a crushed form are accepted. Anything already crushed, or anything the
    /// washer takes, is told it is grit.
    /// </summary>
    protected override string Refuses(string item) => Items.CrushedOf(item) != null ? null :
        Items[item].CrushedFrom != null || Washing.Washes(Items, item) ? "It's grit already." :
        "A mortar grinds ore, broken stone, crystals and crust.";

    protected override string IntoOf(string item) => Items.CrushedOf(item);

    protected override bool Runs(bool working) => working;

    /// <summary>
    /// The stack passes through unchanged and leaves no byproduct.
    /// </summary>
    protected override (ItemStack Kept, ItemStack Tails) Work(ItemStack worked) => (worked, default);

    /// <summary>
    /// The invariant culture keeps the seconds free of locale formatting. They are rounded to whole
    /// seconds.
    /// </summary>
    protected override string Conditions(double seconds) => FormattableString.Invariant($"ground for {seconds:0} s");

    protected override void RanOut(bool worked)
    {
        // This message is said before the base class handles the run ending.
        if (worked) Say("It's all ground to grit.");
        base.RanOut(worked);
    }
}
