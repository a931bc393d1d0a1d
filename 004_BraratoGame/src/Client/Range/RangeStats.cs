using System;
using System.Collections.Generic;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Common.Net;

namespace Brarato.Game.Client.Range;

/// <summary>What you shot, and what came of it. Counts hits and how the plate read each one.
///
/// The plate sends two rows for one volley through the same module — the cylinder and the capsule (the
/// same geometric fact it already ships on the broadcast body). That is the source's truth, not ours, so
/// the tally counts the shot once: a second row within a frame of an overpen on the same target does not
/// add to it. A miss is a miss; a shot that overpens is one event that happened to pass through twice.</summary>
public sealed class RangeStats
{
    public long Shots;        // from the simulation - counts every round, hit or miss
    public int Hits;          // shots that RETURNED a plate result (a pellet that misses returns none)
    public int Penetrations, Overpens, Ricochets, Shatters, ShieldHits, Blasts, ModulesDestroyed;
    public float Damage, ShieldDamage;

    /// <summary>
    /// Clamped because one shot can return several hits: 12 hits over 10 shots reads 1.0.
    /// </summary>
    public float HitRate => Shots > 0 ? Math.Min(1f, Hits / (float)Shots) : 0f;   // pellets can land together
    public readonly Dictionary<string, (int shots, int pens, int ricos, float damage)> ByTarget = new();

    int _lastTarget;
    ulong _lastFrame;
    bool _lastOverpen;

    public void Clear()
    {
        Shots = 0; Hits = Penetrations = Overpens = Ricochets = Shatters = ShieldHits = Blasts = 0;
        ModulesDestroyed = 0; Damage = ShieldDamage = 0;
        ByTarget.Clear();
    }

    public void Add(HitResultNet h, string label)
    {
        // Plate + capsule are the same round twice. A second row inside one frame, on the same target,
        // right after an overpen, is that same round - count it once.
        var frame = Engine.GetProcessFrames();
        // Example: an overpen on target 7 at frame 100, then a row on 7 at frame 101, counts as an
        // echo. A row at frame 102 counts as a new hit.
        bool echo = _lastOverpen && h.Target == _lastTarget && frame - _lastFrame <= 1;
        _lastOverpen = h.Kind == (byte)ImpactKind.Overpen;
        _lastTarget = h.Target; _lastFrame = frame;
        // An echo only skips Hits and the per-target shot count. The kind counters and damage
        // below take every row.
        if (!echo) Hits++;

        switch ((ImpactKind)h.Kind)
        {
            case ImpactKind.Penetration: Penetrations++; break;
            case ImpactKind.Overpenetration: Overpens++; break;
            case ImpactKind.Ricochet: Ricochets++; break;
            case ImpactKind.Shatter: Shatters++; break;
            case ImpactKind.Shield: ShieldHits++; break;
            case ImpactKind.Fire: Blasts++; break;
        }
        if (h.Destroyed) ModulesDestroyed++;
        Damage += h.Damage;
        ShieldDamage += h.ShieldDamage;

        // Rows without a known dummy label are pooled under "other". Overpens count as pens, and
        // damage includes shield damage.
        var key = label ?? "other";
        var (shots, pens, ricos, dmg) = ByTarget.GetValueOrDefault(key);
        ByTarget[key] = (shots + (echo ? 0 : 1), pens + (h.Kind == (byte)ImpactKind.Penetrate || h.Kind == (byte)ImpactKind.Overpen ? 1 : 0),
            ricos + (h.Kind == (byte)ImpactKind.Ricochet ? 1 : 0), dmg + h.Damage + h.ShieldDamage);
    }
}
