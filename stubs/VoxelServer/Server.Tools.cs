// A stand-in for the voxel game's server, which is not in the code: knapping, tool inspection and the tool pace, by Core's tool rules.
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private HeldTools? _heldTools;
    private WorkYardstick? _yardstick;
    private HeldTools Held => _heldTools ??= new HeldTools(_items);
    private WorkYardstick Yardstick => _yardstick ??= new WorkYardstick(_items, _blocks);

    /// <summary>One strike of a carried stone with another: the part and the gravel it leaves, or why not.</summary>
    private void Knap(Player player, KnapMessage knap)
    {
        if (_clock.Elapsed.TotalSeconds < player.KnappingUntil)
        {
            Send(player, new NoticeMessage(Knapping.AlreadyKnapping).Write, 0);
            return;
        }

        if (Knapping.Refusal(_items, player.Inventory.MassOf, knap.Core, knap.Hammer, knap.Make) is { } why)
        {
            Send(player, new NoticeMessage(why).Write, 0);
            return;
        }

        player.KnappingUntil = _clock.Elapsed.TotalSeconds + Knapping.Seconds;
        var result = Knapping.Try(_items, knap.Core, knap.Hammer, knap.Make, _rolls.NextDouble());
        var taken = player.Inventory.Remove(knap.Core, result.CoreKg);
        if (result.Part is { } part)
            player.Inventory.Add(part, _items[part].UnitKg);
        if (result.GravelKg > 1e-6)
            player.Inventory.Add(Knapping.Chips, Math.Min(result.GravelKg, taken.MassKg));
        SendInventory(player);
        Send(player, new NoticeMessage(result.Notice).Write, 0);
    }

    /// <summary>The card of a carried tool: its grade for each kind of work from what it has done.</summary>
    private void InspectTool(Player player, InspectToolMessage inspect)
    {
        var tool = inspect.Tool;
        if (!_items.Contains(tool) || player.Inventory.MassOf(tool) <= 1e-6)
        {
            Send(player, new NoticeMessage("Have the tool in your pack to look it over.").Write, 0);
            return;
        }

        if (!player.Tools.TryGetValue(tool, out var state))
            player.Tools[tool] = state = new ToolState();
        var inspection = ToolInspection.Of(tool, _items[tool], Held.Of(tool), state, Yardstick, _blocks,
            "what this world has shown", _ => null, player.ToolPace);
        Send(player, new ToolInspectionMessage(inspection).Write, 0);
    }

    private void SetToolPace(Player player, SetToolPaceMessage pace)
    {
        player.ToolPace = ToolRules.ClampToolPace(pace.ToolPace);
        Send(player, new ToolPaceMessage(player.ToolPace, true).Write, 0);
    }

    /// <summary>A block broken with a carried tool goes on that tool's record, worn by Core's tool rules.</summary>
    private void RecordWork(Player player, string tool, BlockType block)
    {
        if (tool.Length == 0 || !_items.Contains(tool) || player.Inventory.MassOf(tool) <= 1e-6
            || ToolRules.WorkOf(block) is not { } work || ReferenceEquals(Held.Of(tool), HeldTool.Hands))
            return;
        if (!player.Tools.TryGetValue(tool, out var state))
            player.Tools[tool] = state = new ToolState();
        state.RecordOf(work).Add(block.Key, state.Work(Held.Of(tool), block, work));
    }
}

