using System.Diagnostics;
using System.Text.Json.Nodes;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Xunit;

namespace Brarato.Tests;

public class RaidServerTests
{
    const string Secret = "raid-server-test-secret";

    static RaidServerTests()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var c = Path.Combine(d.FullName, "004_BraratoGame", "content");
            if (File.Exists(Path.Combine(c, "modules.json"))) { Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", c); break; }
        }
    }

    static RaidManifest Manifest(Guid raid, Guid player, params Guid[] ships) => new(
        raid, GameData.Content.Raids.Keys.Order().First(), 1337, "local",
        [new(player, "Pilot")],
        ships.Select((id, i) => new ManifestShip(id, player, "Ship " + i,
            GameData.Content.StarterBlueprints.First().Blueprint.Clone(), new Dictionary<int, float>(),
            [new("repair_kit", 3 + i), new("jump_fuel_cell", 2)], [], i == 0 ? [new(player, CrewStation.Pilot)] : [])).ToList(),
        DateTimeOffset.UtcNow, 1, 0.2f);

    static string Token(Guid raid, Guid player, string secret) => JoinToken.Create(
        new JoinClaims(raid, player, null, null, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600, JoinToken.NewNonce()), secret);

    static int FreePort()
    {
        using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Joins the way RaidClient does (Hello: version 19 and the token on the reliable
    /// channel) and returns the first reply's message kind and its reader's first fields.</summary>
    static (Msg kind, string text) Join(RaidSim sim, int port, string token)
    {
        var client = new ClientTransport();
        (Msg kind, string text)? reply = null;
        client.Connected += () =>
        {
            var w = new ByteWriter();
            w.U8((byte)Msg.Hello); w.U16(19); w.Str(token);
            client.Send(0, w.ToArray(), 1);
        };
        client.Packet += (data, _) =>
        {
            if (reply != null || data.Length == 0) return;
            var r = new ByteReader(data.AsSpan(1));
            var kind = (Msg)data[0];
            if (kind == Msg.Welcome) { r.U16(); r.U16(); var pid = r.Guid(); var rid = r.Guid(); reply = (kind, $"{pid} {rid}"); }
            else if (kind == Msg.Reject) reply = (kind, r.Str());
        };
        try
        {
            Assert.True(client.Connect("127.0.0.1", port));
            var clock = Stopwatch.StartNew();
            while (reply == null && clock.Elapsed.TotalSeconds < 10)
            {
                sim.Step();
                client.Poll(RaidSim.Dt);
                Thread.Sleep(1);
            }
        }
        finally { client.Close("test over"); }
        Assert.NotNull(reply);
        return reply.Value;
    }

    [Fact]
    public void AValidTokenIsWelcomedAndABadOneRefused()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid();
        var port = FreePort();
        var transport = new ServerTransport();
        Assert.Equal(Godot.Error.Ok, transport.Start(port, 8));
        try
        {
            var sim = new RaidSim(Manifest(raid, player, Guid.NewGuid()), System.Text.Encoding.UTF8.GetBytes(Secret), transport);

            var bad = Join(sim, port, Token(raid, player, "another-secret-of-enough-length"));
            Assert.Equal(Msg.Reject, bad.kind);
            Assert.StartsWith("invalid join token", bad.text);

            var good = Join(sim, port, Token(raid, player, Secret));
            Assert.Equal(Msg.Welcome, good.kind);
            Assert.Equal($"{player} {raid}", good.text);
            Assert.True(sim.Players[player].Joined);
        }
        finally { transport.Close(); }
    }

    [Fact]
    public void ASpentTokenBringsItsDisconnectedPlayerBackButAStrangerIsRefused()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid(), stranger = Guid.NewGuid();
        var port = FreePort();
        var transport = new ServerTransport();
        Assert.Equal(Godot.Error.Ok, transport.Start(port, 8));
        try
        {
            var sim = new RaidSim(Manifest(raid, player, Guid.NewGuid()), System.Text.Encoding.UTF8.GetBytes(Secret), transport);
            var token = Token(raid, player, Secret);
            Assert.Equal(Msg.Welcome, Join(sim, port, token).kind);

            var back = Join(sim, port, token);
            Assert.Equal(Msg.Welcome, back.kind);
            Assert.True(sim.Players[player].Connected);

            var outsider = Join(sim, port, Token(raid, stranger, Secret));
            Assert.Equal(Msg.Reject, outsider.kind);
            Assert.Equal("player is not part of this raid", outsider.text);
        }
        finally { transport.Close(); }
    }

    [Fact]
    public void ARaidRunToItsEndReportsTheExtractedShipWithWhatItCarriedAfterTheJumpAndTheDestroyedOneEmpty()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid(), flown = Guid.NewGuid(), lost = Guid.NewGuid();
        var sim = new RaidSim(Manifest(raid, player, flown, lost), System.Text.Encoding.UTF8.GetBytes(Secret), null!) { FastExtraction = true };
        RaidResult? written = null;
        sim.ResultReady += r => written = r;
        var p = sim.JoinLocal(player);
        var ship = sim.Ships[p.ShipEntity];
        Assert.Equal(flown, ship.ShipId);

        sim.DestroyShip(sim.Ships.Values.Single(s => s.ShipId == lost), null);
        var gate = sim.World.Gates[0];
        ship.State.Position = new System.Numerics.Vector3(gate.Pos.X, gate.Pos.Y, gate.Pos.Z);
        ship.InvalidateXform();
        sim.PlayerAction(p, ActionKind.StartExtract);
        for (var i = 0; i < 60 * 30 && !sim.Ended; i++) sim.Step();

        Assert.True(sim.Ended);
        Assert.NotNull(written);
        var kept = written!.Ships.Single(s => s.ShipId == flown);
        Assert.Equal(ShipOutcome.Extracted, kept.Outcome);
        Assert.Contains(kept.Cargo, c => c.ItemId == "repair_kit" && c.Count == 3);
        Assert.Contains(kept.Cargo, c => c.ItemId == "jump_fuel_cell" && c.Count == 1);   // the jump burned one cell
        var gone = written.Ships.Single(s => s.ShipId == lost);
        Assert.Equal(ShipOutcome.Destroyed, gone.Outcome);
        Assert.Empty(gone.Cargo);
        Assert.Equal(PlayerOutcome.Extracted, written.Players.Single().Outcome);
    }

    [Fact]
    public async Task AResultTheApiCouldNotTakeIsSpooledAndPostedByTheNextFlush()
    {
        var result = new RaidResult(Guid.NewGuid(), Guid.NewGuid(), [], [], [], new RaidStats(60, 0, 0, 0, 0));
        int port;
        using (var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        { probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; }
        var api = new InternalApi($"http://127.0.0.1:{port}", "key-1", "srv-1", "any");

        Assert.False(await api.Result(result));
        InternalApi.Spool(result);
        var file = Path.Combine(InternalApi.SpoolDir, $"{result.RaidId}.json");
        Assert.True(File.Exists(file));

        var posted = new List<(string Path, string? Key)>();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var ctx = await listener.GetContextAsync();
                    lock (posted) posted.Add((ctx.Request.Url!.AbsolutePath, ctx.Request.Headers["X-Server-Key"]));
                    ctx.Response.StatusCode = 200;
                    ctx.Response.Close();
                }
            }
            catch (Exception) when (!listener.IsListening) { }
        });
        await api.FlushSpool();
        listener.Stop();

        lock (posted) Assert.Contains(($"/internal/raids/{result.RaidId}/result", "key-1"), posted);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task AnAssignmentFromTheApiIsReadAsAManifestAndHeartbeatsCarryProtocol19()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid();
        var manifest = Manifest(raid, player, Guid.NewGuid());
        int port;
        using (var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        { probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; }
        var bodies = new List<(string Path, string Body)>();
        var assignments = 0;
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var ctx = await listener.GetContextAsync();
                    var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    lock (bodies) bodies.Add((ctx.Request.Url!.AbsolutePath, body));
                    if (ctx.Request.Url.AbsolutePath.EndsWith("/assignment") && assignments++ == 0)
                    {
                        var json = System.Text.Encoding.UTF8.GetBytes(Brarato.Core.BraratoJson.Serialize(manifest, false));
                        await ctx.Response.OutputStream.WriteAsync(json);
                    }
                    else ctx.Response.StatusCode = ctx.Request.HttpMethod == "GET" ? 204 : 200;
                    ctx.Response.Close();
                }
            }
            catch (Exception) when (!listener.IsListening) { }
        });
        var api = new InternalApi($"http://127.0.0.1:{port}", "key-1", "srv-1", "any");

        var got = await api.Assignment("srv-1");
        var none = await api.Assignment("srv-1");
        Assert.True(await api.Heartbeat(new ServerHeartbeat("srv-1", "127.0.0.1", 7777, 1, 1), [raid]));
        listener.Stop();

        Assert.Equal(raid, got!.RaidId);
        Assert.Equal(manifest.Ships[0].ShipId, got.Ships[0].ShipId);
        Assert.Null(none);
        lock (bodies)
        {
            var hb = bodies.Single(b => b.Path == "/internal/servers/heartbeat").Body;
            using var doc = System.Text.Json.JsonDocument.Parse(hb);
            Assert.Equal(19, doc.RootElement.GetProperty("protocol").GetInt32());
            Assert.Equal(raid, doc.RootElement.GetProperty("raidIds")[0].GetGuid());
        }
    }
}

/// <summary>Runs alone: the raid server reads the process-wide command line (Args) and drives the stand-in's one main loop.</summary>
[CollectionDefinition("ProgramStart", DisableParallelization = true)]
public sealed class ProgramStartCollection : ICollectionFixture<GameApiFixture>;

[Collection("ProgramStart")]
public class RaidServerProgramTests(GameApiFixture api)
{
    /// <summary>The pilot's side: polls the ticket, joins the raid server it names with its token, and leaves the raid once welcomed.</summary>
    sealed partial class LeavingPilot(ApiClient pilot, string ticket) : Godot.Node
    {
        ClientTransport? _net;
        Task<ApiResult>? _ask;

        public override void _Process(double delta)
        {
            if (_net != null) { _net.Poll(delta); return; }
            if (_ask == null) { _ask = pilot.Get($"api/matchmaking/tickets/{ticket}"); return; }
            if (!_ask.IsCompleted) return;
            var t = _ask.Result.Data;
            _ask = null;
            if (t.Str("state") != "Assigned") return;
            _net = new ClientTransport();
            _net.Connected += () => Send(Msg.Hello, w => { w.U16(19); w.Str(t.Str("joinToken")!); });
            _net.Packet += (data, _) =>
            {
                if (data[0] == (byte)Msg.Welcome)
                    Send(Msg.Action, w => { w.U8((byte)ActionKind.LeaveRaid); w.I32(0); w.I32(0); w.Vec3(Godot.Vector3.Zero); });
            };
            _net.Connect(t.Str("serverHost")!, (int)t.Num("serverPort"));
        }

        void Send(Msg kind, Action<ByteWriter> body)
        {
            var w = new ByteWriter();
            w.U8((byte)kind);
            body(w);
            _net!.Send(0, w.ToArray(), 1);
        }
    }

    [Fact]
    public async Task ARaidQueuedThroughTheApiRunsOnTheServerAndItsResultIsPosted()
    {
        var pilot = new ApiClient(api.Url);
        Assert.True((await pilot.Register("solo" + Guid.NewGuid().ToString("N")[..8], "secret-pw")).Ok);
        var bp = (await pilot.Get("api/hangar")).Data.Arr("blueprints").First(b => b.Str("isValid") == "true");
        var ship = (await pilot.Post("api/ships", new JsonObject { ["blueprintId"] = bp.Str("id"), ["name"] = "Solo" })).Data.Str("id");
        var pid = (await pilot.Post("api/parties")).Data.Str("id");
        Assert.True((await pilot.Put($"api/parties/{pid}/settings",
            new JsonObject { ["raidType"] = api.Content.Raids.Keys.First(), ["queue"] = "Solo", ["region"] = "any" })).Ok);
        Assert.True((await pilot.Post($"api/parties/{pid}/assignment", new JsonObject { ["shipId"] = ship })).Ok);
        Assert.True((await pilot.Post($"api/parties/{pid}/ready", new JsonObject { ["ready"] = true })).Ok);
        var ticket = (await pilot.Post($"api/parties/{pid}/queue", new JsonObject { ["protocolVersion"] = 19 })).Data;
        var raidId = ticket.Str("raidId")!;

        // What Boot/Main reads for `--server`: the program's user arguments.
        using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        var port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        probe.Dispose();
        var args = typeof(Args).GetField("_args", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        args.SetValue(null, new[] { "--server", "--once", "--port", port.ToString(), "--api", api.Url, "--server-id", "raid-" + raidId[..8] });
        int exit;
        try
        {
            var tree = new Godot.SceneTree();
            tree.Root.AddChild(new LeavingPilot(pilot, ticket.Str("ticketId")!));
            tree.CreateTimer(60).Timeout += () => tree.Quit(9);
            exit = await Task.Run(() => tree.Run(() => new RaidServerRoot { Name = "RaidServer" }));
        }
        finally { args.SetValue(null, null); }

        Assert.Equal(0, exit);
        var report = (await pilot.Get($"api/raids/{raidId}/report")).Data;
        Assert.Equal("Finished", report.Str("status"));
        Assert.Equal("Disconnected", report.Obj("report").Obj("players").Obj(pilot.PlayerId!).Str("outcome"));
        Assert.Empty((await pilot.Get("api/hangar")).Data.Arr("ships"));
        Assert.False(File.Exists(Path.Combine(InternalApi.SpoolDir, $"{raidId}.json")));
    }
}
