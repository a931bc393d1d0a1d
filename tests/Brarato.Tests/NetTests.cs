/*
 * Feeds server messages straight into a GameClient and checks what the client mirrors and which
 * events it raises. Most tests use no network at all. Send writes each message with its own Write
 * method into a LiteNetLib buffer and passes a reader over it to Receive, so the message encoding
 * is exercised end to end. Each test makes its own client in a using block. The last test starts a
 * real LiteNetLib server on loopback to see a refusal reason arrive through a disconnect.
 */
using System.Net;
using System.Numerics;
using Brarato.Core.Circuits;
using Brarato.Core.Items;
using Brarato.Core.Players;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using LiteNetLib;
using LiteNetLib.Utils;
using Xunit;

namespace Brarato.Tests;

public class NetTests
{
    /// <summary>
    /// Shared by every test and passed to each GameClient. Block ids such as stone and air come
    /// from it.
    /// </summary>
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();

    /// <summary>Writes a message as a server would and hands the packet to the client.</summary>
    private static void Send(GameClient client, Action<NetDataWriter> write)
    {
        // The reader is built over the writer's buffer, so Receive sees exactly the bytes just
        // written.
        var w = new NetDataWriter();
        write(w);
        client.Receive(new NetDataReader(w));
    }

    [Fact]
    public void TerrainMessagesChangeTheMirroredWorldAndAnUnloadForgetsTheColumn()
    {
        using var client = new GameClient(Blocks);
        var stone = Blocks.Id("granite_like");
        var air = Blocks.Id("air");
        var origin = new ChunkPos(0, 0, 0);
        var block = new BlockPos(3, 4, 5);
        ChunkPos? arrived = null;
        (BlockPos, ushort)? changed = null;
        (int, int)? unloaded = null;
        // Collects every id raised by RemainsChanged, so the test can count how many times it
        // fired.
        var remainsGone = new List<int>();
        client.ChunkArrived += p => arrived = p;
        client.BlockChanged += (p, b) => changed = (p, b);
        client.ColumnUnloaded += (x, z) => unloaded = (x, z);
        client.RemainsChanged += remainsGone.Add;

        // A chunk at the origin filled entirely with stone, so any block inside it, such as
        // (3,4,5), reads back as stone.
        Send(client, new ChunkDataMessage(origin, ChunkSerializer.Serialize(new Chunk(origin, new PaletteStorage(stone))), []).Write);
        Assert.Equal(origin, arrived);
        Assert.Equal(stone, client.World.GetBlock(block));

        Send(client, new BlockChangedMessage(block, air).Write);
        Assert.Equal((block, air), changed);
        Assert.Equal(air, client.World.GetBlock(block));

        // Damage and partial fills are kept in their own maps keyed by block position, separate
        // from the world's blocks.
        Send(client, new BlockDamageMessage(new BlockPos(1, 1, 1), 0.5f).Write);
        Send(client, new PartialFillMessage(new BlockPos(2, 1, 1), stone, 0.25f).Write);
        Assert.Equal(0.5f, client.Damage[new BlockPos(1, 1, 1)]);
        Assert.Equal((stone, 0.25f), client.Partials[new BlockPos(2, 1, 1)]);

        // Remains id 4 arrives, and then goes with the unloaded column at 0,0. Its event therefore
        // fires twice, which is why the list below holds 4 twice.
        Send(client, new RemainsMessage(4, new Vector3(1, 1, 1), "Ann", 3f).Write);
        Send(client, new ColumnUnloadMessage(0, 0).Write);
        Assert.Equal((0, 0), unloaded);
        // Unloading column (0,0) drops the origin chunk from the mirrored world as well as
        // clearing the remains.
        Assert.Null(client.World.TryGetChunk(origin));
        Assert.Empty(client.Remains);
        Assert.Equal([4, 4], remainsGone);
    }

    [Fact]
    public void WelcomeJoinSnapshotAndLeaveFollowThePlayers()
    {
        using var client = new GameClient(Blocks);
        RemotePlayer? joined = null;
        int? left = null;
        client.PlayerJoined += p => joined = p;
        client.PlayerLeft += id => left = id;

        // The welcome sets the client's own player id, the local body's position and the spawn
        // yaw.
        Send(client, new WelcomeMessage(Protocol.Version, 7, new Vector3(1, 2, 3), 0.5f).Write);
        Assert.Equal(7, client.PlayerId);
        Assert.Equal(new Vector3(1, 2, 3), client.LocalBody.Position);
        Assert.Equal(0.5f, client.SpawnYaw);

        Send(client, new PlayerJoinedMessage(9, "Ann").Write);
        Assert.Equal("Ann", joined?.Name);
        // The snapshot's player list updates remote player 9's latest position, life state and
        // crouch flag.
        Send(client, new SnapshotMessage(30, 0, new Vector3(1, 2, 3), Vector3.Zero, true, false,
            [new PlayerState(9, new Vector3(4, 5, 6), 1f, 0f, LifeState.Down, true)]).Write);
        var ann = client.RemotePlayers[9];
        Assert.Equal(new Vector3(4, 5, 6), ann.Latest.Position);
        Assert.Equal(LifeState.Down, ann.State);
        Assert.True(ann.Crouching);

        // Leaving raises PlayerLeft with the id and also removes the player from RemotePlayers.
        Send(client, new PlayerLeftMessage(9).Write);
        Assert.Equal(9, left);
        Assert.Empty(client.RemotePlayers);
    }

    [Fact]
    public void AfterConnectingAgainTheSnapshotsOfARestartedServerAreTaken()
    {
        using var client = new GameClient(Blocks);
        Send(client, new WelcomeMessage(Protocol.Version, 7, new Vector3(1, 2, 3), 0f).Write);
        Send(client, new PlayerJoinedMessage(9, "Ann").Write);
        // The first session's snapshot is numbered 500 and the later one only 30. The later
        // snapshot must still move Ann after Connect starts a new session.
        Send(client, new SnapshotMessage(500, 0, new Vector3(1, 2, 3), Vector3.Zero, true, false,
            [new PlayerState(9, new Vector3(4, 5, 6), 0f, 0f, LifeState.Alive, false)]).Write);

        // Nothing listens on port 9. The messages after this call are fed in directly, as if they
        // came from a restarted server.
        client.Connect("127.0.0.1", 9, "Tester");
        Send(client, new WelcomeMessage(Protocol.Version, 7, new Vector3(1, 2, 3), 0f).Write);
        Send(client, new PlayerJoinedMessage(9, "Ann").Write);
        Send(client, new SnapshotMessage(30, 0, new Vector3(1, 2, 3), Vector3.Zero, true, false,
            [new PlayerState(9, new Vector3(7, 8, 9), 0f, 0f, LifeState.Alive, false)]).Write);
        Assert.Equal(new Vector3(7, 8, 9), client.RemotePlayers[9].Latest.Position);
    }

    [Fact]
    public void PackVitalsClockAndToolPaceReplaceWhatTheClientShows()
    {
        using var client = new GameClient(Blocks);
        var raised = new List<string>();
        client.InventoryChanged += () => raised.Add("inventory");
        client.VitalsChanged += () => raised.Add("vitals");
        client.ToolPaceChanged += () => raised.Add("pace");

        // The inventory holds one 2 kg flint entry, and the axe's condition is kept by item name.
        Send(client, new InventoryMessage([("flint", 2f)], [new ToolCondition("axe", 0.25f, EdgeState.Blunted)]).Write);
        Send(client, new VitalsMessage(LifeState.Dead, 0f, 0.5f, 0.5f, 1f, false, DeathCause.Fall, true).Write);
        Send(client, new TimeMessage(5000, 600).Write);
        Send(client, new ToolPaceMessage(4, true).Write);

        Assert.Equal([("flint", 2f)], client.Inventory);
        Assert.Equal(EdgeState.Blunted, client.ToolConditions["axe"].Edge);
        Assert.Equal(LifeState.Dead, client.State);
        Assert.Equal(DeathCause.Fall, client.Vitals?.Cause);
        Assert.Equal(600, client.DaySeconds);
        // WorldSeconds is checked as a range because the client's clock can move on after the time
        // message arrives.
        Assert.InRange(client.WorldSeconds, 5000, 5010);
        Assert.Equal(4, client.ToolPace);
        Assert.True(client.CanSetToolPace);
        // Each message raises its own event in the order received. The time message raises none of
        // the three events listened to here.
        Assert.Equal(["inventory", "vitals", "pace"], raised);
    }

    [Fact]
    public void ThingsInTheWorldComeAndGoWithTheirEvents()
    {
        using var client = new GameClient(Blocks);
        var at = new BlockPos(10, 2, 10);
        var fixtures = new List<bool>();
        var points = new List<string>();
        var sites = new List<int>();
        var haulers = new List<int>();
        client.FixtureChanged += (_, structural) => fixtures.Add(structural);
        client.RespawnPointChanged += points.Add;
        client.BuildSiteChanged += sites.Add;
        client.HaulerChanged += haulers.Add;

        // The fixture's first appearance raises the flag as true, the change to an existing
        // fixture raises false, and the removal raises true again.
        Send(client, new FixtureMessage(at, FixtureKind.Lamp, "lamp", 1, false, false, 0, 0, 0).Write);
        Send(client, new FixtureMessage(at, FixtureKind.Lamp, "lamp", 1, true, false, 1, 2, 0.5f).Write);
        Assert.True(client.Fixtures[at].On);
        // Kind None with an empty item removes the fixture at that block.
        Send(client, new FixtureMessage(at, FixtureKind.None, "", 0, false, false, 0, 0, 0).Write);
        Assert.Empty(client.Fixtures);
        Assert.Equal([true, false, true], fixtures);

        Send(client, new RespawnPointMessage("Ann", at, true, 2).Write);
        // Respawn points are looked up by lower-cased name, so "Ann" is stored under "ann". The
        // event passes the name as it was sent.
        Assert.Equal(at, client.RespawnPoints["ann"].Position);
        Send(client, new RespawnPointMessage("Ann", at, false, 0).Write);
        Assert.Empty(client.RespawnPoints);
        Assert.Equal(["Ann", "Ann"], points);

        Send(client, new BuildSiteMessage(5, "hut", at, 1, "Ann", [[0.5f]]).Write);
        Assert.Equal("hut", client.BuildSites[5].Blueprint);
        // The Removed flag drops the site, and both messages raise the event with id 5.
        Send(client, new BuildSiteMessage(5, "hut", at, 1, "Ann", [], Removed: true).Write);
        Assert.Empty(client.BuildSites);
        Assert.Equal([5, 5], sites);

        // LoadKg comes from the load list, here 30 kg of sand. The Removed message below drops the
        // hauler.
        Send(client, new HaulerMessage(3, "barrow", "Ann", Vector3.One, 0, "", 80, 20, false, false, [("sand", 30f)]).Write);
        Assert.Equal(30f, client.Haulers[3].LoadKg);
        Send(client, new HaulerMessage(3, "barrow", "Ann", Vector3.One, 0, "", 80, 20, false, false, [], Removed: true).Write);
        Assert.Empty(client.Haulers);
        Assert.Equal([3, 3], haulers);
    }

    [Fact]
    public void AStationStateWithItsPagesReadsBackAndAClosedPageClearsIt()
    {
        using var client = new GameClient(Blocks);
        var place = new BlockPos(1, 2, 3);
        var changes = 0;
        client.StationChanged += () => changes++;
        // A state with most optional pages set, so each page's trip through Write and Receive is
        // checked. Washer is left unset on purpose.
        var state = new StationStateMessage(place, StationKind.Smithy, true, 900, true, 0.5f, 1000, "hot",
            [new StationEntry("iron_bar", 2, StationPlace.Crucible)])
        {
            Pumping = true,
            Watching = ["Bo"],
            Queue = [new StationJob(BenchJobKind.Sharpen, "axe", 2, 5, "keen")],
            InHand = 0,
            Log = [new StationLogLine("1:00", "lit")],
            Rack = [new RackEntry("mould", "blade", 1, 30, false)],
            Tester = new TesterState("rod", 10, 2, 0, 0, "fine", [new TesterResult("bend", "rod", "held")]),
            Smithy = new SmithyState([new SmithyPieceView("iron_bar", 1, 800, 900)], SmithyPieceView.None, AnvilWork.Plate,
                3, 10, "anvil", 1, 2, 3, true, [new AnvilChoice(AnvilWork.Wire, "")], [new ItemAmount { Item = "nail", Kg = 0.5 }]),
            Flue = new FlueState(new BlockPos(1, 3, 3), null, 1, 0.5f, 2, "warm", 0, 0, SmokeKind.Pale),
        };

        Send(client, state.Write);
        var shown = client.Station!;
        Assert.Equal((StationKind.Smithy, true, true, 900f), (shown.Kind, shown.Lit, shown.Pumping, shown.TemperatureC));
        Assert.Equal(["Bo"], shown.Watching);
        Assert.Equal(StationPlace.Crucible, shown.Contents[0].Place);
        Assert.Equal(state.Queue[0], shown.Queue[0]);
        Assert.Equal(state.Rack[0], shown.Rack[0]);
        Assert.Equal("held", shown.Tester!.Results[0].Reading);
        Assert.Equal((AnvilWork.Plate, 10, true), (shown.Smithy!.Work, shown.Smithy.StrikesNeeded, shown.Smithy.DrawPlate));
        Assert.Equal(state.Smithy.Places[0], shown.Smithy.Places[0]);
        Assert.Equal("nail", shown.Smithy.Made[0].Item);
        Assert.False(shown.Flue!.Joined);
        Assert.Equal(SmokeKind.Pale, shown.Flue.Smoke);
        // A page left unset in the message comes back as null.
        Assert.Null(shown.Washer);
        Assert.Equal([new StationLogLine("1:00", "lit")], client.StationLog);

        // The same state with Open set to false closes the station view and clears its log. Both
        // messages count as changes.
        Send(client, (state with { Open = false }).Write);
        Assert.Null(client.Station);
        Assert.Empty(client.StationLog);
        Assert.Equal(2, changes);
    }

    [Fact]
    public void NoticesReadingsSoundsAndPatternsRaiseWhatTheViewsListenFor()
    {
        using var client = new GameClient(Blocks);
        var heard = new List<string>();
        client.NoticeReceived += heard.Add;
        client.ReadingStarted += s => heard.Add($"started {s}");
        client.ReadingFailed += s => heard.Add($"failed {s}");
        client.SoundHeard += s => heard.Add($"sound {s.Cue}");
        client.PatternsChanged += () => heard.Add("patterns");

        Send(client, new NoticeMessage("Ann arrived.").Write);
        Send(client, new ReadingMessage(ReadingStage.Started, 2, null, "").Write);
        Send(client, new ReadingMessage(ReadingStage.Failed, 0, null, "Too dark.").Write);
        Send(client, new SoundMessage(Vector3.One, SoundCue.Snap).Write);
        Send(client, new PatternsMessage([("Blade", "blade_1")]).Write);

        // Each message kind raises its own event, in the order it was sent.
        Assert.Equal(["Ann arrived.", "started 2", "failed Too dark.", "sound Snap", "patterns"], heard);
        Assert.Equal([("Blade", "blade_1")], client.Patterns);
        // PatternsVersion is 1 after the one patterns message.
        Assert.Equal(1, client.PatternsVersion);
    }

    [Fact]
    public void APacketOfAnUnknownKindOrThatDoesNotReadIsReportedAsAFault()
    {
        using var client = new GameClient(Blocks);
        var faults = new List<string>();
        client.Faulted += faults.Add;

        // A packet whose only byte is no known message type; the fault text names the number in
        // brackets.
        Send(client, w => w.Put((byte)7));
        // A Vitals packet with a life-state byte of 200 and a short tail that does not read back
        // as a valid message. No vitals are stored as a result.
        Send(client, w =>
        {
            w.Put((byte)MessageType.Vitals);
            w.Put((byte)200);
            for (var i = 0; i < 4; i++) w.Put(1f);
            w.Put((byte)0);
            w.Put((byte)0);
        });

        Assert.Equal(2, faults.Count);
        Assert.Contains("(7)", faults[0]);
        Assert.Contains("Vitals", faults[1]);
        Assert.Null(client.Vitals);
    }

    [Fact]
    public void ARefusalGivesItsReason()
    {
        var listener = new EventBasedNetListener();
        var server = new NetManager(listener);
        // The server accepts only connections presenting the protocol key. It answers a Hello by
        // disconnecting with a RejectedMessage as the disconnect data, which the client shows as
        // its reason.
        listener.ConnectionRequestEvent += request => request.AcceptIfKey(Protocol.ConnectionKey);
        listener.NetworkReceiveEvent += (peer, reader, _, _) =>
        {
            if (reader.GetByte() != (byte)MessageType.Hello) return;
            var refusal = new NetDataWriter();
            new RejectedMessage("That name is taken.").Write(refusal);
            peer.Disconnect(refusal);
        };
        // Port 0 lets the system choose the port, and LocalPort then gives the one it chose.
        Assert.True(server.Start(IPAddress.Loopback, IPAddress.IPv6Loopback, 0));
        using var client = new GameClient(Blocks);
        try
        {
            client.Connect("127.0.0.1", server.LocalPort, "Ann");
            // Polls both sides up to 300 times, 10 ms apart, for about 3 s, until the client has a
            // disconnect reason.
            for (var i = 0; i < 300 && client.DisconnectReason is null; i++)
            {
                server.PollEvents();
                client.Poll();
                Thread.Sleep(10);
            }
        }
        finally
        {
            // Stopping the server in finally frees its socket even if connecting or polling
            // throws.
            server.Stop();
        }

        Assert.Equal("That name is taken.", client.DisconnectReason);
        // A refused client never becomes ready.
        Assert.False(client.IsReady);
    }
}
