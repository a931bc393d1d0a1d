/*
 * Shows the ship the player has locked as a glowing hologram beside a small text read-out. The
 * ship is rendered in a square off-screen SubViewport with its own 3D world, and that image is
 * drawn additively inside this Control. `_Process` decides which ship to show from the lock and
 * fades it in or out over 0.25 s. At most 15 times a second it rebuilds the visual when a module
 * dies, repaints damage boxes and the shield shell, and orients the pivot. Then it asks the
 * viewport for a single render and queues `_Draw`. Shield facings come from `HitResult` events,
 * cached per ship id and shown only while under 60 s old.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// Tactical hologram of the ship your gunnery computer has locked — EVE's target
/// reticle, nothing more. Shown only while something is locked; everything your instruments
/// can tell you lives in the badge read-out beside it.
/// </summary>
public partial class TargetHologram : Control
{
    /// <summary>
    /// The SubViewport is a fixed square of this many pixels, and the TextureRect stretches it to
    /// the control's width.
    /// </summary>
    public const int ViewportPx = 256;
    /// <summary>
    /// The viewport's update mode stays Disabled and is set to Once only on each render tick, so
    /// the hologram and the read-out refresh at most this often.
    /// </summary>
    public const float RenderHz = 15f;

    // ------- public surface (demo, headless test) -------
    public RaidClient Client;

    /// <summary>Host-installed rectangle layout. Null = the built-in right-edge default.</summary>
    public System.Func<Vector2, Rect2> Layout;

    /// <summary>Tests: build the ship visual synchronously.</summary>
    public bool SyncBuild;

    /// <summary>
    /// Prefers the player's own lock and falls back to the gun's lock only when the gun is valid.
    /// It returns 0 for no lock, for the player's own ship, or for an id missing from
    /// `Client.Ships`. Example: `Own.Lock` is 0 and the gun is valid with `LockTarget` 7 present,
    /// so the result is 7. `Client` must be set first.
    /// </summary>
    public int TargetId
    {
        get
        {
            RaidClient c = Client;
            int id = c.Own.Lock != 0 ? c.Own.Lock
                : c.Gun.Valid ? c.Gun.LockTarget
                : 0;
            if (id == 0 || id == c.MyShip || !c.Ships.ContainsKey(id)) return 0;
            return id;
        }
    }

    public int ShownId => _shownId;
    /// <summary>
    /// Counts every MeshInstance3D under the ship visual, recursively; this is 0 before any build
    /// or after `Clear`.
    /// </summary>
    public int MeshCount => _visual != null ? _visual.FindChildren("*", "MeshInstance3D", true, false).Count : 0;
    public int ViewportCount => base.FindChildren("*", "SubViewport", true, false).Count;
    public float Fade => _fade;
    public SubViewport View => _vp;

    /// <summary>Activation gate; while it returns false nothing is shown.</summary>
    public System.Func<bool> Active = () => true;

    // ------- orientation inputs (null = ship's own rotation / free spin) -------
    public System.Func<Basis?> ViewBasis = () => null;
    /// <summary>
    /// When this returns null, `Orient` falls back to the ship's latest replicated rotation.
    /// </summary>
    public System.Func<int, Basis?> ShipBasis = _ => null;

    // ------- scene nodes -------
    SubViewport _vp;
    TextureRect _tex;
    Camera3D _cam;
    Node3D _pivot;
    ShipVisual _visual;
    MultiMeshInstance3D _dmg;
    MeshInstance3D _shell;

    // ------- build / render cache -------
    int _shownId;
    /// <summary>
    /// `_fade` runs from 0 to 1. `_renderT` and `_matT` count down to the next render and the next
    /// material pass. `_matAge` is the time in seconds since the last build. `_demoT` times the
    /// demo mark, and 99 means it is done.
    /// </summary>
    float _fade, _renderT, _matT, _matAge, _demoT;
    bool _rotInit, _subscribed;
    Vector3 _centre;
    /// <summary>
    /// `_aliveSig` holds the destroyed-slot list at build time; a new destruction forces a rebuild.
    /// `_hpSig` holds the damage buckets last painted, so unchanged damage skips the MultiMesh
    /// work.
    /// </summary>
    string _aliveSig = string.Empty, _hpSig = string.Empty;   // rebuild / refresh triggers
    float _radius = 10f;
    Quaternion _rot = Quaternion.Identity;
    /// <summary>
    /// Holds one entry per blueprint module that has a known definition. The box is the module
    /// transform scaled to 94% of its extents and shifted by `-_centre` into pivot space.
    /// </summary>
    readonly List<(int Slot, ModuleDefinition Def, Transform3D Box)> _mods = new();
    /// <summary>
    /// Maps ship id to its last four shield-facing fractions and the tick in msec when they
    /// arrived.
    /// </summary>
    readonly Dictionary<int, (float[] Facing, ulong At)> _shieldSeen = new();
    /// <summary>
    /// Caches tier badges per ship id for the life of the node; a badge lookup that throws is
    /// cached as an empty string.
    /// </summary>
    readonly Dictionary<int, string> _badge = new();
    /// <summary>
    /// The demo flag is read once, when the node is constructed.
    /// </summary>
    readonly bool _demo = Args.Has("--target-holo-demo");
    public TargetHologram()
    {
    }

    public override void _Ready()
    {
        // The control ignores the mouse so it never blocks clicks underneath, and it stays hidden
        // until the first fade-in.
        MouseFilter = MouseFilterEnum.Ignore; Visible = false;
        // `OwnWorld3D` keeps the target model out of the game world. The Disabled update mode
        // means the viewport renders only when `_Process` requests Once.
        _vp = new SubViewport
        {
            Name = "TargetHoloView",
            Size = new Vector2I(ViewportPx, ViewportPx),
            TransparentBg = true,
            OwnWorld3D = true,
            Msaa3D = Viewport.Msaa.Disabled,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            PositionalShadowAtlasSize = 0,
        };
        AddChild(_vp);
        _pivot = new Node3D { Name = "Pivot" };
        _vp.AddChild(_pivot);
        // Shaders cache at class level: each compiles ONCE per app run, not per reopen.
        _hullShader ??= new Shader { Code = HullCode };
        _dmgShader ??= new Shader { Code = DmgCode };
        _hullMat ??= new ShaderMaterial { Shader = _hullShader };
        // The shell reuses the hull shader with lower alpha, a sharper rim and zero base, so only
        // its silhouette glows. `RenderPriority` 1 sorts it after the hull.
        if (_shellMat == null)
        {
            _shellMat = new ShaderMaterial { Shader = _hullShader, RenderPriority = 1 };
            _shellMat.SetShaderParameter("alpha", 0.35f);
            _shellMat.SetShaderParameter("rim_power", 3.2f);
            _shellMat.SetShaderParameter("base", 0f);
        }

        // One unit BoxMesh is instanced per marked module, each with its own colour. Priority 2,
        // together with the damage shader's disabled depth test, draws the boxes over the hull.
        _dmg = new MultiMeshInstance3D
        {
            Name = "DamageBoxes",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = new BoxMesh(),
            },
            MaterialOverride = new ShaderMaterial { Shader = _dmgShader, RenderPriority = 2 },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _pivot.AddChild(_dmg);
        // `Build` scales the sphere to 1.12 times the ship radius; each render tick shows it only
        // while the shield flag is set.
        _shell = new MeshInstance3D
        {
            Name = "ShieldShell",
            Mesh = new SphereMesh { RadialSegments = 32, Rings = 16 },
            MaterialOverride = _shellMat,
            Visible = false,
        };
        _pivot.AddChild(_shell);
        // The camera stays on the pivot's +Z axis looking back at the origin, and `Build` sets its
        // distance and far plane per ship.
        _cam = new Camera3D { Fov = 28f, Current = true, Near = 0.5f, Far = 4000f };
        _vp.AddChild(_cam);

        // Additive blending lets the transparent background contribute nothing while the glow
        // brightens whatever lies behind it.
        _tex = new TextureRect
        {
            Name = "TargetHoloTexture",
            Texture = _vp.GetTexture(),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore,
            Material = new CanvasItemMaterial { BlendMode = CanvasItemMaterial.BlendModeEnum.Add },
        };
        AddChild(_tex);
    }

    /// <summary>
    /// The handler is attached lazily in `_Process` once `Client` exists, so it is detached only if
    /// that happened.
    /// </summary>
    public override void _ExitTree()
    {
        if (_subscribed && Client != null)
        {
            Client.Armor.HitResult -= OnHitResult;
            _subscribed = false;
        }
    }

    /// <summary>
    /// Records hits on every ship except the player's own, not just the shown one, so a newly
    /// locked ship can show facings at once.
    /// </summary>
    void OnHitResult(HitResultNet h)
    {
        if (h.Target == 0 || h.Target == Client.MyShip) return;
        float[] facing = new float[4];
        for (int i = 0; i < 4; i++) facing[i] = h.ShieldFraction(i);
        // Dropping the whole table past 64 ships bounds its size. Entries that survive but are
        // older than 60 s are ignored by `_Draw`.
        if (_shieldSeen.Count > 64) _shieldSeen.Clear();
        _shieldSeen[h.Target] = (facing, Time.GetTicksMsec());
    }

    /// <summary>
    /// Each frame: subscribe if needed, run the demo, choose the target, fade, and lay out. It then
    /// reapplies materials on their timer and does the throttled render tick.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Client == null) return;
        if (!_subscribed) { Client.Armor.HitResult += OnHitResult; _subscribed = true; }
        float dt = (float)delta;
        DemoMark(dt);

        int target = Active() ? TargetId : 0;
        bool on = target != 0;
        // Switching straight between targets rebuilds immediately and keeps the current fade, so
        // there is no fade-out and fade-in between ships.
        if (on && target != _shownId) Build(Client.Ships[target]);
        // Each frame moves the fade by `dt/0.25`. At 60 fps that is about 0.067 per frame, so a
        // full fade takes about 15 frames.
        _fade = Mathf.MoveToward(_fade, on ? 1f : 0f, dt / 0.25f);
        // The visual is freed only once the fade reaches zero, so a lost lock fades out showing
        // the last ship.
        if (_fade <= 0f)
        {
            if (Visible) { Visible = false; Clear(); }
            return;
        }
        Visible = true; Modulate = new Color(1f, 1f, 1f, _fade);

        // A host layout wins, otherwise the right-edge default applies. The rect is taller than
        // wide to leave room for the read-out under the square image.
        Rect2 rect = Layout?.Invoke(GetParentAreaSize()) ?? DefaultRect(GetParentAreaSize());
        Position = rect.Position;
        Size = rect.Size;
        // The image is a square as wide as the rect; everything below it is read-out space.
        float side = Size.X;
        _tex.Position = Vector2.Zero;
        _tex.Size = new Vector2(side, side);

        _matAge += dt;
        _matT -= dt;
        // SetShaderParameter is a LOCKING server call even when the value is unchanged -> never per
        // frame. Re-push every 0.5 s for the first 6 s after a build (deferred proxy strips),
        // then every 2 s.
        if (_visual != null && _matT <= 0f)
        {
            // Example: 3 s after a build the pass repeats every 0.5 s; from 6 s on it repeats
            // every 2 s.
            _matT = _matAge < 6f ? 0.5f : 2f;
            ApplyHoloMaterials(_visual);
        }

        _renderT -= dt;
        // This render tick uses the cached `_shownId`, so a fading-out ship keeps updating until
        // `Clear`.
        if (_renderT <= 0f)
        {
            _renderT = 1f / RenderHz;
            if (_shownId != 0 && Client.Ships.TryGetValue(_shownId, out ClientShip ds))
            {
                if (AliveSig(ds) != _aliveSig) Build(ds);   // module death: structure to hide
                UpdateDamage(ds);
                // Bit value 2 of `Flags` is treated as "shield up" here and in `_Draw`.
                _shell.Visible = (ds.Latest.Flags & 2) != 0;
            }
            // It passes the fixed tick interval rather than the frame delta, so the slerp speed
            // matches the tick rate.
            Orient(1f / RenderHz);
            _vp.RenderTargetUpdateMode = SubViewport.UpdateMode.Once;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Two seconds after the player is welcomed with an own ship, it targets the nearest other
    /// non-debris ship once. Setting 99 then stops it, even when no ship was found.
    /// </summary>
    void DemoMark(float dt)
    {
        if (!_demo || _demoT >= 99f || !Client.Welcomed || Client.MyShip == 0
            || !Client.Ships.TryGetValue(Client.MyShip, out ClientShip own)) return;
        _demoT += dt;
        if (_demoT < 2f) return;
        var pick = Client.Ships.Values
            .Where(s => s.Id != own.Id && !s.Debris)
            .OrderBy(s => s.Latest.Pos.DistanceSquaredTo(own.Latest.Pos))
            .FirstOrDefault();
        if (pick != null)
        {
            Client.SendAction(ActionKind.Target, pick.Id);
            Log.Info("holo", $"target hologram demo: marked {pick.Name} ({pick.Id})");
        }
        _demoT = 99f;
    }

    // Pure geometry (testable without a scene tree).
    // Grows with window height to keep readability; top-right by default with 20 px right
    // margin, 40 px top margin.
    public static Rect2 DefaultRect(Vector2 screen)
    {
        // Scale is screen height over 1080, but never below 0.6. At 1920x1080 this gives ui=1 and
        // s=240, so the rect is (1660, 40) with size 240x318; the 78 extra pixels hold the
        // read-out.
        float ui = Mathf.Max(screen.Y / 1080f, 0.6f);
        float s = 240f * ui;
        return new Rect2(screen.X - s - 20f * ui, 40f * ui, s, s + 78f * ui);
    }

    /// <summary>
    /// Computes a target rotation and eases the pivot toward it, so head or ship motion turns the
    /// model smoothly.
    /// </summary>
    void Orient(float dt)
    {
        if (_shownId == 0 || !Client.Ships.TryGetValue(_shownId, out ClientShip s)) return;
        Basis body = ShipBasis(_shownId) ?? new Basis(s.Latest.Rot);
        Quaternion q;
        if (ViewBasis() is Basis view)
        {
            // The inverse view basis times the body basis expresses the ship's attitude relative
            // to the viewer. An extra 0.3 rad tilt about X shows a little of its top.
            Basis world = new Basis(Vector3.Right, 0.3f)
                * (view.Orthonormalized().Inverse() * body.Orthonormalized());
            q = world.GetRotationQuaternion();
        }
        else // free spin fallback
        {
            // Without a view basis, the model yaws at 0.4 rad/s from the clock with a fixed 0.4
            // rad pitch.
            double t = Time.GetTicksMsec() / 1000.0;
            q = Basis.FromEuler(new Vector3(0.4f, (float)(t * 0.4), 0f), EulerOrder.Yxz).GetRotationQuaternion();
        }
        // At 15 Hz the slerp factor is `1/15*6 = 0.4` per tick. The first orientation after a new
        // ship snaps instead of easing.
        _rot = _rotInit ? _rot.Slerp(q.Normalized(), Mathf.Clamp(dt * 6f, 0f, 1f)).Normalized() : q.Normalized();
        _rotInit = true;
        _pivot.Basis = new Basis(_rot);
    }

    /// <summary>
    /// Lists the destroyed slots as "3,7," in the module dictionary's enumeration order; only
    /// destroyed slots contribute.
    /// </summary>
    static string AliveSig(ClientShip s)
    {
        var sb = new StringBuilder(s.Modules.Count * 3);
        foreach (var (slot, v) in s.Modules) if (v.Status == ModuleStatus.Destroyed) sb.Append(slot).Append(',');
        return sb.ToString();
    }

    /// <summary>
    /// Frees the visual and resets every per-ship cache, so the next lock builds from scratch.
    /// </summary>
    void Clear()
    {
        _visual?.QueueFree();
        _visual = null; _shownId = 0;
        _aliveSig = _hpSig = string.Empty;
        _mods.Clear();
        _dmg.Multimesh.InstanceCount = 0;
        _rotInit = false;
    }

    void Build(ClientShip s)
    {
        // Rebuilding the same ship keeps its current rotation; a different ship snaps to its new
        // orientation.
        bool spin = s.Id == _shownId; // same ship = rebuild of it: keep the spin
        _visual?.QueueFree();
        _shownId = s.Id;
        _aliveSig = AliveSig(s);
        // Clearing the signature guarantees `UpdateDamage` repaints on the next render tick.
        _hpSig = string.Empty; // new ship = repaint its boxes
        if (!spin) _rotInit = false;
        _visual = new ShipVisual
        {
            Name = "TargetVisual", MergeStatic = true, MergedRangeEnd = 0f,
            MergeSkipInterior = true, MergeAsync = !SyncBuild, SkinSync = SyncBuild,
        };
        _pivot.AddChild(_visual);
        // Destroyed modules are left out of the mesh, so dead structure disappears from the
        // hologram.
        _visual.Build(s.Bp, GameData.Modules,
            s.Modules.Where(kv => kv.Value.Status != ModuleStatus.Destroyed).Select(kv => kv.Key));
        // The visual is offset by `-_centre` so the pivot rotates the ship about its bounding-box
        // centre; the radius has a floor of 3.
        Aabb aabb = ShipGeometry.Bounds(s.Bp, GameData.Modules);
        _centre = aabb.GetCenter();
        _visual.Position = -_centre;
        _radius = Mathf.Max(aabb.Size.Length() * 0.5f, 3f);
        // The distance is radius / tan(half FOV) plus an 8% margin. Example: radius 10 and FOV 28°
        // give 10/0.2493*1.08, about 43.3.
        _cam.Position = new Vector3(0f, 0f, _radius / Mathf.Tan(Mathf.DegToRad(_cam.Fov * 0.5f)) * 1.08f);
        // The far plane reaches past the camera distance by three radii, so the whole sphere stays
        // in range.
        _cam.Far = _cam.Position.Z + _radius * 3f;
        _shell.Scale = Vector3.One * _radius * 1.12f;

        _mods.Clear();
        foreach (PlacedModule pm in s.Bp.Modules)
            if (GameData.Modules.TryGet(pm.ModuleId, out ModuleDefinition def))
            {
                Transform3D t = ShipGeometry.ModuleTransform(def, pm.Position, pm.Rotation);
                // Boxes sit slightly inside each module's extents.
                Vector3 size = ShipGeometry.Extents(def) * 0.94f;
                _mods.Add((pm.Slot, def, new Transform3D(t.Basis.Scaled(size), t.Origin - _centre)));
            }
        // Resetting both timers restarts the fast 0.5 s material cadence for the new visual.
        _matAge = 0f; _matT = 0f;
        ApplyHoloMaterials(_visual);
        // A zero timer makes the very next `_Process` render and paint damage.
        _renderT = 0f; // repaint boxes now
    }

    /// <summary>Override cull + proxy strip for EXISTING subtrees too (second hologram after
    /// the ship hangar already cached); re-applied periodically to catch deferred
    /// proxy instantiation. Cheap: only geometry instances get props touched.</summary>
    static void ApplyHoloMaterials(Node root)
    {
        foreach (Node n in root.FindChildren("*", ""))
        {
            if (n is GeometryInstance3D gi)
            {
                // Any geometry whose name contains "proxy", in any case, is hidden and skips the
                // material pass.
                if (n.Name.ToString().Contains("proxy", System.StringComparison.OrdinalIgnoreCase))
                {
                    gi.Visible = false; // tintable-proxy mesh: alpha rects = opaque black in the view
                    continue;
                }
                // Zero for both range bounds turns off visibility-range culling, so parts show at
                // the hologram camera's distance.
                gi.VisibilityRangeBegin = 0f;
                gi.VisibilityRangeEnd = 0f;
                gi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                gi.MaterialOverlay = null; // Zone highlight never leaks into the view
                // ONE hull material, no per-surface overrides: glTF surface names (Hull001, Glass,
                // Engine) are shared ACROSS ships — overriding by surface index would bleed
                // damaged colors into every ship using the same mesh.
                if (gi.MaterialOverride != _hullMat) gi.MaterialOverride = _hullMat;
            }
            else if (n is Light3D || n is Decal) ((Node3D)n).Visible = false;
        }
    }

    /// <summary>
    /// Each slot is bucketed into tenths of HP, with -1 for destroyed and -2 when the slot has no
    /// runtime entry. Example: 45 of 100 HP gives 4, so small changes inside a bucket skip the
    /// repaint.
    /// </summary>
    void UpdateDamage(ClientShip t)
    {
        var sb = new StringBuilder(_mods.Count * 3);
        foreach ((int slot, ModuleDefinition def, _) in _mods)
            sb.Append(t.Modules.TryGetValue(slot, out var v)
                ? v.Status == ModuleStatus.Destroyed ? -1 : (int)(v.Hp / Mathf.Max(def.MaxHp, 1f) * 10f)
                : -2).Append(',');
        string sig = sb.ToString();
        if (sig == _hpSig) return;
        _hpSig = sig;
        var marks = new List<(Transform3D Xf, Color Col)>();
        foreach ((int slot, ModuleDefinition def, Transform3D box) in _mods)
        {
            if (!t.Modules.TryGetValue(slot, out var v)) continue;
            // Destroyed modules get a faint red box, offline modules or those under 33% a strong
            // red one, and those under 75% amber. Healthier modules get no box.
            if (v.Status == ModuleStatus.Destroyed) marks.Add((box, new Color(UiTheme.Red, 0.28f)));
            else
            {
                float hp = v.Hp / Mathf.Max(def.MaxHp, 1f);
                if (v.Status == ModuleStatus.Offline || hp < 0.33f) marks.Add((box, new Color(UiTheme.Red, 0.95f)));
                else if (hp < 0.75f) marks.Add((box, new Color(UiTheme.Amber, 0.85f)));
            }
        }
        MultiMesh m = _dmg.Multimesh;
        // Setting `InstanceCount` resizes the buffer, and every instance is then written, so no
        // stale box remains.
        m.InstanceCount = marks.Count;
        for (int i = 0; i < marks.Count; i++) { m.SetInstanceTransform(i, marks[i].Xf); m.SetInstanceColor(i, marks[i].Col); }
    }

    /// <summary>
    /// Sums `MaxHp` and current HP over placed modules that have both a definition and a runtime
    /// entry; destroyed modules add 0 HP but keep their max.
    /// </summary>
    static (float Hp, float Max) Hull(ClientShip s)
    {
        float hp = 0f, max = 0f;
        foreach (PlacedModule pm in s.Bp.Modules)
            if (GameData.Modules.TryGet(pm.ModuleId, out ModuleDefinition def)
                && s.Modules.TryGetValue(pm.Slot, out var v))
            { max += def.MaxHp; hp += v.Status == ModuleStatus.Destroyed ? 0f : v.Hp; }
        return (hp, max);
    }

    string Badge(ClientShip t)
    {
        if (!_badge.TryGetValue(t.Id, out string b))
        {
            // A failure to compute the badge yields an empty string, which `_Draw` skips.
            try { b = ShipTierInfo.Of(t.Bp, GameData.Content).Badge; } catch (System.Exception) { b = string.Empty; }
            _badge[t.Id] = b;
        }
        return b;
    }

    // ------- 2-D readout (own CanvasItem, drawn in view pixel coords) -------
    public override void _Draw()
    {
        // Runs from the `QueueRedraw` in the render tick and draws in control-local pixels; the
        // image square is w by w.
        if (_shownId == 0 || !Client.Ships.TryGetValue(_shownId, out ClientShip t)) return;
        float ui = Mathf.Max(GetParentAreaSize().Y / 1080f, 0.6f);
        // Font sizes scale with the UI factor but never drop below 12.
        int Fs(float px) => System.Math.Max(Mathf.RoundToInt(px * ui), 12);
        Font mono = Widgets.Mono;
        Vector2 v = Size;
        float w = v.X;
        // Reticle corner ticks.
        Color frame = new(UiTheme.Blue, 0.45f);
        Color dim = new(UiTheme.Blue, 0.6f);
        float tick = 12f * ui;
        // Each corner gets one horizontal and one vertical tick pointing inward, framing the
        // square image.
        foreach ((Vector2 o, Vector2 hr, Vector2 vt) in new[] {
            (Vector2.Zero, Vector2.Right, Vector2.Down),
            (new Vector2(w, 0), Vector2.Left, Vector2.Down),
            (new Vector2(0, w), Vector2.Right, Vector2.Up),
            (new Vector2(w, w), Vector2.Left, Vector2.Up) })
        {
            DrawLine(o, o + hr * tick, frame, 1.2f);
            DrawLine(o, o + vt * tick, frame, 1.2f);
        }
        DrawString(mono, new Vector2(6f * ui, 15f * ui), RaidText.T("holo.target"), HorizontalAlignment.Left, -1, Fs(11f), dim);
        string badge = Badge(t);
        if (badge.Length > 0)
        {
            float bw = mono.GetStringSize(badge, HorizontalAlignment.Left, -1, Fs(11f)).X;
            DrawString(mono, new Vector2(w - bw - 6f * ui, 15f * ui), badge, HorizontalAlignment.Left, -1, Fs(11f), dim);
        }

        Color hc = t.Debris ? UiTheme.TextDim : t.Npc ? UiTheme.Red : UiTheme.Green;
        // The text rows start 16 px (scaled) below the image square.
        float y = w + 16f * ui;
        // Friend/NPC coding strip on the frame's left edge, same colour as the name.
        DrawRect(new Rect2(0, w + 2f * ui, 3f * ui, v.Y - w - 2f * ui), new(hc, 0.85f));
        DrawString(GetThemeDefaultFont(), new Vector2(8f * ui, y), t.Name, HorizontalAlignment.Left, w - 10f * ui, Fs(14f), hc);
        y += 17f * ui; // default-theme font advance at 14 = 17.07
        if (Client.Ships.TryGetValue(Client.MyShip, out ClientShip own))
        {
            float dist = own.Latest.Pos.DistanceTo(t.Latest.Pos);
            Vector3 rel = t.Latest.Vel - own.Latest.Vel;
            Vector3 radial = (t.Latest.Pos - own.Latest.Pos).Normalized();
            // Closing speed is minus the relative velocity along the line of sight, so a positive
            // value means the ships are approaching. A non-finite direction counts as 0.
            float closing = radial.IsFinite() ? -rel.Dot(radial) : 0f;
            // Example: 12345 m shows as "12.3 km" and 9876 m shows as "9876 m".
            string dk = dist >= 10000f ? $"{dist / 1000f:0.0} km" : $"{dist:0} m";
            DrawString(mono, new Vector2(8f * ui, y), $"RNG {dk}", HorizontalAlignment.Left, -1, Fs(12f), UiTheme.Text);
            // ▼ marks closing or steady, ▲ marks opening; the value is amber only while actually
            // closing.
            string closeText = $"{(closing >= 0f ? "▼" : "▲")}{Mathf.Abs(closing):0} m/s";
            float closeW = mono.GetStringSize(closeText, HorizontalAlignment.Left, -1, Fs(12f)).X;
            DrawString(mono, new Vector2(w - closeW - 4f * ui, y), closeText, HorizontalAlignment.Left, -1, Fs(12f),
                closing > 0f ? UiTheme.Amber : UiTheme.TextDim);
        }
        y += 16f * ui;
        (float hp, float max) = Hull(t);
        // A ship with no counted modules shows 0% rather than dividing by zero.
        float hf = max > 0f ? hp / max : 0f;
        Meter(new Vector2(8f * ui, y), w * 0.46f, ui, "HULL", hf, hf < 0.35f ? UiTheme.Red : UiTheme.Text, mono, Fs(12f));
        bool shieldUp = (t.Latest.Flags & 2) != 0;
        // Facings older than 60 s are ignored, leaving the shield meter unmeasured.
        float[] facing = _shieldSeen.TryGetValue(t.Id, out var seen)
            && Time.GetTicksMsec() - seen.At < 60000ul ? seen.Facing : null;
        // Shield down gives 0 and uses the down text. Shield up without data gives -1, a full dim
        // bar. Otherwise the value is the mean of the four facings.
        float shf = !shieldUp ? 0f : facing == null ? -1f : facing.Average();
        Meter(new Vector2(w * 0.52f, y), w * 0.36f, ui, "SHD", shf, UiTheme.Blue, mono, Fs(12f), shieldUp ? null : RaidText.T("holo.shd_down"));
        DrawFacings(new Vector2(w - 10f * ui, y - 4f * ui), 7f * ui, shieldUp, facing);
    }

    /// <summary>One stat row: label + value text over a 0..1 bar. Null text = percentage;
    /// a negative fraction = shield up but not measured (full dimmed bar).
    /// Caller supplies ui zoom and the shared monospace font.</summary>
    void Meter(Vector2 at, float w, float ui, string label, float frac, Color col, Font mono, int fs, string text = null)
    {
        DrawString(mono, at, $"{label} {text ?? (frac < 0f ? RaidText.T("holo.shd_up") : $"{frac * 100f:0}%")}",
            HorizontalAlignment.Left, -1, fs, col);
        Rect2 track = new(at + new Vector2(0f, 4f * ui), new Vector2(w, 3f * ui));
        DrawRect(track, new Color(1, 1, 1, 0.12f));
        // A negative fraction fills the whole track at 0.4 alpha; any other value is clamped to
        // 0..1.
        float fill = frac < 0f ? 1f : Mathf.Clamp(frac, 0f, 1f);
        DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * fill, track.Size.Y)),
            frac < 0f ? new Color(col, 0.4f) : col);
    }

    /// <summary>
    /// Draws four 76° arcs centred on up, right, down and left, since screen y points down. Down
    /// shields are dimmed and unmeasured ones are half-alpha blue. Below 25% is red; otherwise
    /// alpha scales, e.g. 0.6 gives 0.35+0.39 = 0.74.
    /// </summary>
    void DrawFacings(Vector2 c, float r, bool up, float[] facing)
    {
        for (int i = 0; i < 4; i++)
        {
            float a0 = Mathf.DegToRad(-90f + i * 90f - 38f), a1 = Mathf.DegToRad(-90f + i * 90f + 38f);
            float f = !up ? 0f : facing != null ? facing[i] : 1f;
            Color col = !up ? new Color(UiTheme.TextDim, 0.35f)
                : facing == null ? new Color(UiTheme.Blue, 0.5f)
                : f < 0.25f ? UiTheme.Red
                : new Color(UiTheme.Blue, 0.35f + 0.65f * f);
            DrawArc(c, r, a0, a1, 8, col, 2f, true);
        }
    }

    /// <summary>
    /// Created on first `_Ready` and never replaced, so every hologram instance uses these same
    /// materials.
    /// </summary>
    static ShaderMaterial _hullMat, _shellMat;
    static Shader _hullShader, _dmgShader;

    // Both surfaces unshaded pure emission: the sim ships bake shadows into vertex color
    // (a lit room reads near-black in the view) — no light on a holo should.
    const string HullCode = """
shader_type spatial;
render_mode unshaded, blend_mix, cull_back, depth_draw_always, shadows_disabled, fog_disabled;
uniform vec4 tint : source_color = vec4(0.42, 0.71, 1.0, 1.0);
uniform float alpha = 0.85;
uniform float rim_power = 2.0;
uniform float base = 0.16;
varying vec3 lpos;
void vertex() { lpos = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz; }
void fragment() {
    float fres = pow(1.0 - clamp(abs(dot(NORMAL, VIEW)), 0.0, 1.0), rim_power);
    float scan = 0.72 + 0.28 * step(0.5, fract(FRAGCOORD.y * 0.34));
    float sweep = smoothstep(0.0, 0.04, fract(lpos.y * 0.04 - TIME * 0.35)) * (1.0 - smoothstep(0.04, 0.09, fract(lpos.y * 0.04 - TIME * 0.35)));
    float flicker = 0.92 + 0.08 * sin(TIME * 29.0) * sin(TIME * 7.3);
    ALBEDO = tint.rgb * (0.45 + 1.5 * fres + 0.8 * sweep) * scan * flicker;
    ALPHA = clamp(alpha * (base + (1.0 - base) * fres + 0.35 * sweep) * scan, 0.0, 1.0);
}
""";

    /// <summary>
    /// Edges are found from the local box position: `e1` nears 1 only where two axes are near a
    /// face, so box edges glow while faces stay at 22% alpha, all pulsing slightly.
    /// </summary>
    const string DmgCode = """
shader_type spatial;
render_mode unshaded, blend_mix, cull_back, depth_test_disabled, depth_draw_never, shadows_disabled, fog_disabled;
varying vec3 box_pos;
void vertex() { box_pos = VERTEX; }
void fragment() {
    vec3 a = abs(box_pos) * 2.0;
    float e1 = max(max(min(a.x, a.y), min(a.y, a.z)), min(a.x, a.z));
    float edge = smoothstep(0.84, 0.97, e1);
    float pulse = 0.85 + 0.15 * sin(TIME * 6.0);
    ALBEDO = COLOR.rgb * (0.7 + 0.8 * edge) * pulse;
    ALPHA = clamp(COLOR.a * (0.22 + 0.78 * edge), 0.0, 1.0);
}
""";
}
