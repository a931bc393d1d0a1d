using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid.Interior;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Client.Space;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// Client side of a raid: ship nodes, camera, HUD, notices, turret aim and
/// combat/interaction sound hooks.
/// </summary>
public partial class RaidSession : Node3D, IScreenFeedSource
{
    public static RaidSession Current { get; private set; }
    public Camera3D Cam { get; private set; }
    public RaidWorldView World { get; private set; }
    public ViewMode Mode { get; private set; } = ViewMode.Pilot;
    public CrewStation Station { get; private set; }
    public RaidWorldLayout Layout { get; private set; }

    /// <summary>Marks the ship nearest the reticle (in pilot mode), otherwise the aimed ship.</summary>
    internal bool MarkUnderReticle()
    {
        // Outside pilot mode the search below is skipped whenever the aimed ship is set, so the
        // aimed ship wins there.
        int want = Mode == ViewMode.Pilot ? 0 : AimShip;
        if (want == 0)
        {
            // look toward the nearest projected marker within a 6° cone
            var vp = GetViewport().GetVisibleRect().Size / 2; float best = Mathf.Tan(Mathf.DegToRad(6)) / Mathf.Tan(Mathf.DegToRad(Cam.Fov * .5f)) * vp.Y;
            foreach (var (id, _) in ShipNodes)
            {
                // The own ship, ships with no state and debris are never candidates.
                var s = id; if (s == C.MyShip || !C.Ships.TryGetValue(s, out var o) || o.Debris) continue;
                var py = ShipNodes[s].Transform * o.Com;
                // Points behind the camera still unproject to a screen position, so without this
                // check a ship behind the player could win.
                if (Cam.IsPositionBehind(py)) continue;
                float d = Cam.UnprojectPosition(py).DistanceTo(vp);
                if (d < best) { best = d; want = s; }
            }
        }
        // In pilot mode this fallback runs only when no marker was inside the cone.
        if (want == 0) want = AimShip; // otherwise fall back to the aimed ship
        // Nothing is sent when nothing was found or the ship is already the lock target, so the
        // sound is not repeated.
        if (want == 0 || want == C.Own.Lock) return false;
        C.SendAction(ActionKind.Mark, want); GameAssets.Play2D(this, "ui_target_lock");
        return true;
    }

    /// <summary>
    /// The missile key: while a lock is still building it only gives
    /// "wait for lock" feedback.
    /// </summary>
    internal void MissileTrigger()
    {
        var g = C.Gun;
        // This method never fires. Feedback plays only with a valid gun, missiles left, a lock
        // target and LockState other than 2.
        if (!g.Valid || g.Missiles <= 0 || g.LockState == 2 || C.Own.Lock == 0) return;
        GameAssets.Play2D(this, "ui_deny", -10);
        Notice(RaidText.T("gun.lock_wait"), true);
    }

    /// <summary>
    /// A missile lit its motor: ignition flashes, the fire sound event and
    /// the own-shot marker.
    /// </summary>
    internal void MissileIgnited(int owner, Vector3 pos, Vector3 heading)
    {
        // Both flashes sit behind the missile along its heading, so they read as exhaust. The
        // second one is farther back, larger and orange.
        Flash(pos - heading * 2.5f, 7f, new Color(1f, .78f, .5f));
        Flash(pos - heading * 3.5f, 13f, new Color(1f, .58f, .26f), .32f);
        // Kind 1 makes RaiseFire pick a guided weapon, so the 400 speed does not affect which
        // weapon is matched.
        RaiseFire(owner, 1, pos, heading * 400f);
        GameAssets.Play3D(this, "missile_fire", pos, owner == C.MyShip ? -3 : -5);
        // Own-shot marker for 0.6.
        if (owner == C.MyShip) _lastOwnShot = .6f;
    }
    internal void RequestNoise()
    {
        // The player is refused on this side only when the gun state is valid. Otherwise the
        // request still goes to the server.
        if (C.Gun.Valid && C.Gun.NoiseCharges <= 0) { Notice(RaidText.T("gun.noise_empty")); return; }
        C.SendAction(ActionKind.Noise);
    }

    /// <summary>
    /// What the server decided for a shot. Only the player's own hits on
    /// other ships go to the HUD.
    /// </summary>
    public void OnHitResult(int shooter, int target, HitResultKind kind, float damage, int slot, Vector3 point, bool fromArmor = true)
    {
        // This is set for any hit with fromArmor, including hits that do not involve the player.
        if (fromArmor) _armorFeed = true;
        if (shooter != C.MyShip || target == C.MyShip) return;
        _hud.AddHitResult(kind, damage, point);
    }

    /// <summary>
    /// Each turret slews its own limited pan/tilt onto the same world point:
    /// the player's guidance point if they have one, otherwise where the
    /// ship is aiming. Clamped to the mount's arc, so an unreachable point
    /// still shows the turret missing.
    /// </summary>
    void AimShipTurrets(ShipNode n, float dt)
    {
        var s = n.Ship; bool own = s.Id == C.MyShip;
        var com = n.Transform * s.Com;
        // Vector3.Zero means no aim. Aim vectors with a squared length of .5 or less are treated
        // as none so they are never normalized.
        var fireP = own && AimValid && GunControlActive ? AimPoint
            : s.Latest.Aim.LengthSquared() > .5f ? com + s.Latest.Aim.Normalized() * 1200f : Vector3.Zero;
        if (fireP == Vector3.Zero) return;
        // Orthonormalizing first removes scale, so the inverse is a pure rotation.
        var bInv = n.Transform.Basis.Orthonormalized().Inverse(); // world -> ship
        foreach (var t in n.Visual.Turrets)
        {
            if (!t.Holder.Visible) continue;
            var wd = WeaponAt(s, t.Slot); if (wd == null) continue;
            var mountNode = t.Yaw.GetParentNode3D() ?? t.Holder;   // first authored pivot node
            // Mount orientation relative to the ship. GlobalBasis only exists inside the tree, so
            // outside it the holder's local basis is used instead.
            var bMount = (t.Yaw.IsInsideTree() && n.Visual.IsInsideTree())
                ? n.Visual.GlobalBasis.Orthonormalized().Inverse() * mountNode.GlobalBasis.Orthonormalized() : t.Holder.Basis;
            var mount = t.Holder.IsInsideTree()
                ? t.Holder.GlobalPosition : n.Transform * t.Holder.Position;
            var aim = bInv * (fireP - mount);
            // Within 1 unit of the mount the direction is unstable, so the turret is left as it
            // is.
            if (aim.LengthSquared() < 1) continue;
            var local = (bMount.Inverse() * aim).Normalized();
            // The -X/-Z order makes yaw 0 point down local -Z, the forward axis.
            float yaw = Mathf.Clamp(Mathf.Atan2(-local.X, -local.Z), -t.Arc, t.Arc);
            // Tilt is limited to 0.2 rad down and at most 1.4 rad (or the arc, if smaller) up.
            float pitch = Mathf.Clamp(Mathf.Atan2(local.Y, new Vector2(local.X, local.Z).Length()), -.2f, Mathf.Min(t.Arc, 1.4f));
            // Only near-full-circle turrets take the short way round. For example, cy 3.0 and yaw
            // -3.0 gives a raw step of -6.0 but a wrapped step of about 0.28. Limited arcs must
            // not wrap, or they would swing through the blocked back sector.
            float cy = t.Yaw.Rotation.Y, dy = t.Arc >= Mathf.Pi - .01f ? Mathf.Wrap(yaw - cy, -Mathf.Pi, Mathf.Pi) : yaw - cy;
            // Rates are in degrees per second, so this is the most the turret may turn this frame.
            float ry = Mathf.DegToRad(Gunnery.TraverseRate(wd)) * dt, rp = Mathf.DegToRad(Gunnery.ElevationRate(wd)) * dt;
            t.Yaw.Rotation = new Vector3(t.Yaw.Rotation.X, cy + Mathf.Clamp(dy, -ry, ry), t.Yaw.Rotation.Z);
            if (t.Pitch != null) { float cp = t.Pitch.Rotation.X; t.Pitch.Rotation = new Vector3(cp + Mathf.Clamp(pitch - cp, -rp, rp), t.Pitch.Rotation.Y, t.Pitch.Rotation.Z); }
        }
    }

    /// <summary>
    /// Dev: with --gun-shots=DIR, walks a fixed gunnery sequence in pilot
    /// mode against the nearest NPC (orbit camera, mark and lead, zoom,
    /// missile lock, incoming missile), saves a screenshot at each step and
    /// quits. Opt-in.
    /// </summary>
    void DevGunShots(float dt)
    {
        var outDir = Args.Get("--gun-shots");
        if (outDir == null || Mode != ViewMode.Pilot) return;
        _shotT += dt;
        Directory.CreateDirectory(outDir);
        var tgt = C.Ships.Values.Where(s => s.Npc && !s.Debris).OrderBy(s => (s.Latest.Pos - ShipGeometry.V(C.Predicted.Position)).LengthSquared()).FirstOrDefault();
        void Shot(string name)
        {
            GetViewport().GetTexture().GetImage().SavePng(Path.Combine(outDir, name));
            _shotStep++;
        }

        // from step 1 on: look straight at the target's lead point
        if (_shotStep >= 1 && tgt != null && ShipNodes.TryGetValue(C.MyShip, out var mine) && ShipNodes.TryGetValue(tgt.Id, out var tn))
        {
            var mp = mine.Transform * mine.Ship.Com;
            // Aims at the lead marker when there is one, otherwise at the target's centre of mass
            // plus 0.6 s of its velocity.
            var to = LeadGhost(out var gp, out _) ? gp - mp : tn.Transform * tgt.Com + tgt.Latest.Vel * .6f - mp;
            var look = to.Normalized(); _steerLook = (RefBasis().Inverse() * look).Normalized(); _orbitLook = _steerLook; _orbitInit = true;
        }
        // dev framing: nudge the orbit camera before the first shot
        else if (_shotStep == 0 && _shotT > 3f && _shotT < 4.5f) CameraMouse(new Vector2(-6f, 1.5f), true);

        switch (_shotStep)
        {
            case 0: if (_shotT > 5f) Shot("01_orbit_camera.png"); break;
            // The Mark action is resent every frame until the lock shows up. The shot waits until
            // 8.5 s.
            case 1: if (_shotT > 6f && C.Own.Lock == 0 && tgt != null) C.SendAction(ActionKind.Mark, tgt.Id);
                    else if (_shotT > 8.5f && C.Own.Lock != 0) Shot("02_marked_lead.png"); break;
            case 2: _devZoom = true;
                     if (ZoomT >= 1f && _shotT > 10.5f) { Shot("03_zoom.png"); _devZoom = false; } break;
            // && binds tighter than ||, so this reads as (lock complete after 12 s) or the 24 s
            // timeout.
            case 3: if (C.Gun.LockState == 2 && _shotT > 12 || _shotT > 24f) Shot("04_missile_lock.png"); break;
            // Because of short-circuiting, _incomingSeen only grows while a missile is incoming,
            // so one must be seen for 0.4 s. The 48 s timeout shoots regardless.
            case 4: if (C.Gun.Incoming.Count > 0 && (_incomingSeen += dt) > .4f && _shotT > 14 || _shotT > 48f) Shot("05_incoming_missile.png"); break;
            case 5: GetTree().Quit(0); break;
        }
    }

    /// <summary>
    /// Dev: with --missile-shots=DIR, follows one real missile launch and
    /// saves a screenshot at fixed times after it (drop, ignition, boost,
    /// sustain, impact, trail), then quits. Opt-in.
    /// </summary>
    void DevMissileShots(float dt)
    {
        var outDir = Args.Get("--missile-shots");
        if (outDir == null || Mode != ViewMode.Pilot) return;
        _mslShotT += dt;
        Directory.CreateDirectory(outDir);
        var mv = GetNodeOrNull<MissileView>("MissileView");
        void Shot(string name)
        {
            ((Texture2D)GetViewport().GetTexture()).GetImage().SavePng(Path.Combine(outDir, name));
            Log.Info("gun", $"MISSILE SHOT {name} t={_mslSinceLaunch:0.00} live={mv?.LiveCount} ignitions={mv?.Ignitions} puffs={mv?.PuffsEmitted} states={C.Missiles.StatesReceived}");
            _mslShotStep++;
        }

        // A yaw off the bow and up, so the launch is not hidden behind the hull.
        if (_mslShotT > 2f && _mslShotT < 2.8f) CameraMouse(new Vector2(-5f, 1.2f), true);
        // start the clock on the first launch
        if (_mslSinceLaunch < 0 && C.Missiles.Launches > 0 && _mslShotT > 5f) _mslSinceLaunch = 0;
        else if (_mslSinceLaunch >= 0) _mslSinceLaunch += dt;
        // Times must rise, and this array must stay the same length as names, because both are
        // indexed by _mslShotStep.
        float[] at = { .20f, .58f, 1.40f, 2.80f, 3.95f, 4.60f };
        string[] names = { "01_drop.png", "02_ignition.png", "03_boost_trail_zoom.png", "04_sustain_flight_zoom.png", "05_impact_zoom.png", "06_trail_after.png" };
        // Zoom is on only for the boost, sustain and impact shots, once 0.8 s have passed.
        _devZoom = _mslSinceLaunch > .8f && _mslShotStep >= 2 && _mslShotStep <= 4; // zoom for the flight shots
        // At most one shot per frame. A shot whose time has already passed is taken on the next
        // frame.
        if (_mslSinceLaunch >= 0 && _mslShotStep < at.Length && _mslSinceLaunch >= at[_mslShotStep])
            Shot(names[_mslShotStep]);
        else if (_mslShotStep >= at.Length || _mslShotT > 40f)
            GetTree().Quit(0); // done, or no launch in time
    }
    public event Action<CombatAudioEvent> CombatAudio;
    /// <summary>A console or the EVA loop did something worth a sound</summary>
    public event Action<InteractionSound, Vector3> Interaction;
    public float LockProgress { get; private set; }
    public bool Targeted => C.Own.TargetedBy > 0;
    public bool ProximityWarning { get; private set; }
    void RaiseInteraction(InteractionSound s, Vector3 at) { Interaction?.Invoke(s, at); }
    void UpdateAudioHooks(float dt)
    {
        var o = C.Own;
        if (o.Lock != _audioLock) { _audioLock = o.Lock; LockProgress = 0; }
        // Progress ramps from 0 to 1 over 1.2 s and restarts whenever the lock target changes.
        LockProgress = _audioLock == 0 ? 0 : Mathf.Min(1f, LockProgress + dt / 1.2f);

        var eye = EyeWorld();
        // Compares on or off, not ids, so switching directly between two tractor targets makes no
        // sound.
        if ((o.Tractor != 0) != (_audioTractor != 0))
            RaiseInteraction(o.Tractor != 0 ? InteractionSound.TractorOn : InteractionSound.TractorOff, eye);
        _audioTractor = o.Tractor;
        if (LootOpen != _audioLoot)
            RaiseInteraction(LootOpen ? InteractionSound.LootOpen : InteractionSound.LootClose, eye);
        _audioLoot = LootOpen;

        _proxT -= dt;
        // Re-evaluated every 0.25 s, not every frame.
        if (_proxT <= 0) { _proxT = .25; ProximityWarning = ComputeProximity(); }
    }

    /// <summary>
    /// True when an asteroid lies within about three seconds of travel
    /// along the own ship's velocity.
    /// </summary>
    bool ComputeProximity()
    {
        if (!C.Ships.TryGetValue(C.MyShip, out var s) || World == null) return false;
        var pos = s.Latest.Pos; var vel = s.Latest.Vel;
        float speed = vel.Length();
        // Below 5 units/s nothing counts as closing.
        if (speed < 5f) return false;
        float reach = speed * 3f;                              // seconds of closing
        var dir = vel / speed;
        foreach (var a in World.Layout.Asteroids)
        {
            var to = a.Pos - pos;
            float along = to.Dot(dir);
            // Only asteroids ahead are checked, within reach plus their radius. For example, at
            // 100 units/s the reach is 300, so a radius-50 asteroid counts up to 350 ahead.
            if (along <= 0 || along >= reach + a.Radius) continue;
            // Its sideways distance from the velocity line must be under radius + 25.
            if ((to - dir * along).Length() < a.Radius + 25) return true;
        }
        return false;
    }

    /// <summary>
    /// Fire sound event. Picks the firing weapon from the ship's modules:
    /// a guided one for missiles, otherwise the closest projectile speed.
    /// </summary>
    void RaiseFire(int shipId, byte kind, Vector3 from, Vector3 velOrTo)
    {
        if (CombatAudio == null || !C.Ships.TryGetValue(shipId, out var s)) return;
        WeaponDefinition wd = null;
        // The shooter's own velocity is subtracted so the result can be compared with the weapon's
        // projectile speed.
        float speed = (velOrTo - s.Latest.Vel).Length();
        float best = float.MaxValue;
        foreach (var m in s.Bp.Modules)
        {
            if (!GameData.Modules.TryGet(m.ModuleId, out var md) || md.WeaponId == null) continue;
            if (!GameData.Content.Weapons.TryGetValue(md.WeaponId, out var weapon)) continue;
            bool guided = weapon.Guidance == WeaponGuidance.Guided;
            // For missiles the first guided weapon wins, since ties never replace it. Otherwise
            // unguided weapons are matched by speed, and a guided one is chosen only when no
            // unguided weapon exists.
            float d = kind == 1 ? (guided ? 0 : 1e6f) : (guided ? 1e6f : Mathf.Abs(weapon.ProjectileSpeed - speed));
            if (d < best) { best = d; wd = weapon; }
        }
        // With no match, the weapon id and class are both null.
        CombatAudio(new CombatAudioEvent(CombatSound.Fire, from, wd?.Id, WeaponClass(wd), HitLayer.None, ExplosionSize.Small, shipId == C.MyShip));
    }
    /// <summary>
    /// Hit sound event, with the layer the round struck: shield, armor
    /// or hull.
    /// </summary>
    void RaiseHit(int shipId, int slot, Vector3 point)
    {
        if (CombatAudio == null) return;
        var layer = HitLayer.Hull;
        if (C.Ships.TryGetValue(shipId, out var s))
        {
            // The own ship uses the live shield value. Other ships use bit value 2 of their flags.
            bool shield = shipId == C.MyShip ? C.Own.Shield > 0 : (s.Latest.Flags & 2) != 0;
            var m = s.Bp.Modules.FirstOrDefault(m => m.Slot == slot);
            var md = m != null ? GameData.Modules.TryGet(m.ModuleId, out var d) ? d : null : null;
            // A shield takes priority, so armor is reported only when no shield is up.
            layer = shield ? HitLayer.Shield : md != null && md.Category == ModuleCategory.Armor ? HitLayer.Armor : HitLayer.Hull;
        }
        CombatAudio(new CombatAudioEvent(CombatSound.Hit, point, null, "", layer, ExplosionSize.Small, shipId == C.MyShip));
    }
    void RaiseExplosion(ShipNode n)
    {
        int mods = n.Ship.Bp.Modules.Count;
        // Fewer than 8 modules is small, 8–79 is medium, and 80 or more is large.
        var size = mods < 8 ? ExplosionSize.Small : mods < 80 ? ExplosionSize.Medium : ExplosionSize.Large;
        CombatAudio?.Invoke(new CombatAudioEvent(CombatSound.Explosion, n.GlobalPosition, null, null, HitLayer.None, size, n.Ship.Id == C.MyShip));
    }
    /// <summary>Weapon class from the weapon's own data</summary>
    static string WeaponClass(WeaponDefinition wd)
    {
        if (wd == null) return null;
        var id = (wd.Id + " " + wd.Name).ToLowerInvariant();
        // Heavy by name, or by damage of 60 or more.
        bool heavy = id.Contains("heavy") || wd.Damage >= 60;
        if (wd.Guidance != WeaponGuidance.Guided && !id.Contains("missile") && !id.Contains("torpedo"))
            return id.Contains("laser") || id.Contains("beam") || wd.ProjectileSpeed <= 0 ? (heavy ? "heavy_laser" : "laser") : (heavy ? "heavy_cannon" : "autocannon");
        return "missile";
    }
    public override void _Ready()
    {
        Current = this;
        Cam = new Camera3D { Fov = GameSettings.Fov, Near = CamLagSeconds, Far = 60000, Current = true }; AddChild(Cam); _camFill = new DirectionalLight3D { Name = "CamFill", LightEnergy = .45f, LightColor = new Color(.85f, .9f, 1f), ShadowEnabled = false, LightSpecular = .3f }; AddChild(_camFill);
        _hud = new RaidHud { Session = this, Name = "RaidHud" };
        ClientApp.Instance.UiRoot.AddChild(_hud); _hud.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _evaBody = new Node3D { Name = "EvaBody" }; AddChild(_evaBody);
        AddChild(new SystemsView { Session = this, Name = "SystemsView" });
        AddChild(new InteriorDamageView { Session = this, Name = "InteriorDamageView" });
        C.WelcomeReceived += OnWelcome;
        // A respawn under the same id frees the old node first, so each id has exactly one node.
        // Consoles are added only for the own ship.
        C.ShipSpawned += s => { if (ShipNodes.Remove(s.Id, out var old)) old.QueueFree(); var n = new ShipNode { Ship = s, Name = $"Ship{s.Id}", OwnShip = s.Id == C.MyShip }; AddChild(n); ShipNodes[s.Id] = n; Place(n); if (s.Id == C.MyShip) foreach (var seat in s.Interior.Seats) n.AddChild(new ConsoleScreen { Session = this, Seat = seat, Name = $"Console{seat.Slot}" }); };
        // The node is removed from the map before the effects play. It uses its last position and
        // velocity.
        C.ShipRemoved += (id, explode) => { if (ShipNodes.Remove(id, out var n)) { if (explode) { RaiseExplosion(n); Flash(n.GlobalPosition, 40f, new Color(1f, .6f, .2f), 1.2f); Flash(n.GlobalPosition + new Vector3(4, 2, 0), 25f, new Color(1f, .9f, .6f), .5f); Debris(n.GlobalPosition, n.Ship.Latest.Vel, n.Ship.Bp.Modules.Count); GameAssets.Play3D(this, "explosion_large", n.GlobalPosition); } n.QueueFree(); } };
        C.ModulesChanged += s => { if (ShipNodes.TryGetValue(s.Id, out var n)) n.Rebuild(); };
        C.Fired += OnFire;
        AddChild(new MissileView { Session = this });
        C.Hit += OnHit;
        C.NoticeReceived += t => Notice(t);
        C.Ended += OnEnded; C.ShipArrived += s => _pendingArrivals.Add(s.Id);
        C.Net.Disconnected += reason => { if (!_ended) Notice("Connection lost: " + reason); };
        // Without an assignment the session returns before connecting and before capturing the
        // mouse.
        if (Host.Length == 0 || JoinToken.Length == 0)
        { ClientApp.Instance.Toast("No raid assignment (missing host or token).", UiTheme.Red, 5f); ClientApp.Instance.ShowHangar(null); return; }
        C.Connect(Host, Port, JoinToken); Notice($"Connecting to raid server {Host}:{Port}…", true);
        SetCapture(true);
    }
    public override void _ExitTree()
    {
        // Only clears Current if no newer session has replaced it.
        if (Current == this) Current = null;
        GameMenu.Closed -= OnGameMenuClosed;
        SetCapture(false);
        C.Close();
        if (IsInstanceValid(_hud)) _hud.QueueFree();
    }
    /// <summary>Tells the welcome that failed because the client is newer than the server from the others, so the message can say what to do.</summary>
    public static bool ServerProtocolOlder(string why)
    {
        var m = System.Text.RegularExpressions.Regex.Match(why, @"server (\d+), client (\d+)");
        return m.Success && int.Parse(m.Groups[1].Value) < int.Parse(m.Groups[2].Value);
    }
    public bool MouseCaptured => _captured;
    /// <summary>
    /// _captured is the game's own state. The OS mouse mode is left untouched when headless or when
    /// capture is disabled.
    /// </summary>
    public void SetCapture(bool on) { _captured = on; _osCaptured = on && !GameAssets.Headless && !Args.NoMouseCapture; if (!GameAssets.Headless && !Args.NoMouseCapture) Input.MouseMode = (on && _osCaptured) ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible; }
    /// <summary>Notices go to the HUD so the player can read them; debug
    /// goes to the debug log only, so the log records what happened
    /// without every line becoming permanent on-screen chrome.</summary>
    public void Notice(string text, bool debug = false)
    {
        // The prefixes are matched on the raw server text, before localisation changes it.
        bool big = text.StartsWith("SHIP DESTROYED", StringComparison.Ordinal) || text.StartsWith("Hull breach", StringComparison.Ordinal);
        text = RaidText.ServerText(text);              // server notice keys localised here
        // The banner shows the first sentence for 4 s.
        if (big) BigMessage = (text.Split('.')[0], Time.GetTicksMsec() / 1000.0 + 4);
        DebugLog.Add($"[{C.ServerTime:0.0}] {text}");
        if (DebugLog.Count > 30) DebugLog.RemoveAt(0);
        // Debug notices stop here: no log line, toast, pulse or sound.
        if (debug) return;
        Log_.Add(text);
        Toasts.Add((text, Time.GetTicksMsec() / 1000.0));
        if (Log_.Count > 8) Log_.RemoveAt(0);
        if (Toasts.Count > 6) Toasts.RemoveAt(0);
        _hud?.Pulse();
        GameAssets.Play2D(this, "notification", -8);
    }
    public Vector3 EvaRenderPos => Systems.SystemsView.EvaWorld(this,
        _evaPrev == Vector3.Zero ? C.EvaPos : _evaPrev.Lerp(C.EvaPos, (float)Engine.GetPhysicsInterpolationFraction()));
    public Vector3 CrewRenderPos => _crewPrev == Vector3.Zero ? C.MyCrew.LocalPos : _crewPrev.Lerp(C.MyCrew.LocalPos, (float)Engine.GetPhysicsInterpolationFraction());
    public float GiveUpProgress => Mathf.Clamp(_giveUpHold / 1.5f, 0, 1);
    void UpdateHolds(float dt)
    {
        // Leave the seat by HOLDING leave_seat.
        bool away = Mode == ViewMode.Pilot || Mode == ViewMode.Gunner;
        if (away && C.MySeat >= 0 && _captured && Input.IsActionPressed("leave_seat"))
        {
            _leaveHold += dt;
            if (_leaveHold >= .5f)
            {
                // -999 stops a held key from resending. The else branch resets it to 0 once the
                // key is let go.
                _leaveHold = -999; C.SendAction(ActionKind.Seat, 0);
                _leaveRequested = true;
                Log.Info("seat", "left the seat by holding leave_seat");
                LookYaw = LookPitch = 0;
            }
        }
        else
            _leaveHold = 0;

        // A new seating clears the leave request.
        if (C.MySeat >= 0 && _lastSeat < 0) _leaveRequested = false;

        // An unseat the player didn't ask for is logged.
        if (_lastSeat >= 0 && C.MySeat < 0 && !_leaveRequested)
            Log.Info("seat", $"unseated by the server (mode {Mode}); see the server log 'seat' line for the reason");
        // Must come after both checks, which compare against the previous frame's seat.
        _lastSeat = C.MySeat;

        // Advances only while a hold is under way. Letting go or moving away from the entry resets
        // it. One second triggers the airlock.
        if (_airlockHold > 0)
        {
            if (Mode == ViewMode.Walking && Input.IsActionPressed("interact") &&
                C.Ships.TryGetValue(C.MyShip, out var os) && os.Interior.NearEntry(C.MyCrew.LocalPos))
            { _airlockHold += dt; if (_airlockHold >= 1) { _airlockHold = 0; C.SendAction(ActionKind.Airlock); GameAssets.Play2D(this, "airlock_heavy"); RaiseInteraction(InteractionSound.Airlock, EyeWorld()); } }
            else _airlockHold = 0;
        }
        if (Mode == ViewMode.Eva && Input.IsKeyPressed(Key.Backspace))
        {
            _giveUpHold += dt;
            if (_giveUpHold >= 1.5f) { _giveUpHold = -999; C.SendAction(ActionKind.PickUpEva); return; }
        }
        else _giveUpHold = 0;
    }

    /// <summary>Queues a ship for rebuilding; the queue is drained within a per-frame time budget so many new hulls at once don't freeze several frames.</summary>
    public void EnqueueBuild(ShipNode n) => _buildQueue.Enqueue(n);
    void DrainBuilds()
    {
        var sw = Stopwatch.GetTimestamp(); bool first = true;
        // At least one build always runs each frame. After that, builds continue only while under
        // 4 ms.
        while (_buildQueue.Count > 0 && (first || Stopwatch.GetElapsedTime(sw).TotalMilliseconds < 4))
        { first = false; var n = _buildQueue.Dequeue(); if (IsInstanceValid(n) && n.IsInsideTree()) n.Rebuild(); }
    }
    /// <summary>Counts the geometry instances in a node's subtree.</summary>
    static int CountGeo(Node n) => n == null ? 0 : (n is GeometryInstance3D ? 1 : 0) + n.GetChildren().Sum(c => CountGeo(c));
    void OnWelcome()
    {
        // Keeps a RaidId that is already set.
        RaidId ??= C.RaidId.ToString();
        var defn = GameData.Content.Raids.GetValueOrDefault(C.RaidType);
        // The layout is a pure function of the seed.
        var layout = RaidWorldLayout.Generate((int)(C.Seed & 0x7FFFFFFF), C.RaidType, RaidSim.LayoutParams(defn));
        Layout = layout;
        HullSkinView.WarmShaders(this);   // see the doc comment there
        SpaceEnvironment.Build(this, (int)(C.Seed & 0x7FFFFFFF));
        SpaceEnvironment.ApplyRaidLook(this, GameSettings.FogQuality);
        // This reads the fog colour from the Env child, so it must come after the environment
        // calls above.
        Depth = new SpaceDepth { Name = "Depth", Seed = (int)(C.Seed & 0x7FFFFFFF), NebulaA = GetNode<WorldEnvironment>("Env").Environment.FogLightColor };
        AddChild(Depth);
        World = new RaidWorldView { Layout = layout, Name = "World" }; AddChild(World);
        AddChild(new BaseView { Session = this, Name = "BaseView" });
        Notice($"Raid: {defn?.Name ?? C.RaidType}. Find loot, survive, reach an extraction gate.");
        GameAssets.Play2D(this, "comm_open");
    }
}
