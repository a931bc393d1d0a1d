/*
 * Drives one full raid death through the real client and API. It registers a fresh user, builds a
 * ship with one inventory item aboard, spawns a headless raid server process, then queues, joins,
 * waits for EVA, gives up with a Backspace press and clicks through the death and post-raid
 * screens back to the hangar. Each stage is checked with t.Report, and the API is then polled to
 * confirm the ship removal, report, blueprint count, inventory count and raid release, ending with
 * a rebuild and a cancelled requeue. Run must come first: it creates the ClientApp that Api and
 * Flow use, and its finally block stops the server and frees the client.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using Brarato.Game.Client;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Godot;
using Environment = System.Environment;

namespace Brarato.Game.Tests;

/// <summary>
/// End-to-end death test: the whole death chain against a running API and a dedicated raid server process
/// (port 7798; override with --port).
/// </summary>
/// <remarks>
/// A pilot loses his ship, drifts in EVA while his oxygen drains, and gives up: the death screen shows the cause,
/// the post-raid report shows the loss, the client returns to the hangar, and the server has removed the ship,
/// written a <c>Killed</c> report, kept the blueprint, taken the item that was aboard and released the raid. Then we
/// rebuild a ship and queue again. We send the keystrokes a real player would send and read the strings he would read.
/// </remarks>
public sealed class E2EDeathTest(TestRunner t)
{
    private readonly TestRunner t = t;
    private ClientApp? _app;
    /// <summary>
    /// Flow compares this port with the assignment's serverPort to prove matchmaking chose the
    /// server this test spawned.
    /// </summary>
    private readonly int _port = Args.GetInt("--port", 7798);

    /// <summary>
    /// Valid only after Run has assigned _app; before that the null-forgiving access throws.
    /// </summary>
    private ApiClient Api => _app!.Api;

    /// <summary>
    /// Depth-first, pre-order walk over every descendant, excluding root itself; results are
    /// yielded lazily, so FirstOrDefault and Any stop at the first match.
    /// </summary>
    private static IEnumerable<T> All<T>(Node root) where T : Node
    {
        foreach (var c in root.GetChildren())
        {
            if (c is T ok)
            {
                yield return ok;
            }

            foreach (var d in All<T>(c))
            {
                yield return d;
            }
        }
    }

    /// <summary>
    /// The deadline comes from the engine's millisecond clock, e.g. 0.2 s gives 200 ms, and cond is
    /// checked once per frame; one last check after the deadline still counts a condition that
    /// became true during the final frame.
    /// </summary>
    private async Task<bool> Until(Func<bool> cond, double seconds)
    {
        var end = Time.GetTicksMsec() + (ulong)(seconds * 1000);
        while (Time.GetTicksMsec() < end)
        {
            if (cond())
            {
                return true;
            }

            await t.Frame();
        }

        return cond();
    }

    /// <summary>
    /// The condition is never true, so this just lets frames run for the given time; the bool
    /// result is discarded.
    /// </summary>
    private Task Wait(double seconds) => Until(() => false, seconds);

    /// <summary>
    /// Case-insensitive text match that skips hidden or disabled buttons; returns null when none
    /// match, and callers use ?. so a missing button shows up as a timeout in the following Until.
    /// </summary>
    private static Button? Btn(Node root, string text) => All<Button>(root)
        .FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase) && b.IsVisibleInTree() && !b.Disabled);

    private async Task<int> InventoryCount(string item)
    {
        var hangar = await Api.Get("api/hangar");
        // Sums every inventory entry with this itemId, each taking count, else quantity, else 0,
        // e.g. entries with count 3 and quantity 2 give 5.
        return ApiClient.Arr(hangar.Data, "inventory").Where(i => ApiClient.Str(i, "itemId") == item)
            .Sum(i => (int)ApiClient.Num(i, "count", ApiClient.Num(i, "quantity", 0)));
    }

    private async Task<string?> BuildShip(string name)
    {
        var hangar = await Api.Get("api/hangar");
        // Only blueprints whose isValid reads as the string "true" are tried, in order, until the
        // server accepts one; returns that ship's id, or null when none is valid or every build
        // fails.
        foreach (var bp in ApiClient.Arr(hangar.Data, "blueprints").Where(b => ApiClient.Str(b, "isValid") == "true"))
        {
            var built = await Api.Post("api/ships", new JsonObject { ["blueprintId"] = ApiClient.Str(bp, "id"), ["name"] = name });
            if (built.Ok)
            {
                return ApiClient.Str(built.Data, "id");
            }
        }

        return null;
    }

    public async Task Run()
    {
        // The --api argument wins over BRARATO_API_URL, then the localhost default; the same URL
        // is passed to the raid server so both use one API.
        var apiUrl = Args.Get("--api") ?? Args.Env("BRARATO_API_URL", "http://localhost:5281");
        GameSettings.ApiUrl = apiUrl;
        var app = new ClientApp { Name = "DeathClient" };
        _app = app;
        t.AddChild(app);
        // Lets the newly added ClientApp run a few frames in the tree before Api is used.
        await Wait(0.2);

        // A UTC time stamp down to milliseconds keeps the user distinct between runs; it also goes
        // into the server id.
        var user = $"dth{DateTime.UtcNow:HHmmssfff}";
        var reg = await Api.Register(user, "e2e-death-pass-1");
        t.Report("death.register", reg.Ok, reg.Ok ? user : reg.Error);
        if (!reg.Ok)
        {
            return;
        }

        app.ShowHangar();
        var hangar0 = await Api.Get("api/hangar");
        // Compared after the death to show the blueprint was kept.
        var blueprints = ApiClient.Arr(hangar0.Data, "blueprints").Count;

        // Build a ship and put one inventory item aboard (as cargo first, as ammo otherwise); the server fits by
        // itemId. That item must be lost with the ship.
        var shipId = await BuildShip("Doomed Runner");
        string? cargoItem = null;
        string? loadErr = null;
        var cargoBefore = 0;
        var aboard = "cargo";
        var hangarShips = await Api.Get("api/hangar");
        // The inventory is listed twice, tagged cargo then ammo; OrderBy on a bool puts cargo
        // first and is stable, so every item is tried as cargo before any as ammo, and the loop
        // stops at the first accepted loadout.
        foreach (var item in ApiClient.Arr(hangarShips.Data, "inventory").Select(i => (i, slot: "cargo"))
                     .Concat(ApiClient.Arr(hangarShips.Data, "inventory").Select(i => (i, slot: "ammo")))
                     .OrderBy(x => x.slot == "ammo"))
        {
            var (i, slot) = item;
            var id = ApiClient.Str(i, "itemId");
            // Without a ship every candidate is skipped, cargoItem stays null and death.setup
            // fails.
            if (shipId is null || id is null)
            {
                continue;
            }

            aboard = slot;
            var loadout = new JsonObject { [slot] = new JsonArray(new JsonObject { ["itemId"] = id, ["count"] = 1 }) };
            var load = await Api.Post($"api/ships/{shipId}/loadout", loadout);
            loadErr = load.Error;
            if (load.Ok)
            {
                cargoItem = id;
                // Counted after loading, so this is what stays in the inventory with one unit
                // aboard; death.api_cargo_lost later expects the same number, meaning that unit
                // did not come back.
                cargoBefore = await InventoryCount(id);
                break;
            }
        }

        t.Report("death.setup", shipId is not null && cargoItem is not null,
            $"ship {shipId}, {aboard} 1× {cargoItem} (inventory left {cargoBefore}), blueprints {blueprints} {loadErr}");
        // A missing item still lets the raid run; only a missing ship ends the test here.
        if (shipId is null)
        {
            return;
        }

        // -- the raid server runs as its own headless process with its own server id, for a single raid
        var port = _port;
        // Set in this process before spawning so the child server process inherits them.
        Environment.SetEnvironmentVariable("BRARATO_SERVER_KEY",
            Args.Env("BRARATO_SERVER_KEY", "dev-only-raid-server-key-0123456789"));
        Environment.SetEnvironmentVariable("BRARATO_RAID_TICKET_SECRET",
            Args.Env("BRARATO_RAID_TICKET_SECRET", "dev-only-raid-ticket-secret-0123456789abcdef"));
        // Port and user make the server id unique for this run.
        var serverId = $"e2ed-{port}-{user}";
        // Relaunches this executable headless with dummy audio on the same project; the arguments
        // after "--" are read by the game itself.
        var serverPid = OS.CreateProcess(OS.GetExecutablePath(),
        [
            "--headless", "--audio-driver", "Dummy", "--path", ProjectSettings.GlobalizePath("res://"),
            "--", "--server", "--port", port.ToString(), "--server-id", serverId, "--api", apiUrl, "--once", "--dev-peaceful", "--dev-destroy-own", "6"
        ]);
        try
        {
            await Flow(shipId, cargoItem, cargoBefore, blueprints);
        }
        finally
        {
            // After 2 s the server is killed only if it is still running; the pid check skips it
            // when the spawn failed and returned -1.
            await Wait(2);
            if (serverPid > 0 && OS.IsProcessRunning(serverPid))
            {
                OS.Kill(serverPid);
            }

            app.QueueFree();
        }
    }

    private async Task Flow(string shipId, string? cargoItem, int cargoBefore, int blueprints)
    {
        var app = _app!;
        // give the server time to register before queuing
        await Wait(6);
        // Takes the first raid type in sorted order, so the choice is stable from run to run.
        var raidType = Common.GameData.Content.Raids.Keys.Order().First();
        var queued = await Api.Post("api/matchmaking/tickets", new JsonObject
        {
            ["raidType"] = raidType, ["queue"] = "Solo", ["region"] = "eu", ["shipId"] = shipId, ["protocolVersion"] = 19
        });
        var ticket = ApiClient.Str(queued.Data, "ticketId", "id");
        JsonNode? assignment = null;
        // Up to 40 polls 1.5 s apart, about 60 s; a poll response counts as the assignment only
        // once it carries a joinToken, and without a ticket nothing is polled.
        for (var i = 0; i < 40 && assignment is null && ticket is not null; i++)
        {
            await Wait(1.5);
            var poll = await Api.Get($"api/matchmaking/tickets/{ticket}");
            assignment = ApiClient.Str(poll.Data, "joinToken") is null ? null : poll.Data;
        }

        t.Report("death.assignment", assignment is not null && (int)ApiClient.Num(assignment, "serverPort", 0) == _port,
            assignment is not null ? $"raid {ApiClient.Str(assignment, "raidId")} on port {ApiClient.Num(assignment, "serverPort", 0)} (ours {_port})" : queued.Error ?? "no assignment");
        if (assignment is null)
        {
            return;
        }

        await Wait(3);
        var raidId = ApiClient.Str(assignment, "raidId")!;
        // Loopback, because the server runs on this machine; 7777 is used only if serverPort is
        // absent.
        app.ShowRaid("127.0.0.1", (int)ApiClient.Num(assignment, "serverPort", 7777), ApiClient.Str(assignment, "joinToken")!, raidId);
        RaidSession? rs = null;
        // ??= keeps the first RaidSession found, so the later checks read that same instance.
        var joined = await Until(() => (rs ??= All<RaidSession>(app).FirstOrDefault()) is { Mode: ViewMode.Pilot }, 20);
        t.Report("death.join_pilot", joined, $"mode {rs?.Mode}");

        // From the pilot seat the third-person ship camera frames the hull, so the first-person arms stay hidden.
        await Wait(0.5);
        t.Report("death.fp_arms_hidden_pilot",
            rs?.FpArms is { ArmsVisible: false } && rs.View == PilotView.ThirdPerson,
            $"arms {(rs?.FpArms is null ? "none" : rs.FpArms.ArmsVisible ? "VISIBLE" : "hidden")} in the third-person ship camera (view {rs?.View})");

        var eva = await Until(() => rs is { Mode: ViewMode.Eva }, 20);
        await Wait(1.5); // the message is on screen; watch ~1 s of it draining the oxygen bar
        var big = rs?.BigMessage.Text ?? "";
        var o2a = rs?.C.Own.Oxygen ?? 0;
        await Wait(1);
        var o2b = rs?.C.Own.Oxygen ?? 0;
        // A rig with no body also passes, since it has no arms to show.
        var armsEva = rs?.FpArms is { ArmsVisible: true, CurrentClip: "eva_float" } or { HasBody: false };
        t.Report("death.fp_arms_eva", eva && armsEva,
            $"EVA arms visible {rs?.FpArms?.ArmsVisible}, clip '{rs?.FpArms?.CurrentClip}'");

        // Needs oxygen falling across the 1 s gap and the first sample at most 90 s.
        t.Report("death.ejected", eva && big.StartsWith("SHIP DESTROYED", StringComparison.Ordinal)
            && o2b < o2a && o2a <= 90f,
            $"mode {rs?.Mode}, message '{big}', oxygen {o2a:0.0} → {o2b:0.0} s, suit {rs?.C.Own.SuitHp:0}");

        // -- give up in EVA
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.Backspace, PhysicalKeycode = Key.Backspace, Pressed = true });
        // The key stays pressed while waiting up to 8 s for the death screen and is released only
        // afterwards, simulating a held key.
        var deathShown = await Until(() => All<DeathScreen>(app).Any(), 8);
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.Backspace, PhysicalKeycode = Key.Backspace, Pressed = false });
        var death = All<DeathScreen>(app).FirstOrDefault();
        var cause = death is not null
            ? All<Label>(death).FirstOrDefault(l => l.Name == "Cause")?.Text ?? ""
            : "";
        // The text comes through RaidText; templates filled with an empty argument lose their
        // trailing period and spaces, so only their fixed wording is matched.
        var causeOk = death is not null
            && All<Label>(death).Any(l => l.Text.EndsWith(RaidText.T("death.killed"), StringComparison.Ordinal))
            && cause.Contains(RaidText.T("cause.gave up in EVA"), StringComparison.Ordinal)
            && cause.Contains(RaidText.T("death.ship_lost_to", "").TrimEnd('.').Trim(), StringComparison.Ordinal)
            && cause.Contains(RaidText.T("death.survived", "").TrimEnd('.').Trim(), StringComparison.Ordinal);
        t.Report("death.screen", deathShown && causeOk && rs?.C.End?.Reason == EndReason.Killed,
            $"end {rs?.C.End?.Reason}; '{cause}'");

        // -- continue to the post-raid report
        Btn(app, RaidText.T("death.continue"))?.EmitSignal(BaseButton.SignalName.Pressed);
        var reportShown = await Until(() => All<PostRaidScreen>(app).Any(), 5);
        var report = All<PostRaidScreen>(app).FirstOrDefault();
        var lossLine = report is not null && All<Label>(report).Any(l => l.Text == RaidText.T("report.lost"));
        t.Report("death.report", reportShown && lossLine && report!.Report.Reason == EndReason.Killed,
            $"report '{report?.Report.Title}', loss line {lossLine}");

        // -- back to the hangar
        await Wait(0.5);
        Btn(app, RaidText.T("report.hangar"))?.EmitSignal(BaseButton.SignalName.Pressed);
        // Needs both a hangar screen and no RaidSession left in the tree.
        var inHangar = await Until(() => All<HangarScreen>(app).Any() && !All<RaidSession>(app).Any(), 10);
        t.Report("death.hangar", inHangar, "client back in the hangar, raid session freed");

        // -- the server side: ship gone, report written, blueprint kept, the item aboard lost, raid released
        var status = "?";
        var shipGone = false;
        // Up to 20 polls 1.5 s apart; All is true on an empty ships list, so the report object is
        // what proves the raid was recorded.
        for (var i = 0; i < 20 && !shipGone; i++)
        {
            await Wait(1.5);
            var raidReport = await Api.Get($"api/raids/{raidId}/report");
            status = ApiClient.Str(raidReport.Data, "status") ?? "?";
            var hangarNow = await Api.Get("api/hangar");
            shipGone = ApiClient.Arr(hangarNow.Data, "ships").All(s => ApiClient.Str(s, "id") != shipId)
                && ApiClient.Obj(raidReport.Data, "report") is not null;
        }

        // Fetched once more after polling so the final checks use current data.
        var rep = await Api.Get($"api/raids/{raidId}/report");
        var repJson = ApiClient.Obj(rep.Data, "report")?.ToJsonString() ?? "";
        var hangarAfter = await Api.Get("api/hangar");
        var bpAfter = ApiClient.Arr(hangarAfter.Data, "blueprints").Count;
        var cargoAfter = cargoItem is null ? 0 : await InventoryCount(cargoItem);
        // Math.Min keeps the slice within bounds when the JSON is under 160 characters.
        t.Report("death.api_ship_lost", shipGone && repJson.Contains("Killed", StringComparison.Ordinal),
            $"raid {status}; ship removed {shipGone}; report {repJson[..Math.Min(160, repJson.Length)]}");

        var summary = ApiClient.Obj(rep.Data, "report") as JsonObject is { } repObj
            ? PostRaidScreen.ServerSummary(repObj, Api.PlayerId)
            : "";
        // The absence of a brace shows the summary contains no raw JSON text.
        t.Report("death.server_summary", summary.StartsWith("Killed", StringComparison.Ordinal)
            && summary.Contains("1 ship lost", StringComparison.Ordinal) && !summary.Contains('{'), "'" + summary + "'");
        t.Report("death.api_blueprint_kept", bpAfter == blueprints, $"blueprints {blueprints} → {bpAfter}");
        t.Report("death.api_cargo_lost", cargoItem is not null && cargoAfter == cargoBefore,
            $"{cargoItem}: inventory {cargoBefore} → {cargoAfter} (the 1 aboard is gone)");

        var current = await Api.Get("api/raids/current");
        // Passes when the request succeeds and returns no joinToken.
        t.Report("death.api_released", current.Ok && ApiClient.Str(current.Data, "joinToken") is null,
            "no running raid / active reservation");

        // -- rebuild from the kept blueprint and queue again (the ticket is cancelled right away)
        var again = await BuildShip("Second Wind");
        // Sent even when the rebuild failed and again is null.
        var requeue = await Api.Post("api/matchmaking/tickets", new JsonObject
        {
            ["raidType"] = raidType, ["queue"] = "Solo", ["region"] = "eu", ["shipId"] = again, ["protocolVersion"] = 19
        });
        var ticket2 = ApiClient.Str(requeue.Data, "ticketId", "id");
        if (ticket2 is not null)
        {
            // Deleted at once so the account is not left in the queue.
            await Api.Send(HttpMethod.Delete, $"api/matchmaking/tickets/{ticket2}", null, true, false);
        }

        // && binds tighter than ||: passes with a ticket, or when no ship was rebuilt and the
        // answer code is no_ship; any other code fails.
        var requeued = ticket2 is not null || again is null && requeue.Code == "no_ship";
        t.Report("death.requeue", requeued,
            ticket2 is not null ? $"rebuilt {again}, ticket {ticket2} (cancelled)" : $"queue answer: {requeue.Code} ({requeue.Error}); not already_in_raid");
    }
}
