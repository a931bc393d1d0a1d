// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>The look of a 3D world: background, ambient light, tonemapping, glow, fog and screen-space effects. Held, not drawn.</summary>
public partial class Environment : Resource
{
    public new partial class SignalName : Resource.SignalName { }
    public new partial class MethodName : Resource.MethodName { }
    public new partial class PropertyName : Resource.PropertyName
    {
        public static readonly StringName AdjustmentContrast = "adjustment_contrast";
        public static readonly StringName AdjustmentEnabled = "adjustment_enabled";
        public static readonly StringName AdjustmentSaturation = "adjustment_saturation";
        public static readonly StringName AmbientLightColor = "ambient_light_color";
        public static readonly StringName AmbientLightEnergy = "ambient_light_energy";
        public static readonly StringName AmbientLightSkyContribution = "ambient_light_sky_contribution";
        public static readonly StringName AmbientLightSource = "ambient_light_source";
        public static readonly StringName BackgroundMode = "background_mode";
        public static readonly StringName FogAerialPerspective = "fog_aerial_perspective";
        public static readonly StringName FogDensity = "fog_density";
        public static readonly StringName FogEnabled = "fog_enabled";
        public static readonly StringName FogLightColor = "fog_light_color";
        public static readonly StringName FogLightEnergy = "fog_light_energy";
        public static readonly StringName FogSkyAffect = "fog_sky_affect";
        public static readonly StringName GlowBlendMode = "glow_blend_mode";
        public static readonly StringName GlowBloom = "glow_bloom";
        public static readonly StringName GlowEnabled = "glow_enabled";
        public static readonly StringName GlowHdrThreshold = "glow_hdr_threshold";
        public static readonly StringName GlowIntensity = "glow_intensity";
        public static readonly StringName Sky = "sky";
        public static readonly StringName SsaoEnabled = "ssao_enabled";
        public static readonly StringName SsaoRadius = "ssao_radius";
        public static readonly StringName TonemapExposure = "tonemap_exposure";
        public static readonly StringName TonemapMode = "tonemap_mode";
    }

    public enum BGMode { ClearColor = 0, Color = 1, Sky = 2, Canvas = 3, Keep = 4, CameraFeed = 5 }
    public enum AmbientSource { Bg = 0, Disabled = 1, Color = 2, Sky = 3 }
    public enum ReflectionSource { Bg = 0, Disabled = 1, Sky = 2 }
    public enum ToneMapper { Linear = 0, Reinhardt = 1, Filmic = 2, Aces = 3, Agx = 4 }
    public enum GlowBlendModeEnum { Additive = 0, Screen = 1, Softlight = 2, Replace = 3, Mix = 4 }
    public enum FogModeEnum { Exponential = 0, Depth = 1 }

    private readonly float[] _glowLevels = { 0, 0, 1, 0, 1, 0, 0 };

    public Environment() { }

    public Color AmbientLightColor { get; set; } = new(0, 0, 0);
    public float AmbientLightEnergy { get; set; } = 1f;
    public float TonemapExposure { get; set; } = 1f;
    public ToneMapper TonemapMode { get; set; }
    public AmbientSource AmbientLightSource { get; set; }
    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = new(0, 0, 0);
    public float GlowHdrThreshold { get; set; } = 1f;
    public float GlowIntensity { get; set; } = 0.8f;
    public bool VolumetricFogEnabled { get; set; }
    public float BackgroundEnergyMultiplier { get; set; } = 1f;
    public bool FogEnabled { get; set; }
    public bool GlowEnabled { get; set; }
    public bool SsaoEnabled { get; set; }
    public bool SsilEnabled { get; set; }
    public bool SsrEnabled { get; set; }
    public bool AdjustmentEnabled { get; set; }
    public float AdjustmentSaturation { get; set; } = 1f;
    public float AmbientLightSkyContribution { get; set; } = 1f;
    public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f);
    public ReflectionSource ReflectedLightSource { get; set; }
    public Sky Sky { get; set; }
    public Color VolumetricFogAlbedo { get; set; } = new(1, 1, 1);
    public float VolumetricFogDensity { get; set; } = 0.05f;
    public float VolumetricFogLength { get; set; } = 64f;
    public float AdjustmentContrast { get; set; } = 1f;
    public float FogDensity { get; set; } = 0.01f;
    public GlowBlendModeEnum GlowBlendMode { get; set; } = GlowBlendModeEnum.Softlight;
    public float GlowBloom { get; set; }
    public float GlowHdrScale { get; set; } = 2f;
    public bool GlowNormalized { get; set; } = false;
    public float GlowStrength { get; set; } = 1f;
    public float SsaoIntensity { get; set; } = 2f;
    public float SsaoRadius { get; set; } = 1f;
    public float SsilIntensity { get; set; } = 1f;
    public float TonemapWhite { get; set; } = 1f;
    public float VolumetricFogAmbientInject { get; set; }
    public float VolumetricFogAnisotropy { get; set; } = 0.2f;
    public float VolumetricFogDetailSpread { get; set; } = 2f;
    public bool VolumetricFogTemporalReprojectionEnabled { get; set; } = true;
    public Texture AdjustmentColorCorrection { get; set; }
    public float FogAerialPerspective { get; set; }
    public float FogDepthBegin { get; set; } = 10f;
    public float FogDepthEnd { get; set; } = 4000f;
    public float FogLightEnergy { get; set; } = 1f;
    public FogModeEnum FogMode { get; set; }
    public float FogSkyAffect { get; set; } = 1f;
    public float FogSunScatter { get; set; }
    public float SsaoAOChannelAffect { get; set; }
    public float SsaoDetail { get; set; } = 0.5f;
    public float SsaoHorizon { get; set; } = 0.06f;
    public float SsaoLightAffect { get; set; }
    public float SsaoPower { get; set; } = 1.5f;
    public float SsaoSharpness { get; set; } = 0.98f;
    public float SsilNormalRejection { get; set; } = 1f;
    public float SsilRadius { get; set; } = 5f;
    public float SsilSharpness { get; set; } = 0.98f;
    public float SsrDepthTolerance { get; set; } = 0.2f;
    public float SsrFadeIn { get; set; } = 0.15f;
    public float SsrFadeOut { get; set; } = 2f;
    public int SsrMaxSteps { get; set; } = 64;
    public Color VolumetricFogEmission { get; set; } = new(0, 0, 0);
    public float VolumetricFogSkyAffect { get; set; } = 1f;
    public float VolumetricFogTemporalReprojectionAmount { get; set; } = 0.9f;
    public float TonemapAgxContrast { get; set; } = 1f;

    /// <summary>
    /// An index outside the seven levels throws IndexOutOfRangeException in this stub, where Godot
    /// reports an error and leaves the levels as they were; the stored levels are not read back
    /// anywhere here.
    /// </summary>
    public void SetGlowLevel(int idx, float intensity) => _glowLevels[idx] = intensity;
}

/// <summary>The sky drawn by a material, and how its light is updated.</summary>
public partial class Sky : Resource
{
    public enum RadianceSizeEnum { Size32 = 0, Size64 = 1, Size128 = 2, Size256 = 3, Size512 = 4, Size1024 = 5, Size2048 = 6 }
    public enum ProcessModeEnum { Automatic = 0, Quality = 1, Incremental = 2, Realtime = 3 }

    public Sky() { }

    public Material SkyMaterial { get; set; }
    public RadianceSizeEnum RadianceSize { get; set; } = RadianceSizeEnum.Size256;
    public ProcessModeEnum ProcessMode { get; set; }
}

/// <summary>The world a 3D node is drawn in: its default environment.</summary>
public partial class World3D : Resource
{
    public Environment Environment { get; set; }
}
