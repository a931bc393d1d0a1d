/*
 * Three rotation rules with All as the default; None is an alias for Custom, not for zero.
 */
namespace Brarato.Core.Ships;

public enum RotationRule
{
    All,
    YawOnly,
    Custom,
    Any = All,
    Yaw = YawOnly,
    None = Custom,
    OnlyPitchedYawed = Custom,
}
