using System;
using System.Collections.Generic;
using Brarato.Core.Content;
using Brarato.Game.Common;
using Godot;
using GVec3 = Godot.Vector3;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// Client-side view of the missiles replicated by <see cref="MissileFeed"/>: the server ships launches, state keyframes and ends,
/// and this view owns the representation, interpolating between keyframes a short delay behind the latest one.
///
/// What's on screen: a grey metal body with a nose collar, four tail fins, a motor bell and a red emissive ring, plus a pooled
/// engine flame and glow that ignite when the missile starts burning, and hot grey-white smoke puffs that mark the flown path
/// (one pre-sized MultiMesh used as a wrapped ring; the shader ages and grows each puff on the GPU). Orange omni lights are
/// reserved for the few closest burning missiles.
/// </summary>
public sealed partial class MissileView : Node3D
{
    /// <summary>Slots in the smoke puff ring; the oldest puff is overwritten once it is full.</summary>
    public const int PuffCapacity = 4096;
    /// <summary>Omni lights are the expensive part: only the N closest burning missiles borrow one to throw light on the nearby
    /// hull. Everything else reads as light by its own glow shell.</summary>
    public const int MaxLights = 6;
    /// <summary>Interpolation delay behind the latest keyframe, in seconds.</summary>
    private const float Delay = 0.1f;

    public RaidSession Session = null!;

    private readonly Dictionary<int, Msl> _live = new();
    private readonly Stack<Msl> _pool = new();
    private readonly List<int> _drop = new();

    private MultiMesh _puffs = null!;
    private ShaderMaterial _smokeMat = null!;
    private readonly List<OmniLight3D> _lights = new();
    private readonly List<Msl> _burning = new();
    private int _puffNext;
    private float _clock;
    private readonly Random _rng = new(77);

    public int LiveCount => _live.Count;
    public int Ignitions { get; private set; }
    public int PuffsEmitted { get; private set; }

    public override void _Ready()
    {
        Name = nameof(MissileView);
        _smokeMat = new ShaderMaterial { Shader = new Shader { Code = SmokeShader } };
        _puffs = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = true,
            UseCustomData = true, // (birth time, life s, size birth m, size end m)
            Mesh = new QuadMesh { Size = Vector2.One },
            InstanceCount = PuffCapacity,
        };
        var mmi = new MultiMeshInstance3D
        {
            Name = "MissileSmoke", Multimesh = _puffs, MaterialOverride = _smokeMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = new Aabb(new Vector3(-1e6f, -1e6f, -1e6f), new Vector3(2e6f, 2e6f, 2e6f)),
        };
        AddChild(mmi);
        for (int i = 0; i < MaxLights; i++)
        {
            var l = new OmniLight3D { OmniRange = 28f, LightColor = new Color(1f, 0.6f, 0.3f),
                ShadowEnabled = false, Visible = false };
            AddChild(l);
            _lights.Add(l);
        }
        // Session must be assigned before the node enters the tree; the handlers are detached in
        // _ExitTree.
        var m = Session.C.Missiles;
        m.Launched += OnLaunch;
        m.Updated += OnState;
        m.Ended += OnEnd;
    }

    public override void _ExitTree()
    {
        var m = Session.C.Missiles;
        m.Launched -= OnLaunch;
        m.Updated -= OnState;
        m.Ended -= OnEnd;
    }

    /// <summary>
    /// Engine uptime in seconds at millisecond resolution; all keyframe times use it.
    /// </summary>
    private static double Now => Time.GetTicksMsec() / 1000.0;

    // ────────────────────────────────────────────────────────── events

    /// <summary>A missile left its ship; from here on the view owns its representation.</summary>
    private void OnLaunch(int id, int owner, GVec3 from, GVec3 vel, float life)
    {
        // Id 0 and repeated launches are ignored.
        if (id == 0 || _live.ContainsKey(id)) return;
        Msl m = Take(id);
        m.Owner = owner;
        m.LaunchT = Now;
        // hard cut at end of life + delay, with half a second's grace
        m.ExpireAt = Now + life + Delay + 0.5;
        GVec3 heading = vel.LengthSquared() > 1f ? vel.Normalized() : GVec3.Forward;
        if (Session.C.Ships.TryGetValue(owner, out var oship) && (vel - oship.Latest.Vel).LengthSquared() > 1f)
            heading = (vel - oship.Latest.Vel).Normalized(); // heading relative to the launching ship from t=0
        m.Add(Now, from, vel, heading, MissilePhase.Ballistic);
        GameAssets.Play3D(Session, "docking_release", from, -16f); // a restrained thud
    }

    private void OnState(MissileFeed.State st)
    {
        if (!_live.TryGetValue(st.Id, out Msl? m))
        {
            m = Take(st.Id); // resync: one delayed frame, then interpolation resumes
            // Seeded from the phase so a missile found already burning doesn't raise the ignition
            // event on its first frame. LaunchT stays −1 here.
            m.Ignited = st.Phase != MissilePhase.Ballistic;
        }
        if (m.EndAt >= 0) return; // outro: runs its Ended-given course; a later keyframe must not reopen it
        // A late keyframe must not cut a still-burning view short.
        m.ExpireAt = Math.Max(m.ExpireAt, Now + 1.5);
        // A heading shorter than about 0.45 is treated as absent and the previous one is kept.
        GVec3 heading = st.Heading.LengthSquared() > 0.2f ? st.Heading.Normalized() : m.Heading;
        m.Add(Now, st.Pos, st.Vel, heading, st.Phase);
    }

    private void OnEnd(int id, GVec3 pos, byte how)
    {
        if (!_live.TryGetValue(id, out Msl? m) || m.EndAt >= 0) return;
        // Repeats the last keyframe's velocity, heading and phase at the end position.
        var (_, _, vel, heading, phase) = m.S[Math.Max(m.N - 1, 0)];
        m.Add(Now, pos, vel, heading, phase); // pin "now" at the end-state
        // Dropped once rt reaches this, i.e. Delay later, when the delayed view has arrived at the
        // end position.
        m.EndAt = Now;
        if (how == 2) // detonated: flash at the end position
            Session.Flash(pos, 6f, new Color(1f, 0.75f, 0.45f), 0.25f);
    }

    // ─────────────────────────────────────────────────────── frame work

    private Msl Take(int id)
    {
        Msl m = _pool.Count > 0 ? _pool.Pop() : Build();
        m.Id = id;
        m.Owner = 0;
        m.N = 0;
        m.LaunchT = -1;
        m.EndAt = -1;
        // Three seconds for a missile created by a resync; OnLaunch overrides it.
        m.ExpireAt = Now + 3.0;
        m.Ignited = false;
        m.Visible = false;
        m.HavePuff = false;
        m.Phase = MissilePhase.Ballistic;
        m.Root.Visible = false;
        _live[id] = m;
        return m;
    }

    private void Release(Msl m)
    {
        // Kept as a hidden child for reuse; pooled missiles are never freed.
        m.Root.Visible = false;
        _live.Remove(m.Id);
        _pool.Push(m);
    }

    public override void _Process(double delta)
    {
        // Accumulated frame time, not Now; it is the time base the smoke shader ages puffs by.
        _clock += (float)delta;
        _smokeMat.SetShaderParameter("now", _clock);
        double now = Now, rt = now - Delay;
        Vector3 cam = Session.Cam?.GlobalPosition ?? GVec3.Zero;
        _drop.Clear();
        _burning.Clear();
        foreach (Msl m in _live.Values)
        {
            // Collected and removed after the loop, since the dictionary can't change while it is
            // enumerated.
            if ((m.EndAt >= 0 && rt >= m.EndAt) || now > m.ExpireAt) { _drop.Add(m.Id); continue; }
            // Nothing is drawn until the delayed clock reaches the first keyframe, e.g. 0.1 s
            // after a launch.
            if (m.N == 0 || rt < m.S[0].T) continue;
            Sample(m, rt, out GVec3 pos, out GVec3 heading, out MissilePhase phase);
            if (!m.Visible)
            {
                m.Visible = true;
                m.Root.Visible = true;
                m.RenderPos = pos; // no smear from a viewer moving in from off-screen
            }

            bool burning = phase is MissilePhase.Ignited or MissilePhase.Terminal;
            if (burning && !m.Ignited) // rising edge, however the keyframes straddle it
            {
                m.Ignited = true;
                Ignitions++;
                Session.MissileIgnited(m.Owner, pos, heading);
            }
            m.Phase = phase;
            m.Heading = heading;
            m.RenderPos = pos;

            // Attitude: node −Z along the heading. Flicker eases toward a fresh random target each frame.
            GVec3 upHint = Mathf.Abs(heading.Y) > 0.98f ? GVec3.Right : GVec3.Up;
            m.Root.GlobalTransform = new Transform3D(Basis.LookingAt(heading, upHint), pos);
            // Moves halfway to a target in 0.85..1.15 each frame; a freshly built missile starts
            // from 0 and ramps up over a few frames.
            m.Flicker = Mathf.Lerp(m.Flicker, 0.85f + (float)_rng.NextDouble() * 0.3f, 0.5f);

            bool boost = phase == MissilePhase.Ignited;
            m.Flame.Visible = burning;
            m.Glow.Visible = burning;
            if (burning)
            {
                // The flame node's local Y points aft, so this stretches the cone backwards: full
                // burn at flicker 1 gives a length of 6.5.
                float len = (boost ? 6.5f : 4.2f) * m.Flicker;
                float girth = boost ? 1.25f : 1f;
                m.Flame.Scale = new Vector3(girth, len, girth);
                m.Glow.Scale = GVec3.One * (boost ? 5.5f : 3.6f) * m.Flicker;
                _burning.Add(m);
            }
            Trail(m, pos, heading, phase);
        }
        foreach (int id in _drop) Release(_live[id]);

        // Omni pass: the closest burning bodies borrow the warm throw light; the rest are just glow shells.
        if (_burning.Count > MaxLights) _burning.Sort((a, b) =>
            a.RenderPos.DistanceSquaredTo(cam).CompareTo(b.RenderPos.DistanceSquaredTo(cam)));
        for (int i = 0; i < _lights.Count; i++)
        {
            OmniLight3D l = _lights[i];
            if (i < _burning.Count)
            {
                Msl m = _burning[i];
                l.Visible = true;
                l.GlobalPosition = m.RenderPos - m.Heading * 3f; // over the nozzle, not mid-body
                l.LightEnergy = (m.Phase == MissilePhase.Ignited ? 3.2f : 1.8f) * m.Flicker; // they flicker too
            }
            else l.Visible = false;
        }
    }

    /// <summary>Hermite across the received keyframes (their velocities serve as tangents), so pos/vel are C¹ at every
    /// keyframe; the heading is lerped between keys and renormalized.</summary>
    private static void Sample(Msl m, double rt, out GVec3 pos, out GVec3 heading, out MissilePhase phase)
    {
        // Searches back for the last keyframe at or before rt; _Process already skips an rt before
        // the first.
        int i = m.N - 1;
        while (i > 0 && m.S[i].T > rt) i--;
        (double t0, GVec3 p0, GVec3 v0, GVec3 h0, MissilePhase ph) = m.S[i];
        if (i < m.N - 1)
        {
            (double t1, GVec3 p1, GVec3 v1, GVec3 h1, _) = m.S[i + 1];
            // Add keeps intervals above 1e-4 s; the floor only guards the divide.
            float h = (float)(t1 - t0), u = Mathf.Clamp((float)((rt - t0) / Math.Max(h, 1e-4f)), 0f, 1f);
            float u2 = u * u, u3 = u2 * u;
            // Velocities are per second, so the tangents are scaled by the interval h. At u = 0.5
            // this gives (p0 + p1)/2 + h·(v0 − v1)/8.
            pos = p0 * (2 * u3 - 3 * u2 + 1) + v0 * h * (u3 - 2 * u2 + u) + p1 * (-2 * u3 + 3 * u2)
                + v1 * h * (u3 - u2);
            heading = h0.Lerp(h1, u);
            // Opposite headings can cancel to near zero length; then the later key's heading is
            // used.
            heading = heading.LengthSquared() > 1e-4f ? heading.Normalized() : h1;
        }
        else // only the latest keyframe known: extrapolate linearly, at most half a second, and hold the heading
        {
            // Capped at 0.5 s; beyond it the missile holds still at that point.
            float over = (float)Math.Min(rt - t0, 0.5);
            pos = p0 + v0 * over;
            heading = h0;
        }
        phase = ph;
        // Ignition onset may not have arrived yet: burn from t_ignite (0.3 s) after launch rather than coasting.
        if (phase == MissilePhase.Ballistic && m.LaunchT >= 0 && rt - m.LaunchT >= 0.3f && i == m.N - 1)
            phase = MissilePhase.Ignited;
    }

    /// <summary>Exhaust puffs laid behind the nozzle at a phase-dependent spacing, at most 24 per frame, marking the flown
    /// path.</summary>
    private void Trail(Msl m, GVec3 pos, GVec3 heading, MissilePhase phase)
    {
        GVec3 nozzle = pos - heading * 2.4f;
        // The first sample and Ballistic flight only track the nozzle, so the trail starts where
        // the burn starts instead of stitching back to the launch point.
        if (!m.HavePuff || phase == MissilePhase.Ballistic)
        {
            m.LastPuffPos = nozzle;
            m.HavePuff = true;
            return;
        }
        bool burning = phase == MissilePhase.Ignited;
        bool spent = phase == MissilePhase.Burnout;
        // Phases other than Ignited and Burnout use the middle spacing of 4.5.
        float spacing = spent ? 14f : burning ? 3f : 4.5f;
        GVec3 seg = nozzle - m.LastPuffPos;
        float dist = seg.Length();
        // LastPuffPos is not moved, so short per-frame moves add up until a full spacing is
        // covered.
        if (dist < spacing) return;
        if (dist > 400f) // big discontinuity (resync): don't stitch a line across it
        {
            m.LastPuffPos = nozzle;
            return;
        }
        // Capped at 24, and the leftover distance carries to later frames. Example: 100 at spacing
        // 3 gives 24 puffs this frame, 72 consumed, 28 left.
        int n = Math.Min((int)(dist / spacing), 24);
        for (int k = 1; k <= n; k++)
        {
            GVec3 p = m.LastPuffPos + seg * (k * spacing / dist)
                      + new GVec3((float)_rng.NextDouble() - 0.5f, (float)_rng.NextDouble() - 0.5f,
                                  (float)_rng.NextDouble() - 0.5f) * 0.6f;
            // Phase splits the trail: full burn = dense, large, long-lived; spent = thin, small, short-lived.
            float life = spent ? 1.1f : burning ? 3.2f : 2.4f;
            float s0 = spent ? 0.6f : burning ? 1.3f : 0.9f;
            float s1 = spent ? 2.2f : burning ? 7f : 5f;
            float a = spent ? 0.16f : burning ? 0.62f : 0.45f;
            // Back-dates births across the frame, assuming about 1/60 s. With n = 4 the first puff
            // is born 0.0125 s early and the last at _clock, so the puffs don't all share one age.
            Puff(p, life, s0, s1, new Color(0.8f, 0.8f, 0.82f, a), (n - k) / (float)n * (1f / 60f));
        }
        m.LastPuffPos += seg * (n * spacing / dist);
    }

    private void Puff(GVec3 p, float life, float s0, float s1, Color c, float age0)
    {
        int slot = _puffNext;
        // Wraps at PuffCapacity, overwriting the oldest slot in the ring.
        _puffNext = (_puffNext + 1) % PuffCapacity;
        _puffs.SetInstanceTransform(slot, new Transform3D(Basis.Identity, p));
        _puffs.SetInstanceColor(slot, c);
        // Birth is on _clock, the same clock fed to the shader as "now"; a birth on Now's engine
        // time would fall outside the shader's 0..1 age window.
        _puffs.SetInstanceCustomData(slot, new Color(_clock - age0, life, s0, s1));
        PuffsEmitted++;
    }

    // ────────────────────────────────────────────────── mesh + shaders

    private Msl Build()
    {
        EnsureMeshes();
        var root = new Node3D { Name = "Missile", Visible = false };
        var body = new MeshInstance3D { Mesh = _bodyMesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        root.AddChild(body);
        // Turned +90° about X so local Y points along +Z, aft of the −Z heading. The cone child is
        // raised 0.5 so its base sits at the nozzle and Y scaling grows it away from the body.
        var flame = new Node3D { Name = "Flame", Position = new GVec3(0, 0, 2.3f), Rotation = new GVec3(Mathf.Pi / 2, 0, 0) };
        flame.AddChild(new MeshInstance3D { Mesh = _flameMesh, MaterialOverride = _flameMat,
            Position = new GVec3(0, 0.5f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        root.AddChild(flame);
        var glow = new MeshInstance3D { Mesh = _glowMesh, MaterialOverride = _glowMat,
            Position = new GVec3(0, 0, 2.6f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        root.AddChild(glow);
        AddChild(root);
        return new Msl { Root = root, Body = body, Flame = flame, Glow = glow };
    }

    // One body mesh and one set of flame/glow resources, shared by every missile.
    private static ArrayMesh? _bodyMesh;
    private static Mesh? _flameMesh, _glowMesh;
    private static ShaderMaterial? _flameMat, _glowMat;

    private static void EnsureMeshes()
    {
        // Built once and shared by every missile through the static fields.
        if (_bodyMesh != null) return;
        var cyl = new SurfaceTool();
        cyl.Begin(Mesh.PrimitiveType.Triangles);
        // Body along Z, built upright then turned by 90°. Surface 0 = hull, surface 1 = tail parts (red emissive).
        cyl.AppendFrom(new CylinderMesh { TopRadius = 0.3f, BottomRadius = 0.3f, Height = 3.4f, RadialSegments = 12, Rings = 1 },
            0, new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2), new GVec3(0, 0, 0.3f)));
        cyl.AppendFrom(new CylinderMesh { TopRadius = 0.26f, BottomRadius = 0.34f, Height = 0.35f, RadialSegments = 12, Rings = 1 },
            0, new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2), new GVec3(0, 0, 2.15f))); // collar
        // Motor bell, ring and four fins.
        var fins = new SurfaceTool();
        fins.Begin(Mesh.PrimitiveType.Triangles);
        fins.AppendFrom(new CylinderMesh { TopRadius = 0.02f, BottomRadius = 0.3f, Height = 0.9f, RadialSegments = 12, Rings = 2 },
            0, new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2), new GVec3(0, 0, -1.85f))); // motor bell
        fins.AppendFrom(new CylinderMesh { TopRadius = 0.31f, BottomRadius = 0.31f, Height = 0.18f, RadialSegments = 12, Rings = 1 },
            0, new Transform3D(new Basis(Vector3.Right, -Mathf.Pi / 2), new GVec3(0, 0, -0.9f)));
        for (int i = 0; i < 4; i++)
        {
            // The π/4 start puts the four fins in an X rather than a +.
            var fb = new Basis(Vector3.Back, Mathf.Pi / 4 + i * Mathf.Pi / 2);
            // The two transforms combine to fb·(0, 0.55, 1.55): 0.55 out from the axis at 1.55
            // along Z, since fb leaves Z unchanged.
            fins.AppendFrom(new BoxMesh { Size = new GVec3(0.05f, 0.62f, 0.75f) }, 0, // swept plate
                new Transform3D(fb, fb * new GVec3(0, 0.55f, 0)) * new Transform3D(Basis.Identity, new GVec3(0, 0, 1.55f)));
            fins.AppendFrom(new BoxMesh { Size = new GVec3(0.04f, 0.3f, 0.5f) }, 0, // leading-edge strut
                new Transform3D(fb, fb * new GVec3(0, 0.42f, 0)) * new Transform3D(Basis.Identity, new GVec3(0, 0, -0.35f)));
        }
        var body = new ArrayMesh();
        // Each commit adds one surface: the hull becomes surface 0 and the tail parts surface 1,
        // the indices the two materials below are set on.
        cyl.Commit(body);
        fins.Commit(body);
        body.SurfaceSetMaterial(0, new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.37f, 0.4f), Metallic = 0.65f, Roughness = 0.38f });
        body.SurfaceSetMaterial(1, new StandardMaterial3D { AlbedoColor = new Color(0.82f, 0.23f, 0.18f), Metallic = 0.3f, Roughness = 0.45f,
            EmissionEnabled = true, Emission = new Color(0.25f, 0.04f, 0.02f) });
        _bodyMesh = body;

        // Flame: an open cone; the shader fades it toward the tip and brightens the core where it faces the viewer.
        _flameMesh = new CylinderMesh { TopRadius = 0.04f, BottomRadius = 0.3f, Height = 1f, RadialSegments = 10, Rings = 1,
            CapTop = false, CapBottom = false };
        _flameMat = new ShaderMaterial { Shader = new Shader { Code = FlameShader } };
        _glowMesh = new QuadMesh { Size = Vector2.One };
        _glowMat = new ShaderMaterial { Shader = new Shader { Code = GlowShader } };
    }

    /// <summary>Hot grey-white exhaust smoke, one pool. Vertex: camera-facing billboard; age = now − birth, t = age/life, size
    /// lerps from start to end size with sqrt(t), and outside 0..1 the quad collapses. Fragment: soft disc, lobed by a per-puff
    /// seed so the edge never reads as a circle; young puffs glow warm before they pale.</summary>
    private const string SmokeShader = """
        shader_type spatial;
        render_mode unshaded, blend_mix, depth_draw_never, cull_disabled, shadows_disabled;
        uniform float now = 0.0;
        varying float v_alpha;
        varying float v_heat;
        varying float v_seed;
        void vertex() {
            float age = now - INSTANCE_CUSTOM.x;
            float life = INSTANCE_CUSTOM.y;
            float t = life > 0.0 ? age / life : 2.0;
            if (t < 0.0 || t > 1.0) { VERTEX = vec3(0.0); v_alpha = 0.0; return; }
            float size = mix(INSTANCE_CUSTOM.z, INSTANCE_CUSTOM.w, sqrt(t));
            MODELVIEW_MATRIX = VIEW_MATRIX * mat4(
                INV_VIEW_MATRIX[0], INV_VIEW_MATRIX[1], INV_VIEW_MATRIX[2], MODEL_MATRIX[3]);
            VERTEX *= size;
            v_alpha = COLOR.a * (1.0 - t) * (1.0 - t) * smoothstep(0.0, 0.06, t + 0.02);
            v_heat = 1.0 - smoothstep(0.0, 0.18, age);
            v_seed = fract(INSTANCE_CUSTOM.x * 13.37);
        }
        void fragment() {
            vec2 c = UV * 2.0 - 1.0;
            float r = length(c);
            float lobe = 0.85 + 0.15 * sin(atan(c.y, c.x) * 3.0 + v_seed * 6.283);
            float a = smoothstep(1.0, 0.25, r / lobe);
            ALBEDO = mix(COLOR.rgb, vec3(1.0, 0.62, 0.3) * 1.4, v_heat);
            ALPHA = a * v_alpha;
        }
        """;

    private const string FlameShader = """
        shader_type spatial;
        render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
        uniform vec4 core : source_color = vec4(1.0, 0.92, 0.7, 1.0);
        uniform vec4 outer : source_color = vec4(1.0, 0.45, 0.15, 1.0);
        uniform float power = 1.6;
        varying float v_along;
        void vertex() { v_along = clamp(VERTEX.y + 0.5, 0.0, 1.0); }
        void fragment() {
            float edge = abs(dot(normalize(NORMAL), normalize(VIEW)));
            float tip = 1.0 - v_along;
            ALBEDO = mix(outer.rgb, core.rgb, tip * tip * edge) * power;
            ALPHA = pow(tip, 1.4) * (0.35 + 0.65 * edge);
        }
        """;

    /// <summary>View-facing glow sheet (QuadMesh): the node's X/Y scale sizes it; a warm point fading out to haze.</summary>
    private const string GlowShader = """
        shader_type spatial;
        render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
        uniform vec4 tint : source_color = vec4(1.0, 0.62, 0.3, 1.0);
        void vertex() {
            MODELVIEW_MATRIX = VIEW_MATRIX * mat4(
                INV_VIEW_MATRIX[0] * length(MODEL_MATRIX[0].xyz),
                INV_VIEW_MATRIX[1] * length(MODEL_MATRIX[1].xyz),
                INV_VIEW_MATRIX[2],
                MODEL_MATRIX[3]);
        }
        void fragment() {
            float r = length(UV * 2.0 - 1.0);
            float g = pow(max(0.0, 1.0 - r), 2.4);
            ALBEDO = tint.rgb * (0.5 + 1.1 * g);
            ALPHA = g;
        }
        """;

    /// <summary>
    /// Per-missile view state and nodes. Instances are pooled and reused through Take, which resets
    /// the per-flight fields.
    /// </summary>
    private sealed class Msl
    {
        public int Id;
        public int Owner;
        public Node3D Root = null!;
        public MeshInstance3D Body = null!;
        public MeshInstance3D Glow = null!;
        public Node3D Flame = null!;
        /// <summary>Last keyframes received, oldest first; <see cref="N"/> of them are valid.</summary>
        public readonly (double T, GVec3 Pos, GVec3 Vel, GVec3 Heading, MissilePhase Phase)[] S =
            new (double, GVec3, GVec3, GVec3, MissilePhase)[4];
        public int N;
        public double LaunchT = -1;
        public double EndAt = -1;
        public double ExpireAt;
        public bool Ignited;
        public bool Visible;
        public MissilePhase Phase;
        public GVec3 Heading = GVec3.Forward;
        public GVec3 RenderPos;
        public GVec3 LastPuffPos;
        public bool HavePuff;
        public float Flicker;

        /// <summary>Appends a keyframe; one at (nearly) the same time as the last replaces its state, and a full buffer drops
        /// its oldest.</summary>
        public void Add(double t, GVec3 pos, GVec3 vel, GVec3 heading, MissilePhase phase)
        {
            // A keyframe not later than the last (within 0.1 ms) overwrites that one's state but
            // keeps its time, so times stay strictly increasing, as Sample's backward search and
            // divide rely on.
            if (N > 0 && t <= S[N - 1].T + 1e-4)
            {
                S[N - 1] = (S[N - 1].T, pos, vel, heading, phase);
                return;
            }
            if (N == S.Length)
            {
                Array.Copy(S, 1, S, 0, S.Length - 1);
                N--;
            }
            S[N++] = (t, pos, vel, heading, phase);
        }
    }
}
