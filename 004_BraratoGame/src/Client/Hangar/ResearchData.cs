/*
 * Caches the research tree from api/research: the node array, the sets of unlocked module and
 * recipe ids, and the blueprint slot counts. Each successful Load raises Changed so listeners can
 * refresh. State and Progress work out a node's displayed status and fraction from its timestamps
 * against the local clock. ModuleLock and RecipeLock map an id to the name of the research node
 * that unlocks it, returning null when it is unlocked or nothing is known. RegisterText adds
 * German strings for the research UI once.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using Godot;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Hangar;

/// <summary>Cached /api/research tree + translations. States: locked / available / running / ready / completed.</summary>
public static class ResearchData
{
    /// <summary>
    /// Replaced as a whole on each successful Load, so a reader enumerating it keeps the array it
    /// started with.
    /// </summary>
    public static JsonArray Nodes { get; private set; } = new();
    /// <summary>
    /// Null entries in the server arrays become empty strings in these sets.
    /// </summary>
    private static HashSet<string> _modules = new(), _recipes = new();
    private static int _slots, _slotsUsed;
    /// <summary>
    /// Set on the first RegisterText call so the translation is added only once.
    /// </summary>
    private static bool _text;
    public static bool Loaded { get; private set; }
    public static event Action? Changed;

    public static int BlueprintSlots => _slots;
    public static int BlueprintSlotsUsed => _slotsUsed;

    public static async Task Load()
    {
        var r = await EconApi.Quiet(HttpMethod.Get, "api/research", null);
        // On a failed request every cached value keeps its previous contents, and Changed is not
        // raised.
        if (!r.Ok) return;
        Nodes = ApiClient.Arr(r.Data, "nodes");
        var unlocked = ApiClient.Obj(r.Data, "unlocked");
        _modules = ApiClient.Arr(unlocked, "modules").Select(x => x?.ToString() ?? "").ToHashSet();
        // A missing "recipes" array gives an empty set.
        _recipes = (unlocked?["recipes"] as JsonArray)?.Select(x => x?.ToString() ?? "").ToHashSet() ?? [];
        // The slot total comes from the unlocked object and the used count from the top-level
        // data; both default to 0.
        _slots = (int)ApiClient.Num(unlocked, "blueprintSlots", 0);
        _slotsUsed = (int)ApiClient.Num(r.Data, "blueprintSlotsUsed", 0);
        Loaded = true;
        Changed?.Invoke();
    }

    /// <summary>Client-clock aware: a node still marked running past CompletesAt reads as "ready".</summary>
    public static string State(JsonNode? n)
    {
        string s = ApiClient.Str(n, "state") ?? "locked";
        // Example: state "running" with completesAt one second ago reads as "ready"; an unparsable
        // completesAt leaves it "running".
        return s == "running" && DateTimeOffset.TryParse(ApiClient.Str(n, "completesAt"), out var c)
            && c <= DateTimeOffset.UtcNow ? "ready" : s;
    }

    public static float Progress(JsonNode? n)
    {
        // Example: started 10:00, completing 10:10, now 10:05 gives 0.5. The clamp pins earlier
        // times to 0 and later times to 1. Missing timestamps, or completesAt not after startedAt,
        // fall back to the server's progress field.
        if (DateTimeOffset.TryParse(ApiClient.Str(n, "startedAt"), out var s) &&
            DateTimeOffset.TryParse(ApiClient.Str(n, "completesAt"), out var c) && c > s)
            return Mathf.Clamp((float)((DateTimeOffset.UtcNow - s).TotalSeconds / (c - s).TotalSeconds), 0, 1);
        return (float)ApiClient.Num(n, "progress", 0);
    }

    public static string Name(JsonNode? n) => ApiClient.Str(n, "name") ?? ApiClient.Str(n, "id") ?? "?";
    public static JsonNode? Node(string id) => Nodes.FirstOrDefault(n => ApiClient.Str(n, "id") == id);

    /// <summary>
    /// Returns the first node whose unlocks list has an entry with exactly this kind and id.
    /// </summary>
    private static JsonNode? Unlocking(string kind, string id) =>
        Nodes.FirstOrDefault(n => ApiClient.Arr(n, "unlocks").Any(x =>
            ApiClient.Str(x, "kind") == kind && ApiClient.Str(x, "id") == id));

    /// <summary>Locked research name for a module, or null (also null while research data is not loaded).</summary>
    public static string? ModuleLock(string moduleId)
    {
        if (!Loaded || _modules.Contains(moduleId)) return null;
        var n = Unlocking("Module", moduleId);
        return n == null ? null : Name(n);
    }

    /// <summary>Locked research name for a recipe — directly, or via its module for a Shipyard hull.</summary>
    public static string? RecipeLock(string recipeId)
    {
        if (!Loaded || _recipes.Contains(recipeId)) return null;
        var direct = Unlocking("Recipe", recipeId);
        // A completed direct unlocker counts as unlocked even when the id is absent from _recipes.
        if (direct != null) return State(direct) == "completed" ? null : Name(direct);
        // Only shipyard recipes fall back to the lock on the module their output item maps to.
        if (!GameData.Content.Recipes.TryGetValue(recipeId, out var rd) || rd.Station != "shipyard") return null;
        string? module = EconItems.ModuleOf(rd.OutputItemId);
        return module == null ? null : ModuleLock(module);
    }

    /// <summary>Lock hint text for a research node name.</summary>
    public static string Requires(string nodeName) => Loc.F("Requires research: {0}", nodeName);

    public static void RegisterText()
    {
        if (_text) return;
        _text = true;
        var t = new Translation { Locale = "de" };
        foreach (var (en, de) in new[]
        {
            ("Research", "Forschung"), ("Requires research: {0}", "Benötigt Forschung: {0}"),
            ("research", "Forschung"), ("Start research", "Forschung starten"), ("Complete", "Abschließen"),
            ("Unlocks", "Schaltet frei"), ("Cost", "Kosten"), ("Prerequisites", "Voraussetzungen"),
            ("Locked", "Gesperrt"), ("Available", "Verfügbar"), ("Researching", "In Forschung"),
            ("Ready", "Bereit"), ("Done", "Erforscht"),
            ("Research complete: {0}", "Forschung abgeschlossen: {0}"), ("Research started: {0}", "Forschung gestartet: {0}"),
            ("Blueprint slots", "Bauplan-Plätze"), ("Paint scheme", "Lackierung"),
            ("One research at a time.", "Nur eine Forschung gleichzeitig."), ("Select a research node.", "Forschungsknoten auswählen."),
            ("Research unlocks design options, never stat boosts.", "Forschung schaltet Bauoptionen frei, nie Werteboni.")
        })
        {
            t.AddMessage(en, de);
            // Uppercase variants let labels shown in capitals still translate; the German side is
            // uppercased with the de culture.
            t.AddMessage(en.ToUpper(CultureInfo.InvariantCulture), de.ToUpper(CultureInfo.GetCultureInfo("de")));
        }
        TranslationServer.AddTranslation(t);
    }
}
