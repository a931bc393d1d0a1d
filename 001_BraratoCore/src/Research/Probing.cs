using System;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Research;

/// <summary>What the body of a substance plainly does to a needle and a magnet, from the
/// data that already has to exist for the thing to be placed or made.</summary>
public static class Probing
{
    /// <summary>How strongly a magnet pulls, 0–1: a magnetic item fully, otherwise as its
    /// main metal or its element.</summary>
    public static double Pull(string substance, ItemRegistry items, BlockRegistry blocks)
    {
        var item = ItemOf(substance, items, blocks);
        // The item's Magnetic flag wins over any metal or element reading. A block counts through
        // the item it is mined as.
        if (item != null && items[item].Magnetic) return 1;

        var mix = items.MixOf(substance);
        // A mix reads only its main metal, whatever else is in it.
        if (mix != null) return Of(mix.Main.Magnetism);

        var composition = Substances.CompositionOf(substance, items, blocks);
        // Only a single element reads its own magnetism, from the first share. Compounds and
        // unknown substances read 0.
        return composition?.Kind == ReadingKind.Element
            ? Of(composition.Shares[0].Item1.Magnetism) : 0;
    }

    /// <summary>0 none, 0.5 a semiconductor, 1 a conductor or a superconductor; wood and
    /// stone read as none.</summary>
    public static double Conductivity(string substance, ItemRegistry items,
        BlockRegistry blocks)
    {
        // Wood and stone are checked before any composition, so they read 0 whatever they are made
        // of.
        if (items.Contains(substance) && items[substance].Material is { Class: "wood" or "stone" })
            return 0;

        // A pure metal reads as its main element; any alloy conducts.
        var mix = items.MixOf(substance);
        if (mix != null) return mix.IsPure ? Of(mix.Main.Forms[0].Conductivity.Kind) : 1;

        var composition = Substances.CompositionOf(substance, items, blocks);
        return composition?.Kind switch
        {
            // An element reads as its first form.
            ReadingKind.Element => Of(composition.Shares[0].Item1.Forms[0].Conductivity.Kind),
            ReadingKind.Compound when FormulaOf(substance, items, blocks) is { } f
                => Of(Properties.Of(Formula.Parse(f, items.Elements)).Conducts),
            _ => 0,
        };
    }

    private static double Of(Magnetism magnetism) => magnetism switch
    {
        Magnetism.Strong => 1,
        Magnetism.Weak => 0.5,
        _ => 0,
    };

    private static double Of(ConductivityKind kind) => kind switch
    {
        ConductivityKind.Conductor or ConductivityKind.Superconductor => 1,
        ConductivityKind.Semiconductor => 0.5,
        _ => 0,
    };

    /// <summary>The item a test is put to: the substance itself when it is an item, or the
    /// item a block is mined as.</summary>
    private static string? ItemOf(string substance, ItemRegistry items, BlockRegistry blocks)
    {
        // A key without the block prefix counts only when it is an item itself.
        if (!substance.StartsWith("block:", StringComparison.Ordinal))
            return items.Contains(substance) ? substance : null;

        var key = substance["block:".Length..];
        // A null block registry, an unknown block, or a block mined as something that is not an
        // item all give null.
        return blocks != null && blocks.Contains(key)
               && blocks.ByKey(key).MinedAs is { } minedAs && items.Contains(minedAs)
            ? minedAs : null;
    }

    /// <summary>The formula behind <paramref name="substance"/> — a record's own, or the
    /// one mineral it or its block is named after — for the tests that read it as a formula.</summary>
    private static string? FormulaOf(string substance, ItemRegistry items, BlockRegistry blocks)
    {
        // The item's own formula comes first. Minerals give a formula only when exactly one is
        // named, since several would be ambiguous.
        if (items.Contains(substance))
            return items[substance].Formula
                   ?? (items[substance].Minerals is { Count: 1 } named ? named[0] : null);

        if (substance.StartsWith("block:", StringComparison.Ordinal)
            && blocks != null && blocks.Contains(substance["block:".Length..]))
        {
            var block = blocks.ByKey(substance["block:".Length..]);
            // A block's single mineral goes before the formula of the item it is mined as.
            return block.Minerals is { Count: 1 } named ? named[0]
                : block.MinedAs is { } item ? FormulaOf(item, items, blocks) : null;
        }
        return null;
    }
}
