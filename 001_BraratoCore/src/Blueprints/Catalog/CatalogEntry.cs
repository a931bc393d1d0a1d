namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// A catalogue entry you could plan to build, by name: its key, display name, category,
/// description and kind, and the family it belongs to.
/// </summary>
public sealed record CatalogEntry(string Key, string Name, string Category, string Description,
    CatalogEntryKind Kind, string Family = "");
