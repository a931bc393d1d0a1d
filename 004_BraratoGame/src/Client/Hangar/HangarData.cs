using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Godot;
using MeshBatch = System.Collections.Generic.List<(Godot.Transform3D Xf, Godot.Material? Mat)>;

namespace Brarato.Game.Client.Hangar;

public partial class HangarStage : Node3D
{
}

/// <summary>Fleet + blueprint view of the real player — shared by the hex terminal and (next)
///          the hangar's cockpit content and garage logistics.</summary>
public sealed class HangarData
{
    public JsonNode? Raw { get; private set; }
    public long Credits { get; private set; }
    public bool Loaded { get; private set; }
    public JsonNode? Reputation => ApiClient.Obj(Raw, "reputation");
    public string? LastError { get; private set; }
    public event Action? Changed;

    /// Refresh from /api/hangar. Never throws; on failure leaves the last data and sets LastError.
    public async Task Refresh()
    {
        var r = await ClientApp.Instance.Api.Get("api/hangar");
        // Old data is kept, but Changed still fires so listeners can show LastError.
        if (!r.Ok)
        {
            LastError = r.Error;
            Changed?.Invoke();
            return;
        }
        LastError = null;
        Raw = r.Data;
        var p = ApiClient.Obj(r.Data, "player");
        PlayerName = ApiClient.Str(p, "name") ?? ClientApp.Instance.Api.PlayerName ?? "?";
        PlayerId = ApiClient.Str(p, "id") ?? ClientApp.Instance.Api.PlayerId ?? string.Empty;
        Credits = (long)ApiClient.Num(r.Data, "credits");
        Ships = ApiClient.Arr(r.Data, "ships");
        Blueprints = ApiClient.Arr(r.Data, "blueprints");
        Jobs = ApiClient.Arr(r.Data, "craftingJobs");
        // 0-002: the Workshop dock is blueprint-DRIVEN — a rev-carrying IDEA
        // (/api/inventory/blueprints) ships {id, revision, rung…} without graph/material/
        // recipe. Enrich any entry missing its graph from the blueprint library
        // (/api/blueprints/{id}, cached) so the dock shows the design, not a bare id.
        var full = new JsonArray();
        foreach (var t in Blueprints)
        {
            var key = $"{ApiClient.Str(t, "id")}:{ApiClient.Str(t, "revision")}";
            // Fetch only when the entry lacks its graph and the id:rev pair is not cached. A
            // failed fetch is not cached, so it is tried again on the next refresh.
            if (ApiClient.Obj(t, "blueprint") == null && !_bpCache.ContainsKey(key))
            {
                var bp = await ClientApp.Instance.Api.Get("api/blueprints/" + ApiClient.Str(t, "id"));
                // Non-object replies are not cached, and the entry is then shown as received.
                if (bp.Ok && bp.Data is JsonObject) _bpCache[key] = bp.Data;
            }
            // Start from a deep clone so the cached design is never changed, then copy every field
            // of the inventory entry over it so its id, revision and rung win. Each value is
            // cloned too, because a JSON node can belong to only one parent.
            var merged = (_bpCache.TryGetValue(key, out var cached) ? cached : t).DeepClone();
            if (t is JsonObject src && merged is JsonObject dst)
                foreach (var (kk, vv) in src) dst[kk] = vv?.DeepClone();
            full.Add(merged);
        }
        Blueprints = full;
        // Rebuilt on each successful refresh. For a duplicate item id, the last entry wins.
        Inventory.Clear();
        foreach (var t in ApiClient.Arr(r.Data, "inventory"))
        {
            var id = ApiClient.Str(t, "itemId");
            // "count" is read first, with "quantity" passed as its fallback.
            if (id != null) Inventory[id] = (int)ApiClient.Num(t, "count", ApiClient.Num(t, "quantity"));
        }

        // Stays false until the first successful refresh.
        Loaded = true;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unknown or absent items count as 0.
    /// </summary>
    public int Count(string itemId) => Inventory.GetValueOrDefault(itemId);

    // ---- item catalog (world/items.json, lazy) ----
    static Dictionary<string, (string Name, string Cat, string Rarity, long Value)>? _items;

    public JsonArray Ships { get; private set; } = new();
    public JsonArray Blueprints { get; private set; } = new();
    public JsonArray Jobs { get; private set; } = new();
    public string PlayerName { get; private set; } = string.Empty;
    public string PlayerId { get; private set; } = string.Empty;

    public Dictionary<string, int> Inventory { get; } = new();

    /// <summary>item id → name from world/items.json.</summary>
    public static string ItemName(string id) => Items().TryGetValue(id, out var m) ? m.Name : id;
    public static string ItemCategory(string id) => Items().TryGetValue(id, out var m) ? m.Cat : "?";
    /// Label-only display class (D134 — never gameplay).
    public static string ItemRarity(string id) => Items().TryGetValue(id, out var m) ? m.Rarity : "Common";
    public static long ItemValue(string id) => Items().TryGetValue(id, out var m) ? m.Value : 0L;
    public static IEnumerable<string> AllItemIds() => Items().Keys;
    /// <summary>Blueprint cache, keyed by id:rev — /inventory/blueprints returns
    /// rev-carrying ideas WITHOUT the graph. A cache keyed by id alone served a stale first
    /// snapshot of the same design (shape regression), so the key carries the revision.</summary>
    readonly Dictionary<string, JsonNode> _bpCache = new();

    static Dictionary<string, (string Name, string Cat, string Rarity, long Value)> Items()
    {
        // The catalog is assigned before parsing, so a failed read is never retried. Entries
        // parsed before an error stay, and missing ids fall back to the id, "?", "Common" and 0.
        if (_items != null) return _items;
        _items = new();
        try
        {
            foreach (var t in ApiClient.Arr(JsonNode.Parse(GameData.ReadText("items.json"))!, "items"))
            {
                var id = ApiClient.Str(t, "id");
                if (id != null)
                    _items[id] = (
                        ApiClient.Str(t, "name") ?? id,
                        ApiClient.Str(t, "category") ?? "?",
                        ApiClient.Str(t, "rarity") ?? "Common",
                        (long)ApiClient.Num(t, "baseValue"));
            }
        }
        catch (Exception e) { Log.Warn("content", $"items.json: {e.Message}"); }
        return _items;
    }

    /// Display-class colour (D134 — label only; the server decides nothing from it).
    public static Color RarityColor(string rarity) => rarity.ToLowerInvariant() switch
    {
        "uncommon" => new Color("57d18a"),
        "rare" => new Color("37a3e6"),
        "epic" => new Color("b46ae6"),
        "legendary" => new Color("f0a92e"),
        _ => new Color("c3cbd3"),
    };
}
