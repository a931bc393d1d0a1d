using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>One cart yard, and where its parts belong — the whole of this file.
/// <para>The hauling winch sits where the workshop's windows were: the room's
/// north wall now opens with the top of the stairway, so the chain comes out, falls a
/// few blocks, and climbs an approach ramp (raised floor, walls kept — the chain
/// follows the ramp, so nothing sits below it) to the slope. A climb the chain can take:
/// twice the boxwood pitch would replace every link mid-bank. The columns run across the
/// rising axis so a cart met head-on fits between them; turning this way also puts the
/// stair tie on the south end, where it stands against the east wall the walker climbs
/// past. Stairway and yard meet over that tie; the walker's headroom clears the chain.</para></summary>
/// <param name="Feet">Rear corner, raised to the door landing's height.</param>
/// <param name="Along">Cart's travel per chain of climb (negative: traffic rises east).</param>
/// <param name="Across">Per step across the tracks (negative: winch on the south side).</param>
public sealed record CartYardPlan(BlockPos Feet, (int X, int Z) Along, (int X, int Z) Across)
{
    /// <summary>The loaded bay's cross-section, for the collision sweep: drum and pulley
    /// spindles, window head to floor. FactoryVault.MechanismProbe is the universal
    /// verifier; this is only how it learns what's on the floor.</summary>
    public const double DrumAcrossM = 0.4, PulleyAcrossM = 0.5;

    /// <summary>
    /// This counts layers in Open, so the chamber spans heights 0 to 5.
    /// </summary>
    const int Room     = 6; //        the chamber from the floor up — cart van to top cap
    /// <summary>
    /// This counts air layers above each tread in SlopeAir.
    /// </summary>
    const int SlopeRoom = 5; //       plenty of headroom for a cart
    /// <summary>
    /// This caps the tread count in SlopeFloor, so the surface tops out at 7 from column 26.
    /// </summary>
    const int SlopeTop = 8; //        flat above every tread, to the floor over the landing

    /// <summary>
    /// 0 means X and 2 means Z, leaving 1 for vertical as RopeWheels uses it. Along is expected to
    /// lie on one axis; if both parts are non-zero, X wins.
    /// </summary>
    public int Axis => Along.X != 0 ? 0 : 2; //  the rising axis: Along's own, wherever the door is
    public int CartAxis => Across.X != 0 ? 0 : 2;

    /// <summary>
    /// Column steps along Along, lane along Across, and up is plain height. With Along (-1, 0) and
    /// Across (0, -1), At(2, 3, 1) is Feet offset by (-2, 1, -3).
    /// </summary>
    public BlockPos At(int column, int lane, int up) =>
        Feet.Offset(column * Along.X + lane * Across.X, up, column * Along.Z + lane * Across.Z);

    /// <summary>Chamber air, clear of the service door and the driveway.</summary>
    public IEnumerable<(int, int)> High =>
        Enumerable.Range(-3, 12).SelectMany(column => Enumerable.Range(-17, 21), (column, lane) => (column, lane)) //  the approach hall
        .Concat(Enumerable.Range(-14, 11).SelectMany(column => Enumerable.Range(-17, 6), (column, lane) => (column, lane)));

    /// <summary>The driveway, floor to roofless top.</summary>
    public IEnumerable<(int, int)> Low =>
        Enumerable.Range(9, 18).SelectMany(column => Enumerable.Range(-4, 11), (column, lane) => (column, lane));

    /// <summary>The slope's block columns: the high windows' stretch, plus the landing's standing
    /// stretch so the chain-exit window's air — everything above the lower floor — is the slope's to
    /// pave and clear every time it builds.</summary>
    public IEnumerable<(int, int)> Slope =>
        Enumerable.Range(2, 28).SelectMany(column => Enumerable.Range(-16, 4), (column, lane) => (column, lane));

    /// <summary>The slope: walked treads, and above the rail line a heap of pressed coal at the
    /// angle of repose so a rolling block climbing it settles before the head. The surface to
    /// stand on and keep wherever the yard is built: terrain, never a fixture to restore.</summary>
    public IEnumerable<BlockPos> Rock
    {
        // Distinct is needed because High covers slope columns 2 to 8, so its -1 floor layer
        // repeats SlopeRock's lowest block there.
        get
        {
            // The set is built once so each membership test doesn't re-enumerate SlopeAir.
            var air = SlopeAir.ToHashSet();
            return High.Select(c => At(c.Item1, c.Item2, -1))
                .Concat(Low.Select(c => At(c.Item1, c.Item2, -2)))
                .Where(s => !air.Contains(s))
                .Concat(SlopeRock)
                .Distinct();
        }
    }

    /// <summary>What the yard leaves for nature and the padding: everything above the
    /// roof, the whole slope's surface (tread to rim), the winch's air column and the
    /// bank air above the tracks. Everything else is the room's floor, wall and truss.</summary>
    public IEnumerable<BlockPos> Open
    {
        get
        {
            // Posts and slope rock lie inside High's columns and the slope, so they must be taken
            // back out of the air.
            var kept = SlopeRock.Concat(Posts).ToHashSet();
            var chamber = High.SelectMany(c => Enumerable.Range(0, Room).Select(up => At(c.Item1, c.Item2, up)));
            // The driveway starts one layer lower than the chamber, matching its floor at -2 in
            // Rock, so it spans -1 to 4.
            var driveway = Low.SelectMany(c => Enumerable.Range(-1, Room).Select(up => At(c.Item1, c.Item2, up)));
            // SlopeAir overlaps the chamber, so Distinct drops the repeats.
            return chamber.Concat(driveway).Concat(SlopeAir).Where(s => !kept.Contains(s)).Distinct();
        }
    }

    /// <summary>The winch's two columns, both directions: in High so the view raises the roof
    /// above the cartway rather than erase the machine, grain, and less than a cupboard column.</summary>
    public IReadOnlyList<BlockPos> Posts => [At(0, -8, 0), At(0, -8, 1), At(-1, 0, 0), At(-1, 0, 1), At(-1, 0, 2)];

    /// <summary>The winch's air, horizontal shaft (out of line with the columns and the Trade 4
    /// lifts): drum beside the rear column, crank past the pawl. Fixtures skip the bank restore;
    /// without them the raise's own cut would leave the base belt a hole in the floor.</summary>
    public BlockPos Drum => At(0, -8, 2);
    /// <summary>
    /// Crank and pawl sit one column either side of the drum on its lane and height, so all three
    /// lie on the drum's shaft along Axis.
    /// </summary>
    public BlockPos Crank => At(-1, -8, 2);
    public BlockPos DrumPawl => At(1, -8, 2);

    /// <summary>The corner pulley: where the chain turns back onto the shaft above the tie —
    /// against the yard wall, on the lane's line, so the chain's bottom run is always in the
    /// bridge's air and the top run clear of the winch. (The top of the outer span — the floor
    /// stays solid under it, and seeing it out of the corridor confirms nothing underneath was
    /// lost; the bridge's own column restores every build it batters.)</summary>
    public BlockPos CornerPulley => At(0, 0, 2);

    /// <summary>The standing cart's minecart: 1 m wheels on this side, pavers along its
    /// wheelbase, one feed hopper forward for coke on the tie's support.</summary>
    public IReadOnlyList<BlockPos> CartWheels =>
        [At(20, 0, -1), At(20, 1, -1), At(22, 0, -1), At(22, 1, -1)];
    /// <summary>
    /// Columns 20 to 22, lanes 0 to 1, one layer above the wheels. CartTie shares the corner block
    /// At(20, 0, 0).
    /// </summary>
    public IReadOnlyList<BlockPos> CartPlatform =>
        [.. Enumerable.Range(20,3).SelectMany(column => Enumerable.Range(0,2)
            .Select(lane => At(column, lane, 0)))];
    public BlockPos CartHopper => At(21, 1, 1);
    /// <summary>
    /// TieBox is built from this block.
    /// </summary>
    public BlockPos CartTie   => At(20, 0, 0);

    /// <summary>The light bogie loaded onto the rope once the cart is out — wheels straight, tie
    /// blocks in the gaps where the cart's was held. The cart's own footprint, one block short of
    /// the tie's far rail, and within the headroom cleared above it: nothing stands in the way to
    /// be lifted with it. Furthest east columns so the moved cart's rig and pavers land on it too
    /// (their candidates never coalesce across a column still standing).</summary>
    public IReadOnlyList<BlockPos> Sledge =>
        [.. Enumerable.Range(20,2).SelectMany(column => Enumerable.Range(3,2)
            .Select(lane => At(column, lane, -1)))];

    /// <summary>The worked car's wheelset, lane-out (its own rails, clear blocks between): rear at
    /// the car's feet, front out where the hitch pin is; the bed below tucks under the car's floor.
    /// Inside the bay that O is cleared to — the sledge wheels and rails the empty truck washes sit
    /// there in the car's track.</summary>
    public IReadOnlyList<BlockPos> LightCartWheels =>
        [At(-1,-16,0), At(-1,-15,0), At(1,-16,0), At(1,-15,0)];
    /// <summary>
    /// Six blocks over the light cart's wheels, one layer up.
    /// </summary>
    public IReadOnlyList<BlockPos> LightCart =>
        [.. Enumerable.Range(-1,3).SelectMany(column => Enumerable.Range(-16,2)
            .Select(lane => At(column, lane, 1)))];
    /// <summary>
    /// One lane past the light cart's lanes, at wheel height.
    /// </summary>
    public BlockPos LightCartPawl => At(1,-14,0);

    /// <summary>Where the crew stands against each crank, clear of the shaft along it:
    /// over the charge box's own block for the carter, level with the bed rail for the car.</summary>
    public BlockPos CrankStand => At(-2, -8, 0);
    /// <summary>
    /// Two columns short of the cart's rear wheels, at their level.
    /// </summary>
    public BlockPos CartStand  => At(18,  0, -1);
    public BlockPos LightStand => At(-3, -15, 0);

    /// <summary>The stairway meets the yard over the tie (one hoist per yard; the second yard
    /// only hauls). The walker's column is open to the slope's headroom, and the flat slope's
    /// end stands on the tie, up to the east wall it climbs past.</summary>
    public (Vector3 Min, Vector3 Max) TieBox
    {
        get
        {
            // Block coordinates are halved into model units. A tie at (20, 4, -6) gives min (10,
            // 2, -3) and max (10.5, 2.5, -2.5).
            const float held = 0.5f; // the modelled tie pieces are quarters; the real block's half
            var min = new Vector3(CartTie.X, CartTie.Y, CartTie.Z) * held;
            return (min, min + new Vector3(held));
        }
    }

    /// <summary>The wheels the rope wraps, with their radii and axes: the drum on the rising
    /// axis, the corner pulley turning on the vertical.</summary>
    public IReadOnlyList<(BlockPos, double, int)> RopeWheels =>
        [(Drum, 0.2, Axis), (CornerPulley, 0.25, 1)];

    /// <summary>Rope paid out from the drum to the tie: the solved path in its plane, plus the
    /// straight run from its departure to the tie's eye. Zero when no path can be solved.</summary>
    public double RopeOutM
    {
        get
        {
            var tie = TurnedBox.Of(TieBox);
            // This first solve, aimed at the box centre, only supplies a departure for choosing
            // the tie point.
            var first = RopePath.Build(RopeWheels, tie.Centre);
            if (first is null) return 0;
            // The second solve aims at the point TieOn picks on the tie box for the first
            // departure, not at the box centre. Either solve failing gives zero.
            var path = RopePath.Build(RopeWheels, RopePath.TieOn(tie, first.Departure));
            if (path is null) return 0;
            var eye = RopePath.TieOn(tie, path.DepartureToward(RopePath.TieOn(tie, first.Departure)));
            // The in-plane length plus the straight run from the departure to the eye is the rope
            // paid out.
            return path.InPlaneM + Vector3.Distance(path.DepartureToward(eye), eye);
        }
    }

    /// <summary>Surface height of slope column <paramref name="column"/>: from the shelf
    /// floor at the north end up to the flat slope in the yard, one tread per three
    /// columns. The chain lands on these surfaces, so they climb by at most one block.</summary>
    public static int SlopeFloor(int column) => -1 + Math.Min(SlopeTop, Math.Max(0, (column - 2) / 3));

    /// <summary>Drum rope's regular bights: the rope paid out plus the eye embeds, in whole
    /// lengths of <paramref name="lengthM"/>. Zero for a length that is not positive.</summary>
    public int RopeLengths(double lengthM) => lengthM > 0
        ? (int)Math.Ceiling((RopeOutM + E) / lengthM - 1e-9) : 0;
    /// <summary>
    /// E is added once before dividing. With RopeOutM 10 and lengths of 4: 12.5 / 4 = 3.125, so 4
    /// lengths. The 1e-9 keeps an exact multiple from rounding up, so 12.5 / 2.5 gives 5, not 6. A
    /// zero RopeOutM from an unsolved path still counts E alone.
    /// </summary>
    const double E = 2.5; //  the tie's two eye embeds, slack enough for the flex

    /// <summary>One yard from its nearest corner.</summary>
    public static CartYardPlan Ahead(BlockPos feet, float yaw)
    {
        // The yard keeps feet and takes both directions from the stair, so the two share an
        // orientation.
        var stair = MechanismParts.Stair(feet, yaw, 2);
        return new CartYardPlan(feet, stair.Along, stair.Across);
    }

    /// <summary>The slope's solid blocks, from below the floor up to each column's tread.</summary>
    IEnumerable<BlockPos> SlopeRock =>
        Slope.SelectMany(c => Enumerable.Range(-1, SlopeFloor(c.Item1) + 2), (c, up) => At(c.Item1, c.Item2, up));

    /// <summary>The headroom above each tread of the slope.</summary>
    IEnumerable<BlockPos> SlopeAir =>
        Slope.SelectMany(c => Enumerable.Range(SlopeFloor(c.Item1) + 1, SlopeRoom), (c, up) => At(c.Item1, c.Item2, up));
}

/// <summary>One axle, and the parts turning with it (drum, pulleys). Real shafting bears
/// for a few percent; the hub felt drag the rope taxes twice over, so the line carries a
/// constant (a real lift's line losses are measured, RopeTension). Inside the unit the
/// axis's true rate yields exactly once (InfluenceNetwork.Network guards the unit).</summary>
public sealed record AxleLine(int Axis, IReadOnlyList<MechanismPart> Parts)
{
    /// Average of the parts' bearing load: a well greased line forgives, a dry one taxes the hub.
    public double Loss => Parts.Count == 0 ? 0.10
        : Parts.Average(p => p.Greased ? 0.07 : 0.10);
}

/// <summary>A line and the signed angular rate that shaft reports per second — what a
/// driver of the axle should read: the horizontal shaft at the bank counts a small
/// fraction of the tracks' true travel (CoreMechanicsTest derives its own).</summary>
public readonly record struct LineTurn(AxleLine Line, double RadiansPerSecond);

/// <summary>A hoist that lifts <b>and</b> reports the prime mover's load: one axle, and
/// the weight of everything hanging on its rope. HoistLine exchanges one direction
/// (height from force, zero in motion); Hoist is the general two-way device — lift a
/// load to a height, or lower it and read the force the descent saves (NB-15) — and
/// turns both the same way. The stairway and the cart lift are its two instantiations:
/// same machine, sibling axes.</summary>
public sealed record Hoist(Rope Rope, MechanismPart Drum, AxleLine Line,
                           IReadOnlyList<MechanismPart> Pulleys)
{
    public RopePath Path => Rope.Path;
}
