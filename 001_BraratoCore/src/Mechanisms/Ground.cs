using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Mechanisms;

/// <summary>
///     The ground: the height a body stands at, what is under its wheels, and how easily they turn.
/// </summary>
/// <remarks>
///     <para>
///     A body stands on the tallest solid block top, piece top, or deck top under its footprint that lies no
///     higher than a small step above its feet. Pieces may keep a slope, which gives the downhill direction.
///     </para>
///     <para>
///     Where the body is not on a deck, a block edge or a deck a little higher beside it lets the body ride
///     up the ramp its own footprint makes against that edge. Nothing found below answers nothing.
///     </para>
/// </remarks>
public static class Ground
{
    extension((Vector3 Min, Vector3 Max) bounds)
    {
        private Vector3 High => bounds.Max;
    }

    /// <summary>How many block columns a search looks down.</summary>
    private const int LooksDown = 8;

    /// <summary>The resistance above which loose matter is loose ground.</summary>
    private const double SoftResistance = 0.5;

    /// <summary>The resistance above which loose matter is soft ground.</summary>
    private const double SlickResistance = 0.2;

    /// <summary>A hair of height, the tolerance every comparison of tops uses.</summary>
    private const float Level = 0.0001f;

    /// <summary>How far above a body's feet its own ground is read from.</summary>
    private const float OwnGroundM = 0.001f;

    /// <summary>How high above a body's feet a top may lie and still be stood on.</summary>
    private static readonly float SweptInM = 0.101f;

    /// <summary>The size of a block, in metres.</summary>
    private static readonly float Size = 0.5f;

    /// <summary>
    ///     The ground a block makes: loose blocks give way by their resistance; anything fixed lies hard.
    /// </summary>
    public static GroundKind Of(BlockType block) => block switch
    {
        { Loose: true, Resistance: null or > SoftResistance } => GroundKind.Loose,
        { Loose: true, Resistance: > SlickResistance } => GroundKind.Soft,
        { Loose: true } => GroundKind.Slick,
        _ => GroundKind.Hard
    };

    /// <summary>
    ///     How much of the wheel turn is spent getting the body along: the share the ground leaves the
    ///     rolling.
    /// </summary>
    public static double Rolling(GroundKind kind) => MechanismRules.GroundRolling[(byte)kind];

    /// <summary>How well that ground takes a wheel's grip, for stone or wooden wheels.</summary>
    public static double Grip(GroundKind kind, bool stone)
        => (stone ? MechanismRules.StoneGrip : MechanismRules.WoodGrip)[(byte)kind];

    /// <summary>Whether a block is dense enough to slide as stone.</summary>
    public static bool SlidesAsStone(BlockType block) => block.DensityKgM3 >= 1000d;

    /// <summary>
    ///     The top of the first solid block in a column at or below <paramref name="from" />, and that block,
    ///     or none within the search depth.
    /// </summary>
    public static (float Top, ushort Block)? TopOf(int x, int z, float from, IBlockReader world)
    {
        // A NaN or infinite start has no cell to search from, so it finds nothing.
        if (!float.IsFinite(from)) return null;
        // The search starts in the cell holding from: from 1.2 gives cell 2, and cells 2 down to
        // -5 are read.
        int lowest = (int)MathF.Floor(from / Size);
        for (int y = lowest; y > lowest - LooksDown; y--)
        {
            ushort block = world.GetBlock(new BlockPos(x, y, z));
            // A solid cell y tops out at (y + 1) × 0.5, so cell 2 gives 1.5. That top can lie
            // above from, so callers check it.
            if (world.Blocks.IsSolid(block)) return ((y + 1) * Size, block);
        }

        return null;
    }

    /// <summary>
    ///     The ground under a body's footprint at or below its feet, or none where nothing holds it up. Every bound
    ///     is computed in single precision, because positions are single precision and a block's exact edge must
    ///     assign it the same ground on every read.
    /// </summary>
    public static Support? Under(TurnedBox foot, IBlockReader world,
        IReadOnlyList<Deck>? decks = null, ItemRegistry? items = null)
    {
        (Vector3 low, Vector3 high) = foot.Bounds;
        // Any NaN or infinite bound makes the sum non-finite, so this one test turns away a
        // footprint with any bad coordinate.
        if (!float.IsFinite(low.X + low.Y + low.Z + high.X + high.Y + high.Z)) return null;

        float level = low.Y;
        // One block: how far above the ground a deck or block edge may lie and still be ridden up.
        float climb = 0.5f;
        float climbLimit = level + climb + OwnGroundM;
        int x0 = (int)MathF.Floor(low.X / Size);
        int x1 = (int)MathF.Floor(high.X / Size);
        int z0 = (int)MathF.Floor(low.Z / Size);
        int z1 = (int)MathF.Floor(high.Z / Size);
        // The pieces search starts in the cell holding the highest top that can be stood on: feet
        // at 1.0 give floor(2.202) = 2.
        int cellBelow = (int)MathF.Floor((level + SweptInM) / Size);

        // Whether the cells the search could touch hold any pieces at all.
        bool pieces = world.MayHavePieces(new BlockPos(x0, cellBelow - LooksDown, z0),
            new BlockPos(x1, cellBelow, z1));

        // The ground, every column under the footprint: the tallest block top or piece top that lies no
        // higher than a step above the feet. The columns met are remembered for the edge search below.
        var met = new HashSet<(int X, int Z)>();
        (float Top, ushort Block)? answer = null;
        PieceSlot? slope = null;
        for (int x = x0; x <= x1; x++)
        for (int z = z0; z <= z1; z++)
        {
            // The bounds are axis-aligned, so a turned footprint can miss corner columns. Those
            // give no ground and are not remembered as met.
            if (!foot.Overlaps(Column(x, z, low.Y, high.Y), Level)) continue;
            met.Add((x, z));
            // Only tops up to 0.101 above the feet count. With feet at 1.0, a top at 1.1 is stood
            // on and a block top at 1.5 is not.
            if (TopOf(x, z, level + OwnGroundM, world) is { } ground &&
                ground.Top <= level + SweptInM &&
                (answer is not { } held || ground.Top > held.Top))
            {
                answer = ground;
                // A block top that wins clears any slope left by a lower piece in an earlier
                // column.
                slope = null;
            }

            // Pieces must be strictly taller to win, so at an equal height the block top and its
            // flat ground are kept.
            if (pieces &&
                PiecesTop(x, z, (low.X, low.Z, high.X, high.Z), level + SweptInM, cellBelow, world,
                    items) is { } piece &&
                (answer is not { } holding || piece.Top > holding.Top))
            {
                answer = (piece.Top, piece.Block);
                slope = piece.Slope;
            }
        }

        // The decks the footprint crosses: the tallest within reach of the feet wins, as the ground does.
        if (decks == null) decks = [];
        var on = new bool[decks.Count];
        var stepping = false;
        for (int index = 0; index < decks.Count; index++)
        {
            float top = decks[index].Box.Bounds.High.Y;
            if (!foot.Overlaps(Footprint(decks[index].Box, low.Y, high.Y), Level)) continue;
            on[index] = true;
            // Decks count from 4 m (eight blocks) below the feet up to 0.101 above, the same depth
            // the block search reaches.
            if (top <= level + SweptInM && top >= level - LooksDown * Size &&
                (answer is not { } standing || top > standing.Top))
            {
                answer = (top, decks[index].Block);
                slope = null;
                // Once a deck is stood on, the block-edge search is skipped. Ramps onto other
                // decks still apply.
                stepping = true;
            }
        }

        if (answer is not { } found) return null;

        // A sloped piece is returned as it is: its own downhill, slope 1 and hard ground. No ramp
        // onto a nearby deck or edge is looked for.
        if (slope is { } kept)
        {
            Vector3 fall = PieceGeometry.SlopeDownhill(kept);
            return new Support(found.Top, new Vector2(fall.X, fall.Z), 1f, found.Block, GroundKind.Hard);
        }

        float best = found.Top;
        Vector2 downhill = Vector2.Zero;
        ushort block = found.Block;
        float steepness = 0f;
        // Ramps rise one metre per metre of gap between the footprint and the edge.
        float grade = 1f;

        // Decks beside the footprint, up to a block higher: the body rides up the ramp its footprint makes
        // against the deck's edge.
        for (int index = 0; index < decks.Count; index++)
        {
            float top = decks[index].Box.Bounds.High.Y;
            float step = top - found.Top;
            // A deck counts only if it is not under the footprint, is higher than the ground by
            // more than a hair but at most a block, and lies within the climb limit. The negated
            // test also turns away a NaN step.
            if (on[index] || !(step > Level) || step > Size + Level || top > climbLimit) continue;
            (float gap, Vector2 toward) = foot.FootprintGap(decks[index].Box);
            float reached = top - gap * grade;
            // With ground at 1.0, a deck at 1.4 and a gap of 0.35, reached is 1.05. The gap is
            // under the 0.4 step, and with feet at 1.0 the value 1.05 is within reach, so the body
            // stands at 1.05.
            if (gap * grade < step && reached > best + Level && reached <= level + SweptInM)
            {
                block = decks[index].Block;
                steepness = grade;
                downhill = toward;
                // Raising best means a later candidate must reach higher, so the highest ramp wins
                // and its block sets the ground kind.
                best = reached;
            }
        }

        // Block edges one block above the ground, in the columns around the footprint, do the same.
        if (!stepping)
        {
            // The search widens by one block each way, so only edges within a block of the
            // footprint can form a ramp.
            int edgeX0 = (int)MathF.Floor((low.X - climb) / Size);
            int edgeX1 = (int)MathF.Floor((high.X + climb) / Size);
            int edgeZ0 = (int)MathF.Floor((low.Z - climb) / Size);
            int edgeZ1 = (int)MathF.Floor((high.Z + climb) / Size);
            for (int x = edgeX0; x <= edgeX1; x++)
            for (int z = edgeZ0; z <= edgeZ1; z++)
            {
                // Columns under the footprint already gave their ground and are not treated as
                // edges.
                if (met.Contains((x, z)) || TopOf(x, z, climbLimit, world) is not { } edge) continue;
                // Only a block top exactly one block above the ground, within a hair, is a
                // climbable edge.
                if (MathF.Abs(edge.Top - (found.Top + Size)) > Level || edge.Top > climbLimit) continue;
                (float gap, Vector2 toward) =
                    foot.FootprintGap((x * Size, z * Size, (x + 1) * Size, (z + 1) * Size));
                float reached = edge.Top - gap * grade;
                if (gap * grade < Size && reached > best + Level && reached <= level + SweptInM)
                {
                    block = edge.Block;
                    steepness = grade;
                    downhill = toward;
                    best = reached;
                }
            }
        }

        // With no ramp, downhill is zero and the slope is 0. The ground kind comes from whichever
        // block won.
        return new Support(best, downhill, steepness, block, Of(world.Blocks[block]));
    }

    /// <summary>
    ///     The top of the pieces in a column under a footprint, the block holding them, and their slope if any;
    ///     none where a solid block comes first or nothing is found within the search depth.
    /// </summary>
    private static (float Top, ushort Block, PieceSlot? Slope)? PiecesTop(int x, int z,
        (float X0, float Z0, float X1, float Z1) footprint,
        float below, int from, IBlockReader world, ItemRegistry? items)
    {
        for (int y = from; y > from - LooksDown; y--)
        {
            var position = new BlockPos(x, y, z);
            ushort block = world.GetBlock(position);
            // A solid block above the pieces hides them, and that column's ground then comes from
            // the block search.
            if (world.Blocks.IsSolid(block)) return null;
            if (BlockRegistry.IsPieces(block) && world.PiecesAt(position) is { } pieces &&
                PieceGeometry.TopAndSlopeUnder(position, pieces, footprint, below, items) is { } top)
                return (top.Item1, block, top.Item2);
        }

        return null;
    }

    /// <summary>
    ///     The column of a unit square over a height span, in single precision as everywhere a block boundary is
    ///     taken.
    /// </summary>
    private static TurnedBox Column(int x, int z, float low, float high)
        => TurnedBox.Of((new Vector3(x * Size, low, z * Size), new Vector3((x + 1) * Size, high, (z + 1) * Size)));

    /// <summary>
    ///     The footprint of a deck over a height span: the deck's box with its height replaced by the span.
    /// </summary>
    private static TurnedBox Footprint(TurnedBox deck, float low, float high)
    {
        // When Square is false, the deck keeps its centre, half sizes and heading, and only its
        // vertical centre and half height are set to the span.
        if (!deck.Square)
        {
            var centre = deck.Centre;
            centre.Y = (low + high) / 2;
            var half = deck.Half;
            half.Y = (high - low) / 2;
            return new TurnedBox(centre, half, deck.Heading);
        }

        (Vector3 cornerLow, Vector3 cornerHigh) = deck.Bounds;
        // Otherwise the box is rebuilt from its corners, with the span as its height.
        cornerLow.Y = low;
        cornerHigh.Y = high;
        return TurnedBox.Of((cornerLow, cornerHigh));
    }
}
