/*
 * Builds and drives the engine side of the synced ground cover: two shader sources (plants, and
 * stones, moss and twigs), one shared ShaderMaterial per cover kind, one mesh per kind and
 * variant, and per-chunk multimeshes whose visible count follows the distance to the player.
 * SetLevel must run with a level that draws cover before Make does anything useful, because it is
 * what first calls Load to fill the mesh and material tables; until then Make skips every group.
 * Update then sets, part by part, how many ranked instances show and whether they cast shadows.
 * SetNightGlow and SetLevel write into the shared materials, so every chunk sees each change at
 * once, and Listed sums what the chunks currently draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Brarato.Core.Display;
using Godot;
using static System.FormattableString;

namespace Brarato.Client
{
    /// <summary>The synced ground cover (see Brarato.Core.Display.GroundCover): a mesh and a shared material per decoration kind, plus a
    /// triangle count for the diagnostics.</summary>
    public sealed class GroundCoverView
    {
        /// <summary>
        /// Plant shader source; it is only valid GLSL after ShaderCodes passes it through Haze.Into
        /// and Numbers, which replace the *_VALUE placeholders. keep() traced with the defaults
        /// (12, 0.2, 45, 1), THIN_POWER 1.2 and FADE_SHARE 0.2: at d = 24 and w = 1, thin =
        /// max(0.2, 0.5^1.2) ≈ 0.435, and the fade smoothstep(36, 45, 24) is 0, so keep is ≈ 0.435.
        /// For w = -0.5, from = 22.5 and grow rises from 0 at 18 m to 1 at 22.5 m. The vertex stage
        /// shrinks an instance to nothing as keep falls across INSTANCE_CUSTOM.x to x +
        /// SHRINK_BAND.
        /// </summary>
        private const string FoliageShader = """
            shader_type spatial;
            render_mode diffuse_lambert_wrap, specular_schlick_ggx, cull_disabled, world_vertex_coords;

            uniform sampler2D colour_map : source_color, filter_linear_mipmap_anisotropic, repeat_disable;
            uniform sampler2D alpha_map : hint_default_white, filter_linear_mipmap, repeat_disable;
            uniform sampler2D dry_map : source_color, filter_linear_mipmap_anisotropic, repeat_disable;
            uniform bool has_dry = false;

            // The share drawn by distance (GroundCover.Keep): full within x metres, thinning as (x / distance)^THIN_POWER but
            // never under y, fading to none over the last FADE_SHARE of z metres; w the level's density.
            uniform vec4 keep_rule = vec4(12.0, 0.2, 45.0, 1.0);
            const float THIN_POWER = THIN_POWER_VALUE;
            const float FADE_SHARE = FADE_SHARE_VALUE;
            const float SHRINK_BAND = SHRINK_BAND_VALUE;

            // Metres a 1 m tall model's tip moves at full gusts, and the height (in the model's own metres) it sways fully from.
            uniform float sway = 0.1;
            uniform float sway_height = 0.3;
            uniform float alpha_cut = 0.5;
            uniform float saturation = 0.8;
            uniform float brightness = 1.0;
            uniform vec3 tint = vec3(1.0);
            uniform float dryness = 0.0;
            uniform float translucency = 0.3;
            uniform float normal_up = 0.5;
            uniform float root_shade = 0.6;
            uniform float root_height = 0.06;
            uniform bool dead_leaves = false;
            uniform float rough = 0.75;

            // The photograph's relief (an OpenGL normal map: veins, crinkles), as much as leaf_bump says (fallen leaves).
            uniform sampler2D leaf_normal : hint_normal, filter_linear_mipmap_anisotropic, repeat_disable;
            uniform bool has_leaf_normal = false;
            uniform float leaf_bump = 1.0;

            // Drier at the least (0 to 1, a desert's or a dune's straw); a colour the tips lean to (heather's purple); and the
            // photograph's light and shade laid on another colour (the rainforest's oxblood), as much as recolour_amount says.
            uniform float dry_floor = 0.0;
            uniform vec3 tip_tint = vec3(1.0);
            uniform vec3 recolour = vec3(1.0);
            uniform float recolour_amount = 0.0;

            // Models made in code without a photograph (reeds, succulents, sprouts): coloured from base_colour at the foot to
            // tip_colour plain_height up (in the model's own metres), and head_colour where their texture coordinates' u is 1
            // (a reed's seed head, a sprout's cap), as the eye sees them.
            uniform bool plain = false;
            uniform vec3 base_colour = vec3(0.4);
            uniform vec3 tip_colour = vec3(0.6);
            uniform vec3 head_colour = vec3(0.3);
            // A second head colour, for every other plant by its tone (the rainforest's flowers in two hues each); none if below 0.
            uniform vec3 head_colour_2 = vec3(-1.0);
            uniform float plain_height = 1.0;
            // Or up to six head colours, one for each plant by its tone (head_count of them; none if 0).
            uniform vec3 head_palette[6];
            uniform int head_count = 0;

            // The photographed plants with parts made in code (CoverModels.StalkU, FlowerU): where their texture coordinates'
            // u is 2, a stalk (base_colour to tip_colour, plain_height up), where 3, a flower (its head colour), both solid.
            // Their leaves' undersides lighter and a little greyer than their tops (underside, 1 for the same); how much the
            // light glints on them.
            uniform float underside = 1.0;
            uniform float specular = 0.35;

            // A faint glow at night (a glowcap's cap), as the eye sees it, by night_glow (the chunks' own, see SetNightGlow: 0.25 by
            // day, so nothing glows then, to 1 at night).
            uniform vec3 night_colour = vec3(0.0);
            uniform float night_glow = 0.0;

            // How far out the far versions take over, times their variants' reach (less at low and medium for the clumps' cards).
            uniform float far_from = 1.0;

            // The clump cards, one model for all three pictures (its instance colour's alpha picks one, 0, 0.25 or 0.5): where
            // each picture lies in the grass's texture, and how wide it is for its height.
            uniform vec4 card_rects[3];
            uniform float card_aspect[3];

            // Where the player's feet are (xyz) and how far round them the plants are pushed aside (w, metres; 0 for none), so
            // a fern doesn't stand through the player's legs or poke into the view; and the same for up to seven other bodies
            // the game draws nearest the player (other players, creatures, carts; see ChunkRenderer.PushBodies).
            global uniform vec4 cover_feet;
            global uniform vec4 cover_body_0;
            global uniform vec4 cover_body_1;
            global uniform vec4 cover_body_2;
            global uniform vec4 cover_body_3;
            global uniform vec4 cover_body_4;
            global uniform vec4 cover_body_5;
            global uniform vec4 cover_body_6;

            // The same last frame. Smoothed over frames, the engine works out how far each blade moved by drawing it a second
            // time with last frame's time (before frame_time, see FrameClock): there the plants are parted round where the
            // bodies were then, so a blade pushed aside by someone walking through leaves no trail.
            global uniform float frame_time;
            global uniform vec4 cover_feet_prev;
            global uniform vec4 cover_body_prev_0;
            global uniform vec4 cover_body_prev_1;
            global uniform vec4 cover_body_prev_2;
            global uniform vec4 cover_body_prev_3;
            global uniform vec4 cover_body_prev_4;
            global uniform vec4 cover_body_prev_5;
            global uniform vec4 cover_body_prev_6;

            varying float height_here;
            varying float tone;
            varying vec3 world_normal;

            // HAZE

            // w: the model's reach as a share of its kind's; or for a far version (less than 0), the share it takes over from.
            float keep(float d, float w) {
                float thin = d <= keep_rule.x ? 1.0 : max(keep_rule.y, pow(keep_rule.x / d, THIN_POWER));
                float reach = keep_rule.z * max(w, 0.0) + keep_rule.z * step(w, 0.0);
                float from = keep_rule.z * max(-w, 0.0) * far_from;
                float grow = w < 0.0 && from > 0.0 ? smoothstep(from * (1.0 - FADE_SHARE), from, d) : 1.0;
                return thin * (1.0 - smoothstep(reach * (1.0 - FADE_SHARE), reach, d)) * grow * keep_rule.w;
            }

            vec3 to_linear(vec3 c) {
                c = clamp(c, 0.0, 1.0);
                return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
            }

            // A flower's colour, by its plant's tone.
            vec3 head_of(float t) {
                if (head_count > 0) {
                    return head_palette[clamp(int(fract(t * 7.31) * float(head_count)), 0, head_count - 1)];
                }
                return head_colour_2.x >= 0.0 && fract(t * 7.31) > 0.5 ? head_colour_2 : head_colour;
            }

            void vertex() {
                vec3 origin = MODEL_MATRIX[3].xyz;
                vec3 up_axis = MODEL_MATRIX[1].xyz;
                float scale = length(up_axis);
                if (COLOR.a < 0.9) {
                    // A clump card: its picture, and as wide as its picture is.
                    int card = clamp(int(COLOR.a * 4.0 + 0.5), 0, 2);
                    UV = mix(card_rects[card].xy, card_rects[card].zw, UV);
                    vec3 off = VERTEX - origin;
                    vec3 upright = up_axis * dot(off, up_axis) / max(scale * scale, 1e-6);
                    VERTEX = origin + upright + (off - upright) * card_aspect[card];
                }
                height_here = dot(VERTEX - origin, up_axis) / max(scale * scale, 1e-6);
                tone = INSTANCE_CUSTOM.y;
                float shrink = smoothstep(INSTANCE_CUSTOM.x, INSTANCE_CUSTOM.x + SHRINK_BAND, keep(distance(origin, CAMERA_POSITION_WORLD), INSTANCE_CUSTOM.w));
                VERTEX = origin + (VERTEX - origin) * shrink;
                if (sway > 0.0) {
                    // Gusts sweep across the ground with the wind; each plant also flutters at its own pace.
                    vec2 wind = normalize(vec2(1.0, 0.35));
                    vec2 across = vec2(-wind.y, wind.x);
                    float front = 0.5 + 0.5 * sin(dot(origin.xz, wind) * 0.42 - TIME * 1.6);
                    float patchy = 0.5 + 0.5 * sin(dot(origin.xz, across) * 0.27 + TIME * 0.45);
                    float gust = 0.25 + 0.75 * front * (0.55 + 0.45 * patchy);
                    float flutter = sin(TIME * (4.0 + 2.0 * INSTANCE_CUSTOM.z) + INSTANCE_CUSTOM.z * 6.2832 + height_here * 7.0);
                    float bend = pow(clamp(height_here / sway_height, 0.0, 1.0), 1.6) * sway * scale * shrink;
                    vec2 push = wind * (gust + 0.15 * flutter) + across * 0.12 * flutter;
                    VERTEX.xz += push * bend;
                    VERTEX.y -= 0.3 * bend * gust * gust;
                }
                // Parted round each body near it: pushed away from it and pressed down, most at the tips.
                if (distance(origin, CAMERA_POSITION_WORLD) < 45.0) {
                    vec4 bodies[8] = TIME < frame_time - 0.001
                        ? vec4[8](cover_feet_prev, cover_body_prev_0, cover_body_prev_1, cover_body_prev_2, cover_body_prev_3, cover_body_prev_4, cover_body_prev_5, cover_body_prev_6)
                        : vec4[8](cover_feet, cover_body_0, cover_body_1, cover_body_2, cover_body_3, cover_body_4, cover_body_5, cover_body_6);
                    vec2 away = vec2(0.0);
                    float pressed = 0.0;
                    for (int i = 0; i < 8; i++) {
                        vec2 aside = origin.xz - bodies[i].xz;
                        float pushed = bodies[i].w > 0.0 ? (1.0 - smoothstep(0.1, bodies[i].w, length(aside))) * (1.0 - smoothstep(0.5, 1.5, abs(origin.y - bodies[i].y))) : 0.0;
                        away += normalize(aside + vec2(1e-4, 0.0)) * pushed;
                        pressed = max(pressed, pushed);
                    }
                    if (pressed > 0.0) {
                        float lift = clamp(height_here / sway_height, 0.0, 1.0);
                        VERTEX.xz += away * lift * 0.3;
                        VERTEX.y -= pressed * lift * scale * 0.4 * max(height_here, 0.0);
                    }
                }
                world_normal = NORMAL;
            }

            void fragment() {
                // Coverage kept in the smaller copies of the mask, which otherwise thin a blade until it's gone far off.
                vec2 size = vec2(textureSize(alpha_map, 0));
                vec2 ddx = dFdx(UV * size);
                vec2 ddy = dFdy(UV * size);
                float mip = max(0.0, 0.5 * log2(max(dot(ddx, ddx), dot(ddy, ddy))));
                bool made = UV.x > 1.5;
                float a = made ? 1.0 : texture(alpha_map, UV).r * (1.0 + 0.22 * mip);
                ALPHA = a;
                ALPHA_SCISSOR_THRESHOLD = alpha_cut;
                ALPHA_ANTIALIASING_EDGE = 0.3;
                ALPHA_TEXTURE_COORDINATE = UV * size;

                float damp_here = 0.0;
                vec3 c = texture(colour_map, UV).rgb;
                if (has_dry) {
                    c = mix(c, texture(dry_map, UV).rgb, max(dry_floor, smoothstep(0.45, 0.95, tone) * dryness));
                }
                float lum = dot(c, vec3(0.2126, 0.7152, 0.0722));
                if (plain || made) {
                    bool head = plain ? UV.x > 0.5 : UV.x > 2.5;
                    c = head ? to_linear(head_of(tone)) * (made ? mix(0.55, 1.05, smoothstep(0.0, 0.8, UV.y)) : 1.0) : mix(to_linear(base_colour), to_linear(tip_colour), smoothstep(0.0, plain_height, height_here));
                    c *= 0.9 + 0.2 * tone;
                } else if (dead_leaves) {
                    // A fallen leaf, graded to a dead beech or oak leaf's warm browns under the forest's light: the photograph's
                    // light and shade (its veins, spots and edges) laid on each leaf's own (UV2.x) yellow-brown to tan, only
                    // saturation of the photograph's own colour kept (dulling it towards grey instead reads rose against the
                    // green); each drift (its tone) and leaf a little lighter or darker; a third of them damp (UV2.y), darker, a
                    // deeper brown and glossier; its underside (where it curls up) darker.
                    vec3 own_colour = clamp(c / max(lum, 0.01), 0.0, 3.0);
                    vec3 brown = mix(vec3(1.5, 0.96, 0.30), vec3(1.64, 0.9, 0.30), UV2.x);
                    brown = mix(brown, vec3(1.68, 0.87, 0.30), 0.6 * UV2.y);
                    c = lum * mix(brown, own_colour, saturation);
                    c *= mix(1.25, 0.75, clamp(0.5 * tone + 0.5 * UV2.x, 0.0, 1.0));
                    damp_here = UV2.y;
                    c *= mix(1.0, 0.6, damp_here);
                    c *= FRONT_FACING ? 1.0 : 0.6;
                } else {
                    c = mix(vec3(lum), c, saturation);
                    c = mix(c, lum * recolour, recolour_amount);
                    if (!FRONT_FACING) {
                        c = mix(c, vec3(dot(c, vec3(0.2126, 0.7152, 0.0722))), 0.3 * step(1.001, underside)) * underside;
                    }
                }
                c *= made ? vec3(1.0) : brightness * tint;
                c *= COLOR.rgb;
                c *= mix(vec3(1.0), tip_tint, smoothstep(0.4, 1.0, height_here / sway_height));
                c *= mix(root_shade, 1.0, smoothstep(0.0, root_height, height_here));
                ALBEDO = c;
                ROUGHNESS = mix(rough, 0.35, damp_here);
                // (A dry leaf matt: a broad sheen of the blue sky on it greys it towards mauve.)
                SPECULAR = dead_leaves ? mix(0.15, 0.4, damp_here) : specular;
                BACKLIGHT = c * translucency;
                EMISSION = to_linear(night_colour) * max(night_glow - 0.25, 0.0) / 0.75 * (plain ? step(0.5, UV.x) : 1.0);

                // Lit from both sides: the face towards the eye, leaned up towards the sky (grass lit as the ground under it).
                vec3 n = normalize(world_normal) * (FRONT_FACING ? 1.0 : -1.0);
                vec3 seen = normalize((VIEW_MATRIX * vec4(n, 0.0)).xyz);
                if (has_leaf_normal) {
                    // Its relief, along the photograph's own way across the surface (from how the texture runs across the
                    // screen, so a curl or a turn of the leaf carries it); the map's up is the picture's up, against v.
                    vec3 dp1 = dFdx(VERTEX);
                    vec3 dp2 = dFdy(VERTEX);
                    vec2 duv1 = dFdx(UV);
                    vec2 duv2 = dFdy(UV);
                    vec3 p2 = cross(dp2, seen);
                    vec3 p1 = cross(seen, dp1);
                    vec3 t = p2 * duv1.x + p1 * duv2.x;
                    vec3 b = p2 * duv1.y + p1 * duv2.y;
                    float s = inversesqrt(max(max(dot(t, t), dot(b, b)), 1e-24));
                    vec2 m = (texture(leaf_normal, UV).xy * 2.0 - 1.0) * leaf_bump;
                    float mz = sqrt(max(1.0 - dot(m, m), 0.0));
                    seen = normalize(t * s * m.x - b * s * m.y + seen * mz);
                }
                NORMAL = normalize(mix(seen, (VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz, normal_up));
                FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
            }
            """;

        /// <summary>
        /// Solid shader source for stones (shape 0, mapped from three sides in the model's own
        /// space), moss (1, the same in world space), twigs (2, UV with v repeated) and code-made
        /// models (3, a flat 0.214 grey). The photographs are scaled so their middle grey gives the
        /// base colour. For shape 3 with own_colour 0, lum is 0.214, so c = to_linear(base) * 0.214
        /// / 0.214, which is the base colour exactly. It takes the same keep rule and shrink as the
        /// plant shader, so stones thin out with distance the way plants do.
        /// </summary>
        private const string SolidShader = """
            shader_type spatial;
            render_mode diffuse_burley, specular_schlick_ggx;

            uniform sampler2D photo : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
            uniform sampler2D photo_normal : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
            uniform sampler2D moss : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
            uniform int shape = 0;
            uniform vec4 keep_rule = vec4(12.0, 0.2, 45.0, 1.0);
            const float THIN_POWER = THIN_POWER_VALUE;
            const float FADE_SHARE = FADE_SHARE_VALUE;
            const float SHRINK_BAND = SHRINK_BAND_VALUE;

            // Its colours as the eye sees them, from a light to a dark tone; how much of the photograph's own colour is kept;
            // how many times its photograph repeats across one of its model's units; and on stones how mossy their tops are.
            uniform vec3 light_colour = vec3(0.5);
            uniform vec3 dark_colour = vec3(0.3);
            uniform float own_colour = 0.3;
            uniform float repeats = 1.0;
            uniform float mossy = 0.0;
            uniform vec3 moss_colour = vec3(0.25, 0.3, 0.15);
            uniform float rough = 0.85;
            uniform float shine = 0.4;

            // Shape 3, made in code without a photograph (shells, crystals, crusts, salt): its colour, darker towards its foot
            // over plain_height (in the model's own units).
            uniform float plain_height = 0.3;

            // A faint glow at night, as the eye sees it, times night_glow (the chunks' own); on moss (ember-moss), only in its
            // lighter specks.
            uniform vec3 night_colour = vec3(0.0);
            uniform float night_glow = 0.0;
            uniform float far_from = 1.0;

            varying vec3 own_position;
            varying vec3 own_normal;
            varying vec3 ground_normal;
            varying vec3 ground_position;
            varying float tone;

            // HAZE

            // w: the model's reach as a share of its kind's; or for a far version (less than 0), the share it takes over from.
            float keep(float d, float w) {
                float thin = d <= keep_rule.x ? 1.0 : max(keep_rule.y, pow(keep_rule.x / d, THIN_POWER));
                float reach = keep_rule.z * max(w, 0.0) + keep_rule.z * step(w, 0.0);
                float from = keep_rule.z * max(-w, 0.0) * far_from;
                float grow = w < 0.0 && from > 0.0 ? smoothstep(from * (1.0 - FADE_SHARE), from, d) : 1.0;
                return thin * (1.0 - smoothstep(reach * (1.0 - FADE_SHARE), reach, d)) * grow * keep_rule.w;
            }

            vec3 to_linear(vec3 c) {
                c = clamp(c, 0.0, 1.0);
                return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
            }

            void vertex() {
                vec3 origin = MODEL_MATRIX[3].xyz;
                float shrink = smoothstep(INSTANCE_CUSTOM.x, INSTANCE_CUSTOM.x + SHRINK_BAND, keep(distance(origin, CAMERA_POSITION_WORLD), INSTANCE_CUSTOM.w));
                own_position = VERTEX;
                own_normal = NORMAL;
                VERTEX *= shrink;
                ground_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
                ground_normal = normalize((MODEL_MATRIX * vec4(NORMAL, 0.0)).xyz);
                tone = INSTANCE_CUSTOM.y;
            }

            void fragment() {
                vec3 base = mix(light_colour, dark_colour, tone);
                vec3 p;
                vec3 detail;
                if (shape == 0) {
                    // A stone: its photograph from the three sides its own surface faces.
                    vec3 w = pow(abs(own_normal), vec3(4.0));
                    w /= max(w.x + w.y + w.z, 1e-5);
                    p = own_position * repeats;
                    detail = texture(photo, p.zy).rgb * w.x + texture(photo, p.xz).rgb * w.y + texture(photo, p.xy).rgb * w.z;
                } else if (shape == 1) {
                    // Moss: its photograph from the three sides its surface faces in the world, so a hummock's steep sides
                    // aren't streaked by a picture laid from above.
                    vec3 w = pow(abs(normalize(ground_normal)), vec3(4.0));
                    w /= max(w.x + w.y + w.z, 1e-5);
                    vec3 g = ground_position * repeats;
                    detail = texture(photo, g.zy).rgb * w.x + texture(photo, g.xz).rgb * w.y + texture(photo, g.xy).rgb * w.z;
                } else if (shape == 2) {
                    detail = texture(photo, UV * vec2(1.0, repeats)).rgb;
                } else {
                    detail = vec3(0.214);
                }
                // The photographs hold brightness round a middle grey (the game's photo sets) or their own colour (moss).
                float lum = dot(detail, vec3(0.2126, 0.7152, 0.0722));
                vec3 c = shape == 1 ? mix(vec3(lum), detail, own_colour) * to_linear(base) / 0.12
                    : to_linear(base) * mix(vec3(lum), detail, own_colour) / 0.214;
                if (shape == 0 && mossy > 0.0) {
                    float top = smoothstep(0.35, 0.85, normalize(own_normal).y + 0.25 * (texture(photo, own_position.xz * repeats * 0.37).r - 0.2));
                    c = mix(c, to_linear(moss_colour) * (0.6 + 1.6 * lum), top * mossy * smoothstep(0.2, 0.6, tone));
                }
                if (shape == 1) {
                    // Darker down its sides, where it meets the ground.
                    c *= mix(0.55, 1.0, smoothstep(-0.02, 0.1, own_position.y));
                }
                if (shape == 3) {
                    c *= mix(0.7, 1.0, smoothstep(0.0, plain_height, own_position.y));
                }
                ALBEDO = c;
                ROUGHNESS = rough;
                SPECULAR = shine;
                EMISSION = to_linear(night_colour) * max(night_glow - 0.25, 0.0) / 0.75 * (shape == 1 ? smoothstep(0.08, 0.2, lum) : 1.0);
                if (shape == 1) {
                    // (Its relief from above only: on the steep sides the shape itself carries it.)
                    NORMAL_MAP = texture(photo_normal, ground_position.xz * repeats).rgb;
                    NORMAL_MAP_DEPTH = 1.4 * smoothstep(0.4, 0.8, normalize(ground_normal).y);
                }
                FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
            }
            """;

        /// <summary>
        /// Meshes keyed by cover kind and variant index, filled once by Load; a variant whose model
        /// was not found has no entry, and Make skips its groups.
        /// </summary>
        private readonly Dictionary<(CoverKind, byte), Mesh> _meshes = new();
        /// <summary>
        /// One material per kind, shared by every chunk's multimeshes through MaterialOverride, so
        /// a parameter set here shows on all chunks at once.
        /// </summary>
        private readonly Dictionary<CoverKind, ShaderMaterial> _materials = new();
        /// <summary>
        /// The night glow last written; -1 never lies within 0.01 of a real glow, so the first
        /// SetNightGlow after Load always writes.
        /// </summary>
        private float _glow = -1f;
        /// <summary>
        /// Triangles per model, worked out once per mesh for Listed.
        /// </summary>
        private readonly Dictionary<Mesh, long> _triangles = new();

        /// <summary>
        /// The clump cards' texture rectangles as (u0, v0, u1, v1); the plant shader mixes a card's
        /// UV from xy to zw.
        /// </summary>
        private static readonly Vector4[] CardRects = CoverModels.ClumpRects.Select(r => new Vector4(r.u0, r.v0, r.u1, r.v1)).ToArray();
        /// <summary>
        /// Each card's width for its height in texture space: a rectangle from u 0 to 0.5 and v 0
        /// to 0.25 gives 2, and the shader widens that card's vertices sideways by this factor.
        /// </summary>
        private static readonly float[] CardAspects = CoverModels.ClumpRects.Select(r => (r.u1 - r.u0) / (r.v1 - r.v0)).ToArray();

        /// <summary>The two cover shaders' code, with the haze and the keep rule's numbers filled in: the plants', and the stones',
        /// moss's and twigs'.</summary>
        public static (string name, string code)[] ShaderCodes { get; } =
        {
            ("plants", Numbers(Haze.Into(FoliageShader))),
            ("stones, moss and twigs", Numbers(Haze.Into(SolidShader))),
        };

        /// <summary>The keep rule's constants, written into a shader's code with a decimal point whatever the culture.</summary>
        private static string Numbers(string code) => code
            .Replace("THIN_POWER_VALUE", Invariant($"{1.2f:0.0###}"))
            .Replace("FADE_SHARE_VALUE", Invariant($"{0.2f:0.0###}"))
            .Replace("SHRINK_BAND_VALUE", Invariant($"{0.08f:0.0###}"));

        /// <summary>The ground cover settings of the current graphics level (null where it draws none).</summary>
        public GroundCoverSettings? Settings { get; private set; }

        /// <summary>The graphics level last set.</summary>
        public GraphicsLevel Level { get; private set; }

        /// <summary>The materials and meshes, made the first time some wanted (a client that never draws cover never pays for them).</summary>
        private void Load()
        {
            // Runs once: later calls return as soon as the materials exist, and the meshes are
            // built in the same pass.
            if (_materials.Count > 0) return;
            // Lays the photograph's light and shade onto another colour, mixed in by the given
            // amount, and returns the same material so it can wrap a constructor call.
            ShaderMaterial Recoloured(ShaderMaterial m, Color colour, float amount)
            {
                // The plant shader mixes c toward lum * recolour by recolour_amount, so 0.9 leaves
                // a tenth of the graded photograph's colour.
                m.SetShaderParameter("recolour", new Vector3(colour.R, colour.G, colour.B)); m.SetShaderParameter("recolour_amount", amount);
                // Returns the material it was given, already altered.
                return m;
            }

            // The imported scene is instanced only to reach its meshes by node name.
            var scene = GD.Load<PackedScene>("res://models/cover/cover.glb").Instantiate();
            // Maps a node name to its mesh; where names repeat, the last node found wins.
            var meshByName = new Dictionary<string, Mesh>();
            // Searches the whole subtree for MeshInstance3D nodes, including those the scene does
            // not own.
            foreach (var mesh in scene.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
                meshByName[mesh.Name.ToString()] = mesh.Mesh!;
            // The scene is freed right away; the meshes taken from it stay held by meshByName and
            // then by _meshes.
            scene.Free();
            // Each variant index becomes the byte key that the chunk buffers' groups use to find
            // their mesh.
            foreach (var (kind, look) in GroundCover.Looks)
                for (int v = 0; v < look.Variants.Length; v++)
                {
                    // The variant grass_card_a is drawn with the single grass_cards model, whose
                    // instance alpha picks one of the three card pictures.
                    string name = look.Variants[v] == "grass_card_a" ? "grass_cards" : look.Variants[v];
                    // A model built in code takes precedence over a model of the same name in the
                    // imported file.
                    if (CoverModels.For(name) is { } built) { _meshes[(kind, (byte)v)] = ToMesh(built); continue; }
                    // A name found nowhere only logs an error, so cover still loads and that
                    // variant is simply not drawn.
                    if (meshByName.TryGetValue(name, out var mesh)) _meshes[(kind, (byte)v)] = mesh;
                    else GD.PushError($"Ground cover: no model {name} in models/cover/cover.glb.");
                }

            // The plant material's shader comes from EdgeForms.Cutout over the first code;
            // ShaderCodes' order (plants first, solids second) matters here.
            var foliage = EdgeForms.Cutout(ShaderCodes[0].code);
            // The solid shader is compiled from the second code with nothing added.
            var solid = new Shader { Code = ShaderCodes[1].code };
            // The red that the desert stems are recoloured toward.
            var red = new Color(0.95f, 0.25f, 0.21f, 1f);
            // Grass arguments: tint, saturation, brightness, how much the dry photograph mixes in
            // by tone, and the least dryness every blade gets.
            _materials[CoverKind.Grass] = Grass(new Color(0.95f, 1f, 0.82f, 1f), 0.8f, 1.2f, 0.6f, 0f);
            // The dry grass gets its own material with the same settings, so it can be changed
            // apart from the grass.
            _materials[CoverKind.DryGrass] = Grass(new Color(0.95f, 1f, 0.82f, 1f), 0.8f, 1.2f, 0.6f, 0f);
            // A dry floor of 0.8 lays at least 80% of the dry photograph on every blade, whatever
            // its tone.
            _materials[CoverKind.PineNeedles] = Grass(new Color(1f, 0.97f, 0.85f, 1f), 0.7f, 1.15f, 1f, 0.8f)!;
            // A dull, low-saturation grass; its tips are tinted below.
            var straw = Grass(new Color(0.62f, 0.55f, 0.48f, 1f), 0.45f, 0.9f, 0.3f, 0f)!;
            // tip_tint is blended in from 0.4 to 1 of sway_height up the blade, so only the upper
            // part takes this pinker tint.
            straw.SetShaderParameter("tip_tint", new Vector3(1.25f, 0.8f, 1.25f));
            // The straw material stored after its tip tint is set.
            _materials[CoverKind.Straw] = straw;
            // A yellow-tinted grass with some dryness by tone and a slight dry floor.
            _materials[CoverKind.VeldtGrass] = Grass(new Color(1f, 1f, 0.72f, 1f), 0.85f, 1.15f, 0.45f, 0.2f);
            // A paler, low-saturation, brighter grass with over half its dryness guaranteed by the
            // floor.
            _materials[CoverKind.MarshCotton] = Grass(new Color(0.85f, 0.95f, 0.92f, 1f), 0.4f, 1.5f, 0.5f, 0.55f);
            // An untinted grass with no dry floor, then graded 90% toward the red.
            _materials[CoverKind.DesertStemsRed] = Recoloured(Grass(new Color(1f, 1f, 1f, 1f), 0.8f, 1f, 0.3f, 0f), red, 0.9f);

            // Foliage arguments: photograph set, sway, sway height, saturation, brightness, tint,
            // how far the normal leans up, translucency; the sway always comes from the kind's own
            // look.
            _materials[CoverKind.FernAndFlowers] = Foliage("fern", GroundCover.Looks[CoverKind.FernAndFlowers].Sways, 0.4f, 0.7f, 0.95f, new Color(0.95f, 1f, 0.85f, 1f), 0.25f, 0.35f);
            // Also the fern photograph, a little more saturated and translucent than the
            // fern-and-flowers kind.
            _materials[CoverKind.RainforestFlowers] = Foliage("fern", GroundCover.Looks[CoverKind.RainforestFlowers].Sways, 0.4f, 0.8f, 0.95f, new Color(0.9f, 1f, 0.78f, 1f), 0.25f, 0.4f);
            // A low sway height of 0.18, so the swaying reaches full strength close to the ground.
            _materials[CoverKind.Flowers] = Foliage("celandine", GroundCover.Looks[CoverKind.Flowers].Sways, 0.18f, 0.78f, 0.95f, new Color(1f, 1f, 0.9f, 1f), 0.3f, 0.3f);
            // The shrub photograph, less saturated and darker than the other foliage.
            _materials[CoverKind.Shrub] = Foliage("shrub", GroundCover.Looks[CoverKind.Shrub].Sways, 0.4f, 0.55f, 0.75f, new Color(0.9f, 0.95f, 0.75f, 1f), 0.25f, 0.35f);
            // Same shrub photograph as Shrub, brighter and more saturated.
            _materials[CoverKind.LowShrub] = Foliage("shrub", GroundCover.Looks[CoverKind.LowShrub].Sways, 0.4f, 0.75f, 0.85f, new Color(0.9f, 1f, 0.8f, 1f), 0.25f, 0.4f);
            // The fern photograph again, swaying from higher up than the other ferns.
            _materials[CoverKind.Bracken] = Foliage("fern", GroundCover.Looks[CoverKind.Bracken].Sways, 0.6f, 0.8f, 0.92f, new Color(0.92f, 1f, 0.8f, 1f), 0.3f, 0.45f);
            // The meadow photograph, brighter than 1 and with a higher normal_up than the grasses.
            var meadow = Foliage("meadow", GroundCover.Looks[CoverKind.Meadow].Sways, 0.35f, 0.85f, 1.15f, new Color(0.95f, 1f, 0.85f, 1f), 0.5f, 0.35f)!;
            // The meadow has its own dry photograph, mixed in by tone as the grasses are.
            meadow.SetShaderParameter("dry_map", Texture("meadow_dry.jpg"));
            // Without has_dry the shader never samples dry_map.
            meadow.SetShaderParameter("has_dry", true);
            // Tones past about 0.45 start drying, up to half the dry photograph at tone 0.95 and
            // above.
            meadow.SetShaderParameter("dryness", 0.5f);
            // A taller dark band at the root than the grasses' 0.08.
            meadow.SetShaderParameter("root_height", 0.1f);
            // The meadow material stored after its dry settings are made.
            _materials[CoverKind.Meadow] = meadow;
            // ShortGrass starts from the grass photograph and settings.
            var moss = Grass(new Color(0.95f, 1f, 0.85f, 1f), 0.8f, 1.2f, 0.7f, 0f)!;
            // Grass always takes CoverKind.Grass's sway, so this kind overrides it with its own
            // look's.
            moss.SetShaderParameter("sway", GroundCover.Looks[CoverKind.ShortGrass].Sways);
            // Sets the same 0.3 sway height again, so it no longer rests on the value Grass
            // writes.
            moss.SetShaderParameter("sway_height", 0.3f);
            // The short grass material stored after its sway settings.
            _materials[CoverKind.ShortGrass] = moss;
            // The dandelion photograph with a very low sway height, so the whole rosette moves
            // nearly alike.
            _materials[CoverKind.SwordlikeLeaves] = Foliage("dandelion", GroundCover.Looks[CoverKind.SwordlikeLeaves].Sways, 0.1f, 0.8f, 0.95f, new Color(1f, 1f, 0.92f, 1f), 0.35f, 0.3f);
            // The weed photograph, swaying fully from 0.07 up.
            _materials[CoverKind.Weed] = Foliage("weed", GroundCover.Looks[CoverKind.Weed].Sways, 0.07f, 0.65f, 0.85f, new Color(0.95f, 1f, 0.85f, 1f), 0.35f, 0.25f);
            // Sway 0 makes the shader skip the wind block entirely, so fallen leaves lie still;
            // they are still parted round bodies.
            var leaves = Foliage("leaves", 0f, 1f, 0.25f, 0.75f, new Color(1f, 1f, 1f, 1f), 0.3f, 0.15f)!;
            // Switches the fragment stage to the fallen-leaf branch: brown grading, damp leaves
            // from UV2.y, darker undersides.
            leaves.SetShaderParameter("dead_leaves", true);
            // Relief from the photograph's normal map, used only while has_leaf_normal is true.
            leaves.SetShaderParameter("leaf_normal", Texture("leaves_normal.jpg"));
            // Without this flag the shader skips the normal map and its screen-space tangents.
            leaves.SetShaderParameter("has_leaf_normal", true);
            // Scales the normal map's tilt before its z is rebuilt, so 0.8 flattens the relief a
            // little.
            leaves.SetShaderParameter("leaf_bump", 0.8f);
            // A root shade of 1 turns off the darkening at the foot, which suits leaves lying
            // flat.
            leaves.SetShaderParameter("root_shade", 1f);
            // Sets the roughness of dry leaves; damp ones blend toward 0.35 in the shader.
            leaves.SetShaderParameter("rough", 0.8f);
            // The leaves material stored with all its settings.
            _materials[CoverKind.Leaves] = leaves;

            // Plant arguments: foot, tip and head colours, height, normal lean, translucency; the
            // sway height becomes 0.85 of the height.
            _materials[CoverKind.Algae] = Plant(CoverKind.Algae, new Color(0.36f, 0.4f, 0.22f, 1f), new Color(0.66f, 0.58f, 0.36f, 1f),
                new Color(0.3f, 0.2f, 0.12f, 1f), 1.4f, 0.3f, 0.25f);
            // Named grapeVine but stored under BurgundyStalks; it is a code-made plant with a low
            // height of 0.3.
            var grapeVine = Plant(CoverKind.BurgundyStalks, new Color(0.36f, 0.44f, 0.36f, 1f), new Color(0.62f, 0.36f, 0.3f, 1f),
                new Color(0.5f, 0.5f, 0.4f, 1f), 0.3f, 0.1f, 0.1f)!;
            // Sets BurgundyStalks' roughness to 0.5, glossier than the shader's default of 0.75.
            grapeVine.SetShaderParameter("rough", 0.5f);
            // The burgundy stalks material stored after its roughness is set.
            _materials[CoverKind.BurgundyStalks] = grapeVine;
            // Trimmed arguments: foot, tip, first and second head colour, height, roughness;
            // plants alternate between the two heads by tone.
            _materials[CoverKind.Sugarcane] = Trimmed(CoverKind.Sugarcane, new Color(0.14f, 0.22f, 0.11f, 1f), new Color(0.27f, 0.38f, 0.18f, 1f),
                new Color(0.92f, 0.12f, 0.58f, 1f), new Color(0.98f, 0.36f, 0.08f, 1f), 0.3f, 0.4f);
            // Same as Sugarcane, with a rougher surface of 0.55.
            _materials[CoverKind.Lavender] = Trimmed(CoverKind.Lavender, new Color(0.19f, 0.3f, 0.14f, 1f), new Color(0.31f, 0.43f, 0.2f, 1f),
                new Color(0.66f, 0.34f, 0.94f, 1f), new Color(0.97f, 0.95f, 0.99f, 1f), 0.3f, 0.55f);
            // No palette, so Sprouts' flowers fall back to the shader's default head_colour;
            // head_colour_2 stays below 0 and is unused.
            _materials[CoverKind.Sprouts] = Fruited(CoverKind.Sprouts, 0.6f);
            // Four head colours; each plant picks one by int(fract(tone * 7.31) * 4).
            _materials[CoverKind.Succulents] = Fruited(CoverKind.Succulents, 1.2f, new[]
            {
                new Color(0.86f, 0.12f, 0.08f, 1f), new Color(0.98f, 0.48f, 0.06f, 1f), new Color(1f, 0.8f, 0.12f, 1f), new Color(0.9f, 0.2f, 0.1f, 1f),
            });
            // A six-colour palette, as many as the shader's head_palette holds.
            _materials[CoverKind.MarshStalks] = Fruited(CoverKind.MarshStalks, 1.1f, new[]
            {
                new Color(0.88f, 0.1f, 0.1f, 1f), new Color(0.98f, 0.46f, 0.05f, 1f), new Color(1f, 0.82f, 0.12f, 1f),
                new Color(0.95f, 0.36f, 0.62f, 1f), new Color(0.58f, 0.22f, 0.78f, 1f), new Color(0.92f, 0.16f, 0.36f, 1f),
            });
            // Tulips start as Fruited with a very low sway height; the lines below change much of
            // the look.
            var tulips = Fruited(CoverKind.Tulips, 0.05f, new[]
            {
                new Color(0.94f, 0.93f, 0.88f, 1f), new Color(0.93f, 0.74f, 0.8f, 1f), new Color(0.95f, 0.88f, 0.58f, 1f),
            });
            // Overrides the 0.85 saturation Fruited sets.
            tulips.SetShaderParameter("saturation", 0.85f);
            // Brighter than any other foliage here.
            tulips.SetShaderParameter("brightness", 1.5f);
            // Overrides the tint Fruited sets for the tulips.
            tulips.SetShaderParameter("tint", new Vector3(0.85f, 1f, 0.72f));
            // Leans the tulips' normals further up than Fruited's 0.3.
            tulips.SetShaderParameter("normal_up", 0.7f);
            // Glossier than Fruited's 0.42.
            tulips.SetShaderParameter("rough", 0.3f);
            // More glint than Fruited's 0.5.
            tulips.SetShaderParameter("specular", 0.6f);
            // Turns off the normal map that Fruited turned on.
            tulips.SetShaderParameter("has_leaf_normal", false);
            // No darkening at the foot for tulips.
            tulips.SetShaderParameter("root_shade", 1f);
            // The tulips material stored after the overrides.
            _materials[CoverKind.Tulips] = tulips;
            // A grass graded 70% toward this colour.
            var redPurple = Recoloured(Grass(new Color(0.85f, 1f, 0.8f, 1f), 0.8f, 0.9f, 0.2f, 0f)!,
                new Color(0.27f, 0.38f, 0.15f, 1f), 0.7f);
            // Like ShortGrass, swaps Grass's shared sway for this kind's own.
            redPurple.SetShaderParameter("sway", GroundCover.Looks[CoverKind.RedPurpleGrass].Sways);
            // The red-purple grass material stored.
            _materials[CoverKind.RedPurpleGrass] = redPurple;
            // A pale code-made plant whose heads glow at night.
            var grapeLeaves = Plant(CoverKind.GrapeLeaves, new Color(0.74f, 0.72f, 0.62f, 1f), new Color(0.78f, 0.76f, 0.66f, 1f),
                new Color(0.8f, 0.86f, 0.72f, 1f), 1f, 0.3f, 0.3f)!;
            // With plain set by Plant, emission is multiplied by step(0.5, UV.x), so only the
            // heads glow.
            grapeLeaves.SetShaderParameter("night_colour", Rgb(new Color(0.45f, 0.95f, 0.55f, 1f)));
            // The grape leaves material stored after its glow colour is set.
            _materials[CoverKind.GrapeLeaves] = grapeLeaves;

            // Stone arguments: light and dark colour by tone, how mossy the tops are, the moss
            // colour, and the photographed set.
            _materials[CoverKind.GrayRocks] = Stone(new Color(0.38f, 0.38f, 0.36f, 1f), new Color(0.26f, 0.26f, 0.25f, 1f), mossy: 0.85f, topColour: new Color(0.27f, 0.31f, 0.17f, 1f));
            // The grey rock photograph with sandier colours and a pale top colour.
            _materials[CoverKind.SandyRocks] = Stone(new Color(0.46f, 0.45f, 0.42f, 1f), new Color(0.33f, 0.32f, 0.3f, 1f), mossy: 0.9f,
                topColour: new Color(0.62f, 0.62f, 0.5f, 1f), set: "gray_rocks");
            // A mossy value of 0 makes the shader skip the moss step, so the black top colour is
            // never seen.
            _materials[CoverKind.WetRocks] = Stone(new Color(0.56f, 0.4f, 0.31f, 1f), new Color(0.38f, 0.26f, 0.21f, 1f), 0f, new Color(0f, 0f, 0f, 1f), "rock_08");
            // Dark stones off the same set as WetRocks, made glossy below.
            var pitch = Stone(new Color(0.2f, 0.19f, 0.19f, 1f), new Color(0.09f, 0.085f, 0.085f, 1f), 0f, new Color(0f, 0f, 0f, 1f), "rock_08")!;
            // Low roughness to go with the high shine.
            pitch.SetShaderParameter("rough", 0.12f);
            // High specular for the pitch stones' glossy look.
            pitch.SetShaderParameter("shine", 0.9f);
            // The pitch stones material stored after the gloss settings.
            _materials[CoverKind.PitchStones] = pitch;
            // The grey set with a yellowish top colour.
            _materials[CoverKind.BeachPebbles] = Stone(new Color(0.42f, 0.4f, 0.36f, 1f), new Color(0.3f, 0.28f, 0.26f, 1f), mossy: 0.9f,
                topColour: new Color(0.68f, 0.6f, 0.22f, 1f), set: "gray_rocks");
            // Moss keeps a fifth of the photograph's own colour; the rest follows its brightness
            // only.
            _materials[CoverKind.Moss] = Moss(new Color(0.3f, 0.34f, 0.2f, 1f), new Color(0.19f, 0.23f, 0.13f, 1f), own: 0.2f);
            // Almost all of the photograph's own colour dropped, so the two greys set the look.
            _materials[CoverKind.RedMoss] = Moss(new Color(0.56f, 0.58f, 0.52f, 1f), new Color(0.4f, 0.43f, 0.37f, 1f), own: 0.05f);
            // Ember-moss: its lighter specks glow if night_colour is ever set; emission on moss
            // follows smoothstep(0.08, 0.2, lum).
            var emberMoss = Moss(new Color(0.4f, 0.42f, 0.22f, 1f), new Color(0.46f, 0.24f, 0.14f, 1f), own: 0.3f);
            // Sets the ember moss's roughness to 0.55, below Moss's 0.95.
            emberMoss.SetShaderParameter("rough", 0.55f);
            // Ember moss shine raised from the shader's 0.4 default.
            emberMoss.SetShaderParameter("shine", 0.55f);
            // Ember moss photograph repeated 2 times per unit instead of Moss's 1.2.
            emberMoss.SetShaderParameter("repeats", 2f);
            // The ember moss material stored after its overrides.
            _materials[CoverKind.EmberMoss] = emberMoss;
            // Without own, the moss is coloured only by the photograph's brightness times its two
            // colours.
            var cave = Moss(new Color(0.36f, 0.18f, 0.12f, 1f), new Color(0.24f, 0.12f, 0.09f, 1f));
            // Orange glow, limited by the moss emission rule to the lighter specks.
            cave.SetShaderParameter("night_colour", Rgb(new Color(1f, 0.32f, 0.06f, 1f)));
            // The cave moss material stored after its glow colour is set.
            _materials[CoverKind.CaveMoss] = cave;
            // Shape 2: the bark photograph along UV, repeated 2.5 times along v; only a tenth of
            // its own colour kept.
            _materials[CoverKind.Twigs] = Solid(2, Texture("bark_willow_02", "colour.jpg"), new Color(0.36f, 0.34f, 0.31f, 1f), new Color(0.21f, 0.19f, 0.17f, 1f), 0.1f, 2.5f);
            // Same bark photograph, much paler colours and less of its own colour.
            _materials[CoverKind.BareWood] = Solid(2, Texture("bark_willow_02", "colour.jpg"), new Color(0.62f, 0.6f, 0.56f, 1f), new Color(0.48f, 0.46f, 0.42f, 1f), 0.05f, 2.5f);
            // Shape 3 with no photograph, darkened toward the foot over the lowest 0.25 units.
            _materials[CoverKind.Shells] = Made(new Color(0.86f, 0.8f, 0.72f, 1f), new Color(0.7f, 0.62f, 0.55f, 1f), rough: 0.45f, shine: 0.5f, height: 0.25f);
            // Near-mirror surface; a bluish glow at night across the whole model, since shape 3
            // has no emission mask.
            var crystals = Made(new Color(0.78f, 0.82f, 0.84f, 1f), new Color(0.6f, 0.66f, 0.7f, 1f), rough: 0.08f, shine: 0.9f, height: 1f)!;
            // Bluish night glow applied across the whole crystal.
            crystals.SetShaderParameter("night_colour", Rgb(new Color(0.18f, 0.32f, 0.4f, 1f)));
            // The crystals material stored after its glow colour is set.
            _materials[CoverKind.Crystals] = crystals;
            // Yellowish, very rough, with only a 0.05-unit dark band at the foot.
            _materials[CoverKind.Lichen] = Made(new Color(0.6f, 0.55f, 0.26f, 1f), new Color(0.46f, 0.41f, 0.18f, 1f), rough: 0.9f, shine: 0.3f, height: 0.05f);
            // Near-white, with a darker band 0.3 units high.
            _materials[CoverKind.GreyLichen] = Made(new Color(0.9f, 0.89f, 0.87f, 1f), new Color(0.8f, 0.79f, 0.76f, 1f), rough: 0.35f, shine: 0.6f, height: 0.3f);
            // Any glow recorded before the materials existed was never written to them, so the
            // next SetNightGlow must pass its change check.
            _glow = -1f;
            // Ends Load; the local builders below are only called from above.
            return;

            // A photographed plant: its colour and alpha maps, how it sways and how it is coloured and lit.
            ShaderMaterial Foliage(string name, float sway, float swayHeight, float saturation, float brightness, Color tint, float normalUp, float translucency)
            {
                // Each material is new, but all of them share the one compiled plant shader.
                var material = new ShaderMaterial { Shader = foliage };
                // The photograph sets follow a naming scheme: name_colour.jpg and name_alpha.png
                // under textures/cover.
                material.SetShaderParameter("colour_map", Texture(name + "_colour.jpg"));
                // The cutout mask; the fragment stage boosts it on smaller mip levels so far
                // blades don't vanish.
                material.SetShaderParameter("alpha_map", Texture(name + "_alpha.png"));
                // Tip movement in metres for a 1 m model at full gusts; 0 turns sway off.
                material.SetShaderParameter("sway", sway);
                // The model-space height from which a plant sways fully and is parted fully.
                material.SetShaderParameter("sway_height", swayHeight);
                // 0 gives the photograph's brightness only and 1 its own colour.
                material.SetShaderParameter("saturation", saturation);
                // Multiplies the graded colour, except on parts made in code.
                material.SetShaderParameter("brightness", brightness);
                // Alpha is dropped; the shader takes the tint as three channels.
                material.SetShaderParameter("tint", new Vector3(tint.R, tint.G, tint.B));
                // 0 keeps the face's own normal and 1 lights it as the ground under it.
                material.SetShaderParameter("normal_up", normalUp);
                // Backlight is the final albedo times this.
                material.SetShaderParameter("translucency", translucency);
                // Every plant material gets the card pictures, though only models whose instance
                // alpha is under 0.9 use them.
                material.SetShaderParameter("card_rects", CardRects);
                // The width-for-height factor applied to each card's vertices.
                material.SetShaderParameter("card_aspect", CardAspects);
                // Returns the material with every base setting written.
                return material;
            }

            // The grasses, off the grass photograph: dryness mixes in the dry photograph by the plant's tone, dryFloor dries every
            // blade at least that much.
            ShaderMaterial Grass(Color tint, float saturation, float brightness, float dryness, float dryFloor = 0f)
            {
                // All grasses share the grass photograph, CoverKind.Grass's sway, a 0.25 sway
                // height, a 0.55 normal lean and 0.3 translucency.
                var material = Foliage("grass", GroundCover.Looks[CoverKind.Grass].Sways, 0.25f, saturation, brightness, tint, 0.55f, 0.3f)!;
                // The dry version of the grass photograph.
                material.SetShaderParameter("dry_map", Texture("grass_dry.jpg"));
                // Lets the shader sample dry_map.
                material.SetShaderParameter("has_dry", true);
                // Dryness by tone: none up to tone 0.45, the full amount from 0.95.
                material.SetShaderParameter("dryness", dryness);
                // The least share of the dry photograph on every blade; the larger of this and the
                // tone rule is used.
                material.SetShaderParameter("dry_floor", dryFloor);
                // A taller dark band at the foot than the shader default.
                material.SetShaderParameter("root_height", 0.08f);
                // Returns the grass material.
                return material;
            }

            // A plant made in code without a photograph, coloured from its foot to its tip and its head.
            ShaderMaterial Plant(CoverKind kind, Color foot, Color tip, Color head, float height, float normalUp, float translucency)
            {
                // Starts from the shrub set only to get the shared foliage settings; both maps are
                // cleared next.
                var material = Foliage("shrub", GroundCover.Looks[kind].Sways, height * 0.85f, 1f, 1f, new Color(1f, 1f, 1f, 1f), normalUp, translucency)!;
                // The plain branch replaces the colour entirely, so the photograph is dropped.
                material.SetShaderParameter("colour_map", default(Variant));
                // An unset alpha_map reads white through its hint_default_white, so plain models
                // stay fully opaque.
                material.SetShaderParameter("alpha_map", default(Variant));
                // Plain models take their colour from height and from UV.x > 0.5 for heads.
                material.SetShaderParameter("plain", true);
                // Colour at the foot.
                material.SetShaderParameter("base_colour", Rgb(foot));
                // Colour reached plain_height up.
                material.SetShaderParameter("tip_colour", Rgb(tip));
                // Flower colour, unless head_colour_2 or a palette is set.
                material.SetShaderParameter("head_colour", Rgb(head));
                // The foot-to-tip gradient spans the full height, while sway reaches full strength
                // at 0.85 of it.
                material.SetShaderParameter("plain_height", height);
                // A milder darkening at the foot than the shader's 0.6.
                material.SetShaderParameter("root_shade", 0.8f);
                // Returns the plain plant material.
                return material;
            }

            // A plant made in code whose heads take two colours, one for every other plant by its tone.
            ShaderMaterial Trimmed(CoverKind kind, Color foot, Color tip, Color head, Color head2, float height, float rough)
            {
                // Trimmed plants are plain plants with a fixed 0.3 normal lean and 0.35
                // translucency.
                var material = Plant(kind, foot, tip, head, height, 0.3f, 0.35f)!;
                // With this at or above 0, tones whose fract(tone * 7.31) exceeds 0.5 take the
                // second head.
                material.SetShaderParameter("head_colour_2", Rgb(head2));
                // Sets roughness directly from the rough argument.
                material.SetShaderParameter("rough", rough);
                // Returns the two-headed plant material.
                return material;
            }

            // A big-leaved plant off the bigleaf photograph, its stalks made in code, its flowers from a palette if given.
            ShaderMaterial Fruited(CoverKind kind, float swayHeight, Color[]? heads = null)
            {
                // Leaves come from the bigleaf photograph; stalks (UV.x = 2) and flowers (UV.x =
                // 3) are coloured in code.
                var material = Foliage("bigleaf", GroundCover.Looks[kind].Sways, swayHeight, 0.85f, 1f, new Color(0.95f, 1f, 0.9f, 1f), 0.3f, 0.4f)!;
                // The bigleaf normal map, for relief on the leaves.
                material.SetShaderParameter("leaf_normal", Texture("bigleaf_normal.jpg"));
                // Turns on the normal-map branch.
                material.SetShaderParameter("has_leaf_normal", true);
                // Relief scaled down a little.
                material.SetShaderParameter("leaf_bump", 0.8f);
                // Glossier than the shader's 0.75 default.
                material.SetShaderParameter("rough", 0.42f);
                // More glint than the shader's 0.35.
                material.SetShaderParameter("specular", 0.5f);
                // Above 1, undersides are greyed by 30% and lightened 1.35 times; the greying
                // applies only when this exceeds 1.001.
                material.SetShaderParameter("underside", 1.35f);
                // Stalk colour at the foot.
                material.SetShaderParameter("base_colour", Rgb(new Color(0.22f, 0.26f, 0.13f, 1f)));
                // Stalk colour toward the top.
                material.SetShaderParameter("tip_colour", Rgb(new Color(0.3f, 0.4f, 0.17f, 1f)));
                // Undoes Plant's 0.85 ratio so the stalk gradient spans the plant: a sway height
                // of 0.6 gives about 0.71.
                material.SetShaderParameter("plain_height", swayHeight / 0.85f);
                // Without a non-empty palette, head_count stays 0 and the single head colour is
                // used.
                if (heads is { Length: > 0 })
                {
                    // Each colour becomes a vec3 with its alpha dropped.
                    material.SetShaderParameter("head_palette", heads.Select(Rgb).ToArray());
                    // The shader picks among exactly this many entries, clamped to the last one.
                    material.SetShaderParameter("head_count", heads.Length);
                }
                // Returns the finished material.
                return material;
            }

            // A solid: its shape (0 stone, 1 moss, 2 twigs, 3 made without a photograph), photograph, colours, how much of the
            // photograph's own colour is kept and how often it repeats.
            ShaderMaterial Solid(int shape, Texture2D? photo, Color light, Color dark, float ownColour, float repeats)
            {
                // Shares the one compiled solid shader.
                var material = new ShaderMaterial { Shader = solid };
                material.SetShaderParameter("shape", shape);
                // A missing photograph becomes an empty Variant, leaving the sampler unset; shape
                // 3 never samples it.
                material.SetShaderParameter("photo", photo is null ? default(Variant) : (Variant)photo);
                // Used at tone 0.
                material.SetShaderParameter("light_colour", Rgb(light));
                // Used at tone 1, with tones between mixed.
                material.SetShaderParameter("dark_colour", Rgb(dark));
                // 0 keeps only the photograph's brightness and 1 its full colour.
                material.SetShaderParameter("own_colour", ownColour);
                // Photograph repeats per model unit; on twigs, only along v.
                material.SetShaderParameter("repeats", repeats);
                // Returns the solid material.
                return material;
            }

            // A stone off a photographed set, its top as mossy as given.
            ShaderMaterial Stone(Color light, Color dark, float mossy, Color topColour, string set = "gray_rocks")
            {
                // Stones keep 15% of the photograph's own colour and repeat it 0.9 times per unit.
                var material = Solid(0, Texture(set, "colour.jpg"), light, dark, 0.15f, 0.9f)!;
                // 0 skips the moss step; higher values cover more of the upward-facing top, more
                // on higher tones.
                material.SetShaderParameter("mossy", mossy);
                // Moss colour on the tops, brightened by the photograph's brightness.
                material.SetShaderParameter("moss_colour", Rgb(topColour));
                // Returns the stone material.
                return material;
            }

            // A moss hummock, coloured by world position so neighbouring hummocks join up.
            ShaderMaterial Moss(Color light, Color dark, float own = 0)
            {
                // One moss photograph set for all mosses, repeated 1.2 times per metre.
                var material = Solid(1, Texture("moss_colour.jpg"), light, dark, own, 1.2f)!;
                // Relief from above, faded out on steep sides by the shader.
                material.SetShaderParameter("photo_normal", Texture("moss_normal.jpg"));
                // Rough by default; ember-moss overrides this.
                material.SetShaderParameter("rough", 0.95f);
                // Returns the moss material.
                return material;
            }

            // A model made in code (shells, crystals, a crust or salt), shaded without a photograph.
            ShaderMaterial Made(Color light, Color dark, float rough, float shine, float height)
            {
                // Shape 3 never reads the photograph, own colour or repeats.
                var material = Solid(3, null, light, dark, 0f, 1f)!;
                // The surface roughness of the model.
                material.SetShaderParameter("rough", rough);
                // The surface specular of the model.
                material.SetShaderParameter("shine", shine);
                // Height over which the foot darkens from 70% to full colour.
                material.SetShaderParameter("plain_height", height);
                // Returns the code-made solid material.
                return material;
            }
        }

        /// <summary>Sets the night glow on every material (0.25 by day, so nothing glows then, to 1 at night); a change under 0.01
        /// is skipped.</summary>
        public void SetNightGlow(float glow)
        {
            // Small changes are skipped to avoid writing every parameter each frame; before Load
            // there are no materials, so only the value is recorded.
            if (Math.Abs(glow - _glow) < 0.01f) return;
            // Records the last glow value.
            _glow = glow;
            // The shader maps 0.25 to no glow and 1 to full glow, so 0.625 gives half.
            foreach (var material in _materials.Values) material.SetShaderParameter("night_glow", glow);
        }

        /// <summary>Sets the graphics level; whether it turned the cover on or off.</summary>
        public bool SetLevel(GraphicsLevel level)
        {
            // Whether cover was drawn before the change.
            bool had = Settings is not null;
            Level = level;
            // Null for a level that draws no cover; the materials then keep their last parameters.
            Settings = GroundCover.For(level);
            if (Settings is not null)
            {
                // The first level that draws cover builds everything; later calls return at once.
                Load();
                foreach (var (kind, material) in _materials)
                {
                    // keep_rule holds full-density distance, least share kept far off, reach (the
                    // level's reach times the kind's) and density.
                    material.SetShaderParameter("keep_rule", new Vector4(Settings.FullTo, Settings.FarKeep, Settings.Reach * GroundCover.Looks[kind].Reach, Settings.Density));
                    // How far out the far versions take over, for this level and kind.
                    material.SetShaderParameter("far_from", GroundCover.FarFrom(Settings, kind));
                }
            }
            // True only when cover turned on or off, not when it changed between two drawing
            // levels.
            return had != (Settings is not null);
        }

        /// <summary>Makes a chunk's multimeshes, one per group of its buffers, none drawn until Update.</summary>
        public CoverChunk Make(CoverBuffers buffers, Vector2 corner)
        {
            // Parent of every part; the caller places it in the tree.
            var node = new Node3D { Name = "Cover" };
            // One part per group that has a mesh.
            var parts = new List<CoverChunk.Part>();
            // Each group of the buffers becomes at most one part.
            foreach (var group in buffers.Groups)
            {
                // Groups whose model was not loaded, or every group before Load, are left out.
                if (!_meshes.TryGetValue((group.Kind, group.Variant), out var mesh)) continue;
                // Each instance in the buffer holds a Transform3D, a colour and custom data, as
                // this format expects; the shaders read the custom data as shrink threshold, tone,
                // flutter phase and reach.
                var multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true, UseCustomData = true, Mesh = mesh,
                    InstanceCount = group.Ranks.Length, Buffer = group.Buffer, VisibleInstanceCount = 0,
                };
                // Shadows and global illumination start off; Update turns shadows on near the
                // player.
                var drawn = new MultiMeshInstance3D
                {
                    Multimesh = multimesh, MaterialOverride = _materials[group.Kind], CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    GIMode = GeometryInstance3D.GIModeEnum.Disabled, Visible = false,
                };
                // Cells 0 to 15 sit in a 4 × 4 grid of 4 m squares: cell 6 is column 2, row 1, at
                // (8, 4).
                var local = group.Cell >= 0 ? new Vector2(group.Cell % 4, group.Cell / 4) * 4f : Vector2.Zero;
                // A group with a cell covers 4 m; one without covers the whole 16 m chunk.
                var size = group.Cell >= 0 ? 4f : 16f;
                // Fixed culling bounds, 1 m larger on each side and 18 m tall from 1 m below, so
                // sway and parting stay inside.
                drawn.CustomAabb = new Aabb(new Vector3(local.X - 1f, -1f, local.Y - 1f), new Vector3(size + 2f, 18f, size + 2f));
                // Adds the multimesh instance under the chunk's node.
                node.AddChild(drawn);
                // The part's square is in world XZ, from the chunk corner plus the cell offset.
                parts.Add(new CoverChunk.Part(group.Kind, group.Variant, group.Ranks, multimesh, drawn,
                    new Rect2(corner + local, new Vector2(size, size)), group.Cell >= 0));
            }
            // Returns the chunk with all its parts.
            return new CoverChunk(node, parts);
        }

        /// <summary>Draws as many of each part's instances as the distance keeps, and casts their shadows near the player.</summary>
        public void Update(CoverChunk chunk, Vector2 player)
        {
            // With no settings, no part is touched.
            if (Settings is not { } look) return;
            foreach (var part in chunk.Parts)
            {
                // The point of the part's square nearest the player, or the player itself when
                // inside.
                var nearestPoint = player.Clamp(part.Square.Position, part.Square.End);
                // The distance is 0 when the player stands inside the square.
                var near = player.DistanceTo(nearestPoint);
                // The distance less a margin, smaller for a cell's square than for a whole chunk's.
                var nearestLeft = Math.Max(0f, near - (part.InCell ? 2.5f : 4f));
                // Zero unless the level draws this kind and variant.
                int keep = 0;
                // Checks whether this level draws this kind and variant.
                if (GroundCover.Draws(look, part.Kind, part.Variant))
                {
                    // The rank threshold this distance keeps, for this level, kind and variant.
                    float d = GroundCover.Keep(nearestLeft, look, part.Kind, part.Variant);
                    // Ranks [0.1, 0.3, 0.6, 0.9] with a threshold of 0.5 keep 2 instances.
                    keep = UpperBound(part.Ranks, d);                        // the ranks before it, by a binary search
                }
                // Engine calls are made only when the count changes.
                if (part.Count != keep)
                {
                    // Records the new count for the next change check and for Listed.
                    part.Count = keep;
                    // Only the first keep instances are drawn, so the buffer must be ordered by
                    // rank.
                    part.Multimesh.VisibleInstanceCount = keep;
                    // A part with nothing to draw is hidden outright.
                    part.Drawn.Visible = keep > 0;
                }
                // Small kinds cast shadows only within the grass shadow distance.
                bool small = part.Kind is CoverKind.Grass or CoverKind.Flower or CoverKind.DryGrass or CoverKind.Clump or CoverKind.DryGrass
                    or CoverKind.DuneGrass or CoverKind.Sphagnum or CoverKind.RedGrass or CoverKind.MeadowGrass or CoverKind.MeadowStems
                    or CoverKind.Dandelion;
                // Kinds that cast shadows use ShadowsTo, small kinds use GrassShadowsTo, and
                // variants of weight 0 never cast; the raw distance is used, without the margin.
                bool casts = keep > 0 && GroundCover.Looks[part.Kind].Weights[part.Variant] > 0f && GroundCover.Looks[part.Kind].CastsShadow ? near < look.ShadowsTo
                    : keep > 0 && GroundCover.Looks[part.Kind].Weights[part.Variant] > 0f && small ? near < look.GrassShadowsTo : false;
                // The cast setting is written only when it changes.
                if (part.Casts != casts) { part.Casts = casts; part.Drawn.CastShadow = casts ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off; }
            }
            // Ends Update; UpperBound is its helper.
            return;

            // How many of a part's instances (ranked by a synced hash) the distance keeps.
            static int UpperBound(float[] ranks, float keep)
            {
                // The empty range gives 0; a threshold above all ranks gives the length.
                int low = 0, high = ranks.Length;
                // Moves low past every rank under keep, so the result is the first rank at or
                // above it.
                while (low < high) { int mid = (low + high) / 2; if (ranks[mid] < keep) low = mid + 1; else high = mid; }
                // Returns the count of ranks below keep.
                return low;
            }
        }

        /// <summary>What the chunks draw of the cover now, for the diagnostics: models, triangles and multimeshes, and the models by kind.</summary>
        public string Listed(IEnumerable<CoverChunk> chunks)
        {
            // Long totals, since counts times triangles can exceed an int.
            long models = 0, triangles = 0;
            // Counts only parts that draw something.
            int multimeshes = 0;
            // Model totals per kind.
            var byKind = new Dictionary<CoverKind, long>();
            // Goes over every part of every chunk.
            foreach (var part in chunks.SelectMany(c => c.Parts))
            {
                // The count Update last set.
                int count = part.Count;
                // Hidden parts are left out of every total.
                if (count <= 0) continue;
                // The mesh used as the key of the triangle cache.
                var mesh = part.Multimesh.Mesh;
                // Each mesh is measured once and then read from the cache.
                if (!_triangles.TryGetValue(mesh, out long each))
                {
                    // Index count divided by 3, summed over surfaces; a mesh that is not an
                    // ArrayMesh counts as 0.
                    each = Enumerable.Range(0, mesh.GetSurfaceCount()).Sum(s => (mesh is ArrayMesh arrayMesh ? arrayMesh.SurfaceGetArrayIndexLen(s) : 0) / 3L);
                    // Stores the triangle count for later calls.
                    _triangles[mesh] = each;
                }
                // Adds the instances drawn by this part.
                models += count;
                // Triangles drawn by this part.
                triangles += count * each;
                // One more multimesh with something drawn.
                multimeshes++;
                // Adds to the kind's running total, starting from 0.
                byKind[part.Kind] = byKind.GetValueOrDefault(part.Kind) + count;
            }
            // For example "1200 models listed, 0.35 M triangles, in 14 multimeshes (grass 900,
            // leaves 300)", with kinds in enum order.
            return Invariant($"{models} models listed, {triangles / 1e6:0.00} M triangles, in {multimeshes} multimeshes (")
                + string.Join(", ", byKind.OrderBy(k => k.Key).Select(k => Invariant($"{k.Key.ToString().ToLowerInvariant()} {k.Value}"))) + ")";
        }

        /// <summary>A model made in code, as an engine mesh.</summary>
        private static ArrayMesh ToMesh(CoverModel model)
        {
            // Godot's surface array, one slot per ArrayType.
            var arrays = new Godot.Collections.Array();
            // Unused slots stay empty.
            arrays.Resize((int)Mesh.ArrayType.Max);
            // Reinterprets the positions in place; both vector types are three floats in the
            // engine's default single-precision build.
            arrays[(int)Mesh.ArrayType.Vertex] = Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector3, Godot.Vector3>(model.Positions.AsSpan()));
            // Normals reinterpreted the same way.
            arrays[(int)Mesh.ArrayType.Normal] = Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector3, Godot.Vector3>(model.Normals.AsSpan()));
            // First UVs; the plant shader reads u values of 2 and 3 as stalk and flower.
            arrays[(int)Mesh.ArrayType.TexUV] = Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector2, Godot.Vector2>(model.Uvs.AsSpan()));
            // The second texture coordinates, where the model has them.
            if (model.Uv2 is { } flags)
                arrays[(int)Mesh.ArrayType.TexUV2] = Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector2, Godot.Vector2>(flags.AsSpan()));
            // Triangle indices, three per triangle.
            arrays[(int)Mesh.ArrayType.Index] = Variant.CreateFrom(model.Indices.AsSpan());
            // The new mesh that receives the surface.
            var mesh = new ArrayMesh();
            // Adds the surface through EngineMeshes rather than calling the mesh directly.
            EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arrays);
            // Returns the finished mesh.
            return mesh;
        }

        /// <summary>A cover texture, by its name under res://textures/cover/.</summary>
        private static Texture2D? Texture(string name) => GD.Load<Texture2D>("res://textures/cover/" + name);

        /// <summary>A photographed set's texture.</summary>
        private static Texture2D? Texture(string set, string map) => GD.Load<Texture2D>($"res://textures/photo/{set}/{map}");

        /// <summary>A colour's red, green and blue, as a shader's vec3.</summary>
        private static Vector3 Rgb(Color c) => new Vector3(c.R, c.G, c.B);
    }
}
