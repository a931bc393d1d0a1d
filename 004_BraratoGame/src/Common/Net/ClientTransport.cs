/*
 * Runs one ENet client connection to a server. Connect sets up the host and a peer, and the caller
 * must then call Poll every frame. Poll tracks the connect timeout, releases packets held for
 * simulated latency, and drains host events into the Connected, Packet and Disconnected events.
 * Send either transmits at once or, while SimLatencyMs is above zero and the peer is connected,
 * queues the packet with a due time that Poll honours. State, LastError and the byte counters are
 * shared across these paths, and Close and Drop reset them.
 */
using System.Linq;
using Godot;

namespace Brarato.Game.Common.Net;

/// <summary>The client's socket to the server.</summary>
public sealed class ClientTransport
{
    public event System.Action? Connected;
    public event System.Action<string>? Disconnected;
    public event System.Action<byte[], int>? Packet;

    ENetConnection? _host;
    ENetPacketPeer? _peer;
    public ClientNetState State { get; private set; }
    public string LastError { get; private set; } = string.Empty;
    public long BytesIn { get; private set; }
    public long BytesOut { get; private set; }
    /// <summary>
    /// Reports 0 whenever there is no peer or the state is anything other than Connected.
    /// </summary>
    public double RttMs => _peer != null && State == ClientNetState.Connected
        ? _peer.GetStatistic(ENetPacketPeer.PeerStatistic.RoundTripTime) : 0;

    /// <summary>dev /sim poor-conditions: added one-way delay + jitter on BOTH
    /// directions via an earliest-due queue drained in Poll(). 0 = off.</summary>
    public double SimLatencyMs;
    public double SimJitterMs;
    /// <summary>
    /// The fixed seed makes the jitter sequence repeat from run to run.
    /// </summary>
    readonly System.Random _simRng = new(5);
    // out entries serialized with their capture-time channel/flags (re-Sending
    // later would reorder an ORDERED channel, which then head-of-line-blocks).
    readonly System.Collections.Generic.List<(double due, int ch, byte[] data, int flags)> _outQ = new();
    readonly System.Collections.Generic.List<(double due, int ch, byte[] data)> _inQ = new();
    // per-channel high-water so jittered due-times never REORDER an ordered channel
    readonly double[] _lastDueOut = new double[3], _lastDueIn = new double[3];
    static double NowMs => Godot.Time.GetTicksUsec() / 1000.0;
    /// <summary>
    /// Channel must be 0..2 to index the high-water arrays. With latency 100, jitter 50 and now
    /// 1000, a draw of 0.8 gives 1140. A later packet at now 1010 drawing 0.1 gives 1115, which is
    /// raised to 1140, so it never overtakes the earlier one.
    /// </summary>
    double Due(double[] last, int channel)
    {
        double d = System.Math.Max(last[channel], NowMs + SimLatencyMs + _simRng.NextDouble() * SimJitterMs);
        last[channel] = d;
        return d;
    }

    public bool Connect(string address, int port)
    {
        // A live connection fires Disconnected("reconnect") here before the new host is built.
        Close("reconnect");
        _host = new ENetConnection();
        var e = _host.CreateHost(1, 3);
        if (e != Error.Ok) { LastError = $"create host failed: {e}"; _host = null; return false; }
        _peer = _host.ConnectToHost(address, port, 3);
        if (_peer == null) { LastError = "connect failed"; Close(LastError); return false; }
        State = ClientNetState.Connecting;
        _connectElapsed = 0;
        return true;
    }

    /// <summary>
    /// Accumulated Poll deltas since Connect, counted only while Connecting.
    /// </summary>
    double _connectElapsed;

    /// <summary>Services the host until no event is left, bounded by a safety cap.</summary>
    public void Poll(double delta)
    {
        if (_host == null) return;
        if (State == ClientNetState.Connecting)
        {
            _connectElapsed += delta;
            // Drop nulls _host, so later Polls return at the first check until Connect is called
            // again.
            if (_connectElapsed > 8) { Drop("connect timeout"); return; }
        }
        // release any queued (simulated-latency) packets that are now due
        if (SimLatencyMs > 0)
        {
            double now = NowMs;
            // ToList snapshots the due entries so removing them does not disturb the enumeration.
            // Where keeps insertion order, so packets that share a due time go out in the order
            // they were queued.
            foreach (var o in _outQ.Where(o => o.due <= now).ToList()) { _outQ.Remove(o); SendNow(o.ch, o.data, o.flags); }
            foreach (var i in _inQ.Where(i => i.due <= now).ToList()) { _inQ.Remove(i); Packet?.Invoke(i.data, i.ch); }
        }
        // The _host check stops the loop if an event handler called Close during this pass.
        for (int safety = 0; safety < 10_000 && _host != null; safety++)
        {
            var ev = _host.Service(0);
            // ev[0] holds the event type, ev[1] the peer and ev[3] the channel.
            var evType = (ENetConnection.EventType)ev[0].AsInt32();
            switch (evType)
            {
                case ENetConnection.EventType.None: return;
                case ENetConnection.EventType.Error:
                    Drop("network error"); return;
                case ENetConnection.EventType.Connect:
                    State = ClientNetState.Connected;
                    _peer?.SetTimeout(32, 10_000, 30_000);
                    Connected?.Invoke();
                    break;
                case ENetConnection.EventType.Disconnect:
                    // A disconnect that arrives before Connect completes means the handshake never
                    // succeeded.
                    Drop(State == ClientNetState.Connecting ? "server unreachable" : "disconnected by server");
                    return;
                case ENetConnection.EventType.Receive:
                    var p = ev[1].As<ENetPacketPeer>();
                    if (p != null)
                    {
                        byte[] data = p.GetPacket();
                        BytesIn += data.Length;
                        // Held packets keep their receive channel and are raised later from Poll.
                        if (SimLatencyMs > 0) { int ch = ev[3].AsInt32(); _inQ.Add((Due(_lastDueIn, ch), ch, data)); }
                        else Packet?.Invoke(data, ev[3].AsInt32());
                    }
                    break;
            }
        }
    }

    public void Send(int channel, byte[] data, int flags)
    {
        // Outside Connected the packet goes to SendNow, which discards it.
        if (SimLatencyMs > 0 && State == ClientNetState.Connected)
        { _outQ.Add((Due(_lastDueOut, channel), channel, data, flags)); return; }
        SendNow(channel, data, flags);
    }
    void SendNow(int channel, byte[] data, int flags)
    {
        // a refused packet is dropped, never retried
        if (_peer != null && State == ClientNetState.Connected
            && _peer.Send(channel, data, flags) == Error.Ok)
            BytesOut += data.Length;
    }

    public void Close(string reason)
    {
        // True for Connecting as well as Connected, so an aborted connect attempt also reports
        // Disconnected.
        bool was = State is not (ClientNetState.Disconnected or ClientNetState.Interrupted);
        if (_peer != null && _peer.GetState() == ENetPacketPeer.PeerState.Connected)
            _peer.PeerDisconnectNow(); // 0 = DISCONNECT_NORMAL
        _host?.Flush();
        _host?.Destroy();
        _host = null; _peer = null;
        State = ClientNetState.Disconnected;
        LastError = reason;
        // once per real teardown — not per Close() call
        if (was) Disconnected?.Invoke(reason);
    }

    /// <summary>Closes a connection that ended without our asking: Interrupted until a Close or Connect.</summary>
    void Drop(string reason)
    {
        Close(reason);
        // Disconnected handlers run inside Close and so see Disconnected, not Interrupted.
        State = ClientNetState.Interrupted;
    }
}
