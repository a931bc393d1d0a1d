/*
 * Five damage types, Kinetic through EMP as 0 to 4; the remaining members are aliases sharing
 * those values.
 */
namespace Brarato.Core.Ships;

public enum DamageType
{
    Kinetic,
    Energy,
    Explosive,
    Collision,
    EMP,
    Ballistic = Kinetic,
    Thermal = Energy,
    Laser = Energy,
    AntiShield = Energy,
    Electromagnetic = EMP,
    Emp = EMP,
    Ion = EMP,
}
