/*
 * Three ways a tree can be shown: whole, as a stump, or as a sapling.
 */
namespace Brarato.Core.World;

public enum TreeShown
{
    Tree,
    Stump,
    Sapling
}
