/*
 * Draws the distant terrain around the eye from coarse tiles the server sends, as a Godot node. A
 * tile request goes out from the quarter-second planning in _Process; each reply is decoded and
 * meshed on a worker task, which puts the result on a concurrent queue. The main thread takes a
 * few results each frame, makes hidden mesh nodes, and then shows only the tiles that cover the
 * view, freeing those long unseen. Arriving tiles also feed a wrapping relief map of heights and a
 * packed texture of river points, both rebuilt and uploaded outside the frame's tile work. A mask
 * of the 16 m columns the chunk renderer already draws lets the shader discard land under them.
 * Initialize must run before the first _Process or FollowSky, since the material, mask and forest
 * are made there.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The far land beyond the loaded chunks. The server sends coarse tiles of heights and colours for the land around
/// the eye. Each tile is meshed off the main thread and shown at the level that covers the view, and a tile that has
/// long been out of sight is let go. The far land also carries its rivers and far trees, and a relief map for the
/// mountains' shadows. Nothing of it is drawn over the columns the chunks already draw.
/// </summary>
public partial class FarLandView : Node3D
{
    /// <summary>
    /// The far land's spatial shader, still a template: ShaderCode fills every *_VALUE word and
    /// RIVER_LOOK with numbers, puts the air and relief code where the "// FAR_AIR" and "//
    /// FAR_RELIEF" markers stand, runs it through Haze.Into, and adds the #define lines just below
    /// shader_type, so the #ifdef blocks decide what each Graphics level compiles. Its discard test
    /// matches UpdateMask: the mask holds 32 × 32 columns of 16 m, and drawn_origin is the mask's
    /// first column, so for an eye at x = 1000 m the column under the eye, floor(1000 / 16) = 62,
    /// lands at 62 − 46 = 16, the mask's middle.
    /// </summary>
    private const string FarShader = """
        shader_type spatial;
        render_mode diffuse_burley, cull_disabled;

        uniform sampler2D drawn : filter_nearest;
        uniform vec2 drawn_origin;

        // Ground cover's far tint (GroundCover.Tints) while it's drawn (cover_on), so the far land runs on from the chunks'
        // tinted ground: each ground's colour as far tiles carry it (rgb as the eye sees it, a 1 where used) and its tint
        // (half the multiplier, a how much), taken as far as a tile's colour is near the ground's.
        uniform bool cover_on = false;
        uniform vec4 cover_refs[8];
        uniform vec4 cover_far_tints[8];

        // The far forest (FarTrees): each pictured species' canopy colour (as the eye sees it); where its trees stand as
        // pictures (out to canopy_rise.x metres) the canopy is drawn at canopy_rise.y of its height and darker, rising to
        // its full height and colour over the last FOREST_FADE of that reach; its crowns' bumps CROWN_METRES across. A
        // vertex carries its canopy's height (UV2.x, metres, already as thick as the cover), its cover (UV2.y) and its
        // species' row plus one (COLOR.a, in 255ths; 0 for no forest).
        uniform vec3 canopy_colours[8];
        uniform vec2 canopy_rise = vec2(1.0, 1.0);
        uniform bool forest_on = true;
        const float FOREST_FADE = FOREST_FADE_VALUE;
        const float CROWN_METRES = CROWN_METRES_VALUE;
        varying vec3 canopy;
        varying float canopy_amount;

        varying vec3 world_position;

        // A traced river drawn at its own width from its points (the tile's own, FarRiverPoint; the same the ribbons where the
        // chunks are are drawn from, see RiverView): each pixel's distance to the river's line between the points round it.
        // river_points a texel each (x, z, half its width, all metres, and 1 where it's joined to the next point), the
        // tile's from river_span.x, river_span.y of them; CUSTOM0.x the tile's segment nearest each corner (-1 for none
        // near), so a pixel looks only at the few round it. fresh_colour the water's own colour (as the eye sees it), for
        // Water off.
        uniform sampler2D river_points : filter_nearest;
        instance uniform vec2 river_span = vec2(0.0, 0.0);
        varying flat float river_near;
        varying vec3 land_up;
        uniform vec3 fresh_colour = vec3(0.23, 0.35, 0.36);

        #ifdef FAR_LOOK
        // The Far land setting (FarLandLook, from low): worn relief on the slopes, FAR_OCTAVES sizes of it from RELIEF_METRES
        // down; rock on the steep faces (from medium a photographed cliff, cliff_colour, laid on from three sides); snow lying
        // on what's level enough above SNOW_LINE or where the tile says snow; each valley in its own shade (UV.y on the land,
        // 0 to 1, worked out from the tile's heights); and the air layering the distance (far_air).
        uniform sampler2D cliff_colour : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
        const float SNOW_LINE = SNOW_LINE_VALUE;
        const float RELIEF_METRES = RELIEF_METRES_VALUE;
        const int FAR_OCTAVES = FAR_OCTAVES_VALUE;
        varying float valley;

        // The clouds' shadows drifting over the land: the cloud deck's pattern (CloudView's density, kept in step with it)
        // where the sun's ray from a point meets the deck's base, by day; cloud_sun the way to the sun (w: 1 by day, 0 by night).
        uniform sampler2D cloud_noise : repeat_enable, filter_linear_mipmap;
        uniform vec2 cloud_drift_big;
        uniform vec2 cloud_drift_middle;
        uniform vec2 cloud_drift_small;
        uniform vec4 cloud_sun = vec4(0.0, 1.0, 0.0, 0.0);
        const float CLOUD_BASE = CLOUD_BASE_VALUE;
        const float CLOUD_COVER = CLOUD_COVER_VALUE;

        // The mountains' shadows and the valleys' depth (see FAR_RELIEF): how much of the sun reaches each point, and how
        // closely the land round it shuts out the sky, worked out at its corners; the sun's share (with the clouds'
        // shadows) is handed to light() for the sun alone, with the way to it as the eye sees it and the surface's shine.
        varying float sun_reached;
        varying float enclosed;
        varying float sun_shade;
        varying vec3 sun_view;
        varying float far_f0;
        #endif

        #ifdef VARIETY_BROAD
        // Texture variety's broad patches (from low), read from the chunks' own noise at the same sizes and in the same
        // share of turf, moss, soil and rock, so they run on unbroken where the loaded land meets the far land. These lines
        // must stay in step with the chunk shader's broad_here and broad_patches (ChunkRenderer).
        uniform sampler2D macro_noise : filter_linear_mipmap, repeat_enable;
        const float BROAD_TILE = BROAD_TILE_VALUE;
        const float MOTTLE_TILE = MOTTLE_TILE_VALUE;
        const float LARGEST_TILE = LARGEST_TILE_VALUE;
        const float BROAD_BRIGHTNESS = BROAD_BRIGHTNESS_VALUE;
        const float BROAD_TONE = BROAD_TONE_VALUE;
        const float FAR_LAND_SHARE = FAR_LAND_SHARE_VALUE;
        varying float largest;
        #endif

        #ifdef WATER_SHEEN
        // The Water setting (from low): the far land's water as the chunks' water draws it far off (WaterMaterial), so no
        // line shows where it begins: the broad ripples, faded alike with distance, the sky's sheen and the moon in it,
        // water's own 2% and its roughness by how far the ripples have faded, and each kind's hue (salt water, UV.y, its own
        // colour; fresh water a river's, or a high lake's own high up). These lines must stay in step with the water shader's.
        uniform sampler2DArray ripples : filter_linear_mipmap_anisotropic, repeat_enable;
        uniform vec3 river_colour;
        uniform vec3 stream_colour;
        global uniform vec3 sky_sheen;
        const float STREAM_FROM = STREAM_FROM_VALUE;
        const float STREAM_TO = STREAM_TO_VALUE;
        const float STREAM_MURK = STREAM_MURK_VALUE;
        const float WATER_TILE = WATER_TILE_VALUE;
        const vec2 WATER_DRIFT = WATER_DRIFT_VALUE;
        const float WATER_FADE = WATER_FADE_VALUE;
        const float WATER_SPECULAR = WATER_SPECULAR_VALUE;
        const float WATER_ROUGHNESS = WATER_ROUGHNESS_VALUE;
        const float FAR_ROUGHNESS = FAR_ROUGHNESS_VALUE;
        const float SKY_SHEEN_STRENGTH = SKY_SHEEN_STRENGTH_VALUE;
        const float HIGH_FROM = HIGH_FROM_VALUE;
        const float HIGH_TO = HIGH_TO_VALUE;

        // Its colour as dark as the chunks' water draws it: at low as deep as LOW_METRES of its kind's water (how far light
        // goes through a river's, the sea's and a high lake's, KIND_MURK), and from medium (WATER_MURK) as deep water,
        // DEEP_COLOUR of its own, the far land's water being deep.
        const float DEEP_COLOUR = DEEP_COLOUR_VALUE;
        const float LOW_METRES = LOW_METRES_VALUE;
        const vec3 KIND_MURK = KIND_MURK_VALUE;
        #endif

        // HAZE
        // FAR_RELIEF

        void vertex() {
            world_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
            river_near = CUSTOM0.x;
            land_up = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
            int row = int(COLOR.a * 255.0 + 0.5) - 1;
            float away = distance(world_position.xz, CAMERA_POSITION_WORLD.xz);
            float canopy_full = smoothstep(canopy_rise.x * (1.0 - FOREST_FADE), canopy_rise.x, away);
            float rise = forest_on ? UV2.x * mix(canopy_rise.y, 1.0, canopy_full) : 0.0;
            VERTEX.y += rise;
            world_position.y += rise;
            canopy = row >= 0 ? canopy_colours[clamp(row, 0, 7)] : vec3(0.0);
            canopy_amount = row >= 0 && forest_on ? clamp(UV2.y * 1.3, 0.0, 1.0) : 0.0;
        #ifdef FAR_LOOK
            valley = UV.x > 0.5 ? 0.0 : UV.y;
            vec3 ground = world_position - vec3(0.0, rise, 0.0);
            sun_reached = sun_reach(ground, CAMERA_POSITION_WORLD.xz);
            enclosed = abs(UV.x) > 0.5 ? 0.0 : enclosure(ground);
        #endif
        #ifdef VARIETY_BROAD
            largest = textureLod(macro_noise, world_position.xz / LARGEST_TILE, 0.0).r;
        #endif
        }

        // Kept in range first: with antialiasing, a pixel on the edge of a sliver of a triangle (all of the land on
        // the horizon) can get a colour from well outside it, and a negative one raised to a power isn't a number,
        // which the glow spreads into a false sun (see the chunks' shader).
        vec3 to_linear(vec3 c) {
            c = clamp(c, 0.0, 1.0);
            return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
        }

        float hash(vec2 p) {
            return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
        }

        float mottle(vec2 p) {
            vec2 i = floor(p);
            vec2 f = fract(p);
            f = f * f * (3.0 - 2.0 * f);
            return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), f.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0)), f.x), f.y);
        }

        // The mottle laid on from the three ways the land can face (w, their shares), so a steep face isn't mottled in
        // streaks straight down it, as the mottle across the ground alone draws there; level ground reads it across the
        // ground alone, as before.
        float mottle3(vec3 p, vec3 w) {
            float m = w.y * mottle(p.xz);
            if (w.x > 0.01) {
                m += w.x * mottle(p.zy + vec2(17.3, 5.1));
            }
            if (w.z > 0.01) {
                m += w.z * mottle(p.xy + vec2(3.7, 29.9));
            }
            return m;
        }

        // The far forest's canopy: soft bumps a crown across (p in crowns), their tops lighter, the gaps between them darker.
        float crowns(vec2 p) {
            return smoothstep(0.2, 0.85, mottle(p) * 0.7 + mottle(p * 2.3 + vec2(7.1, 3.7)) * 0.3);
        }

        // FAR_AIR

        #ifdef FAR_LOOK
        // Worn relief, in metres: ridged noise stretched down the slope (down: the way downhill), so its ridges run as spurs
        // and its troughs as gullies, from RELIEF_METRES down to FAR_OCTAVES sizes, each left out as it shrinks under a few
        // pixels (px: metres a pixel spans), so nothing shimmers. y, the same with each left out while it's under a dozen
        // pixels: what decides where snow lies and rock shows, which a pixel's worth of crease would otherwise speckle with
        // single dark pixels of rock.
        vec2 worn(vec2 p, vec2 down, float px) {
            vec2 q = vec2(dot(p, down) * 0.45, dot(p, vec2(-down.y, down.x)));
            vec2 h = vec2(0.0);
            float size = RELIEF_METRES;
            float amp = 0.2;
            for (int i = 0; i < FAR_OCTAVES; i++) {
                float keep = 1.0 - smoothstep(size * 0.1, size * 0.3, px);
                float broad = 1.0 - smoothstep(size * 0.03, size * 0.08, px);
                if (keep > 0.0) {
                    float n = 1.0 - abs(mottle(q / size + vec2(float(i) * 13.7, float(i) * 7.3)) * 2.0 - 1.0);
                    h += n * n * size * amp * vec2(keep, broad);
                }
                size *= 0.42;
                amp *= 0.9;
            }
            return h;
        }
        #endif

        void fragment() {
            ivec2 column = ivec2(floor(world_position.xz / 16.0) - drawn_origin);
            if (all(greaterThanEqual(column, ivec2(0))) && all(lessThan(column, ivec2(32))) && texelFetch(drawn, column, 0).r > 0.5) {
                discard;
            }

        #ifdef FAR_LOOK
            sun_shade = sun_reached;
            sun_view = normalize((VIEW_MATRIX * vec4(sun_way.xyz, 0.0)).xyz);
        #endif
            bool water = UV.x > 0.5;
            float metres_across = length(fwidth(world_position.xz));
            vec3 faces = pow(abs(normalize(mat3(INV_VIEW_MATRIX) * NORMAL)), vec3(4.0));
            faces /= max(faces.x + faces.y + faces.z, 1e-6);
            // (On a steep face a pixel spans more of the face than of the ground under it: the mottle's fading out goes by it.)
            float metres_seen = length(fwidth(world_position));
            float shade = water ? 1.0 : 0.88 + 0.16 * mix(mottle3(world_position / 9.0, faces), 0.5, smoothstep(1.5, 4.5, metres_seen)) + 0.08 * mottle3(world_position / 61.0, faces);
            ALBEDO = to_linear(COLOR.rgb) * shade;
            if (cover_on && !water) {
                vec3 tint = vec3(0.0);
                float weight = 0.0;
                float amount = 0.0;
                for (int i = 0; i < 8; i++) {
                    vec3 d = COLOR.rgb - cover_refs[i].rgb;
                    float w = cover_refs[i].a * exp(-dot(d, d) / 0.003);
                    tint += cover_far_tints[i].rgb * 2.0 * w;
                    amount += cover_far_tints[i].a * w;
                    weight += w;
                }
                ALBEDO *= mix(vec3(1.0), tint / max(weight, 1e-4), clamp(amount, 0.0, 1.0));
            }
        #ifdef VARIETY_BROAD
            vec2 near = texture(macro_noise, world_position.xz / BROAD_TILE).rg;
            float spots = texture(macro_noise, world_position.xz / MOTTLE_TILE).a;
            vec2 here = vec2(clamp((near.r - 0.5) * 1.2 + (spots - 0.5) * 0.5 + (largest - 0.5) * 0.8, -1.0, 1.0), near.g * 2.0 - 1.0);
            float share = water ? 0.0 : FAR_LAND_SHARE;
            ALBEDO *= vec3(1.0 + share * BROAD_BRIGHTNESS * here.x) * (vec3(1.0) + share * BROAD_TONE * here.y * vec3(1.0, 0.45, -0.35));
        #endif
            ROUGHNESS = water ? 0.3 : 1.0;
            SPECULAR = water ? 0.5 : 0.35;
            float wood = canopy_amount;
            float canopy_shade = 0.82;
            float clump_shade = 0.0;
        #ifdef FAR_LOOK
            // The land's shape: the tile's own slope worn into spurs and gullies (more on steep and high ground, less under
            // the forest), rock where the worn face is steep, snow where it's level enough up high or where the tile says
            // snow (so it lies on ledges and in hollows, the rock showing between), and each valley in its own shade.
            if (!water) {
                vec3 tile_up = normalize(mat3(INV_VIEW_MATRIX) * NORMAL);
                float px = max(length(fwidth(world_position.xz)), 0.01);
                vec2 down = length(tile_up.xz) > 1e-3 ? normalize(tile_up.xz) : vec2(1.0, 0.0);
                float relief = min(smoothstep(0.02, 0.22, 1.0 - tile_up.y) + 0.6 * smoothstep(SNOW_LINE - 1000.0, SNOW_LINE, world_position.y), 1.0);
                relief *= 1.0 - 0.6 * canopy_amount;
                // (Under a high lake's water (UV.x -1, its bed) none of it: no snow, rock or worn relief, the bed's own colour.)
                float under = clamp(-UV.x, 0.0, 1.0);
                relief *= 1.0 - under;
                // (Its slope over 2 m, or over a pixel where a pixel spans more: a crease narrower than a pixel otherwise tipped
                // single pixels away from the light, peppering far faces and snow with dark specks.)
                float reach = max(2.0, px);
                vec2 worn0 = worn(world_position.xz, down, px);
                vec2 worn_x = (worn(world_position.xz + vec2(reach, 0.0), down, px) - worn0) / reach;
                vec2 worn_z = (worn(world_position.xz + vec2(0.0, reach), down, px) - worn0) / reach;
                float h0 = worn0.x;
                vec3 up = normalize(tile_up - vec3(worn_x.x, 0.0, worn_z.x) * relief);
                // (And the way it faces as the broader relief alone wears it, for where snow lies and rock shows.)
                vec3 lying = normalize(tile_up - vec3(worn_x.y, 0.0, worn_z.y) * relief);
                // Rock where the land itself is steep (the worn relief only breaking its edges), more readily high up, where little grows.
                float steep = mix(1.0 - tile_up.y, 1.0 - lying.y, 0.3);
                float lowland = 1.0 - smoothstep(400.0, 1400.0, world_position.y);
                float rock = smoothstep(0.26 + 0.1 * lowland, 0.42 + 0.1 * lowland, steep);

                // The ground's place turned two ways, so the noises below don't line up with each other or the world's axes.
                vec2 q1 = mat2(vec2(0.8, 0.6), vec2(-0.6, 0.8)) * world_position.xz;
                vec2 q2 = mat2(vec2(0.28, -0.96), vec2(0.96, 0.28)) * world_position.xz;

                // Rock in beds: warped up and down along the face, of uneven thickness (two sizes, neither a whole number of
                // the other), and broken where the gullies cut (the worn relief's troughs); each size left out where it would
                // be a pixel or two thick (as much of the face as a pixel spans, which on a steep face is far more than of the
                // ground under it), so a far cliff never shimmers in stripes. The photographed cliff follows the same
                // warp, larger and in a smaller share, so its own beds don't rule the face in even lines.
                float bed_y = world_position.y + (mottle(world_position.xz / 173.0) - 0.5) * 24.0 + (mottle(q1 / 41.0 + vec2(5.2, 1.3)) - 0.5) * 8.0;
                float along = dot(world_position.xz, vec2(0.7071));
                float beds = (mottle(vec2(bed_y / 9.0, along / 530.0)) - 0.5) * (1.0 - smoothstep(2.5, 7.0, metres_seen))
                    + (mottle(vec2(bed_y / 3.1, along / 190.0) + vec2(2.7, 8.1)) - 0.5) * 0.6 * (1.0 - smoothstep(0.5, 1.2, metres_seen));
                float uncut = smoothstep(0.1, 0.45, h0 / (RELIEF_METRES * 0.25));
                vec3 stone = vec3(0.25, 0.235, 0.22) * (0.8 + 0.35 * mottle3(world_position / 23.0, faces)) * (1.0 + beds * 0.45 * uncut);
        #ifdef FAR_ROCK
                // (Laid on by the way the tile's land faces, not the worn relief's, which on a steep face would give the
                // picture across the ground a share in places, smeared straight down it.)
                vec3 w = faces;
                vec3 cliff = texture(cliff_colour, vec2(world_position.z, bed_y) / 37.0).rgb * w.x + texture(cliff_colour, q2 / 37.0).rgb * w.y
                    + texture(cliff_colour, vec2(world_position.x, bed_y) / 37.0).rgb * w.z;
                stone = mix(stone, cliff * 0.85, 0.35 * (1.0 - smoothstep(0.6, 1.5, metres_across)));
        #endif
                float tile_snow = smoothstep(0.6, 0.78, min(min(COLOR.r, COLOR.g), COLOR.b)) * smoothstep(SNOW_LINE - 1100.0, SNOW_LINE - 700.0, world_position.y);
                float high = smoothstep(SNOW_LINE - 150.0, SNOW_LINE + 250.0, world_position.y + (mottle(world_position.xz / 170.0) - 0.5) * 260.0);
                // (The snow patches a cold forest's tiles say lie under its trees don't show from afar through a thick wood.)
                float snowy = max(tile_snow * (1.0 - smoothstep(0.3, 0.7, canopy_amount)), high) * (1.0 - under);
                rock *= 1.0 - under;

                // Salt crust and other pale ground low down (not snow) a little darker and warmer from afar, so a salt flat's
                // patches of crust and clay read as one pale ground blending into the land round it, not white blotches.
                float pale = smoothstep(0.55, 0.75, min(min(COLOR.r, COLOR.g), COLOR.b)) * (1.0 - smoothstep(SNOW_LINE - 1100.0, SNOW_LINE - 700.0, world_position.y));
                ALBEDO *= mix(vec3(1.0), vec3(0.8, 0.76, 0.68), pale * smoothstep(300.0, 1500.0, length(VERTEX)));
                float lies = smoothstep(0.7, 0.88, lying.y);
                float bare = max(rock, snowy * (1.0 - lies));
                ALBEDO = mix(mix(ALBEDO, stone, bare), to_linear(vec3(0.9, 0.92, 0.96)) * (0.9 + 0.1 * mottle(world_position.xz / 7.0)), snowy * lies);
                ROUGHNESS = mix(ROUGHNESS, 0.85, bare);
                NORMAL = normalize(mat3(VIEW_MATRIX) * up);

                // The sky's light: less in a hollow (valley, the tile's own) and where the land round shuts it out
                // (enclosed), and a little less on the whole past the first few hundred metres, so shaded faces stand dark.
                AO = (1.0 - 0.45 * max(valley, 0.0)) * (1.0 - 0.6 * enclosed) * mix(1.0, 0.85, smoothstep(300.0, 2000.0, length(VERTEX)));

                // Bare rock darker in its gullies and lighter on its ribs (valley: the tile's own hollows, and less than
                // nothing on its ridges), as the debris, wet and shade in a gully and the weathered crest of a rib show from
                // afar whatever way the light falls.
                ALBEDO *= 1.0 - 0.25 * valley * bare * (1.0 - snowy * lies);
                AO_LIGHT_AFFECT = 0.2;

                // Where the sun's ray meets the cloud deck over the point, the cloud there keeps most of the sun off it (only by
                // day, and not above the deck), as the mountains' shadows do.
                if (cloud_sun.w > 0.0 && world_position.y < CLOUD_BASE) {
                    vec2 deck = world_position.xz + cloud_sun.xz / max(cloud_sun.y, 0.2) * (CLOUD_BASE - world_position.y);
                    float thick = (texture(cloud_noise, deck / 11000.0 + cloud_drift_big).r * 0.55 + texture(cloud_noise, deck / 3100.0 + cloud_drift_middle + vec2(0.37, 0.11)).r * 0.3
                        + texture(cloud_noise, deck / 800.0 + cloud_drift_small + vec2(0.71, 0.53)).r * 0.15 - 0.5) * 2.6 + 0.5;
                    sun_shade *= 1.0 - 0.6 * cloud_sun.w * smoothstep(1.0 - CLOUD_COVER, 1.12 - CLOUD_COVER, thick);
                }

                // Woods as their trees stand: in irregular clumps and gaps (two sizes of noise, each turned its own way and
                // left out where it's under a few pixels), covering as much of the ground as the canopy's cover says, so their
                // edges are ragged and soft rather than the cells' staircase; where the clumps are a pixel or two across, just
                // that share. Thinner on bare rock and snow. The ground in a wood's gaps is its floor, in the trees' shade (not
                // a pale band of open moss where the canopy thins at its edge). The clumps' middles catch more light.
                float groups = 1.0 - smoothstep(5.0, 15.0, metres_across);
                float n = 0.5 + (mottle(world_position.xz / 67.0) - 0.5) * 0.75 + (mottle(q1 / 23.0 + vec2(3.1, 7.7)) - 0.5) * 0.4 * groups;
                float threshold = 0.5 + (0.5 - canopy_amount) * 0.6;
                float clumped = smoothstep(threshold - 0.05, threshold + 0.05, n);
                // (Thinned by rock and by the snow line, not by the snow patches a cold forest's tiles say lie under its trees.)
                float thin = 1.0 - 0.85 * max(rock, high * lies);
                wood = mix(clumped, canopy_amount, smoothstep(20.0, 50.0, metres_across)) * thin;
                ALBEDO = mix(ALBEDO, to_linear(canopy) * 1.4, 0.8 * smoothstep(0.15, 0.6, canopy_amount) * thin);
                clump_shade = (clamp((n - threshold) * 4.0, 0.0, 1.0) - 0.5) * 0.3 * groups;
                canopy_shade = 0.92;
            }
        #endif

            // The far forest: the canopy in its species' colour, in crowns and in clumps of them five crowns across (each
            // catching the light on its sunward side, and fading out where it's a pixel or two across, so nothing shimmers),
            // over broad patches of lighter and darker wood that stay to the horizon.
            if (wood > 0.001 && !water) {
                vec2 p = world_position.xz / CROWN_METRES;
                float across = length(fwidth(p));
                float fine = 1.0 - smoothstep(0.4, 1.3, across);
                float clumps = 1.0 - smoothstep(2.0, 6.5, across);
                float crown_top = crowns(p);
                float broad = mottle(p * 0.045 + vec2(5.3, 9.1));
        #ifdef FAR_LOOK
                // (The Far land setting's woods are already in clumps of their own: no even ones over them.)
                clumps = 0.0;
                float clump_top = 0.5;
        #else
                float clump_top = crowns(p * 0.2 + vec2(31.7, 11.3));
        #endif
                float shade = canopy_shade + (crown_top - 0.5) * 0.6 * fine + (clump_top - 0.5) * 0.5 * clumps + clump_shade + (broad - 0.5) * 0.3;
                ALBEDO = mix(ALBEDO, to_linear(canopy) * shade, wood);
                if (fine + clumps > 0.0) {
                    vec2 slope = vec2(crowns(p + vec2(0.3, 0.0)) - crown_top, crowns(p + vec2(0.0, 0.3)) - crown_top) * 1.8 * fine;
                    if (clumps > 0.0) {
                        slope += vec2(crowns((p + vec2(1.5, 0.0)) * 0.2 + vec2(31.7, 11.3)) - clump_top, crowns((p + vec2(0.0, 1.5)) * 0.2 + vec2(31.7, 11.3)) - clump_top) * 0.9 * clumps;
                    }
                    vec3 up = normalize(mat3(INV_VIEW_MATRIX) * NORMAL);
                    NORMAL = normalize(mat3(VIEW_MATRIX) * normalize(up - vec3(slope.x, 0.0, slope.y) * wood));
                }

                ROUGHNESS = 0.9;
                SPECULAR = 0.25;
            }
            // A traced river's water on the land, at its own width, its edges smoothed over a pixel; never narrower than about
            // a pixel, so a stream a couple of metres wide still reads kilometres off, all the way up to its spring (it had
            // thinned to nothing, a pixel's sliver, high on the mountain).
            float pixel = max(length(fwidth(world_position.xz)) * 0.6, 1e-3);
            float river = 0.0;
            float river_white = 0.0;
            if (river_near >= 0.0 && river_span.y > 1.5 && !water) {
                int count = int(river_span.y + 0.5);
                int from = int(river_span.x + 0.5);
                int near = int(river_near + 0.5);
                float nearest = 1e9;
                float broken = 0.0;
                for (int k = max(0, near - RIVER_LOOK); k <= min(count - 2, near + RIVER_LOOK); k++) {
                    int at = from + k;
                    vec4 a = texelFetch(river_points, ivec2(at % 256, at / 256), 0);
                    if (a.w < 0.5) {
                        continue;
                    }
                    vec4 b = texelFetch(river_points, ivec2((at + 1) % 256, (at + 1) / 256), 0);
                    vec2 ab = b.xy - a.xy;
                    float t = clamp(dot(world_position.xz - a.xy, ab) / max(dot(ab, ab), 1e-6), 0.0, 1.0);
                    float off = length(world_position.xz - a.xy - ab * t) - max(mix(a.z, b.z, t), pixel * 0.85);
                    if (off < nearest) {
                        nearest = off;
                        broken = mix(a.w - 1.0, max(b.w - 1.0, 0.0), t);
                    }
                }
                river = 1.0 - smoothstep(-pixel, pixel, nearest);
                river_white = broken;
            }
        #ifdef WATER_SHEEN
            if (water || river > 0.0) {
                // (The tile's water in full; a river's as much as it covers the pixel.)
                float k = water ? 1.0 : river;
                float salt = water ? UV.y : 0.0;
                float dist = length(VERTEX);
                float high = smoothstep(HIGH_FROM, HIGH_TO, world_position.y) * (1.0 - salt);
                float stream = smoothstep(STREAM_FROM, STREAM_TO, world_position.y) * (1.0 - salt);
                vec3 own = water ? to_linear(COLOR.rgb) : to_linear(fresh_colour);
                vec3 body = mix(mix(mix(to_linear(river_colour), to_linear(stream_colour), stream), own, high), own, salt);

                // (High up, a river's water isn't darkened as deep water: it's as clear as a high lake's, whose water is drawn
                // over its bed apart from the land, as the chunks draw it, see FarLand.ClearDepth.)
        #ifdef WATER_MURK
                body *= mix(DEEP_COLOUR, 1.0, high);
        #else
                float murk_metres = mix(mix(KIND_MURK.x, STREAM_MURK, stream), KIND_MURK.y, salt);
                body *= mix(mix(1.0, DEEP_COLOUR, 1.0 - exp(-LOW_METRES / murk_metres)), 1.0, high);
        #endif

                // Water coming down a slope is a stream tumbling white over its steps, as the chunks' water draws each step's
                // foam (a river in a mountain forest had read as a dark thread, or not at all): a tile's water by its own
                // slope, a river where its points say it's broken (see FarRiverPoint.White).
                vec3 surface_up = water ? normalize(mat3(INV_VIEW_MATRIX) * NORMAL) : land_up;
                float tumbling = water ? (1.0 - salt) * smoothstep(0.97, 0.85, surface_up.y) : river_white;
                // (A river running quick down a steep reach, unbroken, is lighter than a lowland river's still brown: its
                // ripples catch the sky. Drawn the stream's dark olive there it had read as a dark thread between pale banks.)
                float quick = water ? 0.0 : smoothstep(0.985, 0.88, land_up.y);
                body = mix(body, vec3(0.27, 0.32, 0.35), quick * 0.75);
                body = mix(body, vec3(0.62, 0.66, 0.68), tumbling * 0.85);
                float broad_fade = 1.0 - smoothstep(WATER_FADE * 0.25, WATER_FADE, dist);
                vec2 tilt = (texture(ripples, vec3((world_position.xz + WATER_DRIFT * TIME) / WATER_TILE, 1.0)).rg * 2.0 - 1.0) * broad_fade;
                vec3 surface = normalize(mat3(VIEW_MATRIX) * vec3(tilt.x, 1.0, -tilt.y));
                ALBEDO = mix(ALBEDO, body, k);
                NORMAL = normalize(mix(NORMAL, surface, k));
                ROUGHNESS = mix(ROUGHNESS, mix(mix(FAR_ROUGHNESS, WATER_ROUGHNESS, broad_fade), 0.55, tumbling), k);
                SPECULAR = mix(SPECULAR, WATER_SPECULAR, k);
                vec3 mirrored = mat3(INV_VIEW_MATRIX) * reflect(-VIEW, surface);
                vec3 sky = mix(haze(0.0).rgb, sky_sheen, smoothstep(0.0, 0.6, mirrored.y)) + moon_mirrored(mirrored, ROUGHNESS);
                RADIANCE = vec4(sky * SKY_SHEEN_STRENGTH * mix(0.25, 1.0, smoothstep(-0.25, 0.0, mirrored.y)) * (1.0 - (0.7 * tumbling)), k);
            }
        #else
            ALBEDO = mix(ALBEDO, to_linear(fresh_colour), river);
        #endif
            FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
        #ifdef FAR_LOOK
            FOG = far_air(FOG, length(VERTEX), world_position.y);
            far_f0 = 0.16 * SPECULAR * SPECULAR;
        #endif
        }

        #ifdef FAR_LOOK
        // The light as the engine would give it (Burley's diffuse and its highlight, as the chunks' own light() has them),
        // but the sun's only as much as reaches the point past the mountains and the clouds (sun_shade), a fifth of it
        // even in their shadows so the land's shape still reads there (the far land being smoother than the land itself).
        void light() {
            float reach = LIGHT_IS_DIRECTIONAL && dot(LIGHT, sun_view) > 0.995 ? 0.2 + 0.8 * sun_shade : 1.0;
            vec3 h = normalize(VIEW + LIGHT);
            float n_dot_l = clamp(dot(NORMAL, LIGHT), 0.0, 1.0);
            float n_dot_v = max(dot(NORMAL, VIEW), 1e-4);
            float l_dot_h = clamp(dot(LIGHT, h), 0.0, 1.0);
            float n_dot_h = clamp(dot(NORMAL, h), 0.0, 1.0);
            float fd90_minus_1 = 2.0 * l_dot_h * l_dot_h * ROUGHNESS - 0.5;
            float fd_v = 1.0 + fd90_minus_1 * pow(1.0 - n_dot_v, 5.0);
            float fd_l = 1.0 + fd90_minus_1 * pow(1.0 - n_dot_l, 5.0);
            DIFFUSE_LIGHT += LIGHT_COLOR * ATTENUATION * (fd_v * fd_l * n_dot_l / PI) * reach;

            float alpha = ROUGHNESS * ROUGHNESS;
            float a = n_dot_h * alpha;
            float k = alpha / (1.0 - n_dot_h * n_dot_h + a * a);
            float d = k * k / PI;
            float v = 0.5 / mix(2.0 * n_dot_l * n_dot_v, n_dot_l + n_dot_v, alpha);
            float lh5 = pow(1.0 - l_dot_h, 5.0);
            float f = far_f0 * (1.0 - lh5) + clamp(far_f0 * 50.0, 0.0, 1.0) * lh5;
            SPECULAR_LIGHT += LIGHT_COLOR * ATTENUATION * SPECULAR_AMOUNT * n_dot_l * d * f * v * reach;
        }
        #endif
        """;

    /// <summary>The far land's air, worked on the colour where <c>haze_seen</c> put it: the near mist thinning past a
    /// kilometre, and beyond 2.5 km the air's own haze, thicker in the valleys than over the heights, deeper and bluer
    /// than the horizon's.</summary>
    public const string AirCode = """
        vec4 far_air(vec4 h, float d, float height) {
            // The near mist thinning a little past a kilometre, so the land to 3 km stands crisp and its colours full.
            float mist = smoothstep(haze_mist.x, haze_mist.y, d) * haze_mist.z * mix(1.0, 0.6, smoothstep(400.0, 2500.0, d));

            // The air's own haze: none to 2.5 km, then thickening (a fifth more in the valleys, a quarter less over the
            // heights), and everything hidden by the end of the reach as before.
            float low = mix(1.2, 0.75, smoothstep(0.0, 1500.0, height));
            float end = smoothstep(12500.0, 15500.0, d);
            float air = haze_mist.w > 0.0 ? max(1.0 - exp(-max(d - 2500.0, 0.0) * low / (haze_mist.w * 0.85)), end) : 0.0;

            // Its colour deeper and bluer than the horizon's (which is the whole sky's depth of air), so a far ridge's shaded
            // side stays dark blue rather than going pale grey; lightening back to the horizon's only over the last few km.
            vec3 veil = mix(h.rgb * vec3(0.42, 0.58, 0.92), h.rgb, max(smoothstep(10000.0, 15500.0, d), end));
            float a = 1.0 - (1.0 - mist) * (1.0 - air);
            vec4 own = vec4((h.rgb * mist + veil * air * (1.0 - mist)) / max(a, 1e-4), a);
            return mix(h, own, smoothstep(250.0, 1200.0, d));
        }
        """;

    /// <summary>The land's heights around the eye (the relief map, a texel each 32 m), and from them how much of the sun
    /// reaches a point and how closely the land round it shuts out the sky.</summary>
    public const string ReliefCode = """
        uniform sampler2D relief_map : filter_linear_mipmap, repeat_enable;
        uniform vec4 sun_way = vec4(0.0, 1.0, 0.0, 0.0);
        const float RELIEF_TEXEL = RELIEF_TEXEL_VALUE;
        const float RELIEF_SPAN = RELIEF_SPAN_VALUE;

        float relief_at(vec2 xz, float lod) {
            return textureLod(relief_map, xz / RELIEF_SPAN, lod).r;
        }

        // How much of the sun reaches a point p: looking along the ground towards the sun in ever longer steps, out to about
        // 18 km, through ever broader averages of the land, none where the land stands above the sun, softening over about
        // two degrees (the sun's breadth and the map's coarseness). Never further than the map's half-width from the eye
        // (eye: where it is across the ground), where the map's texels hold the land on the far side.
        float sun_reach(vec3 p, vec2 eye) {
            float flat_way = length(sun_way.xz);
            if (sun_way.w <= 0.0 || flat_way < 1e-4) {
                return 1.0;
            }
            vec2 way = sun_way.xz / flat_way;
            float sun_rise = sun_way.y / flat_way;
            float lit = 1.0;
            float d = RELIEF_TEXEL * 2.5;
            for (int i = 0; i < 20; i++) {
                vec2 q = p.xz + way * d;
                vec2 off = abs(q - eye);
                if (max(off.x, off.y) > RELIEF_SPAN * 0.48) {
                    break;
                }
                float rise = (relief_at(q, max(log2(d * 0.08 / RELIEF_TEXEL), 0.0)) - p.y - 3.0) / d;
                lit = min(lit, clamp((sun_rise - rise) * 16.0 + 0.5, 0.0, 1.0));
                d *= 1.33;
            }
            return lit;
        }

        // How closely the land round p shuts out the sky, 0 (open) to 1: how high it stands 400 m and 1.5 km off, all round.
        float enclosure(vec3 p) {
            float shut = 0.0;
            for (int i = 0; i < 8; i++) {
                float turn = float(i) * 0.785398 + 0.39;
                vec2 way = vec2(cos(turn), sin(turn));
                shut += clamp((relief_at(p.xz + way * 400.0, 2.0) - p.y) / 400.0 * 1.5, 0.0, 1.0);
                shut += clamp((relief_at(p.xz + way * 1500.0, 4.0) - p.y) / 1500.0 * 2.0, 0.0, 1.0);
            }
            return shut / 16.0;
        }
        """;

    /// <summary>The relief's shader code with its numbers filled in.</summary>
    public static string Relief { get; } = ReliefCode
        .Replace("RELIEF_TEXEL_VALUE", FormattableString.Invariant($"{32f:0.0###}"))
        .Replace("RELIEF_SPAN_VALUE", FormattableString.Invariant($"{32768f:0.0###}"));

    /// <summary>The Far land setting (Graphics &gt; Far land).</summary>
    private GraphicsLevel _look = GraphicsLevel.None;

    /// <summary>Whether rugged tiles are split finer.</summary>
    private bool _finer;

    /// <summary>
    /// How far, in blocks (half metres) and summed across x and z, the eye must move from where the
    /// wanted tiles were last worked out before they are worked out again; moving 10 m east and 7 m
    /// north is 20 + 14 = 34 blocks, enough.
    /// </summary>
    private const double Replan = 32d;
    /// <summary>
    /// A request unanswered this long is forgotten in Ask, so the tile can be asked for again.
    /// </summary>
    private const double AskAgainSeconds = 15d;
    /// <summary>
    /// A hidden tile is freed only after going this long unseen, so turning back shows it again
    /// without asking the server.
    /// </summary>
    private const double KeepSeconds = 20d;
    /// <summary>
    /// The drawn-columns mask's width and height in columns of 32 blocks (16 m), so it spans 512 m
    /// around the eye, the same 32 the shader tests against.
    /// </summary>
    private const int MaskSize = 32;
    /// <summary>
    /// At most this many built tiles are turned into nodes a frame, spreading mesh uploads over
    /// frames when many arrive at once.
    /// </summary>
    private const int UploadsPerFrame = 8;
    /// <summary>
    /// The shader looks this many segments either side of a corner's nearest one (RIVER_LOOK), so
    /// 21 segments at most per pixel.
    /// </summary>
    public const int RiverLook = 10;
    /// <summary>
    /// Water corners are sunk this many metres under their height, so the land beside them meets
    /// the water above it.
    /// </summary>
    private const float FarWaterBelow = 0.4f;
    /// <summary>
    /// The relief map's width in texels; at 32 m a texel it spans 32768 m, the RELIEF_SPAN filled
    /// into the shader.
    /// </summary>
    private const int ReliefTexels = 1024;
    /// <summary>
    /// The height the relief map holds where no tile has written, so far below any land that it
    /// never hides the sun or the sky.
    /// </summary>
    private const float NoLand = -10000f;
    /// <summary>
    /// Log2 of the relief width (10), used to tell which copy of the wrapping map a texel index
    /// belongs to.
    /// </summary>
    private static readonly int ReliefShift = System.Numerics.BitOperations.Log2((uint)ReliefTexels);

    /// <summary>
    /// Keys of tiles FarLand.Rugged called rugged; handed to FarLand only while _finer is set.
    /// </summary>
    private readonly HashSet<FarTileKey> _rugged = [];
    /// <summary>
    /// Every tile held as a node, shown or hidden, by key.
    /// </summary>
    private readonly Dictionary<FarTileKey, Tile> _tiles = [];
    /// <summary>
    /// Tiles asked for and not yet arrived, with the _now at which they were asked; OnTileArrived
    /// removes a key, Ask removes stale ones.
    /// </summary>
    private readonly Dictionary<FarTileKey, double> _asked = [];
    /// <summary>
    /// Results from the worker tasks waiting for the main thread; a result with no land mesh is a
    /// tile that failed to build.
    /// </summary>
    private readonly ConcurrentQueue<(FarTileKey Key, SurfaceArrays? Land, SurfaceArrays? Water, (float[], int)? Trees, FarTile? Tile)> _built = [];
    /// <summary>
    /// The tiles FarLand.Wanted gave for the last planned eye position; replaced whole on each
    /// replan.
    /// </summary>
    private HashSet<FarTileKey> _wanted = [];
    /// <summary>
    /// Where the wanted tiles were last worked out, in blocks; NaN forces the next look to plan
    /// afresh.
    /// </summary>
    private (double x, double z) _plannedAt = (double.NaN, double.NaN);
    /// <summary>
    /// Scratch bytes for the mask image, one per column, 255 where the chunks draw it.
    /// </summary>
    private readonly byte[] _maskBytes = new byte[MaskSize * MaskSize];
    /// <summary>
    /// The renderer's drawn-columns version the mask was built from; -1 matches none, so the next
    /// UpdateMask rebuilds and resends.
    /// </summary>
    private int _maskVersion = -1;
    /// <summary>
    /// The mask's first column, in 16 m columns; starts where no eye can be, so the first
    /// UpdateMask builds it.
    /// </summary>
    private (int, int) _maskOrigin = (int.MinValue, int.MinValue);
    /// <summary>
    /// The high lakes' material, made only when the first tile with a high lake arrives.
    /// </summary>
    private ShaderMaterial? _farWater;
    /// <summary>
    /// Compiled far water shaders by water level, so switching back to a level reuses its shader.
    /// </summary>
    private readonly Dictionary<GraphicsLevel, Shader> _farWaterShaders = [];
    /// <summary>
    /// The water block's id and its colour, handed to the meshing tasks and the shader's
    /// fresh_colour.
    /// </summary>
    private (ushort Id, Vector3 Colour) _fresh;
    /// <summary>
    /// Each pictured tree species' canopy colour, in the order of the shader's canopy_colours rows.
    /// </summary>
    private Vector3[] _canopyColours = [];
    /// <summary>
    /// Compiled far land shaders keyed by their defines and far look, so each combination compiles
    /// once.
    /// </summary>
    private readonly Dictionary<string, Shader> _shaders = [];
    private FarForestView _forest = null!;
    private GameClient _client = null!;
    private ChunkRenderer _renderer = null!;
    private ShaderMaterial _material = null!;
    private Image _mask = null!;
    private ImageTexture _maskTexture = null!;
    /// <summary>
    /// The node's own clock in seconds, summed from each frame's delta; all request, keep and
    /// relief timings read it.
    /// </summary>
    private double _now;
    /// <summary>
    /// The _now after which the next planning round runs; four a second.
    /// </summary>
    private double _nextLook;
    /// <summary>
    /// Set when a tile arrives or the plan changes, so the next look works out the shown tiles
    /// again.
    /// </summary>
    private bool _changed;
    /// <summary>
    /// How many worker tasks are decoding or meshing, counted with Interlocked since the tasks end
    /// on other threads.
    /// </summary>
    private int _building;
    /// <summary>
    /// Null until SetTrees first runs, so its first call always applies, whatever the level.
    /// </summary>
    private GraphicsLevel? _trees;
    private GraphicsLevel _variety;
    private GraphicsLevel _water;
    private IReadOnlySet<int> _saltColours = null!;
    private bool _cover;

    /// <summary>
    /// Heights in metres, one per 32 m texel, indexed by world texel modulo 1024 in each way, so
    /// the map wraps round the world as the eye moves.
    /// </summary>
    private readonly float[] _relief = new float[ReliefTexels * ReliefTexels];
    /// <summary>
    /// The level of the tile that wrote each texel; starts at 255 so any tile may write there.
    /// </summary>
    private readonly byte[] _reliefLevel = new byte[ReliefTexels * ReliefTexels];
    /// <summary>
    /// Which 1024-texel copy of the world each texel holds, packed as (tx &gt;&gt; 10) * 65536 +
    /// (tz &gt;&gt; 10); a texel from another copy is overwritten whatever its level.
    /// </summary>
    private readonly int[] _reliefCopy = new int[ReliefTexels * ReliefTexels];
    private Image _reliefImage = null!;
    private ImageTexture _reliefTexture = null!;
    private bool _reliefChanged;
    /// <summary>
    /// The _now at which relief bytes were last started, for the half-second spacing in SendRelief.
    /// </summary>
    private double _reliefSentAt;
    /// <summary>
    /// The worker task turning a snapshot of the heights into mip bytes; at most one runs at a
    /// time.
    /// </summary>
    private Task<byte[]>? _reliefMaking;
    /// <summary>
    /// Set when a tile with rivers comes or goes, so the river texture is laid again after the
    /// frame's uploads.
    /// </summary>
    private bool _riversChanged;
    /// <summary>
    /// The packed river points, made on the first LayRivers and replaced when its row count
    /// changes.
    /// </summary>
    private ImageTexture? _riverTexture;

    /// <summary>
    /// Parameter names set every frame by FollowSky, made once rather than converted from strings
    /// each call.
    /// </summary>
    private static readonly StringName CloudDriftBigName = "cloud_drift_big", CloudDriftMiddleName = "cloud_drift_middle",
        CloudDriftSmallName = "cloud_drift_small", CloudSunName = "cloud_sun", SunWayName = "sun_way";

    /// <summary>
    /// Rugged tiles count only while _finer is set; otherwise FarLand gets no rugged set at all.
    /// </summary>
    private Func<FarTileKey, bool>? RuggedTiles => _finer ? _rugged.Contains : null;

    /// <summary>
    /// Bound to the material only in UseShader, so it takes effect once set and the shader next
    /// changes.
    /// </summary>
    public Texture2D? CloudNoise { get; set; }

    /// <summary>
    /// Given each tile's rivers as it arrives and cleared as it is freed, and handed the drawn
    /// mask.
    /// </summary>
    public RiverView? Rivers { get; set; }

    /// <summary>
    /// True once nothing is asked for, building or waiting to be uploaded.
    /// </summary>
    public bool IsIdle => _asked.Count == 0 && _building == 0 && _built.IsEmpty;

    /// <summary>
    /// Sets the shader's cloud drift and sun each frame; the three drifts move at 1, 1.6 and 2.4
    /// times the base speed, one for each of the cloud noise's three sizes.
    /// </summary>
    public void FollowSky(Vector3 sun, double worldSeconds)
    {
        // Only the far look's shader declares the cloud and relief uniforms, so without a look
        // there is nothing to set.
        if (FarLandLook.For(_look) is null) return;
        var (bigX, bigZ) = CloudDeck.Drift(worldSeconds, 1d);
        var (middleX, middleZ) = CloudDeck.Drift(worldSeconds, 1.6);
        var (smallX, smallZ) = CloudDeck.Drift(worldSeconds, 2.4);
        _material.SetShaderParameter(CloudDriftBigName, new Vector2(bigX, bigZ));
        _material.SetShaderParameter(CloudDriftMiddleName, new Vector2(middleX, middleZ));
        _material.SetShaderParameter(CloudDriftSmallName, new Vector2(smallX, smallZ));
        // The clouds' shadows fade in as the sun rises: w is 0 with the sun's height 0.02 or lower
        // and 1 from 0.15, and the shader scales the shadow by it.
        _material.SetShaderParameter(CloudSunName, new Vector4(sun.X, sun.Y, sun.Z, Mathf.SmoothStep(0.02f, 0.15f, sun.Y)));
        // The mountains' shadows stay on until the sun is a little under the horizon; with w 0,
        // sun_reach lights every point fully.
        var sunWay = new Vector4(sun.X, sun.Y, sun.Z, sun.Y > -0.02f ? 1 : 0);
        _material.SetShaderParameter(SunWayName, sunWay);
        // The far trees get the same sun, so their shadows agree with the land's.
        _forest.SetSun(sunWay);
    }

    public void Initialize(GameClient client, ChunkRenderer renderer)
    {
        _client = client;
        _renderer = renderer;
        // Any define or water name the texture and water settings ask for but the shader text
        // doesn't hold would silently do nothing, so each one missing is reported.
        foreach (var name in ChunkLook.FarLandDefines(GraphicsLevel.High).Concat(WaterLook.FarLandNames)
                     .Where(name => !FarShader.Contains(name, StringComparison.Ordinal)))
        {
            GD.PushError($"The far land's shader has no {name}, which the texture and water settings ask for.");
        }
        // The colours that mark salt water, looked up per water corner while meshing.
        _saltColours = WaterLook.SaltColours(client.Blocks);
        var water = client.Blocks.ByKey("water");
        // The fresh water's colour without its alpha, for rivers when the Water setting is off.
        _fresh = (water.Id, new Vector3(water.ColorRgba.X, water.ColorRgba.Y, water.ColorRgba.Z));
        _mask = Image.CreateEmpty(MaskSize, MaskSize, false, Image.Format.R8);
        _maskTexture = ImageTexture.CreateFromImage(_mask);
        // Starts with the shader for every setting off; the Set methods switch it later.
        _material = new ShaderMaterial { Shader = ShaderFor(GraphicsLevel.None, GraphicsLevel.None, GraphicsLevel.None) };
        _material.SetShaderParameter("drawn", _maskTexture);
        _forest = new FarForestView(renderer);
        _forest.SetMask(_maskTexture, Vector2.Zero);
        // Unknown land starts far below everything, at level 255 so any tile overwrites it.
        Array.Fill(_relief, NoLand);
        Array.Fill(_reliefLevel, (byte)255);
        // A mipmapped half float image, so sun_reach and enclosure can read broad averages of the
        // land by lod.
        _reliefImage = Image.CreateFromData(ReliefTexels, ReliefTexels, true, Image.Format.Rh, ReliefBytes(_relief));
        _reliefTexture = ImageTexture.CreateFromImage(_reliefImage);
        _forest.SetRelief(_reliefTexture);
        // Each pictured species' canopy colour is its leaves' block colour at 80%, used until the
        // forest view gives its own.
        _canopyColours = [.. Trees.Pictured
            .Select(species => client.Blocks.ByKey(Trees.Species[species].Leaves).ColorRgba)
            .Select(c => new Vector3(c.X, c.Y, c.Z) * 0.8f)];
        // Sends the canopy colours and rise before any tile is drawn.
        ApplyForest();
        // Subscribed last, so no tile can arrive before the mask, material and relief exist.
        client.FarTileArrived += OnTileArrived;
    }

    public void SetTrees(GraphicsLevel level)
    {
        if (level == _trees) return;
        _trees = level;
        _forest.SetLevel(level);
        // Tiles whose trees are already planted get the new level's reach, half the tile's size in
        // metres.
        foreach (var (key, tile) in _tiles)
        {
            if (tile.Trees is { } trees) _forest.Reach(trees, key.SizeBlocks * 0.5f);
        }
        // The picture reach may have changed with the level, and the shader's canopy_rise follows
        // it.
        ApplyForest();
    }

    public void ShowForest(bool on)
    {
        _material.SetShaderParameter("forest_on", on);
        // Off hides the pictured trees; on restores the trees level, or the enum's default value
        // when SetTrees has not run.
        _forest.SetLevel(on ? _trees.GetValueOrDefault() : GraphicsLevel.None);
        foreach (var (key, tile) in _tiles)
        {
            if (tile.Trees is { } trees) _forest.Reach(trees, key.SizeBlocks * 0.5f);
        }
    }

    /// <summary>
    /// A one-line count of far trees and of tiles that have them, with the picture reach in metres.
    /// </summary>
    public string ForestListed() => FormattableString.Invariant(
        $"{_tiles.Values.Sum(t => t.Trees?.Multimesh.InstanceCount ?? 0)} far trees in {_tiles.Values.Count(t => t.Trees is not null)} tiles, pictured to {_forest.PicturesTo:0} m");

    private void ApplyForest()
    {
        // The shader's array holds exactly eight colours: extra species are cut, unused rows stay
        // black.
        var colours = new Vector3[8];
        _canopyColours.AsSpan(0, Math.Min(8, _canopyColours.Length)).CopyTo(colours);
        _material.SetShaderParameter("canopy_colours", colours);
        // With trees pictured out to PicturesTo, the painted canopy rises from 35% of its height
        // to full over the last quarter of that reach; with (1, 1) it stands at full height
        // everywhere.
        _material.SetShaderParameter("canopy_rise",
            _forest.PicturesTo > 0f && _forest.Ready ? new Vector2(_forest.PicturesTo, 0.35f) : new Vector2(1f, 1f));
    }

    /// <summary>
    /// A change of texture variety needs a different compiled shader.
    /// </summary>
    public void SetVariety(GraphicsLevel level)
    {
        if (level == _variety) return;
        _variety = level;
        UseShader();
    }

    /// <summary>The far land's own look (FarLandLook): its rock photos and the rest its level draws.</summary>
    public void SetLook(GraphicsLevel level)
    {
        // The far look decides the FAR_LOOK and FAR_ROCK defines and the relief octaves, so a
        // change swaps the shader.
        if (level == _look) return;
        _look = level;
        UseShader();
    }

    public void SetWater(GraphicsLevel level)
    {
        // The water level chooses the shader's water defines and also the high lakes' shader.
        if (level == _water) return;
        _water = level;
        UseShader();
    }

    public void SetCover(GraphicsLevel level)
    {
        // The tint is on only when the level has ground cover and the chunk renderer tints it, so
        // the far land matches the chunks.
        _cover = GroundCover.For(level) is not null && _renderer.CoverTint;
        ApplyCover();
    }

    private void ApplyCover()
    {
        // Eight slots as in the shader; a slot left empty has alpha 0, and the shader weighs each
        // reference by its alpha, so it counts for nothing.
        var refs = new Vector4[8];
        var tints = new Vector4[8];
        var at = 0;
        foreach (var (key, tint) in GroundCover.Tints.Take(8))
        {
            var colour = _client.Blocks.ByKey(key).ColorRgba;
            refs[at] = new Vector4(colour.X, colour.Y, colour.Z, 1f);
            // Stored halved because the shader doubles the tint, letting a tint above one through;
            // alpha carries how much of it to use.
            tints[at] = new Vector4(tint.Far.X / 2f, tint.Far.Y / 2f, tint.Far.Z / 2f, tint.FarAmount);
            at++;
        }
        _material.SetShaderParameter("cover_on", _cover);
        _material.SetShaderParameter("cover_refs", refs);
        _material.SetShaderParameter("cover_far_tints", tints);
    }

    private void UseShader()
    {
        // Switching the shader loses nothing in the caches, but every texture and colour the new
        // one reads is bound again below.
        _material.Shader = ShaderFor(_variety, _water, _look);
        _material.SetShaderParameter("drawn", _maskTexture);
        ApplyCover();
        ApplyForest();
        // The cliff photo is loaded only when the look asks for it, since only the FAR_ROCK shader
        // samples it.
        if (FarLandLook.For(_look) is { RockPhoto: true })
        {
            _material.SetShaderParameter("cliff_colour",
                GD.Load<Texture2D>("res://textures/photo/cliff_side/colour.jpg"));
        }
        if (FarLandLook.For(_look) is not null)
        {
            // The relief map is only read under FAR_LOOK.
            _material.SetShaderParameter("relief_map", _reliefTexture);
        }
        if (CloudNoise is not null) _material.SetShaderParameter("cloud_noise", CloudNoise);
        // The chunks' macro noise, so the broad patches here run on from theirs.
        if (_variety != GraphicsLevel.None) _material.SetShaderParameter("macro_noise", _renderer.MacroNoise);
        if (WaterLook.For(_water) is not null)
        {
            var water = _client.Blocks.ByKey("water");
            _material.SetShaderParameter("ripples", _renderer.Ripples);
            // River and stream colours come from the chunks' water material, so far water matches
            // near water.
            _material.SetShaderParameter("river_colour", WaterMaterial.Colour(WaterKind.River, water));
            _material.SetShaderParameter("stream_colour", WaterMaterial.Colour(WaterKind.Stream, water));
        }
        _material.SetShaderParameter("fresh_colour", _fresh.Colour);
        // Null until the first tile with rivers is laid; LayRivers binds it itself then.
        if (_riverTexture is not null) _material.SetShaderParameter("river_points", _riverTexture);
        // The high lakes' material follows the water level only once it exists.
        if (_farWater is not null) UseFarWater();
        _maskVersion = -1; // The shader's own copy of the mask starts out empty, whatever the renderer's is.
    }

    private ShaderMaterial FarWater
    {
        // Made on first use, when a tile holding high lake water arrives.
        get
        {
            if (_farWater is null)
            {
                _farWater = new ShaderMaterial();
                UseFarWater();
            }
            return _farWater;
        }
    }

    private void UseFarWater()
    {
        // Even with the Water setting off the high lakes use the low water shader, so they still
        // draw.
        var level = WaterLook.For(_water) is null ? GraphicsLevel.Low : _water;
        Shader Shader() => new() { Code = WaterMaterial.ShaderCode(level, true, null) };
        // Each level's shader is compiled once and kept.
        _farWater!.Shader = _farWaterShaders.TryGetValue(level, out var shader) ? shader : _farWaterShaders[level] = Shader();
        // Fills the water material's own uniforms from the renderer's ripples and the blocks.
        WaterMaterial.Fill(_farWater!, _renderer.Ripples, _client.Blocks);
        _farWater!.SetShaderParameter("drawn", _maskTexture);
        // The new material has no mask origin yet, so the next UpdateMask resends it.
        _maskVersion = -1;
    }

    private Shader ShaderFor(GraphicsLevel variety, GraphicsLevel water, GraphicsLevel far)
    {
        // Keyed by the defines the levels give rather than the levels, so variety and water levels
        // with the same defines share one compiled shader.
        var key = string.Join(',', ChunkLook.FarLandDefines(variety).Concat(WaterLook.FarLandDefines(water))) + "," + far;
        if (!_shaders.TryGetValue(key, out var shader))
        {
            _shaders[key] = shader = new Shader { Code = ShaderCode(variety, water, far) };
        }
        return shader;
    }

    public static string ShaderCode(GraphicsLevel variety, GraphicsLevel water, GraphicsLevel far = GraphicsLevel.Off)
    {
        // Always written with a decimal point and invariant culture, since the shader reads "1700"
        // as an int: 1700 becomes "1700.0", 0.25 stays "0.25".
        static string Number(float value) => FormattableString.Invariant($"{value:0.0###}");

        var look = FarLandLook.For(far);
        // A look with the rock photo adds FAR_ROCK to FAR_LOOK; no look adds neither.
        string[] lookDefines = look is null ? [] : look.Value.RockPhoto ? ["FAR_LOOK", "FAR_ROCK"] : ["FAR_LOOK"];
        var defines = ChunkLook.FarLandDefines(variety).Concat(WaterLook.FarLandDefines(water)).Concat(lookDefines).ToList();
        // The air and relief code go in as text before the defines are written, so their own
        // #ifdef and placeholders are filled the same way.
        var code = ChunkRenderer.WithBroadNumbers(Haze.Into(FarShader))
            .Replace("FOREST_FADE_VALUE", Number(0.25f))
            .Replace("CROWN_METRES_VALUE", Number(4.5f))
            .Replace("RIVER_LOOK", FormattableString.Invariant($"{RiverLook}"))
            .Replace("SNOW_LINE_VALUE", Number(1700f))
            .Replace("RELIEF_METRES_VALUE", Number(160f))
            .Replace("FAR_OCTAVES_VALUE", FormattableString.Invariant($"{look?.ReliefOctaves ?? 1}"))
            .Replace("CLOUD_BASE_VALUE", Number(2100f))
            .Replace("CLOUD_COVER_VALUE", Number(0.45f))
            .Replace("// FAR_AIR", AirCode)
            .Replace("// FAR_RELIEF", "#ifdef FAR_LOOK\n" + Relief + "\n#endif")
            .Replace("WATER_TILE_VALUE", Number(11f))
            .Replace("WATER_DRIFT_VALUE", WaterMaterial.Drift(0.35f, -0.45f))
            .Replace("WATER_FADE_VALUE", Number(600f))
            .Replace("WATER_SPECULAR_VALUE", Number(WaterMaterial.Specular))
            .Replace("WATER_ROUGHNESS_VALUE", Number(0.06f))
            .Replace("FAR_ROUGHNESS_VALUE", Number(0.3f))
            .Replace("SKY_SHEEN_STRENGTH_VALUE", Number(0.85f))
            .Replace("HIGH_FROM_VALUE", Number(900f))
            .Replace("HIGH_TO_VALUE", Number(1100f))
            .Replace("STREAM_FROM_VALUE", Number(250f))
            .Replace("STREAM_TO_VALUE", Number(550f))
            .Replace("STREAM_MURK_VALUE", Number(WaterLook.Of(WaterKind.Stream).MurkMetres))
            .Replace("DEEP_COLOUR_VALUE", Number(0.35f))
            .Replace("LOW_METRES_VALUE", Number(1f))
            .Replace("KIND_MURK_VALUE",
                $"vec3({Number(WaterLook.Of(WaterKind.River).MurkMetres)}, {Number(WaterLook.Of(WaterKind.Ocean).MurkMetres)}, {Number(WaterLook.Of(WaterKind.Salt).MurkMetres)})");
        // The defines go right after the shader_type line, above every #ifdef that tests them.
        return defines.Count == 0 ? code
            : code.Replace("shader_type spatial;", "shader_type spatial;\n" + string.Join('\n', defines.Select(name => "#define " + name)));
    }

    public override void _Process(double delta)
    {
        _now += delta;
        // Drains at most UploadsPerFrame results a frame; the rest wait in the queue for the next.
        for (var uploaded = 0; uploaded < UploadsPerFrame && _built.TryDequeue(out var built); uploaded++)
        {
            // A failed tile has no land and makes no node; a tile already held keeps its node.
            if (built.Land is not null && !_tiles.ContainsKey(built.Key))
            {
                // Origin is in blocks; the position scales it to metres.
                var (left, up) = built.Key.Origin;
                var node = new MeshInstance3D
                {
                    Mesh = built.Land.ToArrayMesh(),
                    MaterialOverride = _material,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = new Vector3(left, 0, up) * 0.5f,
                    Visible = false,
                };
                AddChild(node);
                if (built.Water is not null)
                {
                    var water = new MeshInstance3D
                    {
                        Mesh = built.Water.ToArrayMesh(),
                        MaterialOverride = FarWater,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    };
                    // The far water shader gets the tile's cell size in metres.
                    water.SetInstanceShaderParameter("far_cell", built.Key.CellBlocks * 0.5f);
                    node.AddChild(water);
                }
                // Trees are held as placements until the forest view is ready to make them.
                var tile = new Tile(node) { LastDrawn = _now, PlacedTrees = built.Trees, Rivers = built.Tile?.Rivers ?? [] };
                _tiles[built.Key] = tile;
                // Only a tile with at least two river points has a segment to draw.
                _riversChanged |= tile.Rivers.Length > 1;
                PlantTrees(built.Key, tile);
                // The new tile may complete a covering, so the next look works out what shows
                // again.
                _changed = true;
            }
            // Rivers and relief are taken even from a tile already held, so its newer data is
            // used.
            if (built.Tile is { } farTile)
            {
                Rivers?.SetTile(built.Key, farTile.Rivers);
                AddRelief(farTile);
                // Add is true only the first time the key is marked rugged; with finer tiles on,
                // that forces a replan at the next look.
                if (FarLand.Rugged(farTile) && _rugged.Add(built.Key) && _finer)
                {
                    _plannedAt = (double.NaN, double.NaN);
                }
            }
        }
        // Runs every frame so finished relief bytes upload as soon as they're ready.
        SendRelief();
        if (_riversChanged)
        {
            _riversChanged = false;
            LayRivers();
        }

        // When the forest view reports a change, its colours replace the initial ones and every
        // tile still waiting gets its trees.
        if (_forest.Watch())
        {
            _canopyColours = _forest.CanopyColours ?? _canopyColours;
            ApplyForest();
            foreach (var (key, tile) in _tiles) PlantTrees(key, tile);
        }

        // Tile uploads run even before the client is ready; planning needs the local body.
        if (!_client.IsReady) return;
        var eye = _client.LocalBody.EyePosition;
        // The eye in blocks (half metres), the unit tile keys and FarLand work in.
        var x = eye.X / 0.5f;
        var z = eye.Z / 0.5f;
        // The mask follows the eye every frame, since a column left drawn by both would show
        // through.
        UpdateMask(x, z);
        if (_now < _nextLook) return;
        _nextLook = _now + 0.25;
        // Replans when no plan exists or the eye has moved more than Replan blocks from where it
        // was made.
        if (double.IsNaN(_plannedAt.x) || Math.Abs(x - _plannedAt.x) + Math.Abs(z - _plannedAt.z) > Replan)
        {
            _plannedAt = (x, z);
            _wanted = [.. FarLand.Wanted(x, z, RuggedTiles)];
            _changed = true;
        }
        // Asks every look, whether or not the plan changed, so stale requests are renewed.
        Ask(x, z);
        if (_changed)
        {
            _changed = false;
            ShowCovering();
        }
        // Freeing runs after ShowCovering, so a tile just shown has its LastDrawn refreshed first.
        LetGo();
    }

    private void OnTileArrived(FarTileMessage message)
    {
        // The request is answered, so Ask won't count it as outstanding.
        _asked.Remove(message.Key);
        // Counted before the task starts, so IsIdle never sees the tile neither asked for,
        // building nor queued.
        Interlocked.Increment(ref _building);
        Task.Run(() =>
        {
            try
            {
                var tile = FarLand.Decode(message.Key, message.Data);
                var (land, water) = Mesh(tile, _saltColours, _fresh);
                // Also hands the decoded tile for relief, rivers and rugged marks, and the tree
                // placements worked out here off the main thread.
                _built.Enqueue((message.Key, land, water, FarForestView.Buffer(tile), tile));
            }
            catch (Exception e)
            {
                GD.PushError($"Drawing far tile {message.Key} failed: {e.Message}");
                _built.Enqueue((message.Key, null, null, null, null)); // so a bad tile doesn't keep its place forever
            }
            finally
            {
                // Counted down after the result is queued, whether it built or failed.
                Interlocked.Decrement(ref _building);
            }
        });
    }

    private void Ask(double x, double z)
    {
        // Requests for tiles no longer wanted, or asked more than AskAgainSeconds ago, are
        // forgotten so they can be asked again.
        foreach (var key in _asked.Where(a => !_wanted.Contains(a.Key) || _now - a.Value >= AskAgainSeconds)
                     .Select(a => a.Key).ToList())
        {
            _asked.Remove(key);
        }

        // Tiles wanted and neither held nor recently asked for, nearest the eye first, at most 64
        // a round.
        var more = _wanted
            .Where(key => !_tiles.ContainsKey(key) && (!_asked.TryGetValue(key, out var ago) || _now - ago >= AskAgainSeconds))
            .OrderBy(key => key.DistanceFrom(x, z))
            .Take(64)
            .ToList();
        foreach (var key in more)
        {
            // Marks each as asked now, before sending, so the next look doesn't ask again.
            _asked[key] = _now;
        }

        _client.RequestFarTiles(more);
    }

    /// <summary>Shows the tiles that cover the view: each wanted tile where it has come, else its children if they all
    /// have; a tile that splits shows its children, or itself where they can't cover it.</summary>
    private void ShowCovering()
    {
        // Goes by where the plan was made, not the eye now, so the shown tiles agree with the
        // wanted set.
        var (x, z) = _plannedAt;
        var shown = new List<FarTileKey>();

        // Adds to shown the tiles drawing key's area and reports whether the area is drawn whole.
        bool Cover(FarTileKey key)
        {
            // A wanted tile is shown itself, or as its four children if every one of them is held.
            if (_wanted.Contains(key))
            {
                if (_tiles.ContainsKey(key))
                {
                    shown.Add(key);
                    return true;
                }
                // Level 0 tiles have no children to stand in for them.
                var children = key.Level > 0 ? key.Children().ToList() : [];
                if (children.Count > 0 && children.All(_tiles.ContainsKey))
                {
                    shown.AddRange(children);
                    return true;
                }
                return false;
            }
            // A tile neither wanted nor split lies outside the planned view; its area counts as
            // covered and draws nothing.
            if (!FarLand.Splits(key, x, z, RuggedTiles)) return true;
            // Where this tile's children start in shown, so they can be taken back out.
            var before = shown.Count;
            var covered = true;
            // Every child is tried even after one fails, so any that can show are added.
            foreach (var child in key.Children())
            {
                covered &= Cover(child);
            }
            // If the children leave a gap but the tile itself is held, the children's partial set
            // is swapped for the whole tile.
            if (!covered && _tiles.ContainsKey(key))
            {
                shown.RemoveRange(before, shown.Count - before);
                shown.Add(key);
                return true;
            }
            return covered;
        }

        // Starting from each root around the planned eye, the recursion reaches the level each
        // place needs.
        foreach (var root in FarLand.Roots(x, z))
        {
            Cover(root);
        }
        var visible = shown.ToHashSet();
        foreach (var (key, tile) in _tiles)
        {
            // Only the picked tiles show; a shown tile counts as drawn now for LetGo.
            tile.Instance.Visible = visible.Contains(key);
            if (tile.Instance.Visible) tile.LastDrawn = _now;
        }
    }

    private void LetGo()
    {
        // Frees tiles hidden, unseen for KeepSeconds and not wanted; a wanted tile stays even
        // while it waits for children.
        foreach (var key in _tiles
                     .Where(t => !t.Value.Instance.Visible && _now - t.Value.LastDrawn > KeepSeconds && !_wanted.Contains(t.Key))
                     .Select(t => t.Key).ToList())
        {
            var tile = _tiles[key];
            // The node goes at the end of the frame; its mesh and the trees' multimesh are
            // disposed now.
            tile.Instance.QueueFree();
            tile.Instance.Mesh?.Dispose();
            tile.Trees?.Multimesh?.Dispose();
            // A freed tile with rivers changes the river texture's layout.
            _riversChanged |= tile.Rivers.Length > 1;
            _tiles.Remove(key);
            Rivers?.ClearTile(key);
        }
    }

    private void UpdateMask(double x, double z)
    {
        // Columns of 32 blocks (16 m), the same the shader uses, centred on the eye: an eye at x
        // 2000 blocks is in column 62 and the mask starts at 46.
        var left = (int)Math.Floor(x / 32d) - MaskSize / 2;
        var top = (int)Math.Floor(z / 32d) - MaskSize / 2;
        // Rebuilt only when the renderer's drawn columns change or the eye crosses into a new
        // column.
        if (_renderer.DrawnColumnsVersion == _maskVersion && (left, top) == _maskOrigin) return;
        _maskVersion = _renderer.DrawnColumnsVersion;
        _maskOrigin = (left, top);
        var drawn = _renderer.DrawnColumns();
        for (var row = 0; row < MaskSize; row++)
        {
            for (var column = 0; column < MaskSize; column++)
            {
                // 255 where the renderer draws the column, which the shader reads as over 0.5 and
                // discards.
                _maskBytes[column + row * MaskSize] = drawn.Contains((left + column, top + row)) ? (byte)255 : (byte)0;
            }
        }
        // The same texture object is updated, so every material holding it sees the new mask.
        _mask.SetData(MaskSize, MaskSize, false, Image.Format.R8, _maskBytes);
        _maskTexture.Update(_mask);
        var origin = new Vector2(left, top);
        // Land, high lakes, far trees and rivers all share the one mask and origin.
        _material.SetShaderParameter("drawn_origin", origin);
        _farWater?.SetShaderParameter("drawn_origin", origin);
        _forest.SetMask(_maskTexture, origin);
        Rivers?.SetMask(_maskTexture, origin);
    }

    /// <summary>
    /// A point joins the next when both lie on the same course, the point doesn't break there, and
    /// their indices are at most 64 apart.
    /// </summary>
    private static bool Joined(FarRiverPoint[] points, int k) =>
        k + 1 < points.Length && points[k].Course == points[k + 1].Course && !points[k].Breaks
        && !(points[k + 1].Index - points[k].Index > 64);

    /// <summary>What the tile's meshes are built from.</summary>
    private struct MeshState
    {
        /// <summary>
        /// Metres a block: 0.5.
        /// </summary>
        public float Size;
        public FarTile Tile;
        /// <summary>
        /// Metres between two corners of the tile.
        /// </summary>
        public float Cell;
        /// <summary>
        /// The share of a land corner's own colour when mixed with its neighbours'.
        /// </summary>
        public float Own;
        /// <summary>
        /// The tile's origin in blocks, for placing corners against river points.
        /// </summary>
        public int OriginX;
        public int OriginZ;
        /// <summary>
        /// The tile's river points in blocks, the same array the shader's texture is laid from.
        /// </summary>
        public FarRiverPoint[] Rivers;
        /// <summary>
        /// The vertex lists grow together; index k of each belongs to the same vertex.
        /// </summary>
        public List<Vector3> Vertices;
        public List<Vector3> Normals;
        public List<Color> Colours;
        public IReadOnlySet<int> SaltColours;
        public List<Vector2> Uvs;
        /// <summary>
        /// Each vertex's UV2: canopy height in metres and forest cover.
        /// </summary>
        public List<Vector2> Forests;
        /// <summary>
        /// Each vertex's CUSTOM0.x: its nearest river segment, or -1.
        /// </summary>
        public List<float> Near;
        public (ushort Id, Vector3 Colour) Fresh;
    }

    /// <summary>The tile's land (its 33 × 33 corners, with skirts hanging down its edges) and its water.</summary>
    private static (SurfaceArrays Land, SurfaceArrays? Water) Mesh(FarTile tile, IReadOnlySet<int> saltColours, (ushort Id, Vector3 Colour) fresh)
    {
        // One state passed by ref to every helper, so the tile and lists are shared without
        // copies.
        var state = new MeshState
        {
            Tile = tile,
            SaltColours = saltColours,
            Fresh = fresh,
            Size = 0.5f,
        };
        // A tile's 33 corners cover its size: with CellBlocks 32, a cell is 16 m.
        state.Cell = tile.Key.CellBlocks * state.Size;
        // 1089 corners and 132 skirt vertices are made; the capacity only spares regrowth.
        state.Vertices = new List<Vector3>(1353);
        state.Normals = new List<Vector3>(state.Vertices.Capacity);
        state.Colours = new List<Color>(state.Vertices.Capacity);
        state.Uvs = new List<Vector2>(state.Vertices.Capacity);
        state.Forests = new List<Vector2>(state.Vertices.Capacity);
        state.Near = new List<float>(state.Vertices.Capacity);
        // 32 × 32 cells of two triangles plus four skirts of 32 quads: 6144 + 768 = 6912 indices.
        var indices = new List<int>(6912);
        // Tiles at level 1 or below keep 60% of a corner's own colour, coarser ones 40%, blending
        // more from neighbours.
        state.Own = tile.Key.Level <= 1 ? 0.6f : 0.4f;
        state.Rivers = tile.Rivers;
        (state.OriginX, state.OriginZ) = tile.Key.Origin;

        // Corners row by row, so corner (i, j) is vertex i + j × 33, which the index and skirt
        // loops rely on.
        for (var j = 0; j < 33; j++)
        {
            for (var i = 0; i < 33; i++)
            {
                AddVertex(i, j, 0f, ref state);
            }
        }
        for (var j = 0; j < 32; j++)
        {
            for (var i = 0; i < 32; i++)
            {
                var at = i + j * 33;
                // Two triangles per cell, from its corner, its right neighbour and the corner
                // below.
                indices.AddRange([at, at + 1, at + 33, at + 1, at + 33 + 1, at + 33]);
            }
        }

        // The skirts: each edge's corners again, hung down by a cell and by how steep the land is there.
        foreach (var (startX, startZ, stepX, stepZ) in new[] { (0, 0, 1, 0), (0, 32, 1, 0), (0, 0, 0, 1), (32, 0, 0, 1) })
        {
            // -1 marks no corner yet: the first corner of an edge only makes its vertex.
            var previous = (Top: -1, Bottom: -1);
            for (var n = 0; n < 33; n++)
            {
                var i = startX + stepX * n;
                var j = startZ + stepZ * n;
                var top = i + j * 33;
                // The steepest change of the canopy tops along the edge on either side of the
                // corner, so a steep edge hangs lower and a neighbouring tile's coarser land can't
                // open a gap.
                var slope = Math.Max(
                    Math.Abs(CanopyTop(i, j, ref state) - CanopyTop(i - stepX, j - stepZ, ref state)),
                    Math.Abs(CanopyTop(i + stepX, j + stepZ, ref state) - CanopyTop(i, j, ref state)));
                // Hangs the copy by a cell plus 2 m plus twice the slope: with 16 m cells and a 5
                // m change, 16 + 2 + 10 = 28 m down.
                var bottom = AddVertex(i, j, state.Cell + 2f + 2f * slope, ref state);
                if (previous.Top >= 0)
                {
                    // A quad between this corner, the previous one and their hung copies.
                    indices.AddRange([previous.Top, top, previous.Bottom, top, bottom, previous.Bottom]);
                }
                previous = (top, bottom);
            }
        }

        // The river segment indices ride in the custom channel beside the usual arrays.
        var land = new SurfaceArrays(state.Vertices.ToArray(), state.Normals.ToArray(), state.Colours.ToArray(),
            state.Uvs.ToArray(), state.Forests.ToArray(), indices.ToArray()) { Custom = state.Near.ToArray() };
        // The water sheet reads the same state, so its heights match the land's.
        return (land, WaterMesh(ref state));
    }

    /// <summary>Whether a corner lies under a high lake: water standing at or above the high lakes' height.</summary>
    private static bool UnderHighLake(int i, int j, ref MeshState s) =>
        !IsLand(i, j, ref s) && GroundAt(i, j, ref s) >= WaterLook.HighLakeMetres;

    /// <summary>The high lakes' water: a flat sheet over every cell whose four corners lie under one, at
    /// the lake's own level; null where the tile holds none.</summary>
    private static SurfaceArrays? WaterMesh(ref MeshState s)
    {
        // Only high lakes are made here; low water stays in the land mesh, marked by its UV.
        var vertices = new List<Vector3>();
        var indices = new List<int>();
        for (int j = 0; j < 32; j++)
            for (int i = 0; i < 32; i++)
            {
                // A cell is water only if all four corners lie under a high lake, so the sheet
                // never overhangs the shore.
                if (!UnderHighLake(i, j, ref s) || !UnderHighLake(i + 1, j, ref s)
                    || !UnderHighLake(i, j + 1, ref s) || !UnderHighLake(i + 1, j + 1, ref s)) continue;
                int first = vertices.Count;
                foreach (var (di, dj) in new[] { (0, 0), (1, 0), (0, 1), (1, 1) })
                    vertices.Add(new Vector3((i + di) * s.Cell, GroundAt(i + di, j + dj, ref s), (j + dj) * s.Cell));
                // Two triangles per cell, from the four vertices just added in order (0,0), (1,0),
                // (0,1), (1,1).
                indices.AddRange([first, first + 1, first + 2, first + 2, first + 1, first + 3]);
            }
        // Null lets the caller skip the water node and its material.
        if (vertices.Count == 0) return null;
        var normals = Enumerable.Repeat(Vector3.Up, vertices.Count).ToArray();
        var colours = Enumerable.Repeat(new Color(1, 1, 1, 1), vertices.Count).ToArray();
        // UV.x 1 marks water, as the land mesh marks its own.
        var uvs = Enumerable.Repeat(new Vector2(1, 0), vertices.Count).ToArray();
        var extras = Enumerable.Repeat(Vector2.Zero, vertices.Count).ToArray();
        return new SurfaceArrays(vertices.ToArray(), normals, colours, uvs, extras, indices.ToArray());
    }

    /// <summary>How high a forest's canopy stands over its ground.</summary>
    private static float CanopyHeight(FarForest forest, ref MeshState s) =>
        forest.Grows ? forest.CanopyBlocks * s.Size * Math.Clamp(forest.Cover * 1.2f, 0f, 1f) : 0f;

    /// <summary>
    /// The top of the highest block in metres: a height of 100 blocks stands at (100 + 1) × 0.5 =
    /// 50.5 m.
    /// </summary>
    private static float GroundAt(int i, int j, ref MeshState s) => (s.Tile.HeightAt(i, j) + 1) * s.Size;

    /// <summary>A corner's ground, a pit between two higher neighbours filled up to halfway between them (with the way
    /// it was filled along; none on the tile's edges or under a high lake).</summary>
    private static (float Height, int StepX, int StepZ) Filled(int i, int j, ref MeshState s)
    {
        // Raises a corner lying in a narrow pit so the far land doesn't show single-corner holes.
        var ground = GroundAt(i, j, ref s);
        // Corners outside the tile, on its edge, or under a high lake keep their ground as it is.
        if (i < 0 || j < 0 || i > 32 || j > 32 || UnderHighLake(i, j, ref s)) return (ground, 0, 0);
        var deepest = (Slope: 0f, Raise: 0f, StepX: 0, StepZ: 0);
        // The four lines through the corner: along x, along z, and both diagonals.
        foreach (var (dx, dz) in new[] { (1, 0), (0, 1), (1, 1), (1, -1) })
        {
            var before = GroundAt(i - dx, j - dz, ref s);
            var after = GroundAt(i + dx, j + dz, ref s);
            // How far the lower of the two neighbours on a line stands above the corner per metre
            // of distance; a diagonal's is √2 cells.
            var slope = (Math.Min(before, after) - ground) / (s.Cell * MathF.Sqrt(dx * dx + dz * dz));
            deepest = slope > deepest.Slope ? (slope, (before + after) / 2f - ground, dx, dz) : deepest;
        }
        // Filled only where some line rises over 0.9 m a metre: with 16 m cells, ground 100 m and
        // neighbours at 120 and 118, (118 − 100) / 16 = 1.125, so it rises to 119.
        return deepest.Slope > 0.9f ? (ground + deepest.Raise, deepest.StepX, deepest.StepZ) : (ground, 0, 0);
    }

    /// <summary>
    /// The canopy's top over the filled ground, which the land's normals and skirts follow.
    /// </summary>
    private static float CanopyTop(int i, int j, ref MeshState s) =>
        Filled(i, j, ref s).Height + CanopyHeight(FarLand.ForestAt(s.Tile, i, j), ref s);

    /// <summary>The canopy's height at a corner, its own counted twice with its eight neighbours'.</summary>
    private static float CanopyAround(int i, int j, ref MeshState s)
    {
        // Own canopy weighted twice with the eight neighbours once: ten shares, so a lone forest
        // corner stands at a fifth of its height.
        var sum = CanopyHeight(FarLand.ForestAt(s.Tile, i, j), ref s) * 2f;
        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                sum += dx == 0 && dz == 0 ? 0f : CanopyHeight(FarLand.ForestAt(s.Tile, i + dx, j + dz), ref s);
            }
        }
        return sum / 10f;
    }

    /// <summary>How far a corner lies below its neighbours (a hollow, up to 1) or above them (a ridge, down to -1).</summary>
    private static float Hollow(int i, int j, ref MeshState s)
    {
        // Filled heights are compared, so a filled pit isn't counted as a hollow.
        var sum = 0f;
        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                sum += dx == 0 && dz == 0 ? 0f : Filled(i + dx, j + dz, ref s).Height;
            }
        }
        // The neighbours' mean minus the corner, over 30% of a cell: with 16 m cells, a mean 2.4 m
        // above gives 0.5, and 4.8 m or more gives 1.
        return Math.Clamp((sum / 8f - Filled(i, j, ref s).Height) / (s.Cell * 0.3f), -1f, 1f);
    }

    /// <summary>
    /// A corner's colour alpha byte is 0 for water and anything else for land.
    /// </summary>
    private static bool IsLand(int i, int j, ref MeshState s) => s.Tile.Colours[FarLand.Index(i, j) * 4 + 3] != 0;

    /// <summary>
    /// The corner's colour bytes as 0 to 1.
    /// </summary>
    private static Vector3 ColourAt(int i, int j, ref MeshState s)
    {
        var at = FarLand.Index(i, j) * 4;
        return new Vector3(s.Tile.Colours[at], s.Tile.Colours[at + 1], s.Tile.Colours[at + 2]) / 255f;
    }

    /// <summary>A land corner's colour, its own share of it mixed with its land neighbours'.</summary>
    private static Vector3 LandColour(int i, int j, ref MeshState s)
    {
        // Water corners keep their own colour unmixed.
        var colour = ColourAt(i, j, ref s);
        if (!IsLand(i, j, ref s)) return colour;
        // A corner raised as a pit would keep its pit's colour; where the fill's steps sum above
        // zero, it takes the mean of the two neighbours it was filled between.
        var (_, stepX, stepZ) = Filled(i, j, ref s);
        if (stepX + stepZ > 0)
        {
            colour = (ColourAt(i - stepX, j - stepZ, ref s) + ColourAt(i + stepX, j + stepZ, ref s)) / 2f;
        }
        // With Own 0.6 the corner keeps 60% of its colour and each of four neighbours adds 10%.
        var mixed = colour * s.Own;
        foreach (var (dx, dz) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            // Only land neighbours on the same side of a high lake's shore lend their colour;
            // others lend the corner's own, so water and lake beds don't bleed onto the land.
            mixed += (IsLand(i + dx, j + dz, ref s) && UnderHighLake(i + dx, j + dz, ref s) == UnderHighLake(i, j, ref s)
                ? ColourAt(i + dx, j + dz, ref s)
                : colour) * ((1f - s.Own) / 4f);
        }
        return mixed;
    }

    /// <summary>
    /// A forest that doesn't grow counts as no cover.
    /// </summary>
    private static float ForestCover(FarForest forest) => forest.Grows ? forest.Cover : 0f;

    /// <summary>The cover of the forest round a corner, and the forest it's drawn as: its own, or where none grows the
    /// thickest beside it.</summary>
    private static (float Cover, FarForest Forest) ForestAround(int i, int j, ref MeshState s)
    {
        var own = FarLand.ForestAt(s.Tile, i, j);
        // Own cover counts twice, the eight neighbours once, divided by ten.
        var cover = ForestCover(own) * 2f;
        var thickest = own;
        for (var dz = -1; dz <= 1; dz++)
        {
            for (var dx = -1; dx <= 1; dx++)
            {
                var forest = FarLand.ForestAt(s.Tile, i + dx, j + dz);
                cover += dx == 0 && dz == 0 ? 0f : ForestCover(forest);
                // Only where the corner's own forest doesn't grow is the thickest neighbour's
                // taken, so a forest's edge draws in its neighbour's species.
                thickest = ForestCover(forest) > ForestCover(thickest) && !own.Grows ? forest : thickest;
            }
        }
        return (cover / 10f, own.Grows ? own : thickest);
    }

    /// <summary>The tile's river segment nearest a corner, or -1 where none is near.</summary>
    private static float NearestRiver(int i, int j, ref MeshState s)
    {
        // The corner's place in blocks, as the river points are.
        var x = s.OriginX + i * s.Tile.Key.CellBlocks;
        var z = s.OriginZ + j * s.Tile.Key.CellBlocks;
        var nearest = float.MaxValue;
        var index = -1;
        for (var k = 0; k + 1 < s.Rivers.Length; k++)
        {
            // Segments between unjoined points are skipped, as the shader skips them.
            if (!Joined(s.Rivers, k)) continue;
            var from = s.Rivers[k];
            var to = s.Rivers[k + 1];
            var dx = to.X - from.X;
            var dz = to.Z - from.Z;
            var lengthSquared = dx * dx + dz * dz;
            // How far along the segment the corner's nearest point lies, 0 to 1; a segment of no
            // length uses its start.
            var t = lengthSquared < 1e-6f ? 0f : Math.Clamp(((x - from.X) * dx + (z - from.Z) * dz) / lengthSquared, 0f, 1f);
            var offX = from.X + dx * t - x;
            var offZ = from.Z + dz * t - z;
            // Distance to the segment less the wider end's half width, so a broad river is near
            // from farther off.
            var off = MathF.Sqrt(offX * offX + offZ * offZ) - Math.Max(from.Half, to.Half);
            if (off < nearest)
            {
                nearest = off;
                index = k;
            }
        }
        // Near within a cell and a half plus 8 blocks (with 32-block cells, 56 blocks); the index
        // goes out as a float for CUSTOM0.
        return nearest < s.Tile.Key.CellBlocks * 1.5f + 8f ? index : -1;
    }

    /// <summary>A water corner's neighbour's height for its slope: a water neighbour's own, a land one's as the water's.</summary>
    private static float WaterNeighbour(int i, int j, float own, ref MeshState s) =>
        !IsLand(i, j, ref s) ? Filled(i, j, ref s).Height : own;

    /// <summary>Adds a corner, dropped by <paramref name="drop" />, and gives its index.</summary>
    private static int AddVertex(int i, int j, float drop, ref MeshState s)
    {
        // The alpha byte decides water, as IsLand does.
        var at = FarLand.Index(i, j) * 4;
        var colours = s.Tile.Colours;
        var water = colours[at + 3] == 0;
        var lakeBed = UnderHighLake(i, j, ref s);
        // A lake bed carries no forest cover, though its forest's row is still written.
        var (cover, forest) = lakeBed ? (0f, FarLand.ForestAt(s.Tile, i, j)) : ForestAround(i, j, ref s);
        var colour = LandColour(i, j, ref s);
        var height = Filled(i, j, ref s).Height;
        // Skirt copies drop by drop; water corners sink by FarWaterBelow more.
        s.Vertices.Add(new Vector3(i * s.Cell, height - drop - (water ? FarWaterBelow : 0f), j * s.Cell));
        // Normals from the difference across two cells; water reads land neighbours at its own
        // height so it lies level at the shore, and land follows the canopy tops so a forest's
        // slope is shaded as the canopy stands.
        s.Normals.Add(water
            ? new Vector3(WaterNeighbour(i - 1, j, height, ref s) - WaterNeighbour(i + 1, j, height, ref s), 2f * s.Cell,
                WaterNeighbour(i, j - 1, height, ref s) - WaterNeighbour(i, j + 1, height, ref s)).Normalized()
            : new Vector3(CanopyTop(i - 1, j, ref s) - CanopyTop(i + 1, j, ref s), 2f * s.Cell,
                CanopyTop(i, j - 1, ref s) - CanopyTop(i, j + 1, ref s)).Normalized());
        // The species row plus one in 255ths, 0 for no forest; the shader reads it back as int(a ×
        // 255 + 0.5) − 1.
        s.Colours.Add(new Color(colour.X, colour.Y, colour.Z, forest.Grows ? (forest.Row + 1) / 255f : 0f));
        // The colour packed as 0xRRGGBB, the form the salt colour set holds.
        var salt = water && s.SaltColours.Contains(colours[at] << 16 | colours[at + 1] << 8 | colours[at + 2]);
        // UV.x: 1 water, −1 high lake bed, 0 land; UV.y: salt flag on water, 0 on a lake bed, else
        // the hollow, which the shader reads as the valley's shade.
        s.Uvs.Add(new Vector2(water ? 1 : lakeBed ? -1 : 0, water ? (salt ? 1 : 0) : lakeBed ? 0f : Hollow(i, j, ref s)));
        // UV2: the canopy's height (none on water or lake beds) and its cover.
        s.Forests.Add(new Vector2(water || lakeBed ? 0f : CanopyAround(i, j, ref s), forest.Grows ? cover : 0f));
        // A tile with fewer than two points has no segment, so its corners hold −1.
        s.Near.Add(s.Rivers.Length > 1 ? NearestRiver(i, j, ref s) : -1f);
        // The index the skirts join to.
        return s.Vertices.Count - 1;
    }

    private void PlantTrees(FarTileKey key, Tile tile)
    {
        // Trees are made only once, when the forest view is ready and the tile has placements but
        // no trees yet; this runs on arrival and again when the forest changes.
        if (!_forest.Ready || tile.PlacedTrees is not { } placed || tile.Trees is not null) return;
        tile.Trees = _forest.Make(placed, key.SizeBlocks * 0.5f);
        // The placements are released once the multimesh holds them.
        tile.PlacedTrees = null;
        tile.Instance.AddChild(tile.Trees);
    }

    /// <summary>Writes the tile's heights into the relief map's texels it covers, unless a finer tile's are there.</summary>
    private void AddRelief(FarTile tile)
    {
        // Blocks to metres, and the relief map's 32 m texel.
        const float size = 0.5f;
        const float texel = 32f;
        var key = tile.Key;
        var (originX, originZ) = key.Origin;
        var left = originX * size;
        var top = originZ * size;
        var span = key.SizeBlocks * size;
        var cell = key.CellBlocks * size;
        // Only texels whose centres, (t + 0.5) × 32 m, lie in the tile: a tile from 1000 m
        // spanning 512 m writes texels 31 (centre 1008 m) to 46 (centre 1488 m).
        var fromX = (int)Math.Ceiling(left / texel - 0.5);
        var toX = (int)Math.Floor((left + span) / texel - 0.5);
        var fromZ = (int)Math.Ceiling(top / texel - 0.5);
        var toZ = (int)Math.Floor((top + span) / texel - 0.5);
        for (var tz = fromZ; tz <= toZ; tz++)
        {
            for (var tx = fromX; tx <= toX; tx++)
            {
                // Wrapped by masking the low ten bits, which for negative indices still lands in 0
                // to 1023.
                var at = (tx & (ReliefTexels - 1)) + (tz & (ReliefTexels - 1)) * ReliefTexels;
                // The arithmetic shift floors negative indices too, so each 1024-texel copy of the
                // world has its own number.
                var copy = (tx >> ReliefShift) * 65536 + (tz >> ReliefShift);
                // Writes over a texel from another copy, or one written by a tile at this level or
                // a coarser one; a finer tile's texel stays.
                if (_reliefCopy[at] != copy || _reliefLevel[at] >= key.Level)
                {
                    // The texel centre in cells from the tile's corner, held to the tile.
                    var u = Math.Clamp(((tx + 0.5f) * texel - left) / cell, 0f, 32f);
                    var v = Math.Clamp(((tz + 0.5f) * texel - top) / cell, 0f, 32f);
                    // Held below 32 so the cell's far corner, at i + 1, is still inside the tile.
                    var i = Math.Min((int)u, 31);
                    var j = Math.Min((int)v, 31);
                    var fu = u - i;
                    var fv = v - j;
                    // Blends the cell's four corner heights by the texel's place in it.
                    var height = tile.HeightAt(i, j) * (1f - fu) * (1f - fv) + tile.HeightAt(i + 1, j) * fu * (1f - fv)
                        + tile.HeightAt(i, j + 1) * (1f - fu) * fv + tile.HeightAt(i + 1, j + 1) * fu * fv;
                    // The top of the blocks in metres, as GroundAt gives it.
                    _relief[at] = (height + 1f) * size;
                    _reliefLevel[at] = (byte)key.Level;
                    _reliefCopy[at] = copy;
                }
            }
        }
        _reliefChanged = true;
    }

    /// <summary>Uploads the relief map once its bytes are made, and makes them again off the main thread at most every
    /// half second while it changes.</summary>
    private void SendRelief()
    {
        // A finished task's bytes go to the image; a faulted one is dropped.
        if (_reliefMaking is { IsCompleted: true } making)
        {
            _reliefMaking = null;
            if (making.IsCompletedSuccessfully)
            {
                _reliefImage.SetData(ReliefTexels, ReliefTexels, true, Image.Format.Rh, making.Result);
                _reliefTexture.Update(_reliefImage);
            }
        }
        // A new snapshot starts only when the heights changed, no task is running, and half a
        // second has passed since the last.
        if (_reliefChanged && _reliefMaking is null && _now - _reliefSentAt >= 0.5)
        {
            _reliefChanged = false;
            _reliefSentAt = _now;
            // The worker reads a copy, so tiles arriving meanwhile write only the live array.
            var heights = (float[])_relief.Clone();
            _reliefMaking = Task.Run(() => ReliefBytes(heights));
        }
    }

    /// <summary>The heights as half floats, with each smaller mip averaged from the one above.</summary>
    private static byte[] ReliefBytes(float[] heights)
    {
        var total = 0;
        // Every mip's texels from 1024 × 1024 down to 1 × 1: 1398101 in all.
        for (var size = ReliefTexels; size >= 1; size /= 2)
        {
            total += size * size;
        }
        // Two bytes a half float.
        var bytes = new byte[total * 2];
        var written = 0;
        var width = ReliefTexels;
        var level = heights;
        while (true)
        {
            for (var i = 0; i < level.Length; i++)
            {
                // Each height as half float bits, little-endian, after the levels written before
                // it.
                BinaryPrimitives.WriteUInt16LittleEndian(bytes.AsSpan((written + i) * 2), BitConverter.HalfToUInt16Bits((Half)level[i]));
            }
            written += level.Length;
            // The 1 × 1 mip is the last.
            if (width == 1) return bytes;
            var half = width / 2;
            var next = new float[half * half];
            for (var j = 0; j < half; j++)
            {
                for (var i = 0; i < half; i++)
                {
                    // Each texel of the next mip is the mean of a 2 × 2 block of this one.
                    var at = i * 2 + j * 2 * width;
                    next[i + j * half] = (level[at] + level[at + 1] + level[at + width] + level[at + width + 1]) * 0.25f;
                }
            }
            width = half;
            level = next;
        }
    }

    /// <summary>Lays every shown tile's river points into one texture, 256 to a row, each tile told where its own begin.</summary>
    private void LayRivers()
    {
        const float size = 0.5f;
        var points = new List<float>();
        foreach (var tile in _tiles.Values)
        {
            var rivers = tile.Rivers;
            if (rivers.Length < 2) continue;
            // Each tile is told where its points begin in the texture and how many it has, the
            // shader's river_span.
            tile.Instance.SetInstanceShaderParameter("river_span", new Vector2(points.Count / 4, rivers.Length));
            for (var k = 0; k < rivers.Length; k++)
            {
                var point = rivers[k];
                // Metres, as the shader works in; w is 1 plus the point's whiteness (held under 1)
                // where it joins the next point, else 0, and the shader takes 1 back off for its
                // foam.
                points.AddRange([point.X * size, point.Z * size, point.Half * size,
                    Joined(rivers, k) ? 1f + Math.Clamp(point.White, 0f, 0.99f) : 0f]);
            }
        }
        // At least one texel, so an empty texture is still a valid image.
        var count = Math.Max(1, points.Count / 4);
        var rows = (count + 255) / 256;
        // Pads to whole rows of 256 texels; with no points at all, one full row of zeros.
        points.AddRange(new float[(rows * 256 - count) * 4 + (points.Count == 0 ? 4 : 0)]);
        var bytes = new byte[points.Count * 4];
        // Four floats a texel copied straight to bytes, the layout RGBAF expects.
        Buffer.BlockCopy(points.ToArray(), 0, bytes, 0, bytes.Length);
        var image = Image.CreateFromData(256, rows, false, Image.Format.Rgbaf, bytes);
        // A texture of the same height is updated in place; a change in rows needs a new one.
        if (_riverTexture is not null && _riverTexture.GetHeight() == rows)
        {
            _riverTexture.Update(image);
        }
        else
        {
            _riverTexture = ImageTexture.CreateFromImage(image);
        }
        // Bound each time, as the texture may be a new object.
        _material.SetShaderParameter("river_points", _riverTexture);
    }

    /// <summary>
    /// One held tile: its node, when it was last shown, and its trees and rivers.
    /// </summary>
    private sealed class Tile(MeshInstance3D instance)
    {
        public MeshInstance3D Instance { get; } = instance;
        /// <summary>
        /// The _now it was last shown, for LetGo's KeepSeconds.
        /// </summary>
        public double LastDrawn { get; set; }
        /// <summary>
        /// Tree placements waiting for the forest view; null once planted.
        /// </summary>
        public (float[], int)? PlacedTrees { get; set; }
        public MultiMeshInstance3D? Trees { get; set; }
        /// <summary>
        /// Its river points, laid into the shared texture by LayRivers.
        /// </summary>
        public FarRiverPoint[] Rivers { get; init; } = [];
    }
}
