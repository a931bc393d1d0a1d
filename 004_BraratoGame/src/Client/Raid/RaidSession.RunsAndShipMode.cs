using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;


namespace Brarato.Game.Client.Raid;
public partial class RaidSession : Node3D, IScreenFeedSource
{
    // ----- scripted sanity sessions (dev runs; each takes its shots and quits) -----

    void DriveInteriorScript(double delta)
    {
        if (_inT < 0) { _inT = 0; SetCapture(true); }
        _inT += delta;
        if (!C.Ships.TryGetValue(C.MyShip, out var s)) return;
        // _inPlace is kept once set, so the pose is reapplied every frame and not only on the step
        // that chose it.
        if (_inPlace is { } p) PlaceCrew(p.Pos, p.Yaw);   // after CrewTick/SnapCrew, before the shot
        var g = s.Interior;
        switch (_inStep)
        {
            case 0 when _inT > 1.5:
                PlayAction("leave_seat", true);   // stand up
                _inStep++;
                break;
            case 1 when _inT > 2.3:
                PlayAction("leave_seat", false);  // release, so movement works
                _inStep++;
                break;
            case 2 when _inT > 3.5 && Mode == ViewMode.Walking:
                // head toward the pilot's seat for the cockpit shot
                if (g.Seats.FirstOrDefault(x => x.Station == CrewStation.Pilot) is { Station: CrewStation.Pilot } pilot)
                {
                    var pFoot = InteriorGrid.FloorPos(pilot.Cell) + new Vector3(0, 0.02f, 0);
                    _inPlace = (pFoot + new Vector3(0, 0, 0.9f), 0f);   // just in front of the seat
                }
                _inStep++;
                // Step 2 may fire well after 3.5 s while it waits for walking mode, so the clock
                // is pulled back and the cockpit shot comes 0.7 s after the pose is set.
                _inT = 3.5;   // give the avatar a beat to reach the new pose
                break;
            // With --interior-hold the run never leaves step 3, so the crew stays at the cockpit
            // pose and the session does not quit.
            case 3 when _inT > 4.2 && !Args.Has("--interior-hold"):
                InteriorShot("cockpit");
                var seat = g.Seats.FirstOrDefault(x => x.Station == CrewStation.Engineering);
                // When no Engineering seat matches, the station check fails and the crew goes to
                // the walkable cell with the largest Z. Last() throws if Walkable is empty.
                var goal = seat.Station != CrewStation.Engineering
                    ? g.Walkable.OrderBy(c => c.Z).Last() : seat.Cell;
                var gFoot = InteriorGrid.FloorPos(goal) + new Vector3(0, 0.02f, 0);
                _inPlace = (gFoot + new Vector3(0, 0, -0.6f), Mathf.Pi);
                _inStep++;
                break;
            case 4 when _inT > 4.9:
                InteriorShot("engineering");
                // Looks for a cell that is walkable on both sides along Z. The fallback First() is
                // evaluated before the search, so an empty Walkable throws even if the search
                // would not run.
                var stand = g.Walkable.FirstOrDefault(c => g.IsWalkable(c + new Int3(0, 0, 1)) && g.IsWalkable(c + new Int3(0, 0, -1)), g.Walkable.First());
                var foot = InteriorGrid.FloorPos(stand) + new Vector3(0, 0.02f, 0);
                _inPlace = (foot + new Vector3(0, 0, 0.8f), 0f);
                _inStep++;
                break;
            case 5 when _inT > 5.6:
                InteriorShot("corridor");
                // frame a door from inside its cell, standing back so the whole opening is in shot
                var passage = InteriorPassages.Of(g, c => s.Grid.TryGetSlotAt(c, out var slot) ? slot : -1)
                    .FirstOrDefault(p => g.IsWalkable(InteriorGrid.CellOf(p.Floor - p.Normal * 3.6f + new Vector3(0, 0.3f, 0))));
                // A zero normal is the default passage, meaning none qualified. No door pose is
                // set then, and the door shots reuse the corridor pose.
                if (passage.Normal != Vector3.Zero)
                {
                    _doorShot = passage;
                    var back = passage.Floor - passage.Normal * 3.6f;
                    // The yaw turns the view along +Normal, back toward the opening.
                    _inPlace = (back + new Vector3(0, 0.02f, 0), Mathf.Atan2(-passage.Normal.X, -passage.Normal.Z));
                }
                _inStep++;
                break;
            case 6 when _inT > 6.6:
                InteriorShot("door_closed");
                if (_doorShot is { } bp)
                {
                    // Same facing, now 1.1 m from the opening; door_open is taken 1.4 s later.
                    _inPlace = (bp.Floor - bp.Normal * 1.1f + new Vector3(0, 0.02f, 0),
                        Mathf.Atan2(-bp.Normal.X, -bp.Normal.Z));
                }
                _inStep++;
                break;
            case 7 when _inT > 8.0:
                InteriorShot("door_open");
                _inStep++;
                PrintJitter();
                GetTree().Quit(0);
                break;
        }
    }

    void DriveWalkJitter(double delta)
    {
        if (_wjT < 0) { _wjT = 0; SetCapture(true); }
        _wjT += delta;
        switch (_wjStep)
        {
            case 0 when _wjT > 1.5: PlayAction("leave_seat", true); _wjStep = 1; break;
            case 1 when _wjT > 2.3: PlayAction("leave_seat", false); _wjStep = 2; break;
            case 2 when _wjT > 3.0 && Mode == ViewMode.Walking:
                PlayAction("thrust_back", true);       // walk straight back for 2 s
                ResetJitter(); _wjStep = 3; break;
            case 3 when _wjT > 5.0:
                PlayAction("thrust_back", false);
                PlayAction("strafe_left", true);
                LookYaw += 0.4f;                        // and curve as we go
                ResetJitter(); _wjStep = 4; break;
            case 4 when _wjT > 7.0:
                PlayAction("strafe_left", false);
                if (C.Ships.TryGetValue(C.MyShip, out var ws))
                {
                    var seat = ws.Interior.Seats.FirstOrDefault(x => x.Station == CrewStation.Engineering);
                    // Claims only when the found seat has a real slot.
                    if (seat.Slot >= 0) C.SendAction(ActionKind.ClaimSeat, seat.Slot, 0, default);
                }
                _wjStep = 5; break;
            case 5 when _wjT > 11.0: PrintJitter(); GetTree().Quit(0); break;
        }
    }

    /// <summary>
    /// Make sure you can't walk through a wall: thrust forward along each cardinal
    /// axis for 2.5 s and assert every sampled feet cell is floor.
    /// </summary>
    void DriveCollide(double delta)
    {
        if (_coT < 0) { _coT = 0; SetCapture(true); }
        _coT += delta;
        if (_coStep == 0 && _coT > 1.5) { PlayAction("leave_seat", true); _coStep = 1; }
        else if (_coStep == 1 && _coT > 2.3) { PlayAction("leave_seat", false); _coStep = 2; }
        else if (_coStep >= 2 && _coStep < 6 && _coT > 3.0 + (_coStep - 2) * 2.5)
        {
            // sprint, to prove decks never lift
            PlayAction("boost", true);
            PlayAction("thrust_forward", true);
            LookYaw = (_coStep - 2) * Mathf.Pi / 2f;
            _coStep++;
        }
        else if (_coStep == 6 && _coT > 13.5)
        {
            PlayAction("thrust_forward", false);
            PlayAction("boost", false);
            C.Ships.TryGetValue(C.MyShip, out var cs);
            if (cs != null && ShipNodes.TryGetValue(C.MyShip, out var cn))
            {
                // Dump the raw, unmerged blockers near the Jackal's starboard door so
                // a drift can be traced to the box that left its grating, then list
                // every passage a wall still closes off.
                foreach (var bb in cs.Interior.Blockers.Where(bb => bb.Position.Z < 5.5f && bb.End.X > -0.2f && bb.Position.X < 2.7f))
                    GD.Print($"COLLIDE blocker {bb.Position} size {bb.Size}");
                var seeTrough = DoorSeeThrough(cn, cs);
                foreach (var d in seeTrough) GD.Print("COLLIDE blocked passage " + d);
                // Blocked passages count as bad samples, so they also fail the overall collide
                // result.
                _coBad += seeTrough.Count;
                GD.Print($"PLAY interior.door_see_through {(seeTrough.Count == 0 ? "PASS" : "FAIL")} " +
                    $"{InteriorPassages.Of(cs.Interior, c => cs.Grid.TryGetSlotAt(c, out var slot) ? slot : -1).Count} passages, {seeTrough.Count} blocked");
            }
            // Walkable cells reads -1 when the own ship is missing.
            GD.Print($"PLAY collide RESULT {(_coBad == 0 && Mode == ViewMode.Walking ? "PASS" : "FAIL")} bad samples {_coBad}, mode {Mode}, walkable cells {cs?.Interior.Walkable.Count ?? -1}");
            GetTree().Quit(0); _coStep = 7;
        }
        // during walk phases, sample where the feet are
        if (_coStep >= 3 && _coStep <= 6 && (int)(_coT * 4) != (int)((_coT - delta) * 4))
        {
            C.Ships.TryGetValue(C.MyShip, out var s);
            var feet = C.MyCrew.LocalPos;
            var cell = InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0));
            var floorOk = s != null && s.Interior.Walkable.Contains(cell);
            var ok = Mode == ViewMode.Walking && floorOk;
            _coBad += ok ? 0 : 1;
            GD.Print($"COLLIDE t {_coT:0.00} dir {_coStep - 3} mode {Mode} feet {feet.X:0.00},{feet.Y:0.00},{feet.Z:0.00} cell {cell} walkable {floorOk} step {feet.DistanceTo(_coPrev):0.00} m");
            _coPrev = feet;
            // a shot just before each turn, so you can see the case on a deck with
            // gaps around it, not the one the crew spawned on
            var tt = (_coT - 3.0) % 2.5;
            if (tt > 2.1 && tt < 2.4) InteriorShot("collide_dir" + (_coStep - 3));
        }
    }

    // Shoots the carrier bay at three beats of the run and logs whether the
    // carrier frame was found.
    void DriveBay(double delta)
    {
        _bayT = _bayT < 0 ? 0 : _bayT + delta;
        var beats = new[] { 6.0, 11.0, 18.5 };
        var names = new[] { "bay_flyin", "bay_hover", "bay_launch" };
        if (_bayShot < beats.Length && _bayT > beats[_bayShot])
        {
            InteriorShot(names[_bayShot]);
            var sys = GetNodeOrNull<Systems.SystemsView>("SystemsView");
            // Null when there is no SystemsView node, and the log then shows an empty value.
            var framed = sys?.CarrierFrameOf(C.MyShip, out _, out _, out _);
            GD.Print($"PLAY bay {names[_bayShot]}: framed {framed}, boom {_boomFrac:0.00}");
            _bayShot++;
        }
        if (_bayT > 24) { PrintJitter(); GetTree().Quit(0); }
    }

    /// <summary>
    /// Presses and releases the first key bound to an action, as if the player
    /// typed it, so a rebind changes what this drives.
    /// </summary>
    void PlayBoundKey(string action)
    {
        foreach (var ev in InputMap.ActionGetEvents(action))
            if (ev is InputEventKey k)
            {
                // Falls back to the logical keycode when the binding has no physical one. Both
                // fields are set so the event matches either kind of binding.
                var code = k.PhysicalKeycode != 0 ? k.PhysicalKeycode : k.Keycode;
                Input.ParseInputEvent(new InputEventKey { Keycode = code, PhysicalKeycode = code, Pressed = true });
                Input.ParseInputEvent(new InputEventKey { Keycode = code, PhysicalKeycode = code, Pressed = false });
                // Only the first key binding is pressed. With no key bound, nothing is sent.
                return;
            }
    }

    /// <summary>Launch or dock as the pilot would: the same request, toward the first
    /// other ship with a hangar bay, and the prediction the client renders while the
    /// answer is in flight.</summary>
    void BayAction(bool launch)
    {
        // Tags the request with the newest pending input sequence, or 0 with none, and the
        // prediction uses the same number.
        var pending = (uint)(C.PendingInputs.Count > 0 ? C.PendingInputs[^1].Seq : 0u);
        if (launch)
        {
            C.SendAction(ActionKind.Launch, 0, (int)pending, default);
            C.Frames.PredictLaunch(pending);
            return;
        }
        var bay = C.Ships.Values.FirstOrDefault(s => s.Id != C.MyShip && s.Stats.HangarBays.Count > 0);
        // 0 is sent when no other ship has a hangar bay.
        var target = bay?.Id ?? 0;
        C.SendAction(ActionKind.Dock, target, (int)pending, default);
        C.Frames.PredictDock(pending);
        GD.Print($"PLAY baydock dock request toward carrier {target}");
    }

    void DriveBayDock(double delta)
    {
        // Subscribes only on the first frame, while _bdT is still negative.
        if (_bdT < 0) C.NoticeReceived += n => GD.Print("PLAY baydock notice: " + n);
        _bdT = _bdT < 0 ? 0 : _bdT + delta;
        var sys = GetNodeOrNull<Systems.SystemsView>("SystemsView");
        var framed = sys?.CarrierFrameOf(C.MyShip, out _, out _, out _) ?? false;
        void Shot(string name) { InteriorShot(name); GD.Print($"PLAY baydock {name}: framed {framed}, boom {_boomFrac:0.00}, mode {Mode}"); }
        switch (_bdStep)
        {
            case 0 when _bdT > 5.0: Shot("bay_docked"); _bdStep++; break;   // sits in the bay
            case 1 when _bdT > 8.0: BayAction(true); _bdStep++; break;      // launch out the tube
            case 2 when _bdT > 9.5: Shot("bay_launching"); _bdStep++; break;
            case 3 when _bdT > 14.0: Shot("bay_launched"); _bdStep++; break; // clear, back behind it
            case 4 when _bdT > 16.0: BayAction(false); _bdStep++; break;     // and dock again
            case 5 when _bdT > 22.0: Shot("bay_docking"); _bdStep++; break;
            case 6 when _bdT > 28.0: PrintJitter(); GetTree().Quit(0); _bdStep++; break;
        }
    }

    /// <summary>
    /// Captures the end of a run: once dead with squadmates still alive, watch
    /// through the spectator cam for a few seconds and leave the numbers in the log.
    /// </summary>
    void DriveSpectate(double delta)
    {
        // give up once when in EVA, so the run can end in the spectator cam
        if (Mode == ViewMode.Eva && !_spGaveUp)
        {
            _spGaveUp = true;
            C.SendAction(ActionKind.GiveUp, 0, 0, default);
            GD.Print("PLAY spectate: gave up in EVA");
        }
        if (Mode == ViewMode.Dead && !_spectating && _spT < 0 && _endReport != null && C.SquadAlive > 0)
        { StartSpectate(); _spT = 0; GD.Print("PLAY spectate: started"); }
        if (_spT >= 0)
        {
            _spT += delta;
            // Ends 8 s after starting, or after 1 s if the spectator cam is not running.
            if (_spT > 8.0 || (!_spectating && _spT > 1.0))
            {
                GD.Print($"PLAY spectate: done after {_spT:0.0} s, spectating {_spectating}");
                PrintJitter();
                GetTree().Quit(0);
                // Keeps the done block from running again on frames before the quit takes effect.
                _spT = -100;
            }
        }
    }

    /// <summary>What the in-ship screens show: the own ship's state, nearby contacts,
    /// the locked target and the last log lines.</summary>
    public void FillScreenFeed(ScreenFeed f)
    {
        if (!C.Ships.TryGetValue(C.MyShip, out var s))
        {
            // Without an own ship the screens run the demo feed and Live is not set.
            InteriorScreens.Demo(f, Time.GetTicksMsec() / 1000.0, null);
            return;
        }
        f.Live = true;
        f.ShipName = s.Name.Length > 0 ? s.Name : s.Bp.Name;
        f.SystemName = C.RaidType.Length > 0 ? "SECTOR " + C.RaidType.ToUpperInvariant() : "UNCHARTED";
        f.Speed = s.Latest.Vel.Length();
        f.Throttle = s.Latest.Throttle / 255f;
        var nose = s.Latest.Rot * Vector3.Forward;
        // Nose along -Z reads 0°, along +X reads 90°; PosMod folds -90° into 270°.
        f.Heading = Mathf.PosMod(Mathf.RadToDeg(Mathf.Atan2(nose.X, -nose.Z)), 360f);
        f.Hull = HullOf(s);
        // Shield and heat read 0 and power reads full when their capacity is zero, which avoids
        // dividing by zero.
        f.Shield = C.Own.ShieldCap > 0 ? C.Own.Shield / C.Own.ShieldCap : 0f;
        f.Power = C.Own.BatteryCap > 0 ? C.Own.Battery / C.Own.BatteryCap : 1f;
        f.Heat = C.Own.HeatCap > 0 ? C.Own.Heat / C.Own.HeatCap : 0f;
        f.Load = Mathf.Clamp(C.Own.PowerLoad, 0f, 1f);
        f.Threats = C.Own.TargetedBy;
        f.Missiles = C.Own.IncomingMissiles;
        // -1 means the raid has no time limit.
        f.TimeLeft = C.MaxSeconds > 0 ? Mathf.Max(0f, C.MaxSeconds - C.ServerTime) : -1f;
        f.AlarmText = C.Own.Overheated ? "WARNING: OVERHEAT" : "";

        // contacts in the ship's own frame, seen from above
        f.Contacts.Clear();
        var toLocal = new Basis(s.Latest.Rot).Inverse();
        foreach (var other in C.Ships.Values.Where(o => o.Id != s.Id && !o.Debris))
        {
            // The inverse rotation brings the world offset into the ship's frame. X, -Z puts ahead
            // at +Y on the plot.
            var rel = toLocal * (other.Latest.Pos - s.Latest.Pos);
            // Kind 0 is a player ship, 1 an NPC and 2 a container. The flag marks the locked
            // target.
            f.Contacts.Add((new Vector2(rel.X, -rel.Z), other.Npc ? 1 : 0, other.Id == C.Own.Lock));
        }
        // Only the first 16 containers in dictionary order are plotted.
        foreach (var box in C.Containers.Values.Take(16))
        {
            var rel = toLocal * (box.Pos - s.Latest.Pos);
            f.Contacts.Add((new Vector2(rel.X, -rel.Z), 2, false));
        }

        if (C.Own.Lock != 0 && C.Ships.TryGetValue(C.Own.Lock, out var target))
        {
            f.TargetName = (target.Name.Length > 0 ? target.Name : target.Npc ? "HOSTILE" : "CONTACT").ToUpperInvariant();
            f.TargetDist = target.Latest.Pos.DistanceTo(s.Latest.Pos);
            f.TargetHull = HullOf(target);
        }
        else f.TargetDist = -1f;

        f.Log.Clear();
        f.Log.AddRange(Log_.TakeLast(4));
    }

    /// <summary>Hull as a fraction of the blueprint's total module hit points;
    /// destroyed modules count for nothing.</summary>
    static float HullOf(ClientShip s)
    {
        float have = 0, total = 0;
        foreach (var m in s.Bp.Modules)
        {
            // A module with no definition counts as 1 hp.
            var max = GameData.Modules.TryGet(m.ModuleId, out var def) ? def.MaxHp : 1f;
            // A slot with no reported state counts as full and online.
            var (hp, status) = s.Modules.GetValueOrDefault(m.Slot, (max, ModuleStatus.Online));
            // Example: two modules of 100 max hp, one at 40 and one destroyed, give 40 / 200 =
            // 0.2. Hp above max is capped.
            have += status == ModuleStatus.Destroyed ? 0f : Mathf.Min(hp, max);
            total += max;
        }
        // A blueprint with no modules reads as full hull.
        return total > 0 ? have / total : 1f;
    }

    public bool MouseIsStick => !ShipModeActive;
    public bool ShipModeActive => GameFlight.IsShipMode(C.Assist);

    public Telegraph Telegraph { get; private set; }
    public float Rudder { get; private set; }
    public float PitchRudder { get; private set; }
    public float VerticalOrder { get; private set; }
    public float LateralOrder { get; private set; }

    /// <summary>Full ahead for the own ship, or the general limit when there is none.</summary>
    public float ShipFullSpeed => C.Ships.TryGetValue(C.MyShip, out var s)
        ? ShipComputer.FullSpeed(s.Stats, GameFlight.Tuning)
        : GameFlight.Tuning.MaxOperatingSpeed;

    public float Throttle { get; private set; }
    public float RollOrder { get; private set; }

    /// <summary>Ship-mode controls: the toggle, the throttle and the steering orders
    /// that become the flight input.</summary>
    void ShipModeInput(bool ui, float dt, ref Vector3 tr, ref Vector3 rotIn)
    {
        // the mode at login, once, before anyone has touched the toggle
        if (!_shipModeSynced)
        {
            _shipModeSynced = true;
            // Applies the saved mode quietly; a notice is only shown when the player toggles.
            if (ShipModeActive != GameSettings.ShipMode) SetShipMode(GameSettings.ShipMode, false);
        }

        if (!ui && Input.IsActionJustPressed("toggle_ship_mode", false))
        {
            GameSettings.ShipMode = !ShipModeActive;
            GameSettings.Save();
            SetShipMode(GameSettings.ShipMode, true);
        }
        if (!ShipModeActive) return;

        // SteerDir carries the heading and pitch the pilot is flying at between
        // frames; after any gap (entering ship mode, a freelook, a map) re-seat it on
        // the nose, so nothing swings onto a stale heading when ship mode returns
        if (_steerTick != _tick - 1 || _steerShip != C.MyShip) SeedSteerFromNose();
        _steerTick = _tick;

        // Throttle holds on its own: forward and back move it, and it stays where you let go
        var y = ui ? 0f : Axis("thrust_back", "thrust_forward");
        if (y != 0)
        {
            // At 0.5 per second, idle to full ahead takes 2 s. Reverse stops at -0.5.
            Throttle = Mathf.Clamp(Throttle + y * 0.5f * dt, -0.5f, 1f);
            // Pulling back lands on exactly zero instead of a small positive remainder. Holding
            // back on later frames carries on into reverse.
            if (Mathf.Abs(Throttle) < 0.02f && y < 0 && Throttle > 0) Throttle = 0;
        }
        // and the telegraph shown is the one nearest the throttle setting
        Telegraph = Telegraphs.Nearest(Throttle * ShipFullSpeed, ShipFullSpeed);

        FlightInput f;
        if (!ui)
        {
            // The pad's right stick turns the ordered heading and pitch at a fixed
            // rate; the controller takes the order through the normal lag.
            var stick = PadStick(new Vector2(Input.GetJoyAxis(0, JoyAxis.RightX), Input.GetJoyAxis(0, JoyAxis.RightY)));
            if (stick != Vector2.Zero)
                SteerStick(stick * PadSteerRate * dt);
        }
        var orders = SteerOrdersNow();
        Rudder = orders.Yaw;          // the controller's surface shows the same order
        PitchRudder = orders.Pitch;
        LateralOrder = ui ? 0 : Axis("strafe_left", "strafe_right");
        VerticalOrder = ui ? 0 : Axis("strafe_down", "strafe_up");
        RollOrder = ui ? 0 : Axis("roll_right", "roll_left");
        Lever = Throttle;     // the gauge reads the order
        Stick = Vector2.Zero; // the freelook wheel is not in this mode
        f = Telegraphs.Orders(Throttle, Rudder, VerticalOrder, PitchRudder, LateralOrder, RollOrder);
        tr = ShipGeometry.V(f.Translate);
        rotIn = ShipGeometry.V(f.Rotate);
    }

    /// <summary>The same controller call the server makes, from the state we last
    /// agreed on.</summary>
    (float Yaw, float Pitch) SteerOrdersNow()
    {
        // No orders until SteerDir has been seeded for the current own ship.
        if (!C.Ships.TryGetValue(C.MyShip, out var s) || _steerShip != C.MyShip) return (0, 0);
        // A power saturation of zero or less is treated as full power.
        float sat = C.Own.PowerSat <= 0 ? 1f : C.Own.PowerSat;
        // While in a carrier frame, steer from the frame-local prediction.
        var state = C.Frames.OwnFramed ? C.Frames.PredLocal : C.Predicted;
        return ShipComputer.SteerOrders(ref state, ShipGeometry.N(SteerDir), s.Stats, GameFlight.Tuning, sat);
    }

    /// <summary>Entering ship mode matches the telegraph to your current speed, so
    /// nothing jumps; leaving it matches the lever the same way.</summary>
    void SetShipMode(bool on, bool notice)
    {
        var speed = C.Telemetry.ForwardSpeed;
        if (on)
        {
            // Example: 60 m/s with a full speed of 120 gives throttle 0.5. A zero full speed gives
            // 0.
            Throttle = Mathf.Clamp(ShipFullSpeed > 0 ? speed / ShipFullSpeed : 0f, -0.5f, 1f);
            Telegraph = Telegraphs.Nearest(speed, ShipFullSpeed);
            VjCursor = Vector2.Zero;
            Stick = Vector2.Zero;
            SeedSteerFromNose();    // already on the heading we were flying
            C.SendAction(ActionKind.SetLockAssist, GameFlight.Pack(FlightAssist.ShipMode), 0, default);
        }
        else
        {
            // Leaving ship mode clamps the lever to -0.3..1 of the operating limit, a narrower
            // reverse than ship mode's -0.5.
            Lever = Mathf.Clamp(speed / GameFlight.Tuning.MaxOperatingSpeed, -0.3f, 1f);
            C.SendAction(ActionKind.SetLockAssist, GameFlight.Pack(FlightAssist.RotationalOnly), 0, default);
        }
        if (!notice) return;
        // named by what they are bound to, not by key name, so a rebind or a pad
        // moves these words too
        if (on) Notice(RaidText.T("ship.mode_on", GameSettings.EventText("thrust_forward"), GameSettings.EventText("thrust_back")), false);
        else Notice(RaidText.T("ship.mode_off", GameSettings.EventText("toggle_flight_mode")), false);
    }

    /// <summary>Adds the ship-mode gauge to the HUD, once the HUD is there.</summary>
    void UpdateShipModeView()
    {
        if (_shipGauge == null && GodotObject.IsInstanceValid(_hud))
        {
            _shipGauge = new ShipModeGauge { Name = "ShipModeGauge", Session = this };
            _hud.AddChild(_shipGauge);
        }
    }

    public bool Spectating => _spectating;

    /// <summary>3rd/EVA view: the camera sits behind and above the ship so its
    /// bank and climb read on screen.</summary>
    void ChaseCamera(ShipNode own, float dt)
    {
        // Half the blueprint's bounding diagonal, never under 5 m.
        float r = Mathf.Max(ShipGeometry.Bounds(own.Ship.Bp, GameData.Modules).Size.Length() * 0.5f, 5f);

        // Look direction, spring-damped; the view is tilted slightly down
        // so the ship sits at frame center instead of in the lower quarter.
        var raw = ((Transform3D)own.Transform).Basis.Orthonormalized().GetRotationQuaternion();
        _camRot = _camRotInit
            ? _camRot.Slerp(raw, 1f - Mathf.Exp(-dt / CamLagSeconds)).Normalized()
            : raw;
        _camRotInit = true;
        var b = new Basis(_camRot);
        _chaseZoom = Mathf.Lerp(_chaseZoom, GameSettings.ChaseZoom, 1f - Mathf.Exp(-10f * dt));
        var focus = own.Transform * own.Ship.Com;
        // 20° above the tail: with r = 10 and zoom 1 the camera sits 34 m out, about 11.6 m up and
        // 32 m back.
        var pos = focus + b * new Vector3(0f, Mathf.Sin(Mathf.DegToRad(20f)), Mathf.Cos(Mathf.DegToRad(20f))) * r * 3.4f * _chaseZoom;

        pos = BayBoom(own, focus, pos, dt);
        // Near plane scales with ship size, held between 0.1 and 1.
        Cam.Near = Mathf.Clamp(r * CamLagSeconds, 0.1f, 1f);
        Cam.GlobalTransform = new Transform3D(
            b * new Basis(Vector3.Right, Mathf.DegToRad(-2f)), pos);
    }
}
