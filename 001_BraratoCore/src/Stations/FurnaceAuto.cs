namespace Brarato.Core.Stations;

/// <summary>
/// The helper who tends the furnace so you don't have to. Holds which bay's
/// hand is at the flame, the temperature it is working toward, the melt
/// point of the load, and the step it is on. It also renders the status line
/// shown to the player.
/// </summary>
public sealed record FurnaceAuto(string By,
    double TargetC,
    double MeltC,
    AutoStep Step)
{
    /// <summary>The working heat's margin over the melt point, in °C.</summary>
    public const double AboveMeltC = 50;

    /// <summary>The hold margin, in °C.</summary>
    public const double MarginC = 25;

    /// <summary>
    /// How far above the floor, in °C, the furnace must hold before the air
    /// is eased to <see cref="EasedAir"/>.
    /// </summary>
    public const double EaseAboveC = 15;

    /// <summary>
    /// The air <c>KilnDraft.Leaf</c> is eased to while the furnace holds
    /// this far above the floor.
    /// </summary>
    public const double EasedAir = 0.3;

    /// <summary>The 200-char rendering limit words have to fit.</summary>
    public const int MaxWordsLength = 200;

    /// <summary>
    /// The word line Auto shows the player: always <c>Auto (&lt;furnace
    /// name&gt;):</c> prefixed, so the line says whose hand is at the flame,
    /// capped at <see cref="MaxWordsLength"/>.
    /// </summary>
    public string Words(double holdC, bool ore)
    {
        // Invariant formatting keeps the figure culture-independent: "#,0" rounds to whole degrees
        // and groups thousands with commas, so 1234.6 shows as "1,235". The default arm covers
        // WaitingForCharcoal and any other step value.
        var doing = Step switch
        {
            AutoStep.Heating => FormattableString.Invariant($"heating to {holdC:#,0} °C"),
            AutoStep.Smelting => FormattableString.Invariant(
                $"{(ore ? "smelting" : "melting")} at {holdC:#,0} °C"),
            AutoStep.Pouring => "pouring once the ingot mould is free",
            AutoStep.Cooling => "cooling the bars",
            AutoStep.WaitingForFuel => "waiting for fuel",
            AutoStep.WaitingForKindling => "waiting for kindling: twigs or wood in the fuel bed",
            AutoStep.TooCool => "waiting: its fuel can't burn hot enough to melt it",
            _ => "waiting for charcoal or coal to smelt the ore with",
        };
        // The prefix counts toward the cap, and By goes in as given.
        var words = $"Auto ({By}): {doing}";
        // A line of exactly 200 chars is kept whole. A longer one keeps only its first 200 chars,
        // so a long By can push the step text out of the line.
        return words.Length <= MaxWordsLength ? words : words[..MaxWordsLength];
    }

    /// <summary>
    /// The bay's standing wait, stated once: a message for the steps where
    /// Auto sits waiting (fuel, kindling, a fuel too cool to melt the load,
    /// or charcoal for the ore), and <c>null</c> for every other step.
    /// </summary>
    public static string? WaitSaid(AutoStep step) => step switch
    {
        AutoStep.WaitingForFuel => "Auto is waiting for fuel.",
        AutoStep.WaitingForKindling => "Auto is waiting for kindling: twigs or wood in the fuel bed.",
        AutoStep.TooCool => "Auto is waiting: its fuel can't burn hot enough to melt it.",
        AutoStep.WaitingForCharcoal => "Auto is waiting for charcoal or coal: the ore needs it to smelt.",
        _ => null,
    };
}
