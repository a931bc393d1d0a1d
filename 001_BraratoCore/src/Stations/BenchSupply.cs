using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// How a bench's order is withdrawn. A withdrawal that cannot be made in full is the bench
/// being short: it is said and nothing is moved. Two inventories feed the same order (the
/// store and the player's pack), so whatever they lack together is told.
/// </summary>
public static class BenchSupply
{
    private const double Epsilon = 1e-6;

    /// <summary>What is still short of an order the store and the pack are giving from, named by what it is.</summary>
    public static string? Short(ItemRegistry items, IReadOnlyList<ItemAmount> needs, Inventory store, Inventory? pack)
    {
        // Totals are used so an item listed twice is checked against its summed amount.
        foreach (var (item, kg) in Totals(needs))
        {
            // A missing pack gives nothing.
            double given = store.MassOf(item) + (pack?.MassOf(item) ?? 0);
            // Only the first short item is told.
            if (given < kg - Epsilon)
                return "Waiting for " + Amount(items, item, kg - given) + ".";
        }
        return null;
    }

    /// <summary>Moves an order to <paramref name="into"/>, from the store first and then the pack; what is short if it could not be given in full, or null once it is moved.</summary>
    public static string? Take(ItemRegistry items, IReadOnlyList<ItemAmount> needs, Inventory store, Inventory? pack, Inventory into)
    {
        // Everything is checked before anything moves, so a short order moves nothing.
        if (Short(items, needs, store, pack) is { } short_) return short_;
        foreach (var (item, kg) in Totals(needs))
        {
            // The store may give less than asked. Only the remainder is then taken from the pack.
            var taken = store.Remove(item, kg);
            into.Add(item, taken.MassKg, taken.MineralKg);
            if (kg - taken.MassKg > Epsilon && pack is not null)
            {
                var more = pack.Remove(item, kg - taken.MassKg);
                into.Add(item, more.MassKg, more.MineralKg);
            }
        }
        return null;
    }

    /// <summary>An order's amounts by item, so one thing asked for twice is asked for once.</summary>
    static IEnumerable<(string Item, double Kg)> Totals(IReadOnlyList<ItemAmount> needs) =>
        needs.GroupBy(n => n.Item, StringComparer.Ordinal).Select(g => (g.Key, g.Sum(n => n.Kg)));

    /// <summary>An amount of an item in words: a count of units where the item comes in units, a mass otherwise.</summary>
    static string Amount(ItemRegistry items, string item, double kg)
    {
        // Names are lowercased at the first letter to sit mid-sentence. An unregistered item is
        // shown by its key.
        string name = items.Contains(item) ? items[item] is var t ? char.ToLowerInvariant(t.Name[0]) + t.Name[1..] : item : item;
        if (items.Contains(item) is true && items[item] is { UnitKg: > 0 } unit)
        {
            // Rounded up to whole units after the tolerance: 2.5 kg at 1 kg a unit reads as 3, and
            // 2.0000001 kg as 2.
            int count = (int)Math.Ceiling((kg - Epsilon) / unit.UnitKg);
            // The article is chosen by a lowercase vowel at the start of the name.
            return count > 1 ? $"{count} × {name}"
                : (("aeiou".Contains(name[0], StringComparison.Ordinal) ? "an" : "a") + " " + name);
        }
        return MassText.Of(kg) + " of " + name;
    }
}
