using Brarato.Client;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using LiteNetLib.Utils;
using Xunit;

namespace Brarato.Tests;

public class ClientTests
{
    [Fact]
    public void WardNoticesLeavingTheFreeZoneAndComingBackFromAfar()
    {
        var ward = new FreeZoneWard();
        float edge = WorldLayout.FreeZoneHalfWidthMeters;
        Assert.Equal(WardNotice.None, ward.Update(edge - 35, 0, 0));
        Assert.Equal(WardNotice.Nearing, ward.Update(edge - 28, 0, 1));
        foreach (float x in new[] { edge - 20, edge - 12, edge - 4 }) ward.Update(x, 0, 1.5);
        Assert.Equal(WardNotice.Left, ward.Update(edge + 1, 0, 2));
        // Stepping back in from just past the line says nothing; only a return from afar is told.
        Assert.Equal(WardNotice.None, ward.Update(edge - 1, 0, 3));
        for (float x = edge; x <= edge + 85; x += 5) ward.Update(x, 0, 4);
        for (float x = edge + 85; x > edge; x -= 5) ward.Update(x, 0, 5);
        Assert.Equal(WardNotice.Back, ward.Update(edge - 1, 0, 6));
        // A respawn far off takes the new place without a notice.
        Assert.Equal(WardNotice.None, ward.Update(edge + 500, 0, 7));
    }

    [Fact]
    public void TextureKeeperReadsBackWhatAnEarlierKeeperKept()
    {
        string set = "test-" + Guid.NewGuid().ToString("N");
        string folder = ProjectSettings.GlobalizePath("user://textures");
        try
        {
            var blocks = BlockRegistry.LoadDefault();
            int made = 0;
            IReadOnlyList<byte[]> Make() { made++; return [[1, 2, 3, 4], [5, 6, 7, 8]]; }

            var first = new TextureKeeper(blocks, true);
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, first.Get(set, 1, 2, 4, Make)[1]);
            first.WaitForWrites();

            var again = new TextureKeeper(blocks, true);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, again.Get(set, 1, 2, 4, Make)[0]);
            Assert.Equal(1, made);
            // A set asked for at another layer length is not the kept one: it is made again.
            again.Get(set, 1, 2, 8, Make);
            Assert.Equal(2, made);
            again.WaitForWrites();
            // A keeper told not to keep reads nothing from the folder.
            new TextureKeeper(blocks, false).Get(set, 1, 2, 8, Make);
            Assert.Equal(3, made);
        }
        finally
        {
            foreach (var file in Directory.Exists(folder) ? Directory.GetFiles(folder, set + "*") : []) File.Delete(file);
        }
    }

    [Fact]
    public void TheSkyFollowsTheServersClock()
    {
        using var client = new GameClient(BlockRegistry.LoadDefault());
        var tree = new SceneTree();
        var sky = new SkyView();
        sky.Initialize(client);
        tree.Root.AddChild(sky);

        void At(double worldSeconds)
        {
            var w = new NetDataWriter();
            new TimeMessage(worldSeconds, 3600).Write(w);
            client.Receive(new NetDataReader(w));
            tree.Iteration(1.0 / 60);
        }

        // A third of the way through the day the sun stands highest; five sixths through it is lowest.
        At(3600.0 / 3);
        Assert.True(sky.SunWay.Y > 0.8f);
        Assert.True(sky.Sun.LightEnergy > 0.9f);
        Assert.True(sky.NightGlow < 0.1f);
        At(3600.0 * 5 / 6);
        Assert.True(sky.SunWay.Y < -0.8f);
        Assert.Equal(0f, sky.Sun.LightEnergy);
        Assert.True(sky.NightGlow > 0.9f);
        Assert.NotNull(sky.Environment.Environment.Sky);
    }
}
