/*
 * Lays out a fixed walled market ward in a voxel grid of block ids, then keeps only trimmed
 * per-column arrays for lookups. The constructor hands the block registry to a private Plan, which
 * resolves each block id by key. Build then lays down walls, arcades, corner towers, the gate
 * tower, the court and the plaza in that order; later steps overwrite or carve air into earlier
 * ones, while FillEmpty fills only cells that are still air. Stall plans collected along the way
 * are exposed through Stalls, and each grid column is cut off at its highest solid cell for
 * ColumnAt and BlockAt.
 */
namespace Brarato.Core.World.Generation;

/// <summary>
/// The market hall: a walled trading ward. A covered ARCADE of stalls runs along both sidewalls, the
/// back wall and the front on either side of the GATE TOWER (passage, bell stage, spire, banners and
/// beacon); a tower stands at each corner of the wall. A COURT of awned stalls and lamp posts fills the
/// middle, and a small PLAZA with two more stalls and a row of lamps lies south of the gate. Everything
/// is rebuilt the same from data, read for collision and mesh.
/// </summary>
public sealed class MarketHall
{
    /// <summary>
    /// Grid extent in cells along x, z and y; the plan grid, the column table and every bounds
    /// check use these.
    /// </summary>
    public const int Wide = 136;
    public const int Deep = 112;
    public const int Height = 98;
    /// <summary>
    /// Shared height value: the top stone course of the wall, the height of the gate passage arch,
    /// and the last face column of the bell stage.
    /// </summary>
    public const int Ring = 12;

    /// <summary>
    /// Outer wall footprint; the wall is two cells thick, so the inner bounds below sit two cells
    /// in from each side.
    /// </summary>
    private const int WallX0 = 17;
    private const int WallX1 = 118;
    private const int WallZ0 = 6;
    private const int WallZ1 = 83;
    private const int InX0 = WallX0 + 2;
    private const int InX1 = WallX1 - 2;
    private const int InZ0 = WallZ0 + 2;
    private const int InZ1 = WallZ1 - 2;
    private const int WallTop = 13;
    /// <summary>
    /// Arcade depth measured inward from the wall; it is also the base height of the arcade end
    /// gables and the offset of the pier lanterns.
    /// </summary>
    private const int ArcadeDepth = 10;
    /// <summary>
    /// Arcade arch height; rows 8 and 9 in from the wall are filled with solid stone up to this
    /// height to form the arcade face.
    /// </summary>
    private const int ArchTop = 9;
    /// <summary>
    /// Gate tower footprint, 16 by 16 cells, crossing the front wall at z 82..83 and reaching out
    /// toward the plaza.
    /// </summary>
    private const int TowerX0 = 60;
    private const int TowerX1 = 75;
    private const int TowerZ0 = 76;
    private const int TowerZ1 = 91;
    private const int ShaftTop = 63;

    /// <summary>Pier lines between bays, running up the back wall, down the sides, and across the front.</summary>
    private static readonly int[] BackPiers = [27, 31, 39, 47, 55, ShaftTop, 71, 79, 87, 95, 103, 107];
    private static readonly int[] SidePiers = [16, 24, 32, 40, 48, 56, 64, 72];
    /// <summary>
    /// Each pair gives the first and last cell of a pier; the wide pairs (55, 59) and (76, 80)
    /// stand beside the gate tower.
    /// </summary>
    private static readonly (int A, int B)[] FrontPiers = [(27, 28), (31, 32), (39, 40), (47, 48), (55, 59), (TowerZ0, 80), (87, 88), (95, 96), (103, 104), (107, 108)];

    /// <summary>
    /// Lantern height on a lamp post, whose beam column fills y 0 to 4 below it.
    /// </summary>
    private const int LampLantern = 5;

    /// <summary>The box at the plaza: its corner, the stand beside it, and its sides.</summary>
    public static (int X, int Z) BoxCorner => (67, 103);
    public static (int X, int Z) BoxStand => (67, 107);
    public static IReadOnlyList<(int X, int Z)> BoxSides { get; } = [(65, 104), (70, 104)];
    /// <summary>A standing place in the court.</summary>
    public static (int X, int Z) CourtStand => (44, 28);
    /// <summary>The lamp posts along the plaza's far edge.</summary>
    public static IReadOnlyList<(int X, int Y, int Z)> PlazaLamps { get; } = [.. new[] { 8, 24, 40, 56, 79, 95, 111, 127 }.Select(x => (x, LampLantern, 110))];
    /// <summary>Where the gate tower's beacon light sits, and the tip of its spire.</summary>
    public static (float X, float Y, float Z) Light => (68f, 68f, 84f);
    /// <summary>
    /// Row 96 holds the two-by-two beacon cells placed on top of the spire at the end of GateTower.
    /// </summary>
    public static (float X, float Y, float Z) Tip => (68f, 96.5f, 84f);

    /// <summary>
    /// Indexed x + z * Wide; an entry stays null when its column holds only air.
    /// </summary>
    private readonly ushort[][] _columns = new ushort[Wide * Deep][];
    private readonly List<MarketStallPlan> _stalls = [];

    /// <summary>
    /// The Plan grid (136 × 112 × 98 = 1,492,736 cells) is needed only while the constructor runs;
    /// afterwards only the trimmed columns are kept.
    /// </summary>
    public MarketHall(BlockRegistry blocks)
    {
        var plan = new Plan(blocks);
        plan.Build(_stalls);
        for (int z = 0; z < Deep; z++)
        {
            for (int x = 0; x < Wide; x++)
            {
                int top = -1;
                // Scanning downward stops at the first solid cell; top stays -1 for an all-air
                // column.
                for (int y = Height - 1; y >= 0 && top < 0; y--)
                    if (plan.Get(x, y, z) != 0) top = y;
                if (top < 0) continue;
                // The array length is top + 1, so the index equals the height, and BlockAt treats
                // everything above the array as air.
                var column = new ushort[top + 1];
                for (int y = 0; y <= top; y++) column[y] = plan.Get(x, y, z);
                _columns[x + z * Wide] = column;
                // Top starts at 0 and ends as the highest solid cell in the whole ward.
                Top = Math.Max(Top, top);
            }
        }
    }

    public int Top { get; }
    public IReadOnlyList<MarketStallPlan> Stalls => _stalls;

    /// <summary>One column, bedrock at 0; null where the column is empty or outside the ward.</summary>
    public ushort[] ColumnAt(int x, int z) =>
        x is < 0 or >= Wide || z is < 0 or >= Deep ? null : _columns[x + z * Wide];

    /// <summary>The block at (x, y, z); 0 (air) outside the column's solid height, below y 0, or outside
    /// the ward. A convenience over <see cref="ColumnAt"/> for the collision code, which also needs the
    /// nothing-but-air answer for cells the ward does not cover at all.</summary>
    public ushort BlockAt(int x, int y, int z)
    {
        // A negative y skips the column lookup so it can never be used as an array index.
        var column = y >= 0 ? ColumnAt(x, z) : null;
        return column != null && y < column.Length ? column[y] : (ushort)0;
    }

    private sealed class Plan
    {
        /// <summary>
        /// Laid out with x fastest, then z, then y, so each height is one contiguous Wide × Deep
        /// layer.
        /// </summary>
        private readonly ushort[] _grid = new ushort[Wide * Deep * Height];
        private readonly ushort _stone, _dark, _tiles, _spire, _beams, _cream, _blue, _trim, _lantern, _beacon, _stall;
        private readonly ushort[] _cloths;
        /// <summary>
        /// Cursor into _cloths; it advances on every NextCloth call, so the colours depend on the
        /// order of the calls made by Build.
        /// </summary>
        private int _nextCloth;

        public Plan(BlockRegistry blocks)
        {
            _stone = blocks.ByKey("founders_stone").Id;
            _dark = blocks.ByKey("founders_dark_stone").Id;
            _tiles = blocks.ByKey("roof_tiles").Id;
            _spire = blocks.ByKey("green_metal_roof").Id;
            _beams = blocks.ByKey("dark_beams").Id;
            _cream = blocks.ByKey("cloth_cream").Id;
            _blue = blocks.ByKey("banner_blue").Id;
            _trim = blocks.ByKey("banner_trim").Id;
            _lantern = blocks.ByKey("lantern").Id;
            _beacon = blocks.ByKey("beacon").Id;
            _stall = blocks.ByKey("market_stall").Id;
            _cloths = [blocks.ByKey("cloth_red").Id, blocks.ByKey("cloth_saffron").Id, blocks.ByKey("cloth_teal").Id, blocks.ByKey("cloth_plum").Id];
        }

        /// <summary>
        /// Get does no bounds check, which is why FillEmpty tests the range before calling it.
        /// </summary>
        public ushort Get(int x, int y, int z) => _grid[x + Wide * (z + Deep * y)];

        /// <summary>
        /// The order matters: arcade faces overwrite wall cells, CutArch carves through what is
        /// already there, and FillEmpty defers to anything placed earlier.
        /// </summary>
        public void Build(List<MarketStallPlan> stalls)
        {
            Walls();
            Arcades(stalls);
            CornerTowers();
            GateTower();
            Court(stalls);
            Plaza(stalls);
        }

        private void Set(int x, int y, int z, ushort block)
        {
            // Cells outside the grid are silently dropped, so a Fill box may extend past the grid
            // edge.
            if (x < 0 || x >= Wide || y < 0 || y >= Height || z < 0 || z >= Deep) return;
            _grid[x + Wide * (z + Deep * y)] = block;
        }

        private void Fill(int x0, int y0, int z0, int x1, int y1, int z1, ushort block)
        {
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        Set(x, y, z, block);
        }

        /// <summary>
        /// Writes only to air, so blocks placed earlier always keep their cells.
        /// </summary>
        private void FillEmpty(int x0, int y0, int z0, int x1, int y1, int z1, ushort block)
        {
            for (int y = y0; y <= y1; y++)
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                        if (x >= 0 && x < Wide && y >= 0 && y < Height && z >= 0 && z < Deep && Get(x, y, z) == 0) Set(x, y, z, block);
        }

        /// How far away from its two ends an arc of this width and height should be cut at height y; null
        /// once the arc has closed overhead.
        private static int? ArchInset(int y, int width, int height)
        {
            // Rows up to height - 1 - (width / 2 - 1) stay fully open; above that the opening
            // narrows by one cell per row on each side. For the gate passage (width 8, height 12)
            // rows 0..8 get inset 0, and rows 9, 10 and 11 get insets 1, 2 and 3.
            int inset = Math.Max(0, y - (height - 1 - (width / 2 - 1)));
            // Null once y reaches the height or the two sides would meet; with width 8 that would
            // be inset 4.
            return y < height && inset < (width + 1) / 2 ? inset : null;
        }

        /// <summary>
        /// The along range runs from one end of the arch to the other; across turns each along
        /// value into the box of cells cut at that height.
        /// </summary>
        private void CutArch(int from, int to, int width, int height, Func<int, (int X0, int Z0, int X1, int Z1)> across)
        {
            for (int y = 0; y < height; y++)
            {
                if (ArchInset(y, width, height) is not { } inset) continue;
                for (int along = from + inset; along <= to - inset; along++)
                {
                    var (x0, z0, x1, z1) = across(along);
                    Fill(x0, y, z0, x1, y, z1, 0);
                }
            }
        }

        private void Walls()
        {
            for (int z = WallZ0; z <= WallZ1; z++)
                for (int x = WallX0; x <= WallX1; x++)
                {
                    // Skips the interior so that only the two-cell-thick ring is built.
                    if (x >= InX0 && x <= InX1 && z >= InZ0 && z <= InZ1) continue;
                    Fill(x, 0, z, x, 1, z, _dark);
                    Fill(x, 2, z, x, MarketHall.Ring, z, _stone);
                    Set(x, WallTop, z, _dark);
                    // Crenels on the outer face only: the along coordinate / 2 % 2 gives pairs of
                    // merlons with two-cell gaps, for example at z 8 and 9 but not at 10 and 11.
                    if ((x == WallX0 || x == WallX1 || z == WallZ0 || z == WallZ1) && ((x == WallX0 || x == WallX1) ? z : x) / 2 % 2 == 0) Set(x, 14, z, _dark);
                }
            // The first and last pier lines get no buttress.
            foreach (int z in SidePiers[1..^1])
            {
                Buttress(WallX0 - 1, z, WallX0 - 1, z + 1);
                Buttress(WallX1 + 1, z, WallX1 + 1, z + 1);
            }
            foreach (int x in BackPiers[1..^1])
            {
                Buttress(x, WallZ0 - 1, x + 1, WallZ0 - 1);
                // Front buttresses are left out where they would overlap the gate tower's x range
                // 60..75.
                if (x + 1 < TowerX0 || x > TowerX1) Buttress(x, WallZ1 + 1, x + 1, WallZ1 + 1);
            }
            // Side gates through both wall layers at z 42..47; they are open up to y 7, narrow to
            // 43..46 at y 8 and to 44..45 at y 9.
            CutArch(42, 47, WallZ0, ArcadeDepth, z => (WallX0, z, InX0 - 1, z));
            CutArch(42, 47, WallZ0, ArcadeDepth, z => (InX1 + 1, z, WallX1, z));
            // Back wall opening at x 66..69, open up to y 5 and narrowing to 67..68 at y 6.
            CutArch(66, 69, 4, 7, x => (x, WallZ0, x, WallZ0 + 1));
        }

        /// <summary>
        /// Ten cells high: a dark plinth at y 0..1, stone at y 2..8 and a dark cap at y 9.
        /// </summary>
        private void Buttress(int x0, int z0, int x1, int z1)
        {
            Fill(x0, 0, z0, x1, 1, z1, _dark);
            Fill(x0, 2, z0, x1, 8, z1, _stone);
            Fill(x0, 9, z0, x1, 9, z1, _dark);
        }

        private void Arcades(List<MarketStallPlan> stalls)
        {
            // sidewalls and back wall
            var sidePiers = SidePiers.Select(z => (z, z + 1)).ToArray();
            // Gate 67 is the centre of the back bay 65..70, which lines up with the back wall
            // opening, so that bay is cut but gets no stall.
            Arcade(stalls, BackPiers.Select(x => (x, x + 1)).ToArray(), InX0, InX1, (along, d) => (along, InZ0 + d), (0, 1), 67);
            // Gate 44 is the centre of bay 42..47, which matches the side gates cut in Walls.
            Arcade(stalls, sidePiers, 18, 71, (along, d) => (InX0 + d, along), (1, 0), 44);
            Arcade(stalls, sidePiers, 18, 71, (along, d) => (InX1 - d, along), (-1, 0), 44);
            // the front wall, on either side of the gate tower.
            Arcade(stalls, FrontPiers[..5], InX0, 59, (along, d) => (along, InZ1 - d), (0, -1), -1);
            // A gate of -1 never equals a bay centre, so each front bay six or more cells wide
            // gets a stall.
            Arcade(stalls, FrontPiers[5..], TowerZ0, InX1, (along, d) => (along, InZ1 - d), (0, -1), -1);
        }

        /// <summary>
        /// at maps (along, depth from the wall) to world x and z, which lets one routine serve all
        /// four orientations; court is the direction recorded for each stall, and gate is the bay
        /// centre that gets no stall.
        /// </summary>
        private void Arcade(List<MarketStallPlan> stalls, (int A, int B)[] piers, int from, int to, Func<int, int, (int X, int Z)> at, (int X, int Z) court, int gate)
        {
            for (int along = from; along <= to; along++)
                for (int d = 0; d < ArcadeDepth; d++)
                {
                    var (x, z) = at(along, d);
                    // The roof slopes from y 13 at the wall down to y 10 at the inner edge; see
                    // RoofAt.
                    FillEmpty(x, RoofAt(d), z, x, RoofAt(d), z, _tiles);
                }
            foreach (int along in new[] { from, to })
                for (int d = 0; d < ArcadeDepth; d++)
                {
                    var (x, z) = at(along, d);
                    // End gables fill from y 10 up to just under the roof; at depths 8 and 9 the
                    // roof is at 10, so the range is empty there.
                    FillEmpty(x, ArcadeDepth, z, x, RoofAt(d) - 1, z, _stone);
                }
            for (int along = from; along <= to; along++)
                for (int d = ArchTop - 1; d < ArcadeDepth; d++)
                {
                    var (x, z) = at(along, d);
                    // The two-cell face (depths 8 and 9) is filled solid before the arches are cut
                    // into it.
                    Fill(x, 0, z, x, ArchTop, z, _stone);
                }

            // A bay runs from the cell after one pier to the cell before the next; side piers (16,
            // 17) and (24, 25) give bay 18..23, six cells wide.
            var bays = Enumerable.Range(0, piers.Length - 1).Select(i => (A: piers[i].B + 1, B: piers[i + 1].A - 1)).ToList();
            foreach (var (x, z) in new[] { (from, piers[0].A - 1), (piers[^1].B + 1, to) })
                if (z > x) CutArch(x, z, z - x + 1, ArchTop, along => Bounds(at(along, ArchTop - 1), at(along, ArchTop)));
            foreach (var (a, b) in bays)
            {
                int width = b - a + 1;
                // Bounds spans depths 8 and 9, so each arch goes through the whole face; a
                // six-wide bay is open up to y 6 and narrows at y 7 and 8.
                CutArch(a, b, width, ArchTop, along => Bounds(at(along, ArchTop - 1), at(along, ArchTop)));
                if (width < 6 || (a + b) / 2 == gate) continue; // too narrow for a stall, or the gate stands here

                ushort cloth = NextCloth();
                // Four stall cells at depth 3, one cell in from each side of the bay.
                var pitch = Enumerable.Range(a + 1, 4).Select(along => at(along, 3)).ToList();
                foreach (var (x, z) in pitch) Set(x, 0, z, _stall);
                stalls.Add(new MarketStallPlan(pitch, court));
                for (int along = a + 2; along <= a + 3; along++)
                {
                    var (x, z) = at(along, 0);
                    // A cloth hanging against the wall (depth 0) at y 2..5, capped with cream at y
                    // 6.
                    Fill(x, 2, z, x, 5, z, cloth);
                    Set(x, 6, z, _cream);
                }
            }
            // one lantern at every other pier, just outside the arcade.
            for (int i = 1; i < piers.Length - 1; i += 2)
            {
                // Depth 10 is one cell past the arcade face, on the court side; lanterns go on
                // interior piers with odd indexes only.
                var (x, z) = at(piers[i].A, ArcadeDepth);
                Set(x, 6, z, _lantern);
            }
        }

        /// <summary>
        /// Integer division gives 13 for depths 0..2, 12 for 3..4, 11 for 5..7 and 10 for 8..9.
        /// </summary>
        private static int RoofAt(int d) => WallTop - (d * 4 / ArcadeDepth);

        private void CornerTowers()
        {
            // Each 10 × 10 tower starts three cells outside a wall corner, so the wall meets it
            // inside its footprint.
            foreach (var (x, z) in new[] { (WallX0 - 3, WallZ0 - 3), (WallX1 - 6, WallZ0 - 3), (WallX0 - 3, WallZ1 - 6), (WallX1 - 6, WallZ1 - 6) })
            {
                int x1 = x + 9, z1 = z + 9;
                Fill(x, 0, z, x1, 23, z1, _dark);
                foreach (int y in new[] { 8, 16 })
                    foreach (int o in new[] { 3, 6 })
                    {
                        // Windows one cell wide and three tall at offsets 3 and 6, cut only in the
                        // outer face cells.
                        Fill(x + o, y, z, x + o, y + 2, z, 0);
                        Fill(x + o, y, z1, x + o, y + 2, z1, 0);
                        Fill(x, y, z + o, x, y + 2, z + o, 0);
                        Fill(x1, y, z + o, x1, y + 2, z + o, 0);
                    }
                for (int i = 0; i < 8; i++)
                {
                    // The step rounds i × 5 / 7 and gives 0, 1, 1, 2, 3, 4, 4, 5, so the roof
                    // shrinks from a 12-wide eave (one cell of overhang) at y 24 to a 2-wide top
                    // at y 31.
                    int step = (int)Math.Round(i * 5.0 / 7);
                    Fill(x - 1 + step, 24 + i, z - 1 + step, x1 + 1 - step, 24 + i, z1 + 1 - step, _tiles);
                }
                // A two-by-two lantern at the roof peak under a tile cap.
                Fill(x + 4, 32, z + 4, x + 5, 32, z + 5, _lantern);
                Fill(x + 4, 33, z + 4, x + 5, 33, z + 5, _tiles);
            }
        }

        private void GateTower()
        {
            Fill(TowerX0, 0, TowerZ0, TowerX1, 1, TowerZ1, _dark);
            Fill(TowerX0, 2, TowerZ0, TowerX1, ShaftTop, TowerZ1, _stone);
            foreach (int x in new[] { TowerX0, TowerX1 })
                foreach (int z in new[] { TowerZ0, TowerZ1 })
                    Fill(x, 2, z, x, ShaftTop, z, _dark); // quoins
            // Ring with offset 0 runs around the tower footprint's perimeter at each of these
            // heights.
            foreach (int y in new[] { 14, 38, 62, ShaftTop }) Ring(y, 0, _dark); // stringcourses
            // Four-cell-tall windows at offsets 4 and 11 on all four faces, at y 20 and y 30.
            foreach (int y in new[] { 20, 30 }) foreach (int o in new[] { 4, 11 })
            {
                Fill(TowerX0 + o, y, TowerZ1, TowerX0 + o, y + 3, TowerZ1, 0);
                Fill(TowerX0, y, TowerZ0 + o, TowerX0, y + 3, TowerZ0 + o, 0);
                Fill(TowerX1, y, TowerZ0 + o, TowerX1, y + 3, TowerZ0 + o, 0);
                Fill(TowerX0 + o, y, TowerZ0, TowerX0 + o, y + 3, TowerZ0, 0);
            }
            // Cut through the tower's full depth, x 64..71; open up to y 8, then narrowing to
            // 67..68 at y 11.
            CutArch(TowerX0 + 4, TowerX1 - 4, 8, MarketHall.Ring, x => (x, TowerZ0, x, TowerZ1)); // the gate passage
            foreach (int x in new[] { 62, 73 })
            {
                Set(x, 6, TowerZ1 + 1, _lantern);
                Set(x, 6, TowerZ0 - 1, _lantern);
            }

            // the bell stage: corner posts, and an arched opening in each face.
            Fill(TowerX0, 64, TowerZ0, TowerX0 + 2, 75, TowerZ0 + 2, _dark);
            Fill(TowerX1 - 2, 64, TowerZ0, TowerX1, 75, TowerZ0 + 2, _dark);
            Fill(TowerX0, 64, TowerZ1 - 2, TowerX0 + 2, 75, TowerZ1, _dark);
            Fill(TowerX1 - 2, 64, TowerZ1 - 2, TowerX1, 75, TowerZ1, _dark);
            // Each face opening spans w 3..12 (ten cells) up to relative row 5, narrows to 7..8 at
            // row 9, and rows 10 and 11 (y 74 and 75) stay solid because ArchInset returns null
            // there.
            for (int y = 64; y <= 75; y++)
            {
                int? inset = ArchInset(y - 64, 10, 10);
                for (int w = 3; w <= MarketHall.Ring; w++)
                {
                    // Cells inside the opening are skipped rather than cleared, which leaves the
                    // air from before.
                    if (inset is { } i && w >= 3 + i && w <= MarketHall.Ring - i) continue;
                    Set(TowerX0 + w, y, TowerZ0, _stone);
                    Set(TowerX0 + w, y, TowerZ1, _stone);
                    Set(TowerX0, y, TowerZ0 + w, _stone);
                    Set(TowerX1, y, TowerZ0 + w, _stone);
                }
            }

            Fill(65, 64, InZ1, 70, 64, 86, _dark);
            // The beacon volume covers x 66..69, y 65..70, z 82..85, which contains the public
            // Light point (68, 68, 84).
            Fill(66, 65, 82, TowerX1 - 6, 70, 85, _beacon);

            Fill(59, TowerZ0, TowerX1, TowerZ0, TowerZ0, 92, _dark);
            Fill(TowerX0, 77, TowerZ0, TowerX1, 78, TowerZ1, _stone);
            Fill(59, 79, TowerX1, TowerZ0, 79, 92, _dark);

            // The spire narrows by one cell per side every two layers: 16 × 16 at y 80 down to 2 ×
            // 2 (x 67..68, z 83..84) at y 94..95.
            for (int step = 0; step < 16; step++)
            {
                int i = step / 2;
                Fill(TowerX0 + i, 80 + step, TowerZ0 + i, TowerX1 - i, 80 + step, TowerZ1 - i, _spire);
            }

            Fill(67, 96, WallZ1, 68, 96, 84, _beacon);
            // The lambda receives (column, row), so u spans six cells across and v spans 14 cells
            // up from y 47.
            Banner((u, v) => (65 + u, 47 + v, TowerZ1 + 1));
            Banner((u, v) => (TowerX0 - 1, 47 + v, InZ1 + u));
            Banner((u, v) => (TowerZ0, 47 + v, 86 - u));
        }

        /// <summary>
        /// out_ moves the ring outward from the footprint; GateTower passes 0.
        /// </summary>
        private void Ring(int y, int out_, ushort block)
        {
            for (int z = TowerZ0 - out_; z <= TowerZ1 + out_; z++)
                for (int x = TowerX0 - out_; x <= TowerX1 + out_; x++)
                    if (x == TowerX0 - out_ || x == TowerX1 + out_ || z == TowerZ0 - out_ || z == TowerZ1 + out_) Set(x, y, z, block);
        }

        private void Banner(Func<int, int, (int X, int Y, int Z)> at)
        {
            for (int a = 0; a < 14; a++)
                for (int b = 0; b < 6; b++)
                {
                    // Stroke cells: rows 5 and 8 at columns 2..3, and rows 6..7 at columns 1..4.
                    bool stroke = (a is 5 or 8 && (b - 2) is >= 0 and <= 1) || ((a - 6) is >= 0 and <= 1 && b is >= 1 and <= 4);
                    // Row 13 (the top) is a beam rod; the sides, the bottom row and the stroke
                    // cells are trim, and the rest is blue.
                    ushort block = a == WallTop ? _beams : (b == 0 || b == 5 || a == 0 || stroke ? _trim : _blue);
                    var (x, y, z) = at(b, a);
                    Set(x, y, z, block);
                }
        }

        private void Court(List<MarketStallPlan> stalls)
        {
            // Three rows of six stalls, at z 25, 37 and 56, each starting at one of the listed x
            // values.
            foreach (int x in new[] { 25, 37, 56 })
                foreach (int start in new[] { 32, 42, 52, 78, 88, 98 }) AwnedStall(stalls, start, x, NextCloth());
            foreach (var (x, z) in new[] { (39, 46), (49, 46), (86, 46), (96, 46), (40, 65), (50, 65), (85, 65), (95, 65) }) LampPost(x, z);
            // Central column: a 4 × 4 dark base, a 2 × 2 stone shaft, a lantern at y 7 and a dark
            // cap at y 8.
            Fill(66, 0, 43, 69, 0, 46, _dark);
            Fill(67, 1, 44, 68, 6, 45, _stone);
            Fill(67, 7, 44, 68, 7, 45, _lantern);
            Fill(67, 8, 44, 68, 8, 45, _dark);
        }

        private void AwnedStall(List<MarketStallPlan> stalls, int start, int z, ushort cloth, ushort? stripe = null)
        {
            // Posts at both ends of the back row (z - 2), y 0..4.
            Fill(start, 0, z - 2, start, 4, z - 2, _beams);
            Fill(start + 5, 0, z - 2, start + 5, 4, z - 2, _beams);
            // The awning at y 5 covers z - 2..z + 1 and alternates cloth with the stripe (cream if
            // none is given) every other x.
            for (int x = start; x <= start + 5; x++) Fill(x, 5, z - 2, x, 5, z + 1, (x - start) % 2 == 0 ? cloth : stripe ?? _cream);
            var pitch = Enumerable.Range(start + 1, 4).Select(x => (X: x, Z: z)).ToList();
            foreach (var (x, pz) in pitch) Set(x, 0, pz, _stall);
            // Court and plaza stalls all record (0, 1) as their facing direction.
            stalls.Add(new MarketStallPlan(pitch, (0, 1)));
        }

        private void LampPost(int x, int z)
        {
            Fill(x, 0, z, x, 4, z, _beams);
            Set(x, LampLantern, z, _lantern);
        }

        private void Plaza(List<MarketStallPlan> stalls)
        {
            // Blue and cream awnings on both plaza stalls, where the court stalls take their
            // colours from NextCloth.
            AwnedStall(stalls, 58, 104, _blue, _cream);
            AwnedStall(stalls, 72, 104, _blue, _cream);
            foreach (var (x, _, z) in MarketHall.PlazaLamps) LampPost(x, z);
        }

        /// <summary>
        /// Cycles through the four cloths in order and wraps after the last.
        /// </summary>
        private ushort NextCloth() => _cloths[_nextCloth++ % _cloths.Length];

        /// <summary>
        /// Orders two points into min and max corners, so arcades facing either direction produce a
        /// valid box.
        /// </summary>
        private static (int X0, int Z0, int X1, int Z1) Bounds((int X, int Z) a, (int X, int Z) b) => (Math.Min(a.X, b.X), Math.Min(a.Z, b.Z), Math.Max(a.X, b.X), Math.Max(a.Z, b.Z));
    }
}
