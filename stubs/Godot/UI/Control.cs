// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Fill = 3 }
public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Fill = 3 }
public enum Side { Left = 0, Top = 1, Right = 2, Bottom = 3 }

/// <summary>
/// A GUI element: a rect placed by anchors (fractions of the parent's rect) and offsets (pixels from them),
/// never smaller than its minimum size; theme overrides, focus, tooltips and drag and drop.
/// </summary>
public partial class Control : CanvasItem
{
    public new partial class SignalName : CanvasItem.SignalName
    {
        public static readonly StringName Resized = "resized";
        public static readonly StringName GuiInput = "gui_input";
        public static readonly StringName MouseEntered = "mouse_entered";
        public static readonly StringName MouseExited = "mouse_exited";
        public static readonly StringName FocusEntered = "focus_entered";
        public static readonly StringName FocusExited = "focus_exited";
    }
    public new partial class MethodName : CanvasItem.MethodName
    {
        public static readonly StringName GrabFocus = "grab_focus";
        public static readonly StringName ReleaseFocus = "release_focus";
        public static readonly StringName ResetSize = "reset_size";
    }
    public new partial class PropertyName : CanvasItem.PropertyName
    {
        public static readonly StringName Size = "size";
        public static readonly StringName Position = "position";
        public static readonly StringName CustomMinimumSize = "custom_minimum_size";
        public static readonly StringName Scale = "scale";
    }

    public const long NotificationResized = 40;
    public const long NotificationMouseEnter = 41;
    public const long NotificationMouseExit = 42;
    public const long NotificationFocusEnter = 43;
    public const long NotificationFocusExit = 44;
    public const long NotificationThemeChanged = 45;

    [Flags]
    public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }
    public enum MouseFilterEnum { Stop = 0, Pass = 1, Ignore = 2 }
    public enum FocusModeEnum { None = 0, Click = 1, All = 2 }
    public enum GrowDirection { Begin = 0, End = 1, Both = 2 }
    public enum LayoutPresetMode { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }
    public enum LayoutPreset
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6,
        CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13,
        HcenterWide = 14, FullRect = 15,
    }
    public enum CursorShape
    {
        Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8,
        Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16,
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    public event Action? Resized;
    public event GuiInputEventHandler? GuiInput;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event Action? FocusEntered;
    public event Action? FocusExited;

    private float _anchorLeft, _anchorTop, _anchorRight, _anchorBottom;
    private float _offsetLeft, _offsetTop, _offsetRight, _offsetBottom;
    private Vector2 _customMinimumSize;
    private Theme? _theme;

    public Control() { }

    // ---- geometry ----

    public float AnchorLeft { get => _anchorLeft; set { _anchorLeft = value; OnRectChanged(); } }
    public float AnchorTop { get => _anchorTop; set { _anchorTop = value; OnRectChanged(); } }
    public float AnchorRight { get => _anchorRight; set { _anchorRight = value; OnRectChanged(); } }
    public float AnchorBottom { get => _anchorBottom; set { _anchorBottom = value; OnRectChanged(); } }
    public float OffsetLeft { get => _offsetLeft; set { _offsetLeft = value; OnRectChanged(); } }
    public float OffsetTop { get => _offsetTop; set { _offsetTop = value; OnRectChanged(); } }
    public float OffsetRight { get => _offsetRight; set { _offsetRight = value; OnRectChanged(); } }
    public float OffsetBottom { get => _offsetBottom; set { _offsetBottom = value; OnRectChanged(); } }

    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 PivotOffset { get; set; }
    public float Rotation { get; set; }
    public bool ClipContents { get; set; }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set { _customMinimumSize = value; OnRectChanged(); }
    }

    /// <summary>The size of the rect this control is anchored in: its parent control's, else the viewport's.</summary>
    public Vector2 GetParentAreaSize()
    {
        if (GetParent() is Control parent) return parent.Size;
        if (GetParent() is Viewport vp) return vp.GetVisibleRect().Size;
        return GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
    }

    /// <summary>The rect from anchors and offsets alone, before the minimum size applies.</summary>
    private Rect2 AnchoredRect()
    {
        var area = GetParentAreaSize();
        float left = _anchorLeft * area.X + _offsetLeft, right = _anchorRight * area.X + _offsetRight;
        float top = _anchorTop * area.Y + _offsetTop, bottom = _anchorBottom * area.Y + _offsetBottom;
        return new Rect2(left, top, right - left, bottom - top);
    }

    /// <summary>Grows a span that is under its minimum, to the side(s) its grow direction names.</summary>
    private static (float start, float size) Grow(float start, float size, float min, GrowDirection grow)
    {
        if (size >= min) return (start, size);
        float extra = min - size;
        return grow switch
        {
            GrowDirection.Begin => (start - extra, min),
            GrowDirection.Both => (start - extra / 2, min),
            _ => (start, min),
        };
    }

    /// <summary>The rect in the parent's space.</summary>
    public Rect2 GetRect()
    {
        if (GetParent() is Container container && container.Places(this)) return container.ChildRect(this);
        var r = AnchoredRect();
        var min = GetCombinedMinimumSize();
        var (x, w) = Grow(r.Position.X, r.Size.X, min.X, GrowHorizontal);
        var (y, h) = Grow(r.Position.Y, r.Size.Y, min.Y, GrowVertical);
        return new Rect2(x, y, w, h);
    }

    public Vector2 Size
    {
        get => GetRect().Size;
        set
        {
            var r = AnchoredRect();
            var min = GetCombinedMinimumSize();
            var size = new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y));
            _offsetRight += size.X - r.Size.X;
            _offsetBottom += size.Y - r.Size.Y;
            OnRectChanged();
        }
    }

    public Vector2 Position
    {
        get => GetRect().Position;
        set
        {
            var delta = value - GetRect().Position;
            _offsetLeft += delta.X; _offsetRight += delta.X;
            _offsetTop += delta.Y; _offsetBottom += delta.Y;
            OnRectChanged();
        }
    }

    public Vector2 GlobalPosition
    {
        get => GetGlobalTransform().Origin;
        set => Position = GetParent() is CanvasItem p ? p.GetGlobalTransform().AffineInverse() * value : value;
    }

    internal override Transform2D LocalTransform2D
    {
        get
        {
            float c = MathF.Cos(Rotation), s = MathF.Sin(Rotation);
            var x = new Vector2(c, s) * Scale.X;
            var y = new Vector2(-s, c) * Scale.Y;
            var origin = Position + PivotOffset - (x * PivotOffset.X + y * PivotOffset.Y);
            return new Transform2D(x, y, origin);
        }
    }

    /// <summary>
    /// Only this control's own Scale is applied here. Godot's GetGlobalRect takes the scale from
    /// the whole global transform, so scaled ancestors enlarge the rect there but not in this stub.
    /// </summary>
    public Rect2 GetGlobalRect() => new(GlobalPosition, Size * Scale);

    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;

    public Vector2 GetMinimumSize() => _GetMinimumSize();

    public Vector2 GetCombinedMinimumSize()
    {
        var own = _GetMinimumSize();
        return new Vector2(Math.Max(own.X, _customMinimumSize.X), Math.Max(own.Y, _customMinimumSize.Y));
    }

    /// <summary>Shrinks the control to its minimum size.</summary>
    public void ResetSize() => Size = Vector2.Zero;

    public void UpdateMinimumSize() => OnRectChanged();

    private Vector2 _lastSize = new(float.NaN, float.NaN);

    private void OnRectChanged()
    {
        if (!IsInsideTree()) return;
        var size = Size;
        if (size == _lastSize) return;
        _lastSize = size;
        Notify(NotificationResized);
        Engine.Guard(() => Resized?.Invoke());
        QueueRedraw();
        foreach (var c in GetChildren())
            if (c is Control child) child.OnRectChanged();
    }

    internal override void OnEnteredTree()
    {
        base.OnEnteredTree();
        _lastSize = Size;
    }

    private static (float l, float t, float r, float b) PresetAnchors(LayoutPreset preset) => preset switch
    {
        LayoutPreset.TopLeft => (0, 0, 0, 0),
        LayoutPreset.TopRight => (1, 0, 1, 0),
        LayoutPreset.BottomLeft => (0, 1, 0, 1),
        LayoutPreset.BottomRight => (1, 1, 1, 1),
        LayoutPreset.CenterLeft => (0, 0.5f, 0, 0.5f),
        LayoutPreset.CenterTop => (0.5f, 0, 0.5f, 0),
        LayoutPreset.CenterRight => (1, 0.5f, 1, 0.5f),
        LayoutPreset.CenterBottom => (0.5f, 1, 0.5f, 1),
        LayoutPreset.Center => (0.5f, 0.5f, 0.5f, 0.5f),
        LayoutPreset.LeftWide => (0, 0, 0, 1),
        LayoutPreset.TopWide => (0, 0, 1, 0),
        LayoutPreset.RightWide => (1, 0, 1, 1),
        LayoutPreset.BottomWide => (0, 1, 1, 1),
        LayoutPreset.VcenterWide => (0, 0.5f, 1, 0.5f),
        LayoutPreset.HcenterWide => (0.5f, 0, 0.5f, 1),
        _ => (0, 0, 1, 1),
    };

    /// <summary>Sets the anchors of a preset. Without <paramref name="keepOffsets"/> the offsets are moved so the rect stays put.</summary>
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var area = GetParentAreaSize();
        var (l, t, r, b) = PresetAnchors(preset);
        if (!keepOffsets)
        {
            var rect = AnchoredRect();
            _offsetLeft = rect.Position.X - l * area.X;
            _offsetTop = rect.Position.Y - t * area.Y;
            _offsetRight = rect.End.X - r * area.X;
            _offsetBottom = rect.End.Y - b * area.Y;
        }
        _anchorLeft = l; _anchorTop = t; _anchorRight = r; _anchorBottom = b;
        OnRectChanged();
    }

    /// <summary>Sets the anchors of a preset and places the rect there, <paramref name="margin"/> pixels in from the edges.</summary>
    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var (l, t, r, b) = PresetAnchors(preset);
        var min = GetCombinedMinimumSize();
        var current = AnchoredRect().Size;
        float w = resizeMode is LayoutPresetMode.KeepWidth or LayoutPresetMode.KeepSize ? current.X : min.X;
        float h = resizeMode is LayoutPresetMode.KeepHeight or LayoutPresetMode.KeepSize ? current.Y : min.Y;
        _anchorLeft = l; _anchorTop = t; _anchorRight = r; _anchorBottom = b;
        (_offsetLeft, _offsetRight) = PresetOffsets(l, r, w, margin);
        (_offsetTop, _offsetBottom) = PresetOffsets(t, b, h, margin);
        OnRectChanged();
    }

    private static (float begin, float end) PresetOffsets(float anchorBegin, float anchorEnd, float size, float margin)
    {
        if (anchorBegin != anchorEnd) return (anchorBegin == 0 ? margin : -margin, anchorEnd == 1 ? -margin : margin);
        if (anchorBegin == 0) return (margin, margin + size);
        if (anchorBegin == 1) return (-margin - size, -margin);
        return (-size / 2, size / 2);
    }

    /// <summary>
    /// This stub ignores keepOffset and pushOppositeAnchor: it only sets the anchor and leaves the
    /// offset as it was, so the edge moves with the anchor. In Godot, keepOffset false recomputes
    /// the offset so the edge stays where it was. With pushOppositeAnchor, Godot also moves the
    /// opposite anchor when the two would cross.
    /// </summary>
    public void SetAnchor(Side side, float anchor, bool keepOffset = false, bool pushOppositeAnchor = true)
    {
        switch (side)
        {
            case Side.Left: AnchorLeft = anchor; break;
            case Side.Top: AnchorTop = anchor; break;
            case Side.Right: AnchorRight = anchor; break;
            default: AnchorBottom = anchor; break;
        }
    }

    public void SetOffset(Side side, float offset)
    {
        switch (side)
        {
            case Side.Left: OffsetLeft = offset; break;
            case Side.Top: OffsetTop = offset; break;
            case Side.Right: OffsetRight = offset; break;
            default: OffsetBottom = offset; break;
        }
    }

    public Control GetParentControl() => GetParent() as Control;

    // ---- layout flags, mouse, tooltips ----

    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public float SizeFlagsStretchRatio { get; set; } = 1f;
    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public CursorShape MouseDefaultCursorShape { get; set; }
    public string TooltipText { get; set; } = string.Empty;

    public virtual string _GetTooltip(Vector2 atPosition) => TooltipText;
    public virtual GodotObject _MakeCustomTooltip(string forText) => null;
    public string GetTooltip(Vector2 atPosition = default) => _GetTooltip(atPosition);

    // ---- focus ----

    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;

    /// <summary>Takes the keyboard focus; a control whose FocusMode is None can't.</summary>
    public void GrabFocus()
    {
        var vp = GetViewport();
        if (vp == null || vp.FocusOwner == this || FocusMode == FocusModeEnum.None) return;
        var old = vp.FocusOwner;
        vp.FocusOwner = this;
        old?.LoseFocus();
        Notify(NotificationFocusEnter);
        Engine.Guard(() => FocusEntered?.Invoke());
    }

    public bool HasFocus() => GetViewport()?.FocusOwner == this;

    public void ReleaseFocus()
    {
        var vp = GetViewport();
        if (vp == null || vp.FocusOwner != this) return;
        vp.FocusOwner = null;
        LoseFocus();
    }

    internal void LoseFocus()
    {
        Notify(NotificationFocusExit);
        Engine.Guard(() => FocusExited?.Invoke());
    }

    internal override void OnFreeing()
    {
        base.OnFreeing();
        var vp = GetViewport();
        if (vp != null && vp.FocusOwner == this) vp.FocusOwner = null;
    }

    // ---- input ----

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>Marks the event being delivered as used: it goes no further.</summary>
    public void AcceptEvent() => GetViewport()?.SetInputAsHandled();

    /// <summary>What a control does with input of its own (buttons press, lists select); after _GuiInput.</summary>
    internal virtual void BuiltinGuiInput(InputEvent @event) { }

    /// <summary>A left press takes the focus and the event; whether <paramref name="event"/> was one.</summary>
    internal bool ClickTakesFocus(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }) return false;
        GrabFocus();
        AcceptEvent();
        return true;
    }

    internal void DeliverGuiInput(InputEvent @event)
    {
        Engine.Guard(() => _GuiInput(@event));
        Engine.Guard(() => GuiInput?.Invoke(@event));
        if (GetViewport()?.IsInputHandled() != true) Engine.Guard(() => BuiltinGuiInput(@event));
    }

    internal void MouseEnter()
    {
        Notify(NotificationMouseEnter);
        Engine.Guard(() => MouseEntered?.Invoke());
    }

    internal void MouseExit()
    {
        Notify(NotificationMouseExit);
        Engine.Guard(() => MouseExited?.Invoke());
    }

    // ---- drag and drop ----

    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }

    /// <summary>Shows <paramref name="control"/> by the mouse while a drag lasts.</summary>
    public void SetDragPreview(Control control)
    {
        var vp = GetViewport();
        if (vp == null) return;
        if (vp.DragPreview != null && IsInstanceValid(vp.DragPreview)) vp.DragPreview.QueueFree();
        vp.DragPreview = control;
        if (control != null && control.GetParent() == null) vp.AddChild(control);
    }

    public void ForceDrag(Variant data, Control preview)
    {
        var vp = GetViewport();
        if (vp == null) return;
        vp.StartDrag(this, data);
        if (preview != null) SetDragPreview(preview);
    }

    // ---- theme ----

    public Theme Theme
    {
        get => _theme;
        // The theme-changed notification goes to this control alone. Godot also passes it down to
        // the child controls that inherit the theme.
        set { _theme = value; Notify(NotificationThemeChanged); }
    }

    public StringName ThemeTypeVariation { get; set; } = new();

    private readonly ThemeOverrides _overrides = new();

    public void AddThemeColorOverride(StringName name, Color color) => _overrides.Colors[name.ToString()] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _overrides.Constants[name.ToString()] = constant;
    public void AddThemeFontOverride(StringName name, Font font) => _overrides.Fonts[name.ToString()] = font;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides.FontSizes[name.ToString()] = fontSize;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides.Styleboxes[name.ToString()] = stylebox;
    public void AddThemeIconOverride(StringName name, Texture2D texture) => _overrides.Icons[name.ToString()] = texture;

    public void RemoveThemeColorOverride(StringName name) => _overrides.Colors.Remove(name.ToString());
    public void RemoveThemeConstantOverride(StringName name) => _overrides.Constants.Remove(name.ToString());
    public void RemoveThemeFontOverride(StringName name) => _overrides.Fonts.Remove(name.ToString());
    public void RemoveThemeFontSizeOverride(StringName name) => _overrides.FontSizes.Remove(name.ToString());
    public void RemoveThemeStyleboxOverride(StringName name) => _overrides.Styleboxes.Remove(name.ToString());

    public bool HasThemeColorOverride(StringName name) => _overrides.Colors.ContainsKey(name.ToString());
    public bool HasThemeConstantOverride(StringName name) => _overrides.Constants.ContainsKey(name.ToString());
    public bool HasThemeFontOverride(StringName name) => _overrides.Fonts.ContainsKey(name.ToString());
    public bool HasThemeFontSizeOverride(StringName name) => _overrides.FontSizes.ContainsKey(name.ToString());
    public bool HasThemeStyleboxOverride(StringName name) => _overrides.Styleboxes.ContainsKey(name.ToString());

    /// <summary>The theme types looked up for this control: the asked one, else its variation and class chain.</summary>
    private IEnumerable<string> ThemeTypes(StringName themeType)
    {
        if (themeType != null && !string.IsNullOrEmpty(themeType.ToString())) { yield return themeType.ToString(); yield break; }
        var variation = ThemeTypeVariation?.ToString();
        if (!string.IsNullOrEmpty(variation)) yield return variation;
        for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
            if (t.Namespace == "Godot") yield return t.Name;
    }

    /// <summary>An override on this control (only for its own type), else the nearest theme up the tree, else the project default.</summary>
    private T Lookup<T>(StringName name, StringName themeType, Func<ThemeOverrides, string, T> own, Func<Theme, string, string, T> fromTheme)
    {
        var key = name.ToString();
        bool ownType = themeType == null || string.IsNullOrEmpty(themeType.ToString());
        // Overrides are checked only when no theme type is given. Godot also uses them when the
        // type asked for is this control's class name or its ThemeTypeVariation.
        if (ownType && own(_overrides, key) is { } v) return v;
        var types = ThemeTypes(themeType).ToList();
        for (Node n = this; n != null; n = n.GetParent())
        {
            var theme = n switch { Control c => c.Theme, Window w => w.Theme, _ => null };
            if (theme == null) continue;
            foreach (var type in types)
            {
                var found = fromTheme(theme, key, type);
                if (found != null) return found;
            }
        }
        foreach (var type in types)
        {
            var found = fromTheme(ThemeDB.GetProjectTheme(), key, type);
            if (found != null) return found;
        }
        return default;
    }

    public bool HasThemeConstant(StringName name, StringName themeType = default) =>
        Lookup(name, themeType, (o, n) => o.Constants.TryGetValue(n, out var v) ? v : (int?)null, (t, n, ty) => t.GetConstantOrNull(n, ty)) != null;

    public Color GetThemeColor(StringName name, StringName themeType = default) =>
        Lookup(name, themeType, (o, n) => o.Colors.TryGetValue(n, out var v) ? v : (Color?)null, (t, n, ty) => t.GetColorOrNull(n, ty))
        ?? new Color(0, 0, 0, 1);

    public int GetThemeConstant(StringName name, StringName themeType = default) =>
        Lookup(name, themeType, (o, n) => o.Constants.TryGetValue(n, out var v) ? v : (int?)null, (t, n, ty) => t.GetConstantOrNull(n, ty)) ?? 0;

    public int GetThemeFontSize(StringName name, StringName themeType = default) =>
        Lookup(name, themeType, (o, n) => o.FontSizes.TryGetValue(n, out var v) ? v : (int?)null, (t, n, ty) => t.GetFontSizeOrNull(n, ty))
        ?? GetThemeDefaultFontSize();

    public Font GetThemeFont(StringName name, StringName themeType = default) =>
        Lookup(name, themeType, (o, n) => o.Fonts.GetValueOrDefault(n), (t, n, ty) => t.GetFontOrNull(n, ty)) ?? GetThemeDefaultFont();

    /// <summary>The stylebox for <paramref name="name"/>; an empty one where no theme gives one.</summary>
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = default) =>
        Lookup(name, themeType, (o, n) => o.Styleboxes.GetValueOrDefault(n), (t, n, ty) => t.GetStyleboxOrNull(n, ty)) ?? new StyleBoxEmpty();

    /// <summary>
    /// This gives null when no theme has the icon, whereas Godot returns the ThemeDB fallback icon.
    /// </summary>
    public Texture2D GetThemeIcon(StringName name, StringName themeType = default) =>
        Lookup(name, themeType, (o, n) => o.Icons.GetValueOrDefault(n), (t, n, ty) => t.GetIconOrNull(n, ty));

    /// <summary>The default font of the nearest theme up the tree, else the fallback font.</summary>
    public Font GetThemeDefaultFont()
    {
        for (Node n = this; n != null; n = n.GetParent())
        {
            var theme = n switch { Control c => c.Theme, Window w => w.Theme, _ => null };
            if (theme?.DefaultFont != null) return theme.DefaultFont;
        }
        return ThemeDB.GetProjectTheme().DefaultFont ?? ThemeDB.FallbackFont;
    }

    public int GetThemeDefaultFontSize()
    {
        for (Node n = this; n != null; n = n.GetParent())
        {
            var theme = n switch { Control c => c.Theme, Window w => w.Theme, _ => null };
            if (theme != null && theme.DefaultFontSize > 0) return theme.DefaultFontSize;
        }
        return ThemeDB.FallbackFontSize;
    }
}

internal sealed class ThemeOverrides
{
    public readonly Dictionary<string, Color> Colors = new();
    public readonly Dictionary<string, int> Constants = new();
    public readonly Dictionary<string, Font> Fonts = new();
    public readonly Dictionary<string, int> FontSizes = new();
    public readonly Dictionary<string, StyleBox> Styleboxes = new();
    public readonly Dictionary<string, Texture2D> Icons = new();
}
