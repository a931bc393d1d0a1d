using System.Numerics;
using System.Text;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The parts of a mechanism as the world holds them: what each kind is called and which block stands
/// for it, which kinds turn, how parts along an axle make a line, and which wheel a crank, box or
/// hopper beside it belongs to.
/// </summary>
public static partial class MechanismParts
{
    /// <summary>The start of the key of a block that stands for a part.</summary>
    public const string BlockPrefix = "part_";

    /// <summary>The owner named on what the Founders left standing.</summary>
    public const string Founders = "Founders";

    /// <summary>What greases a turning part's pin: the heavy oils.</summary>
    public static readonly IReadOnlySet<string> Greases =
        new HashSet<string>(OilMix.Bands.Where(b => b.MinChains >= 17).Select(b => b.Key), StringComparer.Ordinal);

    public static bool IsFounders(string owner) => owner == Founders;

    /// <summary>The owner's name as a possessive: "the Founders'" or "Ana's".</summary>
    public static string Whose(string owner) => IsFounders(owner) ? "the Founders'" : owner + "'s";

    /// <summary>The cardinal ways a stair can face, in quarter turns of yaw from minus z.</summary>
    private static readonly (int X, int Z)[] Ways = [(0, -1), (-1, 0), (0, 1), (1, 0)];

    /// <summary>Whether a kind of part spins on its axle.</summary>
    public static bool Turns(PartKind kind) => kind is PartKind.Wheel or PartKind.WaterWheel or PartKind.Drum
        or PartKind.Belt or PartKind.Cog or PartKind.Gear or PartKind.Generator or PartKind.Spindle or PartKind.Winch
        or PartKind.Pulley or PartKind.Sheave or PartKind.WoodWheel;

    /// <summary>The key of the block that stands for a kind of part: WaterWheel is "part_water_wheel".</summary>
    public static string BlockKey(PartKind kind) => BlockPrefix + Snake(kind.ToString());

    /// <summary>The kind of part a name says, in either form ("water_wheel" or "WaterWheel"); None when it names none.</summary>
    public static PartKind KindNamed(string name) =>
        Enum.TryParse<PartKind>(name.Replace("_", ""), ignoreCase: true, out var kind) && Enum.IsDefined(kind)
            && !int.TryParse(name, out _) ? kind : PartKind.None;

    /// <summary>The kind of part an item is set in place as; None when it is no part.</summary>
    public static PartKind KindOf(ItemRegistry items, string item) =>
        items.Contains(item) && items[item].Mechanism is { } mechanism ? KindNamed(mechanism) : PartKind.None;

    /// <summary>What a block is to the mechanisms: the block of a part that turns, of one that doesn't, or plain.</summary>
    public static MechanismKind KindOfBlock(string blockKey)
    {
        if (!blockKey.StartsWith(BlockPrefix, StringComparison.Ordinal)) return MechanismKind.Plain;
        var kind = KindNamed(blockKey[BlockPrefix.Length..]);
        return kind == PartKind.None ? MechanismKind.Plain : Turns(kind) ? MechanismKind.Turning : MechanismKind.Fixed;
    }

    /// <summary>
    /// The way a wheel on an axle along <paramref name="axis"/> carries its centre for a positive
    /// spin: an axle along x rolls toward plus z, one along z toward minus x, an upright one nowhere.
    /// </summary>
    public static Vector3 RollsWay(int axis) => axis switch
    {
        0 => new Vector3(0, 0, 1),
        2 => new Vector3(-1, 0, 0),
        _ => Vector3.Zero,
    };

    /// <summary>A stair dug from <paramref name="feet"/> the way <paramref name="yaw"/> faces, its lanes to the right.</summary>
    public static StairPlan Stair(BlockPos feet, float yaw, int steps)
    {
        var (along, across) = Facing(yaw);
        return new StairPlan(feet, along, across, steps);
    }

    /// <summary>
    /// The parts on one axle through <paramref name="at"/>: the turning parts, in order along the axle,
    /// that run on from it either way, through clutches that are engaged; at most <paramref name="limit"/>.
    /// </summary>
    public static IReadOnlyList<MechanismPart> LineOf(BlockPos at, Func<BlockPos, MechanismPart?> partAt, int limit) =>
        Along(at, partAt, limit, throughClutches: false);

    private static IReadOnlyList<MechanismPart> Along(BlockPos at, Func<BlockPos, MechanismPart?> partAt, int limit, bool throughClutches)
    {
        if (partAt(at) is not { } start || !OnAxle(start)) return [];
        var (dx, dy, dz) = Step(start.Axis);
        var before = new List<MechanismPart>();
        var after = new List<MechanismPart>();

        foreach (var (sign, list) in new[] { (-1, before), (1, after) })
        {
            var here = start;
            while (before.Count + after.Count + 1 < limit && (throughClutches || here.Kind != PartKind.Clutch || here.Engaged || here == start)
                   && partAt(here.Position.Offset(sign * dx, sign * dy, sign * dz)) is { } next
                   && next.Axis == start.Axis && OnAxle(next))
            {
                list.Add(next);
                here = next;
            }
        }

        before.Reverse();
        return [.. before, start, .. after];
    }

    /// <summary>The wheel a crank or pawl at <paramref name="at"/> turns: the first wheel beside it whose axle runs through it.</summary>
    public static MechanismPart? WheelForCrank(BlockPos at, Func<BlockPos, MechanismPart?> partAt)
    {
        foreach (var (dx, dz, axis) in new[] { (-1, 0, 0), (1, 0, 0), (0, -1, 2), (0, 1, 2) })
            if (partAt(at.Offset(dx, 0, dz)) is { Kind: PartKind.Wheel } wheel && wheel.Axis == axis)
                return wheel;
        return null;
    }

    /// <summary>The wheel a weight box at <paramref name="at"/> hangs from: the first wheel beside it.</summary>
    public static MechanismPart? WheelForBox(BlockPos at, Func<BlockPos, MechanismPart?> partAt) => WheelBeside(at, partAt);

    /// <summary>The wheel a hopper at <paramref name="at"/> feeds: the first wheel beside it.</summary>
    public static MechanismPart? WheelForHopper(BlockPos at, Func<BlockPos, MechanismPart?> partAt) => WheelBeside(at, partAt);

    private static MechanismPart? WheelBeside(BlockPos at, Func<BlockPos, MechanismPart?> partAt)
    {
        foreach (var (dx, dy, dz) in Circuits.Fixture.Directions)
            if (partAt(at.Offset(dx, dy, dz)) is { Kind: PartKind.Wheel } wheel)
                return wheel;
        return null;
    }

    private static bool OnAxle(MechanismPart part) => Turns(part.Kind) || part.Kind == PartKind.Clutch;

    private static (int X, int Y, int Z) Step(int axis) => axis switch { 0 => (1, 0, 0), 1 => (0, 1, 0), _ => (0, 0, 1) };

    /// <summary>The cardinal way a yaw faces, and the way to its right.</summary>
    private static ((int X, int Z) Along, (int X, int Z) Across) Facing(float yaw)
    {
        var turns = ((int)MathF.Round(yaw / (MathF.PI / 2f)) % 4 + 4) % 4;
        var along = Ways[turns];
        return (along, (-along.Z, along.X));
    }

    private static string Snake(string name)
    {
        var snake = new StringBuilder();
        foreach (var c in name)
        {
            if (char.IsUpper(c) && snake.Length > 0) snake.Append('_');
            snake.Append(char.ToLowerInvariant(c));
        }
        return snake.ToString();
    }
}
