using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

// a staircase running down from Feet along Along, two lanes wide across Across, with a flat
// landing past the last step, a pad of clear space around the start, a pit beside it and the
// positions of the belt mechanism's parts. every member is an offset relative to Feet, Along and
// Across, so the same plan can be placed facing any cardinal direction.
public sealed record StairPlan(BlockPos Feet, (int X, int Z) Along, (int X, int Z) Across,
    int Steps, int PadNear = -1, int PadBack = -4)
{
    public const int Headroom = 5; // the clear height above every standing cell
    public const int LandingBlocks = 2;
    /// <summary>
    /// With Steps 6, columns -2, 4 and 8 sit 0, 4 and 6 below Feet.
    /// </summary>
    private int Down(int column) => Math.Clamp(column, 0, Steps); // column 0 is Feet itself; past the last step the depth stays the same

    /// <summary>
    /// This is 0 when Across lies along X, otherwise 2.
    /// </summary>
    public int Axis => Across.X != 0 ? 0 : 2; // the cardinal the axle runs along

    public int Landing => Steps + LandingBlocks; // the last column of the landing

    /// <summary>
    /// With Along (1,0) and Across (0,1), At(3, 1, -3) is Feet offset by (3, -3, 1).
    /// </summary>
    public BlockPos At(int column, int lane, int up) => // up is metres above Feet
        Feet.Offset(column * Along.X + lane * Across.X, up, column * Along.Z + lane * Across.Z);

    public BlockPos Standing(int column, int lane = 0) => // where feet stand for that column
        At(column, lane, -Down(column));

    public BlockPos Bottom => Standing(Landing, 0); // the standing cell at the end of the landing

    public IEnumerable<BlockPos> Stone
    {
        get
        {
            for (int i = 0; i <= Landing; i++) // the floor under both lanes
            {
                yield return At(i, 0, -1 - Down(i));
                yield return At(i, 1, -1 - Down(i));
            }

            for (int i = 1; i <= Landing; i++) // the side walls beside both lanes, floor to headroom
                for (int k = -Down(i) - 1; k <= -Down(i) + Headroom - 1; k++)
                {
                    yield return At(i, -1, k);
                    yield return At(i, 2, k);
                }

            foreach ((int i, int j) in Pad) // the floor under the pad
                yield return At(i, j, -1);
        }
    }

    public IEnumerable<BlockPos> Open // every interior voxel, foot and headroom, down it all
    {
        get
        {
            for (int i = 1; i <= Landing; i++)
                for (int k = -Down(i); k <= -Down(i) + Headroom - 1; k++)
                {
                    yield return At(i, 0, k);
                    yield return At(i, 1, k);
                }

            foreach ((int i, int j) in Pad) // then the headroom over the pad
                for (int k = 0; k < Headroom; k++)
                    yield return At(i, j, k);

            foreach (BlockPos pos in Pit) // and the pit
                yield return pos;
        }
    }

    public IEnumerable<BlockPos> Pit // three columns behind Feet, lanes 1 and 2, six deep below it
    {
        get
        {
            for (int i = -1; i >= -3; i--)
                for (int j = 1; j <= 2; j++)
                    for (int k = -1; k >= -6; k--)
                        yield return At(i, j, k);
        }
    }

    public IEnumerable<BlockPos> Face // the wall just past the landing, both lanes, floor to headroom
    {
        get
        {
            // This is the side walls' depth range at Down = Steps, so the face lines up with them.
            for (int k = -Steps - 1; k <= -Steps + Headroom - 1; k++)
            {
                yield return At(Landing + 1, 0, k);
                yield return At(Landing + 1, 1, k);
            }
        }
    }

    public IReadOnlyList<BlockPos> Rollers // one per turn's spine column the belt goes around
        => [.. Enumerable.Range(1, Steps / 2 - 1).Select(i => Steps - 2 * i).Select(k => At(k, 1, 1 - k))];

    public BlockPos Tail => At(Steps, 1, 1 - Steps);
    public BlockPos Box => At(Steps, 1, -Steps);
    public BlockPos Head => At(0, 1, 1);
    public BlockPos Post => At(0, 2, 1);
    public BlockPos Crank => At(Steps, 0, 1 - Steps);
    public BlockPos Pawl => At(0, 0, 1);
    public BlockPos Hopper => At(Steps + 1, LandingBlocks - 1, 1 - Steps);
    public BlockPos Torch => At(Landing, LandingBlocks - 1, 3 - Steps);

    /// <summary>
    /// Tail is first and the rollers fall in column order, so the list runs from the bottom of the
    /// stair up to Head at column 0.
    /// </summary>
    public IReadOnlyList<BlockPos> BeltWheels => [Tail, .. Rollers, Head]; // the belt's run, ordered

    // the pad of clear space around the start: columns PadBack through 0, lanes PadNear through 4
    private IEnumerable<(int Column, int Lane)> Pad
        => from column in Enumerable.Range(PadBack, Math.Max(0, 1 - PadBack))
           from lane in Enumerable.Range(PadNear, Math.Max(0, 5 - PadNear))
           select (column, lane);
}
