/*
 * Paint patterns with fixed values; None is 3, not 0, so a default value is Stripes.
 */
namespace Brarato.Core.Ships;

public enum HullPaintPattern
{
    Stripes = 0,
    Panels = 1,
    Chevrons = 2,
    None = 3,
}
