using System;
using Godot;

namespace Brarato.Client
{
    /// Shader fur: one material, shared by everything that wears it, worn over a body's own skin.
    ///
    /// @param root          Colour where the fur meets the skin.
    /// @param tip           Colour at the tips.
    /// @param length        Metres of hair. Longer fur gets broader, stronger streaks.
    /// @param spots         When given, a coat of dark rosettes over the base colour, as on a snow leopard.
    /// @param spotScale     Spots a metre.
    internal sealed class Fur
    {
        /// Streaks, not fibres, with the tips' tint varying a patch at a time, which is most
        /// of what makes skin look furred rather than painted.
        private const string Shader = @"shader_type spatial;
render_mode cull_back, diffuse_burley;

uniform vec3 root_colour : source_color = vec3(0.2);
uniform vec3 tip_colour : source_color = vec3(0.4);
uniform vec3 spot_colour : source_color = vec3(0.1);
uniform float spotted = 0.0;
// How many spots a metre.
uniform float spot_scale = 7.0;
// Long fur lies in broader, stronger streaks than short.
uniform float coarseness = 1.0;

float hash(vec2 p) {
    return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
}

vec2 hash2(vec2 p) {
    return fract(sin(vec2(dot(p, vec2(127.1, 311.7)), dot(p, vec2(269.5, 183.3)))) * 43758.5453);
}

float noise(vec2 p) {
    vec2 i = floor(p);
    vec2 f = fract(p);
    vec2 u = f * f * (3.0 - 2.0 * f);
    return mix(mix(hash(i), hash(i + vec2(1.0, 0.0)), u.x), mix(hash(i + vec2(0.0, 1.0)), hash(i + vec2(1.0, 1.0)), u.x), u.y);
}

// Dark rosettes: a ring darker than its middle, at random places a cell apart.
float rosettes(vec2 uv) {
    vec2 cell = floor(uv);
    vec2 f = fract(uv);
    float d = 8.0;
    for (int y = -1; y <= 1; y++) {
        for (int x = -1; x <= 1; x++) {
            vec2 o = vec2(float(x), float(y));
            d = min(d, length(o + hash2(cell + o) * 0.8 + 0.1 - f));
        }
    }
    return smoothstep(0.36, 0.28, d) * (0.6 + 0.4 * smoothstep(0.1, 0.2, d));
}

void fragment() {
    // UV is in metres: round the part, then along it. The streaks run along it, as fur lies.
    float near = clamp(1.0 - length(VERTEX) / 30.0, 0.0, 1.0);
    vec2 p = vec2(UV.x * 30.0, UV.y * 5.0) / coarseness;
    float streaks = noise(p) * 0.6 + noise(p * 2.3 + 7.1) * 0.4;
    float patches = noise(UV * 1.4 + 3.3);
    float shade = 0.35 + (streaks - 0.5) * 0.4 * near * min(coarseness, 1.6) + (patches - 0.5) * 0.35;
    vec3 c = mix(root_colour, tip_colour, clamp(shade, 0.0, 1.0));
    if (spotted > 0.0) {
        c = mix(c, spot_colour, rosettes(UV * spot_scale) * spotted);
    }

    // A light fuzz at the outline, where the light catches the tips side on.
    float rim = pow(1.0 - clamp(dot(NORMAL, VIEW), 0.0, 1.0), 3.0);
    ALBEDO = c + tip_colour * rim * 0.3;
    ROUGHNESS = 0.95;
    SPECULAR = 0.1;
}";
        /// <summary>
        /// Compiled once and shared by every Fur; each Fur still has its own material, and so its
        /// own colours.
        /// </summary>
        private static Shader? _shader;
        private readonly ShaderMaterial _material;

        public Fur(Color root, Color tip, float length, Color? spots = null, float spotScale = 7.0f)
        {
            _shader ??= new Shader { Code = Shader };
            _material = new ShaderMaterial { Shader = _shader };
            _material.SetShaderParameter("root_colour", root);
            _material.SetShaderParameter("tip_colour", tip);
            // Hair length over 0.03 m, held to 0.4 to 3: 0.03 m gives 1, 0.06 m gives 2, 0.01 m
            // gives 0.4 and 0.12 m gives 3. The shader caps the streaks' strength at 1.6, so past
            // 0.048 m longer fur only broadens them.
            _material.SetShaderParameter("coarseness", Math.Clamp(length / 0.03f, 0.4f, 3.0f));
            // Without spots, spotted stays 0 so the shader skips the rosettes, and spotScale goes
            // unused.
            if (spots is { } dark)
            {
                _material.SetShaderParameter("spot_colour", dark);
                _material.SetShaderParameter("spotted", 1.0f);
                _material.SetShaderParameter("spot_scale", spotScale);
            }
        }

        public void Wear(Node3D parent, Mesh mesh)
        {
            // Every wearer gets its own mesh instance over this one material, so a change to this
            // Fur's parameters shows on all of them.
            parent.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = _material });
        }
    }
}
