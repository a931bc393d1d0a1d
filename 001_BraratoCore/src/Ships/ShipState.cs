namespace Brarato.Core.Ships;

/// <summary>A single event produced while applying damage.</summary>
public sealed record DamageEvent(
    DamageEventKind Kind,
    int Slot = -1,
    IReadOnlyList<int>? Slots = null);

/// <summary>A group of module slots separated from the ship, with its stats.</summary>
public sealed record DetachedAssembly(IReadOnlyList<int> Slots, ShipStats Stats);

/// <summary>Observable outcome of one applied damage call.</summary>
public sealed class DamageResult
{
    /// <summary>
    /// The lists are exposed get-only, while the totals can be set only inside this assembly.
    /// </summary>
    public List<DamageEvent> Events { get; } = [];
    public List<DetachedAssembly> Detached { get; } = [];
    public float ShieldDamage { get; internal set; }
    public float HullDamage { get; internal set; }
    public bool StatsChanged { get; internal set; }
}

/// <summary>
/// Only Hp and Status vary. Slot, MaxHp and Armor are always read through Info.
/// </summary>
public sealed class ModuleState
{
    /// <summary>
    /// Hp is stored as given, with no clamping against MaxHp.
    /// </summary>
    internal ModuleState(PlacedModuleInfo info, float hp)
    {
        Info = info;
        Hp = hp;
    }

    public PlacedModuleInfo Info { get; }
    public int Slot => Info.Slot;
    public ModuleDefinition Definition => Info.Definition;
    public float Hp { get; internal set; }
    public float MaxHp => Definition.MaxHp;
    public float Armor => Definition.Armor;
    public ModuleStatus Status { get; internal set; }
    public bool IsOperational => Status == ModuleStatus.Operational;
}
