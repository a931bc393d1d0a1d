// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A light's settings. Nothing is lit here.</summary>
public partial class Light3D : VisualInstance3D
{
    public Color LightColor { get; set; } = new(1, 1, 1);
    public float LightEnergy { get; set; } = 1f;
    public float LightSpecular { get; set; } = 0.5f;
    public float LightSize { get; set; }
    public float LightVolumetricFogEnergy { get; set; } = 1f;
    public bool ShadowEnabled { get; set; }
    public float ShadowBias { get; set; } = 0.1f;
    public float ShadowNormalBias { get; set; } = 1f;
    public float ShadowBlur { get; set; } = 1f;
    public bool DistanceFadeEnabled { get; set; }
    public float DistanceFadeBegin { get; set; } = 40f;
    public float DistanceFadeLength { get; set; } = 10f;
}

public partial class DirectionalLight3D : Light3D
{
    public enum ShadowMode { Orthogonal = 0, Parallel2Splits = 1, Parallel4Splits = 2 }

    public DirectionalLight3D() { }

    public ShadowMode DirectionalShadowMode { get; set; } = ShadowMode.Parallel4Splits;
    public float DirectionalShadowMaxDistance { get; set; } = 100f;
}

public partial class OmniLight3D : Light3D
{
    public OmniLight3D() { }

    public float OmniRange { get; set; } = 5f;
    public float OmniAttenuation { get; set; } = 1f;

    public override Aabb GetAabb() => new(-Vector3.One * OmniRange, Vector3.One * OmniRange * 2);
}

public partial class SpotLight3D : Light3D
{
    public SpotLight3D() { }

    public float SpotRange { get; set; } = 5f;
    public float SpotAttenuation { get; set; } = 1f;
    public float SpotAngle { get; set; } = 45f;
    public float SpotAngleAttenuation { get; set; } = 1f;
}
