// A stand-in for the voxel game's server, which is not in the code: drinking, eating, what is worn and held, by Core's survival rules.
using Brarato.Core.Players;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    /// <summary>A sip from water within reach.</summary>
    private void Drink(Player player, BlockPos water)
    {
        if (!InReach(player, water) || !_blocks.IsLiquid(_world.GetBlock(water)))
            return;
        if (Survival.Drink(player.Vitals, _survival) <= 0)
            Send(player, new NoticeMessage("You've drunk your fill.").Write, 0);
        SendVitals(player);
    }

    /// <summary>A bite of carried food.</summary>
    private void Eat(Player player, string item)
    {
        var kg = Survival.Eat(player.Vitals, _survival, _items[item].FoodKjPerKg, player.Inventory.MassOf(item));
        if (kg <= 0)
        {
            Send(player, new NoticeMessage("You're not hungry.").Write, 0);
            return;
        }
        player.Inventory.Remove(item, kg);
        SendInventory(player);
        SendVitals(player);
    }

    /// <summary>Armour is put on or taken off; everyone sees what each player wears and holds.</summary>
    private void Wear(Player player, WearMessage wear)
    {
        if (!_items.Contains(wear.Item) || _items.WearSlotOf(wear.Item) is not { } slot)
            return;
        if (wear.On)
        {
            if (player.Inventory.MassOf(wear.Item) <= 1e-6)
                return;
            player.Worn.RemoveAll(w => _items.WearSlotOf(w) == slot);
            player.Worn.Add(wear.Item);
        }
        else
        {
            player.Worn.Remove(wear.Item);
        }
        SendAppearance(player);
    }

    private void SendAppearance(Player player) =>
        Broadcast(new AppearanceMessage(player.Id, player.Held, [.. player.Worn]).Write);
}
