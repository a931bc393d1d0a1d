// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>The controls' side of a viewport: focus, hover, GUI input delivery and drag and drop.</summary>
public partial class Viewport
{
    internal Control? FocusOwner;
    internal Control? HoveredControl;
    internal Control? DragPreview;
    private Control? _pressedControl;
    private Vector2 _pressPosition;
    private bool _dragging;
    private Variant _dragData;
    private bool _dragSuccessful;

    public Control GuiGetFocusOwner() => FocusOwner != null && IsInstanceValid(FocusOwner) ? FocusOwner : null;
    public Control GuiGetHoveredControl() => HoveredControl != null && IsInstanceValid(HoveredControl) ? HoveredControl : null;

    public void GuiReleaseFocus()
    {
        var owner = FocusOwner;
        FocusOwner = null;
        if (owner != null && IsInstanceValid(owner)) owner.LoseFocus();
    }

    public bool GuiIsDragging() => _dragging;
    public Variant GuiGetDragData() => _dragging ? _dragData : default;
    public bool GuiIsDragSuccessful() => _dragSuccessful;

    public void GuiCancelDrag() => EndDrag(false);

    internal void StartDrag(Control from, Variant data)
    {
        _dragging = true;
        _dragData = data;
        _dragSuccessful = false;
        from.PropagateNotification((int)NotificationDragBegin);
    }

    private void EndDrag(bool successful)
    {
        if (!_dragging) return;
        _dragging = false;
        _dragData = default;
        _dragSuccessful = successful;
        if (DragPreview != null && IsInstanceValid(DragPreview)) DragPreview.QueueFree();
        DragPreview = null;
        PropagateNotification((int)NotificationDragEnd);
    }

    private const long NotificationDragBegin = 21;

    /// <summary>The visible controls under this viewport, topmost first (last drawn is on top).</summary>
    private List<Control> ControlsTopFirst()
    {
        var all = new List<Node>();
        CollectSubtree(all);
        var list = new List<Control>();
        foreach (var n in all)
            if (n is Control c && c.IsVisibleInTree() && c.GetViewport() == this) list.Add(c);
        list.Reverse();
        return list;
    }

    /// <summary>The topmost control under <paramref name="position"/> that takes the mouse; the drag preview takes none.</summary>
    internal Control? ControlAt(Vector2 position)
    {
        var preview = DragPreview != null && IsInstanceValid(DragPreview) ? DragPreview : null;
        foreach (var c in ControlsTopFirst())
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore && c.GetGlobalRect().HasPoint(position)
                && c != preview && preview?.IsAncestorOf(c) != true) return c;
        return null;
    }

    /// <summary>The control after (or before) <paramref name="from"/> in tree order that takes the focus by keys.</summary>
    private Control? NextFocus(Control from, bool back)
    {
        var list = ControlsTopFirst().Where(c => c.FocusMode == Control.FocusModeEnum.All).Reverse().ToList();
        if (list.Count == 0) return null;
        int at = list.IndexOf(from);
        return list[((at < 0 ? 0 : at + (back ? -1 : 1)) + list.Count) % list.Count];
    }

    private static InputEvent Localized(InputEvent @event, Control c)
    {
        if (@event is not InputEventMouse mouse) return @event;
        var copy = (InputEventMouse)mouse.Duplicate();
        copy.Position = c.GetGlobalTransform().AffineInverse() * mouse.GlobalPosition;
        return copy;
    }

    /// <summary>Hands a mouse <paramref name="event"/> to <paramref name="target"/>, then up its parents while they pass it on.</summary>
    private void SendToControl(Control? target, InputEvent @event)
    {
        for (var c = target; c != null; c = c.GetParent() as Control)
        {
            if (!IsInstanceValid(c)) return;
            if (c.MouseFilter != Control.MouseFilterEnum.Ignore || @event is not InputEventMouse)
                c.DeliverGuiInput(Localized(@event, c));
            if (IsInputHandled()) return;
            if (@event is InputEventMouse && c.MouseFilter == Control.MouseFilterEnum.Stop)
            {
                SetInputAsHandled();
                return;
            }
            if (c.GetParent() is not Control) return;
        }
    }

    partial void DispatchGuiInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb:
            {
                if (mb.GlobalPosition == Vector2.Zero && mb.Position != Vector2.Zero) mb.GlobalPosition = mb.Position;
                MousePosition = mb.GlobalPosition;
                var target = ControlAt(mb.GlobalPosition);
                if (mb.Pressed)
                {
                    _pressedControl = target;
                    _pressPosition = mb.GlobalPosition;
                    if (target != null && target.FocusMode != Control.FocusModeEnum.None) target.GrabFocus();
                    SendToControl(target, mb);
                }
                else
                {
                    if (_dragging)
                    {
                        bool dropped = false;
                        for (var c = target; c != null && !dropped; c = c.GetParent() as Control)
                        {
                            var local = c.GetGlobalTransform().AffineInverse() * mb.GlobalPosition;
                            if (c._CanDropData(local, _dragData)) { c._DropData(local, _dragData); dropped = true; }
                        }
                        EndDrag(dropped);
                        SetInputAsHandled();
                    }
                    else SendToControl(_pressedControl ?? target, mb);
                    _pressedControl = null;
                }
                break;
            }
            case InputEventMouseMotion mm:
            {
                if (mm.GlobalPosition == Vector2.Zero && mm.Position != Vector2.Zero) mm.GlobalPosition = mm.Position;
                MousePosition = mm.GlobalPosition;
                var target = ControlAt(mm.GlobalPosition);
                if (target != HoveredControl)
                {
                    var old = HoveredControl;
                    HoveredControl = target;
                    if (old != null && IsInstanceValid(old)) old.MouseExit();
                    target?.MouseEnter();
                }
                if (DragPreview != null && IsInstanceValid(DragPreview)) DragPreview.Position = mm.GlobalPosition;
                if (!_dragging && _pressedControl != null && IsInstanceValid(_pressedControl)
                    && (mm.ButtonMask & MouseButtonMask.Left) != 0 && mm.GlobalPosition.DistanceTo(_pressPosition) > 10)
                {
                    var from = _pressedControl;
                    var local = from.GetGlobalTransform().AffineInverse() * _pressPosition;
                    var data = from._GetDragData(local);
                    if (data.VariantType != Variant.Type.Nil)
                    {
                        StartDrag(from, data);
                        _pressedControl = null;
                        SetInputAsHandled();
                        return;
                    }
                }
                SendToControl(_pressedControl ?? target, mm);
                break;
            }
            case InputEventMouse other:
                SendToControl(ControlAt(other.GlobalPosition), other);
                break;
            default:
                // Keys and the rest go to the focused control only, not up its parents. Tab and Shift+Tab
                // (the engine's ui_focus_next and ui_focus_prev) that it leaves move the focus.
                var focus = FocusOwner;
                if (focus == null || !IsInstanceValid(focus) || !focus.IsVisibleInTree()) break;
                // Godot passes a key event the focus owner leaves unhandled on to the focus
                // owner's parent controls.
                focus.DeliverGuiInput(@event);
                if (!IsInputHandled() && @event is InputEventKey { Pressed: true, Keycode: Key.Tab } tab && IsInstanceValid(focus))
                {
                    NextFocus(focus, tab.ShiftPressed)?.GrabFocus();
                    SetInputAsHandled();
                }
                break;
        }
    }
}

/// <summary>A window's theme and its own theme overrides.</summary>
public partial class Window
{
    private readonly System.Collections.Generic.Dictionary<string, StyleBox> _styleboxOverrides = new();

    public Theme Theme { get; set; }

    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _styleboxOverrides[name.ToString()] = stylebox;
    /// <summary>
    /// These are empty in this stub, so color and constant overrides on a window are dropped and
    /// never read back. Godot stores them and returns them from its theme lookups.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    /// <summary>
    /// This looks only at the window's own stylebox overrides and its Theme, then gives an empty
    /// stylebox. Godot also searches the themes above the window and the project theme before
    /// falling back.
    /// </summary>
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = default) =>
        _styleboxOverrides.TryGetValue(name.ToString(), out var s) ? s : Theme?.GetStylebox(name, themeType ?? new StringName("Window")) ?? new StyleBoxEmpty();
}
