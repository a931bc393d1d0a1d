using System.Collections.Generic;

using Brarato.Core.Display;

using Godot;

using static Godot.Mathf;

namespace Brarato.Client;

/// <summary>
/// A soft, furry look drawn out of faceted polygons: each creature's own mesh again and again, expanded a little
/// along its normals, back to front so the hairs they grow are drawn over each other; and the skin underneath too
/// (a faceted model's skin is on screen in the gaps between the hairs, and purple pools of shade down in the
/// partings), dim, so the fur on top stays what you see; its colour from the hair's root up to its tip, the shapes
/// the hairs make of their own accord (hard little circles, drawn only while they're big enough on screen to be
/// seen as hairs, and a fine noise where they're too small) an extra cut of the surface; and lit the way fur is lit:
/// each hair catching the light as itself, broad in the hair's colour and fine along the strands, both brightest
/// towards the tips. Gone at a distance, where the mesh stands alone.
/// </summary>
internal static class ShellFur
{
    /// <summary>Shells drawn over a creature near by.</summary>
    public const int Layers = 16;

    /// <summary>Up to here a creature wears every shell.</summary>
    public const float NearM = 14f;

    /// <summary>From here on a creature wears only his skin.</summary>
    public const float FarM = 40f;

    /// <summary>The frillstag's coat with every shell.</summary>
    public static ShaderMaterial Near => Frillstag.Near;

    /// <summary>The middle level's material.</summary>
    public static ShaderMaterial Middle => Frillstag.Middle;

    /// <summary>The skin alone.</summary>
    public static ShaderMaterial Far => Frillstag.Far;

    /// <summary>The frillstag's coat for a creature <paramref name="distanceM"/> away.</summary>
    public static ShaderMaterial At(float distanceM) => Frillstag.At(distanceM);

    // The skin and its shells in one shader: the shells define SHELL, the temporal level WHOLE too.
    const string Source = """
        shader_type spatial;
        #ifdef WHOLE
        render_mode cull_back, diffuse_burley, specular_schlick_ggx;
        global uniform float frame_dither;
        #elif defined(SHELL)
        render_mode blend_mix, depth_draw_never, cull_back, diffuse_burley, specular_schlick_ggx;
        #else
        render_mode cull_back, diffuse_burley, specular_schlick_ggx;
        #endif

        // This layer's height in the fur, from the skin (0) to the tips (1).
        uniform float layer = 0.0;
        // Hairs across a metre of skin.
        uniform float strands_per_m = 380.0;
        // Locks: long fur lies together in long streaks this many to a metre across the hair, each about this many
        // times its hair's length long, with partings between; short fur and velvet stand as an even pile.
        uniform float locks_per_m = 34.0;
        uniform float lock_lengths = 3.0;
        uniform float matting = 0.8;
        // How far off the skin the fur stands and how far back along it it lies, as shares of its length: it lies
        // nearly flat, as the Blender groom combs it.
        uniform float depth_share = 0.55;
        uniform float lie = 0.75;
        uniform vec3 under_colour : source_color = vec3(0.35, 0.27, 0.19);
        uniform vec3 skin_colour : source_color = vec3(0.11, 0.1, 0.095);
        // The way the hair lies: from the groom itself (each point of skin carries it, from its strands' UVs: see
        // ShellFur.Groomed), or, for the frillstag, back and down along the body and down the legs.
        uniform bool groomed = false;

        varying vec3 tip_colour;
        varying float root_share;
        varying float fur_length;
        varying float bare;
        varying vec3 strand;
        // Where this point of skin is with the body at rest (Blender's axes), and the way its hair lies there.
        varying vec3 rest;
        varying vec3 flow_rest;
        // How much the hair here catches the light, and how it's tilted: each lock and hair lies a little its own
        // way, so the shine along the hair breaks into streaks lock by lock, as it does on real fur.
        varying float glint;
        varying float tilt;

        vec3 to_linear(vec3 c) {
            return mix(c / 12.92, pow((c + 0.055) / 1.055, vec3(2.4)), step(vec3(0.04045), c));
        }

        float hash12(vec2 p) {
            vec3 p3 = fract(vec3(p.xyx) * 0.1031);
            p3 += dot(p3, p3.yzx + 33.33);
            return fract((p3.x + p3.y) * p3.z);
        }

        vec2 hash22(vec2 p) {
            vec3 p3 = fract(vec3(p.xyx) * vec3(0.1031, 0.1030, 0.0973));
            p3 += dot(p3, p3.yzx + 33.33);
            return fract((p3.xx + p3.yz) * p3.zy);
        }

        float hash13(vec3 p3) {
            p3 = fract(p3 * 0.1031);
            p3 += dot(p3, p3.zyx + 31.32);
            return fract((p3.x + p3.y) * p3.z);
        }

        float noise2(vec2 p) {
            vec2 i = floor(p);
            vec2 f = fract(p);
            vec2 u = f * f * (3.0 - 2.0 * f);
            return mix(mix(hash12(i), hash12(i + vec2(1.0, 0.0)), u.x),
                mix(hash12(i + vec2(0.0, 1.0)), hash12(i + vec2(1.0, 1.0)), u.x), u.y);
        }

        float noise3(vec3 p) {
            vec3 i = floor(p);
            vec3 f = fract(p);
            vec3 u = f * f * (3.0 - 2.0 * f);
            float a = mix(mix(hash13(i), hash13(i + vec3(1.0, 0.0, 0.0)), u.x),
                    mix(hash13(i + vec3(0.0, 1.0, 0.0)), hash13(i + vec3(1.0, 1.0, 0.0)), u.x), u.y);
            float b = mix(mix(hash13(i + vec3(0.0, 0.0, 1.0)), hash13(i + vec3(1.0, 0.0, 1.0)), u.x),
                    mix(hash13(i + vec3(0.0, 1.0, 1.0)), hash13(i + vec3(1.0, 1.0, 1.0)), u.x), u.y);
            return mix(a, b, u.z);
        }

        // Where the locks are: a pattern laid out along the hair in the body's own space, long that way and narrow
        // across it, so it has no seams; 0 in a parting, 1 in the thick of a lock.
        float locks(out vec3 q) {
            float along = dot(rest, flow_rest);
            vec3 across = rest - flow_rest * along;
            q = across * locks_per_m + flow_rest * along / max(fur_length * lock_lengths, 0.02);
            return noise3(q) * 0.45 + noise3(q * 2.3 + vec3(7.7, 3.1, 5.3)) * 0.3
                + noise3(q * 5.1 + vec3(1.3, 8.2, 4.4)) * 0.25;
        }

        void vertex() {
            tip_colour = to_linear(COLOR.rgb);
            fur_length = COLOR.a * 0.12;
            root_share = UV2.x;
            bare = 1.0 - UV2.y;
            rest = vec3(CUSTOM0.x, 1.0 - CUSTOM0.y, CUSTOM0.z);
            // The way the fur lies (Blender's axes; the model's are x, z, -y, facing -z): the groom's own, or back and
            // down along the body and down the legs.
            if (groomed) {
                vec3 combed = CUSTOM1.xyz;
                flow_rest = dot(combed, combed) > 1e-8 ? normalize(combed) : vec3(0.0, -1.0, 0.0);
            } else {
                float legs = 1.0 - smoothstep(0.9, 1.25, rest.z);
                flow_rest = normalize(mix(vec3(0.0, -0.8, -0.5), vec3(0.0, -0.1, -1.0), legs));
            }
            vec3 flow = vec3(flow_rest.x, flow_rest.z, -flow_rest.y);
            vec3 along = flow - NORMAL * dot(flow, NORMAL);
            along = dot(along, along) > 1e-6 ? normalize(along) : vec3(0.0, -1.0, 0.0);
        #ifdef SHELL
            VERTEX += NORMAL * (fur_length * depth_share * layer) + along * (fur_length * lie * layer * layer);
        #endif
            strand = normalize((MODELVIEW_MATRIX * vec4(normalize(along * lie + NORMAL * depth_share), 0.0)).xyz);
        }

        void fragment() {
            vec3 root_colour = tip_colour * root_share;
            vec3 q;
            float lock = locks(q);
            // Each lock a shade of its own, streaking along the hair.
            float shade = 0.65 + 0.7 * noise3(q * 0.6 + vec3(3.1, 1.7, 9.2));
        #ifdef SHELL
            if (fur_length < 0.0015 || bare > 0.5) {
                discard;
            }
            float h = layer;
            // In a lock the hair reaches its full length; in a parting it's lower, so each layer further up shows the
            // locks as streaks lying along the body, with darker partings between.
            float matt = matting * smoothstep(0.006, 0.02, fur_length);
            float reach = min(mix(1.0, 0.15 + 0.95 * lock, matt), 1.0);
            float edge = fwidth(lock) * 1.5 + 0.06;
            float in_lock = smoothstep(h - edge, h + edge, reach);
            // The hairs themselves, where they're big enough on screen to tell apart; each its own length, a few of
            // them the short, pale undercoat.
            vec2 p = UV * strands_per_m;
            vec2 cell = floor(p);
            vec2 f = fract(p) - (0.25 + 0.5 * hash22(cell + 17.0));
            float r = hash12(cell);
            float speck = step(r, 0.07) * step(0.03, fur_length);
            float own = (0.55 + 0.45 * fract(r * 7.13)) * mix(1.0, 0.45, speck);
            float radius = 0.48 * clamp(1.0 - h / own, 0.0, 1.0);
            float d = length(f);
            float aa = max(fwidth(d), 1e-4);
            float a = 1.0 - smoothstep(radius - aa, radius + aa, d);
            // Hairs too small on screen to tell apart: their share of the skin instead, so nothing shimmers.
            float far = clamp(length(fwidth(p)) - 0.6, 0.0, 1.0);
            a = mix(a, 0.3 + 0.6 * clamp(1.0 - h, 0.0, 1.0), far);
            // Lighter towards the tips, more on some hairs than others (grizzled).
            float grizzle = h * h * mix(0.3 + 0.7 * hash12(cell + 11.0), 0.65, far);
            vec3 c = mix(root_colour, tip_colour, grizzle) * shade * (0.9 + 0.2 * mix(hash12(cell + 5.0), 0.5, far));
            c = mix(c, under_colour, speck * (1.0 - far));
            // Deep in the fur, and down in the partings, little light gets in.
            ALBEDO = c * mix(0.28, 1.0, h);
            ALPHA = in_lock * a;
        #ifdef WHOLE
            // Whole (the temporal level): no shadow, as blended; and cut at a threshold that changes from frame to frame and
            // layer to layer, laid on the skin in cells about a pixel across (half-millimetre cells grouped by powers of two
            // as the creature nears or recedes, so they don't swim), so the frames blended give back each hair's soft cover.
            // Each cell's threshold steps through the range by the golden ratio from one frame to the next (frame_dither
            // counts frames in steps of 5.588238), so a few frames blended already cover it evenly, rather than at random.
            if (IN_SHADOW_PASS) {
                discard;
            }
            vec2 cut_at = UV * 2048.0;
            float cut_footprint = max(length(dFdx(cut_at)), length(dFdy(cut_at)));
            vec2 cut_cell = floor(cut_at / exp2(ceil(log2(max(cut_footprint, 1e-3)))));
            vec3 cut_p = fract(vec3(cut_cell, layer * 97.0) * vec3(0.1031, 0.1030, 0.0973));
            cut_p += dot(cut_p, cut_p.yxz + 33.33);
            float cut = fract(fract((cut_p.x + cut_p.y) * cut_p.z) + frame_dither / 5.588238 * 0.618034);
            ALPHA_SCISSOR_THRESHOLD = mix(0.02, 0.98, cut);
        #endif
            glint = h * (0.2 + 0.8 * lock);
            // Fine streaks along the hair, a few millimetres across and many centimetres long.
            float run = dot(rest, flow_rest);
            vec3 streaks = (rest - flow_rest * run) * 150.0 + flow_rest * run * 7.0;
            tilt = (noise3(streaks) - 0.5) * 0.55 + (noise3(q * 1.3 + vec3(11.0, 2.0, 5.0)) - 0.5) * 0.3
                + (hash12(cell + 23.0) - 0.5) * 0.3 * (1.0 - far);
            ROUGHNESS = 0.85;
            SPECULAR = 0.08;
        #else
            // The skin under the fur (and the coat itself, seen from far off when only this is drawn); and the bare
            // nose and lips, finely pebbled, dark and moist.
            vec3 coat = mix(root_colour, tip_colour, 0.4) * 0.85 * shade;
            float pebble = noise2(UV * 520.0) * 0.6 + noise2(UV * 1300.0) * 0.4;
            ALBEDO = mix(coat, skin_colour * (0.75 + 0.5 * pebble), bare);
            ROUGHNESS = mix(0.9, 0.6 + 0.15 * pebble, bare);
            SPECULAR = mix(0.08, 0.25, bare);
            glint = 0.3 * lock;
            tilt = (lock - 0.5) * 0.6;
        #endif
        }

        void light() {
            float ndl = dot(NORMAL, LIGHT);
            float wrap = clamp((ndl + 0.3) / 1.3, 0.0, 1.0);
            DIFFUSE_LIGHT += mix(wrap, clamp(ndl, 0.0, 1.0), bare) * ATTENUATION * LIGHT_COLOR / PI;
            // Hair's two shines: a fine white one along the strands and a broader one in the hair's own colour.
            vec3 hv = normalize(LIGHT + VIEW);
            float th1 = dot(normalize(strand + NORMAL * (tilt - 0.1)), hv);
            float th2 = dot(normalize(strand + NORMAL * (tilt + 0.1)), hv);
            float s1 = pow(sqrt(max(1.0 - th1 * th1, 0.0)), 60.0);
            float s2 = pow(sqrt(max(1.0 - th2 * th2, 0.0)), 14.0);
            vec3 sheen = clamp(tip_colour * 4.0, 0.0, 1.0);
            vec3 hair = (vec3(0.04) * s1 + sheen * s2 * 0.05) * glint * smoothstep(-0.1, 0.4, ndl);
            float wet = pow(max(dot(NORMAL, hv), 0.0), 40.0) * 0.12 * clamp(ndl * 4.0, 0.0, 1.0);
            SPECULAR_LIGHT += mix(hair, vec3(wet), bare) * ATTENUATION * LIGHT_COLOR / PI;
        }
        """;

    static Shader? _skin;
    static Shader? _shell;

    /// <summary>The shader code for the skin alone, for a shell of an edge form, or for a shell of the temporal level.</summary>
    internal static string Code(CutoutEdges? shell) =>
        shell switch
        {
            null => Source,
            CutoutEdges.Whole => Source.Replace("shader_type spatial;", "shader_type spatial;\n#define SHELL\n#define WHOLE", System.StringComparison.Ordinal),
            _ => Source.Replace("shader_type spatial;", "shader_type spatial;\n#define SHELL", System.StringComparison.Ordinal),
        };

    // Each mesh with one surface's hairs lying the way their strands' UVs say (from the groom), carried in its
    // second custom channel; the other surfaces copied as they are, their materials and names alike. Cached by
    // mesh for the whole program.
    static readonly Dictionary<Mesh, ArrayMesh> _groomed = [];

    public static ArrayMesh Groomed(ArrayMesh mesh, int furred)
    {
        if (_groomed.TryGetValue(mesh, out ArrayMesh? made))
        {
            return made;
        }

        made = new ArrayMesh();
        for (int surface = 0; surface < mesh.GetSurfaceCount(); surface++)
        {
            Godot.Collections.Array arrays = mesh.SurfaceGetArrays(surface);
            // Only the format bits this mask keeps are carried over to the copy, for every surface
            // alike.
            long format = (long)mesh.SurfaceGetFormat(surface) & 704634880L;
            if (surface == furred)
            {
                // Slot 7 is the second custom channel (Mesh.ArrayType.Custom1), which the shader
                // reads as CUSTOM1 when groomed is on. Only the surface numbered furred is combed,
                // so a furred outside the mesh's surfaces leaves a plain copy. Without triangles
                // every point gets no direction, and the shader then lets the hair lie straight
                // down.
                arrays[7] = Combed(arrays[0].AsVector3Array(), arrays[4].AsVector2Array(),
                    arrays[(int)Mesh.ArrayType.Index].AsInt32Array());
                // The second custom channel as three floats.
                format = (format & ~(7L << 16)) | (6L << 16);
            }

            EngineMeshes.AddSurface(made, mesh.SurfaceGetPrimitiveType(surface), arrays, (Mesh.ArrayFormat)format);
            // Surfaces are added one by one in the source's order, so the copy's surface numbers
            // match and names and materials line up.
            made.SurfaceSetName(surface, mesh.SurfaceGetName(surface));
            made.SurfaceSetMaterial(surface, mesh.SurfaceGetMaterial(surface));
        }

        // Keyed by the mesh alone, so later calls for this mesh get this result whichever surface
        // they name.
        _groomed[mesh] = made;
        return made;
    }

    // Each point's direction the way its hair lies: for each triangle, the way its UVs' V runs across it,
    // weighted by the triangle's size, summed over the triangles a point belongs to, and turned into Blender's
    // axes for the shader.
    static float[] Combed(Vector3[] at, Vector2[] uv, int[] triangles)
    {
        Vector3[] across = new Vector3[at.Length];
        // Indices left over past the last whole triangle are ignored.
        for (int i = 0; i + 2 < triangles.Length; i += 3)
        {
            (int a, int b, int c) = (triangles[i], triangles[i + 1], triangles[i + 2]);
            Vector3 edge = at[b] - at[a];
            Vector3 other = at[c] - at[a];
            Vector2 about = uv[b] - uv[a];
            Vector2 elsewhere = uv[c] - uv[a];
            // The UVs' winding. It is negative on mirrored islands and zero where the triangle's
            // UVs are collapsed.
            float skew = about.X * elsewhere.Y - elsewhere.X * about.Y;
            // dP/dV times the winding: (other·du1 − edge·du2) is the direction V grows across the
            // triangle, scaled by the winding. Its sign puts mirrored islands the right way round.
            // For edge (1,0,0) with du,dv (1,0) and other (0,1,0) with (0,1), the skew is 1 and
            // the direction is (0,1,0). Collapsed UVs give a sign of 0 and are skipped below.
            Vector3 direction = (other * about.X - edge * elsewhere.X) * System.Math.Sign(skew);
            // Twice the triangle's area; only its relative size counts.
            float size = edge.Cross(other).Length();
            if (direction.LengthSquared() < 1e-14f || size <= 0f)
            {
                continue;
            }

            // Each triangle's direction is made unit length first, so UV scale has no say and only
            // its area weights it.
            direction = direction.Normalized() * size;
            // Summed into all three corners. A point split along a UV seam only gathers the
            // triangles that use it.
            across[a] += direction;
            across[b] += direction;
            across[c] += direction;
        }

        float[] lie = new float[at.Length * 3];
        for (int i = 0; i < at.Length; i++)
        {
            Vector3 direction = across[i];
            // Points that gathered nothing, or whose sums cancelled, get zero. The shader takes
            // zero to mean straight down.
            direction = direction.LengthSquared() > 1e-14f ? direction.Normalized() : Vector3.Zero;
            // Stored as (x, −z, y). The shader turns it back with (x, z, −y), so the round trip
            // gives the model's own direction.
            lie[i * 3] = direction.X;
            lie[i * 3 + 1] = -direction.Z;
            lie[i * 3 + 2] = direction.Y;
        }

        return lie;
    }

    /// <summary>The frillstag's coat, with the shader's own settings.</summary>
    public static Coat Frillstag { get; } = new Coat();

    /// <summary>A coat's materials at each distance: the skin, with its shells chained after it as next passes.</summary>
    internal sealed class Coat
    {
        public Coat(params (string Name, Variant Value)[] settings)
        {
            // Each level is its own chain of materials; no material is shared between Near, Middle
            // and Far.
            Near = Chain(Layers, settings);
            Middle = Chain(8, settings);
            // No shells: the loop in Chain doesn't run and the skin is returned alone.
            Far = Chain(0, settings);
        }

        public ShaderMaterial Near { get; }

        public ShaderMaterial Middle { get; }

        public ShaderMaterial Far { get; }

        /// <summary>
        /// Nearer than 14 m gets every shell, from 14 m up to but not including 40 m half of them,
        /// and from 40 m on the skin alone. A NaN distance fails both tests and gets the skin.
        /// </summary>
        public ShaderMaterial At(float distanceM) =>
            distanceM < NearM ? Near : distanceM < FarM ? Middle : Far;

        static ShaderMaterial Chain(int layers, (string Name, Variant Value)[] settings)
        {
            // Both shaders are made once, by the first coat built, and shared by every coat after
            // it.
            _skin ??= new Shader { Code = Code(null) };
            _shell ??= EdgeForms.Made(form => Code(form));

            ShaderMaterial skin = Set(new ShaderMaterial { Shader = _skin }, settings);
            ShaderMaterial last = skin;
            // Shell heights run from 1/layers to 1; with 8 layers they go 0.125, 0.25 … 1.0. The
            // skin keeps the shader's default layer of 0. With no layers nothing divides.
            for (int layer = 1; layer <= layers; layer++)
            {
                // Blended shells sit among the transparent objects, where a higher priority draws
                // later. Each layer up is therefore drawn over the one below it.
                ShaderMaterial shell = Set(new ShaderMaterial { Shader = _shell, RenderPriority = layer }, settings);
                // Set after the settings, so a "layer" among them only reaches the skin.
                shell.SetShaderParameter("layer", (float)layer / layers);
                // Each shell hangs off the one before, so the whole coat is drawn from the skin
                // material alone.
                last.NextPass = shell;
                last = shell;
            }

            return skin;
        }

        static ShaderMaterial Set(ShaderMaterial material, (string Name, Variant Value)[] settings)
        {
            // Applied in order, so a name given twice keeps its last value.
            foreach ((string name, Variant value) in settings)
            {
                material.SetShaderParameter(name, value);
            }

            return material;
        }
    }
}
