/*
 * Plain data for one flare: id, owner, position, velocity and life.
 */
using Brarato.Core.Content;
using Godot;
namespace Brarato.Game.Server;

public sealed class SimFlare
{
	public int Id;
	public int Owner;
	public Vector3 Pos, Vel;
	public float Life;
}
