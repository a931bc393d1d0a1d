using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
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
        var bench = _client.Catalog.BuiltIn.First(b => b.Category == "Stations"
            && Brarato.Client.BenchScreen.Plans.All.First(p => p.Key == _client.Catalog.Pieces.First(x => x.Key == b.Pieces[0].Piece).Station).Kind == StationKind.Tools);
        Mine("granite_like", "limestone");
        _client.PlaceBlueprint(bench.Key, origin, 0);
        Until(() => _client.BuildSites.Count == 1);
        _client.BuildAction(_client.BuildSites.Keys.Single(), BuildCommand.Take);
        Until(() => _client.BuildSites.Count == 0 && _client.World.GetBlock(origin) != 0);
        _client.StationAction(origin, StationCommand.Open);
        Until(() => _client.Station is { } s && s.Position == origin);

        var key = OutlinePattern.Wheel(_client.Items.ShapeByKey("wheel")!, 37, 7).Key;
        _client.StationAction(origin, StationCommand.ShapeMake, key, 0, "Big wheel");
        Until(() => _client.Patterns.Contains(("Big wheel", key)));
        _client.StationAction(origin, StationCommand.ShapeRename, "Cart wheel", 0, "big WHEEL");
        Until(() => _client.Patterns.Contains(("Cart wheel", key)));

        _server.Type("give Tester " + CopiedPage.Paper + " 0.01");
        Until(() => _client.Inventory.Any(e => e.Item == CopiedPage.Paper));
        _client.CopyPattern("Cart wheel");
        Until(() => _client.Copies.Values.Any(c => c.Kind == ItemKind.PatternSheet && c.DesignKey == key && c.Title == "Cart wheel")
                    && !_client.Inventory.Any(e => e.Item == CopiedPage.Paper));
        var sheet = _client.Copies.Values.First(c => c.DesignKey == key).Key;

        _client.StationAction(origin, StationCommand.ShapeDelete, "", 0, "Cart wheel");
        Until(() => _client.Patterns.Count == 0);
        _client.TakePattern(sheet);
        Until(() => _client.Patterns.Contains(("Cart wheel", key)));
    }
}
