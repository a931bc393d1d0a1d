/*
 * Holds the materials and meshes that near trees, bushes, ground plants and crystals are drawn
 * with, and bakes the picture atlas that far trees are drawn from. Shader sources kept as text are
 * finished by Put, which splices in the shared wind code, the chop marks, the haze and any compile
 * defines. Load then builds every material and mesh at once, the first time any of them is asked
 * for. SetLevel chooses a graphics level's tree settings, and SetNightGlow and SetChop push
 * changing values into the built materials. Bake renders each reference tree off screen, view by
 * view, into colour and normal atlases, then hands them to the pictures material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Brarato.Core.Display;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Godot;
using G = Godot;

namespace Brarato.Client;

/// <summary>Trees as the forest draws them nearby: bark, large leaf cards and swaying sprays over shapes the block mesher
/// can't make. <see cref="SetLevel"/> applies a level's tree settings. <see cref="ToMesh"/> is where an engine mesh is
/// built from a mesher-side one; <see cref="Bake"/> photographs the reference trees for <see cref="Pictures"/>.</summary>
public sealed class TreeView
{
    /// <summary>
    /// Shared GLSL that Put splices in at each WIND marker. blown gives a vertex's wind offset: a
    /// front travelling along the wind and a slower patchiness across it make a gust from 0.25 up
    /// to 1.0. That gust bends the vertex sideways by its sway times tree_sway, and drops it by
    /// 0.15 of the bend's length times sway, so bent tips dip. A fast per-position beat, scaled by
    /// flap and flutter, adds leaf shake. to_linear is the sRGB curve, noise3 is smooth value noise
    /// over hash3, and relief tilts a normal by a normal map, using screen derivatives in place of
    /// tangents.
    /// </summary>
    private const string Wind = """
        uniform float tree_sway = 0.14;
        uniform float flutter = 0.06;
        const vec3 LUMA = vec3(0.2126, 0.7152, 0.0722);

        vec3 blown(vec3 world, float sway, float flap, float time) {
            vec2 wind = normalize(vec2(1.0, 0.35));
            vec2 across = vec2(-wind.y, wind.x);
            float front = 0.5 + 0.5 * sin(dot(world.xz, wind) * 0.42 - time * 1.6);
            float patchy = 0.5 + 0.5 * sin(dot(world.xz, across) * 0.27 + time * 0.45);
            float gust = 0.25 + 0.75 * front * (0.55 + 0.45 * patchy);
            float rock = sin(time * 1.3 + dot(world.xz, vec2(0.31, 0.17)));
            vec2 bend = (wind * gust + across * 0.18 * rock) * sway * tree_sway;
            float beat = sin(time * 6.0 + dot(world, vec3(7.1, 5.3, 6.7))) * (0.5 + gust);
            vec3 shake = vec3(0.6, 1.0, 0.6) * beat * flap * flutter;
            return vec3(bend.x, -0.15 * length(bend) * sway, bend.y) + shake;
        }

        vec3 to_linear(vec3 c) {
            c = clamp(c, 0.0, 1.0);
            return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
        }

        float hash3(vec3 p) {
            return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719))) * 43758.5453);
        }

        float noise3(vec3 p) {
            vec3 i = floor(p);
            vec3 f = fract(p);
            f = f * f * (3.0 - 2.0 * f);
            return mix(
                mix(mix(hash3(i), hash3(i + vec3(1.0, 0.0, 0.0)), f.x), mix(hash3(i + vec3(0.0, 1.0, 0.0)), hash3(i + vec3(1.0, 1.0, 0.0)), f.x), f.y),
                mix(mix(hash3(i + vec3(0.0, 0.0, 1.0)), hash3(i + vec3(1.0, 0.0, 1.0)), f.x), mix(hash3(i + vec3(0.0, 1.0, 1.0)), hash3(i + vec3(1.0, 1.0, 1.0)), f.x), f.y),
                f.z);
        }

        // A normal map's relief on a surface that carries no tangents: its frame from how the texture runs across the
        // screen (seen: the surface's normal, in view space; the map's up is the picture's up, against v).
        vec3 relief(vec3 seen, vec3 at, vec2 uv, vec3 map, float depth) {
            vec3 dp1 = dFdx(at);
            vec3 dp2 = dFdy(at);
            vec2 duv1 = dFdx(uv);
            vec2 duv2 = dFdy(uv);
            vec3 p2 = cross(dp2, seen);
            vec3 p1 = cross(seen, dp1);
            vec3 t = p2 * duv1.x + p1 * duv2.x;
            vec3 b = p2 * duv1.y + p1 * duv2.y;
            float s = inversesqrt(max(max(dot(t, t), dot(b, b)), 1e-24));
            vec2 m = (map.xy * 2.0 - 1.0) * depth;
            float mz = sqrt(max(1.0 - dot(m, m), 0.0));
            return normalize(t * s * m.x - b * s * m.y + seen * mz);
        }
        """;

    /// <summary>Bark from photographs, by layer (the lantern's, the pine's, the willow's and the rest), with its relief,
    /// streaks, rings and moss.</summary>
    private const string BarkShader = """
        shader_type spatial;
        #ifdef BAKE
        render_mode unshaded, world_vertex_coords;
        #else
        render_mode diffuse_burley, specular_schlick_ggx, world_vertex_coords;
        #endif

        uniform sampler2D bark : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D bark_normal : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D streaks : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D pine_bark : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D pine_bark_normal : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D willow_bark : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
        uniform sampler2D willow_bark_normal : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
        // By bark (the lantern's, the pine's, the willow's, the rainforest's red-banded, charred, the banyan's smooth grey,
        // the lodgepole's thin scaly bark, the palm's fibrous brown): how much of the photograph's own colour is kept, its
        // mean lightness, the least lightness the bark is graded to, how much of the block's hue it takes, and how often it
        // repeats up the trunk (per 0.9 m).
        const float OWN_COLOURS[8] = { 0.55, 0.8, 0.8, 0.35, 0.25, 0.12, 0.6, 0.5 };
        const float PHOTO_MEANS[8] = { 0.3, 0.097, 0.0407, 0.3, 0.097, 0.3, 0.097, 0.0407 };
        const float FLOORS[8] = { 0.0, 0.07, 0.05, 0.0, 0.012, 0.1, 0.34, 0.1 };
        const float HUE_KEEPS[8] = { 1.0, 0.35, 0.35, 0.55, 0.5, 0.0, 0.0, 0.0 };
        const float REPEATS[8] = { 1.0, 0.5, 0.55, 1.0, 0.6, 0.8, 0.7, 0.9 };
        uniform float streak_mean = 0.1;
        // A test (--tree-bark=before): every tree in the first bark, unshaded, as all were drawn before the bark's alpha was
        // fixed (ChunkMesher.BarkAlpha), to compare.
        uniform bool bark_as_before = false;
        uniform float streak_amount = 0.6;
        uniform float bump = 1.0;

        varying vec4 tint;
        varying vec3 world_normal;
        varying vec3 still;
        // How mossy the bark is from the ground up (0 to 1), in sixteenths in the whole part of its flutter (ChunkMesher's Shape.Moss).
        varying float moss_up;

        // HAZE
        WIND
        CHOPS

        void vertex() {
            still = VERTEX;
            float sixteenths = floor(UV2.y);
            moss_up = sixteenths / 15.0;
        #ifndef BAKE
            VERTEX += blown(VERTEX, UV2.x, UV2.y - sixteenths, TIME);
        #endif
            tint = COLOR;
            world_normal = NORMAL;
        }

        void fragment() {
            // Which bark and its shade, an eighth each in the alpha (ChunkMesher.BarkAlpha).
            float eighths = tint.a * 8.0;
            int layer = clamp(int(floor(eighths)), 0, 7);
            float shade = clamp((eighths - float(layer) - 0.05) / 0.9, 0.0, 1.0);
            if (bark_as_before) {
                layer = 0;
                shade = 1.0;
            }
            vec2 uv = UV * vec2(1.0, REPEATS[layer]);
            vec2 gx = dFdx(uv);
            vec2 gy = dFdy(uv);
            vec3 photo;
            vec3 map;
            if (layer == 1 || layer == 4 || layer == 6) {
                photo = textureGrad(pine_bark, uv, gx, gy).rgb;
                map = textureGrad(pine_bark_normal, uv, gx, gy).rgb;
            } else if (layer == 2 || layer == 7) {
                photo = textureGrad(willow_bark, uv, gx, gy).rgb;
                map = textureGrad(willow_bark_normal, uv, gx, gy).rgb;
            } else {
                photo = textureGrad(bark, uv, gx, gy).rgb;
                map = textureGrad(bark_normal, uv, gx, gy).rgb;
            }

            float lum = dot(photo, LUMA);
            vec3 own = to_linear(tint.rgb);
            float own_lum = max(dot(own, LUMA), 1e-4);
            vec3 c = mix(vec3(lum), photo, OWN_COLOURS[layer]) * max(own_lum, FLOORS[layer]) / PHOTO_MEANS[layer]
                * mix(vec3(1.0), own / own_lum, HUE_KEEPS[layer]);

            // The banyan's grey-brown bark, warm (the shade under its crown is bluish), its speckle softened.
            if (layer == 5) {
                c = mix(c, vec3(dot(c, LUMA)), 0.4) * vec3(0.95, 0.88, 0.78);
            }

            // Red-banded: rings round the trunk of their own widths, redder and darker by turns, a little uneven; muted, a
            // reddish brown (the designer's, 2026-11-10).
            float ringed = 0.0;
            if (layer == 3) {
                float rings = noise3(still * vec3(0.9, 7.0, 0.9)) * 0.75 + noise3(still * vec3(3.0, 19.0, 3.0)) * 0.25;
                ringed = smoothstep(0.42, 0.62, rings);
                c *= mix(vec3(1.08, 0.94, 0.86), vec3(0.64, 0.58, 0.54), ringed);
            }

            // The palm's: a fibrous brown (the willow's photograph, its stringy grain), ringed by old leaf scars (the
            // designer's, 2026-11-10: "brown trunks").
            if (layer == 7) {
                c = mix(vec3(lum), photo, OWN_COLOURS[7]) / PHOTO_MEANS[7] * to_linear(vec3(0.40, 0.34, 0.27));
                float scars = noise3(still * vec3(0.7, 13.0, 0.7)) * 0.8 + noise3(still * vec3(4.0, 31.0, 4.0)) * 0.2;
                ringed = smoothstep(0.5, 0.66, scars);
                c *= mix(1.08, 0.7, ringed);
            }

            // Soft, patchy streaks over the pale mottle: cream, grey-green, ochre and salmon, now and then a strip of rust.
            float band = noise3(still * vec3(2.6, 0.28, 2.6)) * 0.6 + noise3(still * vec3(8.0, 0.8, 8.0)) * 0.4;
            float streak = smoothstep(0.55, 0.74, band) * streak_amount * (layer == 0 ? 1.0 : 0.0);
            float which = noise3(still * vec3(0.9, 0.15, 0.9) + vec3(17.0, 3.0, 5.0));
            vec3 cream = to_linear(vec3(0.80, 0.77, 0.66));
            vec3 sage = to_linear(vec3(0.60, 0.64, 0.54));
            vec3 ochre = to_linear(vec3(0.74, 0.60, 0.40));
            vec3 salmon = to_linear(vec3(0.76, 0.58, 0.50));
            vec3 rust = to_linear(vec3(0.60, 0.38, 0.30));
            vec3 hue = mix(mix(cream, sage, smoothstep(0.2, 0.4, which)), mix(ochre, salmon, smoothstep(0.62, 0.8, which)), smoothstep(0.4, 0.6, which));
            hue = mix(hue, rust, smoothstep(0.9, 0.95, noise3(still * vec3(1.7, 0.12, 1.7) + vec3(3.0))));
            vec3 under = texture(streaks, UV * vec2(1.0, 1.3) + vec2(0.37, 0.0)).rgb;
            vec3 streaked = hue * mix(1.0, dot(under, LUMA) / streak_mean, 0.45) * dot(c, LUMA) / max(dot(hue, LUMA), 1e-3);
            c = mix(c, streaked, streak);

            // The rainforest's trunks (the fan giants' and the banyans') green with moss and small growth in patches, most
            // on their upper sides and in the bark's hollows; and on its trees moss creeping up from the ground, thickest at
            // the foot, its top edge ragged and patchy, higher on the shaded north side (the designer's, 2026-11-10).
            float mossy = 0.0;
            if (layer == 3 || layer == 5) {
                float patches = noise3(still * vec3(1.4, 0.6, 1.4)) * 0.65 + noise3(still * vec3(5.0, 3.0, 5.0)) * 0.35;
                mossy = smoothstep(0.55, 0.72, patches) * (0.45 + 0.55 * clamp(world_normal.y * 2.0 + 0.6, 0.0, 1.0));
                mossy = max(mossy, smoothstep(0.8, 0.97, 1.0 - lum / PHOTO_MEANS[layer]) * 0.4);
            }
            if (moss_up > 0.0) {
                float ragged = noise3(still * vec3(1.6, 0.7, 1.6) + vec3(7.0)) * 0.6 + noise3(still * vec3(6.0, 2.5, 6.0)) * 0.4;
                float north = clamp(-world_normal.z * 0.5 + 0.5, 0.0, 1.0);
                float creep = moss_up + (ragged - 0.5) * 0.9 + (north - 0.5) * 0.45 + (1.0 - lum / PHOTO_MEANS[layer]) * 0.2;
                mossy = max(mossy, smoothstep(0.35, 0.6, creep));
            }
            // The moss over the bark's own relief (its light and shade), so it reads as growing on it.
            vec3 moss = to_linear(vec3(0.27, 0.36, 0.14)) * (0.75 + 0.5 * noise3(still * 22.0)) * mix(0.85, 1.1, noise3(still * vec3(3.0)))
                * mix(1.0, clamp(lum / PHOTO_MEANS[layer], 0.4, 1.5), 0.6);
            c = mix(c, moss, mossy * 0.8);

            ALBEDO = chopped(c * shade, still, world_normal, CAMERA_POSITION_WORLD);
        #ifdef BAKE_NORMAL
            ALBEDO = normalize(world_normal) * 0.5 + 0.5;
        #endif
        #ifndef BAKE
            ROUGHNESS = layer == 4 ? mix(0.55, 0.9, smoothstep(0.02, 0.08, lum)) : mix(mix(0.88, 0.7, streak), 0.95, mossy);
            SPECULAR = 0.3;
            vec3 seen = normalize((VIEW_MATRIX * vec4(world_normal, 0.0)).xyz);
            NORMAL = relief(seen, VERTEX, uv, map, bump);
            FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
        #endif
        }
        """;

    /// <summary>Leaf cards cut out by a photograph's mask, its colour graded to the block's tint, lit a little round
    /// and through from behind, faded near the eye where asked.</summary>
    private const string LeafShader = """
        shader_type spatial;
        #ifdef BAKE
        render_mode unshaded, cull_disabled, world_vertex_coords;
        #else
        render_mode cull_disabled, world_vertex_coords;
        #endif

        uniform sampler2D colour_map : source_color, filter_linear_mipmap_anisotropic, repeat_disable;
        uniform sampler2D alpha_map : hint_default_white, filter_linear_mipmap, repeat_disable;
        uniform float alpha_cut = 0.5;
        uniform float photo_mean = 0.2;
        uniform float own_colour = 0.25;
        uniform float saturation = 0.75;
        uniform float brightness = 1.15;
        uniform float translucency = 0.35;
        uniform vec3 glow_tint = vec3(0.5, 1.0, 0.62);
        // How far leaves redden towards the foot of a hanging twig (a great weeper's), by how far down it they hang.
        uniform float tip_redden = 0.0;
        // Leaves this near the eye (metres) fade out, dithered, from none at half of it: a weeper's curtains, walked
        // through, never a flat strip filling the view.
        uniform float near_fade = 0.0;

        varying vec4 tint;
        varying vec3 world_normal;
        varying float lightness;
        varying float hang;

        // HAZE
        WIND

        void vertex() {
        #ifdef INSTANCED
            float sway = INSTANCE_CUSTOM.w;
            float flap = UV2.y;
            world_normal = normalize(normalize(NORMAL) * 0.45 + INSTANCE_CUSTOM.xyz * 0.55);
            lightness = UV2.x;
            hang = UV2.y;
        #else
            float sway = UV2.x;
            float flap = UV2.y;
            world_normal = normalize(NORMAL);
            lightness = 1.0;
            hang = 0.0;
        #endif
            tint = COLOR;
        #ifndef BAKE
            VERTEX += blown(VERTEX, sway, flap, TIME);
        #endif
        }

        void fragment() {
            // Coverage kept in the smaller copies of the mask, which otherwise thin a leaf until it's gone far off.
            vec2 size = vec2(textureSize(alpha_map, 0));
            vec2 ddx = dFdx(UV * size);
            vec2 ddy = dFdy(UV * size);
            float mip = max(0.0, 0.5 * log2(max(dot(ddx, ddx), dot(ddy, ddy))));
            ALPHA = texture(alpha_map, UV).r * (1.0 + 0.2 * mip);
            ALPHA_SCISSOR_THRESHOLD = alpha_cut;
            ALPHA_ANTIALIASING_EDGE = 0.3;
            ALPHA_TEXTURE_COORDINATE = UV * size;
        #ifndef BAKE
            if (near_fade > 0.0 && smoothstep(near_fade * 0.5, near_fade, length(VERTEX)) < fract(52.9829189 * fract(dot(FRAGCOORD.xy, vec2(0.06711056, 0.00583715))))) {
                discard;
            }
        #endif

            vec3 photo = texture(colour_map, UV).rgb;
            float lum = dot(photo, LUMA);
            vec3 c;
            if (lightness < 0.01 || dot(tint.rgb, vec3(1.0)) < 0.01) {
                c = mix(vec3(lum), photo, 0.7) * 0.75;
            } else {
                vec3 target = to_linear(tint.rgb) * lightness;
                float target_lum = max(dot(target, LUMA), 1e-4);
                vec3 own = mix(vec3(lum), photo, saturation) * target_lum / photo_mean;
                c = mix(target * lum / photo_mean, own, own_colour) * brightness;
            }

            c = mix(c, vec3(max(c.r, c.g) * 0.92, c.g * 0.2, c.b * 0.45), smoothstep(0.4, 4.0, hang) * tip_redden);
            c *= tint.a;
            ALBEDO = c;
        #ifdef BAKE_NORMAL
            ALBEDO = world_normal * 0.5 + 0.5;
        #endif
        #ifndef BAKE
            ROUGHNESS = 0.72;
            SPECULAR = 0.18;
            NORMAL = normalize((VIEW_MATRIX * vec4(world_normal, 0.0)).xyz);
            FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
        #endif
        }

        #ifndef BAKE
        void light() {
            // The light falling on a leaf, its warmth cooled (so a crown facing the warm second sun stays green), wrapped a
            // little round it; through the leaf from behind, greener and cooler still, most looking towards the light.
            vec3 lc = LIGHT_COLOR * ATTENUATION / PI;
            float l = dot(lc, LUMA);
            vec3 cool = mix(lc, vec3(l) * vec3(0.9, 1.0, 0.94), 0.6);
            float ndl = dot(NORMAL, LIGHT);
            DIFFUSE_LIGHT += cool * clamp((ndl + 0.35) / 1.35, 0.0, 1.0);
            float behind = clamp(-ndl, 0.0, 1.0);
            float towards = pow(clamp(dot(VIEW, -LIGHT), 0.0, 1.0), 2.0);
            DIFFUSE_LIGHT += vec3(l) * glow_tint * translucency * (0.35 + 0.65 * towards) * (0.4 + 0.6 * behind);
            vec3 h = normalize(VIEW + LIGHT);
            SPECULAR_LIGHT += cool * pow(clamp(dot(NORMAL, h), 0.0, 1.0), 24.0) * 0.05 * clamp(ndl * 3.0, 0.0, 1.0);
        }
        #endif
        """;

    /// <summary>Berries, caps, canes, blades, bulbs, pods, weed, reeds and moss, each shaded by its part; those that glow
    /// do so by night.</summary>
    private const string NaturalShader = """
        shader_type spatial;
        render_mode diffuse_burley, specular_schlick_ggx;

        uniform float night_glow = 0.0;

        varying vec4 base;
        varying float part;
        varying float along;
        varying vec3 world_position;

        // HAZE
        WIND

        void vertex() {
            base = COLOR;
            part = UV2.x;
            along = UV2.y;
            world_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
        }

        void fragment() {
            int kind = int(part + 0.5);
            vec3 col = to_linear(base.rgb);
            float glow = max(base.a, 0.0) * max(night_glow - 0.25, 0.0) / 0.75;
            vec3 n = normalize(NORMAL);
            vec3 v = normalize(-VERTEX);
            float rim = pow(1.0 - clamp(dot(n, v), 0.0, 1.0), 3.0);
            if (kind == 0) {
                ALBEDO = col * 0.7;
                ROUGHNESS = 0.18;
                SPECULAR = 0.65;
                BACKLIGHT = col * 0.5;
            } else if (kind == 1) {
                // Matt and a little velvety: fine fibres, a darker crown, a soft sheen at the edge of the view.
                float fibres = 0.94 + 0.06 * sin(UV.x * 6.2832 * 70.0 + noise3(world_position * 60.0) * 6.0);
                float scales = smoothstep(0.74, 0.82, noise3(world_position * 140.0)) * (1.0 - smoothstep(0.2, 0.6, UV.y));
                float blotch = noise3(world_position * 18.0);
                vec3 crown = col * mix(0.62, 1.05, smoothstep(0.0, 0.85, UV.y)) * (0.9 + 0.2 * blotch);
                ALBEDO = mix(crown * fibres, col * 1.2, scales * 0.5);
                ROUGHNESS = 0.9;
                SPECULAR = 0.08;
                RIM = 0.55;
                RIM_TINT = 0.4;
                BACKLIGHT = col * mix(0.2, 0.7, UV.y);
                EMISSION = col * glow * (0.25 + 1.4 * smoothstep(0.6, 1.0, UV.y) + 0.8 * rim);
            } else if (kind == 6) {
                // A bramble's cane: purple-red towards its foot (its colour), its last third fresh green, a waxy sheen.
                vec3 green = to_linear(vec3(0.42, 0.56, 0.24));
                ALBEDO = mix(col, green, smoothstep(0.5, 0.9, along)) * (0.9 + 0.1 * noise3(world_position * 30.0));
                ROUGHNESS = 0.42;
                SPECULAR = 0.4;
            } else if (kind == 7) {
                // A leaf blade or green stalk: matt, a little lighter along its middle, lit through.
                ALBEDO = col * (0.85 + 0.2 * (1.0 - abs(UV.x * 2.0 - 1.0))) * (0.92 + 0.08 * noise3(world_position * 20.0));
                ROUGHNESS = 0.7;
                SPECULAR = 0.2;
                BACKLIGHT = col * 0.6;
            } else if (kind == 8) {
                // A bulb: waxy, its ribs a little paler, lit through towards its edges.
                ALBEDO = col * (0.9 + 0.15 * noise3(world_position * 24.0));
                ROUGHNESS = 0.3;
                SPECULAR = 0.55;
                RIM = 0.4;
                RIM_TINT = 0.6;
                BACKLIGHT = col * 0.55;
            } else if (kind == 9) {
                // Fleshy stems and pods: smooth and waxy, a faint blush and mottle, a little lit through.
                ALBEDO = col * (0.85 + 0.25 * noise3(world_position * vec3(9.0, 3.0, 9.0)));
                ROUGHNESS = 0.32;
                SPECULAR = 0.5;
                BACKLIGHT = col * 0.4;
            } else if (kind == 10) {
                // Rubbery weed: olive-black, mottled, wet-glossy, a sheen at the edge of the view and olive light through its
                // thin edges.
                ALBEDO = col * (0.75 + 0.45 * noise3(world_position * 14.0));
                ROUGHNESS = 0.5;
                SPECULAR = 0.3;
                RIM = 0.3;
                RIM_TINT = 0.5;
                BACKLIGHT = col * vec3(1.4, 1.2, 0.5) * 0.6;
            } else if (kind == 14) {
                // A fleshy reed: fibres running along it, darker at its nodes, rosy at its foot and paler, greener towards
                // its tip; matt, a little lit through.
                float fibres = 0.88 + 0.12 * sin(UV.x * 6.2832 * 9.0 + noise3(world_position * 30.0) * 3.0);
                vec3 footward = col * vec3(0.78, 0.6, 0.58);
                vec3 tipward = col * vec3(1.08, 1.1, 0.92);
                ALBEDO = mix(footward, tipward, smoothstep(0.0, 0.45, along)) * fibres * (0.9 + 0.2 * noise3(world_position * 6.0));
                ROUGHNESS = 0.62;
                SPECULAR = 0.22;
                BACKLIGHT = col * 0.3;
            } else if (kind == 11) {
                // Moss: soft and fuzzy, in clumps of its own lightness; glowing its own colour (a little by day, as the
                // chunks' glowing blocks do by night), its stalks' tips brightest.
                float clumps = noise3(world_position * 38.0) * 0.6 + noise3(world_position * 90.0) * 0.4;
                ALBEDO = col * (0.6 + 0.6 * clumps);
                ROUGHNESS = 0.95;
                SPECULAR = 0.05;
                RIM = 0.7;
                RIM_TINT = 0.8;
                EMISSION = col * max(base.a, 0.0) * (0.12 + 0.88 * max(night_glow - 0.25, 0.0) / 0.75) * (0.6 + 0.8 * clumps + 1.5 * along);
            } else if (kind == 12) {
                // A frosted berry: a pale, matt bloom over its own colour, deeper where it's rubbed through.
                float rubbed = smoothstep(0.62, 0.8, noise3(world_position * 60.0));
                ALBEDO = mix(col * 1.1 + vec3(0.06), col * 0.55, rubbed);
                ROUGHNESS = mix(0.8, 0.3, rubbed);
                SPECULAR = 0.3;
                RIM = 0.5;
                RIM_TINT = 0.0;
            } else if (kind == 2) {
                ALBEDO = col * (0.86 + 0.14 * noise3(vec3(UV.x * 40.0, UV.y * 3.0, 0.0)));
                ROUGHNESS = 0.85;
                SPECULAR = 0.12;
                RIM = 0.4;
                RIM_TINT = 0.4;
                EMISSION = col * glow * 0.3;
            } else {
                float turn = UV.x * 6.2832;
                float ridges = smoothstep(0.2, 0.9, abs(sin(turn * 32.0)));
                float shorter = smoothstep(0.55, 1.0, UV.y) * smoothstep(0.3, 0.9, abs(sin(turn * 64.0)));
                float g = max(ridges, shorter);
                ALBEDO = col * mix(0.45, 0.95, g) * mix(0.75, 1.0, UV.y);
                ROUGHNESS = 0.8;
                SPECULAR = 0.2;
                EMISSION = col * glow * mix(1.0, 2.6, g);
            }

            FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
        }
        """;

    /// <summary>Crystals: faceted and nearly transparent — a pale body whose tint deepens where the view runs through more
    /// of it, with planes and milky clouds seen inside (transparency that shifts as the view does, faked on opaque
    /// meshes), and the engine's own glints on its few straight faces; at night an inner glow lifts their colour.</summary>
    private const string CrystalShader = """
        shader_type spatial;
        render_mode specular_schlick_ggx;

        uniform float night_glow = 0.0;
        uniform float catch_light = 1.0;
        // The sky's colour overhead (linear; ChunkRenderer's, set by SkyView each frame), for a glass cactus to mirror.
        global uniform vec3 sky_sheen;

        varying vec4 base;
        varying float part;
        varying float up_spire;
        varying vec3 world_position;

        // HAZE
        WIND

        void vertex() {
            base = COLOR;
            part = UV2.x;
            up_spire = UV2.y;
            world_position = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
        }

        void fragment() {
            bool stone = part > 4.5 && part < 5.5;
            // A glass cactus (part 13): glass all through, no stone, its planes fewer.
            bool cactus = part > 12.5;
            float patches = smoothstep(0.8, 0.88, noise3(world_position * 4.0)) * 0.5
                + (1.0 - smoothstep(0.05, 0.3, up_spire)) * smoothstep(0.42, 0.66, noise3(world_position * 9.0 + vec3(5.0)));
            float rocky = stone ? 1.0 : cactus ? 0.0 : clamp(patches, 0.0, 0.85);
            if (base.a < 0.0) {
                rocky = max(rocky, 0.7);
            }

            // Translucent: a pale body that takes on each light's own colour (light()), deeper in tint where the view
            // crosses more of it (towards its edges), with planes and milky clouds inside it that shift as the view does.
            vec3 col = to_linear(base.rgb);
            // A glass cactus is its own green through and through, and dark: deep green glass, not a milky crystal, its
            // brightness the sky it mirrors at its edges, its glints and the light through it.
            vec3 body = cactus ? mix(vec3(dot(col, LUMA)), col, 2.2) / max(dot(col, LUMA), 0.02) * 0.14 : mix(vec3(0.62), col / max(dot(col, LUMA), 0.02) * 0.62, 0.45);
            vec3 v = normalize(-VERTEX);
            float facing = clamp(dot(normalize(NORMAL), v), 0.0, 1.0);
            vec3 deep = body * mix(vec3(1.0), body * 1.4, 1.0 - facing);
            vec3 into = world_position - (mat3(INV_VIEW_MATRIX) * v) * (0.12 + 0.2 * (1.0 - facing));
            // A few irregular planes inside (one family, bent by a noise, showing only here and there) and soft clouds.
            vec3 warped = into + vec3(noise3(into * 1.3), noise3(into * 1.3 + vec3(7.0)), noise3(into * 1.3 + vec3(13.0))) * 0.9;
            float planes = smoothstep(0.46, 0.5, abs(fract(dot(warped, vec3(1.3, 0.7, 0.9)) * 0.9) - 0.5)) * smoothstep(0.45, 0.65, noise3(into * 2.1 + vec3(3.0)));
            float cloud = smoothstep(0.35, 0.8, noise3(into * 4.0)) * noise3(into * 9.0 + vec3(4.0));
            vec3 crystal = deep * (0.75 + 0.45 * planes * (cactus ? 0.3 : 1.0) + 0.5 * cloud);
            vec3 rock = to_linear(stone ? base.rgb : mix(base.rgb, vec3(0.62, 0.6, 0.62), 0.6)) * (0.75 + 0.5 * noise3(world_position * 16.0));
            ALBEDO = mix(crystal, rock, rocky);
            ROUGHNESS = cactus ? 0.03 : mix(0.04, 0.9, rocky);
            SPECULAR = cactus ? 1.0 : mix(0.9, 0.25, rocky);
            // Faint, so a light caught inside it shows over it.
            float glow = max(base.a, 0.0) * max(night_glow - 0.25, 0.0) / 0.75;
            EMISSION = col * glow * 0.8 * (1.0 - rocky);
            // A glass cactus mirrors the sky (the haze's colour at the horizon, the sky's overhead, the ground dark below),
            // the engine making it strong at its edges and faint face on.
            if (cactus) {
                vec3 mirrored = mat3(INV_VIEW_MATRIX) * reflect(-v, normalize(NORMAL));
                RADIANCE = vec4(mix(haze(0.0).rgb, sky_sheen, smoothstep(0.0, 0.6, mirrored.y)) * mix(0.25, 1.0, smoothstep(-0.25, 0.0, mirrored.y)), 1.0);
            }

            FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
        }

        void light() {
            // Light caught inside: all round the prism, most on the side the light comes from and where it grazes past
            // its faces, brightest looking through it towards the light; a dim light (the moon's) caught as strongly as
            // the suns'. Gloss on its faces, sharper and brighter at a glancing view. Stone takes the light plainly.
            // A glass cactus is lit partly as a solid body (all caught inside, it read as a ghost on pale sand).
            float rock = part > 12.5 ? 0.3 : smoothstep(0.35, 0.75, ROUGHNESS);
            float ndl = dot(NORMAL, LIGHT);
            vec3 lc = LIGHT_COLOR * ATTENUATION / PI;

            // The light passing through it isn't stopped by its own shadow (its far faces lie in it): a sun's or the
            // moon's, unshadowed. A warm light (the second sun, a setting sun) deepens to an ember inside it, and a weak
            // one is caught the more, a weak warm one most.
            vec3 passing = LIGHT_IS_DIRECTIONAL ? LIGHT_COLOR / PI : lc;
            float strength = dot(LIGHT_COLOR, LUMA) / PI;
            float warm = smoothstep(0.5, 0.9, clamp((LIGHT_COLOR.r - LIGHT_COLOR.b) / max(LIGHT_COLOR.r, 1e-4), 0.0, 1.0));
            float weak = 1.0 - smoothstep(0.04, 0.5, strength);
            float dim = 1.0 + 6.0 * weak;
            vec3 hue = LIGHT_COLOR / max(max(LIGHT_COLOR.r, max(LIGHT_COLOR.g, LIGHT_COLOR.b)), 1e-4);
            vec3 ember = mix(passing, max(passing.r, max(passing.g, passing.b)) * pow(hue, vec3(1.3)) * (1.0 + 1.2 * weak), warm);
            float wrap = 0.5 + 0.5 * ndl;
            float through = pow(clamp(dot(VIEW, -LIGHT), 0.0, 1.0), 2.5);
            float beside = 1.0 - abs(ndl);
            // A glass cactus: thick green glass, the light through it deep green (its own colour), its edges catching it.
            bool glass = part > 12.5;
            float edge = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), 3.0);
            vec3 caught = glass
                ? (lc * 0.25 * wrap * wrap + passing * ALBEDO * 6.0 * through + lc * edge * 1.6) * catch_light
                : (lc * (0.35 * wrap * wrap + 0.6 * beside * beside) + ember * 2.4 * through) * catch_light * dim;
            DIFFUSE_LIGHT += mix(caught, lc * clamp(ndl, 0.0, 1.0) * mix(1.0, dim * 0.5, 0.8), rock);
            vec3 h = normalize(VIEW + LIGHT);
            float nh = clamp(dot(NORMAL, h), 0.0, 1.0);
            float fresnel = 0.25 + 0.75 * pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), 4.0);
            SPECULAR_LIGHT += lc * (pow(nh, 900.0) * 9.0 + pow(nh, 70.0) * 0.6) * fresnel * (glass ? 2.0 : 1.0 - rock) * clamp(ndl * 4.0, 0.0, 1.0);
        }
        """;

    /// <summary>A picture's side in pixels: each view of each reference tree in the atlas.</summary>
    private const int PictureCell = 512;

    /// <summary>
    /// Built together by Load and null until then. Load's guard tests only _bark, which works
    /// because every field here is assigned in the same call. The five spray materials are one leaf
    /// shader graded five ways, chosen per spray model by SprayMaterial.
    /// </summary>
    private G.ShaderMaterial? _bark, _leaves, _sprays, _conifer, _willow, _lodgepole, _banyan, _natural, _crystals,
        _pictures;
    /// <summary>
    /// One engine mesh per ChunkMesher.SprayModels entry, in the same order, so a spray model's
    /// number indexes it directly; Bake does so when it fills its multimeshes.
    /// </summary>
    private G.ArrayMesh[]? _sprayMeshes;
    /// <summary>
    /// The three-card mesh from MakePictureMesh, shared by every far tree; each instance places and
    /// sizes it.
    /// </summary>
    private G.ArrayMesh? _pictureMesh;
    /// <summary>
    /// The last night glow sent to the shaders. -1 stands for none yet, so after Load the first
    /// value of 0 or more always differs by at least 0.01 and is sent.
    /// </summary>
    private float _glow = -1f;
    /// <summary>
    /// True while Bake runs across its awaits, so a second call in that time returns at once
    /// instead of starting another viewport.
    /// </summary>
    private bool _baking;

    /// <summary>The far trees' pictures: two upright cards and a flat one each, taken from the baked atlas.</summary>
    private const string PictureShader = """
        shader_type spatial;
        render_mode diffuse_lambert_wrap, specular_schlick_ggx, cull_disabled;

        uniform sampler2D picture_colour : source_color, filter_linear_mipmap, repeat_disable;
        uniform sampler2D picture_normal : filter_linear_mipmap, repeat_disable;
        uniform bool ready = false;
        uniform float alpha_cut = 0.5;
        uniform float rows = 4.0;

        varying vec3 across_x;
        varying vec3 across_z;
        varying vec3 tint;
        varying float top_card;

        // HAZE
        WIND

        void vertex() {
            int quad = int(UV2.x + 0.5);
            top_card = quad == 2 ? 1.0 + INSTANCE_CUSTOM.w : 0.0;
            if (quad == 2) {
                VERTEX.y = INSTANCE_CUSTOM.y;
            }

            // The atlas: a row for each pictured species, four reference trees across it, each its three views.
            float cell = INSTANCE_CUSTOM.x;
            float row = floor(cell / 4.0 + 0.001);
            UV = (vec2((cell - row * 4.0) * 3.0 + float(quad), row) + UV) * vec2(1.0 / 12.0, 1.0 / rows);
            vec3 world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
            vec3 origin = MODEL_MATRIX[3].xyz;
            float sway = clamp((world.y - origin.y) / 6.0, 0.0, 1.0);
            VERTEX += (inverse(mat3(MODEL_MATRIX)) * blown(world, sway * sway * 0.6, 0.0, TIME));
            across_x = normalize(MODEL_MATRIX[0].xyz);
            across_z = normalize(MODEL_MATRIX[2].xyz);
            tint = COLOR.rgb;
        }

        void fragment() {
            vec4 picture = texture(picture_colour, UV);
            vec2 size = vec2(textureSize(picture_colour, 0));

            // The flat card (the crown photographed from above) only where the eye looks down on it from more than about
            // 30 degrees, fading out by 20: seen nearly edge on it was a thin flat board across the crown, so a far tree
            // seen from a hillside stood as a dark signboard on its trunk. The upright cards show the tree from there.
            float seen_flat = top_card > 0.5 ? smoothstep(0.34, 0.5, abs(dot(VIEW, (VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz))) : 1.0;
            vec2 ddx = dFdx(UV * size);
            vec2 ddy = dFdy(UV * size);
            float mip = max(0.0, 0.5 * log2(max(dot(ddx, ddx), dot(ddy, ddy))));
            ALPHA = ready ? picture.a * (1.0 + 0.25 * mip) * seen_flat : 0.0;
            ALPHA_SCISSOR_THRESHOLD = alpha_cut;
            ALPHA_ANTIALIASING_EDGE = 0.3;
            ALPHA_TEXTURE_COORDINATE = UV * size;
            // The pictures' smaller copies are averaged with the clear (black) round each tree, which darkens their colour
            // and tips their normals down as much as they're clear (far pines stood nearly black, a lantern tree's thin pale
            // trunk went dark against the forest floor, leaving its flat crown floating): taken back out, as the far forest's.
            vec3 colour = min(picture.rgb / max(picture.a, 0.1), vec3(1.0));
            // The flat card seen from below is the crown's underside: in its own shade; only a crown spread flat at its top is
            // drawn from below (see Trees.PictureFlatFromAbove: on a lodgepole looked up at, it was a dark flat lid on top).
            bool beneath = top_card > 0.5 && dot(VIEW, (VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz) < 0.0;
            if (beneath && top_card > 1.5) {
                discard;
            }
            colour *= beneath ? 0.45 : 1.0;
            ALBEDO = colour * tint;
            BACKLIGHT = vec3(0.5, 1.0, 0.62) * dot(colour * tint, LUMA) * 0.6;
            ROUGHNESS = 0.8;
            SPECULAR = 0.15;
            vec4 relief = texture(picture_normal, UV);
            vec3 n = to_linear(min(relief.rgb / max(relief.a, 0.1), vec3(1.0))) * 2.0 - 1.0;
            vec3 world_normal = normalize(across_x * n.x + vec3(0.0, 1.0, 0.0) * n.y + across_z * n.z);
            NORMAL = normalize((VIEW_MATRIX * vec4(beneath ? -world_normal : world_normal, 0.0)).xyz);
            FOG = haze_seen(length(VERTEX), normalize(mat3(INV_VIEW_MATRIX) * VERTEX), 1.0);
        }
        """;

    /// <summary>
    /// Null at a level with no trees (when Trees.For gave null); otherwise the level's own settings
    /// or, when it is set, Reach.
    /// </summary>
    public TreeSettings? Settings { get; private set; }
    /// <summary>
    /// The level last passed to SetLevel, kept even when that level has no tree settings.
    /// </summary>
    public GraphicsLevel Level { get; private set; }
    /// <summary>
    /// Set only once Bake has bound its atlases and the ready flag; until then the far-tree cards
    /// draw nothing.
    /// </summary>
    public bool Baked { get; private set; }

    /// <summary>A test hook: the near trees' settings used at every level that has trees, in place of the level's
    /// own.</summary>
    public static TreeSettings? Reach { get; set; }

    /// <summary>A test: every tree drawn in the first bark, as before the bark's layers (the bark shader's
    /// bark_as_before).</summary>
    public static bool BarkAsBefore { get; set; }

    public static IReadOnlySet<string> Skip { get; set; } = new HashSet<string>();

    /// <summary>Each shader's finished code, by name.</summary>
    public static (string Name, string Code)[] ShaderCodes { get; } =
    [
        ("bark", Put(BarkShader)),
        ("bushes' leaves", Put(LeafShader)),
        ("trees' sprays", Put(LeafShader, "INSTANCED")),
        ("berries and caps", Put(NaturalShader)),
        ("crystals", Put(CrystalShader)),
        ("pictures", Put(PictureShader)),
        ("bark photographed", Put(BarkShader, "BAKE")),
        ("sprays photographed", Put(LeafShader, "INSTANCED", "BAKE")),
        ("bark's normals photographed", Put(BarkShader, "BAKE", "BAKE_NORMAL")),
        ("sprays' normals photographed", Put(LeafShader, "INSTANCED", "BAKE", "BAKE_NORMAL")),
    ];

    /// <summary>A shader's code with the wind, the chop marks and the haze put in, and the given defines after its
    /// type.</summary>
    private static string Put(string code, params string[] defines)
    {
        // WIND and CHOPS are expanded before Haze.Into runs, so it sees code with every other
        // piece already in place. The replacements are ordinal and take every occurrence of the
        // marker text.
        code = Haze.Into(code.Replace("WIND", Wind, StringComparison.Ordinal).Replace("CHOPS", ChopMarks.Shader, StringComparison.Ordinal));
        const string type = "shader_type spatial;";
        // The defines go straight after the type line because the shaders test them as early as
        // their render_mode. For Put(LeafShader, "INSTANCED", "BAKE"), the type line is followed
        // by "#define INSTANCED" and "#define BAKE", each on its own line. With no defines, the
        // code is left as it was.
        return code.Replace(type, type + string.Concat(defines.Select(d => "\n#define " + d)), StringComparison.Ordinal);
    }

    /// <summary>
    /// Each getter goes through Load, so asking for any one material or mesh builds them all. The !
    /// holds because Load assigns every field before it returns.
    /// </summary>
    public G.Material Bark => Load()._bark!;
    public G.Material Leaves => Load()._leaves!;
    public G.Material Sprays => Load()._sprays!;

    /// <summary>The material for a spray model, by its kind.</summary>
    public G.Material SprayMaterial(int variant) => ChunkMesher.SprayKind(variant) switch
    {
        0 => Load()._sprays!,
        1 => Load()._conifer!,
        2 => Load()._willow!,
        3 => Load()._lodgepole!,
        _ => Load()._banyan!,
    };

    public G.Material Natural => Load()._natural!;
    public G.Material Crystals => Load()._crystals!;
    public G.Material Pictures => Load()._pictures!;
    /// <summary>
    /// Bake reads these too, indexing them by the model numbers that TreeSurfaces.SprayBuffers
    /// yields.
    /// </summary>
    public G.ArrayMesh[] SprayMeshes => Load()._sprayMeshes!;
    public G.ArrayMesh PictureMesh => Load()._pictureMesh!;

    /// <summary>Takes a level's tree settings; true where they changed.</summary>
    public bool SetLevel(GraphicsLevel level)
    {
        // Kept for the comparison below, so callers learn whether the settings they hold are out
        // of date.
        var before = Settings;
        Level = level;
        var own = Trees.For(level);
        // Reach replaces a level's settings only where the level has some: a level without trees
        // stays without them, even with Reach set.
        Settings = own is null ? null : Reach ?? own;
        // A change of level that gives equal settings reports false; a change to or from a
        // treeless level reports true.
        return before != Settings;
    }

    /// <summary>
    /// Sends the night glow to the natural and crystal materials. Their shaders light glowing parts
    /// only above 0.25: at 0.625, for instance, a glowing part gets (0.625 − 0.25) / 0.75 = 0.5 of
    /// its glow.
    /// </summary>
    public void SetNightGlow(float glow)
    {
        // Before Load has run there is nothing to set, and the value is not kept; Load's reset of
        // _glow lets the next call after it through. Changes under 0.01 are skipped, so 0.500
        // followed by 0.505 sends nothing.
        if (_natural is null || Math.Abs(glow - _glow) < 0.01f)
        {
            return;
        }

        _glow = glow;
        _natural.SetShaderParameter("night_glow", glow);
        // _crystals is assigned in the same Load call as _natural, so once _natural has passed the
        // null test, so has it.
        _crystals!.SetShaderParameter("night_glow", glow);
    }

    /// <summary>
    /// Passes the bark material, which is null until Load has run, together with the chopped block
    /// and its damage to ChopMarks. The bark shader's chopped call, spliced in at CHOPS, draws the
    /// marks.
    /// </summary>
    public void SetChop(BlockPos? block, float damage) => ChopMarks.Set(_bark, block, damage);

    private TreeView Load()
    {
        // _bark stands for the whole set: Load fills every field in one pass, so a non-null _bark
        // means all of them are there.
        if (_bark is not null)
        {
            return this;
        }

        _bark = BarkMaterial();
        // BarkAsBefore is read only here, so changing it after the first material access leaves
        // the built bark as it was.
        _bark.SetShaderParameter("bark_as_before", BarkAsBefore);
        // The non-instanced leaf material, for bushes' leaves: its vertex stage takes sway and
        // flap from UV2, keeps the mesh normal, and uses lightness 1 and no hang.
        _leaves = LeafMaterial();
        // INSTANCED makes the leaf shader read a multimesh instance's custom data: its sway from
        // w, and its normal pulled 55% towards the xyz direction. UV2 carries the leaf's lightness
        // and how far down a hanging twig it hangs.
        _sprays = LeafMaterial("INSTANCED");
        _conifer = ConiferMaterial("INSTANCED");
        _willow = WillowMaterial("INSTANCED");
        _lodgepole = LodgepoleMaterial("INSTANCED");
        _banyan = BanyanMaterial("INSTANCED");
        // near_fade is in metres. With 2, the conifer's leaves are all dithered away within 1 m of
        // the eye, thin out between 1 and 2 m, and are whole beyond 2 m. The willow's 1.1 m is set
        // in WillowMaterial.
        _conifer.SetShaderParameter("near_fade", 2f);
        _lodgepole.SetShaderParameter("near_fade", 1.6f);
        _sprays.SetShaderParameter("near_fade", 1.6f);
        // The natural and crystal shaders write no alpha, so unlike the leaf and picture shaders
        // they are built straight from their code rather than through EdgeForms.Cutout.
        _natural = new G.ShaderMaterial { Shader = new G.Shader { Code = Put(NaturalShader) } };
        _crystals = new G.ShaderMaterial { Shader = new G.Shader { Code = Put(CrystalShader) } };
        _pictures = new G.ShaderMaterial { Shader = EdgeForms.Cutout(Put(PictureShader)) };
        // Converted once here, for the instanced sprays; a model's position in SprayModels is its
        // index in _sprayMeshes.
        _sprayMeshes = ChunkMesher.SprayModels.Select(ToMesh).ToArray();
        // The picture shader divides its atlas V by rows, and Bake gives the atlas one PictureCell
        // row per pictured species, so both values come from Trees.Pictured.Length.
        _pictures.SetShaderParameter("rows", (float)Trees.Pictured.Length);
        _pictureMesh = MakePictureMesh();
        // Lets the next SetNightGlow through whatever its value, since the new materials start
        // from the shaders' night_glow of 0.
        _glow = -1f;
        return this;
    }

    private static G.Texture2D Tex(string name) => G.GD.Load<G.Texture2D>("res://textures/trees/" + name);

    /// <summary>
    /// Every bark layer's photographs are bound in each variant, since the bark shader picks pine,
    /// willow or plain bark per fragment from the vertex colour's alpha. The defines select the
    /// drawn, photographed or normal-photographed variant.
    /// </summary>
    private static G.ShaderMaterial BarkMaterial(params string[] defines)
    {
        var material = new G.ShaderMaterial { Shader = new G.Shader { Code = Put(BarkShader, defines) } };
        material.SetShaderParameter("bark", Tex("bark_colour.jpg"));
        material.SetShaderParameter("bark_normal", Tex("bark_normal.jpg"));
        material.SetShaderParameter("streaks", Tex("streaks_colour.jpg"));
        material.SetShaderParameter("pine_bark", Tex("pine_bark_colour.jpg"));
        material.SetShaderParameter("pine_bark_normal", Tex("pine_bark_normal.jpg"));
        material.SetShaderParameter("willow_bark", Tex("willow_bark_colour.jpg"));
        material.SetShaderParameter("willow_bark_normal", Tex("willow_bark_normal.jpg"));
        // The streak photograph's mean lightness. The shader divides each streak texel's lightness
        // by it, so a texel of 0.13 gives 2 and lightens the streak by 1 + 0.45 × (2 − 1) = 1.45,
        // while a texel at the mean leaves the streak as it is.
        material.SetShaderParameter("streak_mean", 0.065f);
        return material;
    }

    /// <summary>
    /// The conifer's needles: their own photograph and mask, mostly the photograph's own colour
    /// (own_colour 0.8), at full saturation and unbrightened, so the block tint changes them less
    /// than it changes the default leaves.
    /// </summary>
    private static G.ShaderMaterial ConiferMaterial(params string[] defines)
    {
        var material = new G.ShaderMaterial { Shader = EdgeForms.Cutout(Put(LeafShader, defines)) };
        material.SetShaderParameter("colour_map", Tex("conifer_colour.jpg"));
        material.SetShaderParameter("alpha_map", Tex("conifer_alpha.png"));
        // photo_mean divides the photograph's lightness: a needle texel at the mean of 0.15 takes
        // the tint's own lightness, and one at 0.3 takes twice it.
        material.SetShaderParameter("photo_mean", 0.15f);
        material.SetShaderParameter("own_colour", 0.8f);
        material.SetShaderParameter("saturation", 1f);
        material.SetShaderParameter("brightness", 1f);
        material.SetShaderParameter("translucency", 0.28f);
        return material;
    }

    /// <summary>
    /// The willow's leaves share the conifer's photograph and mask but are graded mostly to the
    /// block's tint (own_colour 0.12). They are lit through with a warm glow_tint, reddened towards
    /// the foot of hanging twigs by tip_redden, and faded within 1.1 m of the eye.
    /// </summary>
    private static G.ShaderMaterial WillowMaterial(params string[] defines)
    {
        var material = new G.ShaderMaterial { Shader = EdgeForms.Cutout(Put(LeafShader, defines)) };
        material.SetShaderParameter("colour_map", Tex("conifer_colour.jpg"));
        material.SetShaderParameter("alpha_map", Tex("conifer_alpha.png"));
        material.SetShaderParameter("photo_mean", 0.222f);
        material.SetShaderParameter("own_colour", 0.12f);
        material.SetShaderParameter("saturation", 0.52f);
        material.SetShaderParameter("brightness", 1.05f);
        material.SetShaderParameter("translucency", 0.5f);
        material.SetShaderParameter("glow_tint", new G.Vector3(1f, 0.62f, 0.3f));
        // The shader reddens by smoothstep(0.4, 4.0, hang) times this value, so a leaf whose hang
        // is 4 or more takes 45% of the red shift, and one at 0.4 or less takes none.
        material.SetShaderParameter("tip_redden", 0.45f);
        material.SetShaderParameter("near_fade", 1.1f);
        return material;
    }

    /// <summary>
    /// The banyan's own photograph and mask, mostly graded to the tint and a little darkened
    /// (brightness 0.92), with a reddish light through the leaves.
    /// </summary>
    private static G.ShaderMaterial BanyanMaterial(params string[] defines)
    {
        var material = new G.ShaderMaterial { Shader = EdgeForms.Cutout(Put(LeafShader, defines)) };
        material.SetShaderParameter("colour_map", Tex("banyan_colour.jpg"));
        material.SetShaderParameter("alpha_map", Tex("banyan_alpha.png"));
        material.SetShaderParameter("photo_mean", 0.124f);
        material.SetShaderParameter("own_colour", 0.16f);
        material.SetShaderParameter("saturation", 0.5f);
        material.SetShaderParameter("brightness", 0.92f);
        material.SetShaderParameter("translucency", 0.3f);
        material.SetShaderParameter("glow_tint", new G.Vector3(0.85f, 0.32f, 0.26f));
        return material;
    }

    /// <summary>
    /// The lodgepole's leaves use the conifer's photograph and mask with a lower photo_mean (0.12),
    /// so the same texel comes out lighter, and keep about half of the photograph's own colour. Its
    /// near fade of 1.6 m is set in Load.
    /// </summary>
    private static G.ShaderMaterial LodgepoleMaterial(params string[] defines)
    {
        var material = new G.ShaderMaterial { Shader = EdgeForms.Cutout(Put(LeafShader, defines)) };
        material.SetShaderParameter("colour_map", Tex("conifer_colour.jpg"));
        material.SetShaderParameter("alpha_map", Tex("conifer_alpha.png"));
        material.SetShaderParameter("photo_mean", 0.12f);
        material.SetShaderParameter("own_colour", 0.55f);
        material.SetShaderParameter("saturation", 1f);
        material.SetShaderParameter("brightness", 1f);
        material.SetShaderParameter("translucency", 0.3f);
        return material;
    }

    /// <summary>
    /// The plain leaves, for bushes and the default sprays. Only the maps and photo_mean are set,
    /// so the shader's defaults grade the rest: own_colour 0.25, saturation 0.75, brightness 1.15,
    /// translucency 0.35.
    /// </summary>
    private static G.ShaderMaterial LeafMaterial(params string[] defines)
    {
        var material = new G.ShaderMaterial { Shader = EdgeForms.Cutout(Put(LeafShader, defines)) };
        material.SetShaderParameter("colour_map", Tex("leaves_colour.jpg"));
        material.SetShaderParameter("alpha_map", Tex("leaves_alpha.png"));
        material.SetShaderParameter("photo_mean", 0.2f);
        return material;
    }

    /// <summary>An engine mesh from a mesher-side model.</summary>
    public static G.ArrayMesh ToMesh(CoverModel model)
    {
        // Godot's mesh arrays are one untyped array with a fixed slot for each kind of data.
        var arrays = new G.Collections.Array();
        // Resized to ArrayType.Max so every slot index exists; slots left unfilled stay empty and
        // count as absent data.
        arrays.Resize((int)G.Mesh.ArrayType.Max);
        // MemoryMarshal.Cast reads the System.Numerics vectors as Godot vectors without a
        // per-element loop, which relies on both holding the same floats in the same order.
        arrays[(int)G.Mesh.ArrayType.Vertex] = G.Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector3, G.Vector3>(model.Positions.AsSpan()));
        arrays[(int)G.Mesh.ArrayType.Normal] = G.Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector3, G.Vector3>(model.Normals.AsSpan()));
        arrays[(int)G.Mesh.ArrayType.TexUV] = G.Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector2, G.Vector2>(model.Uvs.AsSpan()));
        // UV2 is optional on a model; without it, the slot stays empty.
        var uv2 = model.Uv2;
        if (uv2 is not null)
        {
            arrays[(int)G.Mesh.ArrayType.TexUV2] = G.Variant.CreateFrom(MemoryMarshal.Cast<System.Numerics.Vector2, G.Vector2>(uv2.AsSpan()));
        }

        // The indices go in as given, and Godot reads each group of three as one triangle
        // (PrimitiveType.Triangles below).
        arrays[(int)G.Mesh.ArrayType.Index] = G.Variant.CreateFrom(model.Indices.AsSpan());
        var mesh = new G.ArrayMesh();
        // One surface holds the whole model, so a single material, the one SprayMaterial picks,
        // draws it.
        EngineMeshes.AddSurface(mesh, G.Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>A far tree's three cards: two upright and crossed, and one flat, each marked by its number in UV2.</summary>
    private static G.ArrayMesh MakePictureMesh()
    {
        // The cards sink 0.0375 of their height below the origin, the same fraction by which Bake
        // lowers its camera's centre, so a card's pictured foot and the tree's foot line up.
        float sink = 0.0375f;
        var vertices = new List<G.Vector3>();
        var uvs = new List<G.Vector2>();
        var uv2 = new List<G.Vector2>();
        var normals = new List<G.Vector3>();
        var indices = new List<int>();

        // Adds one card as four corners and two triangles. Every corner is tagged with the card's
        // number in UV2.x, which the picture shader rounds to choose the atlas column and to pick
        // out the flat card.
        void Quad(G.Vector3 p0, G.Vector3 p1, G.Vector3 p2, G.Vector3 p3, G.Vector2 uv0, G.Vector2 uv1, G.Vector2 uv2Corner,
            G.Vector2 uv3, int card, G.Vector3 normal)
        {
            // Indices are offset by the vertices already added, so each card's triangles point at
            // its own corners.
            int first = vertices.Count;
            vertices.AddRange([p0, p1, p2, p3]);
            uvs.AddRange([uv0, uv1, uv2Corner, uv3]);
            uv2.AddRange(Enumerable.Repeat(new G.Vector2(card, 0f), 4));
            normals.AddRange(Enumerable.Repeat(normal, 4));
            // Triangles (0,1,2) and (0,2,3) split the quad along one diagonal. The picture shader
            // draws with cull_disabled, so both sides show whatever the winding.
            indices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
        }

        // Card 0 lies in the XY plane facing +Z, the side from which Bake's first view photographs
        // the tree. Its UVs put V 0 at the top, as an image's rows run downward.
        Quad(new G.Vector3(-0.5f, -sink, 0f), new G.Vector3(-0.5f, 1f - sink, 0f), new G.Vector3(0.5f, 1f - sink, 0f), new G.Vector3(0.5f, -sink, 0f),
            new G.Vector2(0f, 1f), new G.Vector2(0f, 0f), new G.Vector2(1f, 0f), new G.Vector2(1f, 1f), 0, G.Vector3.Back);
        // Card 1 lies in the ZY plane facing +X, matching Bake's second view from the right.
        Quad(new G.Vector3(0f, -sink, 0.5f), new G.Vector3(0f, 1f - sink, 0.5f), new G.Vector3(0f, 1f - sink, -0.5f), new G.Vector3(0f, -sink, -0.5f),
            new G.Vector2(0f, 1f), new G.Vector2(0f, 0f), new G.Vector2(1f, 0f), new G.Vector2(1f, 1f), 1, G.Vector3.Right);
        // Card 2 lies flat at height 0; the picture shader lifts it to the instance's custom y and
        // maps it to the view taken from above.
        Quad(new G.Vector3(-0.5f, 0f, -0.5f), new G.Vector3(0.5f, 0f, -0.5f), new G.Vector3(0.5f, 0f, 0.5f), new G.Vector3(-0.5f, 0f, 0.5f),
            new G.Vector2(0f, 0f), new G.Vector2(1f, 0f), new G.Vector2(1f, 1f), new G.Vector2(0f, 1f), 2, G.Vector3.Up);

        var arrays = new G.Collections.Array();
        arrays.Resize((int)G.Mesh.ArrayType.Max);
        // Packed as plain arrays here, since the lists are built from Godot's own vector types.
        arrays[(int)G.Mesh.ArrayType.Vertex] = vertices.ToArray();
        arrays[(int)G.Mesh.ArrayType.Normal] = normals.ToArray();
        arrays[(int)G.Mesh.ArrayType.TexUV] = uvs.ToArray();
        arrays[(int)G.Mesh.ArrayType.TexUV2] = uv2.ToArray();
        arrays[(int)G.Mesh.ArrayType.Index] = indices.ToArray();
        var mesh = new G.ArrayMesh();
        EngineMeshes.AddSurface(mesh, G.Mesh.PrimitiveType.Triangles, arrays);
        return mesh;
    }

    /// <summary>Photographs each pictured species' reference trees from the side, the front and above, in colour and in
    /// normals, into the atlas the far trees' pictures take.</summary>
    public async void Bake(G.Node host, BlockRegistry blocks)
    {
        // Bake runs only once per TreeView: later calls, and calls made during a bake, return
        // without effect.
        if (_baking || Baked)
        {
            return;
        }

        // Set before the first await, so a call arriving during the bake's frames sees it.
        _baking = true;
        // Bake needs SprayMeshes and the pictures material, both of which Load builds.
        Load();
        // An off-screen square view, one PictureCell a side, with its own world so the trees
        // pictured here are not drawn among the game's. It renders only when a pass asks it to
        // (UpdateMode.Once below).
        var viewport = new G.SubViewport
        {
            Size = new G.Vector2I(PictureCell, PictureCell),
            TransparentBg = true,
            OwnWorld3D = true,
            Msaa3D = G.Viewport.Msaa.Msaa4X,
            RenderTargetUpdateMode = G.SubViewport.UpdateMode.Disabled,
        };
        host.AddChild(viewport);
        // A clear background with alpha 0 leaves every pixel outside the tree transparent, so each
        // picture's alpha is the tree's coverage; linear tone mapping applies no curve to the
        // colours.
        var environment = new G.Environment
        {
            BackgroundMode = G.Environment.BGMode.ClearColor,
            BackgroundColor = new G.Color(0f, 0f, 0f, 0f),
            TonemapMode = G.Environment.ToneMapper.Linear,
        };
        viewport.AddChild(new G.WorldEnvironment { Environment = environment });
        // Orthographic, so a tree's picture has the same scale at every depth. Its Size is reset
        // for each tree to that tree's picture height in metres. The cameras stand 50 m from their
        // target, inside the 200 m far plane.
        var camera = new G.Camera3D { Projection = G.Camera3D.ProjectionType.Orthogonal, Size = 8f, Near = 0.05f, Far = 200f };
        viewport.AddChild(camera);
        camera.Current = true;

        // The bake variants: BAKE draws unshaded, without wind or haze, and BAKE_NORMAL writes the
        // world normal as colour (n × 0.5 + 0.5). Each view is therefore taken once for colour and
        // once for normals.
        var barkAlbedo = BarkMaterial("BAKE");
        var barkNormal = BarkMaterial("BAKE", "BAKE_NORMAL");
        var sprayAlbedo = LeafMaterial("INSTANCED", "BAKE");
        var sprayNormal = LeafMaterial("INSTANCED", "BAKE", "BAKE_NORMAL");
        var coniferAlbedo = ConiferMaterial("INSTANCED", "BAKE");
        var coniferNormal = ConiferMaterial("INSTANCED", "BAKE", "BAKE_NORMAL");
        var willowAlbedo = WillowMaterial("INSTANCED", "BAKE");
        var willowNormal = WillowMaterial("INSTANCED", "BAKE", "BAKE_NORMAL");
        var lodgepoleAlbedo = LodgepoleMaterial("INSTANCED", "BAKE");
        var lodgepoleNormal = LodgepoleMaterial("INSTANCED", "BAKE", "BAKE_NORMAL");
        var banyanAlbedo = BanyanMaterial("INSTANCED", "BAKE");
        var banyanNormal = BanyanMaterial("INSTANCED", "BAKE", "BAKE_NORMAL");

        // One atlas row per pictured species and 12 cells across: four reference trees of three
        // views each. With four species and 512-pixel cells, that is 6144 × 2048 pixels.
        int rows = Trees.Pictured.Length;
        var colour = G.Image.CreateEmpty(PictureCell * 12, PictureCell * rows, false, G.Image.Format.Rgba8);
        var normals = G.Image.CreateEmpty(PictureCell * 12, PictureCell * rows, false, G.Image.Format.Rgba8);
        var meshes = new ChunkMeshes();
        // Species s has the reference trees 4s to 4s + 3, so species 2 gives trees 8, 9, 10 and
        // 11.
        foreach (int reference in Trees.Pictured.SelectMany(s => Enumerable.Range(s * 4, 4)))
        {
            // The atlas cell for this reference tree: its group of three columns is cell % 4, and
            // its row is cell / 4.
            int cell = Trees.PictureCell(reference);
            // Meshes the reference tree into the shared ChunkMeshes; its bark and sprays are read
            // from there below.
            ChunkMesher.ReferenceTree(reference, blocks, meshes, false);
            float metres = Trees.PictureMetresOf(reference);
            // Each tree is framed to its own height: with Size equal to metres, the view is metres
            // tall.
            camera.Size = metres;
            var tree = new G.Node3D();
            viewport.AddChild(tree);
            // The bark surface comes from a pool. It is turned into an ArrayMesh first and
            // released only afterwards, since the mesh is built from its data.
            var surface = PooledSurface.From(meshes.Bark);
            var bark = new G.MeshInstance3D { Mesh = surface.ToArrayMesh() };
            surface.Release();
            tree.AddChild(bark);
            var sprays = new List<(G.MultiMeshInstance3D Instance, int Kind)>();
            // One multimesh per spray model in the tree, with its instance data already packed in
            // buffer.
            foreach (var (model, buffer, count) in TreeSurfaces.SprayBuffers(meshes.Sprays))
            {
                // Transform format, colours and custom data are set before InstanceCount, since
                // Godot fixes them once instances exist. Each instance then holds 12 transform
                // floats, 4 colour floats and 4 custom floats.
                var multimesh = new G.MultiMesh
                {
                    TransformFormat = G.MultiMesh.TransformFormatEnum.Transform3D,
                    UseColors = true,
                    UseCustomData = true,
                    Mesh = SprayMeshes[model],
                    InstanceCount = count,
                };
                // The buffer goes in after InstanceCount, since its length has to match count × 20
                // floats.
                multimesh.Buffer = buffer;
                var instance = new G.MultiMeshInstance3D { Multimesh = multimesh };
                tree.AddChild(instance);
                // The spray kind picks this instance's material in each pass from the arrays
                // below. They are ordered as SprayMaterial's kinds 0 to 3, with the banyan's last.
                sprays.Add((instance, ChunkMesher.SprayKind(model)));
            }

            // The point the side views centre on horizontally.
            var foot = new G.Vector3(0.25f, 0f, 0.25f);
            // Centred at metres × (0.5 − 0.0375), so a view metres tall spans from −0.0375 ×
            // metres to 0.9625 × metres: the picture card's height range, scaled up. A 10 m tree
            // is photographed from −0.375 m to 9.625 m.
            var middle = foot + new G.Vector3(0f, metres * 0.5f - 0.0375f * metres, 0f);
            (G.Vector3 Offset, G.Vector3 Up)[] views =
            [
                (G.Vector3.Back * 50f, G.Vector3.Up),
                (G.Vector3.Right * 50f, G.Vector3.Up),
                (G.Vector3.Up * 50f, G.Vector3.Forward),
            ];
            // View 0 is from +Z, view 1 from +X, and view 2 from above with −Z as the picture's
            // up. A view's number is also its card's number and its column within the tree's three
            // cells.
            for (int view = 0; view < 3; view++)
            {
                var (offset, up) = views[view];
                // Seen from above, the target's height changes only how far the camera stands from
                // the tree, not the orthographic picture.
                var target = view == 2 ? foot + new G.Vector3(0f, 4f, 0f) : middle;
                camera.LookAtFromPosition(target + offset, target, up);
                (G.ShaderMaterial Bark, G.ShaderMaterial[] Sprays, G.Image Into)[] passes =
                [
                    (barkAlbedo, [sprayAlbedo, coniferAlbedo, willowAlbedo, lodgepoleAlbedo, banyanAlbedo], colour),
                    (barkNormal, [sprayNormal, coniferNormal, willowNormal, lodgepoleNormal, banyanNormal], normals),
                ];
                // The colour pass, then the normal pass, each filling its own atlas at the same
                // place.
                foreach (var (barkMaterial, sprayMaterials, into) in passes)
                {
                    // MaterialOverride swaps the material without rebuilding the meshes, so both
                    // passes draw the same geometry.
                    bark.MaterialOverride = barkMaterial;
                    sprays.ForEach(s => s.Instance.MaterialOverride = sprayMaterials[s.Kind]);
                    // Asks the viewport to draw once; otherwise it stays undrawn.
                    viewport.RenderTargetUpdateMode = G.SubViewport.UpdateMode.Once;
                    // Two drawn frames pass before the texture is read, giving the requested draw
                    // time to finish; reading sooner could return the viewport's previous picture.
                    await host.ToSignal(G.RenderingServer.Singleton, G.RenderingServer.SignalName.FramePostDraw);
                    await host.ToSignal(G.RenderingServer.Singleton, G.RenderingServer.SignalName.FramePostDraw);
                    // GetImage copies the drawn picture back from the GPU.
                    var image = viewport.GetTexture().GetImage();
                    // Converted so its format matches the Rgba8 atlases, which BlitRect requires.
                    image.Convert(G.Image.Format.Rgba8);
                    // Placed at column cell % 4 × 3 + view and row cell / 4, the same cell the
                    // picture shader computes from INSTANCE_CUSTOM.x. Cell 6 in view 1 lands at
                    // column 7, row 1, which is pixel (3584, 512).
                    into.BlitRect(image, new G.Rect2I(0, 0, PictureCell, PictureCell),
                        new G.Vector2I((cell % 4 * 3 + view) * PictureCell, cell / 4 * PictureCell));
                }
            }

            // The tree's nodes are freed once all six of its pictures are taken; the viewport,
            // camera and bake materials serve the next tree.
            tree.QueueFree();
        }

        // All the trees are done, so the viewport goes; by now the atlases are plain images.
        viewport.QueueFree();
        // The normal atlas is halved, so 6144 × 2048 becomes 3072 × 1024. The picture shader
        // addresses both atlases by the same 0–1 UVs, so their sizes need not match.
        normals.Resize(normals.GetWidth() / 2, normals.GetHeight() / 2, G.Image.Interpolation.Bilinear);
        // Mipmaps are made before compression, so the compressed images carry them for the far
        // cards' smaller copies.
        colour.GenerateMipmaps();
        normals.GenerateMipmaps();
        // Both atlases get S3TC block compression.
        colour.Compress(G.Image.CompressMode.S3Tc);
        normals.Compress(G.Image.CompressMode.S3Tc);
        // Textures are made from the finished images and bound to the shared pictures material, so
        // every far-tree card shows them.
        _pictures!.SetShaderParameter("picture_colour", G.ImageTexture.CreateFromImage(colour));
        _pictures.SetShaderParameter("picture_normal", G.ImageTexture.CreateFromImage(normals));
        // Until ready is true, the picture shader sets every fragment's alpha to 0.
        _pictures.SetShaderParameter("ready", true);
        // With Baked set, later calls return at the first test.
        Baked = true;
        _baking = false;
    }
}
