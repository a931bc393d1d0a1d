namespace Brarato.Core.Stations;

using System;
using System.Collections.Generic;
using System.Linq;
using Blueprints;
using Items;

/// <summary>
/// Turns a one-click craft into what the station already knows how to make. A typed tool
/// key becomes its head, handle and binding. Each of these is made as its own part, and
/// the tool is proved fit the same way a carried tool is. The needs come from the parts'
/// materials and the time from <see cref="WorkQueue"/>'s pacing. A knapped head is made
/// by hand, never by a click.
/// </summary>
public static class OneClick
{
    // The material a stock fastening that isn't a cord is cut from.
    public const string FasteningWood = "wood";

    public const string Knapped = "A knapped head is knapped by hand: it can't be made in one click.";
    public const string CantMake = "That can't be made in one click.";

    /// <summary>A key with its claim cut off: everything before the first colon.</summary>
    public static string Plain(string key)
    {
        // Only the first colon counts, so "axe:a:b" reads "axe". A key with no colon comes back
        // whole.
        var colon = key.IndexOf(':', StringComparison.Ordinal);
        return colon >= 0 ? key[..colon] : key;
    }

    /// <summary>A typed tool key rebuilt from the plain keys of its three parts. Null when the
    /// key doesn't have exactly three parts.</summary>
    public static string PlainTool(string key) =>
        ItemRegistry.TypeKey(key).Split('+') is [var head, var handle, var binding]
            ? ItemRegistry.ToolKey(Plain(head), Plain(handle), Plain(binding))
            : null;

    /// <summary>What one click puts in a slot. A fastening is returned as it is. A part made
    /// of a material is returned as the part, or as its bench cast when that material's parts
    /// are cast. Anything else, and any knapped part, answers null.</summary>
    public static string Made(ItemRegistry items, string key)
    {
        var made = Plain(key);
        if (!items.Contains(made)) return null;
        var item = items[made];
        if (item.Kind == ItemKind.Fastening) return made;
        // A part must be of kind Part, made of a stock that has a material, and not knapped.
        // Anything short of that answers null.
        if (item is not { Kind: ItemKind.Part, MadeOf: { } stock } || items[stock].Material is not { } material
            || Knapping.IsKnapped(items, item))
            return null;
        // A part of a cast material lands as its bench cast.
        var cast = ItemRegistry.BenchCast(made);
        // For a cast material the bench cast must itself be registered. If it isn't, this answers
        // null and does not fall back to the raw part.
        return !material.PartsAreCast ? made : items.Contains(cast) ? cast : null;
    }

    /// <summary>What a tool key is made from: each slot's Made, proved fit the same way a
    /// carried tool is. A knapped head is work no click takes. When the tool can't be made,
    /// the reason is returned.</summary>
    public static (string Key, string Reason) ToolOf(ItemRegistry items, string key)
    {
        if (ItemRegistry.TypeKey(key).Split('+') is not [var head, var handle, var binding])
            return (null, CantMake);

        // A knapped head is made by hand, never by a click.
        if (items.PartFor(Plain(head), true) is { } made && Knapping.IsKnapped(items, made))
            return (null, Knapped);

        // The knapped check above must come first. Made answers null for a knapped head, which
        // would report CantMake instead of Knapped.
        var h = Made(items, head);
        string k;
        if (h == null || Made(items, handle) is not { } hd || Made(items, binding) is not { } bd)
            return (null, CantMake);
        k = ItemRegistry.ToolKey(h, hd, bd);
        // The key rebuilt from the made parts must be a registered tool or weapon. A valid mix of
        // parts that isn't registered still can't be made.
        if (!items.Contains(k) || items[k] is not { Kind: ItemKind.Tool or ItemKind.Weapon } made2)
            return (null, CantMake);
        // The same fit proof a carried tool takes.
        if (Fitting.OfTool(items, made2) is not { } fit)
            return (null, CantMake);
        // Exactly one of the pair is set: the key when the parts fit, otherwise the fit's own
        // reason.
        return fit.Fits ? (k, null) : (null, fit.Why);
    }

    /// <summary>
    /// The reason is dropped, so any failure reads as null.
    /// </summary>
    public static string ToolKey(ItemRegistry items, string key) => ToolOf(items, key).Key;

    /// <summary>
    /// StockKey tries these in this order and keeps the first that fits. A wedge is therefore
    /// chosen over a pin, and a pin over a cord.
    /// </summary>
    static readonly string[] StockFastenings = ["wedge", "pin", "cord"];

    /// <summary>What a one-click craft takes, summed over its parts and grouped by item. A barrow
    /// answers from its parts and a tool from its slots. A part of a cast material takes its
    /// metal, and anything else takes what the registry says it needs to make it. Null when
    /// something can't be made, such as a knapped head.</summary>
    public static IReadOnlyList<ItemAmount> NeedsOf(ItemRegistry items, string key)
    {
        var totals = new List<ItemAmount>();
        // Grouping merges repeats: two parts each taking 1.5 kg of one metal give a single 3 kg
        // entry. On any failure the partial totals are thrown away.
        return AddNeeds(items, key, 1, totals) ? new List<ItemAmount>(from n in totals
                                        group n by n.Item into g
                                        select new ItemAmount { Item = g.Key, Kg = g.Sum(n => n.Kg) }) : null;
    }

    /// <summary>How long a one-click craft takes its watcher. A barrow takes the sum of its
    /// parts; a tool takes its slots plus the fit; a made item takes its own seconds; a mould
    /// takes its kind's time; a fastening takes its type's rate over its size; a part takes the
    /// time to work its volume of material.
    /// Null: not something a station makes.</summary>
    public static double? SecondsOf(ItemRegistry items, string key)
    {
        // A barrow takes the time of its parts, each counted as often as it's built in.
        if (Hauling.BarrowMaterials(key) is var (bar, wheel))
        {
            if (Hauling.BarrowParts(items, bar, wheel) is not { } barrowParts) return null;
            // A barrow starts from a fixed 0.3 s. Parts (a, 2) at 4 s and (b, 1) at 5 s give 0.3 +
            // 8 + 5 = 13.3.
            var batch = 0.3;
            foreach (var (part, n) in barrowParts)
                if (SecondsOf(items, part) is not { } seconds) return null;
                else batch += n * seconds;
            return Math.Round(batch, 2);
        }
        // Barrow keys are handled above and need no registry entry. Every other key must be
        // registered.
        if (!items.Contains(key)) return null;
        // A tool or weapon: its head, handle and binding, plus the time to fit them.
        if (items.Contains(key) && items[key] is { Kind: ItemKind.Tool or ItemKind.Weapon } t
            && t.HeadPart is { } h && t.HandlePart is { } d && t.BindingPart is { } b)
        {
            if (SecondsOf(items, h) is not { } seconds || SecondsOf(items, d) is not { } sh ||
                SecondsOf(items, b) is not { } sb) return null;
            // For example, head 10 s, handle 4 s and binding 2 s give 16.3. Any part that can't be
            // timed makes the tool null.
            return Math.Round(seconds + sh + sb + 0.3, 2);
        }
        // A registered Made spec wins over the mould, fastening and part rules below.
        if (items.Contains(key) && items[key].Made is { } spec)
            return WorkQueue.Paced(spec.Seconds);
        if (items.MouldOf(key) is { } mould)
            return WorkQueue.Paced(mould.Kind.Seconds);
        // A cord takes metres times its rate, so 0.5 m at 20 s/m is paced from 10 s. Other
        // fastenings take the volume of their material, or null without one.
        if (items.FasteningOf(key) is var (type, size))
            return type.IsCord ? WorkQueue.Paced(size.Metres * type.SecondsPerMetre)
                 : items[items[key].MadeOf].Material is { } cut ? WorkQueue.SecondsFor(size.VolumeM3, cut) : null;
        // Volume is weight over density: 2 kg at 7,850 kg/m³ is about 0.000255 m³.
        if (items.Contains(key) && items[key].Kind == ItemKind.Part
            && items[key].MadeOf is { } stock && items[stock].Material is { } m
            && !Knapping.IsKnapped(items, items[key]))
            return WorkQueue.SecondsFor(items[key].UnitKg / m.DensityKgM3, m);
        return null;
    }

    /// <summary>What the one-click craft offers: the shapes that make a tool or weapon and carry
    /// stock handles, minus the knapped ones, which are made by hand.</summary>
    public static IReadOnlyList<StockKind> Stock(ItemRegistry items) =>
        new List<StockKind>(items.Shapes.Where(s => s is { Makes: not null, StockHandles: [_, ..] } && !Knapping.IsKnapped(s))
                                 .Select(s => new StockKind(s.Makes, NameOfKind(items, s.Makes), s.Key, s.Classes, s.StockHandles)));

    /// <summary>
    /// Answers the first registered tool key whose fastening and handle fit the head. It is null
    /// when the head shape is unknown or knapped, or when the head can't be made in that material.
    /// </summary>
    public static string StockKey(ItemRegistry items, string headShape, string headMaterial, string handleMaterial)
    {
        if (items.ShapeByKey(headShape) is not { StockHandles: {} handleShapes } shape || Knapping.IsKnapped(shape) ||
            PartIn(items, shape, headMaterial) is not { } headKey || items.OutlineOf(headKey) is not { } hp)
            return null;
        foreach (var f in StockFastenings.Select(items.FasteningByKey).OfType<FasteningType>())
            foreach (var handleShape in handleShapes)
                if (items.ShapeByKey(handleShape) is not { } hshape || PartIn(items, hshape, handleMaterial) is not { } hk
                    || items.OutlineOf(hk) is not { } hp2)
                    continue;
                else
                {
                    // The size is chosen from both parts' fittings and the head's weight.
                    var (size, verdict) = Fitting.BestSize(f, hp.Fittings, hp2.Fittings, items[headKey].UnitKg);
                    // A fastening that isn't a cord is cut from wood, and a cord names no
                    // material. Combinations that fit but aren't registered are skipped.
                    if (verdict.Fits && items.Contains(ItemRegistry.ToolKey(headKey, hk,
                        ItemRegistry.FasteningKey(f.Key, size.Key, f.IsCord ? null : FasteningWood))))
                        return ItemRegistry.ToolKey(headKey, hk, ItemRegistry.FasteningKey(f.Key, size.Key, f.IsCord ? null : FasteningWood));
                }
        return null;
    }

    /// <summary>What a place marker calls the thing when there's nothing to name it by: the
    /// drawn material for a drawn key, the alloy for an alloy key or for a key that holds one.</summary>
    public static string Unseen(string place)
    {
        // The drawn material is checked first. "blade_alloy_bronze" gives "alloy_bronze", because
        // the + 1 drops the leading underscore.
        var key = Plain(place);
        if (ItemRegistry.DrawnMaterialOf(key) is { } drawn) return drawn;
        if (key.StartsWith("alloy_", StringComparison.Ordinal)) return key;
        var cast = key.IndexOf("_alloy_", StringComparison.Ordinal);
        return cast < 0 ? null : key[(cast + 1)..];
    }

    /// <summary>
    /// The count multiplies down through barrow parts and tool slots. A false return can leave
    /// partial entries in the list, which callers discard.
    /// </summary>
    static bool AddNeeds(ItemRegistry items, string key, int count, List<ItemAmount> into)
    {
        if (Hauling.BarrowMaterials(key) is var (bar, wheel))
            return Hauling.BarrowParts(items, bar, wheel) is { } parts
                   && parts.All(p => AddNeeds(items, p.Item1, count * p.Item2, into));
        if (!items.Contains(key)) return false;
        var type = items[key];
        if (type is { Kind: ItemKind.Tool or ItemKind.Weapon, HeadPart: { } head, HandlePart: { } handle, BindingPart: { } binding })
            return AddNeeds(items, head, count, into) && AddNeeds(items, handle, count, into) && AddNeeds(items, binding, count, into);
        // This comes after the tool case, so a tool with a knapped head fails through its head.
        if (Knapping.IsKnapped(items, type)) return false;
        // A cast part takes its metal, with the construction waste where it applies.
        if (type is { Kind: ItemKind.Part or ItemKind.Fastening, MadeOf: { } stock } && items[stock].Material is { PartsAreCast: true })
        {
            // Fastenings of a cast material take metal too. The weight includes construction waste
            // only where it applies.
            into.Add(new ItemAmount
            {
                Item = stock,
                Kg = count * (ConstructionWaste.Applies(items, type) ? ConstructionWaste.Takes(type.UnitKg) : type.UnitKg),
            });
            return true;
        }
        if (items.NeedsToMake(key) is not { } needs) return false;
        into.AddRange(needs.Select(n => new ItemAmount { Item = n.Item, Kg = count * n.Kg }));
        return true;
    }

    /// <summary>
    /// The material must be registered and of a class the shape accepts. Otherwise this is null.
    /// </summary>
    static string PartIn(ItemRegistry items, ShapeType shape, string material) =>
        items.Contains(material) && items[material].Material is { } info && shape.Classes.Contains(info.Class)
            ? Made(items, ItemRegistry.PartKey(shape.Key, material))
            : null;

    static string NameOfKind(ItemRegistry items, string kind)
    {
        var name = items.ToolByKey(kind)?.Name ?? items.WeaponByKey(kind)?.Name ?? kind;
        // Only the first letter is raised. An empty name is returned as it is.
        return name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..] : name;
    }
}
