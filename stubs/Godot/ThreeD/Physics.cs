// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A 3D node that takes part in physics. No physics runs here.</summary>
public partial class CollisionObject3D : Node3D
{
}

public partial class PhysicsBody3D : CollisionObject3D
{
}

public partial class StaticBody3D : PhysicsBody3D
{
}

/// <summary>Gives its parent body a shape.</summary>
public partial class CollisionShape3D : Node3D
{
    public Shape3D Shape { get; set; }
}

/// <summary>A shape for collisions.</summary>
public partial class Shape3D : Resource
{
}

public partial class BoxShape3D : Shape3D
{
    public Vector3 Size { get; set; } = Vector3.One;
}

public partial class ConvexPolygonShape3D : Shape3D
{
    public Vector3[] Points { get; set; } = System.Array.Empty<Vector3>();
}
