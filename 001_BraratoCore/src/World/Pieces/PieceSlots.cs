namespace Brarato.Core.World.Pieces;

/// <summary>
/// Which slot a piece turns to, and which slots meet. Everything here is directions and ends.
/// </summary>
public static class PieceSlots
{
    /// <summary>Where each face's way out of a space is: minus x, plus x, minus y, plus y, minus z,
    /// plus z.</summary>
    public static readonly (int X, int Y, int Z)[] Directions =
        [(-1, 0, 0), (1, 0, 0), (0, -1, 0), (0, 1, 0), (0, 0, -1), (0, 0, 1)];

    /// <summary>
    /// 6 panels (0-5), 12 edges (6-17), the post (18), 4 slopes (19-22) and 6 fittings (23-28) make
    /// 29.
    /// </summary>
    public const int Count = 29;
    public const int EdgeCount = 12;
    public const int FirstEdge = 6;

    public static bool IsSlot(int slot) => slot >= 0 && slot < Count;

    /// <summary>
    /// Kinds come from number ranges, so slot numbers must keep this order.
    /// </summary>
    public static SlotKind KindOf(PieceSlot slot) => (byte)slot switch
    {
        < 6 => SlotKind.Panel,   // the six faces are open panels
        < 18 => SlotKind.Member, // the twelve edges
        18 => SlotKind.Post,
        < 23 => SlotKind.Slope,
        _ => SlotKind.Fitting,
    };

    /// <summary>The face an open panel rests on or covers, or -1.</summary>
    public static int FaceOf(PieceSlot slot) => KindOf(slot) switch
    {
        SlotKind.Panel => (byte)slot,
        SlotKind.Fitting => (byte)slot - 23,
        _ => -1,
    };

    public static PieceSlot Panel(int face) => (PieceSlot)face;
    public static PieceSlot Fitting(int face) => (PieceSlot)(23 + face);

    /// <summary>The axis an edge is along (its home space), or -1 for a slot that isn't an edge.</summary>
    public static int EdgeAxis(PieceSlot slot) => (byte)slot switch
    {
        >= 6 and <= 9 => 0,
        >= 10 and <= 13 => 1,
        >= 14 and <= 17 => 2,
        18 => 1, // posts stand upright
        _ => -1,
    };

    /// <summary>The two faces an edge is the meeting of. Throws for a slot that isn't an edge.</summary>
    public static (int Plus, int Minus) FacesOf(PieceSlot edge) =>
        KindOf(edge) != SlotKind.Member ? throw new ArgumentException($"Slot {edge} isn't an edge.", nameof(edge)) : EdgeFaces[(byte)edge - FirstEdge];

    /// <summary>The edge two faces meet at, or null.</summary>
    public static PieceSlot? EdgeOf(int faceA, int faceB)
    {
        // The two faces may come in either order; a face with itself or its opposite meets at no
        // edge.
        for (var i = 0; i < EdgeCount; i++)
            if ((EdgeFaces[i].Plus == faceA && EdgeFaces[i].Minus == faceB) ||
                (EdgeFaces[i].Plus == faceB && EdgeFaces[i].Minus == faceA))
                return (PieceSlot)(FirstEdge + i);
        return null;
    }

    /// <summary>
    /// Faces pair as minus and plus on each axis, so flipping the low bit swaps them: 4 and 5 are
    /// minus and plus z.
    /// </summary>
    public static int Opposite(int face) => face ^ 1;
    public static int AxisOf(int face) => face / 2;
    public static bool IsHigh(int face) => (face & 1) == 1;
    /// <summary>
    /// FaceOn(2, true) is 5, plus z.
    /// </summary>
    public static int FaceOn(int axis, bool high) => axis * 2 + (high ? 1 : 0);

    public static IReadOnlyList<PieceSlot> EdgesOf(int face) => FaceEdges[face];

    /// <summary>The four ways off a face, as faces: the two on each other axis.</summary>
    public static IReadOnlyList<int> WaysOf(int face)
    {
        var axis = AxisOf(face);
        var (a, b) = OtherAxes(axis);
        // Face 2 (minus y) gives 0, 1, 4, 5.
        return [FaceOn(a, false), FaceOn(a, true), FaceOn(b, false), FaceOn(b, true)];
    }

    /// <summary>The face a sloped panel rises toward, or throws.</summary>
    public static int SlopeRises(PieceSlot slot) => (byte)slot switch
    {
        (byte)PieceSlot.SlopeLowX => 0,
        (byte)PieceSlot.SlopeHighX => 1,
        (byte)PieceSlot.SlopeLowZ => 4,
        (byte)PieceSlot.SlopeHighZ => 5,
        _ => throw new ArgumentException($"Slot {slot} isn't a sloped panel.", nameof(slot)),
    };

    public static PieceSlot SlopeToward(int face) => face switch
    {
        0 => PieceSlot.SlopeLowX,
        1 => PieceSlot.SlopeHighX,
        4 => PieceSlot.SlopeLowZ,
        5 => PieceSlot.SlopeHighZ,
        _ => throw new ArgumentException($"A sloped panel can't rise toward face {face}.", nameof(face)),
    };

    /// <summary>The edge along the low end of a slope, and the high.</summary>
    public static (PieceSlot Low, PieceSlot High) SlopeEdges(PieceSlot slot)
    {
        var rises = SlopeRises(slot);
        // The low edge is where the face opposite the rise meets the bottom, the high where the
        // rise face meets the top: SlopeHighX gives slots 14 and 17, both along z.
        return (EdgeOf(Opposite(rises), 2)!.Value, EdgeOf(rises, 3)!.Value);
    }

    /// <summary>The faces a piece reaches to and the edges.</summary>
    public static (byte Faces, ushort Edges) Reaches(PieceSlot slot) => Reach[(byte)slot];
    /// <summary>
    /// Faces is a six-bit mask by face; Edges is a twelve-bit mask by edge minus FirstEdge, and the
    /// subtraction binds before the shift.
    /// </summary>
    public static bool ReachesFace(PieceSlot slot, int face) => (Reach[(byte)slot].Faces & 1 << face) != 0;
    public static bool ReachesEdge(PieceSlot slot, PieceSlot edge) =>
        (Reach[(byte)slot].Edges & 1 << (byte)edge - FirstEdge) != 0;

    /// <summary>Whether two slots can't both be taken: the same slot, two slopes, or a slope with
    /// a post, an upright, or a beam along the axis the slope rises on.</summary>
    public static bool Conflicts(PieceSlot a, PieceSlot b)
    {
        if (a == b) return true;
        var kindA = KindOf(a);
        var kindB = KindOf(b);
        if (kindA == SlotKind.Slope && kindB == SlotKind.Slope) return true;
        // Swaps so that a is the slope whenever either one is.
        if (kindB == SlotKind.Slope) (a, b, kindA, kindB) = (b, a, kindB, kindA);
        if (kindA != SlotKind.Slope) return false;
        var axis = AxisOf(SlopeRises(a));
        // A slope rising on x clashes with beams along x but not along z, which is where its own
        // low and high edges lie; panels and fittings never clash with it.
        return b == PieceSlot.Post || EdgeAxis(b) == 1 || KindOf(b) == SlotKind.Member && EdgeAxis(b) == axis;
    }

    /// <summary>The same slot turned about the up axis: floor and ceiling stay,
    /// and a quarter turn carries minus z onto minus x.</summary>
    public static PieceSlot Turned(PieceSlot slot, int quarterTurns)
    {
        // Folds negative turns in: -1 becomes 3.
        var turns = ((quarterTurns % 4) + 4) % 4;
        if (turns == 0) return slot;
        return KindOf(slot) switch
        {
            SlotKind.Panel => Panel(TurnedFace((byte)slot, turns)),
            SlotKind.Fitting => Fitting(TurnedFace(FaceOf(slot), turns)),
            SlotKind.Slope => SlopeToward(TurnedFace(SlopeRises(slot), turns)),
            SlotKind.Member => EdgeOf(TurnedFace(FacesOf(slot).Plus, turns), TurnedFace(FacesOf(slot).Minus, turns))!.Value,
            _ => slot,
        };
    }

    public static int TurnedFace(int face, int quarterTurns)
    {
        var (x, y, z) = Directions[face];
        // (x, z) becomes (z, -x): minus z goes to minus x and plus x to minus z; four steps give
        // the face back.
        for (var i = 0; i < ((quarterTurns % 4) + 4) % 4; i++) (x, z) = (z, -x);
        return FaceOfDirection(x, y, z);
    }

    /// <summary>
    /// Anything but a single step along one axis throws.
    /// </summary>
    public static int FaceOfDirection(int x, int y, int z) => (x, y, z) switch
    {
        (-1, 0, 0) => 0, (1, 0, 0) => 1, (0, -1, 0) => 2, (0, 1, 0) => 3, (0, 0, -1) => 4, (0, 0, 1) => 5,
        _ => throw new ArgumentException($"({x}, {y}, {z}) isn't a step out through a face."),
    };

    internal static (int, int) OtherAxes(int axis) => axis switch { 0 => (1, 2), 1 => (0, 2), _ => (0, 1) };

    /// <summary>
    /// The index here plus FirstEdge is the slot number, and each group of four matches the ranges
    /// in EdgeAxis, so reordering renumbers edges.
    /// </summary>
    private static readonly (int Plus, int Minus)[] EdgeFaces =
    [
        (2, 4), (2, 5), (3, 4), (3, 5), // along x
        (0, 4), (1, 4), (0, 5), (1, 5), // along y
        (0, 2), (1, 2), (0, 3), (1, 3), // along z
    ];

    /// <summary>
    /// Static fields are set in text order: this needs EdgeFaces, and Reach below needs this, so
    /// the three must stay in this order.
    /// </summary>
    private static readonly PieceSlot[][] FaceEdges = BuildFaceEdges();

    private static readonly (byte Faces, ushort Edges)[] Reach = BuildReaches();

    /// <summary>
    /// Slot 6 is bit 0, slot 17 bit 11.
    /// </summary>
    internal static ushort Edge(PieceSlot edge) => (ushort)(1 << (byte)edge - FirstEdge);

    private static PieceSlot[][] BuildFaceEdges()
    {
        var result = new PieceSlot[6][];
        for (var face = 0; face < 6; face++)
        {
            var (a, b) = OtherAxes(AxisOf(face));
            result[face] =
            [
                EdgeOf(face, FaceOn(a, false))!.Value, EdgeOf(face, FaceOn(a, true))!.Value,
                EdgeOf(face, FaceOn(b, false))!.Value, EdgeOf(face, FaceOn(b, true))!.Value,
            ];
        }
        return result;
    }

    private static (byte, ushort)[] BuildReaches()
    {
        var result = new (byte, ushort)[Count];
        for (var i = 0; i < Count; i++)
        {
            var slot = (PieceSlot)i;
            switch (KindOf(slot))
            {
                case SlotKind.Panel:
                    // Its own face and the four edges around it.
                    result[i] = ((byte)(1 << i), (ushort)FaceEdges[i].Aggregate(0, (bits, e) => bits | Edge(e)));
                    break;
                case SlotKind.Member:
                    var (plus, minus) = FacesOf(slot);
                    var axis = EdgeAxis(slot);
                    // A beam reaches its two faces and both end faces: slot 6 (faces 2 and 4,
                    // along x) gives 0b010111.
                    result[i] = ((byte)(1 << plus | 1 << minus | 1 << FaceOn(axis, false) | 1 << FaceOn(axis, true)), Edge(slot));
                    break;
                case SlotKind.Post:
                    // Bits 2 and 3 are minus y and plus y.
                    result[i] = ((byte)0b001100, 0); // an upright post reaches the floor and the ceiling
                    break;
                case SlotKind.Slope:
                    var (low, high) = SlopeEdges(slot);
                    // A slope touches all six faces but only its low and high edges.
                    result[i] = (0b111111, (ushort)(Edge(low) | Edge(high)));
                    break;
                default:
                    // A fitting reaches only its own face and no edge.
                    result[i] = ((byte)(1 << FaceOf(slot)), 0);
                    break;
            }
        }
        return result;
    }

    public static string Describe(PieceSlot slot) => KindOf(slot) switch
    {
        SlotKind.Panel => slot == PieceSlot.Floor ? "floor" : slot == PieceSlot.Ceiling ? "ceiling" : "wall",
        SlotKind.Member => EdgeAxis(slot) == 1 ? "upright" : "beam",
        SlotKind.Post => "post",
        SlotKind.Slope => "sloped panel",
        _ => "fitting",
    };
}
