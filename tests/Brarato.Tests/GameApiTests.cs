/*
 * Runs the game API in process and drives it over HTTP with ApiClient, as the game client does.
 * The fixture sets the ticket and server-key environment variables, loads content, builds the host
 * on an OS-chosen port, and shares it across the class. Every test registers pilots with fresh
 * random names, because accounts persist across the tests that share one host. The later tests
 * build a Godot scene tree with ClientApp and pump it with Until. Until advances the tree one
 * frame at a time and drains Frames, a SynchronizationContext that runs the tabs' await
 * continuations on the test thread.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Game.Client;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Server;
using Brarato.GameApi;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Brarato.Tests;

/// <summary>The game API stand-in on a free loopback port, shared by the tests of this class.</summary>
public sealed class GameApiFixture : IAsyncLifetime
{
    /// <summary>
    /// This value is written to BRARATO_RAID_TICKET_SECRET before the host is built. The raid test
    /// validates join tokens with the UTF-8 bytes of this same constant, so the two must stay
    /// equal.
    /// </summary>
    public const string TicketSecret = "test-raid-ticket-secret-0123456789";
    /// <summary>
    /// Only an InternalApi that carries this key gets a true heartbeat back; the raid test checks
    /// that a different key is refused.
    /// </summary>
    public const string ServerKey = "test-server-key";
    public WebApplication App = null!;
    public GameContent Content = null!;
    /// <summary>
    /// Stays empty until InitializeAsync fills it with the first address the host reports after it
    /// starts.
    /// </summary>
    public string Url = "";

    /// <summary>
    /// xUnit calls this once before the first test of the class. The environment variables are set
    /// before Build, so they are already in place when the host is configured.
    /// </summary>
    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("BRARATO_RAID_TICKET_SECRET", TicketSecret);
        Environment.SetEnvironmentVariable("BRARATO_SERVER_KEY", ServerKey);
        Content = GameContent.Load(GameApiHost.ContentDir());
        // Binding to port 0 lets the OS pick a free port, so concurrent test runs do not collide.
        App = GameApiHost.Build(["--urls", "http://127.0.0.1:0"], Content);
        await App.StartAsync();
        Url = App.Urls.First();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

public partial class GameApiTests(GameApiFixture api) : IClassFixture<GameApiFixture>, IDisposable
{
    /// <summary>
    /// Appends the first eight hex digits of a new Guid, so prefix "ace" gives "ace" followed by
    /// eight random hex digits.
    /// </summary>
    static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    async Task<ApiClient> NewPilot(string prefix)
    {
        var p = new ApiClient(api.Url);
        // Registration must succeed, because every later call relies on the tokens this ApiClient
        // then holds.
        Assert.True((await p.Register(Name(prefix), "secret-pw")).Ok);
        return p;
    }

    /// <summary>Builds a ship from the starter blueprint with the parts a new pilot is given.</summary>
    static async Task<string> BuildStarter(ApiClient p)
    {
        // isValid is read with Str and compared as the text "true". The first valid blueprint in
        // the hangar is used.
        var bp = (await p.Get("api/hangar")).Data.Arr("blueprints").First(b => b.Str("isValid") == "true");
        var r = await p.Post("api/ships", new JsonObject { ["blueprintId"] = bp.Str("id"), ["name"] = "Test" });
        // A 201 status means the ship was created. The returned id is a string that the raid test
        // later parses as a Guid.
        Assert.Equal(201, r.Status);
        return r.Data.Str("id")!;
    }

    [Fact]
    public async Task RegisterLoginAndRefreshIssueTokensWhoseSubjectIsThePlayer()
    {
        var name = Name("ace");
        var p = new ApiClient(api.Url);
        Assert.True((await p.Register(name, "secret-pw")).Ok);
        var id = p.PlayerId;
        // The same callsign in upper case is refused, so callsigns are compared without regard to
        // case. The password plays no part in this refusal.
        var taken = await new ApiClient(api.Url).Register(name.ToUpperInvariant(), "x");
        Assert.Equal("That callsign is already taken.", taken.Error);

        Assert.True((await p.Login(name, "secret-pw")).Ok);
        // A fresh login must issue an access token whose subject is the id given at registration.
        Assert.Equal(id, ApiClient.JwtSubject(p.AccessToken!));
        Assert.Equal(name, (await p.Get("api/hangar")).Data.Obj("player").Str("name"));

        var oldRefresh = p.RefreshToken;
        // The refresh call is sent without an auth header. It must return a new refresh token, and
        // a second use of the old token must get 401, so each refresh token works only once.
        var r = await p.Send(HttpMethod.Post, "api/auth/refresh", new JsonObject { ["refreshToken"] = oldRefresh }, auth: false);
        Assert.True(r.Ok);
        Assert.NotEqual(oldRefresh, r.Data.Str("refreshToken"));
        Assert.Equal(401, (await p.Send(HttpMethod.Post, "api/auth/refresh", new JsonObject { ["refreshToken"] = oldRefresh }, auth: false)).Status);

        using var forged = new HttpClient();
        // The last two characters of the token are swapped for "AA" or "BB", whichever differs
        // from its current ending. This changes the signature segment, so the request must get
        // 401.
        forged.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", p.AccessToken![..^2] + (p.AccessToken.EndsWith("AA") ? "BB" : "AA"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await forged.GetAsync(api.Url + "/api/hangar")).StatusCode);
    }

    [Fact]
    public async Task WrongPasswordGivesTheClientsTextAndRepeatedFailuresLockTheAccount()
    {
        var name = Name("lock");
        await new ApiClient(api.Url).Register(name, "secret-pw");
        var p = new ApiClient(api.Url);

        var r = await p.Login(name, "wrong");
        // A wrong password gives both a code and the text the client shows, and the client must
        // not count itself as logged in.
        Assert.Equal(("invalid_credentials", "Wrong callsign or password."), (r.Code, r.Error));
        Assert.False(p.LoggedIn);

        // With the first attempt, this makes five failures. The fifth failure already returns the
        // lock text, and after it even the right password gets account_locked.
        for (var i = 0; i < 4; i++) r = await p.Login(name, "wrong");
        Assert.Equal("Account temporarily locked after failed logins.", r.Error);
        Assert.Equal("account_locked", (await p.Login(name, "secret-pw")).Code);
    }

    [Fact]
    public async Task TraderRefusesAnUnaffordablePurchaseAndSellsWhatCreditsCover()
    {
        var p = await NewPilot("buyer");
        var trader = (await p.Get("api/traders")).Data.Arr()[0];
        // Only an offer whose locked field reads "false" can be bought.
        var offer = trader.Arr("offers").First(o => o.Str("locked") == "false")!;
        var item = offer.Str("itemId")!;
        var price = (long)offer.Num("buyPrice");
        var credits = (long)(await p.Get("api/hangar")).Data.Num("credits");

        // credits / price + 1 is the smallest quantity that costs more than the pilot holds. For
        // example, with 1000 credits and a price of 300 this gives 3 + 1 = 4, which costs 1200.
        // The refusal must leave the credits unchanged.
        var r = await p.Post($"api/traders/{trader.Str("id")}/buy", new JsonObject { ["itemId"] = item, ["quantity"] = credits / price + 1 });
        Assert.Equal((409, "Not enough credits."), (r.Status, r.Error));
        Assert.Equal(credits, (long)(await p.Get("api/hangar")).Data.Num("credits"));

        // Buying one unit must take off exactly buyPrice and put the item in the inventory.
        Assert.True((await p.Post($"api/traders/{trader.Str("id")}/buy", new JsonObject { ["itemId"] = item, ["quantity"] = 1 })).Ok);
        var hangar = (await p.Get("api/hangar")).Data;
        Assert.Equal(credits - price, (long)hangar.Num("credits"));
        Assert.Contains(hangar.Arr("inventory"), i => i.Str("itemId") == item);
    }

    [Fact]
    public async Task BlueprintSaveIsValidatedAndAnInvalidDesignCannotBeBuilt()
    {
        var p = await NewPilot("designer");
        // A JsonNode can have only one parent, so the blueprint is deep-cloned before it is edited
        // and put into the new request object.
        var starter = (await p.Get("api/hangar")).Data.Arr("blueprints")[0].Obj("blueprint")!.DeepClone().AsObject();
        var modules = starter["modules"]!.AsArray();
        // Only the first cockpit module is removed. The save still returns 201, but the blueprint
        // is marked not valid and carries at least one Error issue.
        modules.Remove(modules.First(m => m.Str("moduleId") == "cockpit"));

        var saved = await p.Post("api/blueprints", new JsonObject { ["name"] = "No cockpit", ["blueprint"] = starter });
        Assert.Equal(201, saved.Status);
        Assert.Equal("false", saved.Data.Str("isValid"));
        Assert.Contains(saved.Data.Arr("issues"), i => i.Str("severity") == "Error");

        // Building from a blueprint that is not valid gives code blueprint_invalid with status
        // 422. The message starts with a header line followed by a bullet list.
        var built = await p.Post("api/ships", new JsonObject { ["blueprintId"] = saved.Data.Str("id"), ["name"] = "Brick" });
        Assert.Equal(("blueprint_invalid", 422), (built.Code, built.Status));
        Assert.StartsWith("Blueprint is not valid:\n• ", built.Error);

        await BuildStarter(p);
        var hangar = (await p.Get("api/hangar")).Data;
        Assert.Single(hangar.Arr("ships"));
        // After the starter is built, the inventory lists exactly these two item ids, in this
        // order.
        Assert.Equal(["ammo_autocannon", "jump_fuel_cell"], hangar.Arr("inventory").Select(i => i.Str("itemId")));
    }

    [Fact]
    public async Task QueuedPartyIsAssignedToThePollingRaidServerAndItsResultBringsTheShipsHome()
    {
        // Two separate pilots each build a starter ship, because every member of the party must
        // assign a ship.
        var lead = await NewPilot("lead");
        var wing = await NewPilot("wing");
        var leadShip = await BuildStarter(lead);
        var wingShip = await BuildStarter(wing);

        var party = (await lead.Post("api/parties")).Data;
        Assert.True((await wing.Post("api/parties/join", new JsonObject { ["code"] = party.Str("code") })).Ok);
        var pid = party.Str("id");
        // The raid type is the first key in the content's raid list, so the test does not depend
        // on any particular raid id.
        Assert.True((await lead.Put($"api/parties/{pid}/settings",
            new JsonObject { ["raidType"] = api.Content.Raids.Keys.First(), ["queue"] = "Duo", ["region"] = "eu" })).Ok);
        // Each member assigns a ship and marks ready before the party is queued.
        foreach (var (p, ship) in new[] { (lead, leadShip), (wing, wingShip) })
        {
            Assert.True((await p.Post($"api/parties/{pid}/assignment", new JsonObject { ["shipId"] = ship })).Ok);
            Assert.True((await p.Post($"api/parties/{pid}/ready", new JsonObject { ["ready"] = true })).Ok);
        }
        // SendEx returns the response together with its ETag. Sending the same ETag back must give
        // 304 while the party has not changed.
        var (current, etag) = await LobbyModel.SendEx(lead, HttpMethod.Get, "api/parties/current", null);
        Assert.Equal(2, current.Data.Arr("members").Count);
        Assert.Equal(304, (await LobbyModel.SendEx(lead, HttpMethod.Get, "api/parties/current", null, etag)).Result.Status);

        var ticket = await LobbyModel.Send(lead, HttpMethod.Post, $"api/parties/{pid}/queue", new JsonObject { ["protocolVersion"] = 19 });
        Assert.Equal("Searching", ticket.Data.Str("state"));

        // A heartbeat sent with the wrong key must be refused. The good heartbeat registers server
        // "raid-test", and Assignment then hands that server the manifest for the queued party.
        Assert.False(await new InternalApi(api.Url, "wrong-key", "raid-test", "any").Heartbeat(new ServerHeartbeat("raid-test", "127.0.0.1", 7901, 1, 0)));
        var server = new InternalApi(api.Url, GameApiFixture.ServerKey, "raid-test", "any");
        Assert.True(await server.Heartbeat(new ServerHeartbeat("raid-test", "127.0.0.1", 7901, 1, 0)));
        var manifest = await server.Assignment("raid-test");
        Assert.NotNull(manifest);
        Assert.Equal(2, manifest.Players.Count);
        // The manifest lists the ships in the order the members joined, lead first.
        Assert.Equal([Guid.Parse(leadShip), Guid.Parse(wingShip)], manifest.Ships.Select(x => x.ShipId));

        // The wing reads the ticket that the lead queued. It must show Assigned with the host and
        // port from the heartbeat, and the port comes back as a JSON number.
        var assigned = (await wing.Get($"api/matchmaking/tickets/{ticket.Data.Str("ticketId")}")).Data;
        Assert.Equal(("Assigned", "127.0.0.1", 7901.0), (assigned.Str("state"), assigned.Str("serverHost"), assigned.Num("serverPort")));
        // The token is validated with the fixture's ticket secret, the current time, the
        // manifest's raid id and a fresh nonce cache. Its claims must name the wing, so each
        // member gets a token of their own.
        Assert.Equal(JoinTokenError.None, JoinToken.Validate(assigned.Str("joinToken"), Encoding.UTF8.GetBytes(GameApiFixture.TicketSecret),
            DateTimeOffset.UtcNow, manifest.RaidId, new NonceCache(), out var claims));
        Assert.Equal(wing.PlayerId, claims!.PlayerId.ToString());
        Assert.Equal(manifest.RaidId.ToString(), (await lead.Get("api/raids/current")).Data.Str("raidId"));

        // The result reports the lead's ship as extracted with three steel plates and the wing's
        // ship as destroyed. It also reports the lead as extracted and the wing as killed with no
        // ship.
        Assert.True(await server.Result(new RaidResult(manifest.RaidId, Guid.NewGuid(),
            [
                new ShipRaidResult(Guid.Parse(leadShip), ShipOutcome.Extracted, new(), [new ItemStack("steel_plate", 3)], []),
                new ShipRaidResult(Guid.Parse(wingShip), ShipOutcome.Destroyed, new(), [], []),
            ],
            [new PlayerRaidResult(Guid.Parse(lead.PlayerId!), PlayerOutcome.Extracted, Guid.Parse(leadShip)), new PlayerRaidResult(Guid.Parse(wing.PlayerId!), PlayerOutcome.Killed, null)],
            [], new RaidStats(300, 2, 0, 1, 90))));

        // After the result, the extracted ship is back in the Hangar state and the destroyed one
        // is gone from the wing's hangar.
        Assert.Equal("Hangar", (await lead.Get("api/hangar")).Data.Arr("ships")[0].Str("status"));
        Assert.Empty((await wing.Get("api/hangar")).Data.Arr("ships"));
        var report = (await lead.Get($"api/raids/{manifest.RaidId}/report")).Data;
        Assert.Equal("Finished", report.Str("status"));
        // The report credits the lead with the three plates and records the wing as Killed with
        // one ship lost.
        Assert.Equal(3, report.Obj("players").Obj(lead.PlayerId!).Obj("itemsGained").Num("steel_plate"));
        Assert.Equal(("Killed", 1), (report.Obj("report").Obj("players").Obj(wing.PlayerId!).Str("outcome"),
            report.Obj("report").Obj("players").Obj(wing.PlayerId!).Arr("shipsLost").Count));
        // Once the raid is finished, the party goes back to Forming.
        Assert.Equal("Forming", (await lead.Get("api/parties/current")).Data.Str("status"));
    }

    // The jobs below run through the hangar tab the player uses for each, built under the stand-in tree against this API.

    /// <summary>Brings the tabs' awaits back to the frame loop, as the engine's main thread does.</summary>
    sealed class Frames : SynchronizationContext
    {
        /// <summary>
        /// Concurrent, because Post can be called from thread-pool threads when HTTP work
        /// completes.
        /// </summary>
        readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback, object?)> _posts = new();
        public override void Post(SendOrPostCallback d, object? state) => _posts.Enqueue((d, state));
        /// <summary>
        /// Runs only as many entries as were queued at the start of the call. Continuations posted
        /// while draining wait for the next Drain instead of looping within this one.
        /// </summary>
        public void Drain() { for (var n = _posts.Count; n-- > 0 && _posts.TryDequeue(out var p);) p.Item1(p.Item2); }
    }

    readonly Frames _frames = new();
    /// <summary>
    /// Stays null until the first Open builds the tree. Dispose uses this to skip tests that never
    /// opened a screen.
    /// </summary>
    Godot.SceneTree? _tree;
    ClientApp _app = null!;

    /// <summary>
    /// xUnit creates a new instance for each test, so this runs per test. It finishes that test's
    /// tree and clears the context, so later code on the thread does not post into a queue nothing
    /// drains.
    /// </summary>
    public void Dispose()
    {
        if (_tree == null) return;
        _tree.Finish();
        SynchronizationContext.SetSynchronizationContext(null);
    }

    /// <summary>
    /// Each pass checks done, fails once the deadline has passed, advances the tree by one 60 Hz
    /// frame, drains the posted continuations, and sleeps briefly. The tree must already exist, so
    /// Open has to be called first.
    /// </summary>
    void Until(Func<bool> done, Func<string>? why = null, double seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            // The why text becomes the failure message, such as which button was absent.
            Assert.True(DateTime.UtcNow < end, why?.Invoke() ?? "timed out");
            _tree!.Iteration(1 / 60.0);
            _frames.Drain();
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Pumps frames until the task completes. GetResult then rethrows the task's own exception
    /// rather than an AggregateException.
    /// </summary>
    void Wait(Task t) { Until(() => t.IsCompleted); t.GetAwaiter().GetResult(); }
    /// <summary>
    /// Result does not block here, because Wait has already seen the task complete.
    /// </summary>
    T Wait<T>(Task<T> t) { Wait((Task)t); return t.Result; }

    /// <summary>Signs in (a new pilot made ready by <paramref name="setup"/>, or <paramref name="login"/>) and opens the hangar on <paramref name="tab"/>.</summary>
    HangarScreen Open(string tab, Func<ApiClient, Task>? setup = null, string? login = null)
    {
        // Runs only on the first Open in a test. Later calls reuse the tree and ClientApp and only
        // switch pilots.
        if (_tree == null)
        {
            // Points the XDG user-data location at a new temp folder, so the client's files from
            // this test stay out of the user's own folder.
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("tabs").FullName);
            System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", GameApiHost.ContentDir());
            // Set before any node exists, so every await started by the client posts its
            // continuation to _frames.
            SynchronizationContext.SetSynchronizationContext(_frames);
            _tree = new Godot.SceneTree();
            _tree.Root.AddChild(_app = new ClientApp { Name = "ClientApp" });
        }
        // Resetting the API on each call lets a second Open sign in a different pilot on the same
        // app.
        _app.ResetApi(api.Url);
        Assert.True(Wait(login == null ? _app.Api.Register(Name("pilot"), "secret-pw") : _app.Api.Login(login, "secret-pw")).Ok);
        if (setup != null) Wait(setup(_app.Api));
        var screen = new HangarScreen { Name = "Hangar", InitialTab = tab };
        _app.SetScreen(screen);
        // The hangar screen loads its data asynchronously, so the tabs are read only after Loaded
        // is set.
        Until(() => screen.Data.Loaded);
        return screen;
    }

    /// <summary>
    /// Searches the whole subtree. owned = false also finds nodes added at run time without an
    /// owner.
    /// </summary>
    static T? Find<T>(Godot.Node n, Func<T, bool> match) where T : Godot.Node =>
        n.FindChildren("*", "", true, false).OfType<T>().FirstOrDefault(match);

    /// <summary>Waits until the button named or labelled <paramref name="key"/> shows under <paramref name="n"/>, enabled or not.</summary>
    Godot.Button Button(Godot.Node n, string key, bool enabled = true)
    {
        Godot.Button? b = null;
        // Matches a visible button by node name or text and waits until Disabled is the opposite
        // of enabled. With enabled = false it waits for a disabled button. On timeout the message
        // shows the tooltip, or "absent".
        Until(() => (b = Find<Godot.Button>(n, x => (x.Name.ToString() == key || x.Text == key) && x.IsVisibleInTree())) is { } x && x.Disabled != enabled,
            () => $"{key}: {(b == null ? "absent" : b.TooltipText)}");
        return b!;
    }

    void Press(Godot.Node n, string key) => Button(n, key).EmitSignal(Godot.BaseButton.SignalName.Pressed);

    /// <summary>Clicks the tile of <paramref name="item"/> at <paramref name="loc"/> as the player does; returns its count.</summary>
    int Click(InventoryTab inv, string item, string loc)
    {
        ItemTile? t = null;
        Until(() => (t = Find<ItemTile>(inv, x => x.ItemId == item && x.DragFrom == loc)) != null);
        // Sends a synthetic left-button press straight to the tile, as a click would. The count is
        // read from the tile after the click.
        t!._GuiInput(new Godot.InputEventMouseButton { ButtonIndex = Godot.MouseButton.Left, Pressed = true });
        return t.Count;
    }

    [Fact]
    public void AmmoIsLoadedIntoTheMagazinesAndUnloadedOnTheInventoryTabButNeverIntoAFightersMissingHold()
    {
        var ship = "";
        var screen = Open("Inventory", async p => ship = await BuildStarter(p));
        var inv = screen.Tab<InventoryTab>();
        var rounds = Click(inv, "ammo_autocannon", "stash");
        var load = Button(inv, "LoadWeapons");
        // The starter ship has no cargo bay, so ToCargo must show up disabled with this tooltip.
        Assert.Equal("This ship has no cargo bay", Button(inv, "ToCargo", false).TooltipText);
        load.EmitSignal(Godot.BaseButton.SignalName.Pressed);
        // Loading the weapons must take every autocannon round out of the stash.
        Until(() => screen.Data.Count("ammo_autocannon") == 0);

        inv.ShowView(InventoryTab.View.Cargo);
        // In the cargo view, the ship's loadout tile must hold as many rounds as the stash had
        // before loading.
        Assert.Equal(rounds, Click(inv, "ammo_autocannon", $"ship:{ship}:loadout"));
        // Setting the split quantity to 100 makes ToStash move back only 100 rounds.
        Find<Godot.SpinBox>(inv, x => x.Name.ToString() == "SplitQty")!.Value = 100;
        Press(inv, "ToStash");
        Until(() => screen.Data.Count("ammo_autocannon") == 100);
    }

    [Fact]
    public void CraftingTabTakesTheInputsAndCollectsTheOutputOnceTheJobIsDone()
    {
        var recipe = api.Content.Recipes["steel_plate"];
        var input = recipe.Inputs[0];
        // The setup buys exactly the recipe's first input count, so the stash reaches zero when
        // the craft takes it.
        var screen = Open("Crafting", p => p.Post("api/traders/miners_guild/buy", new JsonObject { ["itemId"] = input.ItemId, ["quantity"] = input.Count }));
        var tab = screen.Tab<CraftingTab>();
        tab.ShowRecipe(recipe.Id);
        Press(tab.FindChild("RecipeDetail", true, false), "CRAFT");
        Until(() => screen.Data.Count(input.ItemId) == 0);
        // CollectAll stays disabled until a job finishes. Press waits for an enabled button, so
        // the next line also waits for the job to complete.
        Assert.Equal("No finished jobs", Button(tab, "CollectAll", false).TooltipText);

        Press(tab, "CollectAll");
        Until(() => screen.Data.Count(recipe.OutputItemId) == recipe.OutputCount);
    }

    [Fact]
    public void ResearchStartedOnTheCraftingTabPaysItsCostAndOffersNoSecondStartWhileItRuns()
    {
        // The chosen node has no prerequisites, so it can be started straight away. The setup buys
        // each of its item costs.
        var node = api.Content.Research.Nodes.First(n => n.Prerequisites.Count == 0);
        var screen = Open("Crafting", async p =>
        {
            foreach (var i in node.Cost.Items)
                await p.Post("api/traders/miners_guild/buy", new JsonObject { ["itemId"] = i.ItemId, ["quantity"] = i.Count });
        });
        var tab = screen.Tab<CraftingTab>();
        Press(tab, "ModeResearch");
        Press(tab, "ResearchStart");
        // Credits are read before the confirm dialog's primary button is pressed, so the drop can
        // be compared with the node's credit cost.
        var credits = screen.Data.Credits;
        Press(tab, "DialogPrimary");
        Until(() => Find<Godot.Label>(tab, l => l.Text.EndsWith("· RESEARCHING")) != null);
        Assert.Equal(credits - node.Cost.Credits, screen.Data.Credits);
        // While the research runs, the start button is gone from the tab.
        Assert.Null(Find<Godot.Button>(tab, b => b.Name.ToString() == "ResearchStart"));
    }

    [Fact]
    public void AMarketListingMadeOnTheMarketTabIsBoughtThereByAnotherPilotWhoPaysTheSeller()
    {
        var screen = Open("Market");
        var seller = _app.Api;
        // The count before listing, which is taken from the seller's own stock.
        var had = screen.Data.Count("jump_fuel_cell");
        var market = screen.Tab<MarketTab>();
        market.Prefill("jump_fuel_cell", 1);
        Press(market, "LIST");
        Until(() => screen.Data.Count("jump_fuel_cell") == had - 1);

        // A second Open registers a new pilot on the same tree; this pilot is the buyer.
        screen = Open("Market");
        market = screen.Tab<MarketTab>();
        // The first Tree under the market tab holds the listings. It must show the single listing
        // before row 0 is selected.
        var list = Find<Godot.Tree>(market, _ => true)!;
        Until(() => list.GetRoot().GetChildCount() == 1);
        list.GetRoot().GetChild(0).Select(0);
        Press(market, "BUY");
        Until(() => screen.Data.Count("jump_fuel_cell") == had + 1 && list.GetRoot().GetChildCount() == 0);
        // The seller's credits must equal the starting credits plus the item value, with a floor
        // of one. For example, a value of 0 still pays 1.
        Assert.Equal(Economy.StartCredits + Math.Max(1, HangarData.ItemValue("jump_fuel_cell")), (long)Wait(seller.Get("api/hangar")).Data.Num("credits"));
    }

    [Fact]
    public void AnOfferAcceptedOnTheOpsTabIsListedOnceAndTheWarTabCountsTheContentsSectors()
    {
        var screen = Open("Ops");
        var ops = screen.Tab<OpsTab>();
        Godot.Node? offer = null;
        // The offer's node name is kept, so the same offer can be found again after the tab
        // rebuilds.
        Until(() => (offer = ops.FindChild("Offer_*", true, false)) != null);
        var name = offer!.Name.ToString();
        Press(offer, "ACCEPT");
        Until(() => ops.FindChild("Task", true, false) != null);
        // The accepted offer's ACCEPT button must be disabled with this tooltip, and exactly one
        // Task must be listed.
        Assert.Equal("Already accepted", Button(ops.FindChild(name, true, false), "ACCEPT", false).TooltipText);
        Assert.Single(ops.FindChildren("Task", "", true, false));

        screen.ShowTabByName("War");
        // The War tab's header must count the content's sectors.
        Until(() => Find<Godot.Label>(screen.Tab<WarTab>(), l => l.Text.StartsWith($"◆ {api.Content.Sectors.Count} SYSTEMS IN PLAY")) != null);
    }

    [Fact]
    public void ATemplatePublishedFromTheBuilderIsImportedFromTheGalleryAndOnlyItsAuthorUnpublishesIt()
    {
        // The first pilot opens a valid blueprint in the builder and publishes it from the gallery
        // under a unique name.
        var screen = Open("Builder");
        var author = _app.Api.PlayerName!;
        screen.Tab<BuilderTab>().Open(screen.Data.Blueprints.First(b => b.Str("isValid") == "true")!);
        TemplateGallery.Open(screen);
        Press(_tree!.Root, "PUBLISH CURRENT DESIGN");
        var name = Name("Shared ");
        Find<Godot.LineEdit>(_tree.Root, x => x.Name.ToString() == "PublishName")!.Text = name;
        Press(_tree.Root, "PublishConfirm");
        // Opens the gallery, waits until the published row appears, and selects it.
        TemplateGallery Gallery(HangarScreen s)
        {
            var g = TemplateGallery.Open(s);
            Until(() => g.Rows.Any(r => r.Str("name") == name));
            Wait(g.SelectId(g.Rows.First(r => r.Str("name") == name).Str("id")!));
            return g;
        }
        // Publishing is finished once the publish dialog has closed.
        Until(() => Find<TemplatePublishDialog>(_tree.Root, _ => true) == null);

        screen = Open("Builder");
        var had = screen.Data.Blueprints.Count;
        var gallery = Gallery(screen);
        // A pilot who is not the author sees no visible UNPUBLISH button.
        Assert.False(Find<Godot.Button>(gallery, b => b.Text == "UNPUBLISH")!.Visible);
        Press(gallery, "IMPORT");
        Until(() => screen.Data.Blueprints.Count == had + 1);
        // After the import, the gallery row must show one import.
        Assert.NotNull(Find<Godot.Label>(Gallery(screen), l => l.Text.Contains("· 1 imports")));

        // Logs back in as the author with the same password used at registration, since Open
        // registered every pilot with it.
        screen = Open("Builder", login: author);
        gallery = Gallery(screen);
        // Unpublishing asks for confirmation through the dialog's primary button. After that, the
        // row must leave the gallery.
        Press(gallery, "UNPUBLISH");
        Press(gallery, "DialogPrimary");
        Until(() => gallery.Rows.All(r => r.Str("name") != name));
    }
}
