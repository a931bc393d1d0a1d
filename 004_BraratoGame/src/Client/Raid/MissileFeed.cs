/*
 * Turns missile network data into events for listeners. OnLaunch counts and forwards launches.
 * Read decodes a packet that holds a list of state records counted by a 16-bit value, then a list
 * of end records counted by one byte. The read order has to match the writer byte for byte.
 */
using Brarato.Core.Content;
using Brarato.Game.Common.Net;
using G = Godot.Vector3;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// Receives per-entity missile updates with a rough heading for orienting the shot model.
/// Pure data; listeners turn these into visuals.
/// </summary>
public sealed class MissileFeed
{
    public readonly record struct State(int Id, G Pos, G Vel, G Heading, MissilePhase Phase, bool Tracking);

    public event Action<int, int, G, G, float>? Launched;
    public event Action<State>? Updated;
    public event Action<int, G, byte>? Ended;

    public int StatesReceived, Launches;

    public void OnLaunch(int id, int owner, G from, G vel, float life)
    {
        Launches++;
        Launched?.Invoke(id, owner, from, vel, life);
    }

    public void Read(ref ByteReader r)
    {
        int n = r.U16();
        for (int i = 0; i < n; i++)
        {
            var id = r.I32(); var pos = r.Vec3(); var vel = r.Vec3(); var head = r.Vec3Packed(1f);
            var flags = r.U8();
            StatesReceived++;
            // The low 7 flag bits give the phase and the top bit gives tracking, so 0x83 means
            // phase 3 with tracking on.
            Updated?.Invoke(new State(id, pos, vel, head,
                (MissilePhase)(byte)(flags & 0x7F), (flags & 0x80) != 0));
        }
        // The end count is a single byte, so one packet can end at most 255 missiles.
        n = r.U8();
        for (int i = 0; i < n; i++)
        {
            var id = r.I32(); var pos = r.Vec3(); var reason = r.U8();
            Ended?.Invoke(id, pos, reason);
        }
    }
}
