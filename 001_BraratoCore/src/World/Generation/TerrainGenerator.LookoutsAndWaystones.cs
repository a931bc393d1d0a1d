/*
 * Computes fixed viewpoints over the generated town square and places waystones along the square
 * lines at ±3600 and at their corners. PlotLookout and WallLookout read the lazily built square
 * plan and turn square cell coordinates into world positions and yaws through SquarePoint, Lookout
 * and YawOf. Waystones are placed on first request for a (side, step) key and cached in
 * _waystones, so Waystones, WaystoneNear and PlaceWaystone share one result per key. InitWard must
 * run before WaystoneColumn, which hands out the block columns it fills.
 */
using System.Collections.Concurrent;
using System.Numerics;

namespace Brarato.Core.World.Generation;

public sealed partial class TerrainGenerator : IChunkGenerator
{
    public static readonly (int X, int Z) WaterLookSpring = (6000, 20000);

    /// <summary>
    /// Tries 16 stand cells: two corner values on each axis, each mirrored or not. Cells on open
    /// paving are ranked first by whether the cell one step further out (Beside: 110 to 109, 201 to
    /// 202) holds a bollard, then by squared distance from the spawn cell centre. The winner faces
    /// the point at ±156 whose signs follow its mirror flags.
    /// </summary>
    public SquareLookout? PlotLookout()
    {
        var plan = _square.Value;
        var (sa, sb) = SpawnInSquare(plan);
        int[] corners = [110, 201];
        const double middle = 156;
        var best = from ma in corners
                   from mb in corners
                   from pa in new[] { true, false }
                   from pb in new[] { true, false }
                   let stand = (TownSquare.Unmirror(ma, pa), TownSquare.Unmirror(mb, pb))
                   let corner = (TownSquare.Unmirror(Beside(ma), pa), TownSquare.Unmirror(Beside(mb), pb))
                   where OpenPaving(plan, stand.Item1, stand.Item2)
                   orderby plan.Bollards.Contains(corner) ? 0 : 1, Squared(stand.Item1 + 0.5 - sa) + Squared(stand.Item2 + 0.5 - sb)
                   select (stand, (pa ? middle : -middle, pb ? middle : -middle));
        // Take(1) stops the ordered query at the first result, and an empty list means no stand
        // cell was open paving.
        var candidate = best.Take(1).ToList();
        if (candidate.Count == 0) return null;
        var ((sx, sz), (lx, lz)) = candidate[0];
        return Lookout(plan, sx + 0.5, sz + 0.5, plan.Paving + 1, SquarePoint(plan.Site, lx, lz));

        static int Beside(int m) => m == 110 ? m - 1 : m + 1;
    }

    /// <summary>
    /// Keeps stairs on the side that faces `facing`, preferring one starting at -12 and then the
    /// lowest From.
    /// </summary>
    public (SquareLookout Look, SquareStair Stair)? WallLookout(int facing)
    {
        var plan = _square.Value;
        var candidate = plan.Stairs.Where(s => TownSquareSideFacing(s.Place.Side) == facing)
            .OrderBy(s => s.Place.From == -12 ? 0 : 1).ThenBy(s => s.Place.From).ToList();
        if (candidate.Count == 0) return null;
        var stair = candidate[0];
        var place = stair.Place;
        // With Rise 5 the edge row is 498 - 5 - 2 = 491, and a flat stair uses 497.
        int top = stair.Rise > 0 ? 498 - stair.Rise - 2 : 497;
        double edge = TownSquare.Unmirror(top, place.Sign > 0) + 0.5;
        // Centre of the inclusive From..To span, e.g. From -12, To 11 gives (-12 + 11 + 1) / 2 =
        // 0.
        double middle = (place.From + place.To + 1) / 2.0;
        var (sx, sz) = SquarePoint(plan.Site,
            place.AcrossA ? edge : middle,
            place.AcrossA ? middle : edge);
        const float blockToWorld = 0.5f;
        // The 0.01 lift keeps the eye just above the paving surface, and yaw is `facing` quarter
        // turns.
        return (new SquareLookout(new Vector3(sx * blockToWorld, (plan.Paving + 1) * blockToWorld + 0.01f, sz * blockToWorld),
            facing * (float)(Math.PI / 2)), stair);
    }

    /// <summary>
    /// Rejects cells inside the river band (|RiverNoise| below RiverWidth counts as river), then
    /// matches the building on the column against the avenue or foot deck and its parapet.
    /// </summary>
    private bool IsDeck(SquarePlan plan, int a, int b, bool avenue)
    {
        var (x, z) = TownSquare.ToWorld(plan.Site, a, b);
        if (Math.Abs(RiverNoise(x, z)) >= RiverWidth
            || SquareColumn(x, z)?.Building is not { } under) return false;
        return avenue ? under == plan.AvenueDeck || under == plan.AvenueDeckParapet
            : under == plan.FootDeck || under == plan.FootDeckParapet;
    }

    private (int X, int Z)? BankFacing(SquarePlan plan, int x, int z)
    {
        // The bank cell must be dry, unbuilt, topped with _foundersPale and level with the paving.
        if (SquareColumn(x, z) is not { River: false, Building: null } bank || bank.Top != _foundersPale || bank.Height != plan.Paving) return null;
        (int X, int Z)[] sides = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        foreach (var (dx, dz) in sides)
        {
            if (SquareColumn(x + dx, z + dz) is not { River: true, Building: null } water || water.Height != plan.Bed) continue;
            // The three cells behind the bank, opposite the water, must also be open paving.
            if (Enumerable.Range(1, 3).All(i => { var (a, b) = TownSquare.ToSquare(plan.Site, x - dx * i, z - dz * i); return OpenPaving(plan, a, b); })) return (dx, dz);
        }
        return null;
    }

    private bool OpenPaving(SquarePlan plan, int a, int b)
    {
        var (x, z) = TownSquare.ToWorld(plan.Site, a, b);
        // A cell counts only if it is dry, has no building or tree, and sits exactly at paving
        // height.
        return SquareColumn(x, z) is { River: false, Building: null, Tree: false } column && column.Height == plan.Paving;
    }

    private static SquareLookout Lookout(SquarePlan plan, double a, double b, int feet, (float X, float Z) towards)
    {
        const float blockToWorld = 0.5f;
        var (sx, sz) = SquarePoint(plan.Site, a, b);
        return new SquareLookout(new Vector3(sx * blockToWorld, feet * blockToWorld + 0.01f, sz * blockToWorld), YawOf(towards.X - sx, towards.Z - sz));
    }

    /// <summary>
    /// Square coordinates are offset by (68, 124) before the site transform, and the height is
    /// discarded.
    /// </summary>
    private static (float X, float Z) SquarePoint(MarketSite site, double a, double b) { var (x, _, z) = site.ToWorld((float)(a + 68), 0, (float)(b + 124)); return (x, z); }

    private (double A, double B) SpawnInSquare(SquarePlan plan)
    {
        var (bx, bz) = SpawnBase;
        var (a, b) = TownSquare.ToSquare(plan.Site, bx, bz);
        return (a + 0.5, b + 0.5);
    }

    /// <summary>Yaw, zero due north along minus z.</summary>
    private static float YawOf(float x, float z) { float yaw = MathF.Atan2(-x, -z); return yaw < 0 ? yaw + 2 * MathF.PI : yaw; }

    private static double Squared(double value) => value * value;

    private void InitWard()
    {
        var founders = Id("founders_stone");
        var darkFounders = Id("founders_dark_stone");
        var pale = Id("ward_stone");
        var crystal = Id("ward_crystal");
        // Plinth fills every column outside the shaft. The plain shaft has 10 entries ending in
        // crystal, the corner shaft has 13, and the corner heart appends two more crystals.
        _wardPlinth = [
            founders,
        ];
        _wardShaft = [
            founders, darkFounders,
            pale, pale,
            darkFounders, darkFounders,
            darkFounders, darkFounders,
            founders, crystal,
        ];
        _wardCornerShaft = [
            founders, darkFounders,
            pale, pale,
            darkFounders, darkFounders,
            darkFounders, darkFounders,
            darkFounders, darkFounders,
            pale, darkFounders,
            founders,
        ];
        _wardCornerHeart = [.. _wardCornerShaft, crystal, crystal];
    }

    public IEnumerable<Waystone> Waystones
    {
        get
        {
            // Sides 0 to 3 run steps -WaystoneSteps to WaystoneSteps inclusive, skipping keys
            // where no stone fits.
            for (int side = 0; side < 4; side++)
            for (int step = -WaystoneSteps; step < WaystoneSteps + 1; step++)
                if (WaystoneAt(side, step) is { } stone) yield return stone;
            if (WaystoneAt(4, 0) is { } centre) yield return centre;
            if (WaystoneAt(4, 1) is { } quays) yield return quays;
        }
    }

    public Waystone? WaystoneNear(int x, int z, int margin = 0)
    {
        int edge = 3 + margin;
        // Each test checks that a coordinate lies within 3 + margin of the ±3600 line and that the
        // other coordinate is within the line's extent. Both holding means a corner, indexed 0 to
        // 3 by x > 0 (bit 0) and z > 0 (bit 1).
        bool plazaX = Math.Abs(Math.Abs(x) - 3600) <= edge && Math.Abs(z) <= 3600 + edge;
        bool plazaZ = Math.Abs(Math.Abs(z) - 3600) <= edge && Math.Abs(x) <= 3600 + edge;
        if (!plazaX && !plazaZ) return null;
        return (plazaX && plazaZ ? WaystoneAt(4, (x > 0 ? 1 : 0) + (z > 0 ? 2 : 0))
            : plazaX ? WaystoneAt(x > 0 ? 0 : 1, Along(z))
            : WaystoneAt(z > 0 ? 2 : 3, Along(x)))
            is { } stone && stone.Near(x, z, margin) ? stone : null;

        // Steps are 128 apart: z = 260 gives Round(2.03) = 2, and Math.Round sends midpoints such
        // as 0.5 to the even step.
        static int Along(int along) => Math.Clamp((int)Math.Round(along / 128d), -WaystoneSteps, WaystoneSteps);
    }

    private ushort[] WaystoneColumn(Waystone stone, int x, int z)
    {
        if (!stone.InShaft(x, z)) return _wardPlinth;
        // Two-wide stones use the plain shaft. On a wider stone, offsets 1 and 2 on both axes are
        // the inner 2×2 heart.
        return stone.Wide == 2 ? _wardShaft
            : (x - stone.X) is 1 or 2 && (z - stone.Z) is 1 or 2 ? _wardCornerHeart
            : _wardCornerShaft;
    }

    private Waystone? WaystoneAt(int side, int step)
        => _waystones.TryGetValue((side, step), out var found) ? found : _waystones.GetOrAdd((side, step), key => PlaceWaystone(key.Item1, key.Item2));

    private Waystone? PlaceWaystone(int side, int step)
    {
        if (side == 4)
        {
            // Step bit 0 picks the sign of x and bit 1 the sign of z, and the 4-wide stone is
            // anchored at -2 so it centres on the corner.
            int x = (step & 1) == 1 ? 3600 : -3600, z = (step & 2) == 2 ? 3600 : -3600;
            return WaystoneFits(x - 2, z - 2, 4) ? new Waystone(x - 2, z - 2, 4, NaturalGround(x - 2, z - 2, true).Height) : null;
        }
        // A 2-wide stone at 3599 covers 3599..3600, and at -3601 covers -3601..-3600.
        int from = side is 0 or 2 ? 3599 : -3601;
        // Offsets run 0, 2, -2, 4, -4, 6, -6, 8, -8, searching outward from the step.
        for (int offset = 0; offset <= 8; offset = offset > 0 ? -offset : 2 - offset)
        {
            // The -1 makes the step-0 stone cover -1..0.
            int along = step * 128 + offset - 1;
            var stone = side < 2 ? PlaceClear(from, along, 2) : PlaceClear(along, from, 2);
            if (stone != null) return stone;
        }
        return null;

        Waystone? PlaceClear(int x, int z, int wide)
            => WaystoneFits(x, z, wide) ? new Waystone(x, z, wide, NaturalGround(x, z, true).Height) : null;
    }

    private bool WaystoneFits(int x, int z, int wide)
    {
        int lowest = NaturalGround(x, z, true).Height;
        // Scans the footprint plus a one-cell ring, 16 columns for width 2, each of which must be
        // dry, above zero and within 2 of the anchor height.
        for (int dz = -1; dz <= wide; dz++)
        for (int dx = -1; dx <= wide; dx++)
        {
            var (height, _, water) = NaturalGround(x + dx, z + dz, true);
            if (water || height <= 0 || Math.Abs(height - lowest) > 2) return false;
        }
        return true;
    }

    private static readonly (double BankX, double BankZ, uint Seed)[] WornSets =
    [
        (400, 90, 0x6A11E5), (160, 36, 0x6A11F5), (64, 8, 0x6A1205),
    ];

    private static readonly (int XSign, int ZSign)[] BankSides = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    private readonly partial record struct Climate(Biome Biome, double Band, double Rain);
}
