/*
 * Runs machine features end to end against an in-process server. Each instance starts the server
 * loop on a background thread, connects and waits for the feet chunk and the chunk below it, and
 * Dispose tears down in reverse. Helpers build on one another: Give waits for carried mass to
 * rise, Set gives one unit and places it as a part, and Machine digs a trench and builds the
 * two-wheel belt rig several tests extend. Until polls the client and runs an optional per-poll
 * action. On timeout it fails with the disconnect reason and every notice seen. Godot nodes and a
 * scene tree are made directly to drive laying tools and cards.
 */
using Brarato.Client;
using Brarato.Core.Blueprints;
using Brarato.Core.Circuits;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using Brarato.VoxelServer;
using Xunit;

namespace Brarato.Tests;

/// <summary>The voxel client's machine jobs end to end: belts, cranks, tails and hoppers, ropes and pull cords,
/// fixtures and haulers, through 003's GameClient against the VoxelServer in-process.</summary>
public sealed class VoxelMechanismJobsTests : IDisposable
{
    /// <summary>
    /// Loaded once and shared by every instance and by the client.
    /// </summary>
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();
    private readonly Server _server = new(0, viewRadius: 1, spawnNear: (600, -600));
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly GameClient _client = new(Blocks);
    /// <summary>
    /// Collects every notice so a timeout message can show them all.
    /// </summary>
    private readonly List<string> _notices = new();

    public VoxelMechanismJobsTests()
    {
        _server.Start();
        // Run blocks until the token is cancelled, so it gets its own thread. IsBackground keeps a
        // stuck loop from holding the process open.
        _thread = new Thread(() => _server.Run(_stop.Token)) { IsBackground = true };
        _thread.Start();
        _client.NoticeReceived += n => _notices.Add(n);
        _client.Connect("127.0.0.1", _server.Port, "Tester", "pc-a", "");
        // Digging reaches one block below the feet and may cross into the lower chunk, so both
        // chunks must be present before any test runs.
        Until(() => _client.IsReady && _client.World.TryGetChunk(Feet.Chunk) is not null
                    && _client.World.TryGetChunk(Feet.Chunk.Offset(0, -1, 0)) is not null);
    }

    public void Dispose()
    {
        _client.Dispose();
        _stop.Cancel();
        _thread.Join();
        _server.Dispose();
    }

    /// <summary>
    /// done is checked before each poll, so a condition already true returns at once. The deadline
    /// is checked only while done is still false, with a 2 ms sleep per round.
    /// </summary>
    private void Until(Func<bool> done, Action? each = null, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, $"timed out ({_client.DisconnectReason}; {string.Join(" | ", _notices)})");
            _client.Poll();
            each?.Invoke();
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// Reads the live body, so it moves with the player; tests copy it into a local before building
    /// offsets.
    /// </summary>
    private BlockPos Feet => BlockPos.FromMeters(_client.LocalBody.Position.X, _client.LocalBody.Position.Y, _client.LocalBody.Position.Z);

    /// <summary>
    /// Sums every inventory entry of the item, giving 0 when none is carried.
    /// </summary>
    private double Carried(string item) => _client.Inventory.Where(e => e.Item == item).Sum(e => e.Kg);

    private void Give(string item, double kg)
    {
        // The wait is against the mass held before the give, with 1e-3 kg slack, so existing
        // stacks don't end it early.
        var had = Carried(item);
        _server.Type(FormattableString.Invariant($"give Tester {item} {kg}"));
        Until(() => Carried(item) >= had + kg - 1e-3);
    }

    /// <summary>Mines a block away until it's open.</summary>
    private void Dig(BlockPos at)
    {
        if (Blocks.IsOpen(_client.World.GetBlock(at)))
            return;
        // Hits repeat with 5 ms pauses until the cell reads as open.
        Until(() => { _client.RequestHit(at); Thread.Sleep(5); return Blocks.IsOpen(_client.World.GetBlock(at)); });
    }

    private void Set(string item, BlockPos at, PartKind kind)
    {
        // Exactly one unit is given, so carried mass falling to zero shows the placement used it.
        // A part of the expected kind must also be at that spot.
        Give(item, _client.Items[item].UnitKg);
        _client.UseItem(item, at);
        Until(() => _client.Parts.TryGetValue(at, out var part) && part.Kind == kind && Carried(item) < 1e-6);
    }

    /// <summary>A trench beside the ground the player stands on, one block down: two wheels two blocks apart in it,
    /// axles along x and each held by the ground beside its pin, and a belt laid round them. The tail is the first.</summary>
    private (BlockPos Tail, BlockPos Head, BeltMessage Belt) Machine()
    {
        var feet = Feet;
        // Tail and head sit one block over in x and one down, two blocks apart along z. The cell
        // between them is also dug to form the trench.
        var (tail, head) = (feet.Offset(1, -1, 0), feet.Offset(1, -1, 2));
        foreach (var at in new[] { tail, feet.Offset(1, -1, 1), head })
            Dig(at);
        Set("wheel_wood", tail, PartKind.Wheel);
        Set("wheel_wood", head, PartKind.Wheel);

        // Ten lengths are given, and the belt keeps Lengths of them.
        Give("belt_hide", 10 * _client.Items["belt_hide"].UnitKg);
        var laying = new BeltLaying(_client, new Godot.Node3D());
        // Clicking tail, head and tail again closes the loop back on its start.
        foreach (var wheelAt in new[] { tail, head, tail })
            laying.Click("belt_hide", wheelAt);
        Until(() => _client.Belts.Count == 1);
        return (tail, head, _client.Belts.Values.Single());
    }

    [Fact]
    public void ABeltIsLaidRoundTheWheelsFromTheLengthsCarried()
    {
        var (tail, head, belt) = Machine();

        Assert.Equal([tail, head], belt.Passages.Select(p => p.Item1).ToList());
        Assert.Equal("Tester", belt.Owner);
        // Loop length in meters is two straight runs of 0.5 m per block plus one turn of radius
        // 0.25 m. With wheels 2 blocks apart: 2 + 1.571 = 3.571 m, and at 2 m per length that is
        // ceil(1.785) = 2 lengths. The 1e-9 stops an exact multiple from rounding up.
        var loop = 2 * 0.5 * Math.Abs(head.Z - tail.Z) + 2 * Math.PI * 0.25;
        Assert.Equal((int)Math.Ceiling(loop / 2 - 1e-9), belt.Lengths);
        Until(() => Math.Abs(Carried("belt_hide") - (10 - belt.Lengths) * _client.Items["belt_hide"].UnitKg) < 1e-3);
    }

    [Fact]
    public void ACrankTurnedByHandDrivesTheBeltAndAClutchIsThrownInAndOut()
    {
        var (tail, head, _) = Machine();
        var crankAt = tail.Offset(1, 0, 0);
        Dig(crankAt);
        Set("crank", crankAt, PartKind.Crank);
        var boxAt = head.Offset(0, 0, 1);
        Dig(boxAt);
        // A weight box at the head end is loaded with 100 kg of stone, and the test waits for more
        // than 99 kg in it.
        Set("weight_box", boxAt, PartKind.WeightBox);
        Give("granite_like", 100);
        _client.UseItem("granite_like", boxAt);
        Until(() => _client.Parts[boxAt].ContentsKg > 99);

        // TurnCrank is sent on every poll until the belt both has speed and has travelled.
        Until(() => _client.Belts.Values.Single() is { SpeedMps: > 0 } belt && belt.Travelled > 0, () => _client.TurnCrank(crankAt));
        Assert.Equal("Tester", _client.Parts[crankAt].TurnedBy);
        // After turning stops, the crank no longer names a turner and the belt comes to rest.
        Until(() => _client.Parts[crankAt].TurnedBy == "" && _client.Belts.Values.Single().SpeedMps == 0);

        var clutchAt = crankAt.Offset(1, 0, 0);
        Dig(clutchAt);
        Set("clutch", clutchAt, PartKind.Clutch);
        // A fresh clutch starts disengaged, and Throw is expected to engage it.
        Assert.False(_client.Parts[clutchAt].Engaged);
        _client.Throw(clutchAt);
        Until(() => _client.Parts[clutchAt].Engaged);
    }

    [Fact]
    public void TheTailCollectsWhatItsOwnerMinesNearItAndTheHopperGateIsSet()
    {
        var (tail, _, _) = Machine();
        var hopperAt = tail.Offset(0, 0, -1);
        Dig(hopperAt);
        Set("hopper", hopperAt, PartKind.Hopper);
        // The card is initialised with the client and added to the scene tree's root before being
        // opened on the hopper.
        var tree = new Godot.SceneTree();
        var card = new TailCard();
        card.Initialize(_client);
        tree.Root.AddChild(card);
        card.Open(hopperAt);
        Assert.True(card.IsOpen);
        card.Choose(CollectFilter.Everything);
        card.Gate(2);
        // Both the belt's collect filter and the hopper gate are read back from the mirrored
        // state.
        Until(() => _client.Belts.Values.Single().Collect == CollectFilter.Everything && _client.Parts[hopperAt].Gate == 2);

        // Mines a block one down beside the player. Its mined item and mass should go into the
        // hopper, not the pack, so carried mass is unchanged to three decimals.
        var near = Feet.Offset(-1, -1, 0);
        var block = Blocks[_client.World.GetBlock(near)];
        var carried = _client.Inventory.Sum(e => e.Kg);
        Dig(near);
        Until(() => _client.Parts[hopperAt].ContentsKg > 0);
        Assert.Equal(block.MinedAs, _client.Parts[hopperAt].ContentsItem);
        Assert.Equal(block.MassKg, _client.Parts[hopperAt].ContentsKg, 1);
        Assert.Equal(carried, _client.Inventory.Sum(e => e.Kg), 3);
    }

    [Fact]
    public void ARopeIsLaidOffADrumToALaidTimberAndAPullCordIsTiedToAClutch()
    {
        var feet = Feet;
        var drumAt = feet.Offset(1, -1, 0);
        var tie = feet.Offset(1, -1, 3);
        foreach (var at in new[] { drumAt, feet.Offset(1, -1, 1), feet.Offset(1, -1, 2), tie })
            Dig(at);
        Give("timber", 80);
        // Fill requests repeat every 20 ms until the tie cell reads as timber.
        Until(() => { _client.RequestFill(tie, "timber"); Thread.Sleep(20); return _client.World.GetBlock(tie) == Blocks.ByKey("timber").Id; });
        Set("drum", drumAt, PartKind.Drum);

        Give("rope_fibre", 5 * _client.Items["rope_fibre"].UnitKg);
        var roping = new RopeLaying(_client, new Godot.Node3D());
        // A rope is laid by clicking the drum and then the tie point.
        roping.Click("rope_fibre", drumAt);
        roping.Click("rope_fibre", tie);
        Until(() => _client.Ropes.Count == 1);
        var rope = _client.Ropes.Values.Single();
        Assert.Equal((drumAt, tie, "Tester"), (rope.Drum, rope.Tie, rope.Owner));
        Until(() => Math.Abs(Carried("rope_fibre") - (5 - rope.Lengths) * _client.Items["rope_fibre"].UnitKg) < 1e-3);

        var clutchAt = feet.Offset(3, -1, 1);
        Dig(clutchAt);
        Dig(feet.Offset(1, -2, 1));
        Set("clutch", clutchAt, PartKind.Clutch);
        Give("rope_fibre", 2 * _client.Items["rope_fibre"].UnitKg);
        // Clicking the clutch and then a cell ties a pull cord, recording that cell as the one it
        // runs over.
        roping.Click("rope_fibre", clutchAt);
        roping.Click("rope_fibre", feet.Offset(2, -1, 1));
        Until(() => _client.Parts[clutchAt].Cord is not null);
        Assert.Equal(feet.Offset(2, -1, 1), _client.Parts[clutchAt].Cord!.Over);
        _client.PullCord(clutchAt);
        Until(() => _client.Parts[clutchAt].Engaged);
    }

    [Fact]
    public void ALeverClosesABatteryAndLampCircuitAndTheLampLights()
    {
        var feet = Feet;
        // Maps (x, y) onto an upright plane two blocks ahead in z, starting two blocks above the
        // feet.
        BlockPos At(int x, int y) => feet.Offset(x, y + 2, 2);
        var (battery, lamp, lever) = (At(-1, 0), At(0, 0), At(1, 0));
        var fixtures = new List<(string, BlockPos)> { ("battery", battery), ("lamp", lamp), ("lever", lever) };
        // Wire climbs from At(2,0), runs along the top row and comes down to At(-2,0), next to the
        // battery, closing the loop battery, lamp, lever, wire.
        fixtures.AddRange(new[] { At(2, 0), At(2, 1), At(1, 1), At(0, 1), At(-1, 1), At(-2, 1), At(-2, 0) }.Select(p => ("rudane_wire", p)));
        foreach (var (item, at) in fixtures)
        {
            Give(item, _client.Items[item].UnitKg);
            _client.UseItem(item, at);
            Until(() => _client.Fixtures.ContainsKey(at) && Carried(item) < 1e-6);
        }
        // The lamp is dark until the lever closes the circuit.
        Assert.Equal(0, _client.Fixtures[lamp].Brightness);

        _client.FlipLever(lever);
        Until(() => _client.Fixtures[lamp].Brightness > 0.5f);
        Assert.True(_client.Fixtures[lever].On);
        Assert.Equal(FixtureKind.Battery, _client.Fixtures[battery].Kind);
    }

    [Fact]
    public void AWheelbarrowBuiltFromItsBlueprintIsPushedFilledAndTipped()
    {
        var feet = Feet;
        // The origin cell and the next one in z must both be open over solid ground, with dx
        // outside -1..1 and dz from -3 to 2.
        var origin = (from dx in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-3, 6)
                      let p = feet.Offset(dx, 0, dz)
                      where Math.Abs(dx) > 1 && Blocks.IsOpen(_client.World.GetBlock(p)) && Blocks.IsOpen(_client.World.GetBlock(p.Offset(0, 0, 1)))
                            && Blocks.IsSolid(_client.World.GetBlock(p.Offset(0, -1, 0)))
                      orderby dx * dx + dz * dz
                      select p).First();
        // Boards and a wheel are given before the site is placed, and Take then builds it.
        Give("board_wood", 4 * _client.Items["board_wood"].UnitKg);
        Give("wheel_wood", _client.Items["wheel_wood"].UnitKg);
        _client.PlaceBlueprint("wheelbarrow", origin, 0);
        Until(() => _client.BuildSites.Count == 1);
        _client.BuildAction(_client.BuildSites.Keys.Single(), BuildCommand.Take);
        // Taking the finished site clears it and leaves one hauler.
        Until(() => _client.BuildSites.Count == 0 && _client.Haulers.Count == 1);
        var barrow = _client.Haulers.Values.Single();
        Assert.True(barrow.CapacityKg > 0);

        _client.HaulerAction(barrow.Id, HaulerCommand.Grab);
        Until(() => _client.HeldHauler?.Id == barrow.Id);
        Give("gravel", 30);
        // The 30 kg moves from the pack into the held barrow.
        _client.HaulerAction(barrow.Id, HaulerCommand.PutIn, "gravel", 30);
        Until(() => _client.Haulers[barrow.Id].LoadKg > 29.9f && Carried("gravel") < 1e-3);

        _client.HaulerAction(barrow.Id, HaulerCommand.StartTip);
        // Tipping ends with the barrow empty and remains holding the load on the ground.
        Until(() => _client.Haulers[barrow.Id] is { Tipping: false, LoadKg: < 1e-3f } && _client.Remains.Values.Any(r => r.Kg > 29.9f));
    }

    [Fact]
    public void ABlockTakenHoldOfLiftsFreeAsABodyThatFollowsTheHandUntilLetGo()
    {
        var feet = Feet;
        var at = (from dx in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-1, 4)
                  let p = feet.Offset(dx, 0, dz)
                  where Math.Abs(dx) > 1 && Blocks.IsOpen(_client.World.GetBlock(p)) && Blocks.IsSolid(_client.World.GetBlock(p.Offset(0, -1, 0)))
                  orderby dx * dx + dz * dz
                  select p).First();
        Give("timber", 80);
        Until(() => { _client.RequestFill(at, "timber"); Thread.Sleep(20); return _client.World.GetBlock(at) == Blocks.ByKey("timber").Id; });

        // Taking hold removes the block from the world, leaving id 0, and makes it a held body.
        _client.TakeHold(0, at);
        Until(() => _client.HeldBody is not null && _client.World.GetBlock(at) == 0);
        var body = _client.Bodies[_client.HeldBody!.Value];
        // The body holds one piece, timber, at its own local origin.
        Assert.Equal([(new BlockPos(0, 0, 0), Blocks.ByKey("timber").Id)], body.Pieces);
        var from = body.Position;
        // While held, the body should move more than 0.2 m from where it lifted, with the test
        // only polling.
        Until(() => System.Numerics.Vector3.Distance(_client.Bodies[body.Id].Position, from) > 0.2f);

        _client.LetGo();
        // After LetGo, no body is held and this one names no holder.
        Until(() => _client.HeldBody is null && _client.Bodies[body.Id].Holder == "");
    }
}
