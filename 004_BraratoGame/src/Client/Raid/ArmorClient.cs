using System;
using System.Collections.Generic;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;

namespace Brarato.Game.Client.Raid;

/// <summary>Client-side armour state, written only by the real armour messages — never shared with the
/// simulation, so it shows EXACTLY what the server decided.
///
/// Holds the shield quadrants and the recent hit results. HUD/UI folds these into tints and readouts;
/// nothing else touches them. Pure data + assembly from the wire.</summary>
public sealed class ArmorClient
{
    /// <summary>Shield quadrants for the player's own ship.</summary>
    public readonly float[] ShieldHp = new float[4], ShieldCap = new float[4];
    public int ShieldShip;
    /// <summary>Most recent results, for the HUD feed. Bounded.</summary>
    public readonly List<HitResultNet> Recent = new();
    public int Received;

    public event Action<HitResultNet> HitResult;

    public void ReadHitResult(ref ByteReader r)
    {
        var h = HitResultNet.Read(ref r);
        Received++;
        Recent.Add(h);
        // The feed keeps the newest 32 results and drops the oldest first.
        if (Recent.Count > 32) Recent.RemoveAt(0);
        if (h.Slot >= 0)
        {
            // Past 512 modules the map is emptied wholesale rather than trimmed, so older points
            // can vanish early.
            if (_lastHit.Count > 512) _lastHit.Clear();
            _lastHit[(h.Target, h.Slot)] = (h.Point, Time.GetTicksMsec());
        }
        // Event subscribers, including the range tally, see the hit before the raid session does.
        HitResult?.Invoke(h);
        RaidSession.Current?.OnHitResult(h.Shooter, h.Target, ToGunKind(h), h.Damage + h.ShieldDamage, h.Slot, h.Point);
    }

    /// <summary>Maps the plate's <see cref="ImpactKind"/> to the gunsight's hit kind, once, here at the seam.</summary>
    public static HitResultKind ToGunKind(HitResultNet h)
    {
        // Order matters: a destroyed module outranks fire, and fire outranks the impact kind.
        // Overpen reads as a penetration.
        if (h.Destroyed) return HitResultKind.ModuleDestroyed;
        if (h.Fire) return HitResultKind.Fire;
        return h.Kind switch
        {
            (byte)ImpactKind.Penetration or (byte)ImpactKind.Overpenetration => HitResultKind.Penetration,
            (byte)ImpactKind.Ricochet => HitResultKind.Ricochet,
            (byte)ImpactKind.Shield => HitResultKind.Shield,
            _ => HitResultKind.Hit,
        };
    }

    public void ReadShields(ref ByteReader r)
    {
        ShieldShip = r.I32();
        // Wire order is the ship id, then four hp/cap pairs interleaved. It must match the writer
        // exactly.
        for (int i = 0; i < 4; i++) { ShieldHp[i] = r.F32(); ShieldCap[i] = r.F32(); }
    }

    /// <summary>Where the damage landed, if the server struck that module within the last two seconds.
    /// This is what points the sound of your OWN ship taking a hit.</summary>
    public bool LastHitOn(int ship, int slot, out Vector3 point)
    {
        // Only slots that reported a hit at or after slot 0 are stored. Older than 2000 ms reads
        // as no hit.
        if (_lastHit.TryGetValue((ship, slot), out var h) && Time.GetTicksMsec() - h.ms < 2000)
        { point = h.p; return true; }
        point = default; return false;
    }

    readonly Dictionary<(int, int), (Vector3 p, ulong ms)> _lastHit = new();
}
