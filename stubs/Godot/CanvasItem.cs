// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A 2D item: visibility, tint and the _Draw callback. Drawing commands draw nothing.</summary>
public partial class CanvasItem : Node
{
    public new partial class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
        public static readonly StringName Draw = "draw";
    }
    public new partial class MethodName : Node.MethodName
    {
        public static readonly StringName QueueRedraw = "queue_redraw";
    }
    public new partial class PropertyName : Node.PropertyName
    {
        public static readonly StringName Visible = "visible";
        public static readonly StringName Modulate = "modulate";
    }

    public enum TextureFilterEnum { ParentNode = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4 }

    public event Action? VisibilityChanged;
    public event Action? Draw;

    private bool _visible = true;
    private bool _redrawPending = true;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Engine.Guard(() => VisibilityChanged?.Invoke());
            if (value) QueueRedraw();
        }
    }

    public TextureFilterEnum TextureFilter { get; set; }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Shown when it and its canvas-item parents are visible, up to its canvas layer or viewport.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem ci && !ci.Visible) return false;
            if (n is CanvasLayer layer) return layer.Visible;
            if (n is Viewport) return n is not Window w || w.Visible;
        }
        return true;
    }

    public virtual void _Draw() { }

    /// <summary>Asks for _Draw at the end of this frame.</summary>
    public void QueueRedraw()
    {
        _redrawPending = true;
        GetTree()?.QueueRedraw(this);
    }

    internal override void OnEnteredTree()
    {
        if (_redrawPending) GetTree().QueueRedraw(this);
    }

    internal void Redraw()
    {
        _redrawPending = false;
        Engine.Guard(_Draw);
        Engine.Guard(() => Draw?.Invoke());
    }
}

/// <summary>A 2D node with a position in its parent's space.</summary>
public partial class Node2D : CanvasItem
{
    public new partial class SignalName : CanvasItem.SignalName { }
    public new partial class MethodName : CanvasItem.MethodName { }
    public new partial class PropertyName : CanvasItem.PropertyName { }
}

/// <summary>A layer that canvas items under it draw on; hiding it hides them.</summary>
public partial class CanvasLayer : Node
{
    public new partial class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }
    public new partial class MethodName : Node.MethodName { }
    public new partial class PropertyName : Node.PropertyName { }

    public event Action? VisibilityChanged;

    private bool _visible = true;

    public CanvasLayer() { }

    public int Layer { get; set; } = 1;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Engine.Guard(() => VisibilityChanged?.Invoke());
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;
}
