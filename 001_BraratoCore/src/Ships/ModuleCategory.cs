/*
 * Fifteen module categories numbered 0 to 14 in declared order, so inserting or reordering members
 * changes each later member's value.
 */
namespace Brarato.Core.Ships;

public enum ModuleCategory
{
    Structure,
    Armor,
    Propulsion,
    Power,
    Thermal,
    Defense,
    Weapon,
    Utility,
    Cargo,
    Crew,
    Interior,
    Living,
    Corridor,
    HangarBay,
    HullShape,
}
