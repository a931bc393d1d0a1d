namespace Brarato.Client;

using Brarato.Core.Display;
using Brarato.Core.World;
using Godot;

/// <summary>
/// The clouds, in one of two kinds as the graphics level asks: a stack of flat sheets through the
/// deck drifting over the camera, or one slab marched through by a shader that reads the scene's
/// depth. Every size of the clouds' pattern drifts at its own speed (see CloudDeck.Drift), and both
/// kinds are lit by the sun by day and the large moon by night.
/// </summary>
public partial class CloudView : Node3D
{
    private static readonly StringName LevelName = "level";
    private static readonly StringName NoiseName = "noise";
    private static readonly StringName CoverageName = "coverage";
    private static readonly StringName SunDirName = "sun_dir";
    private static readonly StringName DriftBigName = "drift_big";
    private static readonly StringName DriftMiddleName = "drift_middle";
    private static readonly StringName DriftSmallName = "drift_small";
    private static readonly StringName DriftBillowsName = "drift_billows";
    private static readonly StringName LitName = "lit";
    private static readonly StringName HollowName = "hollow";
    private static readonly StringName ShadedName = "shaded";
    private static readonly StringName LightDirName = "light_dir";
    private static readonly StringName LightColourName = "light_colour";
    private static readonly StringName SecondSunName = "second_sun";
    private static readonly StringName SecondSunDirName = "second_sun_dir";
    private static readonly StringName SecondSunColourName = "second_sun_colour";
    private static readonly StringName LightSilverName = "light_silver";
    private static readonly StringName LightGName = "light_g";
    private const int Sheets = 12;
    private const float Reach = 24000f;

    // How the sun's light is scattered forward on the volume's cloud by day: the silver's share and
    // its lobe's g.
    public const float DaySilver = 0.15f;
    public const float DayG = 0.55f;

    private readonly ShaderMaterial[] _materials = new ShaderMaterial[Sheets];
    private readonly MeshInstance3D[] _sheets = new MeshInstance3D[Sheets];
    private NoiseTexture2D _noise;
    private Camera3D _camera;

    private MeshInstance3D _volume;
    private ShaderMaterial _volumeMaterial;
    private Vector3 _secondSunTowards = Vector3.Up;
    private Color _secondSunColour = Colors.Black;
    private NoiseTexture3D _billows;
    private bool _billowsReady;
    private (float Silver, float G) _moonGlow = (DaySilver, DayG);
    private (float Silver, float G) _glowTold = (DaySilver, DayG);

    private CloudMarch? _march;
    private bool _levelChosen;

    /// <summary>The noise both kinds' shaders read the clouds' pattern from.</summary>
    public Texture2D Noise => _noise;

    /// <summary>The span over which the active kind fades out far off: the flat deck's, or the
    /// volume's, which ends nearer.</summary>
    public (float From, float To) FadesOut => _march.HasValue
        ? (11200f, 16000)
        : (18000f, 23000);

    public override void _Ready()
    {
        _noise = new NoiseTexture2D
        {
            Width = 512,
            Height = 512,
            Seamless = true,
            GenerateMipmaps = true,
            Noise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth,
                Frequency = 0.006f,
                FractalOctaves = 4,
                Seed = 13,
            },
        };

        var shader = new Shader { Code = Haze.Into(CloudShader) };
        var mesh = new PlaneMesh { Size = new Vector2(48000f, 48000f) };
        for (var i = 0; i < Sheets; i++)
        {
            var level = i / (Sheets - 1f);
            _materials[i] = new ShaderMaterial { Shader = shader };
            _materials[i].SetShaderParameter(NoiseName, _noise);
            _materials[i].SetShaderParameter(LevelName, level);
            _materials[i].SetShaderParameter(CoverageName, 0.45f);

            _sheets[i] = new MeshInstance3D
            {
                Mesh = mesh,
                MaterialOverride = _materials[i],
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                // Each sheet at its height through the deck, from its underside to its top.
                Position = new Vector3(0f, Mathf.Lerp(2100f, 2260f, level), 0f),
            };
            AddChild(_sheets[i]);
        }
    }

    /// <summary>Chooses the kind (the flat sheets, or the marched volume) and how finely the volume
    /// is worked out, as the level asks; done afresh only when its answer changes.</summary>
    public void SetLevel(GraphicsLevel level)
    {
        var chosen = CloudDeck.March(level);
        if (_levelChosen && chosen == _march)
        {
            return;
        }

        _levelChosen = true;
        _march = chosen;
        foreach (var sheet in _sheets)
        {
            sheet.Visible = !chosen.HasValue;
        }

        if (!chosen.HasValue)
        {
            if (_volume != null)
            {
                _volume.Visible = false;
            }

            return;
        }

        if (_volume == null)
        {
            MakeVolume();
        }

        if (chosen.Value.Billows && _billows == null)
        {
            MakeBillows();
        }

        _volume.Visible = true;

        _volumeMaterial.SetShaderParameter("steps", chosen.Value.Steps);
        _volumeMaterial.SetShaderParameter("light_samples", chosen.Value.LightSamples);
        _volumeMaterial.SetShaderParameter("use_billows", chosen.Value.Billows && _billowsReady);
        _volumeMaterial.SetShaderParameter("fine_billows", chosen.Value.FineBillows);
    }

    /// <summary>Puts the clouds over the camera and sets their look for the time: how far each size
    /// of the pattern has drifted by `worldSeconds`, and their colours as the day turns. The sheets
    /// face the sun; the volume is lit by the sun by day and by the moon (`moonlight`) by night, and
    /// is hidden once `underground` says the camera is below the surface.</summary>
    public void Follow(Vector3 sun, Vector3 moon, Color moonlight, float daylight, float dusk, double worldSeconds, float underground)
    {
        _camera ??= GetViewport().GetCamera3D();
        if (_camera == null)
        {
            return;
        }

        var over = _camera.GlobalPosition;
        var lit = new Color(0.04f, 0.045f, 0.06f, 1f)
            .Lerp(new Color(0.92f, 0.92f, 0.92f, 1f), daylight)
            .Lerp(new Color(0.85f, 0.55f, 0.42f, 1f), dusk * 0.6f);
        var shade = new Color(0.02f, 0.022f, 0.03f, 1f)
            .Lerp(new Color(0.50f, 0.53f, 0.58f, 1f), daylight);
        var hollow = new Color(0.03f, 0.035f, 0.05f, 1f)
            .Lerp(new Color(0.56f, 0.63f, 0.74f, 1f), daylight);

        var (bx, bz) = CloudDeck.Drift(worldSeconds, 1);
        var (mx, mz) = CloudDeck.Drift(worldSeconds, 1.6);
        var (sx, sz) = CloudDeck.Drift(worldSeconds, 2.4);
        var big = new Vector2(bx, bz);
        var middle = new Vector2(mx, mz);
        var small = new Vector2(sx, sz);

        if (_march == null)
        {
            for (var i = 0; i < Sheets; i++)
            {
                _sheets[i].GlobalPosition = new Vector3(over.X, _sheets[i].GlobalPosition.Y, over.Z);
                _materials[i].SetShaderParameter(DriftBigName, big);
                _materials[i].SetShaderParameter(DriftMiddleName, middle);
                _materials[i].SetShaderParameter(DriftSmallName, small);
                _materials[i].SetShaderParameter(SunDirName, sun);
                _materials[i].SetShaderParameter(LitName, lit);
                _materials[i].SetShaderParameter(ShadedName, shade);
                _materials[i].SetShaderParameter(HollowName, hollow);
            }

            return;
        }

        // Below ground there's no sky to see, so the volume is hidden there.
        _volume.Visible = underground <= 0.5f;
        if (!_volume.Visible)
        {
            return;
        }

        // By day the sun lights it (its lit colour, strengthening as the sun rises); by night the
        // moon, fading in as the daylight goes, scattered as SetMoonGlow says.
        Vector3 glowSource;
        Color glow;
        (float Silver, float G) glowAim;
        if (daylight >= 0.1f)
        {
            glowSource = sun;
            glow = lit.SrgbToLinear() * Mathf.SmoothStep(0.1f, 0.3f, daylight);
            glowAim = (DaySilver, DayG);
        }
        else
        {
            glowSource = moon;
            glow = moonlight * (1f - daylight / 0.1f);
            glowAim = _moonGlow;
        }

        if (glowAim != _glowTold)
        {
            _glowTold = glowAim;
            _volumeMaterial.SetShaderParameter(LightSilverName, glowAim.Silver);
            _volumeMaterial.SetShaderParameter(LightGName, glowAim.G);
        }

        // The billows drift at their own speed.
        var (vx, vz) = CloudDeck.Drift(worldSeconds, 3);
        _volume.GlobalPosition = over;
        _volumeMaterial.SetShaderParameter(DriftBigName, big);
        _volumeMaterial.SetShaderParameter(DriftMiddleName, middle);
        _volumeMaterial.SetShaderParameter(DriftSmallName, small);
        _volumeMaterial.SetShaderParameter(DriftBillowsName, new Vector2(vx, vz));
        _volumeMaterial.SetShaderParameter(LightDirName, glowSource);
        _volumeMaterial.SetShaderParameter(LightColourName, new Vector3(glow.R, glow.G, glow.B));
        _volumeMaterial.SetShaderParameter(ShadedName, shade);
        _volumeMaterial.SetShaderParameter(HollowName, hollow);
    }

    /// <summary>Sets how the large moon's light is scattered forward on the volume's clouds by night:
    /// the silver's share and its lobe's g.</summary>
    public void SetMoonGlow(float silver, float g)
    {
        _moonGlow = (silver, g);
    }

    /// <summary>Points a second sun's light at the volume's clouds alongside the first: <c>towards</c>
    /// is the way to it and <c>colour</c> its light on the cloud; black switches it off.</summary>
    public void SetSecondSun(Vector3 towards, Color colour)
    {
        _secondSunTowards = towards;
        _secondSunColour = colour;
        if (_volumeMaterial != null)
        {
            LightSecondSun();
        }
    }

    private void LightSecondSun()
    {
        _volumeMaterial.SetShaderParameter(SecondSunName, _secondSunColour.R + _secondSunColour.G + _secondSunColour.B > 0f);
        _volumeMaterial.SetShaderParameter(SecondSunDirName, _secondSunTowards);
        _volumeMaterial.SetShaderParameter(SecondSunColourName, new Vector3(_secondSunColour.R, _secondSunColour.G, _secondSunColour.B));
    }

    private void MakeVolume()
    {
        _volumeMaterial = new ShaderMaterial { Shader = new Shader { Code = Haze.Into(VolumeShader) } };
        // Drawn before the other transparent materials.
        _volumeMaterial.RenderPriority = -127;
        _volumeMaterial.SetShaderParameter(NoiseName, _noise);
        _volumeMaterial.SetShaderParameter("base", 2100f);
        _volumeMaterial.SetShaderParameter("top", 2260f);
        _volumeMaterial.SetShaderParameter(CoverageName, 0.45f);
        LightSecondSun();

        _volume = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(2f, 2f) },
            MaterialOverride = _volumeMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // A quad's bounds sit around its origin; it's the whole screen wherever the camera is,
            // so widen its culling margin past any camera: it postprocesses the screen, not the scene.
            ExtraCullMargin = 16384f,
            IgnoreOcclusionCulling = true,
            Visible = false,
        };
        AddChild(_volume);
    }

    /// <summary>The volume's billow noise: a 3-D cellular noise, made once, when it's first
    /// needed.</summary>
    private void MakeBillows()
    {
        _billows = new NoiseTexture3D
        {
            Width = 64,
            Height = 64,
            Depth = 64,
            Seamless = true,
            // Inverted: the shapes' lumps are the noise's valleys, here where density rises.
            Invert = true,
            Noise = new FastNoiseLite
            {
                NoiseType = FastNoiseLite.NoiseTypeEnum.Cellular,
                Frequency = 0.05f,
                FractalType = FastNoiseLite.FractalTypeEnum.Fbm,
                FractalOctaves = 3,
                CellularReturnType = FastNoiseLite.CellularReturnTypeEnum.Distance,
                Seed = 7,
            },
        };
        // Changes once the texture has generated: from then on the billows are used where the
        // level draws them.
        _billows.Changed += () =>
        {
            _billowsReady = true;
            _volumeMaterial.SetShaderParameter("use_billows", _march.HasValue && _march.Value.Billows);
        };
        _volumeMaterial.SetShaderParameter("billows", _billows);
    }

    // The flat clouds: each sheet one layer of the deck, its cloud thinning the higher it lies. Seen
    // from below the deck is the grey underside; from above, its sunlit tops and the blue-grey hollows
    // between them, shaded towards the sun where cloud piles up. `sun_dir` is the way the sunlight comes.
    private const string CloudShader = @"shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_mix, fog_disabled;

uniform sampler2D noise : repeat_enable, filter_linear_mipmap;
uniform sampler2D depth_texture : hint_depth_texture, filter_nearest;

// This sheet's height in the deck (0 the underside, 1 the top), and how much of the sky the cloud covers.
uniform float level = 0.0;
uniform float coverage = 0.72;
uniform vec3 sun_dir = vec3(0.0, 1.0, 0.0);

// How far each size of the pattern has drifted (see CloudDeck.Drift).
uniform vec2 drift_big = vec2(0.0);
uniform vec2 drift_middle = vec2(0.0);
uniform vec2 drift_small = vec2(0.0);

// Colours as the eye sees them: the sunlit top, its hollows lit only by the sky, and the shadowed underside.
uniform vec3 lit : source_color = vec3(0.92, 0.92, 0.92);
uniform vec3 hollow : source_color = vec3(0.56, 0.63, 0.74);
uniform vec3 shaded : source_color = vec3(0.50, 0.53, 0.58);

varying vec3 world_position;

// HAZE

void vertex() {
    world_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
}

// How thick the cloud is over a point, from the pattern's three sizes. The volume's masses() and column() read it
// alike, and so does the light shafts' mask (LightShafts), to know where the deck lets a sun through: keep the
// three in step.
float density(vec2 p) {
    float big = texture(noise, p / 11000.0 + drift_big).r;
    float middle = texture(noise, p / 3100.0 + drift_middle + vec2(0.37, 0.11)).r;
    float small = texture(noise, p / 800.0 + drift_small + vec2(0.71, 0.53)).r;
    return (big * 0.55 + middle * 0.3 + small * 0.15 - 0.5) * 2.6 + 0.5;
}

void fragment() {
    float d = density(world_position.xz);

    // Higher sheets need thicker cloud, so the deck mounds up where it's thick and thins to wisps at its edges.
    // Each sheet's edge wanders a little on its own, and a fine grain on screen blurs where it falls, so the
    // sheets don't show as bands seen edge-on.
    float wander = texture(noise, world_position.xz / 4200.0 + vec2(level * 0.61, level * 0.29)).r - 0.5;
    float grain = fract(sin(dot(FRAGCOORD.xy, vec2(12.9898, 78.233))) * 43758.5453) - 0.5;
    float need = (1.0 - coverage) + level * 0.32 + wander * 0.12;
    float alpha = smoothstep(need, need + 0.22, d + grain * 0.07) * mix(0.62, 0.38, level);

    // Seen from below it's the grey underside. From above, the mounds are sunlit and the hollows between them
    // blue-grey, and cloud piled up towards the sun shades what lies beyond it, so the tops billow rather than
    // lying flat and white like snow.
    vec2 towards = normalize(sun_dir.xz + vec2(1e-4)) * 300.0;
    float shadow = clamp((density(world_position.xz + towards) - d) * 2.5, 0.0, 0.5);
    bool underneath = CAMERA_POSITION_WORLD.y < world_position.y;
    vec3 colour = underneath ? shaded * (1.0 - 0.4 * shadow) : mix(hollow, lit, smoothstep(0.2, 1.0, level)) * (1.0 - shadow);

    // Soft where a sheet meets the mountainside rather than a hard line: how far behind the sheet the land is,
    // both measured along the view (not one along it and one straight out, which differ towards the screen's
    // edges). The OpenGL fallback keeps depth from 0 to 1 where the others keep it from -1 to 1.
    float depth = texture(depth_texture, SCREEN_UV).x;
#if CURRENT_RENDERER == RENDERER_COMPATIBILITY
    vec3 ndc = vec3(SCREEN_UV, depth) * 2.0 - 1.0;
#else
    vec3 ndc = vec3(SCREEN_UV * 2.0 - 1.0, depth);
#endif
    vec4 scene = INV_PROJECTION_MATRIX * vec4(ndc, 1.0);
    float behind = -scene.z / scene.w + VERTEX.z;
    alpha *= clamp(behind / 40.0, 0.0, 1.0);

    // The haze swallows cloud far off as it does the land, glowing towards the suns as it does there.
    vec4 h = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
    ALBEDO = mix(colour, h.rgb, h.a);
    ALPHA = alpha * (1.0 - smoothstep(18000.0, 23000.0, length(VERTEX.xz)));
}";

    // The volume's clouds: one slab between `base` and `top`, marched through along each pixel's view
    // as far as the scene's depth texture says the land or anything solid lies.
    private const string VolumeShader = @"shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, depth_test_disabled, blend_premul_alpha, fog_disabled, shadows_disabled;

uniform sampler2D depth_texture : hint_depth_texture, filter_nearest;
uniform sampler2D noise : repeat_enable, filter_linear_mipmap;
uniform sampler3D billows : repeat_enable, filter_linear;

// How finely it's worked out (see CloudDeck.March): steps along the view, samples towards the light, and billows.
uniform int steps = 24;
uniform int light_samples = 3;
uniform bool use_billows = false;
uniform bool fine_billows = false;

// The deck's underside and top in metres, and how much of the sky it covers.
uniform float base = 2100.0;
uniform float top = 2260.0;
uniform float coverage = 0.72;

// How far each size of the pattern has drifted (see CloudDeck.Drift).
uniform vec2 drift_big = vec2(0.0);
uniform vec2 drift_middle = vec2(0.0);
uniform vec2 drift_small = vec2(0.0);
uniform vec2 drift_billows = vec2(0.0);

// The light the clouds follow, the sun by day and the large moon by night: the way towards it, and its colour on
// the cloud (linear). And a second sun's, when one comes: skipped while there's none.
uniform vec3 light_dir = vec3(0.0, 1.0, 0.0);
uniform vec3 light_colour = vec3(0.57);

// How the light it follows is scattered forward (the silver's share and its lobe's g): by day SILVER and 0.55 below,
// by the moon from Moonlight low up more, in a tighter lobe, so thin cloud glows round it.
uniform float light_silver = 0.15;
uniform float light_g = 0.55;
uniform bool second_sun = false;
uniform vec3 second_sun_dir = vec3(0.0, 1.0, 0.0);
uniform vec3 second_sun_colour = vec3(0.0);

// The sky's light round the cloud: the blue-grey of the open sky over its tops, and the grey of the shade under it.
uniform vec3 hollow : source_color = vec3(0.56, 0.63, 0.74);
uniform vec3 shaded : source_color = vec3(0.50, 0.53, 0.58);

// How much light the cloud takes a metre (Beer's law) where it has thickened from its edge, and how many times as
// much in the thick of it: soft, thin edges seen from below, and solid mounds seen from above.
const float EXTINCTION = 0.025;
const float CORE = 3.0;

// Its shape: over the thinnest cloud it reaches this share of the deck up from the underside, and nearer the top
// as its column thickens (most of the way by this much more of the pattern); and it thickens from its edge to full
// over this much of the pattern.
const float LOWEST = 0.25;
const float RISE = 0.35;
const float EDGE = 0.2;

// Its billows: how deep they wear into it (a share of its density), and how big they are, in metres.
const float EROSION = 0.4;
const float BILLOW_METRES = 1200.0;

// The sun's or moon's light on it: the share scattered all ways (some reaches the eye whatever the angle); the
// forward silver of thin cloud before the light, kept faint; how much reaches its underside with the light high;
// how far apart the samples towards the light are, in metres; and how much darker its own shade is than its
// thickness alone makes it (light scattered on through thick cloud is lost to the eye).
const float SCATTER = 0.3;
const float SILVER = 0.15;
const float UNDERSIDE = 0.3;
const float LIGHT_STEP = 30.0;
const float SELF_SHADE = 1.5;

// The sky's light on it: how strong; from how far up its height (a share of it) it's the open sky's blue-grey
// rather than the shade's grey; how much cloud over a point shades it (against how much it takes from the view);
// and the least share left under the thickest.
const float SKY = 1.2;
const float OPEN_FROM = 0.6;
const float SKY_SHADE = 0.75;
const float SKY_FLOOR = 0.5;

// The march: how far it reaches, in metres (past where the far haze has hidden everything); its steps looking for
// cloud, as a share of its steps through it; and the longest step through cloud, in metres.
const float MARCH_METRES = 16000.0;
const float SEARCH_SHARE = 2.0;
const float LONGEST_STEP = 40.0;

// HAZE

void vertex() {
    // The quad covers the screen, whatever the camera.
    POSITION = vec4(VERTEX.xy, 0.5, 1.0);
}

// How blurred a size of the pattern (its mipmap level) is read at a distance, so far cloud doesn't sparkle: about a
// pixel's width there. Worked out here, since neighbouring pixels' steps fall far apart and the engine's own guess
// from them would blur everything.
float blur(float t, float size) {
    return max(log2(t * 0.0015 * 512.0 / size), 0.0);
}

// The cloud's masses over a point on the ground: the two larger sizes of the flat deck's pattern, changing over
// kilometres.
float masses(vec2 p, float t) {
    float big = textureLod(noise, p / 11000.0 + drift_big, blur(t, 11000.0)).r;
    float middle = textureLod(noise, p / 3100.0 + drift_middle + vec2(0.37, 0.11), blur(t, 3100.0)).r;
    return big * 0.55 + middle * 0.3;
}

// How thick the cloud is over a point, from its masses and the pattern's smallest size there, as the flat deck
// reads it: none at 0 or below. The light shafts' mask (LightShafts) copies this and masses(): keep them in step.
float column(float masses_here, vec2 p, float t) {
    float small = textureLod(noise, p / 800.0 + drift_small + vec2(0.71, 0.53), blur(t, 800.0)).r;
    return (masses_here + small * 0.15 - 0.5) * 2.6 + 0.5 - (1.0 - coverage);
}

// The cloud's shape at a point before its billows: how dense, from 0, and (in rise) how high it reaches over that
// point as a share of the deck. It rises from the underside as far as its column is thick, nearing the top only
// where it's thickest, so the tops mound rather than lying flat against it; soft at the underside, rounded over
// the top, and denser in the thick of it than at its thin edges.
float shape(vec3 p, float t, float masses_here, out float rise) {
    rise = 0.0;
    float h = (p.y - base) / (top - base);
    if (h < 0.0 || h > 1.0) {
        return 0.0;
    }
    float c = column(masses_here, p.xz, t);
    if (c <= 0.0) {
        return 0.0;
    }
    rise = LOWEST + (1.0 - LOWEST) * (1.0 - exp(-c / RISE));
    if (h >= rise) {
        return 0.0;
    }
    return smoothstep(0.0, EDGE, c) * mix(1.0, CORE, smoothstep(0.2, 0.6, c)) * smoothstep(0.0, 0.1, h) * smoothstep(0.0, 0.3 * rise + 0.05, rise - h);
}

// The shape's edges and tops worn into billows, where the level draws them (finer ones too, if asked and the level
// draws them): none where the shape has none.
float billowed(float d, vec3 p, bool finer) {
    if (!use_billows || d <= 0.0) {
        return d;
    }
    vec3 q = p / BILLOW_METRES + vec3(drift_billows.x, 0.0, drift_billows.y);
    float b = textureLod(billows, q, 0.0).r;
    if (finer && fine_billows) {
        b = b * 0.75 + textureLod(billows, q * 3.0 + vec3(0.31, 0.17, 0.59), 0.0).r * 0.25;
    }
    return max(d * (1.0 + EROSION * 0.6) - (1.0 - b) * EROSION, 0.0);
}

// How much of a light reaches a point in the cloud through the cloud between it and the light (Beer's law), from a
// few samples towards it. They lie close enough that the cloud's masses there are the point's own, so only the
// pattern's smallest size and the billows are read again for each.
float towards(vec3 p, vec3 to_light, float t, float masses_here) {
    float depth = 0.0;
    for (int i = 1; i <= light_samples; i++) {
        vec3 q = p + to_light * LIGHT_STEP * float(i);
        float rise;
        depth += billowed(shape(q, t, masses_here, rise), q, false);
    }
    return exp(-depth * LIGHT_STEP * EXTINCTION * SELF_SHADE);
}

// The light's share that reaches a point in the cloud seen along the view: some always, as light scattered all
// ways inside it; more looking towards the light, the silver of thin cloud before the sun (Henyey-Greenstein,
// forward, scaled to 1 straight at it); and, with the light high, less the further down the deck the point is,
// since a deck lit from above is lit mostly at its top and its underside lies in its own shade. The silver's share
// and its lobe's g are the light's own (the second sun's always SILVER and 0.55).
float scatter(float facing, vec3 to_light, float h, float silver, float g) {
    float forward = pow((1.0 - g) * (1.0 - g) / (1.0 + g * g - 2.0 * g * facing), 1.5);
    float overhead = smoothstep(0.0, 0.6, to_light.y);
    return (SCATTER + silver * forward) * mix(1.0, mix(UNDERSIDE, 1.0, h), overhead);
}

void fragment() {
    // The view's way through this pixel and how far off the land (or anything solid) is along it. The OpenGL
    // fallback keeps depth from 0 to 1 where the others keep it from -1 to 1. Where nothing's drawn, the depth is the
    // far plane's, which still gives the way.
    float depth = texture(depth_texture, SCREEN_UV).x;
#if CURRENT_RENDERER == RENDERER_COMPATIBILITY
    vec3 ndc = vec3(SCREEN_UV, depth) * 2.0 - 1.0;
#else
    vec3 ndc = vec3(SCREEN_UV * 2.0 - 1.0, depth);
#endif
    vec4 scene = INV_PROJECTION_MATRIX * vec4(ndc, 1.0);
    vec3 seen = scene.xyz / scene.w;
    float solid = length(seen);
    vec3 dir = normalize((INV_VIEW_MATRIX * vec4(seen, 0.0)).xyz);
    vec3 eye = CAMERA_POSITION_WORLD;

    // Where the view is in the slab of the deck: from where it enters (or the eye, inside it) to where it leaves,
    // meets the land, or reaches as far as the march goes.
    float t0 = 0.0;
    float t1 = MARCH_METRES;
    if (abs(dir.y) > 1e-5) {
        float ta = (base - eye.y) / dir.y;
        float tb = (top - eye.y) / dir.y;
        t0 = max(min(ta, tb), 0.0);
        t1 = max(ta, tb);
    } else if (eye.y < base || eye.y > top) {
        discard;
    }
    t1 = min(t1, min(solid, MARCH_METRES));
    if (t1 <= t0) {
        discard;
    }

    // Looking for cloud, long, even steps that read only its shape (cheap), each pixel's starting a different part of
    // a step along (interleaved gradient noise) so they don't show as bands. Meeting it, the march finds just where
    // between the last two steps (halving three times) and steps through the cloud from there in shorter steps, so
    // its surface is smooth rather than dithered by where the long steps happened to fall; out of its shape again
    // for a few steps, it looks with long steps again. The level's steps say how fine the steps through cloud are,
    // and how many there may be.
    float seg = (t1 - t0) / float(steps);
    float search = seg / SEARCH_SHARE;
    float fine = min(seg, LONGEST_STEP);
    float jitter = fract(52.9829189 * fract(dot(FRAGCOORD.xy, vec2(0.06711056, 0.00583715))));
    float facing = dot(dir, light_dir);
    float second_facing = dot(dir, second_sun_dir);
    vec3 colour = vec3(0.0);
    float through = 1.0;
    float weighted = 0.0;
    float t = t0 + jitter * search;
    bool inside = false;
    int empty = 0;
    int through_cloud = 0;
    for (int i = 0; i < steps * 6 && through_cloud < steps && t < t1; i++) {
        vec3 p = eye + dir * t;
        float here_masses = masses(p.xz, t);
        float rise;
        float d = shape(p, t, here_masses, rise);
        if (!inside) {
            if (d < 0.01) {
                t += search;
                continue;
            }
            float outside = max(t - search, t0);
            for (int k = 0; k < 3; k++) {
                float m = 0.5 * (outside + t);
                vec3 at_m = eye + dir * m;
                float m_masses = masses(at_m.xz, m);
                float m_rise;
                float m_d = shape(at_m, m, m_masses, m_rise);
                if (m_d < 0.01) {
                    outside = m;
                } else {
                    t = m;
                    p = at_m;
                    here_masses = m_masses;
                    d = m_d;
                    rise = m_rise;
                }
            }
            inside = true;
            empty = 0;
        }
        if (d < 0.01) {
            empty++;
            inside = empty < 3;
            t += inside ? fine : search;
            continue;
        }
        empty = 0;
        through_cloud++;
        d = billowed(d, p, true);

        // Fading out over the last stretch of the march, so the deck never ends in a line far off.
        d *= 1.0 - smoothstep(MARCH_METRES * 0.7, MARCH_METRES, t);
        if (d < 0.01) {
            t += fine;
            continue;
        }
        float h = clamp((p.y - base) / (top - base), 0.0, 1.0);
        float open = smoothstep(OPEN_FROM, 1.0, h / max(rise, 0.05));
        float overburden = exp(-max(rise - h, 0.0) * (top - base) * EXTINCTION * SKY_SHADE);
        vec3 here = mix(shaded, hollow, open) * SKY * mix(SKY_FLOOR, 1.0, overburden);
        here += light_colour * towards(p, light_dir, t, here_masses) * scatter(facing, light_dir, h, light_silver, light_g);
        if (second_sun) {
            here += second_sun_colour * towards(p, second_sun_dir, t, here_masses) * scatter(second_facing, second_sun_dir, h, SILVER, 0.55);
        }
        float a = 1.0 - exp(-d * EXTINCTION * fine);
        colour += through * a * here;
        weighted += through * a * t;
        through *= 1.0 - a;
        if (through < 0.02) {
            // Hidden behind enough cloud: the rest can't be seen.
            colour /= 1.0 - through;
            weighted /= 1.0 - through;
            through = 0.0;
            break;
        }
        t += fine;
    }
    float alpha = 1.0 - through;
    if (alpha < 0.002) {
        discard;
    }

    // Hazed at the cloud's mean distance along the view, as the land is, the suns' glow in it too.
    vec4 h = haze_seen(weighted / alpha, dir, 1.0);
    ALBEDO = mix(colour, h.rgb * alpha, h.a);
    ALPHA = alpha;
}";
}
