using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.World.Generation;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// A water mill laid out beside a river along a stair: two water wheels dip into the
/// stream and turn a big pulley, whose belt runs to a small pulley at the stair's near end.
/// Columns count along the stair, lanes across it toward the river, heights upward.
/// </summary>
/// <param name="Stair">The stair the mill is laid out along.</param>
/// <param name="Clutched">Whether the drive sits one lane further toward the river.</param>
public sealed record MillPlan(StairPlan Stair, bool Clutched = false)
{
    /// <summary>The column of the stair's near end, where the small pulley stands.</summary>
    public const int PadNear = 0;

    /// <summary>The column where the trench begins, behind the near end.</summary>
    public const int PadBack = -6;

    /// <summary>The column of the water wheels, the big pulley and its post.</summary>
    public const int WheelColumn = -4;

    /// <summary>
    /// The river runs from column -8 to PadNear (0), nine columns. It is three cells deep and has
    /// six cells of headroom.
    /// </summary>
    private const int RiverBack = -8;
    private const int RiverDeep = 3;
    private const int RiverHeadroom = 6;
    private const int BankReach = 16;
    private const int SearchBlocks = 400;
    private const double LeastCurrentMps = 1d;
    private const int ShowcaseMargin = 2;
    private const int DugLaneFrom = -2;
    private const int DugLaneTo = 8;
    private const int DugShaftTo = 6;

    /// <summary>Where the stair meets the ground.</summary>
    public BlockPos Feet => Stair.Feet;

    /// <summary>
    /// Clutching moves the drive to lane -1, which moves the wheels to lanes -3 and -2 and the
    /// wheel post to lane 0.
    /// </summary>
    private int DriveLane => Clutched ? -1 : 0;

    /// <summary>The stair's axis.</summary>
    public int Axis => Stair.Axis;

    /// <summary>The two water wheels, in the two lanes beside the drive.</summary>
    public IReadOnlyList<BlockPos> WaterWheels =>
        [Stair.At(WheelColumn, DriveLane - 2, 1), Stair.At(WheelColumn, DriveLane - 1, 1)];

    /// <summary>The big pulley, on the wheels' axle.</summary>
    public BlockPos BigPulley => Stair.At(WheelColumn, DriveLane, 1);

    /// <summary>The two blocks of the post carrying the wheels' axle.</summary>
    public IReadOnlyList<BlockPos> WheelPost =>
        [Stair.At(WheelColumn, DriveLane + 1, 0), Stair.At(WheelColumn, DriveLane + 1, 1)];

    /// <summary>The small pulley, at the stair's near end.</summary>
    public BlockPos SmallPulley => Stair.At(PadNear, DriveLane, 1);

    /// <summary>The post beside the small pulley.</summary>
    public BlockPos HeadPost => Stair.At(PadNear, DriveLane - 1, 1);

    /// <summary>The clutch block, present only when the mill is clutched.</summary>
    public BlockPos? Clutch => Clutched ? Stair.At(PadNear, 0, 1) : null;

    /// <summary>The stair's head.</summary>
    public BlockPos Head => Stair.Head;

    /// <summary>The pawl, two lanes off the near end.</summary>
    public BlockPos Pawl => Stair.At(PadNear, 2, 1);

    /// <summary>The bearing block under the small pulley.</summary>
    public BlockPos DriveBox => Stair.At(PadNear, DriveLane, 0);

    /// <summary>The drive's two pulleys.</summary>
    public IReadOnlyList<BlockPos> DriveWheels => [BigPulley, SmallPulley];

    /// <summary>The river cells the wheels dip into, below the floor in the two wheel lanes.</summary>
    public IEnumerable<BlockPos> Water =>
        from column in Enumerable.Range(RiverBack, PadNear - RiverBack + 1)
        from lane in new[] { DriveLane - 2, DriveLane - 1 }
        from up in Enumerable.Range(-RiverDeep, RiverDeep)
        select Stair.At(column, lane, up);

    /// <summary>The clear space above the river in the two wheel lanes.</summary>
    public IEnumerable<BlockPos> Air =>
        from column in Enumerable.Range(RiverBack, PadNear - RiverBack + 1)
        from lane in new[] { DriveLane - 2, DriveLane - 1 }
        from up in Enumerable.Range(0, RiverHeadroom)
        select Stair.At(column, lane, up);

    /// <summary>The trench the belt runs in, one below the floor in the drive lane.</summary>
    public IEnumerable<BlockPos> Trench => Enumerable.Range(PadBack, 4).Select(column => Stair.At(column, DriveLane, -1));

    /// <summary>The floor under the trench.</summary>
    public IEnumerable<BlockPos> TrenchFloor => Trench.Select(space => space with { Y = space.Y - 1 });

    /// <summary>Every solid block of the mill: the stair's stone not dug out, the posts and the trench floor.</summary>
    public IEnumerable<BlockPos> Stone
    {
        get
        {
            // Open is materialised once, so each stair cell is a set lookup rather than a fresh
            // enumeration of Open.
            var dug = Open.ToHashSet();
            return Stair.Stone
                .Where(space => !dug.Contains(space))
                .Concat(WheelPost)
                .Append(HeadPost)
                .Concat(TrenchFloor);
        }
    }

    /// <summary>Every cell the mill digs out: the stair's openings and the trench.</summary>
    public IEnumerable<BlockPos> Open => Stair.Open.Concat(Trench);

    /// <summary>
    /// Searches outward from <paramref name="near"/> in square rings for a river cell with a
    /// steady current and dry bank within reach, and plans the mill on that bank, skipping
    /// sites next to showcases. Returns null when no site is found.
    /// </summary>
    public static MillPlan? Find(TerrainGenerator generator, BlockPos near, int steps)
    {
        // Clamped to 2..80 and later rounded up to even, so 7 becomes 8 and 80 stays 80.
        var level = Math.Clamp(steps, 2, 80);
        for (var ring = 0; ring <= SearchBlocks; ring++)
        {
            foreach (var column in Ring(near.X, near.Z, ring))
            {
                // Only cells whose offset from the start has an even coordinate sum are tried, a
                // checkerboard that halves the calls into the generator. In C# a negative odd sum
                // gives -1, which still counts as odd here.
                if (((column.x - near.X) + (column.z - near.Z)) % 2 != 0)
                {
                    continue;
                }

                if (generator.CurrentAt(column.x, column.z) is not { } flow)
                {
                    continue;
                }

                // The stream's main direction, snapped to an axis.
                var along = Math.Abs(flow.X) >= Math.Abs(flow.Z) ? (Math.Sign(flow.X), 0) : (0, Math.Sign(flow.Z));

                // Because the axis takes the sign of the larger component, this is that
                // component's magnitude. For example, flow (1.5, -0.4) gives axis (1, 0) and 1.5
                // m/s. A zero flow gives a zero axis and is always skipped.
                if (flow.X * along.Item1 + flow.Z * along.Item2 < LeastCurrentMps)
                {
                    continue;
                }

                // The bank direction is the stream axis turned a quarter turn, so along (1, 0)
                // gives bank (0, 1).
                var bank = (-along.Item2, along.Item1);

                (int x, int z)? dry = null;

                // Steps out across the stream and stops at the first cell with no river top, at
                // most 16 blocks out.
                for (var reach = 1; reach <= BankReach && dry is null; reach++)
                {
                    if (generator.RiverTopAt(
                        column.x + (reach * bank.Item1),
                        column.z + (reach * bank.Item2)
                    ) is null)
                    {
                        dry = (
                            column.x + (reach * bank.Item1),
                            column.z + (reach * bank.Item2)
                        );
                    }
                }

                if (dry is not { } d)
                {
                    continue; // no bank this close
                }

                (int x, int z)[] river = [(d.x - bank.Item1, d.z - bank.Item2), (d.x - (2 * bank.Item1), d.z - (2 * bank.Item2))];

                // The two cells just inside the dry bank must flow at least 1 m/s the same way.
                // The floor height is taken from the cell right next to the bank.
                if (
                    !river.All(
                        cell => generator.CurrentAt(cell.x, cell.z) is { } current
                            && (current.X * along.Item1) + (current.Z * along.Item2) >= LeastCurrentMps
                    )
                    || generator.RiverTopAt(river[0].x, river[0].z) is not { } top
                )
                {
                    continue;
                }

                // The feet sit one above that river top and are shifted by -WheelColumn along the
                // stream from the dry cell. The stair is built with an even step count.
                var plan = new MillPlan(new StairPlan(
                    new BlockPos(
                        d.x - (WheelColumn * along.Item1),
                        top + 1,
                        d.z - (WheelColumn * along.Item2)
                    ),
                    along,
                    bank,
                    level + (level % 2),
                    0,
                    PadBack
                ));

                // A site touching a showcase is dropped and the search goes on. The first clear
                // site wins.
                if (!plan.NearShowcases(generator))
                {
                    return plan;
                }
            }
        }

        // Rings 0 through 400 are all tried before giving up.
        return null;
    }

    private bool NearShowcases(TerrainGenerator generator)
    {
        // Covers columns from the river's back end to whichever reaches further, the stair plus
        // three or the dug shaft. Lanes -2 to 8 are checked at floor height, with a two-block
        // margin around each showcase.
        for (var column = RiverBack; column <= Math.Max(Stair.Steps + 3, DugShaftTo); column++)
        {
            for (var lane = DugLaneFrom; lane <= DugLaneTo; lane++)
            {
                var space = Stair.At(column, lane, 0);
                if (generator.InShowcases(space.X, space.Z, ShowcaseMargin))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>The columns on the square ring at distance <paramref name="ring"/> around (x, z).</summary>
    internal static IEnumerable<(int x, int z)> Ring(int x, int z, int ring)
    {
        // Ring 0 is the centre alone. Ring r yields 8r distinct cells: full edge columns, and only
        // the top and bottom cells in between.
        if (ring == 0)
        {
            yield return (x, z);
            yield break;
        }

        for (var dx = -ring; dx <= ring; dx++)
        {
            if (Math.Abs(dx) == ring)
            {
                for (var dz = -ring; dz <= ring; dz++)
                {
                    yield return (x + dx, z + dz);
                }
            }
            else
            {
                yield return (x + dx, z - ring);
                yield return (x + dx, z + ring);
            }
        }
    }
}
