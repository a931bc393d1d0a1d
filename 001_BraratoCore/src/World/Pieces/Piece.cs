/*
 * Describes a placed piece and works out where the player's aim would put a new one. A Piece packs
 * its slot, run length, position along the run, swing bits and light bits. Turned rotates a piece
 * about the vertical and keeps the run and hinge edge consistent. PieceAim casts a ray from the
 * eye and picks the space to build into. It chooses a default slot from where the ray leaves that
 * space, collects every other candidate slot that fits, and lets a turn index pick among them.
 */
using System.Numerics;
using System.Text;
using Brarato.Core.Items;

namespace Brarato.Core.World.Pieces;

public readonly record struct Piece(PieceSlot Slot, string Part, PieceStyle Style = PieceStyle.Plain, byte Along = 0, byte Length = 1, PieceFit Fit = PieceFit.None, byte Swing = 0, byte Light = 0)
{
    public const int MostLength = 15;
    public const int MostPartKeyBytes = 4096;

    /// <summary>
    /// A run longer than one is allowed only in member or post slots, and Along must index inside
    /// it. Fit must leave bit 0x80 clear, and Swing may use only the six bits of PieceSwing.Mask.
    /// </summary>
    public bool IsWellFormed =>
        PieceSlots.IsSlot((byte)Slot)
        && !string.IsNullOrEmpty(Part)
        && Encoding.UTF8.GetByteCount(Part) <= MostPartKeyBytes
        && (byte)Style <= 5
        && Length >= 1 && Length <= MostLength
        && Along < Length
        && ((int)Fit & 0x80) == 0
        && (Swing & ~PieceSwing.Mask) == 0
        && PieceLight.IsValid(Light)
        && (Length == 1 || PieceSlots.KindOf(Slot) is SlotKind.Member or SlotKind.Post);

    /// <summary>The piece turned by quarter turns about the vertical; runs keep their direction and swinging edges follow the slot.</summary>
    public Piece Turned(int quarterTurns)
    {
        // Normalises any turn count into 0..3, so -1 becomes (-1 % 4 + 4) % 4 = 3.
        int turns = (quarterTurns % 4 + 4) % 4;
        if (turns == 0)
            return this;

        PieceSlot slot = PieceSlots.Turned(Slot, turns);
        byte along = Along;
        // Along counts from one end of a member's run. If turning points that end's direction at a
        // low face, the run reads backwards, so Along is mirrored: with Length 4, Along 1 becomes
        // 2.
        if (PieceSlots.KindOf(Slot) == SlotKind.Member)
        {
            int axis = PieceSlots.EdgeAxis(Slot);
            if (!PieceSlots.IsHigh(PieceSlots.TurnedFace(PieceSlots.FaceOn(axis, true), turns)))
                along = (byte)(Length - 1 - Along);
        }

        byte swing = Swing;
        int face = PieceSlots.FaceOf(Slot);
        // Hinged or runner pieces on a face slot remap their edge index by turning the edge slot
        // and finding it among the turned face's edges.
        if ((Fit & (PieceFit.Hinge | PieceFit.Runner)) != 0 && face >= 0)
        {
            PieceSlot edge = PieceSlots.EdgesOf(face)[PieceSwing.Edge(Swing)];
            int turnedFace = PieceSlots.FaceOf(slot);
            int turnedEdge = PieceSlots.EdgesOf(turnedFace).ToList().IndexOf(PieceSlots.Turned(edge, turns));
            swing = PieceSwing.WithEdge(Swing, turnedEdge);
        }

        return this with { Slot = slot, Along = along, Swing = swing };
    }
}

/// <summary>Bits packed as <see cref="Piece.Swing"/>: edge (0-3), distance, swings out, open.</summary>
public static class PieceSwing
{
    /// <summary>
    /// Bits 0-1 are the edge, bits 2-3 the distance, 0x10 swings out and 0x20 open. For example
    /// 0x2D gives edge 1, distance 3, not out, open.
    /// </summary>
    public const byte Mask = 0x3F;
    public static int Edge(byte swing) => swing & 0x03;
    public static int Distance(byte swing) => (swing >> 2) & 0x03;
    public static bool Out(byte swing) => (swing & 0x10) != 0;
    public static bool Open(byte swing) => (swing & 0x20) != 0;
    /// <summary>
    /// Each setter clears its field and ORs in the masked value, so an edge of 5 is stored as 1.
    /// </summary>
    public static byte WithEdge(byte swing, int edge) => (byte)((swing & ~0x03) | (edge & 0x03));
    public static byte WithDistance(byte swing, int distance) => (byte)((swing & ~0x0C) | ((distance & 0x03) << 2));
    public static byte WithOut(byte swing, bool swingsOut) => (byte)(swingsOut ? swing | 0x10 : swing & ~0x10);
    public static byte WithOpen(byte swing, bool open) => (byte)(open ? swing | 0x20 : swing & ~0x20);
}

/// <summary>Light bits packed as <see cref="Piece.Light"/>: the low three bits hold the lamp's light (0-4), bit 3 lights it.</summary>
public static class PieceLight
{
    public const byte Mask = 0x0F;
    public static LampLight Holds(byte light) => (LampLight)(byte)(light & 0x07);
    public static bool Lit(byte light) => (light & 0x08) != 0;
    public static byte Of(LampLight holds) => Of(holds, false);
    public static byte Of(LampLight holds, bool lit) => (byte)((byte)holds | (lit ? 0x08 : 0));
    /// <summary>
    /// 0x0C holds 4 and is lit, so it is valid; 0x0D holds 5 and is rejected, as is any bit above
    /// 0x0F.
    /// </summary>
    public static bool IsValid(byte light) => (light & ~Mask & 0xFF) == 0 && (byte)Holds(light) <= 4;
}

/// <summary>
/// Where a piece of a type goes: where the player is pointed, on the space they look into
/// from outside; a panel on the face or the slope, else the nearest edge or the post,
/// followed by every other slot that fits there.
/// </summary>
public static class PieceAim
{
    /// <summary>
    /// Edge length of one space; every boundary plane and the centre here are derived from it.
    /// </summary>
    static readonly float Size = 0.5f;

    /// <summary>
    /// Returns null when the part is not a piece part, forward is zero-length, or the ray finds
    /// nothing.
    /// </summary>
    public static (BlockPos, Piece, IReadOnlyList<Piece>)? Aim(IBlockReader world, Vector3 eye, Vector3 forward, float reach, string part, ItemRegistry items, bool crouching, int turn)
    {
        PiecePart info = PieceParts.Of(items, part);
        if (info is null || forward.LengthSquared() < 1e-12f)
            return null;

        Vector3 way = Vector3.Normalize(forward);
        if (PieceRaycast.Cast(world, eye, way, reach, world.Blocks.IsSolid, items) is not { } hit)
            return null;

        BlockPos space = hit.Before;
        // A ray stopping on a piece builds across the struck face when the hit lies on the space
        // boundary, otherwise into the same space. A solid hit uses the space before it, and gives
        // nothing if the ray never left the hit space.
        if (hit.Slot.HasValue)
            space = Outside(hit) ?? hit.Space;
        else if (hit.Before == hit.Space)
            return null;

        var (face, u, v) = WayOut(space, eye, way);
        PieceSlot aimed = Default(info, face, u, v, way, crouching);
        Piece first = Make(aimed, part, info, face, way);
        // Panels try slots 0-5 and 19-22, other parts slots 6-18; the aimed slot is listed first.
        IEnumerable<int> slots = info is PanelPart
            ? Enumerable.Range(0, 6).Concat(Enumerable.Range(19, 4))
            : Enumerable.Range(6, 13);

        var choices = new List<Piece>();
        if (Fits(world, space, first))
            choices.Add(first);
        foreach (PieceSlot slot in slots.Select(s => (PieceSlot)(byte)s).Where(s => s != aimed))
        {
            Piece other = Make(slot, part, info, face, way);
            if (Fits(world, space, other))
                choices.Add(other);
        }
        // When nothing fits, the aimed piece is still returned so the caller has something to
        // show.
        if (choices.Count == 0)
            choices.Add(first);

        // The turn wraps both ways; with 3 choices, turn -1 selects index 2.
        return (space, choices[(turn % choices.Count + choices.Count) % choices.Count], choices);
    }

    public static (BlockPos, PieceSlot)? Fitting(IBlockReader world, Vector3 eye, Vector3 forward, float reach, ItemRegistry items)
    {
        if (forward.LengthSquared() < 1e-12f)
            return null;

        Vector3 way = Vector3.Normalize(forward);
        if (PieceRaycast.Cast(world, eye, way, reach, world.Blocks.IsSolid, items) is not { } hit)
            return null;

        if (!hit.Slot.HasValue)
        {
            if (hit.Before == hit.Space)
                return null;
            // For a solid block, the face comes from the one-space step between the space before
            // the hit and the hit space.
            int face = PieceSlots.FaceOfDirection(hit.Space.X - hit.Before.X, hit.Space.Y - hit.Before.Y, hit.Space.Z - hit.Before.Z);
            return (hit.Before, PieceSlots.Fitting(face));
        }

        BlockPos space = Outside(hit) ?? hit.Space;
        return (space, PieceSlots.Fitting(WayOut(space, eye, way).Face));
    }

    /// <summary>
    /// The index runs u low, u high, v low, v high, and ties go to the first. For u=0.1, v=0.45 the
    /// gaps are {0.1,0.4,0.45,0.05}, so the result is 3.
    /// </summary>
    public static int NearestEdge(BlockPos space, PieceSlot slot, Vector3 point)
    {
        int face = PieceSlots.FaceOf(slot);
        var (first, second) = PieceSlots.OtherAxes(PieceSlots.AxisOf(face));
        Vector3 local = point - PieceGeometry.Corner(space);
        float u = Math.Clamp(PieceGeometry.GetAxis(local, first), 0f, Size);
        float v = Math.Clamp(PieceGeometry.GetAxis(local, second), 0f, Size);
        float[] gaps = { u, Size - u, v, Size - v };
        return Array.IndexOf(gaps, gaps.Min());
    }

    /// <summary>
    /// Chooses the face's way whose direction points furthest toward the point, measured from the
    /// space centre. Axis-1 ways are considered only when the face itself lies on axis 1.
    /// </summary>
    public static int WayToward(BlockPos space, PieceSlot slot, Vector3 point)
    {
        int face = PieceSlots.FaceOf(slot);
        IReadOnlyList<int> ways = PieceSlots.WaysOf(face);
        Vector3 local = point - (PieceGeometry.Corner(space) + new Vector3(Size / 2f));
        int best = 0;
        float most = float.MinValue;
        for (int i = 0; i < ways.Count; i++)
        {
            int axis = PieceSlots.AxisOf(ways[i]);
            if (axis == 1 && PieceSlots.AxisOf(face) != 1)
                continue;
            float along = PieceGeometry.GetAxis(local, axis) * (PieceSlots.IsHigh(ways[i]) ? 1 : -1);
            if (along > most)
            {
                most = along;
                best = i;
            }
        }
        return best;
    }

    /// <summary>
    /// Looks for an axis where the hit normal is a unit vector and the hit point sits on that
    /// side's boundary plane, then steps one space outward along it.
    /// </summary>
    private static BlockPos? Outside(PieceHit hit)
    {
        Vector3 corner = PieceGeometry.Corner(hit.Space);
        for (int axis = 0; axis < 3; axis++)
        {
            float normal = PieceGeometry.GetAxis(hit.Normal, axis);
            if (MathF.Abs(MathF.Abs(normal) - 1f) > 0.0001f)
                continue;
            float plane = PieceGeometry.GetAxis(corner, axis) + (normal > 0f ? Size : 0f);
            if (MathF.Abs(PieceGeometry.GetAxis(hit.Point, axis) - plane) < 0.001f)
            {
                var (dx, dy, dz) = PieceRules.Step(axis);
                int sign = normal > 0f ? 1 : -1;
                return hit.Space.Offset(dx * sign, dy * sign, dz * sign);
            }
        }
        return null;
    }

    /// <summary>
    /// For each axis the ray moves along, computes the distance to the plane it would exit through;
    /// the nearest gives the exit face. U and v are the exit point's in-face coordinates, clamped
    /// to the space.
    /// </summary>
    private static (int Face, float U, float V) WayOut(BlockPos space, Vector3 eye, Vector3 way)
    {
        Vector3 corner = PieceGeometry.Corner(space);
        float nearest = float.MaxValue;
        int face = 2;
        for (int axis = 0; axis < 3; axis++)
        {
            float step = PieceGeometry.GetAxis(way, axis);
            if (MathF.Abs(step) < 1e-9f)
                continue;
            float plane = PieceGeometry.GetAxis(corner, axis) + (step > 0f ? Size : 0f);
            float distance = (plane - PieceGeometry.GetAxis(eye, axis)) / step;
            if (distance < nearest)
            {
                nearest = distance;
                face = PieceSlots.FaceOn(axis, step > 0f);
            }
        }

        Vector3 local = eye + way * nearest - corner;
        var (first, second) = PieceSlots.OtherAxes(PieceSlots.AxisOf(face));
        return (face,
            Math.Clamp(PieceGeometry.GetAxis(local, first), 0f, Size),
            Math.Clamp(PieceGeometry.GetAxis(local, second), 0f, Size));
    }

    /// <summary>
    /// A panel chooses a slope when crouching, keyed by the larger of the X and Z directions. It
    /// takes the exit face when more than 0.15 from every edge, and otherwise the other face
    /// sharing the nearest edge. Other parts take the post near the centre of an axis-1 face, and
    /// otherwise the nearest edge.
    /// </summary>
    private static PieceSlot Default(PiecePart part, int face, float u, float v, Vector3 way, bool crouching)
    {
        float[] gaps = { u, Size - u, v, Size - v };
        int nearest = Array.IndexOf(gaps, gaps.Min());
        PieceSlot edge = PieceSlots.EdgesOf(face)[nearest];
        if (part is PanelPart)
        {
            if (crouching)
                return PieceSlots.SlopeToward(MathF.Abs(way.X) >= MathF.Abs(way.Z) ? (way.X > 0f ? 1 : 0) : (way.Z > 0f ? 5 : 4));
            if (gaps[nearest] > 0.15)
                return PieceSlots.Panel(face);
            var (first, second) = PieceSlots.FacesOf(edge);
            return PieceSlots.Panel(first == face ? second : first);
        }

        float middle = Size / 2f;
        if (PieceSlots.AxisOf(face) == 1 && MathF.Abs(u - middle) <= 0.15 && MathF.Abs(v - middle) <= 0.15)
            return PieceSlot.Post;
        return edge;
    }

    /// <summary>
    /// A member spans member.Segments spaces, and Along marks where the aimed space sits in the
    /// run. It is 0 when the run starts here, else the last index: with 3 segments pointing
    /// negative along the edge, Along is 2.
    /// </summary>
    private static Piece Make(PieceSlot slot, string part, PiecePart info, int face, Vector3 way)
    {
        if (info is not MemberPart member)
            return new Piece(slot, part, PieceStyle.Plain, 0, 1, PieceFit.None, 0, 0);

        int axis = PieceSlots.EdgeAxis(slot);
        bool fromStart = axis == 1 ? face != 3 : PieceGeometry.GetAxis(way, axis) > 0f;
        int segments = member.Segments;
        return new Piece(slot, part, default, (byte)(fromStart ? 0 : segments - 1), (byte)segments, PieceFit.None, 0, 0);
    }

    /// <summary>
    /// Every space of the run must be a pieces block or an open block, and hold no existing piece
    /// in the way of that slot.
    /// </summary>
    private static bool Fits(IBlockReader world, BlockPos space, Piece piece)
    {
        foreach (var (at, run) in PieceRules.RunOf(space, piece))
        {
            ushort block = world.GetBlock(at);
            if (!BlockRegistry.IsPieces(block) && !world.Blocks[block].IsOpen)
                return false;
            if (world.PiecesAt(at)?.InTheWayOf(run.Slot) is not null)
                return false;
        }
        return true;
    }
}
