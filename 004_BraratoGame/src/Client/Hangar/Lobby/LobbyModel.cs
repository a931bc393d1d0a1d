/*
 * Lobby rules and plumbing with no UI: a queue table giving labels and party sizes, crew and
 * region lists, a mapping from API problem codes to short text, the raid list, and one HTTP path
 * for lobby requests. Both Send overloads funnel into SendEx. SendEx builds the request from the
 * ApiClient's base URL and current token, and parses the reply as JSON or wraps the raw text. It
 * turns transport failures into an "unreachable" ApiResult instead of throwing. The region list is
 * fixed once, at type initialization, from the command-line flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Core.Content;
using Brarato.Game.Common;
using Brarato.Game.Client.Api;

namespace Brarato.Game.Client.Hangar.Lobby;

/// <summary>Logic for the lobby screens: queue/size rules, display
/// labels, and the tolerant HTTP send helper. No UI.</summary>
public static class LobbyModel
{
    /// <summary>Queue → max party size (0 = unlimited).</summary>
    public static readonly (string Api, string Label, int Size)[] Modes =
    [
        ("Solo", "SOLO", 1), ("Duo", "DUO", 2), ("Trio", "TRIO", 3), ("Squad", "SQUAD", 4), ("Flexible", "ANY", 0),
    ];

    /// <summary>
    /// FirstOrDefault on a value-tuple array returns the default tuple when nothing matches, so an
    /// unknown queue such as "Custom" gets size 0, the same value the table uses for unlimited.
    /// </summary>
    public static int ModeSize(string queue) => Modes.FirstOrDefault(m => m.Api == queue).Size;
    /// <summary>
    /// For an unknown queue the default tuple's Label is null, so the fallback upper-cases the
    /// queue name, e.g. "Custom" gives "CUSTOM".
    /// </summary>
    public static string ModeLabel(string queue) => Modes.FirstOrDefault(m => m.Api == queue).Label ?? queue.ToUpperInvariant();

    /// <summary>Crew seats (Pilot is the ship itself).</summary>
    public static readonly string[] CrewStations = ["Gunner", "Engineer", "Sensor", "Drone"];

    /// <summary>The 'lobby-test' region is offered only when the client
    /// runs with '--lobby-auto'.</summary>
    public static readonly string[] Regions = Args.Has("--lobby-auto")
        ? ["eu", "na", "local", "lobby-test"]
        : ["eu", "na", "local"];

    /// <summary>Maps an API problem code to short user-facing text.</summary>
    public static string Reason(string code, string station = null) => code switch
    {
        "ship_not_found" or "not_ship_owner" => "Ship not in the owner's hangar",
        "ship_deployed_twice" => "Same ship picked twice",
        "ship_already_deployed" or "ship_not_in_hangar" => "Ship is deployed in another raid",
        "no_pilot_seat" => "Ship has no working pilot seat",
        "not_permitted" or "no_crew_permission" => "Owner has not granted this seat",
        "station_unavailable" => $"No free {station ?? "crew"} station on that ship",
        "station_missing" => $"Ship has no {station ?? "such"} station",
        "seat_taken" => $"{station ?? "Seat"} already taken",
        "seat_invalid" => "Not a valid crew seat",
        "party_not_ready" or "not_ready" => "Not ready",
        "host_not_deploying" or "owner_not_in_party" or "owner_has_no_ship" => "Host is not flying a ship",
        "queue_size_mismatch" => "Squad size does not match the queue",
        "party_too_large_for_raid" or "group_too_large" => "Too many pilots for this raid",
        "party_full" => "Party is full",
        "party_locked" => "Party is queued or in a raid",
        "party_not_found" => "Party code not found",
        "already_in_party" => "Already in a party",
        "already_in_raid" => "Already in a running raid (rejoin from the top bar)",
        "queue_not_allowed" => "This raid mode does not allow that squad size",
        "raid_risk_above_party_limit" => "Raid risk above the squad's max risk",
        "no_ship" => "Build a ship first",
        "no_ship_built" => "No built ship in the hangar",
        "ship_deployed" => "Ship is deployed in another raid",
        "ship_invalid" => "Ship design is not flyable",
        "ship_damaged" => "Ship damaged: repair advised",
        "no_ammo" => "No ammo loaded",
        "no_jump_fuel" => "Not enough jump fuel to extract",
        "party_settings_missing" => "Leader has not picked a raid yet",
        "not_party_leader" => "Only the leader can do this",
        "crew_host_no_ship" => "Host is not flying a ship",
        "invalid_station" => "Not a crew station",
        "player_not_found" => "No pilot with that callsign",
        "cannot_friend_self" => "That is you",
        "not_friends" => "Only accepted friends can be invited",
        "friend_not_in_party" => "Friend is not in a party",
        "unknown_raid_type" => "Unknown raid type",
        "unknown_raid_mode" => "Unknown raid mode",
        "invite_expired" => "Invite expired",
        "invite_not_found" => "Invite no longer valid",
        "request_not_found" => "Request no longer pending",
        "query_too_short" => "Type at least 3 characters",
        "no_compatible_server" or "no_compatible_raid_server" or "protocol_mismatch" or "server_version_mismatch" or "protocol_version_unsupported"
            => "No raid server for your game version — restart the local raid server or update the game",
        "unreachable" or "timeout" => "API unreachable, retrying",
        "ambiguous_assignment" => "Pick either a ship or a crew seat",
        "no_assignment" => "No ship or crew seat chosen",
        "" or null => "Rejected by the server",
        _ => code.Replace('_', ' '),
    };

    /// <summary>
    /// Lowest risk comes first and ties are broken by name.
    /// </summary>
    public static IEnumerable<RaidDefinition> Raids()
    {
        // ToList runs inside the try so that errors from loading or ordering content are caught
        // here and not later during enumeration. A failure logs a warning and yields an empty
        // list.
        try { return GameData.Content.Raids.Values.OrderBy(r => r.Risk).ThenBy(r => r.Name).ToList(); }
        catch (Exception ex) { Log.Warn("lobby", $"raids.json: {ex.Message}"); return []; }
    }

    /// <summary>
    /// Risk 1 or below is ROOKIE, 2 to 4 each get their own tier, and anything above 4 (e.g. 7) is
    /// ELITE.
    /// </summary>
    public static string Recommended(RaidDefinition r) => r.Risk switch
    {
        <= 1 => "ROOKIE", 2 => "PILOT", 3 => "SEASONED", 4 => "VETERAN", _ => "ELITE",
    };

    // ------------------------------------------------------- HTTP helpers

    private static HttpClient _http;

    /// <summary>Send without a body.</summary>
    public static Task<ApiResult> Send(ApiClient api, HttpMethod method, string path) => Send(api, method, path, null);

    /// <summary>Tolerant send: 2xx and 304 are success (200 body may be JSON
    /// or plain text), the API problem code rides along otherwise.</summary>
    public static async Task<ApiResult> Send(ApiClient api, HttpMethod method, string path, JsonNode body) =>
        (await SendEx(api, method, path, body)).Item1;

    /// <summary>Like Send, but with optional conditional GET
    /// (If-None-Match / ETag) and 304 = success. Returns the ETag too.</summary>
    public static async Task<(ApiResult Result, string ETag)> SendEx(
        ApiClient api, HttpMethod method, string path, JsonNode body, string ifNoneMatch = null, bool retried = false)
    {
        // One HttpClient is created lazily and shared by all later calls. Its 15-second timeout
        // surfaces as TaskCanceledException, which the catch below handles.
        _http ??= new() { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            // Leading slashes are trimmed so "/api/x" and "api/x" both join BaseUrl with exactly
            // one slash.
            using var req = new HttpRequestMessage(method, api.BaseUrl + "/" + path.TrimStart('/'));
            string token = api.AccessToken;
            if (token != null) req.Headers.Authorization = new("Bearer", token);
            // TryAddWithoutValidation passes the ETag through exactly as given, without the header
            // parser checking its quoting.
            if (ifNoneMatch != null) req.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
            if (body != null) req.Content = new StringContent(body.ToJsonString(ApiClient.Json), Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            string etag = resp.Headers.ETag?.ToString();
            // The body is read before the status is checked so that error replies can still supply
            // their problem code.
            string raw = await resp.Content.ReadAsStringAsync();
            JsonNode doc = null;
            // An empty body leaves doc null. Non-JSON text such as a plain "OK" becomes a JSON
            // string value, so callers always get a JsonNode when there is any text.
            if (raw.Length > 0)
            {
                try { doc = JsonNode.Parse(raw); }
                catch (System.Text.Json.JsonException) { doc = JsonValue.Create(raw); }
            }
            int status = (int)resp.StatusCode;
            // A 304 is outside the 2xx range, so IsSuccessStatusCode is false for it; it is
            // accepted explicitly so that an unchanged conditional GET counts as success. Only
            // this path returns the ETag.
            if (resp.IsSuccessStatusCode || status == 304) return (new(true, status, doc, string.Empty), etag);
            // The retried flag allows one retry only. The GET is awaited before the resend, and
            // the resend reads api.AccessToken again, so any token the ApiClient replaced during
            // that GET is used. A second 401 falls through to the failure branch.
            if (status == 401 && !retried)   // expired token mid-flow: refresh reissues
            {
                await api.Get("api/notifications?unread=true");
                return await SendEx(api, method, path, body, ifNoneMatch, retried: true);
            }
            Log.Warn("lobby", $"{method} {path} -> {status} {ApiClient.Str(doc, "code")}");
            // The failure result carries the status, the parsed body, readable text from
            // ProblemText, and the "code" field, which callers can pass to Reason.
            return (new(false, status, doc, ApiClient.ProblemText(doc, status), ApiClient.Str(doc, "code")), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 marks a transport failure with no HTTP reply. Reason maps the code
            // "unreachable" to "API unreachable, retrying". Exceptions of other types are not
            // caught here and propagate to the caller.
            return (ApiResult.Fail(0, $"API unreachable ({api.BaseUrl})", "unreachable"), null);
        }
    }
}
