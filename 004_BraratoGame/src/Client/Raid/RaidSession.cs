using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Content;
using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Brarato.Game.Client.InteriorLighting;
using Brarato.Game.Client.Raid.Systems;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

/// <summary>One raid as the client sees it.</summary>
public partial class RaidSession : Node3D, IScreenFeedSource
{
	AudioStreamPlayer _seekPlayer, _lockedPlayer;

	double _fpsT;
	double _fpsTime;
	int _fpsFrames;

	/// <summary>The current stick deflection, read by the HUD.</summary>
	public Godot.Vector2 Stick;

	/// <summary>Free-look: the mouse's yaw/pitch offset from where a resting third-person camera
	/// sits, in radians.</summary>
	public float LookYaw, LookPitch;
	/// <summary>Pilot free-look chord held (the <c>free_look</c> action).</summary>
	public bool FreeLooking => Mode == ViewMode.Pilot && Input.IsActionPressed("free_look");

	public float Lever; // ship-mode gauge cursor
	ShipModeGauge _shipGauge;
	public bool Boosting; // held boost, layer on top of the mode
	SpeedDust _dust; // presentational star-streaks in the line of sight
	float _fovExtra; // presentational sprint widen above GameSettings.Fov, decays
	bool _wasBoosting; // edge detect for the boost's one-shot sfx
	const string FlashShader =
		"shader_type spatial;\nrender_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;\nuniform vec4 tint : source_color = vec4(1.0, 0.6, 0.25, 1.0);\nuniform float fade = 1.0;\nvoid vertex() { MODELVIEW_MATRIX = VIEW_MATRIX * mat4(INV_VIEW_MATRIX[0] * length(MODEL_MATRIX[0].xyz), INV_VIEW_MATRIX[1] * length(MODEL_MATRIX[1].xyz), INV_VIEW_MATRIX[2], MODEL_MATRIX[3]); }\nvoid fragment() {\n    float r = length(UV * 2.0 - 1.0);\n    float core = pow(max(0.0, 1.0 - r), 2.2);\n    ALBEDO = tint.rgb * (0.45 + 0.85 * core * core); // peak HDR about 1.3 (playtest: no white discs), soft falloff\n    ALPHA = core * fade;\n}";
	static Shader _flashShader;
	static QuadMesh _flashQuad;

	/// <summary>Device marker for injected mouse events: the look handlers armed only by OS
	/// captures drop anything not carrying it, so a test can drive the gun without the real mouse.</summary>
	public const int InjectedDevice = 77;

	/// <summary>Virtual joy: where the debug link has put the mouse cursor. Only the
	/// VJ pump ever writes it.</summary>
	public Vector2 VjCursor;

	public const float CamLagSeconds = .05f;

	float _mslShotT;
	int _mslShotStep;
	int _audioLock;
	float _incomingSeen;
	int _audioTractor;
	bool _audioLoot;
	double _proxT;

	public int Port;
	public string RaidId;
	DirectionalLight3D _camFill; // view-relative fill light
	bool _camRotInit;
	public bool LootOpen;           // pilot's UI over the view
	public (string Text, double Expiry) BigMessage;
	RaidHud _hud;
	Node3D _evaBody;
	int _tick;
	bool _ended;
	bool _captured = false, _osCaptured = false; // OS-captured = the real mouse
	double _disconnectedFor;
	Vector3 _evaPrev, _crewPrev;
	float _airlockHold, _giveUpHold;
	public Brarato.Game.Client.Space.SpaceDepth Depth;

	float _leaveHold;
	bool _leaveRequested;
	bool _leaving;
	(ViewMode, CrewStation) _prevMode;
	Vector3 _pilotTr;
	RaidReport _endReport;
	double _spectateSince;
	bool _spectating;
	bool _spGaveUp;

	/// <summary>Space orbit camera: sits behind the ship at a distance from its extent (floored
	/// at 5 u), looking along the smoothed orbit aim, its up easing toward the ship's up axis.</summary>
	void OrbitCamera(ShipNode own, float dt)
	{
		// The 5 u floor keeps tiny hulls from pulling the camera into them.
		var rad = Mathf.Max(ShipGeometry.Bounds(own.Ship.Bp, GameData.Modules).Size.Length() * 0.5f, 5f);
		var basis = own.Transform.Basis.Orthonormalized();
		var refBasis = RefBasis();
		if (!_orbitInit)
		{
			_orbitInit = true;
			_orbitLook = _steerLook;
			_orbitUp = basis * Vector3.Up;
		}
		// 1 - exp(-dt/τ) keeps the easing the same at any frame rate. With τ = 0.12 s at 60 fps,
		// each frame closes about 13% of the gap. The up axis uses τ = 0.6 s, so it trails the
		// look.
		if (!FreeLooking) _orbitLook = SafeSlerp(_orbitLook, _steerLook, 1f - Mathf.Exp(-dt / 0.12f), _orbitUp);
		var shipUp = (basis * Vector3.Up).Normalized();
		_orbitUp = SafeSlerp(_orbitUp, shipUp, 1f - Mathf.Exp(-dt / 0.6f), _orbitLook);
		var look = (refBasis * _orbitLook).Normalized();
		var up = _orbitUp;
		// Basis.LookingAt fails when look and up are parallel. Back is tried first, then right.
		if (Mathf.Abs(look.Dot(up)) > .995f)
		{
			// degenerate: looking straight along the up axis
			up = basis * Vector3.Back;
			if (Mathf.Abs(look.Dot(up)) > .995f) up = basis * Vector3.Right;
		}
		_chaseZoom = Mathf.Lerp(_chaseZoom, GameSettings.ChaseZoom, 1f - Mathf.Exp(-10f * dt));
		var target = own.Transform * own.Ship.Com;
		// For rad 10 and zoom 1, the pivot is 9.5 u above the centre of mass and the camera sits
		// 36 u behind it.
		var pivot = target + up * rad * 0.95f;
		var pos = pivot - look * rad * 3.6f * _chaseZoom;
		// Smoothstep on ZoomT: 0.25 gives 0.156, 0.5 gives 0.5.
		if (ZoomT > 0) { var zt = ZoomT * ZoomT * (3 - 2 * ZoomT); pos = pos.Lerp(pivot + up * rad * .4f - look * rad * .6f, zt); }
		pos = BayBoom(own, target, pos, dt);
		// The near plane grows with hull size within 0.1..1: rad 5 gives 0.25, and rad 20 or more
		// gives 1.
		Cam.Near = Mathf.Clamp(rad * CamLagSeconds, .1f, 1f);
		Cam.GlobalTransform = new Transform3D(Basis.LookingAt(look, up), pos);
		_camRot = basis.GetRotationQuaternion();
		_camRotInit = true;
	}

	/// <summary>First-person camera at the crew member's eye, clamped inside the interior; the
	/// glance eases back to the nose unless free-looking.</summary>
	void CockpitCamera(ShipNode own, float dt)
	{
		var eye = C.MyCrew.LocalPos + new Vector3(0, 1.25f, 0);
		if (C.Ships.TryGetValue(C.MyShip, out var ship))
			eye = InteriorView.ClampEye(ship.Interior, InteriorGrid.CellOf(C.MyCrew.LocalPos + new Vector3(0, .3f, 0)), eye, .35f);
		Cam.Near = .05f;
		if (!FreeLooking)
		{
			// Outside free-look, the glance decays toward the nose with the same 0.12 s constant.
			var decay = Mathf.Exp(-dt / 0.12f);
			_cockpitYaw *= decay;
			_cockpitPitch *= decay;
		}
		// When the mouse is the stick, the glance is ignored but keeps its value.
		var glance = MouseIsStick ? Basis.Identity : Basis.FromEuler(new Vector3(_cockpitPitch, _cockpitYaw, 0), EulerOrder.Yxz);
		Cam.GlobalTransform = own.Transform * new Transform3D(glance, eye);
		SetFirstPerson(own, true);
	}

	/// <summary>Slerp between two directions that survives zero-length and antiparallel inputs: the
	/// half turn then goes about an axis across <paramref name="hint"/>.</summary>
	static Vector3 SafeSlerp(Vector3 from, Vector3 to, float t, Vector3 hint)
	{
		if (from.LengthSquared() < 1E-6f || to.LengthSquared() < 1E-6f)
			return to.LengthSquared() < 1E-6f ? from : to.Normalized();
		from = from.Normalized();
		to = to.Normalized();
		// Nearly parallel inputs are blended with lerp and renormalized, where slerp has no stable
		// axis.
		if (from.Dot(to) > .99999f) return from.Lerp(to, t).Normalized();
		if (from.Dot(to) > -.999f) return from.Slerp(to, t).Normalized();
		// For nearly opposite inputs the half turn goes about from×hint. If hint is parallel to
		// from, world up is used, or right when from is near vertical.
		var axis = from.Cross(hint);
		if (axis.LengthSquared() < 1E-6f) axis = from.Cross(Mathf.Abs(from.Y) < .9f ? Vector3.Up : Vector3.Right);
		return from.Rotated(axis.Normalized(), Mathf.Pi * Mathf.Clamp(t, 0f, 1f)).Normalized();
	}

	bool _fpOn, _fpWanted;
	float _fpPrevY;
	bool _fpPrevValid;
	ShipNode _fpShip;
	InteriorShell _shell;
	InteriorLightRig _rig;
	int _shellCells;
	const float LeafTravel = .62f; // a door leaf's closing distance

	Vector2 _jp1, _jp2;
	int _jn;
	Vector3 _jCamPrev; double _jPrintT;
	Vector3? _jAnchor;
	Vector3 _jw1;
	int _jSpikeLog, _jSnaps;
	int _jFollow;
	double _jWall;
	FlightAssist _playAssist0;
	int _playStep, _playShots, _playShotsCoupled;
	double _flyMark;
	int _flyStep, _flyShot, _flySkip;
	float _flyMax, _flyFine, _flyFull, _flyMarkerErr;
	Quaternion _flyCamPrev;
	int _inStep;
	(Vector3 Pos, float Yaw)? _inPlace;
	Passage? _doorShot;
	int _wjStep;
	int _coStep, _coBad;
	Vector3 _coPrev;
	int _bayShot = 0;
	int _bdStep;
	bool _shipModeSynced;
	bool _orbitInit;
	int _steerShip;
	float _cockpitYaw, _cockpitPitch;                // cockpit glance, view-only
	public const float SteerMaxPitchDeg = 75f;
	public bool OrbitActive => Mode == ViewMode.Pilot && View == PilotView.ThirdPerson && !MouseIsStick;
	public bool MouseLooks => Mode == ViewMode.Pilot && !MouseIsStick;
	public Vector3 SteerDir => _steerLook;
	public Vector3 SteerDirWorld => (RefBasis() * SteerDir).Normalized();
	public PilotView View { get; private set; }
	public void CameraMouse(Vector2 rel, bool? freeLook = null)
	{
		// Turn rate scales with the live field of view over the set one. At the 16° zoom with an
		// 80° setting, the mouse turns at 0.2×. The Max guards a zero setting.
		var sensitivity = GameSettings.MouseSensitivity * (Cam.Fov / Mathf.Max(GameSettings.Fov, 1f));
		var vert = rel.Y * sensitivity * (GameSettings.InvertY ? -1f : 1f);
		if (View == PilotView.Cockpit && (freeLook ?? FreeLooking))
		{
			// Radians: yaw ±2.6 (about 149°), pitch ±1.4.
			_cockpitYaw = Mathf.Clamp(_cockpitYaw - rel.X * sensitivity, -2.6f, 2.6f);
			_cockpitPitch = Mathf.Clamp(_cockpitPitch - vert, -1.4f, 1.4f);
			return;
		}
		if (freeLook ?? FreeLooking)
		{
			// The free-look orbit may pitch to 82°, past the 75° steer cap.
			_orbitLook = Turn(_orbitLook, -rel.X * sensitivity, -vert, 82f);
			return;
		}
		SteerStick(new Vector2(rel.X * sensitivity, vert));
	}

	/// <summary>Bend the pilot's steer aim by a dyaw/dpitch: the look turns about up but clamps
	/// off the pole, so you can always pull back out. Outside free-look the orbit follows it.</summary>
	public void SteerStick(Vector2 rad) { _steerLook = Turn(_steerLook, -rad.X, -rad.Y, SteerMaxPitchDeg); if (!FreeLooking) _orbitLook = _steerLook; }

	static Vector3 Turn(Vector3 look, float yaw, float pitch, float maxPitchDeg)
	{
		var up = Vector3.Up;
		look = look.Rotated(up, yaw);
		var side = look.Cross(up);
		// Looking straight along up leaves no side axis, so pitch is skipped and only the yaw
		// applies.
		if (side.LengthSquared() > 1E-6f)
		{
			var tilt = look.Rotated(side.Normalized(), pitch);
			var cap = Mathf.Sin(Mathf.DegToRad(maxPitchDeg));
			// The tilt is kept if it stays inside the cap, or if it lowers the elevation. A look
			// already past the cap can still be pulled back, but never pushed further. For 75° the
			// cap is sin 75° ≈ 0.966.
			if (Mathf.Abs(tilt.Dot(up)) < cap || Mathf.Abs(tilt.Dot(up)) < Mathf.Abs(look.Dot(up))) look = tilt;
		}
		return look.Normalized();
	}

	/// <summary>Seed the steer aim from the ship's current nose (call when the view re-grounds: scene entry, seat change).</summary>
	public void SeedSteerFromNose()
	{
		if (!ShipNodes.TryGetValue(C.MyShip, out var own)) return;
		_steerShip = C.MyShip;
		var toW = RefBasis().Inverse();
		var nose = (toW * (own.Transform.Basis.Orthonormalized() * Vector3.Forward)).Normalized();
		// A zero turn only normalizes the nose; a nose already past the cap is kept as is.
		_steerLook = Turn(nose, 0, 0, SteerMaxPitchDeg);
		_orbitLook = _steerLook;
	}

	public void ToggleCameraView()
	{
		View = View == PilotView.Cockpit ? PilotView.ThirdPerson : PilotView.Cockpit;
		_cockpitYaw = _cockpitPitch = 0;
		_orbitInit = false; // re-seed the orbit from the current steer aim
		Notice(RaidText.T(View == PilotView.Cockpit ? "gun.view_cockpit" : "gun.view_third"), true);
	}

	/// <summary>The world basis the pilot's yaw/pitch look is expressed in: the carrier's
	/// orthonormalized transform while the active ship rides a carrier, the identity otherwise.</summary>
	Basis RefBasis()
	{
		var sv = GetNodeOrNull<SystemsView>("SystemsView");
		// With no SystemsView, or no carrier under the active ship, look angles are in world
		// space.
		if (sv == null || !sv.CarrierFrameOf(C.MyShip, out var carrier, out _, out _) || carrier == null)
			return Basis.Identity;
		var t = carrier.Transform;
		return t.Basis.Orthonormalized();
	}

	/// <summary>Place the pilot camera: cockpit inside the hull, chase or orbit behind, then the
	/// lateral feel and the designation zoom on the field of view.</summary>
	void PilotCamera(ShipNode own, float dt)
	{
		if (View == PilotView.Cockpit) CockpitCamera(own, dt);
		else if (MouseIsStick) { ChaseCamera(own, dt); _orbitInit = false; }
		else OrbitCamera(own, dt);
		PilotCameraFeel(dt, _pilotTr);
		if (ZoomT > 0) { var zt = ZoomT * ZoomT * (3 - 2 * ZoomT); Cam.Fov = Mathf.Lerp(Cam.Fov, ZoomFov, zt); }
	}

	public bool MissileArmed => Mode == ViewMode.Pilot && C.Gun.Valid && C.Gun.Missiles > 0 && C.Own.Lock != 0;
	/// <summary>Where the operator's fire goes.</summary>
	public Vector3 AimPoint { get; private set; }
	/// <summary>False while no gunnery seat drives or the own ship is not known yet.</summary>
	public bool AimValid { get; private set; }
	/// <summary>The closest vessel the aim ray meets (0 = none).</summary>
	public int AimShip { get; private set; }
	public float ZoomT { get; private set; }
	/// <summary>True once the designation zoom has closed in (half way), on the eased ZoomT.</summary>
	public bool Zoomed => ZoomT > .5f;
	/// <summary>True while the local pilot or gunner seat drives the gun — the only place the aim sight,
	/// the ghost and the zoom render.</summary>
	public bool GunControlActive => Mode == ViewMode.Pilot || (Mode == ViewMode.Station && Station == CrewStation.Gunner);
	public const float ZoomFov = 16f;
	bool _devZoom;
	bool _armorFeed;
	float _shotT;
	int _shotStep;
	float _lastOwnShot;

	void UpdateGunnery(float dt)
	{
		UpdateLockAudio(dt);
		if (_gunInput == null)
		{
			_gunInput = new GunneryInput { Session = this, Name = "GunneryInput" };
			AddChild(_gunInput);
			// Subscribed once, with the input node's creation. Local hit feedback is used only
			// while no armor feed is on and no armor report has arrived.
			C.Gun.HitNoted += (target, kind, dmg, point, slot) => { if (!_armorFeed && C.Armor.Received == 0) OnHitResult(C.MyShip, target, (HitResultKind)kind, dmg, slot, point, false); };
		}
		// && binds tighter than ||, so _devZoom forces the zoom regardless of seat, capture or
		// loot.
		var zoom = GunControlActive && _captured && !LootOpen && Input.IsActionPressed("gun_zoom") || _devZoom;
		// 6 per second: a full zoom in or out takes about 0.17 s.
		ZoomT = Mathf.MoveToward(ZoomT, zoom ? 1 : 0, dt * 6);
		if (GunControlActive) UpdateAimPoint(); else AimValid = false;
		if (!GunControlActive || !C.Welcomed) return;
		_gunSendT -= dt;
		if (_gunSendT <= 0)
		{
			// The timer is reset, not accumulated, so a long frame sends one frame rather than a
			// burst.
			_gunSendT = 1.0 / 30;
			SendGunControl();
		}
		DevGunShots(dt);
		DevMissileShots(dt);
	}

	double _gunSendT;
	GunneryInput _gunInput;

	/// <summary>One control frame to the server: salvo flag, aim validity, weapon group and the
	/// aim point, sent 30 times a second while a gunnery seat drives.</summary>
	void SendGunControl()
	{
		var w = new ByteWriter(32);
		w.U8(8);
		// Bit 0 is salvo, bit 2 is aim valid.
		w.U8((byte)((SalvoMode ? 1 : 0) | (AimValid ? 4 : 0)));
		w.U8(WeaponGroup);
		// An invalid aim sends the zero vector, with the valid bit clear.
		w.Vec3(AimValid ? AimPoint : Vector3.Zero);
		C.Net.Send(2, w.ToArray(), 0);
	}

	/// <summary>Where the operator's fire goes: the pilot aims along the nose from the ship's centre
	/// of mass, a station gunner through the screen centre. The ray stops at the nearest ship it
	/// meets, at the locked target, or at an asteroid, else at a default range.</summary>
	void UpdateAimPoint()
	{
		AimValid = false;
		AimShip = 0;
		if (!C.Ships.TryGetValue(C.MyShip, out var me) || !ShipNodes.TryGetValue(me.Id, out var myNode))
			return;
		var eye = myNode.Transform * me.Com;
		Vector3 origin, dir;
		float range;
		if (Mode == ViewMode.Pilot)
		{
			origin = eye;
			dir = (myNode.Transform.Basis.Orthonormalized() * Vector3.Forward).Normalized();
			// The pilot ray starts past the hull radius, at least 20 u, so its own ship never
			// blocks it.
			range = Mathf.Max(myNode.Radius, 20f);
		}
		else
		{
			// from the camera: start past our own hull
			var center = GetViewport().GetVisibleRect().Size / 2f;
			origin = Cam.ProjectRayOrigin(center);
			dir = Cam.ProjectRayNormal(center);
			// The gunner ray starts at the camera, so the start range adds the camera's distance
			// from the centre of mass.
			range = Mathf.Max(eye.DistanceTo(origin) + myNode.Radius, 20f);
		}
		var near = float.MaxValue;
		foreach (var (id, node) in ShipNodes)
		{
			if (id == me.Id || !C.Ships.TryGetValue(id, out var s) || s.Debris) continue;
			var com = node.Transform * s.Com;
			var along = (com - origin).Dot(dir);
			// Ships count only between the start range and 8000 u.
			if (along < range || along > 8000f) continue; // behind the start / beyond reach
			// The hit sphere is 0.75 of the node radius, at least 4 u.
			var radius = Mathf.Max(node.Radius * 0.75f, 4f);
			if ((origin + dir * along).DistanceSquaredTo(com) > radius * radius) continue;
			if (along < near) { near = along; AimShip = id; }
		}
		// A held lock names the intent: aim at its depth along the ray.
		if (C.Own.Lock != 0 && C.Ships.TryGetValue(C.Own.Lock, out var tgt) && ShipNodes.TryGetValue(tgt.Id, out var tgtNode))
		{
			var danger = (tgtNode.Transform * tgt.Com - origin).Dot(dir);
			// A lock sets the depth only if it lies past the start range. Otherwise the nearest
			// crossed ship stands.
			if (danger > range) near = danger;
		}
		else if (AimShip == 0 && World is { } w)
			foreach (var a in w.Layout.Asteroids)
			{
				// Ray-sphere test with a unit dir, so the quadratic's leading term is 1. The
				// nearer root is taken. From inside an asteroid that root is negative and fails
				// the range test.
				var oc = origin - a.Pos;
				var b = oc.Dot(dir);
				var disc = b * b - (oc.LengthSquared() - a.Radius * a.Radius);
				if (disc < 0) continue;
				var dist = -b - Mathf.Sqrt(disc);
				if (dist > range && dist < near && dist < 6000) { near = dist; }
			}
		// For the pilot the first term is zero, since the origin is the centre of mass.
		if (near == float.MaxValue) near = (myNode.Transform * me.Com - origin).Dot(dir) + DefaultAimRange();
		// The aim point is never closer than the start range.
		AimPoint = origin + dir * Mathf.Max(near, range);
		AimValid = true;
	}

	/// <summary>No target and no intent: 0.6 of the shortest range in the battery (1600 when nothing
	/// is fitted), clamped to 400..1500.</summary>
	public float DefaultAimRange() => Mathf.Clamp((ActiveWeapons().Select(w => w.Item2.Range).DefaultIfEmpty(1600f).Min()) * .6f, 400f, 1500f);

	// Every weapon the active ship fires with, each tagged with its module slot.
	public List<(int, WeaponDefinition, GunneryClient.Gun)> ActiveWeapons()
	{
		var o = new List<(int, WeaponDefinition, GunneryClient.Gun)>();
		if (!C.Ships.TryGetValue(C.MyShip, out var ship)) return o;
		// The server's gun broadcast is authoritative; until the first one lands, fall back to the
		// fixed main battery.
		if (C.Gun.Valid && C.Gun.Guns.Count > 0)
		{
			foreach (var gg in C.Gun.Guns)
				if (gg.InGroup && WeaponAt(ship, gg.Slot) is { } weapon)
					o.Add((gg.Slot, weapon, gg));
			return o;
		}
		foreach (var m in ship.Bp.Modules)
			if (WeaponAt(ship, m.Slot) is { FireGroup: FireGroup.MainBattery, Guidance: WeaponGuidance.Fixed } w)
				o.Add((m.Slot, w, new GunneryClient.Gun(m.Slot, 39, 0)));
		return o;
	}

	/// <summary>The weapon fitted at one module slot, or null.</summary>
	public static WeaponDefinition WeaponAt(ClientShip s, int slot)
	{
		var i = s.Bp.Modules.FirstOrDefault(m => m.Slot == slot);
		return i != null && GameData.Modules.TryGet(i.ModuleId, out var m) && m.WeaponId is { } w
			&& GameData.Content.Weapons.TryGetValue(w, out var weapon) ? weapon : null;
	}

	/// <summary>The mean speed of the battery's own projectiles for the lead indicator, 0 when some
	/// shot in the battery is instant (beams carry no travel time).</summary>
	public float GroupProjectileSpeed()
	{
		var speeds = ActiveWeapons().Where(x => x.Item3.Operational).ToList();
		// Only operational guns count. Any instant weapon among them, or none operational, yields
		// 0, which turns off the lead ghost.
		return speeds.Count > 0 && speeds.All(x => x.Item2.ProjectileSpeed > 0)
			? speeds.Average(x => x.Item2.ProjectileSpeed) : 0;
	}

	/// <summary>The battery's widest cone half-angle with bloom applied (0 when nothing
	/// fitted): projected onto the reticle as an accuracy ring.</summary>
	public float GroupDispersion()
	{
		var ws = ActiveWeapons();
		// The widest cone wins, so the ring covers the least accurate gun.
		return ws.Count > 0 ? ws.Max(x => Gunnery.DispersionRad(x.Item2, C.Gun.Bloom)) : 0;
	}

	/// <summary>The lead ghost: where the locked target will be when the battery's shots reach it,
	/// from the intercept at the battery's mean projectile speed.</summary>
	public bool LeadGhost(out Vector3 ghost, out float flightTime)
	{
		ghost = Vector3.Zero;
		flightTime = 0;
		var speed = GroupProjectileSpeed();
		if (speed <= 0 || C.Own.Lock == 0
			|| !C.Ships.TryGetValue(C.Own.Lock, out var tgt) || !ShipNodes.TryGetValue(tgt.Id, out var tgtNode)
			|| !C.Ships.TryGetValue(C.MyShip, out var me) || !ShipNodes.TryGetValue(me.Id, out var ownNode))
			return false;
		var me0 = ownNode.Transform * me.Com;
		var target0 = tgtNode.Transform * tgt.Com;
		var rel = tgt.Latest.Vel - me.Latest.Vel;
		// Intercept's result times speed, minus the relative velocity, gives the closing velocity
		// along the shot. Flight time is distance over its length. When that length is near zero,
		// distance over muzzle speed is used instead: 1000 u at 500 u/s gives 2 s.
		var d = Brarato.Game.Server.RaidSim.Intercept(me0, target0, rel, speed) * speed - rel;
		flightTime = d.Length() > 1e-3f ? me0.DistanceTo(target0) / d.Length() : me0.DistanceTo(target0) / speed;
		// The lead is capped at 10 s, so a near-parallel chase cannot throw the ghost far off.
		flightTime = Mathf.Clamp(flightTime, 0, 10);
		ghost = target0 + rel * flightTime;
		return true;
	}

	float _shake;
	const float ThrottleRate = .5f;          // magnitude per held-key second
	public const float PadSteerRate = 1.6f;

	/// <summary>Mouse motion the gun accepts: captured, from the OS capture or the injected device,
	/// with no loot or menu over the view.</summary>
	internal bool GunMouseAccepted(InputEventMouseMotion mm) => _captured && (_osCaptured || mm.Device == InjectedDevice) && !LootOpen && !_hud.MenuOpen;

	internal void SetWeaponGroup(byte g) { WeaponGroup = g; GameAssets.Play2D(this, "ui_click", -10); Notice(RaidText.T("gun.group", g, RaidText.T($"gun.group{g}")), true); }

	internal void ToggleSalvo() { SalvoMode = !SalvoMode; GameAssets.Play2D(this, "ui_click", -10); Notice(RaidText.T(SalvoMode ? "gun.salvo" : "gun.sequential"), false); }

	public LockToneLogic LockTonesState => _lockTones;

	/// <summary>Roll the missile-lock audio state from the current lock readings: own lock progress
	/// plus the incoming-lock warning and the nearest incoming missile.</summary>
	void UpdateLockAudio(float dt)
	{
		var g = C.Gun;
		var nearest = float.PositiveInfinity;
		if (C.Ships.TryGetValue(C.MyShip, out var own))
			foreach (var (p, _) in g.Incoming)
				nearest = Mathf.Min(nearest, p.DistanceTo(own.Latest.Pos));
		var onStations = Mode == ViewMode.Pilot && C.Welcomed && C.End == null && !_ended && !_hud.MenuOpen;
		// Lock readings older than 0.6 s count as stale.
		var precogFresh = g.Valid && Godot.Time.GetTicksMsec() / 1000.0 - g.At < 0.6;
		var input = new LockToneInput(onStations, precogFresh, g.Missiles, C.Own.Lock, g.LockTarget, g.LockState, g.LockProgress, g.LockingMe, g.LockedOnMe, g.Incoming.Count, nearest);
		_lockTones.Step(in input, dt);
		foreach (var (sfx, db) in _lockTones.Cues)
			GameAssets.Play2D(this, sfx, db);
		Loop(ref _seekPlayer, "missile_lock_seeking", _lockTones.SeekLoop, _lockTones.SeekDb, _lockTones.SeekPitch);
		Loop(ref _lockedPlayer, "missile_lock_locked", _lockTones.LockedLoop, _lockTones.LockedDb, 1.0f);
	}

	void Loop(ref AudioStreamPlayer player, string sfx, bool on, float db, float pitch)
	{
		// The player is stopped but kept for reuse.
		if (!on) { if (player?.Playing == true) player.Stop(); return; }
		if (player == null)
		{
			// Headless, or with no stream, nothing is created and the same lookup runs again on
			// the next call while on.
			var stream = GameAssets.Headless ? null : GameAssets.Sfx(sfx);
			if (stream == null) return;
			player = new AudioStreamPlayer { Stream = stream, Name = sfx };
			AddChild(player);
		}
		player.VolumeDb = db;
		player.PitchScale = pitch;
		// Volume and pitch follow every frame; Play only starts a stopped loop, so it never
		// restarts mid-sound.
		if (!player.Playing) player.Play();
	}
}
