using Brarato.Core.Chemistry;
using Brarato.Core.Items;
using Brarato.Core.World;

namespace Brarato.Core.Research;

/// <summary>Hardness as the notebook compares it: one surface scratches another only when
/// it is harder by more than a margin; closer than that, each marks the other.</summary>
public static class Scratching
{
    /// <summary>In the hardness scale's own units.</summary>
    public const double Margin = 0.5;

    /// <summary>An item's hardness in the scale the pages read. <paramref name="asScratcher"/>
    /// reads the material as the thing that cuts rather than the thing that is cut.</summary>
    /// <remarks>Null for food, special items, blueprints, moulds, pages and pattern sheets;
    /// a tool or weapon reads as the material of its head, a part as its own material.</remarks>
    public static double? HardnessOf(ItemType item, ItemRegistry items, BlockRegistry blocks,
        bool asScratcher)
    {
        // Kinds are checked before Material, so a tool or part never reads its own Material field.
        switch (item.Kind)
        {
            case ItemKind.Food:
            case ItemKind.Special:
            case ItemKind.Blueprint:
            case ItemKind.Mould:
            case ItemKind.Page:
            case ItemKind.PatternSheet:
                return null;

            case ItemKind.Tool:
            case ItemKind.Weapon:
                // A tool or weapon marks as the material of its head.
                var head = item.HeadPart;
                // A tool or weapon with no head, or a head part with no material, reads null
                // rather than falling through.
                return head != null && items.PartMaterial(head) is { } headMaterial
                    ? Of(headMaterial, asScratcher) : null;

            case ItemKind.Part:
            case ItemKind.Fastening:
                // A part reads as the material it is made from.
                return items.PartMaterial(item.Key) is { } material
                    ? Of(material, asScratcher) : null;
        }

        // Fallbacks run in this order: the item's own material, then the rating of its PlaceAs
        // block, then its LaysAs block, then null for a loose placed block, and the formula last.
        if (item.Material != null) return Of(item.Material, asScratcher);

        // Otherwise the block the item is placed or laid as gives its rating.
        foreach (var key in new[] { item.PlaceAs, item.LaysAs })
            if (key != null && blocks.Contains(key) && HardnessOf(blocks.ByKey(key)) is { } body)
                return body;

        // A loose block has no hardness.
        if (item.PlaceAs is { } placed && blocks.Contains(placed) && blocks.ByKey(placed).Loose)
            return null;
        // The formula is read only when it parses against the known elements; otherwise there is
        // no hardness.
        return item.Formula is { } f && Substances.IsFormula(f, items.Elements)
            ? Properties.Of(Formula.Parse(f, items.Elements)).Hardness : null;
    }

    /// <summary>A solid, firm block's own rating in the same scale; any other block reads
    /// null.</summary>
    public static double? HardnessOf(BlockType block)
        => block.Kind == BlockKind.Solid && !block.Loose ? block.Hardness : null;

    /// <summary>One ordering, whichever property the page quotes it in.</summary>
    public static ScratchOutcome Compare(double first, double second)
        => first - second > Margin ? ScratchOutcome.FirstScratches
            : second - first > Margin ? ScratchOutcome.SecondScratches
            : ScratchOutcome.EachMarksTheOther;

    /// <summary>The material's grains when it is the one that cuts, its hardness
    /// otherwise.</summary>
    private static double Of(MaterialInfo material, bool asScratcher)
        => asScratcher ? material.Grains : material.Hardness;
}
