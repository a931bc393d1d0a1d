/*
 * Drives the game program end to end against a fixture raid server and checks the results. Each
 * probe callback is polled with the scene tree and steps the server simulation. It presses keys or
 * buttons one stage at a time, keeping its progress in captured locals, and returns true only at
 * its last stage. Other tests run the game build as a child process and filter its "TEST …:
 * PASS/FAIL" lines. Hangar tests open tabs as different pilots and poll with Until until the UI
 * reflects API changes, including a raid result reported through the internal server API.
 */
using Brarato.Core.Contracts;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Raid;
using Brarato.Game.Server;
using Brarato.Game.Tests;
using Godot;
using Xunit;

namespace Brarato.Tests;

public partial class RaidClientProgramTests
{
    /// <summary>
    /// Feeds one keyboard event through Godot's input. Callers send a press and then a release to
    /// tap a key, or only a press to hold it.
    /// </summary>
    static void Key(Godot.Key key, bool pressed) => Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = pressed });

    [Fact]
    public void EachActionHasAKeyAndJStartsTheJumpChargeInAGateAndHoldingBLeavesTheStation()
    {
        var (sim, transport, port) = FixtureServer();
        var texts = new List<string>();
        int step = 0;
        try
        {
            var exit = Start(["--connect", $"127.0.0.1:{port}", "--token", TestFixture.Token(TestFixture.P1)], new Probe(t =>
            {
                // Nothing happens until the session has been welcomed, because the ship and seat
                // come from it.
                if (RaidSession.Current is not { C.Welcomed: true } s) return false;
                var ship = sim.Ships[s.C.MyShip];
                switch (step)
                {
                    // Step 0 waits for the pilot to hold a seat before pressing F1. Step 1 then
                    // waits for a ControlsCard node to exist.
                    case 0 when s.C.MySeat >= 0:
                        Key(Godot.Key.F1, true); Key(Godot.Key.F1, false); step++;
                        return false;
                    case 1:
                        if (t.Root.FindChild("ControlsCard", true, false) is not { } card) return false;
                        texts.AddRange(card.FindChildren("*", "Label", true, false).OfType<Label>().Select(l => l.Text));
                        // The prompt is kept with the card texts, so the "[Hold B]" check can be
                        // met by either.
                        texts.Add(s.Prompt());
                        card.QueueFree();
                        var gate = sim.World.Gates[0].Pos;
                        // The ship is moved onto the first gate so that J can start a jump charge.
                        // Step 2 waits for the server ship to report Extracting.
                        ship.State.Position = new System.Numerics.Vector3(gate.X, gate.Y, gate.Z);
                        Key(Godot.Key.J, true); Key(Godot.Key.J, false); step++;
                        return false;
                    case 2:
                        if (!ship.Extracting) return false;
                        // B is pressed and not released so that it is held. The finally block
                        // releases it even when the test fails, so later tests do not start with B
                        // down.
                        Key(Godot.Key.B, true); step++;
                        return false;
                    case 3:
                        // Holding B is done once the pilot has lost its seat and the view is back
                        // in walking mode.
                        return s.C.MySeat < 0 && s.Mode == ViewMode.Walking;
                }
                return false;
            }, () => sim.Step()));
            Assert.Equal(0, exit);
            Assert.Contains(texts, l => l.StartsWith("[Hold B]"));
            // No action on the card may be listed without a key.
            Assert.DoesNotContain(texts, l => l.Contains("(unbound)"));
        }
        finally { Key(Godot.Key.B, false); transport.Close(); }
    }

    [Fact]
    public void EscGoesBackFromTheRaidMenusSettingsAndThenClosesTheMenu()
    {
        var (sim, transport, port) = FixtureServer();
        var seen = new List<string>();
        try
        {
            var exit = Start(["--connect", $"127.0.0.1:{port}", "--token", TestFixture.Token(TestFixture.P1)], new Probe(_ =>
            {
                if (RaidSession.Current is not { C.Welcomed: true }) return false;
                var menu = Brarato.Game.Client.UI.GameMenu.Current;
                // Reduces the menu to one of three states: closed, settings card visible, or main.
                var view = !Brarato.Game.Client.UI.GameMenu.IsOpen ? "closed"
                    : ((Control)menu.FindChild("SettingsCard", true, false)!).IsVisibleInTree() ? "settings" : "main";
                // Only changes of state are recorded, so repeated polls of the same view add
                // nothing.
                if (seen.LastOrDefault() == view) return false;
                seen.Add(view);
                // Trace: closed (1, press Esc), main (2, press the Settings button), settings (3,
                // Esc), main (4, Esc), closed (5, stop). The expected list below is exactly this
                // order.
                if (view == "main" && seen.Count == 2)
                    ((Button)menu.FindChild("Settings", true, false)!).EmitSignal(BaseButton.SignalName.Pressed);
                else if (seen.Count < 5) { Key(Godot.Key.Escape, true); Key(Godot.Key.Escape, false); }
                return seen.Count == 5;
            }, () => sim.Step()));
            Assert.Equal(0, exit);
            Assert.Equal(["closed", "main", "settings", "main", "closed"], seen);
        }
        finally { transport.Close(); }
    }
}

public class GameFlowAudioTests
{
    [Fact]
    public void AudioFlowPassesEveryCheckButThoseThatReadTheRecordings()
    {
        // The game's own build, so that res:// is 004_BraratoGame, where its sounds are.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "004_BraratoGame"))) root = root.Parent!;
        // Maps the test's own output folder onto the game folder. For example,
        // root/tests/Brarato.Tests/bin/Debug/… becomes
        // root/004_BraratoGame/bin/Debug/…/BraratoGame.dll.
        var dll = Path.Combine(root.FullName, "004_BraratoGame",
            Path.GetRelativePath(Path.Combine(root.FullName, "tests", "Brarato.Tests"), AppContext.BaseDirectory), "BraratoGame.dll");
        var data = Directory.CreateTempSubdirectory("brarato-audio-");
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--test", "audio" }) psi.ArgumentList.Add(a);
        // The child writes its user data into a temporary folder, which is deleted after it exits.
        psi.Environment["XDG_DATA_HOME"] = data.FullName;
        using var p = System.Diagnostics.Process.Start(psi)!;
        // Stderr is drained asynchronously while stdout is read, so neither full pipe can stall
        // the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(120_000));
        data.Delete(true);
        // "TEST audio/thrusters: FAIL" yields "audio/thrusters": the name runs from index 5 to the
        // first colon.
        var failed = output.Split('\n').Where(l => l.StartsWith("TEST ") && l.Contains(": FAIL")).Select(l => l[5..l.IndexOf(':')]);
        Assert.True(output.Contains("TESTS DONE: "), output + err.Result);
        // The 18 checks that do not read the recordings all run and pass.
        Assert.True(output.Split('\n').Count(l => l.StartsWith("TEST ") && l.Contains(": PASS")) >= 18, output);
        // Only these four checks may fail. Any other failing name leaves the set difference
        // non-empty.
        Assert.Empty(failed.Except(["audio/catalog", "audio/music/report-after-stinger", "audio/thrusters", "audio/ui/levels"]));
    }
}

public partial class GameApiTests
{
    [Fact]
    public void AClanLeaderInvitesAPilotByNameOnTheOpsTabWhoAcceptsThereAndThenLeaves()
    {
        Open("Ops");
        // The pilot logged in by this first Open is the one who receives the invite.
        var invitee = _app.Api.PlayerName!;
        // "T" plus three upper-cased hex digits, such as "T4F0", so each run's clan gets its own
        // tag and its own ClanInvite_ node name.
        var tag = "T" + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
        var ops = Open("Ops", p => p.Post("api/clans", new System.Text.Json.Nodes.JsonObject { ["name"] = Name("Clan "), ["tag"] = tag })).Tab<Brarato.Game.Client.Hangar.OpsTab>();
        Press(ops, "TabClan");
        Godot.LineEdit? who = null;
        // Until polls, so the field is captured inside the lambda once the clan tab has built it.
        Until(() => (who = Find<Godot.LineEdit>(ops, x => x.Name.ToString() == "ClanInviteName")) != null);
        who!.Text = invitee;
        Press(ops, "INVITE");

        // The Ops tab is reopened logged in as the invitee, who should see the invite.
        ops = Open("Ops", login: invitee).Tab<Brarato.Game.Client.Hangar.OpsTab>();
        Press(ops, "TabClan");
        Godot.Node? invite = null;
        Until(() => (invite = ops.FindChild("ClanInvite_" + tag, true, false)) != null);
        Press(invite!, "ACCEPT");
        // The member row for the current player id shows that the accept took effect.
        Until(() => ops.FindChild("Member_" + _app.Api.PlayerId, true, false) != null);
        Press(ops, "LEAVE");
        // After leaving, the no-clan message must show and no Member_ row may remain.
        Until(() => Find<Godot.Label>(ops, l => l.Text == "You are not in a clan.") != null && ops.FindChild("Member_*", true, false) == null);
    }
}

public partial class GameApiTests
{
    /// <summary>A new pilot's solo raid, extracted with objective credits and war points for the first faction.</summary>
    async Task<(ApiClient Pilot, string RaidName)> RaidWithEarnings(int credits, int points)
    {
        var pilot = await NewPilot("earner");
        var ship = await BuildStarter(pilot);
        var raidType = api.Content.Raids.Keys.First();
        // The pilot queues for the first raid type, so the server registered next has a raid to be
        // assigned.
        Assert.True((await pilot.Post("api/matchmaking/tickets", new System.Text.Json.Nodes.JsonObject { ["raidType"] = raidType, ["shipId"] = ship })).Ok);
        var server = new InternalApi(api.Url, GameApiFixture.ServerKey, "ops-test", "any");
        // The heartbeat registers the "ops-test" server, which comes before it asks for an
        // assignment.
        Assert.True(await server.Heartbeat(new ServerHeartbeat("ops-test", "127.0.0.1", 7902, 1, 0)));
        var raid = (await server.Assignment("ops-test"))!.RaidId;
        Guid me = Guid.Parse(pilot.PlayerId!), shipId = Guid.Parse(ship);
        var faction = api.Content.Factions.Keys.First();
        // The result carries one extracted ship and player, a war contribution of the given points
        // to the first faction, and an objective outcome holding the given credits.
        Assert.True(await server.Result(new RaidResult(raid, Guid.NewGuid(), [new ShipRaidResult(shipId, ShipOutcome.Extracted, new(), [], [])],
            [new PlayerRaidResult(me, PlayerOutcome.Extracted, shipId)], [new WarContribution(faction, me, WarContributionKinds.NpcKill, points)],
            new RaidStats(300, 1, 0, 0, 0), [new ObjectiveOutcome(me, "o", "", faction, true, 1, credits, [], new(), new(1, new(), 0, true, 0))])));
        // The raid's display name is returned because the War events rows start with it.
        return (pilot, api.Content.Raids[raidType].Name);
    }

    [Fact]
    public void TheStaffConsoleShowsARaidsEarningsAmongTheTopEarnersAndItsWarPointsAmongTheWarEventsAndAClickedPlayersDetails()
    {
        Assert.True(new ApiClient(api.Url).Register("admin", "secret-pw").Result.Ok);
        var (pilot, raidName) = RaidWithEarnings(400, 20).Result;
        var screen = Open("Administration", login: "admin");
        Until(() => screen.ShowTabByName("Administration"));
        var admin = screen.Tab<Brarato.Game.Client.Hangar.Admin.AdminTab>();
        // Joins the first three columns of each top-level row in the visible tree whose first
        // column is titled as given, using "|". It returns an empty list while no such tree is
        // shown.
        IEnumerable<string> Rows(string title) => Find<Godot.Tree>(admin, t => t.GetColumnTitle(0) == title && t.IsVisibleInTree())?.GetRoot()
            .GetChildren().Select(r => string.Join("|", Enumerable.Range(0, 3).Select(r.GetText))) ?? [];
        Press(admin, "SecEconomy");
        // For 400 credits the economy row reads "name|+400|1 tx", the single objective payout.
        Until(() => Rows("Top earners").Contains($"{pilot.PlayerName}|+400|1 tx"), () => string.Join("\n", Rows("Top earners")));
        Press(admin, "SecWar");
        // The war event row must start with the raid name and include " ×1|".
        Until(() => Rows("Events").Any(r => r.StartsWith(raidName + "|") && r.Contains(" ×1|")), () => string.Join("\n", Rows("Events")));
        // A click on the pilot's row, found by name, opens the pilot's details.
        Press(admin, "SecPlayers");
        // The player list must have loaded before the search, so that the later count of one shows
        // the search narrowed it.
        Until(() => Rows("Players").Count() > 1);
        Find<Godot.LineEdit>(admin, e => e.Name.ToString() == "PlayerSearch")!.Text = pilot.PlayerName!;
        Press(admin, "SEARCH");
        Until(() => Rows("Players").Count() == 1);
        var players = Find<Godot.Tree>(admin, t => t.GetColumnTitle(0) == "Players")!;
        // Clicks 20 px in from the left and one and a half font heights below the tree's top edge.
        // The test relies on this landing in the single result row below the header.
        HangarTests.Click(players.GetGlobalRect().Position + new Godot.Vector2(20, 1.5f * players.GetThemeFont("font").GetHeight(players.GetThemeFontSize("font_size"))));
        Until(() => Find<Godot.Label>(admin, l => l.Text.StartsWith(pilot.PlayerName!) && l.IsVisibleInTree()) != null);
    }
}
