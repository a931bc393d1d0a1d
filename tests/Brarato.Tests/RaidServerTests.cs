/*
 * Tests the raid server in three ways. The first class covers the join handshake over loopback
 * UDP, and it drives simulation rules directly through RaidSim with a null transport, using
 * JoinLocal, PlayerAction and Step. It also exercises InternalApi's HTTP calls against in-process
 * HttpListeners. The network tests alternate sim.Step and a client poll on one thread, so both
 * sides advance without background threads. The second class launches the built game as a separate
 * `--server --once` process against the API fixture and follows one queued solo raid from ticket,
 * through a real client joining and leaving, to the posted result and report.
 */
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
    /// <summary>
    /// Signs tokens and is the sim's key; the bad-token test signs with a different string to get a
    /// refusal.
    /// </summary>
    const string Secret = "raid-server-test-secret";

    /// <summary>
    /// Same content folder setup as the client tests, needed before GameData.Content is read.
    /// </summary>
    static RaidServerTests() =>
        System.Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());

    /// <summary>
    /// Builds one ship per id, all owned by the single player. Ship i carries 3+i repair kits and 2
    /// jump fuel cells, and only the first ship lists the player as its pilot. The extraction test
    /// relies on this when it expects the joined player's ship to be the first id.
    /// </summary>
    static RaidManifest Manifest(Guid raid, Guid player, params Guid[] ships) => new(
        raid, GameData.Content.Raids.Keys.Order().First(), 1337, "local",
        [new(player, "Pilot")],
        ships.Select((id, i) => new ManifestShip(id, player, "Ship " + i,
            GameData.Content.StarterBlueprints.First().Blueprint.Clone(), new Dictionary<int, float>(),
            [new("repair_kit", 3 + i), new("jump_fuel_cell", 2)], [], i == 0 ? [new(player, CrewStation.Pilot)] : [])).ToList(),
        DateTimeOffset.UtcNow, 1, 0.2f);

    /// <summary>
    /// A ten-minute token signed with the given secret, so callers can sign with the wrong one on
    /// purpose.
    /// </summary>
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
        // A fresh client per call, closed in the finally, so a repeated Join with the same token
        // is a new connection to the server.
        var client = new ClientTransport();
        (Msg kind, string text)? reply = null;
        // Hello goes out only once the transport reports the connection is up.
        client.Connected += () =>
        {
            var w = new ByteWriter();
            w.U8((byte)Msg.Hello); w.U16(19); w.Str(token);
            client.Send(0, w.ToArray(), 1);
        };
        client.Packet += (data, _) =>
        {
            // Only the first non-empty packet counts; later traffic, such as snapshots after a
            // Welcome, is ignored.
            if (reply != null || data.Length == 0) return;
            // Byte 0 is the message kind and the reader starts after it. A Welcome's two leading
            // u16 fields are skipped to reach the player and raid ids, giving text such as
            // "<player> <raid>". A Reject carries its reason string.
            var r = new ByteReader(data.AsSpan(1));
            var kind = (Msg)data[0];
            if (kind == Msg.Welcome) { r.U16(); r.U16(); var pid = r.Guid(); var rid = r.Guid(); reply = (kind, $"{pid} {rid}"); }
            else if (kind == Msg.Reject) reply = (kind, r.Str());
        };
        try
        {
            Assert.True(client.Connect("127.0.0.1", port));
            var clock = Stopwatch.StartNew();
            // Runs until a reply arrives or 10 s pass; a missing reply fails the NotNull assertion
            // below.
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

            // A token for the right raid and player but signed with another secret is refused. A
            // token from the same claims with the right secret is then welcomed and marks the
            // player joined.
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
            // The token is used a second time after the first client closed; the player is part of
            // the raid, so the rejoin is welcomed. A stranger's token with the right secret is
            // refused by the manifest check instead.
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
        // No network is involved, so no transport is passed. ResultReady hands the final
        // RaidResult to the test.
        var sim = new RaidSim(Manifest(raid, player, flown, lost), System.Text.Encoding.UTF8.GetBytes(Secret), null!) { FastExtraction = true };
        RaidResult? written = null;
        sim.ResultReady += r => written = r;
        var p = sim.JoinLocal(player);
        var ship = sim.Ships[p.ShipEntity];
        Assert.Equal(flown, ship.ShipId);

        // Destroys the second ship before the end, so its result should show no cargo.
        sim.DestroyShip(sim.Ships.Values.Single(s => s.ShipId == lost), null);
        var gate = sim.World.Gates[0];
        // Puts the flown ship on the first gate. Each direct write to State.Position in these
        // tests is followed by InvalidateXform.
        ship.State.Position = new System.Numerics.Vector3(gate.Pos.X, gate.Pos.Y, gate.Pos.Z);
        ship.InvalidateXform();
        sim.PlayerAction(p, ActionKind.StartExtract);
        // At most 1800 steps, stopping as soon as the sim reports it has ended.
        for (var i = 0; i < 60 * 30 && !sim.Ended; i++) sim.Step();

        Assert.True(sim.Ended);
        Assert.NotNull(written);
        var kept = written!.Ships.Single(s => s.ShipId == flown);
        Assert.Equal(ShipOutcome.Extracted, kept.Outcome);
        // The first ship started with 3+0 = 3 repair kits and 2 fuel cells; after the jump it
        // should hold 3 kits and 1 cell.
        Assert.Contains(kept.Cargo, c => c.ItemId == "repair_kit" && c.Count == 3);
        Assert.Contains(kept.Cargo, c => c.ItemId == "jump_fuel_cell" && c.Count == 1);   // the jump burned one cell
        var gone = written.Ships.Single(s => s.ShipId == lost);
        Assert.Equal(ShipOutcome.Destroyed, gone.Outcome);
        // The destroyed ship was loaded with 3+1 = 4 kits and 2 cells, yet its result lists
        // nothing.
        Assert.Empty(gone.Cargo);
        Assert.Equal(PlayerOutcome.Extracted, written.Players.Single().Outcome);
    }

    [Fact]
    public void AnOutpostHeldByOneShipIsSecuredWhileThePartysOtherShipIsFarAway()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid();
        // The record `with` expression switches the raid to "war_operation" mode. The test picks
        // the first point of interest whose kind is securable.
        var sim = new RaidSim(Manifest(raid, player, Guid.NewGuid(), Guid.NewGuid()) with { RaidMode = "war_operation" }, System.Text.Encoding.UTF8.GetBytes(Secret), null!);
        sim.JoinLocal(player);
        var poi = sim.World.Pois.First(o => RaidSim.SecurablePois.Contains(o.Kind));
        var ships = sim.Ships.Values.Where(s => !s.IsNpc).ToList();
        ships[0].State.Position = new System.Numerics.Vector3(poi.Pos.X, poi.Pos.Y, poi.Pos.Z);
        // The second ship stands 2000 units beyond the point's radius along X, so only the first
        // ship is inside it.
        ships[1].State.Position = new System.Numerics.Vector3(poi.Pos.X + poi.Radius + 2000f, poi.Pos.Y, poi.Pos.Z);
        foreach (var s in ships) s.InvalidateXform();
        for (var i = 0; i < 60 * 12; i++) sim.Step();
        // The secured point is read from the objective of the player's party.
        Assert.Contains(poi.Id, sim.ObjectiveFor(sim.PartyKey(player)).SecuredPois);
    }

    [Fact]
    public void AnNpcShotFarFromTheMapCentreKeepsItsAttackerAsItsTarget()
    {
        Guid player = Guid.NewGuid();
        var sim = new RaidSim(Manifest(Guid.NewGuid(), player, Guid.NewGuid()), System.Text.Encoding.UTF8.GetBytes(Secret), null!);
        var me = sim.Ships[sim.JoinLocal(player).ShipEntity];
        me.ProtectedUntil = 0f;
        // The fight is placed 20000 units out on X, far from the origin, with the player's ship
        // 900 units along Z from the NPC.
        var at = new Godot.Vector3(20000f, 0f, 0f);
        me.State.Position = new System.Numerics.Vector3(at.X, at.Y, at.Z + 900f);
        me.InvalidateXform();
        var npc = sim.CreateShip(GameData.Content.Blueprints["npc_corsair_marauder"].Blueprint.Clone(), null, at, Godot.Quaternion.Identity);
        npc.IsNpc = true; npc.Faction = "free_corsairs";
        npc.Brain = new NpcBrain(new NpcProfile("free_corsairs", ["player"], 4000, 1000, 0, 0.7f, 1.6f, false),
            new Brarato.Game.Sim.NpcSpawn(-1, "free_corsairs", "patrol", at, 0), sim.World);
        // Reports one hit from the player's ship, then runs 60 steps to check the brain keeps that
        // ship as its target.
        npc.Brain.OnAttacked(me);
        for (var i = 0; i < 60; i++) sim.Step();
        Assert.Equal(me.Id, npc.Brain.AttackTarget);
    }

    [Fact]
    public void ABreachPullLetsAWalkAwayThroughButNotARun()
    {
        var sim = new RaidSim(Manifest(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()), System.Text.Encoding.UTF8.GetBytes(Secret), null!);
        var s = sim.Ships.Values.First(x => !x.IsNpc);
        // Registers a drift of 2.5 along +X at every interior point.
        Brarato.Game.Sim.CrewGravity.RegisterDrift(s.Interior, _ => new Godot.Vector3(2.5f, 0, 0));
        var at = Godot.Vector3.Zero;
        // Moving 0.03 against the pull in 1/60 s is 1.8 units/s and is allowed. Moving 0.08 in the
        // same time is 4.8 units/s and is refused.
        Assert.True(sim.InteriorDriftOk(s, at, at - new Godot.Vector3(0.03f, 0, 0), 1f / 60f));
        Assert.False(sim.InteriorDriftOk(s, at, at - new Godot.Vector3(0.08f, 0, 0), 1f / 60f));
    }

    [Fact]
    public void TheSeatRequestStandsASeatedSenderAndSitsAStandingOne()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid();
        var sim = new RaidSim(Manifest(raid, player, Guid.NewGuid()), System.Text.Encoding.UTF8.GetBytes(Secret), null!);
        // JoinLocal seats the player, so SeatSlot starts at zero or above. A Seat action from a
        // seated sender stands them, whatever its argument.
        var p = sim.JoinLocal(player);
        int seat = p.SeatSlot;
        Assert.True(seat >= 0);
        sim.PlayerAction(p, ActionKind.Seat, 0);
        Assert.True(p.SeatSlot < 0);
        // Seat with the remembered slot sits the standing player there again; CrewInteract then
        // stands them.
        sim.PlayerAction(p, ActionKind.Seat, seat);
        Assert.Equal(seat, p.SeatSlot);
        sim.PlayerAction(p, ActionKind.CrewInteract, 0);
        Assert.True(p.SeatSlot < 0);
    }

    [Fact]
    public async Task AResultTheApiCouldNotTakeIsSpooledAndPostedByTheNextFlush()
    {
        // A result with no players or ships and minimal stats.
        var result = new RaidResult(Guid.NewGuid(), Guid.NewGuid(), [], [], [], new RaidStats(60, 0, 0, 0, 0));
        int port;
        // Briefly listens on port 0 to learn a free TCP port, then stops, so the first post finds
        // nothing listening and Result returns false.
        using (var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0))
        { probe.Start(); port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port; }
        var api = new InternalApi($"http://127.0.0.1:{port}", "key-1", "srv-1", "any");

        Assert.False(await api.Result(result));
        // Spool writes the result to SpoolDir as "{RaidId}.json", which the flush later posts and
        // removes.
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
        // The flush should post the spooled file to the raid's result endpoint with the server key
        // and delete the file.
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
        // Only the first /assignment request gets the manifest as JSON. Later GETs get 204 and
        // other requests 200, so the second Assignment call returns null.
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
        // The heartbeat body is captured by the listener and then checked for protocol 19 and the
        // raid id list.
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

/// <summary>The program started with `--server`, as its own process, against the API stand-in.</summary>
public class RaidServerProgramTests(GameApiFixture api) : IClassFixture<GameApiFixture>
{
    [Fact]
    public async Task ARaidQueuedThroughTheApiRunsOnTheServerAndItsResultIsPosted()
    {
        // This class has no static constructor, so the content folder is set here.
        Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", Brarato.GameApi.GameApiHost.ContentDir());
        // Registers a uniquely named pilot and builds a ship from the first hangar blueprint whose
        // isValid reads "true". It then takes a party through settings, assignment and ready, and
        // queues it for protocol 19; the ticket carries the raid id.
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

        int port;
        using (var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0)))
            port = ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // A temporary XDG_DATA_HOME for the server process, so any result it spools as JSON lands
        // here. The final check expects no JSON file under it.
        var data = Directory.CreateTempSubdirectory("brarato-server-");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // Runs BraratoGame.dll with dotnet as a one-raid server on the free UDP port. The server
        // id is built from the first eight characters of the raid id.
        foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "BraratoGame.dll"),
                     "--server", "--once", "--port", port.ToString(), "--api", api.Url, "--server-id", "raid-" + raidId[..8] })
            start.ArgumentList.Add(a);
        start.Environment["XDG_DATA_HOME"] = data.FullName;
        using var server = Process.Start(start)!;
        // Both output streams are read asynchronously so the child process never blocks on a full
        // pipe. Standard output is kept for the log assertion.
        var log = server.StandardOutput.ReadToEndAsync();
        _ = server.StandardError.ReadToEndAsync();
        try
        {
            // The pilot's side: the ticket names the server and carries the join token; once welcomed, the pilot leaves the raid.
            JsonNode? assigned = null;
            // Polls the ticket every 100 ms, for up to 20 s, until its state is "Assigned".
            for (var clock = Stopwatch.StartNew(); assigned == null && clock.Elapsed.TotalSeconds < 20; await Task.Delay(100))
                if ((await pilot.Get($"api/matchmaking/tickets/{ticket.Str("ticketId")}")).Data is { } t && t.Str("state") == "Assigned") assigned = t;
            Assert.NotNull(assigned);
            var client = new Brarato.Game.Client.Raid.RaidClient();
            client.Connect(assigned.Str("serverHost")!, (int)assigned.Num("serverPort"), assigned.Str("joinToken")!);
            var left = false;
            // Polls the client every 5 ms. LeaveRaid is sent once, right after the welcome, and
            // the loop ends when the client records an end or after 20 s.
            for (var clock = Stopwatch.StartNew(); client.End == null && clock.Elapsed.TotalSeconds < 20; Thread.Sleep(5))
            {
                client.Poll(0.005);
                if (client.Welcomed && !left) { client.SendAction(ActionKind.LeaveRaid); left = true; }
            }
            client.Close();
            // Leaving shows on the client as a Disconnected end. The --once server should then
            // exit by itself within 20 s.
            Assert.Equal(EndReason.Disconnected, client.End?.Reason);
            Assert.True(server.WaitForExit(20_000));
        }
        finally { if (!server.HasExited) server.Kill(); }

        // After leaving, the report shows the raid finished with the pilot "Disconnected", and the
        // hangar lists no ships.
        Assert.Equal(0, server.ExitCode);
        Assert.Contains($"result posted for raid {raidId}", await log);
        var report = (await pilot.Get($"api/raids/{raidId}/report")).Data;
        Assert.Equal("Finished", report.Str("status"));
        Assert.Equal("Disconnected", report.Obj("report").Obj("players").Obj(pilot.PlayerId!).Str("outcome"));
        Assert.Empty((await pilot.Get("api/hangar")).Data.Arr("ships"));
        Assert.Empty(Directory.GetFiles(data.FullName, "*.json", SearchOption.AllDirectories));
        data.Delete(true);
    }
}
