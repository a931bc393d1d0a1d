/*
 * Sets the client up when the node enters the scene tree. It first reads the command-line user
 * arguments, and some of them turn the run into a one-off tool: it prints a report or writes a
 * file, then quits before any game state is built. Otherwise it parses the settings and prepares
 * the window, controls and look. It then creates the game client and a long chain of view, effect
 * and panel nodes, adds each one as a child, and wires them to the client and to each other
 * through Initialize arguments, properties and events. Many nodes take earlier ones as inputs, so
 * the order of construction matters. It ends by applying the preferences and then either joining a
 * server at once or opening the join screen.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.Items;
using Brarato.Core.World;
using Brarato.Net;
using Brarato.Client;

namespace Brarato.Client;

public partial class Main : Node3D
{
    /// <summary>
    /// Runs the tool modes in a fixed order, and the first one whose argument is present wins. Each
    /// tool mode calls Quit and returns, so nothing after it is built. The item art switches are
    /// read before any tool mode, so --item-check sees them.
    /// </summary>
    public override void _Ready()
    {
        // Only the user arguments are read here, which in Godot are those given after "--" on the
        // command line. Every check below matches against this array.
        string[] args = OS.GetCmdlineUserArgs();
        // Both clocks are started before anything else, including the demo crash thread, so they
        // are already running when any later step fails.
        CrashLog.Start();
        FrameClock.Start();
        // The thread is not kept or joined. Its exception is thrown off the main thread, after
        // CrashLog.Start has already run.
        if (args.Contains("--demo=crash"))
        {
            new Thread(() => throw new InvalidOperationException("A crash on a background thread, asked for by --demo=crash.")).Start();
        }

        // The value after the prefix is parsed with the invariant culture. So "--item-sheen=0.5"
        // sets 0.5, while "--item-sheen=0,5" fails to parse and leaves ItemArt.Sheen as it was.
        // Only the first argument with the prefix is looked at.
        if (args.FirstOrDefault(a => a.StartsWith("--item-sheen=", StringComparison.Ordinal)) is { } sheenArg
            && float.TryParse(sheenArg["--item-sheen=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out float sheen))
        {
            ItemArt.Sheen = sheen;
        }
        // Read the same way as the sheen: the first matching argument, parsed with the invariant
        // culture, and left untouched when the value does not parse.
        if (args.FirstOrDefault(a => a.StartsWith("--item-highlight=", StringComparison.Ordinal)) is { } highlightArg
            && float.TryParse(highlightArg["--item-highlight=".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out float highlight))
        {
            ItemArt.HighlightCap = highlight;
        }
        // Assigned on every start rather than only when the argument is present. It is true only
        // for the exact argument "--item-light=engine"; any other value leaves it false.
        ItemArt.EngineLight = args.Contains("--item-light=engine");

        // A tool mode: it prints each problem ItemArt.Check reports, one line each, then quits. It
        // prints nothing when there are no problems.
        if (args.Contains("--item-check"))
        {
            foreach (var problem in ItemArt.Check()) GD.Print($"Item check: {problem}");
            GetTree().Quit();
            return;
        }

        // A tool mode: it feeds each shader source the client can build to Uniforms and prints how
        // many uniforms it returns, with their names joined by commas. Each variant gets its own
        // line, and the program quits after the last one.
        if (args.Contains("--shader-check"))
        {
            // The hair source holds a PASS line that is swapped for "#define CORE" or "#define
            // FRINGE" before use. That choice selects one of the #ifdef CORE branches, which give
            // different render modes and alpha handling.
            const string HairShader = "shader_type spatial;\r\nPASS\r\n#ifdef CORE\r\nrender_mode cull_disabled;\r\n#else\r\nrender_mode cull_disabled, blend_mix, depth_draw_never;\r\n#endif\r\n\r\n// Coverage from here up is the core's; the fringe draws below where the core's edge fades out.\r\nconst float CUT = 0.5;\r\nconst float FRINGE_BELOW = 0.75;\r\n\r\nuniform sampler2D atlas : source_color, filter_linear_mipmap_anisotropic;\r\nuniform sampler2D atlas_normal : hint_normal, filter_linear_mipmap_anisotropic;\r\nuniform float normal_depth = 0.8;\r\n// How much each of the atlas's smaller copies gains in coverage, from the one where a lock's strands\r\n// have merged (nearer, the fine single hairs of the brows and lashes are as sparse as they're drawn).\r\nuniform float far_coverage = 0.15;\r\nuniform float far_from_mip = 5.0;\r\nglobal uniform vec3 sky_sheen;\r\ninstance uniform float share = 1.0;\r\n\r\nconst vec3 LUMA = vec3(0.2126, 0.7152, 0.0722);\r\n\r\nvarying vec3 strand;\r\nvarying vec3 skin;\r\nvarying vec3 base;\r\nvarying float glow;\r\nvarying float pale;\r\n\r\nfloat hash(vec2 p) {\r\n    return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);\r\n}\r\n\r\nvec3 noise3(vec2 p) {\r\n    vec2 i = floor(p);\r\n    vec2 f = fract(p);\r\n    f = f * f * (3.0 - 2.0 * f);\r\n    vec3 a = vec3(hash(i), hash(i + 17.31), hash(i + 41.97));\r\n    vec3 b = vec3(hash(i + vec2(1.0, 0.0)), hash(i + vec2(18.31, 17.31)), hash(i + vec2(42.97, 41.97)));\r\n    vec3 c = vec3(hash(i + vec2(0.0, 1.0)), hash(i + vec2(17.31, 18.31)), hash(i + vec2(41.97, 42.97)));\r\n    vec3 d = vec3(hash(i + 1.0), hash(i + 18.31), hash(i + 42.97));\r\n    return mix(mix(a, b, f.x), mix(c, d, f.x), f.y);\r\n}\r\n\r\n// The light along a strand: square to the half-way line, shifted toward its root or tip.\r\nfloat lobe(vec3 along, vec3 normal, float shift, float power, vec3 half_way) {\r\n    float d = dot(normalize(along + normal * shift), half_way);\r\n    return pow(sqrt(clamp(1.0 - d * d, 0.0, 1.0)), power);\r\n}\r\n\r\nvoid fragment() {\r\n    vec4 picture = texture(atlas, UV);\r\n    vec2 size = vec2(textureSize(atlas, 0));\r\n    vec2 ddx = dFdx(UV * size);\r\n    vec2 ddy = dFdy(UV * size);\r\n    float mip = max(0.0, 0.5 * log2(max(dot(ddx, ddx), dot(ddy, ddy))));\r\n    // The card's own face (the normals it carries are the head's), and how square to the eye it is.\r\n    vec3 face = normalize(cross(dFdx(VERTEX), dFdy(VERTEX)));\r\n    float coverage = clamp(picture.a * (1.0 + far_coverage * max(0.0, mip - far_from_mip)), 0.0, 1.0) * smoothstep(0.08, 0.34, abs(dot(face, VIEW)));\r\n#ifdef CORE\r\n    ALPHA = coverage;\r\n    ALPHA_SCISSOR_THRESHOLD = CUT;\r\n    ALPHA_ANTIALIASING_EDGE = 0.25;\r\n    ALPHA_TEXTURE_COORDINATE = UV * size;\r\n#else\r\n    if (coverage >= FRINGE_BELOW || coverage < 0.004) {\r\n        discard;\r\n    }\r\n    ALPHA = coverage;\r\n#endif\r\n\r\n    base = picture.rgb * COLOR.rgb;\r\n    ALBEDO = base;\r\n    SPECULAR = 0.0;\r\n    ROUGHNESS = 0.6;\r\n    // Shaded as the head under it is, from either side of the card.\r\n    skin = FRONT_FACING ? NORMAL : -NORMAL;\r\n    NORMAL = skin;\r\n    NORMAL_MAP = texture(atlas_normal, UV).rgb;\r\n    NORMAL_MAP_DEPTH = normal_depth;\r\n\r\n    // The strand's way from root to tip: up the atlas, against v. The binormal mostly runs along v; where a\r\n    // card's turned over it runs against it, so its sign is taken from how v itself runs across the card.\r\n    vec3 b = normalize(BINORMAL);\r\n    vec3 across = dFdy(VERTEX) * dFdx(UV.x) - dFdx(VERTEX) * dFdy(UV.x);\r\n    float det = dFdx(UV.x) * dFdy(UV.y) - dFdx(UV.y) * dFdy(UV.x);\r\n    float way = dot(b, across) * det < 0.0 ? 1.0 : -1.0;\r\n    strand = normalize(way * b + (noise3(UV * vec2(680.0, 200.0) + COLOR.r * 61.0) - 0.5) * 0.4 * 0.22);\r\n\r\n    // Only the lighter strands shine, by the card's share (none on the solid pieces' tiles).\r\n    bool solid = UV.x > 0.9214 && UV.x < 0.9380 && UV.y > 0.2495 && UV.y < 0.5005;\r\n    float own = solid ? 0.0 : share;\r\n    float lum = dot(base, LUMA);\r\n    glow = clamp((lum / 0.035 - 0.45) * 1.8, 0.0, 1.5) * own;\r\n    pale = smoothstep(0.5, 0.9, own);\r\n\r\n    // The sky's sheen: a strand mirrors a ring of directions round itself (as far from its line as the eye\r\n    // is, on the other side); the sheen is the share of that ring that's sky.\r\n    vec3 up = normalize((VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz);\r\n    float tv = dot(strand, VIEW);\r\n    float tz = dot(strand, up);\r\n    float ring = clamp(-tv * tz / (sqrt(max(1.0 - tv * tv, 0.0)) * sqrt(max(1.0 - tz * tz, 0.0)) + 1e-4), -1.0, 1.0);\r\n    float overhead = smoothstep(-0.5, 0.9, dot(skin, up));\r\n    vec3 sheen = base / (lum + 0.004) * 0.6 + 0.4;\r\n    EMISSION = sky_sheen * 0.45 * sheen * (acos(-ring) / PI) * 0.06 * overhead * glow;\r\n}\r\n\r\nvoid light() {\r\n    DIFFUSE_LIGHT += max(dot(NORMAL, LIGHT), 0.0) * ATTENUATION * LIGHT_COLOR / PI;\r\n    if (glow > 0.0) {\r\n        vec3 h = normalize(LIGHT + VIEW);\r\n        float lit = smoothstep(-0.15, 0.40, dot(skin, LIGHT));\r\n        vec3 shine = vec3(1.0, 0.95, 0.88) * (lobe(strand, NORMAL, -0.10, 22.0, h) * 0.16 * pale)\r\n            + base * (lobe(strand, NORMAL, 0.20, 7.0, h) * 1.6);\r\n        // As bright against the hair's own light as under the stills' sun of 4.2.\r\n        SPECULAR_LIGHT += shine * (lit * glow / 4.2) * ATTENUATION * LIGHT_COLOR;\r\n    }\r\n}";

            // Texture variety is the outer loop, and two reports sit inside it. The chunk shader
            // is reported for every pair of texture detail and surface shine, and the far land for
            // every water level with its shine held at Flat.
            foreach (GraphicsLevel variety in Enum.GetValues<GraphicsLevel>())
            {
                foreach (GraphicsLevel detail in Enum.GetValues<GraphicsLevel>())
                    foreach (GraphicsLevel shine in Enum.GetValues<GraphicsLevel>())
                    {
                        // The last argument is false for every chunk variant checked here.
                        var used = Uniforms(ChunkRenderer.ShaderCode(detail, variety, shine, false));
                        GD.Print($"Shader check: texture detail {GraphicsLevels.Word(detail)}, texture variety {GraphicsLevels.Word(variety)}, surface shine {GraphicsLevels.Word(shine)}: {used.Count} uniforms ({string.Join(", ", used)}).");
                    }
                foreach (GraphicsLevel lakes in Enum.GetValues<GraphicsLevel>())
                {
                    // The far land's third level is fixed at Flat here. The loop further down
                    // varies that level instead, with variety and water held at Best.
                    var used = Uniforms(FarLandView.ShaderCode(variety, lakes, GraphicsLevel.Flat));
                    GD.Print($"Shader check: the far land at texture variety {GraphicsLevels.Word(variety)}, water {GraphicsLevels.Word(lakes)}: {used.Count} uniforms ({string.Join(", ", used)}).");
                }
            }
            // Water is only checked at levels above Flat. Each such level prints four variants:
            // plain water, the far land's high lakes (second argument true), and the sources with
            // the "FALL_SHEET" and "RIVER_RIBBON" names passed as the third argument.
            foreach (GraphicsLevel height in Enum.GetValues<GraphicsLevel>().Where(l => l > GraphicsLevel.Flat))
            {
                var props = Uniforms(WaterMaterial.ShaderCode(height, false, null));
                GD.Print($"Shader check: the water at {GraphicsLevels.Word(height)}: {props.Count} uniforms ({string.Join(", ", props)}).");
                var high = Uniforms(WaterMaterial.ShaderCode(height, true, null));
                GD.Print($"Shader check: the far land's high lakes at water {GraphicsLevels.Word(height)}: {high.Count} uniforms ({string.Join(", ", high)}).");
                var fallSheet = Uniforms(WaterMaterial.ShaderCode(height, false, "FALL_SHEET"));
                GD.Print($"Shader check: a waterfall's sheet at water {GraphicsLevels.Word(height)}: {fallSheet.Count} uniforms ({string.Join(", ", fallSheet)}).");
                var ribbon = Uniforms(WaterMaterial.ShaderCode(height, false, "RIVER_RIBBON"));
                GD.Print($"Shader check: a river's ribbon at water {GraphicsLevels.Word(height)}: {ribbon.Count} uniforms ({string.Join(", ", ribbon)}).");
            }
            // The sky's source is a single property, so it gives one line. The star source that
            // follows is an inline string.
            var skyKeys = Uniforms(SkyView.ShaderCode);
            GD.Print($"Shader check: the sky: {skyKeys.Count} uniforms ({string.Join(", ", skyKeys)}).");
            var starKeys = Uniforms("shader_type spatial;\r\nrender_mode unshaded, blend_add, depth_draw_never, cull_disabled, fog_disabled, shadows_disabled;\r\n\r\n// The sky's turn (celestial ways to the sky's, see NightSky), and which stars show: the faintest magnitude shown\r\n// (StarLook.Limit) and how much of the sky is seen at all (none deep underground).\r\nuniform mat3 sky_turn = mat3(1.0);\r\nuniform float limit = 6.5;\r\nuniform float shown = 1.0;\r\n\r\n// StarLook's numbers, set once.\r\nuniform float brightness = 0.035;\r\nuniform float contrast = 0.65;\r\nuniform float reference = 6.5;\r\nuniform float fade = 0.6;\r\nuniform float sigma = 0.8;\r\nuniform float glow_share = 0.04;\r\nuniform vec3 air = vec3(0.035, 0.2, 30.0);         // the horizon's fade (sine), extinction per air mass, most air mass\r\nuniform vec3 twinkle = vec3(0.12, 0.6, 0.66);      // its depth overhead, low down, and the power of the air mass between\r\nuniform vec3 twinkle_rate = vec3(2.0, 9.0, 0.1);   // the slowest and the quickest changes a second, and the floor\r\n\r\n// The suns' and the moons' discs, which hide the stars behind them: each the way towards it and the cosine of the\r\n// angle out to its edge.\r\nuniform vec4 hide_sun = vec4(0.0, -1.0, 0.0, 2.0);\r\nuniform vec4 hide_second = vec4(0.0, -1.0, 0.0, 2.0);\r\nuniform vec4 hide_moon = vec4(0.0, -1.0, 0.0, 2.0);\r\nuniform vec4 hide_small = vec4(0.0, -1.0, 0.0, 2.0);\r\n\r\n// Near the moon the limit falls further, by near_moon magnitudes at its edge easing to none at the cosine\r\n// near_moon_reach (0: no such dimming).\r\nuniform vec3 moon_dir = vec3(0.0, -1.0, 0.0);\r\nuniform float near_moon = 0.0;\r\nuniform float near_moon_reach = 0.906;\r\n\r\n// Where the stars are drawn: just inside the camera's far plane, so whatever is drawn hides them. A real point\r\n// projected, so the depth is right in either renderer's convention (Vulkan's reversed 0 to 1, OpenGL's -1 to 1).\r\nconst float FAR = 28000.0;\r\n\r\n// How much brighter the stars and the band are drawn on the OpenGL fallback (see below and the sky shader's).\r\nconst float COMPATIBILITY_LIFT = 6.0;\r\n\r\nvarying vec3 star_light;\r\nvarying vec2 corner;\r\nvarying float glow;\r\n\r\nfloat behind(vec3 way, vec4 disc) {\r\n    return smoothstep(disc.w - 0.00003, disc.w + 0.00003, dot(way, disc.xyz));\r\n}\r\n\r\nvoid vertex() {\r\n    vec3 way = sky_turn * VERTEX;\r\n    float up = way.y;\r\n    float magnitude = CUSTOM0.x;\r\n    float seed = CUSTOM0.y;\r\n    glow = CUSTOM0.z;\r\n\r\n    // How much of it shows: brighter than the limit (lower near the moon), above the horizon's haze, dimmed by the\r\n    // air low down (StarLook.Shown and Extinction), and not behind a sun or a moon.\r\n    float near = near_moon * smoothstep(near_moon_reach, 1.0, dot(way, moon_dir));\r\n    float seen = clamp(1.0 - (magnitude - (limit - near)) / fade, 0.0, 1.0) * shown;\r\n    float h = clamp(up / air.x, 0.0, 1.0);\r\n    float mass = 1.0 / max(up, 1.0 / air.z);\r\n    seen *= exp(-air.y * (mass - 1.0)) * h * h * (3.0 - 2.0 * h);\r\n    seen *= (1.0 - behind(way, hide_sun)) * (1.0 - behind(way, hide_second)) * (1.0 - behind(way, hide_moon)) * (1.0 - behind(way, hide_small));\r\n\r\n    // Its twinkle: two waves of its own speed, deeper low down (StarLook.Twinkle); the brightest low ones shimmer a\r\n    // little in colour too, each channel a little out of step.\r\n    float depth = clamp(twinkle.x * pow(mass, twinkle.z), twinkle.x, twinkle.y);\r\n    float rate = PI * (twinkle_rate.x + (twinkle_rate.y - twinkle_rate.x) * seed);\r\n    vec3 shimmer = vec3(0.0, 0.7, 1.4) * (1.0 - smoothstep(-0.5, 1.5, magnitude)) * (1.0 - smoothstep(0.05, 0.35, up));\r\n    vec3 wave = 0.6 * sin(TIME * rate + seed * 91.0 + shimmer) + 0.4 * sin(TIME * rate * 1.63 + seed * 37.0 + shimmer);\r\n    vec3 twinkled = max(1.0 + depth * wave, vec3(twinkle_rate.z));\r\n    star_light = COLOR.rgb * brightness * pow(10.0, -0.4 * contrast * (magnitude - reference)) * seen * twinkled;\r\n#if CURRENT_RENDERER == RENDERER_COMPATIBILITY\r\n    // The OpenGL fallback takes the night's dark tones to black far harder (the night sky's own colours go\r\n    // black there too), and the faint stars with them: they're lifted there to show.\r\n    star_light *= COMPATIBILITY_LIFT;\r\n#endif\r\n\r\n    // A quad round it at the far plane, sized in pixels; a star that shows nothing is put off the screen, a point\r\n    // of no size, so it costs no pixels.\r\n    float radius = 3.0 * sigma + glow;\r\n    corner = UV * radius;\r\n    if (seen > 0.0001) {\r\n        vec4 clip = PROJECTION_MATRIX * vec4(mat3(VIEW_MATRIX) * way * FAR, 1.0);\r\n        clip.xy += UV * radius * 2.0 / VIEWPORT_SIZE * clip.w;\r\n        POSITION = clip;\r\n    } else {\r\n        POSITION = vec4(2.0, 2.0, 2.0, 1.0);\r\n    }\r\n}\r\n\r\nvoid fragment() {\r\n    // A soft round point (a Gaussian sigma pixels wide), and round the brightest a soft glow fading out before the\r\n    // quad's edge.\r\n    float r2 = dot(corner, corner);\r\n    float point = exp(-r2 / (2.0 * sigma * sigma));\r\n    float halo = 0.0;\r\n    if (glow > 0.0) {\r\n        float r = sqrt(r2);\r\n        halo = glow_share * exp(-3.0 * r / glow) * (1.0 - smoothstep(0.7 * glow, glow + 3.0 * sigma, r));\r\n    }\r\n\r\n    ALBEDO = star_light * (point + halo);\r\n}");
            GD.Print($"Shader check: the stars: {starKeys.Count} uniforms ({string.Join(", ", starKeys)}).");
            // Each entry pairs a label with its source code. The label goes straight into the
            // printed line.
            foreach (var (which, code) in GroundCoverView.ShaderCodes)
            {
                var used = Uniforms(code);
                GD.Print($"Shader check: ground cover's {which}: {used.Count} uniforms ({string.Join(", ", used)}).");
            }
            foreach (var (which, code) in TreeView.ShaderCodes)
            {
                var used = Uniforms(code);
                GD.Print($"Shader check: the trees' {which}: {used.Count} uniforms ({string.Join(", ", used)}).");
            }
            // The sawn log ends of a pile are one shader, so they give a single line.
            var pileEnds = Uniforms(LogPiles.EndShaderCode);
            GD.Print($"Shader check: a pile's sawn log ends: {pileEnds.Count} uniforms ({string.Join(", ", pileEnds)}).");
            // This covers the far land's third level across every value, with texture variety and
            // water both at Best. It complements the earlier loop, which held that level at Flat.
            foreach (GraphicsLevel shine in Enum.GetValues<GraphicsLevel>())
            {
                var used = Uniforms(FarLandView.ShaderCode(GraphicsLevel.Best, GraphicsLevel.Best, shine));
                GD.Print($"Shader check: the far land at far land {GraphicsLevels.Word(shine)}: {used.Count} uniforms ({string.Join(", ", used)}).");
            }
            var forestKeys = Uniforms(FarForestView.ShaderCode);
            GD.Print($"Shader check: the far forest's trees: {forestKeys.Count} uniforms ({string.Join(", ", forestKeys)}).");
            // The inline source for the market's distant light is passed straight to Uniforms and
            // not kept anywhere.
            var marketKeys = Uniforms("shader_type spatial;\nrender_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;\n\nuniform vec3 colour : source_color = vec3(1.0, 0.86, 0.6);\nuniform float brightness = 1.4;\nuniform float pixels = 44.0;\nuniform float twinkle = 1.0;\n\nvoid vertex() {\n    // Face the eye, keeping the node's scale.\n    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);\n    MODELVIEW_MATRIX = MODELVIEW_MATRIX * mat4(\n        vec4(length(MODEL_MATRIX[0].xyz), 0.0, 0.0, 0.0),\n        vec4(0.0, length(MODEL_MATRIX[1].xyz), 0.0, 0.0),\n        vec4(0.0, 0.0, length(MODEL_MATRIX[2].xyz), 0.0),\n        vec4(0.0, 0.0, 0.0, 1.0));\n}\n\n// A glint along x, in pixels: about a pixel wide, fading outwards.\nfloat glint(vec2 p, float width, float fade) {\n    return exp(-(p.y * p.y) / (width * width)) * exp(-abs(p.x) * fade);\n}\n\n// Smooth random flicker over time: a new value about every 1/rate seconds.\nfloat flicker(float t) {\n    float i = floor(t);\n    float f = fract(t);\n    float a = fract(sin(i * 12.9898) * 43758.5453);\n    float b = fract(sin((i + 1.0) * 12.9898) * 43758.5453);\n    return mix(a, b, f * f * (3.0 - 2.0 * f));\n}\n\nvoid fragment() {\n    // In the screen's pixels from the light's middle.\n    vec2 p = (UV - 0.5) * pixels;\n    float r = length(p);\n\n    // Twinkling: the brightness, the glints and a little of the colour flicker at random, more far off.\n    float bright = mix(1.0, 0.35 + 1.0 * flicker(TIME * 9.0), twinkle);\n    float sparkle = mix(1.0, 0.2 + 1.3 * flicker(TIME * 13.0 + 41.0), twinkle);\n    vec3 tint = mix(vec3(1.0), vec3(1.0, 0.82, 0.7), flicker(TIME * 5.0 + 17.0) * twinkle * 0.6);\n\n    float core = exp(-r * r / 1.1) * 3.0;\n    float glow = exp(-r / 2.0) * 0.35;\n    vec2 d = vec2(p.x + p.y, p.y - p.x) * 0.7071;\n    float glints = (glint(p, 0.55, 0.22) + glint(p.yx, 0.55, 0.26)) * 0.55\n        + (glint(d, 0.45, 0.45) + glint(d.yx, 0.45, 0.45)) * 0.18;\n    glints *= sparkle * smoothstep(1.0, 2.5, r);\n    float edge = 1.0 - smoothstep(pixels * 0.4, pixels * 0.5, r);\n    ALBEDO = colour * tint * brightness * (bright * (core + glow) + glints) * edge;\n}");
            GD.Print($"Shader check: the market's light from afar: {marketKeys.Count} uniforms ({string.Join(", ", marketKeys)}).");
            // The hair source is checked once per pass, with PASS replaced by the matching
            // #define. The pass name is lower-cased in the printed line, so "CORE" prints as
            // "core".
            foreach (string pass in new[] { "CORE", "FRINGE" })
            {
                var used = Uniforms(HairShader.Replace("PASS", "#define " + pass));
                GD.Print($"Shader check: the player's hair, its {pass.ToLowerInvariant()}: {used.Count} uniforms ({string.Join(", ", used)}).");
            }
            // Every CutoutEdges value is applied through EdgeForms.Put to the same six cutout
            // sources. The Veilwatcher's two hair codes and the fur layers take the edge value
            // directly.
            foreach (CutoutEdges edges in Enum.GetValues<CutoutEdges>())
            {
                // The sources are picked by index: entry 0 of the ground cover list and entries 1,
                // 2 and 5 of the tree list. Each is paired with the label printed for it.
                foreach (var (which, source) in new[]
                {
                    ("ground cover's plants", GroundCoverView.ShaderCodes[0].Item2),
                    ("the trees' bushes' leaves", TreeView.ShaderCodes[1].Item2),
                    ("the trees' sprays", TreeView.ShaderCodes[2].Item2),
                    ("the trees' pictures", TreeView.ShaderCodes[5].Item2),
                    ("the far forest's trees", FarForestView.ShaderCode),
                    ("the player's hair core", HairShader.Replace("PASS", "#define CORE"))
                })
                {
                    // EdgeForms.Put gets the untouched source and the edge value. Whatever it
                    // returns is what gets counted.
                    var used = Uniforms(EdgeForms.Put(source, edges));
                    GD.Print($"Shader check: {which}, its edges {edges.ToString().ToLowerInvariant()}: {used.Count} uniforms ({string.Join(", ", used)}).");
                }

                // These three codes take the edge value as an argument rather than going through
                // EdgeForms.Put.
                var veilHair = Uniforms(VeilwatcherBody.HairCode(edges));
                GD.Print($"Shader check: the Veilwatcher's hair, its edges {edges.ToString().ToLowerInvariant()}: {veilHair.Count} uniforms ({string.Join(", ", veilHair)}).");
                var shadedVeilHair = Uniforms(VeilwatcherBody.ShadedHairCode(edges));
                GD.Print($"Shader check: the game's own hair shading on the Veilwatcher, its edges {edges.ToString().ToLowerInvariant()}: {shadedVeilHair.Count} uniforms ({string.Join(", ", shadedVeilHair)}).");
                var fur = Uniforms(ShellFur.Code(edges));
                GD.Print($"Shader check: the fur's layers, their edges {edges.ToString().ToLowerInvariant()}: {fur.Count} uniforms ({string.Join(", ", fur)}).");
            }
            // Passing null instead of an edge value gives the code reported as the fur's skin. It
            // runs once, after the edge loop.
            var furSkin = Uniforms(ShellFur.Code(null));

            GD.Print($"Shader check: the fur's skin: {furSkin.Count} uniforms ({string.Join(", ", furSkin)}).");
            GetTree().Quit();
            return;
        }

        // A tool mode: it prints a tone for each whole-drawn block type and for pieces 0 to 9,
        // with three decimals in the invariant culture. A tone of one half prints as "0.500".
        if (args.Contains("--texture-tones"))
        {
            // Only block types drawn whole (solid or foliage) get a tone.
            foreach (BlockType type in BlockRegistry.LoadDefault().All.Where(t => t.IsDrawnWhole))
                GD.Print(FormattableString.Invariant($"Texture tone: {type.Key} {TextureSheet.Tone(type):0.000}"));
            // Enumerable.Range(0, 10) gives the ten piece numbers 0 through 9.
            foreach (int piece in Enumerable.Range(0, 10))
                GD.Print(FormattableString.Invariant($"Texture tone: piece:{piece} {TextureSheet.PieceTone(piece):0.000}"));
            GetTree().Quit();
            return;
        }

        // A tool mode: TimeTextures runs to completion before the quit is asked for.
        if (args.Contains("--time-textures"))
        {
            TimeTextures();
            GetTree().Quit();
            return;
        }

        // A tool mode whose result becomes the process exit code. The code is 0 only when a
        // --photo-set argument exists and PhotoImport.Run returns true. Without a set, Run is
        // never called, thanks to the short-circuiting &&, and the exit code is 1.
        if (args.FirstOrDefault(a => a.StartsWith("--photo-import=", StringComparison.Ordinal)) is { } photoImport)
        {
            // The set name is the text after the prefix of the first --photo-set argument, or null
            // when there is no such argument.
            string? photoSet = args.FirstOrDefault(a => a.StartsWith("--photo-set=", StringComparison.Ordinal))?["--photo-set=".Length..];
            // Only the exact argument "--photo-normal=dx" turns this on.
            bool dx = args.Contains("--photo-normal=dx");
            GetTree().Quit(photoSet != null && PhotoImport.Run(photoImport["--photo-import=".Length..], photoSet, dx) ? 0 : 1);
            return;
        }

        // A tool mode: it draws a texture sheet for the listed block keys and saves it as a PNG at
        // the path after the prefix.
        if (args.FirstOrDefault(a => a.StartsWith("--texture-sheet=", StringComparison.Ordinal)) is { } sheet)
        {
            // With --texture-keys=a,b the keys are split on commas, giving ["a", "b"]. Without
            // that argument the built-in list of ten keys is used.
            string[] keys = args.FirstOrDefault(a => a.StartsWith("--texture-keys=", StringComparison.Ordinal))?["--texture-keys=".Length..].Split(',') ??
                ["granite_like", "basalt_like", "limestone", "red_hald_ore", "soil", "sand", "clay", "snow", "tree_trunk", "crystal_spire"];
            // LastOrDefault is used here, unlike most switches, so when --detail= is given more
            // than once the last one counts.
            string? detail = args.LastOrDefault(a => a.StartsWith("--detail=", StringComparison.Ordinal));
            // With no --detail argument the level is Flat. A value GraphicsLevels.Parse cannot
            // read gives the enum's default value through GetValueOrDefault.
            GraphicsLevel level = detail == null ? GraphicsLevel.Flat : GraphicsLevels.Parse(detail["--detail=".Length..]).GetValueOrDefault();
            // At Flat the sheet comes from FineTextures.Sheet. At any other level it comes from
            // TextureSheet.Draw, which also draws maps when the exact argument "--sheet-maps=1" is
            // present.
            var registry = BlockRegistry.LoadDefault();
            (level == GraphicsLevel.Flat ? FineTextures.Sheet(registry, keys) : TextureSheet.Draw(registry, keys, args.Contains("--sheet-maps=1")))
                .SavePng(sheet["--texture-sheet=".Length..]);
            GetTree().Quit();
            return;
        }

        // From here on the run is the game itself. The settings come from the same argument array,
        // and several of them are copied into fields and statics before anything reads them.
        _settings = Settings.Parse(args);
        _temporalWay = _settings.TemporalWay;
        _temporalSamples = _settings.TemporalSamples;
        _quickFxaa = _settings.QuickFxaa;
        HairShading.Tried = _settings.TryHairShading;
        // This only applies to a screenshot run that also names a shot size. The root window then
        // renders at exactly that size, stretched to the window with its aspect ignored, so the
        // picture's size does not follow the window's.
        if (_settings.ScreenshotPath != null && _settings.ShotSize is { } shotSize)
        {
            var window = GetTree().Root;
            window.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
            window.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
            window.ContentScaleSize = shotSize;
        }
        // This turns on Godot's render time measurement for the main viewport, which makes the
        // viewport's render times readable later.
        RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);

        // The saved key bindings are applied before any node that reads input is built.
        Controls.Apply(Preferences.Current.Bindings);
        // The physics tick is set to a fixed 60 per second before ProcessClock.Start, so the clock
        // starts with this rate already in place.
        Engine.PhysicsTicksPerSecond = 60;
        ProcessClock.Start(this);

        // Look.Prepare runs before its Theme is read and assigned to the root, so every Control
        // added later inherits that theme.
        Look.Prepare();
        GetTree().Root.Theme = Look.Theme;

        // The default block registry is loaded again here, separately from the tool modes above.
        // The game client is built from it.
        var textures = BlockRegistry.LoadDefault();
        _client = new GameClient(textures);
        // Client faults are printed to the error output only. They do not stop the start-up.
        _client.Faulted += fault => GD.PrintErr(fault);
        // OutlineCache is set up for the client's items before any view that draws them is
        // created.
        OutlineCache.For(_client.Items);

        // The sky comes first because later nodes read from it: the far land takes its CloudNoise.
        // Its day and tint settings are set before AddChild.
        _sky = new SkyView();
        _sky.Initialize(_client);
        _sky.SecondSunDay = _settings.SecondSunDay;
        _sky.MoonDay = _settings.MoonDay;
        _sky.GalaxyTint = _settings.GalaxyTint;
        AddChild(_sky);
        // The tone mapper the day's look goes by (see SkyView.TestToneMapper), if one's asked for.
        if (_settings.Tonemap is { } tonemap)
        {
            // This only runs when a tone mapper is named in the settings. Its exposure, white and
            // contrast settings are passed along with it.
            _sky.TestToneMapper(tonemap, _settings.TonemapExposure, _settings.TonemapWhite, _settings.TonemapContrast);
        }
        // The whole picture's colour and light, if either's asked for (see SkyView.TestColour).
        if (_settings.Saturation is not null || _settings.SkyLight is not null)
        {
            // Either setting can be null on its own. Both are passed through, null or not, once at
            // least one of them is set.
            _sky.TestColour(_settings.Saturation, _settings.SkyLight);
        }
        if (_settings.SunSpecular is { } sunSpecular)
        {
            // This overrides the sun light's specular amount only when the setting is given.
            _sky.Sun.LightSpecular = sunSpecular;
        }

        // A screenshot run never picks a quality. Otherwise a quality is picked on the first
        // start, or when BeforeQuality is set and the card's suggestion is below Better.
        bool calledQuality = _settings.ScreenshotPath == null && (Preferences.Current.FirstStart
            || (Preferences.Current.BeforeQuality && GraphicsCard.Suggested < GraphicsQuality.Better));
        if (calledQuality)
        {
            // The picture preferences are replaced by the preset for the suggested quality and
            // saved, so this choice outlives the run.
            Preferences.Current.Picture = GraphicsQualities.Of(GraphicsCard.Suggested);
            Preferences.Current.Save();
        }
        // Picture is read once here for the log line and for the renderer's levels. The partial
        // fill views below call it again each time they need it.
        var picture = Picture();
        // The log names the quality matching the picture actually drawn, which can differ from the
        // suggested one. It adds a note when this start chose the picture.
        GD.Print($"BRARATO client: graphics card {GraphicsCard.Describe()}, which calls for Quality {GraphicsQualities.Word(GraphicsCard.Suggested)}; " +
            $"drawing at Quality {GraphicsQualities.Word(GraphicsQualities.Matching(picture))}{(calledQuality ? " (chosen for it on this first start)" : "")}: {Describe(picture)}.");
        // The renderer gets the anisotropy and cover tint overrides from the settings. It is
        // created before every view that takes it in Initialize.
        _renderer = new ChunkRenderer { AnisotropyOverride = _settings.Anisotropy, CoverTint = _settings.CoverTint };
        _renderer.Initialize(_client, picture.TextureDetail, picture.TextureVariety, picture.SurfaceShine, picture.Water, picture.GroundCover, picture.Trees);
        AddChild(_renderer);

        // The far land shares the sky's cloud noise, so it has to be created after the sky.
        _farLand = new FarLandView { CloudNoise = _sky.CloudNoise };
        _farLand.Initialize(_client, _renderer);
        AddChild(_farLand);

        // The waterfall and river views are handed back to the renderer through its Falls and
        // Rivers properties. The far land also gets the rivers, so each is linked only after it
        // has been initialized.
        var falls = new WaterfallView();
        falls.Initialize(_client, _renderer);
        AddChild(falls);
        _renderer.Falls = falls;

        var rivers = new RiverView();
        rivers.Initialize(_client, _renderer);
        AddChild(rivers);
        _renderer.Rivers = rivers;
        _farLand.Rivers = rivers;
        // The market landmark and the town square lights each need only the client and, for the
        // landmark, the renderer.
        _market = new MarketLandmark();
        _market.Initialize(_client, _renderer);
        AddChild(_market);
        _squareLights = new TownSquareLights();
        _squareLights.Initialize(_client);
        AddChild(_squareLights);
        var remotePlayers = new RemotePlayerViews();
        remotePlayers.Initialize(_client);
        AddChild(remotePlayers);
        var partials = new PartialFillViews();
        // The lambda calls Picture() each time it runs, so it follows the current texture detail
        // rather than the level at start. It is true when that detail is Good or higher.
        partials.Initialize(_client, _renderer.HeapMaterial, () => Picture().TextureDetail >= GraphicsLevel.Good);
        AddChild(partials);
        var entities = new EntityViews();
        entities.Initialize(_client, _renderer);
        AddChild(entities);
        _creatureViews = new CreatureViews();
        _creatureViews.Initialize(_client);
        AddChild(_creatureViews);
        var mining = new MiningEffects();
        mining.Initialize(_client);
        AddChild(mining);
        var treeFalls = new TreeFallViews();
        // The shake is scaled down with distance from the local body: strength times (1 - distance
        // / 30), clamped to 0 to 1. A fall of strength 1 at 15 m shakes 0.5, and one 30 m or more
        // away shakes nothing. The null-conditional call covers falls reported before _player is
        // assigned further down.
        treeFalls.Initialize(_client, _renderer, mining,
            (point, strength) => _player?.Shake(strength * Math.Clamp(1f - point.DistanceTo(new Vector3(_client.LocalBody.Position.X, _client.LocalBody.Position.Y, _client.LocalBody.Position.Z)) / 30f, 0f, 1f)));
        AddChild(treeFalls);
        var fixtures = new FixtureViews();
        fixtures.Initialize(_client);
        AddChild(fixtures);
        _stations = new StationViews();
        _stations.Initialize(_client);
        AddChild(_stations);
        // The stations are given back to the renderer, and the smoke views below read from them
        // too.
        _renderer.Stations = _stations;
        _mechanisms = new MechanismViews();
        _mechanisms.Initialize(_client);
        AddChild(_mechanisms);
        // The body views are kept in a field as well as a local. They need the mechanisms, so they
        // are created after them and then handed to the remote players.
        var bodies = _bodies = new BodyViews();
        bodies.Initialize(_client, _renderer, _mechanisms);
        AddChild(bodies);
        remotePlayers.Bodies = bodies;
        // The ropes depend on the bodies, and the mechanisms get the ropes afterwards. This closes
        // the loop between the mechanisms and the ropes without either needing the other at
        // construction.
        var ropes = new RopeViews();
        ropes.Initialize(_client, bodies);
        AddChild(ropes);
        _mechanisms.Ropes = ropes;
        var smoke = new StationSmokeViews();
        smoke.Initialize(_client, _stations);
        AddChild(smoke);
        _player = new PlayerController();
        // The player starts from the yaw, pitch and fly height given in the settings. An eye
        // override from the settings is applied before the player enters the tree.
        _player.Initialize(_client, _settings.YawDegrees, _settings.PitchDegrees, _settings.FlyMeters);
        if (_settings.Eye is { } eye) _player.EyeOverride = eye;
        AddChild(_player);
        _player.AttachBodies(bodies);
        // The mouse is captured only when no screenshot is being taken. It may be released again
        // below when the join screen opens.
        _player.CaptureMouse(_settings.ScreenshotPath == null);

        var sounds = new SoundView();
        sounds.Initialize(_client);
        AddChild(sounds);
        // Each swing from the player plays through the sound view.
        _player.Swung += sounds.Swing;

        // The HUD starts hidden when the settings ask for it. Notices from the client and from the
        // free zone ward both go to its ShowNotice.
        _hud = new Hud { Visible = !_settings.HideHud };
        AddChild(_hud);
        _client.NoticeReceived += _hud.ShowNotice;
        _ward = new FreeZoneWardView();
        _ward.Initialize(_client, _hud.ShowNotice);
        AddChild(_ward);
        // The known names are not added to the tree. They live through the event handler that
        // refers to them.
        var names = new KnownNames();
        names.Initialize(_client);
        // Each time names arrive, the shown text looks its names up again.
        _client.NamesLearned += () => names.Learned(GetTree());
        // The survey panel, reading card, pan view and tail card are built next. The pan view is
        // also given the player.
        var survey = new SurveyPanel();
        survey.Initialize(_client);
        AddChild(survey);
        var card = new ReadingCard();
        card.Initialize(_client);
        AddChild(card);
        var pan = new PanView();
        pan.Initialize(_client, _player);
        AddChild(pan);
        _tailCard = new TailCard();
        _tailCard.Initialize(_client);
        AddChild(_tailCard);
        // The build views and the build menu further down both get the player's Builder, the
        // player and the renderer.
        var buildViews = new BuildViews();
        buildViews.Initialize(_client, _player.Builder, _player, _renderer);
        AddChild(buildViews);
        var haulerViews = new HaulerViews();
        haulerViews.Initialize(_client, _player);
        AddChild(haulerViews);
        _benchScreen = new BenchScreen();
        _benchScreen.Initialize(_client);
        AddChild(_benchScreen);
        var notebookScreen = new NotebookScreen();
        notebookScreen.Initialize(_client);
        AddChild(notebookScreen);
        // The bench screen is given the notebook, and the notebook is also kept in a field.
        _benchScreen.Notebook = notebookScreen;
        _notebook = notebookScreen;
        var economy = new EconomyPanel();
        economy.Initialize(_client);
        AddChild(economy);
        // The inventory follows the same HideHud switch as the HUD.
        _inventory = new InventoryScreen { Visible = !_settings.HideHud };
        _inventory.Initialize(_client, _player);
        AddChild(_inventory);
        _buildMenu = new BuildMenu();
        _buildMenu.Initialize(_client, _player.Builder, _player, _renderer);
        AddChild(_buildMenu);
        _pause = new PauseMenu();
        AddChild(_pause);
        // Leaving from the pause menu goes to OnLeave.
        _pause.Attach(_client);
        _pause.Leave += OnLeave;
        // All the panels the player switches between exist by this point, so they are attached in
        // one call.
        _player.AttachPanels(_benchScreen, economy, _inventory, _buildMenu, _pause, haulerViews, notebookScreen);
        _player.AttachTailCard(_tailCard);
        _pieceViews = new PieceViews();
        _pieceViews.Initialize(_client);
        AddChild(_pieceViews);
        // The piece lights are built from the piece views, so they come after them.
        var pieceLights = new PieceLights();
        pieceLights.Initialize(_client, _pieceViews);
        AddChild(pieceLights);
        _leafSwings = new LeafSwings();
        _leafSwings.Initialize(_client, _renderer);
        AddChild(_leafSwings);
        _lockCard = new LockCard();
        _lockCard.Initialize(_client);
        AddChild(_lockCard);
        _signCard = new SignCard();
        _signCard.Initialize(_client);
        AddChild(_signCard);
        // The pieces, lock card and sign card are attached only after every one of them has been
        // created.
        _player.AttachPieces(_renderer, _pieceViews, _lockCard, _signCard);
        _join = new JoinScreen();
        AddChild(_join);
        // Each join asked for on the join screen goes to Join.
        _join.Joining += Join;
        // The handler is subscribed before it is called once by hand. The current preferences
        // apply at start, and every later change applies again.
        Preferences.Current.Changed += ApplyPreferences;
        ApplyPreferences();
        // A direct join only happens when the settings ask for it and _leftBefore is false. In
        // every other case the mouse is released and the join screen opens with null.
        if (_settings.JoinAtOnce && !_leftBefore)
        {
            Join(_settings.Host, _settings.Port, _settings.Name, _settings.Password);
        }
        else
        {
            _player.CaptureMouse(false);
            _join.Open(null);
        }
    }
}
