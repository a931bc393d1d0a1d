/*
 * Drives a connected client through the item, block, element and catalog jobs, using the server's
 * console commands ("give", "tp") to set each scene up and the client's own state (inventory,
 * build sites, signs, lock state, economy, pan state) to see it finish. The helpers here build
 * requests and search the loaded world near the player's feet. Tests that exercise a screen or
 * card build their own Godot SceneTree and step it with Iteration. A second GameClient stands in
 * for another player where a lock has to tell two people apart.
 */
using System.Numerics;
using System.Reflection;
using Brarato.Client;
using Brarato.Core.Blueprints;
using Brarato.Core.Research;
using Brarato.Core.World;
using Brarato.Core.World.Generation;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Xunit;

namespace Brarato.Tests;

/// <summary>The client's jobs the item, block, element and catalog data let it reach: designs, pieces, signs and locks,
/// Block-13 and the market, readings, panning.</summary>
public sealed partial class VoxelJobsTests
{
    /// <summary>
    /// Reads a non-public instance field by name. GetField returns null for a missing name, so a
    /// wrong name ends in a NullReferenceException rather than a default value.
    /// </summary>
    private static T Field<T>(object of, string name) =>
        (T)of.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(of)!;

    private void Give(string item, double kg)
    {
        // Invariant formatting keeps the decimal point a dot whatever the machine's culture, so
        // 1.5 reaches the console as "1.5".
        _server.Type(FormattableString.Invariant($"give Tester {item} {kg}"));
        // The check sums every inventory entry of the item, so split stacks count and any amount
        // already carried counts too. The 1e-3 slack lets rounding pass: a give of 1.5 kg is
        // satisfied at 1.4991.
        Until(() => _client.Inventory.Where(e => e.Item == item).Sum(e => e.Kg) >= kg - 1e-3);
    }

    /// <summary>
    /// Blocks are half a world unit, so the block is halved and the body placed mid-block
    /// horizontally and just above its floor. For example, block (10, 4, -3) becomes (5.25, 2.01,
    /// -1.25).
    /// </summary>
    private void TeleportTo(BlockPos at) =>
        _server.Type(FormattableString.Invariant($"tp Tester {at.X * 0.5 + 0.25} {at.Y * 0.5 + 0.01} {at.Z * 0.5 + 0.25}"));

    private BlockPos OpenGround()
    {
        var feet = Feet;
        // Searches a 7×7 square at foot height, skipping the feet cell and its four neighbours. It
        // wants a cell in reach that is open, above a solid one, and nearest by squared distance.
        // OrderBy is stable, so ties keep enumeration order: (-1, -1) wins before (2, 0). First
        // throws when nothing fits.
        return (from dx in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-3, 7)
                let p = feet.Offset(dx, 0, dz)
                where Math.Abs(dx) + Math.Abs(dz) > 1 && InReach(p) && Blocks.IsOpen(_client.World.GetBlock(p)) && Blocks.IsSolid(_client.World.GetBlock(p.Offset(0, -1, 0)))
                orderby dx * dx + dz * dz
                select p).First();
    }

    [Fact]
    public void ASavedDesignIsCarriedListedUnderMyDesignsAndPlaced()
    {
        Ready();
        _client.SaveDesign("Tray", [new BlueprintPiece("barrow_tray", 0, 0, 0)]);
        Until(() => _client.Inventory.Any(e => BlueprintCatalog.IsDesignKey(e.Item)));
        var (key, kg) = _client.Inventory.First(e => BlueprintCatalog.IsDesignKey(e.Item));
        // A carried design weighs exactly the catalog's blueprint weight, to four decimals.
        Assert.Equal(_client.Catalog.Design.BlueprintKg, kg, 4);

        CatalogFavourites.KeptOnDisk = false;
        var tree = new Godot.SceneTree();
        tree.Root.Size = new Godot.Vector2I(1600, 900);
        var catalog = new CatalogScreen();
        // The screen reads its client from this private field, so it is set before AddChild.
        typeof(CatalogScreen).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(catalog, _client);
        tree.Root.AddChild(catalog);
        catalog.Open();
        catalog.ChooseList("My designs");
        // One frame at 60 Hz lets the chosen list fill before Shown is read.
        tree.Iteration(1.0 / 60);
        Assert.Equal(["Tray"], catalog.Shown.Select(e => e.Name));

        var origin = OpenGround();
        _client.PlaceBlueprint(key, origin, 0);
        Until(() => _client.BuildSites.Values.Any(s => s.Blueprint == key && s.Origin == origin));
    }

    [Fact]
    public void ABoardIsSetByHandWrittenOnAndItsLockOpensToItsOwner()
    {
        Ready();
        Give("board_wood", _client.Items["board_wood"].UnitKg);
        Give("pin_small_wood", 4 * _client.Items["pin_small_wood"].UnitKg);
        var tree = new Godot.SceneTree();
        var hands = new PieceHands(_client, new ChunkRenderer(), new Godot.Node3D());
        var space = OpenGround();
        var eye = _client.LocalBody.EyePosition;
        // The aim point is the cell's centre just above its floor, halved into world units.
        // Subtracting the eye and normalising gives the look direction.
        hands.Update("board_wood", eye, Vector3.Normalize(new Vector3(space.X + 0.5f, space.Y + 0.05f, space.Z + 0.5f) * 0.5f - eye), null, false, true);
        Assert.StartsWith("Right-click", hands.Hint);
        // Later checks use the ghost's space and slot, not the one aimed at, since the hands
        // choose where the piece actually goes.
        var (at, piece) = hands.Ghost!.Value;
        hands.Use("board_wood", true);
        Until(() => _client.World.PiecesAt(at)?.At(piece.Slot) is not null);

        var sign = new SignCard();
        sign.Initialize(_client);
        tree.Root.AddChild(sign);
        sign.Open(at, piece.Slot);
        sign.Demo("Gravel", "this way");
        Until(() => _client.Signs.TryGetValue((at, (byte)piece.Slot), out var said) && said.Words == "Gravel\nthis way");

        var card = new LockCard();
        card.Initialize(_client);
        tree.Root.AddChild(card);
        LockStateMessage? state = null;
        // The handler is attached before PieceOwner is sent, so the reply cannot slip past.
        _client.LockStateArrived += s => state = s;
        _client.PieceOwner(at, piece.Slot);
        Until(() => card.IsOpen && state?.Owner == "Tester");
        card.Demo("Bob");
        Until(() => state!.Names.Contains("Bob"));
        _client.TakePiece(at, piece.Slot);
        Until(() => _client.World.PiecesAt(at)?.At(piece.Slot) is null && _client.Inventory.Any(e => e.Item == "board_wood"));
    }

    [Fact]
    public void ABoardHungOnHingesSwingsOpenAndShutForThoseItsLockLetsIn()
    {
        Ready();
        Give("board_wood", 2 * _client.Items["board_wood"].UnitKg);
        Give("hinge", _client.Items["hinge"].UnitKg);
        Give("lock", _client.Items["lock"].UnitKg);
        var slot = PieceSlot.WallLowX;
        // A cell qualifies when it is in reach and CanSet gives no reason against a board in this
        // slot.
        bool Settable(BlockPos p) => InReach(p) && PieceRules.CanSet(_client.World, p, new Piece(slot, "board_wood"), _client.Items) is null;
        // Two boards side by side along z are needed, so both the cell and its +z neighbour must
        // qualify.
        var door = (from dx in Enumerable.Range(1, 3) from dz in Enumerable.Range(-3, 6) let p = Feet.Offset(dx, 0, dz)
                    where Settable(p) && Settable(p.Offset(0, 0, 1)) orderby dx * dx + dz * dz select p).First();
        _client.SetPiece("board_wood", door, slot);
        _client.SetPiece("board_wood", door.Offset(0, 0, 1), slot);
        Until(() => _client.World.PiecesAt(door.Offset(0, 0, 1)) is not null);
        // The hinge's place is passed as the index of EdgeOf(0, 5) within EdgesOf(0).
        _client.SetPiece("hinge", door, slot, PieceSlots.EdgesOf(0).ToList().IndexOf(PieceSlots.EdgeOf(0, 5)!.Value));
        _client.SetPiece("lock", door, slot);
        Until(() => Leaves.Of(_client.World, door, slot) is { Locked: true, Panels.Count: 1 });
        // The panel's swung-open place is taken while the door is shut; it is used later to see it
        // open and to shut it again.
        var open = Leaves.MovedPanel(Leaves.Of(_client.World, door, slot)!.Home);

        using var bob = new GameClient(Blocks);
        var told = new List<string>();
        bob.NoticeReceived += told.Add;
        bob.Connect("127.0.0.1", _server.Port, "Bob", "pc-b", "");
        // Bob is a separate client, so his Poll is passed to every wait that depends on him.
        Until(() => bob.IsReady, bob.Poll);
        var at = _client.LocalBody.Position;
        // Bob is moved onto the tester so the door is in his reach too.
        _server.Type(FormattableString.Invariant($"tp Bob {at.X} {at.Y} {at.Z}"));
        Until(() => Vector3.Distance(bob.LocalBody.Position, at) < 0.1f, bob.Poll);
        bob.TakePiece(door, slot);
        // Before Bob is named on the lock, his attempt is refused with a notice mentioning
        // "locked".
        Until(() => told.Any(n => n.Contains("locked")), bob.Poll);
        LockStateMessage? state = null;
        _client.LockStateArrived += s => state = s;
        _client.LockAction(door, slot, LockCommand.Name, "Bob");
        Until(() => state?.Names.Contains("Bob") == true);
        // Once Bob is named, the same TakePiece swings the leaf open instead of being refused.
        bob.TakePiece(door, slot);
        Until(() => Leaves.Of(_client.World, open.Space, open.Piece.Slot) is { IsOpen: true }, bob.Poll);
        _client.TakePiece(open.Space, open.Piece.Slot);
        Until(() => Leaves.Of(_client.World, door, slot) is { IsOpen: false });
    }

    [Fact]
    public void Block13MinedFromItsVeinIsDepositedAndFundsABidAtAStall()
    {
        Ready();
        var generator = new TerrainGenerator(1, Blocks);
        var block13 = Blocks.Id("block13");
        // Picks the first deposit Within returns whose kind is block13.
        var vein = generator.Deposits.Within(12000, 0, 2000).First(d => d.Kind.Block == block13);
        var world = new VoxelWorld(generator, Blocks);
        // Walks a 17-block cube around the vein's centre in a local world, because the centre
        // itself need not be ore. First throws if the cube holds no block13.
        var ore = (from dx in Enumerable.Range(-8, 17) from dy in Enumerable.Range(-8, 17) from dz in Enumerable.Range(-8, 17)
                   let p = new BlockPos((int)vein.X + dx, (int)vein.Y + dy, (int)vein.Z + dz)
                   where world.GetBlock(p) == block13
                   select p).First();
        TeleportTo(ore);
        Until(() => Feet == ore && _client.World.TryGetChunk(ore.Chunk) is not null, Still);
        // Hits again every 5 ms until a block13 item appears in the inventory.
        Until(() => { _client.RequestHit(ore); Thread.Sleep(5); return _client.Inventory.Any(e => e.Item == "block13"); });

        TeleportTo(generator.BoxStand);
        Until(() => Feet.X == generator.BoxStand.X && Feet.Z == generator.BoxStand.Z, Still);
        BlockPos Near(string key)
        {
            BlockPos? found = null;
            // Searches a 9×7×9 box around the feet for the named block in reach, retrying until
            // one shows.
            Until(() => (found = (from dx in Enumerable.Range(-4, 9) from dy in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-4, 9)
                                  let p = Feet.Offset(dx, dy, dz)
                                  where InReach(p) && _client.World.GetBlock(p) == Blocks.Id(key)
                                  select (BlockPos?)p).FirstOrDefault()) is not null, Still);
            return found!.Value;
        }
        var box = Near("deposit_box");
        _client.EconomyAction(box, EconomyCommand.Open);
        _client.EconomyAction(box, EconomyCommand.Deposit);
        // Depositing turns the carried block13 into a positive balance and empties it from the
        // inventory.
        Until(() => _client.Economy is { BalanceMilligrams: > 0 } && !_client.Inventory.Any(e => e.Item == "block13"));
        var balance = _client.Economy!.BalanceMilligrams;

        var stand = generator.MarketStalls[0].Stands[0];
        TeleportTo(stand);
        Until(() => Feet.X == stand.X && Feet.Z == stand.Z, Still);
        var stall = Near("market_stall");
        _client.EconomyAction(stall, EconomyCommand.Open);
        _client.EconomyAction(stall, EconomyCommand.Bid, "granite_like", 1000, 5);
        // Placing the bid must hold back exactly 5000 milligrams from the balance read before it.
        Until(() => _client.Economy is { Market: true } e && e.Orders.Any(o => o.Bid && o.Owner == "Tester") && e.BalanceMilligrams == balance - 5000);
    }

    [Fact]
    public void ASpectrometerReadingOfACarriedOreEndsWithItsLinesOnTheCard()
    {
        Ready();
        Give("spectrometer", 2);
        Give("red_rudane_ore", 1);
        var tree = new Godot.SceneTree();
        tree.Root.Size = new Godot.Vector2I(1600, 900);
        var card = new ReadingCard();
        card.Initialize(_client);
        tree.Root.AddChild(card);

        _client.AnalyseCarried(_client.SpectrometerCarried!, "red_rudane_ore");
        Until(() => Field<SpectrumStrip>(card, "_strip").Lines.Count > 0, () => tree.Iteration(1.0 / 60), 15);
        Assert.True(Field<Godot.PanelContainer>(card, "_card").Visible);
        // Expects a line within 2 nm of 521.8 nm.
        Assert.Contains(Field<SpectrumStrip>(card, "_strip").Lines, l => Math.Abs(l.Nm - 521.8) < 2);
    }

    [Fact]
    public void GritPannedInWaterShowsItsLoad()
    {
        Ready();
        var generator = new TerrainGenerator(1, Blocks);
        // Scans a 200×200 grid, 4 blocks apart, around (600, -600): x runs from 200 to 996. It
        // wants water more than 2 above the surface and takes the column nearest the middle by
        // Manhattan distance.
        var (x, z, bed) = (from dx in Enumerable.Range(0, 200) from dz in Enumerable.Range(0, 200)
                           let c = (X: 600 + (dx - 100) * 4, Z: -600 + (dz - 100) * 4)
                           let water = generator.WaterAt(c.X, c.Z)
                           where water.Water > water.Surface + 2
                           orderby Math.Abs(dx - 100) + Math.Abs(dz - 100)
                           select (c.X, c.Z, water.Surface)).First();
        Give("pan_wood", 1.5);
        Give("crushed_granite_like", 5);
        // Standing one above the bed surface puts the block under the feet in the water column.
        TeleportTo(new BlockPos(x, bed + 1, z));
        Until(() => Feet.X == x && Feet.Z == z && _client.World.TryGetChunk(Feet.Chunk) is not null, Still);

        _client.Pan(PanCommand.Fill, Feet.Offset(0, -1, 0));
        // More than 4.9 of the 5 kg given must reach the pan, and the pan must be in water.
        Until(() => _client.PanState is { IsEmpty: false, Item: "crushed_granite_like", Kg: > 4.9f, InWater: true }, Still);
        _client.Pan(PanCommand.Swirl, default, "", 0.25f);
        // A swirl must wash some load away, leaving less than the 5 kg put in.
        Until(() => _client.PanState is { Washed: > 0, WashedAwayKg: > 0, Kg: < 5 }, Still);
    }
}
