using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Brarato.Core.Display;
using Brarato.Core.World;

namespace Brarato.Client;

/// <summary>The water's material at each Water level: its shader (ripples from low, depth from medium, fine
/// ripples and refraction at high, as WaterLook says), the kinds' colours, and the waterfalls' foam.
/// A high lake's far water and the variants a waterfall's sheet (FALL_SHEET) and a river's ribbon
/// (RIVER_RIBBON) are the same shader with their defines.</summary>
public static class WaterMaterial
{
    /// <summary>How strongly the water mirrors the sun.</summary>
    public const float Specular = 0.5f;

    private const string Code = @"shader_type spatial;
render_mode blend_mix, depth_draw_always, cull_back;

uniform sampler2DArray ripples : hint_normal, filter_linear_mipmap, repeat_enable;
uniform vec3 river_colour : source_color = vec3(0.29, 0.27, 0.2);
uniform vec3 swamp_colour : source_color = vec3(0.22, 0.27, 0.19);
uniform vec3 sea_colour : source_color = vec3(0.1, 0.22, 0.3);
uniform vec3 stream_colour : source_color = vec3(0.24, 0.3, 0.24);
uniform float main_alpha = MAIN_ALPHA_VALUE;
uniform vec4 falls[FALLS_VALUE];
uniform int fall_count = 0;

void fragment() {
    vec3 world = (INV_VIEW_MATRIX * vec4(VERTEX, 1.0)).xyz;
    vec3 colour = mix(river_colour, sea_colour, COLOR.b);
    float alpha = main_alpha;
    vec2 drift = WATER_DRIFT_VALUE * TIME;
    vec3 ripple = texture(ripples, vec3(world.xz / RIPPLE_METRES_VALUE + drift, 0.0)).rgb;
#ifdef WATER_FINE
    ripple = mix(ripple, texture(ripples, vec3(world.xz / FINE_METRES_VALUE - drift, 2.0)).rgb, 0.5);
#endif
#ifdef WATER_DEPTH
    alpha = mix(alpha, MURKIEST_VALUE, COLOR.a);
#endif
#ifdef HIGH_LAKE
    colour = mix(colour, vec3(0.16, 0.26, 0.34), 0.5);
#endif
#ifdef FALL_SHEET
    alpha = max(alpha, 0.85);
    colour = mix(colour, vec3(0.9), 0.25);
#endif
#ifdef RIVER_RIBBON
    alpha *= smoothstep(0.0, 0.2, UV.x) * smoothstep(1.0, 0.8, UV.x);
#endif
    for (int i = 0; i < fall_count; i++) {
        float foam = 1.0 - smoothstep(0.0, falls[i].w, distance(world.xz, falls[i].xz));
        colour = mix(colour, vec3(0.92), foam * 0.6);
    }
    NORMAL_MAP = ripple;
    ALBEDO = colour;
    ALPHA = alpha;
    ROUGHNESS = ROUGHNESS_VALUE;
    SPECULAR = SPECULAR_VALUE;
#ifdef WATER_REFRACTION
    METALLIC = 0.0;
#endif
}
";

    private static string Number(float value) => value.ToString("0.0####", CultureInfo.InvariantCulture);

    /// <summary>A drift in metres a second as the shader's vec2.</summary>
    public static string Drift(float x, float y) => $"vec2({Number(x)}, {Number(y)})";

    /// <summary>The water shader at a level: its defines (WaterLook's, HIGH_LAKE for a high lake's far water,
    /// and the variant's own) after the first line, and the numbers filled in.</summary>
    public static string ShaderCode(GraphicsLevel level, bool highLake = false, string? define = null)
    {
        var defines = WaterLook.Defines(level).ToList();
        if (highLake) defines.Add("HIGH_LAKE");
        if (define is not null) defines.Add(define);
        string code = Code
            .Replace("MAIN_ALPHA_VALUE", Number(WaterLook.MainAlpha))
            .Replace("FALLS_VALUE", WaterFalls.Drawn.ToString(CultureInfo.InvariantCulture))
            .Replace("WATER_DRIFT_VALUE", Drift(WaterLook.RippleDrift, WaterLook.RippleDrift * 0.5f))
            .Replace("RIPPLE_METRES_VALUE", Number(WaterLook.RippleMetres))
            .Replace("FINE_METRES_VALUE", Number(WaterLook.FineRippleMetres))
            .Replace("MURKIEST_VALUE", Number(WaterLook.MurkiestAlpha))
            .Replace("ROUGHNESS_VALUE", Number(WaterLook.WaterRoughness))
            .Replace("SPECULAR_VALUE", Number(Specular));
        return defines.Count == 0 ? code
            : code.Replace("shader_type spatial;", "shader_type spatial;\n" + string.Join('\n', defines.Select(name => "#define " + name)));
    }

    /// <summary>The names the Water setting asks for that the water shader never reads.</summary>
    public static IEnumerable<string> Missing() => WaterLook.Names.Where(name => !Code.Contains(name, StringComparison.Ordinal));

    /// <summary>A kind's colour: its own where it has one, else the water block's.</summary>
    public static Vector3 Colour(WaterKind kind, BlockType water)
    {
        var colour = WaterLook.Of(kind).Colour
            ?? new System.Numerics.Vector3(water.ColorRgba.X, water.ColorRgba.Y, water.ColorRgba.Z);
        return new Vector3(colour.X, colour.Y, colour.Z);
    }

    /// <summary>A water material made on a shader and filled.</summary>
    public static ShaderMaterial Make(Shader shader, Texture2DArray? ripples, BlockRegistry blocks)
    {
        var material = new ShaderMaterial { Shader = shader };
        Fill(material, ripples, blocks);
        return material;
    }

    /// <summary>Sets the ripples and the kinds' colours on a water material.</summary>
    public static void Fill(ShaderMaterial material, Texture2DArray? ripples, BlockRegistry blocks)
    {
        if (ripples is not null) material.SetShaderParameter("ripples", ripples);
        var water = blocks.ByKey("water");
        material.SetShaderParameter("river_colour", Colour(WaterKind.River, water));
        material.SetShaderParameter("swamp_colour", Colour(WaterKind.Swamp, water));
        material.SetShaderParameter("sea_colour", Colour(WaterKind.Sea, water));
        material.SetShaderParameter("stream_colour", Colour(WaterKind.Stream, water));
    }

    /// <summary>Hands the nearest waterfalls to a water material for their foam: each its foot's middle and its reach.</summary>
    public static void SetFalls(ShaderMaterial material, IReadOnlyList<Waterfall> falls)
    {
        var packed = new Vector4[WaterFalls.Drawn];
        int count = Math.Min(falls.Count, WaterFalls.Drawn);
        for (int i = 0; i < count; i++)
        {
            var fall = falls[i];
            packed[i] = new Vector4(fall.Middle.X, fall.Middle.Y, fall.Middle.Z,
                WaterFalls.FoamReach + WaterFalls.FoamPerHeight * fall.Height);
        }
        material.SetShaderParameter("falls", packed);
        material.SetShaderParameter("fall_count", count);
    }
}
