/*
 * End-to-end tests that run a real server on a background thread and drive it through one or more
 * game clients over the loopback network. Each test instance starts its own server, which picks
 * its port from 0 and spawns players near (600, -600), so every fact gets fresh state. The tests
 * first wait for a client to be ready and for the ground under it to load. They then send requests
 * and poll until the client's mirrored state, notices or events show the server's answer. Expected
 * values are often worked out with the same rule classes the server uses, so a test checks what
 * arrives against what those rules would say.
 */
using System.Numerics;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Players;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Brarato.VoxelServer;
using Xunit;

namespace Brarato.Tests;

/// <summary>
/// xUnit creates one instance per fact, so the constructor and Dispose bracket each test with its
/// own server, run thread and client list.
/// </summary>
public sealed class VoxelServerTests : IDisposable
{
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();
    /// <summary>
    /// Port 0 lets the server pick a free port, which Connect reads back from Port; a view radius
    /// of 1 keeps the chunks each client must load before Ready returns small.
    /// </summary>
    private readonly Server _server = new(0, viewRadius: 1, spawnNear: (600, -600));
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly List<GameClient> _clients = new();

    public VoxelServerTests()
    {
        // Start runs before the thread so that Port is bound by the time any test calls Connect.
        _server.Start();
        _thread = new Thread(() => _server.Run(_stop.Token)) { IsBackground = true };
        _thread.Start();
    }

    public void Dispose()
    {
        // Clients are dropped first, then the run loop is cancelled and joined, so the server is
        // disposed only after Run has returned on its thread.
        foreach (var client in _clients) client.Dispose();
        _stop.Cancel();
        _thread.Join();
        _server.Dispose();
    }

    /// <summary>
    /// Every client is tracked in _clients so Dispose closes it even when an assertion fails
    /// partway through a test; the default token stands for one PC, and tests pass a second token
    /// to act as a different machine.
    /// </summary>
    private GameClient Connect(string name, string token = "pc-a", string key = "")
    {
        var client = new GameClient(Blocks);
        _clients.Add(client);
        client.Connect("127.0.0.1", _server.Port, name, token, key);
        return client;
    }

    /// <summary>
    /// The condition is checked before each poll, so a condition that sends a request, such as a
    /// hit, is repeated every round (about every 2 ms plus its own sleep) until the server's answer
    /// shows up; on timeout the assertion reports the client's disconnect reason, which is null
    /// while still connected.
    /// </summary>
    private static void Until(GameClient client, Func<bool> done, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, $"timed out ({client.DisconnectReason})");
            client.Poll();
            Thread.Sleep(2);
        }
    }

    private static GameClient Ready(GameClient client)
    {
        // Besides the handshake this waits for the chunk holding the feet and the chunk below it,
        // because tests read the ground under the player straight away and GetBlock needs a loaded
        // chunk.
        Until(client, () => client.IsReady && client.World.TryGetChunk(Feet(client).Chunk) is not null
                            && client.World.TryGetChunk(Feet(client).Chunk.Offset(0, -1, 0)) is not null);
        return client;
    }

    private static BlockPos Feet(GameClient client) =>
        BlockPos.FromMeters(client.LocalBody.Position.X, client.LocalBody.Position.Y, client.LocalBody.Position.Z);

    /// <summary>The nearest block within reach that can be mined into a known item.</summary>
    private static BlockPos Minable(GameClient client)
    {
        // Searches 6 blocks down to the feet level and 4 blocks out each way (Range(-6, 7) is
        // -6..0, Range(-4, 9) is -4..4), nearest first by squared block distance. Blocks straight
        // above or below the feet (dx and dz both 0) are skipped. The block centre (p + 0.5) is
        // scaled by 0.5 before it is measured against the eye position and the protocol's reach.
        // First throws if nothing qualifies.
        var feet = Feet(client);
        var found = from dy in Enumerable.Range(-6, 7)
                    from dx in Enumerable.Range(-4, 9)
                    from dz in Enumerable.Range(-4, 9)
                    let p = feet.Offset(dx, dy, dz)
                    where client.World.TryGetChunk(p.Chunk) is not null
                          && MiningRules.CanMine(Blocks[client.World.GetBlock(p)])
                          && client.Items.Contains(Blocks[client.World.GetBlock(p)].MinedAs!)
                          && client.Items[Blocks[client.World.GetBlock(p)].MinedAs!].PlaceAs is not null
                          && (dx != 0 || dz != 0)
                          && Vector3.Distance(client.LocalBody.EyePosition, new Vector3(p.X + 0.5f, p.Y + 0.5f, p.Z + 0.5f) * 0.5f) < Protocol.MaxReachMeters
                    orderby dx * dx + dy * dy + dz * dz
                    select p;
        return found.First();
    }

    [Fact]
    public void AJoinIsWelcomedAndTheWorldAroundArrives()
    {
        var client = Ready(Connect("Ann"));
        var ground = Feet(client).Offset(0, -1, 0);

        // Checks that the spawn put the feet in an open block standing on a solid one, then waits
        // for the vitals and the day clock, which arrive after the world.
        Assert.True(Blocks.IsSolid(client.World.GetBlock(ground)));
        Assert.True(Blocks.IsOpen(client.World.GetBlock(Feet(client))));
        Until(client, () => client.Vitals is { State: LifeState.Alive } && client.DaySeconds > 0);
    }

    [Fact]
    public void ANameTakenFromAnotherPcIsRefusedAndAPasswordOpensItAnywhere()
    {
        // The first login under a name binds it to that PC token; a lower-case spelling from
        // another token is still refused, so the name match ignores case.
        var ann = Ready(Connect("Ann", "pc-a"));
        ann.Disconnect();

        var thief = Connect("ann", "pc-b");
        Until(thief, () => thief.DisconnectReason is not null);
        Assert.Contains("another PC", thief.DisconnectReason);
        Assert.False(thief.IsReady);

        // A key from SignIn.KeyFor made from the name and password lets the same name in from a
        // second PC token after the first session leaves.
        var withPassword = Ready(Connect("Bo", "pc-a", SignIn.KeyFor("Bo", "hunter2")));
        withPassword.Disconnect();
        var elsewhere = Ready(Connect("Bo", "pc-b", SignIn.KeyFor("Bo", "hunter2")));
        Assert.True(elsewhere.IsReady);
    }

    [Fact]
    public void AnOlderProtocolVersionIsRefusedWithItsReason()
    {
        // Talks raw LiteNetLib instead of GameClient so that a Hello with a version one below the
        // server's can be sent.
        var listener = new LiteNetLib.EventBasedNetListener();
        string? reason = null;
        listener.PeerConnectedEvent += peer =>
        {
            var w = new LiteNetLib.Utils.NetDataWriter();
            new HelloMessage(Protocol.Version - 1, "Cy", "pc-c").Write(w);
            peer.Send(w, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        };
        listener.PeerDisconnectedEvent += (_, info) =>
        {
            // The reason is parsed only when the disconnect data is non-empty and starts with the
            // expected byte; otherwise reason stays null.
            if (info.AdditionalData.AvailableBytes > 0 && info.AdditionalData.GetByte() == 11)
                reason = RejectedMessage.Read(info.AdditionalData).Reason;
        };
        var net = new LiteNetLib.NetManager(listener) { ChannelsCount = Protocol.ChannelCount };
        net.Start();
        net.Connect("127.0.0.1", _server.Port, Protocol.ConnectionKey);
        var end = DateTime.UtcNow.AddSeconds(10);
        // Unlike Until this loop does not assert on timeout; a missing reason makes the
        // Assert.Contains below fail instead.
        while (reason is null && DateTime.UtcNow < end) { net.PollEvents(); Thread.Sleep(2); }
        net.Stop();

        Assert.Contains($"version {Protocol.Version}", reason);
    }

    [Fact]
    public void WalkingIsSteppedByTheServerAndAgreesWithThePrediction()
    {
        var client = Ready(Connect("Ann"));
        var start = client.LocalBody.Position;

        // Thirty ticks of forward input about 16 ms apart; each Tick predicts locally and sends
        // the input, and Poll takes in the server's authoritative states.
        for (int i = 0; i < 30; i++)
        {
            client.Tick(new PlayerInput(1, 0, false, false, 0), 0);
            client.Poll();
            Thread.Sleep(16);
        }
        // Waits until the server's estimated tick is within one of the last predicted tick, so the
        // final reconciliation has been applied before the checks.
        Until(client, () => client.EstimatedServerTick > 0 && client.PredictedTick <= client.EstimatedServerTick + 1, 5);
        client.Poll();

        Assert.True(Vector3.Distance(start, client.LocalBody.Position) > 0.5f);
        // A correction offset under 0.1 means the server-stepped position and the client
        // prediction came out nearly the same.
        Assert.True(client.CorrectionOffset.Length() < 0.1f);
    }

    [Fact]
    public void MiningABlockBreaksItAndCarriesWhatItMinesAsAndFillingPutsItBack()
    {
        var client = Ready(Connect("Ann"));
        var ground = Minable(client);
        var rock = Blocks[client.World.GetBlock(ground)];
        var damaged = false;
        // Records whether damage on the target block was ever seen; a block with hardness at most
        // 0.25 may break with no damage seen, which the assertion below allows.
        client.DamageChanged += p => damaged |= p == ground && client.Damage.ContainsKey(p);

        // The hit is re-sent each round until the block reads 0 (air) on the client.
        Until(client, () =>
        {
            client.RequestHit(ground);
            Thread.Sleep(5);
            return client.World.GetBlock(ground) == 0;
        });
        Until(client, () => client.Inventory.Any(e => e.Item == rock.MinedAs));
        // Only the share not mined as the secondary item is carried, checked to one decimal place;
        // for example a 100 kg block with a 0.2 share should give 80 kg.
        Assert.Equal(rock.MassKg * (1 - (rock.AlsoMinedAs?.Share ?? 0)),
                     client.Inventory.First(e => e.Item == rock.MinedAs).Kg, 1);
        Assert.True(damaged || rock.Hardness <= 0.25);

        var item = rock.MinedAs!;
        var placed = Blocks.ByKey(client.Items[item].PlaceAs!);
        // What the block also mined as is made up at the console, for a whole block to fill.
        _server.Type(FormattableString.Invariant($"give Ann {item} {rock.MassKg * (rock.AlsoMinedAs?.Share ?? 0)}"));
        Until(client, () =>
        {
            client.RequestFill(ground, item);
            Thread.Sleep(5);
            return client.World.GetBlock(ground) != 0;
        });
        // Filling places the block of the mined item's PlaceAs key, not necessarily the block that
        // was mined.
        Assert.Equal(placed.Id, client.World.GetBlock(ground));
    }

    [Fact]
    public void WhatIsDroppedLiesAsRemainsThatCanBeTakenBack()
    {
        var client = Ready(Connect("Ann"));
        var ground = Minable(client);
        Until(client, () => { client.RequestHit(ground); Thread.Sleep(5); return client.Inventory.Count > 0; });
        // The whole carried amount of the first item is dropped, so the item should leave the
        // inventory entirely.
        var (item, kg) = client.Inventory[0];

        client.Drop(item, kg);
        Until(client, () => client.Remains.Count == 1 && client.Inventory.All(e => e.Item != item));
        var remains = client.Remains.Values.Single();
        Assert.True(remains.Dropped);
        // Dropped marks remains made by a drop; their mass must match the amount dropped to two
        // decimal places.
        Assert.Equal(kg, remains.Kg, 2);

        client.Loot(remains.Id);
        Until(client, () => client.Remains.Count == 0 && client.Inventory.Any(e => e.Item == item));
    }

    [Fact]
    public void AskedForFarTilesAreBakedFromTheGenerator()
    {
        var client = Ready(Connect("Ann"));
        var feet = Feet(client);
        // Asks for the lowest-level tile the client would want at its feet; the event handler
        // keeps the last tile that arrives.
        var key = FarLand.Wanted(feet.X, feet.Z).OrderBy(k => k.Level).First();
        FarTileMessage? tile = null;
        client.FarTileArrived += t => tile = t;

        client.RequestFarTiles([key]);
        Until(client, () => tile is not null);

        Assert.Equal(key, tile!.Key);
        // A decoded tile has one height per grid point, Points × Points in all.
        Assert.Equal(FarLand.Points * FarLand.Points, FarLand.Decode(key, tile.Data).Heights.Length);
    }

    [Fact]
    public void OtherPlayersAreAnnouncedFollowedAndSeenLeaving()
    {
        // Different PC tokens keep the two sessions from being treated as the same machine; each
        // side waits to see the other announced by name.
        var ann = Ready(Connect("Ann", "pc-a"));
        var bo = Ready(Connect("Bo", "pc-b"));
        Until(ann, () => ann.RemotePlayers.Values.Any(p => p.Name == "Bo"));
        Until(bo, () => bo.RemotePlayers.Values.Any(p => p.Name == "Ann"));
        // The id is read before disconnecting so it can be compared with the id in the leave
        // event.
        int? left = null, boId = bo.PlayerId;
        ann.PlayerLeft += id => left = id;

        bo.Disconnect();
        Until(ann, () => left is not null);
        Assert.Equal(boId, left);
        Assert.Empty(ann.RemotePlayers);
    }

    [Fact]
    public void ASavedDesignComesBackUnderItsMakersKeyAndAPlacedBlueprintMarksOutASite()
    {
        var client = Ready(Connect("Ann"));
        var piece = client.Catalog.Pieces.First(p => p.Designable).Key;

        // The two pieces sit side by side along x, which is why the origin search below needs two
        // open blocks in a row.
        client.SaveDesign("Tray", [new BlueprintPiece(piece, 0, 0, 0), new BlueprintPiece(piece, 1, 0, 0)]);
        Until(client, () => client.Designs.Count == 1);
        var design = client.Designs.Values.Single();
        // Saved designs get keys with the player-design prefix and record the saving player as
        // author.
        Assert.StartsWith(BlueprintCatalog.DesignPrefix, design.Key);
        Assert.Equal("Ann", design.Author);
        Assert.Equal(2, design.Pieces.Count);

        var feet = Feet(client);
        // The first of the three blocks east of the feet that is open along with its east
        // neighbour; First throws if none fits.
        var origin = Enumerable.Range(1, 3).Select(dx => feet.Offset(dx, 0, 0))
            .First(p => Blocks.IsOpen(client.World.GetBlock(p)) && Blocks.IsOpen(client.World.GetBlock(p.Offset(1, 0, 0))));
        client.PlaceBlueprint(design.Key, origin, 0);
        Until(client, () => client.BuildSites.Count == 1);
        var site = client.BuildSites.Values.Single();
        Assert.Equal((design.Key, origin, "Ann"), (site.Blueprint, site.Origin, site.Owner));
        // A new site starts with every fill amount at zero; Dismantle then removes it.
        Assert.All(site.Filled, f => Assert.All(f, amount => Assert.Equal(0f, amount)));

        client.BuildAction(site.Id, BuildCommand.Dismantle);
        Until(client, () => client.BuildSites.Count == 0);
    }

    /// <summary>Mines the nearest minable block until its item is carried, and gives that item.</summary>
    private static string MineOne(GameClient client)
    {
        var ground = Minable(client);
        var item = Blocks[client.World.GetBlock(ground)].MinedAs!;
        Until(client, () => { client.RequestHit(ground); Thread.Sleep(5); return client.Inventory.Any(e => e.Item == item); });
        return item;
    }

    /// <summary>Places a built-in station blueprint beside the player and fills it with a carried item, or with all it needs.</summary>
    private static BlockPos BuildStation(GameClient client, string key, string item)
    {
        var feet = Feet(client);
        // Tries the four blocks beside the feet at foot level and uses the first open one.
        var origin = new[] { feet.Offset(1, 0, 0), feet.Offset(-1, 0, 0), feet.Offset(0, 0, 1), feet.Offset(0, 0, -1) }
            .First(p => Blocks.IsOpen(client.World.GetBlock(p)));
        client.PlaceBlueprint(key, origin, 0);
        Until(client, () => client.BuildSites.Count == 1);
        // With an item the site is fed that carried item; with an empty item string it is sent
        // Take instead. Either way the test waits for the site to finish and a block to stand at
        // its origin.
        client.BuildAction(client.BuildSites.Keys.Single(), item.Length > 0 ? BuildCommand.Add : BuildCommand.Take, 0, item);
        Until(client, () => client.BuildSites.Count == 0 && client.World.GetBlock(origin) != 0);
        return origin;
    }

    [Fact]
    public void AStationBlueprintBuildsAStationWhoseRuleRunsItsPage()
    {
        var client = Ready(Connect("Ann"));
        var rock = MineOne(client);
        // The spawn area is expected to give one of these two stones, which the furnace blueprint
        // is built from.
        Assert.Contains(rock, new[] { "granite_like", "limestone" });
        var furnace = BuildStation(client, "furnace", rock);
        Assert.Equal("furnace", Blocks[client.World.GetBlock(furnace)].Key);
        var notices = new List<string>();
        client.NoticeReceived += notices.Add;

        client.StationAction(furnace, StationCommand.Open);
        // Opening sends the station's page; it must be a furnace and unlit.
        Until(client, () => client.Station is { Kind: StationKind.Furnace, Lit: false });
        client.StationAction(furnace, StationCommand.PutIn, rock, 5);
        Until(client, () => client.Station!.Contents.Any(c => c.Item == rock && Math.Abs(c.Kg - 5) < 0.01));
        client.StationAction(furnace, StationCommand.Light);
        // Lighting with only rock inside brings a notice mentioning fuel and leaves the furnace
        // unlit.
        Until(client, () => notices.Any(n => n.Contains("fuel")));
        Assert.False(client.Station!.Lit);

        client.StationAction(furnace, StationCommand.TakeOut, rock);
        Until(client, () => client.Station!.Contents.All(c => c.Item != rock));
    }

    [Fact]
    public void KnappingIsJudgedByTheKnappingRules()
    {
        var client = Ready(Connect("Ann"));
        var rock = MineOne(client);
        var notices = new List<string>();
        client.NoticeReceived += notices.Add;

        client.Knap(rock, rock, "flake");
        // The expected refusal is worked out from the client's own view of items and carried
        // kilograms, and the server's single notice must match it word for word.
        var expected = Knapping.Refusal(client.Items, i => client.Inventory.Where(e => e.Item == i).Sum(e => e.Kg), rock, rock, "flake");
        Until(client, () => notices.Count > 0);
        Assert.Equal(expected, notices.Single());
    }

    [Fact]
    public void ACarriedToolIsInspectedAndThePaceIsSet()
    {
        var client = Ready(Connect("Ann"));
        var rock = MineOne(client);

        client.InspectTool(rock);
        Until(client, () => client.Inspection is not null);
        Assert.Equal(rock, client.Inspection!.Tool);
        // An inspection lists one entry per WorkKind value.
        Assert.Equal(Enum.GetValues<WorkKind>().Length, client.Inspection.Works.Count);

        client.SetToolPace(100);
        // Asking for a pace of 100 is expected to end at ToolRules.MaxToolPace, with
        // CanSetToolPace true.
        Until(client, () => client.ToolPace == ToolRules.MaxToolPace && client.CanSetToolPace);
    }

    [Fact]
    public void APieceIsSetOnlyWhereThePieceRulesLetItAndALockIsAskedOfItsPiece()
    {
        var client = Ready(Connect("Ann"));
        var rock = MineOne(client);
        var notices = new List<string>();
        client.NoticeReceived += notices.Add;
        var space = Feet(client).Offset(1, 0, 0);

        client.SetPiece(rock, space, PieceSlot.Floor);
        // PieceRules.CanSet run on the client's world gives the text the server's notice must
        // equal; the space must stay empty.
        var expected = PieceRules.CanSet(client.World, space, new Piece(PieceSlot.Floor, rock), client.Items);
        Until(client, () => notices.Count > 0);
        Assert.Equal(expected, notices[0]);
        Assert.Null(client.World.PiecesAt(space));

        client.LockAction(space, PieceSlot.Floor, LockCommand.Show);
        Until(client, () => notices.Count > 1);
        // Asking about a lock in a slot that holds nothing brings a notice mentioning no piece.
        Assert.Contains("no piece", notices[1]);
    }

    [Fact]
    public void NotesAreKeptInTheNotebookAndAReadingNeedsASpectrometer()
    {
        var client = Ready(Connect("Ann"));
        string? failed = null;
        client.ReadingFailed += text => failed = text;

        client.NotebookAction(NotebookCommand.NewNote);
        Until(client, () => client.Notebook.Notes.Count == 1);
        var note = client.Notebook.Notes[0];
        // A write names the note by id and carries both title and text.
        client.NotebookAction(NotebookCommand.WriteNote, "Ore", "Red streaks by the river", note.Id);
        Until(client, () => client.Notebook.Notes[0].Text == "Red streaks by the river");
        Assert.Equal("Ore", client.Notebook.Notes[0].Title);

        // The analysis is tried on the block under the feet; the failure text must name the
        // spectrometer.
        client.Analyse("spectrometer", Feet(client).Offset(0, -1, 0));
        Until(client, () => failed is not null);
        Assert.Contains("spectrometer", failed);
    }

    [Fact]
    public void RockGroundInAMortarFillsTheGoldPanAndTipsBackWashedOrNot()
    {
        var client = Ready(Connect("Ann"));
        var rock = MineOne(client);
        // An empty item string makes BuildStation send Take rather than feeding a carried item.
        var mortar = BuildStation(client, "mortar", "");
        client.StationAction(mortar, StationCommand.Open);
        client.StationAction(mortar, StationCommand.PutIn, rock, 1);
        // Waits until the kilogram put in shows in the washer's input, allowing for float
        // rounding.
        Until(client, () => client.Station is { Kind: StationKind.StoneMortar, Washer.InKg: > 0.99f });
        Until(client, () =>
        {
            // Grinding is asked for again every 100 ms until more than 0.2 kg is done.
            client.StationAction(mortar, StationCommand.Grind, "", 1);
            Thread.Sleep(100);
            return client.Station!.Washer!.DoneKg > 0.2f;
        });
        var grit = client.Station!.Washer!.DoneItem!;
        client.StationAction(mortar, StationCommand.TakeOutDone);
        Until(client, () => client.Inventory.Any(e => e.Item == grit));

        client.Pan(PanCommand.Fill, item: grit);
        // The pan holds the ground item once filled; tipping must empty it.
        Until(client, () => client.PanState.Item == grit && client.PanState.Kg > 0);
        client.Pan(PanCommand.Tip);
        Until(client, () => client.PanState.IsEmpty);
    }

    [Fact]
    public void ADepositBoxOpensItsLedgerAndTakesOnlyBlock13()
    {
        // A second server is spawned near a deposit box the terrain generator places, so the
        // fixture's own server is not used here.
        var box = new Brarato.Core.World.Generation.TerrainGenerator(1, Blocks).DepositBoxAt(1, 0);
        // The using declarations end at the close of the method, after the finally block has
        // cancelled and joined the run thread.
        using var server = new Server(0, viewRadius: 1, spawnNear: box);
        server.Start();
        using var stop = new CancellationTokenSource();
        var thread = new Thread(() => server.Run(stop.Token)) { IsBackground = true };
        thread.Start();
        try
        {
            var client = new GameClient(Blocks);
            // Added to _clients so the fixture's Dispose closes it too.
            _clients.Add(client);
            client.Connect("127.0.0.1", server.Port, "Ann", "pc-a");
            Ready(client);
            var boxId = Blocks.ByKey("deposit_box").Id;
            var feet = Feet(client);
            // Finds the nearest deposit box block within 4 blocks each way of the feet; First
            // throws if there is none.
            var place = (from dx in Enumerable.Range(-4, 9) from dy in Enumerable.Range(-4, 9) from dz in Enumerable.Range(-4, 9)
                         let p = feet.Offset(dx, dy, dz)
                         where client.World.GetBlock(p) == boxId
                         orderby dx * dx + dy * dy + dz * dz
                         select p).First();
            var notices = new List<string>();
            client.NoticeReceived += notices.Add;

            client.EconomyAction(place, EconomyCommand.Open);
            // Opening a box, as opposed to a market, shows the ledger with a zero balance for a
            // new player.
            Until(client, () => client.Economy is { Market: false, BalanceMilligrams: 0 });
            client.EconomyAction(place, EconomyCommand.BoxDeposit);
            Until(client, () => notices.Count > 0);
            Assert.Contains("Block-13", notices[0]);
            // Paying an unknown name is refused with a notice mentioning no one.
            client.EconomyAction(place, EconomyCommand.Pay, "Nobody", 1000);
            Until(client, () => notices.Count > 1);
            Assert.Contains("no one", notices[1]);
        }
        finally
        {
            stop.Cancel();
            thread.Join();
        }
    }

    [Fact]
    public void WhatAPlayerHoldsIsSeenByOthersAndWaterIsDrunkOnlyWithRoomForIt()
    {
        var ann = Ready(Connect("Ann", "pc-a"));
        var bo = Ready(Connect("Bo", "pc-b"));
        var rock = MineOne(ann);
        var notices = new List<string>();
        ann.NoticeReceived += notices.Add;

        ann.Hold(rock);
        // The second client learns what the first holds through its appearance table, keyed by the
        // first player's id.
        Until(bo, () => bo.Appearances.TryGetValue(ann.PlayerId!.Value, out var look) && look.Held == rock);

        var feet = Feet(ann);
        // Looks 6 blocks out in x and z and from 6 below to 2 above the feet for a liquid block
        // within reach, with the same half-scale block centre as Minable.
        var water = (from dx in Enumerable.Range(-6, 13) from dy in Enumerable.Range(-6, 9) from dz in Enumerable.Range(-6, 13)
                     let p = feet.Offset(dx, dy, dz)
                     where Blocks.IsLiquid(ann.World.GetBlock(p))
                           && Vector3.Distance(ann.LocalBody.EyePosition, new Vector3(p.X + 0.5f, p.Y + 0.5f, p.Z + 0.5f) * 0.5f) < Protocol.MaxReachMeters
                     select p).First();
        ann.Drink(water);
        Until(ann, () => notices.Count > 0);
        // The first notice after drinking is expected to mention fill.
        Assert.Contains("fill", notices[0]);
    }

    [Fact]
    public void ABlowWithinReachHurtsTheOtherPlayerByTheCombatRules()
    {
        var ann = Ready(Connect("Ann", "pc-a"));
        var bo = Ready(Connect("Bo", "pc-b"));
        Until(bo, () => bo.Vitals is not null);
        // Yaw 0 faces -Z: for a direction d, Atan2(-d.X, -d.Z) turns the body to point along d.
        float Yaw(Vector3 d) => MathF.Atan2(-d.X, -d.Z);
        Vector3 Apart() => bo.LocalBody.Position - ann.LocalBody.Position;

        var end = DateTime.UtcNow.AddSeconds(10);
        // Walks the first player towards the second at half input until they are within 0.45
        // horizontally or 10 seconds pass.
        while (new Vector2(Apart().X, Apart().Z).Length() > 0.45f && DateTime.UtcNow < end)
        {
            ann.Tick(new PlayerInput(0.5f, 0, false, false, Yaw(Apart())), 0);
            ann.Poll();
            bo.Poll();
            Thread.Sleep(16);
        }
        // Twenty idle ticks bring the walker to a stop, then the prediction is let catch up with
        // the server before the swing.
        for (int i = 0; i < 20; i++) { ann.Tick(new PlayerInput(0, 0, false, false, 0), 0); ann.Poll(); Thread.Sleep(16); }
        Until(ann, () => ann.PredictedTick <= ann.EstimatedServerTick + 1, 5);
        bool landed = false;
        ann.SwingSeen += swing => landed |= swing.PlayerId == ann.PlayerId && swing.Landed;

        // Aims from the eye at a point 1.3 above the target's position; pitch is the arcsine of
        // the aim's vertical share of its length.
        var aim = bo.LocalBody.Position + new Vector3(0, 1.3f, 0) - ann.LocalBody.EyePosition;
        ann.Attack(bo.PlayerId!.Value, Yaw(aim), MathF.Asin(aim.Y / aim.Length()));
        // The target's health must drop below 1, and the attacker must also see its own swing
        // reported as landed.
        Until(bo, () => bo.Vitals!.Value.Health < 1f);
        Until(ann, () => landed);
    }

    [Fact]
    public void ABenchQueuesWhatItCanMakeAndSaysWhatItWaitsFor()
    {
        var client = Ready(Connect("Ann"));
        var rock = MineOne(client);
        var bench = BuildStation(client, "tool_bench", rock);
        var notices = new List<string>();
        client.NoticeReceived += notices.Add;
        client.StationAction(bench, StationCommand.Open);
        Until(client, () => client.Station is { Kind: StationKind.Tools });

        // Asking for a raw stone just brings a notice; the pick head order should be queued,
        // noting what it waits for.
        client.StationAction(bench, StationCommand.Make, rock, 1);
        Until(client, () => notices.Count > 0);
        client.StationAction(bench, StationCommand.Make, "pick_head_hald", 2);
        Until(client, () => client.Station!.Queue.Count == 1 && client.Station.Queue[0].Note.StartsWith("Waiting for"));
        Assert.Equal(("pick_head_hald", 2), (client.Station!.Queue[0].Item, client.Station.Queue[0].Count));
        // Seconds per item in the queue must match OneClick.SecondsOf for that item to two decimal
        // places.
        Assert.Equal(OneClick.SecondsOf(client.Items, "pick_head_hald")!.Value, client.Station.Queue[0].SecondsEach, 2);
    }

    [Fact]
    public void AStoneTriedOnABlockOfItsOwnKindMarksItEvenly()
    {
        var client = Ready(Connect("Ann"));
        var rock = MineOne(client);
        // After one block is mined, the nearest minable block is expected to be of the same kind,
        // as the next assertion checks.
        var same = Minable(client);
        Assert.Equal(rock, Blocks[client.World.GetBlock(same)].MinedAs);
        var notices = new List<string>();
        client.NoticeReceived += notices.Add;

        client.TryOn(rock, TryTarget.Block, same, "");
        Until(client, () => notices.Count > 0);
        // Trying a stone on a block of its own kind ends with a notice ending "mark each other.".
        Assert.EndsWith("mark each other.", notices[0]);
    }
}
