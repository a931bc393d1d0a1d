// A stand-in for the voxel game's server, which is not in the code: the gold pan, by Core's washing rules.
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private readonly Dictionary<Player, PanLoad> _pans = new();

    /// <summary>Fill takes the item named, or the first carried grit when none is named.</summary>
    private void Pan(Player player, PanMessage pan)
    {
        _pans.TryGetValue(player, out var load);
        switch (pan.Command)
        {
            case PanCommand.Fill when load is not null:
                Send(player, new NoticeMessage("The pan is full: wash it or tip it out first.").Write, 0);
                return;
            case PanCommand.Fill:
            {
                var item = pan.Item.Length > 0 ? pan.Item
                    : player.Inventory.Entries.FirstOrDefault(e => PanLoad.Refuses(_items, e.Item) is null).Item ?? "";
                var stack = _items.Contains(item) ? player.Inventory.StackOf(item) : default;
                if (PanLoad.Fill(_items, item, stack) is not { } filled)
                {
                    Send(player, new NoticeMessage(_items.Contains(item) && stack.MassKg > 0
                        ? PanLoad.Refuses(_items, item) ?? "That can't be panned." : "Put grit you carry in the pan.").Write, 0);
                    return;
                }
                player.Inventory.Remove(item, filled.FilledKg);
                _pans[player] = filled;
                SendInventory(player);
                break;
            }
            case PanCommand.Swirl when load is null:
                return;
            case PanCommand.Swirl when !PanInWater(player):
                Send(player, new NoticeMessage("Swirl the pan in water to wash it.").Write, 0);
                return;
            case PanCommand.Swirl:
                _pans[player] = load.Swirl(pan.Seconds);
                break;
            case PanCommand.Empty when load is not null:
                _pans.Remove(player);
                player.Inventory.Add(load.Holds, load.Kg, load.MineralKg);
                SendInventory(player);
                break;
        }
        SendPan(player);
    }

    private bool PanInWater(Player player)
    {
        var feet = player.Body.Position;
        var at = BlockPos.FromMeters(feet.X, feet.Y, feet.Z);
        return player.Body.InWater || Sides.Append(new BlockPos(0, 0, 0)).Any(s => _blocks.IsLiquid(_world.GetBlock(at.Offset(s.X, s.Y, s.Z))))
               || Sides.Any(s => _blocks.IsLiquid(_world.GetBlock(at.Offset(s.X, s.Y - 1, s.Z))));
    }

    private void SendPan(Player player) =>
        Send(player, (_pans.TryGetValue(player, out var load)
            ? new PanStateMessage(load.Holds, (float)load.Kg, (float)load.Washed, (float)load.WashedAwayKg, load.Glints, PanInWater(player))
            : PanStateMessage.Empty).Write, 0);
}
