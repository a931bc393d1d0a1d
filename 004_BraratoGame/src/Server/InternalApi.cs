/*
 * Wraps the server's calls to internal HTTP endpoints for heartbeats, assignment polling,
 * checkpoints, abandons and results. Every call goes through Send, which carries the identity
 * headers set once in the constructor. Send serializes any body as JSON and reports transport
 * failure as a tuple instead of throwing. Assignment passes the raw manifest text to
 * ManifestExtras before parsing it. Results that fail to post can be written to disk by Spool and
 * retried by FlushSpool.
 */
using Brarato.Core;
using Brarato.Core.Contracts;
using System.Net.Http;
using Godot;
using HttpClient = System.Net.Http.HttpClient;

namespace Brarato.Game.Server;

/// <summary>
/// Server-to-public-API client. Network failure is routine at this layer: heartbeats skip
/// a beat, checkpoints go unacknowledged, and results come back around to be spooled.
/// </summary>
public sealed class InternalApi
{
    private readonly HttpClient _http;

    /// <summary>
    /// Holds the status and body of the latest failed response, or the exception message when no
    /// response arrived. A later success does not clear it.
    /// </summary>
    public string LastError { get; private set; } = "";

    public InternalApi(string baseUrl, string serverKey, string serverId, string region)
    {
        // Trimming and re-adding the trailing slash makes relative paths such as
        // "internal/raids/..." append to the base path instead of replacing its last segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(15)
        };
        _http.DefaultRequestHeaders.Add("X-Server-Key", serverKey);
        _http.DefaultRequestHeaders.Add("X-Server-Id", serverId);
        _http.DefaultRequestHeaders.Add("X-Server-Region", region);
        _http.DefaultRequestHeaders.Accept.Add(new("application/json"));
    }

    /// <summary>
    /// Status 0 with an empty body marks a network error or timeout, which separates that case from
    /// an HTTP error status. Other exception types still propagate.
    /// </summary>
    private async Task<(bool ok, int status, string body)> Send(HttpMethod m, string path, object? body)
    {
        try
        {
            using var req = new HttpRequestMessage(m, path);
            if (body is not null)
                req.Content = new StringContent(BraratoJson.Serialize(body, pretty: false),
                    System.Text.Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                LastError = $"{(int)resp.StatusCode} {text}";
            return (resp.IsSuccessStatusCode, (int)resp.StatusCode, text);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            LastError = e.Message;
            return (false, 0, "");
        }
    }

    public async Task<bool> Heartbeat(ServerHeartbeat hb, IReadOnlyList<Guid>? raidIds = null)
    {
        var (ok, _, _) = await Send(HttpMethod.Post, "internal/servers/heartbeat", new
        {
            hb.ServerId, hb.Host, hb.Port, hb.Capacity, hb.ActiveRaids,
            raidIds = raidIds ?? Array.Empty<Guid>(),
            protocol = 19
        });
        return ok;
    }

    public async Task<RaidManifest?> Assignment(string serverId)
    {
        var (ok, status, body) = await Send(HttpMethod.Get,
            $"internal/servers/{Uri.EscapeDataString(serverId)}/assignment", null);
        // A failed call, a 204 No Content or a blank body all mean no raid is assigned.
        if (!ok || status == 204 || string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            // Extras are recorded from the raw text first, so if deserializing the manifest then
            // fails, its docked entries stay stored under its raidId.
            ManifestExtras.Remember(body);
            return BraratoJson.Deserialize<RaidManifest>(body);
        }
        catch (Exception e)
        {
            Common.Log.Error("api", "bad manifest: " + e.Message);
            return null;
        }
    }

    public async Task<bool> Checkpoint(RaidCheckpoint cp) =>
        (await Send(HttpMethod.Post, $"internal/raids/{cp.RaidId}/checkpoint", cp)).ok;

    public async Task<bool> Abandon(Guid raidId, string reason) =>
        (await Send(HttpMethod.Post, $"internal/raids/{raidId}/abandon", new { reason })).ok;

    public async Task<bool> Result(RaidResult result) =>
        (await Send(HttpMethod.Post, $"internal/raids/{result.RaidId}/result", result)).ok;

    // ---------------------------------------------------------------- spool

    // A result that cannot be delivered is not dropped. The run on it is still consumed
    // (results are server-side-sufficient: they carry the ledger entry and the consumed
    // runId), so losing one means the aggregator never credits hours. Spooled results are
    // re-posted by FlushSpool; the aggregator dedupes on raidId.
    public static string SpoolDir => System.IO.Path.Combine(OS.GetUserDataDir(), "pending_results");

    public static void Spool(RaidResult r)
    {
        System.IO.Directory.CreateDirectory(SpoolDir);
        // Naming the file by raid id means spooling the same result again overwrites the earlier
        // file instead of adding a second one.
        var path = System.IO.Path.Combine(SpoolDir, $"{r.RaidId}.json");
        System.IO.File.WriteAllText(path, BraratoJson.Serialize(r, pretty: true));
    }

    public async Task FlushSpool()
    {
        if (!System.IO.Directory.Exists(SpoolDir)) return;
        // Files are posted one after another. A file that gets no success response stays for the
        // next flush. A file that cannot be read or parsed is logged and left on disk.
        foreach (var f in System.IO.Directory.GetFiles(SpoolDir, "*.json"))
        {
            try
            {
                var r = BraratoJson.Deserialize<RaidResult>(System.IO.File.ReadAllText(f));
                if (await Result(r))
                {
                    System.IO.File.Delete(f);
                    Common.Log.Info("api", $"posted spooled result {r.RaidId}");
                }
            }
            catch (Exception e)
            {
                Common.Log.Warn("api", $"spool {System.IO.Path.GetFileName(f)}: {e.Message}");
            }
        }
    }
}
