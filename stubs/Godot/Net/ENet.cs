// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
// ENet hosts and peers carried over LiteNetLib: real UDP packets, in order and on the channel asked,
// sent and received only in Service and Flush.
using System.Net;
using LiteNetLib;

namespace Godot;

/// <summary>Something that hands over whole packets.</summary>
public partial class PacketPeer : RefCounted
{
    public new partial class SignalName : RefCounted.SignalName { }
    public new partial class MethodName : RefCounted.MethodName { }
    public new partial class PropertyName : RefCounted.PropertyName { }

    internal readonly Queue<byte[]> Incoming = new();

    /// <summary>The oldest packet not yet taken; empty when there is none.</summary>
    public byte[] GetPacket() => Incoming.Count > 0 ? Incoming.Dequeue() : System.Array.Empty<byte>();

    public int GetAvailablePacketCount() => Incoming.Count;
}

/// <summary>The far end of an ENet connection.</summary>
public partial class ENetPacketPeer : PacketPeer
{
    public new partial class SignalName : PacketPeer.SignalName { }
    public new partial class MethodName : PacketPeer.MethodName { }
    public new partial class PropertyName : PacketPeer.PropertyName { }

    public const long FlagReliable = 1;
    public const long FlagUnsequenced = 2;
    public const long FlagUnreliableFragment = 8;

    public enum PeerState { Disconnected = 0, Connecting = 1, Connected = 5, Disconnecting = 7 }
    public enum PeerStatistic { PacketLoss = 0, PacketLossVariance = 1, PacketLossEpoch = 2, RoundTripTime = 3, RoundTripTimeVariance = 4 }

    internal readonly ENetConnection Host;
    internal NetPeer? Peer;
    internal bool Connected;
    internal bool Closed;
    internal bool DisconnectWhenSent;
    internal bool SilentDisconnect;

    internal ENetPacketPeer(ENetConnection host, NetPeer peer)
    {
        Host = host;
        Peer = peer;
    }

    public PeerState GetState()
    {
        if (Closed || Peer == null) return PeerState.Disconnected;
        if (DisconnectWhenSent) return PeerState.Disconnecting;
        return Connected ? PeerState.Connected : PeerState.Connecting;
    }

    /// <summary>Queues <paramref name="packet"/> on <paramref name="channel"/>: reliable and ordered with
    /// FlagReliable, unordered with FlagUnsequenced, else unreliable but never older than the last one.</summary>
    public Error Send(int channel, byte[] packet, int flags)
    {
        if (Peer == null || Closed || !Connected || DisconnectWhenSent) return Error.Unavailable;
        if (channel < 0 || channel >= Host.Channels) return Error.InvalidParameter;
        var method = (flags & FlagReliable) != 0 ? DeliveryMethod.ReliableOrdered
            : (flags & FlagUnsequenced) != 0 ? DeliveryMethod.Unreliable
            : DeliveryMethod.Sequenced;
        try { Peer.Send(packet, (byte)channel, method); }
        catch (Exception) { return Error.Failed; }
        return Error.Ok;
    }

    /// <summary>A peer not heard from for <paramref name="timeoutMin"/> ms is dropped.</summary>
    public void SetTimeout(int timeout, int timeoutMin, int timeoutMax) => Host.SetDisconnectTimeout(Math.Max(timeoutMin, timeout));

    public double GetStatistic(PeerStatistic statistic) => statistic switch
    {
        PeerStatistic.RoundTripTime => Peer?.RoundTripTime ?? 0,
        PeerStatistic.PacketLoss => Peer == null ? 0 : Peer.Statistics.PacketLoss,
        _ => 0,
    };

    /// <summary>Drops the peer at once; no Disconnect event follows here.</summary>
    public void PeerDisconnectNow(int data = 0)
    {
        if (Peer == null || Closed) return;
        SilentDisconnect = true;
        Closed = true;
        Host.Manager?.DisconnectPeer(Peer);
    }

    /// <summary>Disconnects once the reliable packets queued to this peer are delivered; a Disconnect event follows.</summary>
    public void PeerDisconnectLater(int data = 0)
    {
        if (Peer == null || Closed) return;
        DisconnectWhenSent = true;
        Host.DisconnectSentPeers();
    }

    public void PeerDisconnect(int data = 0)
    {
        if (Peer == null || Closed) return;
        DisconnectWhenSent = true;
        Host.Manager?.DisconnectPeer(Peer);
    }

    internal bool ReliableQueueEmpty()
    {
        if (Peer == null) return true;
        for (int ch = 0; ch < Host.Channels; ch++)
            if (Peer.GetPacketsCountInReliableQueue((byte)ch, true) > 0) return false;
        return true;
    }
}

/// <summary>An ENet host: opens a UDP socket, connects to others and reports their events through Service.</summary>
public partial class ENetConnection : RefCounted
{
    public new partial class SignalName : RefCounted.SignalName { }
    public new partial class MethodName : RefCounted.MethodName { }
    public new partial class PropertyName : RefCounted.PropertyName { }

    public enum EventType { Error = -1, None = 0, Connect = 1, Disconnect = 2, Receive = 3 }

    private const string ConnectionKey = "enet";

    internal NetManager? Manager;
    internal int Channels = 1;
    private int _maxPeers;
    private readonly EventBasedNetListener _listener = new();
    private readonly Queue<(EventType type, ENetPacketPeer peer, byte[]? data, int channel)> _events = new();
    private readonly Dictionary<NetPeer, ENetPacketPeer> _peers = new();

    public ENetConnection()
    {
        _listener.ConnectionRequestEvent += request =>
        {
            if (Manager != null && _peers.Count < _maxPeers) request.AcceptIfKey(ConnectionKey);
            else request.Reject();
        };
        _listener.PeerConnectedEvent += peer =>
        {
            var p = PeerFor(peer);
            p.Connected = true;
            _events.Enqueue((EventType.Connect, p, null, 0));
        };
        _listener.PeerDisconnectedEvent += (peer, info) =>
        {
            var p = PeerFor(peer);
            _peers.Remove(peer);
            bool silent = p.SilentDisconnect;
            p.Closed = true;
            p.Connected = false;
            if (!silent) _events.Enqueue((EventType.Disconnect, p, null, 0));
        };
        _listener.NetworkReceiveEvent += (peer, reader, channel, method) =>
        {
            var data = reader.GetRemainingBytes();
            reader.Recycle();
            _events.Enqueue((EventType.Receive, PeerFor(peer), data, channel));
        };
    }

    private ENetPacketPeer PeerFor(NetPeer peer)
    {
        if (!_peers.TryGetValue(peer, out var p)) _peers[peer] = p = new ENetPacketPeer(this, peer);
        return p;
    }

    private Error Open(IPAddress bind, int port, int maxPeers, int maxChannels)
    {
        if (Manager != null) return Error.AlreadyInUse;
        Channels = Math.Clamp(maxChannels <= 0 ? 255 : maxChannels, 1, 64);
        _maxPeers = maxPeers;
        var manager = new NetManager(_listener, (LiteNetLib.Layers.PacketLayerBase?)null)
        {
            ChannelsCount = (byte)Channels,
            IPv6Enabled = false,
            DisconnectTimeout = 30_000,
        };
        if (!manager.StartInManualMode(bind, IPAddress.IPv6Any, port)) return Error.Failed;
        Manager = manager;
        _sinceUpdate.Restart();
        return Error.Ok;
    }

    private readonly System.Diagnostics.Stopwatch _sinceUpdate = new();

    /// <summary>Sends what is queued and runs resends and timeouts: only here, as ENet does in service and flush.</summary>
    private void Update()
    {
        Manager?.ManualUpdate((float)_sinceUpdate.Elapsed.TotalMilliseconds);
        _sinceUpdate.Restart();
    }

    /// <summary>A host on any free port, for connecting out.</summary>
    public Error CreateHost(int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) =>
        Open(IPAddress.Any, 0, maxPeers, maxChannels);

    /// <summary>A host listening on <paramref name="bindAddress"/> ("*" for all) and <paramref name="bindPort"/>.</summary>
    public Error CreateHostBound(string bindAddress, int bindPort, int maxPeers = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0)
    {
        IPAddress address;
        if (bindAddress == "*" || string.IsNullOrEmpty(bindAddress)) address = IPAddress.Any;
        else if (!IPAddress.TryParse(bindAddress, out address!)) return Error.InvalidParameter;
        return Open(address, bindPort, maxPeers, maxChannels);
    }

    /// <summary>Starts connecting; the peer reports Connect (or Disconnect on failure) through Service.</summary>
    public ENetPacketPeer ConnectToHost(string address, int port, int channels = 0, int data = 0)
    {
        if (Manager == null) return null;
        if (channels > 0 && channels < Channels) Channels = channels;
        var peer = Manager.Connect(address == "localhost" ? "127.0.0.1" : address, port, ConnectionKey);
        return peer == null ? null : PeerFor(peer);
    }

    /// <summary>
    /// The next event as [type, peer, data, channel], waiting up to <paramref name="timeout"/> ms for one.
    /// A received packet is handed to its peer's GetPacket.
    /// </summary>
    public Collections.Array Service(int timeout = 0)
    {
        if (Manager == null) return Event(EventType.Error, null, 0);
        var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
        while (true)
        {
            Update();
            Manager.PollEvents();
            DisconnectSentPeers();
            if (_events.Count > 0) break;
            if (DateTime.UtcNow >= deadline) return Event(EventType.None, null, 0);
            System.Threading.Thread.Sleep(1);
        }
        var (type, peer, bytes, channel) = _events.Dequeue();
        if (bytes != null) peer.Incoming.Enqueue(bytes);
        return Event(type, peer, channel);
    }

    private static Collections.Array Event(EventType type, ENetPacketPeer? peer, int channel) =>
        new() { (int)type, peer == null ? default : (Variant)peer, 0, channel };

    /// <summary>Sends what is queued now.</summary>
    public void Flush() => Update();

    /// <summary>Closes the socket; peers are dropped without notice.</summary>
    public void Destroy()
    {
        if (Manager == null) return;
        foreach (var p in _peers.Values) { p.SilentDisconnect = true; p.Closed = true; }
        Manager.Stop(true);
        Manager = null;
        _peers.Clear();
        _events.Clear();
    }

    internal void SetDisconnectTimeout(int ms)
    {
        if (Manager != null && ms > 0) Manager.DisconnectTimeout = ms;
    }

    internal void DisconnectSentPeers()
    {
        if (Manager == null) return;
        foreach (var p in _peers.Values.ToList())
            if (p.DisconnectWhenSent && !p.Closed && p.Peer != null && p.ReliableQueueEmpty())
            {
                p.Closed = true;
                Manager.DisconnectPeer(p.Peer);
            }
    }
}
