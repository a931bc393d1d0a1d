using System.Linq;
using Godot;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.UiTheme;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// One inventory tile: reports clicks (with a double-click flag), acts as
/// a drag source when it has a container key, and shows the item's hover
/// card as its tooltip.
/// </summary>
public partial class ItemTile : Control
{
    public string ItemId = "", Title = "";
    public int Count;
    public float Condition = -1;
    public bool Selected, Dim;
    public string Badge = "";
    public Color? BadgeColor;
    public string DragFrom = "";          // container key; empty = not draggable
    public event System.Action<bool> Clicked; // doubleClick
    private bool _hover;

    public ItemTile()
    {
        // Pass lets the parent grid or scroll container still receive the mouse events this tile
        // handles.
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }
    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter || what == NotificationMouseExit)
        { _hover = what == NotificationMouseEnter; QueueRedraw(); }
    }
    public override void _GuiInput(InputEvent e)
    {
        // A double click arrives as a second press with DoubleClick set, so handlers first see a
        // single click and then the double-click one.
        if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left)
            Clicked?.Invoke(mb.DoubleClick);
    }
    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Returning an empty Variant starts no drag, so tiles without a container key or with a
        // zero count cannot be picked up.
        if (DragFrom.Length == 0 || Count <= 0) return default;
        var ghost = new ItemTile { ItemId = ItemId, Title = Title, Count = Count,
            Size = new Vector2(64, 64), Modulate = new Color(1, 1, 1, .85f) };
        SetDragPreview(ghost);
        return new Godot.Collections.Dictionary
            { ["item"] = ItemId, ["from"] = DragFrom, ["count"] = Count };
    }
    /// <summary>Truncate with an ellipsis so a long value never
    /// overruns its tile.</summary>
    public static string Fit(string text, int size, float width)
    {
        if (width <= 8f) return string.Empty;
        if (Mono.GetStringSize(text, HorizontalAlignment.Left, -1, size).X <= width) return text;
        int n = text.Length;
        while (n > 1 && Mono.GetStringSize(text[..n] + "…", HorizontalAlignment.Left,
                   -1, size).X > width) n--;
        return text[..n].TrimEnd() + "…";
    }
    public override Godot.GodotObject _MakeCustomTooltip(string forText)
        => EconLayout.HoverCard(ItemId, forText);
}

/// <summary>
/// Drop zone for the inventory grids: highlights while a dragged item it
/// accepts hovers over it.
/// </summary>
public partial class DropZone : PanelContainer
{
    public System.Func<string, string, bool> Accepts;
    public System.Action<string, string, int> Dropped;
    private StyleBoxFlat _normal, _hotBox;
    private bool _hot;
    public override void _Ready()
    {
        _normal = Box(UiTheme.Panel with { A = .5f }, Border with { A = .3f }, 1, 0, 6);
        _hotBox = Box(Cyan with { A = .16f }, Cyan, 1, 0, 6);
        // Heavier accent edge so a valid drop pops against the neutral frame.
        _normal.BorderWidthLeft = _hotBox.BorderWidthLeft = 3;
        AddThemeStyleboxOverride("panel", _normal);
    }
    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        bool ok = data.VariantType == Variant.Type.Dictionary
                  && data.AsGodotDictionary() is { } d
                  && d.ContainsKey("item")
                  && (Accepts?.Invoke(d["item"].AsString(), d["from"].AsString()) ?? true);
        // Godot calls this repeatedly while a drag hovers, so the highlight tracks whether the
        // current payload is accepted.
        SetHot(ok);
        return ok;
    }
    public override void _DropData(Vector2 atPosition, Variant data)
    {
        SetHot(false);
        var d = data.AsGodotDictionary();
        Dropped?.Invoke(d["item"].AsString(), d["from"].AsString(), d["count"].AsInt32());
    }
    public override void _Notification(int what)
    {
        // Clears the highlight when a drag is cancelled or leaves the zone, since no further
        // _CanDropData call arrives to turn it off.
        if (what == NotificationDragEnd || what == NotificationMouseExit) SetHot(false);
    }
    private void SetHot(bool on)
    {
        // Before _Ready the style boxes do not exist yet, so changes are ignored until then.
        if (_hot == on || _normal == null) return;
        _hot = on;
        AddThemeStyleboxOverride("panel", on ? _hotBox : _normal);
    }
}

/// <summary>
/// Labelled meter: caption, value text and a ticked fill bar that turns
/// amber, then red, as it nears full.
/// </summary>
public partial class EconMeter : Control
{
    public string Label = "", Text = "";
    public float Value;                   // 0..1 fill
    public Color? Fill;
    public EconMeter() => CustomMinimumSize = new Vector2(120, 26);
    public override void _Draw()
    {
        float w = Size.X;
        // Clamping keeps an over-full value from drawing past the track.
        float pct = Mathf.Clamp(Value, 0, 1);
        // An explicit Fill overrides the thresholds. Values of 0.999 and above count as full to
        // absorb float rounding. For example, 0.9 draws amber.
        Color c = Fill ?? (pct >= 0.999f ? Red : pct >= 0.85f ? Amber : Cyan);
        DrawString(Mono, new Vector2(0, 11), Label.ToUpperInvariant(), HorizontalAlignment.Left,
            -1, 10, TextDim);
        DrawString(Mono, new Vector2(0, 11), Text, HorizontalAlignment.Right, w, 11,
            c.Lightened(0.2f));
        // Track + solid fill with 10% tick divisions.
        var track = new Rect2(0, 17, w, 5);
        DrawRect(track, Border with { A = .18f });
        DrawRect(new Rect2(0, 17, w * pct, 5), c with { A = .9f });
        // Skipping i = 0 and 10 leaves the bar ends unmarked. At a width of 120 this draws nine
        // ticks, 12 pixels apart.
        for (int i = 1; i < 10; i++)
            DrawLine(new Vector2(w * i / 10f, 17), new Vector2(w * i / 10f, 22), Bg with { A = .6f });
    }
}
