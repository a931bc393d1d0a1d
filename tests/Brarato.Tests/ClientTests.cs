using Brarato.Client;
using Brarato.Core.World;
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
        string before = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
        string folder = Path.Combine(Path.GetTempPath(), "brarato-keep-" + Guid.NewGuid().ToString("N"));
        System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        try
        {
            var blocks = BlockRegistry.LoadDefault();
            int made = 0;
            IReadOnlyList<byte[]> Make() { made++; return [[1, 2, 3, 4], [5, 6, 7, 8]]; }

            var first = new TextureKeeper(blocks, true);
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, first.Get("test-set", 1, 2, 4, Make)[1]);
            first.WaitForWrites();

            var again = new TextureKeeper(blocks, true);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, again.Get("test-set", 1, 2, 4, Make)[0]);
            Assert.Equal(1, made);
            // A set asked for at another layer length is not the kept one: it is made again.
            again.Get("test-set", 1, 2, 8, Make);
            Assert.Equal(2, made);
            // A keeper told not to keep reads nothing from the folder.
            new TextureKeeper(blocks, false).Get("test-set", 1, 2, 4, Make);
            Assert.Equal(3, made);
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", before.Length == 0 ? null : before);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
