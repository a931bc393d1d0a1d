/*
 * Stair placement given as a side index and a From–To range.
 */
namespace Brarato.Core.World.Generation;

// Side 0/1 = A = +/-X, 2/3 = B = +/-Z.
public readonly record struct SquareStairPlace(int Side, int From, int To)
{
    public bool AcrossA => Side < 2;

    public int Sign => Side % 2 == 0 ? 1 : -1;

    /// <summary>
    /// Floor, not integer division, so negative sums round down: From -3, To 0 gives -2.
    /// </summary>
    public int Middle => (int)Math.Floor((From + To) / 2d);
}
