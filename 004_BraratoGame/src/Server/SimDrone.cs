using Godot;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Sim;
using Brarato.Core.Content;
using Brarato.Core.Contracts;
using Brarato.Core.Flight;
using Brarato.Core;
using Brarato.Core.Gameplay;
using Brarato.Core.Ships;
using Brarato.Core.World;

namespace Brarato.Game.Server;

/// <summary>An autonomous drone belonging to a mothership.</summary>
public sealed class SimDrone
{
	public int Id;
	public int Mothership;
	/// <summary>
	/// Required, so a drone is never built without its core state.
	/// </summary>
	public required DroneState Core;
	/// <summary>The drone type's index: the drone's slab on the wire.</summary>
	public int TypeIndex;
	public Vector3 Pos;
	public Vector3 Vel;
	// Forward is down -Z, Godot's convention.
	public Vector3 Facing = Vector3.Forward;
	/// <summary>
	/// Cleared to 0 rather than set to null.
	/// </summary>
	public int Target;              // hostile body id, or 0
	public float Cooldown;
	public float LaunchT;
	public float WorkProgress;      // mining accumulation
	public bool Firing;
	public Vector3 BeamEnd;
	public WeaponDefinition Weapon; // null if unarmed
}

/// <summary>A gun mount and its latest cone verdict: <c>Aligned</c>/<c>OutOfArc</c>
/// say why a gun did or did not fire.</summary>
public sealed class GunMount
{
	/// <summary>
	/// Aligned and OutOfArc describe only the latest check.
	/// </summary>
	public Vector3 Dir;
	public bool Aligned;
	public bool OutOfArc;
}
