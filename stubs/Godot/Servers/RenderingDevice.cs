// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// The low-level GPU interface. A run with no display has no rendering device
/// (RenderingServer.GetRenderingDevice is null); the calls exist for code written against one,
/// and make nothing: the ids they give are invalid.
/// </summary>
public partial class RenderingDevice : GodotObject
{
    public enum DeviceType { Other = 0, IntegratedGpu = 1, DiscreteGpu = 2, VirtualGpu = 3, Cpu = 4 }
    public enum UniformType { Sampler = 0, SamplerWithTexture = 1, Texture = 2, Image = 3, TextureBuffer = 4, SamplerWithTextureBuffer = 5, ImageBuffer = 6, UniformBuffer = 7, StorageBuffer = 8, InputAttachment = 9 }
    public enum SamplerFilter { Nearest = 0, Linear = 1 }
    public enum SamplerRepeatMode { Repeat = 0, MirroredRepeat = 1, ClampToEdge = 2, ClampToBorder = 3, MirrorClampToEdge = 4 }
    public enum SamplerBorderColor { FloatTransparentBlack = 0, IntTransparentBlack = 1, FloatOpaqueBlack = 2, IntOpaqueBlack = 3, FloatOpaqueWhite = 4, IntOpaqueWhite = 5 }
    public enum ShaderLanguage { Glsl = 0, Hlsl = 1 }
    public enum TextureSamples { Samples1 = 0, Samples2 = 1, Samples4 = 2, Samples8 = 3, Samples16 = 4, Samples32 = 5, Samples64 = 6 }
    public enum DataFormat { R8G8B8A8Unorm = 37, R16G16B16A16Sfloat = 96 }
    [Flags]
    public enum BufferCreationBits { AsStorage = 1, DeviceAddress = 2 }

    public Rid SamplerCreate(RDSamplerState state) => new();
    public Rid UniformBufferCreate(uint sizeBytes, byte[] data = default, BufferCreationBits creationBits = 0) => new();
    /// <summary>
    /// Writes nothing and returns Unavailable for every buffer, while Godot copies the bytes into a
    /// valid buffer and returns Ok.
    /// </summary>
    public Error BufferUpdate(Rid buffer, uint offset, uint sizeBytes, byte[] data) => Error.Unavailable;

    public RDShaderSpirV ShaderCompileSpirVFromSource(RDShaderSource shaderSource, bool allowCache = true) =>
        new() { CompileErrorCompute = "No rendering device: shaders are not compiled." };

    public Rid ShaderCreateFromSpirV(RDShaderSpirV spirVData, string name = "") => new();
    public Rid ComputePipelineCreate(Rid shader, Collections.Array<RDPipelineSpecializationConstant> specializationConstants = default) => new();
    public long ComputeListBegin() => -1;
    public void ComputeListBindComputePipeline(long computeList, Rid computePipeline) { }
    public void ComputeListBindUniformSet(long computeList, Rid uniformSet, uint setIndex) { }
    public void ComputeListSetPushConstant(long computeList, byte[] buffer, uint sizeBytes) { }
    public void ComputeListDispatch(long computeList, uint xGroups, uint yGroups, uint zGroups) { }
    public void ComputeListEnd() { }
    public void FreeRid(Rid rid) { }
}

public static partial class RenderingServer
{
    /// <summary>There is no rendering device without a display.</summary>
    public static RenderingDevice GetRenderingDevice() => null;

    /// <summary>
    /// Always Other, whatever hardware runs the program, while Godot reports the actual adapter
    /// type.
    /// </summary>
    public static RenderingDevice.DeviceType GetVideoAdapterType() => RenderingDevice.DeviceType.Other;
}

public partial class RDSamplerState : RefCounted
{
    public RDSamplerState() { }

    public RenderingDevice.SamplerFilter MagFilter { get; set; }
    public RenderingDevice.SamplerFilter MinFilter { get; set; }
    public RenderingDevice.SamplerFilter MipFilter { get; set; }
    public RenderingDevice.SamplerRepeatMode RepeatU { get; set; }
    public RenderingDevice.SamplerRepeatMode RepeatV { get; set; }
    public RenderingDevice.SamplerBorderColor BorderColor { get; set; }
}

public partial class RDUniform : RefCounted
{
    private readonly List<Rid> _ids = new();

    public RDUniform() { }

    public RenderingDevice.UniformType UniformType { get; set; }
    public int Binding { get; set; }

    public void AddId(Rid id) => _ids.Add(id);
    public void ClearIds() => _ids.Clear();
}

public partial class RDShaderSource : RefCounted
{
    public RDShaderSource() { }

    public RenderingDevice.ShaderLanguage Language { get; set; }
    public string SourceCompute { get; set; } = string.Empty;
}

public partial class RDShaderSpirV : Resource
{
    public string CompileErrorCompute { get; set; } = string.Empty;
}

public partial class RDPipelineSpecializationConstant : RefCounted
{
}

/// <summary>Uniform sets kept for reuse; with no rendering device there are none.</summary>
public partial class UniformSetCacheRD : GodotObject
{
    public static Rid GetCache(Rid shader, uint set, Collections.Array<RDUniform> uniforms) => new();
}

/// <summary>What a frame is rendered with, handed to compositor effects.</summary>
public partial class RenderData : GodotObject
{
    /// <summary>
    /// Both getters give null here, while Godot hands a running effect the frame's buffers and
    /// scene data.
    /// </summary>
    public RenderSceneBuffers GetRenderSceneBuffers() => null;
    public RenderSceneData GetRenderSceneData() => null;
}

public partial class RenderSceneBuffers : RefCounted
{
}

public partial class RenderSceneBuffersRD : RenderSceneBuffers
{
    /// <summary>
    /// Size, view count and layers are fixed at zero or at invalid ids rather than read from a
    /// frame as in Godot.
    /// </summary>
    public Vector2I GetInternalSize() => Vector2I.Zero;
    public uint GetViewCount() => 0;
    public Rid GetColorLayer(uint layer) => new();
    public Rid GetDepthLayer(uint layer) => new();
    public bool HasTexture(StringName context, StringName name) => false;
    public Rid GetTexture(StringName context, StringName name) => new();

    public Rid CreateTexture(StringName context, StringName name, RenderingDevice.DataFormat dataFormat, uint usageBits,
        RenderingDevice.TextureSamples textureSamples, Vector2I size, uint layers, uint mipmaps, bool unique) => new();

    public void ClearContext(StringName context) { }
}

public partial class RenderSceneData : GodotObject
{
    public Transform3D GetCamTransform() => Transform3D.Identity;
    public Projection GetCamProjection() => Projection.Identity;
}

/// <summary>A rendering step run during a frame's drawing. Frames are not drawn here, so it is never called.</summary>
public partial class CompositorEffect : Resource
{
    public enum EffectCallbackTypeEnum { PreOpaque = 0, PostOpaque = 1, PostSky = 2, PreTransparent = 3, PostTransparent = 4 }

    public EffectCallbackTypeEnum EffectCallbackType { get; set; } = EffectCallbackTypeEnum.PostTransparent;
    public bool AccessResolvedColor { get; set; }
    public bool AccessResolvedDepth { get; set; }

    public virtual void _RenderCallback(int effectCallbackType, RenderData renderData) { }
}
