using System.Numerics;

namespace Brarato.Core.World.Generation;

/// <summary>
/// The middle of a settlement: a mirror-symmetric square with its avenues, lampposts, planters,
/// fountains, paved plots and bridges.
///
/// <para>Positions are kept in the square's own frame: <c>a</c> counts blocks east of its middle and
/// <c>b</c> blocks south of it. <see cref="ToWorld"/> and <see cref="ToSquare"/> convert through the
/// site. Because the layout is mirror-symmetric the methods here fold their input with
/// <see cref="Mirror"/> first, so the same decoration serves all four arms.</para>
/// </summary>
public static class TownSquare
{
    /// <summary>Half the square.</summary>
    public const int Half = 500;

    /// <summary>Offset of the square's middle from the site's origin.</summary>
    public const int CrossingX = 68, CrossingZ = 124;

    /// <summary>Half a street's width across the middle of it.</summary>
    public const int AvenueHalf = 12;

    /// <summary>The cross's outer arms are masonry from here out to <see cref="Half"/>.</summary>
    public const int WallFrom = 498;

    /// <summary>The lampposts stand every <see cref="LampSpacing"/> blocks from <see cref="LampFirst"/> to <see cref="LampLast"/>.</summary>
    public const int LampFirst = 12, LampSpacing = 48, LampLast = 492;

    public const int LanternUp = 8;

    /// <summary>First square across each gap; planter <c>i</c> starts at <c>PlanterAlong + LampSpacing*i</c>.</summary>
    public const int PlanterFrom = 12, PlanterWide = 5, PlanterAlong = 34;

    public const int PlanterCount = 10;

    /// <summary>Extent of a fountain from its centre: the rim at <see cref="FountainReach"/> on an axis, cut off at <see cref="FountainCorner"/> diagonally.</summary>
    public const int FountainReach = 5, FountainCorner = 8;

    public const int PlotFrom = 110, PlotTo = 201;

    /// <summary>Steps from the water end of a bridge.</summary>
    public const int BridgeSteps = 4;

    /// <summary>The width of the bank the bridges rise from.</summary>
    public const int BankWide = 16;

    /// <summary>
    /// This range straddles the outer fountains at 250.
    /// </summary>
    public const int QuarterFrom = 246, QuarterTo = 253;

    /// <summary>
    /// Bounds are inclusive folded indices. Each band is 6 wide and the bands are 96 apart.
    /// </summary>
    public static IReadOnlyList<(int Lo, int Hi)> BridgeBands { get; } =
    [
        (106, 111),
        (202, 207),
        (298, 303),
        (394, 399)
    ];

    /// <summary>The five fountains: the centre one and one out along each arm.</summary>
    public static IReadOnlyList<(int East, int South)> Fountains { get; } =
    [
        (0, 0),
        (0, 250),
        (0, -250),
        (250, 0),
        (-250, 0)
    ];

    /// <summary>
    /// Each side gets three spans. -12..11 is the street's full 24 blocks, and -254..-247 folds
    /// onto 246..253.
    /// </summary>
    public static IReadOnlyList<SquareStairPlace> StairPlaces { get; } =
    [
        .. Enumerable.Range(0, 4).SelectMany(side => new[]
        {
            new SquareStairPlace(side, -12, 11),
            new SquareStairPlace(side, QuarterFrom, QuarterTo),
            new SquareStairPlace(side, -254, -247)
        })
    ];

    /// <summary>Folds a negative index into its mirror image — <c>t &lt; 0</c> is <c>-1 - t</c>.</summary>
    public static int Mirror(int t) => t >= 0 ? t : -1 - t;
    /// <summary>
    /// This is the inverse of Mirror for a given sign: Unmirror(11, false) is -12. Folding maps
    /// -1..-500 onto 0..499, so the halves meet between -1 and 0 without sharing a cell.
    /// </summary>
    public static int Unmirror(int m, bool positive) => positive ? m : -1 - m;

    /// <summary>A world position, as this square's own <c>(a, b)</c>.</summary>
    public static (int A, int B) ToSquare(MarketSite site, int x, int z)
    {
        (int east, int south) = site.ToLocal(x, z);
        return (east - TownSquare.CrossingX, south - TownSquare.CrossingZ);
    }

    /// <summary>This square's <c>(a, b)</c> back to a world position.</summary>
    public static (int X, int Z) ToWorld(MarketSite site, int a, int b) => site.ToWorld(a + TownSquare.CrossingX, b + TownSquare.CrossingZ);

    /// <summary>True when <c>(a, b)</c> is inside the square on both axes.</summary>
    public static bool Holds(int a, int b, int margin = 0) => Mirror(a) < TownSquare.Half + margin && Mirror(b) < TownSquare.Half + margin;

    /// <summary>True for the cross's walls — the outer tips of its arms.</summary>
    public static bool IsWall(int a, int b) => Holds(a, b) && (Mirror(a) >= WallFrom || Mirror(b) >= WallFrom);

    /// <summary>True for the outermost voxels of the square on either axis.</summary>
    public static bool IsOuterRing(int a, int b) => Holds(a, b) && (Mirror(a) == Half - 1 || Mirror(b) == Half - 1);

    /// <summary>True inside either street.</summary>
    public static bool IsAvenue(int a, int b) => Mirror(a) < AvenueHalf || Mirror(b) < AvenueHalf;

    /// <summary>True on the lamppost grid along one folded axis.</summary>
    public static bool OnLampLine(int m) => m >= LampFirst && m <= LampLast && (m - LampFirst) % LampSpacing == 0;

    /// <summary>Where a lamppost stands: on the lamp grid along both axes.</summary>
    public static bool IsLampPlace(int a, int b) => TownSquare.OnLampLine(Mirror(a)) && TownSquare.OnLampLine(Mirror(b));

    /// <summary>Every lamppost position, in all four quarters.</summary>
    public static IEnumerable<(int A, int B)> LampPlaces()
    {
        // Each axis has (492 - 12) / 48 + 1 = 11 places, so this yields 11 × 11 × 4 = 484
        // positions.
        for (int ma = LampFirst; ma <= LampLast; ma += LampSpacing)
        for (int mb = LampFirst; mb <= LampLast; mb += LampSpacing)
        foreach ((bool positiveA, bool positiveB) in new[] { (true, true), (false, true), (true, false), (false, false) })
            yield return (TownSquare.Unmirror(ma, positiveA), TownSquare.Unmirror(mb, positiveB));
    }

    /// <summary>The lantern on top of each lamppost, in world positions.</summary>
    public static IEnumerable<BlockPos> LampLanterns(MarketSite site) =>
        LampPlaces().Select(p => site.ToWorld(p.A + CrossingX, 7, p.B + CrossingZ));

    /// <summary>Every lit lantern: the lampposts' and the hall's plaza lamps.</summary>
    public static IEnumerable<BlockPos> LitLanterns(MarketSite site) =>
        LampLanterns(site).Concat(MarketHall.PlazaLamps.Select(l => site.ToWorld(l.Item1, l.Item2, l.Item3)));

    /// <summary>
    /// Indices of at most <paramref name="most"/> lamps within <paramref name="reach"/> of <paramref name="at"/>
    /// on the ground plane, nearest first.
    /// </summary>
    public static List<int> NearestLamps(IReadOnlyList<Vector3> lamps, Vector3 at, int most, float reach, Predicate<int>? standing = null, List<int>? into = null)
    {
        // A list passed in is reused and emptied first, so whatever it held from an earlier call
        // is lost.
        List<int> nearest = into ?? new List<int>(most + 1);
        nearest.Clear();
        float reachSq = reach * reach;
        for (var i = 0; i < lamps.Count; i++)
        {
            float distSq = FlatDistanceSq(lamps[i]);
            if (distSq > reachSq) continue;
            // Walk back past every kept lamp that is farther away. The strict comparison keeps an
            // earlier index ahead of an equally near one.
            int slot = nearest.Count;
            while (slot > 0 && FlatDistanceSq(lamps[nearest[slot - 1]]) > distSq) slot--;
            // A lamp that would land beyond the cap is skipped before standing is asked, so the
            // predicate only runs for lamps that would make the list.
            if (slot >= most || standing is not null && !standing(i)) continue;
            nearest.Insert(slot, i);
            // After the insert the list can briefly hold most + 1 entries; removing index most
            // drops the farthest.
            if (nearest.Count > most) nearest.RemoveAt(most);
        }

        return nearest;

        // Height is ignored, so only X and Z count toward reach.
        float FlatDistanceSq(Vector3 lamp) => (lamp.X - at.X) * (lamp.X - at.X) + (lamp.Z - at.Z) * (lamp.Z - at.Z);
    }

    /// <summary>
    /// Which part of a planter stands at <c>(a, b)</c>, with the planter's centre.
    /// </summary>
    public static (PlanterPart Part, int A, int B) PlanterAt(int a, int b)
    {
        int across = Mirror(a);
        int along = Mirror(b);
        // The first check finds planters beside the street that runs along b; the second swaps the
        // axes. The two cannot both match, because across is 12..16 in one and at least 34 in the
        // other.
        PlanterPart part = TownSquare.PlanterLocal(across, along);
        if (part != PlanterPart.None)
            return (part, TownSquare.Unmirror(PlanterFrom + 2, a >= 0), TownSquare.Unmirror(TownSquare.PlanterCenter(along), b >= 0));

        part = TownSquare.PlanterLocal(along, across);
        if (part != PlanterPart.None)
            return (part, TownSquare.Unmirror(TownSquare.PlanterCenter(across), a >= 0), TownSquare.Unmirror(PlanterFrom + 2, b >= 0));

        return (PlanterPart.None, 0, 0);
    }

    /// <summary>Which part of the fountain centred at <paramref name="centre"/> stands at <c>(a, b)</c>.</summary>
    public static FountainPart FountainAt(int a, int b, (int East, int South) centre)
    {
        // Offsets -1 and 0 both fold to 0, so the pedestal is 2 × 2 and the fountain spans offsets
        // -6..5, which is 12 blocks across.
        int da = Mirror(a - centre.East);
        int db = Mirror(b - centre.South);
        // The sum cuts the corners: (4, 4) is rim, while (5, 4) is outside.
        if (da > FountainReach || db > FountainReach || da + db > FountainCorner) return FountainPart.None;
        // Rim is tested before the inner parts, so the outline always wins.
        if (da == FountainReach || db == FountainReach || da + db == FountainCorner) return FountainPart.Rim;
        if (da == 0 && db == 0) return FountainPart.Pedestal;
        if (da <= 1 && db <= 1) return FountainPart.BowlRing;
        return FountainPart.Basin;
    }

    /// <summary>Which part of a paved plot stands at <c>(a, b)</c>.</summary>
    public static PlotPart PlotAt(int a, int b)
    {
        // Bounds are inclusive, so 110..201 is 92 blocks per folded axis. Cells on both edges
        // become bollards and cells on one edge become border.
        int ma = Mirror(a);
        int mb = Mirror(b);
        if (ma < PlotFrom || ma > PlotTo || mb < PlotFrom || mb > PlotTo) return PlotPart.None;
        bool edgeA = ma is PlotFrom or PlotTo;
        bool edgeB = mb is PlotFrom or PlotTo;
        return edgeA && edgeB ? PlotPart.Bollard : edgeA || edgeB ? PlotPart.Border : PlotPart.Inside;
    }

    /// <summary>
    /// What lies beside the square at the outside column <c>(a, b)</c>: the side it is on, how far
    /// out, the stair place that reaches it, and, on an avenue's line, the pavement it belongs to.
    /// </summary>
    public static SquareBeside Decide(MarketSite site, int a, int b)
    {
        // The farther-out axis decides the side; a corner column goes to a.
        bool acrossA = Mirror(a) >= Mirror(b);
        int across = acrossA ? a : b, along = acrossA ? b : a;
        var side = acrossA ? (a >= 0 ? StairSide.East : StairSide.West) : (b >= 0 ? StairSide.South : StairSide.North);
        int outward = Mirror(across) - Half;
        var (x, z) = ToWorld(site, a, b);
        var spot = new OutsideSpot(a, b, z, x, false, 0);
        SquareStairPlace? stair = StairPlaces.Any(p => p.Side == (int)side && along >= p.From && along <= p.To)
            ? StairPlaces.First(p => p.Side == (int)side && along >= p.From && along <= p.To)
            : null;
        var beside = new SquareBeside(stair, null, spot, side, outward, along);
        return Mirror(along) < AvenueHalf ? beside with { Pavement = beside } : beside;
    }

    public static bool InBridgeBand(int m) => BridgeBands.Any(band => m >= band.Lo && m <= band.Hi);

    /// <summary>How many steps up from the bank or a bridge's end <paramref name="m"/> is; 0 when on neither.</summary>
    public static int StepsFromBridge(int m)
    {
        // The bank rises from the street's edge: m of 12..15 gives 1..4.
        if (m >= AvenueHalf && m < BankWide) return m - AvenueHalf + 1;
        foreach ((int lo, int hi) in BridgeBands)
        {
            // The count grows away from the band: lo - 1 gives 1 and lo - 4 gives 4. Bands lie 96
            // apart, so at most one matches.
            if (m < lo && m >= lo - BridgeSteps) return lo - m;
            if (m > hi && m <= hi + BridgeSteps) return m - hi;
        }

        return 0;
    }

    public static bool OnBridgeEdge(int m) => BridgeBands.Any(band => m == band.Lo || m == band.Hi);

    /// <summary>
    /// This holds only once PlanterLocal has matched, so along is at least PlanterAlong. For
    /// example, along 130 gives run 96, planter 2 and centre 34 + 2 + 96 = 132.
    /// </summary>
    internal static int PlanterCenter(int along) => PlanterAlong + 2 + (along - PlanterAlong) / LampSpacing * LampSpacing;

    internal static PlanterPart PlanterLocal(int across, int along)
    {
        int run = along - PlanterAlong;
        if (across < PlanterFrom || across >= PlanterFrom + PlanterWide || run < 0 || run / LampSpacing >= PlanterCount
            || run % LampSpacing >= PlanterWide)
            return PlanterPart.None;

        int i = across - PlanterFrom;
        int j = run % LampSpacing;
        // The outer ring of the 5 × 5 is kerb, its middle is a tree and the other eight cells are
        // soil.
        if (i is 0 or 4 || j is 0 or 4) return PlanterPart.Kerb;
        return i == 2 && j == 2 ? PlanterPart.Tree : PlanterPart.Soil;
    }
}
