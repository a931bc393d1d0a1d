/*
 * Per-ship system state with no behaviour, covering mining, condition, towing, emergency jump,
 * fuel burned, electronic warfare, jamming, lock tracking and last shots.
 */
using Brarato.Core.Flight;
using Brarato.Core.Gameplay;
namespace Brarato.Game.Server;

public sealed class ShipSys
{
	public int MineRock;
	public string MineStatus = "";

	public ShipCondition Condition;
	public TowLink Tow;
	public float TowForce;
	public bool EmergencyJump;
	public float EmergencyT;
	public float EmergencyHullAt;

	public int FuelBurned;

	public EwarEffect Ewar = EwarEffect.None;
	public bool JammerOn;
	public int LockPending;
	public int LockedOk;
	public float LockPendingT;
	public int LastShots;
	public float LastShotAt = -999;
}
