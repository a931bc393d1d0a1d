namespace Brarato.Core.World;

/// <summary>
/// Pollution kept per land square: fumes added at a point are shared among the squares
/// within reach, and every square is cleaned day by day by its living trees and its
/// bare ground. A square reads in bands by its kilograms a hectare.
/// </summary>
public sealed class LandSquares
{
    /// <summary>128 blocks to a square's edge.</summary>
    public const int SquareBlocks = 128;

    /// <summary>
    /// 128 blocks to 64 metres is two blocks a metre, so SquareOf and SquareAt name the same square
    /// for the same place.
    /// </summary>
    public const double SquareMeters = 64;
    /// <summary>
    /// 64 × 64 / 10000 = 0.4096 hectares a square.
    /// </summary>
    public const double SquareHectares = SquareMeters * SquareMeters / 10000;

    /// <summary>The radius (horizontal metres) fumes reach from their point.</summary>
    public const double ReachMeters = 100;

    /// <summary>One tree's cleaning, kilograms a day.</summary>
    public const double TreeCleansKgPerDay = 0.05;

    /// <summary>Ground open to the sky, kilograms a hectare a day.</summary>
    public const double GroundCleansKgPerHectarePerDay = 2;

    /// <summary>What turf is mined as.</summary>
    public const string BareEarth = "soil";

    /// <summary>Sample points per axis of a square.</summary>
    private const int Samples = 4;

    /// <summary>A square holding less than this is clean and dropped.</summary>
    private const double CleanBelowKg = 1e-06;

    private readonly Dictionary<(int X, int Z), double> _squares = new();

    public IReadOnlyDictionary<(int, int), double> Squares => _squares;

    public double TotalKg => _squares.Values.Sum();

    /// <summary>
    /// FloorDiv keeps negative blocks in their own square: block -1 lies in square -1, not 0.
    /// </summary>
    public static (int X, int Z) SquareOf(int x, int z) => (WorldMath.FloorDiv(x, SquareBlocks), WorldMath.FloorDiv(z, SquareBlocks));

    /// <summary>The square a horizontal metre point sits in.</summary>
    public static (int X, int Z) SquareAt(double xM, double zM) => ((int)Math.Floor(xM / SquareMeters), (int)Math.Floor(zM / SquareMeters));

    /// <summary>
    /// A square not held reads 0.
    /// </summary>
    public double KgIn((int X, int Z) square) => _squares.GetValueOrDefault(square);
    public double KgPerHectare((int X, int Z) square) => KgIn(square) / SquareHectares;
    public int Band((int X, int Z) square) => BandOf(KgPerHectare(square));

    /// <summary>The kilograms a hectare past which a square reads in the next band: 0 clear,
    /// then open, hazed, and beyond.</summary>
    public static IReadOnlyList<double> Bands { get; } = [2.0, 10.0, 40.0];

    /// <summary>
    /// This counts the bounds strictly passed: exactly 2.0 is band 0, 10.5 is band 2, and anything
    /// over 40 is band 3.
    /// </summary>
    public static int BandOf(double kgPerHectare) => Bands.Count(b => kgPerHectare > b);

    /// <summary>How far the haze runs, 0 at the first band's edge to 1 at the last's
    /// (40 kilograms a hectare).</summary>
    public static double HazeOf(double kgPerHectare) => Math.Clamp((kgPerHectare - Bands[0]) / (Bands[2] - Bands[0]), 0, 1);

    /// <summary>
    /// A null block isn't turf.
    /// </summary>
    public static bool IsTurf(BlockType? block) => block is { IsSolid: true, Grass: > 0, MinedAs: BareEarth };

    /// <summary>What a square's living trees and its bare ground clean a day: <see cref="TreeCleansKgPerDay"/>
    /// each tree, nothing for a negative count, and the square's hectares of ground.</summary>
    public static double CleansKgPerDay(double livingTrees) => Math.Max(0, livingTrees) * TreeCleansKgPerDay + GroundCleansKgPerHectarePerDay * SquareHectares;

    /// <summary>
    /// Add fumes: <paramref name="kg"/> split across the squares in reach in proportion
    /// to how many of each square's sample points lie within reach. Returns the squares
    /// the fumes reached.
    /// </summary>
    public IReadOnlyList<(int X, int Z)> AddFumes(double xM, double zM, double kg)
    {
        // The test is negated so that NaN also adds nothing, as do zero and negative kilograms.
        if (!(kg > 0 && double.IsFinite(kg) && double.IsFinite(xM) && double.IsFinite(zM))) return [];
        var weights = Reach(xM, zM);
        // All 16 samples of the point's own square lie within about 80 metres of it, so total is
        // at least 16 and never zero.
        var total = weights.Sum(r => r.Weight);
        foreach (var (square, weight) in weights)
        {
            // The shares sum to kg, up to rounding.
            _squares[square] = _squares.GetValueOrDefault(square) + kg * weight / total;
        }
        return [.. weights.Select(r => r.Square)];
    }

    /// <summary>The squares within <see cref="ReachMeters"/> of a point, each weighted by how
    /// many of its sample points (a four by four grid) lie within reach, west to east and
    /// south to north within each column.</summary>
    public static List<((int X, int Z) Square, int Weight)> Reach(double xM, double zM)
    {
        var result = new List<((int, int), int)>();
        var fromSquare = SquareAt(xM - ReachMeters, zM - ReachMeters);
        var toSquare = SquareAt(xM + ReachMeters, zM + ReachMeters);
        for (var x = fromSquare.X; x <= toSquare.X; x++)
        {
            for (var z = fromSquare.Z; z <= toSquare.Z; z++)
            {
                var count = 0;
                for (var i = 0; i < Samples * Samples; i++)
                {
                    // Sample centres sit 8, 24, 40 and 56 metres into the square along each axis.
                    var qx = x * SquareMeters + (i % Samples + 0.5) * (SquareMeters / Samples) - xM;
                    var qz = z * SquareMeters + (i / Samples + 0.5) * (SquareMeters / Samples) - zM;
                    // Comparing squared distances spares a square root.
                    if (qx * qx + qz * qz <= ReachMeters * ReachMeters) count++;
                }
                // A square the circle only grazes between samples gets nothing.
                if (count > 0) result.Add(((x, z), count));
            }
        }
        return result;
    }

    /// <summary>Clean every square for <paramref name="gameDays"/> game days by its
    /// <paramref name="livingTrees"/> and its ground; a square left below the clean mark is
    /// dropped. Returns the kilograms cleaned.</summary>
    public double Step(double gameDays, Func<int, int, double> livingTrees)
    {
        // Zero, negative or NaN days clean nothing.
        if (!(gameDays > 0)) return 0;
        var cleaned = 0.0;
        // A snapshot is needed because squares are removed and rewritten inside the loop.
        foreach (var (square, recorded) in _squares.ToList())
        {
            var cleaning = CleansKgPerDay(livingTrees(square.X, square.Z)) * gameDays;
            // Never counts more than the square held.
            cleaned += Math.Min(recorded, cleaning);
            // Anything under the clean mark, negatives included, is removed.
            if (recorded - cleaning < CleanBelowKg) _squares.Remove(square);
            else _squares[square] = recorded - cleaning;
        }
        return cleaned;
    }

    /// <summary>For a save to put back a square's count.</summary>
    public void Restore((int X, int Z) square, double kg)
    {
        // Restore uses the same floor as Step, so a restored square is one Step would keep.
        // Non-finite counts are ignored.
        if (double.IsFinite(kg) && kg >= CleanBelowKg) _squares[square] = kg;
    }

    public void Clear() => _squares.Clear();
}
