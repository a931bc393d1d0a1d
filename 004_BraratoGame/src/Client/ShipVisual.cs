/*
 * Turns a ship blueprint into a tree of Godot nodes. For each placed module it finds the catalogue
 * definition and creates a slot root holding the module visual, nozzle plumes and throat glows at
 * EXHAUST_ markers, and turret pivot rigs. It then runs the RCS, room faces, optional door hiding,
 * hull skin, breaches and mesh merging, timing each stage. The shader source strings drive the
 * additive engine glows, gas puffs and the shield-gate membrane, and the plume and throat
 * materials are single static instances shared by every ship. Build stores the blueprint and the
 * skin arguments that both ApplyLivery overloads need later, so livery changes do nothing until a
 * build with a hull kit and the skin enabled has run.
 */
using System.Linq;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using ModuleDef = Brarato.Core.Ships.ModuleDefinition;

namespace Brarato.Game.Client;

/// <summary>Builds renderable geometry for a ship blueprint from the module catalogue.</summary>
public partial class ShipVisual : Node3D
{
    /// <summary>Engine plume: soft additive cone with a hot core at the nozzle, faded by throttle.</summary>
    public static ShaderMaterial PlumeMaterial => _plume ??= new ShaderMaterial { Shader = new Shader { Code = PlumeShader } };
    /// Throat glow: a small billboard at the nozzle, alpha from throttle.
    public static ShaderMaterial ThroatMaterial => _throat ??= new ShaderMaterial { Shader = new Shader { Code = ThroatShader } };
    /// <summary>
    /// Backing fields for the lazy properties above: the first read creates each material, and all
    /// ShipVisual instances and all plume meshes then share it.
    /// </summary>
    static ShaderMaterial? _plume, _throat;

    /// <summary>
    /// The cylinder is 1 high and centred, so t = 0.5 - VERTEX.y is 1 at the wide nozzle end and 0
    /// at the tip. Alpha goes into ALBEDO because blend_add sets no ALPHA. At throttle 1 the core
    /// starts at t 0.78, so at the nozzle a = (0.35 + 0.5) * fres = 0.85 * fres. Below throttle
    /// 0.03 the smoothstep makes it 0, and it is also 0 when the axis points within about 25° of
    /// the view.
    /// </summary>
    const string PlumeShader =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_add, depth_draw_never, cull_disabled;\n" +
        "uniform float throttle = 0.0;\n" +
        "varying float t;\n" +
        "varying vec3 axis_v;\n" +
        "void vertex() {\n" +
        "    t = clamp(0.5 - VERTEX.y, 0.0, 1.0);\n" +
        "    axis_v = normalize((VIEW_MATRIX * vec4(MODEL_MATRIX[1].xyz, 0.0)).xyz);\n" +
        "}\n" +
        "void fragment() {\n" +
        "    // heat gradient: blue-white core at the nozzle, cooling to orange then fading out\n" +
        "    // short hot core (blue-white, first ~15 % of the length) fading into a translucent orange cone; never opaque\n" +
        "    float th = clamp(throttle, 0.0, 1.0);\n" +
        "    vec3 hot = mix(vec3(1.0, 0.55, 0.25), vec3(1.0, 0.82, 0.6), th);\n" +
        "    vec3 mid = mix(vec3(0.8, 0.3, 0.1), vec3(1.0, 0.5, 0.18), th);\n" +
        "    float core = smoothstep(0.9 - 0.12 * th - 0.1 * max(throttle - 1.0, 0.0), 1.0, t); // core length grows with throttle and boost\n" +
        "    vec3 col = mix(mid, hot, core);\n" +
        "    float fres = pow(clamp(abs(dot(NORMAL, VIEW)), 0.0, 1.0), 2.0);\n" +
        "    float a = (t * t * t * 0.35 + core * 0.5) * fres * throttle * smoothstep(0.03, 0.15, throttle); // idle: no plume\n" +
        "    a *= 1.0 - smoothstep(0.55, 0.9, abs(dot(axis_v, VIEW))); // seen end-on (chase cam): only the soft throat glow, no cone/sphere\n" +
        "    a *= 0.9 + 0.1 * sin(TIME * 53.0 + NODE_POSITION_WORLD.x * 7.0 + NODE_POSITION_WORLD.z * 3.0); // short flicker\n" +
        "    ALBEDO = col * a * 1.2;\n" +
        "}";

    /// <summary>
    /// Billboard: the vertex stage rebuilds the model-view matrix from the camera basis scaled by
    /// size, so the quad always faces the camera at the node's origin. At throttle 1 the centre
    /// alpha is 1 * 1 * 0.9 = 0.9, falling as (1 - r)^2.5 to 0 at the quad's inscribed circle.
    /// Throttle up to 1.5 still brightens alpha.
    /// </summary>
    const string ThroatShader =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled;\n" +
        "uniform float throttle = 0.0;\n" +
        "uniform float size = 1.0;\n" +
        "void vertex() { MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0] * size, INV_VIEW_MATRIX[1] * size, INV_VIEW_MATRIX[2], MODEL_MATRIX[3]); }\n" +
        "void fragment() {\n" +
        "    float r = length(UV * 2.0 - 1.0);\n" +
        "    float th = clamp(throttle, 0.0, 1.5);\n" +
        "    vec3 col = mix(vec3(1.0, 0.4, 0.12), vec3(1.0, 0.74, 0.48), clamp(th, 0.0, 1.0)); // warm orange engine glow\n" +
        "    ALBEDO = col * 1.3;\n" +
        "    ALPHA = pow(max(0.0, 1.0 - r), 2.5) * smoothstep(0.03, 0.2, th) * (0.5 + 0.4 * th);\n" +
        "}";

    static readonly System.Collections.Generic.Dictionary<(ShaderMaterial, string), ShaderMaterial> _variants;
    static readonly System.Collections.Generic.HashSet<ShaderMaterial> _variantSet;

    /// <summary>
    /// Scales the yaw pivot of gunner stations, and PaintOf reuses it as the cap, in metres, on how
    /// far the waterline sits above the hull bottom.
    /// </summary>
    public const float GunnerHeadScale = 1.6f;
    static readonly Direction[] SideFaces;

    public const int MaxDebris = 24;
    public const float DebrisLife = 14f;
    public const int MaxBreaches = 12;
    public const float BreachCoolSeconds = 25f;
    Node3D? _breaches;
    static readonly Brarato.Core.Int3[] Neighbours;
    static Texture2D? _scorchTex;
    static Texture2D? _emberTex;

    HullDetailsView? _details;
    Node3D? _decals;
    HullSkinView? _decalHooked;

    Vector3 _prevPos;
    Vector3 _prevOmega;
    Vector3 _prevVel;
    Vector3 _alpha;
    Vector3 _accel;
    bool _fxInit;
    float _throttleS;

    /// <summary>
    /// Billboard like the throat glow, but the quad's size comes from the lengths of the node's own
    /// basis columns, so scaling the node scales the puff. Alpha falls off as (1 - r)^2 times puff
    /// times 0.55, so puff 0 draws nothing.
    /// </summary>
    const string PuffShader =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled;\n" +
        "uniform float puff = 0.0;\n" +
        "void vertex() { MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0] * length(MODEL_MATRIX[0].xyz), INV_VIEW_MATRIX[1] * length(MODEL_MATRIX[1].xyz), INV_VIEW_MATRIX[2], MODEL_MATRIX[3]); }\n" +
        "void fragment() {\n" +
        "    float r = length(UV * 2.0 - 1.0);\n" +
        "    ALBEDO = vec3(0.55, 0.62, 0.72); // cool grey gas puff, well below the glow threshold\n" +
        "    ALPHA = pow(max(0.0, 1.0 - r), 2.0) * puff * 0.55;\n" +
        "}";
    static ShaderMaterial? _puffMat;
    static StandardMaterial3D? _thrusterDark;
    Vector3 _accW;
    Vector3 _prevVelW;
    static readonly bool NoEngine;
    static readonly bool NoPuffs;

    /// <summary>
    /// At throttle 1 the core threshold is 0.63, so at the nozzle a = (0.28 + 0.45) * side = 0.73 *
    /// side and ALBEDO = col * a * 0.4 * gain. Above gain 1.5 the end-on cut keeps 65 % of the cone
    /// instead of none. Alpha is 0 below throttle 0.04, and min(th, 1.2) caps the boost.
    /// </summary>
    const string PlumeShaderV5 =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;\n" +
        "// soft additive cone: hot short core at the nozzle, cooling and fading along the length; nothing opaque, no disc\n" +
        "uniform float throttle = 0.0;\n" +
        "uniform float gain = 1.0; // main engines > 1: brighter, still visible nearly end-on (chase camera)\n" +
        "varying float t;\n" +
        "varying vec3 axis_v;\n" +
        "void vertex() {\n" +
        "    t = clamp(0.5 - VERTEX.y, 0.0, 1.0); // 1 at the nozzle, 0 at the tip\n" +
        "    axis_v = normalize((VIEW_MATRIX * vec4(MODEL_MATRIX[1].xyz, 0.0)).xyz);\n" +
        "}\n" +
        "void fragment() {\n" +
        "    float th = clamp(throttle, 0.0, 1.5);\n" +
        "    float core = smoothstep(0.78 - 0.15 * th, 1.0, t);\n" +
        "    vec3 col = mix(vec3(0.85, 0.28, 0.05), vec3(1.0, 0.62, 0.3), core); // amber cone, orange-white only at the throat\n" +
        "    float side = pow(clamp(abs(dot(NORMAL, VIEW)), 0.0, 1.0), 2.5); // soft cone edges\n" +
        "    float a = (pow(t, 2.5) * 0.28 + core * 0.45) * side * smoothstep(0.04, 0.25, th) * min(th, 1.2);\n" +
        "    a *= 1.0 - smoothstep(0.6, 0.92, abs(dot(axis_v, VIEW))) * (gain > 1.5 ? 0.35 : 1.0); // end-on: mostly the throat glow\n" +
        "    a *= 0.92 + 0.08 * sin(TIME * 53.0 + NODE_POSITION_WORLD.x * 7.0 + NODE_POSITION_WORLD.z * 3.0);\n" +
        "    ALBEDO = col * a * (0.22 + core * 0.18) * gain; // two faces add up: keep each low so the cone never saturates to white // two faces add up: keep each low so the cone never saturates to white\n" +
        "}";

    /// <summary>
    /// The quad grows with throttle: s = size * (0.9 + 0.25 * th), so at 1.5 it is 1.275 * size.
    /// The core width is 45 below gain 1.5 and 14 at or above it. The big factor gives nozzles of
    /// size 0.35 or less only 12 % brightness and full brightness from 1.3. The final smoothstep
    /// brings the glow to zero at r = 1, before the quad edge.
    /// </summary>
    const string ThroatShaderV5 =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;\n" +
        "// hot throat glow: a small orange-white core inside a short amber falloff, scaled by throttle; dark at idle\n" +
        "uniform float throttle = 0.0;\n" +
        "uniform float size = 1.0;\n" +
        "uniform float gain = 1.0; // main engines: hot nozzle interior (core + wide halo filling the bell)\n" +
        "void vertex() {\n" +
        "    // quad diameter tied to the bell (size = 1.2 x nozzle radius): the halo stays inside the bell mouth\n" +
        "    float th = clamp(throttle, 0.0, 1.5);\n" +
        "    float s = size * (0.9 + 0.25 * th);\n" +
        "    MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0] * s, INV_VIEW_MATRIX[1] * s, INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);\n" +
        "    // pull toward the camera a little so the bell lip does not cut the glow into a hard-edged disc\n" +
        "    MODELVIEW_MATRIX[3].xyz += normalize(-MODELVIEW_MATRIX[3].xyz) * size * 0.9;\n" +
        "}\n" +
        "void fragment() {\n" +
        "    float r = length(UV * 2.0 - 1.0);\n" +
        "    float th = clamp(throttle, 0.0, 1.5);\n" +
        "    float on = smoothstep(0.03, 0.2, th);\n" +
        "    // intensity concentrated at the throat: tight orange-white core (HDR, slight bloom at full burn), short amber falloff\n" +
        "    float core = exp(-r * r * mix(45.0, 14.0, step(1.5, gain))) * (0.4 + 0.6 * th) * gain; // mains: wider HDR core, blooms\n" +
        "    float halo = exp(-r * r * 4.0) * 0.22 * (0.4 + 0.6 * min(th, 1.0)) * gain;\n" +
        "    vec3 col = vec3(1.0, 0.72, 0.42) * core + vec3(1.0, 0.42, 0.1) * halo;\n" +
        "    // small (manoeuvring) nozzles: often several markers per module stacked additively, and they do not follow the\n" +
        "    // main throttle physically: keep them faint\n" +
        "    float big = mix(0.12, 1.0, smoothstep(0.35, 1.3, size));\n" +
        "    ALBEDO = col * on * big * smoothstep(1.0, 0.7, r);\n" +
        "}";
    static bool _fxShaders;
    ShipStats? _fxStats;
    bool _thrExternal;
    ulong _nozVersion;
    double _thrustLogT;
    static readonly string ThrustTest;

    /// <summary>
    /// The quad is scaled to size, so p and e are metres from the centre and from the nearest edge.
    /// The ring is a Gaussian band at radius ripple_t * ripple_speed that fades by exp(-ripple_t *
    /// ripple_decay). At the default ripple_t of 99 both terms are about 0, so nothing shows until
    /// ripple_t is reset. ripple_k = 0 turns ripples off, and the contact flash fades faster the
    /// smaller flash_r is.
    /// </summary>
    const string ShieldGateShader =
        "shader_type spatial;\n" +
        "render_mode unshaded, blend_mix, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;\n" +
        "uniform vec2 size = vec2(10.0, 6.0);   // field size in metres (quad scaled to it)\n" +
        "uniform vec2 ripple_pos = vec2(0.0);  // metres from the field centre\n" +
        "uniform float ripple_t = 99.0;        // seconds since the last ripple\n" +
        "uniform float ripple_k = 0.0;         // ripple strength (0 with reduced screen effects)\n" +
        "uniform float ripple_speed = 9.0;     // ring speed (m/s)\n" +
        "uniform float ripple_decay = 2.2;     // ring fade (1/s); hull passages fade slower (HANDOVER #5)\n" +
        "uniform float flash_r = 1.8;          // contact flash radius (m): a passing hull lights the membrane around its section\n" +
        "uniform vec3 tint : source_color = vec3(0.35, 0.68, 1.0);\n" +
        "float h(vec2 p) { return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453); }\n" +
        "float n(vec2 p) { vec2 i = floor(p), f = fract(p); f = f * f * (3.0 - 2.0 * f);\n" +
        "    return mix(mix(h(i), h(i + vec2(1, 0)), f.x), mix(h(i + vec2(0, 1)), h(i + vec2(1, 1)), f.x), f.y); }\n" +
        "float hexline(vec2 p) {\n" +
        "    p *= vec2(1.0, 1.1547);\n" +
        "    vec2 a = mod(p, vec2(1.0, 1.732)) - vec2(0.5, 0.866);\n" +
        "    vec2 b = mod(p + vec2(0.5, 0.866), vec2(1.0, 1.732)) - vec2(0.5, 0.866);\n" +
        "    vec2 g = dot(a, a) < dot(b, b) ? a : b;\n" +
        "    g = abs(g);\n" +
        "    float d = max(dot(g, normalize(vec2(1.0, 1.732))), g.x);\n" +
        "    return smoothstep(0.42, 0.5, d);\n" +
        "}\n" +
        "void fragment() {\n" +
        "    vec2 p = (UV - 0.5) * size;\n" +
        "    vec2 e = (0.5 - abs(UV - 0.5)) * size;           // distance to the frame (m)\n" +
        "    float frame = exp(-min(e.x, e.y) / 0.9);           // emitter strips along the frame\n" +
        "    float fres = pow(1.0 - clamp(abs(dot(NORMAL, VIEW)), 0.0, 1.0), 2.5);\n" +
        "    float flow = n(p * 0.35 + vec2(TIME * 0.15, -TIME * 0.08)) * n(p * 0.9 - vec2(TIME * 0.05, 0.0));\n" +
        "    float hx = hexline(p * 0.9 + vec2(0.0, TIME * 0.1)) * (0.4 + 0.6 * flow);\n" +
        "    float rd = length(p - ripple_pos);\n" +
        "    float rr = ripple_t * ripple_speed;\n" +
        "    float ring = exp(-pow((rd - rr) / (0.5 + ripple_t * 0.6), 2.0)) * exp(-ripple_t * ripple_decay) * ripple_k\n" +
        "        + exp(-pow(rd / flash_r, 2.0)) * exp(-ripple_t * 6.0 * 1.8 / flash_r) * ripple_k; // contact flash\n" +
        "    float a = 0.04 + hx * 0.012 + flow * 0.02 + fres * 0.1 + frame * 0.6 + ring * 0.6; // interior stays clearly visible\n" +
        "    ALBEDO = tint * (0.5 + hx * 0.25 + frame * 1.6 + ring * 2.5);\n" +
        "    ALPHA = clamp(a, 0.0, 0.85);\n" +
        "}";
    ulong _gateVersion;
    static Shader? _gateShader;
    public static int ShieldGateRipples;
    static readonly bool NoRippleLookDev;

    static readonly System.Collections.Generic.Dictionary<string, (ArrayMesh, ArrayMesh)> MergeCache;
    MeshInstance3D? _merged;
    int _mergeGen;
    static readonly StandardMaterial3D DefaultMat;

    /// <summary>
    /// Set by Build; both ApplyLivery overloads return at once while it is null.
    /// </summary>
    public Blueprint? Blueprint { get; private set; }
    /// <summary>
    /// Slot number to module root, emptied and refilled on each Build; it holds only modules that
    /// passed the slot filter and were found in the catalogue.
    /// </summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, Node3D> Slots => _slots;

    /// <summary>Builds a player's ship with its engine glow and any other ship without.</summary>
    public void Build(Blueprint bp, ModuleCatalog cat, bool player) => Build(bp, cat, engineGlow: player);

    /// <summary>
    /// Rebuilds the whole ship visual on every call. onlySlots limits the build to those slots,
    /// engineGlow false skips plumes, thruster glows and RCS, and doors true hides the wall panels
    /// standing in interior doorways.
    /// </summary>
    public void Build(Blueprint bp, ModuleCatalog cat, System.Collections.Generic.IEnumerable<int>? onlySlots = null,
        bool engineGlow = true, bool doors = false)
    {
        // build timing; split per stage with --perf-build
        static double Ms(long w, long bg) => (bg - w) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        // t0, tRcs, tSkin, tMerge and tDone mark the stage edges; Ms turns a tick difference into
        // milliseconds, e.g. 25,000 ticks at 10,000,000 ticks per second is 2.5 ms.
        var t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Called before any child is queued for freeing and before the slot map is cleared, so it
        // still sees the previous build's nodes and slots.
        DebrisBeforeBuild(bp, cat, onlySlots == null ? null : new System.Collections.Generic.HashSet<int>(onlySlots)); // debris shells fly away intact first
        // Every child except the hull skin and the breach container is released, so those two live
        // across rebuilds. QueueFree only defers deletion, so the old interior dressing is still
        // there, marked as queued, when ApplyHullSkin checks it later in this call.
        foreach (Node n in GetChildren()) if (n != _skin && n != _breaches) n.QueueFree();
        // Per-build registries are emptied so that they hold only entries from this build.
        _slots.Clear();
        _damage.Clear();
        _turrets.Clear();
        _emissive.Clear();
        _rcs.Clear();
        _lastFxQ = -1f;
        Blueprint = bp;
        var alive = onlySlots == null ? null : new System.Collections.Generic.HashSet<int>(onlySlots);
        // Builds a key that doesn't depend on input order: "all" for a full build, or the slots
        // sorted and comma-joined, e.g. {7, 2, 5} becomes "2,5,7".
        _filterKey = alive == null ? "all" : string.Join(",", System.Linq.Enumerable.Order(alive));

        foreach (var placed in bp.Modules)
        {
            if (alive != null && !alive.Contains(placed.Slot)) continue;
            // An unknown module is logged and skipped, so it gets no slot node and no entry in
            // Slots.
            if (!cat.TryGet(placed.ModuleId, out var def)) { Log.Warn("ship", $"unknown module '{placed.ModuleId}' in blueprint {bp.Name}"); continue; }
            var root = new Node3D { Name = $"S{placed.Slot}", Transform = ShipGeometry.ModuleTransform(def, placed.Position, placed.Rotation) };
            var visual = GameAssets.ModuleVisual(def.Id, ShipGeometry.Extents(def), def.Category.ToString());
            // With MergeStatic set, collision nodes are stripped from the module visual before it
            // is attached.
            if (MergeStatic) StripCollision(visual);
            root.AddChild(visual);
            ComponentRoomVisual.Apply(def, visual, MergeStatic);

            // plume rigging: nozzle markers (EXHAUST_)
            var markers = new System.Collections.Generic.List<Node3D>();
            // Nozzle markers are looked up in the module visual; their count decides whether
            // plumes are built.
            CollectMarkers(visual, "EXHAUST_", markers);
            // Runs for every module with thrust, even when engineGlow is false.
            if (def.Thrust > 0f) TameEmissive(visual);
            // Plumes need glow enabled, positive thrust and at least one marker. Otherwise a
            // directional thruster, including one with thrust but no markers, gets the single
            // small cylinder glow in the else branch.
            if (engineGlow && def.Thrust > 0f && markers.Count > 0)
            {
                var fx = new Node3D { Name = "Exhaust" };
                root.AddChild(fx);
                // Nozzle radius is 0.45 of the module width, clamped to 0.2 to 1.5, and scaled by
                // 0.4 for omni thrusters. Size.X 2 gives 0.9, or 0.36 for omni; Size.X 5 gives
                // 2.25, clamped to 1.5.
                float radius = Mathf.Clamp(def.Size.X * 0.45f, 0.2f, 1.5f) * (def.OmniThrust ? 0.4f : 1f);
                foreach (var ex in markers)
                {
                    // The cylinder's wide end is the nozzle and its narrow end the tip; height 1
                    // matches PlumeShader's t range.
                    var plume = new MeshInstance3D   // attached to the marker, base at the nozzle
                    {
                        Mesh = new CylinderMesh { TopRadius = radius * 0.15f, BottomRadius = radius * 0.9f, Height = 1f, RadialSegments = 16, Rings = 1, CapTop = false, CapBottom = false },
                        MaterialOverride = PlumeMaterial, VisibilityRangeEnd = 1500f, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    };
                    // This node carries the marker's placement; the cone and the throat quad hang
                    // from it in its own space.
                    var plumeNode = new Node3D();
                    fx.AddChild(plumeNode);
                    plumeNode.AddChild(plume);
                    // The centred mesh spans y -0.5 to 0.5, so this shift puts its wide end at the
                    // node origin. The shader reads local VERTEX, so its t is still 1 at the
                    // nozzle.
                    plume.Position = new Vector3(0f, 0.5f, 0f);   // mesh base at the nozzle centre (local Y 0)
                    var throat = new MeshInstance3D { Mesh = new QuadMesh { Size = Vector2.One }, MaterialOverride = ThroatMaterial, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, VisibilityRangeEnd = 1500f };
                    plumeNode.AddChild(throat);
                    // Stores 1.2 times the radius, rounded to 0.05: radius 0.9 gives 1.08, times
                    // 20 is 21.6, rounded to 22, divided by 20 is 1.1.
                    throat.SetMeta("fx_size", Mathf.Round(radius * 1.2f * 20f) / 20f);
                    // The marker's transform relative to the visual is composed with the visual's
                    // own transform, giving the marker in the slot root's space, where fx sits at
                    // identity.
                    var wt = visual.Transform * RelativeTo(ex, visual);
                    // The rotation carries the cone's +Y, its tip direction, onto the marker's Z
                    // axis, and the origin puts the nozzle at the marker.
                    plumeNode.Transform = new Transform3D(new Basis(new Quaternion(Vector3.Up, wt.Basis.Z.Normalized())), wt.Origin);
                }
            }
            else if (engineGlow && def.IsDirectionalThruster)   // manoeuvring thruster: a small glow
                root.AddChild(new MeshInstance3D
                {
                    Name = "Exhaust",
                    Mesh = new CylinderMesh { TopRadius = .5f * def.Size.X, BottomRadius = .25f * def.Size.X, Height = .4f },
                    MaterialOverride = GameAssets.Material(new Color(.45f, .8f, 1f), 0f, 1f, 7f),
                    RotationDegrees = new Vector3(90f, 0f, 0f),
                    Position = new Vector3(0f, 0f, def.Size.Z * 2.5f * .5f + .15f),
                });

            // Added after the exhaust is assembled; a repeated slot number overwrites the earlier
            // entry in the map.
            AddChild(root);
            _slots[placed.Slot] = root;

            // Turret rigs need both a weapon id and a PIVOT_yaw node in the visual; the pitch
            // pivot is looked up beneath the yaw pivot.
            if (def.WeaponId != null)
            {
                var yaw = FindNamed(visual, "PIVOT_yaw");
                if (yaw != null)
                {
                    if (def.CrewStation == CrewStation.Gunner) yaw.Scale = Vector3.One * GunnerHeadScale;
                    // The arc is converted to radians with a floor of 5°, so ArcDegrees 2 becomes
                    // about 0.087 rad. A weapon id missing from the content falls back to 0.5 rad.
                    float arcDeg = GameData.Content.Weapons.TryGetValue(def.WeaponId, out var wd) ? Mathf.DegToRad(Mathf.Max(wd.ArcDegrees, 5f)) : 0.5f;
                    _turrets.Add(new TurretRig(placed.Slot, root, yaw, FindNamed(yaw, "PIVOT_pitch"), arcDeg));
                }
            }
        }
        var tRcs = System.Diagnostics.Stopwatch.GetTimestamp();
        // RCS is built only for glowing ships, after all module roots exist.
        if (engineGlow) BuildRcs(bp, cat);
        var tSkin = System.Diagnostics.Stopwatch.GetTimestamp();
        ApplyRoomFaces(bp, cat);
        // Door hiding builds its own grid, and the slot lookup returns -1 for cells that no slot
        // occupies.
        if (doors) { var grid = new ShipGrid(bp, cat); DoorInfills.HideAll(this, this, new InteriorGrid(grid), c => grid.TryGetSlotAt(c, out var sl) ? sl : -1, new System.Collections.Generic.List<Node3D>()); }
        ApplyHullSkin(bp, cat, alive);
        UpdateBreaches(bp, cat, alive);
        var tMerge = System.Diagnostics.Stopwatch.GetTimestamp();
        // Runs last, after everything this build adds has been attached.
        MergeStaticMeshes();
        var tDone = System.Diagnostics.Stopwatch.GetTimestamp();
        LastBuildMs = Ms(t0, tDone);
        // The four stage figures add up to the total because they share the same boundary
        // timestamps.
        if (Args.Has("--perf-build"))
            Log.Info("perf-build", $"{bp.Name}: {bp.Modules.Count} modules, total {Ms(t0, tDone):0.0} ms = modules {Ms(t0, tRcs):0.0} + rcs {Ms(tRcs, tSkin):0.0} + skin/dressing {Ms(tSkin, tMerge):0.0} + merge {Ms(tMerge, tDone):0.0}");
    }

    public double LastBuildMs { get; private set; }

    // ----------------------------------------------------------- hull skin + interior
    HullSkinView? _skin;
    /// <summary>
    /// Rebuilt on each skinned build; see ApplyHullSkin for when the node is replaced.
    /// </summary>
    InteriorDressing? _dressing;
    /// <summary>
    /// Passed to every skin request, both from Build and from the livery methods.
    /// </summary>
    public bool SkinSync { get; set; }
    public HullSkinView? Skin => _skin;
    (ModuleCatalog cat, System.Collections.Generic.HashSet<int> alive)? _skinArgs;

    void ApplyHullSkin(Blueprint bp, ModuleCatalog cat, System.Collections.Generic.HashSet<int>? alive)
    {
        // Interior dressing is built even when there is no hull kit or the skin is off; only
        // MergeSkipInterior skips it.
        if (!MergeSkipInterior)
        {
            // The dressing node is reused while it is still a valid instance not queued for
            // freeing and is recreated otherwise.
            if (_dressing == null || !Godot.GodotObject.IsInstanceValid(_dressing) || _dressing.IsQueuedForDeletion())
            {
                // Build frees every child but the skin and breaches, so during a Build the
                // previous dressing is always queued here and is replaced.
                _dressing = new InteriorDressing { Name = "InteriorDressing" };
                AddChild(_dressing);
            }
            _dressing.Build(bp, cat, alive);
        }
        var kit = HullKit.Default;
        // Without a kit no skin node, request or hull details are made, and _skinArgs stays unset.
        if (kit == null) return;
        // Created once; Build never frees it, so later builds reuse the same node.
        if (_skin == null || !Godot.GodotObject.IsInstanceValid(_skin)) { _skin = new HullSkinView { Name = "HullSkin" }; AddChild(_skin); }
        _skin.Visible = SkinEnabled;
        // Returning here also skips hiding exteriors and leaves _skinArgs unchanged, so module
        // exteriors stay visible.
        if (!SkinEnabled) return;
        // Modules whose kit rule is "full" hide their Exterior child, leaving only the skin to
        // show them. Each slot scans the module list, so the cost grows with the square of the
        // module count.
        foreach (var (slot, node) in _slots)
        {
            var placed = System.Linq.Enumerable.FirstOrDefault(bp.Modules, x => x.Slot == slot);
            if (placed != null && kit.Rule(placed.ModuleId).Skin == "full") { var e = FindNamed(node, "Exterior"); if (e != null) e.Visible = false; }
        }
        _skin.Paint = PaintOf(bp.HullPaint, bp, cat);
        // alive is null for a full build and is stored as it is; the livery methods pass it back
        // to Request unchanged.
        _skinArgs = (cat, alive!);
        _skin.Request(bp, cat, alive, kit, SkinSync);
        BuildHullDetails(bp, cat, alive);
    }

    /// <summary>Canonical hull paint: the blueprint's paint spec maps onto the skin's HullPaint.</summary>
    public static HullPaint PaintOf(HullPaintSpec? spec, Blueprint? bp = null, ModuleCatalog? cat = null)
    {
        if (spec == null) return HullPaint.Default;
        // Missing or unparseable colour strings fall back to the default paint's colours.
        var baseC = Color.FromString(spec.Base ?? "", HullPaint.Default.Base);
        var accent = Color.FromString(spec.Accent ?? "", HullPaint.Default.Accent);
        // The spec pattern is matched by name; any name HullAccentPattern lacks becomes Classic.
        var p = new HullPaint(baseC, accent,
            System.Enum.TryParse<HullAccentPattern>(spec.Pattern.ToString(), out var pattern) ? pattern : HullAccentPattern.Classic,
            spec.NavLights)
        {
            // Nav and Glow fall back to their defaults when empty. Secondary is null when absent
            // and falls back to the base colour when it is unreadable.
            Nav = spec.Nav is { Length: > 0 } nv ? Color.FromString(nv, HullPaint.DefaultNav) : HullPaint.DefaultNav,
            Glow = spec.Glow is { Length: > 0 } gl ? Color.FromString(gl, HullPaint.DefaultGlow) : HullPaint.DefaultGlow,
            Secondary = spec.Secondary is { Length: > 0 } sc ? Color.FromString(sc, baseC) : null,
            Zones = spec.Zones ?? HullPaintZones.None,
        };
        // Zone geometry needs a blueprint with at least one module; otherwise Frame and Waterline
        // keep their values from the constructor.
        if (p.Zoned && bp != null && bp.Modules.Count > 0)
        {
            // zones: frame (z-extent, half beam, half width) and waterline from the blueprint bounds
            var b = ShipGeometry.Bounds(bp, cat ?? GameData.Modules);
            // DetectTwoC's result is scaled by 1.25, so 4 gives a half beam of 5.
            float beam = BlueprintSymmetry.DetectTwoC(bp, cat ?? GameData.Modules) * 2.5f / 2f;
            // Frame holds the z range, the beam and half the x width. The waterline is the bottom
            // plus 0.45 of the height, capped at 1.6: bottom -2 and height 6 give -2 + min(2.7,
            // 1.6) = -0.4.
            p = p with { Frame = new Vector4(b.Position.Z, b.End.Z, beam, b.Size.X / 2f), Waterline = b.Position.Y + Mathf.Min(0.45f * b.Size.Y, GunnerHeadScale) };
        }
        return p;
    }

    /// <summary>Hot-apply a paint spec to the live skin: livery colours only, geometry is unchanged.</summary>
    public void ApplyLivery(HullPaintSpec? spec)
    {
        // Needs a skinned Build to have stored _skinArgs; if the skin was off at that build, this
        // returns at once.
        if (Blueprint == null || _skinArgs is not { } a) return;
        // Decals are refreshed before the paint comparison, so they update even when the colours
        // are unchanged.
        RefreshDecals(Blueprint);
        var paint = PaintOf(spec, Blueprint, a.cat);
        // HullPaint is compared by value, so a spec that yields the same paint sends no new skin
        // request.
        if (_skin == null || !Godot.GodotObject.IsInstanceValid(_skin) || HullKit.Default == null || paint == _skin.Paint) return;
        _skin.Paint = paint;
        // SkinEnabled is checked again because it may have been switched off since the build.
        if (SkinEnabled) _skin.Request(Blueprint!, a.cat, a.alive, HullKit.Default, SkinSync);
    }

    /// <summary>Same livery swap for callers holding raw colours and a pattern name.</summary>
    public void ApplyLivery(Color baseColor, Color accent, string pattern, bool navLights)
    {
        if (_skin == null || !Godot.GodotObject.IsInstanceValid(_skin) || Blueprint == null) return;
        if (_skinArgs is not { } a) return;
        if (HullKit.Default == null) return;
        // The pattern name is parsed without regard to case, and unknown names become Classic.
        // Unlike the spec overload, this one refreshes no decals and sets no zone frame.
        var paint = new HullPaint(baseColor, accent,
            System.Enum.TryParse<HullAccentPattern>(pattern, true, out var pat) ? pat : HullAccentPattern.Classic, navLights);
        if (paint == _skin.Paint) return;
        _skin.Paint = paint;
        // As in the spec overload, the skin is re-requested only while it is enabled.
        if (SkinEnabled) _skin.Request(Blueprint!, a.cat, a.alive, HullKit.Default, SkinSync);
    }

    /// <summary>First mesh in a subtree, depth-first.</summary>
    static Mesh? FirstMesh(Node n) =>
        n is MeshInstance3D mi && mi.Mesh != null ? mi.Mesh : n.GetChildren().Select(FirstMesh).FirstOrDefault(m => m != null);
}
