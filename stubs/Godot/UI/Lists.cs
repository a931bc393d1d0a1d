// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using Godot.Collections;

namespace Godot;

/// <summary>A list of items in a grid: texts, icons, metadata and selection kept as set; a click selects.</summary>
public partial class ItemList : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
        public static readonly StringName ItemClicked = "item_clicked";
        public static readonly StringName ItemActivated = "item_activated";
        public static readonly StringName MultiSelected = "multi_selected";
        public static readonly StringName EmptyClicked = "empty_clicked";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }

    public enum SelectModeEnum { Single = 0, Multi = 1, Toggle = 2 }
    public enum IconModeEnum { Top = 0, Left = 1 }

    public delegate void ItemSelectedEventHandler(long index);
    public delegate void ItemClickedEventHandler(long index, Vector2 atPosition, long mouseButtonIndex);
    public delegate void ItemActivatedEventHandler(long index);
    public delegate void MultiSelectedEventHandler(long index, bool selected);
    public delegate void EmptyClickedEventHandler(Vector2 atPosition, long mouseButtonIndex);

    public event ItemSelectedEventHandler? ItemSelected;
    public event ItemClickedEventHandler? ItemClicked;
    public event ItemActivatedEventHandler? ItemActivated;
    public event MultiSelectedEventHandler? MultiSelected;
    public event EmptyClickedEventHandler? EmptyClicked;

    private sealed class Item
    {
        public string Text = string.Empty;
        public Texture2D? Icon;
        public bool Selectable = true;
        public bool Disabled;
        public bool Selected;
        public Variant Metadata;
        public string Tooltip = string.Empty;
        public Color? FgColor, BgColor;
        public Color IconModulate = new(1, 1, 1, 1);
        public bool IconTransposed;
    }

    private readonly List<Item> _items = new();
    private readonly VScrollBar _vscroll = new() { Visible = false };
    private readonly HScrollBar _hscroll = new() { Visible = false };

    public ItemList()
    {
        FocusMode = FocusModeEnum.All;
    }

    public SelectModeEnum SelectMode { get; set; }
    public IconModeEnum IconMode { get; set; } = IconModeEnum.Left;
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; } = TextServer.OverrunBehavior.TrimEllipsis;
    public int MaxColumns { get; set; } = 1;
    public int FixedColumnWidth { get; set; }
    public int MaxTextLines { get; set; } = 1;
    public bool AllowReselect { get; set; }
    public bool AllowRmbSelect { get; set; }
    public bool AllowSearch { get; set; } = true;
    public bool AutoHeight { get; set; }
    public bool SameColumnWidth { get; set; }
    public Vector2I FixedIconSize { get; set; }

    public int ItemCount
    {
        get => _items.Count;
        set
        {
            while (_items.Count > value) _items.RemoveAt(_items.Count - 1);
            while (_items.Count < value) _items.Add(new Item());
        }
    }

    public VScrollBar GetVScrollBar() => _vscroll;
    public HScrollBar GetHScrollBar() => _hscroll;

    public int AddItem(string text, Texture2D icon = null, bool selectable = true)
    {
        _items.Add(new Item { Text = text ?? string.Empty, Icon = icon, Selectable = selectable });
        QueueRedraw();
        return _items.Count - 1;
    }

    public int AddIconItem(Texture2D icon, bool selectable = true) => AddItem(string.Empty, icon, selectable);

    public void Clear() { _items.Clear(); QueueRedraw(); }

    public void RemoveItem(int idx) { if (Valid(idx)) _items.RemoveAt(idx); }

    public void MoveItem(int fromIdx, int toIdx)
    {
        if (!Valid(fromIdx) || !Valid(toIdx)) return;
        var item = _items[fromIdx];
        _items.RemoveAt(fromIdx);
        _items.Insert(toIdx, item);
    }

    private bool Valid(int idx) => idx >= 0 && idx < _items.Count;

    public string GetItemText(int idx) => Valid(idx) ? _items[idx].Text : string.Empty;
    public void SetItemText(int idx, string text) { if (Valid(idx)) _items[idx].Text = text ?? string.Empty; }
    public Texture2D GetItemIcon(int idx) => Valid(idx) ? _items[idx].Icon : null;
    public void SetItemIcon(int idx, Texture2D icon) { if (Valid(idx)) _items[idx].Icon = icon; }
    public Variant GetItemMetadata(int idx) => Valid(idx) ? _items[idx].Metadata : default;
    public void SetItemMetadata(int idx, Variant metadata) { if (Valid(idx)) _items[idx].Metadata = metadata; }
    public string GetItemTooltip(int idx) => Valid(idx) ? _items[idx].Tooltip : string.Empty;
    public void SetItemTooltip(int idx, string tooltip) { if (Valid(idx)) _items[idx].Tooltip = tooltip ?? string.Empty; }
    public Color GetItemCustomFgColor(int idx) => Valid(idx) ? _items[idx].FgColor ?? new Color(0, 0, 0, 0) : new Color(0, 0, 0, 0);
    public void SetItemCustomFgColor(int idx, Color color) { if (Valid(idx)) _items[idx].FgColor = color; }
    public Color GetItemCustomBgColor(int idx) => Valid(idx) ? _items[idx].BgColor ?? new Color(0, 0, 0, 0) : new Color(0, 0, 0, 0);
    public void SetItemCustomBgColor(int idx, Color color) { if (Valid(idx)) _items[idx].BgColor = color; }
    public Color GetItemIconModulate(int idx) => Valid(idx) ? _items[idx].IconModulate : new Color(1, 1, 1, 1);
    public void SetItemIconModulate(int idx, Color modulate) { if (Valid(idx)) _items[idx].IconModulate = modulate; }
    public void SetItemIconTransposed(int idx, bool transposed) { if (Valid(idx)) _items[idx].IconTransposed = transposed; }
    public bool IsItemSelectable(int idx) => Valid(idx) && _items[idx].Selectable;
    public void SetItemSelectable(int idx, bool selectable) { if (Valid(idx)) _items[idx].Selectable = selectable; }
    public bool IsItemDisabled(int idx) => Valid(idx) && _items[idx].Disabled;
    public void SetItemDisabled(int idx, bool disabled) { if (Valid(idx)) _items[idx].Disabled = disabled; }

    /// <summary>Selects an item without raising a signal; <paramref name="single"/> clears the others.</summary>
    public void Select(int idx, bool single = true)
    {
        if (!Valid(idx)) return;
        if (single || SelectMode == SelectModeEnum.Single)
            foreach (var i in _items) i.Selected = false;
        _items[idx].Selected = true;
        QueueRedraw();
    }

    public void Deselect(int idx) { if (Valid(idx)) _items[idx].Selected = false; }
    public void DeselectAll() { foreach (var i in _items) i.Selected = false; }
    public bool IsSelected(int idx) => Valid(idx) && _items[idx].Selected;
    public bool IsAnythingSelected() => _items.Any(i => i.Selected);

    public int[] GetSelectedItems()
    {
        var list = new List<int>();
        for (int i = 0; i < _items.Count; i++) if (_items[i].Selected) list.Add(i);
        return list.ToArray();
    }

    /// <summary>
    /// This body is empty here. In Godot, the call scrolls the list so the current item is in view.
    /// </summary>
    public void EnsureCurrentIsVisible() { }
    public void SortItemsByText() => _items.Sort((a, b) => string.CompareOrdinal(a.Text, b.Text));

    private Vector2 CellSize()
    {
        var font = GetThemeFont("font");
        int fontSize = GetThemeFontSize("font_size");
        float lineHeight = font.GetHeight(fontSize);
        float iconHeight = FixedIconSize.Y;
        float h = IconMode == IconModeEnum.Top ? iconHeight + lineHeight * Math.Max(1, MaxTextLines) : Math.Max(iconHeight, lineHeight);
        float w = FixedColumnWidth > 0 ? FixedColumnWidth
            : MaxColumns == 1 ? Math.Max(1, Size.X)
            : _items.Count == 0 ? 1 : _items.Max(i => font.GetStringSize(i.Text, HorizontalAlignment.Left, -1, fontSize).X) + FixedIconSize.X;
        return new Vector2(w + Math.Max(0, GetThemeConstant("h_separation")), h + Math.Max(0, GetThemeConstant("v_separation")));
    }

    private int Columns(Vector2 cell)
    {
        int fit = Math.Max(1, (int)(Size.X / Math.Max(1, cell.X)));
        return MaxColumns > 0 ? Math.Min(MaxColumns, fit) : fit;
    }

    /// <summary>The rect of an item in the list's content, laid out row by row.</summary>
    public Rect2 GetItemRect(int idx, bool expand = true)
    {
        if (!Valid(idx)) return new Rect2();
        var cell = CellSize();
        int cols = Columns(cell);
        return new Rect2(new Vector2(idx % cols * cell.X, idx / cols * cell.Y), cell);
    }

    /// <summary>The item under <paramref name="position"/>: with <paramref name="exact"/> -1 when none is; else the nearest.</summary>
    public int GetItemAtPosition(Vector2 position, bool exact = false)
    {
        if (_items.Count == 0) return -1;
        var p = position + new Vector2(0, (float)_vscroll.Value);
        var cell = CellSize();
        int cols = Columns(cell);
        int col = (int)Math.Floor(p.X / cell.X), row = (int)Math.Floor(p.Y / cell.Y);
        int idx = row * cols + col;
        if (exact) return col >= 0 && col < cols && row >= 0 && idx < _items.Count ? idx : -1;
        // Godot's non-exact lookup picks the item whose rect lies closest to the point. This stub
        // clamps the row-major index instead. A point past the last column of a row spills onto a
        // later item, and a point below the last row lands on the last item, rather than on the
        // nearest one.
        return Math.Clamp(idx, 0, _items.Count - 1);
    }

    /// <summary>
    /// Only mouse presses are handled here. Godot's ItemList also moves the selection with arrow
    /// keys, activates with Enter, searches by typing when search is allowed, and selects ranges
    /// with Shift in multi mode. None of that happens in this stub.
    /// </summary>
    internal override void BuiltinGuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: true } mb) return;
        if (mb.ButtonIndex is not (MouseButton.Left or MouseButton.Right)) return;
        int idx = GetItemAtPosition(mb.Position, true);
        if (idx < 0)
        {
            Engine.Guard(() => EmptyClicked?.Invoke(mb.Position, (long)mb.ButtonIndex));
            return;
        }
        var item = _items[idx];
        if (item.Disabled) return;
        bool selecting = mb.ButtonIndex == MouseButton.Left || AllowRmbSelect;
        if (selecting && item.Selectable)
        {
            if (SelectMode == SelectModeEnum.Single)
            {
                bool was = item.Selected;
                Select(idx);
                if (!was || AllowReselect) Engine.Guard(() => ItemSelected?.Invoke(idx));
            }
            else
            {
                bool now = !(item.Selected && (mb.CtrlPressed || SelectMode == SelectModeEnum.Toggle));
                if (mb.CtrlPressed || SelectMode == SelectModeEnum.Toggle) item.Selected = now; else Select(idx);
                Engine.Guard(() => MultiSelected?.Invoke(idx, now));
            }
        }
        Engine.Guard(() => ItemClicked?.Invoke(idx, mb.Position, (long)mb.ButtonIndex));
        if (mb.DoubleClick) Engine.Guard(() => ItemActivated?.Invoke(idx));
        AcceptEvent();
    }

    public override string _GetTooltip(Vector2 atPosition)
    {
        int idx = GetItemAtPosition(atPosition, true);
        return idx >= 0 && _items[idx].Tooltip.Length > 0 ? _items[idx].Tooltip : TooltipText;
    }
}

/// <summary>A row of a Tree: per-column texts, metadata and colours, and its child rows.</summary>
public partial class TreeItem : GodotObject
{
    public new partial class SignalName : GodotObject.SignalName { }
    public new partial class MethodName : GodotObject.MethodName { }
    public new partial class PropertyName : GodotObject.PropertyName { }

    private sealed class Cell
    {
        public string Text = string.Empty;
        public Variant Metadata;
        public Color? CustomColor, CustomBgColor;
        public string Tooltip = string.Empty;
        public bool Selectable = true;
        public bool Editable;
        public bool Checked;
        public Texture2D? Icon;
    }

    private readonly List<Cell> _cells = new();
    private readonly List<TreeItem> _children = new();
    internal readonly Tree Owner;
    internal TreeItem? ParentItem;

    internal TreeItem(Tree owner) { Owner = owner; }

    public bool Collapsed { get; set; }
    public bool Visible { get; set; } = true;
    public float CustomMinimumHeight { get; set; }

    /// <summary>
    /// The cell list grows to whatever column is asked for, so no column is ever out of range here.
    /// Godot reports an error for a column past the tree's column count.
    /// </summary>
    private Cell At(int column)
    {
        while (_cells.Count <= column) _cells.Add(new Cell());
        return _cells[column];
    }

    public void SetText(int column, string text) => At(column).Text = text ?? string.Empty;
    public string GetText(int column) => At(column).Text;
    public void SetMetadata(int column, Variant meta) => At(column).Metadata = meta;
    public Variant GetMetadata(int column) => At(column).Metadata;
    public void SetCustomColor(int column, Color color) => At(column).CustomColor = color;
    public Color GetCustomColor(int column) => At(column).CustomColor ?? new Color(0, 0, 0, 0);
    public void ClearCustomColor(int column) => At(column).CustomColor = null;
    /// <summary>
    /// justOutline is ignored here and the colour is stored either way. In Godot, passing true
    /// draws only an outline.
    /// </summary>
    public void SetCustomBgColor(int column, Color color, bool justOutline = false) => At(column).CustomBgColor = color;
    public void ClearCustomBgColor(int column) => At(column).CustomBgColor = null;
    public void SetTooltipText(int column, string tooltip) => At(column).Tooltip = tooltip ?? string.Empty;
    public string GetTooltipText(int column) => At(column).Tooltip;
    public void SetSelectable(int column, bool selectable) => At(column).Selectable = selectable;
    public bool IsSelectable(int column) => At(column).Selectable;
    /// <summary>
    /// This flag is only stored. Clicks never start editing a cell, so ItemEdited is never raised
    /// here. In Godot, an editable cell opens an editor and reports the edit.
    /// </summary>
    public void SetEditable(int column, bool enabled) => At(column).Editable = enabled;
    public void SetChecked(int column, bool @checked) => At(column).Checked = @checked;
    public bool IsChecked(int column) => At(column).Checked;
    public void SetIcon(int column, Texture2D texture) => At(column).Icon = texture;
    /// <summary>
    /// These two setters do nothing here. Godot sets the cell's text alignment and lets the cell
    /// spread into empty cells to its right.
    /// </summary>
    public void SetTextAlignment(int column, HorizontalAlignment textAlignment) { }
    public void SetExpandRight(int column, bool enable) { }

    /// <summary>Makes this row the tree's selection, without raising a signal.</summary>
    public void Select(int column) => Owner.SetSelected(this, column);
    public void Deselect(int column) { if (Owner.GetSelected() == this) Owner.SetSelected(null, -1); }
    public bool IsSelected(int column) => Owner.GetSelected() == this && (Owner.SelectMode == Tree.SelectModeEnum.Row || Owner.GetSelectedColumn() == column);

    public Array<TreeItem> GetChildren() => new(_children);
    public int GetChildCount() => _children.Count;
    public TreeItem GetChild(int index)
    {
        if (index < 0) index += _children.Count;
        return index >= 0 && index < _children.Count ? _children[index] : null;
    }
    public TreeItem GetFirstChild() => _children.Count > 0 ? _children[0] : null;
    public TreeItem GetParent() => ParentItem;
    public int GetIndex() => ParentItem?._children.IndexOf(this) ?? 0;
    public Tree GetTree() => Owner;

    public TreeItem GetNext()
    {
        if (ParentItem == null) return null;
        int i = ParentItem._children.IndexOf(this);
        return i + 1 < ParentItem._children.Count ? ParentItem._children[i + 1] : null;
    }

    public TreeItem CreateChild(int index = -1) => Owner.CreateItem(this, index);

    internal void Insert(TreeItem child, int index)
    {
        child.ParentItem = this;
        if (index < 0 || index > _children.Count) _children.Add(child);
        else _children.Insert(index, child);
    }

    public void RemoveChild(TreeItem child)
    {
        if (_children.Remove(child)) child.ParentItem = null;
    }

    internal IEnumerable<TreeItem> Walk()
    {
        yield return this;
        foreach (var c in _children)
            foreach (var d in c.Walk()) yield return d;
    }
}

/// <summary>A tree of rows in columns: items and selection kept as set.</summary>
public partial class Tree : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
        public static readonly StringName ItemActivated = "item_activated";
        public static readonly StringName CellSelected = "cell_selected";
        public static readonly StringName ItemEdited = "item_edited";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName { }

    public enum SelectModeEnum { Single = 0, Row = 1, Multi = 2 }

    public event Action? ItemSelected;
    public event Action? ItemActivated;
    public event Action? CellSelected;
    public event Action? ItemEdited;

    private TreeItem? _root;
    private TreeItem? _selected;
    private int _selectedColumn = -1;
    private readonly System.Collections.Generic.Dictionary<int, string> _titles = new();

    public Tree() { FocusMode = FocusModeEnum.All; }

    public int Columns { get; set; } = 1;
    public bool ColumnTitlesVisible { get; set; }
    public bool HideRoot { get; set; }
    public SelectModeEnum SelectMode { get; set; }
    public bool HideFolding { get; set; }
    public bool AllowReselect { get; set; }
    public bool AllowRmbSelect { get; set; }

    /// <summary>A new row under <paramref name="parent"/> (under the root when none); the first row made becomes the root.</summary>
    public TreeItem CreateItem(TreeItem parent = null, int index = -1)
    {
        var item = new TreeItem(this);
        if (parent == null)
        {
            if (_root == null) { _root = item; return item; }
            parent = _root;
        }
        parent.Insert(item, index);
        QueueRedraw();
        return item;
    }

    public TreeItem GetRoot() => _root;
    public TreeItem GetSelected() => _selected;
    public int GetSelectedColumn() => _selectedColumn;

    internal void SetSelected(TreeItem? item, int column)
    {
        _selected = item;
        _selectedColumn = column;
        QueueRedraw();
    }

    /// <summary>
    /// Only one row is ever held as selected, so in Multi mode this gives at most that row. Godot
    /// walks every selected row after from.
    /// </summary>
    public TreeItem GetNextSelected(TreeItem from) =>
        from == null ? _selected : null;

    public void Clear()
    {
        _root = null;
        _selected = null;
        _selectedColumn = -1;
        QueueRedraw();
    }

    public void DeselectAll() => SetSelected(null, -1);

    public void SetColumnTitle(int column, string title) => _titles[column] = title ?? string.Empty;
    public string GetColumnTitle(int column) => _titles.TryGetValue(column, out var t) ? t : string.Empty;
    /// <summary>
    /// The column layout setters and ScrollToItem have empty bodies here. Godot resizes and clips
    /// columns and scrolls the tree.
    /// </summary>
    public void SetColumnCustomMinimumWidth(int column, int minWidth) { }
    public void SetColumnExpand(int column, bool expand) { }
    public void SetColumnExpandRatio(int column, int ratio) { }
    public void SetColumnClipContent(int column, bool enable) { }
    public void ScrollToItem(TreeItem item, bool centerOnItem = false) { }

    /// <summary>The visible rows, top to bottom.</summary>
    private List<TreeItem> Rows()
    {
        var rows = new List<TreeItem>();
        if (_root == null) return rows;
        void Add(TreeItem item, bool show)
        {
            if (!item.Visible) return;
            if (show) rows.Add(item);
            if (item.Collapsed) return;
            foreach (var c in item.GetChildren()) Add(c, true);
        }
        Add(_root, !HideRoot);
        return rows;
    }

    public TreeItem GetItemAtPosition(Vector2 position)
    {
        // Here every row counts as one font line plus v_separation, and the scroll offset is not
        // applied. Godot uses each row's real height, including CustomMinimumHeight, and the
        // tree's scroll position.
        float rowHeight = GetThemeFont("font").GetHeight(GetThemeFontSize("font_size")) + Math.Max(0, GetThemeConstant("v_separation"));
        float y = position.Y - (ColumnTitlesVisible ? rowHeight : 0);
        var rows = Rows();
        int i = (int)Math.Floor(y / rowHeight);
        return y >= 0 && i < rows.Count ? rows[i] : null;
    }

    /// <summary>
    /// Only mouse presses are handled, and column 0 stands for the clicked cell. Godot also
    /// responds to keys and fold arrows. In Single mode, Godot selects the column actually clicked
    /// and checks that cell's selectability.
    /// </summary>
    internal override void BuiltinGuiInput(InputEvent @event)
    {
        if (@event is not InputEventMouseButton { Pressed: true } mb) return;
        if (mb.ButtonIndex != MouseButton.Left && !(mb.ButtonIndex == MouseButton.Right && AllowRmbSelect)) return;
        var item = GetItemAtPosition(mb.Position);
        if (item == null || !item.IsSelectable(0)) return;
        bool same = _selected == item;
        SetSelected(item, 0);
        if (!same || AllowReselect)
        {
            Engine.Guard(() => ItemSelected?.Invoke());
            Engine.Guard(() => CellSelected?.Invoke());
        }
        if (mb.DoubleClick) Engine.Guard(() => ItemActivated?.Invoke());
        AcceptEvent();
    }
}
