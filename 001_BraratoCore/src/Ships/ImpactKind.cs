/*
 * Nine byte-sized impact outcomes numbered 0 to 8 in declared order, with three alias names added
 * as extension properties.
 */
namespace Brarato.Core.Ships;

public enum ImpactKind : byte { Hit, Penetration, Overpenetration, Shatter, Ricochet, Shield, Blast, ModuleDestroyed, Fire }

/// <summary>Other names for four impact kinds.</summary>
public static class ImpactKindNames
{
    /// <summary>
    /// These are extension properties, so Enum.GetNames and Enum.Parse skip these aliases.
    /// </summary>
    extension(ImpactKind)
    {
        public static ImpactKind Penetrate => ImpactKind.Penetration;
        public static ImpactKind Overpen => ImpactKind.Overpenetration;
        public static ImpactKind ShieldsAbsorbed => ImpactKind.Shield;
    }
}
