using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// Where the art of the things you hold lives. A model is an engine name loaded from the
/// item models folder; its body is given this engine's look and its distances are worked
/// out from its own size. `Check` runs every name and reports on what came out.
/// </summary>
public static class ItemArt
{
    private const string Folder = "res://models/items/";
    public const string Spinner = "Spinner";

    /// <summary>
    /// The engine's look on an imported material: the colour, the maps, the metalness,
    /// the roughness.
    /// </summary>
    private static Shader? _shader;
    private static Shader? _bendShader;
    private static Shader? _bothSidesShader;

    /// <summary>The LOD distances, as multiples of a model's size.</summary>
    private static readonly float[] Ranges = [3.2f, 9.5f];

    private static readonly HashSet<string> Tiling = ["WoodPlanks", "WoodRough", "WoodEnd", "WoodLogEnd", "Iron", "Rope", "Hide"];
    private static readonly Dictionary<string, PackedScene?> Scenes = new();
    private static readonly Dictionary<string, float> Sizes = new();

    public static readonly string[] Names =
    [
        "pick", "stone_pick", "axe", "mace", "rock_hammer", "shovel", "sword", "spear", "metal_spear", "hand_auger",
        "spectrometer", "chopper", "flake", "point", "hammerstone_speckled", "hammerstone_dark", "whetstone", "torch",
        "barrow", "metal_wheel", "plank_wheel", "roller", "big_pulley", "water_wheel_2m", "water_wheel_3m",
        "water_wheel_4m", "drum_40cm", "drum_150cm", "drum_300cm", "crank", "pawl", "clutch", "hopper", "weight_box",
        "belt_plain", "belt_cleated", "rope_coil"
    ];

    /// <summary>
    /// The model a name was made out of, with this engine's look put on it, its distances
    /// worked out from its own size and each part's LOD meshes gathered under one node.
    /// The file names the meshes `&lt;name&gt;_LOD0`, `&lt;name&gt;_LOD1` and so on; each level is
    /// shown between its own distances, with no margins and no fading.
    /// </summary>
    public static Node3D? Instantiate(string name, bool shadows = true)
    {
        // A name that failed to load is cached as null too, so the error is pushed once and later
        // calls return null without trying the disk again.
        if (!Scenes.TryGetValue(name, out var scene))
        {
            var path = Folder + name + ".gltf";
            scene = ResourceLoader.Exists(path)
                ? ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse)
                : null;
            if (scene == null)
            {
                GD.PushError($"The item model {path} didn't load.");
            }

            Scenes[name] = scene;
        }

        if (scene == null)
        {
            return null;
        }

        var model = scene.Instantiate<Node3D>();
        var all = model.FindChildren("*", "MeshInstance3D").OfType<MeshInstance3D>().ToList();
        // The size is measured once per name, on the first instance, while the meshes still sit
        // where the file put them; later instances reuse it, so every copy of a model switches
        // levels at the same distances.
        if (!Sizes.TryGetValue(name, out var size))
        {
            size = SizeOf(model, all);
            Sizes[name] = size;
        }

        foreach (var mesh in all)
        {
            Dress(mesh);
            mesh.CastShadow = shadows
                ? GeometryInstance3D.ShadowCastingSetting.On
                : GeometryInstance3D.ShadowCastingSetting.Off;
            // A high bias pushes the engine's own automatic mesh LOD far out, so the levels below,
            // switched by visibility ranges, decide the detail.
            mesh.LodBias = 100f;
            // Ranges has two entries, so three levels: with a 0.8 m model, LOD0 shows from 0 to
            // 2.56 m, LOD1 from 2.56 to 7.6 m and LOD2 from 7.6 m on.
            var level = CopyOf(mesh.Name);
            if (level > 0)
            {
                // Each level begins where the one before it ends, so with zero margins and no
                // fading the switch is a hard cut with no gap or overlap.
                var begin = Ranges[level - 1] * size;
                mesh.VisibilityRangeBegin = begin;
                mesh.VisibilityRangeBeginMargin = 0f;
            }

            // The last level gets no end; an end of 0 leaves it shown however far away it is.
            if (level < Ranges.Length)
            {
                var end = Ranges[level] * size;
                mesh.VisibilityRangeEnd = end;
                mesh.VisibilityRangeEndMargin = 0f;
            }

            mesh.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled;
        }

        // Gathering comes after the ranges are set, because it renames the base mesh and pairs the
        // copies by their original names.
        Gather(all);
        return model;
    }

    /// <summary>
    /// A report on every model: its size, its parts and their copies, the moving parts,
    /// how far the copies' middles are apart and whether they share one measure; then the
    /// metal normal maps, the shaders, the other art's own checks and the held tools' lengths.
    /// </summary>
    public static IEnumerable<string> Check()
    {
        foreach (var name in Names)
        {
            var model = Instantiate(name);
            if (model == null)
            {
                yield return $"{name}: DIDN'T LOAD";
                continue;
            }

            var parts = model.FindChildren("*", "Node3D", true, false)
                .OfType<Node3D>()
                .Where(n => n.GetChildren(false).OfType<MeshInstance3D>().Any())
                .ToList();

            var layout = parts.Select(p =>
            {
                var copies = string.Join(", ", Copies(p).Select(m =>
                {
                    var col = $"{TrianglesOf(m.Mesh)}t {m.VisibilityRangeBegin:0.#}-{(m.VisibilityRangeEnd > 0 ? m.VisibilityRangeEnd.ToString("0.#") : "")}";
                    var mat = m.GetSurfaceOverrideMaterial(0) as ShaderMaterial;
                    return col + (mat != null ? " " + mat.ResourceName + (mat.GetShaderParameter("vertex_tint").AsBool() ? "*vc" : "") : "");
                }));
                return $"{p.Name} [{copies}]";
            });

            var movers = new[] { Spinner, "Wheel", "Tongue", "Slider", "Lever", "Gate", "Screen" }
                .Where(n => Part(model, n) != null);

            // How far each copy's mesh-box middle lies from the first copy's, taken at its
            // greatest over all parts.
            var centring = parts.Max(p => Copies(p).Max(m =>
            {
                var mid = m.Mesh.GetAabb().GetCenter();
                return mid.DistanceTo(Copies(p).First().Mesh.GetAabb().GetCenter());
            }));
            var measured = parts.All(p => Copies(p).All(m =>
                m.CustomAabb.IsEqualApprox(Copies(p).First().CustomAabb) &&
                m.CustomAabb.Size != Vector3.Zero &&
                m.VisibilityRangeBeginMargin == 0 &&
                m.VisibilityRangeEndMargin == 0));

            yield return $"{name}: {Sizes[name]:0.00} m; {string.Join("; ", layout)}; moving: {string.Join(", ", movers)}; " +
                         $"copies' own middles up to {centring * 100:0.0} cm apart, {(measured ? "measured from one, no margins" : "NOT MEASURED FROM ONE")}";
            // The instance was never added to the tree, so it is freed here.
            model.Free();
        }

        // The metal materials: how deep their normal maps are, how many have one, and in which formats.
        var metal = Looks.Values.OfType<ShaderMaterial>()
            .Where(m => m.ResourceName.StartsWith("Metal_", StringComparison.Ordinal))
            .ToList();
        var orm = metal.Select(m => (depth: m.GetShaderParameter("normal_depth").AsSingle(),
                                                tex: m.GetShaderParameter("normal_tex").As<Texture2D>()))
                                            .ToList();
        // With no metal looks loaded there is no depth to give, and the line is left out.
        if (orm.Count > 0)
            yield return
                $"metal normal maps: {metal.Count} materials, depth {orm.Min(b => b.depth):0.##} to {orm.Max(b => b.depth):0.##}," +
                $" {orm.Count(b => b.tex != null)} with a map, formats {string.Join(", ", orm.Where(b => b.tex != null).Select(b => b.tex!.GetImage()?.GetFormat().ToString() ?? "?").Distinct())}";

        foreach (var (shader, text) in new (string, Shader)[]
                 {
                     ("look", Shader), ("bent look", BendShader), ("both sides", BothSidesShader), ("torch flame", TorchModel.FlameShader)
                 })
        {
            yield return $"shader {shader}: {text.GetShaderUniformList(false).Count} uniforms";
        }

        foreach (var line in BeltArt.Check()) yield return line;

        foreach (var line in ItemLooks.Check()) yield return line;

        foreach (var line in MadeUpLooks.Check()) yield return line;

        var reach = new List<string>();
        foreach (var (_, (_, model, length, _)) in HeldReach.Models)
        {
            var body = Instantiate(model);
            if (body == null)
            {
                continue;
            }

            // The model's own length along the shaft, against the core's.
            var ownLength = BoundsOf(body).End.Y;
            // A difference of more than 5 mm is flagged.
            reach.Add($"{model} {length:0.000} m{(Math.Abs(ownLength - length) > 0.005 ? $" (FILE {ownLength:0.000} m)" : "")}");
            body.Free();
        }

        yield return "reach: the core's model lengths " + string.Join(", ", reach);
    }

    private static int TrianglesOf(Mesh mesh)
    {
        return Enumerable.Range(0, mesh.GetSurfaceCount()).Sum(s =>
        {
            var array = mesh as ArrayMesh;
            // Indexed surfaces count indices, others count vertices, each read as a triangle list:
            // 36 indices make 12 triangles.
            return (array != null && array.SurfaceGetArrayIndexLen(s) > 0
                       ? array.SurfaceGetArrayIndexLen(s)
                       : mesh.SurfaceGetArrays(s)[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length) / 3;
        });
    }

    /// <summary>The named part of a model instantiated with <see cref="Instantiate"/>, or null.</summary>
    public static Node3D? Part(Node model, string name) => model.FindChild(name, true, false) as Node3D;

    /// <summary>`point` carried up from the `node` to the `ancestor` above it, by each node's own
    /// transform in turn.</summary>
    public static Vector3 PointIn(Node3D node, Node3D ancestor, Vector3 point)
    {
        // The ancestor's own transform isn't applied; if it isn't above the node, the walk stops
        // at the first parent that isn't a Node3D.
        for (Node3D n = node; n != null && n != ancestor; n = n.GetParent() as Node3D)
        {
            point = n.Transform * point;
        }

        return point;
    }

    /// <summary>
    /// A part's meshes: the LOD copies gathered under its node.
    /// </summary>
    public static IEnumerable<MeshInstance3D> Copies(Node3D part) => part.GetChildren(false).OfType<MeshInstance3D>();

    /// <summary>The LOD this mesh is: the digit after `_LOD` at the end of its name, or 0.</summary>
    private static int CopyOf(string name)
    {
        var n = name;
        // Only one digit is read, so levels run 0 to 9: `hull_LOD1` is 1, while `hull_LOD12`,
        // `_LOD1` alone and `hull_LOD0` are all 0.
        return n.Length > 5 && n.Substring(n.Length - 5, 4) == "_LOD" && char.IsAsciiDigit(n[^1])
            ? n[^1] - '0'
            : 0;
    }

    private static string Unlodded(string name)
    {
        var copy = CopyOf(name);
        // A `_LOD0` name is left whole, so its copies won't strip down to it.
        return copy > 0 ? name.Substring(0, name.Length - 5) : name;
    }

    /// <summary>
    /// Gather each part's LOD meshes into one node that takes the part's name, place and
    /// position among its siblings, and give all of the copies the one AABB that holds them all.
    /// </summary>
    private static void Gather(List<MeshInstance3D> meshes)
    {
        // Only the level-0 mesh, the one whose name has no `_LOD` digit, starts a part; its copies
        // are the meshes under the same parent whose name, with the suffix stripped, matches it
        // exactly, and the list includes the mesh itself.
        foreach (var mesh in meshes.Where(m => CopyOf(m.Name) == 0))
        {
            var parent = mesh.GetParent();
            var name = mesh.Name.ToString();
            var copies = meshes.Where(m => m.GetParent() == parent && Unlodded(m.Name) == name).ToList();
            var part = new Node3D { Transform = mesh.Transform };
            // The index is read before the copies are taken out; removing them can leave fewer
            // children than that, hence the clamp below.
            var at = mesh.GetIndex();
            foreach (var copy in copies)
            {
                parent.RemoveChild(copy);
                // The copy leaves the imported hierarchy for a node the scene never owned, so its
                // old owner link is dropped.
                copy.Owner = null;
                // The part node takes the base mesh's transform, so every copy sits at identity
                // under it, where the base mesh was.
                copy.Transform = Transform3D.Identity;
                if (copy == mesh)
                {
                    // With its suffix, a search by the part's name finds the part node rather than
                    // this mesh.
                    copy.Name = name + "_LOD0";
                }

                part.AddChild(copy);
            }

            // One AABB for all of the LODs, the hull of the meshes.
            var hull = copies.Select(c => c.Mesh.GetAabb()).Aggregate((a, b) => a.Merge(b));
            foreach (var c in copies)
            {
                c.CustomAabb = hull;
            }

            // The base mesh has already left the parent, so the part can take its bare name
            // without the engine renaming it.
            part.Name = name;
            parent.AddChild(part);
            parent.MoveChild(part, Math.Min(at, parent.GetChildCount(false) - 1));
        }
    }

    /// <summary>
    /// The bounds of a model's nearest LOD meshes, in the model's own space: each mesh's
    /// transform composed with those of the nodes above it, up to the model.
    /// </summary>
    public static Aabb BoundsOf(Node3D model)
    {
        Aabb? bounds = null;
        foreach (var mesh in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>()
                                  .Where(m => CopyOf(m.Name) == 0))
        {
            var transform = Transform3D.Identity;
            // Transforms are composed child first, each parent's on the left, up to but not
            // including the model.
            for (Node n = mesh; n is Node3D node && n != model; n = n.GetParent())
            {
                transform = node.Transform * transform;
            }

            var aabb = transform * mesh.Mesh.GetAabb();
            bounds = bounds.HasValue ? bounds.Value.Merge(aabb) : aabb;
        }

        // A model with no level-0 mesh gives an empty box at the origin.
        return bounds ?? default;
    }

    /// <summary>The distances (metres) its LODs are at, if its size has been measured.</summary>
    public static float[] CopyDistances(string name)
    {
        return !Sizes.TryGetValue(name, out var size)
            ? []
            : Ranges.Select(r => r * size).ToArray();
    }

    private static float SizeOf(Node3D model, IEnumerable<MeshInstance3D> meshes)
    {
        Aabb? bounds = null;
        foreach (var mesh in meshes.Where(m => CopyOf(m.Name) == 0))
        {
            // In the model's own space: every node between here and the model, composed.
            var transform = Transform3D.Identity;
            for (Node n = mesh; n is Node3D node && n != model; n = n.GetParent())
            {
                transform = node.Transform * transform;
            }

            var aabb = transform * mesh.GetAabb();
            bounds = bounds.HasValue ? bounds.Value.Merge(aabb) : aabb;
        }

        if (bounds == null)
        {
            // A model with no level-0 mesh counts as 1 m.
            return 1f;
        }

        var b = bounds.Value;
        // The longest side of the box: a 1.2 × 0.1 × 0.05 m box gives 1.2 m, so its levels switch
        // at 3.84 m and 11.4 m.
        return Math.Max(0.05f, b.Size[(int)b.GetLongestAxisIndex()]); // Guard against a zero-size model.
    }

    /// <summary>
    /// Its body: each imported material is replaced by the engine's look made from it.
    /// </summary>
    private static void Dress(MeshInstance3D mesh)
    {
        for (var i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
        {
            var imported = mesh.Mesh.SurfaceGetMaterial(i);
            if (imported != null)
            {
                mesh.SetSurfaceOverrideMaterial(i, Look(imported));
            }
        }
    }

    /// <summary>The engine's look, as a ShaderMaterial, made once per imported material and shared (so identical ones batch).</summary>
    private static readonly Dictionary<Material, Material> Looks = new();

    /// <summary>
    /// The engine's look for an imported material; a material that isn't a standard one is kept as it is.
    /// </summary>
    private static Material Look(Material imported)
    {
        if (Looks.TryGetValue(imported, out var look))
        {
            return look;
        }

        if (imported is not StandardMaterial3D standard)
        {
            // Non-standard materials are cached as themselves, so the next lookup returns at once.
            Looks[imported] = imported;
            return imported;
        }

        var name = standard.ResourceName;
        // The text before the first underscore: `Wood_Oak` gives `Wood`; a name with no underscore
        // is its own kind.
        var kind = name.Split('_')[0];
        var shaded = new ShaderMaterial { Shader = Shader, ResourceName = name };
        shaded.SetShaderParameter("albedo_colour", standard.AlbedoColor);
        shaded.SetShaderParameter("albedo_tex", standard.AlbedoTexture);
        // The shader reads one packed texture, occlusion in red, roughness in green and metalness
        // in blue, so either slot will do when both hold the same map.
        shaded.SetShaderParameter("orm_tex", standard.RoughnessTexture ?? standard.MetallicTexture);
        shaded.SetShaderParameter("normal_tex", standard.NormalTexture);
        // Depth 0 makes the shader's mix keep the plain normal, so a disabled normal map has no
        // effect.
        shaded.SetShaderParameter("normal_depth", standard.NormalEnabled ? standard.NormalScale : 0f);
        shaded.SetShaderParameter("metal_factor", standard.Metallic);
        shaded.SetShaderParameter("rough_factor", standard.Roughness);
        // Tiling is matched against the whole material name, not the kind.
        shaded.SetShaderParameter("vertex_tint", Tiling.Contains(name));
        shaded.SetShaderParameter("specular_level", kind.StartsWith("Wood", StringComparison.Ordinal) ? 0.35f : 0.5f);
        shaded.SetShaderParameter("rim_amount", kind is "Cord" or "Rope" ? 0.2f : 0f);
        // Sheen and HighlightCap are read only here, so changing them affects only looks made
        // afterwards.
        shaded.SetShaderParameter("sheen", Sheen);
        shaded.SetShaderParameter("highlight_cap", HighlightCap);
        Looks[imported] = shaded;
        return shaded;
    }

    /// <summary>Bent copies of the looks, made once per look.</summary>
    private static readonly Dictionary<ShaderMaterial, ShaderMaterial> BentLooks = new();

    /// <summary>The sheen and highlight cap each new look is given.</summary>
    public static float Sheen { get; set; } = 1f;
    public static float HighlightCap { get; set; } = 2f;

    /// <summary>Whether the engine's own lighting is used instead of the shaders' own light function;
    /// the shaders are built once, so this is chosen before that.</summary>
    public static bool EngineLight { get; set; }

    /// <summary>
    /// The shader code as asked: with the engine's light on, its `light()` function is taken out
    /// so the engine's default lighting runs instead.
    /// </summary>
    public static string LitAsAsked(string code)
    {
        // The function is found by this exact text; any other spacing leaves the code as it is.
        var begin = code.IndexOf("void light() {", StringComparison.Ordinal);
        if (!EngineLight || begin < 0)
        {
            return code;
        }

        var depth = 0;
        // Braces are counted from the function's first one; the matching close ends the cut, and
        // if they never balance the code comes back unchanged.
        for (var i = code.IndexOf('{', begin); i < code.Length; i++)
        {
            depth += code[i] switch
            {
                '{' => 1,
                '}' => -1,
                _ => 0
            };

            if (depth == 0)
            {
                return code[..begin] + code[(i + 1)..];
            }
        }

        return code;
    }

    /// <summary>
    /// Bend a look so the thing it's on follows its held-item bend: the same parameters, the
    /// bending shader - or itself, untouched, when it isn't a shader material.
    /// </summary>
    public static Material Bent(Material look)
    {
        if (look is not ShaderMaterial held)
        {
            return look;
        }

        if (!BentLooks.TryGetValue(held, out var bent))
        {
            // Cached per look, so every bent use of a look shares one material.
            bent = (ShaderMaterial)held.Duplicate(); // Same textures and shader-parameter values, new material and shader.
            bent.Shader = BendShader;
            BentLooks[held] = bent;
        }

        return bent;
    }

    /// <summary>
    /// One of a model's own looks, by its material name, repeated `repeat` times and drawn from
    /// both sides. null when the model or the look isn't there.
    /// </summary>
    public static ShaderMaterial? LookOf(string model, string material, Vector2 repeat)
    {
        var body = Instantiate(model);
        if (body == null)
        {
            return null;
        }

        var look = body.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>()
                                     .SelectMany(m => Enumerable.Range(0, m.Mesh.GetSurfaceCount())
                                                                .Select(m.GetSurfaceOverrideMaterial))
                                     .OfType<ShaderMaterial>()
                                     .FirstOrDefault(m => m.ResourceName == material);
        body.Free();
        // The found look is the shared one from Looks; the copy keeps the repeat and the shader
        // from changing it on every other model.
        if (look?.Duplicate() is not ShaderMaterial placed)
        {
            return null;
        }

        placed.SetShaderParameter("uv_scale", repeat);
        placed.Shader = BothSidesShader; // The model's back faces are drawn too.
        return placed;
    }

    // The same look, with the back faces drawn too.
    private static Shader BothSidesShader => _bothSidesShader ??= new Shader
    {
        Code = LitAsAsked(ShaderCode(false)).Replace("cull_back", "cull_disabled", StringComparison.Ordinal),
    };

    /// <summary>
    /// The shaders are built on first use and kept, so EngineLight must be set before any model is
    /// dressed.
    /// </summary>
    private static Shader Shader => _shader ??= new Shader { Code = LitAsAsked(ShaderCode(false)) };
    private static Shader BendShader => _bendShader ??= new Shader { Code = LitAsAsked(ShaderCode(true)) };

    /// <summary>
    /// The bend takes the turn angle, chord and slice count from INSTANCE_CUSTOM x, y and z and
    /// lays the mesh along -Z on an arc of radius chord / (2 sin(turn / 2)): a 90° turn over a 1 m
    /// chord gives about 0.707 m.
    /// </summary>
    private static string ShaderCode(bool bend) => $$"""
shader_type spatial;
{{(bend ? "#define BEND\n" : "")}}render_mode blend_mix, depth_draw_opaque, cull_back, diffuse_burley, specular_schlick_ggx;

uniform vec4 albedo_colour : source_color = vec4(1.0);
uniform sampler2D albedo_tex : source_color, filter_linear_mipmap_anisotropic, repeat_enable;
uniform sampler2D orm_tex : hint_default_white, filter_linear_mipmap_anisotropic, repeat_enable;
uniform sampler2D normal_tex : hint_normal, filter_linear_mipmap_anisotropic, repeat_enable;
uniform float normal_depth = 1.0;
uniform float metal_factor = 1.0;
uniform float rough_factor = 1.0;
uniform bool vertex_tint = false;
uniform float specular_level = 0.5;
uniform float rim_amount = 0.0;
uniform float sheen = 1.0;
uniform float highlight_cap = 2.0;
uniform vec3 emission = vec3(0.0);
uniform vec2 uv_scale = vec2(1.0);
#include "res://models/item_sky.gdshaderinc"
#include "res://models/item_light.gdshaderinc"

// The face's own normal without its bumps, for the sun's glint (item_light).
varying vec3 item_flat_normal;

#ifdef BEND
void vertex() {
    float turn = INSTANCE_CUSTOM.x;
    if (abs(turn) > 1e-4) {
        float chord = INSTANCE_CUSTOM.y;
        float slices = INSTANCE_CUSTOM.z;
        float side = sign(turn);
        float a = abs(turn);
        float r = chord / (2.0 * sin(a * 0.5));
        float u = clamp(-VERTEX.z * slices, 0.0, 1.0);
        float phi = (u - 0.5) * a;
        float y = VERTEX.y * side;
        VERTEX.z = -(((r + y) * sin(phi)) / chord + 0.5) / slices;
        VERTEX.y = ((r + y) * cos(phi) - r * cos(a * 0.5)) * side;
        float c = cos(-phi * side);
        float s = sin(-phi * side);
        NORMAL = vec3(NORMAL.x, NORMAL.y * c - NORMAL.z * s, NORMAL.y * s + NORMAL.z * c);
        TANGENT = vec3(TANGENT.x, TANGENT.y * c - TANGENT.z * s, TANGENT.y * s + TANGENT.z * c);
        BINORMAL = vec3(BINORMAL.x, BINORMAL.y * c - BINORMAL.z * s, BINORMAL.y * s + BINORMAL.z * c);
    }
}
#endif

void fragment() {
    item_flat_normal = NORMAL;
    vec2 uv = UV * uv_scale;
    vec3 colour = texture(albedo_tex, uv).rgb * albedo_colour.rgb;
    if (vertex_tint) {
        colour *= COLOR.rgb;
    }

    vec3 orm = texture(orm_tex, uv).rgb;
    float rough = clamp(orm.g * rough_factor, 0.0, 1.0);
    float metal = clamp(orm.b * metal_factor, 0.0, 1.0);
    vec3 packed = texture(normal_tex, uv).rgb;
    vec2 xy = packed.xy * 2.0 - 1.0;
    vec3 bumped = TANGENT * xy.x + BINORMAL * xy.y + NORMAL * sqrt(max(0.0, 1.0 - dot(xy, xy)));
    vec3 facing = normalize(mix(NORMAL, bumped, normal_depth));

    ALBEDO = colour;
    METALLIC = metal;
    ROUGHNESS = rough;
    SPECULAR = specular_level;
    AO = orm.r;
    AO_LIGHT_AFFECT = 0.0;
    NORMAL_MAP = packed;
    NORMAL_MAP_DEPTH = normal_depth;
    RIM = rim_amount;
    RIM_TINT = 0.6;
    EMISSION = emission;

    RADIANCE = vec4(item_sky_radiance(mat3(INV_VIEW_MATRIX) * reflect(-VIEW, facing), mat3(INV_VIEW_MATRIX) * facing, rough, sheen), 1.0);
}

void light() {
    item_light(NORMAL, item_flat_normal, LIGHT, VIEW, LIGHT_COLOR, ATTENUATION, SPECULAR_AMOUNT, ALBEDO, ROUGHNESS, METALLIC, specular_level, rim_amount, 0.6,
            highlight_cap, DIFFUSE_LIGHT, SPECULAR_LIGHT);
}
""";

    /// <summary>
    /// The model to hold for an item: the rock hammer, the hand auger and the spectrometer are
    /// their own models; a plain stone chopper, flake, point or whetstone is its shape in its
    /// stone; a tool of a head on a wooden handle is the handle's model with the head's material,
    /// the handle's wood and the binding. Anything else is null.
    /// </summary>
    public static string? HandModelOf(GameClient client, string item)
    {
        // An empty or unknown item has no hand model.
        if (item.Length == 0 || !client.Items.Contains(item))
        {
            return null;
        }

        switch (item)
        {
            case "rock_hammer":
                return "rock_hammer";
            case "hand_auger":
                return "hand_auger";
            case "spectrometer":
                return "spectrometer";
        }

        var type = client.Items[item];
        // One key is a single-piece stone tool; with more, the first key is the shape looked up in
        // HeldReach.Models, made of the item's MadeOf, and the second must be its head shape, made
        // of HandleOf.
        string[] sent = item.Split('+');
        if (sent.Length == 1)
        {
            return type.Shape is "chopper" or "flake" or "point" or "whetstone" && type.MadeOf is { } stone &&
                   Plain(item, type.Shape, stone) && ItemLooks.HasStone(type.Shape, stone)
                ? $"{type.Shape}@{stone}"
                : null;
        }

        if (sent.Length < 2 || type.MadeOf is not { } metal || type.HandleOf is not ("wood" or "banded_wood"))
        {
            return null; // The shape names that have no model yet fall to the file's own look.
        }

        var handle = client.Items.ShapeOfKey(sent[0])?.Key;
        if (handle == null || !Plain(sent[0], handle, metal))
        {
            return null;
        }

        var head = client.Items.ShapeOfKey(sent[1])?.Key;
        if (head == null || !Plain(sent[1], head, type.HandleOf) ||
            !HeldReach.Models.TryGetValue(handle, out var model) || model.Shape != head)
        {
            return null;
        }

        var metallic = ItemIcon.IsMetal(client, metal);
        // A spear point in a material that isn't metal is held as the `spear` model.
        var part = handle == "spear_point" && !metallic ? "spear" : model.Kind;
        if (!(metallic ? ItemLooks.HasMetal(part) : ItemLooks.HasStone(part, metal)))
        {
            return null;
        }

        // An item with no binding still ends in `@`, which Hand reads as an empty binding.
        return $"{part}@{metal}@{type.HandleOf}@{type.BindingOf ?? ""}";
    }

    /// <summary>Whether a sent key is that shape with just that material: `shape_material` alone or followed by `:`.</summary>
    private static bool Plain(string key, string shape, string material)
    {
        var baseline = shape + "_" + material;
        // `shape_material` matches alone or followed by `:`; a longer material such as
        // `shape_material2` doesn't.
        return key == baseline || key.StartsWith(baseline + ":", StringComparison.Ordinal);
    }

    /// <summary>
    /// What HandModelOf's names build: the model, dressed in the named materials, under a
    /// `Held` node that carries the model's name as `art`, its grip length as `grip` and, for
    /// some tools, a `view` offset.
    /// </summary>
    public static Node3D? Hand(string name)
    {
        var parts = name.Split('@');
        // Held models cast no shadow.
        var model = Instantiate(parts[0], false);
        if (model == null)
        {
            return null;
        }

        // A name without `@` keeps the looks Instantiate gave it.
        if (parts.Length > 1)
        {
            ItemLooks.Dress(model, parts[0],
                new ItemLooks.Materials(parts[1], parts.ElementAtOrDefault(2) ?? "", parts.ElementAtOrDefault(3) ?? ""));
        }

        name = parts[0];
        var held = new Node3D { Name = "Held" };
        held.AddChild(model);
        held.SetMeta("art", name);

        // With no matching handle the default tuple gives no length, so grip is 0 and no `grip`
        // meta is set.
        var grip = name == "flake"
            ? 0.01f
            : (float)HeldReach.Models.Values.FirstOrDefault(m => m.Kind == name).Item4.GetValueOrDefault();
        if (grip > 0f)
        {
            held.SetMeta("grip", grip);
        }

        // NaN marks a tool with no view offset, so no `view` meta is set.
        var view = name switch
        {
            "pick" => -0.29400003f,
            "stone_pick" or "axe" or "mace" => -0.28000003f,
            "shovel" => -0.42000002f,
            _ => float.NaN
        };
        if (!float.IsNaN(view))
        {
            held.SetMeta("view", view);
        }

        return held;
    }
}
