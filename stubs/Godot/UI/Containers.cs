// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A control that places its children. No layout is computed here: children keep their own rects.</summary>
public partial class Container : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName SortChildren = "sort_children";
        public static readonly StringName PreSortChildren = "pre_sort_children";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }

    public const long NotificationPreSortChildren = 50;
    public const long NotificationSortChildren = 51;

    public event Action? SortChildren;
    public event Action? PreSortChildren;

    public Container() { MouseFilter = MouseFilterEnum.Pass; }

    public void QueueSort() => Engine.Defer(() =>
    {
        if (!IsInstanceValid(this)) return;
        Notify(NotificationPreSortChildren);
        Engine.Guard(() => PreSortChildren?.Invoke());
        Notify(NotificationSortChildren);
        Engine.Guard(() => SortChildren?.Invoke());
    });

    public void FitChildInRect(Control child, Rect2 rect)
    {
        // Sets the rect exactly as given, while Godot first applies the child's size flags and
        // minimum size, which shrinks or centres a child that does not fill.
        child.SetAnchorsPreset(LayoutPreset.TopLeft);
        child.Position = rect.Position;
        child.Size = rect.Size;
    }
}

public partial class BoxContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public enum AlignmentMode { Begin = 0, Center = 1, End = 2 }

    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }
}

public partial class VBoxContainer : BoxContainer
{
    public new partial class SignalName : BoxContainer.SignalName { }
    public new partial class MethodName : BoxContainer.MethodName { }
    public new partial class PropertyName : BoxContainer.PropertyName { }

    public VBoxContainer() { Vertical = true; }
}

public partial class HBoxContainer : BoxContainer
{
    public new partial class SignalName : BoxContainer.SignalName { }
    public new partial class MethodName : BoxContainer.MethodName { }
    public new partial class PropertyName : BoxContainer.PropertyName { }
}

public partial class GridContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public int Columns { get; set; } = 1;
}

public partial class MarginContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }
}

public partial class PanelContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public PanelContainer() { MouseFilter = MouseFilterEnum.Stop; }
}

public partial class CenterContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public bool UseTopLeft { get; set; }
}

/// <summary>A scrolling view; the scroll offsets are kept as set.</summary>
public partial class ScrollContainer : Container
{
    public new partial class SignalName : Container.SignalName
    {
        public static readonly StringName ScrollStarted = "scroll_started";
        public static readonly StringName ScrollEnded = "scroll_ended";
    }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public enum ScrollMode { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    /// <summary>
    /// Never added as children, so unlike Godot's internal scroll bars they take no input; here
    /// they only hold the scroll offsets.
    /// </summary>
    private readonly VScrollBar _vscroll = new() { Visible = false };
    private readonly HScrollBar _hscroll = new() { Visible = false };

    public ScrollContainer()
    {
        MouseFilter = MouseFilterEnum.Stop;
        ClipContents = true;
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;
    public bool FollowFocus { get; set; }
    public int ScrollDeadzone { get; set; }

    /// <summary>
    /// This setter applies only the lower bound of 0, while Godot also limits the offset to the
    /// content's scrollable range.
    /// </summary>
    public int ScrollVertical { get => (int)_vscroll.Value; set => _vscroll.Value = Math.Max(0, value); }
    public int ScrollHorizontal { get => (int)_hscroll.Value; set => _hscroll.Value = Math.Max(0, value); }

    public VScrollBar GetVScrollBar() => _vscroll;
    public HScrollBar GetHScrollBar() => _hscroll;

    /// <summary>Scrolls so that <paramref name="control"/>'s rect lies inside the view.</summary>
    public void EnsureControlVisible(Control control)
    {
        if (control == null || !IsAncestorOf(control)) return;
        var rect = control.GetGlobalRect();
        var view = GetGlobalRect();
        float dy = rect.Position.Y < view.Position.Y ? rect.Position.Y - view.Position.Y
            : rect.End.Y > view.End.Y ? Math.Min(rect.End.Y - view.End.Y, rect.Position.Y - view.Position.Y) : 0;
        float dx = rect.Position.X < view.Position.X ? rect.Position.X - view.Position.X
            : rect.End.X > view.End.X ? Math.Min(rect.End.X - view.End.X, rect.Position.X - view.Position.X) : 0;
        ScrollVertical += (int)dy;
        ScrollHorizontal += (int)dx;
    }
}

public partial class FlowContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public enum AlignmentMode { Begin = 0, Center = 1, End = 2 }

    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }
}

public partial class HFlowContainer : FlowContainer
{
    public new partial class SignalName : FlowContainer.SignalName { }
    public new partial class MethodName : FlowContainer.MethodName { }
    public new partial class PropertyName : FlowContainer.PropertyName { }
}

public partial class VFlowContainer : FlowContainer
{
    public new partial class SignalName : FlowContainer.SignalName { }
    public new partial class MethodName : FlowContainer.MethodName { }
    public new partial class PropertyName : FlowContainer.PropertyName { }

    public VFlowContainer() { Vertical = true; }
}

public partial class SplitContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public int SplitOffset { get; set; }
    public bool Collapsed { get; set; }
    public bool Vertical { get; set; }
}

public partial class HSplitContainer : SplitContainer
{
    public new partial class SignalName : SplitContainer.SignalName { }
    public new partial class MethodName : SplitContainer.MethodName { }
    public new partial class PropertyName : SplitContainer.PropertyName { }
}

public partial class VSplitContainer : SplitContainer
{
    public new partial class SignalName : SplitContainer.SignalName { }
    public new partial class MethodName : SplitContainer.MethodName { }
    public new partial class PropertyName : SplitContainer.PropertyName { }

    public VSplitContainer() { Vertical = true; }
}

/// <summary>Shows a SubViewport child's picture; with Stretch the viewport takes the container's size.</summary>
public partial class SubViewportContainer : Container
{
    public new partial class SignalName : Container.SignalName { }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    /// <summary>
    /// Only stored: the SubViewport child is never resized to the container here, and StretchShrink
    /// has no effect.
    /// </summary>
    public bool Stretch { get; set; }
    public int StretchShrink { get; set; } = 1;

    public SubViewportContainer() { MouseFilter = MouseFilterEnum.Stop; }
}

/// <summary>Pages of child controls, one shown at a time; the tab titles are the children's names.</summary>
public partial class TabContainer : Container
{
    public new partial class SignalName : Container.SignalName
    {
        public static readonly StringName TabChanged = "tab_changed";
        public static readonly StringName TabSelected = "tab_selected";
    }
    public new partial class MethodName : Container.MethodName { }
    public new partial class PropertyName : Container.PropertyName { }

    public delegate void TabChangedEventHandler(long tab);
    public delegate void TabSelectedEventHandler(long tab);

    public event TabChangedEventHandler? TabChanged;
    public event TabSelectedEventHandler? TabSelected;

    private int _current = -1;
    private readonly System.Collections.Generic.Dictionary<Control, string> _titles = new();

    public TabContainer() { ChildEnteredTree += _ => ShowCurrent(); }

    public bool TabsVisible { get; set; } = true;
    public bool DragToRearrangeEnabled { get; set; }
    public bool ClipTabs { get; set; } = true;

    private List<Control> Tabs() => GetChildren().OfType<Control>().ToList();

    public int GetTabCount() => Tabs().Count;

    /// <summary>The shown page; setting it hides the others and raises TabChanged when it changes.</summary>
    public int CurrentTab
    {
        get
        {
            var tabs = Tabs();
            if (tabs.Count == 0) return -1;
            return Math.Clamp(_current < 0 ? 0 : _current, 0, tabs.Count - 1);
        }
        set
        {
            var tabs = Tabs();
            if (value < 0 || value >= tabs.Count) return;
            int old = CurrentTab;
            _current = value;
            ShowCurrent();
            Engine.Guard(() => TabSelected?.Invoke(value));
            if (old != value) Engine.Guard(() => TabChanged?.Invoke(value));
        }
    }

    private void ShowCurrent()
    {
        var tabs = Tabs();
        int cur = CurrentTab;
        for (int i = 0; i < tabs.Count; i++) tabs[i].Visible = i == cur;
    }

    public Control GetCurrentTabControl()
    {
        var tabs = Tabs();
        int cur = CurrentTab;
        return cur >= 0 ? tabs[cur] : null;
    }

    public Control GetTabControl(int tabIdx)
    {
        var tabs = Tabs();
        return tabIdx >= 0 && tabIdx < tabs.Count ? tabs[tabIdx] : null;
    }

    public string GetTabTitle(int tabIdx)
    {
        var c = GetTabControl(tabIdx);
        if (c == null) return string.Empty;
        return _titles.TryGetValue(c, out var t) ? t : c.Name.ToString();
    }

    public void SetTabTitle(int tabIdx, string title)
    {
        var c = GetTabControl(tabIdx);
        if (c != null) _titles[c] = title ?? string.Empty;
    }

    public int GetTabIdxFromControl(Control control) => Tabs().IndexOf(control);

    /// <summary>
    /// Empty bodies: no tab is ever hidden or disabled here, unlike Godot, where a hidden tab
    /// leaves the bar and a disabled one can't be picked from it.
    /// </summary>
    public void SetTabHidden(int tabIdx, bool hidden) { }
    public void SetTabDisabled(int tabIdx, bool disabled) { }

}

/// <summary>A row of tabs.</summary>
public partial class TabBar : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName TabChanged = "tab_changed";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }

    public delegate void TabChangedEventHandler(long tab);

    public event TabChangedEventHandler? TabChanged;

    private readonly List<string> _tabs = new();
    private int _current;

    public int TabCount { get => _tabs.Count; set { while (_tabs.Count > value) _tabs.RemoveAt(_tabs.Count - 1); while (_tabs.Count < value) _tabs.Add(string.Empty); } }

    public int CurrentTab
    {
        get => _tabs.Count == 0 ? -1 : _current;
        set
        {
            if (value < 0 || value >= _tabs.Count || value == _current) return;
            _current = value;
            Engine.Guard(() => TabChanged?.Invoke(value));
        }
    }

    /// <summary>
    /// The icon is dropped, while Godot shows it beside the title.
    /// </summary>
    public void AddTab(string title = "", Texture2D icon = null) => _tabs.Add(title ?? string.Empty);
    public string GetTabTitle(int tabIdx) => tabIdx >= 0 && tabIdx < _tabs.Count ? _tabs[tabIdx] : string.Empty;
    public void SetTabTitle(int tabIdx, string title) { if (tabIdx >= 0 && tabIdx < _tabs.Count) _tabs[tabIdx] = title ?? string.Empty; }
    public void ClearTabs() { _tabs.Clear(); _current = 0; }
}
