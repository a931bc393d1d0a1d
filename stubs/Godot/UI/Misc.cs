// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public partial class Panel : Control
{
    public new partial class SignalName : Control.SignalName { }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }
}

public partial class ColorRect : Control
{
    public new partial class SignalName : Control.SignalName { }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName
    {
        public static readonly StringName Color = "color";
    }

    private Color _color = new(1, 1, 1, 1);

    public Color Color { get => _color; set { _color = value; QueueRedraw(); } }
}

public partial class TextureRect : Control
{
    public new partial class SignalName : Control.SignalName { }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }

    public enum StretchModeEnum { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }
    public enum ExpandModeEnum { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }

    public Texture2D Texture { get; set; }
    public StretchModeEnum StretchMode { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public bool FlipH { get; set; }
    public bool FlipV { get; set; }
}

public partial class NinePatchRect : Control
{
    public new partial class SignalName : Control.SignalName { }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }

    public Texture2D Texture { get; set; }
    public int PatchMarginLeft { get; set; }
    public int PatchMarginTop { get; set; }
    public int PatchMarginRight { get; set; }
    public int PatchMarginBottom { get; set; }
    public bool DrawCenter { get; set; } = true;
}

public partial class Separator : Control
{
    public new partial class SignalName : Control.SignalName { }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }

    public Separator() { MouseFilter = MouseFilterEnum.Ignore; }
}

public partial class HSeparator : Separator
{
    public new partial class SignalName : Separator.SignalName { }
    public new partial class MethodName : Separator.MethodName { }
    public new partial class PropertyName : Separator.PropertyName { }
}

public partial class VSeparator : Separator
{
    public new partial class SignalName : Separator.SignalName { }
    public new partial class MethodName : Separator.MethodName { }
    public new partial class PropertyName : Separator.PropertyName { }
}

/// <summary>A window that hides itself when closed; it starts hidden.</summary>
public partial class Popup : Window
{
    public new partial class SignalName : Window.SignalName
    {
        public static readonly StringName PopupHide = "popup_hide";
    }
    public new partial class MethodName : Window.MethodName { }
    public new partial class PropertyName : Window.PropertyName { }

    public event Action? PopupHide;

    public Popup()
    {
        Visible = false;
        VisibilityChanged += () => { if (!Visible) Engine.Guard(() => PopupHide?.Invoke()); };
    }
}

public partial class PopupPanel : Popup
{
    public new partial class SignalName : Popup.SignalName { }
    public new partial class MethodName : Popup.MethodName { }
    public new partial class PropertyName : Popup.PropertyName { }
}

/// <summary>A list of menu entries with ids; choosing one raises IdPressed and IndexPressed.</summary>
public partial class PopupMenu : Popup
{
    public new partial class SignalName : Popup.SignalName
    {
        public static readonly StringName IdPressed = "id_pressed";
        public static readonly StringName IndexPressed = "index_pressed";
    }
    public new partial class MethodName : Popup.MethodName { }
    public new partial class PropertyName : Popup.PropertyName { }

    public delegate void IdPressedEventHandler(long id);
    public delegate void IndexPressedEventHandler(long index);

    public event IdPressedEventHandler? IdPressed;
    public event IndexPressedEventHandler? IndexPressed;

    private sealed class Item
    {
        public string Text = string.Empty;
        public int Id;
        public Key Accel;
        public bool Separator, Disabled, Checkable, Checked;
        public Variant Metadata;
        public string Tooltip = string.Empty;
    }

    private readonly List<Item> _items = new();

    public PopupMenu() { }

    public bool HideOnItemSelection { get; set; } = true;

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) AddItem(string.Empty);
        }
    }

    public void AddItem(string label, int id = -1, Key accel = Key.None) =>
        _items.Add(new Item { Text = label ?? string.Empty, Id = id < 0 ? _items.Count : id, Accel = accel });

    public void AddCheckItem(string label, int id = -1, Key accel = Key.None)
    {
        AddItem(label, id, accel);
        _items[^1].Checkable = true;
    }

    public void AddSeparator(string label = "", int id = -1) =>
        _items.Add(new Item { Text = label ?? string.Empty, Id = id, Separator = true });

    /// <summary>
    /// freeSubmenus is ignored, and items here have no submenus to free; in Godot, passing true
    /// also frees the submenu nodes.
    /// </summary>
    public void Clear(bool freeSubmenus = false) => _items.Clear();

    public void RemoveItem(int index) { if (index >= 0 && index < _items.Count) _items.RemoveAt(index); }

    /// <summary>
    /// An index out of range is ignored here and read as empty text, -1, false or default, with no
    /// message; Godot returns the same values but also prints an error.
    /// </summary>
    private bool Valid(int idx) => idx >= 0 && idx < _items.Count;

    public string GetItemText(int index) => Valid(index) ? _items[index].Text : string.Empty;
    public void SetItemText(int index, string text) { if (Valid(index)) _items[index].Text = text ?? string.Empty; }
    public int GetItemId(int index) => Valid(index) ? _items[index].Id : -1;
    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
    public Variant GetItemMetadata(int index) => Valid(index) ? _items[index].Metadata : default;
    public void SetItemMetadata(int index, Variant metadata) { if (Valid(index)) _items[index].Metadata = metadata; }
    public bool IsItemDisabled(int index) => Valid(index) && _items[index].Disabled;
    public void SetItemDisabled(int index, bool disabled) { if (Valid(index)) _items[index].Disabled = disabled; }
    public bool IsItemChecked(int index) => Valid(index) && _items[index].Checked;
    public void SetItemChecked(int index, bool @checked) { if (Valid(index)) _items[index].Checked = @checked; }
    public void SetItemTooltip(int index, string tooltip) { if (Valid(index)) _items[index].Tooltip = tooltip ?? string.Empty; }
    public bool IsItemSeparator(int index) => Valid(index) && _items[index].Separator;

    /// <summary>The height of an entry: one line of the default font.</summary>
    internal static float RowHeight => ThemeDB.FallbackFont.GetHeight(ThemeDB.FallbackFontSize);

    /// <summary>Opens the menu just below <paramref name="button"/>: as wide as the button or as its widest entry, a row for each entry (one when empty).</summary>
    internal void PopupUnder(Control button)
    {
        var r = button.GetGlobalRect();
        var widest = _items.Select(i => ThemeDB.FallbackFont.GetStringSize(i.Text, HorizontalAlignment.Left, -1, ThemeDB.FallbackFontSize).X).DefaultIfEmpty(1).Max();
        Popup(new Rect2I((int)r.Position.X, (int)r.End.Y, (int)Math.Ceiling(Math.Max(r.Size.X, widest)), (int)Math.Ceiling(Math.Max(1, _items.Count) * RowHeight)));
    }

    /// <summary>A left click on an entry (its rows run down from the top) chooses it.</summary>
    internal override void WindowInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } mb || mb.Position.Y < 0) return;
        ActivateItem((int)(mb.Position.Y / RowHeight));
        SetInputAsHandled();
    }

    /// <summary>The user's choice of an entry: raises the signals and closes the menu.</summary>
    public void ActivateItem(int index)
    {
        if (!Valid(index) || _items[index].Separator || _items[index].Disabled) return;
        long id = _items[index].Id;
        Engine.Guard(() => IdPressed?.Invoke(id));
        Engine.Guard(() => IndexPressed?.Invoke(index));
        if (HideOnItemSelection) Hide();
    }
}

/// <summary>A dialog with text and an OK button; OK raises Confirmed, closing raises Canceled.</summary>
public partial class AcceptDialog : Window
{
    public new partial class SignalName : Window.SignalName
    {
        public static readonly StringName Confirmed = "confirmed";
        public static readonly StringName Canceled = "canceled";
        public static readonly StringName CustomAction = "custom_action";
    }
    public new partial class MethodName : Window.MethodName { }
    public new partial class PropertyName : Window.PropertyName { }

    public delegate void CustomActionEventHandler(StringName action);

    public event Action? Confirmed;
    public event Action? Canceled;
    public event CustomActionEventHandler? CustomAction;

    private readonly Label _label = new();
    private readonly HBoxContainer _buttons = new();
    private readonly Button _ok = new() { Text = "OK" };

    public AcceptDialog()
    {
        Visible = false;
        Exclusive = true;
        _buttons.AddChild(_ok);
        _ok.Pressed += Ok;
    }

    public string DialogText { get => _label.Text; set => _label.Text = value; }
    /// <summary>
    /// Only stored: it does not change the label's wrapping, unlike Godot, where it turns on
    /// autowrapping for the dialog's label.
    /// </summary>
    public bool DialogAutowrap { get; set; }
    public bool DialogHideOnOk { get; set; } = true;
    public bool DialogCloseOnEscape { get; set; } = true;
    public string OkButtonText { get => _ok.Text; set => _ok.Text = value; }

    public Button GetOkButton() => _ok;
    public Label GetLabel() => _label;

    public Button AddButton(string text, bool right = false, string action = "")
    {
        var b = new Button { Text = text };
        _buttons.AddChild(b);
        if (!right) _buttons.MoveChild(b, 0);
        if (!string.IsNullOrEmpty(action)) b.Pressed += () => Engine.Guard(() => CustomAction?.Invoke(action));
        return b;
    }

    public Button AddCancelButton(string name)
    {
        var b = AddButton(name);
        b.Pressed += Cancel;
        return b;
    }

    /// <summary>Enter in <paramref name="lineEdit"/> confirms the dialog.</summary>
    public void RegisterTextEnter(LineEdit lineEdit)
    {
        if (lineEdit != null) lineEdit.TextSubmitted += _ => Ok();
    }

    private void Ok()
    {
        if (DialogHideOnOk) Hide();
        Engine.Guard(() => Confirmed?.Invoke());
    }

    internal void Cancel()
    {
        Hide();
        Engine.Guard(() => Canceled?.Invoke());
    }

    /// <summary>Esc (ui_cancel) that nothing in the dialog took cancels it.</summary>
    internal override void WindowInput(InputEvent @event)
    {
        if (!DialogCloseOnEscape || !@event.IsActionPressed("ui_cancel")) return;
        Cancel();
        SetInputAsHandled();
    }
}

/// <summary>An AcceptDialog with a Cancel button.</summary>
public partial class ConfirmationDialog : AcceptDialog
{
    public new partial class SignalName : AcceptDialog.SignalName { }
    public new partial class MethodName : AcceptDialog.MethodName { }
    public new partial class PropertyName : AcceptDialog.PropertyName { }

    private readonly Button _cancel;

    public ConfirmationDialog()
    {
        _cancel = AddCancelButton("Cancel");
    }

    public string CancelButtonText { get => _cancel.Text; set => _cancel.Text = value; }

    public Button GetCancelButton() => _cancel;
}
