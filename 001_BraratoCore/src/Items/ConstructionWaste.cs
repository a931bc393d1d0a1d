
namespace Brarato.Core.Items;

/// <summary>
///     Cutting for construction takes more wood than it yields. Only a fixed share of what is cut for building parts
///     and fastenings is kept.
/// </summary>
public static class ConstructionWaste
{
    /// <summary>Share of cut construction wood that remains as parts.</summary>
    public const double Kept = 0.7;

    /// <summary>
    ///     Whether making this item wastes its cut. This covers bench work in the Building or Fittings group, parts
    ///     with a building shape, and pins and rivets.
    /// </summary>
    public static bool Applies(ItemRegistry items, ItemType item)
    {
        // A bench-made item is judged by its group alone, whatever its kind.
        if (item is null) return false;
        if (item.Made is not null) return item.Made.Group is "Building" or "Fittings";
        string shape;
        // A part whose shape is missing or unknown has no group, so it isn't counted.
        return item.Kind switch
        {
            ItemKind.Part => (shape = item.Shape) is not null && items.ShapeByKey(shape)?.Group == "Building",
            ItemKind.Fastening when item.Fastening is "pin" or "rivet" => true,
            _ => false,
        };
    }

    /// <summary>The weight the cut takes out of the source for a kept weight, which is 70% of it.</summary>
    public static double Takes(double kg) => kg / Kept;
}
