using Brarato.Client;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using LiteNetLib.Utils;
using Xunit;

namespace Brarato.Tests;

/// <summary>The voxel client's hands at the hauling machines: a part's preview and a rope's readout.</summary>
public class ClientHaulingTests
{
    static void Send(GameClient client, Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        client.Receive(new NetDataReader(w));
    }

    /// <summary>A client whose first chunk is open air with one block of stone at (5, 10, 5).</summary>
    static GameClient OneStone()
    {
        var blocks = BlockRegistry.LoadDefault();
        var client = new GameClient(blocks);
        var origin = new ChunkPos(0, 0, 0);
        Send(client, new ChunkDataMessage(origin, ChunkSerializer.Serialize(new Chunk(origin, new PaletteStorage(blocks.Id("air")))), []).Write);
        Send(client, new BlockChangedMessage(new BlockPos(5, 10, 5), blocks.Id("granite_like")).Write);
        return client;
    }

    [Fact]
    public void APartInHandShowsWhetherItWouldBeHeldWhereItWouldGo()
    {
        using var client = OneStone();
        var tree = new SceneTree();
        var parent = new Node3D();
        tree.Root.AddChild(parent);
        var hands = new HaulingHands(client, parent);
        var beside = new RaycastHit(new BlockPos(5, 10, 5), new BlockPos(6, 10, 5), 1);
        var eye = new System.Numerics.Vector3(4, 5.25f, 2.75f);

        // Facing along z its axle runs along x, through the stone beside it: held.
        hands.Update(0.1, "wheel_wood", beside, 0, eye, true);
        Assert.DoesNotContain("nothing would hold it", hands.Hint);
        // Facing along x its axle runs along z, with nothing either side of its pin.
        hands.Update(0.1, "wheel_wood", beside, MathF.PI / 2, eye, true);
        Assert.StartsWith("Here nothing would hold it", hands.Hint);
    }

    [Fact]
    public void ARopeFromADrumIsReadOutAgainstWhatItTiesToAndWhatIsCarried()
    {
        using var client = OneStone();
        client.Items.AddRuntime(new ItemType
        {
            Key = "test_rope", Name = "Rope", Kind = ItemKind.Product, UnitKg = 2,
            Rope = new RopeInfo { LengthM = 10, ThicknessCm = 1, StrengthMpa = 50 },
        });
        var drum = new BlockPos(5, 14, 5);
        Send(client, new MechanismPartMessage(drum, PartKind.Drum, "drum", 0, 15, 40, false, "", "", 0).Write);
        var tree = new SceneTree();
        var parent = new Node3D();
        tree.Root.AddChild(parent);
        var roping = new RopeLaying(client, parent);

        roping.Click("test_rope", drum);
        Assert.Equal(drum, roping.Drum);
        roping.Update(0.1, "test_rope", new BlockPos(5, 10, 5));
        Assert.StartsWith("Laying a rope from the drum. " + BodyFinder.Unmoving, roping.Hint("test_rope"));
        // Tying it there is refused: nothing is sent, and the line stays up.
        roping.Click("test_rope", new BlockPos(5, 10, 5));
        Assert.Equal(drum, roping.Drum);

        // Stacked logs take it: about 2 m hang from the drum, which with the margin on the drum takes one length.
        var logs = new BlockPos(5, 10, 6);
        Send(client, new BlockChangedMessage(logs, client.Blocks.Id("timber")).Write);
        roping.Update(0.1, "test_rope", logs);
        Assert.StartsWith("Laying a rope from the drum. That takes 1 length of rope; you carry 0.", roping.Hint("test_rope"));
        Send(client, new InventoryMessage([("test_rope", 4f)]).Write);
        roping.Update(0.6, "test_rope", logs);
        Assert.Matches(@"^Laying a rope from the drum: about 2 m out, 1 length \(you carry 2\)", roping.Hint("test_rope"));
        Assert.True(roping.Forget());
    }
}
