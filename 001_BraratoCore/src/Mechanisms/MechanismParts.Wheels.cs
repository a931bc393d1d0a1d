using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

public static partial class MechanismParts
{
    /// <summary>The size a turning part is taken at when its item gives none.</summary>
    private static readonly WheelSize PlainWheel = new(0.25, 0.05, 0, 0);

    /// <summary>A mill on a stair dug from <paramref name="feet"/> the way <paramref name="yaw"/> faces.</summary>
    public static MillPlan Mill(BlockPos feet, float yaw, int steps)
    {
        var (along, across) = Facing(yaw);
        return new MillPlan(new StairPlan(feet, along, across, steps, MillPlan.PadNear, MillPlan.PadBack));
    }

    /// <summary>
    /// The part an item makes set at <paramref name="at"/> with its axle along <paramref name="axis"/>, sized from its
    /// item; null when the item is no part.
    /// </summary>
    public static MechanismPart? Part(ItemRegistry items, BlockPos at, string item, int axis, string owner)
    {
        var kind = KindOf(items, item);
        if (kind == PartKind.None) return null;
        var size = SizeOf(items, item, kind);
        return new MechanismPart(at, kind, item, axis, owner)
        {
            RadiusM = size.RadiusM,
            WidthM = size.WidthM,
            MassKg = size.MassKg,
            BearsN = size.BearsN,
            PaddleM = items[item].WaterWheel?.PaddleM ?? 0,
        };
    }

    /// <summary>
    /// A part's size: a water wheel's or drum's as its item says, a wheel's from its outline (its diameter over two, the
    /// width of a solid disc with its face), any other turning part's the plain 0.25 m by 0.05 m; what it weighs; and
    /// what its bearing holds, by its material's strength and its outline's load factor.
    /// </summary>
    private static WheelSize SizeOf(ItemRegistry items, string item, PartKind kind)
    {
        var type = items[item];
        var strength = type.MadeOf is { } madeOf && items.Contains(madeOf) ? items[madeOf].Material?.StrengthMpa ?? 0 : 0;
        var outline = items.OutlineOf(item) is { Shape.Design.FamilyKind: PatternFamily.Wheel } wheel ? wheel : null;
        var (radius, width) = type.WaterWheel is { } water ? (water.AcrossM / 2, water.WidthM)
            : type.Drum is { } drum ? (drum.AcrossM / 2, drum.WidthM)
            : outline is not null ? (outline.WheelAcrossCm / 200, outline.WheelWidthCm / 100)
            : Turns(kind) ? (PlainWheel.RadiusM, PlainWheel.WidthM) : (0, 0);
        return new WheelSize(radius, width, type.UnitKg, MechanismRules.WheelBearsN(strength, outline?.LoadFactor ?? 1));
    }

    /// <summary>The key of a wheel of the wheel outline, a plain disc so many centimetres across and wide, in a material;
    /// null where there is no wheel shape.</summary>
    public static string? WheelKey(ItemRegistry items, double acrossCm, double widthCm, string material) =>
        WheelShape(items) is { } shape ? ItemRegistry.PartKey(OutlinePattern.Wheel(shape, acrossCm, widthCm), material) : null;

    /// <summary>The key of a wheel drawn at the wheel design, with its spokes, rim and hub, so many centimetres across
    /// and wide (held to the design's limits), in a material; null where there is no wheel shape.</summary>
    public static string? DesignedWheelKey(ItemRegistry items, double acrossCm, double widthCm, string material) =>
        WheelShape(items) is { } shape && Pattern.Plain(shape) is { } plain
            ? ItemRegistry.PartKey(plain.With("Dm", acrossCm).With("Wd", widthCm), material) : null;

    private static ShapeType? WheelShape(ItemRegistry items) =>
        items.ShapeByKey("wheel") is { Design.FamilyKind: PatternFamily.Wheel } shape ? shape : null;

    /// <summary>
    /// The parts on the axle through <paramref name="at"/>, in order along it, clutches engaged or not; at most
    /// <paramref name="limit"/>.
    /// </summary>
    public static IReadOnlyList<MechanismPart> AxleOf(BlockPos at, Func<BlockPos, MechanismPart?> partAt, int limit) =>
        Along(at, partAt, limit, throughClutches: true);

    /// <summary>
    /// The space beside a wheel at <paramref name="wheel"/> on its axle, on the side toward <paramref name="eye"/>, where
    /// it is open; null where it isn't.
    /// </summary>
    public static BlockPos? BesideOnAxle(BlockPos wheel, int axis, Vector3 eye, Func<BlockPos, bool> open)
    {
        var (dx, dy, dz) = Step(axis);
        var centre = Centre(wheel);
        var toward = Vector3.Dot(eye - centre, new Vector3(dx, dy, dz)) < 0 ? -1 : 1;
        var beside = wheel.Offset(toward * dx, toward * dy, toward * dz);
        return open(beside) ? beside : null;
    }

    /// <summary>
    /// How far along the ray from <paramref name="eye"/> the way <paramref name="forward"/> (of unit length) it meets the
    /// disc of a wheel at <paramref name="at"/>: a cylinder of <paramref name="radiusM"/> round the axle through the
    /// block's centre, <paramref name="widthM"/> wide along it. Null when it misses, or meets it only past
    /// <paramref name="reach"/>; zero when the eye is inside it.
    /// </summary>
    public static float? DiscAlong(BlockPos at, int axis, double radiusM, double widthM, Vector3 eye, Vector3 forward, float reach)
    {
        var (dx, dy, dz) = Step(axis);
        var along = new Vector3(dx, dy, dz);
        var from = eye - Centre(at);
        // Along the axle: the span of the ray between the disc's two faces.
        double start = Vector3.Dot(from, along), way = Vector3.Dot(forward, along), half = widthM / 2;
        double enter, leave;
        if (Math.Abs(way) < 1e-9)
        {
            if (Math.Abs(start) > half) return null;
            (enter, leave) = (double.NegativeInfinity, double.PositiveInfinity);
        }
        else
        {
            var (a, b) = ((-half - start) / way, (half - start) / way);
            (enter, leave) = (Math.Min(a, b), Math.Max(a, b));
        }
        // Across the axle: the span of the ray within the rim, from |p + t f|² = r² with the axle's part taken out.
        var p = from - along * (float)start;
        var f = forward - along * (float)way;
        double qa = Vector3.Dot(f, f), qb = 2 * Vector3.Dot(p, f), qc = Vector3.Dot(p, p) - radiusM * radiusM;
        if (qa < 1e-12)
        {
            if (qc > 0) return null;
        }
        else
        {
            var under = qb * qb - 4 * qa * qc;
            if (under < 0) return null;
            var root = Math.Sqrt(under);
            enter = Math.Max(enter, (-qb - root) / (2 * qa));
            leave = Math.Min(leave, (-qb + root) / (2 * qa));
        }
        if (enter > leave || leave < 0) return null;
        var meets = (float)Math.Max(0, enter);
        return meets > reach ? null : meets;
    }

    /// <summary>The centre of a block, in metres: blocks are half a metre.</summary>
    private static Vector3 Centre(BlockPos at) => new Vector3(at.X + 0.5f, at.Y + 0.5f, at.Z + 0.5f) * 0.5f;
}
