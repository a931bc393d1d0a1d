// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A 3D node that is drawn. Nothing is drawn here: it holds its settings and bounds.</summary>
public partial class VisualInstance3D : Node3D
{
    public uint Layers { get; set; } = 1;

    /// <summary>The local bounding box of what it draws.</summary>
    public virtual Aabb GetAabb() => new();
}

/// <summary>A drawn node with geometry: materials, shadows, visibility ranges.</summary>
public partial class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting { Off = 0, On = 1, DoubleSided = 2, ShadowsOnly = 3 }
    public enum VisibilityRangeFadeModeEnum { Disabled = 0, Self = 1, Dependencies = 2 }
    public enum GIModeEnum { Disabled = 0, Static = 1, Dynamic = 2 }

    private readonly System.Collections.Generic.Dictionary<string, Variant> _instanceParameters = new();

    public Material MaterialOverride { get; set; }
    public Material MaterialOverlay { get; set; }
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public float Transparency { get; set; }
    public Aabb CustomAabb { get; set; }
    public float ExtraCullMargin { get; set; }
    public float LodBias { get; set; } = 1f;
    public bool IgnoreOcclusionCulling { get; set; }
    public GIModeEnum GIMode { get; set; } = GIModeEnum.Static;
    public float VisibilityRangeBegin { get; set; }
    public float VisibilityRangeBeginMargin { get; set; }
    public float VisibilityRangeEnd { get; set; }
    public float VisibilityRangeEndMargin { get; set; }
    public VisibilityRangeFadeModeEnum VisibilityRangeFadeMode { get; set; }

    public void SetInstanceShaderParameter(StringName name, Variant value) => _instanceParameters[name.ToString()] = value;

    public Variant GetInstanceShaderParameter(StringName name) =>
        _instanceParameters.TryGetValue(name.ToString(), out var v) ? v : default;
}

/// <summary>Draws a mesh, with a material per surface that overrides the mesh's own.</summary>
public partial class MeshInstance3D : GeometryInstance3D
{
    private readonly System.Collections.Generic.Dictionary<int, Material> _overrides = new();

    public MeshInstance3D() { }

    public Mesh Mesh { get; set; }
    public Skin Skin { get; set; }
    public NodePath Skeleton { get; set; } = new("..");

    /// <summary>
    /// Any surface index is accepted here, even one past the mesh's surfaces or with no mesh set,
    /// whereas Godot reports an error and ignores an index outside the mesh's surfaces.
    /// </summary>
    public void SetSurfaceOverrideMaterial(int surface, Material material)
    {
        if (material == null) _overrides.Remove(surface);
        else _overrides[surface] = material;
    }

    /// <summary>
    /// An index with no override gives null here without an error, in range or not; Godot instead
    /// reports an error for an index outside the mesh's surfaces before returning null.
    /// </summary>
    public Material GetSurfaceOverrideMaterial(int surface) => _overrides.TryGetValue(surface, out var m) ? m : null;

    public int GetSurfaceOverrideMaterialCount() => Mesh?.GetSurfaceCount() ?? 0;

    /// <summary>The material a surface is drawn with: the node's override, the surface's override, or the mesh's own.</summary>
    public Material GetActiveMaterial(int surface) =>
        MaterialOverride ?? GetSurfaceOverrideMaterial(surface) ?? (Mesh != null && surface < Mesh.GetSurfaceCount() ? Mesh.SurfaceGetMaterial(surface) : null);

    public override Aabb GetAabb() => Mesh?.GetAabb() ?? new Aabb();
}

/// <summary>Draws the instances of a MultiMesh.</summary>
public partial class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMeshInstance3D() { }

    public MultiMesh Multimesh { get; set; }

    public override Aabb GetAabb()
    {
        if (Multimesh?.Mesh is not { } mesh || Multimesh.InstanceCount == 0) return new Aabb();
        var local = mesh.GetAabb();
        int count = Multimesh.VisibleInstanceCount < 0 ? Multimesh.InstanceCount : Multimesh.VisibleInstanceCount;
        Aabb? box = null;
        for (int i = 0; i < count; i++)
        {
            var placed = Multimesh.GetInstanceTransform(i) * local;
            box = box is { } b ? b.Merge(placed) : placed;
        }
        return box ?? new Aabb();
    }
}

/// <summary>Projects textures onto the surfaces inside its box.</summary>
public partial class Decal : VisualInstance3D
{
    public Decal() { }

    public Vector3 Size { get; set; } = new(2, 2, 2);
    public Texture2D TextureAlbedo { get; set; }
    public Texture2D TextureEmission { get; set; }
    public float EmissionEnergy { get; set; } = 1f;
    public Color Modulate { get; set; } = new(1, 1, 1);
    public float AlbedoMix { get; set; } = 1f;
    public float UpperFade { get; set; } = 0.3f;
    public float LowerFade { get; set; } = 0.3f;
    public float NormalFade { get; set; }
    public uint CullMask { get; set; } = 0xFFFFF;

    public override Aabb GetAabb() => new(-Size / 2, Size);
}

/// <summary>A region of volumetric fog.</summary>
public partial class FogVolume : VisualInstance3D
{
    public FogVolume() { }

    public Vector3 Size { get; set; } = new(2, 2, 2);
    public RenderingServer.FogVolumeShape Shape { get; set; } = RenderingServer.FogVolumeShape.Box;
    public Material Material { get; set; }

    public override Aabb GetAabb() => new(-Size / 2, Size);
}

/// <summary>Captures reflections of its surroundings in a box.</summary>
public partial class ReflectionProbe : VisualInstance3D
{
    public enum UpdateModeEnum { Once = 0, Always = 1 }
    public enum AmbientModeEnum { Disabled = 0, Environment = 1, Color = 2 }

    public ReflectionProbe() { }

    public UpdateModeEnum UpdateMode { get; set; }
    public float Intensity { get; set; } = 1f;
    public float MaxDistance { get; set; }
    public Vector3 Size { get; set; } = new(20, 20, 20);
    public Vector3 OriginOffset { get; set; }
    public bool BoxProjection { get; set; }
    public bool Interior { get; set; }
    public float BlendDistance { get; set; } = 1f;
    public AmbientModeEnum AmbientMode { get; set; } = AmbientModeEnum.Environment;
    public float MeshLodThreshold { get; set; } = 1f;

    public override Aabb GetAabb() => new(-Size / 2, Size);
}

/// <summary>Sets the environment of the world it is in.</summary>
public partial class WorldEnvironment : Node
{
    private Environment? _environment;

    public WorldEnvironment() { }

    public Environment Environment
    {
        get => _environment;
        set
        {
            _environment = value;
            if (IsInsideTree()) Apply();
        }
    }

    internal override void OnEnteredTree()
    {
        base.OnEnteredTree();
        Apply();
    }

    private void Apply()
    {
        if (GetViewport()?.FindWorld3D() is { } world) world.Environment = _environment;
    }
}
