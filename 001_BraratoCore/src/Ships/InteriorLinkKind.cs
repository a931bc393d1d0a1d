/*
 * Two interior link kinds, Ladder (0) and Stairs (1); all other names alias Stairs.
 */
namespace Brarato.Core.Ships;

public enum InteriorLinkKind
{
    Ladder = 0,
    Stairs = 1,
    Staircase = Stairs,
    Stair = Stairs,
    PassthroughRamp = Stairs,
    Ramp = Stairs,
}
