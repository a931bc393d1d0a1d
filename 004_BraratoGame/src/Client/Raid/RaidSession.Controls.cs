/*
 * Turns raw Godot input into pilot and crew actions, and draws the short-lived combat effects for
 * fire and hit events. _UnhandledInput is the single entry point: it filters events by session
 * state, view mode and mouse capture, then either edits local look, stick and settings state or
 * calls C.SendAction with an ActionKind. Interact and Prompt test the same walking-mode conditions
 * in the same order, so the prompt on screen names the action the interact key will take. OnFire,
 * OnHit, Debris and Flash only spawn nodes and add them to the _tracers, _fx and _chunks lists.
 * UpdateFx must run every frame to move and age those nodes and free each one when its life runs
 * out.
 */
using System;
using System.Linq;
using Godot;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Brarato.Core.Flight;

namespace Brarato.Game.Client.Raid;

/// <summary>Keyboard/mouse input, crew actions and combat effects.</summary>
public partial class RaidSession
{
    /// <summary>
    /// Checks run in a fixed order and most branches return, so one event triggers at most one
    /// action. Spectating after the session ends comes first, wheel zoom and mouse look come before
    /// the open-menu guard, and key bindings come last.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        // After the session ends, SpectateInput gets first claim on each event; anything it does
        // not consume falls to the next guard, which drops all further input.
        if (_ended && SpectateInput(e)) { GetViewport().SetInputAsHandled(); return; }
        if (!C.Welcomed || _ended) return;

        // Each wheel notch scales the chase zoom by 0.9 (in) or 1.1 (out), clamped to 0.6–2.5 and
        // saved at once; for example 1.0 becomes 0.9 and then 0.81 after two notches up.
        if (e is InputEventMouseButton mb && mb.Pressed && Mode == ViewMode.Pilot
            && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
        { GameSettings.ChaseZoom = Mathf.Clamp(GameSettings.ChaseZoom * (mb.ButtonIndex == MouseButton.WheelUp ? 0.9f : 1.1f), 0.6f, 2.5f); GameSettings.Save(); return; }
        // Motion steers only while captured, and only if the OS holds the cursor or the event
        // comes from InjectedDevice; with the loot panel open the motion falls through to the
        // later checks.
        if (e is InputEventMouseMotion mm && _captured && (_osCaptured || mm.Device == InjectedDevice) && !LootOpen)
        {
            float s = GameSettings.MouseSensitivity;
            // In pilot mode the mouse flies the ship unless free_look is held; in every other case
            // it turns the head, with pitch clamped to ±1.5 rad and InvertY flipping the vertical
            // sign.
            if (Mode == ViewMode.Pilot && !Input.IsActionPressed("free_look")) { PilotMouse(mm.Relative); }
            else { LookYaw -= mm.Relative.X * s;
                LookPitch = Mathf.Clamp(LookPitch - mm.Relative.Y * s * (GameSettings.InvertY ? -1 : 1), -1.5f, 1.5f); }
            return;
        }

        if (GameMenu.IsOpen) return;
        // A click while uncaptured grabs the mouse back, except at the helm or turret stations;
        // there the click passes on uncaptured.
        if (e is InputEventMouseButton mbDown && mbDown.Pressed && !_captured && !LootOpen && !_hud.MenuOpen
            && !(Mode == ViewMode.Station && Station is Brarato.Core.Ships.CrewStation.Helm
                                             or Brarato.Core.Ships.CrewStation.Turret)) { SetCapture(true); return; }
        if (e is InputEventKey k && k.Pressed && !k.Echo && k.Keycode == Key.F1)
        { Tutorial.ControlsCard.Toggle(_hud); GetViewport().SetInputAsHandled(); return; }
        // Zeroes both the virtual joystick cursor and the stick, so neither scheme keeps a
        // leftover deflection.
        if (e.IsActionPressed("recenter_stick") && Mode == ViewMode.Pilot) { VjCursor = Vector2.Zero; Stick = Vector2.Zero; return; }
        // ControlsCard is _hud's child — route Esc to dismiss it first.
        if (e.IsActionPressed("pause_menu") && _hud.GetNodeOrNull("ControlsCard") is Node card)
        { card.QueueFree(); GetViewport().SetInputAsHandled(); return; }
        // Esc closes the loot panel before it opens the game menu.
        if (e.IsActionPressed("pause_menu"))
        {
            if (LootOpen) { ToggleLoot(); return; }
            if (!GameMenu.IsOpen) { OpenGameMenu(); return; }
        }
        else if (e is InputEventKey kp && kp.Pressed && kp.Keycode == Key.F3) { DebugOverlay = !DebugOverlay; }
        else if (e.IsActionPressed("loot")) { ToggleLoot(); }
        else if (e.IsActionPressed("interact")) { Interact(); }
        else if (e.IsActionPressed("toggle_flight_mode") && Mode == ViewMode.Pilot)
        {
            // & binds tighter than ^, so this clears NewtonianThrust and then flips CoupledThrust,
            // leaving every other assist flag as it was.
            var a = C.Assist & ~Brarato.Core.Flight.FlightAssist.NewtonianThrust ^ Brarato.Core.Flight.FlightAssist.CoupledThrust;
            C.SendAction(Brarato.Game.Common.Net.ActionKind.Assist, Brarato.Game.Sim.GameFlight.Pack(a));
            // engaging coupling snaps the lever to the current coast speed so the ship doesn't jump
            Lever = ((a & Brarato.Core.Flight.FlightAssist.CoupledThrust) != 0)
                ? Mathf.Clamp(C.Telemetry.ForwardSpeed / Brarato.Game.Sim.GameFlight.Tuning.MaxOperatingSpeed, -0.3f, 1f) : Lever;
            Notice(Raid.RaidText.T((a & Brarato.Core.Flight.FlightAssist.CoupledThrust) != 0 ? "notice.coupled" : "notice.decoupled"));
        }
        else if (e.IsActionPressed("toggle_rotation_assist") && Mode == ViewMode.Pilot)
        { var a = C.Assist & ~Brarato.Core.Flight.FlightAssist.NewtonianThrust ^ Brarato.Core.Flight.FlightAssist.NoseToCamera;
          C.SendAction(Brarato.Game.Common.Net.ActionKind.Assist, Brarato.Game.Sim.GameFlight.Pack(a));
          Notice((a & Brarato.Core.Flight.FlightAssist.NoseToCamera) != 0 ? "Rotation assist ON." : "Rotation assist OFF: raw torque."); }
        // extraction toggle: start it, or cancel one already under way
        else if (e.IsActionPressed("extract") && Mode == ViewMode.Pilot)
        { bool arming = C.Ships.TryGetValue(C.MyShip, out var my) && my.Extracting;
          C.SendAction(arming ? Brarato.Game.Common.Net.ActionKind.CancelExtract : Brarato.Game.Common.Net.ActionKind.StartExtract); }
        else if (e.IsActionPressed("tractor") && Mode == ViewMode.Pilot) { Tractor(); }
        else if (e.IsActionPressed("toggle_hologram")) { _hud.Hologram.Collapsed = !_hud.Hologram.Collapsed; }
        else if (e.IsActionPressed("countermeasures") && Mode == ViewMode.Pilot)
        { if (!C.Own.HasDispenser) Notice(Raid.RaidText.T("flares.none")); else C.SendAction(Brarato.Game.Common.Net.ActionKind.Flares); }
        // Each binding owns its chord with no fallthrough.
        else if (e.IsActionPressed("target_next") && Mode is ViewMode.Pilot or ViewMode.Station) { CycleTarget(); }
        else if (e.IsActionPressed("sensor_ping") && Station is Brarato.Core.Ships.CrewStation.Tactical or Brarato.Core.Ships.CrewStation.Turret)
        { C.SendAction(Brarato.Game.Common.Net.ActionKind.SensorPing); }
    }

    /// <summary>
    /// Opening the panel releases the mouse and closing it recaptures it; the pickup arm gesture
    /// plays only when opening on foot.
    /// </summary>
    public void ToggleLoot() { LootOpen = !LootOpen;
        if (LootOpen && Mode == ViewMode.Walking) FpArms?.Interact("pickup");
        SetCapture(!LootOpen); GameAssets.Play2D(this, LootOpen ? "inventory_open" : "inventory_close"); }

    /// <summary>
    /// Checks run in priority order: rescue in EVA, then on foot a seat within 2.4 m, the airlock
    /// door, leaving a ladder, and finally grabbing one.
    /// </summary>
    private void Interact()
    {
        if (Mode == ViewMode.Eva) { C.SendAction(Brarato.Game.Common.Net.ActionKind.Rescue); return; }
        if (Mode != ViewMode.Walking || !C.Ships.TryGetValue(C.MyShip, out var s)) return;
        if (s.Interior.SeatNear(C.MyCrew.LocalPos, 2.4f) is { } seat)
        {
            // Only the station request for the seat's slot is sent; the view is reset to straight
            // ahead for the new seat.
            C.SendAction(Brarato.Game.Common.Net.ActionKind.Station, seat.Slot);
            FpArms?.Interact("button");
            LookYaw = 0f; LookPitch = 0f; GameAssets.Play2D(this, "console_tap");
            return;
        }
        if (s.Interior.NearEntry(C.MyCrew.LocalPos))
        {   // at the lock door → cycle airlock
            FpArms?.Interact("door");
            // A small non-zero hold marks the airlock cycle as started, which also makes Prompt
            // switch to the cycling text.
            _airlockHold = 0.001f;
            return;
        }
        // ClimbT at or past 0.5 is pushed to 1.01, otherwise to -0.01, so the crew member leaves
        // from whichever end is nearer.
        if (C.MyCrew.Climb > 0) { C.MyCrew.ClimbT = C.MyCrew.ClimbT >= 0.5f ? 1.01f : -0.01f; return; } // toggle dismount
        // TryAttach takes the crew by ref and can move it onto the ladder.
        if (CrewMotor.TryAttach(ref C.MyCrew, s.Interior))
        {
            // Resetting the previous position makes the attach a jump rather than an interpolated
            // slide.
            _crewPrev = C.MyCrew.LocalPos;   // else the lerp smears the attach across a frame
            GameAssets.Play2D(this, "hatch_open");
            RaiseInteraction(InteractionSound.Hatch, EyeWorld());
            return;
        }
    }

    /// <summary>
    /// Reports whether the interior links the current cell to the one directly above and the one
    /// directly below; the cell is picked 0.3 above LocalPos.
    /// </summary>
    private void Int3Up(ClientShip s, out bool up, out bool down)
    {
        var cell = InteriorGrid.CellOf(C.MyCrew.LocalPos + new Vector3(0, 0.3f, 0));
        up = s.Interior.Connected(cell, cell + new Core.Int3(0, 1, 0));
        down = s.Interior.Connected(cell, cell + new Core.Int3(0, -1, 0));
    }

    public string Prompt()
    {
        // Every key reference is a live lookup so a rebind shows at once.
        static string K(string action) => GameSettings.EventText(action);
        // The walking checks mirror Interact's order, so the prompt names the action the interact
        // key will perform.
        switch (Mode)
        {
            case ViewMode.Walking:
                if (C.Ships.TryGetValue(C.MyShip, out var s))
                {
                    if (s.Interior.SeatNear(C.MyCrew.LocalPos, 2.4f) is { } seat)
                        return Raid.RaidText.T("prompt.take_station", K("interact"), seat.Station);
                    if (s.Interior.NearEntry(C.MyCrew.LocalPos))
                        return _airlockHold > 0f ? Raid.RaidText.T("prompt.airlock_cycling", K("interact"), Mathf.Max(0f, 1f - _airlockHold)) : Raid.RaidText.T("prompt.airlock", K("interact"));
                    if (C.MyCrew.Climb > 0) return Raid.RaidText.T("prompt.climbing", K("thrust_forward"), K("thrust_back"), K("strafe_up"));
                    // TryAttach mutates its argument, so it runs on a copy; this way building the
                    // prompt never moves the real crew member.
                    var probe = C.MyCrew;
                    if (CrewMotor.TryAttach(ref probe, s.Interior))
                        return Raid.RaidText.T(probe.ClimbT > 0.5f ? "prompt.ladder_down" : "prompt.ladder_up", K("interact"));
                    if (C.MySeat < 0) return Raid.RaidText.T("prompt.to_pilot_seat", K("interact"));
                }
                break;
            case ViewMode.Eva:
                return Raid.RaidText.T("prompt.eva", K("interact"), K("boost"));
            case ViewMode.Pilot:
            case ViewMode.Station:
                return Raid.RaidText.T("prompt.leave_station", K("leave_seat"));
            case ViewMode.Dead:
                // The spectate prompt shows only while spectating with a non-zero SpectateIndex;
                // any other dead state shows no prompt.
                if (_spectating && C.SpectateIndex != 0) return Raid.RaidText.T("prompt.spectate", SpectateName(), K("target_next"), K("pause_menu"));
                break;
        }
        return string.Empty;
    }

    private void Tractor()
    {
        if (!C.Ships.TryGetValue(C.MyShip, out var me)) return;
        // If either beam is active, both Tractor and Salvage are sent with no target, and the call
        // ends there.
        if (C.Own.Tractor != 0 || C.Own.Salvage != 0)
        { C.SendAction(Brarato.Game.Common.Net.ActionKind.Tractor); C.SendAction(Brarato.Game.Common.Net.ActionKind.Salvage); Notice("Tractor / salvage off."); return; }
        var at = me.Latest.Pos;
        var debris = C.Ships.Values.Where(s => s.Debris).OrderBy(s => s.Latest.Pos.DistanceTo(at)).FirstOrDefault();
        var cont = C.Containers.Values.OrderBy(c => c.Pos.DistanceTo(at)).FirstOrDefault();
        // Targets are tried in order: wreckage under 200 m is salvaged, then the nearest salvage
        // site, then a container under 600 m, then wreckage under 600 m for the tractor.
        if (debris is not null && debris.Latest.Pos.DistanceTo(at) < 200f)
        { C.SendAction(Brarato.Game.Common.Net.ActionKind.Salvage, debris.Id); Notice("Salvaging " + debris.Name + "…"); return; }
        if (NearestSalvageSite(at) is { } site)
        { C.SendAction(Brarato.Game.Common.Net.ActionKind.Salvage, 16777216 + site.Id);
          // If the matching point of interest has a null Name, "landmark" is shown instead.
          Notice(Raid.RaidText.T("salvage.start", Layout.Pois.FirstOrDefault(o => o.Id == site.PoiId).Name ?? "landmark")); return; }
        if (cont is not null && cont.Pos.DistanceTo(at) < 600f) { C.SendAction(Brarato.Game.Common.Net.ActionKind.Tractor, cont.Id); Notice("Tractor beam locked on container."); GameAssets.Play2D(this, "laser_beam_start"); return; }
        if (debris is not null && debris.Latest.Pos.DistanceTo(at) < 600f) { C.SendAction(Brarato.Game.Common.Net.ActionKind.Tractor, debris.Id); Notice("Tractor beam locked on wreckage."); return; }
        Notice("Nothing within tractor range (600 m).");
    }

    private void CycleTarget()
    {
        if (!C.Ships.TryGetValue(C.MyShip, out var me)) return;
        var at = me.Latest.Pos;
        var nose = ShipNodes.TryGetValue(me.Id, out var pn)
            ? -pn.Transform.Basis.Z.Normalized() : Vector3.Forward;
        // Candidates are NPC ships other than our own, not debris, and under 5000 m away. Ships
        // under 3000 m whose direction has a dot above 0.6 with the nose come first; within each
        // group the nearer ship sorts first.
        var eligible = C.Ships.Values
            .Where(s => s.Id != me.Id && !s.Debris && s.Npc && s.Latest.Pos.DistanceTo(at) < 5000f)
            // contacts that are close and ahead of the nose sort first
            .OrderByDescending(s => s.Latest.Pos.DistanceTo(at) < 3000f
                                    && (s.Latest.Pos - at).Normalized().Dot(nose) > 0.6f)
            .ThenBy(s => s.Latest.Pos.DistanceTo(at)).ToList();
        // With no candidate, the lock is cleared by sending target 0.
        if (eligible.Count == 0) { C.SendAction(Brarato.Game.Common.Net.ActionKind.LockTarget, 0); return; }
        int cur = eligible.FindIndex(s => s.Id == C.Own.Lock);
        bool back = Input.IsKeyPressed(Key.Shift);
        // Shift steps backwards, and the double modulo wraps negatives: with 3 candidates and cur
        // 0, back gives (-1 % 3 + 3) % 3 = 2. A lock missing from the list restarts at the first
        // candidate.
        var pick = cur < 0 ? eligible[0] : eligible[((back ? cur - 1 : cur + 1) % eligible.Count + eligible.Count) % eligible.Count];
        C.SendAction(Brarato.Game.Common.Net.ActionKind.LockTarget, pick.Id);
        GameAssets.Play2D(this, "ui_target_lock");   // the UI's own sound (lock tone)
    }

    /// <summary>
    /// velOrTo is a velocity for flares and bolts but the fuse end point for flak; life is how long
    /// a moving projectile is kept.
    /// </summary>
    private void OnFire(int ship, byte kind, Vector3 from, Vector3 velOrTo, float life)
    {
        if (kind == 1) return;   // the beam shader owns it
        RaiseFire(ship, kind, from, velOrTo);
        if (kind == 4)
        {
            // Flare: a hot drifting mote with its own light, no particles.
            var m = new MeshInstance3D { Mesh = new SphereMesh { Radius = 0.9f, Height = 1.8f,
                RadialSegments = 8, Rings = 4 },
                MaterialOverride = GameAssets.Material(new Color(1f, 0.82f, 0.55f), 0f, 1f, 9f),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            m.AddChild(new OmniLight3D { OmniRange = 40f, LightEnergy = 2.2f,
                LightColor = new Color(1f, 0.7f, 0.4f), ShadowEnabled = false });
            World?.AddChild(m); m.GlobalPosition = from;
            // Flares go into the same list as bolts, so UpdateFx drifts them at velOrTo each
            // second and frees them when life runs out.
            _tracers.Add((m, velOrTo, life));
            CombatAudio?.Invoke(new CombatAudioEvent(CombatSound.Flare, from, null, null, HitLayer.None, ExplosionSize.Small, ship == C.MyShip));
            return;
        }
        if (kind == 2)
        {
            // Flak: a brief heavy tracer stretched from the muzzle to the fuse point.
            var tr = new MeshInstance3D { Mesh = new CylinderMesh { TopRadius = .15f, BottomRadius = .15f, Height = 1 },
                MaterialOverride = GameAssets.Material(new Color(1f, 0.3f, 0.25f), 0f, 1f, 2.4f) };
            // Flak does not move: it is stored as a size-0 _fx entry, so UpdateFx only times it
            // out after 0.08 s without rescaling it.
            AddChild(tr);
            var dir = (velOrTo - from); var len = dir.Length();
            // A unit-height cylinder is turned from Up onto the direction, stretched to the
            // segment length on Y and centred at the midpoint, so it spans from to velOrTo.
            tr.GlobalTransform = new Transform3D(new Basis(new Quaternion(Vector3.Up, dir.Normalized())) * Basis.FromScale(new Vector3(1, len, 1)), from + dir * .5f);
            _fx.Add((tr, .08f, .08f, 0f));
            GameAssets.Play3D(this, $"laser_fire_{1 + ship % 3}", from, -6f);
            return;
        }
        // The bolt's long axis is Z, which LookAt points along velOrTo.
        var bolt = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(.45f, .45f, kind == 1 ? 4 : 14) },
            MaterialOverride = GameAssets.Material(kind == 1 ? new Color(1f, .6f, .25f) : new Color(1f, .85f, .4f), 0f, 1f, 5.4f) };
        AddChild(bolt);
        bolt.Position = from;
        // Near-zero velocities skip the orientation; near-vertical ones use Right as the up hint,
        // because Up would be parallel to the look direction.
        if (velOrTo.LengthSquared() > 1) bolt.LookAt(from + velOrTo, Mathf.Abs(velOrTo.Normalized().Y) > .99f ? Vector3.Right : Vector3.Up);
        _tracers.Add((bolt, velOrTo, life));
        Flash(from, kind == 1 ? 5f : 2.6f, new Color(1f, LeafTravel, 0.28f), .08f);
        // This opens a 0.6 s window in which hits on other ships show a hit marker.
        if (ship == C.MyShip) _lastOwnShot = .6f;
        // The sound variant is picked by ship id: 1 + ship % 3, so ship 5 plays cannon_fire_3.
        GameAssets.Play3D(this, kind == 1 ? "missile_fire" : $"cannon_fire_{1 + ship % 3}", from, -4f);
    }

    private void OnHit(int ship, int slot, float hp, Vector3 point, byte kind)
    {
        _hud.Hologram.OnHit(ship, slot);
        // Kind 3 gets no hit event, screen flash, shake or flinch, but the hologram, damage
        // refresh and sound still run.
        if (kind != 3) RaiseHit(ship, slot, point);
        if (ship == C.MyShip && kind != 3)
        { _hud.DamageFlash(kind == 1 ? 0.35f : 1f);
            // Kind 1 shakes by 0.1 and anything else by 0.35; the total is capped at 1.
            _shake = Mathf.Min(_shake + (kind == 1 ? 0.1f : 0.35f), 1f);
            FpArms?.Flinch(kind == 1 ? 0.3f : 0.8f); }
        else if (ship != 0 && ship != C.MyShip && _lastOwnShot > 0f && Cam.GlobalPosition.DistanceTo(point) < 3000f) _hud.HitMarker();
        // A kind 0 hit that leaves 0 hp or less throws five wreck chunks.
        if (kind == 0 && hp <= 0f) Debris(point, Vector3.Zero, 5);
        if (ShipNodes.TryGetValue(ship, out var sn)) sn.RefreshDamage();
        switch (kind)
        {
            case 1:
                if (FlashAllowed(ship)) Flash(point, PadSteerRate, new Color(0.35f, 0.75f, 1f), .12f);
                GameAssets.Play3D(this, $"shield_hit_{1 + Math.Abs(slot) % 3}", point); break;
            case 4:
                // Size 18 is above 10, so this flash also spawns a point light.
                Flash(point, 18f, new Color(1f, .55f, .15f), .6f); GameAssets.Play3D(this, "explosion_medium", point); break;
            default:
                if (FlashAllowed(ship)) Flash(point, 1.2f, new Color(1f, .55f, .22f), .12f);
                // The sound variant uses Math.Abs(slot) so a negative slot still maps to 1–3.
                GameAssets.Play3D(this, kind == 3 ? "debris_1" : $"impact_{1 + Math.Abs(slot) % 3}", point, -4f);
                if (ship == C.MyShip) GameAssets.Play2D(this, "hull_damage_1", -6f);
                break;
        }
    }

    private void Debris(Vector3 p, Vector3 baseVel, int n)
    {
        // The total number of live chunks is capped at 200, so a burst may add fewer than n; the
        // debris sound plays either way.
        for (int i = 0; i < n && _chunks.Count < 200; i++)
        {
            var dir = new Vector3((float)GD.RandRange(-1.0, 1.0), (float)GD.RandRange(-1.0, 1.0), (float)GD.RandRange(-1.0, 1.0)).Normalized();
            float sz = (float)GD.RandRange(0.4, 2.2);
            var m = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(sz, sz * 0.4f, sz * 0.8f) },
                MaterialOverride = GameAssets.Material(i % 4 == 0 ? new Color(1, 0.45f, 0.1f) : new Color("3a3f45"), 0.7f, 0.5f, i % 4 == 0 ? 4f : 0f) };
            AddChild(m); m.Position = p;
            // Each chunk moves at baseVel plus 10–45 m/s in a random direction, spins at dir × 3
            // and lives for 1.5–4 s.
            _chunks.Add((m, baseVel + dir * (float)GD.RandRange(10.0, 45.0), dir * 3f, (float)GD.RandRange(1.5, 4)));
        }
        GameAssets.Play3D(this, "debris_2", p, -6f);
    }

    /// <summary>Rate limit on hit flashes: at most one per ship every 150 ms.</summary>
    private bool FlashAllowed(int ship)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        if (_lastFlash.TryGetValue(ship, out var t) && now - t < 0.15) return false;
        // The timestamp is updated only when a flash is allowed, so a refused call does not extend
        // the block.
        _lastFlash[ship] = now; return true;
    }

    /// <summary>A flash that fades out in a quarter of a second.</summary>
    internal void Flash(Vector3 p, float size, Color c) => Flash(p, size, c, .25f);

    internal void Flash(Vector3 p, float size, Color c, float life)
    {
        // One shader and one quad mesh are shared by all flashes; each flash gets its own material
        // so its tint stays separate.
        _flashShader ??= new Shader { Code = FlashShader };
        var mat = new ShaderMaterial { Shader = _flashShader };
        mat.SetShaderParameter("tint", c);
        var m = new MeshInstance3D { Mesh = _flashQuad ??= new QuadMesh { Size = Vector2.One }, MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        AddChild(m);
        m.Position = p;
        _fx.Add((m, life, life, size));
        // Flashes larger than 10 add a light with range size × 4, stored with size 0 so it is
        // freed at the same moment but never scaled.
        if (size > 10) { var l = new OmniLight3D { OmniRange = size * 4f, LightColor = c, LightEnergy = 2.5f, Position = p }; AddChild(l); _fx.Add((l, life, life, 0f)); }
    }

    /// <summary>
    /// Each list is walked backwards so that RemoveAt does not skip the next entry. Tuples are
    /// copies, so each updated entry is written back.
    /// </summary>
    private void UpdateFx(float dt)
    {
        // This counts down the hit-marker window that OnFire opens.
        _lastOwnShot -= dt;
        for (int i = _chunks.Count - 1; i >= 0; i--)
        {
            var (m, v, spin, lf) = _chunks[i];
            lf -= dt; m.Position += v * dt; m.Rotation += spin * dt;
            if (lf <= 0) { m.QueueFree(); _chunks.RemoveAt(i); }
            else _chunks[i] = (m, v, spin, lf);
        }
        for (int i = _tracers.Count - 1; i >= 0; i--)
        {
            var (m, v, lf) = _tracers[i];
            lf -= dt; m.Position += v * dt;
            if (lf <= 0) { m.QueueFree(); _tracers.RemoveAt(i); }
            else _tracers[i] = (m, v, lf);
        }
        for (int i = _fx.Count - 1; i >= 0; i--)
        {
            var (m, life, total, size) = _fx[i];
            life -= dt;
            if (life <= 0) { m.QueueFree(); _fx.RemoveAt(i); continue; }
            var k = 1f - life / total;   // 0 fresh → 1 spent
            if (size > 0)
            {
                // Scale grows from 0.45 × size to full size over the life, never below 0.1. For
                // example, size 2.6 starts at 1.17 and ends at 2.6.
                m.Scale = Vector3.One * Mathf.Max(size * (0.45f + 0.55f * k), 0.1f);
                if (m is MeshInstance3D mi && mi.MaterialOverride is ShaderMaterial sm)
                    sm.SetShaderParameter("fade", 1f - k * k);   // stays vivid, snaps away at the end
            }
            _fx[i] = (m, life, total, size);
        }
    }

    public bool FineAim { get; private set; }

    public float EngineThrottle { get; private set; }

    /// <summary>
    /// Any scheme string other than "direct" selects the virtual joystick.
    /// </summary>
    private static bool VirtualJoystick => GameSettings.MouseScheme != "direct";

    /// <summary>Where the guns should converge: the locked target's range, clamped to
    /// 50–3000 m, or 600 m when nothing is locked.</summary>
    public float ConvergenceRange(Vector3 from)
    {
        // A lock id that is not found in C.Ships also falls back to 600 m.
        if (C.Own.Lock == 0 || !C.Ships.TryGetValue(C.Own.Lock, out var t)) return 600f;
        return Mathf.Clamp(from.DistanceTo(t.Latest.Pos), 50f, 3000f);
    }

    private void PilotMouse(Vector2 rel)
    {
        // While ShipModeActive, mouse motion is ignored entirely.
        if (ShipModeActive) return;   // cursor frozen: the ship is flying on its own
        if (VirtualJoystick)
        {
            // joystick cursor in screen space, scaled by the viewport height
            var vpH = Mathf.Max(GetViewport().GetVisibleRect().Size.Y, 1);
            // The delta is divided by the viewport height so the same fraction of the screen gives
            // the same deflection at any resolution. For example, 108 px at sensitivity 1 on a
            // 1080 px screen adds 0.1, capped at VjMaxRadius.
            VjCursor = (VjCursor + rel * GameSettings.VjSensitivity / vpH).LimitLength(GameSettings.VjMaxRadius);
        }
        else Stick = (Stick + rel * GameSettings.MouseSensitivity * 0.6f).LimitLength(1f);
    }
}
