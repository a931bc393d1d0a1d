// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using System.Text.RegularExpressions;

namespace Godot;

/// <summary>How a surface is drawn. Nothing is drawn here: materials hold their settings.</summary>
public partial class Material : Resource
{
    public int RenderPriority { get; set; }
    public Material NextPass { get; set; }
}

/// <summary>The settings of the built-in 3D surface shader.</summary>
public partial class BaseMaterial3D : Material
{
    public enum TransparencyEnum { Disabled = 0, Alpha = 1, AlphaScissor = 2, AlphaHash = 3, AlphaDepthPrePass = 4 }
    public enum ShadingModeEnum { Unshaded = 0, PerPixel = 1, PerVertex = 2 }
    public enum CullModeEnum { Back = 0, Front = 1, Disabled = 2 }
    public enum BillboardModeEnum { Disabled = 0, Enabled = 1, FixedY = 2, Particles = 3 }
    public enum BlendModeEnum { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4 }
    public enum TextureChannel { Red = 0, Green = 1, Blue = 2, Alpha = 3, Grayscale = 4 }
    public enum TextureFilterEnum { Nearest = 0, Linear = 1, NearestWithMipmaps = 2, LinearWithMipmaps = 3, NearestWithMipmapsAnisotropic = 4, LinearWithMipmapsAnisotropic = 5 }
    public enum DepthDrawModeEnum { OpaqueOnly = 0, Always = 1, Disabled = 2 }
    public enum DistanceFadeModeEnum { Disabled = 0, PixelAlpha = 1, PixelDither = 2, ObjectDither = 3 }
    public enum TextureParam
    {
        Albedo = 0, Metallic = 1, Roughness = 2, Emission = 3, Normal = 4, Rim = 5, Clearcoat = 6, Flowmap = 7,
        AmbientOcclusion = 8, Heightmap = 9, Subsurface = 10, SubsurfaceTransmittance = 11, Backlight = 12,
        Refraction = 13, Detail = 14, DetailAlbedo = 14, DetailNormal = 15, Orm = 17,
    }

    public Color AlbedoColor { get; set; } = new(1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public float Roughness { get; set; } = 1f;
    public Texture2D RoughnessTexture { get; set; }
    public TextureChannel RoughnessTextureChannel { get; set; }
    public float Metallic { get; set; }
    public float MetallicSpecular { get; set; } = 0.5f;
    public Texture2D MetallicTexture { get; set; }
    public TextureChannel MetallicTextureChannel { get; set; }
    public Texture2D OrmTexture { get; set; }
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new(0, 0, 0);
    public float EmissionEnergyMultiplier { get; set; } = 1f;
    public Texture2D EmissionTexture { get; set; }
    public bool NormalEnabled { get; set; }
    public float NormalScale { get; set; } = 1f;
    public Texture2D NormalTexture { get; set; }
    public bool AOEnabled { get; set; }
    public Texture2D AOTexture { get; set; }
    public TextureChannel AOTextureChannel { get; set; }
    public TransparencyEnum Transparency { get; set; }
    public float AlphaScissorThreshold { get; set; } = 0.5f;
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public CullModeEnum CullMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public DepthDrawModeEnum DepthDrawMode { get; set; }
    public bool NoDepthTest { get; set; }
    public bool DisableReceiveShadows { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
    public bool VertexColorIsSrgb { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public bool BillboardKeepScale { get; set; }
    public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.LinearWithMipmaps;
    public Vector3 Uv1Scale { get; set; } = Vector3.One;
    public Vector3 Uv1Offset { get; set; }
    public bool Uv1Triplanar { get; set; }
    public float Uv1TriplanarSharpness { get; set; } = 1f;
    public bool ClearcoatEnabled { get; set; }
    public float Clearcoat { get; set; } = 1f;
    public float ClearcoatRoughness { get; set; } = 0.5f;
    public bool SubsurfScatterEnabled { get; set; }
    public float SubsurfScatterStrength { get; set; }
    public bool SubsurfScatterSkinMode { get; set; }
    public bool SubsurfScatterTransmittanceEnabled { get; set; }
    public Color SubsurfScatterTransmittanceColor { get; set; } = new(1, 1, 1);
    public Texture2D SubsurfScatterTransmittanceTexture { get; set; }
    public float SubsurfScatterTransmittanceDepth { get; set; } = 0.1f;
    public float SubsurfScatterTransmittanceBoost { get; set; }
    public bool BacklightEnabled { get; set; }
    public Color Backlight { get; set; } = new(0, 0, 0);
    public bool ProximityFadeEnabled { get; set; }
    public float ProximityFadeDistance { get; set; } = 1f;
    public DistanceFadeModeEnum DistanceFadeMode { get; set; }
    public float DistanceFadeMinDistance { get; set; }
    public float DistanceFadeMaxDistance { get; set; } = 10f;

    /// <summary>
    /// In this stub only the eight slots listed below return a texture, and every other slot, such
    /// as Rim or Clearcoat, gives null; Godot returns the texture set for any slot.
    /// </summary>
    public Texture2D GetTexture(TextureParam param) => param switch
    {
        TextureParam.Albedo => AlbedoTexture,
        TextureParam.Metallic => MetallicTexture,
        TextureParam.Roughness => RoughnessTexture,
        TextureParam.Emission => EmissionTexture,
        TextureParam.Normal => NormalTexture,
        TextureParam.AmbientOcclusion => AOTexture,
        TextureParam.SubsurfaceTransmittance => SubsurfScatterTransmittanceTexture,
        TextureParam.Orm => OrmTexture,
        _ => null,
    };
}

public partial class StandardMaterial3D : BaseMaterial3D
{
    public StandardMaterial3D() { }
}

/// <summary>The built-in surface shader with occlusion, roughness and metallic in one texture.</summary>
public partial class OrmMaterial3D : BaseMaterial3D
{
    public OrmMaterial3D() { }
}

/// <summary>Shader source code, kept as text.</summary>
public partial class Shader : Resource
{
    private static readonly Regex s_uniform = new(@"(?:^|[;\s])uniform\s+(?:(?:lowp|mediump|highp)\s+)?(\w+)\s+(\w+)", RegexOptions.Multiline);

    public Shader() { }

    public string Code { get; set; } = string.Empty;

    /// <summary>The uniforms the code declares, each as a dictionary with its "name" and "hint_string" (its type).</summary>
    public Collections.Array GetShaderUniformList(bool getGroups = false)
    {
        var list = new Collections.Array();
        var code = Regex.Replace(Code, @"//[^\n]*|/\*.*?\*/", " ", RegexOptions.Singleline);
        foreach (Match m in s_uniform.Matches(code))
            list.Add(new Collections.Dictionary { ["name"] = m.Groups[2].Value, ["hint_string"] = m.Groups[1].Value });
        return list;
    }
}

/// <summary>A material drawn by a shader; its parameters are kept by name.</summary>
public partial class ShaderMaterial : Material
{
    private System.Collections.Generic.Dictionary<string, Variant> _parameters = new();

    public ShaderMaterial() { }

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param.ToString()] = value;

    public Variant GetShaderParameter(StringName param) => _parameters.TryGetValue(param.ToString(), out var v) ? v : default;

    public override Resource Duplicate(bool subresources = false)
    {
        var copy = (ShaderMaterial)base.Duplicate(subresources);
        copy._parameters = new(_parameters);
        return copy;
    }
}

/// <summary>Blending for 2D items.</summary>
public partial class CanvasItemMaterial : Material
{
    public enum BlendModeEnum { Mix = 0, Add = 1, Sub = 2, Mul = 3, PremultAlpha = 4, Disabled = 5 }

    public CanvasItemMaterial() { }

    public BlendModeEnum BlendMode { get; set; }
}

/// <summary>The look of a fog volume.</summary>
public partial class FogMaterial : Material
{
    public FogMaterial() { }

    public float Density { get; set; } = 1f;
    public Color Albedo { get; set; } = new(1, 1, 1);
    public float HeightFalloff { get; set; }
    public float EdgeFade { get; set; } = 0.1f;
    public Texture3D DensityTexture { get; set; }
}

/// <summary>The settings GPU particles move by.</summary>
public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum { Point = 0, Sphere = 1, SphereSurface = 2, Box = 3, Points = 4, DirectedPoints = 5, Ring = 6 }

    public ParticleProcessMaterial() { }

    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45f;
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public float ScaleMin { get; set; } = 1f;
    public float ScaleMax { get; set; } = 1f;
    public Color Color { get; set; } = new(1, 1, 1);
    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 EmissionBoxExtents { get; set; } = Vector3.One;
}
