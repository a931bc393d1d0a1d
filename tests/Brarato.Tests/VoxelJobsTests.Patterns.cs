/*
 * Covers patterns and water wheels. The first test builds the tool bench from the station
 * blueprints, then saves, renames, copies, deletes and restores a wheel template through station
 * commands and a sheet. The second searches a local terrain generator for a river cell beside a
 * dry bank and sets a water wheel there. Both rely on Ready, Mine, InReach and Until from the
 * shared partial class, and confirm each step by waiting on mirrored client state.
 */
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Core.World.Generation;
using Brarato.Net;
using Xunit;

namespace Brarato.Tests;

/// <summary>The client's shape templates and pattern sheets against the VoxelServer.</summary>
public sealed partial class VoxelJobsTests
{
    [Fact]
    public void ATemplateSavedAtTheToolBenchIsCopiedOntoASheetAndTakenBackFromIt()
    {
        Ready();
        var feet = Feet;
        var origin = (from dx in Enumerable.Range(-3, 7) from dz in Enumerable.Range(-3, 7)
                      let p = feet.Offset(dx, 0, dz)
                      where (dx != 0 || dz != 0) && InReach(p) && Blocks.IsOpen(_client.World.GetBlock(p)) && Blocks.IsSolid(_client.World.GetBlock(p.Offset(0, -1, 0)))
                      orderby dx * dx + dz * dz
                      select p).First();
        // Finds the station blueprint whose first piece's station maps, through the bench screen's
        // plans, to the tool bench kind.
        var bench = _client.Catalog.BuiltIn.First(b => b.Category == "Stations"
            && Brarato.Client.BenchScreen.Plans.All.First(p => p.Key == _client.Catalog.Pieces.First(x => x.Key == b.Pieces[0].Piece).Station).Kind == StationKind.Tools);
        Mine("granite_like", "limestone");
        _client.PlaceBlueprint(bench.Key, origin, 0);
        Until(() => _client.BuildSites.Count == 1);
        _client.BuildAction(_client.BuildSites.Keys.Single(), BuildCommand.Take);
        // A built station shows as a non-empty block at the origin once its site is gone.
        Until(() => _client.BuildSites.Count == 0 && _client.World.GetBlock(origin) != 0);
        _client.StationAction(origin, StationCommand.Open);
        Until(() => _client.Station is { } s && s.Position == origin);

        var key = OutlinePattern.Wheel(_client.Items.ShapeByKey("wheel")!, 37, 7).Key;
        _client.StationAction(origin, StationCommand.ShapeMake, key, 0, "Big wheel");
        Until(() => _client.Patterns.Contains(("Big wheel", key)));
        // The old name is given as "big WHEEL" while the pattern was saved as "Big wheel", so
        // renaming is expected to match regardless of case.
        _client.StationAction(origin, StationCommand.ShapeRename, "Cart wheel", 0, "big WHEEL");
        Until(() => _client.Patterns.Contains(("Cart wheel", key)));

        // One 0.01 kg sheet of paper is given, and the copy must use all of it.
        _server.Type("give Tester " + CopiedPage.Paper + " 0.01");
        Until(() => _client.Inventory.Any(e => e.Item == CopiedPage.Paper));
        _client.CopyPattern("Cart wheel");
        Until(() => _client.Copies.Values.Any(c => c.Kind == ItemKind.PatternSheet && c.DesignKey == key && c.Title == "Cart wheel")
                    && !_client.Inventory.Any(e => e.Item == CopiedPage.Paper));
        var sheet = _client.Copies.Values.First(c => c.DesignKey == key).Key;

        // The template is deleted, leaving none, then restored from the sheet with its name and
        // key intact.
        _client.StationAction(origin, StationCommand.ShapeDelete, "", 0, "Cart wheel");
        Until(() => _client.Patterns.Count == 0);
        _client.TakePattern(sheet);
        Until(() => _client.Patterns.Contains(("Cart wheel", key)));
    }

    [Fact]
    public void AWaterWheelSetInTheRiverTurnsInItsCurrent()
    {
        Ready();
        // The search assumes this generator, built with 1 and the shared registry, gives the same
        // terrain as the server's world.
        var generator = new TerrainGenerator(1, Blocks);
        // Scans a 500 by 500 grid every 8 blocks from -2000 for water above the surface with
        // current of at least 1 m/s. The axle lies along x (0) when flow runs mostly along z, else
        // along z (2). The bank is the neighbour across that axle direction, kept only if dry and
        // level with the water or one block higher.
        var streams = from x in Enumerable.Range(0, 500) from z in Enumerable.Range(0, 500)
                      let c = (X: -2000 + x * 8, Z: -2000 + z * 8)
                      let flow = generator.CurrentAt(c.X, c.Z)
                      where flow is { SpeedMps: >= 1 }
                      let axis = Math.Abs(flow!.Value.Z) >= Math.Abs(flow.Value.X) ? 0 : 2
                      let water = generator.WaterAt(c.X, c.Z)
                      where water.Water > water.Surface
                      from side in new[] { -1, 1 }
                      let bank = axis == 0 ? (X: c.X + side, c.Z) : (c.X, Z: c.Z + side)
                      let dry = generator.WaterAt(bank.X, bank.Z)
                      where dry.Surface == dry.Water && dry.Surface >= water.Water && dry.Surface <= water.Water + 1
                      select (River: c, Axis: axis, Shore: bank, Ground: dry.Surface);
        // At most six candidates are tried; the first that works ends the test.
        foreach (var (river, axle, shore, ground) in streams.Take(6))
        {
            // Blocks are half-meter cells, so coordinates are halved. The 0.25 m centres the
            // player in the cell and 0.1 m sets them just above the ground's top.
            _server.Type(FormattableString.Invariant($"tp Tester {shore.X * 0.5 + 0.25} {(ground + 1) * 0.5 + 0.1} {shore.Z * 0.5 + 0.25}"));
            Until(() => Feet.X == shore.X && Feet.Z == shore.Z && _client.World.TryGetChunk(Feet.Chunk) is not null
                        && _client.World.TryGetChunk(Feet.Chunk.Offset(0, -1, 0)) is not null, Still);
            var at = new BlockPos(river.X, Feet.Y - 3, river.Z);
            while (!Blocks.IsOpen(_client.World.GetBlock(at)) || Blocks.IsLiquid(_client.World.GetBlock(at))) at = at.Offset(0, 1, 0);
            // Skips a candidate unless water lies below that cell and the shore is solid at the
            // same height.
            if (!Blocks.IsLiquid(_client.World.GetBlock(at.Offset(0, -1, 0))) || !Blocks.IsSolid(_client.World.GetBlock(new BlockPos(shore.X, at.Y, shore.Z))))
                continue;
            _server.Type("give Tester water_wheel");
            Until(() => _client.Inventory.Any(e => e.Item == "water_wheel"));

            // The facing sent is chosen from the axle axis, 0 for x and PI/2 otherwise, just
            // before placing.
            _client.Tick(new PlayerInput(0, 0, false, false, axle == 0 ? 0 : MathF.PI / 2), 0);
            _client.UseItem("water_wheel", at);
            // The wheel must be dipped, sit in current of at least 1 m/s and be spinning.
            Until(() => _client.Parts.TryGetValue(at, out var wheel) && wheel.DipCm > 0 && wheel.WaterMps >= 1 && Math.Abs(wheel.Spin) > 0.01f, Still);
            return;
        }
        // Reached only when every candidate taken was skipped.
        Assert.Fail("No river bank to set a water wheel on.");
    }
}
