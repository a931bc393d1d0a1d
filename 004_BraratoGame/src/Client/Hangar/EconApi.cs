using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// <para>GET (passive reads): quiet - failures (HTTP 404 = not built yet) resolve to empty data so
/// the screens show their empty state without an error banner.</para>
/// <para>POST/PUT/DELETE (actions): carry an Idempotency-Key (transport or business replays
/// reconcile instead of duplicating - contract API.md) and failures surface a readable toast.</para>
/// </summary>
public static class EconApi
{
    /// <summary>Passive read / non-contract endpoints: never toast on failure. Auth still applies.</summary>
    public static Task<ApiResult> Quiet(HttpMethod method, string path, JsonNode? body = null)
        => Send(method, path, body, null);

    /// <summary>Action: idempotency key + failure toast; the result is returned for optional handling.</summary>
    public static async Task<ApiResult> Act(HttpMethod method, string path, JsonNode? body = null)
    {
        // A new key per Act call, so only replays of this one request reconcile. Actions always
        // send a JSON body, at least {}.
        var r = await Send(method, path, body ?? new JsonObject(), Guid.NewGuid().ToString());
        // Only actions toast. Quiet leaves failure handling to the caller.
        if (!r.Ok) UiToast.Show(Explain(r), UiToast.Kind.Error, 4f);
        return r;
    }

    private static async Task<ApiResult> Send(HttpMethod method, string path, JsonNode? body, string? idemKey)
    {
        var api = ClientApp.Instance.Api;
        try
        {
            // One shared client for all calls. Hitting the 15 s timeout throws
            // TaskCanceledException, which is reported as unreachable.
            _http ??= new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // Trimming means "/x" and "x" build the same URL with a single slash.
            using var req = new HttpRequestMessage(method, api.BaseUrl + "/" + path.TrimStart('/'));
            if (api.AccessToken != null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", api.AccessToken);
            if (idemKey != null) req.Headers.Add("Idempotency-Key", idemKey);
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req);
            var raw = await resp.Content.ReadAsStringAsync();
            JsonNode? node = null;
            // An empty or non-JSON body leaves node null instead of throwing, and the status is
            // still reported.
            try { node = raw.Length > 0 ? JsonNode.Parse(raw) : null; }
            catch (JsonException) { }

            var status = (int)resp.StatusCode;
            // A 401 hands the request to ApiClient.Send with the same method, path and body.
            if (status == 401) return await api.Send(method, path, body, true);
            return resp.IsSuccessStatusCode
                ? new ApiResult(true, status, node, string.Empty)
                : ApiResult.Fail(status, ApiClient.ProblemText(node, status), ApiClient.Str(node, "code"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Status 0 with code "unreachable". Other exception types propagate to the caller.
            return ApiResult.Fail(0, "API unreachable", "unreachable");
        }
    }

    private static HttpClient? _http;

    /// <summary>True = no server data for this read (404/405 without an error code) -> empty state.</summary>
    public static bool Missing(ApiResult r) => !r.Ok && r.Status is 404 or 405 && r.Code == null;

    /// <summary>Server code -> player message in English.</summary>
    public static string Explain(ApiResult r) => r.Code switch
    {
        "cargo_capacity_exceeded" => "Not enough cargo space on this ship.",
        "loadout_capacity_exceeded" => "The weapon magazines are full.",
        "incompatible_ammo" => "No weapon on this ship fires this ammo.",
        "ship_deployed" => "The ship is deployed: only ships in the hangar can be loaded.",
        "insufficient_items" => "Not enough items at the source (inventory changed?).",
        "crafting_queue_full" => "Fabrication queue is full (5 running jobs).",
        "not_enough_credits" or "insufficient_credits" => "Not enough credits.",
        "job_not_finished" => "That job is not finished yet.",
        "already_collected" => "Already collected.",
        "ship_to_ship_unsupported" => "Move items between ships through the stash.",
        "unreachable" => "Server unreachable.",
        _ => r.Error
    };
}
