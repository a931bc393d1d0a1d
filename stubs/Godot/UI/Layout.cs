// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// Container layout: a container's minimum size comes from its children's, and each child's rect is
/// worked out from the container's size, the children's minimum sizes, size flags and theme spacing.
/// </summary>
public partial class Container
{
    /// <summary>The children this container places: visible controls.</summary>
    internal List<Control> LaidOutChildren()
    {
        var list = new List<Control>();
        foreach (var n in GetChildren())
            if (n is Control c && c.Visible) list.Add(c);
        return list;
    }

    internal bool Places(Control child) => child.GetParent() == this && child.Visible;

    internal int ThemeConstantOr(string name, int fallback) => HasThemeConstant(name) ? GetThemeConstant(name) : fallback;

    /// <summary>Where the content goes inside this container's own rect (0,0,Size).</summary>
    internal virtual Rect2 ContentRect() => new(Vector2.Zero, Size);

    /// <summary>The extra room around the content: margins, panel borders.</summary>
    internal virtual Vector2 Frame() => Vector2.Zero;

    public override Vector2 _GetMinimumSize()
    {
        var min = Vector2.Zero;
        foreach (var c in LaidOutChildren())
        {
            var m = c.GetCombinedMinimumSize();
            min = new Vector2(Math.Max(min.X, m.X), Math.Max(min.Y, m.Y));
        }
        return min + Frame();
    }

    /// <summary>A child filling <paramref name="area"/>, or sitting in it at its minimum size by its size flags.</summary>
    internal static Rect2 Fit(Control child, Rect2 area)
    {
        var min = child.GetCombinedMinimumSize();
        var (x, w) = Place(area.Position.X, area.Size.X, min.X, child.SizeFlagsHorizontal);
        var (y, h) = Place(area.Position.Y, area.Size.Y, min.Y, child.SizeFlagsVertical);
        return new Rect2(x, y, w, h);
    }

    internal static (float pos, float size) Place(float start, float room, float min, SizeFlags flags)
    {
        if ((flags & SizeFlags.Fill) != 0) return (start, Math.Max(room, min));
        float free = Math.Max(0, room - min);
        if ((flags & SizeFlags.ShrinkCenter) != 0) return (start + free / 2, min);
        if ((flags & SizeFlags.ShrinkEnd) != 0) return (start + free, min);
        return (start, min);
    }

    /// <summary>The rect of <paramref name="child"/> in this container's space.</summary>
    internal virtual Rect2 ChildRect(Control child) => Fit(child, ContentRect());
}

public partial class BoxContainer
{
    private int Separation => ThemeConstantOr("separation", 4);

    public override Vector2 _GetMinimumSize()
    {
        float along = 0, across = 0;
        var children = LaidOutChildren();
        foreach (var c in children)
        {
            var m = c.GetCombinedMinimumSize();
            along += Vertical ? m.Y : m.X;
            across = Math.Max(across, Vertical ? m.X : m.Y);
        }
        if (children.Count > 1) along += Separation * (children.Count - 1);
        return Vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    internal override Rect2 ChildRect(Control child)
    {
        var children = LaidOutChildren();
        int index = children.IndexOf(child);
        if (index < 0) return base.ChildRect(child);
        var size = Size;
        float room = Vertical ? size.Y : size.X;
        var mins = children.Select(c => Vertical ? c.GetCombinedMinimumSize().Y : c.GetCombinedMinimumSize().X).ToArray();
        float used = mins.Sum() + Separation * (children.Count - 1);
        float extra = Math.Max(0, room - used);
        float ratioSum = children.Where(Expands).Sum(c => c.SizeFlagsStretchRatio);
        float pos = 0;
        if (ratioSum <= 0)
            pos = Alignment switch { AlignmentMode.Center => extra / 2, AlignmentMode.End => extra, _ => 0 };
        float mine = 0;
        for (int i = 0; i <= index; i++)
        {
            float length = mins[i] + (ratioSum > 0 && Expands(children[i]) ? extra * children[i].SizeFlagsStretchRatio / ratioSum : 0);
            if (i == index) { mine = length; break; }
            pos += length + Separation;
        }
        var flags = Vertical ? child.SizeFlagsHorizontal : child.SizeFlagsVertical;
        var min = child.GetCombinedMinimumSize();
        var (across, acrossSize) = Place(0, Vertical ? size.X : size.Y, Vertical ? min.X : min.Y, flags);
        return Vertical ? new Rect2(across, pos, acrossSize, mine) : new Rect2(pos, across, mine, acrossSize);
    }

    private bool Expands(Control c) => ((Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0;
}

public partial class MarginContainer
{
    private Vector4 Margins() => new(ThemeConstantOr("margin_left", 0), ThemeConstantOr("margin_top", 0),
        ThemeConstantOr("margin_right", 0), ThemeConstantOr("margin_bottom", 0));

    internal override Vector2 Frame()
    {
        var m = Margins();
        return new Vector2(m.X + m.Z, m.Y + m.W);
    }

    internal override Rect2 ContentRect()
    {
        var m = Margins();
        var size = Size;
        return new Rect2(m.X, m.Y, Math.Max(0, size.X - m.X - m.Z), Math.Max(0, size.Y - m.Y - m.W));
    }
}

public partial class PanelContainer
{
    internal override Vector2 Frame() => GetThemeStylebox("panel").GetMinimumSize();

    internal override Rect2 ContentRect()
    {
        var style = GetThemeStylebox("panel");
        float l = style.GetMargin(Side.Left), t = style.GetMargin(Side.Top);
        var size = Size;
        var frame = style.GetMinimumSize();
        return new Rect2(l, t, Math.Max(0, size.X - frame.X), Math.Max(0, size.Y - frame.Y));
    }
}

public partial class CenterContainer
{
    internal override Rect2 ChildRect(Control child)
    {
        var min = child.GetCombinedMinimumSize();
        var size = Size;
        var at = UseTopLeft ? -min / 2 : ((size - min) / 2).Floor();
        return new Rect2(at, min);
    }
}

public partial class ScrollContainer
{
    public override Vector2 _GetMinimumSize()
    {
        var min = base._GetMinimumSize();
        return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? min.X : 0, VerticalScrollMode == ScrollMode.Disabled ? min.Y : 0);
    }

    /// <summary>
    /// Godot gives the child only its minimum size along an axis that scrolls, unless that axis's
    /// size flags include Expand, and it leaves room for visible scroll bars. This stub always
    /// stretches the child to at least the container's size and reserves no room for bars.
    /// </summary>
    internal override Rect2 ChildRect(Control child)
    {
        var min = child.GetCombinedMinimumSize();
        var size = Size;
        float w = Math.Max(min.X, size.X), h = Math.Max(min.Y, size.Y);
        return new Rect2(-ScrollHorizontal, -ScrollVertical, w, h);
    }
}

public partial class GridContainer
{
    private (float[] widths, float[] heights) Cells(List<Control> children)
    {
        int cols = Math.Max(1, Columns);
        int rows = (children.Count + cols - 1) / cols;
        var widths = new float[cols];
        var heights = new float[rows];
        for (int i = 0; i < children.Count; i++)
        {
            var m = children[i].GetCombinedMinimumSize();
            widths[i % cols] = Math.Max(widths[i % cols], m.X);
            heights[i / cols] = Math.Max(heights[i / cols], m.Y);
        }
        return (widths, heights);
    }

    private int HSep => ThemeConstantOr("h_separation", 4);
    private int VSep => ThemeConstantOr("v_separation", 4);

    public override Vector2 _GetMinimumSize()
    {
        var (widths, heights) = Cells(LaidOutChildren());
        float w = widths.Sum() + HSep * Math.Max(0, widths.Count(x => x > 0) - 1);
        float h = heights.Sum() + VSep * Math.Max(0, heights.Length - 1);
        return new Vector2(w, h);
    }

    /// <summary>
    /// Only columns grow here, from horizontal Expand flags. Godot's grid also shares spare height
    /// among rows whose children have vertical Expand. This stub never does that, so every row
    /// keeps its minimum height.
    /// </summary>
    internal override Rect2 ChildRect(Control child)
    {
        var children = LaidOutChildren();
        int index = children.IndexOf(child);
        if (index < 0) return base.ChildRect(child);
        int cols = Math.Max(1, Columns);
        var (widths, heights) = Cells(children);
        var expandCols = new bool[widths.Length];
        for (int i = 0; i < children.Count; i++)
            if ((children[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0) expandCols[i % cols] = true;
        float extra = Math.Max(0, Size.X - _GetMinimumSize().X);
        int expanding = expandCols.Count(e => e);
        if (expanding > 0)
            for (int c = 0; c < widths.Length; c++)
                if (expandCols[c]) widths[c] += extra / expanding;
        int col = index % cols, row = index / cols;
        float x = 0, y = 0;
        for (int c = 0; c < col; c++) x += widths[c] + HSep;
        for (int r = 0; r < row; r++) y += heights[r] + VSep;
        return Fit(child, new Rect2(x, y, widths[col], heights[row]));
    }
}

public partial class FlowContainer
{
    private float _lines;
    private ulong _sortedFrame = ulong.MaxValue;

    /// <summary>
    /// Along the flow the longest child; across it all the lines as the last sort laid them. A shown flow sorts
    /// once a frame, at the first read of its minimum size; reads while it sorts get the lines from before.
    /// </summary>
    public override Vector2 _GetMinimumSize()
    {
        var min = base._GetMinimumSize();
        if (_sortedFrame != Engine.ProcessFrames && IsVisibleInTree())
        {
            _sortedFrame = Engine.ProcessFrames;
            _lines = Lines(LaidOutChildren(), -1).across;
        }
        return Vertical ? new Vector2(_lines, min.Y) : new Vector2(min.X, _lines);
    }

    /// <summary>The children in lines at this container's length: the rect of the one at <paramref name="index"/>, and all the lines' thickness.</summary>
    private (Rect2 rect, float across) Lines(List<Control> children, int index)
    {
        // Each child keeps its minimum size here. Godot's flow also stretches children with Expand
        // along their line and applies their size flags across it. This stub does neither.
        int hsep = ThemeConstantOr("h_separation", 4), vsep = ThemeConstantOr("v_separation", 4);
        float room = Vertical ? Size.Y : Size.X;
        float along = 0, line = 0, lineThickness = 0;
        var rect = new Rect2();
        for (int i = 0; i < children.Count; i++)
        {
            var m = children[i].GetCombinedMinimumSize();
            float a = Vertical ? m.Y : m.X, t = Vertical ? m.X : m.Y;
            if (along > 0 && along + a > room) { line += lineThickness + (Vertical ? hsep : vsep); along = 0; lineThickness = 0; }
            if (i == index)
                rect = Vertical ? new Rect2(line, along, m.X, m.Y) : new Rect2(along, line, m.X, m.Y);
            along += a + (Vertical ? vsep : hsep);
            lineThickness = Math.Max(lineThickness, t);
        }
        return (rect, line + lineThickness);
    }

    internal override Rect2 ChildRect(Control child)
    {
        var children = LaidOutChildren();
        int index = children.IndexOf(child);
        return index < 0 ? base.ChildRect(child) : Lines(children, index).rect;
    }
}

public partial class TabContainer
{
    private float TabHeight => TabsVisible ? GetThemeFont("font").GetHeight(GetThemeFontSize("font_size")) : 0;

    internal override Vector2 Frame() => new(0, TabHeight);

    /// <summary>
    /// Godot also insets the content by the margins of the container's panel style box. This stub
    /// only takes one font line's height off the top.
    /// </summary>
    internal override Rect2 ContentRect()
    {
        var size = Size;
        float top = TabHeight;
        return new Rect2(0, top, size.X, Math.Max(0, size.Y - top));
    }
}
