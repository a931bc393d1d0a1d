namespace Brarato.Core.Ships;

/// <summary>
/// Byte-backed, implicit 0–8; Hit is default, inserting shifts later kinds.
/// </summary>
public enum ImpactKind : byte { Hit, Penetration, Overpenetration, Shatter, Ricochet, Shield, Blast, ModuleDestroyed, Fire }
