namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// Everything the catalog can be asked for, as one searchable list: each category's
/// families with their presets and its built-ins, then the designs given.
/// </summary>
public static class CatalogSearch
{
    extension((CatalogFamily Family, IReadOnlyDictionary<string, string> Settings) key)
    {
        private CatalogFamily family => key.Family;
    }

    /// <summary>
    /// The catalog's listings in the order they read: for each category its families, each
    /// followed by its presets, then its built-ins that are not retired; after those, the
    /// designs given, each key once, as the player's own or as bought.
    /// </summary>
    public static List<CatalogEntry> Entries(BlueprintCatalog catalog,
        IEnumerable<Blueprint> designs, string player)
    {
        var list = new List<CatalogEntry>();
        // The categories' order sets the reading order, and a family whose category is not among
        // them is never listed.
        foreach (var category in catalog.Families.Categories)
        {
            foreach (var family in catalog.Families.Families.Where(f => f.Category == category))
            {
                list.Add(new(CatalogKey.Format(family), family.Name, family.Category,
                    family.Description, CatalogEntryKind.Family, family.Name));
                list.AddRange(family.Presets.Select(p => new CatalogEntry(
                    CatalogKey.Of(family, p), p.Name, family.Category, p.Description,
                    CatalogEntryKind.Preset, family.Name)));
            }
            // Built-ins follow every family of their category, and retired ones are never listed.
            list.AddRange(catalog.BuiltIn.Where(b => b.Category == category && !b.Retired)
                .Select(b => new CatalogEntry(b.Key, b.Name, b.Category, b.Description,
                    CatalogEntryKind.BuiltIn)));
        }

        // Only the first design of each key is kept, so later duplicates are dropped.
        foreach (var design in designs.DistinctBy(d => d.Key))
        {
            // The author match ignores case, and any other author lists as bought.
            bool mine = string.Equals(design.Author, player, StringComparison.OrdinalIgnoreCase);
            string author = mine ? "Your own design" : $"A design by {design.Author}";
            // One piece reads "1 piece" and three read "3 pieces".
            int pieces = design.Pieces.Count;
            list.Add(new(design.Key, design.Name, design.Category,
                $"{author}: {pieces} piece{(pieces == 1 ? "" : "s")}.",
                mine ? CatalogEntryKind.Mine : CatalogEntryKind.Bought));
        }
        return list;
    }

    /// <summary>
    /// The listing for one key, else the listing for its canonical key, else a family
    /// listing for the design that key builds. Null when the key names nothing buildable.
    /// </summary>
    public static CatalogEntry? EntryOf(BlueprintCatalog catalog,
        IReadOnlyList<CatalogEntry> entries, string key)
    {
        // An exact listing wins before any canonical lookup.
        if (entries.FirstOrDefault(e => e.Key == key) is { } listed)
            return listed;

        string? canonical = CatalogKey.Canonical(key, catalog.Families);
        if (canonical is null)
            return null;
        var design = catalog.Find(canonical);
        if (design is null)
            return null;

        // The ! relies on a canonical key always parsing.
        var family = CatalogKey.Parse(canonical, catalog.Families)!.Value.family;
        // A listing for the canonical key is preferred; otherwise a family listing is made from
        // the design.
        return entries.FirstOrDefault(e => e.Key == canonical)
            ?? new CatalogEntry(canonical, design.Name, family.Category, design.Description,
                CatalogEntryKind.Family, family.Name);
    }

    /// <summary>
    /// The entries matching a search: every word of the query somewhere on the name,
    /// description or family, optionally in one category, and optionally ones this
    /// player could build (<paramref name="canBuild"/>).
    /// </summary>
    public static List<CatalogEntry> Find(IEnumerable<CatalogEntry> entries, string query,
        string? category = null, Func<CatalogEntry, bool>? canBuild = null)
    {
        // A null separator list splits on whitespace, so an empty or blank query gives no words
        // and every entry passes the word test.
        var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // The category must match exactly, while words match without regard to case.
        return entries.Where(e => (category is null || e.Category == category)
            && words.All(w => $"{e.Name} {e.Description} {e.Family}"
                .Contains(w, StringComparison.OrdinalIgnoreCase))
            && (canBuild is null || canBuild(e))).ToList();
    }
}

/// <summary>CatalogSearch.Find with its buildable test named filter.</summary>
public static class CatalogSearchNames
{
    extension(CatalogSearch)
    {
        public static List<CatalogEntry> Find(IEnumerable<CatalogEntry> entries, string query,
            string? category = null, Func<CatalogEntry, bool>? filter = null) => CatalogSearch.Find(entries, query, category, filter);
    }
}
