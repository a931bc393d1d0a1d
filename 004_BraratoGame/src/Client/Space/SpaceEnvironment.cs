/*
 * Builds a seeded space scene under a parent node: a sky, a WorldEnvironment named "Env", and
 * three directional lights named "Sun", "Fill" and "Rim". Build derives one star direction and
 * draws palette choices from the integer seed, so the same seed yields the same sky and lighting.
 * The raid path uses a two-pass sky shader coloured by RaidPalette; the other path uses a nebula
 * shader or a stored sky resource. ApplyRaidLook finds those four nodes by name and retunes them,
 * so it must run after Build on the same parent. GradeLut builds its 3D colour table once and
 * caches it in a static field.
 */
using System.Collections.Generic;
using Godot;

namespace Brarato.Game.Client.Space;

// shared space sky + light: per-seed nebula shader, sparse pin-point stars (hashed lattice), sun + fill + rim lights
public static class SpaceEnvironment
{
    /// <summary>
    /// Stars come from three lattice layers of 180, 340 and 500 cells per unit direction. A cell
    /// lights when its hash exceeds 0.9975, 0.9969 or 0.9963. Peak brightness is (h - 0.996) * 110,
    /// so h = 0.999 gives 0.33. The nebula is two fbm samples weighted by a soft band around the
    /// horizon.
    /// </summary>
    private const string SkyShader = @"shader_type sky;
uniform float seed = 1.0;
uniform vec3 nebula_a : source_color = vec3(0.10, 0.22, 0.32);
uniform vec3 nebula_b : source_color = vec3(0.32, 0.12, 0.08);
uniform float nebula_strength = 0.9;
uniform float star_size = 1.0;
uniform float star_halo = 1.0;
uniform float star_glare = 0.0;
uniform vec3 haze = vec3(0.0);
uniform vec3 sun_dir = vec3(0.4, 0.3, -0.85);

// well-mixed lattice hash (Hoskins hash13): the old product hash left axis-aligned blocks in the nebula
float hash(vec3 p) { p = fract(p * 0.1031 + seed * 0.0137); p += dot(p, p.zyx + 31.32); return fract((p.x + p.y) * p.z); }
float noise(vec3 x) {
    vec3 i = floor(x); vec3 f = fract(x); f = f * f * (3.0 - 2.0 * f);
    return mix(mix(mix(hash(i), hash(i + vec3(1,0,0)), f.x), mix(hash(i + vec3(0,1,0)), hash(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(hash(i + vec3(0,0,1)), hash(i + vec3(1,0,1)), f.x), mix(hash(i + vec3(0,1,1)), hash(i + vec3(1,1,1)), f.x), f.y), f.z);
}
// octaves rotated against each other so no lattice axis survives; soft round falloff only
const mat3 OCT = mat3(vec3(0.00, 0.80, 0.60), vec3(-0.80, 0.36, -0.48), vec3(-0.60, -0.48, 0.64));
float fbm(vec3 p) { float v = 0.0; float a = 0.5; for (int i = 0; i < 5; i++) { v += a * noise(p); p = OCT * p * 2.03 + 1.7; a *= 0.5; } return v; }

void sky() {
    vec3 d = EYEDIR;
    // stars: three density layers
    vec3 col = vec3(0.0);
    for (int l = 0; l < 3; l++) {
        float sc = 180.0 + float(l) * 160.0;
        vec3 c = floor(d * sc);
        float h = hash(c + float(l) * 13.1);
        if (h > 0.9975 - float(l) * 0.0006) {
            vec3 cp = (c + 0.5) / sc;
            float dist = length(d - normalize(cp)) * sc;
            float b = smoothstep(0.55, 0.0, dist) * (h - 0.996) * 110.0; // small, dim pin-point stars
            col += vec3(0.8 + 0.2 * hash(c), 0.85, 1.0) * b;
        }
    }
    // nebula
    float n = fbm(d * 2.2 + seed);
    float n2 = fbm(d * 4.5 - seed * 0.7);
    float band = exp(-pow(d.y * 2.4 + 0.3 * sin(d.x * 3.0 + seed), 2.0));
    col += mix(nebula_a, nebula_b, n2) * pow(n, 2.2) * band * nebula_strength * 1.6;
    col += vec3(0.01, 0.012, 0.02);
    col += haze * (0.6 + 0.4 * n); // raid look: bright blue-grey nebula backdrop so rocks read as silhouettes
    // star: hot disc (blooms) + halo + a faint horizontal glare streak
    float s = max(dot(d, normalize(sun_dir)), 0.0);
    col += vec3(1.0, 0.85, 0.65) * (pow(s, 900.0) * 30.0 * star_size + pow(s, 12.0) * 0.12 * star_halo);
    vec3 sd = normalize(sun_dir);
    float across = abs(dot(d - sd * dot(d, sd), vec3(0.0, 1.0, 0.0)));
    col += vec3(0.9, 0.85, 0.8) * star_glare * exp(-across * 260.0) * pow(s, 40.0) * 2.0;
    COLOR = col;
}";

    /// <summary>
    /// The half-res pass draws only the cloud banks and writes ALPHA = exp(-3.5 * D) as
    /// transmittance. The full pass multiplies background and stars by that alpha and adds the bank
    /// colour, so banks hide the stars behind them. A rim is lit where density drops one small step
    /// toward the star. In the cubemap pass the star is scaled to 0.04. At star_count 1, layer 0
    /// lights only cells whose hash exceeds 0.9978.
    /// </summary>
    private const string RaidSkyShader = @"shader_type sky;
render_mode use_half_res_pass;
uniform float seed = 1.0;
uniform vec3 sun_dir = vec3(0.4, 0.3, -0.85);
uniform vec3 deep = vec3(0.0025, 0.004, 0.0075); // black-blue
uniform vec3 bank_lit = vec3(0.30, 0.38, 0.50);
uniform vec3 bank_body = vec3(0.040, 0.054, 0.078);
uniform vec3 bank_core = vec3(0.006, 0.008, 0.013);
uniform vec3 star_col = vec3(1.0, 0.86, 0.68);
uniform vec3 band_n = vec3(0.15, 1.0, 0.2);
uniform float coverage = 0.42;
uniform float edge_gain = 2.2;
uniform float star_energy = 40.0;
uniform float star_count = 1.0;

float hash(vec3 p) { p = fract(p * 0.1031 + seed * 0.0137); p += dot(p, p.zyx + 31.32); return fract((p.x + p.y) * p.z); }
float noise(vec3 x) {
    vec3 i = floor(x); vec3 f = fract(x); f = f * f * (3.0 - 2.0 * f);
    return mix(mix(mix(hash(i), hash(i + vec3(1,0,0)), f.x), mix(hash(i + vec3(0,1,0)), hash(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(hash(i + vec3(0,0,1)), hash(i + vec3(1,0,1)), f.x), mix(hash(i + vec3(0,1,1)), hash(i + vec3(1,1,1)), f.x), f.y), f.z);
}
const mat3 OCT = mat3(vec3(0.00, 0.80, 0.60), vec3(-0.80, 0.36, -0.48), vec3(-0.60, -0.48, 0.64));
float fbm3(vec3 p) { float v = 0.0; float a = 0.5; for (int i = 0; i < 3; i++) { v += a * noise(p); p = OCT * p * 2.03 + 1.7; a *= 0.5; } return v / 0.875; }
float fbm6(vec3 p) { float v = 0.0; float a = 0.5; for (int i = 0; i < 6; i++) { v += a * noise(p); p = OCT * p * 2.07 + 1.3; a *= 0.5; } return v / 0.984; }

// bank density in [0,1]: warp (shared with the offset sample), billowy fbm, band + big-scale clumps with gaps
float dens(vec3 d, vec3 warp, float shape) {
    float n = fbm6(d * 3.1 + seed + warp);
    n = 1.0 - abs(n * 2.0 - 1.0) * 0.35 - (1.0 - n) * 0.65; // slightly billowed: rounded bank tops, crisp-ish rims
    return smoothstep(coverage, coverage + 0.28, n * shape);
}

void sky() {
    vec3 d = EYEDIR;
    vec3 sd = normalize(sun_dir);
    float s = max(dot(d, sd), 0.0);
    if (AT_HALF_RES_PASS) {
        vec3 p = d * 3.1 + seed;
        vec3 warp = (vec3(fbm3(p * 0.9 + 4.1), fbm3(p * 0.9 + 9.7), fbm3(p * 0.9 + 1.9)) - 0.5) * 1.5;
        float band = exp(-pow(dot(d, normalize(band_n)) * 3.2, 2.0)); // narrow band: banks cover a fraction of the sky
        float big = fbm3(d * 1.2 - seed * 0.37);
        float shape = (0.25 + 0.85 * band) * (0.2 + 1.3 * smoothstep(0.35, 0.75, big));
        float D = dens(d, warp, shape);
        // one step toward the star along the sphere: lower density there means this rim faces the star
        vec3 t = sd - d * dot(d, sd);
        vec3 d2 = normalize(d + normalize(t + vec3(1e-5)) * 0.022);
        float D2 = dens(d2, warp, shape);
        float lit = clamp((D - D2) * edge_gain, 0.0, 1.0);
        float thin = D * (1.0 - D) * 4.0;
        float nearStar = pow(s, 18.0);
        vec3 body = mix(bank_body, bank_core, smoothstep(0.3, 1.0, D));
        vec3 col = body * D + bank_lit * lit * (0.16 + 0.5 * nearStar) + bank_lit * thin * (0.03 + 0.15 * nearStar)
            + star_col * thin * pow(s, 40.0) * 0.25; // silver lining near the star
        COLOR = col;
        ALPHA = exp(-D * 3.5);
    } else {
        // deep space, slightly lifted toward the star (in-scatter), sharp pin-point stars in three layers
        vec3 bg = deep + star_col * (pow(s, 4.0) * 0.012 + pow(s, 24.0) * 0.05);
        vec3 st = vec3(0.0);
        for (int l = 0; l < 3; l++) {
            float sc = 220.0 + float(l) * 190.0;
            vec3 c = floor(d * sc);
            float h = hash(c + float(l) * 13.1);
            float thr = 1.0 - (0.0022 + float(l) * 0.0012) * star_count;
            if (h > thr) {
                vec3 cp = (c + 0.5 + (vec3(hash(c + 3.1), hash(c + 5.7), hash(c + 7.3)) - 0.5) * 0.6) / sc;
                float dist = length(d - normalize(cp)) * sc;
                float b = smoothstep(0.5, 0.0, dist) * pow((h - thr) / (1.0 - thr), 2.0) * (2.5 - float(l) * 0.6);
                st += mix(vec3(1.0, 0.82, 0.66), vec3(0.72, 0.84, 1.0), hash(c + 1.3)) * b;
            }
        }
        vec4 neb = HALF_RES_COLOR;
        vec3 col = (bg + st) * neb.a + neb.rgb;
        // star: small HDR disc (bloom), tight corona, wide soft halo, faint horizontal glare
        float se = AT_CUBEMAP_PASS ? 0.04 : 1.0; // radiance/aerial perspective: no smeared HDR star washing out rocks
        col += star_col * se * (pow(s, 22000.0) * star_energy + pow(s, 900.0) * 1.2 + pow(s, 90.0) * 0.16 + pow(s, 10.0) * 0.02);
        float across = abs(dot(d - sd * dot(d, sd), vec3(0.0, 1.0, 0.0)));
        col += star_col * exp(-across * 320.0) * pow(s, 60.0) * 0.6;
        COLOR = col;
    }
}";

    /// <summary>
    /// Direction toward the non-raid sun: x lies in [-0.5, 0.5) and y in [0.2, 0.6), and z is fixed
    /// at -0.8 before normalizing. The sun therefore always sits above the horizon on the -Z side,
    /// and the direction repeats for a given seed.
    /// </summary>
    public static Vector3 SunDir(int seed)
    {
        var r = new System.Random(seed);
        return new Vector3((float)(r.NextDouble() - 0.5), 0.2f + (float)(r.NextDouble() * 0.4),
            -0.8f).Normalized();
    }

    // integer hash of (seed, salt) to [0,1], 24-bit resolution
    private static float Hash01(int seed, uint salt)
    {
        // Unchecked multiplies and xors mix seed and salt, and 32-bit overflow wraps instead of
        // throwing.
        int a = (seed * unchecked((int)0x9E3779B1)) ^ unchecked((int)(salt * 0x9E3779B9));
        int b = unchecked((a ^ (int)((uint)a >> 15)) * unchecked((int)0x85EBCA77));
        // The low 24 bits are divided by 2^24 - 1, so results span 0 to 1 inclusive. Each salt
        // gives a separate value for the same seed.
        return (float)(unchecked((uint)((b ^ (int)((uint)b >> 13)) & 0xFFFFFF))) / 16777215f;
    }

    // raid sun: seed-hashed yaw, elevation between 9 and 26 degrees
    public static Vector3 RaidStarDir(int seed)
    {
        float yaw = Hash01(seed, 1) * Mathf.Tau;
        // A hash in [0, 1] maps to 9 to 26 degrees of elevation.
        float elev = Mathf.DegToRad(9f + Hash01(seed, 2) * 17f);
        // Yaw 0 points along -Z. For example, both hashes at 0 give (0, 0.156, -0.988).
        return new Vector3(Mathf.Sin(yaw) * Mathf.Cos(elev), Mathf.Sin(elev), -Mathf.Cos(yaw) * Mathf.Cos(elev)).Normalized();
    }

    // steel-blue base nudged toward teal-slate or dusty indigo; bank body is a dark scale of it; warm star colour
    public static (Color a, Color b, Color star) RaidPalette(int seed)
    {
        float hueBit = Hash01(seed, 3), warmth = Hash01(seed, 4);
        Color baseCol = new Color(0.3f, 0.38f, 0.5f);
        // Values below 0.5 pull toward teal-slate and values above pull toward indigo. The blend
        // weight is |hueBit - 0.5| * 2, so 0.5 stays at the base colour and 0.25 moves halfway to
        // teal.
        Color acc = baseCol.Lerp(hueBit < 0.5f ? new Color(0.26f, 0.4f, 0.46f) : new Color(0.34f, 0.36f, 0.5f), Mathf.Abs(hueBit - 0.5f) * 2f);
        Color a = acc;
        // The bank body is the lit colour scaled to 9 percent, so both share one hue.
        Color b = acc * 0.09f;
        Color star = new Color(1f, 0.86f, 0.68f).Lerp(new Color(1f, 0.93f, 0.84f), warmth);
        return (a, b, star);
    }

    /// <summary>
    /// brightness scales the ambient energy and all three light energies. The nebula material is
    /// built even for raids because the fog light colour is read back from its nebula_a.
    /// </summary>
    public static void Build(Node parent, int seed, float brightness = 1f, bool raid = false)
    {
        var rng = new System.Random(seed);
        // dir always has a horizontal part: SunDir's z is -0.8 before normalizing, and
        // RaidStarDir's elevation stops at 26 degrees. None of the look-at targets below can
        // therefore be parallel to Vector3.Up.
        var dir = raid ? RaidStarDir(seed) : SunDir(seed);
        var sky = new ShaderMaterial { Shader = new Shader { Code = SkyShader } };
        // C# remainder keeps the sign, so negative seeds give values down to -999 * 0.137.
        sky.SetShaderParameter("seed", (seed % 1000) * 0.137f);
        sky.SetShaderParameter("sun_dir", dir);
        Color[] palette = { new Color("1a3a52"), new Color("4a1a2e"), new Color("1e4a3a"), new Color("3a2a5a"), new Color("52301a") };
        // The two picks are independent draws from rng and can land on the same colour.
        sky.SetShaderParameter("nebula_a", palette[rng.Next(palette.Length)]);
        sky.SetShaderParameter("nebula_b", palette[rng.Next(palette.Length)]);

        Sky sk;
        if (raid)
        {
            {
                // domain-warped black-blue banks with lit rims facing the star, pin-point stars behind
                var rs = new ShaderMaterial { Shader = new Shader { Code = RaidSkyShader } };
                var (a, b, star) = RaidPalette(seed);
                // The raid sky scales the seed by 0.173 rather than the nebula's 0.137.
                rs.SetShaderParameter("seed", (seed % 1000) * 0.173f);
                rs.SetShaderParameter("sun_dir", dir);
                // These uniforms are plain vec3, so only RGB is passed and alpha is dropped.
                rs.SetShaderParameter("bank_lit", new Vector3(a.R, a.G, a.B));
                rs.SetShaderParameter("bank_body", new Vector3(b.R, b.G, b.B));
                rs.SetShaderParameter("star_col", new Vector3(star.R, star.G, star.B));
                // band plane tilted up to ~34 deg at a random azimuth
                float bandTilt = (Hash01(seed, 5) - 0.5f) * 1.2f, bandAz = Hash01(seed, 6) * Mathf.Tau;
                // Tilt lies within ±0.6 rad. The vector is unit length for any azimuth, and its y
                // component stays at or above cos 0.6 ≈ 0.83.
                rs.SetShaderParameter("band_n", new Vector3(Mathf.Sin(bandTilt) * Mathf.Cos(bandAz), Mathf.Cos(bandTilt), Mathf.Sin(bandTilt) * Mathf.Sin(bandAz)));
                // This replaces the shader default of 0.42 with 0.52 to 0.60. A higher threshold
                // in dens' smoothstep leaves thinner banks.
                rs.SetShaderParameter("coverage", 0.52f + Hash01(seed, 7) * 0.08f);
                sk = new Sky { SkyMaterial = rs, RadianceSize = Sky.RadianceSizeEnum.Size128, ProcessMode = Sky.ProcessModeEnum.Quality };
            }
        }
        else
        {
            {
                // The stored sky is used only for even seeds and only when the file exists. Odd
                // seeds, negative ones included, get the generated shader sky.
                Sky nebulaSky = ResourceLoader.Exists("res://assets/sky/sky_nebula.tres") && seed % 2 == 0
                    ? ResourceLoader.Load<Sky>("res://assets/sky/sky_nebula.tres")
                    : new Sky { SkyMaterial = sky, RadianceSize = Sky.RadianceSizeEnum.Size128 };
                sk = nebulaSky;
            }
        }

        // Enum values are cast to int for Variant storage. The loop below applies each entry by
        // property name.
        var envProps = new Dictionary<Godot.StringName, Variant>
        {
            [Godot.Environment.PropertyName.BackgroundMode] = (int)Godot.Environment.BGMode.Sky,
            [Godot.Environment.PropertyName.Sky] = sk,
            [Godot.Environment.PropertyName.AmbientLightSource] = (int)Godot.Environment.AmbientSource.Sky,
            [Godot.Environment.PropertyName.AmbientLightSkyContribution] = 0.65f,
            [Godot.Environment.PropertyName.AmbientLightColor] = new Color("2a3442"),
            [Godot.Environment.PropertyName.AmbientLightEnergy] = 1.5f * brightness,
            [Godot.Environment.PropertyName.TonemapMode] = (int)Godot.Environment.ToneMapper.Aces,
            [Godot.Environment.PropertyName.TonemapExposure] = 0.9f,
            [Godot.Environment.PropertyName.GlowEnabled] = true,
            [Godot.Environment.PropertyName.GlowIntensity] = 0.7f,
            [Godot.Environment.PropertyName.GlowBloom] = 0.04f,
            [Godot.Environment.PropertyName.FogEnabled] = true,
            [Godot.Environment.PropertyName.FogLightColor] = ((Color)sky.GetShaderParameter("nebula_a")).Lightened(0.2f),
            [Godot.Environment.PropertyName.FogLightEnergy] = 0.6f,
            [Godot.Environment.PropertyName.FogDensity] = 0.00003f,
            [Godot.Environment.PropertyName.FogSkyAffect] = 0f,
            [Godot.Environment.PropertyName.FogAerialPerspective] = 0.4f,
            [Godot.Environment.PropertyName.GlowHdrThreshold] = 1.6f,
            [Godot.Environment.PropertyName.GlowBlendMode] = (int)Godot.Environment.GlowBlendModeEnum.Softlight,
            [Godot.Environment.PropertyName.SsaoEnabled] = true,
            [Godot.Environment.PropertyName.SsaoRadius] = 2.5f,
            [Godot.Environment.PropertyName.AdjustmentEnabled] = true,
            [Godot.Environment.PropertyName.AdjustmentContrast] = 1.08f,
            [Godot.Environment.PropertyName.AdjustmentSaturation] = 1.05f,
        };
        var env = new Godot.Environment();
        foreach (var (name, value) in envProps) env.Set(name, value);
        // ApplyRaidLook looks this node up by the name "Env".
        parent.AddChild(new WorldEnvironment { Environment = env, Name = "Env" });
        var sun = new DirectionalLight3D
        {
            Name = "Sun",
            LightColor = new Color(1f, 0.92f, 0.82f),
            LightEnergy = 1.6f * brightness,
            ShadowEnabled = true,
            DirectionalShadowMaxDistance = 600f
        };
        parent.AddChild(sun);
        // The same dir feeds the shader's sun_dir, so the lit side of objects matches the drawn
        // star.
        sun.LookAtFromPosition(Vector3.Zero, -dir, Vector3.Up); // light travels from sun to scene

        var fill = new DirectionalLight3D
        {
            Name = "Fill",
            LightColor = new Color("6a90b8"),
            LightEnergy = 0.7f * brightness
        };
        parent.AddChild(fill);
        // Light travels toward the sun's azimuth and downward. It reaches upward faces on the side
        // turned away from the sun.
        fill.LookAtFromPosition(Vector3.Zero, new Vector3(dir.X, -0.5f, dir.Z), Vector3.Up);
        var rim = new DirectionalLight3D
        {
            Name = "Rim",
            LightColor = new Color("7fd8ff"),
            LightEnergy = 1.1f * brightness,
            LightSpecular = 1.5f
        };
        parent.AddChild(rim);
        // Light travels away from the sun horizontally with a slight upward tilt. It catches faces
        // on the sun's side that lean downward.
        rim.LookAtFromPosition(Vector3.Zero, (new Vector3(-dir.X, 0.3f, -dir.Z)).Normalized(), Vector3.Up);
    }

    // raid look on an environment built by Build: AgX tonemap, graded colour, volumetric fog scaled by quality tier,
    // and retuned sun / fill / rim lights
    public static void ApplyRaidLook(Node parent, int quality)
    {
        var world = parent.GetNodeOrNull<WorldEnvironment>("Env");
        // With no Env node or no environment, nothing is changed, including the lights below.
        if (world?.Environment is not { } env) return;
        env.BackgroundEnergyMultiplier = 1f;
        env.TonemapMode = Godot.Environment.ToneMapper.Agx;
        env.TonemapExposure = 1.05f;
        env.TonemapAgxContrast = 1.25f;
        env.AmbientLightSource = Godot.Environment.AmbientSource.Color; // color only
        env.AmbientLightColor = new Color("3a4a66");
        env.AmbientLightEnergy = 0.6f;
        env.ReflectedLightSource = Godot.Environment.ReflectionSource.Sky;
        // Quality tiers: 0 is lowest, 1 and above add SSAO and volumetric fog, and 2 and above
        // enlarge the fog volume and length.
        env.SsaoEnabled = quality >= 1; // lowest tier skips it
        env.SsaoRadius = 3f;
        env.SsaoIntensity = 1.5f;
        env.AdjustmentEnabled = true; // gentle desaturation + slightly raised contrast
        env.AdjustmentSaturation = 0.95f;
        env.AdjustmentContrast = 1.06f;
        env.AdjustmentColorCorrection = GradeLut(); // shadows desaturate toward slate, blacks restrained, sats rolled off
        env.GlowEnabled = true;
        env.GlowNormalized = false; // explicit 7-level weights below
        env.GlowIntensity = 0.45f;
        env.GlowStrength = 1f;
        env.GlowBloom = 0f;
        env.GlowHdrThreshold = 2.2f; // only bright highlights bloom
        env.GlowHdrScale = 1.5f;
        env.GlowBlendMode = Godot.Environment.GlowBlendModeEnum.Screen;
        float[] weights = { 0f, 0.35f, 0.6f, 0.5f, 0.3f, 0.12f, 0.04f };
        // With normalization off, the weights apply as given and sum to 1.91. Level 0 gets 0, so
        // the finest level adds no glow.
        for (int i = 0; i < weights.Length; i++) env.SetGlowLevel(i, weights[i]);
        env.FogEnabled = true;
        env.FogMode = Godot.Environment.FogModeEnum.Exponential;
        env.FogLightColor = new Color("0f1622");
        env.FogLightEnergy = 1f;
        env.FogSunScatter = 0.04f;
        env.FogDensity = 0.00002f;
        env.FogAerialPerspective = 0.25f;
        env.FogSkyAffect = 0f; // zero at every tier
        // volumetric fog: off on the lowest tier, longer and finer on the highest
        env.VolumetricFogEnabled = quality >= 1;
        // On tier 0 the density is zeroed as well as the fog being disabled.
        env.VolumetricFogDensity = quality >= 1 ? 0.00002f : 0f;
        env.VolumetricFogAlbedo = new Color("6c7f96");
        env.VolumetricFogEmission = Colors.Black;
        env.VolumetricFogAnisotropy = 0.6f;
        env.VolumetricFogLength = quality >= 2 ? 2000f : 1500f;
        env.VolumetricFogDetailSpread = 2f;
        env.VolumetricFogAmbientInject = 0.15f;
        env.VolumetricFogSkyAffect = 0f;
        env.VolumetricFogTemporalReprojectionEnabled = true;
        env.VolumetricFogTemporalReprojectionAmount = 0.95f;
        // This sets the fog grid on the RenderingServer itself rather than on env, so it applies
        // to every environment rendered.
        RenderingServer.EnvironmentSetVolumetricFogVolumeSize(quality >= 2 ? 192 : 128, quality >= 2 ? 96 : 64);

        var sun = parent.GetNodeOrNull<DirectionalLight3D>("Sun");
        if (sun != null)
        {
            // The seed is fixed at 0, so the sun colour is the same for every raid seed.
            var sunWarm = RaidPalette(0).star;
            sun.LightEnergy = 2.4f;
            sun.LightColor = sunWarm.Lerp(Colors.White, 0.2f); // raid star colour, 20% toward white
            sun.LightVolumetricFogEnergy = 2.2f;
            sun.LightSpecular = 1.2f;
            sun.DirectionalShadowMaxDistance = 350f;
            sun.DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits;
            sun.ShadowBlur = 1.5f;
        }
        var fill = parent.GetNodeOrNull<DirectionalLight3D>("Fill");
        if (fill != null)
        {
            fill.LightColor = new Color("4d6a8e");
            fill.LightEnergy = 0.32f;
            // The fill stays dim and mostly diffuse.
            fill.LightSpecular = 0.2f; // a trace, not a mirror: no second mesh highlight behind the sun's
        }
        var rim = parent.GetNodeOrNull<DirectionalLight3D>("Rim");
        if (rim != null)
        {
            rim.LightColor = new Color("8fb4d8");
            rim.LightEnergy = 0.55f;
            rim.LightVolumetricFogEnergy = 0f; // no volumetric beams from the rim light
        }
    }

    // 32^3 colour-grade LUT, built once in code: desaturate shadows toward slate, roll highlights off slightly,
    // keep mids alive
    private static ImageTexture3D _lut;
    public static ImageTexture3D GradeLut()
    {
        // Later calls return the same cached texture, so every environment shares one instance.
        if (_lut != null) return _lut;
        var imgs = new Godot.Collections.Array<Godot.Image>();
        for (int z = 0; z < 32; z++)
        {
            var img = Godot.Image.CreateEmpty(32, 32, false, Godot.Image.Format.Rgb8);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // The voxel index maps x to red, y to green and z to blue. Dividing by 31 puts
                    // index 31 at 1.0.
                    Vector3 c = new((float)x, y, z);
                    c /= 31f;
                    float luma = c.Dot(new Vector3(0.2126f, 0.7152f, 0.0722f));
                    float chroma = Mathf.Max(c.X, Mathf.Max(c.Y, c.Z)) - Mathf.Min(c.X, Mathf.Min(c.Y, c.Z));
                    // Knock approaches 1 for saturated colours where red exceeds blue, sparing
                    // them the slate pull. Pure red gives chroma 1 and knock 1, so it keeps its
                    // hue.
                    float knock = Mathf.Clamp((c.X - c.Z) * 3f, 0f, 1f) * Mathf.SmoothStep(0.15f, 0.40f, chroma);
                    Vector3 slate = new(luma * 0.86f, luma * 0.97f, luma * 1.14f); // cool pull, longest in the shadows
                    // Neutral 0.5 grey has knock 0 and moves 45 percent toward slate, to about
                    // (0.469, 0.493, 0.532).
                    Vector3 g = c.Lerp(slate, 0.45f * (1f - knock));
                    g += new Vector3(0f, 0.004f, 0.012f) * Mathf.Pow(1f - luma, 4f); // faint blue floor lift in the deepest blacks
                    // The 18 percent smoothstep blend keeps 0, 0.5 and 1 fixed, darkens below the
                    // midpoint and brightens above it. For example, 0.25 becomes about 0.233.
                    g = g.Lerp(g * g * (new Vector3(3f, 3f, 3f) - 2f * g), 0.18f);
                    // Clamping is needed because slate blue is luma * 1.14: white reaches about
                    // 1.063 blue before the clamp.
                    img.SetPixel(x, y, new Color(Mathf.Clamp(g.X, 0f, 1f), Mathf.Clamp(g.Y, 0f, 1f), Mathf.Clamp(g.Z, 0f, 1f), 1f));
                }
            imgs.Add(img);
        }
        _lut = new Godot.ImageTexture3D();
        // The 32 slices become the depth axis, so blue selects the layer.
        _lut.Create(Godot.Image.Format.Rgb8, 32, 32, 32, false, imgs);
        return _lut;
    }
}
