using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>The rules of mining a block by hand.</summary>
public static class MiningRules
{
    /// <summary>The time between two actions, in seconds.</summary>
    public const double SecondsBetweenActions = 0.25;

    /// <summary>
    /// Kilograms filled per action; at one action every 0.25 s that comes to 80 kg a second.
    /// </summary>
    public const double FillPerActionKg = 20;

    /// <summary>
    /// The mass of one lump in kilograms, so one action's fill makes two lumps.
    /// </summary>
    public const double LumpKg = 10;

    /// <summary>Blows per swing of a strike: the action interval over the
    /// swing's seconds, scaled by the tool's pace when it's struck on a
    /// handle.</summary>
    public static double BlowsASwing(Strike strike, double toolPace = 11)
        => SecondsBetweenActions * (strike.OnHandle ? toolPace : 1) / strike.Hit.Swing.Seconds;

    /// <summary>Whether an item strikes as a hammerstone: a part made of
    /// stone.</summary>
    public static bool IsHammerstone(ItemType item) => item.Kind == ItemKind.Part && item.Material?.Class == "stone";

    /// <summary>What there is to mine at all: a solid block, a fixture or
    /// foliage that mines as something.</summary>
    public static bool CanMine(BlockType block) => (block.IsSolid || block.IsFixture || block.IsFoliage)
                                                   && block.MinedAs != null;
}
