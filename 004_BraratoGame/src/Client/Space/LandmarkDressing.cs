using System.Collections.Generic;
using System.Linq;

using Brarato.Game.Client.Raid;
using Brarato.Game.Sim;

using Godot;

namespace Brarato.Game.Client.Space;

/// <summary>
/// Static lighting for the kit landmarks: each LIGHT_ socket on a prop gets a lamp coloured by the kind of prop, beacons and relays blink alternating
/// with white, and the rocks get the fields' rock material instead of lamps. Wrecks and debris fields get a flame or two now and then.
/// </summary>
public partial class LandmarkDressing : Node3D
{
    // Camera-facing additive glow: a core and a halo per lamp, held to a minimum angular size and faded out with distance.
    private const string GlowShader = @"shader_type spatial;
render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
// COLOR = light colour; INSTANCE_CUSTOM: x mode (0 steady, 1 beacon blink, 2 spark crackle), y phase, z size m, w halo
varying vec3 col;
varying float inten;
varying float halo;
void vertex() {
    col = COLOR.rgb;
    vec4 c = INSTANCE_CUSTOM;
    halo = c.w;
    vec3 vp = (VIEW_MATRIX * vec4(MODEL_MATRIX[3].xyz, 1.0)).xyz;
    float d = length(vp);
    float s = max(c.z, d * 0.012) * mix(1.0, 4.0, c.w); // ~12 px core minimum at 1080p // minimum angular size: a lit point at any range
    float t = TIME + c.y * 37.0;
    float k = 1.0;
    if (c.x > 0.5 && c.x < 1.5) {
        float f = fract(t * 0.5);
        k = smoothstep(0.0, 0.04, f) * (1.0 - smoothstep(0.12, 0.22, f)) + 0.04;
    } else if (c.x > 1.5) {
        float n = fract(sin(floor(t * 13.0) * 12.9898 + c.y * 78.233) * 43758.5453);
        k = step(0.8, n) * (0.5 + n);
    }
    inten = k * (c.w > 0.5 ? 0.2 : 1.6) * (1.0 - smoothstep(9000.0, 16000.0, d));
    // pulled toward the camera so the hull the socket sits on does not cut the glow
    vec3 q = vp + normalize(-vp) * min(s * 1.5, d * 0.5);
    POSITION = PROJECTION_MATRIX * vec4(q + vec3(VERTEX.xy * s, 0.0), 1.0);
}
void fragment() {
    float r = length(UV * 2.0 - 1.0);
    float g = halo > 0.5 ? pow(max(0.0, 1.0 - r), 2.5) : exp(-r * r * 14.0) * 2.4 + pow(max(0.0, 1.0 - r), 3.0) * 0.4;
    ALBEDO = col * g * inten;
}";

    /// <summary>Asset prefixes that have a baked impostor shape. A POI cluster containing one of them gets that impostor placed at the centroid
    /// of its props, shown from 6 km on, while the cluster's own geometry ends its visibility range at 6 km.</summary>
    private static readonly (string Asset, string Shape)[] Impostors =
        [("landmarks/hulk_a_", "hulk_a"), ("landmarks/hulk_b_", "hulk_b"), ("landmarks/mining_rig", "mining_rig"),
            ("landmarks/refinery_platform", "refinery_platform")];

    public required RaidWorldLayout Layout;
    public required AsteroidFields Fields;

    public override void _Ready()
    {
        if (GetParent()?.GetParent() is not Node3D world)
        {
            return;
        }
        List<(Vector3 At, Color Color, float Mode, float Size)> glows = [];
        // Seeded from the layout, so flames and blink phases repeat for the same layout; adding or
        // reordering draws from r shifts every later result.
        System.Random r = new(Layout.Seed ^ 4567);
        List<(Prop Pr, Node3D Root)> roots = [];
        foreach (Prop pr in Layout.Props)
        {
            Node3D? root = FindRoot(world, pr);
            if (root is not null)
            {
                roots.Add((pr, root));
            }
        }
        // Rocks get no lamps; their baked materials are swapped for the fields' rock material, shared per source material.
        System.Collections.Generic.Dictionary<Material, ShaderMaterial> rockMats = [];
        foreach ((Prop pr, Node3D root) in roots)
        {
            // The switch takes the first name match, so a "beacon" name wins over "hulk" or
            // "relay".
            string asset = pr.Asset;
            if (asset.StartsWith("rocks/", System.StringComparison.Ordinal))
            {
                // Rocks get no lamps or flames.
                Rematerial(root, rockMats);
                continue;
            }
            (Color lens, float mode, float size) = asset switch
            {
                _ when asset.Contains("beacon")     => (new Color(1.0f, 0.18f, 0.12f), 1.0f, 1.6f),
                _ when asset.Contains("mining_rig") || asset.Contains("refinery") => (new Color(1.0f, 0.62f, 0.3f), 0.0f, 1.4f),
                _ when asset.Contains("hulk")       => (new Color(0.75f, 0.85f, 1.0f), 0.0f, 1.2f),
                _ when asset.Contains("relay")      => (new Color(0.5f, 0.9f, 1.0f), 1.0f, 1.2f),
                _                                   => (new Color(1.0f, 0.7f, 0.4f), 0.0f, 0.8f),
            };
            int n = 0;
            foreach (Node3D lamp in Sockets(root, "LIGHT_"))
            {
                // Blinking kinds alternate through the sockets: lens, white, lens, white. The
                // order comes from the depth-first walk in Sockets.
                Color cc = mode == 1.0f && n % 2 == 1 ? new Color(1.0f, 0.95f, 0.9f) : lens;
                // The size follows the prop's scale. For example, a beacon at scale 2 gets a 3.2 m
                // core.
                glows.Add((lamp.GlobalPosition, cc, mode, size * pr.Scale));
                n++;
            }
            // scatter a flame or two for the wrecks and debris fields
            bool scatter = asset.Contains("wreck") || asset.Contains("debris") || asset.Contains("abandoned");
            // Stern props flame at every EXHAUST_ socket, jittered up to 6 m per axis, and never
            // get the scatter flame.
            if (asset.Contains("stern"))
            {
                foreach (Node3D ex in Sockets(root, "EXHAUST_"))
                {
                    glows.Add((ex.GlobalPosition + Rnd(r) * 6.0f, new Color(1.0f, 0.55f, 0.18f), 2.0f, 0.9f));
                }
            }
            else if (scatter && r.NextDouble() < 0.5)
            {
                Aabb box = Bounds(root);
                // Bounds is in root-local space, hence the root transform. The offset stays within
                // 30% of the box size from its centre on each axis.
                glows.Add((root.GlobalTransform * (box.GetCenter() + Rnd(r) * box.Size * 0.3f), new Color(1.0f, 0.55f, 0.18f), 2.0f, 0.7f));
            }
        }
        // Every hub, asteroid base or relay POI that no kit prop covers gets a steady lamp above its centre.
        System.Collections.Generic.HashSet<int> kitPois = [.. Layout.Props.Select(p => p.PoiId)];
        foreach (Poi poi in Layout.Pois.Where(p => !kitPois.Contains(p.Id) &&
            p.Kind is PoiKind.TransitHub or PoiKind.AsteroidBase or PoiKind.Relay))
        {
            // Raised one radius along Y above the POI centre.
            Vector3 at = poi.Pos + new Vector3(0.0f, poi.Radius, 0.0f);
            glows.Add((at, new Color(1.0f, 0.8f, 0.55f), 0.0f, 1.5f));
        }

        BuildImpostors(roots);
        GD.Print($"[lookdev] landmark props {roots.Count}/{Layout.Props.Count}, glows {glows.Count}");
        // The impostors are already in place when no lamp exists.
        if (glows.Count == 0)
        {
            return;
        }
        // One draw for every lamp: each lamp is a self-lit core plus a glow halo, with its mode (steady, blink, flame), phase and size
        // carried per instance.
        MultiMesh mm = new()
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true,
            Mesh = new QuadMesh() { Size = Vector2.One },
            InstanceCount = glows.Count * 2,
        };
        for (int i = 0; i < glows.Count; i++)
        {
            (Vector3 at, Color cc, float mode, float size) = glows[i];
            // One phase per lamp, shared by its core and halo so both blink together.
            float phase = (float)r.NextDouble();
            for (int layer = 0; layer < 2; layer++)
            {
                // Instance 2i is the core and 2i+1 the halo; the shader reads the layer from
                // custom w, drawing the halo four times larger at a fifth of its own intensity.
                int k = i * 2 + layer;
                mm.SetInstanceTransform(k, new Transform3D(Basis.Identity, at));
                mm.SetInstanceColor(k, cc);
                mm.SetInstanceCustomData(k, new Color(mode, phase, size, layer));
            }
        }
        // The quads are placed by the vertex shader rather than at their mesh bounds, so a custom
        // AABB two million units across keeps the whole batch from being culled.
        AddChild(new MultiMeshInstance3D
        {
            Name = "LandmarkGlows",
            Multimesh = mm,
            MaterialOverride = new ShaderMaterial { Shader = new Shader { Code = GlowShader } },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = new Aabb(-Vector3.One * 1e6f, Vector3.One * 2e6f),
        });
    }

    /// <summary>Places one impostor per POI cluster that has a baked shape and hands the far range over to it, with its materials darkened
    /// once per source material.</summary>
    private void BuildImpostors(List<(Prop Pr, Node3D Root)> roots)
    {
        Dictionary<Material, Material> pbrMats = [];
        foreach (IGrouping<int, (Prop Pr, Node3D Root)> cluster in roots.GroupBy(r => r.Pr.PoiId))
        {
            // The first found prop whose asset starts with a known prefix picks the shape. With no
            // match, FirstOrDefault gives a default tuple whose Shape is null.
            string? shape = cluster.Select(r => Impostors.FirstOrDefault(x => r.Pr.Asset.StartsWith(x.Asset, System.StringComparison.Ordinal)).Shape)
                .FirstOrDefault(x => x is not null);
            string path = $"res://assets/environment/kit/impostors/{shape}_impostor.glb";
            if (shape is null || !ResourceLoader.Exists(path))
            {
                continue;
            }
            if (ResourceLoader.Load<PackedScene>(path)?.Instantiate() is not Node3D impostor)
            {
                continue;
            }
            Vector3 centre = Vector3.Zero;
            foreach ((Prop pr, Node3D root) in cluster)
            {
                centre += pr.Pos;
                foreach (GeometryInstance3D g in root.FindChildren("*", "GeometryInstance3D", true).OfType<GeometryInstance3D>())
                {
                    // The cluster fades out across 6000 m while the impostor fades in at 6000 m
                    // with the same 200 m margin, so the two cross over. This covers every found
                    // prop in the cluster, rocks included; the glows are a separate node and keep
                    // their own 9–16 km fade.
                    g.VisibilityRangeEnd = 6000.0f;
                    g.VisibilityRangeEndMargin = 200.0f;
                }
            }
            // The mean of the props' layout positions, not their nodes. For example, props at x =
            // 0 and x = 100 put the impostor at x = 50.
            impostor.Position = centre / cluster.Count();
            AddChild(impostor);
            // The impostor's root is included when it is itself a mesh; OfType drops the null
            // otherwise.
            foreach (MeshInstance3D mi in impostor.FindChildren("*", "MeshInstance3D", true).OfType<MeshInstance3D>().Append(impostor as MeshInstance3D).OfType<MeshInstance3D>())
            {
                mi.VisibilityRangeBegin = 6000.0f;
                mi.VisibilityRangeBeginMargin = 200.0f;
                mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                {
                    if (mi.GetActiveMaterial(s) is BaseMaterial3D mat)
                    {
                        // One darkened copy per source material, so impostors sharing a material
                        // share the copy and the source stays untouched.
                        if (!pbrMats.TryGetValue(mat, out Material? m))
                        {
                            // a working hull at a great distance is dark and indistinct, so the impostor's material is darkened
                            BaseMaterial3D dark = (BaseMaterial3D)mat.Duplicate();
                            dark.AlbedoColor = new Color(0.3f, 0.32f, 0.36f);
                            m = pbrMats[mat] = dark;
                        }
                        mi.SetSurfaceOverrideMaterial(s, m);
                    }
                }
            }
        }
    }

    /// <summary>Swaps the baked materials on the rocks for the fields' rock material, keeping each texture so the designed variety stays.
    /// Tumbling and the instance kind are switched off.</summary>
    private void Rematerial(Node3D n, Dictionary<Material, ShaderMaterial> cache)
    {
        foreach (MeshInstance3D mi in n.FindChildren("*", "MeshInstance3D", true).OfType<MeshInstance3D>().Append(n as MeshInstance3D).OfType<MeshInstance3D>())
        {
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                if (mi.GetActiveMaterial(s) is not BaseMaterial3D baked)
                {
                    continue;
                }
                if (!cache.TryGetValue(baked, out ShaderMaterial? rock))
                {
                    rock = Fields.RockMaterial(baked.NormalTexture is null ? 2 : 0, baked.AOTexture is null ? 0 : 0, baked.NormalTexture, baked.AOTexture);
                    rock.SetShaderParameter("tumble", false);
                    rock.SetShaderParameter("instance_kind", false);
                    cache[baked] = rock;
                }
                mi.SetSurfaceOverrideMaterial(s, rock);
            }
        }
    }

    private static Node3D? FindRoot(Node3D world, Prop pr)
    {
        string slug = pr.Asset.Replace('/', '_');
        foreach (Node child in world.GetChildren())
        {
            if (child is Node3D n && n.Position.DistanceSquaredTo(pr.Pos) < 0.01f &&
                (n.Name.ToString().Contains(slug, System.StringComparison.Ordinal) || n.Name.ToString().StartsWith('@')))
            {
                return n;
            }
        }
        return null;
    }

    private static IEnumerable<Node3D> Sockets(Node n, string prefix)
    {
        foreach (Node child in n.GetChildren())
        {
            // Recurses into every child, including matched sockets, so nested sockets are yielded
            // too.
            if (child is Node3D n3 && child.Name.ToString().StartsWith(prefix, System.StringComparison.Ordinal))
            {
                yield return n3;
            }
            foreach (Node3D s in Sockets(child, prefix))
            {
                yield return s;
            }
        }
    }

    private static Aabb Bounds(Node3D n)
    {
        Aabb? box = null;
        foreach (MeshInstance3D mi in n.FindChildren("*", "MeshInstance3D", true).OfType<MeshInstance3D>())
        {
            Aabb b = n.GlobalTransform.AffineInverse() * mi.GlobalTransform * mi.GetAabb();
            box = box is Aabb a ? a.Merge(b) : b;
        }
        // With no meshes, a 2 m cube centred on the node stands in.
        return box ?? new Aabb(-Vector3.One, Vector3.One * 2.0f);
    }

    /// <summary>
    /// Each component lies in [-1, 1); one call takes three draws from r.
    /// </summary>
    private static Vector3 Rnd(System.Random r) => new((float)r.NextDouble() * 2.0f - 1.0f, (float)r.NextDouble() * 2.0f - 1.0f, (float)r.NextDouble() * 2.0f - 1.0f);
}
