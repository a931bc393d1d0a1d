using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Research;

/// <summary>What a stream is, for a read-out.</summary>
public static class Substances
{
    /// <summary>The prefix that marks a block's own substance — see <see cref="OfBlock"/>.</summary>
    public const string BlockPrefix = "block:";

    /// <summary>
    /// The substance an item stands for — itself, or what it is made of.
    /// </summary>
    /// <remarks>
    /// A crushing or a wash is what it came from; a part or a fastening is its material; a tool or a weapon
    /// is its head. Special goods, blueprints, moulds, pages and pattern sheets are no stream; anything else
    /// is its type's key.
    /// </remarks>
    /// <returns>Null when the key is no item, or names an item whose material is not a stream.</returns>
    public static string? OfItem(ItemRegistry items, string key)
    {
        // Checked before the indexer, so an unknown key gives null rather than a lookup failure.
        if (!items.Contains(key))
        {
            return null;
        }

        var type = items[key];

        // A crushing is of what it was crushed from; a wash of what it was taken from.
        if (type.CrushedFrom is { } crushed)
        {
            // Crushings and washes are tested before the kind, and resolve through any number of
            // steps to their source's substance.
            return OfItem(items, crushed);
        }

        if (type.WashedFrom is { } washed)
        {
            return OfItem(items, washed);
        }

        // A tool, weapon, part or fastening with no head or material named reads as nothing.
        return type.Kind switch
        {
            ItemKind.Tool or ItemKind.Weapon => type.HeadPart is { } head ? OfItem(items, head) : null,

            // A part, or a fastening, is what it is made of.
            ItemKind.Part or ItemKind.Fastening
                => type.MadeOf is { } itemKey ? OfItem(items, itemKey) : null,

            // Special goods and blueprints are no stream of their own.
            ItemKind.Special or ItemKind.Blueprint => null,

            // Nor are moulds, pages and pattern sheets.
            ItemKind.Mould or ItemKind.Page or ItemKind.PatternSheet => null,

            // Everything else is its type's key.
            _ => ItemRegistry.TypeKey(key),
        };
    }

    /// <summary>A block's substance — what it holds, or what it is. Air is none.</summary>
    /// <remarks>
    /// A block is the item it is mined as, when that item places it back; else, when it yields anything or
    /// holds minerals, the block itself under the <c>block:</c> prefix; else none.
    /// </remarks>
    public static string? OfBlock(BlockRegistry blocks, ItemRegistry items, BlockType block)
    {
        if (block.Kind == BlockKind.Air)
        {
            return null;
        }

        // The item must exist, and must place this very block.
        if (block.MinedAs is { } itemKey && items.Contains(itemKey) && items[itemKey].PlaceAs == block.Key)
        {
            // The block then reads as the same stream as the item it drops.
            return itemKey;
        }

        // A block that yields an item which does not place it back still takes the block: form.
        return block.MinedAs == null && block.Minerals == null ? null : BlockPrefix + block.Key;
    }

    /// <summary>What a substance is called — an item's name, or a block's for a <c>block:</c> substance.
    /// Anything else reads as itself.</summary>
    public static string LookOf(string substance, ItemRegistry items, BlockRegistry blocks)
    {
        if (substance.StartsWith(BlockPrefix, StringComparison.Ordinal))
        {
            var key = substance[BlockPrefix.Length..];
            // An unknown block key reads as the bare key.
            return blocks.Contains(key) ? blocks.ByKey(key).Name : key;
        }

        return items.Contains(substance) ? items[substance].Name : substance;
    }

    /// <summary>The same without a block registry: <c>block:</c>-keyed substances read as nothing.</summary>
    public static Composition? CompositionOf(string substance, ItemRegistry items) => CompositionOf(substance, items, null);

    /// <summary>
    /// The element mix a read-out draws. A <c>block:</c> substance is its block's minerals, else what the
    /// block is mined as; an ore is its mineral among its minerals (or <see cref="HostRock"/>); an impure mix
    /// is its parts by atom count; a chain is two elements, shared by its weighted count; an item with a
    /// formula is that formula — pure, or among its minerals (or <see cref="MixedWith"/>); anything else is
    /// its minerals.
    /// </summary>
    /// <param name="substance">The stream to break down — an item key or a <c>block:</c>-keyed block.</param>
    /// <param name="items">The item registry.</param>
    /// <param name="blocks">The block registry, for <c>block:</c>-keyed substances; without it they read as
    /// nothing.</param>
    /// <returns>Null when the substance names no known block or item, or one with nothing to read.</returns>
    public static Composition? CompositionOf(string substance, ItemRegistry items, BlockRegistry? blocks)
    {
        var elements = items.Elements;

        // The prefix test is ordinal, matching OfBlock's prefix exactly.
        if (substance.StartsWith(BlockPrefix, StringComparison.Ordinal))
        {
            var blockKey = substance[BlockPrefix.Length..];

            // A block is its minerals, else what it is mined as.
            return blocks is not null && blocks.Contains(blockKey) && blocks.ByKey(blockKey) is { } block
                ? block.Minerals is { Count: > 0 } minerals
                    ? OfMinerals(minerals, elements)
                    : block.MinedAs is { } yielded
                        ? CompositionOf(yielded, items, blocks)
                        : null
                : null;
        }

        if (!items.Contains(substance))
        {
            return null;
        }

        var type = items[substance];

        // An ore is its mineral among its deposit's minerals.
        if (type is { Kind: ItemKind.Ore, Mineral: { } ore })
        {
            // The ore's mineral leads the list. Rock drops duplicates, so an ore mineral also
            // listed among its minerals counts once.
            return Rock(
                [ore, .. type.Minerals ?? HostRock],
                elements);
        }

        // A pure mix falls through to the chain and formula checks.
        if (items.MixOf(substance) is { IsPure: false } mix)
        {
            // A mix's parts are by mass: to atoms, normalised.
            var parts = mix
                .Parts.Select(part => (part.Item1, part.Item2 / part.Item1.Mass))
                .ToList();
            // Mass over atomic mass gives atom counts, normalised to sum to one. Equal masses of
            // elements of mass 10 and 40 give 5 and 1.25, so shares of 0.8 and 0.2.
            var total = parts.Sum(part => part.Item2);

            return new Composition(ReadingKind.Compound, 0,
                [.. parts.Select(part => (part.Item1, part.Item2 / total))]);
        }

        // A chain reads as two elements, their shares set by the chain's weighted count.
        if (type.Chains is { } chains)
        {
            // The two shares always sum to one, since t + 2t + 2 = 3t + 2. With t = 2, Dv gets
            // 0.25 and Av 0.75; with t = 0, Av takes all.
            var total = chains.Shares().Sum(s => s.Item1 * s.Item2);

            return new Composition(ReadingKind.Compound, 0,
                [(elements.BySymbol("Dv"), total / (3 * total + 2)), (elements.BySymbol("Av"), (2 * total + 2) / (3 * total + 2))]);
        }

        if (type.Formula is { } formula)
        {
            // Purity from 0.9 up reads as the bare formula. Below it, the formula's share is
            // diluted by its minerals.
            return type.Purity >= Spectrometer.PurityAsSampled
                ? Pure(formula, elements)
                : Rock([formula, .. type.Minerals ?? MixedWith], elements);
        }

        // An empty mineral list reads as nothing, like a missing one.
        return type.Minerals is { Count: > 0 } ownMinerals ? OfMinerals(ownMinerals, elements) : null;
    }

    /// <summary>Whether a text parses as a formula.</summary>
    public static bool IsFormula(string text, ElementTable elements)
    {
        // Only the four listed exception types count as "not a formula"; any other propagates.
        try
        {
            Formula.Parse(text, elements);
            return true;
        }
        catch (Exception exception) when (exception is FormatException or KeyNotFoundException
                or ArgumentException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>Minerals' element mix — one distinct mineral is pure, several are rock.</summary>
    private static Composition OfMinerals(IReadOnlyList<string> minerals, ElementTable elements) =>
        minerals.Distinct(StringComparer.Ordinal).Count() == 1
            ? Pure(minerals[0], elements)
            : Rock(minerals, elements);

    /// <summary>A pure substance's element mix — one element (a self-spectrum), else the compound's parts'
    /// atom shares.</summary>
    private static Composition Pure(string text, ElementTable elements)
    {
        var formula = Formula.Parse(text, elements);

        // An element carries its number and the whole share. A compound's shares are atom counts
        // over the total, so counts 1 and 2 give 1/3 and 2/3.
        return formula.IsElement
            ? new Composition(ReadingKind.Element, formula.Parts[0].Item1.Number, [(formula.Parts[0].Item1, 1)])
            : new Composition(ReadingKind.Compound, 0, [.. formula.Parts.Select(p => ((Element) p.Item1, (double) p.Item2 / formula.AtomCount))]);
    }

    /// <summary>Minerals' element share, each weighted by its atom count.</summary>
    private static Composition Rock(IReadOnlyList<string> minerals, ElementTable elements)
    {
        // Each distinct mineral weighs 1/n of the whole, split inside it by atom count. With two
        // minerals, an element making 1 of a mineral's 3 atoms adds 1/6. Shares sum to one.
        var formulas = minerals.Distinct(StringComparer.Ordinal).Select(m => Formula.Parse(m, elements)).ToList();
        var shares = new List<(Element, double)>();

        foreach (var formula in formulas)
        {
            foreach (var (element, count) in formula.Parts)
            {
                var share = (double) count / formula.AtomCount / formulas.Count;
                // Elements are merged by number, so one spread over several minerals gets a single
                // summed share.
                var at = shares.FindIndex(s => s.Item1.Number == element.Number);

                if (at < 0)
                {
                    shares.Add((element, share));
                }
                else
                {
                    shares[at] = (element, shares[at].Item2 + share);
                }
            }
        }

        // Kind is Rock even when a single mineral is passed here.
        return new Composition(ReadingKind.Rock, 0, shares);
    }

    /// <summary>What an ore's mineral is mixed with when the ore names no minerals of its own.</summary>
    public static readonly IReadOnlyList<string> HostRock = ["QeOz2", "GlQeOz3"];

    /// <summary>What an impure formula is mixed with when its item names no minerals of its own.</summary>
    public static readonly IReadOnlyList<string> MixedWith = ["QeOz2"];
}
