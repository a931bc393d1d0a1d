using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.Items;

/// <summary>
/// How far out a thing is held and how long it reaches — what swinging it is measured against. Length is read
/// from the pattern the part's head was drawn to where there is one, from its outline where there is not.
/// </summary>
public static class HeldReach
{
    /// <summary>How a thing is held.</summary>
    public enum Grip
    {
        One,
        Two,
        Spear,
        Projectile,
    }

    /// <summary>Where a thing held in one hand is gripped, in metres, when its model says nothing.</summary>
    public const double OneHandM = 0.06;

    /// <summary>Where a thing on a haft is gripped in two hands, in metres.</summary>
    public const double TwoHandsM = 0.26;

    /// <summary>Where a spear is gripped, in metres.</summary>
    public const double SpearM = 0.55;

    /// <summary>
    /// How the item is held: a spear as a spear, anything whose second part is a haft in two hands, everything
    /// else in one.
    /// </summary>
    public static Grip GripOf(ItemRegistry items, string item)
    {
        // An empty or unknown key falls back to a one-handed grip rather than failing.
        string key = ItemRegistry.TypeKey(item);
        if (key.Length == 0 || !items.Contains(key)) return Grip.One;
        // The spear check comes first, so a spear is held as a spear even when its second part is
        // a haft.
        if (items[key].Weapon == "spear") return Grip.Spear;
        // Parts are joined by '+'. Only the second part decides the haft grip.
        string[] parts = key.Split('+');
        return parts.Length >= 2 && items.ShapeOfKey(parts[1])?.Key == "haft" ? Grip.Two : Grip.One;
    }

    /// <summary>
    /// Where the held thing is gripped, in metres — a spear's grip, two hands on a haft, or the grip its model
    /// gives for one hand.
    /// </summary>
    public static double GripM(ItemRegistry items, string item)
    {
        Grip g = GripOf(items, item);
        if (g == Grip.Spear) return SpearM;
        // Anything that is not Spear or One is two-handed.
        if (g != Grip.One) return TwoHandsM;
        (string Shape, string Kind, double HalfM, double? HandleHalfM)? tail = ModelOf(items, item);
        // Only a one-handed grip reads the model. The sword gives 0.095 m and the hand auger 0.3
        // m; the rest fall back to 0.06 m.
        return tail?.HandleHalfM ?? OneHandM;
    }

    /// <summary>
    /// How long the part reaches, in metres — its model's half-length, lengthened by how much longer its head
    /// and handle are than the plain pattern of the shape it mounts on. Null where the item has no head, handle,
    /// model or pattern to measure it by.
    /// </summary>
    public static double? LengthM(ItemRegistry items, string item)
    {
        string key = ItemRegistry.TypeKey(item);
        if (key.Length == 0 || !items.Contains(key)) return null;
        ItemType type = items[key];
        // Length needs both a head and a handle part. Missing either gives null.
        if (type?.HeadPart is not { } headKey || type.HandlePart is not { } handleKey) return null;
        (string Shape, string Kind, double HalfM, double? HandleHalfM)? theirs = ModelOf(items, item);
        if (theirs is not { } model || items.ShapeByKey(model.Shape) is not { } shape) return null;
        Pattern? pattern = Pattern.Plain(shape);
        if (pattern is null) return null;
        // A handle with neither a pattern nor an outline counts as exactly the plain length, so it
        // adds nothing.
        double handlePastHeadCm = HandleCm(items, handleKey) ?? pattern["L"];
        // The centimetre differences are converted to metres: a head 5 cm longer and a handle 10
        // cm longer add 0.15 m. The result never drops below 0.1 m.
        return Math.Max(0.1, model.HalfM + (LongerByCm(items, headKey) + handlePastHeadCm - pattern["L"]) / 100.0);
    }

    /// <summary>
    /// How far a strike with the part reaches, in metres — its length past what it is gripped at. Null where
    /// there is no length to ask.
    /// </summary>
    public static double? ReachM(ItemRegistry items, string item) => LengthM(items, item) is { } length
        ? Math.Max(0.0, length - GripM(items, item))
        : null;

    private static (string Shape, string Kind, double HalfM, double? HandleHalfM)? ModelOf(
        ItemRegistry items, string item)
    {
        string key = ItemRegistry.TypeKey(item);
        if (key.Length == 0 || !items.Contains(key)) return null;
        ItemType type = items[key];
        if (type.HeadPart is not { } above || items.ShapeOfKey(above) is not { } shape) return null;
        // An exact match on the head part's own shape key wins over any lookalike.
        if (Models.TryGetValue(shape.Key, out (string, string, double, double?) got)) return got;
        // Otherwise the first model whose shape makes the same thing.
        if (shape.Makes is { } made &&
            Models.FirstOrDefault(m => items.ShapeByKey(m.Key)?.Makes == made) is { Key: not null } likeThis)
            return likeThis.Value;
        // A FirstOrDefault that finds nothing yields a pair with a null key, and the pattern above
        // turns it away.
        return null;
    }

    /// <summary>
    /// A drawn pattern's L takes precedence over the outline. Null when the part has neither.
    /// </summary>
    private static double? HandleCm(ItemRegistry items, string handle)
    {
        if (items.PatternOf(handle) is { } drawn) return drawn["L"];
        return items.OutlineOf(handle)?.LengthCm;
    }

    /// <summary>How much longer, in cm, the head is than the plain pattern or starting outline of its shape;
    /// zero where neither is known.</summary>
    private static double LongerByCm(ItemRegistry items, string head)
    {
        // Drawn heads compare ReachCm, while outlined heads compare LengthCm against the starting
        // pour.
        if (items.PatternOf(head) is { } drawn)
            return Pattern.Plain(drawn.Shape) is { } at ? drawn.ReachCm - at.ReachCm : 0.0;
        if (items.OutlineOf(head) is not { } their ||
            OutlinePattern.Starting(their.Shape) is not { } pour) return 0.0;
        return their.LengthCm - pour.LengthCm;
    }

    /// <summary>
    /// For each head part: the shape it mounts on, the kind of tool it makes, the tool's half-length and, where
    /// it has one, the grip it is held by, in metres.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Shape, string Kind, double HalfM, double? HandleHalfM)> Models { get; } =
        new Dictionary<string, (string, string, double, double?)>
        {
            // Keys must match shape keys, since ModelOf looks them up by shape.Key. A null grip
            // sends one-handed tools to OneHandM.
            ["pick_head"] = ("haft", "pick", 0.851, null),
            ["stone_pick_head"] = ("haft", "stone_pick", 0.851, null),
            ["axe_head"] = ("haft", "axe", 0.857, null),
            ["mace_head"] = ("haft", "mace", 0.851, null),
            ["shovel_blade"] = ("haft", "shovel", 1.15, null),
            ["blade"] = ("handle", "sword", 0.864, 0.095),
            ["hammer_head"] = ("handle", "rock_hammer", 0.321, null),
            ["auger_bit"] = ("handle", "hand_auger", 0.928, 0.3),
            ["spear_point"] = ("shaft", "metal_spear", 1.8, null),
            ["point"] = ("shaft", "spear", 1.764, null),
        };
}
