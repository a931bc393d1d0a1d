namespace Brarato.Client;

using System.Globalization;
using Godot;

/// <summary>
/// The world's haze, shared by every shader as global parameters (and by a camera's own fog): its colour, where
/// the mist begins and ends and how thick it is, and how far the far haze takes to thicken; with the suns' and
/// the large moon's glow scattered in it, and the moon's disc as surfaces mirror it.
/// </summary>
public static class Haze
{
    /// <summary>
    /// Names cached once so the per-frame glow and moon calls don't convert a string to a
    /// StringName each time.
    /// </summary>
    private static readonly StringName GlowTowardsName = "glow_towards";
    private static readonly StringName GlowColourName = "glow_colour";
    private static readonly StringName Glow2TowardsName = "glow2_towards";
    private static readonly StringName Glow2ColourName = "glow2_colour";
    private static readonly StringName MoonTowardsName = "moon_towards";
    private static readonly StringName MoonHazeName = "moon_haze";
    private static readonly StringName MoonSheenName = "moon_sheen";

    /// <summary>How far off (metres) the far haze is wholly opaque, as the shader's haze() has it.</summary>
    public const float Opaque = 15500f;

    /// <summary>The world's haze for every shader and for this camera's fog: its colour (sRGB), the mist from
    /// <c>mistBegins</c> to <c>mistEnds</c> metres thickening to <c>mistDensity</c>, and how far the far haze
    /// takes to thicken (metres; 0 for none).</summary>
    public static void Set(Godot.Environment environment, Color colour, float mistBegins, float mistEnds, float mistDensity, float farScale)
    {
        // Sent as sRGB with alpha dropped; haze() in the shader turns it linear itself.
        RenderingServer.GlobalShaderParameterSet("haze_colour", new Vector3(colour.R, colour.G, colour.B));
        // Packed in the order haze() reads it: x begins, y ends, z density, w far scale; a w of 0
        // turns the far haze off. Begins 100, ends 600, density 0.5 and far scale 4000 give, at
        // 350 m, mist 0.25, far 0.084 and alpha 1 − 0.75 × 0.916 ≈ 0.31.
        RenderingServer.GlobalShaderParameterSet("haze_mist", new Vector4(mistBegins, mistEnds, mistDensity, farScale));
        // The camera's own fog takes the same values, so it matches the shaders.
        environment.FogLightColor = colour;
        environment.FogDepthBegin = mistBegins;
        environment.FogDepthEnd = mistEnds;
        environment.FogDensity = mistDensity;
    }

    /// <summary>
    /// Whether the values last sent glowed, so that going dark still sends one black set before
    /// later calls are skipped.
    /// </summary>
    private static bool _glowing;

    /// <summary>The suns' glow (see SkyView's light shafts): the way towards each sun and how much of its light the haze
    /// glows with looking straight at it (linear, black for none — the setting off, or that sun down), forward-scattered
    /// as the haze falls between the eye and it (see haze_seen).</summary>
    public static void SetGlow(Vector3 towards, Color colour, Vector3 secondTowards, Color secondColour)
    {
        // Glowing if any channel of either sun is above zero.
        var glowing = colour.R + colour.G + colour.B + secondColour.R + secondColour.G + secondColour.B > 0f;
        // Skipped only while both this call and the last sent set are dark; the first dark call
        // still goes through and clears the shaders' glow.
        if (!glowing && !_glowing)
        {
            return; // untouched: the common case never reaches the RenderingServer
        }

        // Recorded before sending, so the next call compares against what the shaders now hold.
        _glowing = glowing;
        // The ways are sent even with black colours; haze_seen adds nothing while every colour is
        // black.
        RenderingServer.GlobalShaderParameterSet(GlowTowardsName, towards);
        RenderingServer.GlobalShaderParameterSet(GlowColourName, new Vector3(colour.R, colour.G, colour.B));
        RenderingServer.GlobalShaderParameterSet(Glow2TowardsName, secondTowards);
        RenderingServer.GlobalShaderParameterSet(Glow2ColourName, new Vector3(secondColour.R, secondColour.G, secondColour.B));
    }

    /// <summary>
    /// Same scheme as _glowing, for the moon's haze glow and sheen together.
    /// </summary>
    private static bool _moonShowing;

    /// <summary>The large moon (see SkyView's moon light at low altitudes): its way, its glow in the haze (as the suns',
    /// linear, black for none — the setting off or it down) and its disc as surfaces mirror it (likewise, black while
    /// neither Water nor Surface shine drawing the sky's sheen, the setting off, or by day) — as each shader's
    /// moon_mirrored reads it.</summary>
    public static void SetMoon(Vector3 towards, Color glow, Color sheen)
    {
        // One flag for both, so either one lit sends all three values.
        var showing = glow.R + glow.G + glow.B + sheen.R + sheen.G + sheen.B > 0f;
        if (!showing && !_moonShowing)
        {
            return;
        }

        _moonShowing = showing;
        RenderingServer.GlobalShaderParameterSet(MoonTowardsName, towards);
        RenderingServer.GlobalShaderParameterSet(MoonHazeName, new Vector3(glow.R, glow.G, glow.B));
        RenderingServer.GlobalShaderParameterSet(MoonSheenName, new Vector3(sheen.R, sheen.G, sheen.B));
    }

    /// <summary>
    /// Shader literals need a '.' in every culture and a digit after it: 2000f gives "2000.0" and
    /// 0.08f gives "0.08". Anything past four decimals is rounded.
    /// </summary>
    private static string Number(float value) => value.ToString("0.0###", CultureInfo.InvariantCulture); // precise, never grouped

    /// <summary>A shader with its <c>// HAZE</c> line replaced by the haze's code.</summary>
    public static string Into(string shader) => shader.Replace("// HAZE", Code);

    /// <summary>The haze's shader code, the moon's constants still named.</summary>
    public const string ShaderCode = @"// The haze's colour as the eye sees it; the mist's start, end and thickness, and how far the far haze takes to
// thicken (metres; 0 for none).
global uniform vec3 haze_colour;
global uniform vec4 haze_mist;

// The suns' light scattered in the haze (see SkyView and LightShafts): the way towards each sun, and how much of
// its light the haze glows with looking straight at it (linear, black for none: the Light shafts setting off, or
// that sun down).
global uniform vec3 glow_towards;
global uniform vec3 glow_colour;
global uniform vec3 glow2_towards;
global uniform vec3 glow2_colour;

// The large moon (from Moonlight low up, see SkyView): the way towards it, its glow in the haze as the suns' (black
// for none: the Light shafts setting off, Moonlight off, or the moon down) and its disc as water and glossy surfaces
// mirror it (linear, black for none: neither Water nor Surface shine drawing the sky's sheen, Moonlight off, the moon
// down, or by day).
global uniform vec3 moon_towards;
global uniform vec3 moon_haze;
global uniform vec3 moon_sheen;

vec4 haze(float distance) {
    vec3 c = haze_colour;
    vec3 linear = mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
    float mist = smoothstep(haze_mist.x, haze_mist.y, distance) * haze_mist.z;
    float far = haze_mist.w > 0.0 ? max(1.0 - exp(-distance / haze_mist.w), smoothstep(12000.0, 15500.0, distance)) : 0.0;
    return vec4(linear, 1.0 - (1.0 - mist) * (1.0 - far));
}

// How the haze's glow falls away from looking straight at a sun: most within about 15 degrees of it, and a wider,
// fainter part out to about 40, as light scattered forward by fine dust does.
float haze_lobe(vec3 towards, vec3 sun) {
    float c = max(dot(towards, sun), 0.0);
    float c2 = c * c;
    float c8 = c2 * c2 * c2 * c2;
    return 0.8 * c8 * c8 * c8 + 0.2 * c8;
}

// The haze seen looking one way (towards: the unit way from the eye to the point), with each sun's glow and the
// moon's scattered in it, as much as the air there is lit (sunlit: 1 in the open, less under cover, where the light
// from the sky doesn't reach, so a mine's mist never glows). Exactly haze() while none glows.
vec4 haze_seen(float distance, vec3 towards, float sunlit) {
    vec4 h = haze(distance);
    if (dot(glow_colour + glow2_colour + moon_haze, vec3(1.0)) > 0.0) {
        h.rgb += (glow_colour * haze_lobe(towards, glow_towards) + glow2_colour * haze_lobe(towards, glow2_towards)
            + moon_haze * haze_lobe(towards, moon_towards)) * sunlit;
    }
    return h;
}

// The large moon as a mirror sees it looking along the mirrored way (a unit way in the world), on a surface of this
// roughness: its disc and a soft glow round it, each spread by the surface's roughness and dimmed by as much
// (MoonLight.Mirrored, kept in step with it). Nothing while there's no moon to mirror.
vec3 moon_mirrored(vec3 mirrored, float roughness) {
    if (dot(moon_sheen, vec3(1.0)) <= 0.0) {
        return vec3(0.0);
    }
    float a = roughness * roughness;
    float spread = 2.0 * a * a;
    float c = max(dot(mirrored, moon_towards), 0.0);
    float disc = 1.0 / (1.0 / MOON_DISC_POWER + spread);
    float glow = 1.0 / (1.0 / MOON_GLOW_POWER + spread);
    return moon_sheen * (pow(c, disc) * (disc + 1.0) / (MOON_DISC_POWER + 1.0)
        + MOON_GLOW_WEIGHT * pow(c, glow) * (glow + 1.0) / (MOON_GLOW_POWER + 1.0));
}";

    /// <summary>The haze's shader code with the moon's disc and glow filled in.</summary>
    private static readonly string Code = ShaderCode.Replace("MOON_DISC_POWER", Number(2000f)).Replace("MOON_GLOW_POWER", Number(60f)).Replace("MOON_GLOW_WEIGHT", Number(0.08f));
}
