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
    public Color Modulate { get; set; } = new Color(1, 1, 1, 1);
    public Color SelfModulate { get; set; } = new Color(1, 1, 1, 1);

    /// <summary>This item's transform in its parent's space; Node2D and the controls give theirs.</summary>
    internal virtual Transform2D LocalTransform2D => Transform2D.Identity;

    /// <summary>The transform down the chain of canvas-item parents.</summary>
    public Transform2D GetGlobalTransform() =>
        GetParent() is CanvasItem parent ? parent.GetGlobalTransform() * LocalTransform2D : LocalTransform2D;

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();
    /// <summary>
    /// This stub returns the viewport's mouse position unchanged. Godot maps it through the item's
    /// canvas transform, so a Camera2D or canvas offset changes the result there but not here.
    /// </summary>
    public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
    public Vector2 GetLocalMousePosition() => GetGlobalTransform().AffineInverse() * GetGlobalMousePosition();

    // Drawing records nothing: there is no display.
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1, float dash = 2, bool aligned = true, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawPolyline(ReadOnlySpan<Vector2> points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawMultiline(Vector2[] points, Color color, float width = -1, bool antialiased = false) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0, Vector2? scale = null) { }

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

    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    internal override Transform2D LocalTransform2D
    {
        get
        {
            float c = MathF.Cos(Rotation), s = MathF.Sin(Rotation);
            // This stub builds the local transform from rotation, scale and position only. Godot's
            // Node2D also folds in a skew, which this stub has no property for.
            return new Transform2D(new Vector2(c, s) * Scale.X, new Vector2(-s, c) * Scale.Y, Position);
        }
    }

    public Vector2 GlobalPosition
    {
        get => GetGlobalTransform().Origin;
        set => Position = GetParent() is CanvasItem p ? p.GetGlobalTransform().AffineInverse() * value : value;
    }

    internal override object? SaveGlobalTransform() => GlobalPosition;
    internal override void RestoreGlobalTransform(object saved) => GlobalPosition = (Vector2)saved;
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
