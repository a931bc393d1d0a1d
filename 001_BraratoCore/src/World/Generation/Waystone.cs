/*
 * Square footprint Wide cells across from X, Z, with a ground level and tests for cells in or near
 * it.
 */
namespace Brarato.Core.World.Generation;

public readonly record struct Waystone(int X, int Z, int Wide, int Ground)
{
    public int High => Wide == 2 ? 10 : 15;

    /// <summary>
    /// Inclusive box one cell past the shaft on every side, grown by margin; X=0, Wide=2, margin 0
    /// covers -1..2.
    /// </summary>
    public bool Near(int x, int z, int margin = 0) =>
        x >= X - 1 - margin && x <= X + Wide + margin && z >= Z - 1 - margin && z <= Z + Wide + margin;

    /// <summary>
    /// Half-open test: with X=0 and Wide=2, only 0 and 1 count.
    /// </summary>
    public bool InShaft(int x, int z) => x >= X && x < X + Wide && z >= Z && z < Z + Wide;
}
