// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// A 3D node: a local transform relative to its parent Node3D (or to the world when its parent is
/// not a Node3D, or it is TopLevel), the global transform down that chain, and visibility.
/// </summary>
public partial class Node3D : Node
{
    public new partial class SignalName : Node.SignalName
    {
        public static readonly StringName VisibilityChanged = "visibility_changed";
    }
    public new partial class MethodName : Node.MethodName { }
    public new partial class PropertyName : Node.PropertyName
    {
        public static readonly StringName Position = "position";
        public static readonly StringName Rotation = "rotation";
        public static readonly StringName Scale = "scale";
        public static readonly StringName Visible = "visible";
    }

    public event Action? VisibilityChanged;

    private Transform3D _local = Transform3D.Identity;
    private Vector3 _rotation;
    private Vector3 _scale = Vector3.One;
    private bool _rotationScaleValid = true;
    private bool _visible = true;
    private bool _topLevel;

    public Node3D() { }

    private void EnsureRotationScale()
    {
        if (_rotationScaleValid) return;
        _scale = _local.Basis.Scale;
        _rotation = _local.Basis.Orthonormalized().GetEuler();
        _rotationScaleValid = true;
    }

    private void ComposeBasis() => _local.Basis = Basis.FromEuler(_rotation).ScaledLocal(_scale);

    public Transform3D Transform
    {
        get => _local;
        set { _local = value; _rotationScaleValid = false; }
    }

    public Vector3 Position
    {
        get => _local.Origin;
        set => _local.Origin = value;
    }

    public Basis Basis
    {
        get => _local.Basis;
        set { _local.Basis = value; _rotationScaleValid = false; }
    }

    public Vector3 Rotation
    {
        get { EnsureRotationScale(); return _rotation; }
        set { EnsureRotationScale(); _rotation = value; ComposeBasis(); }
    }

    public Vector3 RotationDegrees
    {
        get { var r = Rotation; return new Vector3(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
        set => Rotation = new Vector3(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
    }

    public Vector3 Scale
    {
        get { EnsureRotationScale(); return _scale; }
        set { EnsureRotationScale(); _scale = value; ComposeBasis(); }
    }

    public Quaternion Quaternion
    {
        get => _local.Basis.Orthonormalized().GetQuaternion();
        set { EnsureRotationScale(); _local.Basis = new Basis(value).ScaledLocal(_scale); _rotationScaleValid = false; }
    }

    public bool TopLevel
    {
        get => _topLevel;
        set
        {
            if (_topLevel == value) return;
            // The global transform is kept even when the node is outside the tree. Godot only
            // keeps it while the node is inside the tree.
            var global = GlobalTransform;
            _topLevel = value;
            GlobalTransform = global;
        }
    }

    public Node3D GetParentNode3D() => GetParent() as Node3D;

    private Node3D? Space => _topLevel ? null : GetParent() as Node3D;

    public Transform3D GlobalTransform
    {
        get => Space is { } p ? p.GlobalTransform * _local : _local;
        set => Transform = Space is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }

    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
    }

    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set { var g = GlobalTransform; g.Basis = value; GlobalTransform = g; }
    }

    public Vector3 GlobalRotation
    {
        get => GlobalTransform.Basis.Orthonormalized().GetEuler();
        set
        {
            var g = GlobalTransform;
            g.Basis = Basis.FromEuler(value).ScaledLocal(g.Basis.Scale);
            GlobalTransform = g;
        }
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            // Only this node raises VisibilityChanged here. Godot also raises it on each visible
            // Node3D below this node.
            Engine.Guard(() => VisibilityChanged?.Invoke());
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Shown when it and each Node3D above it (while the parents are Node3Ds) are visible.</summary>
    public bool IsVisibleInTree()
    {
        for (var n = this; n != null; n = n.GetParent() as Node3D)
            if (!n._visible) return false;
        return IsInsideTree();
    }

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false) =>
        LookAtFromPosition(GlobalPosition, target, up, useModelFront);

    public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var scale = Scale;
        var t = new Transform3D(Basis.Identity, position).LookingAt(target, up ?? Vector3.Up, useModelFront);
        t.Basis = t.Basis.ScaledLocal(scale);
        GlobalTransform = t;
    }

    public void Rotate(Vector3 axis, float angle) => Basis = _local.Basis.Rotated(axis, angle);
    public void RotateX(float angle) => Rotate(Vector3.Right, angle);
    public void RotateY(float angle) => Rotate(Vector3.Up, angle);
    public void RotateZ(float angle) => Rotate(Vector3.Back, angle);
    public void RotateObjectLocal(Vector3 axis, float angle) => Basis = _local.Basis * new Basis(axis, angle);
    public void Translate(Vector3 offset) => Position += _local.Basis * offset;

    public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;
    public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;

    internal override object? SaveGlobalTransform() => GlobalTransform;
    internal override void RestoreGlobalTransform(object saved) => GlobalTransform = (Transform3D)saved;
}
