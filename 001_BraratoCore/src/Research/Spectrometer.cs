using System.Globalization;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;

namespace Brarato.Core.Research;

// The spectrometer: a stream's emission lines, from what it is — an element, a compound, or a rock's
// minerals — blurred over a haze when there is nothing uniform to read.

/// <summary>
/// One read-out of a substance.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Element"/> is the pure element's number, 0 otherwise; <see cref="Lines"/> is what is kept,
/// sorted by nanometre.
/// </para>
/// </remarks>
public sealed record Reading(int Id, double WorldSeconds, string Substance, ReadingKind Kind, int Element,
        IReadOnlyList<SpectralLine> Lines)
{
    /// <summary>What is in the stream.</summary>
    public ReadingKind Kind { get; init; } = Kind;

    /// <summary>
    /// What the apparatus measured it <em>as</em> — its element's number when <see cref="Kind"/> is
    /// <see cref="ReadingKind.Element"/>.
    /// </summary>
    /// <value>0 for any other composition.</value>
    public int Element { get; init; } = Element;
}

/// <summary>The spectrometer: reads a composition's emission lines.</summary>
public static class Spectrometer
{
    /// <summary>The spectrometer's item key.</summary>
    public const string ItemKey = "spectrometer";

    /// <summary>Seconds one read-out takes.</summary>
    public const double Seconds = 3.0;

    /// <summary>The shortest wavelength the apparatus shows, in nanometres.</summary>
    public const double MinNm = 380.0;

    /// <summary>The longest, in nanometres.</summary>
    public const double MaxNm = 720.0;

    /// <summary>How far a compound's line strength strays, at most, as a share of that strength.</summary>
    public const double ShareNoise = 0.1;

    /// <summary>How wide a sharp line is, in nanometres.</summary>
    public const double LineWidthNm = 1.2;

    /// <summary>How wide a blurred line is, in nanometres.</summary>
    public const double BlurWidthNm = 3;

    /// <summary>How far a blurred line can sit from the line it stands in for, in nanometres.</summary>
    public const double BlurShiftNm = 1.5;

    /// <summary>How many haze lines a blurred reading adds.</summary>
    public const int HazeLines = 12;

    /// <summary>The purity from which an item with a formula reads as that formula alone; below it, the
    /// formula is read mixed with its minerals.</summary>
    public const double PurityAsSampled = 0.9;

    /// <summary>
    /// Reads a composition: an element's own lines, sharp; a compound's lines scaled by each element's share;
    /// anything else blurred, shifted by the substance, over a haze.
    /// </summary>
    public static Reading Read(int id, double worldSeconds, string substance, Composition composition, Random random)
    {
        // One draw from the caller's Random per reading, whatever the number of lines; every
        // per-line variation is hashed from this roll, the element and the line index. Next() is
        // never negative, so the cast keeps its value.
        var roll = (uint)random.Next();
        var lines = new List<SpectralLine>();

        switch (composition.Kind)
        {
            case ReadingKind.Element:
                // A pure element's lines keep their stored strength: each line is a pair of
                // nanometre and strength.
                lines.AddRange(composition.Shares[0].Item1.SpectralLines
                    .Select(line => new SpectralLine(line[0], line[1], LineWidthNm)));
                break;

            case ReadingKind.Compound:
            {
                // Strengths are scaled against the largest share, so its element's lines keep
                // their stored strength. With shares 0.6 and 0.4, the second element's lines are
                // scaled by two thirds. Max throws on an empty share list.
                var strongest = composition.Shares.Max(share => share.Item2);

                foreach (var (element, share) in composition.Shares)
                {
                    for (var index = 0; index < element.SpectralLines.Count; index++)
                    {
                        // Chance lies in [0, 1), so noise lies in [0.9, 1.1).
                        var noise = 1 + ShareNoise * (2 * Chance(roll, element.Number, index) - 1);
                        // The clamp holds because noise can push the strongest element's lines
                        // above 1.
                        var intensity = Math.Min(1, element.SpectralLines[index][1] * share / strongest * noise);
                        lines.Add(new SpectralLine(element.SpectralLines[index][0], intensity, LineWidthNm));
                    }
                }

                break;
            }

            default:
            {
                // The shift is seeded by the substance alone, so a substance's blurred lines
                // always sit in the same place. Only their strength varies from reading to
                // reading.
                var seed = StableHash.Of(substance);

                foreach (var (element, _) in composition.Shares)
                {
                    for (var index = 0; index < element.SpectralLines.Count; index++)
                    {
                        // Shift lies in [-1.5, 1.5) nanometres.
                        var shift = BlurShiftNm * (2 * StableHash.Unit(StableHash.Mix(seed, element.Number, index)) - 1);
                        // A blurred line shows between 35% and 55% of its stored strength.
                        var intensity = element.SpectralLines[index][1] * (0.35 + 0.2 * Chance(roll, element.Number, index));
                        lines.Add(new SpectralLine(element.SpectralLines[index][0] + shift, intensity, BlurWidthNm));
                    }
                }

                // Haze is hashed with element -1, which keeps it apart from real element numbers.
                // Its positions are fixed by the substance, while its strengths (0.08 to 0.2) come
                // from the roll.
                for (var index = 0; index < HazeLines; index++)
                {
                    var nm = MinNm + (MaxNm - MinNm) * StableHash.Unit(StableHash.Mix(seed, -1, index));
                    lines.Add(new SpectralLine(nm, 0.08 + 0.12 * Chance(roll, -1, index), BlurWidthNm));
                }

                break;
            }
        }

        // Reading promises lines sorted by nanometre. Shifted lines and haze would otherwise
        // interleave out of order.
        lines.Sort((a, b) => a.Nm.CompareTo(b.Nm));

        // Element is 0 for every kind but a pure element.
        return new Reading(id, worldSeconds, substance, composition.Kind,
            composition.Kind == ReadingKind.Element ? composition.Element : 0, lines);
    }

    /// <summary>A number between zero and one, fixed by the roll, the element and the line.</summary>
    private static double Chance(uint roll, int element, int line) =>
        StableHash.Unit(StableHash.Mix(roll, element, line));

    /// <summary>An element's figures for a table: number, mass, bonds, electronegativity, density in tonnes
    /// per cubic metre, and brightest line in nanometres.</summary>
    public static IReadOnlyList<string> Numbers(Element element) =>
    [
        element.Number.ToString(CultureInfo.InvariantCulture),
        element.Mass.ToString("0.0", CultureInfo.InvariantCulture),
        element.BondsMin == element.BondsMax
            ? element.BondsMin.ToString(CultureInfo.InvariantCulture)
            : FormattableString.Invariant($"{element.BondsMin}–{element.BondsMax}"),
        element.Electronegativity is { } electronegativity
            ? electronegativity.ToString("0.0", CultureInfo.InvariantCulture)
            : "—",
        Density(element.Forms[0].DensityKgM3 / 1000),
        element.BrightestLineNm.ToString("0", CultureInfo.InvariantCulture),
    ];

    /// <summary>The same figures as numbers, to sort the table by; no electronegativity sorts as -1.</summary>
    public static IReadOnlyList<double> SortKeys(Element element) =>
    [
        element.Number,
        element.Mass,
        element.BondsMin,
        element.Electronegativity ?? -1,
        element.Forms[0].DensityKgM3 / 1000,
        element.BrightestLineNm,
    ];

    /// <summary>A density in tonnes per cubic metre, as text: one decimal from one up, two below it, and
    /// two significant figures below a tenth.</summary>
    private static string Density(double tonnes)
    {
        if (tonnes >= 1)
        {
            return tonnes.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Log10 of zero or less has no finite value, so those values take the two-decimal form
        // too.
        if (tonnes >= 0.1 || tonnes <= 0)
        {
            return tonnes.ToString("0.00", CultureInfo.InvariantCulture);
        }

        // Two significant figures: 0.0012 gives floor(log10) = -3, so 4 decimals and "0.0012".
        // 0.05 gives -2, so 3 decimals and "0.050".
        var decimals = 1 - (int)Math.Floor(Math.Log10(tonnes));

        return tonnes.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }
}
