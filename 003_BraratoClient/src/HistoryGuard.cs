/*
 * Compiles a compute shader on the render thread when the effect is built, and from then on Godot
 * calls _RenderCallback once the transparent pass is drawn. For each view, the callback points the
 * one image uniform at that view's colour layer and pushes the frame size and Ceiling as four
 * floats. It then dispatches one 8x8 thread group per tile. Until compilation has produced a valid
 * pipeline, _ready stays false and every callback returns at once. Release, also run on predelete,
 * clears _ready and frees the shader.
 */
using Godot;

namespace Brarato.Client;

/// <summary>
/// Repairs the scene's colour buffer on the GPU after the transparent pass. Pixels that are not finite take the
/// average of their finite neighbours, and every other pixel's colour is clamped to 0..<see cref="Ceiling"/>.
/// </summary>
public partial class HistoryGuard : CompositorEffect
    {
    /// <summary>
    /// The brightest value a colour channel may keep.
    /// </summary>
    public const float Ceiling = 256f;

    /// <summary>The compute shader that checks and clamps every pixel of the colour layer.</summary>
    private const string Code = """
#version 450
layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;
layout(rgba16f, set = 0, binding = 0) uniform restrict image2D colour;
layout(push_constant, std430) uniform Params {
    vec2 size;
    float ceiling;
    float unused;
} params;

// Not a number, or infinite: its exponent's bits all set (read from the bits, so no compiler can assume it away).
bool bad(vec4 c) {
    uvec4 bits = floatBitsToUint(c) & 0x7f800000u;
    return any(equal(bits, uvec4(0x7f800000u)));
}

void main() {
    ivec2 at = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = ivec2(params.size);
    if (at.x >= size.x || at.y >= size.y) {
        return;
    }

    vec4 c = imageLoad(colour, at);
    if (bad(c)) {
        vec4 sum = vec4(0.0);
        float n = 0.0;
        ivec2 around[4] = ivec2[](ivec2(1, 0), ivec2(-1, 0), ivec2(0, 1), ivec2(0, -1));
        for (int i = 0; i < 4; i++) {
            ivec2 o = clamp(at + around[i], ivec2(0), size - 1);
            vec4 m = imageLoad(colour, o);
            if (!bad(m)) {
                sum += clamp(m, vec4(0.0), vec4(params.ceiling));
                n += 1.0;
            }
        }
        imageStore(colour, at, n > 0.0 ? sum / n : vec4(0.0));
    } else if (any(greaterThan(c.rgb, vec3(params.ceiling))) || any(lessThan(c.rgb, vec3(0.0)))) {
        imageStore(colour, at, vec4(clamp(c.rgb, vec3(0.0), vec3(params.ceiling)), c.a));
    }
}
""";

    private RenderingDevice _rd;
    private Rid _shader;
    private Rid _pipeline;
    private bool _ready;
    /// <summary>
    /// The last colour layer bound, so the uniform's id list is rebuilt only when the layer's RID
    /// changes.
    /// </summary>
    private Rid _pointedAt;
    private readonly RDUniform _image = new() { UniformType = RenderingDevice.UniformType.Image, Binding = 0 };
    private readonly Godot.Collections.Array<RDUniform> _uniforms = [];
    /// <summary>
    /// Reused every frame; sixteen bytes match the shader's push-constant block of a vec2 and two
    /// floats.
    /// </summary>
    private readonly float[] _floats = new float[4];
    private readonly byte[] _bytes = new byte[16];

    public HistoryGuard()
        {
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
        AccessResolvedColor = true;
        _uniforms.Add(_image);

        // The RenderingDevice is used from the render thread, so compilation is queued there;
        // frames rendered before it runs are skipped because _ready is still false.
        RenderingServer.CallOnRenderThread(Callable.From(Compile));
        }

    private void Compile()
        {
        _rd = RenderingServer.GetRenderingDevice();
        if (_rd == null)
            {
            return;
            }

        var spirv = _rd.ShaderCompileSpirVFromSource(new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = Code });
        // On a compile error _ready never becomes true, so the effect stays a no-op for its
        // lifetime.
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
            {
            GD.PrintErr("The temporal smoothing's guard didn't compile, so nothing is guarded: " + spirv.CompileErrorCompute);
            return;
            }

        _shader = _rd.ShaderCreateFromSpirV(spirv, "History guard");
        var constants = new Godot.Collections.Array<RDPipelineSpecializationConstant>();
        _pipeline = _rd.ComputePipelineCreate(_shader, constants);
        // Keeps the empty constants array reachable until the pipeline call has returned.
        System.GC.KeepAlive(constants);
        _ready = _pipeline.IsValid;
        }

    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
        {
        if (!_ready || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent
            || renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers)
            {
            return;
            }

        var size = buffers.GetInternalSize();
        // A zero dimension would give zero thread groups, so the frame is skipped.
        if (size.X == 0 || size.Y == 0)
            {
            return;
            }

        (_floats[0], _floats[1], _floats[2], _floats[3]) = (size.X, size.Y, Ceiling, 0f);
        // Copies the four floats in native byte order into the push-constant bytes in the order
        // size.x, size.y, ceiling, unused.
        System.Buffer.BlockCopy(_floats, 0, _bytes, 0, _bytes.Length);

        // Each view has its own colour layer, so a stereo frame runs two dispatches.
        for (uint v = 0; v < buffers.GetViewCount(); v++)
            {
            var colour = buffers.GetColorLayer(v);
            if (_pointedAt != colour)
                {
                _pointedAt = colour;
                _image.ClearIds();
                _image.AddId(colour);
                }

            // The cache is keyed by the shader, set 0 and the uniform's current image, so a set
            // built for the same layer can be returned again.
            var set = UniformSetCacheRD.GetCache(_shader, 0, _uniforms);
            var list = _rd.ComputeListBegin();
            _rd.ComputeListBindComputePipeline(list, _pipeline);
            _rd.ComputeListBindUniformSet(list, set, 0);
            _rd.ComputeListSetPushConstant(list, _bytes, (uint)_bytes.Length);
            // Rounds up so edge pixels are covered: a width of 1921 gives (1921 + 7) / 8 = 241
            // groups, 1928 threads, and the shader returns for x from 1921 up.
            _rd.ComputeListDispatch(list, (uint)((size.X + 7) / 8), (uint)((size.Y + 7) / 8), 1);
            _rd.ComputeListEnd();
            }
        }

    public void Release()
        {
        // Cleared first so any later callback returns before touching the device.
        _ready = false;
        if (_rd != null && _shader.IsValid)
            {
            _rd.FreeRid(_shader);
            }
        // With _rd null, a second Release frees nothing.
        _rd = null;
        }

    public override void _Notification(int what)
        {
        if (what == NotificationPredelete)
            {
            Release();
            }
        }
}
