/*
 * Missile flight state with an end code; FuseRange defaults to float.MaxValue.
 */
using Brarato.Core.Content;
namespace Brarato.Game.Server;

public sealed class SimMissile
{
	public MissileFlightState F;
	public byte EndHow;
	public float FuseRange = float.MaxValue;
}
