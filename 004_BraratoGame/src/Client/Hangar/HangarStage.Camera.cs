using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Brarato.Core.Ships;
using Brarato.Game.Client.Space;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class HangarStage : Node3D
{
    public Camera3D Camera { get; private set; } = null!;
    public Node3D? BuildRoot { get; private set; }
    public bool BuilderMode { get; set; }

    public override void _Ready()
    {
        SpaceEnvironment.Build(this, seed: 4242, brightness: 0.9f);
        Camera = new Camera3D { Name = "Camera", Fov = GameSettings.Fov, Near = 0.1f, Far = 20000f, Current = true };
        AddChild(Camera);
        BuildDeck();
        _preview = new ShipVisual { Name = "Preview" };
        AddChild(_preview);
        BuildRoot = new Node3D { Name = "Build" };
        AddChild(BuildRoot);
        BuildInspect();
        UpdateCamera(true);
        if (Args.Has("--cam-collide-test"))
            GetTree().CreateTimer(Args.GetFloat("--cam-collide-after", 5)).Timeout += () => { _ = CameraCollisionTest(); };
    }

    #region Collision proxies and raycasts

    /// Merged world box of every visible visual instance under root, depth-unlimited.
    /// Lights and decals skipped.
    static Aabb? SubtreeBox(Node3D root)
    {
        Aabb? box = null;
        void Add(Node n)
        {
            // Hidden nodes, lights and decals do not count.
            if (n is VisualInstance3D vi && vi is not Light3D && n is not Decal && vi.IsVisibleInTree())
            {
                // Rotated boxes are re-boxed in world space, which can enlarge them.
                var b = vi.GlobalTransform * vi.GetAabb();
                box = box == null ? b : box.Value.Merge(b);
            }
            foreach (Node c in n.GetChildren()) Add(c);
        }
        Add(root);
        // Null when nothing visible was found.
        return box;
    }

    /// Farthest t where the ray origin+t*dir is still inside / on the box.
    static float RayExit(Aabb b, Vector3 o, Vector3 dir)
    {
        float exit = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            // Axes the ray runs parallel to cannot bound the exit. A zero dir leaves
            // float.MaxValue.
            if (Mathf.Abs(dir[i]) < 1e-6f) continue;
            float plane = dir[i] > 0 ? b.End[i] : b.Position[i];
            exit = Mathf.Min(exit, (plane - o[i]) / dir[i]);
        }
        // A negative t means the origin lies past the exit plane; it is treated as 0.
        return Mathf.Max(exit, 0f);
    }

    /// Nearest t where the ray enters the box, null on miss.
    static float? RayEnter(Aabb b, Vector3 o, Vector3 dir)
    {
        // near starts at 0, so an origin inside the box returns 0 and boxes wholly behind the
        // origin miss.
        float near = 0f, far = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            // On a parallel axis the ray misses unless the origin already lies within that slab.
            if (Mathf.Abs(dir[i]) < 1e-6f) { if (o[i] < b.Position[i] || o[i] > b.End[i]) return null; continue; }
            float t1 = (b.Position[i] - o[i]) / dir[i], t2 = (b.End[i] - o[i]) / dir[i];
            near = Mathf.Max(near, Mathf.Min(t1, t2));
            far = Mathf.Min(far, Mathf.Max(t1, t2));
            if (near > far) return null;
        }
        return near;
    }

    /// <summary>
    /// Unit direction from the target to the camera. Yaw 0 and pitch 0 give (0,0,1); a negative
    /// pitch puts the camera above the target.
    /// </summary>
    static Vector3 OrbitDir(float yaw, float pitch) =>
        new(Mathf.Sin(yaw) * Mathf.Cos(pitch), -Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));

    Vector3 ClampTarget(Vector3 t)
    {
        // Keeps the pivot 1 m inside each wall. Only X is checked, so a bay under 2 m wide, or a
        // zero-sized one, leaves the target unclamped.
        var b = _bayBox.Grow(-1f);
        return b.Size.X > 0 ? t.Clamp(b.Position, b.End) : t;
    }

    /// Distance envelope along `dir`: `max` is where the ray leaves the bay while the target is inside it,
    /// `min` keeps the camera outside the grown ship box while the target sits within it.
    (float min, float max) DistanceLimits(Vector3 target, Vector3 dir)
    {
        if (_camDirty) RebuildCamCollision();
        // When the target is outside the bay there is no upper bound.
        float max = _bayBox.HasPoint(target) ? RayExit(_bayBox, target, dir) : float.MaxValue;
        float min = 0f;
        // Keeps a 2 m margin off the hull while the pivot sits inside the ship.
        if (ShipBox is Aabb sb && sb.Grow(2f).HasPoint(target))
            min = Mathf.Min(RayExit(sb.Grow(2f), target, dir), max);
        return (min, max);
    }

    /// Wanted distance clamped into the DistanceLimits envelope, then shortened to the first
    /// obstacle the orbit ray enters (outside builder mode).
    float ResolveDistance(Vector3 target, Vector3 dir, float want)
    {
        var (min, max) = DistanceLimits(target, dir);
        float dist = Mathf.Clamp(want, min, max);
        if (!BuilderMode) foreach (Aabb o in _camObstacles)
        {
            // Grown by CamRadius so the camera body, not just its centre point, stays clear.
            var g = o.Grow(CamRadius);
            // An obstacle that already contains the pivot would give t = 0 for every direction, so
            // it is ignored.
            if (g.HasPoint(target)) continue;
            // Floor of 0.3 keeps an obstacle right at the pivot from collapsing the camera onto
            // the target. An obstacle the ray has left again before `min` lies inside the ship's
            // margin, which the camera never enters, so it does not shorten the distance.
            if (RayEnter(g, target, dir) is float t && t < dist && RayExit(g, target, dir) > min) dist = Mathf.Max(t, 0.3f);
        }
        return dist;
    }

    /// Zoom eases on separate speeds per direction — out is slower so the pull-back reads as damped.
    float CollideDistance(Vector3 target, Vector3 dir, float want, bool snap, bool step = true)
    {
        var (min, max) = DistanceLimits(target, dir);
        float dist = ResolveDistance(target, dir, want);
        // A negative _collDist is the sentinel UpdateCamera sets on snap, so the first call after
        // a snap jumps straight to the resolved distance.
        if (snap || _collDist < 0f) { _collDist = dist; _collVel = 0f; }
        else if (step)
        {
            // Smooth time in seconds. Closing in (toward an obstacle) takes 0.07, so w = 2/0.07 ≈
            // 28.6; pulling back takes 0.18, so w ≈ 11.1.
            var wait = dist < _collDist ? 0.07f : 0.18f;
            // Critically damped step.
            float w = 2f / wait;
            // Rational approximation of exp(-w*dt), so the step stays stable at large frame times
            // without calling Exp.
            float wdt = w * _dt, decay = 1f / (1f + wdt + 0.48f * wdt * wdt + 0.235f * wdt * wdt * wdt);
            float change = _collDist - dist;
            float imp = (_collVel + w * change) * _dt;
            _collVel = (_collVel - w * imp) * decay;
            float next = dist + (change + imp) * decay;
            // The Min keeps the lower bound at or below max, so Clamp never gets its bounds
            // reversed.
            _collDist = Mathf.Clamp(next, Mathf.Min(min, max), max);
            if (_collDist != next) _collVel = 0f; // clamped: drop momentum so nothing overshoots
        }
        return _collDist;
    }

    /// Scripted orbit / zoom / pan sweep that checks the camera ends up at a valid position.
    /// With --cam-collide-test the process exits with the result; ends in ResetView.
    public async Task<(int failed, int total)> CameraCollisionTest()
    {
        int bad = 0, total = 0;
        void Send(InputEvent ev) => Input.ParseInputEvent(ev);
        // Waits the given number of process frames.
        async Task Frames(int n)
        {
            for (int i = 0; i < n; i++)
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        void Check(string label)
        {
            total++;
            // Besides being valid, the camera must stay more than 3.2 m from the pivot.
            if (CamValid(Camera.Position) && (Camera.GlobalTransform.Origin - Target).Length() > 3.2f) return;
            bad++;
            Log.Info("camtest", $"CAMTEST FAIL {label} cam={Camera.GlobalTransform.Origin} pivot={Target} collVel={_collVel}");
        }
        for (var yawStep = 0; yawStep < 12; yawStep++)
        {
            foreach (var pitchRel in new[] { -400f, -150f, 0f, 150f, 400f })
            {
                Send(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = true });
                // 87 px × 0.006 gives 0.522 rad of yaw, so 12 steps cover about one full turn.
                // ±400 px gives ±2.4 rad, which the ±1.5 pitch clamp limits.
                Send(new InputEventMouseMotion { Relative = new Vector2(87, pitchRel) });
                Send(new InputEventMouseButton { ButtonIndex = MouseButton.Right, Pressed = false });
                // 1.1^40 ≈ 45×, which drives the zoom to the 400 cap or the bay wall. The later
                // 0.9^60 ≈ 0.0018× hits the 3 m floor.
                for (var i = 0; i < 40; i++) Send(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });
                await Frames(12);
                Check($"zoom-out yaw#{yawStep} pitch{pitchRel}");
                for (var i = 0; i < 60; i++) Send(new InputEventMouseButton { ButtonIndex = MouseButton.WheelUp, Pressed = true });
                await Frames(12);
                Check($"zoom-in yaw#{yawStep} pitch{pitchRel}");
            }
        }
        foreach (var pan in new[] { new Vector2(4000, 0), new Vector2(-8000, 0), new Vector2(0, 4000), new Vector2(0, -8000) })
        {
            Send(new InputEventMouseButton { ButtonIndex = MouseButton.Middle, Pressed = true });
            // Split into 20 moves so each one passes through UpdateCamera's clamping.
            for (var i = 0; i < 20; i++) Send(new InputEventMouseMotion { Relative = pan / 20f });
            Send(new InputEventMouseButton { ButtonIndex = MouseButton.Middle, Pressed = false });
            for (var i = 0; i < 40; i++) Send(new InputEventMouseButton { ButtonIndex = MouseButton.WheelDown, Pressed = true });
            await Frames(30);
            Check($"pan {pan}");
        }
        string name = "camtest";
        Log.Info(name, $"CAMTEST {(bad == 0 ? "PASS" : "FAIL")} {total - bad}/{total} (builder={BuilderMode}, obstacles={_camObstacles.Count}, bay={_bayBox})");
        ResetView();
        // Exit code 0 on pass and 1 on any failure; the view is reset first.
        if (Args.Has("--cam-collide-test")) GetTree().Quit(bad == 0 ? 0 : 1);
        return (bad, total);
    }

    /// Valid camera spot: inside the bay, outside the ship box and (outside builder mode) clear of obstacles.
    bool CamValid(Vector3 p) =>
        _bayBox.Grow(0.05f).HasPoint(p) && (ShipBox is not Aabb sb || !sb.HasPoint(p)) &&
        (BuilderMode || !_camObstacles.Any(o => o.HasPoint(p)));

    /// Nudges pitch toward a safe angle until the resolved camera position is valid (bounded passes).
    void FixPitch()
    {
        for (int i = 0; i < 40; i++)
        {
            var dir = OrbitDir(Yaw, Pitch);
            var cam = Target + dir * ResolveDistance(Target, dir, Distance);
            if (CamValid(cam)) return;
            // At most 40 passes toward -0.35 (above the target). If none is valid, pitch stays at
            // the last value.
            Pitch = Mathf.MoveToward(Pitch, -0.35f, DeckTop);
        }
    }

    #endregion

    /// <summary>
    /// Points behind the camera return null, since unprojecting them gives a mirrored screen
    /// position.
    /// </summary>
    public Vector2? ScreenPos(Vector3 world)
    {
        if (Camera.IsPositionBehind(world)) return null;
        return Camera.UnprojectPosition(world);
    }

    // ---------- Camera framing ----------

    public void ShowShip(Blueprint? bp)
    {
        ClearInspect();
        // A null blueprint shows an empty ship and leaves the framing and the bay untouched.
        if (bp == null) { _preview.Build(new Blueprint(), GameData.Modules, null, true); _shown = null; return; }
        _preview.Build(bp, GameData.Modules, null, true);
        _shown = bp;
        var box = ShipGeometry.VisualBounds(bp, GameData.Modules);
        EnsureBay(box);
        _shownBox = box;
        // Makes the next DistanceLimits rebuild the collision data for the new ship.
        _camDirty = true;
        // This is the height of the ship's centre. The preview is moved so that centre lands here,
        // which puts the hull bottom at y = -11.5. For example, a ship 6 m tall gives -8.5.
        float visualBottom = -11.5f + box.Size.Y / 2f;
        var center = -box.GetCenter();
        _preview.Position = center + new Vector3(0, visualBottom, 0);
        BuildCradle(bp, box, visualBottom);
        _homeTarget = new Vector3(0, visualBottom - box.Size.Y * 0.1f, 0);

        // InvariantCulture keeps "." as the decimal mark in any locale. Malformed input throws.
        _homeYaw = Args.Get("--hangar-yaw") is string yaw ? float.Parse(yaw, CultureInfo.InvariantCulture) : -2.86f;

        // Distance that fits the ship's footprint into the frame, capped by bay depth; past the cap
        // the fov widens instead (up to 85°).
        var proj = box.Grow(1f);
        float footprint = proj.Size.Length() * 0.5f;
        float fov = GameSettings.Fov;
        // Distance at which the footprint fills 62% of the half view height. For example, a
        // footprint of 10 at 70° gives 10/(0.62·0.700) ≈ 23.
        float fit = footprint / (0.62f * Mathf.Tan(Mathf.DegToRad(fov) * 0.5f));
        // An 80 m deep bay gives 34 m; a 160 m bay gives 68 m.
        float fitCap = 34f * _bayDims.Z / 80f; // scale with bay depth — base bay keeps 34m
        if (fit > fitCap)
        {
            // Solves the same fit for fov at fitCap. The result is never narrower than the
            // setting.
            fov = Mathf.Clamp(2f * Mathf.RadToDeg(Mathf.Atan(footprint / (0.62f * fitCap))), fov, 85);
            fit = fitCap;
        }
        _homeFov = fov;

        // Bigger ships tilt up to 0.2 further. A footprint of 24 gives -0.28.
        _homePitch = Args.Get("--hangar-pitch") is string pit ? float.Parse(pit, CultureInfo.InvariantCulture) : -0.08f - Mathf.Clamp(footprint / 120f, 0f, 0.2f);
        _homeDist = Mathf.Clamp(fit, 8f, 220f);
        // Sine of the steepest pitch that keeps the camera below FloorY plus 22 m per 30 m of bay
        // height. The clamp keeps Asin's argument in its domain.
        float reach = (FloorY + 22f * _bayDims.Y / 30f - visualBottom) / _homeDist;
        if (Mathf.Sin(-_homePitch) > reach) _homePitch = -Mathf.Asin(Mathf.Clamp(reach, -0.15f, 1f));
        _homeTarget = new Vector3(0, visualBottom, 0);
        UpdateShowcase(footprint, visualBottom);
        ResetView(true);
    }

    /// Home pose; `snap` skips the easing (used on ship switches).
    public void ResetView(bool snap = false)
    {
        Camera.Fov = _homeFov;
        Target = _homeTarget;
        Yaw = _homeYaw;
        Pitch = _homePitch;
        Distance = _homeDist;
        // OR keeps an earlier pending snap alive; UpdateCamera clears it.
        _snap |= snap;
        UpdateCamera();
    }

    public void ShowPreview(bool visible) { _preview.Visible = visible; _cradle.Visible = visible; _hl.Visible = visible; }

    /// Focus an arbitrary box (the builder's fit, not the shown ship's size card).
    public void FrameBuilder(Aabb box, bool snap = true, bool keepAngles = false, float minDistance = 8f)
    {
        // A near-zero box frames the origin.
        Target = box.Size.LengthSquared() > 0.01f ? box.GetCenter() : Vector3.Zero;
        Camera.Fov = GameSettings.Fov;
        if (!keepAngles) { Yaw = -2.35f; Pitch = -0.45f; }
        // Half the diagonal, at least 2, fills 95% of the half view height, a tighter fit than
        // ShowShip's 62%.
        Distance = Mathf.Clamp(Mathf.Max(box.Size.Length() * 0.5f, 2f) / (0.95f * Mathf.Tan(Mathf.DegToRad(Camera.Fov) * 0.5f)), minDistance, 200);
        _snap |= snap;
        UpdateCamera();
    }

    /// Builder focus gets its own ground plane; the bay's floor, platform and dressing are hidden and
    /// the rest of the bay faded.
    public void SetBuildFocus(bool on)
    {
        // Created once and reused on later toggles.
        if (on && GetNodeOrNull("BuildFloor") == null)
            AddChild(new MeshInstance3D { Name = "BuildFloor", Mesh = new PlaneMesh { Size = new Vector2(400, 400) },
                Position = new Vector3(0, FloorY, 0), MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color("0a0e13"), Roughness = 1, Metallic = 0 } });
        if (GetNodeOrNull<Node3D>("BuildFloor") is Node3D bf) bf.Visible = on;
        // Hide the bay floor plates and everything below deck level, then the named dressing.
        if (GetNodeOrNull<Node3D>("Bay") is not Node3D bay) return;
        foreach (Node c in bay.GetChildren())
            if (c is Node3D n)
            {
                if (n.Name == "FloorPlates" || n.Position.Y < -14.5f) n.Visible = !on;
            }
        foreach (var pat in new[] { "hangar_deck*", "hangar_lift*", "hangar_edge_trim*", "hangar_bay_gate*", "hangar_service_drone*", "Dust", "GateShield" })
        foreach (Node d in bay.FindChildren(pat, recursive: true, owned: false))
            if (d is Node3D n) n.Visible = !on;
        // Fade touches descendants only; 0 makes them opaque again.
        Fade(bay, on ? 0.82f : 0f);
        BuildLighting(on);
    }

    /// Builder lighting preset: warm key, cool fill, rim and a camera-mounted headlight, fog off.
    /// Turning it on saves the current environment and lights once; turning it off restores them.
    void BuildLighting(bool on)
    {
        var env = GetNodeOrNull<WorldEnvironment>("Env")?.Environment;
        var sun = GetNodeOrNull<DirectionalLight3D>("Sun");
        var fill = GetNodeOrNull<DirectionalLight3D>("Fill");
        var rim = GetNodeOrNull<DirectionalLight3D>("Rim");
        if (env == null || sun == null || fill == null || rim == null) return;
        // The null check stops a repeated "on" from saving the builder preset over the real
        // values.
        if (on && _lightSave == null)
        {
            _lightSave = (env.BackgroundEnergyMultiplier, env.TonemapMode, env.TonemapExposure, env.GlowIntensity, env.GlowHdrThreshold, env.AmbientLightSkyContribution,
                          env.AmbientLightColor, env.AmbientLightEnergy, env.FogEnabled, sun.LightEnergy, sun.LightColor, fill.LightEnergy, fill.LightColor, rim.LightEnergy);
            env.BackgroundEnergyMultiplier = 0.3f;
            env.TonemapMode = Godot.Environment.ToneMapper.Filmic; // soft highlight shoulder, no hard clip
            env.TonemapExposure = 1.05f; env.TonemapWhite = 6f;
            env.GlowIntensity = 0.25f; env.GlowHdrThreshold = 3f; // hot HDR edges bloom, nothing lifted
            env.AmbientLightSkyContribution = 0.2f; env.AmbientLightColor = new Color(0.42f, 0.45f, 0.5f);
            env.AmbientLightEnergy = 1.1f; // shadow fill
            env.FogEnabled = false;
            sun.LightEnergy = 1.35f; sun.LightColor = new Color(1.0f, 0.97f, 0.93f); // warm key
            fill.LightEnergy = 0.75f; fill.LightColor = new Color(0.78f, 0.83f, 0.9f); // cool shadow side
            rim.LightEnergy = 0.8f;
            _head ??= new DirectionalLight3D { Name = "BuildHeadlight", LightEnergy = 0.45f, LightColor = new Color(0.95f, 0.97f, 1), LightSpecular = 0.3f, ShadowEnabled = false };
            // As a child of the camera, the directional light always shines along the view.
            if (_head.GetParent() == null) Camera.AddChild(_head);
            _head.Visible = true;
        }
        else if (!on && _lightSave is { } s)
        {
            var (bgEnergy, mode, exposure, glow, glowThr, skyContrib, ambCol, ambEnergy, fog, sunEnergy, sunCol, fillEnergy, fillCol, rimEnergy) = s;
            env.BackgroundEnergyMultiplier = bgEnergy;
            env.TonemapMode = mode; env.TonemapExposure = exposure;
            env.GlowIntensity = glow; env.GlowHdrThreshold = glowThr;
            env.AmbientLightSkyContribution = skyContrib; env.AmbientLightColor = ambCol;
            env.AmbientLightEnergy = ambEnergy; env.FogEnabled = fog;
            sun.LightEnergy = sunEnergy; sun.LightColor = sunCol;
            fill.LightEnergy = fillEnergy; fill.LightColor = fillCol;
            rim.LightEnergy = rimEnergy;
            // The headlight is kept and only hidden, so the next "on" reuses it.
            if (_head != null) _head.Visible = false;
            _lightSave = null;
        }
    }
    static void Fade(Node n, float t)
    {
        foreach (Node c in n.GetChildren())
        {
            if (c is GeometryInstance3D gi) gi.Transparency = t;
            Fade(c, t);
        }
    }

    /// Stores the UI panel insets; _Process eases the camera's horizontal shift away from them.
    public void SetInsets(float left, float right, float width)
    {
        // The floor of 1 keeps the division in _Process finite.
        _insetL = left; _insetR = right; _insetW = Mathf.Max(width, 1f);
    }

    /// Clamps the wanted orbit into the bay and applies it; a pending snap makes the eased values jump to it.
    public void UpdateCamera(bool clampDistance = true)
    {
        Pitch = Mathf.Clamp(Pitch, -1.5f, 1.5f);
        Distance = Mathf.Clamp(Distance, 3f, 400f);
        Target = ClampTarget(Target);
        var (rayMin, rayMax) = DistanceLimits(Target, OrbitDir(Yaw, Pitch));
        // Orbit skips this clamp so sweeping past a wall does not permanently shorten the wanted
        // distance; CollideDistance still limits what is shown.
        if (clampDistance) Distance = Mathf.Clamp(Distance, Mathf.Min(rayMin, rayMax), rayMax);
        FixPitch();
        // A -1 distance makes CollideDistance snap on this Apply.
        if (_snap) { _cTarget = Target; _cYaw = Yaw; _cPitch = Pitch; _cDist = Distance; _snap = false; _collDist = -1f; }
        Apply(false);
    }

    void Apply(bool step = true)
    {
        var dir = OrbitDir(_cYaw, _cPitch);
        float d = CollideDistance(_cTarget, dir, _cDist, snap: false, step);
        var wanted = _cTarget + dir * d;
        // Never present a position that fails CamValid: hold the last valid one instead.
        if (!CamValid(wanted) && _lastValidCam is Vector3 held) { wanted = held; d = wanted.DistanceTo(_cTarget); }
        else _lastValidCam = wanted;
        Camera.Position = wanted;
        Camera.LookAt(_cTarget, Vector3.Up);

        // Panel overlap shifts the composition sideways through the camera's horizontal offset.
        var vp = GetViewport().GetVisibleRect().Size;
        // Half view width at distance d, with 16:9 used while the viewport has no height.
        float aspect = vp.Y > 0 ? vp.X / vp.Y : 16f / 9f, viewH = d * Mathf.Tan(Mathf.DegToRad(Camera.Fov) * 0.5f) * aspect;
        Camera.HOffset = -_shiftFrac * viewH;
    }

    public override void _Process(double delta)
    {
        _dt = (float)delta;
        // Frame-rate independent easing. At 60 fps t ≈ 0.18 per frame.
        float t = 1 - Mathf.Exp(-12f * (float)delta);
        // Builder: full panel overlap shift; hangar: damped to 45%.
        float want = (_insetL - _insetR) * 0.5f / (_insetW * 0.5f) * (BuilderMode ? 1f : 0.45f);
        _shiftFrac = Mathf.Lerp(_shiftFrac, want, t);
        _cTarget = _cTarget.Lerp(Target, t);
        // LerpAngle takes the short way around the wrap.
        _cYaw = Mathf.LerpAngle(_cYaw, Yaw, t);
        _cPitch = Mathf.Lerp(_cPitch, Pitch, t);
        _cDist = Mathf.Lerp(_cDist, Distance, t);
        Apply();
        ProcessInspect();
        AnimateBay(delta);
        AnimateWorkshop(delta);
        PerfLog(delta);
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Outside builder mode, inspect handling gets first claim on input.
        if (!BuilderMode && Inspect && InspectInput(e)) return;
        switch (e)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Right } mb:
                _orbiting = mb.Pressed; break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Middle } mb:
                _panning = mb.Pressed; break;
            // Ctrl and Shift wheel are left to other handlers.
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp, Pressed: true } wu when !wu.CtrlPressed && !wu.ShiftPressed:
                Distance *= 0.9f; UpdateCamera(); break;
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown, Pressed: true } wd when !wd.CtrlPressed && !wd.ShiftPressed:
                Distance *= 1.1f; UpdateCamera(); break;
            case InputEventMouseMotion mm when _orbiting:
                Orbit(mm.Relative); break;
            case InputEventMouseMotion mm when _panning:
                Pan(mm.Relative); break;
            // Echo is ignored so holding the key does not repeat the reset.
            case InputEventKey { Pressed: true, Echo: false } k when !BuilderMode && (k.Keycode == Key.F || k.Keycode == Key.Home):
                ResetView(); break;
        }
    }

    void Orbit(Vector2 rel) { Yaw -= rel.X * 0.006f; Pitch -= rel.Y * 0.006f; UpdateCamera(clampDistance: false); }

    void Pan(Vector2 rel)
    {
        var basis = Camera.GlobalBasis;
        // Pan speed scales with distance: at 20 m, 1 px moves the target 0.03 m.
        float scale = Distance * 0.0015f;
        // Signs make the scene follow the cursor on both axes.
        Target += (-basis.X * rel.X + basis.Y * rel.Y) * scale;
        UpdateCamera();
    }

    public (Vector3 origin, Vector3 dir) Ray(Vector2 screen) => (Camera.ProjectRayOrigin(screen), Camera.ProjectRayNormal(screen));
}
