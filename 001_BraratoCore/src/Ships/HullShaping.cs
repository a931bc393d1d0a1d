/*
 * Three shaping levels, None, Subtle and Full; every other name aliases Subtle or Full.
 */
namespace Brarato.Core.Ships;

public enum HullShaping
{
    None = 0,
    Subtle = 1,
    Full = 2,
    Bevelled = Full,
    Delta = Full,
    Envelope = Full,
    Relief = Subtle,
    Contour = Full,
    Barracuda = Full,
}
