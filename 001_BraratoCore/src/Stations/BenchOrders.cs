using Brarato.Core.Blueprints;
using Brarato.Core.Blueprints.Catalog;
using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>What to put on a bench's order wall so the rest of the build can be read off
/// it in one glance: the pieces the builds still need, the part of that need the bench's
/// store already holds, what is carried, what is already being made, and whether the bench
/// itself can make the item that is short. Pure, so the rule, and the wording it is posted
/// in, are pinned down without a world or a player.</summary>
public static class BenchOrders
{
    public const string NoBars = "put bars in your store first";
    public const string Wood = "wood";

    /// <summary>Everything the builds still want, with the fitted amounts already taken away
    /// and added up across builds. A counted need is rounded up to whole pieces.</summary>
    public static IReadOnlyList<(PieceNeed Need, double Left)> StillNeeds(IEnumerable<OrderBuild> builds) => CatalogNeeds.AddUp(
        builds.SelectMany(build => build.Pieces.SelectMany((piece, p) => piece.Needs.Select((need, n) =>
        {
            // A build whose fitted list is shorter than its pieces or needs counts the missing
            // entries as nothing fitted yet.
            double has = p < build.Filled.Count && n < build.Filled[p].Count ? build.Filled[p][n] : 0;
            // Clamped at zero, so a need fitted beyond its amount does not lower the same need's
            // total from other builds.
            double left = Math.Max(0, need.Amount - has);
            // The small tolerance keeps float noise from adding a piece: 3.0000004 left stays 3,
            // while 2.3 left becomes 3.
            return (need, Left: need.IsCounted ? Math.Ceiling(left - 1e-6) : left);
        })))
        .Where(t => t.Left > 1e-6));

    /// <summary>The order a bench shows: for each thing the builds still want, how much the
    /// store covers first, then what the player is carrying, then what is already queued to be
    /// made, with the item to name and what the bench has to do to make it. Only local copies
    /// of the stock are drawn down, so one line's stock is not counted again for the next.
    /// <paramref name="queued"/> already counts toward what the bench has, so a line does not
    /// read as still short once a job is in motion for it.</summary>
    public static IReadOnlyList<OrderLine> For(ItemRegistry items,
        IEnumerable<OrderBuild> builds,
        IEnumerable<(string Item, double Kg)> store,
        IEnumerable<(string Item, double Kg)> pack,
        IEnumerable<(string Item, int Held)> queued)
    {
        // Copied into lists so lines can draw them down without touching the caller's stock. Zero
        // and unregistered entries are dropped.
        var left = store.Where(s => s.Kg > 0 && items.Contains(s.Item)).ToList();
        var carried = pack.Where(c => c.Kg > 0 && items.Contains(c.Item)).ToList();
        var making = queued.Where(q => q.Held > 0 && items.Contains(q.Item)).ToList();

        // The metal a bench here would cast in for any part the stock and the pack fall short
        // of: the one held most of, across the store and the pack.
        string? fromMetal = MetalHeldMost(items, left.Concat(carried));

        var order = new List<OrderLine>();
        foreach (var (need, wanted) in StillNeeds(builds))
        {
            // Whole pieces: 2.0000001 wanted reads as 2 and 2.4 as 3.
            int needed = (int)Math.Ceiling(wanted - 1e-6);
            // The store is drawn first, and the pack is asked only for what the store left short.
            int fromBench = Take(items, need, left, needed);
            int fromYou = Take(items, need, carried, needed - fromBench);
            // What is already being made counts toward the line, so a line does not read as
            // still short once a job is in motion for it.
            int making_ = 0;
            // Queued jobs count only toward counted needs. The loop stops once the line is
            // covered.
            for (int m = 0; m < making.Count && need.IsCounted && fromBench + fromYou + making_ < needed; m++)
                if (need.Accepts(items[making[m].Item], items))
                {
                    // The job's held count is drawn down, so the next line cannot count the same
                    // queued pieces again.
                    int t = Math.Min(making[m].Held, needed - fromBench - fromYou - making_);
                    making[m] = (making[m].Item, making[m].Held - t);
                    making_ += t;
                }
            string? item = ItemFor(need, items, fromMetal);
            // No item means no kind. An item the bench cannot make is not named on the line.
            BenchJobKind? kind = item == null ? null : KindFor(items, item);
            var line = new OrderLine(need, kind.HasValue ? item : null, kind, needed,
                fromBench, fromYou, making_, "");
            // The words are set after the line is built because they depend on whether it is made
            // here.
            order.Add(line with { Words = WordsFor(items, line) });
        }
        return order;
    }

    /// <summary>The one item to name for a need: a fastening's standard item, a part in the
    /// material the need asks for (for metal, <paramref name="metal"/>), or a longer cut of the
    /// part's plain pattern where the need comes in segments, or the first item a counted need
    /// accepts. Null when the registry has no such item.</summary>
    public static string? ItemFor(PieceNeed need, ItemRegistry items, string? metal)
    {
        if (need.Fastening is { } fastening)
            return fastening == "rivet" ? "rivet_6mm_hald" : "pin_10mm_wood";
        if (need.IsPart)
        {
            if (items.ShapeByKey(need.Part!) is not { } shape || MaterialFor(need, shape, metal) is not { } material)
                return null;
            string exact = ItemRegistry.PartKey(shape.Key, material);
            // The exact part is named only if the registry has it and the need accepts it.
            if (items.Contains(exact) && need.Accepts(items[exact], items))
                return exact;
            // A part asked for in segments: the plain pattern cut to 50 along its length per segment.
            if (need.Segments > 0 && Pattern.Plain(shape) is { } pattern
                && pattern.Dimensions.Any(d => d.Key == "L"))
            {
                // For example, a need of 3 segments asks for the plain pattern with L set to 150.
                string cut = ItemRegistry.PartKey(pattern.With("L", 50f * need.Segments).Key, material);
                return items.Contains(cut) && need.Accepts(items[cut], items) ? cut : null;
            }
            return null;
        }
        // Anything else is named only when it is counted, and only by its first accepted item, if
        // that item is registered.
        return need is { IsCounted: true, AnyOf.Count: >= 1 } && items.Contains(need.AnyOf[0]) ? need.AnyOf[0] : null;
    }

    /// <summary>What the shelf has to do to give the line: cast parts from a metal, or assemble
    /// the item from what it needs. Null when it cannot be made here.</summary>
    public static BenchJobKind? KindFor(ItemRegistry items, string item)
    {
        if (!items.Contains(item)) return null;
        var type = items[item];
        if (type.Kind is ItemKind.Part or ItemKind.Fastening && type.MadeOf is { } made
            && items[made].Material is { PartsAreCast: true })
            return OneClick.Made(items, item) is not null ? BenchJobKind.SmeltParts : null;
        // Components and containers are never assembled here.
        return type.Kind is not (ItemKind.Component or ItemKind.Container) && OneClick.NeedsOf(items, item) is not null
               && items.NeedsToMake(item) is not null ? BenchJobKind.Assemble : null;
    }

    /// <summary>The metal held most of by weight, among held stock that parts are cast from;
    /// on a tie the first by ordinal name, so the order the stock comes in does not matter.
    /// Null when none is held.</summary>
    public static string? MetalHeldMost(ItemRegistry items, IEnumerable<(string Item, double Kg)> held) =>
        held.Where(h => h.Kg > 0 && items.Contains(h.Item)
                        && items[h.Item] is { Kind: not (ItemKind.Part or ItemKind.Fastening or ItemKind.Tool or ItemKind.Weapon), MadeOf: null, Material.PartsAreCast: true })
            .GroupBy(h => h.Item, StringComparer.Ordinal)
            .Select(g => (Item: g.Key, Kg: g.Sum(h => h.Kg)))
            .OrderByDescending(h => h.Kg)
            .ThenBy(h => h.Item, StringComparer.Ordinal)
            .Select(h => h.Item)
            .FirstOrDefault();

    /// <summary>The material a need is made in: the one it names, or wood where it asks for
    /// wood (or for no class) and the shape comes in wood, or the held metal where it asks for
    /// metal (or for no class) and the shape comes in metal.</summary>
    static string? MaterialFor(PieceNeed need, ShapeType shape, string? metal) =>
        need.Material ?? ((need.Class is null or Wood) && shape.Classes.Contains(Wood) ? Wood
            : (need.Class is null or "metal") && shape.Classes.Contains("metal") ? metal : null);

    /// <summary>How many of a need the listed stock covers, taken in order up to
    /// <paramref name="most"/>, with what it spends taken off the list. A counted need is
    /// covered in whole pieces.</summary>
    static int Take(ItemRegistry items, PieceNeed need, List<(string Item, double Left)> left, int most)
    {
        double taken = 0;
        // The tolerance stops the loop once the cover is within float noise of the most allowed.
        for (int n = 0; n < left.Count && taken < most - 1e-6; n++)
        {
            var type = items[left[n].Item];
            // Spent entries and items the need does not accept are skipped.
            if (left[n].Left <= 1e-9 || !need.Accepts(type, items)) continue;
            double says = need.Covers(type, left[n].Left);
            // A counted need moves whole pieces only: a cover of 2.7 moves 2.
            double moves = Math.Min(need.IsCounted ? Math.Floor(says + 1e-6) : says, most - taken);
            // Clamped so rounding in the weight cannot leave a negative stock.
            left[n] = (left[n].Item, Math.Max(0, left[n].Left - need.KgOf(type, moves)));
            taken += moves;
        }
        // A need that is not counted still reports whole units, rounded down: 1.8 taken gives 1.
        return (int)Math.Floor(taken + 1e-6);
    }

    /// <summary>The line's words: what is asked for, and, where the bench cannot make it, why.</summary>
    static string WordsFor(ItemRegistry items, OrderLine line)
    {
        string words = CatalogNeeds.Describe(line.Need, line.Needed, items);
        // A line the bench can make shows only the need itself.
        if (line.MadeHere) return words;
        // A metal part with no metal in hand to cast it from: ask for bars in the store.
        if (line.Need is { IsPart: true, Material: null, Class: not Wood }
            && ItemFor(line.Need, items, null) is null && items.ShapeByKey(line.Need.Part!) is { } shape
            && shape.Classes.Contains("metal"))
            return words + ": " + NoBars;
        return $"Not made here: {words}";
    }
}
