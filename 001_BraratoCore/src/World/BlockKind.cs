namespace Brarato.Core.World;

/// <summary>How a block is modelled: open air, a solid cell, a liquid, foliage drawn whole, or a fixture.</summary>
public enum BlockKind
{
    Air,
    Solid,
    Liquid,
    Foliage,
    Fixture,
    Hidden,
    AirlikeNonSolid = Air,
}
