/*
 * Three gas kinds, valued 0 to 2 in declared order.
 */
namespace Brarato.Core.World.Generation;

public enum GasKind
{
    Redan,
    Selith,
    Yeast
}
