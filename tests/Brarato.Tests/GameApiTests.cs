using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.Hangar.Lobby;
using Brarato.Game.Server;
using Brarato.GameApi;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Brarato.Tests;

/// <summary>The game API stand-in on a free loopback port, shared by the tests of this class.</summary>
public sealed class GameApiFixture : IAsyncLifetime
{
    public const string TicketSecret = "test-raid-ticket-secret-0123456789";
    public const string ServerKey = "test-server-key";
    public WebApplication App = null!;
    public GameContent Content = null!;
    public string Url = "";

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("BRARATO_RAID_TICKET_SECRET", TicketSecret);
        Environment.SetEnvironmentVariable("BRARATO_SERVER_KEY", ServerKey);
        Content = GameContent.Load(GameApiHost.ContentDir());
        App = GameApiHost.Build(["--urls", "http://127.0.0.1:0"], Content);
        await App.StartAsync();
        Url = App.Urls.First();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();
}

public class GameApiTests(GameApiFixture api) : IClassFixture<GameApiFixture>
{
    static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    async Task<ApiClient> NewPilot(string prefix)
    {
        var p = new ApiClient(api.Url);
        Assert.True((await p.Register(Name(prefix), "secret-pw")).Ok);
        return p;
    }

    /// <summary>Builds a ship from the starter blueprint with the parts a new pilot is given.</summary>
    static async Task<string> BuildStarter(ApiClient p)
    {
        var bp = (await p.Get("api/hangar")).Data.Arr("blueprints").First(b => b.Str("isValid") == "true");
        var r = await p.Post("api/ships", new JsonObject { ["blueprintId"] = bp.Str("id"), ["name"] = "Test" });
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
        var taken = await new ApiClient(api.Url).Register(name.ToUpperInvariant(), "x");
        Assert.Equal("That callsign is already taken.", taken.Error);

        Assert.True((await p.Login(name, "secret-pw")).Ok);
        Assert.Equal(id, ApiClient.JwtSubject(p.AccessToken!));
        Assert.Equal(name, (await p.Get("api/hangar")).Data.Obj("player").Str("name"));

        var oldRefresh = p.RefreshToken;
        var r = await p.Send(HttpMethod.Post, "api/auth/refresh", new JsonObject { ["refreshToken"] = oldRefresh }, auth: false);
        Assert.True(r.Ok);
        Assert.NotEqual(oldRefresh, r.Data.Str("refreshToken"));
        Assert.Equal(401, (await p.Send(HttpMethod.Post, "api/auth/refresh", new JsonObject { ["refreshToken"] = oldRefresh }, auth: false)).Status);

        using var forged = new HttpClient();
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
        Assert.Equal(("invalid_credentials", "Wrong callsign or password."), (r.Code, r.Error));
        Assert.False(p.LoggedIn);

        for (var i = 0; i < 4; i++) r = await p.Login(name, "wrong");
        Assert.Equal("Account temporarily locked after failed logins.", r.Error);
        Assert.Equal("account_locked", (await p.Login(name, "secret-pw")).Code);
    }

    [Fact]
    public async Task TraderRefusesAnUnaffordablePurchaseAndSellsWhatCreditsCover()
    {
        var p = await NewPilot("buyer");
        var trader = (await p.Get("api/traders")).Data.Arr()[0];
        var offer = trader.Arr("offers").First(o => o.Str("locked") == "false")!;
        var item = offer.Str("itemId")!;
        var price = (long)offer.Num("buyPrice");
        var credits = (long)(await p.Get("api/hangar")).Data.Num("credits");

        var r = await p.Post($"api/traders/{trader.Str("id")}/buy", new JsonObject { ["itemId"] = item, ["quantity"] = credits / price + 1 });
        Assert.Equal((409, "Not enough credits."), (r.Status, r.Error));
        Assert.Equal(credits, (long)(await p.Get("api/hangar")).Data.Num("credits"));

        Assert.True((await p.Post($"api/traders/{trader.Str("id")}/buy", new JsonObject { ["itemId"] = item, ["quantity"] = 1 })).Ok);
        var hangar = (await p.Get("api/hangar")).Data;
        Assert.Equal(credits - price, (long)hangar.Num("credits"));
        Assert.Contains(hangar.Arr("inventory"), i => i.Str("itemId") == item);
    }

    [Fact]
    public async Task BlueprintSaveIsValidatedAndAnInvalidDesignCannotBeBuilt()
    {
        var p = await NewPilot("designer");
        var starter = (await p.Get("api/hangar")).Data.Arr("blueprints")[0].Obj("blueprint")!.DeepClone().AsObject();
        var modules = starter["modules"]!.AsArray();
        modules.Remove(modules.First(m => m.Str("moduleId") == "cockpit"));

        var saved = await p.Post("api/blueprints", new JsonObject { ["name"] = "No cockpit", ["blueprint"] = starter });
        Assert.Equal(201, saved.Status);
        Assert.Equal("false", saved.Data.Str("isValid"));
        Assert.Contains(saved.Data.Arr("issues"), i => i.Str("severity") == "Error");

        var built = await p.Post("api/ships", new JsonObject { ["blueprintId"] = saved.Data.Str("id"), ["name"] = "Brick" });
        Assert.Equal(("blueprint_invalid", 422), (built.Code, built.Status));
        Assert.StartsWith("Blueprint is not valid:\n• ", built.Error);

        await BuildStarter(p);
        var hangar = (await p.Get("api/hangar")).Data;
        Assert.Single(hangar.Arr("ships"));
        Assert.Equal(["ammo_autocannon", "jump_fuel_cell"], hangar.Arr("inventory").Select(i => i.Str("itemId")));
    }

    [Fact]
    public async Task QueuedPartyIsAssignedToThePollingRaidServerAndItsResultBringsTheShipsHome()
    {
        var lead = await NewPilot("lead");
        var wing = await NewPilot("wing");
        var leadShip = await BuildStarter(lead);
        var wingShip = await BuildStarter(wing);

        var party = (await lead.Post("api/parties")).Data;
        Assert.True((await wing.Post("api/parties/join", new JsonObject { ["code"] = party.Str("code") })).Ok);
        var pid = party.Str("id");
        Assert.True((await lead.Put($"api/parties/{pid}/settings",
            new JsonObject { ["raidType"] = api.Content.Raids.Keys.First(), ["queue"] = "Duo", ["region"] = "eu" })).Ok);
        foreach (var (p, ship) in new[] { (lead, leadShip), (wing, wingShip) })
        {
            Assert.True((await p.Post($"api/parties/{pid}/assignment", new JsonObject { ["shipId"] = ship })).Ok);
            Assert.True((await p.Post($"api/parties/{pid}/ready", new JsonObject { ["ready"] = true })).Ok);
        }
        var (current, etag) = await LobbyModel.SendEx(lead, HttpMethod.Get, "api/parties/current", null);
        Assert.Equal(2, current.Data.Arr("members").Count);
        Assert.Equal(304, (await LobbyModel.SendEx(lead, HttpMethod.Get, "api/parties/current", null, etag)).Result.Status);

        var ticket = await LobbyModel.Send(lead, HttpMethod.Post, $"api/parties/{pid}/queue", new JsonObject { ["protocolVersion"] = 19 });
        Assert.Equal("Searching", ticket.Data.Str("state"));

        Assert.False(await new InternalApi(api.Url, "wrong-key", "raid-test", "any").Heartbeat(new ServerHeartbeat("raid-test", "127.0.0.1", 7901, 1, 0)));
        var server = new InternalApi(api.Url, GameApiFixture.ServerKey, "raid-test", "any");
        Assert.True(await server.Heartbeat(new ServerHeartbeat("raid-test", "127.0.0.1", 7901, 1, 0)));
        var manifest = await server.Assignment("raid-test");
        Assert.NotNull(manifest);
        Assert.Equal(2, manifest.Players.Count);
        Assert.Equal([Guid.Parse(leadShip), Guid.Parse(wingShip)], manifest.Ships.Select(x => x.ShipId));

        var assigned = (await wing.Get($"api/matchmaking/tickets/{ticket.Data.Str("ticketId")}")).Data;
        Assert.Equal(("Assigned", "127.0.0.1", 7901.0), (assigned.Str("state"), assigned.Str("serverHost"), assigned.Num("serverPort")));
        Assert.Equal(JoinTokenError.None, JoinToken.Validate(assigned.Str("joinToken"), Encoding.UTF8.GetBytes(GameApiFixture.TicketSecret),
            DateTimeOffset.UtcNow, manifest.RaidId, new NonceCache(), out var claims));
        Assert.Equal(wing.PlayerId, claims!.PlayerId.ToString());
        Assert.Equal(manifest.RaidId.ToString(), (await lead.Get("api/raids/current")).Data.Str("raidId"));

        Assert.True(await server.Result(new RaidResult(manifest.RaidId, Guid.NewGuid(),
            [
                new ShipRaidResult(Guid.Parse(leadShip), ShipOutcome.Extracted, new(), [new ItemStack("steel_plate", 3)], []),
                new ShipRaidResult(Guid.Parse(wingShip), ShipOutcome.Destroyed, new(), [], []),
            ],
            [new PlayerRaidResult(Guid.Parse(lead.PlayerId!), PlayerOutcome.Extracted, Guid.Parse(leadShip)), new PlayerRaidResult(Guid.Parse(wing.PlayerId!), PlayerOutcome.Killed, null)],
            [], new RaidStats(300, 2, 0, 1, 90))));

        Assert.Equal("Hangar", (await lead.Get("api/hangar")).Data.Arr("ships")[0].Str("status"));
        Assert.Empty((await wing.Get("api/hangar")).Data.Arr("ships"));
        var report = (await lead.Get($"api/raids/{manifest.RaidId}/report")).Data;
        Assert.Equal("Finished", report.Str("status"));
        Assert.Equal(3, report.Obj("players").Obj(lead.PlayerId!).Obj("itemsGained").Num("steel_plate"));
        Assert.Equal(("Killed", 1), (report.Obj("report").Obj("players").Obj(wing.PlayerId!).Str("outcome"),
            report.Obj("report").Obj("players").Obj(wing.PlayerId!).Arr("shipsLost").Count));
        Assert.Equal("Forming", (await lead.Get("api/parties/current")).Data.Str("status"));
    }

    static JsonObject Move(string item, string from, string to, int n) => new() { ["itemId"] = item, ["from"] = from, ["to"] = to, ["quantity"] = n };

    static async Task<int> Count(ApiClient p, string item) =>
        (int)((await p.Get("api/hangar")).Data.Arr("inventory").FirstOrDefault(i => i.Str("itemId") == item)?.Num("count") ?? 0);

    [Fact]
    public async Task AmmoMovesBetweenStashMagazinesAndTheSameShipsHoldWithinTheirRoom()
    {
        var p = await NewPilot("loader");
        var ship = await BuildStarter(p);
        var rounds = await Count(p, "ammo_autocannon");
        Assert.True((await p.Post("api/inventory/transfer", Move("ammo_autocannon", "stash", $"ship:{ship}:loadout", rounds))).Ok);
        Assert.Equal(rounds, (int)(await p.Get($"api/inventory?location=ship:{ship}")).Data.Obj("loadout").Arr("groups")[0].Num("loaded"));

        var overfull = await p.Post("api/inventory/transfer", Move("ammo_autocannon", $"ship:{ship}:loadout", $"ship:{ship}:cargo", rounds));
        Assert.Equal(("cargo_capacity_exceeded", 409), (overfull.Code, overfull.Status));
        Assert.True((await p.Post("api/inventory/transfer", Move("ammo_autocannon", $"ship:{ship}:loadout", $"ship:{ship}:cargo", 100))).Ok);
        Assert.True((await p.Post("api/inventory/transfer", Move("ammo_autocannon", $"ship:{ship}:cargo", "stash", 100))).Ok);
        Assert.Equal(100, await Count(p, "ammo_autocannon"));
    }

    [Fact]
    public async Task CraftingTakesTheInputsAndTheOutputIsCollectedOnceTheJobIsDone()
    {
        var p = await NewPilot("smith");
        var recipe = api.Content.Recipes["steel_plate"];
        var input = recipe.Inputs[0];
        Assert.True((await p.Post("api/traders/miners_guild/buy", new JsonObject { ["itemId"] = input.ItemId, ["quantity"] = input.Count })).Ok);
        var job = await p.Post("api/crafting/craft", new JsonObject { ["recipeId"] = recipe.Id });
        Assert.Equal(201, job.Status);
        Assert.Equal(0, await Count(p, input.ItemId));
        var early = await p.Post($"api/crafting/jobs/{job.Data.Str("id")}/collect");
        Assert.Equal(("job_not_finished", 409), (early.Code, early.Status));

        await Task.Delay(TimeSpan.FromSeconds(recipe.CraftSeconds + 0.2));
        Assert.True((await p.Post($"api/crafting/jobs/{job.Data.Str("id")}/collect")).Ok);
        Assert.Equal(recipe.OutputCount, await Count(p, recipe.OutputItemId));
    }

    [Fact]
    public async Task ResearchStartsWhenItsCostIsPaidAndOnlyOneRunsAtATime()
    {
        var p = await NewPilot("scholar");
        var node = api.Content.Research.Nodes.First(n => n.Prerequisites.Count == 0);
        foreach (var i in node.Cost.Items)
            Assert.True((await p.Post("api/traders/miners_guild/buy", new JsonObject { ["itemId"] = i.ItemId, ["quantity"] = i.Count })).Ok);
        var credits = (long)(await p.Get("api/hangar")).Data.Num("credits");

        Assert.Equal("running", (await p.Post($"api/research/{node.Id}/start")).Data.Str("state"));
        Assert.Equal(credits - node.Cost.Credits, (long)(await p.Get("api/hangar")).Data.Num("credits"));
        Assert.Equal("running", (await p.Get("api/research")).Data.Arr("nodes").First(n => n.Str("id") == node.Id).Str("state"));
        Assert.Equal("research_busy", (await p.Post($"api/research/{node.Id}/start")).Code);
    }

    [Fact]
    public async Task AMarketListingIsBoughtByAnotherPilotWhoPaysTheSeller()
    {
        var seller = await NewPilot("seller");
        var buyer = await NewPilot("buyer");
        var had = await Count(buyer, "jump_fuel_cell");
        var listing = await seller.Post("api/market/listings", new JsonObject { ["itemId"] = "jump_fuel_cell", ["quantity"] = 1, ["pricePerUnit"] = 90 });
        Assert.Equal(201, listing.Status);
        Assert.Equal(had - 1, await Count(seller, "jump_fuel_cell"));

        Assert.True((await buyer.Post($"api/market/listings/{listing.Data.Str("id")}/buy", new JsonObject { ["quantity"] = 1 })).Ok);
        Assert.Equal(Economy.StartCredits + 90, (long)(await seller.Get("api/hangar")).Data.Num("credits"));
        Assert.Equal(had + 1, await Count(buyer, "jump_fuel_cell"));
        Assert.Empty((await buyer.Get("api/market/listings?itemId=jump_fuel_cell")).Data.Arr());
    }

    [Fact]
    public async Task AnAcceptedMissionIsListedOnceAndTheWarMapShowsTheContentsSectors()
    {
        var p = await NewPilot("merc");
        var offer = (await p.Get("api/missions/offers")).Data.Arr("offers")[0];
        Assert.Equal(201, (await p.Post("api/missions/accept", new JsonObject { ["offerId"] = offer.Str("id") })).Status);
        Assert.Equal("already_accepted", (await p.Post("api/missions/accept", new JsonObject { ["offerId"] = offer.Str("id") })).Code);
        Assert.Single((await p.Get("api/missions")).Data.Arr());

        Assert.Equal(api.Content.Sectors.Keys.Order(), (await p.Get("api/war")).Data.Arr("sectors").Select(x => x.Str("id")!).Order());
    }

    [Fact]
    public async Task APublishedTemplateIsImportedByAnotherPilotAndOnlyItsAuthorUnpublishesIt()
    {
        var author = await NewPilot("author");
        var other = await NewPilot("other");
        var bp = (await author.Get("api/hangar")).Data.Arr("blueprints").First(b => b.Str("isValid") == "true");
        var published = await author.Post("api/templates", new JsonObject { ["blueprintId"] = bp.Str("id"), ["name"] = Name("Shared "), ["roleTag"] = "fighter" });
        Assert.Equal(201, published.Status);
        var id = published.Data.Str("id");

        var imported = await other.Post($"api/templates/{id}/import");
        Assert.Equal(201, imported.Status);
        Assert.Contains((await other.Get("api/hangar")).Data.Arr("blueprints"), b => b.Str("id") == imported.Data.Str("id"));
        Assert.Equal(1, (await other.Get($"api/templates/{id}")).Data.Obj("template").Num("importCount"));

        Assert.Equal(403, (await other.Delete($"api/templates/{id}")).Status);
        Assert.True((await author.Delete($"api/templates/{id}")).Ok);
        Assert.Equal(404, (await other.Get($"api/templates/{id}")).Status);
    }
}
