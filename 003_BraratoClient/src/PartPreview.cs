using System;
using System.Linq;
using Brarato.Core.Items;
using Godot;

namespace Brarato.Client;

/// <summary>
/// One part turning on a plinth, drawn from the station's own surface: the same triangles and
/// the same normals the viewport shows its parts with, so the thing in your hand looks like the
/// thing in the fixture. World-free like the viewport above it: the turntable belongs to this
/// control alone (<c>OwnWorld3D</c>), so the two cannot disturb each other. Drag to turn it.
/// </summary>
public partial class PartPreview : Control
{
    /// <summary>
    /// Radians per pixel of drag: a 100-pixel drag turns the part 1.2 radians, about 69 degrees.
    /// </summary>
    private const float TurnPerPixel = 0.012f;

    /// <summary>How much of the box the longest edge fills: the part, not the empty space around it.</summary>
    private const float Fill = 1.45f;

    private readonly SubViewport _viewport;
    private readonly Node3D _turntable;
    private readonly MeshInstance3D _mesh;
    private readonly StandardMaterial3D _material;
    private readonly Label _empty;

    private bool _turning;
    private float _yaw = 0.65f;
    private float _pitch = 0.42f;

    public PartPreview()
    {
        // Stop keeps the drag with this control. The container below ignores the mouse, so presses
        // and motion reach _GuiInput and not the SubViewport.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Drag;
        ClipContents = true;

        var container = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        container.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(container);

        // Rendering only while visible means a hidden preview draws nothing.
        _viewport = new SubViewport
        {
            OwnWorld3D = true,
            TransparentBg = true,
            Msaa3D = Viewport.Msaa.Msaa4X,
            RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible,
        };
        container.AddChild(_viewport);

        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color("#b9b3a5"),
            AmbientLightEnergy = 0.45f,
        };
        _viewport.AddChild(new WorldEnvironment { Environment = environment });

        // At distance 3 with a 32-degree field of view the camera sees about 1.72 units top to
        // bottom, so a longest edge scaled to Fill (1.45) sits inside it with a margin.
        _viewport.AddChild(new Camera3D { Position = new Vector3(0, 0, 3.0f), Fov = 32, Current = true });

        var key = new DirectionalLight3D { LightEnergy = 1.1f, LightColor = new Color("#fff3df") };
        key.RotationDegrees = new Vector3(-40, 35, 0);
        _viewport.AddChild(key);

        var fill = new DirectionalLight3D { LightEnergy = 0.35f, LightColor = new Color("#c9d4e6") };
        fill.RotationDegrees = new Vector3(30, 200, 0);
        _viewport.AddChild(fill);

        _turntable = new Node3D();
        _viewport.AddChild(_turntable);

        _material = new StandardMaterial3D { Roughness = 0.55f };
        _mesh = new MeshInstance3D { MaterialOverride = _material };
        _turntable.AddChild(_mesh);
        // Applies the starting yaw and pitch, so the part does not first appear face-on.
        Turn();

        // Added after the container so the text draws over the viewport.
        _empty = BenchStyle.Label("", 12, BenchStyle.Faint, wrap: true);
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_empty);
    }

    /// <summary>Show this part. A part with no surface clears the mesh and shows the given text instead.</summary>
    public void Show(PartSurface? surface, Color colour, bool metal, string emptyText = "")
    {
        _material.AlbedoColor = colour;
        _material.Metallic = metal ? 0.55f : 0.0f;
        _material.Roughness = metal ? 0.4f : 0.75f;

        if (surface is null || surface.IsEmpty)
        {
            _mesh.Mesh = null;
            _empty.Text = emptyText;
            return;
        }

        _empty.Text = "";
        var (min, max) = surface.Bounds();
        var centre = (min + max) / 2;
        var size = max - min;
        // Scales the longest edge to Fill: a part 0.5 long, 0.2 high and 0.1 deep gets scale 2.9.
        // The 0.01 floor keeps a zero-size surface from dividing by zero.
        var scale = Fill / Math.Max(0.01f, Math.Max(size.X, Math.Max(size.Y, size.Z)));

        // Points and Normals are read with the same index, so the surface must give one normal per
        // point.
        var points = new Vector3[surface.Points.Count];
        var normals = new Vector3[surface.Normals.Count];
        for (var i = 0; i < points.Length; i++)
        {
            // Centring before scaling makes the part turn about the middle of its bounds, not its
            // own origin.
            var p = surface.Points[i] - centre;
            points[i] = new Vector3(p.X, p.Y, p.Z) * scale;

            var n = surface.Normals[i];
            normals[i] = new Vector3(n.X, n.Y, n.Z);
        }

        var indices = new int[surface.Triangles.Count];
        for (var i = 0; i + 2 < indices.Length; i += 3)
        {
            // The winding is reversed, as in the viewport: ours points through the body, Godot's front faces out.
            (indices[i], indices[i + 1], indices[i + 2]) =
                (surface.Triangles[i], surface.Triangles[i + 2], surface.Triangles[i + 1]);
        }

        var arrays = new Godot.Collections.Array();
        // Godot expects one slot per array type; slots left unset stay null and are ignored.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = points;
        arrays[(int)Mesh.ArrayType.Normal] = normals;
        arrays[(int)Mesh.ArrayType.Index] = indices;

        var mesh = new ArrayMesh();
        EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
        _mesh.Mesh = mesh;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
        {
            // Only the left button counts: its press starts a drag and its release ends it.
            _turning = button.Pressed;
            AcceptEvent();
            return;
        }

        if (@event is not InputEventMouseMotion motion || !_turning)
        {
            return;
        }

        _yaw += motion.Relative.X * TurnPerPixel;
        // Yaw runs freely. Pitch is held to ±1.45 radians, about 83 degrees, so the part never
        // tips past straight up or down and comes back upside down.
        _pitch = Math.Clamp(_pitch + motion.Relative.Y * TurnPerPixel, -1.45f, 1.45f);
        Turn();
        AcceptEvent();
    }

    public override void _Notification(int what)
    {
        // Leaving with the button still held keeps the drag going; only a pointer that leaves with
        // the button already up ends it.
        if (what == NotificationMouseExit && !Godot.Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _turning = false;
        }
    }

    private void Turn()
    {
        // Yaw is applied first, about the part's own up axis, then pitch about the screen's right,
        // so a vertical drag always tilts the part towards or away from the viewer whatever the
        // yaw.
        _turntable.Basis =
            new Basis(Vector3.Right, _pitch)
            * new Basis(Vector3.Up, _yaw);
    }
}
