// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>Particles moved on the CPU: the emitter's settings. No particles are simulated or drawn.</summary>
public partial class CpuParticles3D : GeometryInstance3D
{
    public enum EmissionShapeEnum { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6 }
    public enum DrawOrderEnum { Index = 0, Lifetime = 1, ViewDepth = 2 }

    public CpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public double Lifetime { get; set; } = 1;
    public bool OneShot { get; set; }
    public double Preprocess { get; set; }
    public double SpeedScale { get; set; } = 1;
    public float Explosiveness { get; set; }
    public bool LocalCoords { get; set; }
    public DrawOrderEnum DrawOrder { get; set; }
    public Mesh Mesh { get; set; }
    public EmissionShapeEnum EmissionShape { get; set; }
    public float EmissionSphereRadius { get; set; } = 1f;
    public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float AngularVelocityMin { get; set; }
    public float AngularVelocityMax { get; set; }
    public float DampingMin { get; set; }
    public float DampingMax { get; set; }
    public float AngleMin { get; set; }
    public float AngleMax { get; set; }
    public float ScaleAmountMin { get; set; } = 1f;
    public float ScaleAmountMax { get; set; } = 1f;
    public Curve ScaleAmountCurve { get; set; }
    public Color Color { get; set; } = new(1, 1, 1);
    public Gradient ColorRamp { get; set; }
    public Gradient ColorInitialRamp { get; set; }
}

/// <summary>Particles moved on the GPU: the emitter's settings. No particles are simulated or drawn.</summary>
public partial class GpuParticles3D : GeometryInstance3D
{
    public GpuParticles3D() { }

    public bool Emitting { get; set; } = true;
    public int Amount { get; set; } = 8;
    public float AmountRatio { get; set; } = 1f;
    public double Lifetime { get; set; } = 1;
    public bool OneShot { get; set; }
    public double Preprocess { get; set; }
    public float Explosiveness { get; set; }
    public Aabb VisibilityAabb { get; set; } = new(new Vector3(-4, -4, -4), new Vector3(8, 8, 8));
    public Material ProcessMaterial { get; set; }
    public Mesh DrawPass1 { get; set; }

    /// <summary>Starts the emission over.</summary>
    public void Restart() => Emitting = true;
}

/// <summary>2D GPU particles: the emitter's settings.</summary>
public partial class GpuParticles2D : Node2D
{
    public float AmountRatio { get; set; } = 1f;
}
