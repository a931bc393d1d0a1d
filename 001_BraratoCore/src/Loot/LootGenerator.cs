/*
 * Rolls loot from named weighted tables with a DeterministicRng seeded by the caller, so the same
 * table and seed give the same items. Generate adds guaranteed items first, then makes a random
 * number of weighted picks, sums counts per item id and returns them sorted by id. GenerateForMode
 * scales a base roll and, on a seed-derived chance, merges an unscaled roll from a rare table,
 * which RareTableFor can choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;

namespace Brarato.Core.Loot;

/// <summary>Weighted loot tables; deterministic per (table, seed); optional quantity multiplier.</summary>
public sealed class LootGenerator
{
    public const string DefaultRareTable = "derelict_rare";

    public LootGenerator(IReadOnlyDictionary<string, LootTable> tables) => _tables = tables;
    public LootGenerator(GameContent content) : this(content.LootTables) { }

    public List<ItemAmount> Generate(string tableId, ulong seed, float quantityMultiplier = 1f)
    {
        if (!_tables.TryGetValue(tableId, out var table)) throw new KeyNotFoundException($"unknown loot table '{tableId}'");
        var rng = new DeterministicRng(seed);
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        void Add(string item, int count)
        {
            // Scaled counts are rounded and floored at 1, so a count of 3 at multiplier 0.5 gives
            // 1.5, which rounds to 2.
            count = Math.Max(1, (int)MathF.Round(count * quantityMultiplier));
            result[item] = result.GetValueOrDefault(item) + count;
        }

        // Guaranteed items draw from the rng first, so changing them shifts every later pick for
        // the same seed.
        foreach (var g in table.Guaranteed) Add(g.ItemId, rng.Range(g.Min, g.Max));

        // Entries with zero or negative weight are left out; if none remain, only guaranteed items
        // are returned.
        int totalWeight = table.Entries.Sum(e => Math.Max(0, e.Weight));
        if (totalWeight > 0)
        {
            int rolls = rng.Range(table.Rolls.Min, table.Rolls.Max);
            for (int r = 0; r < rolls; r++)
            {
                int pick = rng.Range(0, totalWeight - 1);
                foreach (var e in table.Entries)
                {
                    if (e.Weight <= 0) continue;
                    // With weights 3 and 5, a pick of 4 skips the first entry (4 is not below 3),
                    // drops to 1, and lands on the second.
                    if (pick < e.Weight) { Add(e.ItemId, rng.Range(e.Min, e.Max)); break; }
                    pick -= e.Weight;
                }
            }
        }

        return result.Select(kv => new ItemAmount(kv.Key, kv.Value)).OrderBy(a => a.ItemId, StringComparer.Ordinal).ToList();
    }

    /// <summary>Scaled loot from <paramref name="tableId"/> plus a chance to roll <paramref name="rareTable"/> as well.</summary>
    public List<ItemAmount> GenerateForMode(string tableId, ulong seed, float multiplier, float rareChance, string? rareTable)
    {
        // The multiplier is floored at 0.1, so zero or negative still yields items.
        var baseRolls = Generate(tableId, seed, MathF.Max(0.1f, multiplier));
        if (rareChance <= 0f || rareTable is null || rareTable == tableId || !_tables.ContainsKey(rareTable))
            return baseRolls;
        // The rare check uses a seed mixed from the base seed, and the rare roll a further mix, so
        // neither repeats the base roll's draws.
        ulong rareSeedBase = DeterministicRng.Mix(seed, 0x52415245UL);
        if (new DeterministicRng(rareSeedBase).NextDouble() >= rareChance) return baseRolls;
        var merged = baseRolls.ToDictionary(a => a.ItemId, a => a.Count, StringComparer.Ordinal);
        foreach (var extra in Generate(rareTable, DeterministicRng.Mix(rareSeedBase, 1), 1f))
            merged[extra.ItemId] = merged.GetValueOrDefault(extra.ItemId) + extra.Count;
        return merged.Select(kv => new ItemAmount(kv.Key, kv.Value)).OrderBy(a => a.ItemId, StringComparer.Ordinal).ToList();
    }

    /// <summary>The table a layout lets roll the rare chance: first known table ending in _rare, _core or _vault; else the default rare table if known.</summary>
    public string? RareTableFor(IEnumerable<string> layoutTables)
    {
        var found = layoutTables.FirstOrDefault(t => _tables.ContainsKey(t) &&
            (t.EndsWith("_rare", StringComparison.Ordinal) || t.EndsWith("_core", StringComparison.Ordinal) || t.EndsWith("_vault", StringComparison.Ordinal)));
        return found ?? (_tables.ContainsKey(DefaultRareTable) ? DefaultRareTable : null);
    }

    private readonly IReadOnlyDictionary<string, LootTable> _tables;
}
