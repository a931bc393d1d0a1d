/*
 * Works out what an item key is in the hand and keeps one result per item type: a hammerstone is
 * held as a stone, otherwise a fastened tool is tried, then a knapped part, and anything else is
 * bare hands.
 */
namespace Brarato.Core.Items;

/// <summary>
/// What each item is, in the hand, kept once worked out.
/// </summary>
public sealed class HeldTools
{
    private readonly ItemRegistry _items;
    private readonly Dictionary<string, HeldTool> _byType =
        new(StringComparer.Ordinal);

    public HeldTools(ItemRegistry items) => _items = items;

    public HeldTool Of(string key)
    {
        if (string.IsNullOrEmpty(key) || !_items.Contains(key))
        {
            return HeldTool.Hands;
        }
        var type = ItemRegistry.TypeKey(key);
        if (!_byType.TryGetValue(type, out var held))
        {
            var item = _items[type];
            held = MiningRules.IsHammerstone(item)
                ? HeldTool.OfStone(item.Material!)
                : HeldTool.FromParts(_items, item) ??
                    HeldTool.InHand(_items, item) ?? HeldTool.Hands;
            // An item marked Reading is worked out afresh on each call and never kept.
            if (!item.Reading)
            {
                _byType[type] = held;
            }
        }
        return held;
    }
}
