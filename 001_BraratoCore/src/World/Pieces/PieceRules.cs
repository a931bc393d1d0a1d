/*
 * Holds the limits and checks for building with pieces. CanSet checks a piece's slot and part. It
 * then spreads members and posts into runs with RunStart and RunOf, and checks each space of the
 * run against blocks and existing pieces. Next it stages the run in a PieceOverlay, so fastening
 * and support are judged as if the piece were set, before it checks creatures in the way and
 * per-chunk limits. IsRung, CreatureStands and CreatureBlockedBy read pieces already set to answer
 * climbing, standing and collision questions.
 */
using System.Numerics;
using Brarato.Core.Items;

namespace Brarato.Core.World.Pieces;

/// <summary>
/// What may be built where. Every rule is about directions and ends, never compass points.
/// </summary>
public static class PieceRules
{
    /// <summary>
    /// CanSet checks these per chunk, and only when the world is a VoxelWorld whose chunk is
    /// loaded.
    /// </summary>
    public const int MostPiecesPerChunk = 8192;
    /// <summary>
    /// A part already in the chunk never counts as a new kind, so only a new part is refused once
    /// 255 kinds are there.
    /// </summary>
    public const int MostPartKindsPerChunk = 255;

    public const double EdgeZoneM = 0.15;
    public const double MiddleZoneM = 0.15;

    public const double SpanPerCmM = 0.25;
    public const double SpanStrengthMpa = 40;

    public const int SupportMostPieces = 4096;
    public const int SupportMostSpaces = 32;
    public const int SlopeSteps = 5;

    public const float StickDownM = 0.15f;
    public const float ClimbMps = 1.4f;
    public const float RungReachM = 0.15f;
    public const float ClimbFacingCos = 0.5f;
    public const float RungBelowFeetM = 0.1f;

    public const double MemberMostThickM = 0.25;
    public const double MemberLeastM = 0.49;
    public const double MemberMostM = 3;
    public const double LengthSlackM = 0.01;
    public const double PanelSquareSlackM = 0.01;

    public const float ClatterHeardM = 24f;

    public const int LockMostNames = 16;
    public const int SignLines = 3;
    public const int SignLineLength = 32;

    // At most three lines, every line at most thirty-two characters and none of them control characters.
    public static bool IsSignWords(string words)
    {
        // This splits on '\n' alone, so a '\r' stays in its line and fails the control check. An
        // empty string is one empty line and passes.
        var lines = words.Split('\n');
        return lines.Length <= SignLines && lines.All(l => l.Length <= SignLineLength && !l.Any(char.IsControl));
    }

    /// <summary>Where a member's run begins, walking back the way it was aimed.</summary>
    public static BlockPos RunStart(BlockPos space, Piece piece)
    {
        // Along is the piece's index in its run, so stepping back Along times gives the first
        // space. For example, an x-edge piece with Along 2 at (5,0,0) starts at (3,0,0). EdgeAxis
        // gives -1 for slots that aren't edges, which Step treats as z.
        var (dx, dy, dz) = Step(PieceSlots.EdgeAxis(piece.Slot));
        return space.Offset(-dx * piece.Along, -dy * piece.Along, -dz * piece.Along);
    }

    /// <summary>Every space it would stand in, and the piece there.</summary>
    public static IEnumerable<(BlockPos Space, Piece Piece)> RunOf(BlockPos space, Piece piece)
    {
        // Panels, slopes and members or posts of length one stand in just the given space,
        // unchanged.
        if (PieceSlots.KindOf(piece.Slot) is not (SlotKind.Member or SlotKind.Post) || piece.Length <= 1)
        {
            yield return (space, piece);
            yield break;
        }
        var start = RunStart(space, piece);
        var (dx, dy, dz) = Step(PieceSlots.EdgeAxis(piece.Slot));
        // Each yielded piece gets Along set to its own index. For example, Length 3 with Along 1
        // at (4,0,0) along x yields (3,0,0) with 0, (4,0,0) with 1 and (5,0,0) with 2.
        for (var i = 0; i < piece.Length; i++)
            yield return (start.Offset(dx * i, dy * i, dz * i), piece with { Along = (byte)i });
    }

    /// <summary>Why a piece may not be set there, or null.</summary>
    public static string? CanSet(IBlockReader world, BlockPos space, Piece piece,
        ItemRegistry items, Func<IReadOnlyList<(Vector3 Min, Vector3 Max)>, bool>? occupied = null)
    {
        // Out-of-range slot bytes and fitting slots are refused here with the same message as a
        // wrong part.
        if (!PieceSlots.IsSlot((byte)piece.Slot) || PieceSlots.KindOf(piece.Slot) == SlotKind.Fitting)
            return "A board or sheet goes on a face, a beam or rod along an edge or upright.";
        var part = PieceParts.Of(items, piece.Part);
        if (part == null) return PieceParts.Problem(items, piece.Part);
        if (part is PanelPart && PieceSlots.KindOf(piece.Slot) is not (SlotKind.Panel or SlotKind.Slope) ||
            part is MemberPart && PieceSlots.KindOf(piece.Slot) is not (SlotKind.Member or SlotKind.Post))
            return "A board or sheet goes on a face, a beam or rod along an edge or upright.";
        int segments = part is MemberPart m ? m.Segments : 1; // no length, one space
        // The run must be exactly as long as the part's segments, so a panel must have Length 1
        // and Along 0.
        if (piece.Length != segments || piece.Along >= segments)
            return "A board or sheet goes on a face, a beam or rod along an edge or upright.";

        // This is kept as a list because the run is walked again for the overlay, joints, support,
        // boxes and chunk counts.
        var run = RunOf(space, piece).ToList();
        foreach (var (s, p) in run)
        {
            var block = world.GetBlock(s);
            // Every space of the run must be a pieces block or an open block.
            if (!BlockRegistry.IsPieces(block) && !world.Blocks[block].IsOpen)
                return s == space ? "There's a block there." : "Its run would go into a block.";
            var there = world.PiecesAt(s);
            if (there?.At(p.Slot) != null) return "Something is already there.";
            // A slot can be free and still be blocked by a piece whose slot conflicts with it.
            if (there?.InTheWayOf(p.Slot) is { } way) return "It would run into the " + PieceParts.WordFor(items, way) + " there.";
        }
        // The overlay lets the joint and support checks see the new run in place without changing
        // the world.
        var overlay = new PieceOverlay(world);
        foreach (var (s, p) in run) overlay.Add(s, p);
        // Any one of the run with a hold is a run with one.
        var spaces = run.Select(r => r.Space).ToHashSet();
        var held = run.Any(r =>
        {
            var (joints, grounded) = PieceJoints.Of(overlay, r.Space, r.Piece);
            // A joint counts only if it leads out of the run's spaces or to another slot, so the
            // run's own segments holding each other are not a hold.
            return grounded || joints.Any(j => !spaces.Contains(j.Space) || j.Slot != piece.Slot);
        });
        if (!held) return "It needs something to fasten to.";

        // Support computed on the overlay, with the run's spaces.
        var unheld = PieceSupport.Unheld(overlay, spaces, items);
        // Only the new run being unheld refuses it; unheld pieces elsewhere in the result don't.
        if (unheld.Any(u => spaces.Contains(u.Space) && u.Piece.Slot == piece.Slot))
            return "Nothing would hold it there.";

        if (occupied != null)
        {
            var all = new List<(Vector3 Min, Vector3 Max)>();
            // The callback gets the boxes of the whole run at once.
            all.AddRange(run.SelectMany(r => PieceGeometry.Boxes(r.Space, r.Piece, part)));
            if (occupied(all)) return "Someone is in the way.";
        }
        if (world is VoxelWorld vw)
            foreach (var g in run.GroupBy(r => r.Space.Chunk))
            {
                var c = vw.TryGetChunk(g.Key);
                if (c == null) continue;
                // A run that crosses chunks is counted separately in each chunk.
                if (c.PieceCount + g.Count() > MostPiecesPerChunk)
                    return "This stretch of land can't hold any more pieces.";
                var kinds = c.PartKinds;
                if (!kinds.Contains(piece.Part) && kinds.Count >= MostPartKindsPerChunk)
                    return "This stretch of land holds too many kinds of part.";
            }
        return null;
    }

    /// <summary>A level member with no panel against either of its side faces.</summary>
    public static bool IsRung(IBlockReader world, BlockPos space, Piece piece)
    {
        // Posts fail the Member test, and uprights fail the axis test, so only level edges can be
        // rungs.
        if (PieceSlots.KindOf(piece.Slot) != SlotKind.Member || PieceSlots.EdgeAxis(piece.Slot) == 1) return false;
        var (plus, minus) = PieceSlots.FacesOf(piece.Slot);
        foreach (var face in new[] { plus, minus })
        {
            // Floor and ceiling faces are skipped; only side faces can make it a wall.
            if (PieceSlots.AxisOf(face) == 1) continue;
            if (world.PiecesAt(space)?.At(PieceSlots.Panel(face)) != null) return false;
            var (dx, dy, dz) = PieceSlots.Directions[face];
            // The same side can also be covered from the neighbouring space, by a panel on that
            // space's opposite face.
            if (world.PiecesAt(space.Offset(dx, dy, dz))
                ?.At(PieceSlots.Panel(PieceSlots.Opposite(face))) != null) return false;
        }
        return true;
    }

    /// <summary>A floor piece in the feet's space, or a ceiling piece or a slope in the space under it.</summary>
    public static bool CreatureStands(IBlockReader world, BlockPos feet)
    {
        if (world.PiecesAt(feet)?.At(PieceSlot.Floor) != null) return true;
        var under = feet.Offset(0, -1, 0);
        var set = world.PiecesAt(under);
        // Any slope in the space below counts, whichever way it rises.
        return set?.At(PieceSlot.Ceiling) != null
            || set != null && set.Any(p => PieceSlots.KindOf(p.Slot) == SlotKind.Slope);
    }

    /// <summary>The first piece a creature's volume reaches, or null.</summary>
    public static (BlockPos Space, Piece Piece)? CreatureBlockedBy(IBlockReader world,
        Vector3 min, Vector3 max, ItemRegistry? items = null)
    {
        const float eps = 0.001f;
        // The box is pulled in by eps before it is turned into spaces. The overlap test below uses
        // the same margin, so boxes that only touch don't count as blocking.
        var lo = BlockPos.FromMeters(min.X + eps, min.Y + eps, min.Z + eps);
        var hi = BlockPos.FromMeters(max.X - eps, max.Y - eps, max.Z - eps);
        // This returns early when no space in the range can hold pieces.
        if (!world.MayHavePieces(lo, hi)) return null;
        // The search goes y, then z, then x, so "first" means the lowest layer first.
        for (var y = lo.Y; y <= hi.Y; y++)
        for (var z = lo.Z; z <= hi.Z; z++)
        for (var x = lo.X; x <= hi.X; x++)
        {
            var s = new BlockPos(x, y, z);
            if (!BlockRegistry.IsPieces(world.GetBlock(s))) continue;
            var set = world.PiecesAt(s);
            if (set == null) continue;
            foreach (var p in set)
            {
                // A floor piece at the feet and a ceiling piece at the head are what the creature
                // stands on and under, not walls.
                if (p.Slot == PieceSlot.Floor && y == lo.Y || p.Slot == PieceSlot.Ceiling && y == hi.Y) continue;
                foreach (var (pMin, pMax) in PieceGeometry.Boxes(s, p, items))
                    if (pMin.X < max.X - eps && pMax.X > min.X + eps && pMin.Y < max.Y - eps && pMax.Y > min.Y + eps && pMin.Z < max.Z - eps && pMax.Z > min.Z + eps)
                        return (s, p);
            }
        }
        return null;
    }

    /// <summary>
    /// Any axis other than 0 or 1, including -1, steps along z.
    /// </summary>
    internal static (int X, int Y, int Z) Step(int axis) => axis switch { 0 => (1, 0, 0), 1 => (0, 1, 0), _ => (0, 0, 1) };
}
