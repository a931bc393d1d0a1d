using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// Laying a belt and reading one the player's already laid. None of this
/// places anything or reads the world itself; what it needs is asked of the caller.
/// </summary>
public static class BeltHelpers
{
    /// <summary>Step along a run at which it is sampled for solid ground, in metres.</summary>
    public const double SampleM = 0.1;
    /// <summary>A chain's reach, between two wheels, in metres.</summary>
    public const double ChainReachM = 3.0;
    /// <summary>
    /// The most a chain may bend from one pair of wheels to the next; ChainFrom compares it as a
    /// cosine, so 60 degrees is 0.5.
    /// </summary>
    public const double ChainTurnDegrees = 60.0;

    /// <summary>
    /// Evenly spaced rollers from one end of a lay to the other: the fewest
    /// gaps that keep each within <paramref name="maxSpacingM"/>, or one per
    /// block at most.
    /// </summary>
    public static IReadOnlyList<BlockPos> RowOfRollers(
        BlockPos start, BlockPos end, double maxSpacingM = 2.0)
    {
        int dx = end.X - start.X, dy = end.Y - start.Y, dz = end.Z - start.Z;
        int longest = Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz)));
        // Start and end in the same block give a single roller.
        if (longest == 0) return new[] { start };

        // Block distance halved to metres, at half a metre a block: dx 8, dz 6 is 10 blocks, or 5
        // m.
        double sizeApart = Math.Sqrt((double)(dx * dx + dy * dy + dz * dz)) / 2;

        // Fewest gaps with each at most the widest; more are added while
        // rounding to whole blocks still leaves a gap too wide.
        int gaps = Math.Max(1, Math.Min(longest, (int)Math.Ceiling(
            sizeApart / Math.Max(maxSpacingM, 0.5) - 1e-9)));

        while (true)
        {
            var spots = Enumerable.Range(0, gaps + 1).Select(i => start.Offset(
                Round(dx, i, gaps), Round(dy, i, gaps), Round(dz, i, gaps))).ToList();
            // Once there are as many gaps as blocks on the longest axis, each step moves at most
            // one block an axis, so the loop always ends.
            if (gaps >= longest
                || spots.Zip(spots.Skip(1), (a, b) => (a, b)).All(
                    pair => XzOne(pair.a, pair.b) <= maxSpacingM + 1e-9))
                return spots;
            gaps++;
        }
    }

    /// <summary>
    /// The wheels of a chain from the tail on: each next one is the nearest
    /// unused wheel on the same axis within reach that does not turn more
    /// than <see cref="ChainTurnDegrees"/> from the last bearing.
    /// </summary>
    public static IReadOnlyList<BlockPos> ChainFrom(
        BlockPos tail, Func<BlockPos, MechanismPart?> partAt, int axis)
    {
        // Reach in blocks: 3 m is 6 blocks.
        const int Reach = (int)(ChainReachM * 2);
        // A heading whose dot product with the last bearing is at most this turns 60 degrees or
        // more and is refused.
        double half = Math.Cos(ChainTurnDegrees * Math.PI / 180);

        var chain = new List<BlockPos> { tail };
        var used = new HashSet<BlockPos> { tail };
        (double X, double Y)? bearing = null;

        // A chain never holds more than 256 wheels.
        while (chain.Count < 256)
        {
            var last = chain[^1];
            BlockPos? next = null;
            double nextSpot = double.MaxValue;
            (double X, double Y) direction = default;

            for (int across = -Reach; across <= Reach; across++)
                for (int along = -Reach; along <= Reach; along++)
                {
                    double spot = Math.Sqrt(across * across + along * along);
                    // Axis-0 wheels are searched in the Y-Z plane, all others in X-Y.
                    var spot2 = axis == 0
                        ? last.Offset(0, along, across)
                        : last.Offset(across, along, 0);
                    if (spot == 0 || spot > Reach + 1e-9 || used.Contains(spot2)
                        || partAt(spot2) is not { Kind: PartKind.Wheel } wheel || wheel.Axis != axis)
                        continue;

                    var heading = (X: across / spot, Y: along / spot);
                    // The first step, with no bearing yet, may go any way; a turn of exactly 60
                    // degrees is refused.
                    if (bearing is { } b && b.X * heading.X + b.Y * heading.Y <= half + 1e-9) continue;

                    // Equal distances are settled by position, so the pick does not hang on scan
                    // order.
                    if (spot < nextSpot - 1e-9 || (spot < nextSpot + 1e-9 && next is { } taken && Before(spot2, taken)))
                    { next = spot2; nextSpot = spot; direction = heading; }
                }

            if (next is not { } found) break;
            chain.Add(found);
            used.Add(found);
            bearing = direction;
        }
        return chain;
    }

    /// <summary>The order to number a lay's wheels in: tail first, then back along it.</summary>
    public static IReadOnlyList<int> Order(int count, bool back) => back && count > 2
        ? Enumerable.Range(0, count).Concat(Enumerable.Range(1, count - 2).Reverse()).ToList()
        : Enumerable.Range(0, Math.Max(0, count)).ToList();

    /// <summary>
    /// Where along a run it first meets something solid, in words, or null
    /// if it meets nothing solid.
    /// </summary>
    public static string? RunsIntoTheGround(BeltPath path, IReadOnlyList<int> order, Func<BlockPos, bool> isSolid)
    {
        if (FirstInTheGround(path, isSolid) is not { } s) return null;
        return Where(path, order, s);
    }

    /// <summary>
    /// Where along a run something solid first is, sampled every
    /// <see cref="SampleM"/>, or null if nothing solid is on any of it.
    /// </summary>
    public static double? FirstInTheGround(BeltPath path, Func<BlockPos, bool> isSolid)
    {
        // Sampling stops short of LengthM, so the end point itself is never tested.
        for (double s = 0; s < path.LengthM; s += SampleM)
        {
            var point = path.PointAt(s);
            if (isSolid(BlockPos.FromMeters(point.X, point.Y, point.Z))) return s;
        }
        return null;
    }

    /// <summary>Between which two wheels a place along a run is, or which one it goes round.</summary>
    public static string Where(BeltPath path, IReadOnlyList<int> order, double s)
    {
        // Straight spans are half-open; a place in none of them lies on an arc.
        if (path.Segments.FirstOrDefault(span => s >= span.StartS && s < span.StartS + span.LengthM) is { } span)
            return $"between the {Ordinal(order[span.From])} and {Ordinal(order[span.To])} wheels";
        // Before every arc's start, the first arc is named.
        var arc = path.Arcs.LastOrDefault(a => a.StartS <= s) ?? path.Arcs[0];
        return $"round the {Ordinal(order[arc.Passage])} wheel";
    }

    public static string Ordinal(int index)
    {
        int n = index + 1;
        // Zero-based index: 0 is 1st, 21 is 22nd, 10, 11 and 111 are 11th, 12th and 112th.
        string suffix = n % 100 is 11 or 12 or 13 ? "th" : (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        // Invariant culture keeps the number's digits the same in every locale.
        return FormattableString.Invariant($"{n}{suffix}");
    }

    /// <summary>
    /// Away from zero rounds halves the same way both directions: 5 over 2 gaps gives 3 at the
    /// middle, -5 gives -3.
    /// </summary>
    static int Round(int whole, int i, int gaps)
        => (int)Math.Round(whole * (double)i / gaps, MidpointRounding.AwayFromZero);

    /// <summary>Between two wheels' middles, in metres.</summary>
    static double XzOne(BlockPos a, BlockPos b)
        => Math.Sqrt(Math.Pow(b.X - a.X, 2) + Math.Pow(b.Y - a.Y, 2) + Math.Pow(b.Z - a.Z, 2)) / 2;

    /// <summary>Whether one position comes before another, by X, then Y, then Z.</summary>
    static bool Before(BlockPos a, BlockPos b)
        => (a.X, a.Y, a.Z).CompareTo((b.X, b.Y, b.Z)) < 0;
}
