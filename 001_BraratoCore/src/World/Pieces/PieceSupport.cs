using Brarato.Core.Items;

namespace Brarato.Core.World.Pieces;

/// <summary>
/// Which pieces nothing holds up: a piece stands when it is anchored (solid ground or a mechanism
/// fixture backs it) or joined, piece to piece, to one that is.
/// </summary>
public static class PieceSupport
{
    /// <summary>
    /// The pieces in <paramref name="spaces"/>, and every piece joined to them, that no chain of
    /// joints ties to an anchor.
    /// </summary>
    public static IReadOnlyList<(BlockPos Space, Piece Piece)> Unheld(IBlockReader world, IEnumerable<BlockPos> spaces, ItemRegistry? items = null)
    {
        var unheld = new List<(BlockPos Space, Piece Piece)>();
        var seen = new HashSet<(BlockPos Space, PieceSlot Slot)>();

        foreach (var space in spaces)
        {
            foreach (var piece in world.PiecesAt(space) ?? SpacePieces.Empty)
            {
                if (seen.Contains((space, piece.Slot))) continue;

                // Everything joined to this piece, walked once; the group stands or falls together.
                var group = new List<(BlockPos Space, Piece Piece)>();
                var queue = new Queue<(BlockPos Space, Piece Piece)>([(space, piece)]);
                seen.Add((space, piece.Slot));
                bool anchored = false;

                while (queue.TryDequeue(out var at))
                {
                    group.Add(at);
                    var (joined, anchors) = PieceJoints.Of(world, at.Space, at.Piece);
                    anchored |= anchors;

                    foreach (var joint in joined)
                    {
                        if (!seen.Add((joint.Space, joint.Slot))) continue;
                        if (world.PiecesAt(joint.Space)?.At(joint.Slot) is { } next) queue.Enqueue((joint.Space, next));
                    }
                }

                if (!anchored) unheld.AddRange(group);
            }
        }

        return unheld;
    }
}
