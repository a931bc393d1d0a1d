// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A text label. Its minimum size is its text's, unless it clips or wraps.</summary>
public partial class Label : Control
{
    public new partial class SignalName : Control.SignalName { }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName
    {
        public static readonly StringName Text = "text";
    }

    private string _text = string.Empty;

    public Label() { MouseFilter = MouseFilterEnum.Ignore; }
    public Label(string text) : this() { _text = text ?? string.Empty; }

    public string Text { get => _text; set { _text = value ?? string.Empty; UpdateMinimumSize(); QueueRedraw(); } }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public bool ClipText { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public LabelSettings LabelSettings { get; set; }
    public int MaxLinesVisible { get; set; } = -1;
    public bool Uppercase { get; set; }
    public float VisibleRatio { get; set; } = 1f;
    public int VisibleCharacters { get; set; } = -1;

    /// <summary>
    /// Counts only the newline-separated lines of the text; in Godot the count also includes the
    /// lines that autowrap makes at the label's width.
    /// </summary>
    public int GetLineCount() => _text.Split('\n').Length;

    public override Vector2 _GetMinimumSize()
    {
        if (ClipText || AutowrapMode != TextServer.AutowrapMode.Off || TextOverrunBehavior != TextServer.OverrunBehavior.NoTrimming)
            return Vector2.Zero;
        var font = LabelSettings?.Font ?? GetThemeFont("font");
        int size = LabelSettings?.FontSize ?? GetThemeFontSize("font_size");
        return font.GetMultilineStringSize(_text, HorizontalAlignment.Left, -1, size);
    }
}

/// <summary>The clickable part of buttons: press by mouse or by code, toggle mode, disabled state.</summary>
public partial class BaseButton : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
        public static readonly StringName ButtonDown = "button_down";
        public static readonly StringName ButtonUp = "button_up";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName
    {
        public static readonly StringName ButtonPressed = "button_pressed";
        public static readonly StringName Disabled = "disabled";
    }

    public enum ActionModeEnum { Press = 0, Release = 1 }

    public delegate void ToggledEventHandler(bool toggledOn);

    public event Action? Pressed;
    public event ToggledEventHandler? Toggled;
    public event Action? ButtonDown;
    public event Action? ButtonUp;

    private bool _pressed;
    private bool _down;

    public BaseButton() { FocusMode = FocusModeEnum.All; }

    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public ActionModeEnum ActionMode { get; set; } = ActionModeEnum.Release;
    /// <summary>
    /// Only stored: pressing one button does not unpress the others in its group, unlike Godot,
    /// which keeps one button pressed per ButtonGroup.
    /// </summary>
    public ButtonGroup ButtonGroup { get; set; }

    /// <summary>The toggle state; a change raises Toggled when in toggle mode.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (_pressed == value) return;
            _pressed = value;
            QueueRedraw();
            // The _Toggled virtual is never called here, while Godot calls it before it emits
            // toggled; this setter also stores the state outside toggle mode, where Godot ignores
            // it.
            if (ToggleMode) Engine.Guard(() => Toggled?.Invoke(value));
        }
    }

    /// <summary>
    /// No ButtonGroup is applied here either; in Godot this call does nothing unless ToggleMode is
    /// on.
    /// </summary>
    public void SetPressedNoSignal(bool pressed) { _pressed = pressed; QueueRedraw(); }

    public bool IsPressed() => ToggleMode ? _pressed : _down;

    public bool IsHovered() => GetViewport()?.HoveredControl == this;

    /// <summary>What a click does: flip the toggle state and raise Pressed.</summary>
    internal void Click()
    {
        if (Disabled) return;
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        Engine.Guard(_Pressed);
        Engine.Guard(() => Pressed?.Invoke());
    }

    public virtual void _Pressed() { }
    public virtual void _Toggled(bool toggledOn) { }

    internal override void BuiltinGuiInput(InputEvent @event)
    {
        if (Disabled) return;
        bool press, release;
        switch (@event)
        {
            case InputEventMouseButton mb when mb.ButtonIndex == MouseButton.Left:
                press = mb.Pressed;
                release = !mb.Pressed && new Rect2(Vector2.Zero, Size).HasPoint(mb.Position);
                if (!mb.Pressed && !release) _down = false;
                break;
            // Fixed keys stand in for Godot's ui_accept action, so remapping that action in the
            // input map changes nothing here.
            case InputEventKey { Echo: false } key when HasFocus() && (key.Keycode is Key.Enter or Key.KpEnter or Key.Space):
                press = key.Pressed; release = !key.Pressed; break;
            default: return;
        }
        if (press)
        {
            _down = true;
            Engine.Guard(() => ButtonDown?.Invoke());
            if (ActionMode == ActionModeEnum.Press) Click();
        }
        else if (release && _down)
        {
            _down = false;
            Engine.Guard(() => ButtonUp?.Invoke());
            if (ActionMode == ActionModeEnum.Release) Click();
        }
        AcceptEvent();
    }
}

public partial class ButtonGroup : Resource
{
    public new partial class SignalName : Resource.SignalName { }
    public new partial class MethodName : Resource.MethodName { }
    public new partial class PropertyName : Resource.PropertyName { }
}

public partial class Button : BaseButton
{
    public new partial class SignalName : BaseButton.SignalName { }
    public new partial class MethodName : BaseButton.MethodName { }
    public new partial class PropertyName : BaseButton.PropertyName
    {
        public static readonly StringName Text = "text";
    }

    private string _text = string.Empty;

    public Button() { }

    public string Text { get => _text; set { _text = value ?? string.Empty; UpdateMinimumSize(); QueueRedraw(); } }
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
    public bool ClipText { get; set; }
    public bool Flat { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public Texture2D Icon { get; set; }
    public bool ExpandIcon { get; set; }
    public HorizontalAlignment IconAlignment { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }

    /// <summary>Its text on one line and its style's margins; a wrapped text keeps only the line's height.</summary>
    public override Vector2 _GetMinimumSize()
    {
        if (ClipText) return Vector2.Zero;
        // Only the text is measured; when Icon is set, Godot also adds the icon's width and the
        // spacing beside it.
        var text = GetThemeFont("font").GetStringSize(_text, HorizontalAlignment.Left, -1, GetThemeFontSize("font_size"));
        if (AutowrapMode != TextServer.AutowrapMode.Off) text.X = 0;
        var style = GetThemeStylebox("normal").GetMinimumSize();
        return text + style;
    }
}

public partial class CheckBox : Button
{
    public new partial class SignalName : Button.SignalName { }
    public new partial class MethodName : Button.MethodName { }
    public new partial class PropertyName : Button.PropertyName { }

    public CheckBox() { ToggleMode = true; }
}

public partial class CheckButton : Button
{
    public new partial class SignalName : Button.SignalName { }
    public new partial class MethodName : Button.MethodName { }
    public new partial class PropertyName : Button.PropertyName { }

    public CheckButton() { ToggleMode = true; }
}

/// <summary>A button holding a colour; its picker popup never opens here.</summary>
public partial class ColorPickerButton : Button
{
    public new partial class SignalName : Button.SignalName
    {
        public static readonly StringName ColorChanged = "color_changed";
        public static readonly StringName PopupClosed = "popup_closed";
    }
    public new partial class MethodName : Button.MethodName { }
    public new partial class PropertyName : Button.PropertyName { }

    public delegate void ColorChangedEventHandler(Color color);

    public event ColorChangedEventHandler? ColorChanged;
    public event Action? PopupClosed;

    public Color Color { get; set; } = new(0, 0, 0, 1);
    public bool EditAlpha { get; set; } = true;

    internal void RaiseColorChanged() => ColorChanged?.Invoke(Color);
    internal void RaisePopupClosed() => PopupClosed?.Invoke();
}

/// <summary>A button that shows its popup menu, an internal child, when pressed.</summary>
public partial class MenuButton : Button
{
    public new partial class SignalName : Button.SignalName { }
    public new partial class MethodName : Button.MethodName { }
    public new partial class PropertyName : Button.PropertyName { }

    private readonly PopupMenu _popup = new() { Visible = false };

    public MenuButton()
    {
        Flat = true;
        ToggleMode = true;
        AddChild(_popup, false, InternalMode.Front);
        Pressed += ShowPopup;
    }

    public PopupMenu GetPopup() => _popup;

    public void ShowPopup() => _popup.PopupUnder(this);
}

/// <summary>A button choosing one of a list of items: ids, texts and metadata kept as set.</summary>
public partial class OptionButton : Button
{
    public new partial class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
        public static readonly StringName ItemFocused = "item_focused";
    }
    public new partial class MethodName : Button.MethodName { }
    public new partial class PropertyName : Button.PropertyName
    {
        public static readonly StringName Selected = "selected";
    }

    public delegate void ItemSelectedEventHandler(long index);

    public event ItemSelectedEventHandler? ItemSelected;

    private sealed class Item
    {
        public string Text = string.Empty;
        public int Id;
        public Variant Metadata;
        public bool Disabled;
        public string Tooltip = string.Empty;
        public Texture2D? Icon;
    }

    private readonly List<Item> _items = new();
    private int _selected = -1;
    private readonly PopupMenu _popup = new();

    public OptionButton()
    {
        AddChild(_popup, false, InternalMode.Front);
        _popup.IndexPressed += index => Choose((int)index);
        Pressed += ShowPopup;
    }

    public bool FitToLongestItem { get; set; } = true;
    public bool AllowReselect { get; set; }

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) RemoveItem(_items.Count - 1);
            while (_items.Count < value) AddItem(string.Empty);
        }
    }

    /// <summary>The selected index, -1 for none. Setting it selects without raising ItemSelected.</summary>
    public int Selected { get => _selected; set => Select(value); }

    public void AddItem(string label, int id = -1)
    {
        _items.Add(new Item { Text = label ?? string.Empty, Id = id < 0 ? _items.Count : id });
        if (_items.Count == 1) Select(0);
    }

    public void AddIconItem(Texture2D texture, string label, int id = -1)
    {
        AddItem(label, id);
        _items[^1].Icon = texture;
    }

    public void AddSeparator(string text = "") => _items.Add(new Item { Text = text, Id = -1, Disabled = true });

    public void Select(int idx)
    {
        _selected = idx >= 0 && idx < _items.Count ? idx : -1;
        Text = _selected >= 0 ? _items[_selected].Text : string.Empty;
    }

    public void Clear()
    {
        _items.Clear();
        Select(-1);
    }

    public void RemoveItem(int idx)
    {
        if (idx < 0 || idx >= _items.Count) return;
        _items.RemoveAt(idx);
        if (_selected == idx) Select(-1);
        else if (_selected > idx) Select(_selected - 1);
    }

    public string GetItemText(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Text : string.Empty;
    public void SetItemText(int idx, string text)
    {
        if (idx < 0 || idx >= _items.Count) return;
        _items[idx].Text = text ?? string.Empty;
        if (idx == _selected) Text = _items[idx].Text;
    }
    public int GetItemId(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Id : -1;
    public void SetItemId(int idx, int id) { if (idx >= 0 && idx < _items.Count) _items[idx].Id = id; }
    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
    public Variant GetItemMetadata(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Metadata : default;
    public void SetItemMetadata(int idx, Variant metadata) { if (idx >= 0 && idx < _items.Count) _items[idx].Metadata = metadata; }
    public bool IsItemDisabled(int idx) => idx >= 0 && idx < _items.Count && _items[idx].Disabled;
    public void SetItemDisabled(int idx, bool disabled) { if (idx >= 0 && idx < _items.Count) _items[idx].Disabled = disabled; }
    public void SetItemTooltip(int idx, string tooltip) { if (idx >= 0 && idx < _items.Count) _items[idx].Tooltip = tooltip ?? string.Empty; }
    public string GetItemTooltip(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Tooltip : string.Empty;
    public int GetSelectedId() => GetItemId(_selected);
    public Variant GetSelectedMetadata() => GetItemMetadata(_selected);

    /// <summary>The user's pick from the list: selects and raises ItemSelected.</summary>
    internal void Choose(int idx)
    {
        if (idx < 0 || idx >= _items.Count || _items[idx].Disabled) return;
        if (idx == _selected && !AllowReselect) return;
        Select(idx);
        Engine.Guard(() => ItemSelected?.Invoke(idx));
    }

    /// <summary>Opens the list of items under the button, one row each.</summary>
    public void ShowPopup()
    {
        _popup.Clear();
        foreach (var item in _items)
        {
            // Only the text and the disabled state are copied, so icons, tooltips and separators
            // show as plain rows, and no row is marked as the selected one as in Godot's list.
            // Keeping one row per item makes the popup index equal to the item index that Choose
            // expects.
            _popup.AddItem(item.Text);
            _popup.SetItemDisabled(_popup.ItemCount - 1, item.Disabled);
        }
        _popup.PopupUnder(this);
    }

    public override Vector2 _GetMinimumSize()
    {
        var own = base._GetMinimumSize();
        if (!FitToLongestItem || _items.Count == 0) return own;
        var font = GetThemeFont("font");
        int size = GetThemeFontSize("font_size");
        // Godot also leaves room for the dropdown arrow and the item icons; here only the widest
        // text plus the normal style's margins counts.
        float w = _items.Max(i => font.GetStringSize(i.Text, HorizontalAlignment.Left, -1, size).X);
        return new Vector2(Math.Max(own.X, w + GetThemeStylebox("normal").GetMinimumSize().X), own.Y);
    }
}
