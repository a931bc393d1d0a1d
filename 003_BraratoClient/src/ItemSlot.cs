using System;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Research;
using Brarato.Net;
using Godot;
using static Godot.Control.LayoutPreset;

namespace Brarato.Client;

/// <summary>One square of a window: the item drawn by <see cref="ItemIcon"/>, its amount in
/// the bottom corner and a number (or "worn") at the top left. A PanelContainer so
/// the slot and its border are the same rectangle. Dragging carries <see cref="DragData"/>;
/// a left or right press raises <see cref="Clicked"/> with the shift state, and a left
/// double click raises <see cref="DoubleClicked"/> when someone listens.</summary>
public partial class ItemSlot : PanelContainer
{
    /// <summary>The item this square holds. Empty on an empty square.</summary>
    public string Item { get; private set; } = "";

    /// <summary>What dragging this square carries. Empty until the window sets it, and an
    /// empty value means the square cannot be dragged.</summary>
    public string DragData { get; set; } = "";

    /// <summary>Whether this square takes a dragged payload; when unset it takes nothing.</summary>
    public Func<string, bool>? Accepts { get; set; }

    /// <summary>
    /// Runs with the payload only after _CanDropData has let it through.
    /// </summary>
    public Action<string>? Dropped { get; set; }

    public event Action<MouseButton, bool>? Clicked;
    public event Action? DoubleClicked;

    /// <summary>
    /// The icon and labels ignore the mouse so presses and drags reach the slot itself.
    /// </summary>
    readonly ItemIcon _icon = new() { MouseFilter = MouseFilterEnum.Ignore };
    readonly Label _amount = Text(12, HorizontalAlignment.Right, Look.Text);
    readonly Label _number = Text(11, HorizontalAlignment.Left, Look.Faint);

    public bool Dimmed
    {
        // Any alpha below 1 reads as dimmed, not only the 0.38 this setter uses.
        get => Modulate.A < 1;
        set => Modulate = value ? new Color(1, 1, 1, 0.38f) : Colors.White;
    }

    /// <summary>
    /// Holds the box currently applied so SetBox can skip reapplying the same one.
    /// </summary>
    StyleBox _box;

    public ItemSlot() : this(64)
    {
    }

    /// <summary>A square of <paramref name="size"/> px. PanelContainer keeps its children's
    /// rect, the style box being its own — the size is set through CustomMinimumSize alone.</summary>
    public ItemSlot(float size)
    {
        CustomMinimumSize = new Vector2(size, size);
        _box = Look.SlotBox;
        AddThemeStyleboxOverride("panel", _box);
        // The PanelContainer stretches this single child over the slot; the icon and labels then
        // place themselves by anchors inside it.
        var anchor = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _icon.SetAnchorsPreset(FullRect);
        _amount.SetAnchorsPreset(BottomRight);
        // Growing from the start keeps the amount pinned to the bottom-right corner as its text
        // widens.
        _amount.GrowHorizontal = GrowDirection.Begin;
        _amount.GrowVertical = GrowDirection.Begin;
        _number.Position = new Vector2(1, -2);
        anchor.AddChild(_icon);
        anchor.AddChild(_amount);
        anchor.AddChild(_number);
        AddChild(anchor);
    }

    public void Show(GameClient client, string item, float kg, string number = "", bool chosen = false)
    {
        Item = item;
        _icon.Show(client, item);
        _icon.Visible = item.Length > 0;
        _amount.Text = item.Length > 0 ? Amount(client, item, kg) : "";
        // A given number takes the corner before "worn" does.
        _number.Text = number.Length > 0 ? number
            : item.Length > 0 && client.Worn.Contains(item) ? "worn" : "";
        SetBox(chosen ? Look.SlotChosenBox : Look.SlotBox);
        // Types the client does not know get no tooltip.
        TooltipText = item.Length > 0 && client.Items.Contains(item)
            ? FormattableString.Invariant($"{client.Items[item].Name}\n{kg:0.##} kg") + Remembered(client, item)
            : "";
    }

    /// <summary>The player's notebook lines about the substances in <paramref name="item"/>,
    /// as the hover's extra lines, or nothing while there are none.</summary>
    public static string Remembered(GameClient client, string item) =>
        NotebookHover.Lines(client.Notebook, Substances.OfItem(client.Items, item), client.NameInText) is { Count: > 0 } lines
            ? "\n\n" + string.Join("\n", lines)
            : "";

    /// <summary>Draws the square with a border of <paramref name="border"/>'s colour.</summary>
    public void Mark(Color border) => SetBox(Look.MarkedSlotBox(border));

    /// <summary>
    /// A counted item shows a count: 2.5 kg at 0.5 kg each shows "5", and 0.75 kg shows "1.5".
    /// Anything within 0.01 of a whole count shows as whole. Without a unit it shows mass: "3.4 kg"
    /// below 10, "250 kg" below 1000, MassText from 1000 up.
    /// </summary>
    public static string Amount(GameClient client, string item, float kg)
    {
        double unit = client.Items.Contains(item) ? client.Items[item].UnitKg : 0;
        if (unit > 0)
        {
            double n = kg / unit;
            return Math.Abs(n - Math.Round(n)) < 0.01 ? FormattableString.Invariant($"{Math.Round(n):0}") : FormattableString.Invariant($"{n:0.#}");
        }
        return kg >= 10 ? kg >= 1000 ? MassText.Of(kg) : FormattableString.Invariant($"{kg:0} kg") : FormattableString.Invariant($"{kg:0.#} kg");
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // A Nil variant starts no drag.
        if (Item.Length == 0 || DragData.Length == 0) return default;
        var preview = new ItemIcon { Size = new Vector2(48, 48) };
        preview.Show(GetIconClient(), Item);
        SetDragPreview(preview);
        return DragData;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        data.VariantType == Variant.Type.String && (Accepts?.Invoke(data.AsString()) ?? false);

    public override void _DropData(Vector2 atPosition, Variant data) => Dropped?.Invoke(data.AsString());

    /// <summary>A left or right press lands here: a left double click raises
    /// <see cref="DoubleClicked"/> when someone listens, anything else <see cref="Clicked"/>
    /// with the button and the shift state. Accepting the event keeps it from going further.</summary>
    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left or MouseButton.Right } key)
        {
            // When DoubleClicked has a listener, the second press of a double click goes only to
            // it; the first press has already raised Clicked.
            if (key.DoubleClick && key.ButtonIndex == MouseButton.Left && DoubleClicked is not null) DoubleClicked();
            else Clicked?.Invoke(key.ButtonIndex, key.ShiftPressed);
            // Only left and right presses are consumed; other input passes on.
            AcceptEvent();
        }
    }

    GameClient? GetIconClient() => _icon.Client;

    void SetBox(StyleBox box)
    {
        if (!ReferenceEquals(box, _box))
        {
            _box = box;
            AddThemeStyleboxOverride("panel", box);
        }
    }

    static Label Text(int size, HorizontalAlignment align, Color colour)
    {
        var label = new Label { HorizontalAlignment = align, MouseFilter = MouseFilterEnum.Ignore, ThemeTypeVariation = "Hud" };
        label.AddThemeFontOverride("font", Look.Figures);
        label.AddThemeFontSizeOverride("font_size", Look.Px(size));
        label.AddThemeColorOverride("font_color", colour);
        return label;
    }
}

/// <summary>ItemSlot.Show with the number text named amount and the chosen mark named selected.</summary>
public static class ItemSlotNames
{
    extension(ItemSlot slot)
    {
        public void Show(GameClient client, string item, float kg, string amount = "", bool selected = false)
            => slot.Show(client, item, kg, number: amount, chosen: selected);
    }
}
