using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The hoist, laid out around the spot the game stands on: the wheels, the shaft, the drum and
/// the pawl, the gate, the yard with its rails, the well's stair and the gallery below it.
/// </summary>
public sealed record HoistShowcase(BlockPos Feet, (int X, int Z) Along, (int X, int Z) Across, int Paving)
{
    /// <summary>
    /// Columns -9..13 are the yard, lanes 0..9; the gallery runs over columns 0..11 and lanes 1..8,
    /// with six rows of headroom over its floor.
    /// </summary>
    public const int YardFrom = -9, YardTo = 13, YardLanes = 9;
    public const int GalleryTo = 11, GalleryNear = 1, GalleryFar = 8, GalleryHigh = 6;

    /// <summary>
    /// The well's newel stands at column nine, lane four, with a torch every sixteen blocks up it.
    /// </summary>
    public const int NewelColumn = 9, NewelLane = 4, NewelTorchEvery = 16;

    public int Axis => Across.X != 0 ? 0 : 2;

    /// <summary>Column <paramref name="column"/> downhill, lane <paramref name="lane"/> downslope, <paramref name="up"/> above the yard.</summary>
    public BlockPos At(int column, int lane, int up) => Feet.Offset(
        column * Along.X + lane * Across.X, up, column * Along.Z + lane * Across.Z);

    /// <summary>The paving row, one below the feet.</summary>
    public int Yard => Feet.Y - 1;

    public int Rise => Paving - Yard;

    public MillPlan Mill => new(new StairPlan(Feet, Along, Across, 10, 0, -6), false);

    /// <summary>
    /// The 200 here is the well's depth; the well, treads, newel, Bottom, gallery and cord drop all
    /// use the same -200 below the feet, so change them together.
    /// </summary>
    public ShaftPlan Shaft => new(Feet, Along, Across, 200, true);

    public IReadOnlyList<BlockPos> WaterWheels => Mill.WaterWheels;

    public IReadOnlyList<BlockPos> Spacers => Shaft.Spacers;

    /// <summary>
    /// Both of these throw if the shaft plan has no value for them. Each access builds a fresh
    /// ShaftPlan.
    /// </summary>
    public BlockPos AxlePost => Shaft.AxlePost!.Value;
    public BlockPos Clutch => Shaft.Clutch!.Value;
    public BlockPos Drum => Shaft.Drum;
    public BlockPos Pawl => Shaft.Pawl;
    public BlockPos HeadPulley => Shaft.HeadPulley;

    public BlockPos Beam => Shaft.Beam;

    public IReadOnlyList<BlockPos> FramePost => Shaft.Post;

    public IReadOnlyList<BlockPos> Platform => Shaft.Platform;

    public IReadOnlyList<BlockPos> Mast => Shaft.Mast;

    public BlockPos Tie => Shaft.Tie;

    public BlockPos RiderSpot => Shaft.RiderSpot;

    public double RopeOutM => Shaft.RopeOutM;

    public int RopeLengths(double lengthM) => Shaft.RopeLengths(lengthM);

    public IEnumerable<BlockPos> DrumRoom => Shaft.DrumRoom;

    public IEnumerable<BlockPos> DrumTrenchFloor => Shaft.TrenchFloor;

    public IEnumerable<BlockPos> ShaftOpen => Shaft.Shaft;

    /// <summary>The landing's paving under the gate's lanes, three to six.</summary>
    public IReadOnlyList<BlockPos> Landing => Enumerable.Range(3, 4).Select(lane => At(0, lane, -1)).ToList();

    /// <summary>The posts either side of the gate: lane three above the cord slot, lane six from the feet up.</summary>
    public IReadOnlyList<BlockPos> EdgeRails => Enumerable.Range(1, 2).Select(up => At(0, 3, up))
        .Concat(Enumerable.Range(0, 3).Select(up => At(0, 6, up)))
        .ToList();

    /// <summary>
    /// This is the block EdgeRails leaves out at lane three, because its posts there start one row
    /// up.
    /// </summary>
    public BlockPos CordSlot => At(0, 3, 0);

    /// <summary>The block one below the head pulley.</summary>
    public BlockPos TieWoundUp => HeadPulley with { Y = HeadPulley.Y - 1 };

    // ----- gate -----

    /// <summary>While a visitor is nearer than this a closed gate opens.</summary>
    public const double GateOpensWithinM = 0.4;
    /// <summary>An open gate stays open until the visitor is this far or further.</summary>
    public const double GateShutsBeyondM = 0.5;
    public const int RailBlocks = 3;

    /// <summary>
    /// WellRail lists column seven at lanes 2, 3, 5 and 6 only, which leaves this cell as the way
    /// in.
    /// </summary>
    public static (int, int) WellExit => (7, 4);

    public IReadOnlyList<ColumnArea> GateWork => new[]
    {
        Area(0, 0, 3, 6),
        Area(0, 5, 2, 2),
        Area(0, 5, 7, 7),
        Area(5, 5, 3, 6),
    };

    /// <summary>The blocks the gate sits in when closed: lanes four and five, all three rows.</summary>
    public IReadOnlyList<BlockPos> Gate => new[] { 4, 5 }
        .SelectMany(lane => Enumerable.Range(0, RailBlocks).Select(up => At(0, lane, up)))
        .ToList();

    public Vector3 GateCentre => Gate.Select(g => new Vector3(g.X + 0.5f, g.Y + 0.5f, g.Z + 0.5f))
        .Aggregate(Vector3.Add) / Gate.Count * 0.5f;

    /// <summary>
    /// A closed gate opens within <see cref="GateOpensWithinM"/>; an open one stays open until
    /// <see cref="GateShutsBeyondM"/>.
    /// </summary>
    public static bool GateOpen(bool open, double belowM) => open ? belowM < GateShutsBeyondM : belowM <= GateOpensWithinM;

    // ----- pull cord -----

    public BlockPos CordOver => Shaft.CordOver!.Value;

    /// <summary>
    /// This runs from one above the over block down to the well's bottom and is then halved. For
    /// example, with the over block three above the feet, (3 + 1 + 200) * 0.5 = 102.
    /// </summary>
    public double CordDropM => (CordOver.Y + 1 - (Feet.Y - 200)) * 0.5f;

    /// <summary>The cord's span in metres: from the clutch's lever to the over block's edge, plus the drop.</summary>
    public double CordM => Vector3.Distance(PullCord.Lever(Clutch),
        PullCord.EdgeOf(CordOver, Along.X, Along.Z)) + CordDropM;

    public int CordLengths(double lengthM) => PullCord.LengthsFor(CordM, lengthM);

    public IReadOnlyList<BlockPos> Rails
    {
        get
        {
            var cells = new List<BlockPos>();
            // Each cell gets rows 0..2, the same three rows as RailBlocks. RailsRaised picks the
            // top row at RailBlocks - 1. Fifteen cells give 45 blocks.
            foreach (var cell in new[] { (0, 2), (0, 7), (1, 2), (3, 2), (4, 2), (1, 7), (2, 7), (3, 7), (4, 7),
                (5, 2), (5, 3), (5, 4), (5, 5), (5, 6), (5, 7) })
                for (var up = 0; up < 3; up++)
                    cells.Add(At(cell.Item1, cell.Item2, up));
            return cells;
        }
    }

    /// <summary>The rails' top row.</summary>
    public IReadOnlyList<BlockPos> RailsRaised => Rails.Where(r => r.Y == Feet.Y + RailBlocks - 1).ToList();

    /// <summary>The wall along lane 0 over the whole yard, two blocks high, bar the upper block at column -4.</summary>
    public IReadOnlyList<BlockPos> RiverRail => Enumerable.Range(YardFrom, YardTo - YardFrom + 1)
        .SelectMany(column => new[] { 0, 1 }.Select(up => (column, up)))
        .Where(cell => cell.column != -4 || cell.up != 1)
        .Select(cell => At(cell.column, 0, cell.up)).ToList();

    // ----- the yard and the gallery -----

    /// <summary>Every paving-row block of the yard, columns -9..13 and lanes 0..9.</summary>
    public IEnumerable<BlockPos> YardPaving => Enumerable.Range(YardFrom, YardTo - YardFrom + 1)
        .SelectMany(column => Enumerable.Range(0, YardLanes + 1).Select(lane => At(column, lane, -1)));

    /// <summary>
    /// Two steps in lane ten, columns two and three, two below the paving; none while the rise is under two.
    /// </summary>
    public IReadOnlyList<BlockPos> Steps
    {
        get
        {
            if (Rise < 2)
                return Array.Empty<BlockPos>();
            return new[] { At(2, 10, Rise - 2), At(3, 10, Rise - 2) };
        }
    }

    public IReadOnlyList<BlockPos> Plaque => new[] { At(0, GalleryTo, Rise + 1), At(1, GalleryTo, Rise + 1) };

    /// <summary>The blocks under the plaque.</summary>
    public IReadOnlyList<BlockPos> Plinth => Plaque.Select(p => p with { Y = p.Y - 1 }).ToList();

    /// <summary>
    /// The spot is moved a quarter block downhill and faces back across the lanes, toward lane 0.
    /// </summary>
    public (Vector3 Foot, float Yaw) PlaqueStand => (Showcases.Standing(At(0, GalleryTo + 1, Rise)) +
        new Vector3(Along.X is 0 ? 0 : Along.X * .25f, 0, 0) + new Vector3(0, 0, Along.Z is 0 ? 0 : Along.Z * .25f),
        Showcases.YawOf((-Across.X, -Across.Z)));

    /// <summary>
    /// The gallery's floor: columns 0..11 and lanes 1..8, just below the well's bottom.
    /// </summary>
    public IEnumerable<BlockPos> GalleryFloor => Enumerable.Range(0, GalleryTo + 1)
        .SelectMany(column => Enumerable.Range(GalleryNear, GalleryFar - GalleryNear + 1).Select(lane => At(column, lane, -201)));

    /// <summary>The gallery's open rows over its floor.</summary>
    public IEnumerable<BlockPos> GalleryOpen => GalleryFloor.SelectMany(floor =>
        Enumerable.Range(1, GalleryHigh).Select(up => floor with { Y = floor.Y + up }));

    /// <summary>
    /// These are four blocks above the gallery floor (-201), one at each corner.
    /// </summary>
    public IReadOnlyList<BlockPos> GalleryTorches => new[]
    {
        (0, GalleryNear), (GalleryTo, GalleryNear), (0, GalleryFar), (GalleryTo, GalleryFar),
    }
    .Select(cell => At(cell.Item1, cell.Item2, -197)).ToList();

    // ----- the well's stair, winding round the newel -----

    public static IReadOnlyList<(int, int)> WellCells { get; } = new[]
    {
        (8, 3), (9, 3), (10, 3), (10, 4), (10, 5), (9, 5), (8, 5), (8, 4),
    };

    public IReadOnlyList<BlockPos> Treads
    {
        get
        {
            var treads = new List<BlockPos>();
            // One tread per level from 200 below the feet up to one below. Each step goes one cell
            // further round the eight cells, so 200 treads make 25 full turns. The loop ends when
            // rise reaches 0.
            for (var turn = 0; ; turn++)
                for (var cell = 0; cell < WellCells.Count; cell++)
                {
                    var rise = -200 + cell + turn * WellCells.Count;
                    if (rise > -1) return treads;
                    treads.Add(At(WellCells[cell].Item1, WellCells[cell].Item2, rise));
                }
        }
    }

    /// <summary>
    /// Eight cells by 200 levels (-200..-1) are opened, which matches every level the treads use.
    /// </summary>
    public IEnumerable<BlockPos> Well => WellCells.SelectMany(cell =>
        Enumerable.Range(-200, 200).Select(up => At(cell.Item1, cell.Item2, up)));

    /// <summary>
    /// The newel runs 202 blocks, from the well's bottom to one above the feet.
    /// </summary>
    public IReadOnlyList<BlockPos> Newel => Enumerable.Range(-200, 202)
        .Select(up => At(NewelColumn, NewelLane, up)).ToList();

    /// <summary>
    /// Thirteen candidates, at -197, -181 and so on up to -5. All of them are below the yard row,
    /// so none are dropped.
    /// </summary>
    public IReadOnlyList<BlockPos> NewelTorches => Enumerable.Range(0, YardTo)
        .Select(k => At(NewelColumn, NewelLane, -197 + k * NewelTorchEvery))
        .Where(t => t.Y < Yard).ToList();

    /// <summary>
    /// The railing round the well's mouth, two blocks high.
    /// </summary>
    public IReadOnlyList<BlockPos> WellRail => new[]
    {
        (7, 2), (7, 3), (7, 5), (7, 6), (8, 2), (9, 2), (10, 2), (8, 6), (9, 6), (10, 6),
        (GalleryTo, 2), (GalleryTo, 3), (GalleryTo, 4), (GalleryTo, 5), (GalleryTo, 6),
    }.SelectMany(cell => new[] { 0, 1 }.Select(up => At(cell.Item1, cell.Item2, up))).ToList();

    public IReadOnlyList<BlockPos> YardTorches => new[]
    {
        At(1, 2, 3), At(7, 2, 2),
    };

    /// <summary>
    /// Every torch: the gallery's, the newel's and the yard's.
    /// </summary>
    public IReadOnlyList<BlockPos> Torches => GalleryTorches.Concat(NewelTorches).Concat(YardTorches).ToArray();

    // ----- spot -----

    public BlockPos Stand => At(-1, 5, 0);
    public float StandYaw => Showcases.YawOf(Along);

    // ----- parts -----

    public BlockPos Bottom => At(0, 5, -200);
    public float BottomYaw => Showcases.YawOf(Along);

    /// <summary>
    /// Both the spacers and the head pulley count as axle posts, while the pawl is a plain block.
    /// </summary>
    public IReadOnlyList<(BlockPos, PartKind)> PartBlocks => WaterWheels.Select(w => (w, PartKind.WaterWheel))
        .Concat(Spacers.Select(s => (s, PartKind.AxlePost)))
        .Concat(new[] { (Clutch, PartKind.ClutchHub), (Drum, PartKind.Winch), (Pawl, PartKind.Block), (HeadPulley, PartKind.AxlePost) })
        .ToList();

    /// <summary>
    /// This lies at lanes -2..-1, on the far side of the lane-0 wall from the yard.
    /// </summary>
    public ColumnArea RiverWork => Area(-8, 0, -2, -1);

    /// <summary>
    /// The surface reaches lane 12, beyond the yard (9), the steps (10) and the plaque (11).
    /// </summary>
    public IReadOnlyList<ColumnArea> Surface => new[] { Area(YardFrom, YardTo, 0, 12) };

    /// <summary>
    /// The river work, the yard, the steps' columns and the plaque's.
    /// </summary>
    public IReadOnlyList<ColumnArea> Footprint => new[]
    {
        RiverWork,
        Area(YardFrom, YardTo, 0, 9),
        Area(2, 3, 10, 10),
        Area(0, 1, GalleryTo, GalleryTo),
    };

    /// <summary>
    /// Bounds covers both the footprint and the surface.
    /// </summary>
    public ColumnArea Bounds => ColumnArea.Round(Footprint.Concat(Surface).ToList());

    private ColumnArea Area(int columnFrom, int columnTo, int laneFrom, int laneTo) =>
        Showcases.Area(Feet, Along, Across, columnFrom, columnTo, laneFrom, laneTo);
}
