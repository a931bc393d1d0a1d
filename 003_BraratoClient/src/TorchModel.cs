/*
 * Builds a lit torch: a stick and charred head taken from item art or made from two boxes, a flame
 * quad drawn by a shared shader, and an optional omni light. Every torch shares the same static
 * materials and shader. Each frame, _Process advances the torch's own clock, adds its random
 * phase, and passes the sum to Flicker. The result scales the light's energy and the flame's
 * height together.
 */
using System;
using Godot;

namespace Brarato.Client;

/// <summary>
/// A lit torch: a thin wooden stick with a small charred head, a flame drawn on a quad above it, and an
/// optional warm light. The flame's shader turns the quad about the vertical to face the camera and
/// draws the flame's shape, core, glow and smoke over it with moving noise.
/// </summary>
public partial class TorchModel : Node3D
{
    /// <summary>
    /// Height of the fallback stick. Its box is centred at 0.21, half of 0.42, so it runs from the
    /// node's origin up to 0.42.
    /// </summary>
    public const float Length = 0.42f;

    private static readonly Color LightColour = new(1f, 0.74f, 0.48f);

    private static readonly StandardMaterial3D Stick = new()
    {
        AlbedoColor = new Color(0.36f, 0.25f, 0.15f),
        Roughness = 1f,
    };

    private static readonly StandardMaterial3D Charred = new()
    {
        AlbedoColor = new Color(0.12f, 0.09f, 0.07f),
        Roughness = 1f,
    };

    private const float FlameWide = 0.13f;
    private const float FlameHigh = 0.26f;
    /// <summary>
    /// Height of the flame quad's base. The charred head box spans 0.34 to 0.44 (centred at 0.39,
    /// 0.1 tall), so the flame rises from inside the head. At full height its top reaches 0.37 +
    /// 0.26 = 0.63.
    /// </summary>
    private const float FlameFrom = 0.37f;

    /// <summary>
    /// The vertex step turns the quad about the world vertical to face the camera. It keeps the
    /// lengths of the model matrix's first two columns, so the Scale set each frame still sizes it.
    /// The shader's phase comes from the torch's world XZ position on a 1/8-unit grid, not from
    /// _phase. The fragment step flips UV.y, so h runs from 0 at the base to 1 at the tip.
    /// </summary>
    private static readonly ShaderMaterial Fire = new()
    {
        Shader = new Shader
        {
            Code = """
                shader_type spatial;
                render_mode blend_premul_alpha, unshaded, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;

                varying float phase;

                // A cell corner's value from its whole-number place, worked in integers, so the cells either side of an
                // edge agree on it exactly (a sine hash of large numbers came out different for the same corner from the
                // two sides on the graphics card, and the flame showed straight seams along the cells' edges).
                float corner(ivec2 at) {
                    uvec2 q = uvec2(at + ivec2(32768));
                    uint h = (q.x * 1597334677u) ^ (q.y * 3812015801u);
                    h = (h ^ (h >> 16u)) * 2246822519u;
                    h ^= h >> 13u;
                    return float(h) / 4294967295.0;
                }

                float noise(vec2 p) {
                    ivec2 i = ivec2(floor(p));
                    vec2 f = fract(p);
                    vec2 u = f * f * (3.0 - 2.0 * f);
                    return mix(mix(corner(i), corner(i + ivec2(1, 0)), u.x), mix(corner(i + ivec2(0, 1)), corner(i + ivec2(1, 1)), u.x), u.y);
                }

                void vertex() {
                    vec3 up = vec3(0.0, 1.0, 0.0);
                    vec3 to_eye = INV_VIEW_MATRIX[3].xyz - MODEL_MATRIX[3].xyz;
                    vec3 side = normalize(cross(up, to_eye));
                    vec3 facing = cross(side, up);
                    float wide = length(MODEL_MATRIX[0].xyz);
                    float high = length(MODEL_MATRIX[1].xyz);
                    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(vec4(side * wide, 0.0), vec4(up * high, 0.0), vec4(facing, 0.0), MODEL_MATRIX[3]);
                    phase = fract(sin(dot(floor(MODEL_MATRIX[3].xz * 8.0), vec2(12.9898, 78.233))) * 43758.5453) * 50.0;
                }

                void fragment() {
                    float h = 1.0 - UV.y;
                    float t = TIME + phase;
                    float sway = (noise(vec2(h * 2.5 - t * 1.7, phase)) - 0.5) * 0.35 * h;
                    float x = (UV.x - 0.5 - sway) * 2.0;
                    float lick = noise(vec2(x * 2.2 + phase, h * 3.5 - t * 5.5));
                    float width = 0.85 * pow(max(1.0 - h, 0.0), 0.7) * smoothstep(0.0, 0.2, h) + 0.04;
                    float body = 1.0 - smoothstep(width * 0.45, width, abs(x) + (lick - 0.5) * 0.4 * h);
                    // The glow gives out towards the tip before the flame's body does: above it, smoke, a dark orange
                    // that hides a little of what's behind it and thins away (the glow fading over a bright sky had left
                    // the sky's blue showing through orange light, which came out pink).
                    float tip = h + (lick - 0.5) * 0.35;
                    float cut = 1.0 - smoothstep(0.82, 0.97, h);
                    float glow = (1.0 - smoothstep(0.45, 0.95, tip)) * cut;
                    float smoke = (1.0 - smoothstep(0.6, 1.05, tip)) * cut;
                    float core = (1.0 - smoothstep(0.0, width * 0.6, abs(x))) * (1.0 - smoothstep(0.08, 0.5, h));
                    vec3 flame = mix(vec3(0.95, 0.38, 0.07), vec3(1.0, 0.62, 0.18), 1.0 - smoothstep(0.15, 0.75, h));
                    float flicker = 0.85 + 0.3 * noise(vec2(t * 6.0, phase * 0.37));
                    float lit = body * glow;
                    float sooty = body * max(smoke - glow, 0.0);
                    ALBEDO = (flame * lit + vec3(1.0, 0.85, 0.55) * core * body * 1.2) * flicker + vec3(0.16, 0.07, 0.025) * sooty * 0.6;
                    ALPHA = clamp(lit * 0.85 + sooty * 0.6 + core * body * 0.15, 0.0, 1.0);
                }
                """,
        },
    };

    /// <summary>
    /// Hands out the shared Shader itself, so a change made through it reaches every torch's flame.
    /// </summary>
    public static Shader FlameShader => Fire.Shader;

    private readonly OmniLight3D _light;
    private readonly MeshInstance3D _flame;
    private readonly float _energy;
    private readonly float _phase;
    /// <summary>
    /// Seconds this torch has processed, starting at zero and summed from each frame's delta.
    /// </summary>
    private double _time;

    /// <summary>The stick and its head come from the item art for "torch" where there is one, else they are
    /// built from boxes here; the flame is always added over them. <paramref name="withLight"/> false leaves
    /// the light off the flame.</summary>
    public TorchModel(float range = 8f, float energy = 0.8f, bool withLight = true)
    {
        Name = "Torch";
        _energy = energy;
        // Both arguments are int, so the int overload is used: the phase is a whole number from 0
        // to 100, stored as float.
        _phase = GD.RandRange(0, 100);

        // When art is found, the boxes are skipped, but the flame still goes at FlameFrom whatever
        // the art's size.
        if (ItemArt.Instantiate("torch") is Node3D art)
        {
            AddChild(art);
        }
        else
        {
            AddChild(Part(new BoxMesh { Size = new Vector3(0.035f, Length, 0.035f) }, Stick, new Vector3(0f, 0.21f, 0f)));
            AddChild(Part(new BoxMesh { Size = new Vector3(0.07f, 0.1f, 0.07f) }, Charred, new Vector3(0f, 0.39f, 0f)));
        }

        // A unit quad offset up by half its height spans 0 to 1 above its origin. Scaling it
        // therefore grows it upward from FlameFrom.
        _flame = Part(new QuadMesh { Size = Vector2.One, CenterOffset = new Vector3(0f, 0.5f, 0f) }, Fire,
            new Vector3(0f, FlameFrom, 0f));
        _flame.Scale = new Vector3(FlameWide, FlameHigh, 1f);
        AddChild(_flame);

        // Returning here leaves _light null, which _Process checks before using it.
        if (!withLight)
        {
            return;
        }

        // At 0.52 the light sits inside the flame's span of 0.37 to 0.63.
        _light = new OmniLight3D
        {
            Name = "Light",
            LightColor = LightColour,
            LightEnergy = energy,
            LightSpecular = 0.3f,
            OmniRange = range,
            ShadowEnabled = false,
            Position = new Vector3(0f, 0.52f, 0f),
        };
        AddChild(_light);
    }

    public override void _Process(double delta)
    {
        _time += delta;
        // Flicker stays within 0.9 ± 0.11, that is 0.79 to 1.01.
        var scale = Flicker((float)_time + _phase);

        if (_light != null)
        {
            // With the default energy of 0.8, the light ranges from 0.8 × 0.79 ≈ 0.63 to 0.8 ×
            // 1.01 ≈ 0.81.
            _light.LightEnergy = _energy * scale;
        }

        // The height factor maps scale 0.79 to 0.847 and scale 1.01 to 0.913. The flame therefore
        // stands about 0.22 to 0.24 tall, always a little below FlameHigh, while its width stays
        // fixed.
        _flame.Scale = new Vector3(FlameWide, FlameHigh * (0.85f + 0.3f * (scale - 0.8f)), 1f);
    }

    /// <summary>The flicker's level at a time (seconds): three sines of different speeds laid over a level
    /// of 0.9, a slow one with two quicker ones over it. The light's energy is its own times this.</summary>
    public static float Flicker(float t) =>
        0.9f
        + 0.05f * MathF.Sin(t * 9.3f)
        + 0.035f * MathF.Sin(t * 23.1f + 1.7f)
        + 0.025f * MathF.Sin(t * 2.3f + 0.4f);

    /// <summary>
    /// Every part casts no shadow. MaterialOverride points at the shared static material, so no
    /// part has its own copy.
    /// </summary>
    private static MeshInstance3D Part(Mesh mesh, Material material, Vector3 position) => new()
    {
        Mesh = mesh,
        MaterialOverride = material,
        Position = position,
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
    };
}
