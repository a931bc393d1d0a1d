using System;
using System.Collections.Generic;
using Brarato.Game.Common.Net;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>The ship-gunnery snapshot shared between <see cref="RaidPlayerPawn"/> (pilots)
/// and <see cref="RaidObserverPawn"/> (spectators): guns and their states, salvo/sequential
/// and group mode, missiles, the lock target, incoming missiles and countermeasures.
/// One wire format on both sides, so the weapons HUD data is identical whether a player
/// or a spectator is at the gun station.</summary>
public sealed class GunneryClient
{
    /// <summary>
    /// Reload arrives as a byte over 255: 0 gives 0, 128 gives about 0.50, and 255 gives 1.
    /// </summary>
    public readonly record struct Gun(int Slot, byte Bits, float Reload)
    {
        public bool InGroup => (Bits & 1) != 0;
        public bool Ready => (Bits & 2) != 0;
        public bool Aligned => (Bits & 4) != 0;
        public bool OutOfArc => (Bits & 8) != 0;
        public bool Turret => (Bits & 16) != 0;
        public bool Operational => (Bits & 32) != 0;
    }

    public bool Valid;                               // packet seen (false until the first)
    /// <summary>
    /// Engine uptime from GetTicksMsec, in seconds, so compare it only against the same clock.
    /// </summary>
    public double At;                                // ticks in seconds of the last packet

    public byte Group = 1;
    public bool Salvo = true;
    public bool MissileMode;
    public readonly List<Gun> Guns = new();
    public float Bloom;

    public int LockTarget;                           // wire entity id
    public float LockProgress;                       // 0..1
    public byte LockState;
    public float LockTime;
    public int Missiles;
    public int LockingMe;                            // enemies holding lock on us
    public bool LockedOnMe;
    public readonly List<(Vector3 Pos, int Launcher)> Incoming = new();   // inbound missiles
    public int NoiseCharges;                         // noise charges left
    public float NoiseCooldown;
    public float NoiseActive;

    /// <summary>Impact events delivered by this packet (entity id, channel,
    /// effect scale, world point, packed normal).</summary>
    public event Action<int, byte, float, Vector3, short>? HitNoted;

    /// <summary>
    /// Fields are read in exactly the order the server writes them. Adding, removing or resizing
    /// one field shifts everything read after it.
    /// </summary>
    public void Read(ref ByteReader r)
    {
        Valid = true;
        At = Time.GetTicksMsec() / 1000.0;
        Group = r.U8();
        var flags = r.U8();
        Salvo = (flags & 1) != 0;
        MissileMode = (flags & 2) != 0;
        Bloom = r.F32();
        // Cleared on every packet, so the list holds only the latest packet's guns, and a zero
        // count empties it.
        Guns.Clear();
        int count = r.U16();
        for (int i = 0; i < count; i++)
            Guns.Add(new Gun(r.I16(), r.U8(), r.U8() / 255f));
        LockTarget = r.I32();
        LockProgress = r.U8() / 255f;
        LockState = r.U8();
        LockTime = r.F32();
        Missiles = r.U16();
        var locked = r.U8();
        // The low 7 bits count the enemies (0..127) and the high bit is the lock flag: 0x83 gives
        // LockingMe 3 and LockedOnMe true.
        LockingMe = locked & 0x7F;
        LockedOnMe = (locked & 0x80) != 0;
        NoiseCharges = r.U8();
        NoiseCooldown = r.F32();
        NoiseActive = r.F32();
        Incoming.Clear();
        count = r.U16();
        for (int i = 0; i < count; i++)
            Incoming.Add((r.Vec3(), r.I32()));
        // The count is one byte, so at most 255 hit events per packet. Handlers run inside Read,
        // after every other field of this packet is updated.
        count = r.U8();
        for (int i = 0; i < count; i++)
            HitNoted?.Invoke(r.I32(), r.U8(), r.F32(), r.Vec3(), r.I16());
    }
}
