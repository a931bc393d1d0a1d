using System.Globalization;

namespace Brarato.Core.Blueprints.Catalog;

public sealed record CatalogOption(string Value, string Name);

public sealed record CatalogSetting
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public IReadOnlyList<CatalogOption>? Options { get; init; }
    public int Least { get; init; }
    public int Most { get; init; }
    public int Step { get; init; } = 1;
    public string Unit { get; init; } = "";
    public required string Default { get; init; }

    /// <summary>
    /// A setting without Options is a numeric range bounded by Least, Most and Step.
    /// </summary>
    public bool IsRange => Options is null;
    /// <summary>
    /// Range values run from Least by Step to the last step not past Most: Least 0, Most 10, Step 4
    /// gives 0, 4, 8.
    /// </summary>
    public IReadOnlyList<string> Values =>
        Options is { } options
            ? options.Select(o => o.Value).ToArray()
            : Enumerable.Range(0, (Most - Least) / Math.Max(1, Step) + 1)
                .Select(i => FormattableString.Invariant($"{Least + (i * Step)}")).ToArray();

    /// <summary>True if <paramref name="value"/> is one of this setting's (well-formed, in range).</summary>
    public bool Allows(string value) =>
        Options is { } options
            ? options.Any(o => o.Value == value)
            : int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= Least && n <= Most
              && (n - Least) % Math.Max(1, Step) == 0
              && FormattableString.Invariant($"{n}") == value;

    /// <summary>How to say a setting's value: its option's name, a plural with a count, or the value itself.</summary>
    public string NameOf(string value)
    {
        // An option's name wins even when a Unit is set.
        var name = Options?.FirstOrDefault(o => o.Value == value)?.Name;
        if (name is not null) return name;
        if (Unit.Length == 0) return value;
        // "1 hours" reads as a bug. +/-buttons don't step to odd values; typing one is the audit's.
        if (value == "1" && Unit.EndsWith('s')) return $"1 {Unit[..^1]}";
        // With Unit "hours", "2" reads "2 hours" and "1" reads "1 hour".
        return $"{value} {Unit}";
    }
}

public sealed record CatalogPreset
{
    public required string Name { get; init; }
    public string Description { get; init; } = "";
    /// <summary>Setting key to its value as text (a number for a range, an <see cref="CatalogOption.Value"/> otherwise).</summary>
    public IReadOnlyDictionary<string, string> Settings { get; init; } = new Dictionary<string, string>();
}
