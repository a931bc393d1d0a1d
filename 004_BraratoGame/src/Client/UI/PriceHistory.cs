using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// Per-item hourly trade stats (the server's /api/market/history endpoint).
/// One tiny cache with one-minute freshness; a cached value never blocks the
/// fetch-and-push-later shape the rest of this client uses.
/// </summary>
public static class PriceHistory
{
    static readonly Dictionary<string, (ulong At, Data? Data, Task<Data?>? Inflight)> Cache = new();

    /// <summary>Fired when an item's data landed — surfaces rebind theirs.</summary>
    public static event Action<string>? Updated;

    /// <summary>
    /// Synchronous read: the cached value if present (possibly a touch stale),
    /// null otherwise. Never blocks, never awaits.
    /// </summary>
    public static Data? Peek(string itemId) => Cache.TryGetValue(itemId, out var e) ? e.Data : null;

    /// <summary>
    /// The cached value (possibly stale); starts a background refresh when it is older
    /// than a minute. Returns null when nothing is cached yet — callers must tolerate that.
    /// </summary>
    public static Data? Get(ApiClient api, string itemId)
    {
        // Engine milliseconds since start, so the one-minute freshness check uses elapsed time.
        var now = Time.GetTicksMsec();
        // While a fetch is in flight, no second one starts, whatever the age.
        if (Cache.TryGetValue(itemId, out var e) && (e.Inflight != null || now - e.At < 60_000))
            return e.Data;
        var t = Fetch(api, itemId);
        // A fetch that already finished has stored its own entry.
        if (t.IsCompleted)
            return Peek(itemId);
        // The previous data stays readable during the refresh; At is reset so the entry counts as
        // fresh.
        Cache[itemId] = (now, e.Data, t);
        return e.Data;
    }

    static async Task<Data?> Fetch(ApiClient api, string itemId)
    {
        Data? data = null;
        try
        {
            // Escaping keeps the item id a single path segment.
            var r = await api.Get("api/market/history/" + Uri.EscapeDataString(itemId) + "?range=24h");
            if (r.Ok && r.Data is JsonObject o)
            {
                var points = ApiClient.Arr(o, "points");
                var summary = o["summary"];
                float?[] Col(string k) => points.Select(p => Num(p, k)).ToArray();
                // A missing or non-integer summary field becomes null; trades falls back to 0.
                long? Sn(string k) => summary?[k] is JsonValue v && v.TryGetValue(out long x) ? x : null;
                data = new(Col("avg"), Col("min"), Col("max"),
                    Sn("min"), Sn("max"),
                    summary?["vwap"] is JsonValue vw && vw.TryGetValue(out double vwf) ? vwf : null,
                    Sn("last"),
                    summary?["trades"] is JsonValue t && t.TryGetValue(out int tr) ? tr : 0);
            }
        }
        catch (Exception e) { Log.Warn("market", $"price history {itemId}: {e.Message}"); }
        // Also runs on failure or a non-OK reply: the entry then holds null data, and no retry
        // starts for another minute.
        Cache[itemId] = (Time.GetTicksMsec(), data, null);
        // Fires even when data is null, so listeners must handle an empty Peek.
        Updated?.Invoke(itemId);
        return data;
    }

    internal static float? Num(System.Text.Json.Nodes.JsonNode? p, string k)
        => p?[k] is JsonValue v && v.TryGetValue(out double d) ? (float)d : null;

    /// <summary>24 h summary for one lane: hourly avg/min/max buckets plus the headline stats.</summary>
    public sealed record Data(float?[] Avg, float?[] Min, float?[] Max,
        long? SumMin, long? SumMax, double? Vwap, long? Last, int Trades)
    {
        public string Summary => Trades == 0 ? Loc.T("no trades in 24 h")
            : $"24h  {Loc.T("min")} ₡{SumMin:N0} · {Loc.T("avg")} ₡{Vwap:N0} · {Loc.T("max")} ₡{SumMax:N0}";
    }
}
