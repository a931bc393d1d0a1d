namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// What kind of listing a catalog entry is.
/// </summary>
public enum CatalogEntryKind
{
    /// <summary>A ready-made shape of a family.</summary>
    Preset,
    /// <summary>A family's own entry.</summary>
    Family,
    /// <summary>A fixed built-in blueprint of the catalog.</summary>
    BuiltIn,
    /// <summary>A design by this player.</summary>
    Mine,
    /// <summary>A design by someone else.</summary>
    Bought,
}

/// <summary>Other names of the player's own and bought designs, as properties so each value keeps its one name.</summary>
public static class CatalogEntryKindNames
{
    extension(CatalogEntryKind)
    {
        public static CatalogEntryKind Design => CatalogEntryKind.Mine;
        public static CatalogEntryKind BoughtDesign => CatalogEntryKind.Bought;
    }
}
