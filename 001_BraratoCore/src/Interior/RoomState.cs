using System.Collections.Generic;
using System.Numerics;
using Brarato.Core.Ships;

namespace Brarato.Core.Interior;

/// <summary>Runtime atmosphere record for one room. Defaults: pressure 1 atm, O₂ 21%, 20 °C, powered, gravity on.</summary>
public sealed class RoomState
{
    /// <summary>
    /// Slot is fixed at construction. All other state is public fields that simulation code changes
    /// in place.
    /// </summary>
    public required int Slot { get; init; }
    public float Fire;             // 0..1
    public float Smoke;            // 0..1
    public float O2 = 1f;          // NORMALIZED oxygen fraction (1 = atmospheric ~21% O₂)
    public float Pressure = 1f;    // normalized (1 = earth-normal)
    public float Temperature = 20f;
    public float SpreadAcc;
    public float VentedFor;        // seconds the section has been spaced
    public bool Breach;
    public bool Sealed;
    public bool AutoSealed;
    public float BreachSize;
    public float SealantProgress;
    public Vector3 BreachPoint;
    public Direction BreachFace;   // which hull side the breach is on
    public bool Powered = true;
    public bool Gravity = true;
    public RoomFlags Flags;
    public float LastFrac = 1f;
}

/// <summary>Runtime state for one damageable exposed component slot.</summary>
public sealed class ComponentState
{
    /// <summary>
    /// As with RoomState, only Slot is fixed.
    /// </summary>
    public required int Slot { get; init; }
    public float LastFrac = 1f;
    public ComponentFlags Flags;
    public int Rolls;
}

/// <summary>
/// Record structs compare by value, so the same slot and amount give equal entries.
/// </summary>
public readonly record struct BurnDamage(int Slot, float Amount);

public readonly record struct RepairOutcome(bool Ok, string Reason, float HpRestored, bool HazardsCleared,
    IReadOnlyList<(string ItemId, int Count)> Consumed);
