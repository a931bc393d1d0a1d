using Brarato.Core.Items;
namespace Brarato.Core.Research;
/// <summary>Something a reading established about a substance. <c>Other</c> names a second substance where the trait compares the two.</summary>
public sealed record Trait(TraitKind Kind, string Other = "", double Value = 0, double Value2 = 0,
    string Text = "", int Times = 1, double LastSeen = 0);

/// <summary>
/// What the world has established about one substance, shared by everyone.
///
/// <c>Readings</c> holds the readings the traits came from, as row numbers into the world's reading log.
/// </summary>
public sealed class SubstancePage
{
    /// <summary>
    /// Key is fixed here because it has no setter. FirstSeen can be changed later.
    /// </summary>
    public SubstancePage(string key, double firstSeen) { Key = key; FirstSeen = firstSeen; }
    public string Key { get; }
    public List<int> Readings { get; } = [];
    public double FirstSeen { get; set; }
    public string? Name { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// Trait is a positional record, so its values are init-only. Changing Times or LastSeen means
    /// replacing the entry in this list.
    /// </summary>
    public List<Trait> Traits { get; } = [];
    public List<int> Experiments { get; } = [];

    /// <summary>The stored form of the page, with each list copied.</summary>
    public SubstancePageData Data() => new(Key, Name, Notes, FirstSeen, [.. Traits], [.. Readings], [.. Experiments]);

    /// <summary>A page rebuilt from its stored form, with each list copied into the page's own.</summary>
    public static SubstancePage From(SubstancePageData data)
    {
        // Name and Notes are taken as stored. Key and FirstSeen go through the constructor.
        var page = new SubstancePage(data.Key, data.FirstSeen) { Name = data.Name, Notes = data.Notes };
        // AddRange copies the entries, so later edits to the page never reach the lists in the
        // stored data.
        page.Traits.AddRange(data.Traits);
        page.Readings.AddRange(data.Readings);
        page.Experiments.AddRange(data.Experiments);
        return page;
    }
}

/// <summary>What a <see cref="SubstancePage"/> holds, without the behaviour.</summary>
public sealed record SubstancePageData(string Key, string? Name, string? Notes, double FirstSeen, IReadOnlyList<Trait> Traits,
    IReadOnlyList<int> Readings, IReadOnlyList<int> Experiments);
