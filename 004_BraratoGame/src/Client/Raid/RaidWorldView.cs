/*
 * Builds the visual scene for a raid from a RaidWorldLayout, which must be assigned before the
 * node enters the tree. _Ready adds an asteroid child, then places the kit props, then gives each
 * POI that no prop carries a GLB model or a box fallback. It then builds a model, rings, light and
 * beacon for each gate, and a shell for each hazard, with mine spheres for minefields. Models are
 * scaled by measuring their mesh bounds with MaxExtent, so GLBs of any size fit the layout radius.
 * Gate model nodes are exposed through GateNodes by gate id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>Procedural raid space scene: props, POIs, hazard fields and one gate per exit.</summary>
public partial class RaidWorldView : Node3D
{
    /// <summary>
    /// Must be set before _Ready, which dereferences it at once; null! only silences the nullable
    /// warning.
    /// </summary>
    public RaidWorldLayout Layout = null!;
    /// <summary>
    /// Filled during _Ready with the gate model node, not its ring node; a repeated gate id
    /// overwrites the earlier entry.
    /// </summary>
    public readonly Dictionary<int, Node3D> GateNodes = new();

    // ---- Emissive holographic environment layer ----

    const string HoloShader = """
        shader_type spatial;
        render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled;
        uniform vec4 col : source_color;
        uniform bool pulse = false;
        uniform bool shell = false;
        uniform float radius = 100.0;
        varying float k;
        void vertex() {
            k = 1.0;
            if (pulse) {
                float t = fract(TIME * 0.4);
                VERTEX.xz *= 1.0 + t * 0.4;
                k = 1.0 - t;
            }
        }
        void fragment() {
            float a = col.a * k;
            if (shell) {
                // thin fresnel edge only; full strength only when the camera is near the boundary or inside
                float rim = pow(1.0 - clamp(abs(dot(NORMAL, VIEW)), 0.0, 1.0), 8.0);
                float dc = length(CAMERA_POSITION_WORLD - NODE_POSITION_WORLD);
                float near = 1.0 - smoothstep(0.0, radius * 0.35, abs(dc - radius));
                float inside = step(dc, radius);
                a *= rim * mix(0.12, 1.0, max(near, inside * 0.6));
            }
            ALBEDO = col.rgb;
            ALPHA = a;
        }
        """;

    /// <summary>
    /// Compiled lazily on first use and shared by every Holo material; each material still keeps
    /// its own parameter values.
    /// </summary>
    static Shader? _holo;

    /// <summary>
    /// Returns a new material each call so col, pulse and shell differ per instance. radius stays
    /// at the shader default of 100 unless the caller sets it, as Shell does. With pulse on,
    /// fract(TIME * 0.4) widens XZ by up to 40% and fades alpha to zero over each 2.5 s cycle. With
    /// shell on, alpha is scaled by an eighth-power fresnel rim.
    /// </summary>
    static ShaderMaterial Holo(Color c, bool pulse, bool shell)
    {
        var m = new ShaderMaterial();
        m.Shader = _holo ??= new Shader { Code = HoloShader };
        m.SetShaderParameter("col", c);
        m.SetShaderParameter("pulse", pulse);
        m.SetShaderParameter("shell", shell);
        return m;
    }

    /// <summary>
    /// Instantiates the scene only to search it, then frees the instance and returns the Mesh
    /// resource. Returns null when the path is missing, the load fails, or no MeshInstance3D has a
    /// mesh.
    /// </summary>
    internal static Mesh? FirstMesh(string path)
    {
        if (ResourceLoader.Exists(path) && ResourceLoader.Load<PackedScene>(path)?.Instantiate() is { } root)
        {
            var m = Walk(root);
            root.Free();
            return m;
        }
        return null;
        // Depth-first search that checks a node before its children, so a mesh on the root wins;
        // among children, the first non-null result in order is returned.
        static Mesh? Walk(Node x) =>
            x is MeshInstance3D mi && mi.Mesh is { } m ? m : x.GetChildren().Select(Walk).FirstOrDefault(r => r != null);
    }

    /// <summary>Authored environment GLB when present; procedural fallback otherwise.</summary>
    static Node3D Env(string name, Func<Node3D> fallback)
    {
        var path = "res://assets/environment/" + name + ".glb";
        // A scene whose root is not a Node3D also drops through to the fallback.
        if (ResourceLoader.Exists(path) && ResourceLoader.Load<PackedScene>(path)?.Instantiate() is Node3D n) return n;
        return fallback();
    }

    /// <summary>
    /// A thin holographic ring. With <paramref name="pulse"/> it repeatedly expands outward and fades,
    /// one cycle every 2.5 s.
    /// </summary>
    static MeshInstance3D Ring(float radius, float width, Color c, bool pulse) => new()
    {
        Mesh = new TorusMesh { InnerRadius = radius - width * 0.5f, OuterRadius = radius + width * 0.5f, Rings = 96, RingSegments = 6 },
        MaterialOverride = Holo(c, pulse, shell: false),
        RotationDegrees = new Vector3(90, 0, 0), // stand the torus up so its opening faces the node's look axis
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
    };

    /// <summary>
    /// The hex string is parsed by Godot's Color constructor, and every box uses the same fixed
    /// material parameters.
    /// </summary>
    static Node3D Box(Vector3 size, string color) => new MeshInstance3D
    {
        Mesh = new BoxMesh { Size = size },
        MaterialOverride = GameAssets.Material(new Color(color), 0.6f, 0.45f, 0f),
    };

    public override void _Ready()
    {
        // Added first and handed the same Layout.
        AddChild(new AsteroidFields { Layout = Layout, Name = "Asteroids" });
        BuildProps();
        // POI ids referenced by any prop; those POIs get no procedural model below.
        var withModel = Layout.Props.Select(x => x.PoiId).ToHashSet();
        foreach (var poi in Layout.Pois)
        {
            if (withModel.Contains(poi.Id)) continue; // a prop already carries this POI
            // Some kinds try a second GLB before the box. Derelicts pick a hull by id parity.
            // Other kinds pick a debris piece by id % 3, e.g. id 7 gives 1, the plate; a negative
            // id gives a negative remainder and lands on the tank.
            var node = poi.Kind switch
            {
                PoiKind.Station => Env("env_station_hab", () => Box(new Vector3(60, 40, 120), "4a5560")),
                PoiKind.Derelict => Env(poi.Id % 2 == 0 ? "env_derelict_hull_a" : "env_derelict_hull_b", () => Box(new Vector3(30, 20, 80), "3a3a3a")),
                PoiKind.Relay => Env("env_station_truss", () => Box(new Vector3(10, 60, 10), "5a6a70")),
                PoiKind.Cache => Env("env_debris_tank", () => Box(new Vector3(12, 12, 12), "7a5a20")),
                PoiKind.CapitalHulk => Env("env_capital_hulk", () => Env("env_derelict_hull_a", () => Box(new Vector3(300, 280, 840), "2e3238"))),
                PoiKind.MiningRig => Env("env_mining_rig", () => Env("env_station_truss", () => Box(new Vector3(200, 120, 200), "5a5a50"))),
                PoiKind.BeaconTower => Env("env_beacon_tower", () => Env("env_nav_beacon", () => Box(new Vector3(20, 180, 20), "6a7078"))),
                PoiKind.WreckField => Env("env_wreck_field", () => Env("env_debris_girder", () => Box(new Vector3(40, 10, 60), "333333"))),
                PoiKind.SmallWreck => Env("env_small_wreck", () => Env("env_debris_plate", () => Box(new Vector3(15, 8, 25), "333333"))),
                _ => Env(poi.Id % 3 == 0 ? "env_debris_girder" : poi.Id % 3 == 1 ? "env_debris_plate" : "env_debris_tank", () => Box(new Vector3(15, 8, 25), "333333")),
            };
            AddChild(node);
            node.Position = poi.Pos;
            node.Quaternion = poi.Rot;
            // MaxExtent includes the rotation just set, so it measures the rotated bounds, while
            // scale is still 1. The ratio maps the largest side to the diameter: an unrotated
            // fallback station box of 120 long with radius 90 gets a scale of 180 / 120 = 1.5. An
            // extent under 0.01, meaning no meshes, leaves the scale at 1.
            var me = MaxExtent(node);
            if (me > 0.01f) node.Scale = Vector3.One * (poi.Radius * 2 / me);
            if (poi.Kind == PoiKind.Station)
            {
                var arm = Env("env_station_truss", () => Box(new Vector3(8, 8, 160), "5a6a70"));
                // Added after scaling, so the arm inherits the station's scale and its 0.6 local
                // offset becomes 0.6 × scale in world units.
                node.AddChild(arm);
                arm.Position = new Vector3(0, 0, 0.6f); // offset along the station's local Z axis
                // The light is a sibling in this node's space, one POI radius above the centre,
                // with a range of three radii.
                AddChild(new OmniLight3D { Position = poi.Pos + new Vector3(0, poi.Radius, 0), OmniRange = poi.Radius * 3, LightEnergy = 2f, LightColor = new Color(1, 0.85f, 0.6f) });
            }
        }
        foreach (var gate in Layout.Gates)
        {
            var gateNode = Env("env_extraction_gate", () => new MeshInstance3D
            {
                Mesh = new TorusMesh { InnerRadius = 140, OuterRadius = 160, Rings = 64 },
                MaterialOverride = GameAssets.Material(new Color("37d3e6"), 0.2f, 0.5f, 1.5f),
            });
            AddChild(gateNode);
            gateNode.Position = gate.Pos;
            // LookAt needs the node in the tree, so it follows AddChild and Position; it points
            // local -Z at the origin.
            gateNode.LookAt(Vector3.Zero, Vector3.Up);
            var ge = MaxExtent(gateNode);
            // The largest side becomes 0.8 × radius. An unrotated fallback torus with an outer
            // diameter of 320 and a gate radius of 200 gets a scale of 160 / 320 = 0.5; the
            // rotation from LookAt can widen the measured box.
            if (ge > 0.01f) gateNode.Scale = Vector3.One * (gate.Radius * 0.8f / ge);
            GateNodes[gate.Id] = gateNode;

            // Procedural energized aperture: three stacked rings (one pulsing) + core light.
            // Rings live on a node faced at the system center, so the opening faces the fly-in axis.
            var glow = new Node3D { Name = $"GateRings{gate.Id}" };
            AddChild(glow);
            // Sets position and facing in one call. Each Ring is turned 90° about X, so the torus
            // axis lines up with this node's look axis.
            glow.LookAtFromPosition(gate.Pos, Vector3.Zero, Vector3.Up);
            // Two steady rings, at full radius and at 96% of it, plus a wider pulsing ring.
            glow.AddChild(Ring(gate.Radius * 1.00f, 1.2f, new Color(0.30f, 0.90f, 1.0f, 0.55f), pulse: false));
            glow.AddChild(Ring(gate.Radius * 0.96f, 0.6f, new Color(0.30f, 0.90f, 1.0f, 0.25f), pulse: false));
            glow.AddChild(Ring(gate.Radius * 1.00f, 2.5f, new Color(0.30f, 0.90f, 1.0f, 0.50f), pulse: true));
            AddChild(new OmniLight3D { Position = gate.Pos, OmniRange = gate.Radius * 2.5f, LightEnergy = 3f, LightColor = new Color("37d3e6") });

            // Nav beacon above the exit, visible from the spawn
            var beacon = Env("env_nav_beacon", () => Box(new Vector3(3, 12, 3), "f0a92e"));
            AddChild(beacon);
            // Sits 0.9 radius above the gate centre; the flare floats 8 units higher still.
            beacon.Position = gate.Pos + new Vector3(0, gate.Radius * 0.9f, 0);
            AddChild(BeaconFlare(beacon.Position + new Vector3(0, 8, 0)));
        }
        foreach (var h in Layout.Hazards)
        {
            // Only the RGB of these colours survives, because the alpha is overwritten just below.
            var hue = h.Type switch
            {
                HazardType.Radiation => new Color(0.4f, 1f, 0.2f, 0.06f),
                HazardType.IonStorm => new Color(0.5f, 0.4f, 1f, 0.08f),
                HazardType.Minefield => new Color(1f, 0.3f, 0.1f, 0.04f),
                _ => new Color(0.7f, 0.6f, 0.5f, 0.06f)
            };
            hue.A = 0.16f; // fixed alpha for the fresnel edge
            AddChild(Shell(h.Radius, hue, h.Pos));
            if (h.Type == HazardType.Minefield)
            {
                // Seeded with the hazard id, so a given field's 25 mines land in the same spots on
                // every build.
                var rng = new Random(h.Id);
                for (int i = 0; i < 25; i++)
                {
                    // Each component lies in [-0.5, 0.5) before being scaled by twice the radius.
                    // Offsets therefore fill the cube around the sphere, reaching up to radius ×
                    // √3 at the corners.
                    var p = new Vector3((float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f, (float)rng.NextDouble() - 0.5f) * 2f * h.Radius;
                    AddChild(new MeshInstance3D
                    {
                        Mesh = new SphereMesh { Radius = 2.5f, Height = 5f },
                        MaterialOverride = GameAssets.Material(new Color(1, 0.25f, 0.1f, 1f), 0.8f, 0.4f, 2f),
                        Position = h.Pos + p,
                    });
                }
            }
        }
    }

    /// <summary>A translucent sphere marking a hazard footprint, with a thin fresnel edge.</summary>
    static MeshInstance3D Shell(float radius, Color c, Vector3 pos)
    {
        // Passing the real radius lets the shader compare camera distance with the boundary. Alpha
        // ramps to full within 35% of the radius from the surface, holds at 0.6 inside, and drops
        // to 12% far outside.
        var m = Holo(c, pulse: false, shell: true);
        m.SetShaderParameter("radius", radius);
        return new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = radius, Height = radius * 2, RadialSegments = 48, Rings = 24 },
            MaterialOverride = m,
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    /// <summary>Cheap camera-facing glow marking the extraction gate from spawn.</summary>
    static MeshInstance3D BeaconFlare(Vector3 pos)
    {
        // The vertex stage keeps the model's position but replaces its rotation with the inverse
        // view basis, so the quad always faces the camera. Alpha falls off as the cube of 1 − r
        // from the centre. Each flare compiles its own Shader.
        var flareMat = new ShaderMaterial { Shader = new Shader
        {
            Code = """
            shader_type spatial;
            render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled;
            void vertex() { MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]); }
            void fragment() {
                float r = length(UV * 2.0 - 1.0);
                float p = 0.45; // steady (playtest: no pulsing glare)
                ALBEDO = vec3(1.0, 0.7, 0.25) * 0.9;
                ALPHA = pow(max(0.0, 1.0 - r), 3.0) * p;
            }
            """,
        }};
        return new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(14, 14) },
            MaterialOverride = flareMat,
            Position = pos,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
    }

    // ---- Environment kit: baked GLBs placed per layout, with game logic overlaid ----

    void BuildProps()
    {
        // Load each distinct GLB once and instantiate from the cached scene afterwards — one load per asset,
        // not per prop.
        var templates = new Dictionary<string, PackedScene?>();
        // A null result is cached too, so a missing asset path is checked only once.
        foreach (var prop in Layout.Props)
        {
            var path = "res://assets/environment/kit/" + prop.Asset + ".glb";
            if (!templates.TryGetValue(path, out var ps))
                templates[path] = ps = ResourceLoader.Exists(path) ? ResourceLoader.Load<PackedScene>(path) : null;
            // A null scene, or an instance whose root is not a Node3D, becomes a 20-unit grey
            // crate.
            var node = (ps?.Instantiate() as Node3D) ?? Box(new Vector3(20, 20, 20), "3a3a3a"); // missing GLB → visible fallback crate
            // Godot node names cannot contain '/', so asset subfolders are flattened.
            node.Name = prop.Asset.Replace('/', '_');
            AddChild(node);
            // Replaces the root's own transform completely with the layout rotation, uniform scale
            // and position.
            node.Transform = new Transform3D(new Basis(prop.Rot).Scaled(Vector3.One * prop.Scale), prop.Pos);
            // Baked colliders are dropped; LIGHT_ sockets get a warm point light
            foreach (var body in Bodies(node).ToList()) body.QueueFree();
            // Checked before it is incremented, so the loop stops on the fourth socket; a prop
            // with five LIGHT_ sockets lights only the first three found.
            int lightBudget = 0;
            foreach (var s in Sockets(node, "LIGHT_"))
            {
                if (lightBudget++ >= 3) break; // at most three lights per prop
                s.AddChild(new OmniLight3D { OmniRange = 45, LightEnergy = 1.2f, LightColor = new Color(1f, 0.75f, 0.45f), ShadowEnabled = false });
            }
        }
    }

    /// <summary>
    /// Does not descend into a matched StaticBody3D, since its subtree is freed with it.
    /// </summary>
    static IEnumerable<StaticBody3D> Bodies(Node n)
    {
        foreach (var c in n.GetChildren())
            if (c is StaticBody3D b) yield return b;
            else foreach (var x in Bodies(c)) yield return x;
    }

    /// <summary>
    /// Pre-order and recursive even below a match, so nested sockets are also returned; the prefix
    /// match is ordinal and case-sensitive.
    /// </summary>
    static IEnumerable<Node3D> Sockets(Node n, string prefix)
    {
        foreach (var c in n.GetChildren())
        {
            if (c is Node3D s && c.Name.ToString().StartsWith(prefix, StringComparison.Ordinal)) yield return s;
            foreach (var x in Sockets(c, prefix)) yield return x;
        }
    }

    /// <summary>Post-scale world AABB extent — measured so GLBs of any authored size fit the gameplay footprint.</summary>
    static float MaxExtent(Node n)
    {
        var box = new Aabb();
        // The flag keeps the default zero box from being merged in, which would stretch the bounds
        // to the origin.
        bool any = false;
        void Walk(Node x, Transform3D t)
        {
            // Transforms are chained from the root's own Transform down the tree; nodes that are
            // not Node3D pass the parent transform through unchanged.
            var next = x is Node3D n3 ? t * n3.Transform : t;
            if (x is MeshInstance3D mi && mi.Mesh != null)
            {
                var b = next * mi.Mesh.GetAabb();
                box = any ? box.Merge(b) : b;
                any = true;
            }
            foreach (var c in x.GetChildren()) Walk(c, next);
        }
        Walk(n, Transform3D.Identity);
        // Returns the largest side of the merged box, or 0 when no mesh was found, which callers
        // treat as "don't scale".
        return any ? Mathf.Max(box.Size.X, Mathf.Max(box.Size.Y, box.Size.Z)) : 0f;
    }
}
