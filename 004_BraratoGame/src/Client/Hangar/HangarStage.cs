/*
 * Builds and drives a 3D hangar scene with a ship in a cradle and mouse inspection of its modules.
 * BuildDeck sets up the bay in one pass: floor (GLB kit, tiled floor-plate MultiMesh or
 * checkerboard boxes), trim, room, three hero spotlights, reflection probe, the Cradle node and
 * environment settings. BuildCradle clears that cradle and rebuilds rails, posts and clamps under
 * a blueprint's bounding box, using cached kit meshes and falling back to plain boxes. For
 * inspection, Pick casts the camera ray into the preview ship's local space and slab-tests each
 * module box. Hover, selection, filter and HP changes set _hlDirty so the highlight is redrawn,
 * and slot changes raise InspectChanged.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Environment = Godot.Environment;

namespace Brarato.Game.Client.Hangar;

/// <summary>3D presentation for the hangar: the bay, a cradled ship, key lighting, the camera and
/// module inspection.</summary>
public partial class HangarStage : Node3D
{
    /// <summary>
    /// Deck level that floor tiles, rails, posts and cables are placed against.
    /// </summary>
    private const float FloorY = -15f;
    private Node3D _cradle;
    private Blueprint _shown;
    private MeshInstance3D _hl;
    private ImmediateMesh _hlMesh;
    private InspectFilter _filter;
    /// <summary>
    /// Last reported slot-to-HP map; null means nothing was reported, so SlotHp falls back to each
    /// module's MaxHp and the Damaged filter matches nothing.
    /// </summary>
    private IReadOnlyDictionary<int, float> _hp;
    /// <summary>
    /// _lmb marks a left press still held and _lmbDrag marks that it moved past the drag threshold.
    /// _hlDirty is set by any change that alters what the highlight should show.
    /// </summary>
    private bool _lmb, _lmbDrag, _hlDirty;
    /// <summary>
    /// Screen point of the left press, used to measure the 4-pixel drag threshold.
    /// </summary>
    private Vector2 _lmbAt;
    private const string KitDir = "res://assets/environment/hangar";
    private const float DeckTop = 0.06f;
    private const float WallFace = 0.31f;
    private static int Swaps;
    private const float RoomW = 48f, RoomBack = -46f, RoomGate = 52f, RoomH = 36f, GateW = 46f, GateH = 26f;
    private Node3D _crane, _hoist;
    private double _life;
    private const string ShieldShader =
        "shader_type spatial;\n" +
        "render_mode unshaded, cull_disabled, depth_draw_never, blend_add, shadows_disabled;\n" +
        "varying vec3 wp;\n" +
        "void vertex() { wp = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz; }\n" +
        "void fragment() {\n" +
        "    // world-space pattern (kit meshes have arbitrary UVs): faint scanlines + slow interference shimmer\n" +
        "    float scan = 0.5 + 0.5 * sin(wp.y * 9.0 - TIME * 3.0);\n" +
        "    float hex = 0.5 + 0.5 * sin(wp.x * 3.5 + sin(wp.y * 2.4 + TIME) * 2.0);\n" +
        "    float shimmer = 0.5 + 0.5 * sin(TIME * 1.3 + wp.x * 0.25);\n" +
        "    ALBEDO = vec3(0.3, 0.7, 1.0);\n" +
        "    ALPHA = 0.03 + scan * 0.02 + hex * 0.015 * shimmer;\n" +
        "}";
    private double _perfT, _perfAcc;
    private int _perfFrames;
    private const string SmallLayout = "hangar_layout.json", LargeLayout = "hangar_layout_large.json";
    private bool _bayBusy;
    private Aabb _lastBayBox;
    private const int MaxOmni = 16, MaxSpot = 10, MaxShadowSpots = 2;
    private float _collVel;
    private const float CamRadius = 0.4f;
    private const float ShipGap = 2f;
    private const float WallDressing = 1.2f;
    private const float BayMargin = 0.5f;
    private bool _proceduralBay;
    private Aabb _bayBox, _shownBox;
    private Vector3? _lastValidCam;
    private Vector3 _cTarget;
    private float _cYaw, _cPitch, _cDist;
    private ShipVisual _preview;
    private bool _orbiting, _panning;
    private Vector3 _homeTarget;
    private float _insetL, _insetR, _shiftFrac;
    private (float, Godot.Environment.ToneMapper, float, float, float, float, Color, float, bool, float, Color, float, Color, float)? _lightSave;
    private DirectionalLight3D _head;
    private Node3D _shop;
    private GpuParticles3D _sparks;
    private OmniLight3D _weldLight;
    private Tween _armTween;
    private bool _shopOn, _shopLarge;
    private double _sparkT;

    private static StandardMaterial3D Metal(string hex, float rough = 0.55f, float metal = 0.75f) =>
        new StandardMaterial3D { AlbedoColor = new Color(hex), Roughness = rough, Metallic = metal };

    private static MeshInstance3D Box(Node parent, Vector3 size, Vector3 pos, Material mat)
    {
        var box = new MeshInstance3D { Mesh = new BoxMesh { Size = size }, MaterialOverride = mat, Position = pos };
        parent.AddChild(box);
        return box;
    }

    private void BuildDeck()
    {
        var bay = new Node3D { Name = "Bay" };
        AddChild(bay);

        var plateMat = Metal("4a4f55", 0.8f, 0.15f);
        var plateMat2 = Metal("41464c", 0.85f, 0.15f);
        // warm gold trim for the edge strips
        var glowMat = new StandardMaterial3D
        {
            AlbedoColor = new Color("c9902a"), Roughness = 0.6f, Metallic = 0.2f,
        };

        // BuildKitBay decides the layout; every later branch keys off this flag, and lights are
        // only budgeted for a kit bay that is also large.
        bool kitted = BuildKitBay(bay);   // GLB kit instead of wall-to-wall floor
        if (kitted && LargeBay) BudgetLights(bay);
        if (!kitted)
        {
        var millPlate = Kit("hangar_floor_plate");   // real floor-plate tiles, tiled to cover the bay
        if (millPlate != null)
        {
            // The tile width is clamped to at least 1 so a degenerate mesh can't make n explode.
            // For example, a 4-unit tile gives n = ceil(110/4) = 28, i.e. 784 instances.
            float tile = System.Math.Max(millPlate.Box.Size.X, 1f), span = 110f;
            int n = Mathf.CeilToInt(span / tile);
            var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                Mesh = millPlate.Mesh, InstanceCount = n * n };
            // Instance i sits at column i % n and row i / n. X starts at -55 and Z at -50, and Y
            // is offset by the mesh top so each tile's upper face lies at FloorY.
            for (int i = 0; i < n * n; i++)
                mm.SetInstanceTransform(i, new Transform3D(Basis.Identity,
                    new Vector3(-span / 2 + (i % n + .5f) * tile, FloorY - millPlate.Box.End.Y,
                        -50f + (i / n + .5f) * tile)));
            bay.AddChild(new MultiMeshInstance3D { Multimesh = mm, Name = "FloorPlates" });
        }
        else
        // deck plates spanning the whole bay floor (big enough that the camera never sees an edge)
        for (int x = -5; x < 5; x++)
        for (int z = -5; z < 5; z++)
            Box(bay, new Vector3(13.9f, 0.6f, 13.9f), new Vector3(x * 14 + 7, FloorY - 0.3f, z * 14 + 7),
                (x + z) % 2 == 0 ? plateMat : plateMat2);
        }

        // gold edge strips on the two long edges of the walkway
        foreach (int side in kitted ? System.Array.Empty<int>() : new[] { -1, 1 })
        {
            Box(bay, new Vector3(0.6f, 0.05f, 40f), new Vector3(side * 16f, FloorY + 0.03f, 0f), glowMat);
            Box(bay, new Vector3(32.6f, 0.05f, 0.6f), new Vector3(0f, FloorY + 0.03f, side * 20f), glowMat);
        }

        // procedural room around the bay when no kit layout was built
        if (!kitted) { BuildRoom(bay); _proceduralBay = true; }

        // hero lighting on the cradled ship:
        //   HeroKey — warm spot from upper-left-front
        //   HeroFill — cool-white fill from screen-right, low
        //   HeroRim — blue rim spot from behind-left
        const float shipY = -6f;
        Vector3 ship = new(0, shipY, 0);
        // Local helper that adds one named spotlight aimed at the ship centre. It is aimed after
        // AddChild, since LookAtFromPosition sets the global transform.
        void Show(string n, Vector3 from, Color c, float energy, float angle, bool shadow)
        {
            var s = new SpotLight3D
            {
                Name = n, LightColor = c, LightEnergy = energy,
                SpotRange = 70f,
                SpotAngle = angle, SpotAngleAttenuation = 0.6f,
                ShadowEnabled = shadow,
                LightVolumetricFogEnergy = 0.4f,
                // soft metal glint from the bay lights
                LightSpecular = 1.2f,
            };
            bay.AddChild(s);
            s.LookAtFromPosition(from, ship);
        }
        Show("HeroKey", new Vector3(-20, 15, -28), new Color(1f, 0.85f, 0.68f, 1f), 26f, 24f, true);
        Show("HeroFill", new Vector3(24, -3, -16), new Color(0.92f, 0.92f, 0.95f, 1f), 9, 28, false);
        Show("HeroRim", new Vector3(-4, 5, 30), new Color(0.6f, 0.8f, 1f, 1f), 18, 22, false);

        // Reflection probe over the bay
        bay.AddChild(new ReflectionProbe
        {
            Size = new Vector3(96, RoomH, 98), Position = new Vector3(0, 3, 3),
            UpdateMode = ReflectionProbe.UpdateModeEnum.Once, BoxProjection = true, Intensity = 0.8f,
        });

        // The cradle node must exist before BuildCradle or Place run, because both add children to
        // it.
        _cradle = new Node3D { Name = "Cradle" };
        bay.AddChild(_cradle);

        // environment: volumetric light shafts (each spot's LightVolumetricFogEnergy picks them up),
        // a warm ambient fill, optional SSIL, glow on the brightest surfaces, AgX tonemap
        if (GetNodeOrNull<WorldEnvironment>("Env") is { Environment: { } e })
        {
            // The --no-fog and --ssil command-line switches toggle the two costlier effects.
            e.VolumetricFogEnabled = !Args.Has("--no-fog"); e.VolumetricFogDensity = 0.0045f;
            e.VolumetricFogAlbedo = new Color(0.55f, 0.55f, 0.56f, 1f);
            e.VolumetricFogAnisotropy = 0.4f; e.VolumetricFogLength = 120f;
            e.SsilEnabled = Args.Has("--ssil"); e.SsilIntensity = 0.8f;
            e.GlowIntensity = 0.45f;
            e.GlowHdrThreshold = 1.2f;   // only the brightest surfaces bloom
            e.AmbientLightSource = Environment.AmbientSource.Color;
            e.AmbientLightColor = new Color(0.46f, 0.44f, 0.41f, 1f); e.AmbientLightEnergy = 1.35f;
            e.TonemapMode = Environment.ToneMapper.Agx; e.TonemapExposure = 1.4f;
            e.AdjustmentSaturation = 1f;
            e.FogEnabled = false;   // the room is the backdrop now
        }
        // quiet neutral side-fill and a dim rim from the scene's directional lights
        if (GetNodeOrNull<DirectionalLight3D>("Fill") is { } kf)
        { kf.LightColor = new Color(0.7f, 0.7f, 0.72f, 1f); kf.LightEnergy = 0.2f; }
        if (GetNodeOrNull<DirectionalLight3D>("Rim") is { } hr) hr.LightEnergy = 0.35f;
    }
    // ------------------------------------------------------------------ GLB asset kit

    /// Cradle under the shown ship: two base rails, and at each corner a post with a clamp arm under the
    /// modules above it (simple boxes when the kit parts are missing).
    private void BuildCradle(Blueprint bp, Aabb box, float lift)
    {
        // Maps module boxes into the cradle's frame, where the ship's bounds are centred on the
        // origin and raised by lift.
        Vector3 offset = -box.GetCenter() + new Vector3(0, lift, 0);
        // Previous cradle parts are queued for deletion first, so repeated calls replace rather
        // than stack geometry.
        foreach (var c in _cradle.GetChildren()) c.QueueFree();
        // A near-empty bounding box leaves the cradle empty after the clear.
        if (box.Size.LengthSquared() < 1f) return;
        var railMat = Metal("2a2e33", 0.7f, 0.5f);          // dark blued steel
        var goldMat = new StandardMaterial3D { AlbedoColor = new Color("c9902a"), Roughness = 0.6f };
        // Example: bounds of 20×6×30 give len = max(24, 8) = 24 and wid = clamp(6, 2, 10) = 6. The
        // four posts then land at (±6, ±8.4).
        float len = System.Math.Max(box.Size.Z * 0.8f, 8f), wid = System.Math.Clamp(box.Size.X * 0.3f, 2f, 10f);
        // Module ids missing from GameData are skipped, so they get no support.
        var mods = bp.Modules.Where(m => GameData.Modules.Contains(m.ModuleId))
            .Select(m => ShipGeometry.ModuleBox(GameData.Modules.Get(m.ModuleId), m.Position, m.Rotation))
            .Select(b => new Aabb(b.Position + offset, b.Size)).ToList();

        foreach (int sx in new[] { -1, 1 })
        {
            var rail = Kit("hangar_base_rail");
            if (rail != null)
            {
                float seg = System.Math.Max(rail.Box.Size.Z, 0.5f);
                // Rail segments are laid end to end from -len/2 in steps of the mesh length, each
                // centred at z + seg/2 with its base on the floor. The last one may overhang
                // len/2.
                for (float z = -len / 2; z < len / 2; z += seg)
                    Place(rail, new Vector3(sx * wid, FloorY - rail.Box.Position.Y, z + seg / 2), Vector3.One);
            }
            else Box(_cradle, new Vector3(1.6f, 1.2f, len), new Vector3(sx * wid, FloorY + 0.6f, 0), railMat);
            foreach (int sz in new[] { -1, 1 })
            {
                var p = new Vector2(sx * wid, sz * len * 0.35f);
                // Collects modules whose X/Z footprint, widened by 0.6 on each side, covers the
                // post point.
                var under = mods
                    .Where(b => p.X >= b.Position.X - 0.6f && p.X <= b.End.X + 0.6f &&
                                p.Y >= b.Position.Z - 0.6f && p.Y <= b.End.Z + 0.6f).ToList();
                if (under.Count == 0)   // fall back to the nearest modules in X/Z
                {
                    // With nothing overhead, the post snaps into the footprint of the module whose
                    // centre is closest, kept 0.4 inside its edges.
                    var nearest = mods.OrderBy(b => new Vector2(b.GetCenter().X, b.GetCenter().Z).DistanceTo(p)).First();
                    p = new Vector2(Mathf.Clamp(p.X, nearest.Position.X + 0.4f, nearest.End.X - 0.4f),
                                    Mathf.Clamp(p.Y, nearest.Position.Z + 0.4f, nearest.End.Z - 0.4f));
                    under.Add(nearest);
                }
                // wingLow is the lowest underside among the supporting modules. h is the fallback
                // post height, floored at 0.2.
                float wingLow = under.Min(b => b.Position.Y), h = System.Math.Max(wingLow - FloorY - 1.7f, 0.2f);
                // kit post: stretched to reach the clamp arm under the module
                if (Kit("hangar_post") is { } post && Kit("hangar_clamp_arm") is { } arm &&
                    arm.Box.Size.Y is var armH)
                {
                    // Vertical scale that stretches the post from the floor to the arm's base.
                    // Example: wingLow -5, arm height 1, FloorY -15 gives 9; a 3-unit post gets s
                    // = 3.
                    float s = System.Math.Max(wingLow - armH - FloorY, 0.3f) / System.Math.Max(post.Box.Size.Y, 0.01f);
                    // The mesh's bottom offset is multiplied by s so the scaled post still starts
                    // exactly at FloorY.
                    Place(post, new Vector3(p.X, FloorY - post.Box.Position.Y * s, p.Y), new Vector3(1, s, 1));
                    // clamp arm, cradling the module's underside
                    Place(arm, new Vector3(p.X, wingLow - arm.Box.End.Y, p.Y), Vector3.One).RotationDegrees =
                        new Vector3(0, sx > 0 ? 180 : 0, 0);
                    // sz == 1 limits the cable to one per rail side, set 2.5 units outward from
                    // the post.
                    if (sz == 1 && Kit("hangar_umbilical") is { } cable)   // a power/supply cable per side
                        Place(cable, new Vector3(p.X + sx * 2.5f, FloorY - cable.Box.Position.Y, p.Y), Vector3.One);
                    // Skips the box fallback once the kit parts are placed.
                    continue;
                }
                // Fallback post rises from the rail-box top (FloorY + 1.2) by h; a gold pad sits
                // just under wingLow with an outer lip at sx * 1.3.
                Box(_cradle, new Vector3(1.2f, h, 1.2f), new Vector3(p.X, FloorY + 1.2f + h / 2, p.Y), railMat);
                Box(_cradle, new Vector3(2.4f, 0.5f, 1.8f), new Vector3(p.X, wingLow - 0.25f, p.Y), goldMat);
                Box(_cradle, new Vector3(0.5f, 1.4f, 1.8f), new Vector3(p.X + sx * 1.3f, wingLow + 0.2f, p.Y), railMat);
            }
        }
    }

    /// A global placeholder environment GLB (res://assets/environment/<name>.glb) instance, or null.
    private static Node3D Env(string name)
    {
        string path = $"res://assets/environment/{name}.glb";
        // Null when the file is absent or its root isn't a Node3D.
        return ResourceLoader.Exists(path) ? ResourceLoader.Load<PackedScene>(path)?.Instantiate() as Node3D : null;
    }

    /// Largest axis extent across a node's meshes (for centre-scale-fit). ~0 if it has none.
    private static float MaxExtent(Node n)
    {
        // Uses each mesh's own AABB without node transforms, so scaled or offset children are
        // measured unscaled.
        float best = 0f;
        void Walk(Node x)
        {
            if (x is MeshInstance3D m && m.Mesh is Mesh mesh)
            {
                var s = mesh.GetAabb().Size;
                best = Mathf.Max(best, Mathf.Max(s.X, Mathf.Max(s.Y, s.Z)));
            }
            foreach (Node c in x.GetChildren()) Walk(c);
        }
        Walk(n);
        return best;
    }

    /// A hangar kit part (cached): its first mesh + measured bounds. Null if the GLB is missing.
    private static KitPart Kit(string name)
    {
        // Null results are cached too, so a missing GLB is checked once per name.
        if (KitCache.TryGetValue(name, out var k)) return k;
        string path = $"{KitDir}/{name}.glb";
        var inst = ResourceLoader.Exists(path) ? ResourceLoader.Load<PackedScene>(path)?.Instantiate() : null;
        Mesh m = null;
        // The scene instance is freed right after its first mesh is taken; only the mesh resource
        // is kept.
        if (inst != null) { Find(inst, ref m); inst.Free(); }
        k = m == null ? null : new KitPart(path, m, m.GetAabb());
        KitCache[name] = k;
        return k;
    }
    /// <summary>
    /// Depth-first walk that keeps the first MeshInstance3D with a mesh; later ones are ignored by
    /// the null check.
    /// </summary>
    private static void Find(Node n, ref Mesh m) { if (m == null && n is MeshInstance3D mi && mi.Mesh != null) m = mi.Mesh; foreach (Node c in n.GetChildren()) Find(c, ref m); }

    /// Instance a kit part in the cradle at a position and scale.
    private Node3D Place(KitPart part, Vector3 pos, Vector3 scale)
    {
        // Always parented to the cradle, so BuildCradle's clear removes every placed part.
        var inst = new MeshInstance3D { Mesh = part.Mesh, Position = pos, Scale = scale };
        _cradle.AddChild(inst);
        return inst;
    }

    // ------------------------------------------------------------------ module inspection

    public bool Inspect { get; set; }
    public event System.Action InspectChanged;
    public Blueprint ShownBlueprint => _shown;

    public InspectFilter Filter
    {
        get => _filter;
        // Changing the filter only marks the highlight dirty; nothing is redrawn here.
        set { _filter = value; _hlDirty = true; }
    }

    public void SetModuleHp(IReadOnlyDictionary<int, float> hp)
    {
        _hp = hp;
        _hlDirty = true;
    }

    /// Current HP of a slot, or the module's max HP when none was reported.
    public float SlotHp(int slot, ModuleDefinition def) =>
        _hp == null || !_hp.TryGetValue(slot, out float hp) ? def.MaxHp : hp;

    /// <summary>
    /// Null when no ship is shown or no module has that slot.
    /// </summary>
    public PlacedModule Module(int slot) => _shown?.Modules.FirstOrDefault(m => m.Slot == slot);

    public int CountMatching(InspectFilter f)
    {
        if (_shown is not { } bp) return 0;
        // Counts through the instance overload, so Damaged uses the latest reported HP; unknown
        // module ids are not counted.
        return bp.Modules.Count(m => GameData.Modules.TryGet(m.ModuleId, out var def) && Matches(f, m, def));
    }

    private void BuildInspect()
    {
        _hlMesh = new ImmediateMesh();
        // Unshaded vertex-coloured alpha with depth testing off and a high render priority, so the
        // highlight draws over the ship.
        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, NoDepthTest = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, RenderPriority = 10,
        };
        _hl = new MeshInstance3D
        {
            Name = "InspectHighlight", Mesh = _hlMesh, MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_hl);
    }

    private void ClearInspect()
    {
        // The event fires only when a hover or selection actually existed, avoiding redundant
        // notifications.
        bool had = HoveredSlot >= 0 || SelectedSlot >= 0;
        HoveredSlot = SelectedSlot = -1;
        _hlDirty = true;
        if (had) InspectChanged?.Invoke();
    }

    public void Select(int slot)
    {
        // -1 deselects. The event fires even when the slot is unchanged.
        SelectedSlot = slot;
        _hlDirty = true;
        InspectChanged?.Invoke();
    }

    /// Screen position of a module's centre, or null when it's unknown or behind the camera.
    public Vector2? SlotScreenPos(int slot)
    {
        var pm = Module(slot);
        if (pm == null || !GameData.Modules.TryGet(pm.ModuleId, out var def)) return null;
        // Module boxes are in ship-local space, so the centre is moved to world space through the
        // preview's transform before projecting.
        Vector3 world = _preview.GlobalTransform * ShipGeometry.ModuleBox(def, pm.Position, pm.Rotation).GetCenter();
        return Camera.IsPositionBehind(world) ? null : Camera.UnprojectPosition(world);
    }

    /// The slot of the nearest module under a screen point, or -1.
    public int Pick(Vector2 screen)
    {
        // Picking is disabled while no blueprint is shown or the preview is hidden.
        if (_shown == null || !_preview.Visible) return -1;
        // Moving the ray into the ship's local space lets each module box be tested as-is instead
        // of transforming every box.
        Transform3D toLocal = _preview.GlobalTransform.AffineInverse();
        Vector3 origin = toLocal * Camera.ProjectRayOrigin(screen);
        // Renormalised because the preview basis may scale. All boxes share this ray, so comparing
        // t picks the nearest.
        Vector3 dir = (toLocal.Basis * Camera.ProjectRayNormal(screen)).Normalized();
        int best = -1;
        float bestT = float.MaxValue;
        foreach (var pm in _shown.Modules)
        {
            if (!GameData.Modules.TryGet(pm.ModuleId, out var def)) continue;
            // Grown slightly so very thin modules remain clickable.
            Aabb b = ShipGeometry.ModuleBox(def, pm.Position, pm.Rotation).Grow(0.05f);
            if (RayBox(origin, dir, b, out float t) && t < bestT) { bestT = t; best = pm.Slot; }
        }
        return best;
    }

    /// Slab test: distance along the ray to the box entry (0 if the origin is inside).
    private static bool RayBox(Vector3 o, Vector3 d, Aabb b, out float t)
    {
        // tMin starts at 0, so boxes wholly behind the ray origin are rejected.
        float tMin = 0f, tMax = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            // A near-zero component becomes a huge signed inverse. The 1e-12 nudge makes an exact
            // zero count as positive, because Sign(0) is 0.
            float inv = Mathf.Abs(d[axis]) < 1e-8f ? 1e8f * Mathf.Sign(d[axis] + 1e-12f) : 1f / d[axis];
            float t0 = (b.Position[axis] - o[axis]) * inv;
            float t1 = (b.End[axis] - o[axis]) * inv;
            if (t0 > t1) (t0, t1) = (t1, t0);
            tMin = Mathf.Max(tMin, t0);
            tMax = Mathf.Min(tMax, t1);
            // Example: origin (0,0,0), direction (1,0,0), box x 2..4 and y, z -1..1. X gives 2..4
            // and the other axes give ±1e8, so the hit returns t = 2.
            if (tMin > tMax) { t = 0f; return false; }
        }
        t = tMin;
        return true;
    }

    /// <summary>
    /// Most filters match on category or a stat, so modules without the category still qualify.
    /// Damaged requires a reported HP more than 0.01 below max; unreported slots never count.
    /// </summary>
    public static bool Matches(InspectFilter f, PlacedModule m, ModuleDefinition d, IReadOnlyDictionary<int, float> hp = null) => f switch
    {
        InspectFilter.Weapons => d.Category == ModuleCategory.Weapon || d.WeaponId != null,
        InspectFilter.Engines => d.Category == ModuleCategory.Propulsion || d.Thrust > 0f,
        InspectFilter.Power => d.Category == ModuleCategory.Power || d.PowerGen > 0f,
        InspectFilter.Defense => d.Category is ModuleCategory.Armor or ModuleCategory.Defense || d.ShieldCapacity > 0f,
        InspectFilter.Crew => d.CrewStation != CrewStation.None || d.Category == ModuleCategory.Living,
        InspectFilter.Damaged => hp != null && hp.TryGetValue(m.Slot, out float cur) && cur < d.MaxHp - 0.01f,
        _ => false,
    };

    /// <summary>
    /// Instance shortcut that supplies the current HP map.
    /// </summary>
    private bool Matches(InspectFilter f, PlacedModule m, ModuleDefinition d) => Matches(f, m, d, _hp);

    /// <summary>
    /// The default case reuses the Power colour.
    /// </summary>
    public static Color FilterColor(InspectFilter f) => f switch
    {
        InspectFilter.Weapons => new Color("ff6b5e"),
        InspectFilter.Engines => new Color("6f9bff"),
        InspectFilter.Power => new Color("5fd0ff"),
        InspectFilter.Defense => new Color("8f8cff"),
        InspectFilter.Crew => new Color("57d18a"),
        InspectFilter.Damaged => new Color("ffb347"),
        _ => new Color("5fd0ff"),
    };

    /// Left click selects (click again to deselect), left drag orbits (shift: pans), double click resets
    /// the view, hovering highlights. True when the event was consumed.
    private bool InspectInput(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb:
                // A double click cancels the pending press so its release won't also toggle
                // selection.
                if (mb.Pressed && mb.DoubleClick)
                {
                    _lmb = false;
                    ResetView(false);
                    return true;
                }
                if (mb.Pressed)
                {
                    _lmb = true;
                    _lmbDrag = false;
                    _lmbAt = mb.Position;
                }
                else if (_lmb)
                {
                    _lmb = false;
                    // A release without drag toggles: clicking the selected slot clears it, and
                    // any other click (including empty space, -1) selects that result.
                    if (!_lmbDrag)
                    {
                        int slot = Pick(mb.Position);
                        Select(slot == SelectedSlot ? -1 : slot);
                    }
                }
                return true;
            case InputEventMouseMotion motion:
                if (_lmb)
                {
                    // Motion under 4 pixels from the press point still counts as a click.
                    if (!_lmbDrag && motion.Position.DistanceTo(_lmbAt) > 4f) _lmbDrag = true;
                    if (_lmbDrag)
                    {
                        if (motion.ShiftPressed) Pan(motion.Relative);
                        else Orbit(motion.Relative);
                    }
                    // Motion with the button held is always consumed, even before the drag
                    // threshold.
                    return true;
                }
                // Hover is suspended during orbit or pan so the highlight doesn't flicker.
                if (!_orbiting && !_panning)
                {
                    int hovered = Pick(motion.Position);
                    if (hovered != HoveredSlot)
                    {
                        HoveredSlot = hovered;
                        _hlDirty = true;
                        InspectChanged?.Invoke();
                    }
                }
                // Hover motion is not consumed, so other handlers still receive it.
                return false;
        }
        // Other buttons and event types pass through unconsumed.
        return false;
    }
}
