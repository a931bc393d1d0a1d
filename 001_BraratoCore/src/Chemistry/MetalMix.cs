using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>
/// A percentage blend of metals. Parts are ordered main-first then descending, ties by symbol.
///
/// Solid forms of the same mix are one entity: the handle is the canonical
/// 'alloy_&lt;Symbol&gt;&lt;pct&gt;_...' key.
/// </summary>
public sealed record MetalMix
{
    public const string Prefix = "alloy_";

    public IReadOnlyList<(Element Element, double Percent)> Parts { get; }

    private MetalMix(IReadOnlyList<(Element Element, double Percent)> parts) => Parts = parts;

    public Element Main => Parts[0].Element;

    public bool IsPure => Parts.Count == 1;

    /// <summary>
    /// Invariant culture keeps keys independent of locale, and "0.###" drops trailing zeros.
    /// </summary>
    public string Key => Prefix + string.Join("_", Parts.Select(p =>
        p.Element.Symbol + p.Percent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// An absent symbol yields 0.
    /// </summary>
    public double PercentOf(string symbol) => Parts.FirstOrDefault(p => p.Element.Symbol == symbol).Percent;

    /// <summary>
    /// Builds a blend from raw per-element masses: every distinct element's masses are summed,
    /// normalised to 100% and rounded to <paramref name="decimals"/> (default 3), with the
    /// rounding remainder given to the main.
    /// Null when there is no metal mass at all.
    /// </summary>
    public static MetalMix? FromMasses(
        IEnumerable<(Element Element, double Mass)> masses, int decimals = 3)
    {
        // Non-positive masses are ignored, and repeated elements are summed.
        var merged = masses.Where(m => m.Mass > 0)
            .GroupBy(m => m.Element)
            .Select(g => (Element: g.Key, Mass: g.Sum(m => m.Mass)))
            .ToList();
        var total = merged.Sum(t => t.Mass);
        if (total <= 0)
            return null;

        var parts = merged
            .Select(t => (Element: t.Element, Percent: Math.Round(100d * t.Mass / total, decimals)))
            .Where(p => p.Percent > 0)
            .OrderByDescending(p => p.Percent)
            .ThenBy(p => p.Element.Symbol, StringComparer.Ordinal)
            .ToList();
        // The main absorbs the rounding remainder, so the parts sum to exactly 100. For example,
        // three equal masses give 33.333 each, and the main becomes 33.334.
        parts[0] = (parts[0].Element, Math.Round(100d - parts.Skip(1).Sum(p => p.Percent), decimals));
        return new MetalMix(parts);
    }

    /// <summary>
    /// Snaps a mass blend to a coarser grade: every element except the heaviest is floored at
    /// <paramref name="decimals"/> (1e-9 breathing room above the rounded values
    /// <see cref="FromMasses(IEnumerable{ValueTuple{Element,Double}}, int)"/> produces), and the
    /// main takes the rounded remainder. The output mass is capped so that the main's mass covers
    /// its share; what is left over is returned alongside.
    /// Null when there is no metal mass at all.
    /// </summary>
    public static (MetalMix Mix, double Kg, double LeftoverKg)? Named(
        IEnumerable<(Element Element, double Mass)> masses, int decimals)
    {
        var merged = masses.Where(m => m.Mass > 0)
            .GroupBy(m => m.Element)
            .Select(g => (Element: g.Key, Mass: g.Sum(m => m.Mass)))
            .ToList();
        var total = merged.Sum(t => t.Mass);
        if (total <= 0)
            return null;

        // Heaviest first, ties by symbol: this is the main, the only element never floored.
        var main = merged.OrderByDescending(t => t.Mass)
            .ThenBy(t => t.Element.Symbol, StringComparer.Ordinal).First();

        var scale = Math.Pow(10, decimals);
        var parts = merged.Where(t => t.Element != main.Element)
            .Select(t => (Element: t.Element, Percent: Math.Floor(100d * t.Mass / total * scale + 1e-9) / scale))
            .Where(p => p.Percent > 0)
            .OrderByDescending(p => p.Percent)
            .ThenBy(p => p.Element.Symbol, StringComparer.Ordinal)
            .ToList();
        var mainPercent = Math.Round(100d - parts.Sum(p => p.Percent), decimals);
        // Flooring the others raises the main's share, so the main's own mass limits the output.
        // For example, with 60 kg A and 40.05 kg B, B floors to 40.0 and A gets 60.0, giving 100
        // kg usable and 0.05 kg left over.
        var kg = Math.Min(total, main.Mass * 100d / mainPercent);
        return (new MetalMix([(main.Element, mainPercent), .. parts]), kg, total - kg);
    }

    public MetalMix Coarse() => Named(Parts.Select(p => (p.Element, p.Percent)), 1)!.Value.Mix;

    /// <summary>
    /// kg must be positive, otherwise Named returns null.
    /// </summary>
    public (MetalMix Mix, double Kg, double LeftoverKg) Coarse(double kg) =>
        Named(Parts.Select(p => (p.Element, kg * p.Percent / 100d)), 1)!.Value;

    /// <summary>
    /// Parses a canonical key back into a mix; null unless every part names a known element with
    /// a positive percentage, the percentages sum to 100, at least one part is a metal, and the
    /// key round-trips exactly through <see cref="FromMasses(IEnumerable{ValueTuple{Element,Double}}, int)"/>.
    /// </summary>
    public static MetalMix? TryParse(string key, ElementTable elements)
    {
        if (!key.StartsWith(Prefix, StringComparison.Ordinal))
            return null;

        var parts = new List<(Element Element, double Percent)>();
        foreach (var token in key.Substring(Prefix.Length).Split('_'))
        {
            var letters = token.TakeWhile(char.IsLetter).Count();
            if (letters is 0 or > 2
                || !double.TryParse(token.Substring(letters), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var percent)
                || percent <= 0
                || elements.FindBySymbol(token.Substring(0, letters)) is not { } element)
                return null;
            parts.Add((element, percent));
        }

        if (parts.Count is 0
            || Math.Abs(parts.Sum(p => p.Percent) - 100d) > 0.05
            || !parts.Any(p => Bonding.IsMetal(p.Element)))
            return null;

        var mix = FromMasses(parts, 3);
        // Requiring an exact match rejects non-canonical spellings such as "12.50" or parts out of
        // order. The percentages serve as masses here because they already total about 100.
        return mix?.Key == key ? mix : null;
    }

    public override string ToString() =>
        string.Join(", ", Parts.Select(p => FormattableString.Invariant($"{p.Percent:0.##}% {p.Element.Name}")));
}
