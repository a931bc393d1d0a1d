using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// Helpers for the commissions board: labels, faction identity colors, and
/// reputation tiers.
/// </summary>
public static class OpsModel
{
    /// <summary>Per-faction identity colour (neutral stays UI cyan).</summary>
    public static Color FactionColor(string id) => id switch
    {
        "axiom_collective" => new Color("7fa8ff"),
        "free_corsairs" => new Color("c77dff"),
        "vesper_swarm" => new Color("3fe0c5"),
        _ => Brarato.Game.Client.UI.UiTheme.Cyan,
    };

    /// <summary>
    /// An unknown id is shown as-is, and a null id as "?".
    /// </summary>
    public static string FactionName(string? id) =>
        id != null && GameData.Content.Factions.TryGetValue(id, out var f) ? f.Name : id ?? "?";

    public static FactionDefinition? Faction(string? id) =>
        id != null && GameData.Content.Factions.TryGetValue(id, out var f) ? f : null;

    /// <summary>
    /// Ascending floors; Tier depends on this order.
    /// </summary>
    public static readonly (int Min, string Label)[] Tiers =
        [(0, "NEUTRAL"), (10, "TRUSTED"), (30, "ALLIED"), (60, "HONORED")];

    public const int MaxActive = 5;
    public const int MaxAcceptsPerDay = 8;
    public const int MaxClaimsPerDay = 6;

    /// <summary>Tier index, its label, current tier's floor and the next tier's floor (null at max).</summary>
    public static (int Tier, string Name, int Floor, int? NextFloor) Tier(int rep)
    {
        // Scans down from the top tier, so Tiers must stay sorted ascending by Min. Negative
        // reputation still lands on tier 0, because the loop never goes below index 0. For
        // example, rep 45 gives (2, "ALLIED", 30, 60).
        var t = Tiers.Length - 1;
        while (t > 0 && rep < Tiers[t].Min) t--;
        return (t, Tiers[t].Label, Tiers[t].Min, t + 1 < Tiers.Length ? Tiers[t + 1].Min : null);
    }

    public static string ObjectiveLabel(string? objective) => objective switch
    {
        "kill_faction" => Brarato.Game.Client.UI.Loc.T("DESTROY"),
        "extract_raid" => Brarato.Game.Client.UI.Loc.T("EXTRACT"),
        "extract_item_category" => Brarato.Game.Client.UI.Loc.T("RECOVER"),
        _ => (objective ?? "?").Replace('_', ' ').ToUpperInvariant(),
    };

    public static string RaidName(string? id) =>
        id != null && GameData.Content.Raids.TryGetValue(id, out var r) ? r.Name : id ?? "?";

    /// <summary>
    /// The raid an assigned commission points the player at: the objective's own raid (extract),
    /// or the lowest-risk raid featuring the target faction (kill_faction), otherwise the
    /// lowest-risk raid overall.
    /// </summary>
    public static string? RaidFor(JsonNode m)
    {
        var objective = Api.ApiClient.Str(m, "objective");
        var target = Api.ApiClient.Str(m, "targetId");
        // An extract target that is not a known raid falls through to the lowest-risk raid
        // overall.
        if (objective == "extract_raid" && target != null && GameData.Content.Raids.ContainsKey(target)) return target;
        // Unlike the other cases, this returns null when no raid features the faction. It does not
        // fall back to the overall lowest-risk raid.
        if (objective == "kill_faction")
            return GameData.Content.Raids.Values.Where(r => r.FactionIds.Contains(target ?? string.Empty)).OrderBy(r => r.Risk).FirstOrDefault()?.Id;
        return GameData.Content.Raids.Values.OrderBy(r => r.Risk).FirstOrDefault()?.Id;
    }

    public static string Where(JsonNode m)
    {
        var objective = Api.ApiClient.Str(m, "objective");
        var target = Api.ApiClient.Str(m, "targetId");
        return objective switch
        {
            "extract_raid" => Brarato.Game.Client.UI.Loc.T(RaidName(target)),
            "kill_faction" => Brarato.Game.Client.UI.Loc.F("{0} ships · any raid", FactionName(target)),
            "extract_item_category" => Brarato.Game.Client.UI.Loc.F("{0} cargo · any raid", Brarato.Game.Client.UI.Loc.T((target ?? "?").Replace('_', ' '))),
            _ => target ?? string.Empty,
        };
    }

    /// <summary>"Xh Ym" / "Xm" until the given time, or "expired".</summary>
    public static string Countdown(DateTimeOffset until)
    {
        var left = until - DateTimeOffset.UtcNow;
        if (left <= TimeSpan.Zero) return Brarato.Game.Client.UI.Loc.T("expired");
        // Whole hours plus the leftover minute part. For example, 1h 59m 30s reads "1h 59m".
        if (left.TotalHours >= 1) return Brarato.Game.Client.UI.Loc.F("{0}h {1}m", (int)left.TotalHours, left.Minutes);
        // Clamped to at least 1 so that, for example, 30 seconds left reads "1m" rather than "0m".
        return Brarato.Game.Client.UI.Loc.F("{0}m", Math.Max(1, (int)left.TotalMinutes));
    }

    /// <summary>Parses an ISO timestamp field (null when absent/unparsable).</summary>
    public static DateTimeOffset? Time(JsonNode n, string key) =>
        DateTimeOffset.TryParse(Api.ApiClient.Str(n, key), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>True when a timestamp falls on the current UTC calendar day.</summary>
    public static bool TodayUtc(DateTimeOffset? t) => t.HasValue && t.Value.UtcDateTime.Date == DateTime.UtcNow.Date;

    /// <summary>
    /// N0 rounds to whole credits with comma grouping. For example, 1234.6 gives "₡ 1,235".
    /// </summary>
    public static string Credits(double v) => "₡ " + v.ToString("N0", CultureInfo.InvariantCulture);
}
