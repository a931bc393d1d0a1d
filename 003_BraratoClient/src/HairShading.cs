namespace Brarato.Client;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Brarato.Core.Display;

using Godot;

// The hair, drawn as cards shaded like the hull under them. Its sway is the same chain; the surface is chosen here,
// and a binormal that runs the wrong way along the strands is turned the right way.
internal static class HairShading
{
    // Whole's card cut-out: each frame's threshold between 0.3 and 0.7, held fixed over a cell about a pixel wide in
    // the strands' texture, so the edge reads as a jagged pixel edge rather than a grey fringe.
    public const string CardDither = "    vec2 cut_texel = UV * vec2(textureSize(strands, 0));\r\n    float cut_footprint = max(length(dFdx(cut_texel)), length(dFdy(cut_texel)));\r\n    vec2 cut_cell = floor(cut_texel / exp2(ceil(log2(max(cut_footprint, 1e-3)))));\r\n    vec3 cut_p = fract(vec3(cut_cell, 17.0) * vec3(0.1031, 0.1030, 0.0973));\r\n    cut_p += dot(cut_p, cut_p.yxz + 33.33);\r\n    float card_cut = mix(0.3, 0.7, fract(fract((cut_p.x + cut_p.y) * cut_p.z) + frame_dither / 5.588238 * 0.618034));";

    public static bool Tried { get; set; }

    // One card's shader, the two parts named by the surface chosen: blended relies on the material's depth prepass,
    // whole's dither cut-out draws without one.
    public static string Code(CutoutEdges form, string sway, string move) => (
        "shader_type spatial;\r\n" +
        "#define FORM\r\n" +
        "#ifdef BLENDED\r\n" +
        "render_mode cull_disabled, depth_prepass_alpha;\r\n" +
        "#endif\r\n" +
        "#ifdef WHOLE\r\n" +
        "render_mode cull_disabled;\r\n" +
        "#endif\r\n" +
        "\r\n" +
        "uniform sampler2D strands : source_color, filter_linear_mipmap_anisotropic;\r\n" +
        "// The hair's own colour, linear: a very dark brown with a warm cast (the stills' melanin 1.0, redness 0.05).\r\n" +
        "uniform vec3 hair_colour = vec3(0.016, 0.0095, 0.0062);\r\n" +
        "// The share of the light behind a thin lock that comes through it, tinted (a quarter of the first try's, whose rim\r\n" +
        "// light through every card turned the cloak orange in the look test's first still).\r\n" +
        "uniform vec3 through_colour = vec3(0.065, 0.026, 0.01);\r\n" +
        "uniform float fine_shine = 0.08;\r\n" +
        "uniform float broad_shine = 0.04;\r\n" +
        "uniform float fine_power = 80.0;\r\n" +
        "uniform float broad_power = 12.0;\r\n" +
        "// Each shine's slant along the strand: the fine one toward the root, the broad one toward the tip.\r\n" +
        "uniform float fine_shift = -0.08;\r\n" +
        "uniform float broad_shift = 0.14;\r\n" +
        "// How much darker the cards lying deepest in the mass are.\r\n" +
        "uniform float deep_dark = 0.7;\r\n" +
        "// The mesh's binormal's way along the strand: 1 toward the tip, -1 toward the root.\r\n" +
        "uniform float binormal_to_tip = 1.0;\r\n" +
        "global uniform float frame_dither;\r\n" +
        "\r\n" +
        "SWAY\r\n" +
        "\r\n" +
        "varying float outer;\r\n" +
        "varying float tip;\r\n" +
        "varying vec3 strand;\r\n" +
        "varying float gloss;\r\n" +
        "varying float through;\r\n" +
        "varying float occlusion;\r\n" +
        "varying float jitter;\r\n" +
        "\r\n" +
        "float hash1(float x) {\r\n" +
        "    return fract(sin(x * 127.1) * 43758.5453);\r\n" +
        "}\r\n" +
        "\r\n" +
        "// The light along a strand: square to the half-way line, the strand slanted toward its root or tip.\r\n" +
        "float lobe(vec3 along, vec3 normal, float shift, float power, vec3 half_way) {\r\n" +
        "    float d = dot(normalize(along + normal * shift), half_way);\r\n" +
        "    return pow(sqrt(clamp(1.0 - d * d, 0.0, 1.0)), power);\r\n" +
        "}\r\n" +
        "\r\n" +
        "void vertex() {\r\n" +
        "    MOVE\r\n" +
        "    outer = COLOR.r;\r\n" +
        "    tip = 1.0 - UV.y;\r\n" +
        "}\r\n" +
        "\r\n" +
        "void fragment() {\r\n" +
        "    vec4 picture = texture(strands, UV);\r\n" +
        "    // A little denser than the picture, so a lock's body stays whole and only its edges and tips go soft. (Denser\r\n" +
        "    // still towards the tips was tried: the strands' loose ends then hung in the air round the shins as specks.)\r\n" +
        "    float coverage = clamp(picture.a * 1.4, 0.0, 1.0);\r\n" +
        "    ALPHA = coverage;\r\n" +
        "#ifdef WHOLE\r\n" +
        "    // Cut each frame between 0.3 and 0.7 (see HairShading.CardDither); at a fixed edge in the shadow pass.\r\n" +
        "CARD_CUT\r\n" +
        "    ALPHA_SCISSOR_THRESHOLD = IN_SHADOW_PASS ? 0.5 : card_cut;\r\n" +
        "#endif\r\n" +
        "\r\n" +
        "    // Lighter and darker strands, the lighter shining more; a lock darker where its strands lie thickest, and the\r\n" +
        "    // cards deepest in the mass darker still.\r\n" +
        "    float shade = smoothstep(0.015, 0.055, dot(picture.rgb, vec3(0.333)));\r\n" +
        "    float density = textureLod(strands, UV, 5.5).a;\r\n" +
        "    occlusion = mix(1.0, 0.6, smoothstep(0.35, 0.85, density)) * mix(1.0, 1.0 - deep_dark, 1.0 - outer);\r\n" +
        "    ALBEDO = hair_colour * (0.7 + 0.6 * shade) * occlusion;\r\n" +
        "    AO = occlusion;\r\n" +
        "    ROUGHNESS = 0.5;\r\n" +
        "    gloss = 0.5 + 0.9 * shade;\r\n" +
        "    // Light comes through only the outermost locks, where they're thin: their stray strands and tips.\r\n" +
        "    float thin = clamp((1.0 - picture.a) * 0.7 + smoothstep(0.55, 1.0, tip) * 0.6, 0.0, 1.0);\r\n" +
        "    through = thin * smoothstep(0.6, 1.0, outer) * (1.0 - 0.8 * smoothstep(0.35, 0.85, density));\r\n" +
        "\r\n" +
        "    // Shaded as the hull under it is, from either side of the card.\r\n" +
        "    if (!FRONT_FACING) {\r\n" +
        "        NORMAL = -NORMAL;\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    strand = normalize(BINORMAL) * binormal_to_tip;\r\n" +
        "    // Each strand a little slanted its own way, from where it lies across the lock.\r\n" +
        "    jitter = hash1(floor(UV.x * 1400.0)) - 0.5;\r\n" +
        "}\r\n" +
        "\r\n" +
        "void light() {\r\n" +
        "    float ndl = dot(NORMAL, LIGHT);\r\n" +
        "    DIFFUSE_LIGHT += clamp((ndl + 0.4) / 1.4, 0.0, 1.0) * ATTENUATION * LIGHT_COLOR / PI * occlusion;\r\n" +
        "\r\n" +
        "    vec3 h = normalize(LIGHT + VIEW);\r\n" +
        "    float lit = clamp(ndl * 2.0 + 0.3, 0.0, 1.0) * ATTENUATION * occlusion * gloss;\r\n" +
        "    float fine = lobe(strand, NORMAL, fine_shift + jitter * 0.06, fine_power, h);\r\n" +
        "    float broad = lobe(strand, NORMAL, broad_shift + jitter * 0.1, broad_power, h);\r\n" +
        "    vec3 white = vec3(dot(LIGHT_COLOR, vec3(0.2126, 0.7152, 0.0722)));\r\n" +
        "    vec3 tone = mix(vec3(1.0), hair_colour / max(max(hair_colour.r, hair_colour.g), max(hair_colour.b, 1e-4)), 0.5);\r\n" +
        "    SPECULAR_LIGHT += (fine * fine_shine * mix(LIGHT_COLOR, white, 0.6) + broad * broad_shine * tone * LIGHT_COLOR) * lit / PI;\r\n" +
        "\r\n" +
        "    // Light from behind, through thin tips and edges at the mass's outline (where the hull's normal it carries turns\r\n" +
        "    // away from the eye), and never more than a few times the hair's own colour under that light, so only the outline\r\n" +
        "    // and the thin tips glow warm, never the whole cloak.\r\n" +
        "    float behind = pow(clamp(-dot(LIGHT, VIEW), 0.0, 1.0), 2.0);\r\n" +
        "    float outline = pow(1.0 - abs(dot(NORMAL, VIEW)), 3.0);\r\n" +
        "    vec3 under = ATTENUATION * LIGHT_COLOR / PI;\r\n" +
        "    SPECULAR_LIGHT += min(through_colour * through * outline * behind * under, hair_colour * 4.0 * under);\r\n" +
        "}")
        .Replace("#define FORM", form is CutoutEdges.Whole ? "#define WHOLE" : "#define BLENDED")
        .Replace("CARD_CUT", CardDither)
        .Replace("SWAY", sway)
        .Replace("MOVE", move);

    // Marks each card point with how far out it lies from the hull under it (the vertex colour's red, 1 at the
    // outside of the mass), and works out which way the mesh's binormal runs along the strands. Returns the marked
    // mesh and the value for the binormal_to_tip uniform that turns the binormal toward the tip.
    public static ValueTuple<ArrayMesh, float> Deepened(Mesh hair, Transform3D hairPlace, Mesh hull, Transform3D hullPlace)
    {
        // Only the first surface is read, and its arrays are reused for the marked mesh.
        Godot.Collections.Array arrays = hair.SurfaceGetArrays(0);
        Vector3[] points = arrays[(int)ArrayMesh.ArrayType.Vertex].AsVector3Array();
        Vector3[] normals = arrays[(int)ArrayMesh.ArrayType.Normal].AsVector3Array();
        float[] tangents = arrays[(int)ArrayMesh.ArrayType.Tangent].AsFloat32Array();
        Vector2[] uvs = arrays[(int)ArrayMesh.ArrayType.TexUV].AsVector2Array();
        int[] indices = arrays[(int)ArrayMesh.ArrayType.Index].AsInt32Array();
        Godot.Collections.Array hullArrays = hull.SurfaceGetArrays(0);
        // Hull points go into the same space as the card points, which get hairPlace below.
        Vector3[] hullPoints = [.. hullArrays[(int)ArrayMesh.ArrayType.Vertex].AsVector3Array().Select(p => hullPlace * p)];
        // Normals are turned by the basis alone and renormalised, since the basis may scale them.
        Vector3[] hullNormals = [.. hullArrays[(int)ArrayMesh.ArrayType.Normal].AsVector3Array().Select(n => (hullPlace.Basis * n).Normalized())];

        // Each card point's distance out from its nearest hull point, along that hull point's normal.
        float[] offsets = new float[points.Length];
        int[] under = new int[points.Length];
        // Each iteration writes only its own slot, so the arrays need no lock. The search is every
        // hull point for every card point.
        Parallel.For(0, points.Length, i =>
        {
            Vector3 p = hairPlace * points[i];
            float bestSquared = float.MaxValue;
            int best = 0;

            for (int index = 0; index < hullPoints.Length; index++)
            {
                float sq = p.DistanceSquaredTo(hullPoints[index]);

                // A strict less-than keeps the lowest index among equally near hull points.
                if (sq < bestSquared)
                {
                    (bestSquared, best) = (sq, index);
                }
            }

            // Signed: positive along the nearest hull point's normal, negative behind it.
            offsets[i] = (p - hullPoints[best]).Dot(hullNormals[best]);
            under[i] = best;
        });

        // Which side of the hull the mass lies on, by the median, and how far out its outermost tenth lies.
        float[] floor = offsets.OrderBy(d => d).ToArray();
        // The median's sign decides which way "out" runs. If at least half the points lie at or
        // beyond the hull along its normals, this is 1. Otherwise it is -1, and every offset times
        // outer reads outward as positive.
        float outer = floor[floor.Length / 2] >= 0f ? 1f : -1f;
        // The outer tenth's edge: the 90th percentile of the offsets, or the 10th percentile
        // negated when the mass lies on the hull's inner side. It is held at no less than 1 mm.
        // With 200 points and outer 1, that is the sorted offset at index 180.
        float deep = Math.Max(0.001f, outer > 0f ? floor[(int)(floor.Length * 0.9)] : -floor[(int)(floor.Length * 0.1)]);

        // The furthest out any card lies over each cell of the hull.
        Dictionary<(int x, int y, int z), float> clearance = [];

        for (int i = 0; i < offsets.Length; i++)
        {
            // The cell is that of the hull point under the card, not of the card point itself, so
            // cards over the same hull patch share one clearance.
            ValueTuple<int, int, int> cell = Cell(hullPoints[under[i]]);
            // A cell not yet seen counts as 0, so a clearance is never negative. A cell whose
            // cards all lie inside the hull stays at 0.
            clearance[cell] = Math.Max(clearance.GetValueOrDefault(cell), offsets[i] * outer);
        }

        (int x, int y, int z)[] neighbourhood =
        [.. from x in new[] { -1, 0, 1 }
            from y in new[] { -1, 0, 1 }
            from z in new[] { -1, 0, 1 }
            select (x, y, z)];

        // Each point's depth: how far out it lies against the furthest card over its cell's neighbourhood, that
        // furthest never counted past the outermost tenth.
        Color[] colors = new Color[offsets.Length];

        for (int i = 0; i < offsets.Length; i++)
        {
            ValueTuple<int, int, int> cell = Cell(hullPoints[under[i]]);

            // This can stay 0 when no card lies outside nearby. The 2 cm floor below then keeps
            // the divide finite.
            float deepest = 0f;

            foreach ((int x, int y, int z) in neighbourhood)
            {
                // All 27 cells around this one, the cell itself included. Cells with no card count
                // as 0.
                deepest = Math.Max(deepest, clearance.GetValueOrDefault((cell.Item1 + x, cell.Item2 + y, cell.Item3 + z)));
            }

            // Red is the outward offset over 0.9 of the smaller of the neighbourhood's furthest
            // card and the outer tenth, with that divisor never below 2 cm. A point whose offset
            // times outer is 0.02 m, with deepest 0.06 and deep 0.05, gets 0.02 / 0.045 = 0.44.
            // Points inside the hull clamp to 0.
            colors[i] = new Color(
                Math.Clamp(offsets[i] * outer / Math.Max(0.9f * Math.Min(deepest, deep), 0.02f), 0f, 1f),
                1f,
                1f,
                1f);
        }

        // Only red carries depth; the other channels are 1.
        arrays[(int)ArrayMesh.ArrayType.Color] = colors;

        // Which way the mesh's binormal runs: each triangle votes whether it points along the texture's v (toward
        // the root, since the tip is 1 - v) or against it.
        int flipped = 0;

        // Three indices per triangle; a trailing incomplete set is dropped.
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            int c1 = indices[i], c2 = indices[i + 1], c3 = indices[i + 2];
            Vector3 edge1 = points[c2] - points[c1];
            Vector3 edge2 = points[c3] - points[c1];
            Vector2 uvEdge1 = uvs[c2] - uvs[c1];
            Vector2 uvEdge2 = uvs[c3] - uvs[c1];
            float determinant = uvEdge1.X * uvEdge2.Y - uvEdge2.X * uvEdge1.Y;

            // Skips triangles whose UVs are degenerate and so give no v direction. Also skips
            // those whose first corner has no tangent, at four floats per vertex. With no tangents
            // at all, no triangle votes and the result is 1.
            if (Math.Abs(determinant) < 1e-12f || tangents.Length < c1 * 4 + 4)
            {
                continue;
            }

            // The surface direction in which v grows (dP/dv), solved from the triangle's two edges
            // and their UV edges.
            Vector3 alongV = (edge2 * uvEdge1.X - edge1 * uvEdge2.X) / determinant;
            Vector3 tangent = new(tangents[c1 * 4], tangents[c1 * 4 + 1], tangents[c1 * 4 + 2]);
            // The binormal Godot builds: normal cross tangent, times the tangent's fourth float as
            // its handedness sign. Only the first corner is sampled.
            Vector3 binormal = normals[c1].Cross(tangent) * tangents[c1 * 4 + 3];
            // The net vote: plus for a binormal running along v (toward the root), minus against
            // it.
            flipped += binormal.Dot(alongV) > 0f ? 1 : -1;
        }

        ArrayMesh deepened = new();
        // The source's primitive type is kept when known; any other mesh is taken as triangles.
        deepened.AddSurfaceFromArrays(hair is ArrayMesh source ? source.SurfaceGetPrimitiveType(0) : Mesh.PrimitiveType.Triangles, arrays);
        deepened.SurfaceSetMaterial(0, hair.SurfaceGetMaterial(0));
        // The count shown is the net vote, not a count of triangles.
        GD.Print(FormattableString.Invariant($"Hair: {points.Length} points, the outermost tenth {deep * 100f:0.0} cm off the hull; its binormal runs toward the {(flipped > 0 ? "root" : "tip")} ({flipped} of {indices.Length / 3})."));

        // A tied vote (0) keeps 1, toward the tip.
        return (deepened, flipped > 0 ? -1f : 1f);
    }

    // The 12-centimetre cell a hull point lies in.
    internal static ValueTuple<int, int, int> Cell(Vector3 p) =>
        ((int)MathF.Floor(p.X / 0.12f), (int)MathF.Floor(p.Y / 0.12f), (int)MathF.Floor(p.Z / 0.12f));
}
