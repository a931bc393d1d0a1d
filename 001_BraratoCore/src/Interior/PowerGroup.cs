/*
 * Four power groups stored as bytes, Weapons through LifeSupport as 0 to 3, with alias names given
 * as static extension properties.
 */
namespace Brarato.Core.Interior;

public enum PowerGroup : byte { Weapons, Shields, Engines, LifeSupport }

/// <summary>Other names for four power groups.</summary>
public static class PowerGroupNames
{
    /// <summary>
    /// Parsing and printing never see these names, because extension properties are not enum
    /// members.
    /// </summary>
    extension(PowerGroup)
    {
        public static PowerGroup Propulsion => PowerGroup.Engines;
        public static PowerGroup Shield => PowerGroup.Shields;
        public static PowerGroup Weapon => PowerGroup.Weapons;
        public static PowerGroup Lab => PowerGroup.LifeSupport;
    }
}
