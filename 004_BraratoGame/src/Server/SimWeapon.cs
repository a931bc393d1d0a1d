/*
 * One weapon slot: a required definition, cooldown, turret and utility flags, and a local muzzle
 * position and forward direction.
 */
using Brarato.Core.Content;
using Godot;
namespace Brarato.Game.Server;

public sealed class SimWeapon
{
	public int Slot;
	public required WeaponDefinition Def;
	public float Cooldown;
	public bool Turret;
	public bool Utility;
	public Vector3 LocalMuzzle;
	public Vector3 LocalForward;
}
