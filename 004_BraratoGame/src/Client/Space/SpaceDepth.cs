/*
 * Builds a distant backdrop under this node: three layers of camera-wrapped dust, a ring of far,
 * star-lit cloud banks and a few huge asteroid or hulk props. Everything is created once in _Ready
 * from one random stream seeded by Seed, so the same Seed gives the same layout. The order of
 * draws from that stream decides the layout: dust, then nebula, then skyline. Only the dust moves
 * afterwards. Track must be called every frame with the camera position so the dust materials can
 * wrap around the camera and streak with its motion.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Game.Client.Space;

/// <summary>
/// Far-depth ambience, always built over the local space: wrap-around dust shells that follow the camera, a mid nebula (lit cloud
/// banks that react to the active star's own direction and colour) and a sparse skyline of asteroid fields and derelict hulks.
/// What the skirmish camera looks at when no rock or ship is around, instead of a void with the world cut off by the fog.
/// </summary>
public partial class SpaceDepth : Node3D
{
    /// <summary>
    /// Each quad's world position is wrapped into a box of side `box` centred on the camera. For
    /// example, with box 300, a mote at x=10 and the camera at x=200: rel = mod(10-200+150,
    /// 300)-150 = 260-150 = 110. Motes fade out between 45 and 150 units away and fade in from 1.2
    /// to 9 units, so none pops at the wrap seam or fills the lens. The quad is stretched along its
    /// view-space motion, and the sqrt factor dims it as it lengthens.
    /// </summary>
    private const string DustShader = """
        shader_type spatial;
        render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
        uniform vec3 cam_pos;
        uniform vec3 cam_vel;
        uniform float box = 300.0;
        uniform float size = 0.06;
        uniform float streak = 0.02;
        uniform float brightness = 0.25;
        uniform vec4 tint : source_color = vec4(0.6, 0.7, 0.85, 1.0);
        varying float fade;
        void vertex() {
            vec3 rel = mod(MODEL_MATRIX[3].xyz - cam_pos + box * 0.5, box) - box * 0.5;
            float d = length(rel);
            fade = smoothstep(box * 0.5, box * 0.15, d) * smoothstep(box * 0.004, box * 0.03, d);
            vec3 vp = (VIEW_MATRIX * vec4(cam_pos + rel, 1.0)).xyz;
            // view-space motion of the mote during `streak` seconds (relative to the camera it moves at -cam_vel)
            vec2 sv = -(mat3(VIEW_MATRIX) * cam_vel).xy * streak;
            float len = length(sv);
            vec2 dir = len > 1e-4 ? sv / len : vec2(1.0, 0.0);
            vec2 q = VERTEX.xy;
            vec2 off = dir * q.x * (size + len) + vec2(-dir.y, dir.x) * q.y * size;
            fade *= sqrt(size / (size + len));
            POSITION = PROJECTION_MATRIX * vec4(vp + vec3(off, 0.0), 1.0);
        }
        void fragment() {
            float r = length(UV * 2.0 - 1.0);
            ALBEDO = tint.rgb;
            ALPHA = (1.0 - smoothstep(0.1, 1.0, r)) * fade * brightness;
        }
        """;

    /// <summary>
    /// Draws a camera-facing quad sized from the length of the instance basis. Its alpha is a
    /// radial falloff times two octaves of value noise, offset by the instance custom alpha.
    /// </summary>
    private const string NebulaShader = """
        shader_type spatial;
        render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
        uniform float strength = 0.05;
        varying vec4 col;
        void vertex() {
            col = INSTANCE_CUSTOM;
            float s = length(MODEL_MATRIX[0].xyz);
            vec3 vp = (VIEW_MATRIX * vec4(MODEL_MATRIX[3].xyz, 1.0)).xyz;
            POSITION = PROJECTION_MATRIX * vec4(vp + vec3(VERTEX.xy * s, 0.0), 1.0);
        }
        float h(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }
        float n(vec2 p) { vec2 i = floor(p), f = fract(p); f = f * f * (3.0 - 2.0 * f);
            return mix(mix(h(i), h(i + vec2(1, 0)), f.x), mix(h(i + vec2(0, 1)), h(i + vec2(1, 1)), f.x), f.y); }
        void fragment() {
            vec2 c = UV * 2.0 - 1.0;
            float fbm = n(UV * 3.0 + col.a * 10.0) * 0.6 + n(UV * 7.0 + col.a * 3.0) * 0.4;
            ALBEDO = col.rgb;
            ALPHA = pow(max(0.0, 1.0 - length(c)), 1.6) * fbm * strength;
        }
        """;

    /// <summary>
    /// Holds one material per dust shell, so Track can push the camera state into every shell.
    /// </summary>
    private readonly List<ShaderMaterial> _dust = new();
    /// <summary>
    /// Holds the camera position from the previous Track call, used for the finite-difference
    /// velocity.
    /// </summary>
    private Vector3 _lastCam;
    private Vector3 _vel;
    /// <summary>
    /// Makes the first Track call seed _lastCam, so the first velocity is zero and not the jump
    /// from the origin.
    /// </summary>
    private bool _first = true;

    /// <summary>
    /// Only read in _Ready, so it must be set before the node enters the tree.
    /// </summary>
    public int Seed;
    public Color NebulaA = new("1a3a52");
    public Color NebulaB = new("3a2a5a");

    public override void _Ready()
    {
        // The XOR makes this stream differ from a Random seeded with Seed alone. Because the
        // stream is shared, extra draws in an earlier builder shift every later placement.
        var rng = new System.Random(Seed ^ 23831);
        // far/near split so parallax sells depth; each shell is a wrap-box of shader-animated quads ("atmospheric dust").
        foreach (var (box, count, size, streak, bright) in new[] { (300f, 900, 0.05f, 0.012f, 0.16f), (2400f, 700, 0.5f, 0.008f, 0.1f),
            (16000f, 400, 5f, 0f, 0.05f), })
        {
            // Each shell gets its own Shader and material, so its box, size, streak and brightness
            // uniforms stay independent.
            var mat = new ShaderMaterial { Shader = new Shader { Code = DustShader } };
            mat.SetShaderParameter("box", box);
            mat.SetShaderParameter("size", size);
            mat.SetShaderParameter("streak", streak);
            mat.SetShaderParameter("brightness", bright);
            _dust.Add(mat);
            // TransformFormat is set before InstanceCount in the initializer. Godot does not let
            // the format change once instances exist.
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = new QuadMesh { Size = Vector2.One }, InstanceCount = count };
            for (var i = 0; i < count; i++)
            {
                // Positions span [-box, box] on each axis. The shader's mod wrap folds them back
                // into one box, so the doubled range only affects density through the count.
                mm.SetInstanceTransform(i, new Transform3D(Basis.Identity, new Vector3(R(rng), R(rng), R(rng)) * box));
            }
            // The vertex shader moves quads away from their instance positions. The ±1e6 custom
            // bounds keep the engine from frustum-culling a shell whose stored positions look
            // off-screen.
            AddChild(new MultiMeshInstance3D
            {
                Name = $"Dust{box:0}", Multimesh = mm, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                CustomAabb = new Aabb(-Vector3.One * 1e6f, Vector3.One * 2e6f),
            });
        }

        BuildMidNebula(rng);

        AddChild(new JumpArrival { Name = "JumpArrival" });
        // The test node is added only when its static Mode is set.
        if (ShieldGateTest.Mode is not null)
        {
            AddChild(new ShieldGateTest { Name = "ShieldGateTest" });
        }

        // the skirmish field: asteroid fields + derelict hulks.
        BuildSkyline(rng);
    }

    // the nebula between the rocks, big scattered cloud banks lit by the map's star. Every bank takes its tints from `RaidPalette`
    // and the star's own direction (`sun_dir`) picks where its light hits; the banks hang 9000-22000 out, behind everything (and
    // past the fog). Five cloud sprites, two banks each, every bank rolled differently so no shape repeats.
    private void BuildMidNebula(System.Random rng)
    {
        // Direction and palette are both derived from Seed, so the cloud lighting matches the same
        // map's star.
        var starDir = SpaceEnvironment.RaidStarDir(Seed);
        var (lit, body, star) = SpaceEnvironment.RaidPalette(Seed);
        var cloudShader = new Shader { Code = """
            shader_type spatial;
            render_mode unshaded, blend_mix, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
            // camera-facing cloud banks with lit edges: the sprite's alpha sampled one step toward the star (projected to
            // the view plane); where the alpha drops toward the star the rim is lit (warm-white), dense cores stay dark.
            uniform sampler2D cloud : source_color, hint_default_white, filter_linear_mipmap;
            uniform vec3 sun_dir = vec3(0.4, 0.3, -0.85);
            uniform vec3 star_col = vec3(1.0, 0.88, 0.72);
            uniform vec3 lit_col = vec3(0.34, 0.42, 0.55);
            uniform vec3 core_col = vec3(0.010, 0.013, 0.020);
            uniform vec3 body_col = vec3(0.045, 0.058, 0.080);
            uniform float strength = 0.7;
            uniform float near_fade = 400.0;
            uniform sampler2D depth_tex : hint_depth_texture, filter_linear;
            varying float seed;
            varying vec2 sdir;
            varying float toward;
            varying vec3 bank_vp;
            void vertex() {
                seed = INSTANCE_CUSTOM.a;
                float s = length(MODEL_MATRIX[0].xyz);
                vec3 vp = (VIEW_MATRIX * vec4(MODEL_MATRIX[3].xyz, 1.0)).xyz;
                float a = seed * 6.2831;
                vec2 q = mat2(vec2(cos(a), sin(a)), vec2(-sin(a), cos(a))) * VERTEX.xy; // per-instance roll: no repeated shapes
                bank_vp = vp + vec3(q * s, 0.0); // billboarded view-space position (VERTEX stays the unrotated quad)
                POSITION = PROJECTION_MATRIX * vec4(bank_vp, 1.0);
                vec3 L = (VIEW_MATRIX * vec4(sun_dir, 0.0)).xyz;
                vec2 l2 = mat2(vec2(cos(a), -sin(a)), vec2(sin(a), cos(a))) * L.xy; // into the rolled sprite frame
                sdir = length(l2) > 1e-3 ? normalize(l2) * vec2(1.0, -1.0) : vec2(0.0);
                toward = clamp(dot(normalize(-vp), normalize(L)), -1.0, 1.0); // star behind the bank: strong back-lit rims
            }
            void fragment() {
                vec4 cl = texture(cloud, UV);
                float a0 = cl.a;
                float a1 = texture(cloud, UV + sdir * 0.045).a;
                float rim = clamp((a0 - a1) * 3.0, 0.0, 1.0) * smoothstep(0.05, 0.3, a0) * (1.0 - smoothstep(0.55, 0.95, a0));
                float back = 0.35 + 0.65 * smoothstep(-0.2, 0.9, toward);
                vec3 col = mix(body_col, core_col, smoothstep(0.35, 0.9, a0));
                col *= 0.7 + 0.6 * dot(cl.rgb, vec3(0.33)); // keep the sprite's baked light gradient as body variation
                col += lit_col * rim * 0.55 * back + star_col * rim * pow(max(toward, 0.0), 6.0) * 0.22;
                ALBEDO = col;
                float d = length(bank_vp);
                // soft intersection with rocks/ships (no straight clip lines where a bank cuts through geometry)
                float zs = texture(depth_tex, SCREEN_UV).r;
                vec4 vs = INV_PROJECTION_MATRIX * vec4(SCREEN_UV * 2.0 - 1.0, zs, 1.0);
                float soft = clamp((bank_vp.z - vs.z / vs.w) / 250.0, 0.0, 1.0);
                ALPHA = clamp(a0 * 1.25, 0.0, 1.0) * smoothstep(1.0, 0.75, length(UV * 2.0 - 1.0)) * soft * strength * smoothstep(near_fade, near_fade * 3.0, d);
            }
            """ };
        // A missing sprite file is skipped along with its random draws, so fewer banks appear and
        // the banks after it land in different places.
        for (var f = 0; f < 5; f++)
        {
            var path = $"res://assets/environment/fog/cloud_{f:00}.png";
            if (!ResourceLoader.Exists(path))
            {
                continue;
            }
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseCustomData = true, Mesh = new QuadMesh { Size = Vector2.One }, InstanceCount = 2 };
            // Always two banks per sprite.
            for (var i = 0; i < mm.InstanceCount; i++)
            {
                // Squashing y by 0.35 before normalising keeps banks near the horizontal plane.
                // Distance ranges from 9000 to 22000 and size from 5000 to 14000.
                var pos = new Vector3(R(rng), R(rng) * 0.35f, R(rng)).Normalized();
                var dist = 9000f + (float)rng.NextDouble() * 13000f;
                var size = 5000f + (float)rng.NextDouble() * 9000f;
                // Size is stored as a uniform basis scale. The shader reads it back as the length
                // of MODEL_MATRIX[0] and builds a view-aligned quad of that size.
                mm.SetInstanceTransform(i, new Transform3D(Basis.Identity.Scaled(Vector3.One * size), pos * dist));
                // Alpha in [0,1) becomes the roll angle seed*2π in the shader, which also rotates
                // the sun direction into the sprite frame.
                mm.SetInstanceCustomData(i, new Color(0, 0, 0, (float)rng.NextDouble())); // per-bank roll seed (shader)
            }
            // The compiled shader is shared. Each sprite needs its own material only for its
            // texture; the colour uniforms are the same for all.
            var mat = new ShaderMaterial { Shader = cloudShader };
            mat.SetShaderParameter("cloud", ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse));
            mat.SetShaderParameter("sun_dir", starDir);
            mat.SetShaderParameter("star_col", new Vector3(star.R, star.G, star.B));
            mat.SetShaderParameter("lit_col", new Vector3(lit.R, lit.G, lit.B));
            // The body colour is dimmed to 80% here. core_col keeps the shader default.
            mat.SetShaderParameter("body_col", new Vector3(body.R, body.G, body.B) * 0.8f);
            mat.SetShaderParameter("strength", 0.28f);
            // Bank alpha ramps from zero at 1500 units from the camera to full at 4500.
            mat.SetShaderParameter("near_fade", 1500f);
            AddChild(new MultiMeshInstance3D
            {
                Name = $"MidNebula{f}", Multimesh = mm, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                CustomAabb = new Aabb(-Vector3.One * 1e6f, Vector3.One * 2e6f),
            });

        }
    }

    private void BuildSkyline(System.Random rng)
    {
        // the skirmish field, on the same depth backdrop as everywhere else in space: a few huge asteroid fields / derelict hulks scattered
        // around (the props' own shadows are off). Sparse: the skirmish is a fight in the open, the background is just a reminder of
        // where you are, not something to hide in.
        (string Name, float Span, int Count)[] propSets =
        {
            ("hulk_a", 470f, 1), ("hulk_b", 440f, 1), ("formation_a", 900f, 2), ("formation_b", 1100f, 2), ("formation_c", 700f, 2),
        };
        // one shared, darkened material per used surface (cloned lazily, only for props actually built).
        var rockMat = new Dictionary<Material, Material>();
        // Missing impostor files are skipped without drawing random numbers.
        foreach (var (name, span, count) in propSets)
        {
            var path = $"res://assets/environment/kit/impostors/{name}_impostor.glb";
            if (!ResourceLoader.Exists(path))
            {
                continue;
            }
            var isHulk = name.StartsWith("hulk", System.StringComparison.Ordinal);
            for (var i = 0; i < count; i++)
            {
                // The scene is cached with Reuse and instantiated fresh for each copy. A root that
                // is not a Node3D skips that copy.
                if (ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse)?.Instantiate() is not Node3D prop)
                {
                    continue;
                }
                // Squashing y by 0.22 keeps props flatter around the horizon than the clouds.
                var dir = new Vector3(R(rng), R(rng) * 0.22f, R(rng)).Normalized();
                // Hulks sit 22000 to 40000 away, other props 18000 to 36000.
                var dist = (isHulk ? 22000f : 18000f) + (float)rng.NextDouble() * 18000f; // hulks deeper: they sell the enormous scale
                var size = isHulk ? 2500f + (float)rng.NextDouble() * 2000f : 3000f + (float)rng.NextDouble() * 4000f;
                prop.Position = dir * dist;
                // Span normalises each model to the rolled world size. For example, formation_a
                // with span 900 and a rolled size of 4500 gets scale 5.
                prop.Scale = Vector3.One * (size / span);
                AddChild(prop);
                // Appends the root when it is itself a MeshInstance3D; a null from a different
                // root type is dropped by the second OfType.
                foreach (var mi in prop.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>().Append(prop as MeshInstance3D).OfType<MeshInstance3D>())
                {
                    mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                    for (var s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                    {
                        // Only BaseMaterial3D surfaces are darkened; other material types keep
                        // their look.
                        if (mi.GetActiveMaterial(s) is BaseMaterial3D m)
                        {
                            // The dictionary is keyed by the source material, so every surface or
                            // prop using that material, across all prop sets, gets one shared
                            // darkened copy.
                            if (!rockMat.TryGetValue(m, out var shared))
                            {
                                var mm = (BaseMaterial3D)m.Duplicate();
                                // Hulks are tinted slightly brighter and bluer than rock
                                // formations.
                                mm.AlbedoColor = isHulk ? new Color(0.09f, 0.1f, 0.13f) : new Color(0.07f, 0.08f, 0.10f);
                                rockMat[m] = mm;
                                shared = mm;
                            }
                            mi.SetSurfaceOverrideMaterial(s, shared);
                        }
                    }
                }
            }
        }
    }

    /// <summary>Per-frame follow: dust wraps around the camera; the camera's own velocity (estimated finite-difference) streaks the motes.
    /// The mid nebula and the skyline stay world-space.</summary>
    public void Track(Vector3 camPos, float dt)
    {
        // The first call, or a zero or negative dt, resets the previous position so the velocity
        // comes out zero.
        if (_first || dt <= 0f)
        {
            _first = false;
            _lastCam = camPos;
        }
        // For example, a camera moving 5 units in a 1/60 s frame gives 300 units/s.
        var v = dt > 0f ? (camPos - _lastCam) / dt : Vector3.Zero;
        _lastCam = camPos;
        // Any jump faster than 3000 units/s is treated as zero motion.
        if (v.Length() > 3000f)
        {
            v = Vector3.Zero; // a recentre teleport, not really a velocity
        }
        // The lerp weight is dt*8, about 0.13 at 60 fps, so the streak settles over roughly a
        // tenth of a second. The clamp keeps long frames from overshooting.
        _vel = _vel.Lerp(v, Mathf.Clamp(dt * 8f, 0f, 1f)); // smooth the estimate so the streak doesn't flutter
        foreach (var mat in _dust)
        {
            // Every shell gets the same camera data; each wraps and streaks it with its own
            // uniforms.
            mat.SetShaderParameter("cam_pos", camPos);
            mat.SetShaderParameter("cam_vel", _vel);
        }
    }

    /// <summary>
    /// Returns a uniform value in [-1, 1).
    /// </summary>
    private static float R(System.Random r) => (float)r.NextDouble() * 2f - 1f;
}
