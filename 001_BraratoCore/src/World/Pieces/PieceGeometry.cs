namespace Brarato.Core.World.Pieces;

using System.Numerics;

using Brarato.Core.Items;

/// <summary>
/// The shapes a piece collides with and is aimed at, all built from its slot and the part on
/// it. A slope is five treads stepping up its rise, never one cuboid.
/// </summary>
public static class PieceGeometry
{
    /// <summary>
    /// Spaces are half a metre on each side, so every local coordinate below runs from 0 to Size.
    /// </summary>
    private const float Size = 0.5f;

    /// <summary>The panel thickness a part does not override.</summary>
    public const float DefaultPanelM = 0.04f;

    /// <summary>The member depth and width a part does not override.</summary>
    public const float DefaultMemberM = 0.10f;

    /// <summary>The side of a fitting's square aim box, and its depth out of its face.</summary>
    public const float FittingAimM = 0.15f;

    /// <summary>The min corner of a space from its coordinates, in metres.</summary>
    public static Vector3 Corner(BlockPos space) => new Vector3(space.X, space.Y, space.Z) * Size;

    /// <summary>
    /// The boxes a piece occupies, each as (min, max), in place.
    /// </summary>
    public static IReadOnlyList<(Vector3 Min, Vector3 Max)> Boxes(BlockPos space, Piece piece, PiecePart? part)
    {
        var origin = Corner(space);
        switch (PieceSlots.KindOf(piece.Slot))
        {
            case SlotKind.Panel:
                // A part that is not a PanelPart, or that has no thickness, falls back to the
                // default.
                float thickness = (float)(((part as PanelPart)?.ThicknessM) ?? DefaultPanelM);
                // A panel's slot value is taken as the face it lies against, so PanelBox gets its
                // axis and side straight from it.
                return new[] { Offset(PanelBox((byte)piece.Slot, thickness), origin) };
            case SlotKind.Member:
            case SlotKind.Post:
                return new[] { Offset(MemberBox(piece, part as MemberPart), origin) };
            case SlotKind.Slope:
                // Five straight treads stepping up the rise.
                var treads = new (Vector3 Min, Vector3 Max)[5];
                for (int rung = 0; rung < treads.Length; rung++)
                    treads[rung] = Offset(SlopeStep(piece.Slot, rung), origin);
                return treads;
            default:
                // Fittings and any other kind get no collision boxes; a fitting is only aimed at,
                // through AimShapes.
                return Array.Empty<(Vector3, Vector3)>();
        }
    }

    /// <summary>The boxes a placed piece occupies, its part's numbers read by item id.</summary>
    public static IReadOnlyList<(Vector3 Min, Vector3 Max)> Boxes(BlockPos space, Piece piece, ItemRegistry? items)
        => Boxes(space, piece, items is null ? null : PieceParts.Of(items, piece.Part));

    /// <summary>
    /// What the aim ray tests: for a slope, its slab and no boxes; for a fitting, its square
    /// aim box against its face; for anything else, its boxes.
    /// </summary>
    public static (IReadOnlyList<(Vector3 Min, Vector3 Max)> Boxes, PieceSlab? Slab) AimShapes(
        BlockPos space, Piece piece, PiecePart part)
    {
        switch (PieceSlots.KindOf(piece.Slot))
        {
            case SlotKind.Slope:
                float thickness = (float)(((part as PanelPart)?.ThicknessM) ?? DefaultPanelM);
                return (Array.Empty<(Vector3, Vector3)>(), Slab(space, piece.Slot, thickness));
            case SlotKind.Fitting:
                int face = PieceSlots.FaceOf(piece.Slot);
                int axis = PieceSlots.AxisOf(face);
                // The box is centred across the face: with 0.15 it spans 0.175..0.325 on the two
                // in-plane axes.
                var min = new Vector3((Size - FittingAimM) / 2f);
                var max = new Vector3((Size + FittingAimM) / 2f);
                // Along the face's axis the box sits flush with that face, at 0.35..0.5 on a high
                // face and 0..0.15 on a low one.
                SetAxis(ref min, axis, PieceSlots.IsHigh(face) ? Size - FittingAimM : 0f);
                SetAxis(ref max, axis, PieceSlots.IsHigh(face) ? Size : FittingAimM);
                return (new[] { Offset((min, max), Corner(space)) }, null);
            default:
                return (Boxes(space, piece, part), null);
        }
    }

    /// <summary>
    /// The slab a slope is, in place from its space: a plane tilted from straight up away from
    /// the way it rises, through the low edge of the rise, with the given thickness.
    /// </summary>
    public static PieceSlab Slab(BlockPos space, PieceSlot slot, float thickness)
    {
        // This is the way the slope climbs; SlopeDownhill negates the same entry.
        var downhill = PieceSlots.Directions[PieceSlots.SlopeRises(slot)];
        var toward = new Vector3(downhill.X, 0f, downhill.Z);
        // The normal tilts up and away from the climb. For a climb of (1,0,0) it is about (-0.707,
        // 0.707, 0), a 45 degree surface.
        var normal = Vector3.Normalize(Vector3.UnitY - toward);
        var corner = Corner(space);
        // The low edge is on the min side for a positive climb and on the max side for a negative
        // one. Climbing +X, the plane passes through the corner, so height above it equals local
        // x.
        var rise = corner + new Vector3(downhill.X < 0 ? Size : 0f, 0f, downhill.Z < 0 ? Size : 0f);
        return new PieceSlab(corner, normal, Vector3.Dot(normal, rise), thickness);
    }

    /// <summary>
    /// The surface height over a column position (local to the space, both clamped to 0..0.5),
    /// rising linearly along the slope's rise.
    /// </summary>
    public static float SlopeHeight(PieceSlot slot, float localX, float localZ)
    {
        // Clamping makes a position outside the space read the height of the nearest edge, so the
        // result stays within 0..0.5.
        float along = Math.Clamp(localX, 0f, Size);
        float across = Math.Clamp(localZ, 0f, Size);
        // Rises 0 and 4 fall as their coordinate grows, rise 1 climbs with x, and every other
        // value climbs with z.
        return PieceSlots.SlopeRises(slot) switch
        {
            0 => Size - along,
            1 => along,
            4 => Size - across,
            _ => across,
        };
    }

    /// <summary>
    /// The horizontal heading down the slope: the opposite of the way its rise points.
    /// </summary>
    public static Vector3 SlopeDownhill(PieceSlot slot)
    {
        // Only the horizontal part is kept, so the heading lies in the XZ plane.
        var c = PieceSlots.Directions[PieceSlots.SlopeRises(slot)];
        return new Vector3(-c.X, 0f, -c.Z);
    }

    /// <summary>The height of <see cref="TopAndSlopeUnder"/>'s surface, or null when none.</summary>
    public static float? TopUnder(
        BlockPos space, SpacePieces pieces, (float X, float Z, float EX, float EZ) footprint, float below, ItemRegistry? items)
        => TopAndSlopeUnder(space, pieces, footprint, below, items)?.Top;

    /// <summary>
    /// The topmost surface at or under <paramref name="below"/> that overlaps
    /// <paramref name="footprint"/> among this space's pieces, and the slope's slot when that
    /// surface is a slope; null when the footprint misses the space or nothing lies under it.
    /// </summary>
    public static (float Top, PieceSlot? Slope)? TopAndSlopeUnder(
        BlockPos space, SpacePieces pieces, (float X, float Z, float EX, float EZ) footprint, float below, ItemRegistry? items)
    {
        var corner = Corner(space);
        // The footprint is clipped to this space's column. Touching edges still count, since only
        // a strictly empty overlap is rejected.
        var from = new Vector2(
            Math.Max(footprint.X, corner.X), Math.Max(footprint.Z, corner.Z));
        var to = new Vector2(
            Math.Min(footprint.EX, corner.X + Size), Math.Min(footprint.EZ, corner.Z + Size));
        if (from.X > to.X || from.Y > to.Y) return null;
        (float Top, PieceSlot? Slope)? best = null;
        foreach (var piece in pieces)
        {
            if (PieceSlots.KindOf(piece.Slot) == SlotKind.Slope)
            {
                var rise = PieceSlots.SlopeRises(piece.Slot);
                // This picks the corner of the clipped footprint where the slope stands highest.
                // For example, clipped local x 0.1..0.3 under rise 1 gives 0.3 above the corner.
                var x = rise == 0 ? from.X : to.X;
                var z = rise == 4 ? from.Y : to.Y;
                var height = corner.Y + SlopeHeight(piece.Slot, x - corner.X, z - corner.Z);
                // The 1e-4 slack stops rounding from losing a surface a body rests exactly on. On
                // equal heights the earlier piece is kept.
                if (height <= below + 1e-4f && (best is null || height > best.Value.Top))
                    best = (height, piece.Slot);
            }
            else
                foreach (var (pMin, pMax) in Boxes(space, piece, items))
                    // The box's footprint against the column's (AABB overlap, exclusive ends).
                    if (pMin.X < footprint.EX && pMax.X > footprint.X
                        && pMin.Z < footprint.EZ && pMax.Z > footprint.Z
                        && pMax.Y <= below + 1e-4f && (best is null || pMax.Y > best.Value.Top))
                        best = (pMax.Y, null);
        }
        return best;
    }

    /// <summary>
    /// Where a ray hits a box: distance and the face's outward normal (slab test), or null.
    /// </summary>
    public static (float Distance, Vector3 Normal)? Hit(
        (Vector3 Min, Vector3 Max) box, Vector3 origin, Vector3 way, float reach)
    {
        // Starting near at 0 ignores hits behind the origin, and far caps the hit at reach.
        float near = 0f, far = reach;
        var normal = Vector3.Zero;
        // A zero normal means near never grew, as when the origin is already inside the box; that
        // counts as no hit.
        return Clip(origin, way, box.Min, box.Max, ref near, ref far, ref normal) && normal != Vector3.Zero
            ? (near, normal)
            : null;
    }

    /// <summary>
    /// The slab test against one box: narrows <paramref name="near"/> and <paramref name="far"/>
    /// along the ray and sets <paramref name="normal"/> to the entry face whenever
    /// <paramref name="near"/> grows; false when the ray misses.
    /// </summary>
    internal static bool Clip(
        Vector3 origin, Vector3 way, Vector3 min, Vector3 max, ref float near, ref float far, ref Vector3 normal)
    {
        for (int axis = 0; axis < 3; axis++)
        {
            float a = GetAxis(origin, axis), d = GetAxis(way, axis);
            float lo = GetAxis(min, axis), hi = GetAxis(max, axis);
            // A ray parallel to this axis misses unless its origin lies between the two planes,
            // ends included.
            if (Math.Abs(d) < 1e-9f)
            {
                if (a < lo || a > hi) return false;
                continue;
            }
            float t1 = (lo - a) / d, t2 = (hi - a) / d;
            float tn = Math.Min(t1, t2), tf = Math.Max(t1, t2);
            // The entry face opposes travel, so moving +axis enters through the min face with
            // normal -1. Resetting the normal keeps a single nonzero component.
            if (tn > near) { near = tn; normal = Vector3.Zero; SetAxis(ref normal, axis, d > 0f ? -1f : 1f); }
            far = Math.Min(far, tf);
            // An empty interval means the ray leaves one slab before entering another.
            if (near > far) return false;
        }
        return true;
    }

    /// <summary>
    /// A panel's box: whole in-plane, <paramref name="thickness"/> deep against its face.
    /// </summary>
    private static (Vector3 Min, Vector3 Max) PanelBox(int face, float thickness)
    {
        var min = Vector3.Zero;
        var max = new Vector3(Size);
        int axis = PieceSlots.AxisOf(face);
        // A high face puts the thickness against the max side, a low face against the min side.
        if (PieceSlots.IsHigh(face)) SetAxis(ref min, axis, Size - thickness); else SetAxis(ref max, axis, thickness);
        return (min, max);
    }

    /// <summary>
    /// A member's or post's box, local to its space: its length along the edge axis, clipped to
    /// the space. A post stands centred in its column; a member lies against the two faces of
    /// its edge.
    /// </summary>
    private static (Vector3 Min, Vector3 Max) MemberBox(Piece piece, MemberPart? part)
    {
        // Depth and width are each capped at 0.25, half a space.
        var edge = (EdgeAxis: PieceSlots.EdgeAxis(piece.Slot),
            Depth: MathF.Min((float)(part?.DepthM ?? DefaultMemberM), 0.25f),
            Width: MathF.Min((float)(part?.WidthM ?? DefaultMemberM), 0.25f));
        // Without a part length, Length counts half-metre spaces.
        float length = (float)(part?.LengthM ?? piece.Length * 0.5f);
        var min = Vector3.Zero;
        var max = new Vector3(Size);
        // This is the share within this space: the length less the spaces before it. A 1.2 m
        // member at Along 2 leaves 0.2; at Along 3 it gives -0.3, which clamps to 0.01.
        SetAxis(ref max, edge.EdgeAxis, Math.Clamp(length - piece.Along * Size, 0.01f, Size));
        if (piece.Slot == PieceSlot.Post)
        {
            foreach (int axis in new[] { 0, 2 })
            {
                // A post is centred on both horizontal axes, so a 0.1 post spans 0.2..0.3.
                SetAxis(ref min, axis, (Size - Across(axis)) / 2f);
                SetAxis(ref max, axis, (Size + Across(axis)) / 2f);
            }
        }
        else
        {
            var (first, second) = PieceSlots.FacesOf(piece.Slot);
            foreach (int face in new[] { first, second })
            {
                int axis = PieceSlots.AxisOf(face);
                // A member lies flush against each face of its edge, Across metres deep from that
                // side.
                if (PieceSlots.IsHigh(face)) SetAxis(ref min, axis, Size - Across(axis));
                else SetAxis(ref max, axis, Across(axis));
            }
        }
        return (min, max);

        // The vertical axis, and Z on an upright member, take the depth; the rest the width.
        float Across(int other) => other == 1 ? edge.Depth
            : edge.EdgeAxis == 1 && other == 2 ? edge.Depth
            : edge.Width;
    }

    /// <summary>One of five equal steps up a slope's rise: tread <paramref name="step"/>.</summary>
    private static (Vector3 Min, Vector3 Max) SlopeStep(PieceSlot slot, int step)
    {
        // Each tread is a fifth of the space (0.1) tall and deep, and spans the whole space on the
        // third axis.
        float run = Size / 5f;
        var min = new Vector3(0f, step * run, 0f);
        var max = new Vector3(Size, (step + 1) * run, Size);
        // Tread 0 sits at the low end of the rise. For example, step 2 of a rise toward a high
        // face covers 0.2..0.3 on both Y and the rise axis.
        int rise = PieceSlots.SlopeRises(slot);
        int axis = PieceSlots.AxisOf(rise);
        (float lo, float hi) = PieceSlots.IsHigh(rise)
            ? (step * run, (step + 1) * run)
            : (Size - (step + 1) * run, Size - step * run);
        SetAxis(ref min, axis, lo);
        SetAxis(ref max, axis, hi);
        return (min, max);
    }

    private static (Vector3 Min, Vector3 Max) Offset((Vector3 Min, Vector3 Max) box, Vector3 by)
        => (box.Min + by, box.Max + by);

    /// <summary>
    /// Axis 0 is X, 1 is Y, and any other value reads Z.
    /// </summary>
    internal static float GetAxis(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
    internal static void SetAxis(ref Vector3 v, int axis, float value)
    {
        switch (axis) { case 0: v.X = value; break; case 1: v.Y = value; break; default: v.Z = value; break; }
    }
}
