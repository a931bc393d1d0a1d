namespace Brarato.Core.Ships;

/// <summary>
/// Values are implicit, so inserting an event shifts every later event's number.
/// </summary>
public enum DamageEventKind
{
    // Shield layer
    ShieldHit,
    ShieldsDown,
    // Structural layer
    ModuleDisabled,
    ModuleDestroyed,
    AssemblyDetached,
    CoreLost,
}
