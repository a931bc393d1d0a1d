namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// The catalog's families by category: the categories in the order they read, the ones a design may
/// be filed under, and each family with its settings and presets.
/// </summary>
public sealed record CatalogData
{
    public IReadOnlyList<string> Categories { get; init; } = [];

    /// <summary>The categories a player's own design may be filed under.</summary>
    public IReadOnlyList<string> DesignCategories { get; init; } = [];

    public IReadOnlyList<CatalogFamily> Families { get; init; } = [];

    /// <summary>The family with this key, or null.</summary>
    public CatalogFamily? Family(string key) => Families.FirstOrDefault(f => f.Key == key);
}

/// <summary>One family of designs: what it is, the settings it is laid out by, and its ready-made presets.</summary>
public sealed record CatalogFamily
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public string Category { get; init; } = "";
    public string Description { get; init; } = "";
    public IReadOnlyList<CatalogSetting> Settings { get; init; } = [];
    public IReadOnlyList<CatalogPreset> Presets { get; init; } = [];

    /// <summary>The setting with this key, or null.</summary>
    public CatalogSetting? Setting(string key) => Settings.FirstOrDefault(s => s.Key == key);

    /// <summary>Every setting's value at a preset: the preset's own, the family's standard where it gives none.</summary>
    public IReadOnlyDictionary<string, string> SettingsOf(CatalogPreset preset) =>
        Settings.ToDictionary(s => s.Key, s => preset.Settings.GetValueOrDefault(s.Key) ?? s.Default, StringComparer.Ordinal);
}
