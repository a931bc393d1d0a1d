using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>Everything the smithing reducer pulls out of past conversations about making one thing at an anvil.</summary>
public sealed record SmithyWork(
    IReadOnlyList<ItemAmount> In,
    IReadOnlyList<ItemAmount> Out,
    double? LowC,
    double? HighC,
    int Strikes,
    double? QuenchFromC,
    QuenchKind Medium,
    int? TemperC,
    IReadOnlyList<string> Seen,
    AnvilWork? Work = null)
{
    public IReadOnlyList<string> Hands { get; init; } = Array.Empty<string>();

    /// <summary>Crack, stress, porosity, or oxide named in the conversation, along with where it came from.</summary>
    public Soundness? Flaw { get; init; }

    /// <summary>The conversation witness for the quench, so the quench can be placed in the transcript too.</summary>
    public string QuenchSeen { get; init; } = "";

    /// <summary>One phrase per thing named, read back at the end of the solution.</summary>
    public string Conditions
    {
        get
        {
            var parts = new List<string>();

            // The working phrase needs at least one strike and both heat bounds; if either bound
            // is missing, the phrase is left out.
            if (Strikes > 0 && LowC is { } low && HighC is { } high)
            {
                var done = Work == AnvilWork.Wire ? "pulled through the draw plate" : "struck";
                var times = Strikes == 1 ? "once" : FormattableString.Invariant($"{Strikes} times");
                // Heats that round to the same whole degree print as one value, so 899.6 and 900.4
                // both read "900 °C" rather than a range.
                var heat = Math.Round(low) == Math.Round(high)
                    ? FormattableString.Invariant($"{low:#,0} °C")
                    : FormattableString.Invariant($"{low:#,0}–{high:#,0} °C");
                var lowWords = HeatTreatment.GlowWords(low);
                var highWords = HeatTreatment.GlowWords(high);
                var glow = $" ({(lowWords == highWords ? lowWords : $"{lowWords} to {highWords}")})";
                parts.Add($"{done} {times} at {heat}{glow}");
            }

            // A quench temperature alone is not enough: if the medium has no words, the quench is
            // omitted.
            if (QuenchFromC is { } from && Smithy.MediumWords(Medium) is { } medium)
                parts.Add(FormattableString.Invariant($"quenched from {from:#,0} °C in {medium}"));

            if (TemperC is { } temper)
                parts.Add(HeatTreatment.TemperColour(temper) is { } colour
                    ? FormattableString.Invariant($"warmed to {temper} °C ({colour})")
                    : FormattableString.Invariant($"warmed to {temper} °C"));

            // Empty when nothing was named.
            return string.Join("; ", parts);
        }
    }
}
