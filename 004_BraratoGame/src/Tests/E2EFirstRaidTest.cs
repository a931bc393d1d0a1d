/*
 * Runs an end-to-end first-raid check against a running API and reports each stage through the
 * TestRunner. It registers a fresh account, turns the first valid hangar blueprint into a ship,
 * then launches a headless copy of the game as a raid server on a local port. A matchmaking ticket
 * is polled until it carries a join token pointing at that port, and a RaidClient joins with the
 * token. The client then idles for 180 s sending zero pilot input, and the run reports the
 * manifest difficulty and whether the ship survived untouched. The finally block gives the server
 * two seconds before killing it if it is still running.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using static Brarato.Game.Common.GameData;
using Brarato.Game.Common.Net;
using Godot;
using Environment = System.Environment;

namespace Brarato.Game.Tests;

/// <summary>First-raid regression: authenticated account -> blueprint -> ship -> matchmaking ticket -> assignment on a locally
/// started raid server -> join with the minted token -> idle for 180 s near the spawn without taking hits, and the manifest
/// difficulty stays within the first-raid ceiling.</summary>
public sealed class E2EFirstRaidTest
{
    private readonly TestRunner _runner; private Brarato.Game.Client.Api.ApiClient _api;
    public E2EFirstRaidTest(TestRunner t) { _runner = t; _api = null!; }
    /// <summary>
    /// Yields one runner frame at a time until Godot's millisecond tick count passes the deadline,
    /// so the engine keeps processing while the test waits.
    /// </summary>
    private async Task Wait(double seconds) { var end = Godot.Time.GetTicksMsec() + (ulong)(seconds * 1000d); while (Godot.Time.GetTicksMsec() < end) { await _runner.Frame(); } }

    public async Task Run()
    {
        var url = Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");
        _api = new ApiClient(url);
        // A timestamp down to milliseconds makes repeated runs register distinct account names.
        var user = $"first{DateTime.UtcNow:HHmmssfff}";
        var reg = await _api.Register(user, "first-raid-pass-1");
        string? shipId = null;
        // Tries each blueprint whose isValid string is "true", in order, and stops at the first
        // one the ships endpoint accepts; if none succeed, shipId stays null and the test ends
        // after reporting setup.
        foreach (var bp in ApiClient.Arr((await _api.Get("api/hangar")).Data, "blueprints").Where(b => ApiClient.Str(b, "isValid") == "true"))
        { var h = await _api.Post("api/ships", new JsonObject { ["blueprintId"] = ApiClient.Str(bp, "id"), ["name"] = "First Flight" }); if (h.Ok) { shipId = ApiClient.Str(h.Data, "id"); break; } }
        _runner.Report("first.setup", reg.Ok && shipId != null, reg.Ok ? $"{user}, ship {shipId}" : reg.Error);
        if (shipId == null) return;

        int port = Args.GetInt("--port", 7796);
        // These are set on this process before CreateProcess so the spawned server can inherit
        // them.
        Environment.SetEnvironmentVariable("BRARATO_SERVER_KEY", Args.Env("BRARATO_SERVER_KEY", "dev-only-raid-server-key-0123456789"));
        Environment.SetEnvironmentVariable("BRARATO_RAID_TICKET_SECRET", Args.Env("BRARATO_RAID_TICKET_SECRET", "dev-only-raid-ticket-secret-0123456789abcdef"));
        var pid = OS.CreateProcess(OS.GetExecutablePath(), new[] { "--headless", "--audio-driver", "Dummy", "--path", ProjectSettings.GlobalizePath("res://"), "--",
            "--server", "--port", port.ToString(), "--server-id", $"first-{port}-{user}", "--api", url, "--once" });
        try
        {
            // Gives the spawned server time to start before a ticket is filed.
            await Wait(6d);
            var tk = await _api.Post("api/matchmaking/tickets", new JsonObject { ["raidType"] = Content.Raids.Keys.Order().First(), ["queue"] = "Solo", ["region"] = "eu", ["shipId"] = shipId,
                ["protocolVersion"] = 19 });
            var ticket = ApiClient.Str(tk.Data, "ticketId", "id");
            JsonNode? assignment = null;
            // Polls at most 40 times, 1.5 s apart (about 60 s plus request time), and a poll
            // counts as an assignment only when its data has a joinToken.
            for (var i = 0; i < 40 && assignment == null && ticket != null; i++)
            { await Wait(1.5); var poll = await _api.Get("api/matchmaking/tickets/" + ticket); assignment = ApiClient.Str(poll.Data, "joinToken") != null ? poll.Data : null; }
            // The assignment must target the port of the server started above, not just any
            // server.
            var assigned = assignment != null && (int)ApiClient.Num(assignment, "serverPort") == port;
            _runner.Report("first.assignment", assigned, assignment != null ? $"raid {ApiClient.Str(assignment, "raidId")} port {ApiClient.Num(assignment, "serverPort")}" : tk.Error ?? "no assignment");
            if (!assigned) return;

            await Wait(3d);
            var c = new RaidClient();
            c.Connect("127.0.0.1", port, ApiClient.Str(assignment, "joinToken"));
            // Pumps the client for up to 600 frames at a nominal 1/60 s step, ending early on a
            // welcome or a rejection.
            for (var i = 0; i < 600 && !c.Welcomed && c.RejectReason == null; i++) { c.Poll(1.0 / 60); await _runner.Frame(); }

            // Idle for 180 s: hits taken, frames targeted, NPCs seen and the nearest NPC distance.
            var hits = 0; var attackedFrames = 0;
            var npcsSeen = new System.Collections.Generic.HashSet<int>();
            // Only hits whose ship argument matches our ship are counted.
            c.Hit += (ship, _, __, ___, ____) => { hits += ship == c.MyShip ? 1 : 0; };
            var nearest = float.MaxValue;
            var last = Godot.Time.GetTicksUsec();
            var elapsed = 0d;
            while (elapsed < 180d && c.End == null && c.Net.State == ClientNetState.Connected)
            {
                await _runner.Frame();
                // The frame delta comes from microsecond ticks, so elapsed tracks real time rather
                // than an assumed frame rate.
                var now = Godot.Time.GetTicksUsec(); var dt = (now - last) / 1e6; last = now; elapsed += dt;
                c.Poll(dt);
                c.SendPilot(Godot.Vector3.Zero, Godot.Vector3.Zero, PilotFlags.None, Godot.Vector3.Forward);
                if (c.Ships.TryGetValue(c.MyShip, out var mine))
                    foreach (var s in c.Ships.Values.Where(s => s.Npc && !s.Debris))
                    { npcsSeen.Add(s.Id); nearest = Godot.Mathf.Min(nearest, s.Latest.Pos.DistanceTo(mine.Latest.Pos)); }
                // Count the frames in which something targets our ship.
                attackedFrames += c.Own.TargetedBy > 0 ? 1 : 0;
            }
            var alive = c.End == null && c.Ships.ContainsKey(c.MyShip);
            _runner.Report("first.difficulty", c.Difficulty <= 0.25f, $"manifest difficulty {c.Difficulty:0.00} (threat {(c.Difficulty < 0.3f ? "LOW" : "higher")})");
            // The idle check allows 1 s of slack on the 180 s target, and nearest still above 1e6
            // means no NPC was ever seen.
            _runner.Report("first.survive_idle", alive && hits == 0 && elapsed >= 179d, $"idle {elapsed:0} s near the spawn: alive={alive}, hits taken {hits}, frames targeted {attackedFrames}, NPCs seen {npcsSeen.Count}, nearest {(nearest > 1e6f ? "none" : $"{nearest:0} m")}");
            c.Close();
        }
        finally
        {
            await Wait(2d); if (pid > 0 && OS.IsProcessRunning(pid)) OS.Kill(pid);
        }
    }
}
