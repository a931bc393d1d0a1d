/*
 * Runs command-line probes inside the raid session: a geometry check for meshes that block
 * interior doorways, a per-frame jitter sampler, and scripted input runs that check flight, firing
 * and HUD behaviour. The sampler stores its per-mode samples in _jitter, and PrintJitter reports
 * them both on demand and at the end of each scripted run. Each script driver is called once per
 * frame. It keeps its own timer (negative until started) and a step counter, and moves to the next
 * step once enough time has passed. Input is injected through Input.ParseInputEvent. Each script
 * prints a RESULT line and quits with exit code 0 on pass and 1 on fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Raid;

public partial class RaidSession : Node3D, IScreenFeedSource
{
    /// <summary>Meshes of the own ship that a short ray through a tracked ship's passages and open faces meets near the passage
    /// plane, with every door leaf moved to full travel. On a clean interior: empty.</summary>
    public List<string> DoorSeeThrough(ShipNode own, ClientShip s)
    {
        // Leaves at full travel.
        for (int i = 0; i < _doors.Count; i++)
        {
            // The fourth tuple item is the leaf opening fraction, which is set to 1 below so later
            // readers such as InteriorShot see every door as fully open.
            var (L, R, C, _) = _doors[i];
            // A leaf's rest position is recorded only the first time it is seen, so repeated calls
            // move the leaves from the same rest point instead of adding travel again.
            Vector3 lr = _leafRest.TryGetValue(L, out var pr) ? pr : _leafRest[L] = L.Position, rr = _leafRest.TryGetValue(R, out var qr) ? qr : _leafRest[R] = R.Position;
            L.Position = lr + new Vector3(-LeafTravel, 0, 0);
            R.Position = rr + new Vector3(LeafTravel, 0, 0);
            _doors[i] = (L, R, C, 1f);
        }
        // Triangles are moved into the own ship's local frame, and the passage rays below use
        // g.Floor and g.Normal directly in that frame.
        var toOwn = own.GlobalTransform.AffineInverse();
        var tris = new List<(Vector3, Vector3, Vector3, string)>();
        foreach (Node node in own.FindChildren("*", "GeometryInstance3D"))
            if (node is GeometryInstance3D gi && gi.IsVisibleInTree())
            {
                // The id is grandparent/parent/name; a missing parent leaves an empty segment
                // rather than failing.
                string id = $"{gi.GetParent()?.GetParent()?.Name}/{gi.GetParent()?.Name}/{gi.Name}";
                Transform3D xf = toOwn * gi.GlobalTransform;
                if (gi is MeshInstance3D mi) AddMeshTris(mi.Mesh, xf, id);
                else if (gi is MultiMeshInstance3D mm && mm.Multimesh is { } mmesh)
                    for (int i = 0, n = mmesh.VisibleInstanceCount >= 0 ? mmesh.VisibleInstanceCount : mmesh.InstanceCount; i < n; i++)
                        AddMeshTris(mmesh.Mesh, xf * mmesh.GetInstanceTransform(i), $"{id}#{i}");
            }
        var hits = new List<string>();
        // A cell's module slot, -1 outside every module.
        int CellKind(Brarato.Core.Int3 c) => s.Grid.TryGetSlotAt(c, out int slot) ? slot : -1;
        // Every triangle of the mesh, moved into the own ship's frame, tagged with the mesh's id.
        void AddMeshTris(Mesh? mesh, Transform3D xf, string id)
        {
            if (mesh == null) return;
            var f = mesh.GetFaces();
            // GetFaces returns a flat vertex list with three entries per triangle; the k + 2 bound
            // drops any incomplete trailing triple.
            for (int k = 0; k + 2 < f.Length; k += 3) tris.Add((xf * f[k], xf * f[k + 1], xf * f[k + 2], id));
        }
        // Passages and open faces are checked the same way; CellKind lets both helpers tell module
        // slots apart, with -1 for cells outside every module.
        foreach (var g in InteriorPassages.Of(s.Interior, CellKind).Concat(InteriorOpenFaces.Of(s.Interior, CellKind)))
        {
            // b runs horizontally across the opening, perpendicular to both up and the passage
            // normal, so u offsets move sideways through the doorway.
            var b = Vector3.Up.Cross(g.Normal).Normalized();
            var blocked = new HashSet<string>();
            var across = new HashSet<float>();
            // A 3 by 3 grid of rays is cast: u at -0.4, 0 and 0.4 m across, and heights of 0.65,
            // 1.25 and 1.95 m above the floor after the 0.15 m lift.
            foreach (float u in new float[] { -0.4f, 0, 0.4f })
                foreach (float h in new float[] { 0.5f, 1.1f, 1.8f })
                {
                    // Each segment starts 1.5 m behind the passage plane and runs 3 m along the
                    // normal, covering 1.5 m on either side of the plane.
                    var origin = g.Floor + b * u + new Vector3(0, 0.15f + h, 0) - g.Normal * 1.5f;
                    var fwd = g.Normal * 3f;
                    foreach (var (t0, t1, t2, id) in tris)
                        if (Geometry3D.SegmentIntersectsTriangle(origin, origin + fwd, t0, t1, t2) is Variant v && v.VariantType != Variant.Type.Nil)
                        {
                            var offset = (Vector3)v - g.Floor;
                            // dist is the hit's distance from the passage plane, measured along
                            // the normal; sideways offset does not count.
                            float dist = Mathf.Abs(offset.Dot(g.Normal));
                            // Any hit on the centre column counts toward the full-height check,
                            // whatever its distance within the 1.5 m reach.
                            if (u == 0) across.Add(h);
                            // Only hits within 0.9 m of the plane are listed. For example, a hit
                            // 0.6 m beyond the plane is listed as "at 0.60 m", while one at 1.2 m
                            // is not. The same mesh hit by several rays gives one entry per ray.
                            if (dist <= 0.9f) blocked.Add($"{id} at {dist:0.00} m (u {u:0.0}, h {h:0.0})");
                        }
                }
            // Centre-column hits at all three heights mean something spans the whole doorway
            // height, even if every hit is beyond 0.9 m.
            if (across.Count == 3) blocked.Add("wall-like panel across the full door height within 1.5 m");
            // At most six blocking entries are listed per passage.
            if (blocked.Count > 0) hits.Add($"{g.A}->{g.B}: {string.Join(", ", blocked.Take(6))}");
        }
        return hits;
    }

    /// <summary>Per-frame jitter sample (--jitter-log): for a followed ship, the change of its screen marker's velocity; on foot,
    /// the change of the camera's turn rate. Both are scaled to pixels at 1440p, with clock snaps and transitions noted.</summary>
    private void SampleJitter(double delta)
    {
        if (!_jitterLog || !C.Welcomed) return;
        // A dead player who is spectating is reported as its own "Spectate" mode.
        string mode = Mode == ViewMode.Dead && _spectating ? "Spectate" : Mode.ToString();
        // Samples are rescaled to a 1440-pixel-high view. For example, a 720-pixel viewport gives
        // a scale of 2. The Max guards against a zero height.
        float scale = 1440f / Mathf.Max(GetViewport().GetVisibleRect().Size.Y, 1f);
        ShipNode follow = Mode == ViewMode.Pilot ? ShipNodes.GetValueOrDefault(C.MyShip)
            : mode == "Spectate" ? ShipNodes.GetValueOrDefault(C.SpectateShip) : null;
        // Focal length in pixels from the vertical field of view. For example, a height of 1440
        // and a fov of 75 degrees gives 1440 / (2 · tan 37.5°) ≈ 938 px.
        float focal = GetViewport().GetVisibleRect().Size.Y / (2f * Mathf.Tan(Mathf.DegToRad(Cam.Fov) / 2f));
        // A clock snap, a mode change or a target change resets _jn, so the next two frames only
        // rebuild history and the discontinuity never becomes a sample.
        if (C.ClockSnaps != _jSnaps) { _jJumps.Add($"{mode} clock snap #{C.ClockSnaps}"); _jSnaps = C.ClockSnaps; _jn = 0; }
        if (mode != _jMode)
        {
            var vel = follow != null || C.MyShip != 0 ? ShipGeometry.V(C.Predicted.LinearVelocity) : Vector3.Zero;
            // The transition jump is the camera displacement minus the distance predicted velocity
            // would cover in one frame, floored at zero.
            float jump = Mathf.Max(0f, Cam.GlobalPosition.DistanceTo(_jCamPrev) - vel.Length() * (float)delta);
            // The first mode seen, when _jMode is still empty, is not logged as a transition.
            if (_jMode.Length > 0) _jJumps.Add($"{_jMode}->{mode} {jump:0.00} m");
            _jMode = mode; _jn = 0;
        }
        int target = follow != null ? follow.Ship.Id : 0;
        if (target != _jFollow)
        {
            // Switches to or from no target reset the history but are not logged.
            if (_jFollow != 0 && target != 0) _jJumps.Add($"{mode} target {_jFollow}->{target}");
            _jFollow = target; _jn = 0;
        }
        Vector2 pos;
        if (follow != null) pos = Cam.UnprojectPosition(follow.GlobalPosition);
        else if (Mode is ViewMode.Crew or ViewMode.Eva)
        {
            // On foot: camera angular velocity from the frame-to-frame rotation, its change per frame in pixels.
            var q = Cam.GlobalTransform.Basis.GetRotationQuaternion();
            // dq is the rotation between last frame and this one; the absolute value of W picks
            // the shorter of the two equivalent rotations.
            var dq = (q * _jq1.Inverse()).Normalized();
            float angle = 2f * Mathf.Acos(Mathf.Clamp(Mathf.Abs(dq.W), 0f, 1f));
            var axis = dq.GetAxis();
            // The axis is flipped when W is negative so that w points along the actual turn, in
            // rad/s.
            var w = (dq.W < 0f ? -axis : axis) * angle / Mathf.Max((float)delta, 0.0001f);
            // A sample needs a previous angular velocity, and that in turn needs a previous
            // orientation, so the first two frames after a reset give none.
            if (_jn >= 2)
            {
                if (!_jitter.TryGetValue(mode, out var rates)) _jitter[mode] = rates = [];
                // The change in angular velocity (rad/s) is divided by 60 to give a per-frame step
                // at 60 fps, then times focal length to give pixels. For example, 0.1 rad/s with a
                // focal length of 938 gives about 1.6 px at 1440p.
                rates.Add((w - _jw1).Length() / 60f * focal * scale);
                // Spikes above 5 px are printed. _jSpikeLog is shared across all modes, so at most
                // eight spike lines appear in a run.
                if (rates[^1] > 5f && _jSpikeLog++ < 8)
                {
                    string poses = C.Ships.TryGetValue(C.MyShip, out var ownShip)
                        ? $"{ownShip.Poses.Count} [{(ownShip.Poses.Count > 0 ? ownShip.Poses[0].Item1 : 0f):0.000}..{(ownShip.Poses.Count > 0 ? ownShip.Poses[^1].Item1 : 0f):0.000}] extrap {ownShip.Extrapolated} com {ownShip.Com}"
                        : "-";
                    GD.Print($"JITTERSPIKE {mode} {rates[^1]:0.0} px dt {delta * 1000:0.0} ms prev {_jdtPrev * 1000f:0.0} ms, |w| {w.Length():0.000} prev {_jw1.Length():0.000} rad/s, cam step {Cam.GlobalPosition.DistanceTo(_jCamPrev):0.00} m, clock snaps {C.ClockSnaps}, look {LookYaw:0.000}/{LookPitch:0.000}, station {Station} seat {C.MySeat} fp {_fpShip != null}, render t {C.RenderTime:0.000} poses {poses}");
                }
            }
            _jw1 = w; _jq1 = q; _jn++;
            _jCamPrev = Cam.GlobalPosition; _jdtPrev = (float)delta; _jWall += delta;
            if ((_jPrintT += delta) > 5) { _jPrintT = 0; PrintJitter(); }
            // The on-foot path keeps its own history and returns early, so the screen-position
            // fields below are not updated in these modes.
            return;
        }
        else pos = Vector2.Zero;
        // A zero position stands for "no followed ship" and produces no sample.
        if (_jn >= 2 && pos != Vector2.Zero)
        {
            if (!_jitter.TryGetValue(mode, out var samples)) _jitter[mode] = samples = [];
            float dt = Mathf.Max((float)delta, 0.0001f), dtPrev = Mathf.Max(_jdtPrev, 0.0001f);
            var v1 = (pos - _jp1) / dt;
            var v0 = (_jp1 - _jp2) / dtPrev;
            // This is the second difference of screen position: a change in px/s divided by the
            // mean frame time gives px/s², and 1/3600 converts that to px per frame² at 60 fps.
            // For example, a velocity change of 120 px/s over frames of 1/60 s gives 7200 px/s²,
            // or 2 px.
            samples.Add((v1 - v0).Length() / Mathf.Max(0.5f * (dt + dtPrev), 0.0001f) * (1f / 3600f) * scale);
            if (samples[^1] > 5f && _jSpikeLog++ < 8)
            {
                int extrap = C.Ships.TryGetValue(C.MyShip, out var ownShip) ? ownShip.Extrapolated : -1;
                GD.Print($"JITTERSPIKE {mode} {samples[^1]:0.0} px dt {delta * 1000:0.0} ms prev {_jdtPrev * 1000f:0.0} ms, own extrapolations {extrap}, clock snaps {C.ClockSnaps}, render clock - server {C.RenderTime - C.ServerTime:0.000}");
            }
        }
        // The history shifts by one frame: _jp2 and _jp1 are the last two positions, and _jdtPrev
        // is the last frame time.
        _jp2 = _jp1; _jp1 = pos; _jdtPrev = (float)delta; _jn++;
        _jCamPrev = Cam.GlobalPosition; _jPrintT += delta; _jWall += delta;
        if (_jPrintT > 5) { _jPrintT = 0; PrintJitter(); }
    }

    /// <summary>
    /// Strength follows the pressed state, so analog readers see 1 while the action is held and 0
    /// once it is released.
    /// </summary>
    private static void PlayAction(string action, bool pressed) => Input.ParseInputEvent(new InputEventAction
    { Action = action, Pressed = pressed, Strength = pressed ? 1 : 0 });

    private static void PlayKey(Key key)
    {
        // The press and the release are queued one after the other, making a single tap.
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = true });
        Input.ParseInputEvent(new InputEventKey { Keycode = key, PhysicalKeycode = key, Pressed = false });
    }

    private void DrivePlayScript(double delta)
    {
        // The script runs only with --play-script and after the welcome. Outside pilot mode, only
        // the interior, walkjitter, collide and spectate scripts get past this check.
        if (!Args.Has("--play-script") || !C.Welcomed || Mode != ViewMode.Pilot
            && Args.Get("--play-script") is not ("interior" or "walkjitter" or "collide" or "spectate")
            && (Mode != ViewMode.Eva || Args.Get("--play-script") != "spectate")) return;
        if (Args.Get("--play-script") == "flight") { DriveFlightScript(delta); return; }
        if (Args.Get("--play-script") == "interior") { DriveInteriorScript(delta); return; }
        if (Args.Get("--play-script") == "spectate") { DriveSpectate(delta); return; }
        if (Args.Get("--play-script") == "baydock") { DriveBayDock(delta); return; }
        if (Args.Get("--play-script") == "bay") { DriveBay(delta); return; }
        if (Args.Get("--play-script") == "collide") { DriveCollide(delta); return; }
        if (Args.Get("--play-script") == "walkjitter") { DriveWalkJitter(delta); return; }
        // On the first call, capture is enabled and the Fired handler starts counting shots from
        // the own ship, which the fire steps compare later.
        if (_playT < 0) { _playT = 0; SetCapture(true);
            C.Fired += (ship, _, _, _, _) => _playShots += ship == C.MyShip ? 1 : 0;
            GD.Print($"PLAY spawn: mode {Mode}, seat {C.MySeat}, assist {C.Assist}"); }
        _playT += delta;
        switch (_playStep)
        {
            case 0:
                // The assist state before the toggle is saved so the last step can check that the
                // toggle changed it.
                if (_playT > 2.0) { _playAssist0 = C.Assist; PlayAction("fire_primary", true); _playStep++; }
                break;
            case 1: // release after 1.5 s of held fire, then toggle the flight assist for a second hold
                if (_playT > 3.5)
                {
                    PlayAction("fire_primary", false); _playShotsCoupled = _playShots;
                    GD.Print($"PLAY fire {_playAssist0}: {_playShots} shots, blocked: {_hud.FireBlockedReason(C) ?? "none"}");
                    // The flight-mode toggle is a full press and release within the same frame.
                    PlayAction("toggle_flight_mode", true); PlayAction("toggle_flight_mode", false);
                    _playStep++;
                }
                break;
            case 2:
                if (_playT > 4.5) { PlayAction("fire_primary", true); _playStep++; }
                break;
            case 3:
                if (_playT > 6.0)
                {
                    PlayAction("fire_primary", false);
                    int held = _playShots - _playShotsCoupled;
                    GD.Print($"PLAY fire {C.Assist} (toggled {C.Assist != _playAssist0}): {held} shots");
                    PlayKey(Key.F1); _playStep++;
                }
                break;
            case 4: // controls card opened by F1, closed by Esc
                if (_playT > 6.5) { bool open = _hud.GetNodeOrNull("ControlsCard") != null; PlayKey(Key.Escape); _playStep++;
                    GD.Print($"PLAY F1 controls card open: {open}"); }
                break;
            case 5: if (_playT > 7.0)
                {
                    bool closed = _hud.GetNodeOrNull("ControlsCard") == null;
                    // To pass, both fire holds must have produced shots, the assist state must
                    // have changed, and Esc must have removed the controls card.
                    bool pass = _playShotsCoupled > 0 && _playShots - _playShotsCoupled > 0 && C.Assist != _playAssist0 && closed;
                    GD.Print($"PLAY F1 closed by Esc: {closed}; RESULT {(pass ? "PASS" : "FAIL")}");
                    _playStep++; PrintJitter(); GetTree().Quit(pass ? 0 : 1);
                }
                break;
        }
    }

    /// <summary>
    /// The next two frames after a reset only refill history, so a teleport or view cut does not
    /// register as jitter.
    /// </summary>
    public void ResetJitter() => _jn = 0;

    /// <summary>Injects one mouse motion event, marked with the injected device id.</summary>
    private static void InjectMouse(Vector2 rel)
    {
        var ev = new InputEventMouseMotion { Relative = rel };
        ev.Device = InjectedDevice;
        Input.ParseInputEvent(ev);
    }

    /// <summary>The own ship's predicted turn rate (rad/s).</summary>
    private float OwnRate() => C.Predicted.AngularVelocity.Length();

    /// <summary>Flight feel probe: a full-stick yaw impulse with its rise and settle times and the camera rate steadiness, then
    /// the same impulse under fine aim, plus the HUD draw camera's offset from the camera in pixels.</summary>
    private void DriveFlightScript(double delta)
    {
        if (_flyT < 0)
        {
            _flyT = 0; SetCapture(true);
            var stats = C.Ships[C.MyShip].Stats;
            // MaxTurnRates returns pitch, yaw and roll in X, Y and Z; the probe turns in yaw, so
            // _flyMax takes Y.
            var pitchR = FlightModel.MaxTurnRates(stats, GameFlight.Tuning, 1f);
            _flyMax = pitchR.Y;
            GD.Print($"PLAY flight: scheme {GameSettings.MouseScheme}, max turn rates p/y/r {pitchR.X:0.00}/{pitchR.Y:0.00}/{pitchR.Z:0.00} rad/s, assist {C.Assist}");
            PlayAction("thrust_forward", true);
            // While the turn is watched: the HUD draw camera's angular and positional offset from the camera, in pixels.
            RenderingServer.FramePostDraw += () =>
            {
                if (_flyStep == 2 && IsInsideTree())
                {
                    var hudOri = _hud.DrawCam.Basis.GetRotationQuaternion();
                    var visOri = Cam.GlobalTransform.Basis.GetRotationQuaternion();
                    var dAng = visOri.AngleTo(hudOri);
                    float dDist = Cam.GlobalPosition.DistanceTo(_hud.DrawCam.Origin), fovX = 50f;
                    // The angle between the two orientations plus the scaled position offset is
                    // turned into pixels using the same focal length as the jitter sampler.
                    float err = (dAng + dDist / fovX) * GetViewport().GetVisibleRect().Size.Y / (2f * Mathf.Tan(Mathf.DegToRad(Cam.Fov) / 2f));
                    _flyMarkerErr = Mathf.Max(_flyMarkerErr, err);
                }
            };
        }
        _flyT += delta;
        float vpH = GetViewport().GetVisibleRect().Size.Y;
        var tr = Cam.GlobalTransform;
        var camOri = tr.Basis.GetRotationQuaternion();
        switch (_flyStep)
        {
            case 0: // flying forward straight
                if (_flyT > 1.2)
                {
                    PlayAction("thrust_forward", false);
                    PlayKey(Key.Y); _flyStep++;
                }
                break;
            case 1: // full stick, past the virtual joystick radius
                if (_flyT > 1.6)
                {
                    // The mouse step is 1.2 times the stick radius in pixels, divided by the
                    // sensitivity, so the virtual stick is pushed past its edge.
                    InjectMouse(new Vector2(GameSettings.VjMaxRadius * vpH * 1.2f / GameSettings.VjSensitivity, 0));
                    _flyMark = _flyT; _flyCamPrev = camOri; _flyStep++;
                }
                break;
            case 2: // watch the full-stick turn: rise to 90 percent and camera jitter
                var rate = OwnRate();
                // The rise time is recorded once, at the first frame where the turn rate reaches
                // 90 percent of the maximum yaw rate.
                if (_flyRise < 0 && rate >= 0.9f * _flyMax) _flyRise = (float)(_flyT - _flyMark);
                // Camera rates are gathered only after 0.8 s, once the turn has built up. The
                // frames after each screenshot save are skipped via _flySkip.
                if (_flyT - _flyMark > 0.8 && delta > 0 && _flySkip <= 0) _flyCamRates.Add(_flyCamPrev.AngleTo(camOri) / (float)delta);
                _flySkip--;
                // Up to six screenshots are saved, at 0.25 s intervals from the start of the turn,
                // only when --shot-dir is given.
                if (Args.Get("--shot-dir") is { } dir && _flyShot < 6 && _flyT - _flyMark > _flyShot * 0.25)
                {
                    GetViewport().GetTexture().GetImage().SavePng(Path.Combine(dir, $"turn_{_flyShot}.png"));
                    _flyShot++; _flySkip = 4;
                }
                _flyCamPrev = camOri;
                if (_flyT - _flyMark > 2.2)
                {
                    _flyFull = rate; PlayKey(Key.Y); _flyMark = _flyT; _flyStep++;
                }
                break;
            case 3: // the turn settles
                // The settle time is the first moment the rate falls below 2 percent of the
                // maximum after the stick is released.
                if (_flySettle < 0 && OwnRate() < 0.02f * _flyMax) _flySettle = (float)(_flyT - _flyMark);
                if (_flyT - _flyMark > 1.0)
                {
                    PlayAction("fine_aim", true);
                    InjectMouse(new Vector2(GameSettings.VjMaxRadius * vpH * 1.2f / GameSettings.VjSensitivity, 0));
                    _flyMark = _flyT; _flyStep++;
                }
                break;
            case 4: // fine-aim variant
                if (_flyT - _flyMark > 1.2)
                {
                    _flyFine = OwnRate();
                    PlayAction("fine_aim", false);
                    PlayKey(Key.Y); _flyStep++;
                    float mean = _flyCamRates.Count > 0 ? _flyCamRates.Average() : 0, sd = _flyCamRates.Count > 1
                        ? Mathf.Sqrt(_flyCamRates.Sum(x => (x - mean) * (x - mean)) / (_flyCamRates.Count - 1)) : 0;
                    // Jitter is the coefficient of variation of the camera rate. For example, a
                    // mean of 1.0 rad/s with a standard deviation of 0.15 gives 15 percent. With
                    // no rates it counts as 1, which fails.
                    float jitter = mean > 0 ? sd / mean : 1f;
                    float fineRatio = _flyFull > 0 ? _flyFine / _flyFull : 0;
                    // To pass: rise under 0.5 s, settle under 0.4 s, jitter under 20 percent, full
                    // rate within 10 percent of the maximum, fine aim between 25 and 45 percent of
                    // full rate, and a HUD marker error of at most 1 px.
                    var pass = _flyRise > 0 && _flyRise < 0.5f && _flySettle is >= 0 and < 0.4f
                        && jitter < 0.2f && Mathf.Abs(_flyFull - _flyMax) < 0.1f * _flyMax
                        && fineRatio is > 0.25f and < 0.45f
                        && _flyMarkerErr <= 1.0f;
                    GD.Print($"PLAY flight yaw: full rate {_flyFull:0.00}/{_flyMax:0.00} rad/s, rise to 90% {_flyRise:0.00} s, settle {_flySettle:0.00} s, camera rate {mean:0.00} rad/s jitter {jitter * 100:0}% ({_flyCamRates.Count} frames), fine aim ratio {fineRatio:0.00}; HUD marker error {_flyMarkerErr:0.0} px; RESULT {(pass ? "PASS" : "FAIL")}");
                    PrintJitter();
                    GetTree().Quit(pass ? 0 : 1);
                }
                break;
        }
    }

    public void PrintJitter()
    {
        foreach (var (mode, fr) in _jitter)
        {
            // Modes with fewer than ten samples are skipped.
            if (fr.Count < 10) continue;
            var sorted = fr.OrderBy(x => x).ToList();
            // The p95 index is the sample count times 0.95, rounded down. For example, 40 samples
            // give index 38, which is always inside the list.
            GD.Print($"JITTER {mode} p95 {sorted[(int)(sorted.Count * 0.95)]:0.00} max {sorted[^1]:0.00} px@1440p ({sorted.Count} frames)");
        }
        if (_jJumps.Count > 0) GD.Print("JITTER transitions: " + string.Join("; ", _jJumps));
        if (C.ServerTime > 0) GD.Print($"JITTER net: {C.SnapshotsReceived} snapshots in {C.ServerTime:0.0} s server time, {_jWall:0.0} s wall since welcome");
    }

    /// <summary>Saves an interior screenshot when --shot-dir is given and prints the eye clearance, door and wall state.</summary>
    private void InteriorShot(string name)
    {
        if (Args.Get("--shot-dir") is { } dir)
            GetViewport().GetTexture().GetImage().SavePng(Path.Combine(dir, "interior_" + name + ".png"));
        // The eye position is expressed in the first-person ship's local frame; it is zero when no
        // first-person ship is set.
        var eye = _fpShip == null ? Vector3.Zero : _fpShip.Transform.AffineInverse() * Cam.GlobalPosition;
        float clearance = C.Ships.TryGetValue(C.MyShip, out var ownShip)
            ? InteriorView.Clearance(ownShip.Interior, InteriorGrid.CellOf(C.MyCrew.LocalPos + new Vector3(0, 0.3f, 0)), eye) : -1f;
        // With no doors, the default tuple is used, so the printed distance and opening fraction
        // come from its zero values.
        var nearest = _doors.Count != 0 ? _doors.MinBy(d => d.Item3.DistanceTo(eye)) : default;
        GD.Print($"PLAY interior {name}: mode {Mode}, eye clearance {clearance:0.00} m, near {Cam.Near:0.00}, interior view {_fpOn}, doors {_doors.Count} (kit {_doorRoots.Count(r => r.HasMeta("kit_door"))}), walls hidden {_hiddenWalls.Count}, nearest door {nearest.Item3.DistanceTo(eye):0.0} m open {nearest.Item4:0.00}");
    }

    private void PlaceCrew(Vector3 feet, float yaw)
    {
        C.MyCrew.LocalPos = feet;
        C.MyCrew.LocalVel = Vector3.Zero;
        // _crewPrev is set to the new feet position and the jitter history is reset, so the
        // placement is not counted as movement or jitter.
        _crewPrev = feet;
        ResetJitter();
        LookYaw = yaw;
        LookPitch = -0.1f;
    }
}
