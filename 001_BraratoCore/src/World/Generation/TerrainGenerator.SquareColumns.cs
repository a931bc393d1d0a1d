using System.Numerics;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    /// The square's own design: which pieces, where, and what the ground is.
    public IReadOnlyList<SquareStair> TownSquareStairs => _square.Value.Stairs;
    public IReadOnlyList<(int A, int B)> TownSquareFountains => _square.Value.Fountains;
    public bool TownSquareBollardAt(int a, int b) => _square.Value.Bollards.Contains((a, b));

    /// Which way the square's landing on a side faces once the market's turn is applied.
    public int TownSquareSideFacing(int side)
    {
        var (dx, dz) = side switch
        {
            0 => (1, 0),
            1 => (-1, 0),
            2 => (0, 1),
            _ => (0, -1),
        };
        // The turned direction is mapped back with 0 as -z, 1 as -x and 2 as +z; anything else is
        // +x. A turn that leaves (1, 0) unchanged gives facing 3 for side 0.
        return Market.Turn(dx, dz) switch
        {
            (0, -1) => 0,
            (-1, 0) => 1,
            (0, 1) => 2,
            _ => 3,
        };
    }

    /// The fountain a look over the square begins from: the one nearest the spawn.
    public SquareLookout? FountainLookout()
    {
        var plan = _square.Value;
        if (plan.Fountains.Count == 0) return null;
        var (spawnA, spawnB) = SpawnInSquare(plan);
        var (fountainA, fountainB) = plan.Fountains.MinBy(f => Squared(f.Item1 - spawnA) + Squared(f.Item2 - spawnB));
        var (offA, offB) = (spawnA - fountainA, spawnB - fountainB);
        const double standOff = 7.5;
        // The lookout stands 7.5 out along whichever axis the spawn is farther from the fountain
        // on, with ties going to a. If the spawn is on the fountain, Sign gives 0 and the lookout
        // is at the fountain itself.
        var (aWide, bWide) = Math.Abs(offA) >= Math.Abs(offB)
            ? (fountainA + Math.Sign(offA) * standOff, (double)fountainB)
            : (fountainA * 1.0, fountainB + Math.Sign(offB) * standOff);
        return Lookout(plan, aWide, bWide, plan.Paving + 1, SquarePoint(plan.Site, fountainA, fountainB));
    }

    /// The bridge nearest the spawn, and a look from its deck along the current over it.
    public (SquareLookout Lookout, SquareBridge Bridge)? BridgeLookout()
    {
        var plan = _square.Value;
        var (baseX, baseZ) = SpawnBase;
        var bridges = TownSquareBridges();
        if (bridges.Count == 0) return null;
        var bridge = bridges.MinBy(b => Squared(b.X - (baseX + 0.5)) + Squared(b.Z - (baseZ + 0.5)));
        const float scale = 0.5f;
        // A scale of 0.5 turns blocks into world units; the eye is one block above paving plus
        // 0.01, so paving 64 gives y = 32.51.
        var at = new Vector3(bridge.X * scale, (plan.Paving + 1) * scale + 0.01f, bridge.Z * scale);
        var flow = CurrentAt((int)MathF.Floor(bridge.X), (int)MathF.Floor(bridge.Z));
        // A bridge with no current under it falls back to the spawn's yaw.
        var yaw = flow is { } f ? YawOf((float)f.X, (float)f.Z) : SpawnYaw;
        return (new SquareLookout(at, yaw), bridge);
    }

    /// Every run of bridge deck across the square's bands: its middle, its kind and its length.
    public IReadOnlyList<SquareBridge> TownSquareBridges()
    {
        var plan = _square.Value;
        var west = new List<(int Lo, int Hi, bool Marble)>
        {
            (-12, 11, true),
        };
        foreach (var (lo, hi) in TownSquare.BridgeBands)
        {
            west.Add((lo, hi, false));
            // Each footbridge band is mirrored about -0.5, so (14, 17) also yields (-18, -15) with
            // the same width.
            west.Add((-1 - hi, -1 - lo, false));
        }
        var bridges = new List<SquareBridge>();
        foreach (var (lo, hi, marble) in west)
        foreach (var alongA in new[] { true, false })
        {
            var middle = (int)Math.Floor((lo + hi) / 2.0);
            int? runFrom = null;
            for (var along = -500; along <= 500; along++)
            {
                var (ax, bz) = alongA ? (along, middle) : (middle, along);
                // The last index is forced off-deck so a run that reaches the end of the scan is
                // still closed and recorded.
                var deck = along < 500 && IsDeck(plan, ax, bz, marble);
                if (deck)
                {
                    runFrom ??= along;
                }
                else if (runFrom is { } from)
                {
                    // along is one past the run, so a deck from 3 to 7 ends at along 8, giving
                    // centre 5.5 and length 5.
                    var centre = (from + along) / 2.0;
                    // The band's midpoint in continuous units: the marble band -12..11 gives 0,
                    // while the scan row at 82 is floor(-0.5) = -1.
                    var across = (lo + hi + 1) / 2.0;
                    var (x, z) = SquarePoint(plan.Site, alongA ? centre : across, alongA ? across : centre);
                    bridges.Add(new SquareBridge(x, z, marble, along - from));
                    runFrom = null;
                }
            }
        }
        return bridges;
    }

    /// The square piece one column becomes, or null where the ground is untouched.
    SquarePiece? PlainSquareColumn(int x, int z)
    {
        var plan = _square.Value;
        var (left, top, right, bottom) = plan.Reach;
        if (x < left || x > right || z < top || z > bottom) return null;
        var site = plan.Site;
        var (a, b) = TownSquare.ToSquare(site, x, z);
        if (!TownSquare.Holds(a, b, 0)) return OutsideStep(plan, a, b);
        if (site.Outside(x, z) == 0) return null;
        var paving = plan.Paving;
        var noise = RiverNoise(x, z);
        // Walls are decided before the channel so a wall crossing the river becomes a culvert
        // rather than open bed.
        var channel = Math.Abs(noise) < RiverWidth;
        if (TownSquare.IsWall(a, b)) return Wall(plan, a, b, channel);
        if (channel) return Channel(plan, x, z, a, b);

        var inner = InsideStep(plan, a, b);
        if (inner is { } i) return i;

        var distance = RiverDistance(x, z, noise);
        if (distance < 3 && BesideChannel(plan, x, z, true))
        {
            // The pale band along each bank of the bed, running down to the bed.
            return new SquarePiece(paving, 0, false, _foundersPale, null, _foundersDark, paving - plan.Bed + 1);
        }

        var flagstones = new SquarePiece(paving, 0, false, _paving, null, _foundersDark, 0);
        var avenue = TownSquare.IsAvenue(a, b);

        // A fountain's own block on an avenue: pale paving, with its rim, basin, bowl ring or pedestal.
        if (avenue)
            foreach (var fountain in plan.Fountains)
            {
                var part = TownSquare.FountainAt(a, b, fountain);
                if (part == default) continue;
                return flagstones with
                {
                    Top = _foundersPale,
                    Building = part switch
                    {
                        FountainPart.Rim => _fountainRim,
                        FountainPart.Basin => _fountainBasin,
                        FountainPart.BowlRing => _fountainBowlRing,
                        _ => _fountainPedestal,
                    },
                };
            }

        // The planters: a kerb around raised soil, with a tree where the planter holds one.
        var (planterPart, planterA, planterB) = TownSquare.PlanterAt(a, b);
        if (planterPart != default && plan.Planters.Contains((planterA, planterB)))
            return planterPart == PlanterPart.Kerb
                ? flagstones with { Building = _kerb }
                : flagstones with
                {
                    Height = paving + 2, Top = _grassySoil, SubTop = _soilBlock,
                    Tree = planterPart == PlanterPart.Tree,
                };

        // The avenues' lamp posts.
        var lampPlace = TownSquare.IsLampPlace(a, b);
        if (lampPlace && plan.Lamps.Contains((a, b)))
            return flagstones with { Building = _lampPost };

        // Marker inlay on the plots, with a bollard where the plan seats one.
        var plot = TownSquare.PlotAt(a, b);
        if (plot is PlotPart.MarkerTile or PlotPart.Bollard)
            return flagstones with
            {
                Top = _markerInlay,
                Building = plot == PlotPart.Bollard && plan.Bollards.Contains((a, b)) ? _bollard : null,
            };
        return distance > BankLineFrom && distance <= BankLineTo ? flagstones with { Top = _markerInlay } : flagstones with { Top = avenue ? _avenuePaving : _paving };
    }

    /// A retaining wall's column: stone up to the top it lands on, or, over the channel where
    /// the land outside sits no higher than the water, the bed with a culvert standing on it.
    SquarePiece Wall(SquarePlan plan, int a, int b, bool channel)
    {
        var paving = plan.Paving;
        var top = paving;
        var stairs = false;
        foreach (var stair in plan.Stairs)
        {
            // Only stairs reaching the wall band (d of 498 or more) count, and when several match,
            // the last one sets the top.
            if (!OnSide(stair, a, b, 0, out var d) || d < 498) continue;
            stairs = true;
            // A raised stair lifts the wall to its landing, a sunken one holds it at paving, and a
            // level one follows the land outside.
            top = stair.Rise > 0 ? paving + stair.Rise : stair.Rise < 0 ? paving : WallTop(plan, a, b);
        }
        if (!stairs) top = WallTop(plan, a, b);

        var wall = TownSquare.IsOuterRing(a, b) && !stairs;
        if (channel && LandOutside(plan, a, b) <= plan.Water)
        {
            var bed = plan.Bed;
            var building = _culverts.GetOrAdd((top, wall), key =>
            {
                // Array index 0 is the block just above the bed, so block k sits at k - bed - 1.
                // With bed 60, paving 64 and top 66, stone fills indices 3 to 5; an outer-ring
                // wall adds index 6 as a parapet stone one above the top. The cache key leaves out
                // bed and paving, which come from the one plan.
                var culvert = new ushort[key.Item1 - bed + (key.Item2 ? 1 : 0)];
                for (var k = paving; k <= key.Item1; k++) culvert[k - bed - 1] = _wallStone;
                if (key.Item2) culvert[^1] = _wallStone;
                return culvert;
            });
            return new SquarePiece(bed, plan.Water, true, _foundersDark, null, _foundersDark, 0) { Building = building };
        }
        return new SquarePiece(top, 0, false, _wallStone, null, _wallStone,
                channel ? top - plan.Bed + 1 : top - paving + 4)
            { Building = wall ? _parapet : null };
    }

    /// <summary>
    /// Where a wall's top lands: never below the paving, and never below the land just outside it.
    /// </summary>
    int WallTop(SquarePlan plan, int a, int b)
    {
        var land = LandOutside(plan, a, b, true);
        return Math.Max(plan.Paving, land);
    }

    /// <summary>The highest of the land just outside the square at a point.</summary>
    int LandOutside(SquarePlan plan, int a, int b, bool water = false)
    {
        var (ma, mb) = (TownSquare.Mirror(a), TownSquare.Mirror(b));
        // 500 and -501 are the first columns just past the square's edge on each side.
        var outA = a >= 0 ? 500 : -501;
        var outB = b >= 0 ? 500 : -501;
        // When the point is not in the edge band on either axis, this stays int.MinValue, and
        // WallTop then falls back to paving.
        var land = int.MinValue;
        if (ma >= 498) land = Math.Max(land, Out(outA, b));
        if (mb >= 498) land = Math.Max(land, Out(a, outB));
        if (ma >= 498 && mb >= 498) land = Math.Max(land, Out(outA, outB));
        return land;

        int Out(int oa, int ob) => Column(TownSquare.Decide(plan.Site, oa, ob)).Height;
        Column Column(SquareBeside beside) => beside.Stair is { } stair ? StairColumn(plan, stair)
            : beside.Pavement is { } pavement ? PavementColumn(plan, pavement) : Land(beside.Display);
        // When asked for water, an east pavement is resolved from the column on the opposite side
        // instead of its own display.
        Column PavementColumn(SquarePlan plan, SquareBeside pavement) => water && pavement.Side is StairSide.East
            ? Column(TownSquare.Decide(plan.Site, -501 - pavement.Out, pavement.A)) : Land(pavement.Display);
        Column Land(OutsideSpot spot)
        {
            // Land at least 11 out on both mirrored axes takes the outside paving instead of its
            // natural surface.
            var paving = TownSquare.Mirror(spot.A) >= 11 && TownSquare.Mirror(spot.B) >= 11;
            var surface = paving ? plan.OutsidePaving : spot.Surface;
            var (height, lie, lay) = GroundColumn(spot.NS, spot.EW, spot.Tree, surface);
            return new Column(height, lay, null, lay, 0, SurfaceBlock(lie));
        }
    }

    /// A channel piece: its bed stone, plus whatever stands on it, the avenue's deck, a footbridge,
    /// or the steps down to the bed beside a footbridge.
    SquarePiece Channel(SquarePlan plan, int x, int z, int a, int b)
    {
        var bed = new SquarePiece(plan.Bed, plan.Water, true, _foundersDark, null, _foundersDark, 0);
        var (ma, mb) = (TownSquare.Mirror(a), TownSquare.Mirror(b));
        // The avenue's own deck over the channel; at its edge (±11) the deck carries its parapet.
        if (ma < BedSortTo || mb < BedSortTo)
        {
            // The parapet sits only where one axis lies outside the deck and the other is exactly
            // 11, the deck's edge.
            var parapet = ma >= BedSortTo && mb is 11 || mb >= BedSortTo && ma is 11;
            return bed with { Building = parapet ? plan.AvenueDeckParapet : plan.AvenueDeck };
        }
        // The square's own footbridges, over the whole channel; their edge tiles carry railings.
        int wide;
        // b is tried before a, so where two footbridges cross, the one bridging along b takes the
        // tile.
        if (BridgeReach(mb) && BridgedBy(plan, a, b, true))
            wide = mb;
        else if (BridgeReach(ma) && BridgedBy(plan, a, b, false))
            wide = ma;
        else return bed;
        if (TownSquare.InBridgeBand(wide))
            return bed with { Building = TownSquare.OnBridgeEdge(wide) ? plan.FootDeckParapet : plan.FootDeck };
        // ...and beside a footbridge the bank steps down to the bed.
        var sink = TownSquare.StepsFromBridge(wide);
        return sink > 0 && BesideChannel(plan, x, z, false)
            ? new SquarePiece(plan.Paving - sink, plan.Water, plan.Paving - sink < plan.Water, _wallStone, null, _wallStone, plan.Paving - sink - plan.Bed + 1)
            : bed;
    }

    /// The steps inside the square that climb to a raised stair's landing.
    SquarePiece? InsideStep(SquarePlan plan, int a, int b)
    {
        if (TownSquare.Mirror(a) < plan.InnerStepsFrom && TownSquare.Mirror(b) < plan.InnerStepsFrom) return null;
        foreach (var stair in plan.Stairs)
        {
            // Only the last Rise - 1 columns before the wall at 498 qualify, each one block
            // higher. With Rise 4, d = 495, 496 and 497 give paving + 1, + 2 and + 3, and the
            // wall's top at paving + 4 is the landing.
            if (stair.Rise > 0 && OnSide(stair, a, b, 0, out var d) && d < 498 && 497 - d <= stair.Rise - 2)
            {
                var height = plan.Paving + stair.Rise - (498 - d);
                return new SquarePiece(height, 0, false, _paving, null, _wallStone, height - plan.Paving + 4);
            }
        }
        return null;
    }

    /// The steps outside the square that go down from a sunken stair.
    SquarePiece? OutsideStep(SquarePlan plan, int a, int b)
    {
        foreach (var stair in plan.Stairs)
        {
            // A sunken stair's steps run from d = 500 for -Rise columns, one lower each. With Rise
            // -3, d = 500, 501 and 502 give paving - 1, - 2 and - 3.
            if (stair.Rise < 0 && OnSide(stair, a, b, 0, out var d) && d >= 500 && d < 500 - stair.Rise)
                return new SquarePiece(plan.Paving - (d - 500 + 1), 0, false, _paving, null, _wallStone, 0);
        }
        return null;
    }

    /// The planter tree standing in a column, if any: its trunk height, the ground it grows from, and its kind.
    (int Trunk, int Ground, TreeKind Kind)? PlanterTreeAt(int x, int z)
    {
        var plan = _square.Value;
        var (left, top, right, bottom) = plan.Reach;
        if (x < left || x > right || z < top || z > bottom) return null;
        var (a, b) = TownSquare.ToSquare(plan.Site, x, z);
        var (part, _, _) = TownSquare.PlanterAt(a, b);
        if (part != PlanterPart.Tree || !plan.Planters.Contains((a, b))) return null;
        return (TrunkOf(_planterTree, x, z), plan.Paving + 2, _planterTree);
    }

    /// The full column a square piece stands on, down into the rock below it.
    Column SquareGroundColumn(int x, int z, SquarePiece piece)
    {
        var raw = RawHeight(x, z);
        var rock = RockAt(x, z, raw);
        // The fill runs at least 3 deep, at least 3 below natural ground, and at least the piece's
        // own depth. Height 70 over ground 64 gives 9.
        var down = Math.Max(Math.Max(3, piece.Height - NaturalGround(x, z, true, 0).Item1 + 3), piece.Down);
        var column = new Column(piece.Height, piece.Top, piece.SubTop, piece.Filler, down, rock, null)
        {
            WaterTop = Math.Max(piece.WaterTop, 0),
            WaterBlock = piece.Dry ? _air : piece.River && piece.WaterTop > 0 ? _water : _saltWater,
            Building = piece.Building,
        };
        if (rock == _limestone)
        {
            var (floor, fold) = BasinLayers(x, z, piece.Height);
            column.BasinFloor = floor;
            column.Fold = fold;
        }
        if (piece.Tree)
        {
            column.TrunkTop = piece.Height + TrunkOf(_planterTree, x, z);
            column.TrunkBlock = _planterTree.Trunk;
        }
        return column;
    }

    /// How a square column looks from far away.
    FarLook? SquareFarLook(int x, int z)
    {
        if (PlainSquareColumn(x, z) is not { } piece) return null;
        // Water is shown from afar only when it stands above the piece's surface.
        return piece.River && piece.WaterTop > piece.Height
            ? new FarLook(piece.Height, piece.Top, piece.WaterTop, _water, _air, 0f, piece.Height)
            : new FarLook(piece.Height, piece.Top, int.MinValue, _air, _air, 0f, piece.Height);
    }

    /// A look at the river bank nearest the spawn, from three blocks back, facing the water.
    public SquareLookout? BanksLookout()
    {
        var plan = _square.Value;
        var (baseX, baseZ) = SpawnBase;
        const float scale = 0.5f;
        for (var reach = 1; reach <= 1000; reach++)
        {
            (int X, int Z, int Dx, int Dz, int D2)? level = null;
            for (var dx = -reach; dx <= reach; dx++)
            {
                var border = Math.Abs(dx) == reach;
                // On the ring's two end columns every dz is walked; in between only the top and
                // bottom cells are, so each step covers just the square ring at this reach.
                foreach (var dz in border
                    ? Enumerable.Range(-reach, 2 * reach + 1)
                    : new[] { -reach, reach })
                {
                    var x = baseX + dx;
                    var z = baseZ + dz;
                    var d2 = dx * dx + dz * dz;
                    // Within a ring the Euclidean-nearest bank wins, and the first ring with any
                    // bank ends the search.
                    var towards = level is null || d2 < level.Value.D2;
                    // The 0.08 margin widens the river test so cells just outside the water still
                    // count as bank.
                    if (towards && Math.Abs(RiverNoise(x, z)) < RiverWidth + 0.08 &&
                        BankFacing(plan, x, z) is { } bank)
                        level = (x, z, bank.Item1, bank.Item2, d2);
                }
            }
            if (level is { } l)
                return new SquareLookout(new Vector3(
                    (l.X - l.Dx * 3 + 0.5f) * scale,
                    (plan.Paving + 1) * scale + 0.01f,
                    (l.Z - l.Dz * 3 + 0.5f) * scale), YawOf(l.Dx, l.Dz));
        }
        return null;
    }
}
