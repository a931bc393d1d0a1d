/*
 * Five colour slots for hull details, 0 to 4; Dark is the same value as Trim.
 */
namespace Brarato.Core.Ships;

public enum HullDetailColor
{
    Base = 0,
    Accent = 1,
    Trim = 2,
    Secondary = 3,
    Glow = 4,
    Dark = Trim,
}
