/*
 * Three module states, Operational by default; Ok, Intact and Online alias Operational, and
 * Offline aliases Disabled.
 */
namespace Brarato.Core.Ships;

public enum ModuleStatus
{
    Operational,
    Disabled,
    Destroyed,
    Ok = Operational,
    Intact = Operational,
    Online = Operational,
    Offline = Disabled,
}
