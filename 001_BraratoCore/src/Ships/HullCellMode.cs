/*
 * Two cell modes, Off and On; each later name is an alias equal to one of them.
 */
namespace Brarato.Core.Ships;

public enum HullCellMode
{
    Off = 0,
    On = 1,
    Stone = On,
    Preserve = Off,
    Remove = Off,
    Carve = Off,
    FillOnly = On,
    Smooth = On,
}
