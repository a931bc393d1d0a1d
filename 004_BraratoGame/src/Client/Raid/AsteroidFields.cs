/*
 * Builds the whole rock and fog backdrop for a raid once, in _Ready, from the layout's seed, so
 * the same seed always yields the same scene. Kit rock meshes are loaded with two fallback tiers,
 * and each rock is placed by seeded random draws into near, mid, far or distant lists. Each list
 * is batched by grid cell and mesh into MultiMeshInstance3D children with visibility ranges.
 * Formations, fog volumes, camera-facing cloud banks and POI halos are then added as children.
 * RockMaterial reads the star direction and colour stored at the start of _Ready, so it must not
 * run before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Client.Space;
using Godot;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// Raid deposit cluster rendering. Hero rocks are kit meshes (UV0-baked normal + AO) with a triplanar scanned rock
/// texture detail pass in object metres (two scales, per-kind tint for rock, ore and ice). Rock massing is synthesized
/// from the layout's asteroid/field rules (same seed, byte-identical) as per-cell, per-mesh MultiMeshes with distance
/// LOD bands and per-instance custom spin for the shader's tumble. Artist formations (GLB kit with impostors) scatter
/// sparsely around the zone. Field fog = FogVolumes + camera-facing cloud banks.
/// </summary>
[Godot.ScriptPath("res://src/Client/Raid/AsteroidFields.cs")]
public partial class AsteroidFields : Node3D
{
    /// <summary>
    /// Edge length of the grid used to batch rocks into MultiMeshes. A group never spans more than
    /// one cell. Also the minimum span of a megastructure cluster.
    /// </summary>
    const float Cell = 2000f;
    /// <summary>
    /// Supplies the seed, asteroids, fields, corridors, bubble radius and POIs. Every placement in
    /// _Ready reads it, so it has to be set before the node enters the tree.
    /// </summary>
    public required RaidWorldLayout Layout;

    /// <summary>
    /// Compiled lazily on the first RockMaterial call and shared by every instance, since they are
    /// static. _shader2 is the cull_disabled variant.
    /// </summary>
    static Shader _shader, _shader2;
    /// <summary>
    /// Written at the top of _Ready and copied into each material when it is created. A material
    /// made before that would get a zero vector.
    /// </summary>
    Vector3 _sun;
    Color _star;

    /// <summary>
    /// rock shader: mode 0 (kit hero rocks w/ UV0 baked normal+AO), 1 (legacy faceted, flat normals),
    /// 2 (smooth mesh normals fallback); triplanar scan detail shared
    /// </summary>
    const string RockShader = """
        shader_type spatial;
        render_mode cull_back;
        // mode 0: kit hero rock (UV0 baked normal + AO); 1: legacy faceted rock (flat normals from derivatives);
        // 2: smooth mesh normals. All: triplanar scanned rock detail in object metres (two scales), tumble, star rim.
        uniform int mode = 0;
        uniform sampler2D scan_albedo : source_color, hint_default_white, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D scan_normal : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D baked_normal : hint_normal, filter_linear_mipmap_anisotropic;
        uniform sampler2D baked_ao : hint_default_white, filter_linear_mipmap;
        uniform vec3 sun_dir = vec3(0.4, 0.3, -0.85);
        uniform vec3 star_col = vec3(1.0, 0.88, 0.72);
        uniform vec3 base_col = vec3(0.088, 0.078, 0.068); // dark grey-brown rock (albedo ~0.08-0.15)
        uniform float tile = 7.0;
        uniform float rim_gain = 1.0;
        uniform bool tumble = true;
        uniform bool instance_kind = true; // MultiMesh instance colour = rock/ore/ice tint; plain meshes use a rock tint
        varying vec3 obj_pos;
        varying vec3 obj_n;
        varying vec3 kind;
        varying float inst;
        varying vec3 m0;
        varying vec3 m1;
        varying vec3 m2;
        mat3 rot(vec3 a, float t) {
            float s = sin(t), c = cos(t), o = 1.0 - c;
            return mat3(vec3(o*a.x*a.x + c, o*a.x*a.y + a.z*s, o*a.z*a.x - a.y*s),
                        vec3(o*a.x*a.y - a.z*s, o*a.y*a.y + c, o*a.y*a.z + a.x*s),
                        vec3(o*a.z*a.x + a.y*s, o*a.y*a.z - a.x*s, o*a.z*a.z + c));
        }
        void vertex() {
            obj_pos = VERTEX * length(MODEL_MATRIX[0].xyz);
            obj_n = NORMAL;
            kind = instance_kind ? COLOR.rgb : vec3(0.76, 0.74, 0.72); // per-instance material kind tint (rock / ore / ice)
            inst = fract(INSTANCE_CUSTOM.x * 7.13 + INSTANCE_CUSTOM.y * 3.71 + INSTANCE_CUSTOM.z * 1.37);
            mat3 r = mat3(1.0);
            if (tumble) {
                vec3 ax = normalize(INSTANCE_CUSTOM.xyz * 2.0 - 1.0 + vec3(1e-3));
                r = rot(ax, TIME * (INSTANCE_CUSTOM.w * 2.0 - 1.0) * 0.25);
                VERTEX = r * VERTEX;
                NORMAL = r * NORMAL;
                TANGENT = r * TANGENT;
                BINORMAL = r * BINORMAL;
            }
            mat3 mv = mat3(MODELVIEW_MATRIX) * r; // object (pre-tumble) -> view, for triplanar normal detail
            m0 = normalize(mv[0]); m1 = normalize(mv[1]); m2 = normalize(mv[2]);
        }
        vec3 tri(sampler2D t, vec3 p, vec3 w) {
            return texture(t, p.yz).rgb * w.x + texture(t, p.xz).rgb * w.y + texture(t, p.xy).rgb * w.z;
        }
        float lum(vec3 c) { return dot(c, vec3(0.3, 0.59, 0.11)); }
        void fragment() {
            if (!FRONT_FACING) { NORMAL = -NORMAL; } // two-sided variant (LOD/formation meshes with mixed winding)
            vec3 w = pow(abs(normalize(obj_n)), vec3(4.0));
            w /= (w.x + w.y + w.z);
            vec3 sA = tri(scan_albedo, obj_pos / tile, w);
            vec3 sB = tri(scan_albedo, obj_pos / (tile * 6.3) + 0.37, w);
            // the scan is mid grey: re-centre around 1 with contrast so cracks/strata read at every distance
            float detail = clamp((lum(sA) * 0.6 + lum(sB) * 0.4 - 0.42) * 2.4 + 1.0, 0.3, 1.9);
            vec3 hue = mix(vec3(1.0), sB / max(lum(sB), 0.05), 0.35); // keep a little of the scan's brown/grey hue
            float ao = 1.0;
            if (mode == 1) {
                vec3 fn = normalize(cross(dFdx(VERTEX), dFdy(VERTEX)));
                NORMAL = dot(fn, VIEW) < 0.0 ? -fn : fn;
            }
            // triplanar scan normal detail (whiteout-style per projection axis), applied in view space
            vec2 nx = texture(scan_normal, obj_pos.yz / tile).xy * 2.0 - 1.0;
            vec2 ny = texture(scan_normal, obj_pos.xz / tile).xy * 2.0 - 1.0;
            vec2 nz = texture(scan_normal, obj_pos.xy / tile).xy * 2.0 - 1.0;
            vec3 dn = w.x * vec3(0.0, nx.x, nx.y) + w.y * vec3(ny.x, 0.0, ny.y) + w.z * vec3(nz.x, nz.y, 0.0);
            vec3 geoN = NORMAL;
            NORMAL = normalize(NORMAL + mat3(m0, m1, m2) * dn * (mode == 0 ? 0.35 : 0.6));
            float ridge = 0.0;
            if (mode == 0) {
                ao = texture(baked_ao, UV).r;
                vec3 bn = texture(baked_normal, UV).xyz;
                NORMAL_MAP = bn;
                NORMAL_MAP_DEPTH = 1.2;
                ridge = smoothstep(0.88, 1.0, ao) * smoothstep(0.08, 0.35, length(bn.xy * 2.0 - 1.0)); // exposed fracture edges
            }
            vec3 alb = base_col * kind * detail * hue * mix(0.82, 1.18, inst);
            alb *= mix(0.55, 1.0, ao) * (1.0 + ridge * 0.6);
            ALBEDO = clamp(alb, vec3(0.0), vec3(0.6));
            AO = ao;
            AO_LIGHT_AFFECT = 0.6;
            ROUGHNESS = clamp(0.92 - ridge * 0.25 - (detail - 1.0) * 0.08, 0.55, 1.0);
            SPECULAR = 0.42;
            // star rim: lit silhouette edges on the star side (back-lit rocks get a bright warm outline)
            vec3 L = normalize((VIEW_MATRIX * vec4(sun_dir, 0.0)).xyz);
            float fres = 1.0 - clamp(dot(geoN, VIEW), 0.0, 1.0);
            float srim = pow(fres, 4.0) * smoothstep(-0.25, 0.6, dot(geoN, L)) * smoothstep(-0.6, 0.4, -dot(VIEW, L));
            float far = smoothstep(2500.0, 12000.0, length(VERTEX));
            EMISSION = star_col * srim * 2.4 * rim_gain * (0.6 + 0.4 * ao)
                + vec3(0.05, 0.07, 0.10) * pow(fres, 2.0) * far; // far silhouettes: faint sky-tinted edge
        }
        """;

    /// <summary>
    /// camera-facing cloud banks with lit edges: the sprite's alpha sampled one step toward the star (projected to
    /// the view plane); where the alpha drops toward the star the rim is lit (warm-white), dense cores stay dark.
    /// </summary>
    internal const string BankShader = """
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
        """;

    /// <summary>
    /// Order matters here: the star values, then the meshes, then rock placement with one shared
    /// RNG, then batching, then dressing. Every rock list draws from rng in a fixed sequence, so
    /// inserting or reordering a draw moves every later rock.
    /// </summary>
    public override void _Ready()
    {
        // Must come before any RockMaterial call, because materials take sun_dir and star_col as
        // copies at creation.
        _sun = SpaceEnvironment.RaidStarDir(Layout.Seed);
        var pal = SpaceEnvironment.RaidPalette(Layout.Seed);
        _star = pal.Item3;
        var fogQ = GameSettings.FogQuality;

        // A Rock.Mesh value is an index into this list, and Kind on each entry decides which
        // picker can choose it.
        var meshes = new List<RockMesh>();

        // hero rocks: kit meshes with two LODs plus baked normal + AO; ore/ice variants carry their kind
        foreach (var (name, kind) in Enumerable.Range(0, 12).Select(i => ($"hero_rock_{i:00}", 0))
                     .Concat([("hero_ore_00", 1), ("hero_ore_01", 1), ("hero_ice_00", 2), ("hero_ice_01", 2)]))
        {
            // A variant without its LOD0 GLB is dropped. A missing LOD1 falls back to LOD0 and a
            // missing LOD2 to LOD1, so each entry still carries three meshes.
            var lod0 = RaidWorldView.FirstMesh("res://assets/environment/kit/rocks/" + name + ".glb");
            if (lod0 is null) continue;
            var lod1 = RaidWorldView.FirstMesh("res://assets/environment/kit/rocks/lod/" + name + "_lod1.glb") ?? lod0;
            var lod2 = RaidWorldView.FirstMesh("res://assets/environment/kit/rocks/lod/" + name + "_lod2.glb") ?? lod1;
            // Tex gives null for missing files. RockMaterial then leaves the sampler unset, so
            // baked AO reads white through its default hint.
            var normal = Tex("res://assets/textures/kit/" + name + "_normal.png");
            var ao = Tex("res://assets/textures/kit/" + name + "_ao.png");
            // Size is the mesh's largest AABB extent, which Build uses to scale the mesh to a
            // rock's diameter.
            meshes.Add(new RockMesh(lod0, lod1, lod2, MaxDim(lod0), RockMaterial(0, kind, normal, ao), kind) { FarMat = null });
        }

        // Reached only when no hero rock LOD0 loaded. Facet rocks share one mode 1 material and
        // are all tinted as plain rock.
        if (meshes.Count == 0)
        {
            // fallback: faceted rock GLBs; plain-mesh kind = rock
            var fm = RockMaterial(1, 0, null, null);
            for (var i = 0; i < 10; i++)
            {
                var m0 = RaidWorldView.FirstMesh($"res://assets/environment/rocks/rock_facet_{i:00}.glb");
                if (m0 is null) continue;
                // Facet rocks have no LOD1 file, so LOD0 fills both near tiers.
                var m2 = RaidWorldView.FirstMesh($"res://assets/environment/rocks/lod/rock_facet_{i:00}_lod2.glb") ?? m0;
                meshes.Add(new RockMesh(m0, m0, m2, MaxDim(m0), fm, 0));
            }
        }
        // A sphere of radius 1 has Size 2, so Build's scale of diameter over size equals the rock
        // radius.
        if (meshes.Count == 0) // minimal stub: plain sphere
        {
            var sphere = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 10, Rings = 6 };
            meshes.Add(new RockMesh(sphere, sphere, sphere, 2f, RockMaterial(2, 0, null, null), 0));
        }
        // DefaultIfEmpty keeps each array non-empty so r.Next never gets zero. If no kind 0 mesh
        // exists, index 0 is used whatever its kind, and ore and ice fall back to rockIdx[0] the
        // same way.
        int[] rockIdx = [.. Enumerable.Range(0, meshes.Count).Where(i => meshes[i].Kind == 0).DefaultIfEmpty(0)];
        int[] oreIdx = [.. Enumerable.Range(0, meshes.Count).Where(i => meshes[i].Kind == 1).DefaultIfEmpty(rockIdx[0])];
        int[] iceIdx = [.. Enumerable.Range(0, meshes.Count).Where(i => meshes[i].Kind == 2).DefaultIfEmpty(rockIdx[0])];
        // Picks a random variant of the requested kind. It is used for large asteroids and lane
        // chunks.
        int KindMesh(Random r, int kind) => kind switch { 1 => oreIdx[r.Next(oreIdx.Length)], 2 => iceIdx[r.Next(iceIdx.Length)],
            _ => rockIdx[r.Next(rockIdx.Length)] };
        // Ore and ice always take their first variant without drawing a random number. Rock draws
        // among at most the first four rock meshes, so the number of draws depends on kind.
        int PickMesh(Random r, int kind) => kind switch { 1 => oreIdx[0], 2 => iceIdx[0],
            _ => rockIdx[r.Next(Math.Min(4, rockIdx.Length))] }; // mixed large rocks stick to the hero set

        // The XOR with a constant gives this stream its own sequence from the layout seed. The
        // field rocks and fog use separate per-field generators instead.
        var rng = new Random(Layout.Seed ^ 42366);
        // These are the size bands: near gets full LOD bands, mid gets short-range LOD2 and far
        // gets tiny debris.
        var near = new List<Rock>(); var mid = new List<Rock>(); var far = new List<Rock>();
        // asteroid field: large rocks -> near massing
        foreach (var ast in Layout.Asteroids)
        {
            // Only asteroid Shape 3 becomes ore, and every other shape is plain rock.
            var kind = ast.Shape is 3 ? 1 : 0; // hull-plate asteroids are ore-bearing deposit rock
            near.Add(new Rock(ast.Pos, ast.Radius, new Basis(ast.Rot), KindMesh(rng, kind), kind, Spin(rng, ast.Radius)));
            // fractured deposit rocks shed mid-sized chips around the parent
            var chips = 3 + (int)(ast.Radius / 10f);
            for (var i = 0; i < chips; i++)
            {
                // The Y component is squashed to 0.4, so chips spread mostly sideways around the
                // parent.
                var p = new Vector3(Rand(rng), Rand(rng) * 0.4f, Rand(rng));
                var dir = p.Normalized();
                // The chip's distance from the parent centre is 1.25R plus up to 40 + 2R, biased
                // toward the inner edge. For R = 20 that is 25 to 105.
                var pos = ast.Pos + dir * (ast.Radius * 1.25f + MathF.Pow((float)rng.NextDouble(), 1.5f) * (40f + ast.Radius * 2f));
                // The cube skews radii toward 0.4, with a maximum of 7.4. Chips under 2.5 go to
                // the far debris band.
                var radius = 0.4f + MathF.Pow((float)rng.NextDouble(), 3f) * 7f;
                // All draws for this chip are already taken before the skip. The sequence then
                // only loses the remaining draws, and the result stays the same for a given seed.
                if (Layout.InCorridor(pos, radius)) continue; // never inside a corridor
                (radius < 2.5f ? far : mid).Add(new Rock(pos, radius, RandBasis(rng), PickMesh(rng, kind), kind, Spin(rng, radius)));
            }
        }
        // deposit fields (full): dense large + small rocks
        foreach (var field in Layout.Fields)
        {
            // Each field has its own generator, so a field's rocks do not depend on how many
            // asteroids or other fields came before it.
            var frng = new Random(field.Seed ^ 20931);
            // Between 4 and 8 anchors, each placed within 0.9 of the field radius with Y scaled by
            // Flatten.
            var anchors = 4 + frng.Next(5);
            for (var a = 0; a < anchors; a++)
            {
                var p = new Vector3(Rand(frng), Rand(frng) * field.Flatten, Rand(frng));
                var anchor = field.Center + p * field.Radius * 0.9f;
                // Each cluster's spread is 12% to 37% of the field radius.
                var spread = field.Radius * (0.12f + (float)frng.NextDouble() * 0.25f);
                // The count is 40 to 99 scaled by Density and truncated. A Density of 0 gives no
                // rocks.
                var rocks = (int)((40 + frng.Next(60)) * field.Density);
                for (var i = 0; i < rocks; i++)
                {
                    var v = new Vector3(Rand(frng), Rand(frng) * 0.6f, Rand(frng));
                    var dir = v.Normalized();
                    // The exponent 1.8 packs rocks toward the anchor.
                    var pos = anchor + dir * spread * MathF.Pow((float)frng.NextDouble(), 1.8f);
                    // Radius runs from 0.5 to 10, mostly small, so most land in the far band.
                    var radius = 0.5f + MathF.Pow((float)frng.NextDouble(), 3.5f) * 9.5f;
                    if (Layout.InCorridor(pos, radius)) continue; // never inside a corridor
                    // The second draw runs only when the first is not ice. The result is 8% ice,
                    // then 10% of the rest as ore (about 9.2% overall), and the rest rock.
                    var kind = frng.NextDouble() < 0.08 ? 2 : frng.NextDouble() < 0.10 ? 1 : 0;
                    (radius < 2.5f ? far : mid).Add(new Rock(pos, radius, RandBasis(frng), PickMesh(frng, kind), kind, Spin(frng, radius)));
                }
            }
        }
        // approach lanes: large chunks around the arrivals
        for (var i = 0; i < 22; i++)
        {
            // There are 22 chunks with radius 250 to 900, placed 1.3 to 2.0 times the bubble
            // radius out. The directions are flattened toward the horizontal plane.
            var v = new Vector3(Rand(rng), Rand(rng) * 0.25f, Rand(rng));
            var d = v.Normalized();
            var radius = 250f + (float)rng.NextDouble() * 650f;
            near.Add(new Rock(d * Layout.Radius * (1.3f + (float)rng.NextDouble() * 0.7f), radius, RandBasis(rng), KindMesh(rng, 0), 0, Spin(rng, radius)));
        }
        // near -> 3 LOD bands per cell and mesh (visibility margins soften the switches)
        foreach (var g in near.GroupBy(r => (CellOf(r.Pos), r.Mesh)))
        {
            var m = meshes[g.Key.Mesh];
            var list = g.ToList();
            // The largest rock sets the band edges for the whole group. For example, a maximum of
            // 10 gives b0 = 2260 and b1 = 7150. A maximum of 900 gives 7600 and 20500.
            var fieldMax = list.Max(r => r.Radius); // one LOD switch per cluster
            var b0 = 2200f + fieldMax * 6f; var b1 = 7000f + fieldMax * 15f;
            // Only the LOD0 band can cast shadows, and only when fog quality is 2 or higher.
            AddChild(Build(list, m.Lod0, m.Size, m.Mat, 0, b0, fogQ >= 2));
            AddChild(Build(list, m.Lod1, m.Size, m.FarMat ?? m.Mat, b0, b1, false));
            // An end of 0 means no upper limit, so the LOD2 tier stays visible at any distance
            // past b1.
            AddChild(Build(list, m.Lod2, m.Size, m.FarMat ?? m.Mat, b1, 0, false));
        }
        // mid: far LOD only, short range
        foreach (var g in mid.GroupBy(r => (CellOf(r.Pos), r.Mesh)))
        {
            var m = meshes[g.Key.Mesh];
            // Mid-sized chips skip the detailed meshes and vanish beyond 2600.
            AddChild(Build(g.ToList(), m.Lod2, m.Size, m.FarMat ?? m.Mat, 0, 2600f, false));
        }
        // far: small debris, single LOD
        foreach (var g in far.GroupBy(r => (CellOf(r.Pos), r.Mesh)))
        {
            var m = meshes[g.Key.Mesh];
            // Small debris is visible only within 900.
            AddChild(Build(g.ToList(), m.Lod2, m.Size, m.Mat, 0, 900f, false));
        }
        // distant field silhouettes: the far LOD with a custom AABB so culling can't drop whole groups
        var dist = new List<Rock>();
        // There are 220 silhouette rocks with radius 3 to 33, placed in a shell 1.12 to 1.62 times
        // the bubble radius.
        for (var i = 0; i < 220; i++)
        {
            var v = new Vector3(Rand(rng), Rand(rng) * 0.3f, Rand(rng));
            var d = v.Normalized();
            var radius = 3f + MathF.Pow((float)rng.NextDouble(), 3f) * 30f;
            dist.Add(new Rock(d * Layout.Radius * (1.12f + (float)rng.NextDouble() * 0.5f), radius, RandBasis(rng), PickMesh(rng, 0), 0, Spin(rng, radius)));
        }
        // megastructures: a few distant clusters of big rocks visible from anywhere in the raid bubble
        for (var i = 0; i < 4; i++)
        {
            var v = new Vector3(Rand(rng), Rand(rng) * 0.25f, Rand(rng));
            // Each cluster centre sits 12000 to 24000 from the origin, independent of the bubble
            // radius.
            var center = v.Normalized() * (12000f + (float)rng.NextDouble() * 12000f);
            // The span is 2000 to 4500. Offsets are scaled by u^0.8, which pushes rocks outward a
            // little more than a linear spread would.
            var span = Cell + (float)rng.NextDouble() * 2500f;
            for (var k = 0; k < 110; k++)
            {
                var local = new Vector3(Rand(rng), Rand(rng) * 0.3f, Rand(rng)) * span * MathF.Pow((float)rng.NextDouble(), 0.8f);
                var radius = 15f + MathF.Pow((float)rng.NextDouble(), 3f) * 160f;
                dist.Add(new Rock(center + local, radius, RandBasis(rng), PickMesh(rng, 0), 0, Spin(rng, radius)));
            }
        }
        // These are grouped only by mesh, so one node per variant holds every distant rock using
        // that mesh.
        foreach (var g in dist.GroupBy(r => r.Mesh))
        {
            var m = meshes[g.Key];
            // Begin and end of 0 means no visibility range, so these are always drawn.
            var parent = Build(g.ToList(), m.Lod2, m.Size, m.FarMat ?? m.Mat, 0, 0, false);
            // The box spans -1e6 to 1e6 on each axis. Frustum culling then does not drop a group
            // whose centroid is off-screen while its rocks are visible.
            parent.CustomAabb = new Aabb(-Vector3.One * 1e6f, Vector3.One * 2e6f);
            parent.Name = $"FarDebris{g.Key}";
            AddChild(parent);
        }
        // formations + deep-space clouds: pure visual dressing
        BuildFormations(rng);
        BuildFog(rng);
        BuildLandmarkFog();
        // CallDeferred queues the add for idle time after this _Ready returns. The dressing gets
        // the layout and a reference back to this node.
        CallDeferred(Node.MethodName.AddChild, new LandmarkDressing { Layout = Layout, Fields = this, Name = "LandmarkDressing" });
    }

    /// <summary>
    /// This is floor division, so negatives land in the right cell. For example, x = -1 gives cell
    /// -1 and x = 1999 gives cell 0.
    /// </summary>
    static (int, int, int) CellOf(Vector3 p) => (Mathf.FloorToInt(p.X / Cell), Mathf.FloorToInt(p.Y / Cell), Mathf.FloorToInt(p.Z / Cell));
    static float MaxDim(Mesh m) { var a = m.GetAabb().Size; return Mathf.Max(a.X, Mathf.Max(a.Y, a.Z)); }

    /// <summary>
    /// Returns null for a missing path. With CacheMode.Reuse, a texture already loaded elsewhere is
    /// shared.
    /// </summary>
    static Texture2D Tex(string path) => ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null;

    /// <summary>
    /// artist formations around the zone: a ring of sparse formation scenes with a visibility ladder
    /// (mesh, two LODs, impostor), cast shadows off; impostors get a dimmed flat material, meshes the rock shader
    /// </summary>
    void BuildFormations(Random rng)
    {
        // All formations are skipped when the impostor of the first name is missing. No other file
        // is checked up front.
        string[] names = ["formation_a", "formation_b", "formation_c"];
        if (!ResourceLoader.Exists("res://assets/environment/kit/impostors/" + names[0] + "_impostor.glb")) return;
        var cache = new Dictionary<Material, Material>();
        // There are 7 to 10 formations, one per angular slot, each jittered by up to 0.6 of its
        // slot.
        var count = 7 + rng.Next(4);
        for (var i = 0; i < count; i++)
        {
            var name = names[rng.Next(names.Length)];
            var ang = (i + (float)rng.NextDouble() * 0.6f) / count * Mathf.Tau;
            // Formations sit 1.35 to 1.95 times the bubble radius out, nearly level.
            var pos = new Vector3(Mathf.Cos(ang), Rand(rng) * 0.18f, Mathf.Sin(ang)) * Layout.Radius * (1.35f + (float)rng.NextDouble() * 0.6f);
            // A formation whose slot lands within 1200 of a corridor is dropped, and its slot
            // stays empty.
            if (Layout.InCorridor(pos, 1200f)) continue;
            // A uniform scale of 1 to 2.3 is applied through the holder, so every tier shares the
            // same transform.
            var holder = new Node3D { Name = $"Formation{i}", Position = pos, Basis = RandBasis(rng).Scaled(Vector3.One * (1f + (float)rng.NextDouble() * 1.3f)) };
            AddChild(holder);
            (string dir, float begin, float end)[] tiers = [
                ("formations/" + name, 0f, 2500f), ("formations/lod/" + name + "_lod1", 2500f, 6000f),
                ("formations/lod/" + name + "_lod2", 6000f, 14000f), ("impostors/" + name + "_impostor", 14000f, 0f)];
            // The tiers hand over at 2500, 6000 and 14000. The impostor has no end, so it stays
            // visible at any range.
            foreach (var (dir, begin, end) in tiers)
            {
                // A missing tier file is skipped, leaving a gap in that distance range.
                var scene = ResourceLoader.Load<PackedScene>("res://assets/environment/kit/" + dir + ".glb")?.Instantiate() as Node3D;
                if (scene is null) continue;
                holder.AddChild(scene);
                var imp = dir.StartsWith("impostors/", StringComparison.Ordinal);
                // The root is added in case the scene itself is a MeshInstance3D. OfType then
                // drops the null that Append adds otherwise.
                foreach (var mi in scene.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>().Append(scene as MeshInstance3D).OfType<MeshInstance3D>())
                {
                    mi.VisibilityRangeBegin = begin;
                    mi.VisibilityRangeEnd = end;
                    mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                    for (var s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                    {
                        if (mi.GetActiveMaterial(s) is not BaseMaterial3D orig) continue; // GLB PBR materials only
                        // Replacements are keyed by the original material. Every formation
                        // instance that uses one GLB material then shares a single override.
                        if (!cache.TryGetValue(orig, out var shared))
                        {
                            if (imp) // impostor billboard: dimmed flat copy of its material
                            {
                                var flat = (BaseMaterial3D)orig.Duplicate();
                                // Impostors keep their textures but get a fixed dark albedo
                                // colour.
                                flat.AlbedoColor = new Color(0.16f, 0.17f, 0.2f, 1f);
                                shared = flat;
                            }
                            else
                            {
                                // Mode 0 needs a baked normal map. Without one, mode 2 uses the
                                // mesh normals.
                                var m = orig.NormalTexture is not null
                                    ? RockMaterial(0, 0, orig.NormalTexture, orig.AOTexture)
                                    : RockMaterial(2, 0, null, null);
                                // Formations are plain meshes, so the per-instance kind colour and
                                // tumble are turned off. A tile of 14 doubles the size of the scan
                                // detail.
                                m.SetShaderParameter("instance_kind", false);
                                m.SetShaderParameter("tumble", false);
                                m.SetShaderParameter("tile", 14f);
                                shared = m;
                            }
                            cache[orig] = shared;
                        }
                        mi.SetSurfaceOverrideMaterial(s, shared);
                    }
                }
            }
        }
    }

    /// <summary>
    /// per-field fog volumes (2 volumes each) + cloud banks: per-instance sprite rotation/scale, banks split
    /// across 5 sprite variants
    /// </summary>
    void BuildFog(Random rng)
    {
        // At quality 0 there is no FogMaterial and so no volumes. The cloud banks are still built
        // at a higher strength.
        var fogQ = GameSettings.FogQuality;
        // one low-res 3D density noise shared by every volume
        FogMaterial fogMat = null;
        if (fogQ > 0)
        {
            Texture3D noise;
            // The baked 128 noise is used only at quality 2 or higher and only if it loads as a
            // Texture3D. Otherwise a small 32x16x32 noise seeded by the layout is generated.
            if (fogQ >= 2 && ResourceLoader.Exists("res://assets/environment/fog/fog_noise_128.png")
                && ResourceLoader.Load("res://assets/environment/fog/fog_noise_128.png", null, ResourceLoader.CacheMode.Reuse) is Texture3D baked)
                noise = baked;
            else noise = new NoiseTexture3D { Width = 32, Height = 16, Depth = 32, Seamless = true,
                Noise = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.SimplexSmooth, Frequency = 0.05f, FractalOctaves = 2, Seed = Layout.Seed } };
            // One material is shared by every field volume.
            fogMat = new FogMaterial
            {
                Density = 0.00005f, Albedo = new Color("5d6f86"), DensityTexture = noise,
                EdgeFade = 0.9f, HeightFalloff = 0f,
            };
        }
        // field centers -> cloud-bank sites
        var centers = new List<(Vector3 Pos, float Scale, float Seed)>();
        foreach (var field in Layout.Fields)
        {
            // rng2 feeds both the volumes and the bank sites. The volume draws happen only when
            // fogMat exists, so bank positions differ between quality 0 and higher.
            var rng2 = new Random(field.Seed ^ 3846);
            if (fogMat is not null)
                for (var v = 0; v < 2; v++)
                {
                    var off = new Vector3(Rand(rng2), Rand(rng2) * 0.3f, Rand(rng2)) * field.Radius * 0.5f;
                    // Each volume is 1.6sx wide, 1.4sx deep and 1.4sx times Flatten tall, where sx
                    // is 1.1 to 1.7 field radii.
                    var sx = field.Radius * (1.1f + (float)rng2.NextDouble() * 0.6f);
                    AddChild(new FogVolume
                    {
                        Shape = RenderingServer.FogVolumeShape.Ellipsoid,
                        Size = new Vector3(sx * 1.6f, sx * field.Flatten * 1.4f, sx * 1.4f),
                        Material = fogMat, Position = field.Center + off,
                        Rotation = new Vector3(0, (float)rng2.NextDouble() * Mathf.Tau, 0),
                    });
                }
            // Each field gets 2 or 3 clusters of 3 to 6 bank sites.
            var clusters = 2 + rng2.Next(2);
            for (var c = 0; c < clusters; c++)
            {
                var site = field.Center + new Vector3(Rand(rng2), Rand(rng2) * field.Flatten, Rand(rng2)) * field.Radius * 1.1f;
                var sites = 3 + rng2.Next(4);
                for (var s = 0; s < sites; s++)
                {
                    var pos = site + new Vector3(Rand(rng2), Rand(rng2) * 0.4f, Rand(rng2)) * field.Radius * 0.35f;
                    // Bank size is 0.5 to 1.4 field radii. The third value in [0,1) becomes the
                    // shader's per-bank roll.
                    centers.Add((pos, field.Radius * (0.5f + (float)rng2.NextDouble() * 0.9f), (float)rng2.NextDouble()));
                }
            }
        }
        // Setting BRARATO_LOOKDEV_NOBANKS=1 suppresses all banks. The fog volumes above are kept.
        if (centers.Count == 0 || Godot.OS.GetEnvironment("BRARATO_LOOKDEV_NOBANKS") == "1") return;
        var palTuple = SpaceEnvironment.RaidPalette(Layout.Seed);
        var lit = palTuple.Item1;
        var body = palTuple.Item2;
        // one SHARED mesh + material per sprite variant (lit edges / star rim via the cloud's coverage thickness):
        // 5 nodes total, banks stay camera-facing and depth-soft
        var customShader = new Shader { Code = BankShader };
        for (var k = 0; k < 5; k++)
        {
            var cloudPath = $"res://assets/environment/fog/cloud_{k:00}.png";
            // Sites are dealt round-robin, so site i uses sprite i mod 5.
            var sites = centers.Where((_, i) => i % 5 == k).ToList(); // deterministic split per sprite (lookdev)
            // When a sprite texture is missing, its share of the sites is simply not drawn.
            if (sites.Count == 0 || !ResourceLoader.Exists(cloudPath)) continue;
            var mm = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseCustomData = true,
                Mesh = new QuadMesh { Size = Vector2.One }, InstanceCount = sites.Count,
            };
            for (var i = 0; i < sites.Count; i++)
            {
                // On a unit quad the scale is the bank size. The shader reads it back from the
                // model matrix to billboard in view space.
                mm.SetInstanceTransform(i, new Transform3D(Basis.Identity.Scaled(Vector3.One * sites[i].Scale), sites[i].Pos));
                // Only alpha carries data. It arrives as INSTANCE_CUSTOM.a, the seed for the
                // sprite roll.
                mm.SetInstanceCustomData(i, new Color(0, 0, 0, sites[i].Seed));
            }
            var mat = new ShaderMaterial { Shader = customShader };
            mat.SetShaderParameter("cloud", ResourceLoader.Load<Texture2D>(cloudPath, null, ResourceLoader.CacheMode.Reuse));
            mat.SetShaderParameter("sun_dir", _sun);
            mat.SetShaderParameter("star_col", new Vector3(_star.R, _star.G, _star.B));
            mat.SetShaderParameter("lit_col", new Vector3(lit.R, lit.G, lit.B) * 1.1f);
            mat.SetShaderParameter("body_col", new Vector3(body.R, body.G, body.B));
            // Without fog volumes the banks are made denser, at 0.42 instead of 0.34.
            mat.SetShaderParameter("strength", fogQ == 0 ? 0.42f : 0.34f);
            AddChild(new MultiMeshInstance3D
            {
                Name = $"FogBanks{k}", Multimesh = mm, MaterialOverride = mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                CustomAabb = new Aabb(-Vector3.One * 1e6f, Vector3.One * 2e6f),
            });
        }
    }

    /// <summary>
    /// fog halo around station and landmark POIs: one big soft ellipsoid FogVolume per POI, sized from its radius.
    /// FogQuality >= 1 only.
    /// </summary>
    void BuildLandmarkFog()
    {
        if (GameSettings.FogQuality < 1) return;
        // no density noise: a plain, soft halo
        var halo = new FogMaterial
        {
            Density = 0.00028f, Albedo = new Color("6f7f94"), EdgeFade = 1.0f, HeightFalloff = 0f,
        };
        // Selects stations plus every kind from Nebula through DeepSpace, inclusive in enum order.
        foreach (var poi in Layout.Pois.Where(p => p.Kind is PoiKind.Station or >= PoiKind.Nebula and <= PoiKind.DeepSpace))
        {
            // For example, a radius of 40 is raised to 60, giving r = 156 and a volume of 312 by
            // 187.2 by 312.
            var r = Mathf.Max(poi.Radius, 60f) * 2.6f; // halo is big and soft, seen from approach+ range
            AddChild(new FogVolume
            {
                Name = $"LandmarkFog{poi.Id}", Shape = RenderingServer.FogVolumeShape.Ellipsoid,
                Size = new Vector3(r * 2f, r * 1.2f, r * 2f), Material = halo, Position = poi.Pos,
            });
        }
    }

    /// <summary>
    /// Expects a non-empty list, because it divides by Count. The GroupBy groups that call it are
    /// never empty.
    /// </summary>
    static MultiMeshInstance3D Build(List<Rock> list, Mesh mesh, float meshSize, ShaderMaterial mat, float begin, float end, bool shadows)
    {
        // Instances are stored relative to the centroid and the node sits at the centroid.
        // Visibility ranges are therefore measured from the group centre.
        var centroid = list.Aggregate(Vector3.Zero, (s, r) => s + r.Pos) / list.Count;
        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseCustomData = true,
            UseColors = true, // per-instance kind tint
            Mesh = mesh, InstanceCount = list.Count,
        };
        for (var i = 0; i < list.Count; i++)
        {
            var r = list[i];
            // The scale maps the mesh's largest extent onto the rock's diameter. For example,
            // radius 5 on a 4-unit mesh gives 2.5. The 0.01 floor avoids dividing by zero.
            mm.SetInstanceTransform(i, new Transform3D(r.Rot.Scaled(Vector3.One * (r.Radius * 2f / Mathf.Max(meshSize, 0.01f))), r.Pos - centroid));
            // Read by the rock shader as INSTANCE_CUSTOM: xyz give the tumble axis and w the
            // signed speed.
            mm.SetInstanceCustomData(i, r.Spin);
            // Arrives as COLOR in the shader when instance_kind is on, where it multiplies
            // base_col.
            mm.SetInstanceColor(i, r.Kind switch
            {
                1 => new Color(1.05f, 0.82f, 0.6f, 1f),  // warm ore
                2 => new Color(0.8f, 0.92f, 1.1f, 1f),   // pale ice
                _ => new Color(0.76f, 0.74f, 0.72f, 1f), // mineral grey (same tint plain meshes get in the shader)
            });
        }
        return new MultiMeshInstance3D
        {
            Position = centroid, Multimesh = mm, MaterialOverride = mat,
            VisibilityRangeBegin = begin, VisibilityRangeEnd = end,
            VisibilityRangeBeginMargin = begin > 0 ? 300f : 0f, VisibilityRangeEndMargin = end > 0 ? 300f : 0f,
            VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled,
            CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <param name="mode">0 kit hero (UV0 baked normal/AO), 1 legacy facet normals, 2 mesh normals</param>
    internal ShaderMaterial RockMaterial(int mode, int kind, Texture2D normal, Texture2D ao, bool twoSided = false)
    {
        var scan = mode == 1 ? "rockfacet" : kind switch { 1 => "ore", 2 => "ice", _ => "rock" };
        // The two-sided variant is the same source with the cull mode swapped, compiled once into
        // _shader2.
        var mat = new ShaderMaterial { Shader = twoSided ? _shader2 ??= new Shader { Code = RockShader.Replace("render_mode cull_back;", "render_mode cull_disabled;") } : _shader ??= new Shader { Code = RockShader } };
        mat.SetShaderParameter("mode", mode);
        if (Tex("res://assets/textures/fr_" + scan + "_albedo.png") is { } alb) mat.SetShaderParameter("scan_albedo", alb);
        if (Tex("res://assets/textures/fr_" + scan + "_normal.png") is { } nrm) mat.SetShaderParameter("scan_normal", nrm);
        if (normal is not null) mat.SetShaderParameter("baked_normal", normal);
        if (ao is not null) mat.SetShaderParameter("baked_ao", ao);
        mat.SetShaderParameter("sun_dir", _sun);
        mat.SetShaderParameter("star_col", new Vector3(_star.R, _star.G, _star.B));
        return mat;
    }

    /// <summary>
    /// The shader's tumble speed is (w*2-1)*0.25, which is Rand times the clamp times 0.25 radians
    /// per second. Radius 4 gives up to 0.25. Radius 298 gives 6/300 = 0.02, clamped to 0.03, so up
    /// to 0.0075.
    /// </summary>
    static Color Spin(Random rng, float radius) => new((float)rng.NextDouble(), (float)rng.NextDouble(), (float)rng.NextDouble(),
        0.5f + Rand(rng) * 0.5f * Mathf.Clamp(6f / (radius + 2f), 0.03f, 1f));

    /// <summary>
    /// The axis comes from a normalized point in a cube, with an angle from 0 to tau.
    /// </summary>
    static Basis RandBasis(Random rng) => new Basis(new Vector3(Rand(rng), Rand(rng), Rand(rng)).Normalized(), (float)rng.NextDouble() * Mathf.Tau);

    /// <summary>
    /// Returns a value in [-1, 1), used for the offsets and axes above.
    /// </summary>
    static float Rand(Random r) => (float)r.NextDouble() * 2f - 1f;

    /// <summary>
    /// Mesh indexes the meshes list built in _Ready. Spin becomes the per-instance custom data.
    /// </summary>
    readonly record struct Rock(Vector3 Pos, float Radius, Basis Rot, int Mesh, int Kind, Color Spin);
    /// <summary>
    /// Size is the largest extent of Lod0. Where FarMat is null, the LOD1 and LOD2 tiers use Mat.
    /// </summary>
    sealed record RockMesh(Mesh Lod0, Mesh Lod1, Mesh Lod2, float Size, ShaderMaterial Mat, int Kind) { public ShaderMaterial FarMat { get; set; } }
}
