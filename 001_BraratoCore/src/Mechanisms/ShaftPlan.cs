using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The hoist laid out: the beam and sheave at the collar, the cord
/// falling a square shaft, and the drum that turns it, with a clutch
/// and a cord beside a mill.
/// </summary>
/// <param name="Feet">The shaft's corner.</param>
/// <param name="Along">The stair's climb, as a horizontal unit.</param>
/// <param name="Across">The tread, as a horizontal unit.</param>
/// <param name="Depth">The shaft's depth in squares, each ½ m.</param>
public sealed record ShaftPlan(BlockPos Feet, (int Column, int Lane) Along, (int Column, int Lane) Across, int Depth, bool BesideMill)
{
    /// <summary>The least depth, in metres.</summary>
    public const int LeastMetres = 10;

    /// <summary>The most depth, in metres.</summary>
    public const int MostMetres = 40;

    /// <summary>The open height over the pad, in blocks.</summary>
    public const int PadHeadroom = 8;

    /// <summary>The head pulley's body across, in metres.</summary>
    public const double PulleyAcrossM = 0.5;

    /// <summary>The lane of the rope, across the course: 4.</summary>
    private const int RopeLane = 4;

    /// <summary>Where the head lies above the deck.</summary>
    private const int HeadUp = 5;

    /// <summary>The mast's height in blocks.</summary>
    private const int MastBlocks = 4;

    /// <summary>The drum's body across, in metres: the mill's large drum, or the small hand drum.</summary>
    public double DrumAcrossM => BesideMill ? 3d : 0.4;

    /// <summary>The item the drum is made of.</summary>
    public string DrumItem => BesideMill ? "drum_3m" : "drum";

    /// <summary>The axis the drum's spindle runs along: 0 for X, 2 for Z.</summary>
    public int Axis => Across.Column != 0 ? 0 : 2;

    /// <summary>
    /// The position at a square's column and lane, <paramref name="up"/> blocks above the feet,
    /// computed from <see cref="Along"/> and <see cref="Across"/>.
    /// </summary>
    public BlockPos At(int column, int lane, int up) =>
        Feet.Offset((column * Along.Column) + (lane * Across.Column), up, (column * Along.Lane) + (lane * Across.Lane));

    /// <summary>The shaft's open squares, four by four, down its depth.</summary>
    public IEnumerable<BlockPos> Shaft =>
        from up in Enumerable.Range(-Depth, Depth)
        from column in Enumerable.Range(1, 4)
        from lane in Enumerable.Range(3, 4)
        select At(column, lane, up);

    /// <summary>The ring: one block of wall around the shaft, down its depth.</summary>
    public IEnumerable<BlockPos> Ring =>
        from up in Enumerable.Range(-Depth, Depth)
        from column in Enumerable.Range(0, 6)
        from lane in Enumerable.Range(2, 6)
        where !InShaft(column, lane)
        select At(column, lane, up);

    /// <summary>The shaft's floor, one block under its bottom.</summary>
    public IEnumerable<BlockPos> Floor =>
        from column in Enumerable.Range(1, 4)
        from lane in Enumerable.Range(3, 4)
        select At(column, lane, -Depth - 1);

    /// <summary>The pad: one block under the pad columns, outside the shaft.</summary>
    public IEnumerable<BlockPos> Pad => PadColumns.Where(c => !InShaft(c.Column, c.Lane)).Select(c => At(c.Column, c.Lane, -1));

    /// <summary>Every stone block: the ring, the floor, the pad and the trench floor.</summary>
    public IEnumerable<BlockPos> Stone =>
        Ring.Concat(Floor).Concat(Pad).Concat(TrenchFloor).Distinct();

    /// <summary>Every laid block: the drum's post, the axle post, the head's post and the beam.</summary>
    public IEnumerable<BlockPos> Laid =>
        DrumPost.Concat(new BlockPos?[] { AxlePost }.OfType<BlockPos>()).Concat(Post).Append(Beam);

    /// <summary>Every block that must be clear: the shaft, the headroom over the pad, and beside a mill the drum's room.</summary>
    public IEnumerable<BlockPos> Open
    {
        get
        {
            // Headroom squares where a post or the beam stands are dropped, so Open never asks for
            // a laid block to be cleared.
            var laid = Laid.ToHashSet();
            var column = PadColumns.SelectMany(c => Enumerable.Range(0, PadHeadroom).Select(up => At(c.Column, c.Lane, up)));
            // Clutch always has a value beside a mill, so the forced read is only reached when it
            // is set.
            IEnumerable<BlockPos> machine = BesideMill
                ? [.. Spacers, Clutch!.Value, Drum, Pawl, .. DrumRoom]
                : [];
            // The shaft, the headroom and the machine's room can overlap, so Distinct lists each
            // square once.
            return Shaft.Concat(column.Where(s => !laid.Contains(s))).Concat(machine).Distinct();
        }
    }

    /// <summary>The drum, on the rope lane.</summary>
    public BlockPos Drum => At(DrumColumn, RopeLane, DrumUp);

    /// <summary>The post the hand drum stands on; none beside a mill.</summary>
    public IReadOnlyList<BlockPos> DrumPost =>
        BesideMill ? [] : [.. Enumerable.Range(0, 6).Select(up => At(-1, RopeLane, up))];

    /// <summary>The crank of the hand drum; none beside a mill.</summary>
    public BlockPos? Crank => BesideMill ? null : At(0, 3, DrumUp);

    /// <summary>The fixed catch, a lane beside the drum — the drum turns one way.</summary>
    public BlockPos Pawl => At(DrumColumn, RopeLane + 1, DrumUp);

    /// <summary>The spacers beside a mill: three lanes, one block up; empty off the mill.</summary>
    public IReadOnlyList<BlockPos> Spacers => BesideMill ? [.. Enumerable.Range(0, 3).Select(lane => At(-4, lane, 1))] : [];

    /// <summary>The clutch beside a mill; none off the mill.</summary>
    public BlockPos? Clutch => BesideMill ? At(-4, 3, 1) : null;

    /// <summary>The square the clutch's cord is led to beside a mill; none off the mill.</summary>
    public BlockPos? CordOver => BesideMill ? At(0, 3, -1) : null;

    /// <summary>
    /// The clutch cord's length in metres: from the clutch's lever to the edge of <see cref="CordOver"/>,
    /// plus the shaft's depth. Zero off the mill, where there is no cord.
    /// </summary>
    public double CordM => Clutch is { } clutch && CordOver is { } over
        ? Vector3.Distance(PullCord.Lever(clutch), PullCord.EdgeOf(over, Along.Column, Along.Lane)) + (Depth * 0.5f)
        : 0f;

    /// <summary>The lengths of cord <see cref="CordM"/> takes; zero off the mill, where there is no cord.</summary>
    public int CordLengths(double lengthM) => CordM > 0d ? PullCord.LengthsFor(CordM, lengthM) : 0;

    /// <summary>The axle's post beside a mill; none off the mill.</summary>
    public BlockPos? AxlePost => BesideMill ? At(-4, 1, 0) : null;

    /// <summary>
    /// The drum's room beside a mill: the rope lane across <see cref="DrumColumns"/>, the drum's reach up and down
    /// around its spindle, leaving the drum's own square. Empty off the mill.
    /// </summary>
    public IEnumerable<BlockPos> DrumRoom => BesideMill
        ? from column in DrumColumns
          from up in Enumerable.Range(1 - DrumReach, (2 * DrumReach) + 1)
          where column != DrumColumn || up != 1
          select At(column, RopeLane, up)
        : [];

    /// <summary>The stone under the drum's room beside a mill; empty off the mill.</summary>
    public IEnumerable<BlockPos> TrenchFloor => BesideMill
        ? DrumColumns.Select(column => At(column, RopeLane, -DrumReach))
        : [];

    /// <summary>Where the head pulley's body stands, in the square the cord falls through.</summary>
    public BlockPos HeadPulley => At(2, RopeLane, HeadUp);

    /// <summary>The bearing the axle runs in, in the square the cord passes behind.</summary>
    public BlockPos Beam => At(2, 3, HeadUp);

    /// <summary>The post the head pulley runs on.</summary>
    public IReadOnlyList<BlockPos> Post => [.. Enumerable.Range(0, HeadUp + 1).Select(up => At(2, 2, up))];

    /// <summary>The platform at the shaft's bottom, four blocks, and the mast over it.</summary>
    public IReadOnlyList<BlockPos> Platform =>
        [At(2, RopeLane, -Depth), At(3, RopeLane, -Depth), At(2, RopeLane + 1, -Depth), At(3, RopeLane + 1, -Depth), .. Mast];

    /// <summary>The mast: four blocks above the platform.</summary>
    public IReadOnlyList<BlockPos> Mast => [.. Enumerable.Range(1, MastBlocks).Select(up => At(2, RopeLane, -Depth + up))];

    /// <summary>The mast's top, where the rope is tied.</summary>
    public BlockPos Tie => Mast[^1];

    /// <summary>The hopper's square, one above the platform.</summary>
    public BlockPos Hopper => At(3, RopeLane + 1, -Depth + 1);

    /// <summary>Where a rider stands while he waits.</summary>
    public BlockPos RiderSpot => At(2, RopeLane + 1, -Depth + 1);

    /// <summary>The torch at the shaft's bottom.</summary>
    public BlockPos Torch => At(4, 6, -Depth + 2);

    /// <summary>The shaft's bottom corner.</summary>
    public BlockPos Bottom => At(1, 6, -Depth);

    /// <summary>The tie's box in metres: its lower corner and its upper corner.</summary>
    public (Vector3 Min, Vector3 Max) TieBox
    {
        get
        {
            var size = 0.5f;
            // A block is ½ m, so block coordinates are halved to get metres. A tie at (4, -10, 6)
            // gives a box from (2, -5, 3) to (2.5, -4.5, 3.5).
            var min = new Vector3(Tie.X, Tie.Y, Tie.Z) * size;
            return (min, min + new Vector3(size));
        }
    }

    /// <summary>
    /// The rope's run in metres, from the drum over the head pulley to the tie; zero where no path is found.
    /// </summary>
    public double RopeOutM
    {
        get
        {
            // Each wheel is given by its radius: 1.5 m for the mill drum, 0.2 m for the hand drum,
            // and 0.25 m for the head pulley.
            var drum = (Drum, DrumAcrossM / 2);
            (BlockPos, double)[] sheaves = [(HeadPulley, PulleyAcrossM / 2)];
            var rough = RopePath.Build(Axis, drum, sheaves, (TieBox.Min + TieBox.Max) / 2f);
            // If either pass finds no path, the length is zero.
            if (rough == null)
            {
                return 0d;
            }

            // The first pass only aims at the box's centre to learn which way the rope leaves the
            // head pulley. This second pass aims at the tie point on the box that faces that way,
            // so the span ends on the box's face rather than its middle.
            var path = RopePath.Build(Axis, drum, sheaves, RopePath.TieOn(TieBox, rough.Departure));
            if (path == null)
            {
                return 0d;
            }

            // The tie point is picked once more from the second path's own departure, so the
            // straight span measured below ends where that path actually points.
            var tie = RopePath.TieOn(TieBox, path.DepartureToward(RopePath.TieOn(TieBox, rough.Departure)));
            // The total is the run wound over the drum and pulley plus the straight span from the
            // last departure to the tie.
            return path.InPlaneM + Vector3.Distance(path.DepartureToward(tie), tie);
        }
    }

    /// <summary>The lengths of rope <see cref="RopeOutM"/> takes, with 2.5 m to spare.</summary>
    public int RopeLengths(double lengthM) => lengthM > 0d ? (int)Math.Ceiling(((RopeOutM + 2.5) / lengthM) - 1e-9) : 0;

    /// <summary>The lengths of rope a shaft of <paramref name="metres"/> takes.</summary>
    public static int RopeLengthsFor(int metres, double lengthM, bool besideMill = false) =>
        (besideMill
            ? AtMill(MechanismParts.Mill(new BlockPos(0, 0, 0), 0f, 2), metres)
            : Ahead(new BlockPos(0, 0, 0), 0f, metres)).RopeLengths(lengthM);

    /// <summary>A shaft ahead of a stair at <paramref name="feet"/>, facing <paramref name="yaw"/>.</summary>
    public static ShaftPlan Ahead(BlockPos feet, float yaw, int metres)
    {
        var stair = MechanismParts.Stair(feet, yaw, 2);
        // Depth is counted in squares through DepthOf, so any metres value yields a shaft within
        // the allowed range.
        return new ShaftPlan(feet, stair.Along, stair.Across, DepthOf(metres), false);
    }

    /// <summary>A shaft beside a mill, on the mill's stair.</summary>
    public static ShaftPlan AtMill(MillPlan mill, int metres) =>
        new(mill.Feet, mill.Stair.Along, mill.Stair.Across, DepthOf(metres), true);

    /// <summary>
    /// Out-of-range depths are clamped to 10–40 m before conversion, so 5 m gives 20 squares, 25 m
    /// gives 50 and 50 m gives 80. Any whole number of metres halves to a whole number of squares,
    /// so the rounding never moves the result.
    /// </summary>
    private static int DepthOf(int metres) => (int)Math.Round(Math.Clamp(metres, LeastMetres, MostMetres) / 0.5f);

    /// <summary>
    /// This must match the ranges in Shaft: columns 1–4 and lanes 3–6. Ring and Pad use it to leave
    /// the shaft's own squares out.
    /// </summary>
    private static bool InShaft(int column, int lane) => column >= 1 && column <= 4 && lane >= 3 && lane <= 6;

    private int DrumColumn => BesideMill ? -4 : 0;

    /// <summary>
    /// The mill drum sits one block up, with its room from -2 to 4 and its trench floor at -3. The
    /// hand drum sits five up, level with the top of its post.
    /// </summary>
    private int DrumUp => BesideMill ? 1 : 5;

    /// <summary>The drum's reach past its spindle, in whole squares.</summary>
    private int DrumReach => (int)Math.Ceiling((DrumAcrossM / 2 / 0.5) - 1e-9);

    /// <summary>
    /// This spans the drum's reach on both sides of its spindle. Beside a mill the reach is 3,
    /// giving columns -7 to -1. Off the mill the reach is 1, giving columns -1 to 1.
    /// </summary>
    private IEnumerable<int> DrumColumns => Enumerable.Range(DrumColumn - DrumReach, (2 * DrumReach) + 1);

    /// <summary>The pad's squares around the shaft, and beside a mill the run between the drum and the shaft.</summary>
    private IEnumerable<(int Column, int Lane)> PadColumns =>
        Enumerable.Range(BesideMill ? 0 : -2, BesideMill ? 7 : 9)
            .SelectMany(column => Enumerable.Range(BesideMill ? 3 : -1, BesideMill ? 6 : 10), (column, lane) => (column, lane))
            .Concat(BesideMill
                ? Enumerable.Range(DrumColumn + 1, -DrumColumn - 1).SelectMany(column => Enumerable.Range(RopeLane + 1, MastBlocks).Select(lane => (column, lane)))
                : []);
}
