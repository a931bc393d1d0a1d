// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// A camera looking down its local -Z. Its projection (perspective by Fov, or orthogonal by Size,
/// keeping the height or the width) maps points to the pixels of its viewport and back.
/// </summary>
public partial class Camera3D : Node3D
{
    public enum ProjectionType { Perspective = 0, Orthogonal = 1, Frustum = 2 }
    public enum KeepAspectEnum { Width = 0, Height = 1 }

    private bool _current;

    public Camera3D() { }

    public ProjectionType Projection { get; set; }
    public KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;
    public float Fov { get; set; } = 75f;
    public float Size { get; set; } = 1f;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000f;
    public float HOffset { get; set; }
    public uint CullMask { get; set; } = 0xFFFFF;
    public Environment Environment { get; set; }

    /// <summary>Whether this is the camera its viewport draws with; making one current clears the others there.</summary>
    public bool Current
    {
        get => _current;
        set
        {
            if (value && GetViewport() is { } viewport)
                foreach (var other in viewport.Cameras())
                    if (other != this) other._current = false;
            _current = value;
        }
    }

    public void MakeCurrent() => Current = true;

    private Vector2 ViewportSize()
    {
        var size = GetViewport()?.Size ?? new Vector2I(1280, 720);
        return new Vector2(Math.Max(1, size.X), Math.Max(1, size.Y));
    }

    /// <summary>Half the view's width and height at distance 1 (perspective) or in units (orthogonal).</summary>
    private Vector2 HalfExtent()
    {
        var size = ViewportSize();
        float aspect = size.X / size.Y;
        float half = Projection == ProjectionType.Orthogonal ? Size / 2f : MathF.Tan(Mathf.DegToRad(Fov) / 2f);
        return KeepAspect == KeepAspectEnum.Height ? new Vector2(half * aspect, half) : new Vector2(half, half / aspect);
    }

    /// <summary>The camera's frame: its global transform shifted sideways by HOffset, without scale.</summary>
    private Transform3D Eye()
    {
        var t = GlobalTransform.Orthonormalized();
        t.Origin += t.Basis.X * HOffset;
        return t;
    }

    /// <summary>A screen point as -1..1 across the view, y up.</summary>
    private Vector2 Ndc(Vector2 screenPoint)
    {
        var size = ViewportSize();
        return new Vector2(screenPoint.X / size.X * 2f - 1f, 1f - screenPoint.Y / size.Y * 2f);
    }

    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var p = Eye().AffineInverse() * worldPoint;
        var half = HalfExtent();
        float depth = Projection == ProjectionType.Orthogonal ? 1f : -p.Z;
        if (depth == 0) depth = float.Epsilon;
        var ndc = new Vector2(p.X / depth / half.X, p.Y / depth / half.Y);
        var size = ViewportSize();
        return new Vector2((ndc.X + 1f) / 2f * size.X, (1f - ndc.Y) / 2f * size.Y);
    }

    /// <summary>True when the point is not in front of the camera's near plane.</summary>
    public bool IsPositionBehind(Vector3 worldPoint)
    {
        var eye = Eye();
        return (-eye.Basis.Z).Dot(worldPoint - eye.Origin) < Near;
    }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint)
    {
        var eye = Eye();
        if (Projection != ProjectionType.Orthogonal) return eye.Origin;
        var ndc = Ndc(screenPoint);
        var half = HalfExtent();
        return eye * new Vector3(ndc.X * half.X, ndc.Y * half.Y, -Near);
    }

    public Vector3 ProjectRayNormal(Vector2 screenPoint)
    {
        var eye = Eye();
        if (Projection == ProjectionType.Orthogonal) return -eye.Basis.Z;
        var ndc = Ndc(screenPoint);
        var half = HalfExtent();
        return (eye.Basis * new Vector3(ndc.X * half.X, ndc.Y * half.Y, -1f)).Normalized();
    }

    /// <summary>The world point under a screen point, <paramref name="zDepth"/> in front of the camera.</summary>
    public Vector3 ProjectPosition(Vector2 screenPoint, float zDepth)
    {
        var ndc = Ndc(screenPoint);
        var half = HalfExtent();
        float scale = Projection == ProjectionType.Orthogonal ? 1f : zDepth;
        return Eye() * new Vector3(ndc.X * half.X * scale, ndc.Y * half.Y * scale, -zDepth);
    }
}

public partial class Viewport
{
    /// <summary>The cameras drawn into this viewport (not those of viewports inside it).</summary>
    internal IEnumerable<Camera3D> Cameras()
    {
        var pending = new Stack<Node>();
        pending.Push(this);
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node is Camera3D camera) yield return camera;
            var children = node.GetChildren();
            for (int i = children.Count - 1; i >= 0; i--)
                if (children[i] is not Viewport) pending.Push(children[i]);
        }
    }

    /// <summary>The current camera, or the first camera in the viewport when none is marked current.</summary>
    public Camera3D GetCamera3D()
    {
        Camera3D? first = null;
        foreach (var camera in Cameras())
        {
            if (camera.Current) return camera;
            first ??= camera;
        }
        return first;
    }

    private ViewportTexture? _texture;

    public ViewportTexture GetTexture() => _texture ??= new ViewportTexture(this);

    private World3D? _world3D;

    /// <summary>The world drawn here: its own, or that of the viewport above it.</summary>
    internal World3D FindWorld3D() => OwnWorld3D || GetParent()?.GetViewport() is not { } outer ? _world3D ??= new World3D() : outer.FindWorld3D();
}

public partial class Node3D
{
    public World3D GetWorld3D() => GetViewport()?.FindWorld3D();
}

/// <summary>A viewport drawn off screen into a texture.</summary>
public partial class SubViewport : Viewport
{
    public enum UpdateMode { Disabled = 0, Once = 1, WhenVisible = 2, WhenParentVisible = 3, Always = 4 }
    public enum ClearMode { Always = 0, Never = 1, Once = 2 }

    public SubViewport() => Size = new Vector2I(512, 512);

    public UpdateMode RenderTargetUpdateMode { get; set; } = UpdateMode.WhenVisible;
    public ClearMode RenderTargetClearMode { get; set; }
}
