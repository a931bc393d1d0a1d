
/*
 * Immutable record of one player's result on one objective, with rewards and progress.
 */
namespace Brarato.Core.Contracts;

public sealed record ObjectiveOutcome(
	Guid PlayerId,
	string ObjectiveId,
	string RaidMode,
	string TargetFactionId,
	bool Completed,
	float Fraction,
	int Credits,
	List<ItemStack> Items,
	Dictionary<string, int> Reputation,
	ObjectiveProgressDto Progress);
