// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A render target and the place input events are delivered from. It renders nothing.</summary>
public partial class Viewport : Node
{
    public new partial class SignalName : Node.SignalName
    {
        public static readonly StringName SizeChanged = "size_changed";
    }
    public new partial class MethodName : Node.MethodName { }
    public new partial class PropertyName : Node.PropertyName { }

    public enum Msaa { Disabled = 0, Msaa2X = 1, Msaa4X = 2, Msaa8X = 3, X2 = Msaa2X, X4 = Msaa4X, X8 = Msaa8X, Msaa4x = Msaa4X }
    public enum Scaling3DModeEnum { Bilinear = 0, Fsr = 1, Fsr2 = 2 }
    public enum ScreenSpaceAAEnum { Disabled = 0, Fxaa = 1, Smaa = 2 }
    public enum AnisotropicFiltering { Disabled = 0, Anisotropy2X = 1, Anisotropy4X = 2, Anisotropy8X = 3, Anisotropy16X = 4, X2 = Anisotropy2X, X4 = Anisotropy4X, X8 = Anisotropy8X, X16 = Anisotropy16X }

    public event Action? SizeChanged;

    private bool _inputHandled;
    private Vector2I _size = new(1280, 720);

    /// <summary>The size in pixels; a change raises SizeChanged.</summary>
    public Vector2I Size
    {
        get => _size;
        set
        {
            if (_size == value) return;
            _size = value;
            Engine.Guard(() => SizeChanged?.Invoke());
        }
    }

    /// <summary>Where the mouse is over this viewport; set as mouse events are delivered.</summary>
    public Vector2 MousePosition { get; set; }

    public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(_size.X, _size.Y));
    public Vector2 GetMousePosition() => MousePosition;
    public Transform2D GetCanvasTransform() => Transform2D.Identity;
    public Rid GetViewportRid() => new(GetInstanceId());
    public void WarpMouse(Vector2 position) => MousePosition = position;

    public Msaa Msaa3D { get; set; }
    public Msaa Msaa2D { get; set; }
    public bool TransparentBg { get; set; }
    public bool OwnWorld3D { get; set; }
    public Scaling3DModeEnum Scaling3DMode { get; set; }
    public float Scaling3DScale { get; set; } = 1f;
    public bool Disable3D { get; set; }
    public ScreenSpaceAAEnum ScreenSpaceAA { get; set; }
    public bool UseTaa { get; set; }
    public AnisotropicFiltering AnisotropicFilteringLevel { get; set; } = AnisotropicFiltering.Anisotropy4X;
    public int PositionalShadowAtlasSize { get; set; } = 2048;
    public float MeshLodThreshold { get; set; } = 1f;
    public float TextureMipmapBias { get; set; }

    internal void RaiseSizeChanged() => Engine.Guard(() => SizeChanged?.Invoke());

    public void SetInputAsHandled() => _inputHandled = true;
    public bool IsInputHandled() => _inputHandled;

    /// <summary>
    /// Delivers an event: _Input to the nodes under this viewport (last in tree order first), then the
    /// controls' GUI handling, then _UnhandledInput; each stage stops once the input is marked handled.
    /// </summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        _inputHandled = false;
        if (InputWindow(@event) is { } window)
        {
            window.PushInput(window.Localized(@event));
            SetInputAsHandled();
            return;
        }
        var nodes = new List<Node>();
        CollectSubtree(nodes);
        nodes.Reverse();
        foreach (var n in nodes)
        {
            if (_inputHandled) return;
            if (n.IsProcessingInput() && n.CanProcess() && IsInstanceValid(n)) Engine.Guard(() => n._Input(@event));
        }
        if (_inputHandled) return;
        DispatchGuiInput(@event);
        if (!_inputHandled) WindowInput(@event);
        foreach (var n in nodes)
        {
            if (_inputHandled) return;
            if (n.IsProcessingUnhandledInput() && n.CanProcess() && IsInstanceValid(n)) Engine.Guard(() => n._UnhandledInput(@event));
        }
    }

    /// <summary>The controls' part of input delivery (_GuiInput, focus); written with the controls.</summary>
    partial void DispatchGuiInput(InputEvent @event);

    /// <summary>What a window does with input its nodes and controls left (a dialog's cancel on Esc).</summary>
    internal virtual void WindowInput(InputEvent @event) { }

    /// <summary>
    /// The open window embedded in this viewport that takes an event first: the last shown in tree order. It takes
    /// keys, and mouse events over it or, when it is exclusive, anywhere; a press beside a popup closes the popup.
    /// </summary>
    private Window? InputWindow(InputEvent @event)
    {
        var nodes = new List<Node>();
        CollectSubtree(nodes);
        var window = nodes.LastOrDefault(n => n != this && n is Window { Visible: true } && n.GetParent()?.GetViewport() == this) as Window;
        if (window == null || @event is not InputEventMouse mouse || window.Exclusive) return window;
        if (new Rect2(window.Position, window.Size).HasPoint(mouse.InViewport)) return window;
        if (window is Popup && @event is InputEventMouseButton { Pressed: true }) window.Hide();
        return null;
    }
}

/// <summary>A window: the tree's Root, or a dialog. Holds its settings; there is no display.</summary>
public partial class Window : Viewport
{
    public new partial class SignalName : Viewport.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }
    public new partial class MethodName : Viewport.MethodName { }
    public new partial class PropertyName : Viewport.PropertyName { }

    public enum Flags { ResizeDisabled = 0, Borderless = 1, AlwaysOnTop = 2, Transparent = 3, NoFocus = 4, Popup = 5 }
    public enum ContentScaleModeEnum { Disabled = 0, CanvasItems = 1, Viewport = 2 }
    public enum ContentScaleAspectEnum { Ignore = 0, Keep = 1, KeepWidth = 2, KeepHeight = 3, Expand = 4 }

    public event Action? VisibilityChanged;

    private bool _visible = true;
    private readonly bool[] _flags = new bool[6];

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

    public string Title { get; set; } = string.Empty;
    public float ContentScaleFactor { get; set; } = 1f;
    public ContentScaleModeEnum ContentScaleMode { get; set; }
    public ContentScaleAspectEnum ContentScaleAspect { get; set; }
    public StringName ThemeTypeVariation { get; set; } = new();
    public bool Exclusive { get; set; }

    public bool Borderless { get => _flags[(int)Flags.Borderless]; set => _flags[(int)Flags.Borderless] = value; }
    public bool Transparent { get => _flags[(int)Flags.Transparent]; set => _flags[(int)Flags.Transparent] = value; }
    public bool Unfocusable { get => _flags[(int)Flags.NoFocus]; set => _flags[(int)Flags.NoFocus] = value; }
    public bool Unresizable { get => _flags[(int)Flags.ResizeDisabled]; set => _flags[(int)Flags.ResizeDisabled] = value; }
    public bool AlwaysOnTop { get => _flags[(int)Flags.AlwaysOnTop]; set => _flags[(int)Flags.AlwaysOnTop] = value; }

    public Vector2I Position { get; set; }
    public Vector2I ContentScaleSize { get; set; }
    public Vector2I MinSize { get; set; }

    /// <summary>Shows the window, placed at <paramref name="rect"/> when one is given.</summary>
    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } r && r.Size != Vector2I.Zero)
        {
            Position = r.Position;
            Size = r.Size;
        }
        Visible = true;
    }

    /// <summary>Shows the window centred in its parent's viewport, at least <paramref name="minsize"/> big.</summary>
    public void PopupCentered(Vector2I? minsize = null)
    {
        if (minsize is { } m && m != Vector2I.Zero) Size = new Vector2I(Math.Max(Size.X, m.X), Math.Max(Size.Y, m.Y));
        var host = GetParent()?.GetViewport();
        if (host != null) Position = new Vector2I((host.Size.X - Size.X) / 2, (host.Size.Y - Size.Y) / 2);
        Visible = true;
    }

    public void ResetSize() => Size = MinSize;

    public void SetFlag(Flags flag, bool enabled) => _flags[(int)flag] = enabled;
    public bool GetFlag(Flags flag) => _flags[(int)flag];

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>An event from the parent viewport in this window's own space.</summary>
    internal InputEvent Localized(InputEvent @event)
    {
        if (@event is not InputEventMouse mouse) return @event;
        var copy = (InputEventMouse)mouse.Duplicate();
        var offset = new Vector2(Position.X, Position.Y);
        copy.GlobalPosition = mouse.InViewport - offset;
        copy.Position = copy.GlobalPosition;
        return copy;
    }
}
