using Godot;

namespace Brarato.Game.Common.Net;

/// <summary>The ENet host behind the server. Each Poll drains pending events
/// without blocking, bounded by a safety cap.</summary>
public sealed class ServerTransport
{
    readonly ENetConnection _host = new();
    bool _open;

    /// <summary>Wire bytes, both directions, this process.</summary>
    public long BytesSent { get; private set; }
    public long BytesReceived { get; private set; }

    /// <summary>
    /// The channel count of 3 must match the client's CreateHost and ConnectToHost.
    /// </summary>
    public Error Start(int port, int maxPeers)
    {
        // 3 channels.
        var e = _host.CreateHostBound("*", port, maxPeers, 3);
        _open = e == Error.Ok;
        return e;
    }

    /// <summary>Services the host with a zero timeout until no event is left,
    /// or the safety cap is reached.</summary>
    public void Poll(IServerTransportHandler handler)
    {
        if (!_open) return;
        // The cap stops a flood from stalling one Poll. Events left over are served next Poll.
        for (int safety = 0; safety < 10_000; safety++)
        {
            var ev = _host.Service(0);
            var evType = (ENetConnection.EventType)ev[0].AsInt32();
            // An Error event only ends this drain; the host stays open.
            if (evType is ENetConnection.EventType.None or ENetConnection.EventType.Error) return;
            var peer = ev[1].As<ENetPacketPeer>();
            // A null peer is skipped but still counts toward the cap.
            if (peer == null) continue;
            switch (evType)
            {
                case ENetConnection.EventType.Connect:
                    // The server allows a 15 s minimum timeout; the client sets 10 s.
                    peer.SetTimeout(32, 15_000, 30_000);
                    handler.OnPeerConnected(peer);
                    break;
                case ENetConnection.EventType.Disconnect:
                    handler.OnPeerDisconnected(peer);
                    break;
                case ENetConnection.EventType.Receive:
                    int channel = ev[3].AsInt32();
                    byte[] data = peer.GetPacket();
                    // Counts payload bytes as handed over by ENet, not protocol overhead.
                    BytesReceived += data.Length;
                    handler.OnPacket(peer, data, channel);
                    break;
            }
        }
    }

    /// <summary>Sends only to a connected peer; bytes are counted only when the
    /// packet was accepted.</summary>
    public void Send(ENetPacketPeer peer, int channel, byte[] data, long flags = 0)
    {
        if (!_open || peer.GetState() != ENetPacketPeer.PeerState.Connected) return;
        if (peer.Send(channel, data, (int)flags) == Error.Ok) BytesSent += data.Length;
    }

    public void Flush()
    {
        if (_open) _host.Flush();
    }

    public void Close()
    {
        if (!_open) return;
        // Cleared first, so Poll, Send and Flush after Close are no-ops.
        _open = false;
        _host.Destroy();
    }
}
