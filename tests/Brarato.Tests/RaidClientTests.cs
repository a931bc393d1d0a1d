using System.Diagnostics;
using Brarato.Core.Contracts;
using Brarato.Core.Security;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Xunit;

namespace Brarato.Tests;

public class RaidClientTests
{
    const string Secret = "raid-client-test-secret";

    static RaidClientTests()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var c = Path.Combine(d.FullName, "004_BraratoGame", "content");
            if (File.Exists(Path.Combine(c, "modules.json"))) { Environment.SetEnvironmentVariable("BRARATO_CONTENT_DIR", c); break; }
        }
    }

    static int FreePort()
    {
        using var probe = new System.Net.Sockets.UdpClient(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    [Fact]
    public void TheClientAppliesTheServersSnapshotToItsShipsAndOwnStatus()
    {
        Guid raid = Guid.NewGuid(), player = Guid.NewGuid(), ship = Guid.NewGuid();
        var manifest = new RaidManifest(raid, GameData.Content.Raids.Keys.Order().First(), 1337, "local",
            [new(player, "Pilot")],
            [new ManifestShip(ship, player, "Skiff", GameData.Content.StarterBlueprints.First().Blueprint.Clone(),
                new Dictionary<int, float>(), [], [], [new(player, CrewStation.Pilot)])],
            DateTimeOffset.UtcNow, 1, 0.2f);
        var token = JoinToken.Create(new JoinClaims(raid, player, null, null,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600, JoinToken.NewNonce()), Secret);
        var port = FreePort();
        var transport = new ServerTransport();
        Assert.Equal(Godot.Error.Ok, transport.Start(port, 8));
        var client = new RaidClient();
        try
        {
            var sim = new RaidSim(manifest, System.Text.Encoding.UTF8.GetBytes(Secret), transport);
            client.Connect("127.0.0.1", port, token);
            var clock = Stopwatch.StartNew();
            while (client.SnapshotsReceived < 3 && clock.Elapsed.TotalSeconds < 10)
            {
                sim.Step();
                client.Poll(RaidSim.Dt);
                Thread.Sleep(1);
            }
            Assert.True(client.Welcomed);
            Assert.True(client.SnapshotsReceived >= 3);

            var served = sim.Ships[client.MyShip];
            var mine = client.Ships[client.MyShip];
            Assert.Equal(ship, mine.ShipId);
            Assert.True(mine.Poses.Count >= 3);
            Assert.True(mine.Latest.Pos.DistanceTo(served.Pos) < 50f);

            Assert.Equal(served.Runtime.Stats.BatteryCapacity, client.Own.BatteryCap);
            Assert.Equal(served.Runtime.Stats.ShieldCapacity, client.Own.ShieldCap);
            Assert.Equal(sim.Players[player].Oxygen, client.Own.Oxygen, 1f);
            Assert.Equal(100f, client.Own.SuitHp);
            Assert.Equal(0, client.Own.Lock);
        }
        finally { client.Net.Close("test over"); transport.Close(); }
    }
}
