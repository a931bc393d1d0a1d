/*
 * Immutable snapshot of a raid's elapsed seconds plus ship and player results.
 */
namespace Brarato.Core.Contracts;

public sealed record RaidCheckpoint(
	Guid RaidId,
	int ElapsedSeconds,
	List<ShipRaidResult> Ships,
	List<PlayerRaidResult> Players);
