using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Ships;
using Brarato.Core.Flight;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid;

public sealed class RaidClient
{
	public readonly ClientTransport Net = new ClientTransport();
	private readonly ByteWriter _w = new ByteWriter(2048);
	public string Token = "";
	public string RaidType = "";
	public bool Welcomed;
	public ushort MyIndex;
	public Guid PlayerId, RaidId;
	public long Seed;
	public float MaxSeconds;
	public int MyShip;
	public short MySeat = -1;
	public Vector3 EvaPos, EvaVel;
	public readonly Dictionary<ushort, string> Names = new();
	public readonly Dictionary<int, ClientShip> Ships = new();
	public readonly Systems.SystemsClient Sys = new();
	public readonly Systems.FramesClient Frames = new();
	public readonly Interior.InteriorDamageClient InteriorDc = new();
	public readonly GunneryClient Gun = new();
	public readonly MissileFeed Missiles = new();
	public readonly ArmorClient Armor = new();
	public readonly BaseClient Bases = new();
	public readonly Dictionary<ushort, CrewNet> Crew = new();
	public float Difficulty = 0.5f;
	/// <summary>Who I'm watching after death.</summary>
	public ushort SpectateIndex;
	public int SpectateShip;
	public readonly Dictionary<int, ClientContainer> Containers = new();
	public readonly Dictionary<string, int> Cargo = new(), Ammo = new();
	public int SquadAlive;
	public float CargoUsed, CargoCap;
	public OwnStatus Own;
	public RaidEndInfo? End;
	public string? RejectReason;
	public float ServerTime;
	private float _lastSnapServerTime;
	private float _sinceSnap;
	public int SnapshotsReceived;
	public FlightState Predicted, PredictedPrev;
	public FlightAssist Assist = FlightAssist.All;

	public event Action<int, byte, Vector3, Vector3, float>? Fired;
	public event Action<int, int, float, Vector3, byte>? Hit;
	public event Action<ClientShip>? ShipSpawned;
	public event Action<ClientShip>? ShipArrived;
	public event Action<int, bool>? ShipRemoved;
	public event Action<ClientShip>? ModulesChanged;
	public event Action<string>? NoticeReceived;
	public event Action? Ended;
	public event Action? WelcomeReceived;

	/// <summary>
	/// Feel cleanup: server corrections no longer jerk the rendered hull. The smoothing
	/// offset is the inverse of what the last correction did to Predicted; it decays
	/// exponentially so the hull glides onto the reconciled state. A correction bigger
	/// than a couple of frames' travel (a break, not an estimation error) snaps clean
	/// rather than dragging the camera across the scene.
	/// </summary>
	private Vector3 _visPosOffset;
	private Quaternion _visRotOffset = Quaternion.Identity;
	private const float CorrectionSnapDistance = 25f;
	private const float CorrectionDecayRate = 10f; // per-second; ~95% settled in 0.3 s

	public IReadOnlyList<PilotCmd> PendingInputs => _history;

	/// <summary>The smoothed render pose: predicted state lerped between the two newest
	/// sim ticks by alpha, then the correction-decay offset layered on top.</summary>
	public (Vector3 pos, Quaternion rot) PredictedRenderPose(float alpha, float dt)
	{
		var p = ShipGeometry.V(PredictedPrev.Position)
			.Lerp(ShipGeometry.V(Predicted.Position), alpha);
		var a = ShipGeometry.Q(PredictedPrev.Orientation).Normalized();
		var b = ShipGeometry.Q(Predicted.Orientation).Normalized();
		var r = a.Slerp(b, alpha);

		// With the decay rate of 10 per second, a 60 fps frame (dt 1/60) keeps about 85% of the
		// offset (exp(-0.167)), and 0.3 s keeps about 5%. Because it depends only on dt, the
		// settle time is the same at any frame rate.
		float decay = Mathf.Exp(-CorrectionDecayRate * dt);
		_visPosOffset *= decay;
		// Slerping from identity by the decay factor shrinks the rotation offset by the same
		// fraction as the position offset.
		_visRotOffset = Quaternion.Identity.Slerp(_visRotOffset, decay).Normalized();

		// The offset is multiplied on the left, so it rotates in world space, matching how
		// AbsorbCorrection builds dR.
		return (p + _visPosOffset, (_visRotOffset * r).Normalized());
	}

	/// <summary>
	/// The tick-smoothing side of reconciliation. When reconciling replaces Predicted's
	/// tail with a re-simulation, everything downstream that follows Predicted — the
	/// orbit camera, the detached third-person hull, HUD position readout — jumps by the
	/// full correction in one frame. Instead: capture how much the last reconciliation
	/// changed the current (alpha 1) pose, push the same amount onto the previous tick
	/// endpoint (so interpolation between the two ticks stays consistent) and the
	/// opposite onto the decay offset that hides it.
	/// </summary>
	private void AbsorbCorrection(FlightState old, FlightState now)
	{
		var dp = ShipGeometry.V(now.Position) - ShipGeometry.V(old.Position);
		var qOld = ShipGeometry.Q(old.Orientation).Normalized();
		var qNow = ShipGeometry.Q(now.Orientation).Normalized();
		// dR is the world-space rotation that carries the old orientation onto the new one, so dR
		// * qOld == qNow.
		var dR = (qNow * qOld.Inverse()).Normalized();

		// The previous tick endpoint gets the same shift, so lerping between the two ticks doesn't
		// show the jump either.
		PredictedPrev.Position += ShipGeometry.N(dp);
		PredictedPrev.Orientation = ShipGeometry.N((dR * ShipGeometry.Q(PredictedPrev.Orientation)).Normalized());

		// Beyond 25 units the correction is shown at once and any leftover offset is dropped.
		if (dp.Length() > CorrectionSnapDistance)
		{
			_visPosOffset = Vector3.Zero;
			_visRotOffset = Quaternion.Identity;
		}
		else
		{
			// Subtracting dp keeps p + offset where it was drawn last frame, and the decay then
			// moves it onto the corrected pose.
			_visPosOffset -= dp;
			_visRotOffset = (_visRotOffset * dR.Inverse()).Normalized();
		}
	}

	private void ResetPredictionSmoothing()
	{
		PredictedPrev = Predicted;
		_visPosOffset = Vector3.Zero;
		_visRotOffset = Quaternion.Identity;
	}
	/// <summary>Measured prediction error, updated on every ack.</summary>
	public float LastCorrection, CorrectionSum;
	public uint LastAck;
	public int CorrectionCount;
	public float CorrectionMax;

	/// <summary>Produced here each predicted sim tick.</summary>
	public FlightTelemetry Telemetry;
	public ThrusterActivity OwnThrusters;
	private ulong _assistLocalAt;
	public ReadOnlySpan<float> OwnThrusterThrottles => _throttles;
	private float[] _throttles = [];
	private uint _seq;
	private readonly List<PilotCmd> _history = [];

	/// <summary>My own crew member's local state.</summary>
	public CrewState MyCrew;
	private uint _crewSeq;

	/// <summary>
	/// My render clock: what's being drawn right now. It advances with the frame
	/// delta and is nudged gently, at a bounded rate, toward the snapshot-stream
	/// clock, so a late or bunched snapshot doesn't jerk everything on screen.
	/// Only an error beyond a quarter second snaps it onto the server clock.
	/// </summary>
	private float _renderClock;
	/// <summary>Count of hard snaps where the render clock jumped to the server clock.</summary>
	public int ClockSnaps;
	private float _clockErr;
	public void Connect(string host, int port, string token)
	{
		Token = token;
		Net.Connected += () =>
		{
			_w.Reset(); _w.U8(1); _w.U16(19); _w.Str(Token);
			Net.Send(0, _w.ToArray(), 1);
		};
		Net.Packet += OnPacket;
		Net.Connect(host, port);
	}

	public void Poll(double delta)
	{
		_sinceSnap += (float)delta;
		ServerTime = _lastSnapServerTime + _sinceSnap;

		_renderClock += (float)delta;
		// e is positive when the render clock is behind the snapshot-stream clock.
		float e = ServerTime - _renderClock;
		if (Mathf.Abs(e) > 0.25f)
		{
			_renderClock = ServerTime;
			_clockErr = 0;
			ClockSnaps++;
		}
		else
		{
			// This low-pass filter uses a factor of 1 - exp(-4 dt), so it smooths the same way at
			// any frame rate.
			_clockErr = Mathf.Lerp(_clockErr, e, 1 - Mathf.Exp(-4 * (float)delta));
			// The drift rate is capped at 5% of real time. For example, an error of 0.1 s gives
			// 0.2, which is clamped to 0.05, so closing it takes at least 2 s.
			_renderClock += Mathf.Clamp(_clockErr * 2, -0.05f, 0.05f) * (float)delta;
		}
		Net.Poll(delta);
	}

	/// <summary>Where to draw things: the render clock minus 0.1s — enough to cover
	/// snapshot jitter without adding much delay. Always the render clock, never raw
	/// ServerTime: a pause in the snapshot stream would otherwise end in a visible
	/// snap of everything.</summary>
	public float RenderTime => _renderClock - 0.1f;

	/// <summary>Test seam: lets a client-only world drive real reconciliation with
	/// a locally simulated server state.</summary>
	public void TestReconcile(ShipPoseNet server, uint ack)
		=> Reconcile(server, ack);

	public void SendPilot(Vector3 translate, Vector3 rotate, PilotFlags flags, Vector3 aim)
	{
		var cmd = new PilotCmd
		{
			Seq = ++_seq, Translate = translate, Rotate = rotate, Flags = flags, Aim = aim
		};
		_history.Add(cmd);
		// At one command per 1/60 s sim tick, 180 commands is about 3 s of unacknowledged input.
		// The oldest commands are dropped past that.
		if (_history.Count > 180) { _history.RemoveAt(0); }

		// Client prediction against the last received server state of my ship — the same
		// Step the server runs, so an uncontested client converges exactly.
		if (Ships.TryGetValue(MyShip, out var s) && Predicting)
		{
			// The previous state is saved before stepping so PredictedRenderPose can interpolate
			// between the two newest ticks.
			PredictedPrev = Predicted;
			Telemetry = StepPredict(ref Predicted, cmd, s);
			OwnThrusters = ThrusterActivity.FromThrottles(_throttles, s.Stats, in Telemetry);
			Frames.OnPilotCmd(cmd, this);
		}

		_w.Reset(); _w.U8(2);
		// Each unreliable packet repeats up to the last 6 commands, so a lost packet's input still
		// arrives with the next one.
		int n = Math.Min(6, _history.Count);
		_w.U8((byte)n);
		for (int i = _history.Count - n; i < _history.Count; i++) { _history[i].Write(_w); }
		Net.Send(2, _w.ToArray(), 0);
	}

	public bool Predicting => MySeat >= 0
		&& Ships.TryGetValue(MyShip, out var s)
		&& s.Interior.Seats.Any(x => x.Slot == MySeat && x.Station == CrewStation.Pilot);
private FlightTelemetry StepPredict(ref FlightState st, PilotCmd c, ClientShip s)
	{
		var stats = Sys.FlightStats(s, Ships);
		var inp = new FlightInput
		{
			Translate = ShipGeometry.N(c.Translate), Rotate = ShipGeometry.N(c.Rotate), Brake = (c.Flags & PilotFlags.Brake) != 0
		};
		// The throttle buffer is resized whenever the thruster count changes, for example after
		// module stats are recomputed, because Step writes one entry per thruster.
		if (_throttles.Length != stats.Thrusters.Count) { _throttles = new float[stats.Thrusters.Count]; }
		// Boost needs battery charge and no overheat. A power saturation of zero or less is passed
		// as 1.
		return GameFlight.Step(ref st, inp, stats, Assist, 1f / 60,
			(c.Flags & PilotFlags.Boost) != 0 && Own.Battery > 0 && !Own.Overheated,
			Own.PowerSat <= 0 ? 1 : Own.PowerSat, _throttles);
	}

	/// <summary>Crew movement and look direction ride the unreliable lane: a lost
	/// update is simply superseded by the next one. While on EVA attached to a
	/// carrier, the carrier is sent as a negative entity.</summary>
	public void SendCrew()
	{
		var cn = new CrewCmd
		{
			Seq = ++_crewSeq,
			ShipEntity = MyShip == 0 && Frames.OwnEvaCarrier != 0 ? -Frames.OwnEvaCarrier : MyShip,
			LocalPos = MyShip == 0 ? EvaPos : MyCrew.LocalPos,
			LocalVel = MyShip == 0 ? EvaVel : MyCrew.LocalVel, Yaw = MyCrew.Yaw, Pitch = MyCrew.Pitch
		};
		_w.Reset(); _w.U8(3); cn.Write(_w);
		Net.Send(2, _w.ToArray(), 0);
	}

	public void SendGunner(Vector3 aim, bool fire)
	{
		_w.Reset(); _w.U8(5); _w.Vec3Packed(aim); _w.Bool(fire);
		Net.Send(2, _w.ToArray(), 0);
	}

	public void SendAction(ActionKind kind, int a = 0, int b = 0, Vector3 v = default)
	{
		_w.Reset(); _w.U8(4); _w.U8((byte)kind); _w.I32(a); _w.I32(b); _w.Vec3(v);
		Net.Send(0, _w.ToArray(), 1);
		if (kind == ActionKind.SetFlightMode)
		{
			Assist = GameFlight.Unpack(a);
			// This timestamp keeps snapshot pose flags from overwriting the locally chosen assist
			// mode for 1 s.
			_assistLocalAt = Time.GetTicksMsec();
		}
	}

	private void OnPacket(byte[] data, int channel)
	{
		// The first byte is the message kind, and the rest is the payload.
		if (data.Length == 0) { return; }
		try
		{
			var r = new ByteReader(data.AsSpan(1));
			var kind = (Msg)data[0];
			switch (kind)
			{
				case Msg.Welcome: ReadWelcome(ref r); break;
				case Msg.Reject:
				{
					RejectReason = r.Str();
					Log.Warn("raid", $"server rejected join: {this.RejectReason}");
					break;
				}
				case Msg.ShipSpawn: ReadSpawn(ref r); break;
				case Msg.ShipRemove:
				{
					int id = r.I32(); bool ex = r.Bool();
					if (Ships.Remove(id)) { ShipRemoved?.Invoke(id, ex); }
					break;
				}
				case Msg.Snapshot: ReadSnapshot(ref r); break;
				case Msg.ModuleEvent: ReadModules(ref r); break;
				case Msg.Fire:
				{
					int sh = r.I32(); byte w = r.U8();
					var o = r.Vec3(); var d = r.Vec3();
					// The missile id is an optional trailing field and reads as 0 when absent.
					float sp = r.F32(); int mid = r.Remaining >= 4 ? r.I32() : 0;
					Fired?.Invoke(sh, w, o, d, sp);
					if (w == 1) { Missiles.OnLaunch(mid, sh, o, d, sp); }
					break;
				}
				case Msg.Hit: ReadHit(ref r); break;
				case Msg.Container: ReadContainer(ref r); break;
				case Msg.ContainerRemove: Containers.Remove(r.I32()); break;
				case Msg.ShipCargo: ReadCargo(ref r); break;
				case Msg.Extraction:
				{
					int sh = r.I32();
					if (Ships.TryGetValue(sh, out var es)) { es.Extracting = r.Bool(); es.ExtractT = r.F32(); es.ExtractTotal = r.F32(); }
					break;
				}
				case Msg.Notice: NoticeReceived?.Invoke(r.Str()); break;
				case Msg.RaidEnd: ReadEnd(ref r); break;
				case Msg.Systems: Sys.Read(ref r); break;
				case Msg.Frames: Frames.Read(ref r, this); break;
				case Msg.Interior: InteriorDc.Read(ref r); break;
				case Msg.Gunnery: Gun.Read(ref r); break;
				case Msg.Missiles: Missiles.Read(ref r); break;
				case Msg.HitResult: Armor.ReadHitResult(ref r); break;
				case Msg.Shields: Armor.ReadShields(ref r); break;
				case Msg.Bases: Bases.Read(ref r); break;
			}
		}
		catch (ProtocolException ex)
		{
			Log.Warn("raid", $"bad packet {(Msg)data[0]}: {ex.Message}");
		}
	}

	private void ReadWelcome(ref ByteReader r)
	{
		r.U16(); // version, already accepted as sent
		MyIndex = r.U16(); PlayerId = r.Guid(); RaidId = r.Guid();
		RaidType = r.Str();
		// The welcome packet starts the server clock, and snapshots then move it forward.
		Seed = r.I64(); _lastSnapServerTime = ServerTime = r.F32();
		_sinceSnap = 0; MaxSeconds = r.F32();
		MyShip = r.I32(); MySeat = r.I16();
		var pos = r.Vec3();
		if (MyShip == 0) { EvaPos = pos; } else { MyCrew = new CrewState { LocalPos = pos, Grounded = true }; }
		int nm = r.U16();
		for (int i = 0; i < nm; i++) { Names[r.U16()] = r.Str(); }
		// Difficulty is an optional trailing field and defaults to 0.5.
		Difficulty = r.Remaining >= 4 ? r.F32() : 0.5f;
		Welcomed = true;
		Log.Info("raid", $"welcome: raid {RaidId} type {RaidType} ship {this.MyShip} seat {this.MySeat}");

		WelcomeReceived?.Invoke();
	}

	private void ReadSpawn(ref ByteReader r)
	{
		int id = r.I32();
		var shipId = r.Guid();
		var name = r.Str();
		var faction = r.Str();
		byte flags = r.U8();
		var bp = BlueprintSerializer.Deserialize(r.Str());
		var s = new ClientShip
		{
			Id = id, ShipId = shipId, Name = name, Faction = faction,
			Npc = (flags & 1) != 0, Debris = (flags & 2) != 0,
			Bp = bp, Grid = new ShipGrid(bp, GameData.Modules)
		};
		// && binds tighter than ||, so a room's seal flag applies only to my own ship, while a
		// base lock applies to any ship.
		s.SealedSource = slot => (s.Id == MyShip &&
			(InteriorDc.Room(slot).Flags & Brarato.Core.Interior.RoomFlags.Sealed) != 0
			|| Bases.Locked(s.Id, slot));
		int nm = r.U16();
		for (int i = 0; i < nm; i++)
		{
			int slot = r.I16();
			float h = r.F32();
			var st = (ModuleStatus)r.U8();
			s.Modules[slot] = (h, st);
		}
		// Intact modules aren't reported; fill defaults so the grid has every cell.
		foreach (var pm in bp.Modules)
		{
			if (!s.Modules.ContainsKey(pm.Slot)) { s.Modules[pm.Slot] = (0f, ModuleStatus.Intact); }
		}
		s.RecomputeStats();
		s.Latest = ShipPoseNet.Read(ref r);
		// The spawn pose is stamped with the current ServerTime because the spawn message carries
		// no time of its own.
		s.Poses.Add((ServerTime, s.Latest));
		Ships[id] = s;
		// A spawn of my own ship adopts the server pose with no smoothing, so there is nothing to
		// glide from.
		if (id == MyShip) { Predicted = ToState(s.Latest); ResetPredictionSmoothing(); }
		ShipSpawned?.Invoke(s);
	}

	private static FlightState ToState(ShipPoseNet p) => new FlightState
	{
		Position = ShipGeometry.N(p.Pos), Orientation = ShipGeometry.N(p.Rot),
		LinearVelocity = ShipGeometry.N(p.Vel), AngularVelocity = ShipGeometry.N(p.AngVel)
	};

	private void ReadModules(ref ByteReader r)
	{
		int sh = r.I32();
		int n = r.U16();
		// The entries are read even for an unknown ship and are then discarded.
		Ships.TryGetValue(sh, out var s);
		for (int i = 0; i < n; i++)
		{
			int slot = r.I16();
			float h = r.F32();
			var st = (ModuleStatus)r.U8();
			if (s != null) { s.Modules[slot] = (h, st); }
		}
		if (s != null) { s.RecomputeStats(); ModulesChanged?.Invoke(s); }
	}

	private void ReadHit(ref ByteReader r)
	{
		int sh = r.I32(), slot = r.I16();
		float h = r.F32(); var pos = r.Vec3(); byte w = r.U8();
		// A hit updates health only and keeps the module's status. The Hit event fires even for a
		// negative slot or an unknown ship.
		if (Ships.TryGetValue(sh, out var s) && slot >= 0
			&& s.Modules.TryGetValue(slot, out var cur))
		{
			s.Modules[slot] = (h, cur.Item2);
		}
		Hit?.Invoke(sh, slot, h, pos, w);
	}

	private void ReadContainer(ref ByteReader r)
	{
		var c = new ClientContainer { Id = r.I32(), Label = r.Str(), Pos = r.Vec3(), Vel = r.Vec3() };
		int n = r.U16();
		for (int i = 0; i < n; i++) { c.Items.Add((r.Str(), r.I32())); }
		Containers[c.Id] = c;
	}

	private void ReadCargo(ref ByteReader r)
	{
		// The ship id is read and ignored.
		r.I32();
		CargoUsed = r.F32(); CargoCap = r.F32();
		// Cargo and ammo are replaced wholesale by each message, never merged.
		Cargo.Clear();
		int n = r.U16();
		for (int i = 0; i < n; i++) { Cargo[r.Str()] = r.I32(); }
		Ammo.Clear();
		n = r.U16();
		for (int i = 0; i < n; i++) { Ammo[r.Str()] = r.I32(); }
	}

	private void ReadEnd(ref ByteReader r)
	{
		var reason = (EndReason)r.U8();
		var text = r.Str();
		float time = r.F32();
		int credits = r.I32();
		int itemCount = r.U16(); var items = new List<(string, int)>();
		for (int i = 0; i < itemCount; i++) { items.Add((r.Str(), r.I32())); }
		// The squad-alive count is an optional trailing field and defaults to 0.
		SquadAlive = r.Remaining > 0 ? r.U8() : 0;
		End = new RaidEndInfo(reason, text, time, credits, items);
		Log.Info("raid", $"raid end for me: {reason} — {text}");
		Ended?.Invoke();
	}

	private void ReadSnapshot(ref ByteReader r)
	{
		r.U32(); float t = r.F32();
		// A snapshot older than the newest one by more than 1 ms is dropped. An equal timestamp is
		// accepted.
		if (t < _lastSnapServerTime - 0.001f) { return; } // stale
		_lastSnapServerTime = ServerTime = t;
		_sinceSnap = 0;
		SnapshotsReceived++;
		uint ack = r.U32();
		int sc = r.U16();
		ShipPoseNet? mine = null;
		for (int i = 0; i < sc; i++)
		{
			var p = ShipPoseNet.Read(ref r);
			if (Ships.TryGetValue(p.Id, out var s))
			{
				s.Latest = p;
				s.Poses.Add((t, p));
				// ShipArrived fires at most once per ship, the first time this flag bit is set.
				if ((p.Flags & 0x10) != 0 && !s.ArrivalSeen) { s.ArrivalSeen = true; ShipArrived?.Invoke(s); }
				// Each ship's pose buffer keeps the 30 newest snapshots.
				if (s.Poses.Count > 30) { s.Poses.RemoveAt(0); }
			}
			if (p.Id == MyShip) { mine = p; }
		}
		int cc = r.U16();
		var seen = new HashSet<ushort>();
		for (int i = 0; i < cc; i++)
		{
			var cn = CrewNet.Read(ref r);
			Crew[cn.Player] = cn;
			seen.Add(cn.Player);
			if (cn.Player == MyIndex) { ApplyOwnCrew(cn); }
		}

		// A snapshot lists every crew member, so any crew member missing from it is removed.
		foreach (var k in Crew.Keys.Where(k => !seen.Contains(k)).ToList()) { Crew.Remove(k); }

		// The own-status block is optional, but the oxygen, suit and spectate fields that follow
		// are always present.
		if (r.Bool())
		{
			Own.Battery = r.F32();
			Own.BatteryCap = r.F32();
			Own.Heat = r.F32();
			Own.HeatCap = r.F32();
			Own.Overheated = r.Bool();
			Own.PowerSat = r.F32();
			Own.Shield = r.F32();
			Own.ShieldCap = r.F32();
			Own.Lock = r.I32();
			Own.PowerLoad = r.F32();
			Own.Tractor = r.I32();
			Own.Salvage = r.I32();
			Own.SalvageProgress = r.F32();
			Own.TargetedBy = r.U8();
			Own.IncomingMissiles = r.U8();
			Own.Flares = r.U16();
			Own.HasDispenser = r.Bool();
			Own.FlareCooldown = r.F32();
		}
		Own.Oxygen = r.F32();
		Own.SuitHp = r.F32();
		SpectateIndex = r.U16();
		SpectateShip = r.I32();
		// Reconciliation runs after the crew block, so an own seat or ship change in this snapshot
		// has already taken effect.
		if (mine != null) { var pose = mine.Value; if (Time.GetTicksMsec() - _assistLocalAt > 1000) { Assist = GameFlight.FromPoseFlags(pose.Flags); } Reconcile(pose, ack); }
	}

	private void Reconcile(ShipPoseNet server, uint ack)
	{
		if (!Predicting || !Ships.TryGetValue(MyShip, out var s))
		{
			// When not piloting, the server state is taken as is, with no replay and no smoothing.
			Predicted = ToState(server);
			ResetPredictionSmoothing();
			return;
		}
		var prevPos = ShipGeometry.V(Predicted.Position);
		LastAck = ack;
		var st = ToState(server);
		// Commands the server hasn't acknowledged yet are replayed on top of its state, in
		// sequence order.
		foreach (var c in _history)
		{
			if (c.Seq > ack) { StepPredict(ref st, c, s); }
		}
		_history.RemoveAll(c => c.Seq <= ack);
		// This must run before Predicted is overwritten, because it needs the old pose.
		AbsorbCorrection(Predicted, st);
		// The correction is measured against the pre-replay predicted position, in world units.
		LastCorrection = prevPos.DistanceTo(ShipGeometry.V(st.Position));
		CorrectionSum += LastCorrection;
		CorrectionCount++;
		CorrectionMax = Mathf.Max(CorrectionMax, LastCorrection);
		Predicted = st;
	}

	private void ApplyOwnCrew(CrewNet cn)
	{
		if (cn.ShipEntity != MyShip)
		{
			MyShip = cn.ShipEntity;
			if (MyShip == 0) { EvaPos = cn.Pos; } else { MyCrew.LocalPos = cn.Pos; MyCrew.LocalVel = Vector3.Zero; }
		}
		if (MySeat != cn.SeatSlot)
		{
			MySeat = cn.SeatSlot;
			// A seat change restarts prediction from the latest server pose. The history is
			// cleared because those commands were predicted for the old seat.
			if (Ships.TryGetValue(MyShip, out var s)) { Predicted = ToState(s.Latest); ResetPredictionSmoothing();
			}
			_history.Clear();
		}
		if (MyShip != 0)
		{
			// Seated crew always take the server position. Walking crew are corrected only past 1
			// unit of drift.
			if (MySeat >= 0 || cn.Pos.DistanceTo(MyCrew.LocalPos) > 1)
			{
				MyCrew.LocalPos = cn.Pos;
			}
		}
		else if (Frames.OwnEvaCarrier == 0 && cn.Pos.DistanceTo(EvaPos) > 3) { EvaPos = cn.Pos; }
	}

	public void Close() => Net.Close("leaving");
}
