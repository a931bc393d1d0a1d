using System.Numerics;

using Brarato.Core.Mechanisms;

namespace Brarato.Core.World.Pieces;

/// <summary>
/// One joint between a piece and a neighbouring piece: where the neighbour is, its slot,
/// whether the piece rests on it, and the gap between them.
/// </summary>
public readonly record struct PieceJoint(BlockPos Space, PieceSlot Slot, bool RestsOn, float Step)
{
    public BlockPos Space { get; init; } = Space;
    public PieceSlot Slot { get; init; } = Slot;

    /// <summary>Whether the piece rests on this neighbour.</summary>
    public bool RestsOn { get; init; } = RestsOn;

    /// <summary>The shortest gap in metres between the piece and this neighbour.</summary>
    public float Step { get; init; } = Step;

    public void Deconstruct(out BlockPos Space, out PieceSlot Slot, out bool RestsOn, out float Step)
    {
        Space = this.Space; Slot = this.Slot; RestsOn = this.RestsOn; Step = this.Step;
    }
}

/// <summary>
/// The joints a piece has to the pieces around it, and whether an anchor (solid terrain or a
/// mechanism fixture) backs it.
/// </summary>
public static class PieceJoints
{
    private static readonly float Size = 0.5f;

    /// <summary>The joints a piece has to its own space's pieces and to its neighbours', and
    /// whether an anchor backs it.</summary>
    public static (List<PieceJoint> Joined, bool Anchored) Of(
        IBlockReader world, BlockPos space, Piece piece)
    {
        var joined = new List<PieceJoint>();
        bool anchored = false;

        // The space's own pieces: an upright piece rests on the floor beside it.
        var pieces = world.PiecesAt(space);
        // Slots are compared, not instances, so the piece skips itself as the holder of its own
        // slot. Pieces sharing a space join with no gap.
        if (pieces is not null)
            foreach (var other in pieces)
                if (other.Slot != piece.Slot)
                    Record(space, other, restsOn: IsUpright(piece.Slot)
                        && other.Slot == PieceSlot.Floor, step: 0f, ref joined);

        // These are bitmasks: bit f of faces for each face 0..5, and bit e of edges for each edge
        // 0..11.
        var (faces, edges) = PieceSlots.Reaches(piece.Slot);

        // The neighbours across each face the piece reaches.
        for (int face = 0; face < 6; face++)
        {
            // The << operator binds tighter than &, so this tests bit `face`.
            if ((faces & 1 << face) == 0) continue;
            var (dx, dy, dz) = PieceSlots.Directions[face];
            var away = space.Offset(dx, dy, dz);
            var there = world.GetBlock(away);
            // An anchor block marks the piece anchored and holds no pieces to join.
            if (Anchors(world.Blocks[there])) { anchored = true; continue; }
            if (!BlockRegistry.IsPieces(there) || world.PiecesAt(away) is not { } holder) continue;
            // A neighbour joins only through the face turned back toward this piece.
            int opposite = PieceSlots.Opposite(face);
            // Only the neighbour across face 2 is rested on. The gap is 0 across the Y faces and a
            // full 0.5 across the others.
            foreach (var other in holder)
                if (PieceSlots.ReachesFace(other.Slot, opposite))
                    Record(away, other, restsOn: face == 2,
                        step: PieceSlots.AxisOf(face) == 1 ? 0f : Size, ref joined);
        }

        // The three neighbours round each edge the piece reaches.
        for (int edge = 0; edge < 12; edge++)
        {
            if ((edges & 1 << edge) == 0) continue;
            // Edge slots follow the six face slots, so edge e is slot 6 + e.
            var slot = (PieceSlot)(byte)(6 + edge);
            var (first, second) = PieceSlots.FacesOf(slot);
            // These are the three spaces round the edge: across the first face, across the second,
            // and diagonally across both.
            foreach (var (lowFirst, lowSecond) in new[]
            {
                (true, false), (false, true), (true, true),
            })
            {
                var (ax, ay, az) = lowFirst ? PieceSlots.Directions[first] : (0, 0, 0);
                var (bx, by, bz) = lowSecond ? PieceSlots.Directions[second] : (0, 0, 0);
                var away = space.Offset(ax + bx, ay + by, az + bz);
                var there = world.GetBlock(away);
                if (Anchors(world.Blocks[there])) { anchored = true; continue; }
                if (!BlockRegistry.IsPieces(there) || world.PiecesAt(away) is not { } holder) continue;
                // Each face crossed flips to its opposite, which gives the same edge as the
                // neighbour sees it.
                var seen = PieceSlots.EdgeOf(
                    lowFirst ? PieceSlots.Opposite(first) : first,
                    lowSecond ? PieceSlots.Opposite(second) : second)!.Value;
                // This is horizontal distance only: one sideways step gives 0.5, a step along both
                // X and Z about 0.707, and a purely vertical step 0.
                var secondStep = MathF.Sqrt(((ax + bx) * (ax + bx) + (az + bz) * (az + bz)) * Size * Size);
                // Resting only on the neighbour straight below.
                bool outside2Down = ax + bx == 0 && ay + by == -1 && az + bz == 0;
                foreach (var other in holder)
                    if (PieceSlots.ReachesEdge(other.Slot, seen))
                        Record(away, other, restsOn: outside2Down,
                            step: secondStep, ref joined);
            }
        }
        return (joined, anchored);
    }

    /// <summary>
    /// Whether any of the pieces reaches the given face.
    /// </summary>
    public static bool Reach(SpacePieces pieces, int face)
        => pieces!.Any(p => PieceSlots.ReachesFace(p.Slot, face));

    /// <summary>
    /// Whether two neighbours hold a piece across their common plane: both reach the face, or
    /// both reach the same edge along it seen from either side.
    /// </summary>
    public static bool JoinsAcross(SpacePieces here, SpacePieces there, int face)
    {
        int opposite = PieceSlots.Opposite(face);
        if (Reach(here, face) && Reach(there, opposite)) return true;
        foreach (var edge in PieceSlots.EdgesOf(face))
        {
            var (a, b) = PieceSlots.FacesOf(edge);
            // This is the edge's other face, the one not being crossed.
            int third = a == face ? b : a;
            // The edge's own image on the neighbour's side of `face`.
            var seen = PieceSlots.EdgeOf(opposite, third)!.Value;
            // The two sides join through an edge when this side reaches it and the neighbour
            // reaches its image.
            if (here.Any(p => PieceSlots.ReachesEdge(p.Slot, edge))
                && there.Any(p => PieceSlots.ReachesEdge(p.Slot, seen))) return true;
        }
        return false;
    }

    /// <summary>Whether a block may back a construction: a solid block, or a mechanism fixture.</summary>
    public static bool Anchors(BlockType block)
        => block.IsSolid
            || block.IsFixture && Mechanisms.MechanismParts.KindOfBlock(block.Key) != MechanismKind.Plain;

    /// <summary>
    /// Whether a piece stands upright: a panel off the horizontal plane, a vertical member, or
    /// a post.
    /// </summary>
    public static bool IsUpright(PieceSlot slot) => PieceSlots.KindOf(slot) switch
    {
        SlotKind.Panel => PieceSlots.AxisOf((byte)slot) != 1,
        SlotKind.Member => PieceSlots.EdgeAxis(slot) == 1,
        SlotKind.Post => true,
        _ => false,
    };

    private static void Record(BlockPos at, Piece other, bool restsOn, float step,
        ref List<PieceJoint> joined)
    {
        // There is at most one joint per neighbour space and slot. A repeat ORs RestsOn and keeps
        // the smaller gap.
        int i = joined.FindIndex(j => j.Space == at && j.Slot == other.Slot);
        if (i < 0) joined.Add(new PieceJoint(at, other.Slot, restsOn, step));
        else
        {
            var j = joined[i];
            joined[i] = j with
            {
                RestsOn = j.RestsOn || restsOn,
                Step = MathF.Min(j.Step, step),
            };
        }
    }
}
