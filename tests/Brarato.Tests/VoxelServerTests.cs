using System.Numerics;
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Net;
using Brarato.VoxelServer;
using Xunit;

namespace Brarato.Tests;

public sealed class VoxelServerTests : IDisposable
{
    private static readonly BlockRegistry Blocks = BlockRegistry.LoadDefault();
    private readonly Server _server = new(0, viewRadius: 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private readonly List<GameClient> _clients = new();

    public VoxelServerTests()
    {
        _server.Start();
        _thread = new Thread(() => _server.Run(_stop.Token)) { IsBackground = true };
        _thread.Start();
    }

    public void Dispose()
    {
        foreach (var client in _clients) client.Dispose();
        _stop.Cancel();
        _thread.Join();
        _server.Dispose();
    }

    private GameClient Connect(string name, string token = "pc-a", string key = "")
    {
        var client = new GameClient(Blocks);
        _clients.Add(client);
        client.Connect("127.0.0.1", _server.Port, name, token, key);
        return client;
    }

    private static void Until(GameClient client, Func<bool> done, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            client.Poll();
            Thread.Sleep(2);
        }
    }

    private static GameClient Ready(GameClient client)
    {
        Until(client, () => client.IsReady && client.World.TryGetChunk(Feet(client).Chunk) is not null
                            && client.World.TryGetChunk(Feet(client).Chunk.Offset(0, -1, 0)) is not null);
        return client;
    }

    private static BlockPos Feet(GameClient client) =>
        BlockPos.FromMeters(client.LocalBody.Position.X, client.LocalBody.Position.Y, client.LocalBody.Position.Z);

    [Fact]
    public void AJoinIsWelcomedAndTheWorldAroundArrives()
    {
        var client = Ready(Connect("Ann"));
        var ground = Feet(client).Offset(0, -1, 0);

        Assert.True(Blocks.IsSolid(client.World.GetBlock(ground)));
        Assert.True(Blocks.IsOpen(client.World.GetBlock(Feet(client))));
        Until(client, () => client.Vitals is { State: LifeState.Alive } && client.DaySeconds > 0);
    }

    [Fact]
    public void AWrongProtocolVersionAndANameTakenFromAnotherPcAreRefused()
    {
        var ann = Ready(Connect("Ann", "pc-a"));
        ann.Disconnect();

        var thief = Connect("ann", "pc-b");
        Until(thief, () => thief.DisconnectReason is not null);
        Assert.Contains("another PC", thief.DisconnectReason);
        Assert.False(thief.IsReady);

        var withPassword = Ready(Connect("Bo", "pc-a", SignIn.KeyFor("Bo", "hunter2")));
        withPassword.Disconnect();
        var elsewhere = Ready(Connect("Bo", "pc-b", SignIn.KeyFor("Bo", "hunter2")));
        Assert.True(elsewhere.IsReady);
    }

    [Fact]
    public void AnOlderProtocolVersionIsRefusedWithItsReason()
    {
        var listener = new LiteNetLib.EventBasedNetListener();
        string? reason = null;
        listener.PeerConnectedEvent += peer =>
        {
            var w = new LiteNetLib.Utils.NetDataWriter();
            new HelloMessage(Protocol.Version - 1, "Cy", "pc-c").Write(w);
            peer.Send(w, 0, LiteNetLib.DeliveryMethod.ReliableOrdered);
        };
        listener.PeerDisconnectedEvent += (_, info) =>
        {
            if (info.AdditionalData.AvailableBytes > 0 && info.AdditionalData.GetByte() == 11)
                reason = RejectedMessage.Read(info.AdditionalData).Reason;
        };
        var net = new LiteNetLib.NetManager(listener) { ChannelsCount = Protocol.ChannelCount };
        net.Start();
        net.Connect("127.0.0.1", _server.Port, Protocol.ConnectionKey);
        var end = DateTime.UtcNow.AddSeconds(10);
        while (reason is null && DateTime.UtcNow < end) { net.PollEvents(); Thread.Sleep(2); }
        net.Stop();

        Assert.Contains($"version {Protocol.Version}", reason);
    }
}
