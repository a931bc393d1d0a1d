/*
 * Holds the server's mutable per-ship and per-projectile state. SimShip stores flight state in
 * core types, converts it to Godot vectors and bases through MQ, and builds a world transform that
 * places the centre of mass at Pos. The inverse transform is cached per tick, and InvalidateXform
 * clears that cache when the ship's state changes within a tick. CargoUsed totals item volumes
 * from the content table.
 */
using System.Collections.Generic;
using Brarato.Core;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;
using Brarato.Core.Flight;
using Brarato.Game.Common;
using MQ = Brarato.Game.Sim.ShipGeometry;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Server;

public sealed class SimShip
{
	public int Id;
	public Guid ShipId;
	public Guid OwnerId;
	public string Name = "";
	public string Faction = "player";
	public bool IsNpc;
	public bool IsDebris;

	public required Blueprint Blueprint;
	public required ShipRuntime Runtime;
	public FlightState State;
	public float ProtectedUntil;
	public FlightAssist Assist = GameFlight.PlayerDefaultAssist;
	public FlightTelemetry Telemetry;
	/// <summary>
	/// Throttles starts empty and is sized elsewhere.
	/// </summary>
	public float[] Throttles = System.Array.Empty<float>();

	public PowerHeatState Power;
	public float PowerLoad = 0.6f;

	public InteriorGrid Interior = new();

	public Vector3 Com;
	public float Radius;
	public readonly Queue<PilotCmd> Inputs = new();
	public PilotCmd Input;
	public bool InputPrimed;
	public int InputDebt;
	public int InputStarved;
	public uint AckSeq;
	public Guid? Pilot;
	public Vector3 GunnerAim = Vector3.Forward;
	public bool GunnerFire;
	public bool FlareRequest;
	public Guid? Gunner;

	public float ExtractT;
	public bool Extracting;
	public float ExtractDamage;
	public ShipOutcome? Outcome;

	public NpcBrain Brain;
	public int TractorTarget;
	public int SalvageTarget;
	public int LockTarget;
	public float SalvageProgress;
	public float Throttle;
	public int ShotsFired;
	public float SensorCooldown;

	public readonly List<SimWeapon> Weapons = new();

	/// <summary>
	/// Ordinal comparison makes item ids case-sensitive and independent of culture.
	/// </summary>
	public readonly Dictionary<string, int> Cargo = new(System.StringComparer.Ordinal);
	public readonly Dictionary<string, int> Ammo = new(System.StringComparer.Ordinal);

	public int GateId = -1;
	public float ExtractPenaltyAt = -999;
	public float ArrivalUntil = 1.0f;

	public float LastHullDamageAt = -999;
	public bool CargoDirty = true;

	/// <summary>
	/// Starting at -1 means the first InvXform call for any tick other than -1 computes the
	/// inverse.
	/// </summary>
	private long _xTick = -1;
	private Transform3D _inv;

	public Basis Basis => new(MQ.Q(State.Orientation));
	public Vector3 Pos => MQ.V(State.Position);
	public Vector3 Vel => MQ.V(State.LinearVelocity);

	public void InvalidateXform() => _xTick = -1;
	public Transform3D InvXform(long tick)
	{
		// The cache is keyed only on the tick number, so a pose change within the same tick needs
		// InvalidateXform first, or the old inverse is returned.
		if (tick != _xTick) { _inv = Xform.AffineInverse(); _xTick = tick; }
		return _inv;
	}

	public Transform3D Xform
	{
		get
		{
			var b = Basis;
			// The origin is shifted so that local Com maps to Pos: with an identity basis, Com
			// (0,0,2) and Pos (10,0,0) give an origin of (10,0,-2).
			return new Transform3D(b, Pos - b * Com);
		}
	}

	/// <summary>
	/// Angular velocity is stored in the ship's local axes, and the basis rotates it into world
	/// axes.
	/// </summary>
	public Vector3 AngVelWorld => Basis * MQ.V(State.AngularVelocity);

	public float CargoUsed()
	{
		float v = 0;
		foreach (var (id, n) in Cargo)
			v += (GameData.Content.Items.TryGetValue(id, out var d) ? d.Volume : 1f) * n;
		return v;
	}
}

public sealed class SimProjectile
{
	public int Id;
	public int Owner;
	public Vector3 Pos, Vel;
	public float Damage;
	public DamageType Type;
	public float Life;
	public int Homing;
	public int Decoy;

	/// <summary>
	/// Kind takes the values defined in ProjectileKind.
	/// </summary>
	public byte Kind;
	public float Blast;
	public float Pen;
	public float Seeker = 0.5f;
}

/// <summary>Values of <see cref="SimProjectile.Kind"/>: 0 a gun round, 1 a guided missile.</summary>
public static class ProjectileKind
{
	public const byte Gun = 0;
	public const byte Missile = 1;
}
