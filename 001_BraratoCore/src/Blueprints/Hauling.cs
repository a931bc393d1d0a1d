using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Blueprints;

/// <summary>
/// A wheelbarrow carried two-handed: where it follows its hauler, whether it
/// has room, when it tips, what sits in its tray, and how it is made from parts.
/// </summary>
public static class Hauling
{
    /// <summary>The hauler device a barrow carries, and the first part of its key.</summary>
    public const string BarrowDevice = "wheelbarrow";

    /// <summary>The start of every barrow's key.</summary>
    public const string BarrowPrefix = BarrowDevice + BarrowMark;

    /// <summary>
    /// Separates the key's three parts, so no material key may contain it.
    /// </summary>
    const string BarrowMark = "~";

    const string PlainWood = "wood";

    /// <summary>
    /// Metres per block edge; the scans divide by it to get block indices.
    /// </summary>
    const float BlockSize = 0.5f;

    /// <summary>How far ahead of the hauler the barrow sits — its own length, so
    /// its far end is with them but the wheel is not underfoot.</summary>
    public const float HoldDistance = 1.1f;

    /// <summary>If there is nowhere upright that close, it goes one step nearer.</summary>
    public const float ClosestHold = 0.3f;

    /// <summary>How far ahead of the frame the wheel sits.</summary>
    public const float WheelAhead = 0.69f;

    /// <summary>A wheelbarrow's wheel radius.</summary>
    public const float WheelRadius = 0.25f;

    /// <summary>The body's foremost point from where its wheel rests.</summary>
    const float FrontAhead = 0.94f;

    /// <summary>Half the body's width, tested for room either side.</summary>
    const float HalfWidth = 0.3f;

    /// <summary>The points along the heading where the body is tested for room.</summary>
    static readonly float[] Frame = [0.64f, -0.049999982f];

    /// <summary>The height of the room the body needs above where it is tested.</summary>
    const float Tall = 0.6f;

    /// <summary>Whether a barrow standing where it is has room for its body.</summary>
    public static bool FitsAt(IBlockReader world, Vector3 position, float yaw)
    {
        // Forward has no height, so each tested point stays level with the barrow.
        var n = Forward(yaw);
        // Testing from 0.02 above the barrow's height means a height a hair under a block boundary
        // does not floor into the ground block beneath.
        return !Frame.Any(along => Solid(world, position + n * along, position.Y + 0.02f));
    }

    /// <summary>Goes the farthest way forward, then nearer step by step, until
    /// the body fits on the ground there, so the first that fits is the best one.</summary>
    public static Vector3 FollowPosition(IBlockReader world, Vector3 feet, float yaw)
    {
        var n = Forward(yaw);
        // Tries 1.1, 1.05, 1.0 and so on, and gives up fitting once at or below ClosestHold, so
        // the loop always ends.
        for (var holdDistance = HoldDistance; ; holdDistance -= 0.05f)
        {
            var spot = OnTheGround(world, feet + n * holdDistance, feet.Y);
            // Raised to the higher of the ground under the frame and the ground under the wheel,
            // WheelAhead further on.
            spot.Y = MathF.Max(spot.Y, OnTheGround(world, feet + n * (holdDistance + WheelAhead), feet.Y).Y);
            // The closest spot is returned even when the body does not fit there.
            if (holdDistance <= ClosestHold || !Frame.Any(along => Solid(world, spot + n * along, spot.Y + 0.02f)))
            {
                return spot;
            }
        }
    }

    /// <summary>
    /// Whether there is something head-high where the barrow's frame is, asked
    /// at three spots ahead of the hauler.
    /// </summary>
    public static bool InTheWay(IBlockReader world, Vector3 feet, float yaw)
    {
        var n = Forward(yaw);
        // With the constants these are 0.6, 1.05 and 1.74 along the heading.
        foreach (var along in new[] { Tall, HoldDistance + Frame[1], HoldDistance + Frame[0] })
        {
            var spot = feet + n * along;
            // Both bands must hold a block: a block at feet level alone fails the upper band,
            // while one a block above the feet fills both.
            if (Solid(world, spot, feet.Y + 0.05f) && Solid(world, spot, feet.Y + 0.5f + 0.05f))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The point ahead of the barrow, stepping forward, over the first
    /// block it would tip into.</summary>
    public static Vector3 TipPoint(Vector3 position, float yaw)
    {
        var n = Forward(yaw);
        var step = BlockSize;
        var point = position;
        // Steps 0.05 from 1.04 to 1.94; if nothing tips, the last point tested is returned.
        for (var away = 1.04f; away <= FrontAhead + 2f * step; away += 0.05f)
        {
            // TipPoint never reads the world; only the block grid positions are tested.
            point = position + n * away + new Vector3(0, 0.1f, 0);
            // The block the point is over, and that block's centre at the point's height.
            var tile = BlockPos.FromMeters(point.X, point.Y, point.Z);
            var centre = new Vector3((tile.X + 0.5f) * BlockSize, point.Y, (tile.Z + 0.5f) * BlockSize);
            if (TipsInto(position, yaw, centre))
            {
                break;
            }
        }

        return point;
    }

    /// <summary>Whether a block's centre lies far enough ahead of the barrow
    /// that the frame tips into it.</summary>
    public static bool TipsInto(Vector3 position, float yaw, Vector3 centre)
    {
        var n = Forward(yaw);
        // The heading is level, so only horizontal distance counts against the threshold.
        return Vector3.Dot(centre - position, n) >= 1.19f;
    }

    /// <summary>Whether a point lies in the hollow of the frame: within its
    /// length, within its width and within its height.</summary>
    public static bool InTray(Vector3 position, float yaw, Vector3 point)
    {
        var n = Forward(yaw);
        var d = point - position;
        // Along the heading, and across it to the side, from the barrow's position.
        var ahead = d.X * n.X + d.Z * n.Z;
        var across = d.X * -n.Z + d.Z * n.X;
        // For example, a point 0.2 ahead and 0.5 above lies in the tray; 0.5 ahead does not.
        return ahead is >= -0.35f and <= 0.45f
            && MathF.Abs(across) <= HalfWidth
            && d.Y is >= 0.4f and <= 0.65f;
    }

    /// <summary>
    /// The key of the barrow an inventory's parts make, or null — one wheel,
    /// beams of one material, and exactly the recipe's parts by mass.
    /// </summary>
    public static string? BarrowKeyOf(ItemRegistry items, Inventory parts)
    {
        // Entries missing from the registry are dropped here but still counted below, so any such
        // entry makes the match fail.
        var stack = parts.Entries.Where(e => items.Contains(e.Item1)).Select(e => items[e.Item1]).ToList();
        // Needs a wheel with a material and beams of exactly one material; no beams gives null.
        if (stack.FirstOrDefault(i => i.Shape == "wheel")?.MadeOf is not { } wheel
            || stack.Where(i => i.Shape == "beam").Select(i => i.MadeOf).Distinct().ToList() is not [{ } frame])
        {
            return null;
        }

        var key = BarrowKey(wheel, frame);
        var recipe = BarrowMaterials(key) is not null ? BarrowParts(items, wheel, frame) : null;
        // Exactly six entries, each matching count times unit mass within a millionth of it, or
        // within 1e-6 kg when the expected mass is under 1 kg.
        return recipe is not null && recipe.Count == parts.Entries.Count
            && recipe.All(p => Math.Abs(parts.MassOf(p.Part) - (p.Count * items[p.Part].UnitKg))
                                   <= 1e-6 * Math.Max(1, p.Count * items[p.Part].UnitKg))
            ? key
            : null;
    }

    /// <summary>The indefinite article for a word.</summary>
    internal static string Article(string look) => "aeiou".Contains(look[0], StringComparison.Ordinal) ? "an" : "a";

    /// <summary>
    /// For example, wheel "iron" and frame "oak" give "wheelbarrow~iron~oak".
    /// </summary>
    public static string BarrowKey(string wheel, string frame) => $"{BarrowPrefix}{wheel}{BarrowMark}{frame}";

    /// <summary>The wheel and frame out of a barrow's key, or null for any
    /// key that is not exactly one the craft itself produced — a device prefix
    /// with other than three parts counts as nothing.</summary>
    public static (string Wheel, string Beam)? BarrowMaterials(string key)
    {
        if (!key.StartsWith(BarrowPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        var parts = key.Split(BarrowMark);
        // A third separator or an empty material fails here.
        return parts.Length == 3 && parts[0] == BarrowDevice && IsMaterialKey(parts[1]) && IsMaterialKey(parts[2])
            ? (parts[1], parts[2])
            : null;
    }

    /// <summary>Whether a key names one material rather than smuggling a shape
    /// or built structure through the only grammar left to the barrow.</summary>
    static bool IsMaterialKey(string key) =>
        key.Length is > 0 and <= 64 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_');

    /// <summary>
    /// One barrow = one wheel, one rod, four planks, two beams, two handles and
    /// four pegs; the wheel and beams of the given materials, the rest of plain
    /// wood. Null if any of the parts is missing.
    /// </summary>
    public static IReadOnlyList<(string Part, int Count)>? BarrowParts(ItemRegistry items, string wheel, string frame)
    {
        // Every part must exist; the list's six lines are what BarrowKeyOf checks the entry count
        // against.
        if (PartOf(items, "wheel", wheel) is not { } turning
            || PartOf(items, "beam", frame) is not { } bearing
            || PartOf(items, "rod", PlainWood) is not { } grip
            || PartOf(items, "plank", PlainWood) is not { } floor
            || PartOf(items, "handle", PlainWood) is not { } handle
            || PartOf(items, "peg", PlainWood) is not { } tie)
        {
            return null;
        }

        return [(turning, 1), (grip, 1), (floor, 4), (bearing, 2), (handle, 2), (tie, 4)];
    }

    /// <summary>
    /// The part of that shape made of that material — its bench cast for
    /// metals — or null when there is no such part or the material does not make it.
    /// </summary>
    static string? PartOf(ItemRegistry items, string shape, string material)
    {
        if (items.ShapeByKey(shape) is not { } form
            || !items.Contains(material)
            || items[material].Material is not { } stuff
            || !form.Classes.Contains(stuff.Class))
        {
            return null;
        }

        var key = ItemRegistry.PartKey(shape, material);
        // Metals use their bench-cast key, and that key must itself be registered.
        key = stuff.Class == "metal" ? ItemRegistry.BenchCast(key) : key;
        return items.Contains(key) ? key : null;
    }

    /// <summary>The item for a barrow's key, or null — a special item that
    /// hauls, weighing what its parts weigh.</summary>
    public static ItemType? BarrowItem(ItemRegistry items, string key)
    {
        if (BarrowMaterials(key) is not var (material, frame)
            || BarrowParts(items, material, frame) is not { } parts)
        {
            return null;
        }

        // The Material lookups cannot be null here, since BarrowParts already required them
        // through PartOf.
        var built = material == PlainWood ? "" : $" with {Article(items[material].Material!.Look.ToLowerInvariant())} {items[material].Material!.Look.ToLowerInvariant()} wheel";
        // The comma appears only after a wheel phrase, giving "Wheelbarrow with an iron wheel, on
        // oak beams".
        var braced = frame == PlainWood ? "" : (built.Length > 0 ? "," : "") + $" on {items[frame].Material!.Look.ToLowerInvariant()} beams";
        return new ItemType
        {
            Key = key,
            Name = "Wheelbarrow" + built + braced,
            Kind = ItemKind.Special,
            UnitKg = Math.Round(parts.Sum(p => items[p.Part].UnitKg * p.Count), 6),
            Hauler = BarrowDevice,
        };
    }

    /// <summary>The horizontal heading for a yaw.</summary>
    static Vector3 Forward(float yaw) => new(-MathF.Sin(yaw), 0f, -MathF.Cos(yaw));

    /// <summary>The spot moved to the nearest standing height close to the
    /// hauler's feet, or to the feet's height when there is none.</summary>
    static Vector3 OnTheGround(IBlockReader world, Vector3 spot, float feetY)
    {
        var start = BlockPos.FromMeters(spot.X, feetY + WheelRadius, spot.Z);
        // Scans five cells from one above down to three below, so the highest standing cell wins.
        for (var up = 1; up >= -3; up--)
        {
            var cell = start.Offset(0, up, 0);
            if (world.Blocks.IsSolid(world.GetBlock(cell.Offset(0, -1, 0))) && !world.Blocks.IsSolid(world.GetBlock(cell)))
            {
                spot.Y = cell.Y * BlockSize;
                return spot;
            }
        }

        spot.Y = feetY;
        return spot;
    }

    /// <summary>Whether any solid block lies within the body's width around
    /// the centre and its height above the bottom.</summary>
    static bool Solid(IBlockReader world, Vector3 centre, float bottom)
    {
        // The 0.0001 keeps a top exactly on a boundary out of the next cell: a bottom of 0.4
        // reaches 1.0 but checks only cells 0 and 1.
        for (var y = (int)MathF.Floor(bottom / BlockSize); y <= (int)MathF.Floor((bottom + Tall - 0.0001f) / BlockSize); y++)
        {
            for (var z = (int)MathF.Floor((centre.Z - HalfWidth) / BlockSize); z <= (int)MathF.Floor((centre.Z + HalfWidth) / BlockSize); z++)
            {
                for (var x = (int)MathF.Floor((centre.X - HalfWidth) / BlockSize); x <= (int)MathF.Floor((centre.X + HalfWidth) / BlockSize); x++)
                {
                    if (world.Blocks.IsSolid(world.GetBlock(new BlockPos(x, y, z))))
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }
}
