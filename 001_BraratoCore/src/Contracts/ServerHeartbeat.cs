/*
 * Server address, capacity and active raid count; the raid ID list defaults to null.
 */
namespace Brarato.Core.Contracts;

public sealed record ServerHeartbeat(
	string ServerId,
	string Host,
	int Port,
	int Capacity,
	int ActiveRaids,
	List<Guid>? RaidIds = null);
