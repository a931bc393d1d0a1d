using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;

namespace Brarato.Core.Blueprints.Catalog;

/// <summary>
/// Copying a design out of what is laid: from a block, or one piece of a space.
/// A copy that would hold too many pieces or spread too far is refused.
/// </summary>
public static class DesignCopy
{
    extension((List<PieceJoint> Joined, bool Anchored) of)
    {
        private List<PieceJoint> joints => of.Joined;
    }

    /// <summary>Nothing to copy where the player aimed.</summary>
    public const string NothingToCopy = "Aim at a laid block or a piece you've built.";

    /// <summary>The reason a copy was refused for size.</summary>
    public static string TooBig(DesignLimits limits) =>
        $"That's too big to copy: a design can have at most {limits.MaxPieces} pieces " +
        $"within {limits.MaxSize} spaces each way.";

    /// <summary>
    /// The pieces of the design under the aim, placed relative to its lowest space: a block
    /// becomes the piece it lays as, a piece is copied without its corner and edge patterns.
    /// Null and a reason when nothing copies.
    /// </summary>
    public static (IReadOnlyList<BlueprintPiece>? pieces, string? error) From(
        BlueprintCatalog catalog, IBlockReader world, BlockPos start, PieceSlot? slot,
        ItemRegistry items)
    {
        // Only the pieces are given back; the origin and spaces are dropped.
        var (design, error) = Take(catalog, world, start, slot, items);
        return (design?.Pieces, error);
    }

    /// <summary>
    /// The design under the aim: its pieces, the space they are placed from, and every
    /// space it was taken from.
    /// </summary>
    public static (DesignCopied? design, string? error) Take(
        BlueprintCatalog catalog, IBlockReader world, BlockPos start, PieceSlot? slot,
        ItemRegistry items)
    {
        var limits = catalog.Design;

        // Something must be laid where the player aimed: a piece in the slot, or a block that lays as one.
        bool nothing = slot is { } aim
            ? PiecesAt(start)?.At(aim) is null
            : BlockPieceAt(start) is null;
        if (nothing)
            return (null, NothingToCopy);

        // The start is marked seen up front so it is never queued twice.
        var seen = new HashSet<BlockPos> { start };
        var queue = new Queue<BlockPos>([start]);
        var blocks = new List<BlockPos>();
        BlockPos low = start, high = start;
        int pieces = 0;
        // A breadth-first walk over every space joined to the start.
        while (queue.TryDequeue(out var at))
        {
            blocks.Add(at);
            var laid = PiecesAt(at);
            // A space of pieces counts each of its pieces, and a plain block counts as one.
            pieces += laid?.Count ?? 1;
            low = new BlockPos(Math.Min(low.X, at.X), Math.Min(low.Y, at.Y), Math.Min(low.Z, at.Z));
            high = new BlockPos(Math.Max(high.X, at.X), Math.Max(high.Y, at.Y), Math.Max(high.Z, at.Z));
            // The span is high minus low, so with a MaxSize of 16 a run of 16 spaces (span 15)
            // passes and a 17th refuses. Checking after each space stops an oversized structure
            // early.
            if (pieces > limits.MaxPieces || high.X - low.X >= limits.MaxSize
                || high.Y - low.Y >= limits.MaxSize || high.Z - low.Z >= limits.MaxSize)
                return (null, TooBig(limits));

            // The six face neighbours.
            for (int d = 0; d < 6; d++)
            {
                var (x, y, z) = PieceSlots.Directions[d];
                var other = at.Offset(x, y, z);

                // A block joins a neighbouring block. A piece space joins a block only where its
                // pieces reach that face. A block joins a piece space only if that space's pieces
                // reach back through the opposite face.
                bool bridgesTo = (laid is null || PieceJoints.Reach(laid, d)) && BlockPieceAt(other) is not null
                    || laid is null && PiecesAt(other) is { } across && PieceJoints.Reach(across, PieceSlots.Opposite(d));

                if (bridgesTo)
                    Adopt(other);
            }

            // Pieces also pull in the spaces their joints name.
            foreach (var each in laid ?? SpacePieces.Empty)
                foreach (var joined in PieceJoints.Of(world, at, each).joints)
                    Adopt(joined.Space);
        }

        // The design reads from its lowest space, row by row.
        var ordered = blocks.OrderBy(s => s.Y).ThenBy(s => s.Z).ThenBy(s => s.X).ToList();
        // The first space is the lowest row's first; the list is never empty because it always
        // holds the start.
        BlockPos origin = ordered[0];
        var taken = new List<BlueprintPiece>();
        foreach (var at in ordered)
        {
            // Offsets can be negative in X or Z: with an origin at (5,0,3), a space at (2,1,0)
            // sits at x -3.
            int x = at.X - origin.X, y = at.Y - origin.Y, z = at.Z - origin.Z;
            var here = PiecesAt(at);
            if (here is not null)
                taken.AddRange(here.Select(p => BlueprintPiece.Of(Copied(p), x, y, z, null)));
            else
                taken.Add(new BlueprintPiece(BlockPieceAt(at)!.Key, x, y, z));
        }
        return (new DesignCopied(taken, origin, ordered), null);

        PieceType? BlockPieceAt(BlockPos at) =>
            BlockPieceOf(catalog, world.Blocks[world.GetBlock(at)], items);

        // Only spaces whose block marks pieces are read as piece spaces.
        SpacePieces? PiecesAt(BlockPos at) =>
            BlockRegistry.IsPieces(world.GetBlock(at)) ? world.PiecesAt(at) : null;

        void Adopt(BlockPos at)
        {
            // Add is false for a space already seen, so each space is queued once.
            if (seen.Add(at))
                queue.Enqueue(at);
        }
    }

    /// <summary>
    /// The piece a block is a case of, or null when none is: a solid built block's own piece
    /// first, then a block piece that needs an item laying as that block.
    /// </summary>
    public static PieceType? BlockPieceOf(BlueprintCatalog catalog, BlockType block, ItemRegistry items) =>
        !block.IsSolid || !block.Built ? null
        : catalog.Pieces.FirstOrDefault(p => p.Kind == PieceKind.Block && p.Block == block.Key)
            ?? catalog.Pieces.FirstOrDefault(p => p.Kind == PieceKind.Block
                && p.Needs.Any(n => n.AnyOf is { } same
                    && same.Any(i => items.Contains(i) && items[i].LaysAs == block.Key)));

    /// <summary>A design copy's own piece: without its corner and edge patterns, keeping
    /// only whether it holds a light.</summary>
    static Piece Copied(Piece piece) => piece with
    {
        Fit = piece.Fit & ~(PieceFit.CornerPattern | PieceFit.EdgePattern),
        Light = PieceLight.Of(PieceLight.Holds(piece.Light), false),
    };
}

/// <summary>The pieces a copy took, with where it was taken from.</summary>
/// <param name="Pieces">Its pieces, placed relative to <paramref name="Origin"/>.</param>
/// <param name="Origin">The space the pieces are placed from: the first of <paramref name="Spaces"/>.</param>
/// <param name="Spaces">Every space the design came from, by height, then depth, then width.</param>
public sealed record DesignCopied(IReadOnlyList<BlueprintPiece> Pieces, BlockPos Origin, IReadOnlyList<BlockPos> Spaces);
