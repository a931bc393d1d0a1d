using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints;

/// <summary>Where the start-up site is laid down, and the pieces it is
/// built from.
///
/// Its angles are bound before anything is laid: [Along]/[Across] are two
/// cardinal step vectors, and every cell is [At] a column and lane applied
/// to them. The centerline runs the long way (see <see cref="Ahead"/>);
/// the houses stand across it.
///
/// <para>
/// It builds nothing: planners read the cells and pieces out of it and
/// work to them the way they work to any other blueprint.
/// </para>
/// </summary>
public sealed record ConstructionYardPlan(
    BlockPos Feet,
    (int X, int Z) Along,
    (int X, int Z) Across)
{
    public const string Board = "board_wood";
    public const string Beam = "beam_wood";
    public const string Rod = "rod_wood";
    public const string Hurdle = "wattle";
    public const double OilKg = 0.2;

    /// <summary>
    /// Room is both the height cleared above the site and the column where the ledge and deck
    /// begin, so changing it moves both.
    /// </summary>
    private const int Room = 20;
    private const int HouseWallTop = 6;

    /// <summary>The columns the site spans along its centerline.</summary>
    private static readonly (int From, int To) Columns = (-2, 29);

    /// <summary>The lanes the site spans across its centerline.</summary>
    private static readonly (int From, int To) Lanes = (-13, 12);

    /// <summary>
    /// Column scales Along, lane scales Across, and up is added to Y unchanged. For example, with
    /// Along (1, 0) and Across (0, 1), At(3, -2, 1) is Feet offset by (3, 1, -2).
    /// </summary>
    public BlockPos At(int column, int lane, int up)
        => Feet.Offset(column * Along.X + lane * Across.X,
                       up,
                       column * Along.Z + lane * Across.Z);

    /// <summary>The face of a cell that lies toward one of the vectors.</summary>
    public int Face(int column, int lane, int up)
        => PieceSlots.FaceOfDirection(
            column * Along.X + lane * Across.X,
            up,
            column * Along.Z + lane * Across.Z);

    /// <summary>
    /// These faces follow the yard's facing, not the world axes: each is the face toward a one-cell
    /// step along or across.
    /// </summary>
    public int ColumnLow => Face(-1, 0, 0);

    public int ColumnHigh => Face(1, 0, 0);

    public int LaneLow => Face(0, -1, 0);

    public int LaneHigh => Face(0, 1, 0);

    /// <summary>The world axis the carts run on: 0 for X, 2 for Z.</summary>
    public int CartAxis => Across.X != 0 ? 0 : 2;

    /// <summary>The rock: the foundation layer one under the whole site.</summary>
    public IEnumerable<BlockPos> Rock
        => from column in Range(Columns)
           from lane in Range(Lanes)
           select At(column, lane, -1);

    /// <summary>The cells a dweller clears before laying anything: every
    /// cell of the site up to <c>Room</c> high, bar the <see cref="Laid"/> ones.</summary>
    public IEnumerable<BlockPos> Open
    {
        get
        {
            // The set is built once each time Open is read, before the query runs, so each of the
            // 32×26×20 = 16,640 cells costs one hash lookup. Laid reaches only up 1, so every cell
            // from up 2 to Room - 1 is open.
            HashSet<BlockPos> laid = Laid.ToHashSet();
            return from column in Range(Columns)
                   from lane in Range(Lanes)
                   from up in Enumerable.Range(0, Room)
                   select At(column, lane, up) into at
                   where !laid.Contains(at)
                   select at;
        }
    }

    /// <summary>The cells kept filled: both houses' rings, the ledge and
    /// the landing.</summary>
    public IEnumerable<BlockPos> Laid => HouseARing.Concat(HouseBRing).Concat(Ledge).Concat(Landing);

    /// <summary>House A's ring at ground level.</summary>
    public IEnumerable<BlockPos> HouseARing
        => Ring(3, 8, 1, 6);

    /// <summary>House B's ring at ground level, on the other side of the
    /// centerline.</summary>
    public IEnumerable<BlockPos> HouseBRing
        => Ring(3, 8, -8, -3);

    /// <summary>The ledge cells: two lanes, two high, at column <c>Room</c>.</summary>
    public IEnumerable<BlockPos> Ledge
        => from lane in new[] { -8, -7 }
           from up in new[] { 0, 1 }
           select At(Room, lane, up);

    /// <summary>The landing: four columns in the ramp's two lanes, two high.</summary>
    public IEnumerable<BlockPos> Landing
        => from column in Enumerable.Range(14, 4)
           from lane in new[] { -12, -11 }
           from up in new[] { 0, 1 }
           select At(column, lane, up);

    /// <summary>The light cart's four wheels, at ground level in the
    /// ramp's lanes.</summary>
    public IReadOnlyList<BlockPos> LightCartWheels
        => [At(8, -12, 0), At(8, -11, 0), At(10, -12, 0), At(10, -11, 0)];

    /// <summary>The cart body over its wheels.</summary>
    public IReadOnlyList<BlockPos> LightCart
        => [.. from column in Enumerable.Range(8, 3)
               from lane in new[] { -12, -11 }
               select At(column, lane, 1)];

    /// <summary>The four wheels under the rear deck.</summary>
    public IReadOnlyList<BlockPos> DeckWheels
        => [At(Room, 2, 0), At(Room, 3, 0), At(23, 2, 0), At(23, 3, 0)];

    /// <summary>House A's door: its hinge cell and the panel slot it hangs in.</summary>
    public (BlockPos At, PieceSlot LaneLow) DoorHome
        => (At(5, 1, 1), PieceSlots.Panel(LaneLow));

    /// <summary>The fence gate: its hinge cell and the panel slot it hangs in.</summary>
    public (BlockPos At, PieceSlot LaneHigh) GateHome => (At(12, 9, 0), PieceSlots.Panel(LaneHigh));

    /// <summary>The ledge's post at ground level.</summary>
    public (BlockPos At, PieceSlot Face) LedgePost
        => (At(24, -8, 0), PieceSlot.Post);

    /// <summary>The ledge floor past the span.</summary>
    public IReadOnlyList<BlockPos> LedgeFloorPastSpan
        => [.. from column in new[] { 24, 25, 26 }
               from lane in new[] { -8, -7 }
               select At(column, lane, 2)];

    /// <summary>Oil lamps: the loft's wall bracket and the far lamp post's
    /// bracket.</summary>
    public IReadOnlyList<(BlockPos At, PieceSlot Face)> OilLamps
        => [(At(5, 5, 4), PieceSlots.Fitting(3)), (At(24, 7, 5), PieceSlots.Fitting(2))];

    /// <summary>The dweller's floor at the door, ahead of it.</summary>
    public BlockPos DoorStand => At(5, 0, 0);

    /// <summary>The dweller's floor in front of House B.</summary>
    public BlockPos HouseBStand => At(5, -9, 0);

    /// <summary>Beside the ramp, in the wheels' lane.</summary>
    public BlockPos RampStand => At(7, -11, 0);

    /// <summary>The dweller's floor beside the ledge.</summary>
    public BlockPos LedgeStand => At(22, -6, 0);

    /// <summary>The dweller's floor beside the rear deck.</summary>
    public BlockPos DeckStand => At(18, 4, 0);

    /// <summary>Inside House A: the dwelling floor beside the door.</summary>
    public BlockPos InsideDoor => At(5, 2, 1);

    /// <summary>The foot of the loft ladder.</summary>
    public BlockPos LadderFoot => At(6, 3, 1);

    /// <summary>The loft's deck.</summary>
    public BlockPos OnLoft => At(6, 5, 5);

    /// <summary>The top of the stair run.</summary>
    public BlockPos OnPlatform => At(0, 6, 4);

    /// <summary>The catalogue entries House B is built from.</summary>
    public static IReadOnlyList<string> HouseBEntries(CatalogData catalog) =>
    [
        CatalogKey.Format(catalog.Family("door"), new Dictionary<string, string> { ["style"] = "ledged", ["lock"] = "yes" }),
        CatalogKey.Format(catalog.Family("floor"), new Dictionary<string, string> { ["beams"] = "every" }),
        CatalogKey.Format(catalog.Family("floor"), new Dictionary<string, string> { ["width"] = "6", ["depth"] = "1" }),
        CatalogKey.Format(catalog.Family("floor"), new Dictionary<string, string> { ["width"] = "6", ["depth"] = "1" }),
        CatalogKey.Format(catalog.Family("floor"), new Dictionary<string, string> { ["width"] = "1", ["depth"] = "4" }),
        CatalogKey.Format(catalog.Family("floor"), new Dictionary<string, string> { ["width"] = "1", ["depth"] = "4" }),
        CatalogKey.Format(catalog.Family("wall"), new Dictionary<string, string> { ["length"] = "6" }),
        CatalogKey.Format(catalog.Family("wall"), new Dictionary<string, string> { ["length"] = "6" }),
        CatalogKey.Format(catalog.Family("wall"), new Dictionary<string, string> { ["length"] = "6" }),
        CatalogKey.Format(catalog.Family("wall"), new Dictionary<string, string> { ["length"] = "6" }),
        CatalogKey.Format(catalog.Family("window"), new Dictionary<string, string>()),
        CatalogKey.Format(catalog.Family("roof"), new Dictionary<string, string>()),
        CatalogKey.Format(catalog.Family("stairs"), new Dictionary<string, string>()),
        CatalogKey.Format(catalog.Family("ladder"), new Dictionary<string, string> { ["height"] = "4" }),
    ];

    /// <summary>Every piece the site is built from: House A, then the
    /// stairs, the fence, the lamp posts, the ramp, the ledge floor and
    /// the rear deck.</summary>
    public IReadOnlyList<(BlockPos At, Piece Piece)> Pieces
    {
        get
        {
            // A fresh Laying is filled on every read, so each access rebuilds the whole site. Call
            // order matters only where a later call overwrites or hangs an earlier piece.
            Laying l = new();
            HouseA(l);
            Stairs(l);
            Fence(l);
            LampPosts(l);
            Ramp(l);
            LedgeFloor(l);
            Deck(l);
            return l.All;
        }
    }

    /// <summary>Just the first house.</summary>
    public IReadOnlyList<(BlockPos At, Piece Piece)> HouseAPieces
    {
        get
        {
            Laying l = new();
            HouseA(l);
            return l.All;
        }
    }

    /// <summary>Just the stair run.</summary>
    public IReadOnlyList<(BlockPos At, Piece Piece)> StairsPieces
    {
        get
        {
            Laying l = new();
            Stairs(l);
            return l.All;
        }
    }

    /// <summary>Just the rear deck.</summary>
    public IReadOnlyList<(BlockPos At, Piece Piece)> DeckPieces
    {
        get
        {
            Laying l = new();
            Deck(l);
            return l.All;
        }
    }

    /// <summary>The yard ahead of a feet position and a facing: its
    /// axes are those of the stair planned from there
    /// (Mechanisms.MechanismParts.Stair).</summary>
    public static ConstructionYardPlan Ahead(BlockPos feet, float yaw)
    {
        // Only the stair's Along and Across are kept; the rest of the stair plan is dropped.
        StairPlan plan = MechanismParts.Stair(feet, yaw, 2);
        return new(feet, plan.Along, plan.Across);
    }

    /// <summary>
    /// Both ends are inclusive: (-2, 29) gives 32 columns and (-13, 12) gives 26 lanes. A To lower
    /// than From - 1 makes the count negative, and Enumerable.Range throws.
    /// </summary>
    private static IEnumerable<int> Range((int From, int To) span) => Enumerable.Range(span.From, span.To - span.From + 1);

    /// <summary>
    /// Only the border of the inclusive rectangle is kept. For example, Ring(3, 8, 1, 6) is 6×6
    /// cells less the 4×4 inside, which leaves 20 cells.
    /// </summary>
    private IEnumerable<BlockPos> Ring(int columnFrom, int columnTo, int laneFrom, int laneTo) =>
        from column in Enumerable.Range(columnFrom, columnTo - columnFrom + 1)
        from lane in Enumerable.Range(laneFrom, laneTo - laneFrom + 1)
        where column == columnFrom || column == columnTo
           || lane == laneFrom || lane == laneTo
        select At(column, lane, 0);

    /// <summary>
    /// Throws InvalidOperationException when EdgeOf gives null for the pair, so every pair passed
    /// here must be one EdgeOf returns an edge for.
    /// </summary>
    private PieceSlot Edge(int faceA, int faceB) => PieceSlots.EdgeOf(faceA, faceB)!.Value;

    // ---- the catalogue made concrete ----

    /// <summary>House A: corner posts, a floor, walls with a doorway and a
    /// window, a hinged door, shutters, a louvred front opening, a gabled
    /// roof, a loft with its ladder, and lamps.</summary>
    private void HouseA(Laying l)
    {
        // corner posts
        for (int lane = 4; lane <= 7; lane++)
        {
            l.Run(At(lane, 2, 0), LaneHigh, 4, Edge(3, ColumnLow));
        }

        // floor
        for (int column = 3; column <= 8; column++)
        {
            for (int lane = 1; lane <= 6; lane++)
            {
                l.Panel(At(column, lane, 1), 2, Board);
            }
        }

        // walls: the doorway bays ledged, the window bays glass
        for (int up = 1; up <= 6; up++)
        {
            for (int column = 3; column <= 8; column++)
            {
                // The doorway is columns 5–6 at up 1–4, the eight panels the door's Hang covers.
                l.Panel(At(column, 1, up), LaneLow, Board, IsDoorway(column, up) ? PieceStyle.Ledged : PieceStyle.Plain);
                l.Panel(At(column, 6, up), LaneHigh, Board);
            }

            for (int lane = 1; lane <= 6; lane++)
            {
                l.Panel(At(3, lane, up), ColumnLow, Board);
                // The glass is lanes 3–4 at up 3–4 on the column-8 wall. The frame and shutters
                // below use the same four cells.
                l.Panel(At(8, lane, up), ColumnHigh, IsPickableWindow(lane, up) ? "glass_pane" : Board);
            }
        }

        // door frame and the door, with a latch and a lock
        l.Run(At(5, 1, 1), 3, 4, Edge(LaneLow, ColumnLow));
        l.Run(At(6, 1, 1), 3, 4, Edge(LaneLow, ColumnHigh));
        l.Run(At(5, 1, 5), ColumnHigh, 2, Edge(LaneLow, 2));
        // These are the eight ledged wall panels at columns 5–6, up 1–4, that the wall loop laid.
        // Wide 2 by high 4 covers exactly them. DoorHome repeats this cell and slot.
        l.Hang(At(5, 1, 1), LaneLow, Edge(LaneLow, ColumnLow), 2, 4, false, PieceFit.Latch | PieceFit.Lock);
        l.Panel(At(5, 0, 0), 2, Board);
        l.Panel(At(6, 0, 0), 2, Board);

        // frame around the window
        l.Run(At(8, 3, 3), LaneHigh, 2, Edge(ColumnHigh, 2));
        l.Run(At(8, 3, 4), LaneHigh, 2, Edge(ColumnHigh, 3));
        l.Run(At(8, 3, 3), 3, 2, Edge(ColumnHigh, LaneLow));
        l.Run(At(8, 4, 3), 3, 2, Edge(ColumnHigh, LaneHigh));

        // louvred shutters outside the window, hung without fittings
        foreach ((int lane, int up) in new[] { (3, 3), (3, 4), (4, 3), (4, 4) })
        {
            l.Panel(At(9, lane, up), ColumnLow, Board, PieceStyle.Louvred);
        }

        // The two leaves are the four louvred panels laid just above. Each is one wide and two
        // high, and they hinge on opposite lane edges.
        l.Hang(At(9, 3, 3), ColumnLow, Edge(ColumnLow, LaneLow), 1, 2, false, PieceFit.None);
        l.Hang(At(9, 4, 3), ColumnLow, Edge(ColumnLow, LaneHigh), 1, 2, false, PieceFit.None);

        // the roof: slopes climbing three up from each long side
        for (int lane = 3; lane <= 8; lane++)
        {
            for (int half = 0; half < 3; half++)
            {
                // For half 0 to 2, the LaneHigh slopes sit at lanes 1, 2, 3 and the LaneLow slopes
                // at lanes 6, 5, 4, each at up 7, 8, 9. The two sides meet between lanes 3 and 4
                // at up 9.
                l.Slope(At(lane, 1 + half, 7 + half), LaneHigh);
                l.Slope(At(lane, 6 - half, 7 + half), LaneLow);
            }
        }

        (int opening, int face)[] gables = [(3, ColumnLow), (8, ColumnHigh)];

        foreach ((int opening, int face) in gables)
        {
            for (int up = 2; up <= 5; up++)
            {
                // This fills the gable triangle under the slopes: lanes 2–5 at up 7, then lanes
                // 3–4 at up 8.
                l.Panel(At(opening, up, 7), face, Board);
            }

            l.Panel(At(opening, 3, 8), face, Board);
            l.Panel(At(opening, 4, 8), face, Board);
        }

        // the loft deck
        for (int lane = 4; lane <= 7; lane++)
        {
            l.Panel(At(lane, 5, 5), 2, Board);
            l.Panel(At(lane, 6, 5), 2, Board);
        }

        // the ladder's stiles and rungs up to the loft
        l.Run(At(6, 4, 1), 3, 4, Edge(LaneHigh, ColumnLow));
        l.Run(At(6, 4, 1), 3, 4, Edge(LaneHigh, ColumnHigh));

        // Rungs at up 1–4 reach just under the loft deck at up 5.
        for (int up = 1; up <= 4; up++)
        {
            l.Member(At(6, 4, up), Edge(LaneHigh, 3), Rod);
        }

        // lighting: two torches outside the door, an oil lamp in the loft
        l.Bracket(At(4, 0, 3), LaneHigh, LampLight.Torch);
        l.Bracket(At(7, 0, 3), LaneHigh, LampLight.Torch);
        // Same cell and face as the first OilLamps entry; moving one means moving the other.
        l.Bracket(At(5, 5, 4), 3, LampLight.OilLamp);

        static bool IsDoorway(int column, int up) => column is 5 or 6 && up <= 4;

        static bool IsPickableWindow(int lane, int up) => lane is 3 or 4 && up is 3 or 4;
    }

    /// <summary>The stair run: two columns, each a four-step climb built of
    /// treads and risers up to a landing, with posts at its corners.</summary>
    private void Stairs(Laying l)
    {
        for (int column = 0; column <= 1; column++)
        {
            for (int lane = 0; lane <= 3; lane++)
            {
                // Tread k sits on lane 1 + k at up k, so the steps are at heights 0–3 on lanes
                // 1–4. The landing follows at up 4 on lanes 5–6.
                l.Panel(At(column, 1 + lane, lane), 2, Board);
            }

            for (int lane = 1; lane <= 4; lane++)
            {
                // The riser for step k sits on lane 1 + k at up k - 1, on its LaneLow face: lane 2
                // at up 0 through lane 5 at up 3.
                l.Panel(At(column, 1 + lane, lane - 1), LaneLow, Board);
            }

            l.Panel(At(column, 5, 4), 2, Board);
            l.Panel(At(column, 6, 4), 2, Board);
        }

        // corner posts under the landing
        (int column, int lane, int faceA, int faceB)[] climbs =
        [
            (0, 5, ColumnLow, LaneLow),
            (1, 5, ColumnHigh, LaneLow),
            (0, 6, ColumnLow, LaneHigh),
            (1, 6, ColumnHigh, LaneHigh),
        ];

        foreach ((int column, int lane, int faceA, int faceB) in climbs)
        {
            l.Run(At(column, lane, 0), 3, 4, Edge(faceA, faceB));
        }
    }

    private void Fence(Laying l)
    {
        // the front fence: posts on the ring edge, rails below and above
        for (int lane = -2; lane <= 24; lane += 2)
        {
            // Posts stand on every second column from -2 to 24, each two high and so one beam.
            // Column 25 closes the run on its high side.
            l.Run(At(lane, 9, 0), 3, 2, Edge(LaneHigh, ColumnLow));
        }

        l.Run(At(25, 9, 0), 3, 2, Edge(LaneHigh, ColumnHigh));

        for (int lane = -2; lane <= 24; lane += 2)
        {
            // Each rail run covers its column and the next, so skipping 12 leaves columns 12 and
            // 13 free for the gate.
            if (lane == 12)
            {
                continue; // the gate span
            }

            l.Run(At(lane, 9, 1), ColumnHigh, 2, Edge(LaneHigh, 3));
            l.Run(At(lane, 9, 0), ColumnHigh, 2, Edge(LaneHigh, 3));
        }

        // the gate: ledged panels hung with a latch
        for (int up = 0; up <= 1; up++)
        {
            for (int lane = 12; lane <= 13; lane++)
            {
                l.Panel(At(lane, 9, up), LaneHigh, Board, PieceStyle.Ledged);
            }
        }

        // This follows the four gate panels above. GateHome repeats this cell and slot.
        l.Hang(At(12, 9, 0), LaneHigh, Edge(LaneHigh, ColumnLow), 2, 2, false, PieceFit.Latch);

        // pickets, then wattle hurdles
        for (int lane = 18; lane <= 25; lane++)
        {
            for (int up = 0; up <= 1; up++)
            {
                // Columns 18–21 get picket boards and 22–25 get wattle. These sit in panel slots,
                // so the rails there stay.
                l.Panel(At(lane, 9, up), LaneHigh, lane <= 21 ? Board : Hurdle,
                    lane <= 21 ? PieceStyle.Picket : PieceStyle.Plain);
            }
        }
    }

    private void LampPosts(Laying l)
    {
        // lamp posts at both ends and the middle of the long axis: a
        // column of five, its lamp on the top cell
        foreach ((int column, LampLight light) in new[] { (0, LampLight.Torch),
                     (12, LampLight.Lantern), (24, LampLight.OilLamp) })
        {
            // Count 5 lays beams at up 0–1 and 2–3 and a rod at up 4, with the lamp at up 5.
            // Column 24's bracket is the second OilLamps entry.
            l.Run(At(column, 7, 0), 3, 5, PieceSlot.Post);
            l.Bracket(At(column, 7, 5), 2, light);
        }
    }

    /// <summary>The ramp: two slopes in each of the wheels' lanes, the
    /// upper one carried on a post.</summary>
    private void Ramp(Laying l)
    {
        foreach (int lane in new[] { -12, -11 })
        {
            // The two slopes at up 0 and up 1 rise toward the landing, which is kept filled two
            // high from column 14. The rod below holds up the upper slope.
            l.Slope(At(12, lane, 0), ColumnHigh);
            l.Slope(At(13, lane, 1), ColumnHigh);

            l.Member(At(13, lane, 0), PieceSlot.Post, Rod);
        }
    }

    /// <summary>The ledge floor, two lanes wide at height 2, and its posts.</summary>
    private void LedgeFloor(Laying l)
    {
        for (int column = 21; column <= 26; column++)
        {
            // The floor runs over columns 21–26 at up 2, just past the two-high Ledge cells at
            // column Room.
            l.Panel(At(column, -8, 2), 2, Board);
            l.Panel(At(column, -7, 2), 2, Board);
        }

        // A beam crosses both lanes under the floor at up 1, above the post below. LedgePost
        // repeats the post's cell.
        l.Run(At(24, -8, 1), LaneHigh, 2, Edge(3, ColumnLow));

        l.Run(At(24, -8, 0), 3, 2, PieceSlot.Post);
    }

    private void Deck(Laying l)
    {
        // the rear deck, two cells deep
        for (int column = Room; column <= 23; column++)
        {
            // The deck covers columns Room–23. DeckWheels sit under its four corners.
            l.Panel(At(column, 2, 1), 2, Board);
            l.Panel(At(column, 3, 1), 2, Board);
        }

        // the beams under it
        l.Run(At(Room, 2, 1), ColumnHigh, 4, Edge(2, LaneLow));
        l.Run(At(Room, 3, 1), ColumnHigh, 4, Edge(2, LaneHigh));
    }

    /// <summary>
    /// Every piece is keyed by its cell and slot, so a second call for the same cell and slot
    /// replaces the first; the last call wins. Keys that differ only in slot, such as a fence rail
    /// and a picket in the same cell, are both kept.
    /// </summary>
    private sealed class Laying
    {
        private readonly Dictionary<(BlockPos At, PieceSlot Face), Piece> _pieces = new();

        /// <summary>
        /// The output ignores call order. Pieces come out by Y first, then Z, X and slot, so the
        /// list always runs from the lowest layer upward, whatever order the sections were laid in.
        /// </summary>
        public IReadOnlyList<(BlockPos At, Piece Piece)> All => [.. _pieces
            .OrderBy(p => p.Key.At.Y).ThenBy(p => p.Key.At.Z).ThenBy(p => p.Key.At.X)
            .ThenBy(p => p.Key.Face)
            .Select(p => (p.Key.At, p.Value))];

        /// <summary>A panel on one face of a cell.</summary>
        public void Panel(BlockPos at, int face, string part = Board, PieceStyle style = PieceStyle.Plain) =>
            _pieces[(at, PieceSlots.Panel(face))] = new Piece(PieceSlots.Panel(face), part, style);

        /// <summary>A board slope, faced toward its rise.</summary>
        public void Slope(BlockPos at, int toward) =>
            _pieces[(at, PieceSlots.SlopeToward(toward))] =
                new Piece(PieceSlots.SlopeToward(toward), Board);

        /// <summary>A single member in a given slot.</summary>
        public void Member(BlockPos at, PieceSlot slot, string part)
            => _pieces[(at, slot)] = new Piece(slot, part);

        /// <summary>A lamp fitting on one face of a cell, carrying its light.</summary>
        public void Bracket(BlockPos at, int face, LampLight light) =>
            _pieces[(at, PieceSlots.Fitting(face))] = new Piece(PieceSlots.Fitting(face), "lamp_fitting", PieceStyle.Plain, 0, 1, PieceFit.None, 0,
                PieceLight.Of(light, lit: true));

        /// <summary>A run of members stepping toward a face: beams two cells
        /// long, a rod for an odd last cell.</summary>
        public void Run(BlockPos from, int toward, int count, PieceSlot slot)
        {
            // Members are cut in pairs from the start. For example, count 5 gives starts 0, 2 and
            // 4 with widths 2, 2 and 1: two beams and one rod. Count 4 gives two beams and no rod.
            for (int start = 0; start < count; start += 2)
            {
                int width = Math.Min(2, count - start);

                for (int lane = 0; lane < width; lane++)
                {
                    // Toward a high face the rung counts up with the step (0 then 1); toward a low
                    // face it counts down (1 then 0). A rod's rung is always 0.
                    int rung = PieceSlots.IsHigh(toward) ? lane : width - 1 - lane;
                    BlockPos cell = Leaves.Step(from, toward, start + lane);

                    _pieces[(cell, slot)] = new Piece(slot, width == 2 ? Beam : Rod,
                        PieceStyle.Plain, (byte)rung, (byte)width);
                }
            }
        }

        /// <summary>Hangs already laid panels on a hinge edge: each panel of
        /// the catalogue's hinged layout gets its fittings and swing.</summary>
        public void Hang(BlockPos home, int face, PieceSlot edge, int wide, int high,
            bool swingsOut, PieceFit fittings)
        {
            foreach ((BlockPos other, PieceSlot slot, PieceFit fit, byte swing) in
                         CatalogLayouts.Hinged(home, face, CatalogLayouts.EdgeOn(face, edge), wide, high, swingsOut, fittings))
            {
                // The dictionary indexer throws KeyNotFoundException when the hinged layout names
                // a cell and slot not laid yet, so each Hang has to come after the panels it
                // hangs. The with expression keeps part and style and sets only Fit and Swing.
                _pieces[(other, slot)] = _pieces[(other, slot)] with { Fit = fit, Swing = swing };
            }
        }
    }
}
