using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Brarato.Core.Content;
using Brarato.Core.Security;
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
    /// <summary>Calls the API as ApiClient does: JSON bodies, a Bearer token, problem details on failure.</summary>
    sealed class Pilot(string url)
    {
        readonly HttpClient _http = new() { BaseAddress = new Uri(url + "/") };
        public string? Token, Refresh, Id;

        public async Task<(HttpStatusCode Status, JsonNode? Data)> Send(HttpMethod m, string path, JsonNode? body = null,
            Action<HttpRequestMessage>? headers = null)
        {
            using var req = new HttpRequestMessage(m, path);
            if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
            if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            headers?.Invoke(req);
            using var resp = await _http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            return (resp.StatusCode, text.Length > 0 ? JsonNode.Parse(text) : null);
        }

        public async Task<HttpStatusCode> Auth(string path, string name, string password)
        {
            var (st, d) = await Send(HttpMethod.Post, path, new JsonObject { ["username"] = name, ["password"] = password });
            if ((int)st < 300) { Token = (string?)d!["accessToken"]; Refresh = (string?)d["refreshToken"]; Id = (string?)d["playerId"]; }
            return st;
        }

        public Task<(HttpStatusCode Status, JsonNode? Data)> Get(string path) => Send(HttpMethod.Get, path);
        public Task<(HttpStatusCode Status, JsonNode? Data)> Post(string path, JsonNode? body = null) => Send(HttpMethod.Post, path, body ?? new JsonObject());
    }

    static string Name(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    async Task<Pilot> NewPilot(string prefix)
    {
        var p = new Pilot(api.Url);
        Assert.Equal(HttpStatusCode.Created, await p.Auth("api/auth/register", Name(prefix), "secret-pw"));
        return p;
    }

    /// <summary>Builds a ship from the starter blueprint with the parts a new pilot is given.</summary>
    static async Task<string> BuildStarter(Pilot p)
    {
        var bp = (await p.Get("api/hangar")).Data!["blueprints"]!.AsArray().First(b => (bool)b!["isValid"]!)!;
        var (st, ship) = await p.Post("api/ships", new JsonObject { ["blueprintId"] = (string?)bp["id"], ["name"] = "Test" });
        Assert.Equal(HttpStatusCode.Created, st);
        return (string)ship!["id"]!;
    }

    [Fact]
    public async Task RegisterLoginAndRefreshIssueTokensWhoseSubjectIsThePlayer()
    {
        var name = Name("ace");
        var p = new Pilot(api.Url);
        Assert.Equal(HttpStatusCode.Created, await p.Auth("api/auth/register", name, "secret-pw"));
        var id = p.Id;
        Assert.Equal(HttpStatusCode.Conflict, (await new Pilot(api.Url).Auth("api/auth/register", name.ToUpperInvariant(), "x")));

        Assert.Equal(HttpStatusCode.OK, await p.Auth("api/auth/login", name, "secret-pw"));
        var payload = JsonNode.Parse(JoinToken.FromBase64Url(p.Token!.Split('.')[1]))!;
        Assert.Equal(id, (string?)payload["sub"]);
        Assert.Equal(name, (string?)(await p.Get("api/hangar")).Data!["player"]!["name"]);

        var oldRefresh = p.Refresh;
        var (st, d) = await p.Post("api/auth/refresh", new JsonObject { ["refreshToken"] = oldRefresh });
        Assert.Equal(HttpStatusCode.OK, st);
        Assert.NotEqual(oldRefresh, (string?)d!["refreshToken"]);
        Assert.Equal(HttpStatusCode.Unauthorized, (await p.Post("api/auth/refresh", new JsonObject { ["refreshToken"] = oldRefresh })).Status);

        p.Token = p.Token[..^2] + (p.Token.EndsWith("AA") ? "BB" : "AA");
        Assert.Equal(HttpStatusCode.Unauthorized, (await p.Get("api/hangar")).Status);
    }

    [Fact]
    public async Task WrongPasswordGivesInvalidCredentialsAndRepeatedFailuresLockTheAccount()
    {
        var name = Name("lock");
        var p = new Pilot(api.Url);
        await p.Auth("api/auth/register", name, "secret-pw");

        var (st, d) = await p.Post("api/auth/login", new JsonObject { ["username"] = name, ["password"] = "wrong" });
        Assert.Equal(HttpStatusCode.Unauthorized, st);
        Assert.Equal("invalid_credentials", (string?)d!["code"]);

        for (var i = 0; i < 4; i++) (st, d) = await p.Post("api/auth/login", new JsonObject { ["username"] = name, ["password"] = "wrong" });
        Assert.Equal("account_locked", (string?)d!["code"]);
        (_, d) = await p.Post("api/auth/login", new JsonObject { ["username"] = name, ["password"] = "secret-pw" });
        Assert.Equal("account_locked", (string?)d!["code"]);
    }

    [Fact]
    public async Task TraderRefusesAnUnaffordablePurchaseAndSellsWhatCreditsCover()
    {
        var p = await NewPilot("buyer");
        var traders = (await p.Get("api/traders")).Data!.AsArray();
        var trader = traders[0]!;
        var offer = trader["offers"]!.AsArray().First(o => !(bool)o!["locked"]!)!;
        var item = (string)offer["itemId"]!;
        var price = (long)offer["buyPrice"]!;
        var credits = (long)(await p.Get("api/hangar")).Data!["credits"]!;
        var tooMany = (int)(credits / price) + 1;

        var (st, d) = await p.Post($"api/traders/{trader["id"]}/buy", new JsonObject { ["itemId"] = item, ["quantity"] = tooMany });
        Assert.Equal(HttpStatusCode.Conflict, st);
        Assert.Equal("insufficient_credits", (string?)d!["code"]);
        Assert.Equal(credits, (long)(await p.Get("api/hangar")).Data!["credits"]!);

        (st, _) = await p.Post($"api/traders/{trader["id"]}/buy", new JsonObject { ["itemId"] = item, ["quantity"] = 1 });
        Assert.Equal(HttpStatusCode.OK, st);
        var hangar = (await p.Get("api/hangar")).Data!;
        Assert.Equal(credits - price, (long)hangar["credits"]!);
        Assert.Contains(hangar["inventory"]!.AsArray(), i => (string?)i!["itemId"] == item);
    }

    [Fact]
    public async Task BlueprintSaveIsValidatedAndAnInvalidDesignCannotBeBuilt()
    {
        var p = await NewPilot("designer");
        var starter = (await p.Get("api/hangar")).Data!["blueprints"]!.AsArray()[0]!["blueprint"]!.DeepClone().AsObject();
        var modules = starter["modules"]!.AsArray();
        modules.Remove(modules.First(m => (string?)m!["moduleId"] == "cockpit"));

        var (st, saved) = await p.Post("api/blueprints", new JsonObject { ["name"] = "No cockpit", ["blueprint"] = starter });
        Assert.Equal(HttpStatusCode.Created, st);
        Assert.False((bool)saved!["isValid"]!);
        Assert.Contains(saved["issues"]!.AsArray(), i => (string?)i!["severity"] == "Error");

        var (bst, err) = await p.Post("api/ships", new JsonObject { ["blueprintId"] = (string?)saved["id"], ["name"] = "Brick" });
        Assert.Equal(HttpStatusCode.UnprocessableEntity, bst);
        Assert.Equal("blueprint_invalid", (string?)err!["code"]);
        Assert.NotEmpty(err["issues"]!.AsArray());

        await BuildStarter(p);
        var hangar = (await p.Get("api/hangar")).Data!;
        Assert.Single(hangar["ships"]!.AsArray());
        Assert.Empty(hangar["inventory"]!.AsArray());
    }

    [Fact]
    public async Task QueuedPartyIsAssignedToThePollingRaidServerAndItsResultBringsTheShipsHome()
    {
        var lead = await NewPilot("lead");
        var wing = await NewPilot("wing");
        var leadShip = await BuildStarter(lead);
        var wingShip = await BuildStarter(wing);
        var raid = api.Content.Raids.Keys.First();

        var party = (await lead.Post("api/parties")).Data!;
        Assert.Equal(HttpStatusCode.OK, (await wing.Post("api/parties/join", new JsonObject { ["code"] = (string?)party["code"] })).Status);
        var pid = (string)party["id"]!;
        Assert.Equal(HttpStatusCode.OK, (await lead.Send(HttpMethod.Put, $"api/parties/{pid}/settings",
            new JsonObject { ["raidType"] = raid, ["queue"] = "Duo", ["region"] = "eu" })).Status);
        foreach (var (p, ship) in new[] { (lead, leadShip), (wing, wingShip) })
        {
            await p.Post($"api/parties/{pid}/assignment", new JsonObject { ["shipId"] = ship });
            await p.Post($"api/parties/{pid}/ready", new JsonObject { ["ready"] = true });
        }
        var cur = (await lead.Get("api/parties/current")).Data!;
        Assert.Equal(2, cur["members"]!.AsArray().Count);

        var (qst, ticket) = await lead.Post($"api/parties/{pid}/queue", new JsonObject { ["protocolVersion"] = 19 });
        Assert.Equal(HttpStatusCode.Created, qst);
        Assert.Equal("Searching", (string?)ticket!["state"]);

        var server = new Pilot(api.Url);
        void Key(HttpRequestMessage r, string key) { r.Headers.Add("X-Server-Key", key); r.Headers.Add("X-Server-Id", "raid-test"); }
        var hb = new JsonObject { ["serverId"] = "raid-test", ["host"] = "127.0.0.1", ["port"] = 7901, ["capacity"] = 1, ["activeRaids"] = 0, ["raidIds"] = new JsonArray(), ["protocol"] = 19 };
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Send(HttpMethod.Post, "internal/servers/heartbeat", hb, r => Key(r, "wrong"))).Status);
        Assert.Equal(HttpStatusCode.OK, (await server.Send(HttpMethod.Post, "internal/servers/heartbeat", hb, r => Key(r, GameApiFixture.ServerKey))).Status);
        var (ast, manifest) = await server.Send(HttpMethod.Get, "internal/servers/raid-test/assignment", null, r => Key(r, GameApiFixture.ServerKey));
        Assert.Equal(HttpStatusCode.OK, ast);
        var raidId = (string)manifest!["raidId"]!;
        Assert.Equal(2, manifest["players"]!.AsArray().Count);
        Assert.Equal(2, manifest["ships"]!.AsArray().Count);

        var assigned = (await wing.Get($"api/matchmaking/tickets/{ticket["ticketId"]}")).Data!;
        Assert.Equal("Assigned", (string?)assigned["state"]);
        Assert.Equal("127.0.0.1", (string?)assigned["serverHost"]);
        Assert.Equal(7901, (int)assigned["serverPort"]!);
        Assert.Equal(JoinTokenError.None, JoinToken.TryRead((string?)assigned["joinToken"], Encoding.UTF8.GetBytes(GameApiFixture.TicketSecret),
            DateTimeOffset.UtcNow, out var claims));
        Assert.Equal(Guid.Parse(raidId), claims!.RaidId);
        Assert.Equal(Guid.Parse(wing.Id!), claims.PlayerId);
        Assert.Equal(raidId, (string?)(await lead.Get("api/raids/current")).Data!["raidId"]);

        var result = new JsonObject
        {
            ["raidId"] = raidId, ["resultId"] = Guid.NewGuid().ToString(),
            ["ships"] = new JsonArray(
                new JsonObject { ["shipId"] = leadShip, ["outcome"] = "Extracted", ["moduleHp"] = new JsonObject(), ["cargo"] = new JsonArray(new JsonObject { ["itemId"] = "steel_plate", ["count"] = 3 }), ["ammo"] = new JsonArray() },
                new JsonObject { ["shipId"] = wingShip, ["outcome"] = "Destroyed", ["moduleHp"] = new JsonObject(), ["cargo"] = new JsonArray(), ["ammo"] = new JsonArray() }),
            ["players"] = new JsonArray(
                new JsonObject { ["playerId"] = lead.Id, ["outcome"] = "Extracted", ["extractedOnShipId"] = leadShip },
                new JsonObject { ["playerId"] = wing.Id, ["outcome"] = "Killed" }),
            ["warContributions"] = new JsonArray(),
            ["stats"] = new JsonObject { ["durationSeconds"] = 300, ["npcKills"] = 2, ["playerKills"] = 0, ["shipsDestroyed"] = 1, ["lootValue"] = 90 },
        };
        Assert.Equal(HttpStatusCode.OK, (await server.Send(HttpMethod.Post, $"internal/raids/{raidId}/result", result, r => Key(r, GameApiFixture.ServerKey))).Status);

        Assert.Equal("Hangar", (string?)(await lead.Get("api/hangar")).Data!["ships"]![0]!["status"]);
        Assert.Empty((await wing.Get("api/hangar")).Data!["ships"]!.AsArray());
        var report = (await lead.Get($"api/raids/{raidId}/report")).Data!;
        Assert.Equal(3, (int)report["players"]![lead.Id!]!["itemsGained"]!["steel_plate"]!);
        Assert.Equal("Forming", (string?)(await lead.Get("api/parties/current")).Data!["status"]);
    }
}
