/*
 * Declares a hit record type and a per-ship gunnery state holder with no behaviour of its own. The
 * holder keeps the fire group and salvo mode, mounts keyed by int, aim points for pilot and
 * gunner, previous-frame values, lock-on timing, noise-charge timing and a list of hits.
 */
using System.Collections.Generic;
using Brarato.Core;
using Brarato.Core.Content;
using Brarato.Core.Ships;
using Godot;
namespace Brarato.Game.Server;

public readonly record struct HitNote(int Target, byte Kind, float Damage, Vector3 Point, short Slot);

public sealed class ShipGunnery
{
	/// <summary>
	/// These are the values Group can take; Group starts as GroupAll and Salvo starts true.
	/// </summary>
	public const byte GroupAll = 1, GroupFixed = 2, GroupTurrets = 3;

	public byte Group = GroupAll;
	public bool Salvo = true;
	public readonly Dictionary<int, GunMount> Mounts = new();
	public Vector3 AimPoint;
	public Vector3 GunnerAimPoint;
	public bool HasAim;
	public bool GunnerHasAim;
	public bool MissileMode;
	public float Bloom;
	public Vector3 PrevVel;
	public Vector3 PrevAimDir;
	public bool PrevInit;
	public bool PrevGunnerAim;
	public float SeqNextAt;

	public int LockOn;
	public float LockNeed = 3.0f;
	public float LockT;
	public float OutOfCone;
	public bool Locked;
	public bool InCone;

	public int NoiseCharges = -1;
	public float NoiseReadyAt;
	public float NoiseUntil;
	public bool NoiseRequest;

	public readonly List<HitNote> Hits = new();
}
