/*
 * Finds mesh surfaces under the hull frame whose material name starts with FR_Screen, gives them a
 * dark override material, and lays a flat display quad in front of each pane they contain, merging
 * the quads of each room slot into one mesh that shares a single shader material. Each quad
 * samples its own tile from a 960×664 atlas that a ScreenAtlas control draws inside one
 * SubViewport, which _Process re-renders at most UpdateHz times a second and only while the camera
 * is near the screens. Per-room light state from the InteriorLightRig is packed into the
 * room_state uniform array, which the shader indexes by each vertex's room index to show combat,
 * emergency, unpowered and smoke looks. Screen data comes from the first IScreenFeedSource among
 * the frame and its ancestors, or from Demo otherwise. Build stores the previous surface materials
 * as node metadata, and Restore puts them back on rebuild and when the node leaves the tree.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Client.InteriorLighting;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client;

/// <summary>Cockpit screens: live render into a 3×3 atlas shared by one MaterialOverride quad mesh
/// per room, room-shader light handoff, shared state uniform — for any hull.</summary>
public partial class InteriorScreens : Node3D
{
    /// <summary>
    /// Static, so every InteriorScreens instance shares one compiled shader, created on first use
    /// of ScreenShader.
    /// </summary>
    static Shader _shader;
    public const int MaxRenderTargets = 1;
    /// <summary>
    /// Must match the size of room_state[128] in the shader and its clamp to 127; RoomIndex folds
    /// any further rooms onto the last index.
    /// </summary>
    public const int MaxRooms = 128;
    /// <summary>
    /// The atlas is redrawn at most once per 1/8 s = 0.125 s.
    /// </summary>
    public const float UpdateHz = 8f;
    /// <summary>
    /// Used twice: as each quad mesh's visibility range end, and as the distance by which _bounds
    /// is grown before deciding whether a camera is close enough to pay for a render.
    /// </summary>
    public const float CullRange = 24f;
    /// <summary>Metres of display glass stand-off from the panel pane.</summary>
    public const float Lift = 0.0025f;
    static Shader ScreenShader => _shader ??= new Shader
    {
        Code = SCREEN_SHADER
    };

    /// <summary>
    /// The vertex stage passes kind (UV2.x), room index (UV2.y), aspect (COLOR.r × 16, undoing the
    /// /16 applied when vertices are written) and seed (COLOR.g). tile_rect maps kinds 0–8 onto a
    /// 3×3 grid of 320×200 tiles, e.g. Target (3) gives k%3=0, k/3=1, origin (0,200); kind 9 and
    /// above use the 960×64 row at y=600. The fragment crops the tile to the screen's aspect: a 3.2
    /// screen on a 1.6 tile samples only v 0.25–0.75. room_state.x selects combat (1) or emergency
    /// (2), above 2.5 or y set turns the screen off, and z (smoke) dims it by up to 30%.
    /// </summary>
    const string SCREEN_SHADER =
        "shader_type spatial;\n" +
        "render_mode cull_disabled;\n" +
        "uniform sampler2D atlas : source_color, filter_linear, repeat_disable;\n" +
        "uniform vec2 atlas_px = vec2(960.0, 664.0);\n" +
        "uniform float energy = 1.6;\n" +
        "uniform vec4 room_state[128];\n" +
        "uniform vec3 far_col : source_color = vec3(0.06, 0.11, 0.17);\n" +
        "varying flat float v_kind;\n" +
        "varying flat float v_room;\n" +
        "varying float v_aspect;\n" +
        "varying float v_seed;\n" +
        "void vertex() {\n" +
        "\tv_kind = UV2.x;\n" +
        "\tv_room = UV2.y;\n" +
        "\tv_aspect = COLOR.r * 16.0;\n" +
        "\tv_seed = COLOR.g;\n" +
        "}\n" +
        "float hash(float n) { return fract(sin(n) * 43758.5453); }\n" +
        "vec4 tile_rect(int k) {\n" +
        "\tif (k >= 9) { return vec4(0.0, 600.0, 960.0, 64.0); }\n" +
        "\treturn vec4(float(k % 3) * 320.0, float(k / 3) * 200.0, 320.0, 200.0);\n" +
        "}\n" +
        "void fragment() {\n" +
        "\tint k = int(v_kind + 0.5);\n" +
        "\tvec4 st = room_state[clamp(int(v_room + 0.5), 0, 127)];\n" +
        "\tfloat t = TIME;\n" +
        "\tfloat combat = step(0.5, st.x) * step(st.x, 1.5);\n" +
        "\tfloat emerg = step(1.5, st.x) * step(st.x, 2.5);\n" +
        "\tvec2 uv = UV;\n" +
        "\t// damaged room: line tearing in bursts\n" +
        "\tfloat burst = emerg * step(0.55, hash(floor(t * 6.0) + v_seed * 31.0));\n" +
        "\tuv.x += burst * (hash(floor(uv.y * 28.0) + floor(t * 20.0)) - 0.5) * 0.08;\n" +
        "\tvec4 r = tile_rect(k);\n" +
        "\tfloat ta = r.z / r.w;\n" +
        "\tfloat sa = max(v_aspect, 0.05);\n" +
        "\tvec2 c = uv;\n" +
        "\tif (sa > ta) { c.y = 0.5 + (uv.y - 0.5) * ta / sa; } else { c.x = 0.5 + (uv.x - 0.5) * sa / ta; }\n" +
        "\tvec2 px = r.xy + clamp(c, vec2(0.002), vec2(0.998)) * r.zw;\n" +
        "\tvec3 col = texture(atlas, px / atlas_px).rgb;\n" +
        "\tfloat fp = max(fwidth(px.x), fwidth(px.y));\n" +
        "\tfloat far = smoothstep(1.4, 4.5, fp);\n" +
        "\tif (k == 1) {\n" +
        "\t\tvec2 d = px - r.xy - vec2(100.0, 100.0);\n" +
        "\t\tfloat rr = length(d);\n" +
        "\t\tif (rr < 88.0) {\n" +
        "\t\t\tfloat sw = fract(atan(d.y, d.x) / 6.2831853 - t * 0.25 + v_seed);\n" +
        "\t\t\tcol += vec3(0.16, 0.42, 1.0) * pow(sw, 10.0) * 0.6 * (1.0 - far * 0.7);\n" +
        "\t\t}\n" +
        "\t}\n" +
        "\tcol = mix(col, far_col, far * 0.75);\n" +
        "\tcol *= mix(0.86 + 0.14 * sin(px.y * 3.14159), 1.0, far);\n" +
        "\tvec2 e = abs(UV - 0.5) * 2.0;\n" +
        "\tfloat edge = max(e.x, e.y);\n" +
        "\tcol *= 1.0 - 0.28 * pow(edge, 5.0);\n" +
        "\tcol *= 0.95 + 0.05 * smoothstep(0.0, 0.06, abs(fract(UV.y * 0.5 - t * 0.12) - 0.5));\n" +
        "\t// combat: amber cast and a pulsing red alert frame\n" +
        "\tcol = mix(col, col * vec3(1.0, 0.72, 0.55), combat * 0.45);\n" +
        "\tcol += combat * vec3(0.82, 0.14, 0.1) * smoothstep(0.88, 0.97, edge) * (0.55 + 0.45 * sin(t * 6.0));\n" +
        "\t// emergency: static, red cast\n" +
        "\tfloat n = hash(dot(floor(UV * vec2(150.0, 90.0)), vec2(1.0, 57.0)) + floor(t * 24.0));\n" +
        "\tcol = mix(col, vec3(n) * vec3(0.9, 0.32, 0.28), emerg * (0.22 + 0.5 * burst));\n" +
        "\t// power: off without power or in Dark; an emergency room without power flickers back now and then\n" +
        "\tfloat on = 1.0;\n" +
        "\tif (st.y > 0.5 || st.x > 2.5) {\n" +
        "\t\ton = emerg * step(0.9, hash(floor(t * 10.0) + v_seed * 7.0)) * 0.7;\n" +
        "\t}\n" +
        "\ton *= 1.0 - st.z * 0.3;\n" +
        "\tALBEDO = vec3(0.012, 0.016, 0.02);\n" +
        "\tROUGHNESS = 0.16;\n" +
        "\tSPECULAR = 0.5;\n" +
        "\tEMISSION = col * energy * on;\n" +
        "}";

    /// <summary>
    /// Order matters: the numeric value is written into UV2.x and picked up by tile_rect, so
    /// Helm..Systems (0–8) fill the 3×3 grid and Strip (9) takes the wide bottom row.
    /// </summary>
    public enum Kind { Helm, Radar, Status, Target, Map, Engineering, Vitals, Terminal, Systems, Strip }
    public IReadOnlyList<Screen> Screens => _screens;

    public int SourceSurfaces => _sources.Count;
    public int QuadMeshes => _quads.Count;
    public int Redraws => _redraws;
    public ShaderMaterial Material => _mat;
    public Material DarkMaterial => _dark;
    /// <summary>
    /// Counts SubViewport descendants at any depth, including nodes without an owner.
    /// </summary>
    public int RenderTargets => FindChildren("*", "SubViewport", true, false).Count;

    /// <summary>
    /// Looks up by grid slot, not room index; a slot without a room index gives zero (no combat,
    /// powered, no smoke).
    /// </summary>
    public Vector4 StateOf(int slot)
    {
        var i = _roomSlots.IndexOf(slot);
        return i < 0 ? Vector4.Zero : _state[i];
    }

    /// <summary>
    /// One screen surface of a mesh instance; the mesh is kept so _Process can tell when the host
    /// swaps the mesh out.
    /// </summary>
    sealed class Source
    {
        public required MeshInstance3D Mi;
        public required int Surface;
        public required Mesh Mesh;
    }

    /// <summary>
    /// One entry per display quad; Center and Normal are in frame-local space and Size is width by
    /// height in metres.
    /// </summary>
    public sealed record Screen(int Slot, string ModuleId, Kind Kind, Vector3 Center, Vector3 Normal, Vector2 Size);

    readonly List<Source> _sources = new();
    readonly List<Screen> _screens = new();
    readonly List<MeshInstance3D> _quads = new();
    /// <summary>
    /// The position in this list is the room index written to vertices and room_state; the value is
    /// the grid slot, -1 for panes outside any module.
    /// </summary>
    readonly List<int> _roomSlots = new();
    readonly List<Vector3> _seats = new();
    /// <summary>
    /// Parallel to _roomSlots and fixed at MaxRooms so the whole array can be uploaded as
    /// room_state in one call.
    /// </summary>
    readonly Vector4[] _state = new Vector4[MaxRooms];
    public ScreenFeed Feed { get; } = new();
    Node3D _frame;
    ShipGrid _grid;
    Node3D _visual;
    InteriorLightRig _rig;
    SubViewport _vp;
    ScreenAtlas _atlas;
    ShaderMaterial _mat;
    StandardMaterial3D _dark;
    /// <summary>
    /// Frame-local union of every quad's box, used to decide whether the camera is in display
    /// reach.
    /// </summary>
    Aabb _bounds;
    IScreenFeedSource _feedSource;
    /// <summary>
    /// The ancestor search runs only once; if the found source is later freed, FillFeed switches to
    /// Demo without searching again.
    /// </summary>
    bool _feedSearched;
    /// <summary>
    /// Countdown to the next atlas render; countdown to the next 0.25 s check of source validity.
    /// </summary>
    double _tick;
    double _check;
    int _redraws;

    /// <summary>
    /// The node is added to the parent before Build; with --screens-off it stays empty, and
    /// _Process returns early because no material exists.
    /// </summary>
    public static InteriorScreens Attach(Node parent, Node3D frame, ShipGrid grid, Node3D visual, InteriorLightRig rig)
    {
        var n = new InteriorScreens { Name = nameof(InteriorScreens), _frame = frame, _grid = grid, _visual = visual, _rig = rig };
        parent.AddChild(n);
        if (Args.Has("--screens-off")) return n;
        n.Build();
        Log.Info("iscreen", $"ISCREEN {n._screens.Count} screens on {n._sources.Count} surfaces, " +
            $"{n._quads.Count} meshes, kinds {string.Join(",", n._screens.GroupBy(x => x.Kind).Select(g => $"{g.Key}:{g.Count()}"))}");
        return n;
    }

    void Build()
    {
        // Maps global space into frame space; every position, seat and quad below is frame-local.
        var toHull = _frame.GlobalTransform.AffineInverse();
        Collect(_frame, toHull);
        // Displays mounted in a separate visual root are collected too; viewer placement is unchanged.
        if (_visual != null && _visual != _frame && !_frame.IsAncestorOf(_visual))
            Collect(_visual, toHull);
        // Without screen surfaces no dark material, viewport or shader material is made, so
        // _Process does nothing.
        if (_sources.Count == 0) return;
        _dark = new StandardMaterial3D
        {
            ResourceName = "FR_Screen_Off",
            AlbedoColor = new Color(0.02f, 0.025f, 0.03f), Roughness = 0.22f, Metallic = 0.1f,
        };
        var quads = new List<(Vector3 c, Vector3 n, Vector3 r, Vector3 u, Vector2 s, float lift)>();
        // One Occluders per mesh instance, reused for all of its screen surfaces.
        var occBy = new Dictionary<MeshInstance3D, Occluders>();
        var sw = Time.GetTicksUsec();
        foreach (var src in _sources)
        {
            var x = toHull * src.Mi.GlobalTransform;
            if (!occBy.TryGetValue(src.Mi, out var occ)) occBy[src.Mi] = occ = new Occluders(src.Mesh, x);
            quads.AddRange(ScreenQuads(src.Mesh, src.Surface, x, ViewPoint, occ.Blocked));
            // Stores the current override under a per-surface key, but keeps an already stored
            // value so a rebuild never overwrites it with _dark; with no override an empty
            // Resource is stored, which Restore turns into a null override.
            src.Mi.SetMeta(PrevKey(src.Surface), src.Mi.HasMeta(PrevKey(src.Surface)) ? src.Mi.GetMeta(PrevKey(src.Surface)) : src.Mi.GetSurfaceOverrideMaterial(src.Surface) ?? new Resource());
            // The pane itself shows the dark material; the live image is drawn by the separate
            // quad in front of it.
            src.Mi.SetSurfaceOverrideMaterial(src.Surface, _dark);
        }
        if (Args.Has("--screens-debug"))
            Log.Info("iscreen", $"ISCREEN build {(Time.GetTicksUsec() - sw) / 1000.0:0.0} ms (faces {Occluders.FacesMs:0.0} ms, index {Occluders.IndexMs:0.0} ms)");
        // One quad mesh per slot, so every room gets its own display even when one node holds
        // the panels of several rooms.
        var bySlot = quads.Select(q => (q, slot: SlotAt(q.c, q.n))).GroupBy(p => p.slot).OrderBy(g => g.Key);
        // 960×664 matches atlas_px and the tile layout (3 × 200 + 64 = 664); UpdateMode.Once means
        // the viewport only renders when _Process sets Once again.
        _vp = new SubViewport { Name = "ScreenAtlas", Size = new Vector2I(960, 664),
            Disable3D = true, TransparentBg = false, RenderTargetUpdateMode = SubViewport.UpdateMode.Once, RenderTargetClearMode = SubViewport.ClearMode.Always };
        AddChild(_vp);
        _atlas = new ScreenAtlas { Feed = Feed };
        _atlas.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _vp.AddChild(_atlas);
        _mat = new ShaderMaterial { Shader = ScreenShader, ResourceName = "FR_Screen_Live" };
        _mat.SetShaderParameter("atlas", _vp.GetTexture());
        _mat.SetShaderParameter("atlas_px", new Vector2(960f, 664f));
        var first = true;
        foreach (var bySlot_ in bySlot)
        {
        var slot = bySlot_.Key;
        // Slot -1 gets an empty module id, which KindFor maps to Systems.
        var mod = slot >= 0 && _grid.Modules.TryGetValue(slot, out var mi0) ? mi0.Definition.Id : "";
        var ri = RoomIndex(slot);
        // Module cells are 2.5 m, so CenterMeters(2.5f) gives the room centre in metres.
        var center = slot >= 0 && _grid.Modules.TryGetValue(slot, out var roomMod) ? ShipGeometry.V(roomMod.CenterMeters(2.5f))  : Vector3.Zero;
        // Big panes (over 0.06 m²) come first, then those nearest the room centre in X+Z distance,
        // then by X; so in a cockpit the big pane nearest the centre becomes Helm.
        var ordered = bySlot_.Select(p => p.q).OrderByDescending(q => q.s.X * q.s.Y > 0.06f).ThenBy(q => Mathf.Abs(q.c.X - center.X) + Mathf.Abs(q.c.Z - center.Z)).ThenBy(q => q.c.X).ToList();
        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        var biggest = 0; var first3 = new Aabb(); var have = false;
        foreach (var (c, n, r, u, s, lift) in ordered)
        {
            var aspect = s.X / Mathf.Max(s.Y, 0.01f);
            var big = s.X * s.Y > 0.06f;
            // The big-pane counter advances only for big panes, so small panes never shift which
            // kind the next big pane gets.
            var kind = KindFor(mod, aspect, big, big ? biggest++ : 0);
            _screens.Add(new Screen(slot, mod, kind, c, n, s));
            // A per-position value in [0,1) passed as the shader seed so screens in one room don't
            // flicker and sweep in step.
            var phase = Mathf.Abs(c.X * 12.9898f + c.Y * 78.233f + c.Z * 37.719f) % 1f;
            // The quad sits Lift metres out along the normal so it is drawn over the dark pane
            // rather than in the same plane.
            var at = c + n * lift;
            var hw = r * (s.X / 2f);
            var hh = u * (s.Y / 2f);
            // Corners run top-left, top-right, bottom-right, bottom-left to match the UVs below;
            // indices 0,1,2 and 0,2,3 make the two triangles.
            var corners = new[] { at - hw + hh, at + hw + hh, at + hw - hh, at - hw - hh };
            var uvs = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
            foreach (var i in new[] { 0, 1, 2, 0, 2, 3 })
            {
                tool.SetNormal(n);
                tool.SetUV(uvs[i]);
                tool.SetUV2(new Vector2((float)kind, ri));
                // Aspect is divided by 16 here and multiplied back in the shader's vertex stage.
                tool.SetColor(new Color(aspect / 16f, phase, 0f));
                tool.AddVertex(corners[i]);
            }
            var b = new Aabb(at - hw - hh, Vector3.Zero).Expand(at + hw + hh).Expand(at - hw + hh).Expand(at + hw - hh);
            if (!have) { first3 = b; have = true; } else first3 = first3.Merge(b);
        }
        var commit = tool.Commit();
        // Each room's mesh disappears beyond CullRange plus a 2 m margin, with no fade, and casts
        // no shadow.
        var mi = new MeshInstance3D { Name = $"Screens{slot}", Mesh = commit, MaterialOverride = _mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityRangeEnd = CullRange, VisibilityRangeEndMargin = 2f, VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Disabled };
        AddChild(mi);
        _quads.Add(mi);
        // The first slot's box starts _bounds; later slots are merged in.
        _bounds = first ? first3 : _bounds.Merge(first3);
        first = false;
        }
        _tick = 0;
        // _tick at 0 renders on the first eligible frame; the first validity check waits 0.25 s.
        _check = 0.25;
    }

    /// <summary>
    /// Keyed by surface index so several screen surfaces on one node keep separate stored
    /// materials.
    /// </summary>
    static string PrevKey(int s) => $"iscreen_prev_{s}";

    void Collect(Node n, Transform3D toFrame)
    {
        foreach (var child in n.GetChildren())
        {
            // Skips this node (and so its generated quads and viewport), any SubViewport, and
            // hidden Node3D subtrees, whose children are not visited either.
            if (child == this || child is SubViewport || child is Node3D v && !v.Visible) continue;
            if (child is Node3D seat && seat.Name.ToString().StartsWith("SEAT", StringComparison.Ordinal)) _seats.Add(toFrame * seat.GlobalPosition);
            // Meshes named Screens… are generated quads and are never treated as panes.
            if (child is MeshInstance3D mi && mi.Mesh is { } mesh && !mi.Name.ToString().StartsWith("Screens", StringComparison.Ordinal))
                for (int s = 0; s < mesh.GetSurfaceCount(); s++)
                {
                    // The surface override takes precedence over the mesh's own material, matching
                    // what is rendered.
                    var m = mi.GetSurfaceOverrideMaterial(s) ?? mesh.SurfaceGetMaterial(s);
                    // Only triangle surfaces are panes to project onto.
                    if (m != null && m.ResourceName.StartsWith("FR_Screen", StringComparison.Ordinal) && (mesh is not ArrayMesh am || am.SurfaceGetPrimitiveType(s) == Mesh.PrimitiveType.Triangles))
                        _sources.Add(new Source { Mi = mi, Surface = s, Mesh = mesh });
                }
            Collect(child, toFrame);
        }
    }

    /// Viewer head position near the placement (frame-local): a seat within reach, else the
    /// room's centre at head height.
    (Vector3 p, bool sure) ViewPoint(Vector3 p)
    {
        var best = Vector3.Zero;
        var bestD = 2.2f;
        foreach (var s in _seats)
        {
            var d = new Vector2(s.X - p.X, s.Z - p.Z).Length();
            if (d < bestD && Mathf.Abs(s.Y - p.Y) < 1.6f && p.Y - InteriorGrid.FloorPos(InteriorGrid.CellOf(p)).Y < 1.45f) { bestD = d; best = s + new Vector3(0, 0.6f, 0); }
        }
        if (bestD < 2.2f) return (best, true);
        var cell = InteriorGrid.CellOf(p);
        if (_grid.TryGetSlotAt(cell, out var slot) && _grid.Modules.TryGetValue(slot, out var mi))
        {
            var c = ShipGeometry.V(mi.CenterMeters(2.5f));
            // Module extent in metres: Min cell times 2.5, plus the rotated size in cells times
            // 2.5.
            var min = ShipGeometry.V(mi.Min.ToVector3()) * 2.5f;
            var max = min + ShipGeometry.V(mi.RotatedSize.ToVector3()) * 2.5f;
            var width = Mathf.Min(Mathf.Min(p.X - min.X, max.X - p.X), Mathf.Min(p.Z - min.Z, max.Z - p.Z));
            return (new Vector3(c.X, InteriorGrid.FloorPos(cell).Y + 1.5f, c.Z), width < 0.45f);
        }
        return (InteriorGrid.FloorPos(cell) + new Vector3(0, 1.5f, 0), false);
    }

    /// Pane membership by centroid and the two points on either side of it.
    int SlotAt(Vector3 p, Vector3 n)
    {
        foreach (var q in new[] { p, p + n * 0.3f, p - n * 0.3f })
            if (_grid.TryGetSlotAt(InteriorGrid.CellOf(q), out var s)) return s;
        return -1;
    }

    /// <summary>
    /// The first call for a slot appends it; once 128 rooms exist, every further slot shares index
    /// 127.
    /// </summary>
    int RoomIndex(int slot)
    {
        var i = _roomSlots.IndexOf(slot);
        if (i >= 0) return i;
        if (_roomSlots.Count >= MaxRooms) return MaxRooms - 1;
        _roomSlots.Add(slot);
        return _roomSlots.Count - 1;
    }

    public static Kind KindFor(string moduleId, float aspect, bool big) => KindFor(moduleId, aspect, big, 0);

    public static Kind KindFor(string moduleId, float aspect, bool big, int index)
    {
        // Any pane wider than 3.2:1 is a strip, whatever the module.
        if (aspect > 3.2f) return Kind.Strip;
        var rank = moduleId switch
        {
            "cockpit" or "command_bridge" => new[] { Kind.Helm, Kind.Radar, Kind.Status, Kind.Target, Kind.Map },
            var m when m.StartsWith("bridge_extension", StringComparison.Ordinal) => new[] { Kind.Radar, Kind.Target, Kind.Status, Kind.Map },
            "sensor_console" => new[] { Kind.Radar, Kind.Target },
            "turret_station" => new[] { Kind.Target, Kind.Radar },
            "medbay" => new[] { Kind.Vitals, Kind.Status },
            "briefing_room" => new[] { Kind.Map, Kind.Target, Kind.Radar },
            "galley" or "crew_quarters" or "rec_room" => new[] { Kind.Terminal },
            var m when m.StartsWith("quarters_extension", StringComparison.Ordinal) || m.StartsWith("mess_extension", StringComparison.Ordinal) => new[] { Kind.Terminal },
            "engineering_console" or "reactor_m" or "jump_drive" or "repair_station" or "maintenance_compartment" => new[] { Kind.Engineering, Kind.Status },
            var m when m.StartsWith("engineering_extension", StringComparison.Ordinal) => new[] { Kind.Engineering, Kind.Status },
            _ => new[] { Kind.Systems },
        };
        // Big panes cycle through the rank list: a cockpit's third big pane (index 2) is Status,
        // its sixth (index 5) Helm again. Small panes get Status when the list starts with Helm,
        // the list's first kind when that is Engineering, Vitals or Terminal, and Systems
        // otherwise.
        return big ? rank[index % rank.Length] : rank[0] == Kind.Helm ? Kind.Status : rank[0] is Kind.Engineering or Kind.Vitals or Kind.Terminal ? rank[0] : Kind.Systems;
    }

    /// Display quads for one mesh surface: triangles are clustered by shared vertices into panes,
    /// each pane's main facing gives the panel plane and its minimum-area footprint. Each quad
    /// carries centre, normal, right, up, size and its stand-off from the backplate.
    public static List<(Vector3 c, Vector3 n, Vector3 r, Vector3 u, Vector2 s, float lift)> ScreenQuads(Mesh mesh, int surface, Transform3D x, System.Func<Vector3, (Vector3 p, bool sure)> viewPoint, System.Func<Vector3, Vector3, bool> blocked = null)
    {
        var arrays = mesh.SurfaceGetArrays(surface);
        var v = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
        var normals = arrays[(int)Mesh.ArrayType.Normal].VariantType == Variant.Type.Nil ? System.Array.Empty<Vector3>() : arrays[(int)Mesh.ArrayType.Normal].AsVector3Array();
        // Normals go through the inverse-transpose so they stay perpendicular under non-uniform
        // scale.
        var nBasis = x.Basis.Inverse().Transposed();
        var idx = arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil ? System.Array.Empty<int>() : arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
        // A surface without indices is read as consecutive vertex triples; a trailing remainder is
        // dropped.
        if (idx.Length == 0) idx = Enumerable.Range(0, v.Length - v.Length % 3).ToArray();
        var w = new Vector3[v.Length];
        for (int i = 0; i < v.Length; i++) w[i] = x * v[i];
        // Weld coincident vertices (1 mm key) before clustering.
        var parent = Enumerable.Range(0, v.Length).ToArray();
        // Union-find with path halving over vertex indices.
        int Root(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
        void Union(int a, int b) { parent[Root(a)] = Root(b); }
        var weld = new Dictionary<(int, int, int), int>();
        for (int i = 0; i < w.Length; i++)
        {
            // Vertices rounding to the same millimetre share a key and are joined, so split
            // vertices at seams don't break a pane apart.
            var k = (Mathf.RoundToInt(w[i].X * 1000), Mathf.RoundToInt(w[i].Y * 1000), Mathf.RoundToInt(w[i].Z * 1000));
            if (weld.TryGetValue(k, out var j)) Union(i, j);
            else weld[k] = i;
        }
        // Joining each triangle's three vertices leaves every connected set of triangles under one
        // root, which is one pane.
        for (int t = 0; t + 2 < idx.Length; t += 3) { Union(idx[t], idx[t + 1]); Union(idx[t], idx[t + 2]); }
        var quads = new List<(Vector3 c, Vector3 n, Vector3 r, Vector3 u, Vector2 s, float lift)>();
        foreach (var pane in Enumerable.Range(0, idx.Length / 3).GroupBy(t => Root(idx[t * 3])))
        {
            // Triangles grouped by facing; each group sums its area.
            var tris = new List<(Vector3 n, float area, List<int> tris)>();
            var seed = Vector3.Zero;
            float sa = 0;
            // Plain mean of the listed triangles' centroids (not area-weighted), used as the test
            // point for blocked.
            Vector3 T(List<int> list)
            {
                var sum = Vector3.Zero;
                foreach (var i in list) sum += (w[idx[i * 3]] + w[idx[i * 3 + 1]] + w[idx[i * 3 + 2]]) / 3;
                return sum / Mathf.Max(list.Count, 1);
            }
            foreach (var t in pane)
            {
                var a = w[idx[t * 3]]; var b = w[idx[t * 3 + 1]]; var c = w[idx[t * 3 + 2]];
                var cross = (b - a).Cross(c - a);
                var area = cross.Length() / 2;
                if (area < 1e-7f) continue;
                // Facing comes from the negated winding cross product; when per-vertex normals
                // exist their summed direction decides the sign.
                var n = -cross / (2 * area);
                if (normals.Length == v.Length)
                {
                    var claim = nBasis * (normals[idx[t * 3]] + normals[idx[t * 3 + 1]] + normals[idx[t * 3 + 2]]);
                    if (claim.LengthSquared() > 1e-8f && claim.Dot(n) < 0) n = -n;
                }
                seed += ((a + b + c) / 3) * area; sa += area;
                // Facings within about 8° (dot over 0.99) share a group; the first matching group
                // takes the triangle.
                var slot = tris.FindIndex(g => g.n.Dot(n) > 0.99f);
                if (slot < 0) tris.Add((n, area, new List<int>(1) { t }));
                else
                {
                    tris[slot] = (tris[slot].n, tris[slot].area + area, tris[slot].tris);
                    tris[slot].tris.Add(t);
                }
            }
            // Panes under 0.004 m² (about 6.3 cm square) are dropped.
            if (sa < 0.004f || tris.Count == 0) continue;
            seed /= sa;
            var view = viewPoint(seed);
            var toView = (view.p - seed).Normalized();
            float maxGroup = tris.Max(g => g.area);
            // Among the largest facing groups, unblocked ones come first, then the one facing the viewer most.
            var g0 = tris.Where(g => g.area >= maxGroup * 0.6f)
                .OrderBy(g => view.sure ? 0 : Mathf.Abs(g.n.Y) < 0.7f && blocked != null && blocked(T(g.tris), g.n) ? 1 : 0)
                .ThenByDescending(g => g.n.Dot(toView)).First();
            if (g0.area < 0.004f) continue;
            var nrm = g0.n;
            var pts = g0.tris.SelectMany(t => new[] { w[idx[t * 3]], w[idx[t * 3 + 1]], w[idx[t * 3 + 2]] }).ToList();
            // Furthest extent along the normal: the pane's front plane, where the quad is placed.
            var along0 = pts.Max(p => p.Dot(nrm));
            // Minimum-area 2D bounding box over the pane's edge directions gives the panel axes
            // and its footprint for any orientation.
            var best = (area: float.MaxValue, dx: Vector3.Zero, dy: Vector3.Zero, x0: 0f, x1: 0f, y0: 0f, y1: 0f);
            // Each triangle edge, projected into the plane, is tried as a box axis; the smallest
            // rectangle wins, and near-ties keep the earlier edge.
            foreach (var t0 in g0.tris)
                for (int e = 0; e < 3; e++)
                {
                    var e0 = w[idx[t0 * 3 + (e + 1) % 3]] - w[idx[t0 * 3 + e]];
                    e0 -= nrm * e0.Dot(nrm);
                    if (e0.LengthSquared() < 1e-8f) continue;
                    var dx = e0.Normalized(); var dy = nrm.Cross(dx);
                    var x0 = pts.Min(p => p.Dot(dx)); var x1 = pts.Max(p => p.Dot(dx));
                    var y0 = pts.Min(p => p.Dot(dy)); var y1 = pts.Max(p => p.Dot(dy));
                    var area = (x1 - x0) * (y1 - y0);
                    if (area < best.area - 1e-6f) best = (area, dx, dy, x0, x1, y0, y1);
                }
            // No non-degenerate edge in the plane means no box, so the pane is skipped.
            if (best.area == float.MaxValue) continue;
            // Wall panes turn their up axis towards world up; ceiling and floor panes put their
            // top away from the viewer.
            var want = Vector3.Up - nrm * nrm.Y;
            // Panes facing mostly up or down (|nrm.Y| > 0.75) take the in-plane direction away
            // from the viewer as up, with Vector3.Forward as a last resort.
            if (Mathf.Abs(nrm.Y) > 0.75f || want.LengthSquared() < 1e-4f) { var fwd = -(toView - nrm * toView.Dot(nrm)); want = fwd.LengthSquared() > 1e-4f ? fwd : Vector3.Forward; }
            want = want.Normalized();
            // Up is chosen among the box's four sides, so the fitted axes are only flipped or
            // swapped, never rotated.
            var corners = new[] { best.dy, -best.dy, best.dx, -best.dx };
            var up = corners.OrderByDescending(a => a.Dot(want)).First();
            var right = (up.Cross(nrm)).Normalized();
            var up0 = pts.Min(p => p.Dot(up)); var up1 = pts.Max(p => p.Dot(up));
            var right0 = pts.Min(p => p.Dot(right)); var right1 = pts.Max(p => p.Dot(right));
            // With up, right and nrm orthonormal, summing the three projections rebuilds the point
            // on the front plane at the centre of the extents.
            var origin = nrm * along0 + up * ((up0 + up1) / 2) + right * ((right0 + right1) / 2);
            quads.Add((origin, nrm, right, up, new Vector2(right1 - right0, up1 - up0), Lift));
        }
        return quads;
    }

    public override void _Process(double delta)
    {
        // Nothing to do under --screens-off or when no screen surfaces were found.
        if (_mat == null || _vp == null || _atlas == null) return;
        _check -= delta;
        if (_check <= 0)
        {
            _check = 0.25;
            // Source meshes freed or replaced by their host: rebuild, outside the 8 Hz throttle.
            if (_sources.Any(s => !IsInstanceValid(s.Mi) || s.Mi.Mesh != s.Mesh))
            {
                if (Args.Has("--screens-debug")) Log.Info("iscreen", $"ISCREEN rebuild: {_sources.Count(s => !IsInstanceValid(s.Mi))} freed, {_sources.Count(s => IsInstanceValid(s.Mi) && s.Mi.Mesh != s.Mesh)} new meshes");
                Rebuild();
                return;
            }
        }
        _tick -= delta;
        if (_tick > 0) return;
        _tick = 1.0 / UpdateHz;
        // Stream locally: only a player inside the hull's display reach pays for renders.
        if (GetViewport()?.GetCamera3D() is { } cam && !_bounds.Grow(CullRange).HasPoint(_frame.GlobalTransform.AffineInverse() * cam.GlobalPosition)) return;
        PushStates();
        FillFeed();
        _atlas.Time = Time.GetTicksMsec() / 1000.0;
        _atlas.QueueRedraw();
        // Setting Once again queues exactly one more viewport render.
        _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
        _redraws++;
        // Only on the sixth render with a --screens-dump path: saves the atlas as PNG and logs
        // each quad and the first screen's slot.
        if (_redraws == 6 && Args.Get("--screens-dump") is { } dump)
        {
            _vp.GetTexture().GetImage()?.SavePng(dump);
            // Per-quad visibility and the main camera.
            var pcam = GetViewport()?.GetCamera3D();
            foreach (var q in _quads)
                Log.Info("iscreen", $"ISCREEN quad {q.Name} valid {IsInstanceValid(q)} vis {q.IsVisibleInTree()} aabb {q.GlobalTransform * q.GetAabb()} cam {pcam?.GlobalPosition} layers {q.Layers}/{pcam?.CullMask}");
            foreach (var q in _screens.Where(x => x.Slot == _screens[0].Slot))
                Log.Info("iscreen", $"ISCREEN slot {q.Slot} {q.ModuleId} {q.Kind} c {q.Center} n {q.Normal} size {q.Size}");
        }
    }

    void PushStates()
    {
        // The rig is consulted only while still a valid object; otherwise every room reads zero.
        Func<int, RoomLightState> rigState = _rig != null && GodotObject.IsInstanceValid(_rig) ? _rig.StateOf : null;
        // The first push always uploads, so the material starts with the current states.
        var changed = _redraws == 0;
        for (int i = 0; i < _roomSlots.Count; i++)
        {
            var fresh = Vector4.Zero;
            if (rigState != null && _roomSlots[i] >= 0)
            {
                var rs = rigState(_roomSlots[i]);
                // x is the light mode as a number, y is 1 without power, z is smoke clamped to
                // 0–1, w is unused; slot -1 stays zero.
                fresh = new Vector4((float)rs.Mode, rs.NoPower ? 1f : 0f, Mathf.Clamp(rs.Smoke, 0f, 1f), 0f);
            }
            if (_state[i] != fresh)
            {
                _state[i] = fresh;
                changed = true;
            }
        }
        // The whole 128-entry array is uploaded, only when some entry changed.
        if (changed) _mat.SetShaderParameter("room_state", _state);
        // Alarm is on when any used room sits in the shader's emergency band (x from 1.5 to under
        // 2.5).
        Feed.Alarm = _state.Take(_roomSlots.Count).Any(s => s.X >= 1.5f && s.X < 2.5f);
    }

    void FillFeed()
    {
        if (!_feedSearched)
        {
            _feedSearched = true;
            // The search starts at the frame itself and walks up through its ancestors, taking the
            // first match.
            for (Node n = _frame; n != null; n = n.GetParent())
                if (n is IScreenFeedSource src) { _feedSource = src; break; }
        }
        // The source must also be a Node that is still valid; otherwise the demo feed is used.
        if (_feedSource is Node feedNode && GodotObject.IsInstanceValid(feedNode))
        {
            Feed.Live = true;
            _feedSource.FillScreenFeed(Feed);
            return;
        }
        // The ship name comes from the visual's blueprint when it is a ShipVisual; null falls back
        // to UNNAMED HULL.
        Demo(Feed, Time.GetTicksMsec() / 1000.0, (_visual as ShipVisual)?.Blueprint?.Name);
    }

    /// <summary>Demonstration feed when nothing live is wired into the frame (sandbox, no body).</summary>
    public static void Demo(ScreenFeed f, double t, string ship)
    {
        f.Live = false;
        f.ShipName = string.IsNullOrWhiteSpace(ship) ? "UNNAMED HULL" : ship;
        f.SystemName = "DRYDOCK // KESTREL YARD";
        f.Speed = 42f + 18f * Mathf.Sin((float)t * 0.31f);
        f.Throttle = 0.35f + 0.15f * Mathf.Sin((float)t * 0.31f);
        // 4 degrees per second, wrapping at 360.
        f.Heading = (float)(t * 4 % 360);
        f.Hull = 0.97f;
        f.Shield = 0.82f + 0.18f * Mathf.Abs(Mathf.Sin((float)t * 0.11f));
        f.Power = 0.88f;
        f.Load = 0.55f + 0.2f * Mathf.Sin((float)t * 0.7f) + 0.05f * Mathf.Sin((float)t * 3.1f);
        f.Heat = 0.18f + 0.08f * Mathf.Sin((float)t * 0.23f);
        f.Threats = 0;
        f.Missiles = 0;
        f.TimeLeft = -1f;
        f.Contacts.Clear();
        // Five contacts on circles of radius 1500 + 1100·i m with angular speed 0.05 + 0.013·i
        // rad/s, e.g. i = 1: 2600 m, type 2; index 3 is type 1 and flagged, other even indices
        // type 0, odd ones type 2.
        for (int i = 0; i < 5; i++)
        {
            var a = (float)(t * (0.05 + i * 0.013)) + i * 1.7f;
            var r = 1500f + i * 1100f;
            f.Contacts.Add((new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r), i == 3 ? 1 : i % 2 == 0 ? 0 : 2, i == 3));
        }
        f.TargetName = "SALVAGE DRONE MK-II";
        f.TargetDist = 4800f + 300f * Mathf.Sin((float)t * 0.2f);
        f.TargetHull = 0.64f;
        f.Log.Clear();
        f.Log.AddRange(new[] { "dock clamps engaged", "reactor idle 12%", "life support nominal", "test walk: systems demo" });
    }

    void Rebuild()
    {
        // Restore must run before Build replaces _dark, because it only reverts surfaces still
        // showing the current dark material.
        Restore();
        foreach (var q in _quads) q.QueueFree();
        _quads.Clear();
        _screens.Clear();
        _roomSlots.Clear();
        _seats.Clear();
        // The old viewport and its atlas go; _state is kept so PushStates keeps comparing against
        // the last uploaded values.
        _vp?.QueueFree();
        _vp = null;
        _atlas = null;
        _mat = null;
        Build();
        // The new material starts without room_state, so it gets the cached states PushStates compares against.
        _mat?.SetShaderParameter("room_state", _state);
    }

    /// <summary>
    /// Surfaces whose host has since set another material keep it; a stored empty Resource becomes
    /// null through the cast, clearing the override.
    /// </summary>
    void Restore()
    {
        foreach (var src in _sources)
            if (GodotObject.IsInstanceValid(src.Mi) && src.Mi.HasMeta(PrevKey(src.Surface)) && src.Mi.GetSurfaceOverrideMaterial(src.Surface) == (Material)_dark)
            {
                src.Mi.SetSurfaceOverrideMaterial(src.Surface, src.Mi.GetMeta(PrevKey(src.Surface)).AsGodotObject() as Material);
                src.Mi.RemoveMeta(PrevKey(src.Surface));
            }
        _sources.Clear();
    }

    /// <summary>
    /// Leaving the tree puts the panes' previous materials back.
    /// </summary>
    public override void _ExitTree() => Restore();
}
