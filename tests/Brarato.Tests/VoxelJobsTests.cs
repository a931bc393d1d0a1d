/*
 * Holds the shared setup for the partial VoxelJobsTests class, plus tests for joining, mining,
 * knapping and stations. The constructor starts the server loop on a background thread and
 * connects without waiting, so each test calls Ready first. Until is the single polling loop every
 * test uses. Mine picks the nearest suitable block and hits it until its item is carried, while
 * InReach filters candidate cells by distance from the eye.
 */
using System.Numerics;
using Brarato.Client;
using Brarato.Core.Blueprints;
using Brarato.Core.Items;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using Brarato.VoxelServer;
using Xunit;

namespace Brarato.Tests;

/// <summary>The voxel client's jobs end to end: 003's GameClient and bench screen against the VoxelServer in-process.</summary>
public sealed partial class VoxelJobsTests : IDisposable
{
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();
    private readonly Server _server = new(0, viewRadius: 1, spawnNear: (600, -600));
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly GameClient _client = new(Blocks);

    public VoxelJobsTests()
    {
        _server.Start();
        _thread = new Thread(() => _server.Run(_stop.Token)) { IsBackground = true };
        _thread.Start();
        _client.Connect("127.0.0.1", _server.Port, "Tester", "pc-a", "");
    }

    public void Dispose()
    {
        _client.Dispose();
        _stop.Cancel();
        _thread.Join();
        _server.Dispose();
    }

    private void Until(Func<bool> done, Action? each = null, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, $"timed out ({_client.DisconnectReason})");
            _client.Poll();
            each?.Invoke();
            Thread.Sleep(2);
        }
    }

    private BlockPos Feet => BlockPos.FromMeters(_client.LocalBody.Position.X, _client.LocalBody.Position.Y, _client.LocalBody.Position.Z);

    /// <summary>
    /// The cell centre (p + 0.5) is scaled by 0.5 to meters. For example, block (4, 2, 0) centres
    /// at (2.25, 1.25, 0.25) m, and that point is compared with the maximum reach from the eye.
    /// </summary>
    private bool InReach(BlockPos p) =>
        Vector3.Distance(_client.LocalBody.EyePosition, new Vector3(p.X + 0.5f, p.Y + 0.5f, p.Z + 0.5f) * 0.5f) < Protocol.MaxReachMeters;

    private void Ready() => Until(() => _client.IsReady && _client.World.TryGetChunk(Feet.Chunk) is not null
                                        && _client.World.TryGetChunk(Feet.Chunk.Offset(0, -1, 0)) is not null);

    /// <summary>Mines the nearest minable block (of the wanted items) beside the player's column until what it mines as is carried.</summary>
    private (BlockPos Block, string Item) Mine(params string[] wanted)
    {
        var feet = Feet;
        // Searches the six layers below the feet (dy -6..-1) in a 9 by 9 square, excluding the
        // player's column. It keeps loaded, in-reach, minable blocks whose item is known and, if
        // any items are wanted, listed. First throws when none qualify.
        var block = (from dy in Enumerable.Range(-6, 6) from dx in Enumerable.Range(-4, 9) from dz in Enumerable.Range(-4, 9)
                     let p = feet.Offset(dx, dy, dz)
                     where (dx != 0 || dz != 0) && InReach(p) && _client.World.TryGetChunk(p.Chunk) is not null && MiningRules.CanMine(Blocks[_client.World.GetBlock(p)])
                           && Blocks[_client.World.GetBlock(p)].MinedAs is { } item && _client.Items.Contains(item)
                           && (wanted.Length == 0 || wanted.Contains(item))
                     orderby dx * dx + dy * dy + dz * dz
                     select p).First();
        var mined = Blocks[_client.World.GetBlock(block)].MinedAs!;
        // Hits repeat every 5 ms until any of the item is carried, so an item already in the pack
        // ends the loop at once.
        Until(() => { _client.RequestHit(block); Thread.Sleep(5); return _client.Inventory.Any(e => e.Item == mined); });
        return (block, mined);
    }

    [Fact]
    public void AJoinIsWelcomedAndTheChunksAroundThePlayerArrive()
    {
        var arrived = new HashSet<ChunkPos>();
        // Subscribed before Ready so that the arrival of the feet chunk is recorded.
        _client.ChunkArrived += c => arrived.Add(c);

        Ready();

        Assert.NotNull(_client.PlayerId);
        Assert.Contains(Feet.Chunk, arrived);
        Assert.True(Blocks.IsSolid(_client.World.GetBlock(Feet.Offset(0, -1, 0))));
    }

    [Fact]
    public void AMinedBlockIsGoneAndWhatItMinesAsIsCollected()
    {
        Ready();
        var changed = new List<(BlockPos, ushort)>();
        _client.BlockChanged += (p, id) => changed.Add((p, id));

        var (block, item) = Mine();

        // A change to id 0 at the mined cell shows the block is gone.
        Until(() => changed.Contains((block, 0)));
        Assert.Equal(0, _client.World.GetBlock(block));
        Assert.Contains(_client.Inventory, e => e.Item == item && e.Kg > 0);
    }

    [Fact]
    public void AMinedStoneIsKnappedWithAHammerstoneIntoAChopperInThePack()
    {
        Ready();
        // The stone used is granite's second mined item, not its main one.
        var stone = Blocks.ByKey("granite_like").AlsoMinedAs!.Item;
        Mine("granite_like");
        Until(() => _client.Inventory.Any(e => e.Item == stone));
        Give("basalt_rubble", 2);
        var notices = new List<string>();
        _client.NoticeReceived += notices.Add;

        // A strike spoils one time in four: the next is struck once the last is done.
        var struck = DateTime.MinValue;
        // The first strike goes at once, because struck starts at MinValue; later strikes wait
        // Knapping.Seconds plus 0.2 s. The limit is raised to 30 seconds to allow for spoiled
        // strikes.
        Until(() => _client.Inventory.Any(e => e.Item == ItemRegistry.PartKey("chopper", stone)), () =>
        {
            if (DateTime.UtcNow < struck.AddSeconds(Knapping.Seconds + 0.2)) return;
            struck = DateTime.UtcNow;
            _client.Knap(stone, "basalt_rubble", "chopper");
        }, 30);
        Assert.Contains(notices, n => n.StartsWith("Knapped a granite chopper"));
    }

    [Fact]
    public void EachStationBlueprintBuildsAStationThatOpensItsOwnBenchArea()
    {
        Ready();
        var tree = new Godot.SceneTree();
        tree.Root.Size = new Godot.Vector2I(1600, 900);
        var screen = new BenchScreen();
        screen.Initialize(_client);
        tree.Root.AddChild(screen);
        // Reads the screen's private _area through reflection to see which area is shown.
        var areaField = typeof(BenchScreen).GetField("_area", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        // Several station kinds share the same washing area.
        var areas = new Dictionary<StationKind, Type>
        {
            [StationKind.Furnace] = typeof(FurnaceArea), [StationKind.Smithy] = typeof(SmithyArea),
            [StationKind.Still] = typeof(StillArea), [StationKind.Flue] = typeof(FlueArea),
            [StationKind.StoneMortar] = typeof(WashingArea), [StationKind.Tester] = typeof(TesterArea),
            [StationKind.Chemistry] = typeof(ChemistryArea), [StationKind.WashingTable] = typeof(WashingArea),
            [StationKind.Sluice] = typeof(WashingArea), [StationKind.Tools] = typeof(ToolBenchArea),
            [StationKind.Bench] = typeof(ElectronicsArea),
        };
        _server.Type("give Tester timber 30");
        var feet = Feet;
        // One spot is dequeued for each blueprint, and Dequeue throws if spots run out.
        var spots = new Queue<BlockPos>(from dx in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-3, 7)
                                        let p = feet.Offset(dx, 0, dz)
                                        where (dx != 0 || dz != 0) && InReach(p) && _client.World.TryGetChunk(p.Chunk) is not null && Blocks.IsOpen(_client.World.GetBlock(p))
                                              && Blocks.IsSolid(_client.World.GetBlock(p.Offset(0, -1, 0)))
                                        orderby dx * dx + dz * dz
                                        select p);

        foreach (var blueprint in _client.Catalog.BuiltIn.Where(b => b.Category == "Stations"))
        {
            var plan = BenchScreen.Plans.All.First(p => p.Key == _client.Catalog.Pieces.First(x => x.Key == blueprint.Pieces[0].Piece).Station);
            // Stone is topped up before each build whenever less than 40 kg of granite and
            // limestone together is carried.
            if (_client.Inventory.Where(e => e.Item is "granite_like" or "limestone").Sum(e => e.Kg) < 40) Mine("granite_like", "limestone");
            var origin = spots.Dequeue();
            _client.PlaceBlueprint(blueprint.Key, origin, 0);
            Until(() => _client.BuildSites.Count == 1);
            _client.BuildAction(_client.BuildSites.Keys.Single(), BuildCommand.Take);
            Until(() => _client.BuildSites.Count == 0 && _client.World.GetBlock(origin) != 0);

            _client.StationAction(origin, StationCommand.Open);
            // The scene tree is stepped at 1/60 s per poll, with one more step after, so the
            // screen can show the area for the opened station.
            Until(() => _client.Station is { } s && s.Position == origin && s.Kind == plan.Kind, () => tree.Iteration(1.0 / 60));
            tree.Iteration(1.0 / 60);

            Assert.Equal(Blocks.ByKey(plan.Block).Id, _client.World.GetBlock(origin));
            Assert.IsType(areas[plan.Kind], areaField.GetValue(screen));
            screen.Close();
            // Closing the screen is expected to clear the client's open station.
            Until(() => _client.Station is null, () => tree.Iteration(1.0 / 60));
        }
    }
}
