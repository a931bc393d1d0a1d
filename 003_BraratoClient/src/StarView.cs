using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Brarato.Core.Display;
using Brarato.Core.World;
using Godot;

namespace Brarato.Client;

/// <summary>The night sky's stars: each a little quad that the shader turns into a soft round point (a Gaussian,
/// sigma pixels wide), with a soft glow round the brightest.
///
/// All the stars are one mesh; each corner carries the star's celestial way, its colour, its magnitude, its twinkle
/// seed and its glow radius. The shader turns them by the sky's turn, fades those fainter than the limit (fainter
/// still near the moon), fades them into the haze at the horizon and dims them low down by the air, hides them
/// behind the suns' and the moons' discs, and makes them twinkle.
///
/// It is told each frame how the sky is turned and where the suns and moons are (Follow); it decides nothing.</summary>
public partial class StarView : MeshInstance3D
{
    /// <summary>The graphics engine's shader code for the stars, given to the material in the code.</summary>
    public const string ShaderCode = @"shader_type spatial;
render_mode unshaded, blend_add, depth_draw_never, cull_disabled, fog_disabled, shadows_disabled;

// The sky's turn (celestial ways to the sky's, see NightSky), and which stars show: the faintest magnitude shown
// (StarLook.Limit) and how much of the sky is seen at all (none deep underground).
uniform mat3 sky_turn = mat3(1.0);
uniform float limit = 6.5;
uniform float shown = 1.0;

// StarLook's numbers, set once.
uniform float brightness = 0.035;
uniform float contrast = 0.65;
uniform float reference = 6.5;
uniform float fade = 0.6;
uniform float sigma = 0.8;
uniform float glow_share = 0.04;
uniform vec3 air = vec3(0.035, 0.2, 30.0);         // the horizon's fade (sine), extinction per air mass, most air mass
uniform vec3 twinkle = vec3(0.12, 0.6, 0.66);      // its depth overhead, low down, and the power of the air mass between
uniform vec3 twinkle_rate = vec3(2.0, 9.0, 0.1);   // the slowest and the quickest changes a second, and the floor

// The suns' and the moons' discs, which hide the stars behind them: each the way towards it and the cosine of the
// angle out to its edge.
uniform vec4 hide_sun = vec4(0.0, -1.0, 0.0, 2.0);
uniform vec4 hide_second = vec4(0.0, -1.0, 0.0, 2.0);
uniform vec4 hide_moon = vec4(0.0, -1.0, 0.0, 2.0);
uniform vec4 hide_small = vec4(0.0, -1.0, 0.0, 2.0);

// Near the moon the limit falls further, by near_moon magnitudes at its edge easing to none at the cosine
// near_moon_reach (0: no such dimming).
uniform vec3 moon_dir = vec3(0.0, -1.0, 0.0);
uniform float near_moon = 0.0;
uniform float near_moon_reach = 0.906;

// Where the stars are drawn: just inside the camera's far plane, so whatever is drawn hides them. A real point
// projected, so the depth is right in either renderer's convention (Vulkan's reversed 0 to 1, OpenGL's -1 to 1).
const float FAR = 28000.0;

// How much brighter the stars and the band are drawn on the OpenGL fallback (see below and the sky shader's).
const float COMPATIBILITY_LIFT = 6.0;

varying vec3 star_light;
varying vec2 corner;
varying float glow;

float behind(vec3 way, vec4 disc) {
    return smoothstep(disc.w - 0.00003, disc.w + 0.00003, dot(way, disc.xyz));
}

void vertex() {
    vec3 way = sky_turn * VERTEX;
    float up = way.y;
    float magnitude = CUSTOM0.x;
    float seed = CUSTOM0.y;
    glow = CUSTOM0.z;

    // How much of it shows: brighter than the limit (lower near the moon), above the horizon's haze, dimmed by the
    // air low down (StarLook.Shown and Extinction), and not behind a sun or a moon.
    float near = near_moon * smoothstep(near_moon_reach, 1.0, dot(way, moon_dir));
    float seen = clamp(1.0 - (magnitude - (limit - near)) / fade, 0.0, 1.0) * shown;
    float h = clamp(up / air.x, 0.0, 1.0);
    float mass = 1.0 / max(up, 1.0 / air.z);
    seen *= exp(-air.y * (mass - 1.0)) * h * h * (3.0 - 2.0 * h);
    seen *= (1.0 - behind(way, hide_sun)) * (1.0 - behind(way, hide_second)) * (1.0 - behind(way, hide_moon)) * (1.0 - behind(way, hide_small));

    // Its twinkle: two waves of its own speed, deeper low down (StarLook.Twinkle); the brightest low ones shimmer a
    // little in colour too, each channel a little out of step.
    float depth = clamp(twinkle.x * pow(mass, twinkle.z), twinkle.x, twinkle.y);
    float rate = PI * (twinkle_rate.x + (twinkle_rate.y - twinkle_rate.x) * seed);
    vec3 shimmer = vec3(0.0, 0.7, 1.4) * (1.0 - smoothstep(-0.5, 1.5, magnitude)) * (1.0 - smoothstep(0.05, 0.35, up));
    vec3 wave = 0.6 * sin(TIME * rate + seed * 91.0 + shimmer) + 0.4 * sin(TIME * rate * 1.63 + seed * 37.0 + shimmer);
    vec3 twinkled = max(1.0 + depth * wave, vec3(twinkle_rate.z));
    star_light = COLOR.rgb * brightness * pow(10.0, -0.4 * contrast * (magnitude - reference)) * seen * twinkled;
#if CURRENT_RENDERER == RENDERER_COMPATIBILITY
    // The OpenGL fallback takes the night's dark tones to black far harder (the night sky's own colours go
    // black there too), and the faint stars with them: they're lifted there to show.
    star_light *= COMPATIBILITY_LIFT;
#endif

    // A quad round it at the far plane, sized in pixels; a star that shows nothing is put off the screen, a point
    // of no size, so it costs no pixels.
    float radius = 3.0 * sigma + glow;
    corner = UV * radius;
    if (seen > 0.0001) {
        vec4 clip = PROJECTION_MATRIX * vec4(mat3(VIEW_MATRIX) * way * FAR, 1.0);
        clip.xy += UV * radius * 2.0 / VIEWPORT_SIZE * clip.w;
        POSITION = clip;
    } else {
        POSITION = vec4(2.0, 2.0, 2.0, 1.0);
    }
}

void fragment() {
    // A soft round point (a Gaussian sigma pixels wide), and round the brightest a soft glow fading out before the
    // quad's edge.
    float r2 = dot(corner, corner);
    float point = exp(-r2 / (2.0 * sigma * sigma));
    float halo = 0.0;
    if (glow > 0.0) {
        float r = sqrt(r2);
        halo = glow_share * exp(-3.0 * r / glow) * (1.0 - smoothstep(0.7 * glow, glow + 3.0 * sigma, r));
    }

    ALBEDO = star_light * (point + halo);
}";

    private const float SunDisc = 0.99928f;
    private const float SecondDisc = 0.99975f;

    private const float MoonDisc = 0.99928f;

    private const float SmallMoonDisc = 0.99982f;

    private static readonly StringName SkyTurnName = "sky_turn";
    private static readonly StringName LimitName = "limit";
    private static readonly StringName ShownName = "shown";
    private static readonly StringName HideSunName = "hide_sun";
    private static readonly StringName HideSecondName = "hide_second";
    private static readonly StringName HideMoonName = "hide_moon";
    private static readonly StringName HideSmallName = "hide_small";
    private static readonly StringName MoonDirName = "moon_dir";
    private static readonly StringName NearMoonName = "near_moon";

    private ShaderMaterial _material = null!;

    /// <summary>The stars drawn, with their celestial ways (what the shader turns by the sky's turn);
    /// the glow's size per star is from <see cref="StarLook.GlowRadius"/>.</summary>
    private IReadOnlyList<Star> _stars = [];

    /// <summary>Milliseconds the stars' mesh took to build.</summary>
    public double MadeMs { get; private set; }

    public override void _Ready()
    {
        Stopwatch watch = Stopwatch.StartNew();
        _stars = StarField.Make();
        int stars = _stars.Count;
        Vector3[] points = new Vector3[stars * 4];
        Vector2[] corners = new Vector2[stars * 4];
        Color[] colours = new Color[stars * 4];
        float[] radii = new float[stars * 4 * 4];
        int[] indices = new int[stars * 6];
        Vector2[] corneredBy = [new Vector2(-1, -1), new Vector2(1, -1), new Vector2(1, 1), new Vector2(-1, 1)];
        for (int index = 0; index < stars; index++)
        {
            Star star = _stars[index];
            Color tint = new Color(star.Colour.X, star.Colour.Y, star.Colour.Z, 1).SrgbToLinear();
            for (int corner = 0; corner < 4; corner++)
            {
                int at = index * 4 + corner;
                points[at] = new Vector3(star.Celestial.X, star.Celestial.Y, star.Celestial.Z);
                corners[at] = corneredBy[corner];
                colours[at] = tint;
                radii[at * 4] = star.Magnitude;
                radii[at * 4 + 1] = star.Twinkle;
                radii[at * 4 + 2] = StarLook.GlowRadius(star.Magnitude);
            }

            indices[index * 6] = index * 4;
            indices[index * 6 + 1] = index * 4 + 1;
            indices[index * 6 + 2] = index * 4 + 2;
            indices[index * 6 + 3] = index * 4;
            indices[index * 6 + 4] = index * 4 + 2;
            indices[index * 6 + 5] = index * 4 + 3;
        }

        Godot.Collections.Array arrays = [];
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = points;
        arrays[(int)Mesh.ArrayType.TexUV] = corners;
        arrays[(int)Mesh.ArrayType.Color] = colours;
        arrays[(int)Mesh.ArrayType.Custom0] = radii;
        arrays[(int)Mesh.ArrayType.Index] = indices;
        ArrayMesh arrayMesh = new();
        // Custom0 holds four floats a corner (magnitude, twinkle, glow, unused), as plain floats in the vertex format.
        EngineMeshes.AddSurface(arrayMesh, Mesh.PrimitiveType.Triangles, arrays,
            (Mesh.ArrayFormat)((long)Mesh.ArrayCustomFormat.RgbaFloat << (int)Mesh.ArrayFormat.FormatCustom0Shift));
        _material = new ShaderMaterial { Shader = new Shader { Code = ShaderCode }, RenderPriority = -128 };
        _material.SetShaderParameter("brightness", 0.035f);
        _material.SetShaderParameter("contrast", 0.65f);
        _material.SetShaderParameter("reference", 6.5f);
        _material.SetShaderParameter("fade", 0.6f);
        _material.SetShaderParameter("sigma", 0.8f);
        _material.SetShaderParameter("glow_share", 0.04f);
        _material.SetShaderParameter("air", new Vector3(Mathf.Sin(Mathf.DegToRad(2f)), 0.2f, 30f));
        _material.SetShaderParameter("twinkle", new Vector3(0.12f, 0.6f, 0.66f));
        _material.SetShaderParameter("twinkle_rate", new Vector3(2f, 9f, 0.1f));
        _material.SetShaderParameter("near_moon_reach", Mathf.Cos(Mathf.DegToRad(25f)));
        Mesh = arrayMesh;
        MaterialOverride = _material;
        CastShadow = ShadowCastingSetting.Off;
        // A box big enough that the mesh is never culled; the shader puts the stars at the far plane itself.
        CustomAabb = new Aabb(new Vector3(-1_000_000, -1_000_000, -1_000_000), new Vector3(2_000_000, 2_000_000, 2_000_000));
        Visible = false;
        MadeMs = watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>This frame's: the sky's turn, the faintest magnitude shown and how much of the sky is seen, the ways
    /// to each sun and moon (whose discs hide the stars behind them), and how many magnitudes fainter the limit falls
    /// near the moon. Hidden altogether while nothing would show.</summary>
    public void Follow(Basis turn, float limit, float shown, Vector3 sun, Vector3 second, Vector3 moon,
        Vector3 smallMoon, float nearMoon)
    {
        bool visible = shown > 0.001f && limit > -2;
        if (Visible != visible)
        {
            Visible = visible;
        }

        if (!visible)
        {
            return;
        }

        _material.SetShaderParameter(SkyTurnName, turn);
        _material.SetShaderParameter(LimitName, limit);
        _material.SetShaderParameter(ShownName, shown);
        _material.SetShaderParameter(HideSunName, new Vector4(sun.X, sun.Y, sun.Z, SunDisc));
        _material.SetShaderParameter(HideSecondName, new Vector4(second.X, second.Y, second.Z, SecondDisc));
        _material.SetShaderParameter(HideMoonName, new Vector4(moon.X, moon.Y, moon.Z, MoonDisc));
        _material.SetShaderParameter(HideSmallName, new Vector4(smallMoon.X, smallMoon.Y, smallMoon.Z, SmallMoonDisc));
        _material.SetShaderParameter(MoonDirName, moon);
        _material.SetShaderParameter(NearMoonName, nearMoon);
    }

    /// <summary>How many stars are brighter than the limit and above the horizon at the given turn of the sky.</summary>
    public int CountShown(double turn, float limit) =>
        _stars.Count(star => star.Magnitude < limit && NightSky.ToSky(star.Celestial, turn).Y > 0);
}
