/*
 * Shows one production-queue row whose public fields are set by the owning screen. Its tooltip is
 * the item's hover card. It repaints every frame while flashing or ready. A left press raises
 * Clicked with the double-click flag.
 */
using Godot;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Hangar;

/// <summary>Production-queue row: icon, item, progress bar, ETA/READY, collect (collect model,
/// like hauling: COLLECT via BUTTON or DOUBLE CLICK).</summary>
public partial class JobRow : Control
{
    public string JobId = string.Empty;
    public string ItemId = string.Empty;
    public string Title = string.Empty;
    public string Eta = string.Empty;
    /// <summary>0..1.</summary>
    public float Progress;
    public bool Ready;
    public bool Selected;
    /// <summary>Transient completion-flash.</summary>
    public bool Flash;
    public event System.Action<bool>? Clicked;

    public JobRow()
    {
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public override Godot.GodotObject _MakeCustomTooltip(string forText)
        => EconLayout.HoverCard(ItemId, forText);

    public override void _Process(double delta)
    {
        // Continuous redraw is limited to these two states; otherwise the row repaints only when
        // something else queues it.
        if (Flash || Ready) QueueRedraw();
    }

    public override void _GuiInput(InputEvent e)
    {
        // A double click arrives as a press with false followed by a press with true, so listeners
        // see both a single and a double click.
        if (e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb)
            Clicked?.Invoke(mb.DoubleClick);
    }
}
