/*
 * Tests build the bench screen and the notebook under a SceneTree fed by a GameClient. Server
 * messages are faked by writing each one into a NetDataWriter and passing a reader over it to
 * client.Receive. OpenStation sends a station state with its flag set to open, steps one frame so
 * the screen can react, and reads the private _area field by reflection. The tests check the area
 * type for each station kind, closing, whether charcoal counts as useful at the still, and opening
 * every notebook section.
 */
using Brarato.Client;
using Brarato.Core.Research;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using LiteNetLib.Utils;
using Xunit;

namespace Brarato.Tests;

/// <summary>The voxel client's bench screen and notebook, built under the stand-in tree.</summary>
public class ClientScreenTests
{
    /// <summary>
    /// write is a message's Write method. The bytes it writes are received as if they came from the
    /// network.
    /// </summary>
    static void Send(GameClient client, Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        client.Receive(new NetDataReader(w));
    }

    /// <summary>The area the bench screen builds once the server opens a station of this kind.</summary>
    static BenchArea OpenStation(GameClient client, SceneTree tree, BenchScreen screen, StationKind kind)
    {
        // Every station is opened at the same position. The true after the kind opens it; the same
        // message with false closes the screen, as the first test shows at its end.
        Send(client, new StationStateMessage(new BlockPos(1, 2, 3), kind, true, 20, false, 0, 0, "", []).Write);
        tree.Iteration(1.0 / 60);
        // The built area is only held in the private _area field. If that field is renamed,
        // GetField returns null and the ! lets the call fail.
        return (BenchArea)typeof(BenchScreen).GetField("_area", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(screen)!;
    }

    [Fact]
    public void TheBenchScreenBuildsTheAreaOfEachStationKind()
    {
        using var client = new GameClient(BlockRegistry.LoadDefault());
        var tree = new SceneTree();
        // The window is given a 1600×900 size before each area is checked for a centre inside the
        // tree.
        tree.Root.Size = new Vector2I(1600, 900);
        var screen = new BenchScreen();
        screen.Initialize(client);
        tree.Root.AddChild(screen);

        // Sluice and WashingTable share WashingArea, and Bench builds ElectronicsArea, so the
        // table maps kinds to types and not one kind per type.
        foreach (var (kind, expected) in new (StationKind, Type)[]
        {
            (StationKind.Furnace, typeof(FurnaceArea)), (StationKind.Still, typeof(StillArea)),
            (StationKind.Tools, typeof(ToolBenchArea)), (StationKind.Tester, typeof(TesterArea)),
            (StationKind.Smithy, typeof(SmithyArea)), (StationKind.WashingTable, typeof(WashingArea)),
            (StationKind.Sluice, typeof(WashingArea)), (StationKind.Flue, typeof(FlueArea)),
            (StationKind.Chemistry, typeof(ChemistryArea)), (StationKind.Bench, typeof(ElectronicsArea)),
        })
        {
            // One screen is reopened for every kind in turn, with no close in between, so each new
            // state must replace the previous area.
            var built = OpenStation(client, tree, screen, kind);
            Assert.IsType(expected, built);
            Assert.True(built.Centre.IsInsideTree(), $"{kind}: its area's centre is in the window");
        }

        Send(client, new StationStateMessage(new BlockPos(1, 2, 3), StationKind.Furnace, false, 20, false, 0, 0, "", []).Write);
        tree.Iteration(1.0 / 60);
        Assert.False(screen.IsOpen);
    }

    [Fact]
    public void TheStillCountsFuelForItsFireAsUsefulHere()
    {
        using var client = new GameClient(BlockRegistry.LoadDefault());
        var tree = new SceneTree();
        var screen = new BenchScreen();
        screen.Initialize(client);
        tree.Root.AddChild(screen);
        var area = OpenStation(client, tree, screen, StationKind.Still);

        Assert.True(area.UsefulHere("charcoal"));
    }

    [Fact]
    public void TheNotebookOpensOnEachOfItsSixPages()
    {
        using var client = new GameClient(BlockRegistry.LoadDefault());
        var tree = new SceneTree();
        tree.Root.Size = new Vector2I(1600, 900);
        var book = new NotebookScreen();
        book.Initialize(client);
        tree.Root.AddChild(book);

        // Every value of NotebookSection is opened in turn; the count check below makes a seventh
        // section break this test until it is added here.
        foreach (var section in Enum.GetValues<NotebookSection>())
        {
            book.Open(section);
            tree.Iteration(1.0 / 60);
            Assert.True(book.IsOpen);
            Assert.Equal(section, book.Section);
        }
        Assert.Equal(6, Enum.GetValues<NotebookSection>().Length);
        book.Close();
        Assert.False(book.IsOpen);
    }
}
