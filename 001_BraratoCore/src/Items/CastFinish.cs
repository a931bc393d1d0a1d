using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Brarato.Core.Items;

/// <summary>
///     A cast piece's finish. It records the mould the casting came from and what the blacksmith found on it: as cast,
///     sound (optionally hammered cold), cracked or burnt. It also records the quench, the temper level and whether
///     the piece was sharpened. It is written as a key of marks joined with '-' and parsed back from one.
/// </summary>
public sealed record CastFinish(
    string Mould,
    Soundness Soundness = Soundness.AsCast,
    bool ColdWorked = false,
    QuenchKind Quench = QuenchKind.None,
    int? TemperC = null,
    bool Sharpened = false)
{
    /// <summary>
    /// A temper level is kept between 150 and 640 °C in steps of 10, so valid levels are 150, 160,
    /// … 640.
    /// </summary>
    public const char Join = '-';
    public const int TemperMinC = 150;
    public const int TemperMaxC = 640;
    public const int TemperStepC = 10;

    // Marks, reserved so a mould can't be named by one.
    private const string SoundMark = "sound", ColdMark = "cold", CrackedMark = "cracked", BurntMark = "burnt";
    private const string WaterMark = "water", BrineMark = "brine", OilMark = "oil", SharpenedMark = "sharpened";
    private const char TemperMark = 't';
    public const string CastPair = "cast";

    /// <summary>
    /// This is a sound plaster casting with no quench, temper or sharpening. Its key is
    /// "plaster-sound".
    /// </summary>
    public static CastFinish Bench { get; } = new CastFinish("plaster", Soundness.Sound);

    /// <summary>
    ///     The marks a mould name may not take, so a key splits unambiguously.
    /// </summary>
    public static IReadOnlyList<string> Reserved { get; } =
        [SoundMark, ColdMark, CrackedMark, BurntMark, WaterMark, BrineMark, OilMark, SharpenedMark, CastPair];

    /// <summary>Which mould the casting came from.</summary>
    public string Mould { get; init; } = Mould;

    /// <summary>
    ///     What the blacksmith found on it: as cast, sound, cracked or burnt.
    /// </summary>
    public Soundness Soundness { get; init; } = Soundness;

    /// <summary>Hammered cold; only marked on a sound casting.</summary>
    public bool ColdWorked { get; init; } = ColdWorked;

    /// <summary>
    ///     How the casting was quenched, if at all.
    /// </summary>
    public QuenchKind Quench { get; init; } = Quench;

    /// <summary>
    ///     The temper level in °C, if the casting was tempered. Marked as "t" and the level, e.g. "t300".
    /// </summary>
    public int? TemperC { get; init; } = TemperC;

    /// <summary>
    ///     Whether the casting was sharpened.
    /// </summary>
    public bool Sharpened { get; init; } = Sharpened;

    /// <summary>
    ///     The marks joined with '-', in this order: the mould, then "sound" (and "cold"), "cracked" or "burnt", then
    ///     the quench ("water", "brine", "oil"), then "t{°C}", then "sharpened".
    ///     An example is "plaster-sound-water-t400-sharpened".
    /// </summary>
    public string Key
    {
        get
        {
            var keys = new List<string> { Mould };
            switch (Soundness)
            {
                case Soundness.Sound:
                    keys.Add(SoundMark);
                    // "cold" is only written after "sound", so Parse looks for it only there.
                    if (ColdWorked) keys.Add(ColdMark);
                    break;
                case Soundness.Cracked: keys.Add(CrackedMark); break;
                case Soundness.Burnt: keys.Add(BurntMark); break;
            }

            // QuenchMark gives null for no quench, so an unquenched casting writes no quench mark.
            if (QuenchMark(Quench) is { } quenchKey) keys.Add(quenchKey);
            // Invariant digits keep the level parseable under any culture, so 400 becomes "t400".
            if (TemperC is { } temper) keys.Add(TemperMark + temper.ToString(CultureInfo.InvariantCulture));

            if (Sharpened) keys.Add(SharpenedMark);
            return string.Join(Join, keys);
        }
    }

    /// <summary>
    ///     Whether there is anything to say beyond the bare as-cast state. This is true when the casting has a soundness
    ///     other than as cast, or a quench.
    /// </summary>
    public bool HasWords => Soundness != Soundness.AsCast || Quench != QuenchKind.None;

    /// <summary>
    ///     What was done to the casting, with each part led by ", " so the text can follow a name. It is empty for a bare
    ///     casting.
    /// </summary>
    public string Words
    {
        get
        {
            string words;
            var parts = new List<string>();
            switch (Soundness)
            {
                case Soundness.Sound: parts.Add(ColdWorked ? ", hammered cold" : ", hammered"); break;
                case Soundness.Cracked: parts.Add(", cracked"); break;
                case Soundness.Burnt: parts.Add(", burnt"); break;
            }

            switch (Quench)
            {
                case QuenchKind.Water: parts.Add(", quenched in water"); break;
                case QuenchKind.Brine: parts.Add(", quenched in brine"); break;
                case QuenchKind.Oil: parts.Add(", quenched in Ooze oil"); break;
            }

            if (TemperC is { } temper)
            {
                var colour = HeatTreatment.TemperColour(temper);
                // A level with no colour is still described, just without the colour.
                parts.Add(colour is not null ? $", tempered {colour}" : ", tempered");
            }

            words = string.Concat(parts);
            return words;
        }
    }

    /// <summary>
    ///     The key to compare castings by. Sharpening is left out. The mould is replaced by "cast" unless rough tips
    ///     count. The result is null for a plain sound casting when rough tips don't count.
    /// </summary>
    public string ComparedAs(bool roughTips)
    {
        string words;
        // A plain sound casting gives null only when rough tips don't count. As-cast, cracked and
        // burnt castings always get a key.
        if (roughTips || Soundness != Soundness.Sound || ColdWorked || Quench != QuenchKind.None ||
            TemperC is not null)
        {
            // For example, "plaster-sound-water-t400-sharpened" compares as
            // "cast-sound-water-t400" when rough tips don't count.
            words = (this with
            {
                Mould = roughTips ? Mould : CastPair,
                Sharpened = false,
            }).Key;
        }
        else
        {
            words = null;
        }

        return words;
    }

    /// <summary>
    ///     The temper level a peak temperature reaches. The temperature is rounded to steps of <see cref="TemperStepC" />
    ///     and capped at <see cref="TemperMaxC" />. The result is null below <see cref="TemperMinC" /> or for a
    ///     non-finite value.
    /// </summary>
    public static int? TemperOf(double peakC)
    {
        if (!double.IsFinite(peakC)) return null;
        int? level;
        // Rounding is to the nearest step, with halves going up, so 405 becomes 410 and 145
        // becomes 150. 144 becomes 140 and returns null, while 700 is capped at 640. Negative
        // values also fall below the minimum.
        var rounded = (int)Math.Round(peakC / TemperStepC,
            MidpointRounding.AwayFromZero) * TemperStepC;
        level = rounded < TemperMinC ? null : Math.Min(TemperMaxC, rounded);
        return level;
    }

    /// <summary>
    ///     Parses a key into a finish, or returns null when the key doesn't round-trip one. The mould must be lowercase
    ///     letters and not a mark, and the parts must come in the order <see cref="Key" /> writes them. A temper is only
    ///     read after a quench and on a valid level. Cold hammering never goes with a quench.
    /// </summary>
    public static CastFinish Parse(string marks)
    {
        var parts = marks.Split(Join);
        // An empty key splits to one empty part and is rejected here. Reserved marks are refused
        // so "sound-…" can't be read as a mould.
        if (parts[0].Length == 0 || !parts[0].All(char.IsAsciiLetterLower) || Reserved.Contains(parts[0]))
        {
            return null;
        }

        var result = new CastFinish(parts[0]);
        // at counts the parts consumed. Each matched mark advances it, so at the end it must equal
        // the part count.
        var at = 1;
        // When no soundness mark matches, at stays put, so the same part is tried next as a
        // quench.
        switch (part())
        {
            case SoundMark:
                at++;
                result = result with
                {
                    Soundness = Soundness.Sound,
                    ColdWorked = part() == ColdMark,
                };
                at += result.ColdWorked ? 1 : 0;
                break;
            case CrackedMark:
                at++;
                result = result with { Soundness = Soundness.Cracked };
                break;
            case BurntMark:
                at++;
                result = result with { Soundness = Soundness.Burnt };
                break;
        }

        string written;
        QuenchKind quench;
        written = part();
        // With no matching mark, FirstOrDefault gives None, which is treated as no quench.
        if (written is not null &&
            (quench = Enum.GetValues<QuenchKind>()
                .FirstOrDefault(q => QuenchMark(q) == written)) != QuenchKind.None)
        {
            at++;
            result = result with { Quench = quench };
        }

        int temper;
        // NumberStyles.None rejects signs and spaces. A bare "t" fails to parse and is left
        // unread, so the key is rejected.
        if (part() is { Length: > 0 } glyph && glyph[0] == TemperMark &&
            int.TryParse(glyph.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out temper))
        {
            at++;
            result = result with { TemperC = temper };
        }

        if (part() == SharpenedMark)
        {
            at++;
            result = result with { Sharpened = true };
        }

        // A temper is accepted only together with a quench and at a level TemperOf could produce.
        var valid = at == parts.Length && (result.TemperC is not { } held ||
            result.Quench != QuenchKind.None && held >= TemperMinC && held <= TemperMaxC && held % TemperStepC == 0);
        // Re-writing the key must give back the input exactly. This rejects forms like "t0400"
        // that parse to the same number.
        var accepted = valid && !(result.ColdWorked && result.Quench != QuenchKind.None) &&
                       result.Key == marks;
        return accepted ? result : null;

        // This reads at when called, so each call sees the latest position. It gives null past the
        // end.
        string part() => at < parts.Length ? parts[at] : null;
    }

    /// <summary>
    ///     The mark of a quench. <see cref="Key" /> writes it and <see cref="Parse" /> reads it, so the mark is defined
    ///     in one place.
    /// </summary>
    private static string QuenchMark(QuenchKind quench) => quench switch
    {
        QuenchKind.Water => WaterMark,
        QuenchKind.Brine => BrineMark,
        QuenchKind.Oil => OilMark,
        _ => null,
    };
}
