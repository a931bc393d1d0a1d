/*
 * Plans the town square beside the market plaza once and answers questions about it for terrain
 * generation. InitSquare resolves block ids and column stacks, then wraps PlanSquare in a
 * thread-safe lazy value. PlanSquare derives heights from the market plaza, then keeps only the
 * stairs, fountains, lamps and planter trees that clear trees or built work. InTownSquare, the
 * showcase planner and the channel and bridge helpers all read that one shared plan. BridgedBy
 * memoises its answers in _crossings, keyed by band.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Brarato.Core.Mechanisms;
namespace Brarato.Core.World.Generation;
public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// <summary>
    /// Only resolves ids and builds arrays; the lazy plan is created last and reads fields such as
    /// _avenuePaving only when first evaluated.
    /// </summary>
    private void InitSquare()
    {
        _avenuePaving = Id("avenue_paving");
        _wallStone = Id("wall_stone");
        _markerInlay = Id("marker_inlay");
        _foundersPale = Id("founders_stone");
        _grassySoil = Id("grassy_soil");
        _soilBlock = Id("soil");
        ushort foundersDark = Id("founders_dark_stone"), post = Id("dark_beams"), lamp = Id("lantern");
        _planterTree = _treeKinds[Biome.Forest];
        _parapet = [_wallStone];
        _kerb = [_foundersPale, _foundersPale];
        _fountainRim = [_foundersPale, _foundersPale];
        _fountainBasin = [_water];
        _fountainBowlRing = [_water, _air, _air, _air, _foundersPale];
        _fountainPedestal = [_foundersPale, _foundersPale, _foundersPale, _foundersPale, _water];
        // Nine entries: a dark base, six beam blocks, the lantern and a dark cap, in that array
        // order.
        _lampPost = [foundersDark, post, post, post, post, post, post, lamp, foundersDark];
        _bollard = [foundersDark, foundersDark];
        // ExecutionAndPublication runs PlanSquare at most once; concurrent readers block until it
        // finishes and then share its result.
        _square = new(PlanSquare, LazyThreadSafetyMode.ExecutionAndPublication);
    }
    /// <summary>
    /// Reading either height forces the whole plan to be built.
    /// </summary>
    public int TownSquarePaving => _square.Value.Paving;
    public int TownSquareWater => _square.Value.Water;
    /// <summary>Whether (x,z) is the town square — its ground or a downhill stair —
    /// within margin columns.</summary>
    public bool InTownSquare(int x, int z, int margin = 0)
    {
        // Reach is the world-space box (minX, minZ, maxX, maxZ) from PlanSquare, so most columns
        // are rejected before any square-coordinate conversion.
        SquarePlan plan = _square.Value;
        (int a, int b, int c, int d) = plan.Reach;
        if (x < a - margin || x > c + margin || z < b - margin || z > d + margin)
            return false;
        (int sa, int sb) = TownSquare.ToSquare(plan.Site, x, z);
        if (TownSquare.Holds(sa, sb, margin))
            return true;
        // Only downhill stairs reach past the square's edge. One with Rise -3 covers mirrored
        // distances up to 502, so m < 503 + margin.
        foreach (SquareStair stair in plan.Stairs)
            if (stair.Rise < 0 && OnSide(stair, sa, sb, margin, out int m) && m < 500 - stair.Rise + margin)
                return true;
        return false;
    }
    /// <summary>Whether the frigns' <paramref name="block"/> holds <paramref name="at"/>.</summary>
    public bool FoundersMade(BlockPos at, ushort block) =>
        FoundersBuiltOn(at.X, at.Z, 0) && BlockAt(at.X, at.Y, at.Z) == block;
    /// <summary>The frigns' settlement and every stair, fountain, lamp and planter that raises it.</summary>
    private SquarePlan PlanSquare()
    {
        // The square hangs off the market's plaza.
        MarketPlan market = _market.Value;
        // Paving height is the plaza's; water sits two below it, but never below 1 (plaza 64 gives
        // 62, plaza 2 gives 1).
        MarketSite site = market.Site;
        int paving = market.Plaza;
        int water = Math.Max(paving - 2, 1);
        List<SquareStair> stairs = [];
        foreach (SquareStairPlace place in TownSquare.StairPlaces)
        {
            // Mirrored distance 500 is the square's edge, turned to the stair's side by its sign;
            // the ground is sampled at the run's middle there.
            int across = TownSquare.Unmirror(500, place.Sign > 0);
            (int x, int z) = place.AcrossA ? TownSquare.ToWorld(site, across, place.Middle) : TownSquare.ToWorld(site, place.Middle, across);
            int groundY = NaturalGround(x, z).Height;
            // Rise is positive when the ground stands at least 2 above the paving and negative
            // when the paving stands at least 2 above it. Otherwise it is 0. With paving 70:
            // ground 73 gives 3, ground 66 gives -4, ground 69 gives 0.
            int up = Math.Max(groundY, 1);
            int down = paving - up;
            SquareStair stair = new(place, groundY - paving >= 2 ? groundY - paving
                : down >= 2 ? -down : 0);
            // A stair is dropped whole if any of its columns, widened by 2, lies on a tree.
            if (!StairColumns(stair, 2).Any(OnTree))
                stairs.Add(stair);
        }
        List<(int X, int Z)> emberPlaces = [];
        foreach ((int x, int z) in TownSquare.Fountains)
        {
            (int cx, int cz) = (x, z);
            // Up to four tries, moving the centre inward after each miss; a fountain whose every
            // try hits a tree is left out.
            for (int attempt = 0; attempt <= 3; attempt++)
            {
                if (!FountainColumns((cx, cz), 2).Any(OnTree))
                {
                    emberPlaces.Add((cx, cz));
                    break;
                }
                // A fountain planned at the origin cannot move inward, so it gets a single try.
                if (x == 0 && z == 0)
                    break;
                (cx, cz) = (StepInward(cx), StepInward(cz));
            }
        }
        // Each lamp needs a 14-by-14 window (FountainColumns with margin 1) clear of trees.
        HashSet<(int X, int Z)> lampPlaces = TownSquare.LampPlaces().Where(p => !FountainColumns(p, 1).Any(OnTree)).ToHashSet();
        HashSet<(int X, int Z)> plantedTrees = [];
        foreach ((int x, int z) in PlanterTrees())
        {
            // A planter tree is kept only if none of the 25 columns within 2 of it clips built
            // work.
            IEnumerable<(int X, int Z)> around = from da in Enumerable.Range(-2, 5)
                                                 from db in Enumerable.Range(-2, 5)
                                                 select (x + da, z + db);
            if (!around.Any(TreeClipsBuilt))
            {
                plantedTrees.Add((x, z));
            }
        }
        // Mirrored distances 110 and 201 on both axes and both sides give 16 corner candidates;
        // only those HangingArcadeMarks accepts are kept.
        int[] corners = [110, 201];
        HashSet<(int X, int Z)> noLamp = [.. from ma in corners
                                           from mb in corners
                                           from sa in new[] { true, false }
                                           from sb in new[] { true, false }
                                           select (TownSquare.Unmirror(ma, sa), TownSquare.Unmirror(mb, sb)) into brim
                                           where HangingArcadeMarks(brim)
                                           select brim];
        // Depth of the deepest downhill stair, 0 when there are none or all rise, so Reach grows
        // past the square's -500..499 span only as far as a stair descends.
        int tallest = stairs.Select(s => Math.Max(0, -s.Rise)).DefaultIfEmpty().Max();
        (int minX, int minZ) = TownSquare.ToWorld(site, -500 - tallest, -500 - tallest);
        (int maxX, int maxZ) = TownSquare.ToWorld(site, 499 + tallest, 499 + tallest);
        // Uphill stairs start at 497 - (Rise - 2), so worst is where the furthest-reaching one
        // starts (Rise 5 gives 494). With no stairs or only downhill ones the value exceeds 498
        // and is capped there.
        int worst = 497 - stairs.Select(s => s.Rise - 2).DefaultIfEmpty().Max();
        // ToWorld may flip either axis, so Reach takes the minimum and maximum of both corners.
        return new SquarePlan(site, paving, water,
            (Math.Min(minX, maxX), Math.Min(minZ, maxZ), Math.Max(minX, maxX), Math.Max(minZ, maxZ)),
            stairs, Math.Min(worst, 500 - 2),
            emberPlaces, lampPlaces, plantedTrees, noLamp,
            ToBlocks(_avenuePaving, false), ToBlocks(_avenuePaving, true),
            ToBlocks(_paving, false), ToBlocks(_paving, true)) { OutsidePaving = _paving };
    }
    /// <summary>
    /// Ten distances spaced 48 apart from BanyanReach, each at depth TarnDepth in four sign
    /// pairings and both axis orders, giving 80 points; the caller's set merges any repeats.
    /// </summary>
    private static IEnumerable<(int X, int Z)> PlanterTrees()
    {
        for (int k = 0; k < 10; k++)
        {
            int along = BanyanReach + k * 48;
            foreach ((bool sa, bool sb) in new[] { (true, true), (false, true), (true, false), (false, false) })
            {
                int across = TarnDepth;
                yield return (TownSquare.Unmirror(across, sa), TownSquare.Unmirror(along, sb));
                yield return (TownSquare.Unmirror(along, sa), TownSquare.Unmirror(across, sb));
            }
        }
    }
    private static IEnumerable<(int X, int Z)> FountainColumns((int X, int Z) centre, int margin)
    {
        // The window is half-open: margin 2 gives 16 by 16 columns, from centre-8 to centre+7 on
        // each axis.
        int reach = 6 + margin;
        for (int da = -reach; da < reach; da++)
            for (int db = -reach; db < reach; db++)
                yield return (centre.X + da, centre.Z + db);
    }
    private static IEnumerable<(int X, int Z)> StairColumns(SquareStair stair, int margin)
    {
        SquareStairPlace place = stair.Place;
        // Mirrored span of the stair: Rise 4 gives 495..499, Rise -3 gives 498..502, and a flat
        // stair 498..499, each widened by margin.
        int from = stair.Rise > 0 ? 497 - (stair.Rise - 2) : 498;
        int to = stair.Rise < 0 ? 499 - stair.Rise : 499;
        for (int m = from - margin; m <= to + margin; m++)
        {
            int across = TownSquare.Unmirror(m, place.Sign > 0);
            for (int along = place.From - margin; along <= place.To + margin; along++)
                yield return place.AcrossA ? (across, along) : (along, across);
        }
    }
    /// <summary>The showcases' sites: the hoist where it fits, the conveyor where it fits
    /// clear of the hoist, both laid out as square pieces.</summary>
    private ShowcasePlan PlanShowcases()
    {
        // The hoist is placed first; the conveyor must also keep a gap of at least 8 from the
        // hoist's bounds. Either stays null when Nearest finds no site that passes.
        SquarePlan plan = _square.Value;
        ShowcaseSites sites = new(this, plan);
        HoistShowcase? hoist = sites.Nearest(
            (ShowcaseSite s) => new HoistShowcase(s.Feet, s.Along, s.Across, plan.Paving),
            h => sites.Fits(h.RiverWork, h.WaterWheels, h.Along, h.Surface));
        ConveyorShowcase? conveyor = sites.Nearest(
            (ShowcaseSite s) => new ConveyorShowcase(s.Feet, s.Along, s.Across, plan.Paving),
            c => (hoist is null ||
                      c.Bounds.Gap(hoist.Bounds) >= 8) &&
                  sites.Fits(c.RiverWork, c.WaterWheels, c.Along, c.Surface));
        ShowcaseLayout layout = new(this);
        List<ColumnArea> footprint = [];
        if (hoist is not null)
        {
            LayOutHoist(layout, hoist);
            footprint.AddRange(hoist.Footprint);
        }
        if (conveyor is not null)
        {
            LayOutConveyor(layout, conveyor);
            footprint.AddRange(conveyor.Footprint);
        }
        // Round is only called on a non-empty footprint; with no showcase the rounded area is
        // null.
        return new(hoist, conveyor, layout.Pieces(), footprint,
            footprint.Count == 0 ? null : ColumnArea.Round(footprint));
    }
    /// <summary>
    /// An open bank lies more than 2 outside the market site, on a plain column at paving height
    /// topped with one of three square blocks; a null column fails the pattern.
    /// </summary>
    private bool OpenBank(SquarePlan plan, int x, int z) => plan.Site.Outside(x, z) > 2
        && PlainSquareColumn(x, z) is { River: false, Building: null, Tree: false } column
        && column.Height == plan.Paving && (column.Top == _paving || column.Top == _foundersPale || column.Top == _markerInlay);
    private void LayOutHoist(ShowcaseLayout layout, HoistShowcase hoist)
    {
        foreach (BlockPos at in hoist.YardPaving)
            layout.Floor(at, _paving);
        foreach (BlockPos at in hoist.DrumTrenchFloor)
            layout.Floor(at, _foundersDark);
        // The gallery is roofed with dark stone from 7 above its floor to one below the yard, then
        // paved at yard height, rebuilding the yard over it.
        foreach (BlockPos at in hoist.GalleryFloor)
        {
            layout.Floor(at, _paving);
            layout.Fill(at.X, at.Z, at.Y + 6 + 1, hoist.Yard - 1, _foundersDark);
            layout.Put(new BlockPos(at.X, hoist.Yard, at.Z), _paving);
        }
        // Shaft and well are cleared to air before posts, rails and parts are put.
        foreach (BlockPos at in hoist.ShaftOpen.Concat(hoist.Well))
            layout.Put(at, _air);
        foreach (BlockPos at in hoist.Newel.Concat(hoist.FramePost).Concat(hoist.Plinth)
            .Append(hoist.Beam).Append(hoist.AxlePost))
            layout.Put(at, _foundersDark);
        foreach (BlockPos at in hoist.Treads.Concat(hoist.Rails).Concat(hoist.EdgeRails).Concat(hoist.RiverRail)
            .Concat(hoist.WellRail))
            layout.Put(at, _foundersPale);
        foreach (BlockPos at in hoist.Gate)
            layout.Put(at, _foundersGate);
        foreach (BlockPos at in hoist.Steps)
            layout.Floor(at, _paving);
        foreach ((BlockPos at, PartKind part) in hoist.PartBlocks)
            layout.Put(at, _partBlocks[part]);
        foreach (BlockPos at in hoist.Platform)
            layout.Put(at, _foundersTimber);
        foreach (BlockPos at in hoist.Torches)
            layout.Put(at, _torch);
        foreach (BlockPos at in hoist.Plaque)
            layout.Put(at, _hoistPlaque);
    }
    private void LayOutConveyor(ShowcaseLayout layout, ConveyorShowcase conveyor)
    {
        foreach (BlockPos at in conveyor.YardPaving)
            layout.Floor(at, _paving);
        foreach (BlockPos at in conveyor.TrenchFloor.Concat(conveyor.PitFloor).Append(conveyor.PitStep))
            layout.Floor(at, _foundersDark);
        // Every stair column has two treads; roofed ones are covered from 6 above the tread to one
        // below the paving, then paved.
        foreach (int column in conveyor.StairColumns)
            foreach (int stair in new[] { 0, 1 })
            {
                BlockPos at = conveyor.Tread(column, stair);
                layout.Floor(at, _foundersDark);
                if (!conveyor.Roofed(column))
                    continue;
                layout.Fill(at.X, at.Z, at.Y + 5 + 1, conveyor.Paving - 1, _foundersDark);
                layout.Put(new BlockPos(at.X, conveyor.Paving, at.Z), _paving);
            }
        foreach (BlockPos at in conveyor.Steps)
            layout.Floor(at, _paving);
        foreach (BlockPos at in conveyor.WheelPost.Append(conveyor.HeadPost).Append(conveyor.CordPost)
            .Concat(conveyor.Plinth))
            layout.Put(at, _foundersDark);
        foreach (BlockPos at in conveyor.CuttingRail)
            layout.Put(at, _foundersPale);
        foreach ((BlockPos at, PartKind part) in conveyor.PartBlocks)
            layout.Put(at, _partBlocks[part]);
        foreach (BlockPos at in conveyor.Torches)
            layout.Put(at, _torch);
        foreach (BlockPos at in conveyor.Plaque)
            layout.Put(at, _conveyorPlaque);
    }
    /// <summary>
    /// A showcase column takes priority; the plain column is used only where ShowcaseColumn gives
    /// null.
    /// </summary>
    private SquarePiece? SquareColumn(int x, int z) =>
        ShowcaseColumn(x, z) ?? PlainSquareColumn(x, z);
    /// <summary>0 inside the river, the distance to it from near its bank, and
    /// <see cref="double.MaxValue"/> beyond the bank.</summary>
    private double RiverDistance(int x, int z, double noise)
    {
        // d is how far the noise exceeds the river width, in noise units.
        double d = Math.Abs(noise) - RiverWidth;
        if (d < 0)
            return 0;
        if (d >= BankNoise)
            return double.MaxValue;
        // Central differences estimate the noise gradient; dividing by its length turns d into
        // rough blocks (d 0.3 with slope 0.1 is 3 blocks). A flat gradient returns MaxValue,
        // avoiding division by zero.
        double gx = (RiverNoise(x + 1, z) - RiverNoise(x - 1, z)) / 2,
            gz = (RiverNoise(x, z + 1) - RiverNoise(x, z - 1)) / 2,
            slope = Math.Sqrt(gx * gx + gz * gz);
        return slope < 1e-9 ? double.MaxValue : d / slope;
    }
    private bool IsChannel(SquarePlan plan, int x, int z)
    {
        (int a, int b) = TownSquare.ToSquare(plan.Site, x, z);
        // A channel column lies in the square, outside the market site and within the river width.
        return TownSquare.Holds(a, b) && plan.Site.Outside(x, z) > 0 && Math.Abs(RiverNoise(x, z)) < RiverWidth;
    }
    /// <summary>
    /// True when any of the four neighbours matches the requested channel state, so false finds a
    /// channel's edge from inside.
    /// </summary>
    private bool BesideChannel(SquarePlan plan, int x, int z, bool channel) =>
        IsChannel(plan, x + 1, z) == channel || IsChannel(plan, x - 1, z) == channel
        || IsChannel(plan, x, z + 1) == channel || IsChannel(plan, x, z - 1) == channel;
    /// <summary>
    /// True when the height change across a is at least as large as across b; ties count as true.
    /// </summary>
    private bool RunsAlongB(MarketSite site, int a, int b) =>
        Math.Abs(SquareHeight(site, a + 1, b) - SquareHeight(site, a - 1, b))
        >= Math.Abs(SquareHeight(site, a, b + 1) - SquareHeight(site, a, b - 1));
    /// <summary>Whether the channel through square coordinate t has a bridge. Answers are
    /// memoised by their band's middle, so every column of a band answers alike.</summary>
    private bool BridgedBy(SquarePlan plan, int a, int b, bool bandOfB)
    {
        // Every column of a band shares one key through its middle, so bridges don't flicker from
        // column to column.
        int along = bandOfB ? a : b, across = bandOfB ? b : a;
        int middle = BandMiddle(across);
        if (_crossings.TryGetValue((bandOfB, middle, along), out bool computed))
            return computed;
        // Search outward for where the bank actually is.
        int? bank = null;
        // Searches up to 24 columns either way, checking the lower side first at each distance.
        for (int d = 0; d <= 24 && bank is null; d++)
            bank = BandBrim(plan, middle, along - d, bandOfB) ? along - d : BandBrim(plan, middle, along + d, bandOfB) ? along + d : null;
        bool result = false;
        if (bank is int at)
        {
            int low = at, high = at;
            // The brim is extended by at most 48 columns on each side of the bank found.
            while (at - low < 48 && BandBrim(plan, middle, low - 1, bandOfB))
                low--;
            while (high - at < 48 && BandBrim(plan, middle, high + 1, bandOfB))
                high++;
            // Math.Floor keeps negative midpoints rounding down: low -3, high 0 gives -2 where
            // integer division would give -1.
            int mid = (int)Math.Floor((low + high) / 2.0);
            bool acrossLink = bandOfB ? RunsAlongB(plan.Site, mid, middle) : RunsAlongB(plan.Site, middle, mid);
            result = acrossLink == bandOfB;
        }
        // A missing bank caches false. If another thread stored this key first, its value is
        // returned.
        return _crossings.GetOrAdd((bandOfB, middle, along), result);
    }
    /// <summary>The middle of the channel band a square coordinate lies in.</summary>
    private static int BandMiddle(int t)
    {
        // Mirrored distances below 16 form the central band with middle 0. Any other t must lie
        // within 4 of some BridgeBands entry, or First throws.
        int m = TownSquare.Mirror(t);
        if (m < 16)
            return 0;
        (int lo, int hi) = TownSquare.BridgeBands.First(band => m >= band.Lo - 4 && m <= band.Hi + 4);
        // The band's middle is turned back to t's side of the square.
        return TownSquare.Unmirror((lo + hi) / 2, t >= 0);
    }
    /// <summary>
    /// Same mirrored span as StairColumns, so a column is on a stair exactly when StairColumns
    /// would yield it.
    /// </summary>
    private static bool OnStair(SquareStair stair, int a, int b, int margin)
        => OnSide(stair, a, b, margin, out int m) && m >= (stair.Rise > 0 ? 497 - (stair.Rise - 2) : 498) - margin
           && m <= (stair.Rise < 0 ? 499 - stair.Rise : 499) + margin;
    /// <summary>Whether (a,b) lies on a stair's side of the square and along its run.</summary>
    private static bool OnSide(SquareStair stair, int a, int b, int margin, out int m)
    {
        SquareStairPlace place = stair.Place;
        (int across, int along) = place.AcrossA ? (a, b) : (b, a);
        m = TownSquare.Mirror(across);
        // Relational operators bind tighter than ==, so this compares the sides; across 0 counts
        // as the positive side.
        return across >= 0 == place.Sign > 0 && along >= place.From - margin && along <= place.To + margin;
    }
}
