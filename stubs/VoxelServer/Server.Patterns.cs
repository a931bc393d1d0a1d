// A stand-in for the voxel game's server, which is not in the code: the shape templates a player keeps at a bench
// (Core's PartTemplates) and the pattern sheets they are copied onto and taken back from; water wheels in a stream.
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Core.Research;
using Brarato.Net;

namespace Brarato.VoxelServer;

public sealed partial class Server
{
    private readonly Dictionary<string, PartTemplates> _templates = new(StringComparer.OrdinalIgnoreCase);
    private int _nextSheet = 1;
    private readonly Dictionary<BlockPos, MechanismPartMessage> _wheelsTold = new();

    private PartTemplates TemplatesOf(Player player)
    {
        if (!_templates.TryGetValue(player.Name, out var templates))
            _templates[player.Name] = templates = new PartTemplates();
        return templates;
    }

    private void SendPatterns(Player player) =>
        Send(player, new PatternsMessage(TemplatesOf(player).All.Select(t => (t.Name, t.Key)).ToList()).Write, 0);

    /// <summary>Saving, renaming and forgetting a template at a bench: why not, or null when done.</summary>
    private string? PatternAction(Player player, StationActionMessage action)
    {
        var templates = TemplatesOf(player);
        string? why;
        switch (action.Command)
        {
            case StationCommand.SavePattern:
                why = OutlinePattern.Read(action.Item, _items.ShapeByKey) is { } pattern
                    ? templates.Save(action.Text, pattern)
                    : "That drawing can't be read.";
                break;
            case StationCommand.RenamePattern:
                why = templates.Rename(action.Text, action.Item);
                break;
            default:
                why = templates.Delete(action.Text) ? null : $"There's no template called \"{PartTemplates.CleanName(action.Text)}\".";
                break;
        }
        if (why is null)
            SendPatterns(player);
        return why;
    }

    /// <summary>Copying a template onto a pattern sheet and adding a carried sheet's design to the templates.
    /// False for the notebook's other commands.</summary>
    private bool SheetAction(Player player, NotebookActionMessage action)
    {
        switch (action.Command)
        {
            case NotebookCommand.CopyPattern:
                CopyPattern(player, action.Text);
                return true;
            case NotebookCommand.TakePattern:
                string? why = Carried(player, action.Key) is { Kind: ItemKind.PatternSheet, DesignKey: { } key } sheet
                    ? OutlinePattern.Read(key, _items.ShapeByKey) is { } design
                        ? TemplatesOf(player).Save(sheet.Title, design)
                        : "The sheet's drawing can't be read."
                    : "You don't carry that pattern sheet.";
                if (why is null)
                    SendPatterns(player);
                else
                    Send(player, new NoticeMessage(why).Write, 0);
                return true;
        }
        return false;
    }

    private void CopyPattern(Player player, string name)
    {
        var template = TemplatesOf(player).Find(name);
        var design = template is null ? null : OutlinePattern.Read(template.Key, _items.ShapeByKey);
        string? why = design is null ? $"There's no template called \"{PartTemplates.CleanName(name)}\"."
            : player.Inventory.MassOf(CopiedPage.Paper) < CopiedPage.UnitKg - 1e-6
                ? "Copying takes a blank page (10 g of paper): you carry none."
                : null;
        if (why is not null)
        {
            Send(player, new NoticeMessage(why).Write, 0);
            return;
        }

        var key = CopiedPage.KeyFor(ItemKind.PatternSheet, _nextSheet++);
        var sheet = NotebookPages.Sheet(key, template!.Name, design!, "", player.Name, WorldSeconds);
        _pages[key] = sheet;
        _items.AddRuntime(sheet.AsItem());
        player.Inventory.Remove(CopiedPage.Paper, CopiedPage.UnitKg);
        player.Inventory.Add(key, CopiedPage.UnitKg);
        SendInventory(player);
        Send(player, new NoticeMessage($"Copied \"{template.Name}\" onto a pattern sheet.").Write, 0);
    }

    /// <summary>How deep a water wheel dips into the water of its column, and the river's flow there (Core's
    /// TerrainGenerator.CurrentAt) the way its bottom paddles move for a positive spin.</summary>
    private void InStream(MechanismPart wheel)
    {
        var at = wheel.Position;
        double bottomM = wheel.CentreM.Y - wheel.RadiusM, topM = bottomM;
        for (int y = at.Y; y * 0.5 >= bottomM - 0.5; y--)
            if (_blocks.IsLiquid(_world.GetBlock(new BlockPos(at.X, y, at.Z))))
            {
                topM = Math.Min((y + 1) * 0.5, wheel.CentreM.Y);
                break;
            }
        wheel.DipM = Math.Max(0, topM - bottomM);
        var flow = wheel.DipM > 0 ? _generator.CurrentAt(at.X, at.Z) ?? default : default;
        var rolls = MechanismParts.RollsWay(wheel.Axis);
        wheel.FlowMps = -(flow.X * rolls.X + flow.Z * rolls.Z);
        wheel.WaterMps = flow.SpeedMps;
    }
}
