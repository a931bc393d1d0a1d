/*
 * Turns recorded traits and experiments into the short label and sentence pairs a notebook page
 * shows. Rows walks the fixed Order list, collects the traits of each kind and hands each one to
 * Describe, which picks a phrase by kind and uses the private helpers for the longer ones. Every
 * formatter takes a caller-supplied nameOf, so item keys become display names only at this point.
 * The class keeps no mutable state; its only shared data are the two read-only arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarato.Core.Research;

/// <summary>What the notebook tells a student in words, and the way it reads a figure.
/// Every method only reads; <c>nameOf</c> turns an item key into its name.</summary>
public static class NotebookText
{
    /// <summary>
    /// Indexed by the count itself, so index 0 gives "no" and 10 gives "ten"; Count(11) or
    /// Count(-2) falls through to the plain digits "11" and "-2".
    /// </summary>
    private static readonly string[] Words =
    {
        "no", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten",
    };

    /// <summary>A small count as the notebook reads it aloud; beyond ten, a plain number.</summary>
    public static string Count(int n)
        => n >= 0 && n < Words.Length ? Words[n]
            : n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Sets the top-to-bottom order of Rows. A trait whose kind is not listed here never reaches a
    /// row, even though Describe would still give it a default label.
    /// </summary>
    private static readonly TraitKind[] Order =
    {
        TraitKind.Weight, TraitKind.BreaksInto, TraitKind.Washes, TraitKind.Density,
        TraitKind.ScratchedBy, TraitKind.Scratches,
        TraitKind.Dent, TraitKind.BendAndBreak, TraitKind.Strike, TraitKind.Dummy, TraitKind.Anvil,
        TraitKind.Quench, TraitKind.Temper,
        TraitKind.FlameColour, TraitKind.Burns, TraitKind.Smell, TraitKind.Melts, TraitKind.Boils,
        TraitKind.Magnetic, TraitKind.Conducts, TraitKind.TurnsInto, TraitKind.FumesCaught,
        TraitKind.Dissolves, TraitKind.WithAcid, TraitKind.Crystallises,
    };

    /// <summary>The label and the sentence of one reading; <c>nameOf</c> turns an item key
    /// into its name in the page's language.</summary>
    public static (string Function, string Text) Describe(Trait t, Func<string, string> nameOf)
    {
        switch (t.Kind)
        {
            // Example: Value 1234.5 with Times 3 rounds to tens and reads "about 1,230 kg a block
            // (mined three)".
            case TraitKind.Weight:
                // A round figure: the page never asks for more precision than that.
                return ("Weight", FormattableString.Invariant(
                    $"about {Round(t.Value):#,0} kg a block (mined {Count(t.Times)})"));
            case TraitKind.Scratches:
                return ("Scratches", nameOf(t.Other));
            case TraitKind.ScratchedBy:
                return ("Scratched by", nameOf(t.Other));
            case TraitKind.FlameColour:
                return ("In a flame", t.Text);
            case TraitKind.Burns:
                // A Value below 1 reads as not burning; otherwise a positive Value2 adds the
                // temperature it starts from.
                return ("In a fire", t.Value < 1 ? "it doesn't burn"
                    : t.Value2 > 0 ? FormattableString.Invariant($"it burns, from about {t.Value2:#,0} °C")
                    : "it burns");
            case TraitKind.Melts:
                return ("Melts", FormattableString.Invariant($"at about {t.Value:#,0} °C"));
            case TraitKind.Boils:
                return ("Boils off", FormattableString.Invariant($"at about {t.Value:#,0} °C"));
            case TraitKind.Magnetic:
                // Probing.Pull returns 1, 0.5 or 0, so 0.5 lands in the "a little" band and 1 in
                // the full pull.
                return ("A lodestone", t.Value >= 0.75 ? "pulls it" : t.Value > 0 ? "pulls it a little" : "doesn't pull it");
            case TraitKind.Conducts:
                return ("A meter's probes", t.Value >= 0.75 ? "the needle swings over"
                    : t.Value > 0 ? "the needle stirs" : "the needle doesn't move");
            case TraitKind.TurnsInto:
                return ("In a furnace", TurnsInto(t, nameOf));
            case TraitKind.Smell:
                return ("Smell", t.Text);
            case TraitKind.BreaksInto:
                return ("Mined, it breaks into", nameOf(t.Other));
            case TraitKind.Density:
            {
                // An empty Text adds nothing. Otherwise, for Value 7.874 and Text "iron", this
                // reads "7.87 kg a litre (iron)".
                var kind = t.Text.Length > 0 ? " (" + t.Text + ")" : "";
                return ("Weighed in water", FormattableString.Invariant($"{t.Value:0.0#} kg a litre")
                    + kind);
            }
            case TraitKind.Dent:
            {
                // A negative Value marks that the piece cracked instead of taking a dent.
                var verdict = t.Value < 0 ? "it cracked under the point"
                    : FormattableString.Invariant($"a dent {t.Value:0.0} mm across");
                return ("A point pressed in", verdict + Of(t, nameOf));
            }
            case TraitKind.BendAndBreak:
                return ("Bent and broken", BendAndBreak(t) + Of(t, nameOf));
            case TraitKind.Strike:
            {
                // A negative Value marks that the piece did not break, so no swing height is
                // shown.
                var verdict = t.Value < 0 ? "it didn't break"
                    : FormattableString.Invariant($"it broke, and the hammer swung on {t.Value:0} cm");
                return ("Struck", verdict + Of(t, nameOf));
            }
            case TraitKind.Dummy:
                // With a striking item named, Text follows a colon, so its first letter is lowered
                // to keep one sentence.
                return ("On a dummy", t.Other.Length > 0
                    ? "struck with " + nameOf(t.Other) + ": " + Lower(t.Text)
                    : t.Text);
            case TraitKind.Anvil:
                return ("At the anvil", "struck at " + Heats(t.Value, t.Value2)
                    + (t.Text.Length > 0 ? ": " + t.Text : ""));
            case TraitKind.Quench:
                return ("Quenched", FormattableString.Invariant($"from {t.Value:#,0} °C")
                    + (t.Text.Length > 0 ? " " + t.Text : ""));
            case TraitKind.Temper:
                return ("Warmed after quenching", FormattableString.Invariant($"to {t.Value:#,0} °C")
                    + (t.Text.Length > 0 ? ": it turned " + t.Text : ""));
            case TraitKind.Washes:
                // The fraction the pan kept, as the notebook reads it aloud.
                return ("In a pan", Washes(t.Value));
            case TraitKind.FumesCaught:
                return ("In a flue", t.Other.Length > 0
                    ? "its fumes " + t.Text + " " + nameOf(t.Other)
                    : "its fumes " + t.Text);
            case TraitKind.Dissolves:
                return ("In water", Dissolves(t));
            case TraitKind.WithAcid:
                // Here the label itself changes: it names the liquid when there is one.
                return t.Other.Length > 0
                    ? ("With " + nameOf(t.Other), t.Text)
                    : ("In a liquid", t.Text);
            case TraitKind.Crystallises:
                // TrimEnd drops the trailing space left when Text is empty, giving "crystals
                // formed".
                return ("Out of water", ((t.Other.Length > 0 ? nameOf(t.Other) : "crystals")
                    + " formed " + t.Text).TrimEnd());
            default:
                // Any other kind shows its enum name as the label and its raw Text.
                return (t.Kind.ToString(), t.Text);
        }
    }

    /// <summary>What a page lists under <paramref name="traits"/>, in the notebook's order;
    /// several weights, or several things one substance scratches, read as one row.</summary>
    public static IReadOnlyList<(string Function, string Text)> Rows(
        IEnumerable<Trait> traits, Func<string, string> nameOf)
    {
        var rows = new List<(string, string)>();
        // Materialised once, because the loop below filters the whole list again for each of the
        // kinds in Order.
        var all = traits.ToList();
        foreach (var kind in Order)
        {
            var here = all.Where(t => t.Kind == kind).ToList();
            if (here.Count == 0) continue;

            // These kinds merge into one row: the label comes from the first trait and the texts
            // are joined. Two weights would read "about 40 kg a block (mined one); about 45 kg a
            // block (mined two)".
            if (kind is TraitKind.Weight or TraitKind.Scratches or TraitKind.ScratchedBy)
                rows.Add((Describe(here[0], nameOf).Function,
                    string.Join("; ", here.Select(t => Describe(t, nameOf).Text))));
            else
                rows.AddRange(here.Select(t => Describe(t, nameOf)));
        }
        return rows;
    }

    /// <summary>A recorded experiment as the game writes it down: what went in (with
    /// its conditions joined on), and what came out.</summary>
    public static (string In, string Out) ExperimentText(
        Experiment e, Func<string, string> nameOf,
        Func<string, double>? unitOf = null)
    {
        // Conditions go after the inputs, or stand alone when nothing went in, so the text never
        // starts with a separator.
        var @in = string.Join(", ", e.In.Select(i => Amount(i.Item, i.Kg, nameOf, unitOf)));
        if (e.Conditions.Length > 0) @in = @in.Length > 0 ? @in + ", " + e.Conditions : e.Conditions;

        // An empty output means the piece came back intact at the "tester" station; at any other
        // station it means nothing came out.
        var @out = e.Out.Count > 0
            ? "Came out: " + string.Join(", ", e.Out.Select(o => Amount(o.Item, o.Kg, nameOf, unitOf))) + "."
            : e.Station == "tester" ? "It came back whole." : "Nothing came out.";
        return (@in, @out);
    }

    /// <summary>A recipe figure the way a bench sold by the piece reads: "2 × Iron bar",
    /// or "an Iron bar" when there is one. Grams or kilograms otherwise.</summary>
    public static string Amount(string item, double kg,
        Func<string, string> nameOf, Func<string, double>? unitOf = null)
    {
        var name = nameOf(item);
        var unit = unitOf != null ? unitOf(item) : 0;
        // A missing unitOf, or a unit of zero or less, skips the piece count and goes straight to
        // the weight forms below.
        if (unit > 0)
        {
            var times = kg / unit;
            var rounded = Math.Round(times);
            // Counts only when the weight is within 0.001 of a whole number of units, at least
            // one. For kg 3 and unit 1.5 this reads "2 × Iron bar", and for kg 1.5 it reads "an
            // Iron bar". The article looks only at the first letter, and an empty name reads as
            // "a".
            if (Math.Abs(times - rounded) < 1e-3 && rounded >= 1)
                return rounded > 1
                    ? FormattableString.Invariant($"{rounded:0} × {name}")
                    : (("aeiouAEIOU").Contains(name.Length > 0 ? name[0] : 'x',
                        StringComparison.Ordinal) ? "an" : "a")
                        + " " + name;
        }
        // Example: 0.05 kg reads "50 g", 2.5 kg reads "2.5 kg", and 1234.56 kg reads "1,234.6 kg".
        if (kg < 0.1) return FormattableString.Invariant($"{kg * 1000:0} g {name}");
        if (kg < 10) return FormattableString.Invariant($"{kg:0.##} kg {name}");
        return FormattableString.Invariant($"{kg:#,0.#} kg {name}");
    }

    /// <summary>The world's clock as a notebook reads it: the day and the hour of it.</summary>
    public static string DayAndTime(double worldSeconds,
        double daySeconds = 3600)
        => $"day {Day(worldSeconds, daySeconds)}, "
            + Brarato.Core.World.WorldClock.ClockTime(
                Brarato.Core.World.WorldClock.Phase(worldSeconds, daySeconds));

    /// <summary>The day of the world's clock; the world starts on day one.</summary>
    public static int Day(double worldSeconds,
        double daySeconds = 3600)
        => (int)Math.Floor(worldSeconds / daySeconds) + 1;

    /// <summary>
    /// Example: Text "in air", Value 900, Value2 0.5 and Times 3 read "in air, from about 900 °C:
    /// &lt;name&gt;, 0.5 of its weight (three runs)". With Times of 1 or less, the run count is
    /// left out.
    /// </summary>
    private static string TurnsInto(Trait t, Func<string, string> nameOf)
    {
        var when = new List<string>();
        if (t.Text.Length > 0) when.Add(t.Text);
        if (t.Value > 0) when.Add(FormattableString.Invariant($"from about {t.Value:#,0} °C"));

        var fact = (when.Count > 0 ? string.Join(", ", when) + ": " : "") + nameOf(t.Other);
        if (t.Value2 > 0) fact += FormattableString.Invariant($", {t.Value2:0.##} of its weight");
        return t.Times > 1 ? fact + " (" + Count(t.Times) + " runs)" : fact;
    }

    /// <summary>
    /// A negative Value or Value2 means that load was never reached. With both negative and no
    /// Text, the piece simply "held".
    /// </summary>
    private static string BendAndBreak(Trait t)
    {
        var parts = new List<string>();
        if (t.Value >= 0) parts.Add(FormattableString.Invariant($"bent for good at {t.Value:0} kg"));
        if (t.Value2 >= 0) parts.Add(FormattableString.Invariant($"broke at {t.Value2:0} kg"));

        if (parts.Count == 0) return t.Text.Length > 0 ? t.Text : "it held";
        var verdict = string.Join("; ", parts);
        return t.Text.Length > 0 ? verdict + ": " + t.Text : verdict;
    }

    /// <summary>Washing as the notebook reads it aloud: the part that stays, in plain
    /// language.</summary>
    private static string Washes(double kept)
    {
        // The value is clamped to 0–1 first. Below 25% the wording stresses the loss, and 25–75%
        // inclusive gives a plain share. For 0.1 this reads "about 10% stays"; for 0.9 it reads
        // "most stays; about 10% washes away".
        var percent = Math.Clamp(kept, 0, 1) * 100;
        return percent < 25
            ? FormattableString.Invariant($"most washes away; about {percent:0.#}% stays")
            : percent <= 75
                ? FormattableString.Invariant($"about {percent:0}% stays")
                : FormattableString.Invariant($"most stays; about {100 - percent:0}% washes away");
    }

    /// <summary>
    /// A negative Value means it mixes in any share, and zero means it does not dissolve. A
    /// positive Value shows two significant digits, so 0.359 reads "about 0.36 kg" at the Value2
    /// temperature.
    /// </summary>
    private static string Dissolves(Trait t)
        => t.Value < 0 ? "it mixes in any share"
            : t.Value > 0
                ? FormattableString.Invariant(
                    $"it dissolves: about {t.Value:G2} kg in a kilogram at {t.Value2:#,0} °C")
                : "it doesn't dissolve";

    /// <summary>
    /// Collapses to one figure when both ends round to the same degree, so 799.8 and 800.2 both
    /// read as a single temperature instead of a range.
    /// </summary>
    private static string Heats(double low, double high)
        => Math.Round(low) == Math.Round(high)
            ? FormattableString.Invariant($"{low:#,0} °C")
            : FormattableString.Invariant($"{low:#,0}–{high:#,0} °C");
    /// <summary>
    /// Appends the named item in parentheses after a verdict, or nothing when Other is empty.
    /// </summary>
    private static string Of(Trait t, Func<string, string> nameOf)
        => t.Other.Length > 0 ? " (" + nameOf(t.Other) + ")" : "";
    /// <summary>
    /// Lowers only the first character and leaves the rest unchanged; an empty string is returned
    /// as it is.
    /// </summary>
    private static string Lower(string text)
        => text.Length > 0 ? char.ToLowerInvariant(text[0]) + text[1..] : text;

    /// <summary>A block's weight rounded to a kilogram, and to tens once it is
    /// 100 kg or heavier.</summary>
    private static double Round(double kg) => kg >= 100 ? Math.Round(kg / 10) * 10 : Math.Round(kg);
}
