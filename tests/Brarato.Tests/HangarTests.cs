/*
 * Drives the client's hangar screens end to end. HangarTests starts a loopback web app that
 * answers each path from the _routes map of JSON bodies and logs every request to _calls. It then
 * opens the hangar in a SceneTree, either by stepping frames by hand (Open and Pump) or inside
 * tree.Run (Play), and feeds key and mouse events until each scripted condition holds.
 * HangarProgramTests runs the whole Main scene with command-line args set by reflection. Both
 * classes sit in the ProgramStart collection, so they never run in parallel over the process-wide
 * state they set.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Brarato.Game.Client;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.UI;
using Godot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace Brarato.Tests;

/// <summary>The hangar screen under the stand-in tree, its API answered from given JSON on a loopback port.</summary>
[Collection("ProgramStart")]
public sealed class HangarTests : IAsyncLifetime
{
    /// <summary>
    /// Response bodies keyed by request path without its leading slash, e.g. "api/hangar". Tests
    /// may replace an entry while server threads read it. A path with no entry gets a 404.
    /// </summary>
    readonly ConcurrentDictionary<string, string> _routes = new();
    /// <summary>
    /// Every request seen, as "METHOD path", e.g. "POST api/research/cargo_handling/start". Server
    /// threads enqueue while step lambdas read, and tests check an entry here to prove an action
    /// reached the API.
    /// </summary>
    readonly ConcurrentQueue<string> _calls = new();
    WebApplication _api = null!;
    string _url = "";

    public async Task InitializeAsync()
    {
        // A fresh temporary directory per test instance, so anything saved under XDG_DATA_HOME
        // starts out empty.
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("hangar").FullName);
        // Hands the API host's content directory to the code under test through an environment
        // variable.
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());
        var b = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS choose a free port, so parallel processes never clash on a fixed one.
        b.WebHost.UseUrls("http://127.0.0.1:0");
        _api = b.Build();
        // One catch-all route for four verbs. The lookup uses only the path, so a GET and a POST
        // to the same path get the same body.
        _api.MapMethods("/{**path}", ["GET", "POST", "PUT", "DELETE"], (HttpRequest request, string path) =>
        {
            _calls.Enqueue(request.Method + " " + path);
            return _routes.TryGetValue(path, out var json) ? Results.Content(json, "application/json") : Results.NotFound();
        });
        await _api.StartAsync();
        // The bound address, with its real port, only exists once StartAsync has returned.
        _url = _api.Urls.First();
    }

    public async Task DisposeAsync() => await _api.DisposeAsync();

    /// <summary>
    /// The hangar's player id; the party JSON reuses it so one member there is this same player.
    /// </summary>
    const string Me = "11111111-1111-1111-1111-111111111111";

    /// <summary>
    /// A minimal hangar: player Ann with 1200 credits, ship s1 in status Hangar, and empty
    /// blueprints, crafting jobs and inventory. A test may parse this stored JSON and amend it
    /// afterwards.
    /// </summary>
    void Hangar() => _routes["api/hangar"] = new JsonObject
    {
        ["player"] = new JsonObject { ["id"] = Me, ["name"] = "Ann" }, ["credits"] = 1200,
        ["ships"] = new JsonArray(new JsonObject { ["id"] = "s1", ["name"] = "Kestrel", ["status"] = "Hangar" }),
        ["blueprints"] = new JsonArray(), ["craftingJobs"] = new JsonArray(), ["inventory"] = new JsonArray(),
    }.ToJsonString();

    (SceneTree tree, HangarScreen screen) Open(string tab)
    {
        // No main loop runs here; frames advance only when Pump calls Iteration.
        var tree = new SceneTree();
        var app = new ClientApp { Name = "ClientApp" };
        tree.Root.AddChild(app);
        // The API is pointed at this test's server before the hangar is shown.
        app.ResetApi(_url);
        app.ShowHangar(tab);
        var screen = (HangarScreen)app.UiRoot.GetNode("Hangar");
        // Returns only after the hangar data has loaded, which takes frames for the HTTP answer to
        // be handled.
        Pump(tree, () => screen.Data.Loaded);
        return (tree, screen);
    }

    /// <summary>
    /// Steps the tree at 60 Hz until done holds. The deadline is checked before each frame, so a
    /// condition that never holds fails as "timed out" instead of hanging. The 2 ms sleep gives
    /// background work time between frames.
    /// </summary>
    static void Pump(SceneTree tree, Func<bool> done, double seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            tree.Iteration(1 / 60.0);
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Key down then key up, with both logical and physical keycodes set so handlers reading either
    /// one see the key. It returns true so it can close a &amp;&amp; chain inside a step.
    /// </summary>
    internal static bool Press(Key key, bool shift = false)
    {
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, ShiftPressed = shift, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, ShiftPressed = shift, Pressed = false });
        return true;
    }

    /// <summary>A left click in the middle of <paramref name="c"/>, on the screen (a dialog's controls sit in its window).</summary>
    internal static bool Click(Control c)
    {
        // The rect centre is in the control's own viewport. For a control inside a Window other
        // than the root, that window's position is added: a centre of (50, 20) in a window at
        // (300, 200) is clicked at (350, 220).
        var at = c.GetGlobalRect().GetCenter() + (c.GetViewport() is Window w && w != c.GetTree().Root ? new Vector2(w.Position.X, w.Position.Y) : Vector2.Zero);
        // The motion event comes first, so the pointer is over the control before the press and
        // release.
        Input.ParseInputEvent(new InputEventMouseMotion { Position = at });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
        return true;
    }

    /// <summary>
    /// The first visible UiDialog anywhere below host, found recursively and including unowned
    /// nodes; null when none shows.
    /// </summary>
    static UiDialog? Question(Node host) => host.FindChildren("*", "", true, false).OfType<UiDialog>().FirstOrDefault(d => d.Visible);

    /// <summary>No question open, nor its dim left over the screen.</summary>
    static bool Answered(Node host) => Question(host) == null && host.GetTree().Root.FindChild("DialogDim", true, false) == null;

    /// <summary>
    /// Opens the hangar on <paramref name="tab"/> in a tree run as Program.cs runs it (its awaits come back on the frame
    /// loop), then runs each step every frame until it holds, then the next; 0 when the last held, 9 after 60 s.
    /// </summary>
    int Play(string tab, params Func<HangarScreen, bool>[] steps)
    {
        // Unlike Open, the real main loop runs here through tree.Run on a worker thread. Setup
        // waits for the first ProcessFrame, when the ClientApp made by Run's factory is already in
        // the tree.
        var tree = new SceneTree();
        HangarScreen? screen = null;
        int at = 0;
        tree.ProcessFrame += () =>
        {
            // The hangar is opened once, on the first frame.
            if (screen == null)
            {
                var app = (ClientApp)tree.Root.GetNode("ClientApp");
                app.ResetApi(_url);
                app.ShowHangar(tab);
                screen = (HangarScreen)app.UiRoot.GetNode("Hangar");
            }
            while (at < steps.Length && screen.Data.Loaded && steps[at](screen)) at++;
            // Ends the run with exit code 0 once the last step has held.
            if (at == steps.Length) tree.Quit(0);
        };
        // If the steps stall, a 60 s timer quits with 9; the assert on 0 then shows 9.
        tree.CreateTimer(60).Timeout += () => tree.Quit(9);
        // Blocks the test thread until Run returns the quit code.
        return Task.Run(() => tree.Run(() => new ClientApp { Name = "ClientApp" })).Result;
    }

    /// <summary>
    /// Esc and Cancel each close a question without acting. Only Enter on the research question
    /// sends the start call, and Enter on the quit question leaves the tree quitting.
    /// </summary>
    [Fact]
    public void TheResearchAndQuitQuestionsAreAnsweredWithEnterEscAndAClick()
    {
        Hangar();
        _routes["api/research"] = new JsonObject
        {
            ["nodes"] = new JsonArray(new JsonObject
            {
                ["id"] = "cargo_handling", ["name"] = "Cargo Handling", ["tier"] = 1, ["state"] = "available",
                ["cost"] = new JsonObject { ["credits"] = 500, ["seconds"] = 60 },
            }),
        }.ToJsonString();
        // An empty object is enough, since the test checks _calls, not the response.
        _routes["api/research/cargo_handling/start"] = "{}";
        // The exact _calls entry that proves the start request was sent, and only after Enter.
        const string started = "POST api/research/cargo_handling/start";
        static Button Start(HangarScreen s) => (Button)s.Tab<CraftingTab>().FindChild("ResearchStart", true, false)!;
        // The game menu's QUIT GAME button, or null while no menu is open.
        static Button? QuitButton() => GameMenu.Current?.FindChildren("*", "Button", true, false).OfType<Button>().FirstOrDefault(b => b.Text == "QUIT GAME");
        // Order: open research mode, press Start, dismiss by Esc, press Start, dismiss by Cancel,
        // press Start and confirm by Enter. Then Esc, and in the game menu the quit question is
        // dismissed the same two ways before Enter.
        Assert.Equal(0, Play("Crafting",
            s => s.Tab<CraftingTab>().FindChildren("*", "Button", true, false).OfType<Button>().FirstOrDefault(b => b.Text.Contains("RESEARCH") && b.IsVisibleInTree()) is { } mode && Click(mode),
            s => s.Tab<CraftingTab>().FindChild("ResearchStart", true, false) is Button { Disabled: false } b && b.IsVisibleInTree() && Click(b),
            // Esc closes just the question: no game menu opens behind it.
            s => Question(s) != null && Press(Godot.Key.Escape),
            s => Answered(s) && !GameMenu.IsOpen && Click(Start(s)),
            s => Question(s) is { } q && Click((Control)q.FindChild("DialogCancel", true, false)!),
            s => Answered(s) && !_calls.Contains(started) && Click(Start(s)),
            s => Question(s) != null && Press(Godot.Key.Enter),
            s => Answered(s) && _calls.Contains(started) && Press(Godot.Key.Escape),
            s => QuitButton() is { } quit && Click(quit),
            s => Question(GameMenu.Current!) != null && Press(Godot.Key.Escape),
            s => Answered(s) && GameMenu.IsOpen && Click(QuitButton()!),
            s => Question(GameMenu.Current!) is { } q && Click((Control)q.FindChild("DialogCancel", true, false)!),
            s => Answered(s) && GameMenu.IsOpen && Click(QuitButton()!),
            s => Question(GameMenu.Current!) != null && Press(Godot.Key.Enter),
            s => s.GetTree().IsQuitting));
    }

    /// <summary>
    /// Clicks a bare screen point with no motion event first, for points inside a popup rather than
    /// on a control.
    /// </summary>
    internal static bool Click(Vector2 at)
    {
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = at });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = at });
        return true;
    }

    /// <summary>
    /// Each character is sent as a key event carrying only its Unicode value, with no keycode.
    /// </summary>
    static bool Type(string text)
    {
        foreach (var ch in text)
        {
            Input.ParseInputEvent(new InputEventKey { Unicode = ch, Pressed = true });
            Input.ParseInputEvent(new InputEventKey { Unicode = ch, Pressed = false });
        }
        return true;
    }

    /// <summary>
    /// Selects the listing by clicking its table row, sets quantity 3 by typing, buys, then picks
    /// the second entry of the sell drop-down.
    /// </summary>
    [Fact]
    public void AMarketRowIsClickedAQuantityTypedAndASellItemPickedFromItsDropDown()
    {
        Hangar();
        // Two inventory stacks, matching the two items the sell drop-down is later waited for.
        var hangar = JsonNode.Parse(_routes["api/hangar"])!;
        hangar["inventory"] = new JsonArray(new JsonObject { ["itemId"] = "steel_plate", ["count"] = 20 }, new JsonObject { ["itemId"] = "electronics", ["count"] = 5 });
        _routes["api/hangar"] = hangar.ToJsonString();
        // A single listing l1 of 10 steel_plate at 50 each, sold by another player id; its buy
        // path answers an empty object.
        _routes["api/market/listings"] = new JsonArray(new JsonObject
        {
            ["id"] = "l1", ["itemId"] = "steel_plate", ["quantity"] = 10, ["pricePerUnit"] = 50, ["sellerId"] = "22222222-2222-2222-2222-222222222222",
        }).ToJsonString();
        _routes["api/market/listings/l1/buy"] = "{}";
        static MarketTab Market(HangarScreen s) => s.Tab<MarketTab>();
        static Tree Table(HangarScreen s) => Market(s).FindChildren("*", "Tree", true, false).OfType<Tree>().First();
        static SpinBox Quantity(HangarScreen s) => Market(s).FindChildren("*", "SpinBox", true, false).OfType<SpinBox>().First();
        // Only a visible OptionButton is taken, so a hidden one is never used.
        static OptionButton SellItem(HangarScreen s) => Market(s).FindChildren("*", "OptionButton", true, false).OfType<OptionButton>().First(o => o.IsVisibleInTree());
        static Button Buy(HangarScreen s) => Market(s).FindChildren("*", "Button", true, false).OfType<Button>().First(b => b.Text.Equals("Buy", StringComparison.OrdinalIgnoreCase));
        // Kept from the step that finds the popup to the last step, which checks that it closed
        // after the pick.
        PopupMenu? list = null;
        // With a font height of 16, the row click lands 24 pixels down: half a line into the first
        // row, below the title row.
        Assert.Equal(0, Play("Market",
            s => Market(s).FindChildren("*", "Button", true, false).OfType<Button>().FirstOrDefault(b => b.Text == "▤ LIST" && b.IsVisibleInTree()) is { } view && Click(view),
            // The table's first row lies under its title row, a line of its font each.
            s => Table(s).IsVisibleInTree() && Table(s).GetRoot()?.GetChildCount() == 1
                && Click(Table(s).GetGlobalRect().Position + new Vector2(20, 1.5f * Table(s).GetThemeFont("font").GetHeight(Table(s).GetThemeFontSize("font_size")))),
            s => Table(s).GetSelected() != null && Click(Quantity(s)),
            s => Quantity(s).GetLineEdit().HasFocus() && Press(Godot.Key.End) && Press(Godot.Key.Backspace) && Type("3") && Press(Godot.Key.Enter),
            s => Quantity(s).Value == 3 && !Buy(s).Disabled && Click(Buy(s)),
            s => _calls.Contains("POST api/market/listings/l1/buy") && SellItem(s).ItemCount == 2 && Click(SellItem(s)),
            s => (list = SellItem(s).FindChildren("*", "PopupMenu", true, false).OfType<PopupMenu>().FirstOrDefault(p => p.Visible)) != null
                && Click(new Vector2(list.Position.X + 10, list.Position.Y + list.Size.Y * 1.5f / list.ItemCount)),
            s => SellItem(s).Selected == 1 && !list!.Visible));
    }

    /// <summary>
    /// Shrinking the root to 800×600 makes NavMore visible. Its popup's first item is clicked, and
    /// the current tab must then equal that item's id.
    /// </summary>
    [Fact]
    public void InANarrowWindowAClickOnMoreAndThenOnASectionOpensIt()
    {
        Hangar();
        static MenuButton More(HangarScreen s) => (MenuButton)s.FindChild("NavMore", true, false)!;
        PopupMenu menu = null!;
        // The first step's assignment evaluates to 800×600, never default, so it passes on the
        // first frame.
        Assert.Equal(0, Play("Ships",
            s => (s.GetTree().Root.Size = new Vector2I(800, 600)) != default,
            s => More(s).IsVisibleInTree() && Click(More(s)),
            s => (menu = More(s).GetPopup()).Visible && Click(new Vector2(menu.Position.X + 10, menu.Position.Y + menu.Size.Y * 0.5f / menu.ItemCount)),
            s => !menu.Visible && s.Tabs.CurrentTab == menu.GetItemId(0)));
    }

    /// <summary>
    /// The card is looked up by name Offer_ plus the offer id. Its title label and an enabled
    /// ACCEPT button must appear.
    /// </summary>
    [Fact]
    public void OpsTabListsTheOffersTheApiGives()
    {
        Hangar();
        _routes["api/missions/offers"] = new JsonObject
        {
            ["offers"] = new JsonArray(new JsonObject
            {
                ["id"] = "o1", ["objective"] = "extract_raid", ["titleKey"] = "other", ["title"] = "Haul the cores",
                ["factionId"] = "corsairs", ["targetId"] = "nowhere", ["rewardCredits"] = 750, ["rewardReputation"] = 5,
            }),
        }.ToJsonString();
        // An empty mission list, so the offer is the only content.
        _routes["api/missions"] = "[]";
        var (tree, screen) = Open("Ops");
        var ops = screen.Tab<OpsTab>();
        Pump(tree, () => ops.FindChild("Offer_o1", true, false) != null);
        var card = (Control)ops.FindChild("Offer_o1", true, false)!;
        Assert.Contains(card.FindChildren("*", "Label", true, false).OfType<Label>(), l => l.Text == "Haul the cores");
        Assert.Contains(card.FindChildren("*", "Button", true, false).OfType<Button>(), b => b.Text == "ACCEPT" && !b.Disabled);
    }

    [Fact]
    public void PartyDeployPhaseFollowsThePartyState()
    {
        Hangar();
        // The leader is another player and the second member is Me. withShip gives Me the hangar
        // ship s1 instead of null, and ready sets the ready flag.
        JsonObject Party(bool withShip, bool ready) => new()
        {
            ["id"] = "p1", ["code"] = "ABCD", ["leaderId"] = "22222222-2222-2222-2222-222222222222", ["status"] = "Forming",
            ["members"] = new JsonArray(
                new JsonObject { ["playerId"] = "22222222-2222-2222-2222-222222222222", ["name"] = "Lead", ["isLeader"] = "true", ["shipId"] = "x" },
                new JsonObject { ["playerId"] = Me, ["name"] = "Ann", ["ready"] = ready ? "true" : "false", ["shipId"] = withShip ? "s1" : null }),
        };
        _routes["api/parties/current"] = Party(false, false).ToJsonString();
        var (tree, screen) = Open("Party");
        var party = screen.Tab<PartyTab>();
        // Each Pump passes only if the tab takes up the replaced JSON while frames run. No ship
        // gives Blocked, a ship gives Ready, and a ship plus ready gives Waiting.
        Pump(tree, () => party.Phase == PartyTab.DeployPhase.Blocked);

        _routes["api/parties/current"] = Party(true, false).ToJsonString();
        Pump(tree, () => party.Phase == PartyTab.DeployPhase.Ready);

        _routes["api/parties/current"] = Party(true, true).ToJsonString();
        Pump(tree, () => party.Phase == PartyTab.DeployPhase.Waiting);
    }

    /// <summary>
    /// After the live events for interact are erased, Init must bring H back, so the rebind came
    /// from saved settings. ResetBindings then restores E.
    /// </summary>
    [Fact]
    public void AReboundKeyIsSavedAndComesBackAtTheNextStart()
    {
        GameSettings.Init();
        GameSettings.Rebind("interact", new InputEventKey { PhysicalKeycode = Key.H });
        InputMap.ActionEraseEvents("interact");
        GameSettings.Init();
        Assert.Equal("H", GameSettings.EventText("interact"));
        GameSettings.ResetBindings();
        Assert.Equal("E", GameSettings.EventText("interact"));
    }

    /// <summary>
    /// Resetting keeps the joypad A button on brake.
    /// </summary>
    [Fact]
    public void ResettingTheBindingsKeepsTheGamepadControls()
    {
        GameSettings.Init();
        GameSettings.ResetBindings();
        Assert.Contains(InputMap.ActionGetEvents("brake"), e => e is InputEventJoypadButton { ButtonIndex: JoyButton.A });
    }

    /// <summary>
    /// The signals are emitted directly, so no frames are needed. Reloading must give 1 for Music,
    /// set to 0.3 just before, so the reset was stored and not only applied.
    /// </summary>
    [Fact]
    public void TheAudioTabsResetIsSavedForTheNextStart()
    {
        Brarato.Game.Audio.AudioBuses.SetVolume(Brarato.Game.Audio.AudioBuses.Music, 0.3f);
        var tree = new SceneTree();
        var panel = new SettingsPanel();
        tree.Root.AddChild(panel);
        panel.ShowPage("Audio");
        ((Button)panel.FindChild("ResetDefaults", true, false)!).EmitSignal(BaseButton.SignalName.Pressed);
        ((Button)panel.FindChild("ResetConfirm", true, false)!.FindChild("DialogPrimary", true, false)!).EmitSignal(BaseButton.SignalName.Pressed);
        Brarato.Game.Audio.AudioBuses.Load();
        Assert.Equal(1f, Brarato.Game.Audio.AudioBuses.GetVolume(Brarato.Game.Audio.AudioBuses.Music));
    }

    /// <summary>
    /// OrbitJitter finishes over frames. Up to 400 steps at 60 Hz (about 6.7 s) are run, and the
    /// largest radial step must stay under 1 m.
    /// </summary>
    [Fact]
    public void TheCameraOrbitingLowPastTheCradleKeepsItsDistance()
    {
        var tree = new SceneTree();
        var stage = new HangarStage { Name = "Stage" };
        tree.Root.AddChild(stage);
        stage.ShowShip(Brarato.Game.Common.GameData.Content.Blueprints["starter_gunship_bastion"].Blueprint.Clone());
        var run = stage.OrbitJitter("low_cradle", 1.2f, 0.05f, 2f);
        for (int i = 0; i < 400 && !run.IsCompleted; i++) tree.Iteration(1 / 60.0);
        Assert.True(run.Result.RadialStepMaxM < 1f, run.Result.ToString());
    }
}

/// <summary>Runs alone: these tests set the process-wide command line (Args) and ClientApp.Instance.</summary>
[CollectionDefinition("ProgramStart", DisableParallelization = true)]
public sealed class ProgramStartCollection : ICollectionFixture<InputActionsFixture>;

/// <summary>The input actions that Program.cs adds before the first frame.</summary>
public sealed class InputActionsFixture
{
    /// <summary>
    /// Registers the input actions once for the whole collection, before any of its tests runs.
    /// </summary>
    public InputActionsFixture() => Brarato.Game.Boot.InputActions.Add();
}

/// <summary>The client's default start against the game API stand-in: login screen, hangar, its tabs.</summary>
[Collection("ProgramStart")]
public class HangarProgramTests(GameApiFixture api) : IClassFixture<GameApiFixture>
{
    /// <summary>Runs the game's main scene as Program.cs does until <paramref name="until"/> holds (then exit 0) or 60 s pass (exit 9).</summary>
    static int RunClient(string[] args, Func<SceneTree, bool> until, string? userData = null)
    {
        // Passing the same userData to two runs lets a test check what the first run saved.
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", userData ?? Directory.CreateTempSubdirectory("hangar").FullName);
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());
        // Args holds the command line in a private static field. It is set by reflection here and
        // cleared in finally, so later tests start with none.
        var field = typeof(Brarato.Game.Common.Args).GetField("_args", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        field.SetValue(null, args);
        try
        {
            var tree = new SceneTree();
            // until is checked every frame, and Quit(0) makes Run return 0.
            tree.ProcessFrame += () => { if (until(tree)) tree.Quit(0); };
            tree.CreateTimer(60).Timeout += () => tree.Quit(9);
            return Task.Run(() => tree.Run(() => new Brarato.Game.Boot.Main { Name = "Main" },
                new DisplayBoot { Name = "DisplayBoot" }, new Brarato.Game.Audio.AudioDirector { Name = "AudioDirector" })).Result;
        }
        finally { field.SetValue(null, null); }
    }

    /// <summary>
    /// Null until ClientApp exists and a node named Hangar is under its UI root.
    /// </summary>
    static HangarScreen? Hangar() => ClientApp.Instance?.UiRoot?.GetNodeOrNull<HangarScreen>("Hangar");

    [Fact]
    public void TheClientReachesTheHangarAfterLogin()
    {
        GameSettings.ApiUrl = api.Url;
        // A random callsign from eight hex digits, e.g. pilot3f9a1c2b, so runs never collide on an
        // account name.
        var name = "pilot" + Guid.NewGuid().ToString("N")[..8];
        var exit = RunClient(["--api", api.Url, "--autologin", name + ":secret-pw-1"], _ => Hangar() is { Data.Loaded: true });
        Assert.Equal(0, exit);
        Assert.Equal(name, ClientApp.Instance.Api.PlayerName);
    }

    static LoginScreen? Login() => ClientApp.Instance?.UiRoot?.GetNodeOrNull<LoginScreen>("Login");

    [Fact]
    public void TabGoesFromCallsignToPassword()
    {
        // The counter lasts across frames. The test clicks Callsign, presses Tab to Password and
        // Shift+Tab back, and each step waits for the focus the one before should give.
        int step = 0;
        var exit = RunClient([], _ =>
        {
            if (Login()?.FindChildren("*", "LineEdit", true, false).OfType<LineEdit>().ToList() is not { Count: > 0 } fields) return false;
            LineEdit user = fields.First(f => f.PlaceholderText == "Callsign"), pass = fields.First(f => f.PlaceholderText == "Password");
            if (step == 0 && user.GetViewport().GuiGetFocusOwner() != null && HangarTests.Click(user)) step++;
            else if (step == 1 && user.HasFocus() && HangarTests.Press(Key.Tab)) step++;
            else if (step == 2 && pass.HasFocus() && HangarTests.Press(Key.Tab, shift: true)) step++;
            return step == 3 && user.HasFocus();
        });
        Assert.Equal(0, exit);
    }

    [Fact]
    public void HowToPlayOnTheLoginScreenStartsTheTutorial()
    {
        // The button is pressed once, by emitting its signal. The run ends when a TutorialOverlay
        // at index 0 sits under the login screen.
        bool pressed = false;
        var exit = RunClient([], _ =>
        {
            if (Login() is not { } login || login.FindChild("LoginFooter", true, false) is not { } footer) return false;
            // The label is matched through TutorialText.T("menu.howto"), not a literal.
            if (!pressed && footer.GetChildren().OfType<Button>().FirstOrDefault(b => b.Text == Brarato.Game.Client.Tutorial.TutorialText.T("menu.howto")) is { } howto)
            { pressed = true; howto.EmitSignal(BaseButton.SignalName.Pressed); }
            return login.GetNodeOrNull<Brarato.Game.Client.Tutorial.TutorialOverlay>("Tutorial") is { Index: 0 };
        });
        Assert.Equal(0, exit);
    }

    [Fact]
    public void LoginSettingsOpensTheSettingsMenu()
    {
        // IsInstanceValid keeps a freed menu from counting as open.
        var exit = RunClient(["--login-settings"], _ => GameMenu.Current is { Settings: not null } m
            && GodotObject.IsInstanceValid(m) && m.GetParent() == Login());
        Assert.Equal(0, exit);
    }

    [Fact]
    public void TheMasterVolumeDraggedInSettingsSetsTheMasterBusAndComesBackAtTheNextStart()
    {
        // Shared by both runs, so the second start reads what the first one saved.
        var userData = Directory.CreateTempSubdirectory("hangar").FullName;
        static HSlider? Master() => GameMenu.Current?.Settings?.FindChild("SlMaster", true, false) as HSlider;
        int step = 0;
        Assert.Equal(0, RunClient([], _ =>
        {
            if (step == 0 && Login()?.FindChild("LoginSettings", true, false) is Button settings && HangarTests.Click(settings)) step++;
            else if (step == 1 && GameMenu.Current?.Settings?.FindChild("TabAudio", true, false) is Button audio && HangarTests.Click(audio)) step++;
            else if (step == 2 && Master() is { } m && m.IsVisibleInTree()
                && VoxelClientTests.Mouse(m, true) && VoxelClientTests.Mouse(m, null, 0.25f) && VoxelClientTests.Mouse(m, false, 0.25f)) step++;
            return step == 3;
        }, userData));
        // LinearToDb(0.25) is about -12 dB.
        Assert.Equal(Mathf.LinearToDb(0.25f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")));
        // The next start begins from the default, as a new process does.
        GameSettings.MasterVolume = 0.8f;
        // With the bus back at 0 dB, the later check proves the second start applied the saved
        // 0.25.
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Master"), 0);
        Assert.Equal(0, RunClient([], _ => Login() != null, userData));
        Assert.Equal(0.25f, GameSettings.MasterVolume);
        Assert.Equal(Mathf.LinearToDb(0.25f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Master")));
    }

    [Fact]
    public void EachHangarTabIsCreatedWithoutError()
    {
        // Console.Error is captured and restored in finally. No error output naming the client
        // namespace may appear while the tabs open.
        GameSettings.ApiUrl = api.Url;
        var errors = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(errors);
        var tabs = new[] { "Ships", "Builder", "Inventory", "Crafting", "Traders", "Market", "Party", "War", "Ops", "Administration", "Settings" };
        var opened = new List<string>();
        int frame = 0;
        try
        {
            RunClient(["--api", api.Url, "--autologin", "admin:secret-pw-1"], _ =>
            {
                // Acts only once the admin hangar has loaded with its Administration tab, and then
                // only on every fifth such frame, giving each opened tab time to build.
                if (Hangar() is not { Data.Loaded: true } h || h.FindChild("Administration", true, false) == null || ++frame % 5 != 0) return false;
                // The shown control's Name is recorded, and it can differ from the key: Builder
                // shows Shipbuilder.
                if (opened.Count < tabs.Length && h.ShowTabByName(tabs[opened.Count])) opened.Add(h.Tabs.GetCurrentTabControl().Name);
                // Stops after all eleven, or once frame passes 55 (about eleven tries), so a
                // missing tab ends the run. The list comparison then shows which tab failed.
                return opened.Count == tabs.Length || frame > 5 * tabs.Length;
            });
        }
        finally { Console.SetError(stderr); }
        Assert.Equal(["Ships", "Shipbuilder", "Inventory", "Crafting", "Traders", "Market", "Party & Deploy", "Galactic War", "Ops", "Administration", "Settings"], opened);
        Assert.DoesNotContain("Brarato.Game.Client", errors.ToString());
    }
}
