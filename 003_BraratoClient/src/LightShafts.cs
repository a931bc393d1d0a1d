/*
 * Adds light shafts from two suns and a moon as a Godot compositor effect that runs after
 * transparent geometry. Three compute passes are compiled on the render thread. The mask pass
 * works at a downscaled size: it finds where the sky shows in the depth buffer and weights each
 * light's disc, corona and glow by how much the cloud deck lets through. The blur pass marches
 * each mask channel towards its light's place on the screen, and the composite pass adds the
 * result to the frame in each light's colour. Each frame the callback packs one scene buffer and
 * three push-constant blocks, then runs the passes in order for every view.
 */
using System;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.World;

namespace Brarato.Client;

/// <summary>
/// Light shafts from the two suns and the large moon. Where the sky shows, each one's disc, corona and wide glow are
/// gathered into a downscaled mask, dimmed by the cloud deck wherever it is in the way. Each is then streamed along the
/// screen towards its place on it, and the shafts are added to the picture in their colours.
/// </summary>
public partial class LightShafts : CompositorEffect
{
    /// <summary>
    /// The cloud noise texture the deck's thickness is read from.
    /// </summary>
    public Rid Noise { get; set; }

    /// <summary>
    /// How far the pattern's big (xy) and middle (zw) sizes have drifted (see CloudDeck.Drift).
    /// </summary>
    public Vector4 Drift { get; set; }
    /// <summary>
    /// Downscale is clamped to at least 1 where it is read. Samples sets the number of steps each
    /// blur line takes, and the decay between them.
    /// </summary>
    public LightShaftsSettings Settings { get; set; } = new(2, 48);

    /// <summary>
    /// The way towards the main sun, and its shafts' colour. A colour whose scaled RGB sums to
    /// 0.0001 or less turns its shafts off, so the Black defaults draw nothing.
    /// </summary>
    public Vector3 SunTowards { get; set; } = Vector3.Up;
    public Color SunColour { get; set; } = Colors.Black;
    /// <summary>
    /// The second sun's way and colour, handled the same way as the main sun's.
    /// </summary>
    public Vector3 SecondTowards { get; set; } = Vector3.Up;
    public Color SecondColour { get; set; } = Colors.Black;
    /// <summary>
    /// The way towards the large moon, and its shafts' colour (Black = none).
    /// </summary>
    public Vector3 MoonTowards { get; set; } = Vector3.Up;
    public Color MoonColour { get; set; } = Colors.Black;
    /// <summary>
    /// The moon's disc's radius as the sky draws it, as a chord: the straight line across a unit sphere.
    /// </summary>
    public float MoonDiscChord { get; set; } = 0.0332f;
    /// <summary>
    /// How far the pattern's small size has drifted (see CloudDeck.Drift).
    /// </summary>
    public Vector2 SmallDrift { get; set; }
    /// <summary>
    /// Where the cloud drawn fades out along the view, from and to, in metres: where the shafts through it go out too.
    /// </summary>
    public Vector2 CloudFadesOut { get; set; } = new(11200, 16000);

    /// <summary>
    /// Sets up the effect once: which resolved buffers it reads, the fixed uniform lists, and a
    /// deferred compile.
    /// </summary>
    public LightShafts()
    {
        // Both resolved-access flags ask for resolved colour and depth, so the passes read
        // single-sample textures even under MSAA.
        EffectCallbackType = EffectCallbackTypeEnum.PostTransparent;
        AccessResolvedColor = true;
        AccessResolvedDepth = true;
        // Each list holds the same RDUniform objects that Point edits later. Changing an object's
        // ids therefore changes what the list binds, and the lists are never rebuilt.
        _maskUniforms.AddRange([_maskDepth, _maskOut, _maskNoise, _maskScene]);
        _blurUniforms.AddRange([_blurIn, _blurOut]);
        _compositeUniforms.AddRange([_compositeColour, _compositeIn]);
        // RenderingDevice work has to happen on the render thread. Until Compile has run there,
        // _ready stays false and the callback draws nothing.
        RenderingServer.CallOnRenderThread(Callable.From(Compile));
    }

    /// <summary>
    /// The mask pass writes one texel per downscaled block. Red holds the main sun's light, green
    /// the second sun's and blue the moon's, each times the share of open sky and the cloud's
    /// transmittance. The column weights sum to 1. With cover 0.45 it subtracts 0.55, so noise of
    /// 0.5 everywhere gives (0)·2.6+0.5−0.55 = −0.05, which is no cloud. For d = 4 the four depth
    /// taps fall at offsets 1 and 3 inside the block, and each open tap adds 0.25.
    /// </summary>
    const string MaskCode = """
        #version 450

        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

        layout(set = 0, binding = 0) uniform sampler2D depth_texture;
        layout(rgba16f, set = 0, binding = 1) uniform restrict writeonly image2D mask_image;
        layout(set = 0, binding = 2) uniform sampler2D cloud_noise;

        // What this step needs of the scene, set each frame.
        layout(set = 0, binding = 3, std140) uniform Scene {
            // The eye in the world, and (w) how far inside the cloud deck it is, 0 to 1: inside, a grey nothing hides the
            // suns.
            vec4 eye;

            // The camera's right and up, scaled by the tangents of half the view's width and height, and the way it looks.
            vec4 right;
            vec4 up;
            vec4 forward;

            // The way towards each sun, and (w) 1 while its shafts are drawn.
            vec4 sun;
            vec4 second;

            // How far the pattern's big and middle sizes have drifted (see CloudDeck.Drift); its small size's, and the
            // deck's underside and top in metres; how much of the sky it covers, how much of a sun its thickness hides
            // (LightShafts.CloudExtinction), and where the cloud drawn fades out along the view, from and to, in metres.
            vec4 drift;
            vec4 deck;
            vec4 cloud;

            // (x) How many times its thickness a slanting view crosses the deck at the most.
            vec4 slant;

            // Each sun's shape the shafts stream from (see LightShafts): how much its disc counts (x the main sun's, y the
            // second's); its tight corona's sharpness and strength (the main sun's, then the second's); and the sharpness of
            // the wide glow round both (x), and its strength round each (y the main sun's, z the second's).
            vec4 discs;
            vec4 coronas;
            vec4 glows;

            // The way towards the large moon, and (w) 1 while its beams are drawn; its shape (how much its disc counts, its
            // corona's sharpness and strength, its wide glow's strength); its disc's radius and edge's width, as the sky
            // draws it (as chords: the straight line across a unit sphere).
            vec4 moon;
            vec4 moon_shape;
            vec4 moon_disc;
        } s;

        layout(push_constant, std430) uniform Params {
            // The mask's size, and the screen's.
            vec2 size;
            vec2 full;

            // How many of the screen's pixels each of its own covers, across and down.
            float downscale;
            float pad0;
            float pad1;
            float pad2;
        } p;

        // How blurred a size of the pattern is read at a distance, as the volume reads it.
        float blur(float t, float size) {
            return max(log2(t * 0.0015 * 512.0 / size), 0.0);
        }

        // How thick the cloud is over a point: none at 0 or below.
        float column(vec2 q, float t) {
            float big = textureLod(cloud_noise, q / 11000.0 + s.drift.xy, blur(t, 11000.0)).r;
            float middle = textureLod(cloud_noise, q / 3100.0 + s.drift.zw + vec2(0.37, 0.11), blur(t, 3100.0)).r;
            float small = textureLod(cloud_noise, q / 800.0 + s.deck.xy + vec2(0.71, 0.53), blur(t, 800.0)).r;
            return (big * 0.55 + middle * 0.3 + small * 0.15 - 0.5) * 2.6 + 0.5 - (1.0 - s.cloud.x);
        }

        // How much of the sky seen this way the deck lets through: its pattern read where the view crosses 0.3 and 0.7 of
        // its height (looking up into it from below, or down into it from above), counting the more the more slanting the
        // view through it, and only as far off as the cloud is drawn, past which a low sun shows under the deck's far edge.
        float through_cloud(vec3 dir) {
            if (abs(dir.y) < 1e-4) {
                return 1.0 - s.eye.w;
            }
            float thickness = 0.0;
            for (int i = 0; i < 2; i++) {
                float h = mix(s.deck.z, s.deck.w, 0.3 + 0.4 * float(i));
                float t = (h - s.eye.y) / dir.y;
                if (t > 0.0) {
                    thickness += max(column(s.eye.xz + dir.xz * t, t), 0.0) * (1.0 - smoothstep(s.cloud.z, s.cloud.w, t));
                }
            }
            float slant = min(1.0 / abs(dir.y), s.slant.x);
            return exp(-thickness * 0.5 * slant * s.cloud.y) * (1.0 - s.eye.w);
        }

        void main() {
            ivec2 at = ivec2(gl_GlobalInvocationID.xy);
            if (any(greaterThanEqual(at, ivec2(p.size)))) {
                return;
            }

            // The share of the screen's pixels here where nothing is drawn, so the sky is seen (the depth runs from 1 near
            // to 0 at the far plane): four of them, spread over the pixels this one covers.
            int d = int(p.downscale);
            ivec2 last = ivec2(p.full) - 1;
            float open = 0.0;
            for (int i = 0; i < 4; i++) {
                ivec2 f = min(at * d + (ivec2(i & 1, i >> 1) * 2 + 1) * d / 4, last);
                open += texelFetch(depth_texture, f, 0).r <= 0.0 ? 0.25 : 0.0;
            }

            // Each sun's shape seen this way: its disc as the sky draws it, its corona and its wide glow; and the moon's,
            // its disc edged as the sky's (by the chord from its middle).
            vec2 uv = (vec2(at * d) + 0.5 * float(d)) / p.full;
            vec3 dir = normalize(s.forward.xyz + (uv.x * 2.0 - 1.0) * s.right.xyz - (uv.y * 2.0 - 1.0) * s.up.xyz);
            float c1 = max(dot(dir, s.sun.xyz), 0.0);
            float c2 = max(dot(dir, s.second.xyz), 0.0);
            float sun = s.sun.w * (smoothstep(0.99935, 0.9997, c1) * s.discs.x + pow(c1, s.coronas.x) * s.coronas.y + pow(c1, s.glows.x) * s.glows.y);
            float second = s.second.w * (smoothstep(0.99979, 0.99988, c2) * s.discs.y + pow(c2, s.coronas.z) * s.coronas.w + pow(c2, s.glows.x) * s.glows.z);
            float moon = 0.0;
            if (s.moon.w > 0.0) {
                float c3 = max(dot(dir, s.moon.xyz), 0.0);
                float disc = 1.0 - smoothstep(s.moon_disc.x - 0.5 * s.moon_disc.y, s.moon_disc.x + 0.5 * s.moon_disc.y, length(dir - s.moon.xyz));
                moon = disc * s.moon_shape.x + pow(c3, s.moon_shape.y) * s.moon_shape.z + pow(c3, s.glows.x) * s.moon_shape.w;
            }
            if (open <= 0.0 || sun + second + moon < 1e-4) {
                imageStore(mask_image, at, vec4(0.0));
                return;
            }
            float through = open * through_cloud(dir);
            imageStore(mask_image, at, vec4(sun * through, second * through, moon * through, 0.0));
        }
        """;

    /// <summary>
    /// The blur pass gives each mask texel its own line. Each line takes n samples spaced (towards
    /// − uv)·reach/n apart, starts a jittered fraction of one step in, and multiplies each weight
    /// by decay. The sum is divided by n. Samples that land past the mask's edge read zero through
    /// the border sampler bound to it. A light whose on flag is 0 writes 0 to its channel.
    /// </summary>
    const string BlurCode = """
        #version 450

        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

        layout(set = 0, binding = 0) uniform sampler2D mask_texture;
        layout(rgba16f, set = 0, binding = 1) uniform restrict writeonly image2D blur_image;

        layout(push_constant, std430) uniform Params {
            // The blur's size, and each sun's and the moon's place on the screen (0 to 1 across it, down from its top).
            vec2 size;
            vec2 sun_uv;
            vec2 second_uv;
            vec2 moon_uv;

            // The samples a line, how far towards the sun they reach (a share of the way), and how much each weighs
            // against the one before.
            float samples;
            float reach;
            float decay;

            // 1 for each one whose shafts are drawn, 0 to skip its line.
            float sun_on;
            float second_on;
            float moon_on;
            float pad0;
            float pad1;
        } p;

        // Interleaved gradient noise: where along its first step each pixel's line starts, so the steps don't show as
        // rings round the sun (a fine grain instead, finer with more samples).
        float jitter(vec2 at) {
            return fract(52.9829189 * fract(dot(at, vec2(0.06711056, 0.00583715))));
        }

        // The mask's light along the line from a point towards a sun, nearer samples weighing more, so the light fades
        // along the shaft; averaged over the samples, so every level is as bright. Off the screen the mask is dark.
        float shaft(vec2 uv, vec2 towards, int channel, float start) {
            int n = int(p.samples);
            vec2 stride = (towards - uv) * p.reach / float(n);
            vec2 q = uv + stride * start;
            float weight = 1.0;
            float sum = 0.0;
            for (int i = 0; i < n; i++) {
                vec3 m = texture(mask_texture, q).rgb;
                sum += m[channel] * weight;
                weight *= p.decay;
                q += stride;
            }
            return sum / float(n);
        }

        void main() {
            ivec2 at = ivec2(gl_GlobalInvocationID.xy);
            if (any(greaterThanEqual(at, ivec2(p.size)))) {
                return;
            }
            vec2 uv = (vec2(at) + 0.5) / p.size;
            float start = jitter(vec2(at));
            float sun = p.sun_on > 0.5 ? shaft(uv, p.sun_uv, 0, start) : 0.0;
            float second = p.second_on > 0.5 ? shaft(uv, p.second_uv, 1, start) : 0.0;
            float moon = p.moon_on > 0.5 ? shaft(uv, p.moon_uv, 2, start) : 0.0;
            imageStore(blur_image, at, vec4(sun, second, moon, 0.0));
        }
        """;

    /// <summary>
    /// The composite pass reads the blurred mask at full resolution, which upsamples it bilinearly.
    /// It adds r, g and b times the three colours to the frame's colour in place and leaves alpha
    /// untouched.
    /// </summary>
    const string CompositeCode = """
        #version 450

        layout(local_size_x = 8, local_size_y = 8, local_size_z = 1) in;

        layout(rgba16f, set = 0, binding = 0) uniform restrict image2D colour_image;
        layout(set = 0, binding = 1) uniform sampler2D blur_texture;

        layout(push_constant, std430) uniform Params {
            // The screen's size.
            vec2 full;
            float pad0;
            float pad1;

            // Each sun's shafts' colour and the moon's (linear, as bright as they're drawn).
            vec4 sun_colour;
            vec4 second_colour;
            vec4 moon_colour;
        } p;

        void main() {
            ivec2 at = ivec2(gl_GlobalInvocationID.xy);
            if (any(greaterThanEqual(at, ivec2(p.full)))) {
                return;
            }
            vec3 shafts = texture(blur_texture, (vec2(at) + 0.5) / p.full).rgb;
            vec4 colour = imageLoad(colour_image, at);
            colour.rgb += shafts.r * p.sun_colour.rgb + shafts.g * p.second_colour.rgb + shafts.b * p.moon_colour.rgb;
            imageStore(colour_image, at, colour);
        }
        """;

    /// <summary>
    /// The Scene block is 16 std140 vec4s: 16 × 4 = 64 floats, which is 256 bytes. This must match
    /// the size the uniform buffer is created with and the order FillScene writes in.
    /// </summary>
    const int SceneFloats = 64; // the uniforms above, in floats

    /// <summary>
    /// Null until Compile finds a rendering device, and null again after Release.
    /// </summary>
    RenderingDevice _rd;
    Rid _maskShader, _maskPipeline, _blurShader, _blurPipeline, _compositeShader, _compositePipeline;
    /// <summary>
    /// Samplers: _nearest for depth, _linear for the composite's upsampling, _dark for the blur's
    /// reads of the mask, and _repeat (with mips) for the tiling noise. _scene is the uniform
    /// buffer behind the Scene block.
    /// </summary>
    Rid _nearest, _linear, _dark, _repeat, _scene;
    /// <summary>
    /// True only when all three pipelines compiled and the device resources exist. Release clears
    /// it.
    /// </summary>
    bool _ready;
    /// <summary>
    /// The screen size and downscale the mask and blur textures were made for. A change in either
    /// remakes them.
    /// </summary>
    Vector2I _madeFor;
    int _madeAt;
    /// <summary>
    /// Kept between frames and refilled in place, so packing the constants allocates nothing. Each
    /// byte array is four times its float array's length.
    /// </summary>
    readonly float[] _sceneFloats = new float[SceneFloats];
    readonly byte[] _sceneBytes = new byte[SceneFloats * 4];
    /// <summary>
    /// Push-constant blocks: 8 floats (32 bytes) for the mask and 16 floats (64 bytes) each for the
    /// blur and composite, laid out as their Params blocks.
    /// </summary>
    readonly float[] _maskFloats = new float[8], _blurFloats = new float[16], _compositeFloats = new float[16];
    readonly byte[] _maskBytes = new byte[8 * 4], _blurBytes = new byte[16 * 4], _compositeBytes = new byte[16 * 4];

    // Re-pointed at the current textures only when they change, so the frame doesn't free and rebuild the cached
    // binding sets every frame.
    readonly RDUniform _maskDepth = new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 };
    /// <summary>
    /// The mask pass's storage image, written with no sampler.
    /// </summary>
    readonly RDUniform _maskOut = new() { UniformType = RenderingDevice.UniformType.Image, Binding = 1 };
    /// <summary>
    /// The cloud noise that the column function reads at chosen mip levels.
    /// </summary>
    readonly RDUniform _maskNoise = new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 2 };
    /// <summary>
    /// Given the scene buffer once in Compile and never re-pointed.
    /// </summary>
    readonly RDUniform _maskScene = new() { UniformType = RenderingDevice.UniformType.UniformBuffer, Binding = 3 };
    /// <summary>
    /// The blur pass reads the mask here and writes the shafts to its image.
    /// </summary>
    readonly RDUniform _blurIn = new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 0 };
    readonly RDUniform _blurOut = new() { UniformType = RenderingDevice.UniformType.Image, Binding = 1 };
    /// <summary>
    /// The composite pass reads and writes the frame's colour layer here and samples the blur.
    /// </summary>
    readonly RDUniform _compositeColour = new() { UniformType = RenderingDevice.UniformType.Image, Binding = 0 };
    readonly RDUniform _compositeIn = new() { UniformType = RenderingDevice.UniformType.SamplerWithTexture, Binding = 1 };
    /// <summary>
    /// Filled once in the constructor, in binding order.
    /// </summary>
    readonly Godot.Collections.Array<RDUniform> _maskUniforms = [], _blurUniforms = [], _compositeUniforms = [];
    /// <summary>
    /// The texture each of the seven slots was last pointed at, indexed as in the calls to Point.
    /// The slots start as default Rids, so every slot is filled on the first frame.
    /// </summary>
    readonly Rid[] _pointedAt = new Rid[7];

    /// <summary>
    /// Both textures live under this one context, so clearing it frees them together before they
    /// are remade.
    /// </summary>
    static readonly StringName Context = "light_shafts";
    static readonly StringName MaskName = "mask";
    static readonly StringName BlurName = "blur";

    /// <summary>
    /// Runs once on the render thread. It compiles the three passes and, only if all three succeed,
    /// makes the samplers and the scene buffer.
    /// </summary>
    void Compile()
    {
        _rd = RenderingServer.GetRenderingDevice();
        // Without a RenderingDevice there are no compute passes. Everything stays unmade and
        // _ready stays false.
        if (_rd == null)
        {
            return;
        }

        (_maskShader, _maskPipeline) = CompileStep(MaskCode, "mask");
        (_blurShader, _blurPipeline) = CompileStep(BlurCode, "blur");
        (_compositeShader, _compositePipeline) = CompileStep(CompositeCode, "composite");
        // A step that fails to compile leaves its Rids invalid, so one failure turns off the whole
        // effect.
        _ready = _maskPipeline.IsValid && _blurPipeline.IsValid && _compositePipeline.IsValid;
        if (!_ready)
        {
            return;
        }

        const RenderingDevice.SamplerRepeatMode edge = RenderingDevice.SamplerRepeatMode.ClampToEdge;
        const RenderingDevice.SamplerFilter filter = RenderingDevice.SamplerFilter.Linear;
        // Default sampler state, used for the depth texture. The mask pass reads depth only
        // through texelFetch.
        _nearest = _rd.SamplerCreate(new RDSamplerState());
        _linear = _rd.SamplerCreate(new RDSamplerState { MinFilter = filter, MagFilter = filter, RepeatU = edge, RepeatV = edge });

        // Reads off the mask's edge are dark.
        const RenderingDevice.SamplerRepeatMode clamp = RenderingDevice.SamplerRepeatMode.ClampToBorder;
        _dark = _rd.SamplerCreate(new RDSamplerState { MinFilter = filter, MagFilter = filter, RepeatU = clamp, RepeatV = clamp, BorderColor = RenderingDevice.SamplerBorderColor.FloatTransparentBlack });
        // Needs a mip filter because the mask's column function picks a mip level from distance.
        // Repeat lets the world-scaled noise coordinates tile.
        _repeat = _rd.SamplerCreate(new RDSamplerState { MinFilter = filter, MagFilter = filter, MipFilter = filter, RepeatU = RenderingDevice.SamplerRepeatMode.Repeat, RepeatV = RenderingDevice.SamplerRepeatMode.Repeat });

        // 256 bytes, which is the 64 floats of the Scene block.
        _scene = _rd.UniformBufferCreate(256);
        _maskScene.AddId(_scene);
    }

    // Returns the shader and its pipeline, or, complaining, none on a compile error.
    (Rid, Rid) CompileStep(string code, string name)
    {
        // Compiles the GLSL compute source to SPIR-V on the device.
        RDShaderSpirV spirv = _rd.ShaderCompileSpirVFromSource(new RDShaderSource { Language = RenderingDevice.ShaderLanguage.Glsl, SourceCompute = code }, true);
        if (!string.IsNullOrEmpty(spirv.CompileErrorCompute))
        {
            GD.PrintErr($"The light shafts' {name} step didn't compile, so no shafts are drawn: {spirv.CompileErrorCompute}");
            // Invalid Rids for both the shader and the pipeline. Compile treats this as not ready.
            return default;
        }

        Rid shader = _rd.ShaderCreateFromSpirV(spirv, $"Light shafts: {name}");
        // A compute pipeline with no specialization constants.
        return (shader, _rd.ComputePipelineCreate(shader, []));
    }

    // Draws nothing until compiled, or while no light's shafts would show.
    public override void _RenderCallback(int effectCallbackType, RenderData renderData)
    {
        // Skips any other callback type and frames without RD scene buffers or scene data.
        if (!_ready || effectCallbackType != (int)EffectCallbackTypeEnum.PostTransparent || renderData.GetRenderSceneBuffers() is not RenderSceneBuffersRD buffers || renderData.GetRenderSceneData() is not { } scene)
        {
            return;
        }

        Transform3D camera = scene.GetCamTransform();
        Projection projection = scene.GetCamProjection();
        (Vector2 sunUv, float sunAmount) = Place(SunTowards, camera, projection);
        (Vector2 secondUv, float secondAmount) = Place(SecondTowards, camera, projection);
        (Vector2 moonUv, float moonAmount) = Place(MoonTowards, camera, projection);
        // Each colour is scaled by its light's Amount from Place, so a light facing away (Amount
        // 0) becomes black.
        Color sun = SunColour * sunAmount, second = SecondColour * secondAmount, moon = MoonColour * moonAmount;
        // These flags gate both the shader work for each light and the early return below.
        bool sunOn = sun.R + sun.G + sun.B > 0.0001f, secondOn = second.R + second.G + second.B > 0.0001f, moonOn = moon.R + moon.G + moon.B > 0.0001f;

        Vector2I size = buffers.GetInternalSize();
        // Nothing to draw if no light is on, the internal size is zero, or there is no cloud
        // noise.
        if ((!sunOn && !secondOn && !moonOn) || size.X == 0 || size.Y == 0 || !Noise.IsValid)
        {
            return;
        }
        // Turns the RenderingServer texture into a RenderingDevice texture id for binding. An
        // invalid id also skips the frame.
        Rid noise = RenderingServer.TextureGetRdTexture(Noise);
        if (!noise.IsValid)
        {
            return;
        }

        // The clamp keeps the divisions below away from zero.
        int downscale = Math.Max(Settings.Downscale, 1);
        // Rounds up, so the mask covers every screen pixel. For example, 1919×1080 at downscale 2
        // gives 960×540.
        Vector2I masked = new((size.X + downscale - 1) / downscale, (size.Y + downscale - 1) / downscale);
        // Also remakes the textures if the buffers no longer hold them.
        if (size != _madeFor || downscale != _madeAt || !buffers.HasTexture(Context, MaskName))
        {
            if (buffers.HasTexture(Context, MaskName))
            {
                buffers.ClearContext(Context);
            }
            RenderingDevice.DataFormat format = RenderingDevice.DataFormat.R16G16B16A16Sfloat;
            // Sampling lets the next pass read the texture, and storage lets its own pass write
            // it.
            const uint usage = /*sampling*/ 1 + /*storage*/ 8;
            buffers.CreateTexture(Context, MaskName, format, usage, RenderingDevice.TextureSamples.Samples1, masked, 1, 1, true);
            buffers.CreateTexture(Context, BlurName, format, usage, RenderingDevice.TextureSamples.Samples1, masked, 1, 1, true);
            _madeFor = size;
            _madeAt = downscale;
        }

        // Packs the Scene block into _sceneBytes. The downscale and screen height are needed only
        // for the moon disc's edge width.
        FillScene(camera, projection, sunOn, secondOn, moonOn, downscale, size.Y);
        // Uploads all 256 bytes each frame.
        _rd.BufferUpdate(_scene, 0, (uint)_sceneBytes.Length, _sceneBytes);

        Rid mask = buffers.GetTexture(Context, MaskName), blur = buffers.GetTexture(Context, BlurName);

        // Mask size, screen size and downscale, then three pad floats to make 8.
        Fill(_maskFloats, _maskBytes, masked.X, masked.Y, size.X, size.Y, downscale, 0, 0, 0);

        // Reach is 0.9, so each line covers 90% of the way to its light. The on flags repeat the
        // ones sent in the Scene block.
        Fill(_blurFloats, _blurBytes, masked.X, masked.Y, sunUv.X, sunUv.Y, secondUv.X, secondUv.Y,
            moonUv.X, moonUv.Y, Settings.Samples, 0.9f, Brarato.Core.Display.LightShafts.Decay(Settings.Samples), sunOn ? 1 : 0, secondOn ? 1 : 0, moonOn ? 1 : 0, 0, 0);

        // Screen size, two pads, then the three colours as vec4s with w = 0.
        Fill(_compositeFloats, _compositeBytes, size.X, size.Y, 0, 0,
            sun.R, sun.G, sun.B, 0, second.R, second.G, second.B, 0, moon.R, moon.G, moon.B, 0);

        // One 8×8 group per tile, rounded up. At 960×540 that is 120×68 groups; at 1920×1080 the
        // composite takes 240×135.
        uint groupsX = (uint)((masked.X + 7) / 8), groupsY = (uint)((masked.Y + 7) / 8);
        uint screenX = (uint)((size.X + 7) / 8), screenY = (uint)((size.Y + 7) / 8);
        // The mask and blur textures are shared by all views, so each view runs all three passes
        // before the next view reuses them.
        for (uint view = 0; view < buffers.GetViewCount(); view++)
        {
            // This view's colour and depth layers.
            Rid colour = buffers.GetColorLayer(view), depth = buffers.GetDepthLayer(view);

            // Point rebuilds a slot's ids only when its texture differs from last time. Across
            // frames of one size, only the per-view layers can trigger a change.
            Point(0, _maskDepth, _nearest, depth);
            Point(1, _maskOut, default, mask);
            Point(2, _maskNoise, _repeat, noise);
            // The blur reads the mask through _dark, so samples past its edge count as no light.
            Point(3, _blurIn, _dark, mask);
            Point(4, _blurOut, default, blur);
            Point(5, _compositeColour, default, colour);
            // Bilinear, clamped upsampling of the downscaled shafts to the full screen.
            Point(6, _compositeIn, _linear, blur);

            // Mask, then blur, then composite, each in its own compute list. Each pass reads what
            // the one before wrote.
            Dispatch(_maskShader, _maskPipeline, _maskUniforms, _maskBytes, groupsX, groupsY);
            Dispatch(_blurShader, _blurPipeline, _blurUniforms, _blurBytes, groupsX, groupsY);
            Dispatch(_compositeShader, _compositePipeline, _compositeUniforms, _compositeBytes, screenX, screenY);
        }
    }

    // Where, over the picture, a way's light falls (uv 0 to 1, left to right and top to bottom), with how much of its
    // colour's there to show: none while its way's towards the back.
    static (Vector2 Uv, float Amount) Place(Vector3 towards, Transform3D camera, Projection projection)
    {
        // Puts the way into camera space, where the camera looks down −Z.
        Vector3 viewed = camera.Basis.Inverse() * towards;
        // A way beside or behind the camera has no place on the screen. It gets zero uv and zero
        // amount.
        if (viewed.Z >= -1e-4f)
        {
            return (Vector2.Zero, 0);
        }
        // A perspective projection divided by depth. Straight ahead, (0,0,−1), gives (0.5, 0.5).
        // With |X.X| = 1, a way 45° to the right gives x/−z = 1, so u = 1, the right edge. v grows
        // downwards, so the sign on y is flipped.
        Vector2 uv = new(0.5f + 0.5f * Mathf.Abs(projection.X.X) * viewed.X / -viewed.Z, 0.5f - 0.5f * Mathf.Abs(projection.Y.Y) * viewed.Y / -viewed.Z);

        // uv may fall outside 0 to 1 here. Outside and Reaching turn its place into the light's
        // Amount.
        float outside = Brarato.Core.Display.LightShafts.Outside(uv.X, uv.Y);
        return (uv, Brarato.Core.Display.LightShafts.Reaching(outside));
    }

    // The scene the mask pass reads: the eye in the world (and how deep in the cloud deck it is), the camera's way of
    // looking, each sun's way and shape, the pattern's drift, the deck's underside and top, its cover and extinction,
    // where the cloud fades out, the slant limit, and the large moon's way, shape and disc.
    void FillScene(Transform3D camera, Projection projection, bool sunOn, bool secondOn, bool moonOn, int downscale, int height)
    {
        // Writes a vector and a w into four consecutive floats, which is one std140 vec4.
        void Set(float[] into, int i, Vector3 v, float w) { into[i] = v.X; into[i + 1] = v.Y; into[i + 2] = v.Z; into[i + 3] = w; }
        Vector3 eye = camera.Origin;
        // The camera's axes divided by the projection's scale factors. The shader adds these,
        // times the pixel's −1 to 1 offset, to forward to get the pixel's view direction.
        Vector3 right = camera.Basis.X.Normalized() / Mathf.Abs(projection.X.X);
        Vector3 up = camera.Basis.Y.Normalized() / Mathf.Abs(projection.Y.Y);
        Vector3 forward = -camera.Basis.Z.Normalized();

        float[] f = _sceneFloats;
        // The w value is the shader's eye.w: how far inside the cloud deck the eye is. It dims the
        // sky behind the lights.
        Set(f, 0, eye, CloudDeck.Inside(eye.Y));
        Set(f, 4, right, 0);
        Set(f, 8, up, 0);
        Set(f, 12, forward, 0);
        Set(f, 16, SunTowards, sunOn ? 1 : 0);
        Set(f, 20, SecondTowards, secondOn ? 1 : 0);
        (f[24], f[25], f[26], f[27]) = (Drift.X, Drift.Y, Drift.Z, Drift.W);
        (f[28], f[29]) = (SmallDrift.X, SmallDrift.Y);
        (f[30], f[31]) = (2100, 2260);
        (f[32], f[33]) = (0.45f, 20);
        (f[34], f[35]) = (CloudFadesOut.X, CloudFadesOut.Y);
        (f[36], f[37], f[38], f[39]) = (4, 0, 0, 0);
        (f[40], f[41], f[42], f[43]) = (0.2f, 0.2f, 0, 0);
        (f[44], f[45], f[46], f[47]) = (900, 0.2f, 1600, 0.2f);
        (f[48], f[49], f[50], f[51]) = (40, 0.35f, 0.35f, 0);
        // The moon's way, with w as its on flag. The mask pass skips the moon's shape entirely
        // when this is 0.
        Set(f, 52, MoonTowards, moonOn ? 1 : 0);
        (f[56], f[57], f[58], f[59]) = (0.2f, 500, 0.25f, 0.35f);

        // A mask pixel's height as a chord, so the moon's disc edge is a pixel and a half wide.
        float pixel = 2 / Mathf.Abs(projection.Y.Y) / Math.Max(height, 1) * downscale;
        (f[60], f[61], f[62], f[63]) = (MoonDiscChord, 1.5f * pixel, 0, 0);
        // Copies all 64 floats, as bytes, into the buffer that is uploaded.
        Buffer.BlockCopy(f, 0, _sceneBytes, 0, _sceneBytes.Length);
    }

    /// <summary>
    /// Copies the values over the start of the float array, then the whole array into bytes. Every
    /// call passes exactly its block's float count, so no stale values from a longer earlier call
    /// remain.
    /// </summary>
    static void Fill(float[] floats, byte[] bytes, params ReadOnlySpan<float> values)
    {
        values.CopyTo(floats);
        Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
    }

    // Points a pass's texture slot at its texture; the ids are re-made only where the texture changed.
    void Point(int which, RDUniform uniform, Rid sampler, Rid texture)
    {
        if (_pointedAt[which] == texture)
        {
            return;
        }
        _pointedAt[which] = texture;
        uniform.ClearIds();
        if (sampler.IsValid)
        {
            uniform.AddId(sampler);
        }
        uniform.AddId(texture);
    }

    /// <summary>
    /// Runs one pass as its own compute list with one uniform set at set 0 and the given push
    /// constants.
    /// </summary>
    void Dispatch(Rid shader, Rid pipeline, Godot.Collections.Array<RDUniform> uniforms, byte[] constants, uint x, uint y)
    {
        // Looks up, or makes and caches, a uniform set for these uniforms' current ids. Because
        // Point leaves unchanged slots alone, the same set is found again each frame.
        Rid set = UniformSetCacheRD.GetCache(shader, 0, uniforms);
        long list = _rd.ComputeListBegin();
        _rd.ComputeListBindComputePipeline(list, pipeline);
        _rd.ComputeListBindUniformSet(list, set, 0);
        _rd.ComputeListSetPushConstant(list, constants, (uint)constants.Length);
        _rd.ComputeListDispatch(list, x, y, 1);
        _rd.ComputeListEnd();
    }

    /// <summary>
    /// Frees the shaders, samplers and scene buffer made on compiling, and stops drawing.
    /// </summary>
    public void Release()
    {
        // Cleared first, so the render callback draws nothing from here on, even if there is no
        // device.
        _ready = false;
        if (_rd == null)
        {
            return;
        }
        // Only the resources Compile made. Each is freed only if it is valid, so a half-finished
        // compile is handled too.
        foreach (Rid rid in new[] { _maskShader, _blurShader, _compositeShader, _nearest, _linear, _dark, _repeat, _scene })
        {
            if (rid.IsValid)
            {
                _rd.FreeRid(rid);
            }
        }
        // With the device gone, a second Release returns early.
        _rd = null;
    }

    /// <summary>
    /// Frees the device resources when the effect is about to be deleted.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationPredelete)
        {
            Release();
        }
    }
}
