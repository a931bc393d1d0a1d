using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// The heavy settling between wash days.
///
/// Running water comes from being next to Fresh water, and takes nothing to run.
/// Choose stone to fed it, the water runs it, ore settles through.
/// </summary>
public sealed class Sluice : Washer
{
    /// <summary>How much stone the hopper holds before it must be emptied.</summary>
    public const double HopperKg = 1000;

    /// <summary>How much stone runs through each second.</summary>
    public const double WashKgPerSecond = 5;

    /// <summary>The share of heavy ore the riffles catch.</summary>
    public const double CatchesHeavy = 0.7;

    /// <summary>The share of everything else the riffles catch.</summary>
    public const double CatchesRest = 0.02;

    /// <summary>the riffles hold no more than this</summary>
    public const double RifflesHoldKg = 20;

    /// <summary>once the riffles are packed the streaks vanish and less heavy ore settles</summary>
    public const double FullCatchesHeavy = 0.2;

    private double _fullWhenCleaned;

    public Sluice(ItemRegistry items) : base(items) { }

    public override string Station => "sluice";

    /// <summary>The stone the hopper holds before it must be emptied.</summary>
    public override double HoldsKg => HopperKg;

    /// <summary>The stone washed in one second.</summary>
    public override double KgPerSecond => WashKgPerSecond;

    /// <summary>how full the riffles are, as a share of what they hold</summary>
    public double RifflesFull => Done.MassKg / RifflesHoldKg;

    /// <summary>
    /// What has been taken from the riffles since the sluice was last emptied.
    /// </summary>
    public double CleanedOutKg { get; private set; }

    /// <summary>What it is doing, in a word, for the people who are asked.</summary>
    public override string Status => In.MassKg <= 0
        ? "Empty"
        : HasWater ? "Washing" : "No water";

    protected override double Holding => In.MassKg;
    protected override string Refuses(string item) => Washing.Refuses(Items, item);
    protected override string IntoOf(string item) => Washing.WashedInto(Items, item);

    /// <summary>
    /// Only the water decides whether it runs; the working flag plays no part.
    /// </summary>
    protected override bool Runs(bool working) => HasWater;

    protected override (ItemStack Kept, ItemStack Tails) Work(ItemStack worked)
    {
        // When packed, the rest is caught at the heavy catch's same drop: 0.02 × 0.2 / 0.7 ≈
        // 0.0057, so ordinary stone settles less too.
        var full = Done.MassKg >= RifflesHoldKg;
        // a packed riffle has no riffles left for the streaks to settle behind
        var rate = full ? CatchesRest * FullCatchesHeavy / CatchesHeavy : CatchesRest;
        var heavier = full ? FullCatchesHeavy : CatchesHeavy;
        // Only heavy stone gets the heavy share; anything else is caught at the rest rate.
        return Washing.Keep(worked, Washing.IsHeavy(Items, InItem) ? heavier : rate, rate);
    }

    /// <summary>
    /// Catching goes on past the limit, so the riffles can hold more than 20 kg; 26 kg would read
    /// 130% and is shown as 100%.
    /// </summary>
    protected override string Conditions(double seconds) =>
        System.FormattableString.Invariant(
            $"washed through in {seconds:0} s; the riffles {System.Math.Min(_fullWhenCleaned, 1) * 100:0}% full");

    protected override void Ran(ItemStack kept)
    {
        // True only on the run that crosses the limit, say from 19.5 kg to 20.3 kg, so the riffles
        // are announced packed once per filling.
        if (Done.MassKg >= RifflesHoldKg && Done.MassKg - kept.MassKg < RifflesHoldKg)
        {
            Say("Its riffles are packed full.");
        }
    }

    protected override void RanOut(bool worked)
    {
        if (worked)
        {
            Say("Its hopper has washed through.");
        }
    }

    /// <summary>
    /// This must be set before File() so the filed conditions carry the fullness from before this
    /// cleaning.
    /// </summary>
    protected override void TookDone(ItemStack taken)
    {
        CleanedOutKg += taken.MassKg;
        // what the riffles held before this was taken
        _fullWhenCleaned = (Done.MassKg + taken.MassKg) / RifflesHoldKg;
        // file the sluice again so that the cleaning up is seen
        File();
    }

    protected override void Emptied() => CleanedOutKg = 0;

    /// <summary>Sets the cleaned-out count from a saved game; a bad value is nothing cleaned out.</summary>
    public void RestoreCleanedOut(double kg) =>
        CleanedOutKg = double.IsFinite(kg) ? System.Math.Max(0, kg) : 0;
}
