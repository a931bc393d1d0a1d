/*
 * Holds objective progress, a rewarded flag, a set of secured POI ids and the reward.
 */
using System.Collections.Generic;
using Brarato.Core.Gameplay;
namespace Brarato.Game.Server;

public sealed class PartyObjective
{
	public readonly ObjectiveProgress Progress = new();
	public bool Rewarded;
	public readonly HashSet<int> SecuredPois = new();
	public ObjectiveReward Reward;
}
