using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Godot;
using Brarato.Core.Content;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Environment = System.Environment;

namespace Brarato.Game.Tests;

/// <summary>
/// The vertical-slice loop end-to-end, run as a single test. The steps are ordered and
/// depend on each other's state, so they cannot be independent test cases.
/// The steps are: register → assert the starter hangar → build a runner from a validated
/// blueprint → move a fuel cell from the stash to its loadout → matchmake (ticket,
/// bounded assignment poll 40 × 1.5 s) → spawn the headless raid server (--server) and
/// connect as a real client → fly a closed-loop pilot to the nearest gate until an end
/// notice arrives → confirm the hangar reflects the result → read the raid report.
/// A failed step that later steps depend on stops the run.
/// </summary>
public sealed class E2ETest
{
    private readonly TestRunner T;
    private ApiClient _api = null!;
    private int _tick;

    public E2ETest(TestRunner t) { T = t; }

    public async Task Run()
    {
        string url = Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");
        _api = new ApiClient(url);

        // 1 — register → hangar assertion (runner blueprint, starter items, credits).
        string user = $"e2e{DateTime.UtcNow:HHmmssfff}";
        var reg = await _api.Register(user, "e2e-password-123");
        T.Report("e2e.register", reg.Ok, reg.Ok ? $"player {_api.PlayerId}" : reg.Error);
        if (!reg.Ok) return;

        var hr = await _api.Get("api/hangar");
        JsonArray bps = ApiClient.Arr(hr.Data, "blueprints");
        T.Report("e2e.hangar", hr.Ok && bps.Count > 0,
            $"credits={ApiClient.Num(hr.Data, "credits", 0)} blueprints={bps.Count} items={ApiClient.Arr(hr.Data, "inventory").Count}");

        // 2 — build the runner: first blueprint whose stats validate.
        string? shipId = null;
        // isValid is compared as a string.
        foreach (JsonNode? bp in bps.Where(b => ApiClient.Str(b, "isValid") == "true"))
        {
            ApiResult br = await _api.Post("api/ships", new JsonObject
            {
                ["blueprintId"] = ApiClient.Str(bp, "id"), ["name"] = "E2E Runner",
            });
            // The first ship that builds successfully wins. If none does, shipId stays null and
            // the run stops.
            if (br.Ok) { shipId = ApiClient.Str(br.Data, "id"); break; }
        }
        T.Report("e2e.build_ship", shipId != null, $"ship {shipId}");
        if (shipId == null) return;
        ApiResult load = await _api.Post("api/inventory/transfer", new JsonObject
        {
            ["from"] = "stash", ["to"] = $"ship:{shipId}:loadout",
            ["itemId"] = "jump_fuel_cell", ["quantity"] = 1,
        });
        T.Report("e2e.load_fuel", load.Ok,
            load.Ok ? "1 jump_fuel_cell → reserve tank (loadout)" : load.Error);

        // 3 — spawn the test raid server: the headless client with the game's --server
        // command, reporting to the same API.
        int port = Args.GetInt("--port", 7797);
        // These are set in this process before the spawn so the child process inherits them.
        Environment.SetEnvironmentVariable("BRARATO_SERVER_KEY",
            Args.Env("BRARATO_SERVER_KEY", "dev-only-raid-server-key-0123456789"));
        Environment.SetEnvironmentVariable("BRARATO_RAID_TICKET_SECRET",
            Args.Env("BRARATO_RAID_TICKET_SECRET", "dev-only-raid-ticket-secret-0123456789abcdef"));
        // Port and user go into the id so that concurrent runs don't collide.
        string serverId = $"e2e-{port}-{user}";
        int pid = OS.CreateProcess(OS.GetExecutablePath(), [
            "--headless", "--audio-driver", "Dummy", "--path", ProjectSettings.GlobalizePath("res://"),
            "--", "--server", "--port", port.ToString(), "--server-id", serverId,
            "--api", url, "--once", "--fast-extract",
        ]);
        T.Report("e2e.server_process", pid > 0, $"pid {pid} id {serverId}");

        // The finally block runs even on an early return or an exception, so the spawned process
        // is killed if it is still alive.
        try { await Loop(shipId, port); }
        finally
        {
            // let the server idle out + close the room so the spawn isn't orphaned
            await Wait(3);
            if (pid > 0 && OS.IsProcessRunning(pid)) OS.Kill(pid);
        }
    }

    private async Task Wait(double seconds)
    {
        ulong end = Time.GetTicksMsec() + (ulong)(seconds * 1000);
        while (Time.GetTicksMsec() < end) await T.Frame();
    }

    /// <summary>
    /// Real-time loop: ticket + bounded assignment poll, join, assert the spawn state,
    /// then fly a closed-loop pilot to the nearest gate and extract there. Afterwards
    /// the hangar and the report endpoint are checked.
    /// </summary>
    private async Task Loop(string shipId, int port)
    {
        await Wait(6);
        var tk = await _api.Post("api/matchmaking/tickets", new JsonObject
        {
            ["raidType"] = GameData.Content.Raids.Keys.Order().First(), ["queue"] = "Solo",
            ["region"] = "eu", ["shipId"] = shipId, ["protocolVersion"] = 19,
        });
        string? ticketId = ApiClient.Str(tk.Data, "ticketId", "id");
        T.Report("e2e.ticket", tk.Ok && ticketId != null, tk.Ok ? $"ticket {ticketId}" : tk.Error);
        if (ticketId == null) return;

        JsonNode? assignment = null;
        // The poll stops as soon as a joinToken appears.
        for (int i = 0; i < 40 && assignment == null; i++)   // bounded 40 × 1.5 s = 60 s
        {
            await Wait(1.5);
            ApiResult r = await _api.Get($"api/matchmaking/tickets/{ticketId}");
            if (ApiClient.Str(r.Data, "joinToken") != null) assignment = r.Data;
        }
        T.Report("e2e.assignment", assignment != null,
            assignment == null ? "no assignment within 60 s"
            : $"raid {ApiClient.Str(assignment, "raidId")} at {ApiClient.Str(assignment, "serverHost")}:{ApiClient.Str(assignment, "serverPort")}");
        if (assignment == null) return;

        // connect, then fly to the nearest gate
        await Wait(3);
        var raid = new RaidClient();
        raid.NoticeReceived += n => Log.Info("e2e", $"notice: {n}");
        raid.Connect("127.0.0.1", port, ApiClient.Str(assignment, "joinToken"));
        // This waits up to 600 frames for a welcome and stops early on a rejection.
        for (int i = 0; i < 600 && !raid.Welcomed && raid.RejectReason == null; i++)
        { raid.Poll(1.0 / 60); await T.Frame(); }
        T.Report("e2e.join", raid.Welcomed && raid.Predicting,
            raid.RejectReason ?? $"ship {raid.MyShip} seat {raid.MySeat}");

        for (int i = 0; i < 90; i++) { raid.Poll(1.0 / 60); await T.Frame(); }   // let Instances spawn
        // If our ship isn't listed yet, distances are measured from the origin.
        Vector3 mePos = raid.Ships.TryGetValue(raid.MyShip, out var me) ? me.Latest.Pos : default;
        // DefaultIfEmpty keeps Min from throwing when no NPC is listed. The 1e6 check below then
        // reports "none in range".
        float nearestNpc = raid.Ships.Values.Where(s => s.Npc && !s.Debris)
            .Select(s => s.Latest.Pos.DistanceTo(mePos)).DefaultIfEmpty(float.MaxValue).Min();
        T.Report("e2e.spawn_state", raid.MyShip != 0 && raid.MySeat >= 0 && nearestNpc > 2500f,
            $"ship {raid.MyShip} seat {raid.MySeat} (pilot seated={raid.MySeat >= 0}); " +
            $"nearest hostile {(nearestNpc > 1e6f ? "none in range" : $"{nearestNpc:0} m")}");
        if (!raid.Welcomed) return;

        // The seed is masked to 31 bits so the int cast is non-negative. The gate positions come
        // from this locally generated layout.
        var layout = RaidWorldLayout.Generate((int)(raid.Seed & 0x7FFFFFFF), raid.RaidType,
            RaidSim.LayoutParams(GameData.Content.Raids.GetValueOrDefault(raid.RaidType)));
        double acc = 0;
        ulong last = Time.GetTicksUsec();
        bool extracting = false;
        float t = 0;                                   // seconds in the raid
        // Hard cap of 150 s. The loop also ends on an end notice or a disconnect.
        while (raid.End == null && t < 150 && raid.Net.State == ClientNetState.Connected)
        {
            await T.Frame();
            ulong now = Time.GetTicksUsec();
            double dt = (now - last) / 1e6; last = now; t += (float)dt;
            raid.Poll(dt);
            acc += dt;
            // Fixed-step accumulator: pilot input goes out once per 1/60 s of elapsed time
            // whatever the frame rate, and any remainder carries over. For example, a 40 ms frame
            // runs two steps and leaves about 6.7 ms in acc.
            while (acc >= 1f / 60)
            {
                acc -= 1f / 60;
                Vector3 mp = ShipGeometry.V(raid.Predicted.Position);
                Gate gate = layout.Gates.OrderBy(g => g.Pos.DistanceTo(mp)).First();
                var basis = new Basis(ShipGeometry.Q(raid.Predicted.Orientation));
                Vector3 local = basis.Inverse() * (gate.Pos - mp).Normalized();
                float dist = mp.DistanceTo(gate.Pos);
                // Godot's forward is -Z, so a gate dead ahead gives local (0, 0, -1) and zero
                // error on both axes. A gate to the left (negative X) gives positive yaw error.
                float yawErr = Mathf.Atan2(-local.X, -local.Z);
                float pitchErr = Mathf.Atan2(local.Y, -local.Z);
                // Inside half the radius the pilot sends zero thrust with the brake flag, and the
                // extract is requested.
                bool arrived = dist < gate.Radius * 0.5f;
                // Throttle ramps with distance past 20% of the gate radius. Full throttle holds
                // from about 514 m beyond that point, and it never drops below 0.05, so the ship
                // keeps creeping in.
                float speed = Mathf.Clamp((dist - gate.Radius * 0.2f) * 0.35f / 180f, 0.05f, 1f);
                // Forward thrust fades to zero once the combined yaw and pitch error reaches 0.6
                // rad, so the ship turns before it accelerates. For example, 0.15 rad of total
                // error gives 0.75.
                float align = Mathf.Clamp(1f - (Mathf.Abs(yawErr) + Mathf.Abs(pitchErr)) / 0.6f, 0f, 1f);
                raid.SendPilot(arrived ? Vector3.Zero : new Vector3(0f, 0f, -align * speed),
                    new Vector3(Mathf.Clamp(pitchErr * 2f, -1f, 1f), Mathf.Clamp(yawErr * 2f, -1f, 1f), 0f),
                    arrived ? PilotFlags.Brake : PilotFlags.None, basis * Vector3.Forward);
                // _tick persists across frames, so this logs every 300 pilot steps, about every 5
                // s.
                if (_tick++ % 300 == 0)
                    Log.Info("e2e", $"t={t:0} dist={dist:0} speed={ShipGeometry.V(raid.Predicted.LinearVelocity).Length():0} " +
                        $"yawErr={yawErr:0.00} pitchErr={pitchErr:0.00} extracting={extracting} corr={raid.LastCorrection:0.00}");
                if (arrived && !extracting)
                {    // extract once through the gate
                    extracting = true;
                    raid.SendAction(ActionKind.Extract, 0, 0, default);
                }
                // t only advances per frame, so this fires only in the steps of a frame whose t
                // falls in the first 0.02 s after a multiple of 5. Retries therefore come roughly
                // every 5 s, not every step.
                if (extracting && raid.Ships.TryGetValue(raid.MyShip, out var spec) && !spec.Extracting
                    && t % 5 < 0.02f)     // retry if the extraction did not take
                    raid.SendAction(ActionKind.Extract, 0, 0, default);
            }
        }
        T.Report("e2e.extract", raid.End?.Reason == EndReason.Extracted,
            $"end={raid.End?.Reason.ToString() ?? "none"} after {t:0} s ({raid.End?.Text})");
        raid.Close();

        // hangar reflects the result
        bool applied = false; string shipStatus = "?";
        // Polls for up to 30 s (20 × 1.5 s) until the ship's status is back to Hangar.
        for (int i = 0; i < 20 && !applied; i++)
        {
            await Wait(1.5);
            var h = await _api.Get("api/hangar");
            JsonArray ships = ApiClient.Arr(h.Data, "ships");
            shipStatus = ApiClient.Str(ships.FirstOrDefault(s => ApiClient.Str(s, "id") == shipId), "status") ?? "missing";
            applied = shipStatus == "Hangar";
        }
        T.Report("e2e.result_applied", applied, $"ship status after raid: {shipStatus}");

        var rep = await _api.Get($"api/raids/{ApiClient.Str(assignment, "raidId")}/report");
        T.Report("e2e.report", rep.Ok,
            rep.Ok ? $"raid status {ApiClient.Str(rep.Data, "status")}" : rep.Error);
    }
}
