/*
 * Drives a raid on the client, both per rendered frame and per physics tick. _Process polls the
 * connection, checks for a lost link, and then runs a fixed order of steps: decide the view mode,
 * place ship nodes, then avatars, containers, camera, first-person and effects, so later steps
 * read poses set earlier in the same frame. _PhysicsProcess reads input for the current mode and
 * sends pilot, gunner or crew messages, spacing some sends by its tick counter. OnEnded, Abandon
 * and the connection-loss check share the _ended and _leaving flags so that only one of them
 * finishes the raid.
 */
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// World root during a raid. Polls the network interpolation buffers
/// each render frame, drives the player state machine, and runs the fixed-step
/// intents on the server's tick clock.
/// </summary>
public partial class RaidSession : Node3D, IScreenFeedSource
{
	/// <summary>
	/// Runs at most once because of _ended; later end notifications, or one arriving after
	/// Abandon's fallback has fired, return here.
	/// </summary>
	private void OnEnded()
	{
		if (_ended)
		{
			return;
		}
		_ended = true;
		Mode = ViewMode.Dead;
		var end = C.End;
		// Only Extracted plays the success sound; every other reason, including Disconnected,
		// plays the failure sound.
		GameAssets.Play2D(this, end.Reason == EndReason.Extracted ? "extraction_success" : "extraction_failure", 0f);
		string title = end.Reason switch
		{
			EndReason.Extracted => RaidText.T("end.extracted"),
			EndReason.Killed => RaidText.T("end.killed"),
			EndReason.Disconnected => RaidText.T("end.disconnected"),
			_ => RaidText.T("end.mia"),
		};
		// A player who chose to leave gets the "left" title whatever reason the server sent.
		if (_leaving)
		{
			title = RaidText.T("end.left");
		}
		var report = new RaidReport(title, RaidText.ServerText(end.Text), end.Cargo, end.Kills, end.Time, end.Reason, RaidId);
		_endReport = report;
		// When leaving, the report appears at once and the connection closes, skipping both the
		// death screen and the delay.
		if (_leaving)
		{
			C.Close();
			ClientApp.Instance.ShowReport(report);
			return;
		}
		// On death the mouse is released and the report is passed to a DeathScreen instead of a
		// timed report.
		if (end.Reason == EndReason.Killed)
		{
			SetCapture(false);
			_hud.AddChild(new DeathScreen { Name = "DeathScreen", Report = report, Session = this });
			return;
		}
		// For any other reason the report appears after a 2.5 second pause.
		GetTree().CreateTimer(2.5).Timeout += () => ClientApp.Instance.ShowReport(report);
	}

	/// <summary>
	/// Does nothing once leaving or ended; otherwise it asks the server to abandon and waits for
	/// the server's end message through OnEnded.
	/// </summary>
	public void Abandon()
	{
		if (_leaving || _ended)
		{
			return;
		}
		_leaving = true;
		C.SendAction(ActionKind.Abandon, 0, 0, default);
		// Fallback: if no end has arrived after 3 seconds and the session is still in the tree, it
		// ends locally with an empty Disconnected report.
		GetTree().CreateTimer(3).Timeout += () =>
		{
			if (!_ended && IsInsideTree())
			{
				_ended = true;
				C.Close();
				ClientApp.Instance.ShowReport(new RaidReport(RaidText.T("end.left"), RaidText.T("end.left_fallback"),
					new System.Collections.Generic.List<(string, int)>(), 0, C.ServerTime, EndReason.Disconnected, RaidId));
			}
		};
	}

	public override void _Process(double delta)
	{
		// Polling first means every step below sees this frame's network state.
		C.Poll(delta);
		DrivePlayScript(delta);
		if (C.MyShip != 0 && ShipNodes.TryGetValue(C.MyShip, out var mine) && C.OwnThrusterThrottles.Length > 0)
		{
			mine.Visual.SetThrusterThrottles(C.OwnThrusterThrottles);
		}
		// Perf logging disables vsync on the first welcomed frame and averages over a 6 s window.
		// With --fps-from at its default of 4, frames with _fpsT in (4, 10] are counted. The first
		// frame past 10 logs, for example 600 frames in 6.0 s as 100.0 fps and 10.00 ms, and then
		// zeroes _fpsFrames so it logs only once.
		if (Args.Has("--fps-log") && C.Welcomed)
		{
			if (_fpsT == 0)
			{
				DisplayServer.WindowSetVsyncMode(DisplayServer.VSyncMode.Disabled);
			}
			_fpsT += delta;
			var from = Args.GetFloat("--fps-from", 4f);
			if (_fpsT > from && _fpsT <= from + 6)
			{
				_fpsFrames++;
				_fpsTime += delta;
			}
			else if (_fpsT > from + 6 && _fpsFrames > 0)
			{
				Log.Info("perf", $"fps avg {_fpsFrames / _fpsTime:0.0} ({_fpsTime * 1000 / _fpsFrames:0.00} ms) at {GetViewport().GetVisibleRect().Size} fog quality {GameSettings.FogQuality}; process {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0} ms, physics {Performance.GetMonitor(Performance.Monitor.TimePhysicsProcess) * 1000:0.0} ms, objects {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame):0}, draw calls {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame):0}, prims {Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame) / 1e6:0.0} M; geometry nodes world {CountGeo(World)} ships {ShipNodes.Values.Sum(n => CountGeo(n))} depth {CountGeo(Depth)}");
				_fpsFrames = 0;
			}
		}
		if (C.Net.State == ClientNetState.Interrupted && !_ended)
		{
			_disconnectedFor += delta;
			// A link interrupted for over 1 s ends the raid if the client was welcomed or
			// rejected; a link that never got a welcome waits up to 10 s.
			if (_disconnectedFor > 1.0 && (C.Welcomed || C.RejectReason != null || _disconnectedFor > 10.0))
			{
				_ended = true;
				// A server reject reason takes priority over the transport error. A protocol
				// mismatch goes back to the hangar with a version dialog, while any other reason
				// shows a connection-lost report.
				var reason = C.RejectReason ?? C.Net.LastError;
				if (reason.StartsWith("protocol mismatch", System.StringComparison.Ordinal))
				{
					bool serverOlder = ServerProtocolOlder(reason);
					ClientApp.Instance.ShowHangar();
					Brarato.Game.Client.UI.UiDialog.Alert(ClientApp.Instance.UiRoot, RaidText.T("version.title"), RaidText.T(serverOlder ? "version.server_old" : "version.client_old", reason), Brarato.Game.Client.UI.UiDialog.Kind.Error);
					return;
				}
				ClientApp.Instance.ShowReport(new RaidReport("CONNECTION LOST", "Raid server: " + reason + ". You can rejoin from the hangar while the raid is running.",
					new System.Collections.Generic.List<(string, int)>(), 0, C.ServerTime, Common.Net.EndReason.Disconnected, RaidId));
				return;
			}
		}
		DrainBuilds();
		UpdateHolds((float)delta);
		// Iterates a copy so arrivals can be removed; ids whose ship node does not exist yet stay
		// pending for a later frame.
		foreach (var id in _pendingArrivals.ToList())
		{
			if (ShipNodes.TryGetValue(id, out var n))
			{
				Space.JumpArrival.Trigger(n, id == C.MyShip);
				_pendingArrivals.Remove(id);
			}
		}
		// Mode must be settled before Place, which uses it to choose the predicted pose for the
		// piloted own ship.
		UpdateMode();
		foreach (var n in ShipNodes.Values)
		{
			Place(n);
		}
		UpdateAvatars();
		GetNodeOrNull<Systems.SystemsView>("SystemsView")?.AfterPlace();
		UpdateContainers();
		UpdateCamera((float)delta);
		UpdateFpArms((float)delta);
		UpdateGunnery((float)delta);
		// Passes the camera position in the own ship's local space, or zero when there is no
		// first-person ship.
		EndFirstPersonFrame(_fpShip is { } fps ? fps.Transform.AffineInverse() * Cam.GlobalPosition : Vector3.Zero);
		SampleJitter(delta);
		Depth?.Track(Cam.GlobalPosition, (float)delta);
		UpdateFx((float)delta);
		UpdateAudioHooks((float)delta);
	}

	/// <summary>
	/// Mouse capture changes only when the (Mode, Station) pair changes, not every frame. Science,
	/// Dock and Dead release the mouse, and nothing changes while loot or the menu is open.
	/// </summary>
	private void UpdateMode()
	{
		UpdateModeInner();
		var now = (Mode, Station);
		if (_prevMode != now)
		{
			_prevMode = now;
			bool readingNow = Mode == ViewMode.Station && (Station == Core.Ships.CrewStation.Science || Station == Core.Ships.CrewStation.Dock);
			if (!LootOpen && !_hud.MenuOpen)
			{
				SetCapture(!readingNow && Mode != ViewMode.Dead);
			}
		}
	}

	private void UpdateModeInner()
	{
		// Before the welcome the mode is Boot; after the end it stays Dead.
		if (!C.Welcomed || _ended)
		{
			Mode = _ended ? ViewMode.Dead : ViewMode.Boot;
			return;
		}
		// A zero ship id means the player is not aboard any ship, so the mode is EVA.
		if (C.MyShip == 0)
		{
			Mode = ViewMode.Eva;
			Station = Core.Ships.CrewStation.None;
			return;
		}
		// When seated, the station comes from the seat with the matching slot. The pilot seat
		// gives Pilot mode and any other seat gives Station; an unseated player aboard is Walking.
		if (C.MySeat >= 0 && C.Ships.TryGetValue(C.MyShip, out var csInt))
		{
			Station = csInt.Interior.Seats.FirstOrDefault(x => x.Slot == C.MySeat).Station;
			Mode = Station == Core.Ships.CrewStation.Pilot ? ViewMode.Pilot : ViewMode.Station;
			return;
		}
		Station = Core.Ships.CrewStation.None;
		Mode = ViewMode.Walking;
	}

	/// <summary>Place a ship node at the interpolated pose.</summary>
	private void Place(ShipNode n)
	{
		var cs = n.Ship;
		bool isMine = cs.Id == C.MyShip;
		// Other ships are hidden beyond the larger of 2500 units or 150 radii; a radius of 20
		// gives 3000. The own ship is never hidden.
		float cull = Mathf.Max(2500f, n.Radius * 150f);
		float dist2 = Cam.GlobalPosition.DistanceSquaredTo(n.Transform.Origin);
		bool hide = !isMine && dist2 > cull * cull;
		double now = Godot.Time.GetTicksMsec() / 1000.0;
		if (!isMine)
		{
			// Hiding an object in Godot still updates its transform. A distant ship
			// is visually inert except for engine lights, so refresh its pose at far
			// lower simulation-frame rates instead of on every rendered frame.
			double interval = hide ? 0.2 : dist2 > 1200f * 1200f ? 1d / 30 : 0;
			if (now - n.LastUpdate < interval)
			{
				return;
			}
		}
		// Effect delta is the time since this node last updated, capped at 0.5 s; the first update
		// uses the frame delta.
		float delta = n.LastUpdate > 0 ? (float)Mathf.Min(now - n.LastUpdate, 0.5) : (float)GetProcessDeltaTime();
		n.LastUpdate = now;
		Vector3 lp;
		Quaternion lq;
		// The piloted own ship uses client prediction blended by the physics interpolation
		// fraction. Every other ship samples its buffer at RenderTime.
		if (cs.Id == C.MyShip && Mode == ViewMode.Pilot)
		{
			(lp, lq) = C.PredictedRenderPose((float)Engine.GetPhysicsInterpolationFraction(), (float)GetProcessDeltaTime());
		}
		else
		{
			(lp, lq, _) = cs.Sample(C.RenderTime);
		}
		n.Transform = cs.Xform(lp, lq);
		// Visible is written only when it changes.
		if (n.Visual.Visible == hide)
		{
			n.Visual.Visible = !hide;
		}
		if (hide)
		{
			return;
		}
		// Effects and turret aiming run only for the own ship or ships within 1500 units; the
		// throttle byte is scaled to 0..1.
		bool fx = isMine || dist2 < 1500f * 1500f;
		n.Visual.UpdateFx(n.Transform, cs.Latest.Throttle / 255f, isMine && Mode == ViewMode.Pilot && Boosting, delta, fx);
		if (fx)
		{
			AimShipTurrets(n, delta);
		}
	}

	private void UpdateAvatars()
	{
		// Ids not seen this frame have their avatars freed below; the local player never gets one.
		var seen = new System.Collections.Generic.HashSet<ushort>();
		foreach (var (id, cn) in C.Crew)
		{
			if (id == C.MyIndex)
			{
				continue;
			}
			seen.Add(id);
			if (!_avatars.TryGetValue(id, out var av))
			{
				av = new CrewAvatar { Name = $"Crew{id}" };
				AddChild(av);
				_avatars[id] = av;
			}
			// Avatars are parented to the node of the ship they are on, or to the session when
			// floating or when that node is missing, so positions are in ship-local space.
			Node parent = cn.ShipEntity != 0 && ShipNodes.TryGetValue(cn.ShipEntity, out var sn) ? sn : this;
			if (av.GetParent() != parent)
			{
				av.Reparent(parent, false);
			}
			// Moves 30% of the way toward the reported position each frame, smoothing snapshot
			// steps.
			av.Position = av.Position.Lerp(cn.Pos, 0.3f);
			av.Rotation = new Vector3(0, cn.Yaw, 0);
			av.Seated = cn.SeatSlot >= 0;
			av.Floating = cn.ShipEntity == 0;
		}
		foreach (var key in _avatars.Keys.Where(k => !seen.Contains(k)).ToList())
		{
			_avatars[key].QueueFree();
			_avatars.Remove(key);
		}
	}

	/// <summary>Loose cargo, advanced with its latest velocity snapshot and slowly
	/// spinning. Purely cosmetic: the server owns the truth.</summary>
	private void UpdateContainers()
	{
		// Containers are created on first sight and freed once they leave C.Containers. Each frame
		// the container's position advances by its velocity and the node eases 20% toward it.
		foreach (var (id, cc) in C.Containers)
		{
			if (!_containerNodes.TryGetValue(id, out var node))
			{
				node = new Node3D { Name = $"Crate{id}" };
				node.AddChild(new MeshInstance3D
				{
					Mesh = new BoxMesh { Size = new Vector3(2.5f, 2.5f, 4f) },
					MaterialOverride = GameAssets.Material(new Color("8a7a52"), 0.6f, 0.45f)
				});
				node.AddChild(new OmniLight3D { OmniRange = 12, LightColor = UI.UiTheme.Amber, LightEnergy = 1.5f });
				AddChild(node);
				_containerNodes[id] = node;
			}
			cc.Pos += cc.Vel * (float)GetProcessDeltaTime();
			node.Position = node.Position.Lerp(cc.Pos, 0.2f);
			node.RotateY(0.2f * (float)GetProcessDeltaTime());
		}
		foreach (var id in _containerNodes.Keys.Where(id => !C.Containers.ContainsKey(id)).ToList())
		{
			_containerNodes[id].QueueFree();
			_containerNodes.Remove(id);
		}
	}

	public Vector3 EyeWorld()
	{
		if (C.MyShip != 0 && ShipNodes.TryGetValue(C.MyShip, out var sn))
		{
			// Aboard a ship, the eye sits 1.65 above the crew render position and is moved into
			// world space by the ship transform; otherwise it is the EVA position.
			return sn.Transform * (CrewRenderPos + new Vector3(0, 1.65f, 0));
		}
		return EvaRenderPos;
	}

	private void UpdateCamera(float dt)
	{
		// The fill light follows the camera, tilted 0.35 rad about its right axis.
		_camFill.GlobalTransform = Cam.GlobalTransform.RotatedLocal(Vector3.Right, -0.35f);
		Cam.Fov = GameSettings.Fov;
		ShipNodes.TryGetValue(C.MyShip, out var ship);
		switch (Mode)
		{
			case ViewMode.Pilot:
				if (ship != null)
				{
					PilotCamera(ship, dt);
				}
				break;
			case ViewMode.Dead:
				// While dead, the camera moves only when spectating.
				if (_spectating)
				{
					SpectateCamera(dt);
				}
				break;
			case ViewMode.Station when ship != null && Station == Core.Ships.CrewStation.Gunner:
			{
				var bounds = Sim.ShipGeometry.Bounds(ship.Ship.Bp, GameData.Modules);
				// The gunner eye sits above the hull bounds centre, at half the bounds height plus
				// 2.5.
				var turretEye = bounds.GetCenter() + new Vector3(0, bounds.Size.Y * 0.5f + 2.5f, 0);
				Cam.GlobalTransform = ship.Transform * new Transform3D(Basis.FromEuler(new Vector3(LookPitch, LookYaw, 0), EulerOrder.Yxz), turretEye);
				break;
			}
			case ViewMode.Station:
			case ViewMode.Walking:
				if (ship != null)
				{
					var look = Basis.FromEuler(new Vector3(LookPitch, LookYaw, 0), EulerOrder.Yxz);
					// Walking uses the smoothed render position at eye height 1.6, a seated
					// station uses the crew's local position at 1.25, and the eye is kept inside
					// the interior with a 0.35 margin.
					var feet = Mode == ViewMode.Walking ? CrewRenderPos : C.MyCrew.LocalPos;
					var eye = feet + new Vector3(0, Mode == ViewMode.Station ? 1.25f : 1.6f, 0);
					if (C.Ships.TryGetValue(C.MyShip, out var cs))
					{
						eye = Sim.InteriorView.ClampEye(cs.Interior, Sim.InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0)), eye, 0.35f);
					}
					Cam.Near = 0.05f;
					Cam.GlobalTransform = ship.Transform * new Transform3D(look, eye);
					SetFirstPerson(ship, true);
				}
				break;
			case ViewMode.Eva:
				Cam.GlobalTransform = new Transform3D(Systems.SystemsView.EvaLookBasis(this, Basis.FromEuler(new Vector3(LookPitch, LookYaw, 0), EulerOrder.Yxz)), EvaRenderPos + new Vector3(0, 0.6f, 0));
				break;
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		// _tick advances only on welcomed, connected ticks, and the send intervals below are
		// measured in those ticks.
		if (!C.Welcomed || _ended || C.Net.State != ClientNetState.Connected)
		{
			return;
		}
		_tick++;
		// Blocked input covers an open loot window or a released mouse.
		bool blocked = LootOpen || !_captured;
		switch (Mode)
		{
			case ViewMode.Pilot:
			{
				float thrust = Axis("thrust_forward", "thrust_back");
				// Bit 0 of Assist selects lever mode, where the thrust axis moves a persistent
				// lever at 0.6 per second within -0.3..1. Holding forward (axis -1) at 60 Hz takes
				// the lever from 0 to 1 in about 1.7 s. Brake snaps it to 0.
				bool leverMode = ((int)C.Assist & 1) != 0;
				if (leverMode && !blocked)
				{
					Lever = Mathf.Clamp(Lever - thrust * (float)delta * 0.6f, -0.3f, 1f);
				}
				if (!blocked && Input.IsActionPressed("brake"))
				{
					Lever = 0f;
				}
				var tr = new Vector3(Axis("strafe_left", "strafe_right"), Axis("strafe_down", "strafe_up"), leverMode ? -Lever : thrust);
				_pilotTr = tr;
				var pad = new Vector2(Input.GetJoyAxis(0, JoyAxis.RightX), Input.GetJoyAxis(0, JoyAxis.RightY));
				// Mouse and pad sticks are summed, the pad scaled down while fine aiming, and the
				// result is limited to length 1.
				var stick = (PilotStick(blocked, (float)delta) + PadStick(pad) * (FineAim ? GameSettings.FineAimScale : 1f)).LimitLength(1f);
				var rot = new Vector3(GameSettings.InvertY ? stick.Y : -stick.Y, -stick.X, Axis("roll_right", "roll_left"));
				ShipModeInput(blocked, (float)delta, ref tr, ref rot);
				var flags = PilotFlags.None;
				if (!blocked && Input.IsActionPressed("fire_primary"))
				{
					flags |= PilotFlags.FirePrimary;
				}
				if (!blocked && Input.IsActionPressed("fire_secondary"))
				{
					flags |= PilotFlags.FireSecondary;
				}
				// Boost and brake ignore blocking; the brake flag is left out while ship mode is
				// active.
				if (Input.IsActionPressed("boost"))
				{
					flags |= PilotFlags.Boost;
				}
				if (Input.IsActionPressed("brake") && !ShipModeActive)
				{
					flags |= PilotFlags.Brake;
				}
				// These command-line switches override pilot input for automated runs.
				if (Args.Has("--autothrottle"))
				{
					tr = new Vector3(0, 0, -1);
					Lever = 1f;
					rot = new Vector3(0, 0.15f, 0);
					flags |= PilotFlags.Boost;
					blocked = false;
				}
				if (Args.Has("--cruise"))
				{
					Lever = 0.3f;
					tr = new Vector3(0, 0, -0.3f);
					rot = Vector3.Zero;
					blocked = false;
				}
				if (Args.Has("--autolock") && C.Own.Lock == 0 && Engine.GetProcessFrames() % 60 == 0)
				{
					CycleTarget();
				}
				Boosting = !blocked && (flags & PilotFlags.Boost) != 0 && C.Own.PowerSat > 0f;
				// Blocked input outside ship mode sends zero translation and rotation, but the
				// flags and aim are still sent.
				bool mute = blocked && !ShipModeActive;
				C.SendPilot(mute ? Vector3.Zero : tr, mute ? Vector3.Zero : rot, flags, AimDir());
				break;
			}
			case ViewMode.Station:
				// The gunner sends every second tick and seated crew every sixth; walking and EVA
				// below send every second tick.
				if (Station == Core.Ships.CrewStation.Gunner && _tick % 2 == 0)
				{
					C.SendGunner(AimDir(), !blocked && Input.IsActionPressed("fire_primary"));
				}
				C.MyCrew.Yaw = LookYaw;
				C.MyCrew.Pitch = LookPitch;
				if (_tick % 6 == 0)
				{
					C.SendCrew();
				}
				break;
			case ViewMode.Walking:
				if (C.Ships.TryGetValue(C.MyShip, out var cs))
				{
					var input = new Sim.CrewInput
					{
						Move = blocked ? Vector2.Zero : new Vector2(Axis("strafe_left", "strafe_right"), Axis("thrust_back", "thrust_forward")),
						Yaw = LookYaw,
						Pitch = LookPitch,
						Jump = !blocked && Input.IsActionJustPressed("strafe_up"),
						Sprint = Input.IsActionPressed("boost")
					};
					// The position from before this step is kept before the crew motor moves the
					// local crew.
					_crewPrev = C.MyCrew.LocalPos;
					Sim.CrewMotor.Step(ref C.MyCrew, in input, cs.Interior, (float)delta);
					if (_tick % 2 == 0)
					{
						C.SendCrew();
					}
					// Footsteps play every 24 ticks while grounded at a speed over 2, alternating
					// samples on the 48-tick parity.
					if (C.MyCrew.Grounded && C.MyCrew.LocalVel.LengthSquared() > 4f && _tick % 24 == 0)
					{
						GameAssets.Play2D(this, _tick % 48 == 0 ? "footstep_metal_1" : "footstep_metal_2", -12f);
					}
				}
				break;
			case ViewMode.Eva:
			{
				var move = blocked ? Vector3.Zero : new Vector3(Axis("strafe_left", "strafe_right"), Axis("strafe_down", "strafe_up"), Axis("thrust_forward", "thrust_back"));
				// The position from before this step is kept before the EVA motor moves it.
				_evaPrev = C.EvaPos;
				Sim.EvaMotor.Step(ref C.EvaPos, ref C.EvaVel, Basis.FromEuler(new Vector3(LookPitch, LookYaw, 0), EulerOrder.Yxz), move, Input.IsActionPressed("boost"), (float)delta);
				C.MyCrew.Yaw = LookYaw;
				C.MyCrew.Pitch = LookPitch;
				if (_tick % 2 == 0)
				{
					C.SendCrew();
				}
				break;
			}
		}
	}

	private static float Axis(string neg, string pos)
	{
		// Positive action minus negative action, giving a value in -1..1.
		return Input.GetActionStrength(pos) - Input.GetActionStrength(neg);
	}

	/// <summary>
	/// When piloting, aims from the ship origin toward AimPoint, or along the ship's forward axis
	/// when no aim point is valid; otherwise it casts the ray through the screen centre.
	/// </summary>
	public Vector3 AimDir()
	{
		var centre = GetViewport().GetVisibleRect().Size / 2f;
		if (Mode == ViewMode.Pilot && ShipNodes.TryGetValue(C.MyShip, out var ship))
		{
			if (!AimValid)
			{
				return (ship.Transform.Basis.Orthonormalized() * Vector3.Forward).Normalized();
			}
			return (AimPoint - ship.Transform.Origin).Normalized();
		}
		return Cam.ProjectRayNormal(centre);
	}
}
