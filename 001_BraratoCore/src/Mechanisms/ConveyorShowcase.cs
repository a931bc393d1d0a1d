using System.Linq;
using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The ore conveyor kit, from the waterwheel to the ore chute.
/// </summary>
/// <param name="Feet">The stand between the tail and the approach, at the terraced level.</param>
/// <param name="Along">The unit lane the stair climbs into the hill.</param>
/// <param name="Across">The unit lane from the stand to the stair.</param>
/// <param name="Paving">The level of the streamside approach and the paved landing.</param>
public sealed record ConveyorShowcase(BlockPos Feet, (int X, int Z) Along, (int X, int Z) Across, int Paving)
{
    /// <summary>The streamside front of the approach, in blocks of the stand's lane.</summary>
    public const int YardFrom = -9;

    /// <summary>The write line at the slope's foot.</summary>
    public const int YardNear = -1;

    /// <summary>The writing wall at the deep end.</summary>
    public const int YardFar = 5;

    /// <summary>The mill, leading its own servo's stator and power wire with it.</summary>
    public MillPlan Mill => new MillPlan(
        new StairPlan(Feet.Offset(Across.X, 0, Across.Z), Along, Across, 10, -1, -6), Clutched: true);

    /// <summary>The conveyor: its ledges, wheels, tail and supports.</summary>
    public StairPlan Stair => Mill.Stair;

    /// <summary>The stair's climb lane.</summary>
    public int Axis => Stair.Axis;

    /// <summary>A block across the stand's lanes, column stations up, off the axis, up metres above the stand.</summary>
    public BlockPos At(int column, int lane, int up) => Stair.At(column, lane, up);

    /// <summary>The stand's level.</summary>
    public int Yard => Feet.Y - 1;

    /// <summary>How far the cramming rises above the approach.</summary>
    public int Rise => Paving - Yard;

    /// <summary>Both wheels out in the river.</summary>
    public IReadOnlyList<BlockPos> WaterWheels => Mill.WaterWheels;

    /// <summary>The larger wheel driving the line.</summary>
    public BlockPos BigPulley => Mill.BigPulley;

    /// <summary>The bearing post the big wheel stands on, ground to its coupling.</summary>
    public IReadOnlyList<BlockPos> WheelPost => Mill.WheelPost;

    /// <summary>The head pulley at the top of the line.</summary>
    public BlockPos SmallPulley => Mill.SmallPulley;

    /// <summary>The A-frame the head pulley turns in.</summary>
    public BlockPos HeadPost => Mill.HeadPost;

    /// <summary>The upright box gearing the drive across.</summary>
    public BlockPos DriveBox => Mill.DriveBox;

    /// <summary>The clutch at the drive, where the cord and the shave both read it.</summary>
    public BlockPos Clutch => Mill.Clutch.Value;

    /// <summary>The head drum: the truck track, the chain, the tail drum, the dump.</summary>
    public BlockPos Head => Mill.Head;

    /// <summary>The hinged pawl below the head drum: what stops the belt if it breaks.</summary>
    public BlockPos Pawl => Mill.Pawl;

    /// <summary>The under-belt rollers, the truck between the two rails.</summary>
    public IReadOnlyList<BlockPos> Rollers => Stair.Rollers;

    /// <summary>The tail drum at the mouth of the hole: the second scraper and the tension screws.</summary>
    public BlockPos Tail => Stair.Tail;

    /// <summary>The tail puller's yoke box between the tail drum and the hopper.</summary>
    public BlockPos TailBox => Stair.Box;

    /// <summary>Where the tail's notes fill the bin.</summary>
    public BlockPos Hopper => Stair.Hopper;

    /// <summary>The level wheels aft of the drum, the belt the shave rides round.</summary>
    public IReadOnlyList<BlockPos> DriveWheels => Mill.DriveWheels;

    /// <summary>The under-belt wheels at the head and the tail, the belt's guides where it turns over.</summary>
    public IReadOnlyList<BlockPos> BeltWheels => Stair.BeltWheels;

    /// <summary>The water off the wheel pit, across the stream to the mill pond.</summary>
    public IEnumerable<BlockPos> Trench => Mill.Trench;

    /// <summary>The trench's floor.</summary>
    public IEnumerable<BlockPos> TrenchFloor => Mill.TrenchFloor;

    /// <summary>The pull cord's eye, under the wheel pit's lip.</summary>
    public BlockPos CordPost => At(11, 0, -10);

    /// <summary>The buoy the cord rides along the trench to the clutch.</summary>
    public BlockPos CordOver => CordPost;

    /// <summary>How far the cord still has to run from the buoy to the lip, in metres. It drops by this and runs flat.</summary>
    public double CordDropM => 0.5;

    /// <summary>The cord's straight length over the modelled trench: buoy to clutch, plus the lip's drop.</summary>
    public double CordM => Vector3.Distance(
            PullCord.Lever(Clutch), PullCord.EdgeOf(CordOver, Along.X, Along.Z)) + CordDropM;

    /// <summary>How many rope items span a <paramref name="lengthM">length</paramref>, cord aside.</summary>
    public int CordLengths(double lengthM) => PullCord.LengthsFor(CordM, lengthM);

    /// <summary>The stair columns, nearest the landing first.</summary>
    public IEnumerable<int> StairColumns => Enumerable.Range(1, Stair.Landing);

    /// <summary>The stair columns that are not under the boarded lane.</summary>
    public IReadOnlyList<int> Cutting => [.. StairColumns.Where(c => !Roofed(c))];

    /// <summary>How far down the upper course runs at a column: it stops one rise above the plinth stage it joins.</summary>
    public int DownAt(int column) => Math.Clamp(column, 0, 10);

    /// <summary>Whether a column is under the boarded lane.</summary>
    public bool Roofed(int column) => -DownAt(column) + 5 - 1 < Rise - 1;

    /// <summary>A tread on a stair column at a lane.</summary>
    public BlockPos Tread(int column, int lane) => At(column, lane, -DownAt(column) - 1);

    /// <summary>Every tread of the stair, both lanes of each column.</summary>
    public IEnumerable<BlockPos> Treads => StairColumns
        .SelectMany(column => new[] { 0, 1 }, (column, lane) => Tread(column, lane));

    /// <summary>Every open column's block, level with both treads, so the cut is air clear back to the shelf.</summary>
    public IEnumerable<BlockPos> StairOpen => StairColumns
        .SelectMany(column => new[] { 0, 1 }, (column, lane) => (column, lane))
        .SelectMany(a => Enumerable.Range(-DownAt(a.column), 5), (a, up) => At(a.column, a.lane, up));

    /// <summary>Every block of the hole, down to the cavity: the lane blocks the shafts stand on aside.</summary>
    public IEnumerable<BlockPos> Pit => Enumerable.Range(-3, 3)
        .SelectMany(column => new[] { 1, 2 }, (column, lane) => (column, lane))
        .SelectMany(a => Enumerable.Range(-4, 4), (a, up) => At(a.column, a.lane, up));

    /// <summary>The floors of the two holes beside the hopper lane.</summary>
    public IEnumerable<BlockPos> PitFloor => Enumerable.Range(-3, 3)
        .SelectMany(column => new[] { 1, 2 }, (column, lane) => At(column, lane, -5));

    /// <summary>The step below the sieve's catch chute.</summary>
    public BlockPos PitStep => At(-3, 2, -3);

    /// <summary>The ground in front of the slope, and the streamside approach under the tail.</summary>
    public IEnumerable<BlockPos> YardPaving => Enumerable.Range(YardFrom, 10)
        .SelectMany(column => Enumerable.Range(YardNear, 7), (column, lane) => At(column, lane, -1));

    /// <summary>The tail's steps, descending to the footpad's back course.</summary>
    public IReadOnlyList<BlockPos> Steps => Rise < 2 ? [] :
    [
        At(-5, 6, Rise - 2),
        At(-4, 6, Rise - 2),
    ];

    /// <summary>The rail of blocks left at the head, along the belt, where a column is cut away.</summary>
    public IReadOnlyList<BlockPos> CuttingRail
    {
        get
        {
            List<BlockPos> rail = [];
            // Cutting[^1] below would throw on an empty list, so with no cut column the rail is
            // empty. Cutting keeps the ascending order of StairColumns, so [^1] is its highest
            // column.
            if (Cutting.Count == 0) return rail;
            // The rail is two blocks high, at the approach's rise and one above. With Rise 3 it
            // sits at up 3 and 4.
            foreach (var u in new[] { Rise, Rise + 1 })
            {
                // Lanes -1 and 2 flank the two tread lanes 0 and 1, so each cut column gets a
                // block on both sides.
                foreach (var c in Cutting) { rail.Add(At(c, -1, u)); rail.Add(At(c, 2, u)); }
                // The column after the last cut one is closed across both tread lanes. Roofed
                // holds exactly when DownAt(column) > 5 - Rise, and DownAt never falls as the
                // column grows. So the cut columns are always 1 upward without a gap, and this cap
                // lands on the first roofed column or one past the landing. With Rise 3 the cut
                // columns are 1 and 2, and the cap goes on column 3. Each layer adds 2 blocks per
                // cut column plus 2, so two cut columns give 12 blocks in all.
                rail.Add(At(Cutting[^1] + 1, 0, u));
                rail.Add(At(Cutting[^1] + 1, 1, u));
            }
            return rail;
        }
    }

    /// <summary>The writing faces, one above the other and one behind the other.</summary>
    public IReadOnlyList<BlockPos> Plaque =>
    [
        At(-7, 7, Rise + 1),
        At(-6, 7, Rise + 1),
    ];

    /// <summary>The blocks under the plaque.</summary>
    public IReadOnlyList<BlockPos> Plinth => Plaque
        .Select(p => new BlockPos(p.X, p.Y - 1, p.Z)).ToList();

    /// <summary>The spot a swing-bucket setting reader stands, just above the plinth in front of the left block.</summary>
    public (Vector3 At, float Yaw) PlaqueStand => (
        Showcases.Standing(At(-7, 8, Rise)) + (Along.X == 0 ? Vector3.Zero : new Vector3(Along.X * 0.25f, 0, 0)) + (Along.Z == 0 ? Vector3.Zero : new Vector3(0, 0, Along.Z * 0.25f)),
        Showcases.YawOf((-Across.X, -Across.Z)));

    /// <summary>The fixed torches.</summary>
    public IReadOnlyList<BlockPos> Torches
    {
        get
        {
            // WheelPost must not be empty, or [^1] throws. Its last block is the top of the post.
            var post = WheelPost[^1];
            // The torch goes one block above the post's last block, not in it.
            post = post with { Y = WheelPost[^1].Y + 1 };
            // The torches come in a fixed order: the stair's own torch, then a lane-1 block at
            // column 5, then the post top, then a lane-4 block at column 0.
            return new[] { Stair.Torch, At(5, 1, -1), post, At(0, 4, 0) };
        }
    }

    /// <summary>The stand's centre, at the stairs' level.</summary>
    public BlockPos Stand => At(-1, 0, 0);

    /// <summary>The stand's yaw.</summary>
    public float StandYaw => Showcases.YawOf(Along);

    /// <summary>The foot of the stair's landed spur, where the tail is crammed.</summary>
    public BlockPos Bottom => At(Stair.Landing, 0, -10);

    /// <summary>The bottom's yaw, back up the climb.</summary>
    public float BottomYaw => Showcases.YawOf((-Along.X, -Along.Z));

    /// <summary>Every part's block and kind, for building them and adopting them.</summary>
    public IReadOnlyList<(BlockPos Block, PartKind Kind)> PartBlocks =>
    [
        .. WaterWheels.Select(w => (w, PartKind.Generator)),
        (BigPulley, PartKind.Belt),
        (SmallPulley, PartKind.Belt),
        (DriveBox, PartKind.Conveyor),
        (Clutch, PartKind.Clutch),
        (Head, PartKind.Belt),
        (Pawl, PartKind.Ratchet),
        .. Rollers.Select(r => (r, PartKind.Belt)),
        (Tail, PartKind.Belt),
        (TailBox, PartKind.Conveyor),
        (Hopper, PartKind.Hopper),
    ];

    /// <summary>The river and both banks, from the water's top up.</summary>
    public ColumnArea RiverWork => Area(-8, 0, -3, -2);

    /// <summary>The planted ground: the yard, and the streamside approach.</summary>
    public IReadOnlyList<ColumnArea> Surface => new[]
    {
        Area(YardFrom, 0, YardNear, 8),
        Area(1, Stair.Landing + 1, -1, 2),
    };

    /// <summary>Everything walked on, the mill's and the stair's.</summary>
    public IReadOnlyList<ColumnArea> Footprint
    {
        get
        {
            // With no cut column, the two side strips still cover column 1, so they never run from
            // 1 to 0. Because the cut columns run from 1 without a gap, their count is also the
            // last cut column. Two cut columns give strips over columns 1 and 2.
            var cut = Math.Max(1, Cutting.Count);
            // The last two strips are lanes -1 and 2, the same lanes CuttingRail fills, over the
            // cut columns only. The landing strip covers the tread lanes 0 and 1 up to
            // Stair.Landing.
            return
            [
                RiverWork,
                Area(YardFrom, 0, -1, 5),
                Area(-5, -4, 6, 6),
                Area(-7, -6, 7, 7),
                Area(1, Stair.Landing, 0, 1),
                Area(1, cut, -1, -1),
                Area(1, cut, 2, 2),
            ];
        }
    }

    /// <summary>Everything the showcase marks, the mill's and the stair's.</summary>
    public ColumnArea Bounds => ColumnArea.Round([.. Footprint, .. Surface]);

    /// <summary>
    /// Columns and lanes here count from the stair's feet along Along and Across. That is the frame
    /// At uses through Stair, so areas and blocks given with the same numbers line up. The stair's
    /// feet sit one Across step from the stand.
    /// </summary>
    private ColumnArea Area(int columnFrom, int columnTo, int laneFrom, int laneTo) =>
        Showcases.Area(Stair.Feet, Along, Across, columnFrom, columnTo, laneFrom, laneTo);
}
