/*
 * End-to-end check that a raid nobody joins still releases the ship. The test registers a fresh
 * user, builds a ship, and starts a headless dev server with an 8 s first-join deadline. It then
 * queues a Solo ticket and polls until the ticket is assigned to that server's port. Next it polls
 * the raid report and the hangar until the raid is Failed or Abandoned and the ship is back in
 * Hangar. Finally it confirms there is no current raid, that the ship can queue again, and kills
 * the server.
 */
namespace Brarato.Game.Tests;

using System.Net.Http;
using System.Text.Json.Nodes;
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Game = Godot.OS;

/// <summary>Leaving a pending raid: released even without a connected peer (the map otherwise closed with the ship held "busy" forever).</summary>
public sealed class E2EAbandonTest(TestRunner t)
{
    /// <summary>
    /// Turns seconds into an end tick in milliseconds (1.5 → 1500 ms later) and yields frames until
    /// that tick passes.
    /// </summary>
    private async Task Wait(double s) { var end = Godot.Time.GetTicksMsec() + (ulong)(s * 1000); while (Godot.Time.GetTicksMsec() < end) await t.Frame(); }

    public async Task Run()
    {
        string url = Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");
        var api = new ApiClient(url);
        // A name built from the UTC time down to the millisecond gives each run a new account.
        string user = $"abn{DateTime.UtcNow:HHmmssfff}";
        await api.Register(user, "abandon-pass-123");
        string? shipId = null;
        var hangar = await api.Get("api/hangar");
        // Each valid blueprint is tried in turn, and the first ship created is kept; if none
        // succeeds, shipId stays null.
        foreach (var bp in ApiClient.Arr(hangar.Data, "blueprints").Where(b => ApiClient.Str(b, "isValid") == "true"))
        {
            var sh = await api.Post("api/ships", new JsonObject { ["blueprintId"] = ApiClient.Str(bp, "id"), ["name"] = "Ghost" });
            if (sh.Ok) { shipId = ApiClient.Str(sh.Data, "id"); break; }
        }
        int port = Args.GetInt("--port", 7795);
        // Setting these in this process's environment before CreateProcess lets the spawned server
        // inherit them.
        Environment.SetEnvironmentVariable("BRARATO_SERVER_KEY", Args.Env("BRARATO_SERVER_KEY", "dev-only-raid-server-key-0123456789"));
        Environment.SetEnvironmentVariable("BRARATO_RAID_TICKET_SECRET", Args.Env("BRARATO_RAID_TICKET_SECRET", "dev-only-raid-ticket-secret-0123456789abcdef"));
        // Nobody joins, so only the first-join deadline (8 s) releases it.
        int pid = Game.CreateProcess(Game.GetExecutablePath(),
            ["--headless", "--audio-driver", "Dummy", "--path", Godot.ProjectSettings.GlobalizePath("res://"), "--", "--server", "--port", port.ToString(), "--server-id", $"abn-{port}-{user}", "--api", url, "--once", "--first-join-deadline", "8"]);
        try
        {
            // Gives the spawned server a head start before the ticket is queued.
            await Wait(6);
            // Taking the ordinal-first raid key makes the raid type the same on every run.
            string raidType = Brarato.Game.Common.GameData.Content.Raids.Keys.Order().First();
            var tk = await api.Post("api/matchmaking/tickets", new JsonObject { ["raidType"] = raidType, ["queue"] = "Solo", ["region"] = "eu", ["shipId"] = shipId, ["protocolVersion"] = 19 });
            string? ticket = ApiClient.Str(tk.Data, "ticketId", "id");
            JsonNode? asg = null;
            // Polls at most 40 times, 1.5 s apart (about 60 s), and stops once the ticket carries
            // a joinToken.
            for (int i = 0; i < 40 && asg is null && ticket is not null; i++)
            {
                await Wait(1.5);
                var poll = await api.Get($"api/matchmaking/tickets/{ticket}");
                asg = ApiClient.Str(poll.Data, "joinToken") is not null ? poll.Data : null;
            }
            // Only an assignment to the port of the server spawned here counts, not one to some
            // other server.
            bool assigned = asg is not null && (int)ApiClient.Num(asg, "serverPort") == port;
            t.Report("abandon.assignment", assigned, asg is not null ? $"raid {ApiClient.Str(asg, "raidId")} on port {ApiClient.Num(asg, "serverPort")}" : tk.Error ?? "no assignment");
            if (!assigned) return;
            string raidId = ApiClient.Str(asg, "raidId")!;
            // No peer ever joins ⇒ the dev-server watchdog kills the map at ~8 s and reports the attempt Failed — which must release the ship as well as Abandoned.
            string status = "?"; string shipStatus = "?"; bool freed = false; double waited = 0;
            // waited rises 0, 1.5 … 39, so this loop runs at most 27 polls.
            while (waited < 40 && !freed)
            {
                await Wait(1.5);
                var rep = await api.Get($"api/raids/{raidId}/report");
                status = ApiClient.Str(rep.Data, "status") ?? "?";
                var hg = await api.Get("api/hangar");
                var sh = ApiClient.Arr(hg.Data, "ships").FirstOrDefault(s => ApiClient.Str(s, "id") == shipId);
                shipStatus = ApiClient.Str(sh, "status") ?? "missing";
                freed = shipStatus == "Hangar" && status is "Failed" or "Abandoned";
                waited += 1.5;
            }
            // Once released, the user should have no current raid, and the same ship should be
            // able to queue again.
            var cur = await api.Get("api/raids/current");
            var tk2 = await api.Post("api/matchmaking/tickets", new JsonObject { ["raidType"] = raidType, ["queue"] = "Solo", ["region"] = "eu", ["shipId"] = shipId, ["protocolVersion"] = 19 });
            string? t2 = ApiClient.Str(tk2.Data, "ticketId", "id");
            // The second ticket is deleted at once so it does not stay in the queue.
            if (t2 is not null) await api.Send(HttpMethod.Delete, $"api/matchmaking/tickets/{t2}", null);
            t.Report("abandon.released", freed && ApiClient.Str(cur.Data, "joinToken") is null && t2 is not null,
                $"raid {status}, ship {shipStatus} after ~{waited + 8:0} s (deadline 8 s); current raid none={ApiClient.Str(cur.Data, "joinToken") is null}; queue again={t2 is not null} {tk2.Error}");
        }
        finally
        {
            await Wait(1);
            // Because of --once the server may already have exited, so it is killed only if still
            // running.
            if (pid > 0 && Game.IsProcessRunning(pid)) Game.Kill(pid);
        }
    }
}
