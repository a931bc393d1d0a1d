using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using static Brarato.Core.Circuits.Fixture;

namespace Brarato.Core.Mechanisms;

/// <summary>Which blocks a lift would carry, walked out from the cell it ties to.</summary>
/// <param name="Members">The tied block first, then what is joined to it.</param>
/// <param name="Riders">Loose solid blocks standing on the body: they go wherever the body does,
/// without being part of it.</param>
/// <param name="Heaps">Open cells over the body where a heap can be laid.</param>
/// <param name="TouchesAt">Where what is tied touches a block it neither takes nor goes
/// into.</param>
/// <param name="TooBig">The walk stopped at its cap, so what is here is only what it got to.</param>
/// <param name="Refusal">What the rope or the mover says instead of moving anything.</param>
public sealed record BodyPlan(
    IReadOnlyList<BlockPos> Members,
    IReadOnlyList<BlockPos> Riders,
    IReadOnlyList<BlockPos> Heaps,
    BlockPos? TouchesAt,
    bool TooBig,
    string? Refusal)
{
    /// <summary>Whether the lift goes ahead: nothing refused it.</summary>
    public bool Lifts => Refusal is null;
}

/// <summary>Which blocks a lift would carry, walked out from the cell it ties to.</summary>
public static class BodyFinder
{
    /// <summary>Why a rope will not lift a placed cell: it ties only to material still laid.</summary>
    public const string Unmoving =
        "A rope ties only to laid stone, stacked logs and the like.";

    /// <summary>Why a lift will not take what is both tied and built in: it touches what is
    /// beside it or over it, and lifting it would take that down as well.</summary>
    public const string BuiltIn =
        "It won't lift: it touches what's beside it or over it. "
        + "Leave a gap all round what you mean to lift.";

    /// <summary>Why a mover will not carry a placed cell: it carries only loose material.</summary>
    public const string MovesNothing =
        "Only laid stone, stacked logs and the like can be moved.";

    /// <summary>Why a mover will not carry what is built in: it touches what is beside it or over
    /// it, and carrying it would take that down as well.</summary>
    public const string BuiltInToMove =
        "It won't move: it touches what's beside it or over it. "
        + "Leave a gap all round what you mean to move.";

    /// <summary>The bound on the body a tie can carry into a mechanism.</summary>
    public static readonly string TooMany =
        FormattableString.Invariant($"It won't lift: more than {128} pieces are joined to it.");

    /// <summary>The same bound, where it is a mover that has found no way round it.</summary>
    public static readonly string TooManyToMove =
        FormattableString.Invariant($"It won't move: more than {128} pieces are joined to it.");

    private static readonly (int, int, int) Up = (0, 1, 0);

    /// <summary>Walks the blocks a lift would carry, starting at the one it ties.</summary>
    /// <remarks>
    /// The walk follows shared faces, so cell corners do not connect it. Loose solid blocks
    /// stacked on the body's block cells are carried as riders, and open cells above them that
    /// can take a heap are listed. A solid neighbour beside or over the body that is not carried
    /// and joins it makes the body built in.
    /// </remarks>
    /// <param name="blockAt">What is in a cell; air where nothing is.</param>
    /// <param name="partAt">The ground part standing in a cell, where one is.</param>
    /// <param name="roped">Whether the cell is tied with a rope, where it is a block head.</param>
    /// <param name="heap">Whether a wedge can be heaped in the cell.</param>
    /// <param name="piecesAt">The joints a cell carries, where the join is read off the pieces; a
    /// walk that supplies nothing here is the whole-block one.</param>
    public static BodyPlan Find(
        BlockPos tied,
        Func<BlockPos, BlockType> blockAt,
        Func<BlockPos, MechanismPart?> partAt,
        Func<BlockPos, bool> roped,
        Func<BlockPos, bool> heap,
        Func<BlockPos, SpacePieces?>? piecesAt = null)
    {
        // A mechanism part takes no rope, so it may not be what a rope is pulled on.
        if (partAt(tied) is not null || !blockAt(tied).Moves)
        {
            // A part or an unmoving block is refused before any walk, with every list empty.
            return new BodyPlan([], [], [], null, false, Unmoving);
        }

        // seen keeps walk order, tied first, for Members. seenSet answers membership and later
        // also holds riders.
        var seen = new List<BlockPos> { tied };
        var seenSet = new HashSet<BlockPos> { tied };

        // What stands in a cell: carried when it rides, refused when it stands free of the body.
        bool Moves(BlockPos at)
        {
            var part = partAt(at);
            // A part is judged by Rides with its cell's rope state, not by the block under it.
            return part is null ? blockAt(at).Moves : Rides(part, roped(at));
        }

        // A wheel on its side: the walk does not go down from it.
        bool Sideways(BlockPos at) =>
            partAt(at) is { Kind: PartKind.Wheel, Axis: 0 or 2 };

        // Whether the walk may pass from one cell into another: shared faces for joined blocks,
        // and the joints between loose spaces, one being at an edge others are joined to and the
        // other at the matching edge of its own.
        bool Joins(BlockPos from, BlockPos to, int face)
        {
            var fa = JointsAt(from);
            var fb = JointsAt(to);
            // With no joints known on either side, a shared face always joins. With joints on one
            // side only, that side alone is asked from its own view of the face, hence Opposite
            // for the far cell.
            return fa is null && fb is null ? true
                : fa is null ? PieceJoints.Reach(fb, PieceSlots.Opposite(face))
                : fb is null ? PieceJoints.Reach(fa, face)
                : PieceJoints.JoinsAcross(fa, fb, face);
        }

        // What stands in a cell, as far as the joints there are known.
        SpacePieces? JointsAt(BlockPos at) =>
            piecesAt is not null && BlockRegistry.IsPieces(blockAt(at).Id)
                ? piecesAt(at) ?? SpacePieces.Empty
                : null;

        // Walk the body through shared faces only.
        for (var i = 0; i < seen.Count; i++)
        {
            // seen grows while it is read, so the walk is breadth-first and each cell's faces are
            // tried once.
            for (var face = 0; face < Directions.Length; face++)
            {
                var (dx, dy, dz) = Directions[face];
                var at = seen[i].Offset(dx, dy, dz);

                // Only steps downward out of the wheel are skipped; the walk can still reach it
                // from below.
                if (dy < 0 && Sideways(seen[i]))
                {
                    continue;
                }

                if (seenSet.Contains(at) || !Moves(at) || !Joins(seen[i], at, face))
                {
                    continue;
                }

                // The cap is checked before adding, so Members holds at most 128. A 129th joined
                // cell refuses with riders and heaps empty.
                if (seen.Count >= 128)
                {
                    return new BodyPlan(seen, [], [], null, true, TooMany);
                }

                seen.Add(at);
                seenSet.Add(at);
            }
        }

        // What the body's block cells carry: loose solid material stacked on any of them that
        // is neither taken by the walk nor a part.
        var riders = new List<BlockPos>();
        var heaps = new List<BlockPos>();
        // Cells holding parts carry no riders.
        foreach (var at in seen.Where(m => partAt(m) is null))
        {
            var (ux, uy, uz) = Up;
            var above = at.Offset(ux, uy, uz);
            // The column stops at anything already carried, at a part, or at anything not both
            // loose and solid.
            while (!seenSet.Contains(above) && partAt(above) is null
                && blockAt(above) is { Loose: true, IsSolid: true })
            {
                // Members and riders count together against the same cap of 128.
                if (seen.Count + riders.Count >= 128)
                {
                    return new BodyPlan(seen, riders, heaps, null, true, TooMany);
                }

                riders.Add(above);
                // Marked as seen, so the built-in check does not count a rider as outside the
                // body.
                seenSet.Add(above);
                above = above.Offset(ux, uy, uz);
            }

            // The open cell over the stack, where a heap can be laid.
            if (!seenSet.Contains(above) && blockAt(above).IsOpen && heap(above))
            {
                heaps.Add(above);
            }
        }

        // A solid neighbour beside or over anything carried, not itself carried and joined to
        // it, makes the body built in.
        foreach (var at in seen.Concat(riders).Concat(heaps))
        {
            // Heaps are checked too, so an open heap cell against solid beside or above it refuses
            // the lift.
            for (var face = 0; face < Directions.Length; face++)
            {
                var (dx, dy, dz) = Directions[face];
                var other = at.Offset(dx, dy, dz);

                // What is underneath only holds the body up.
                if (dy < 0)
                {
                    continue;
                }

                // The first such neighbour in walk order becomes TouchesAt, with BuiltIn as the
                // refusal.
                if (!seenSet.Contains(other) && !blockAt(other).IsOpen && Joins(at, other, face))
                {
                    return new BodyPlan(seen, riders, heaps, other, false, BuiltIn);
                }
            }
        }

        // Nothing refused it, so Refusal is null and Lifts is true.
        return new BodyPlan(seen, riders, heaps, null, false, null);
    }

    /// <summary>Whether a part carried with a lift rides or is worked against what it stands on.</summary>
    /// <remarks>A wheel rides unless it is roped; spindles, belts, cogs and gears always ride;
    /// every other part does not.</remarks>
    public static bool Rides(MechanismPart part, bool roped) => part.Kind switch
    {
        PartKind.Wheel => !roped,
        PartKind.Spindle or PartKind.Belt or PartKind.Cog or PartKind.Gear => true,
        _ => false,
    };
}
