/*
 * Provides item lookups for the economy screens from the GameData catalog. Items without a
 * master-data definition fall back to HangarData, or to 0 for volume and rarity rank. Mass can
 * also fall back to the module catalog, reached through ModuleOf. ModuleOf builds a cached
 * item-to-module map the first time it is called. The remaining members format money, durations,
 * acquisition tags and condition colours for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>Master-data queries for the economy screens: identical catalog data to the server
/// (GameData mirrored pack), so what we show matches what the server validates.</summary>
public static class EconItems
{
    /// <summary>Canonical categories (enum set).</summary>
    public static readonly string[] Categories =
        { "Module", "Material", "Resource", "Ammo", "Consumable", "Salvage" };

    /// <summary>
    /// Filled on the first ModuleOf call and never rebuilt afterwards, so it reflects
    /// GameData.Modules as it stood at that moment.
    /// </summary>
    private static Dictionary<string, string>? _moduleOf;

    public static ItemDefinition? Def(string id)
        => GameData.Content.Items.TryGetValue(id, out var d) ? d : null;

    /// <summary>
    /// These lookups use the definition first and fall back to HangarData only when Def returns
    /// null; Volume and RarityRank fall back to 0 instead.
    /// </summary>
    public static string Name(string id) => Def(id)?.Name ?? HangarData.ItemName(id);
    public static string Category(string id) => Def(id)?.Category.ToString() ?? HangarData.ItemCategory(id);
    public static string Rarity(string id) => Def(id)?.Rarity.ToString() ?? HangarData.ItemRarity(id);
    public static int RarityRank(string id) => Def(id)?.Rarity is { } r ? (int)r : 0;
    public static long Value(string id) => Def(id)?.BaseValue ?? HangarData.ItemValue(id);
    public static float Volume(string id) => Def(id)?.Volume ?? 0f;
    /// <summary>
    /// Clamped to at least 1, so a missing definition or a StackSize of 0 or less still yields a
    /// usable stack of 1.
    /// </summary>
    public static int Stack(string id) => Math.Max(1, Def(id)?.StackSize ?? 1);

    /// <summary>Unit mass: master-data field, fallback to the module catalog, 0 when neither.</summary>
    public static float Mass(string id)
    {
        var def = Def(id);
        // Only a positive mass counts, so a definition with Mass 0 still falls through to the
        // module catalog.
        if (def is { Mass: > 0f }) return def.Mass;
        var moduleId = ModuleOf(id);
        return moduleId != null && GameData.Modules.TryGet(moduleId, out var m) ? m.Mass : 0f;
    }

    /// <summary>Module id fit by an item (null for non-module items).</summary>
    public static string? ModuleOf(string itemId)
    {
        // Several modules can share one ItemId. Grouping keeps the first module in
        // GameData.Modules.All order, so ToDictionary never meets a duplicate key.
        _moduleOf ??= GameData.Modules.All
            .Where(m => m.ItemId != null)
            .GroupBy(m => m.ItemId!)
            .ToDictionary(g => g.Key, g => g.First().Id);
        // The module catalog's mapping takes priority over the item definition's own ModuleId
        // field.
        return _moduleOf.GetValueOrDefault(itemId) ?? Def(itemId)?.ModuleId;
    }

    /// <summary>Acquisition tags (mining/salvage/loot/trader/market/crafted).</summary>
    public static IReadOnlyList<string> Acquisition(string id) => Def(id)?.Acquisition ?? Array.Empty<string>();

    /// <summary>Recipes producing this item (item detail panel).</summary>
    public static IEnumerable<RecipeDefinition> RecipesFor(string outputId)
        => GameData.Content.Recipes.Values.Where(r => r.OutputItemId == outputId).OrderBy(r => r.Id, StringComparer.Ordinal);

    /// <summary>Recipes consuming this item.</summary>
    public static IEnumerable<RecipeDefinition> UsedIn(string id)
        => GameData.Content.Recipes.Values
            .Where(r => r.Inputs.Any(i => i.ItemId == id))
            .OrderBy(r => r.OutputItemId, StringComparer.Ordinal);

    /// <summary>Weapon names an ammo fits (loadout picker + detail panel).</summary>
    public static IEnumerable<string> CompatibleNames(string id)
    {
        var def = Def(id);
        var ids = def?.CompatibleWith ?? Array.Empty<string>();
        var names = new List<string>();
        foreach (var wId in ids)
            names.Add(GameData.Content.Weapons.TryGetValue(wId, out var w) ? w.Name
                : GameData.Modules.TryGet(wId, out var m) ? m.Name : Name(wId));
        // Each listed id always adds a name, so this branch runs only when CompatibleWith is null
        // or empty. It then collects weapons whose AmmoItemId is this item.
        if (names.Count == 0 && def?.Category == ItemCategory.Ammo)
            names.AddRange(GameData.Content.Weapons.Values.Where(w => w.AmmoItemId == id).Select(w => w.Name));
        // Removes repeated names, for example when a weapon and a module resolve to the same
        // display name.
        return names.Distinct();
    }

    /// <summary>Acquisition tag wording for panels.</summary>
    public static string AcquisitionHint(string kind) => kind switch
    {
        "mining" => "⛏ mine in raids",
        "salvage" => "✦ salvage wrecks",
        "loot" => "◈ raid loot",
        "trader" => "₡ traders",
        "market" => "⇄ player market",
        "crafted" => "⚙ craft",
        _ => kind
    };

    public static string Money(long v) => $"₡{v:N0}";

    /// <summary>Duration: "45s", "12m 30s", "1h 05m".</summary>
    public static string Duration(double seconds)
    {
        // Examples: 45 gives "45s". 750 gives "12m 30s". 3900 gives "1h 05m", because seconds are
        // dropped once an hour is reached.
        if (seconds < 60) return $"{seconds:0}s";
        var t = TimeSpan.FromSeconds(seconds);
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes:00}m" : $"{t.Minutes}m {t.Seconds:00}s";
    }

    /// <summary>
    /// Example: 0.8 is green, 0.5 is amber and 0.2 is red; 0.75 and 0.35 both belong to the upper
    /// band.
    /// </summary>
    public static Color ConditionColor(float c) =>
        c >= 0.75f ? UiTheme.Green : c >= 0.35f ? UiTheme.Amber : UiTheme.Red;
}
