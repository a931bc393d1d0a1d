using System.Collections.Generic;

namespace Brarato.Game.Sim;

/// <summary>
/// Raid-shape params the battle layout uses: factions to spawn ascribed, loot tables
/// to seed containers, extraction points the exits spawn at, risk from the raid tier,
/// and the base fixed assets laid out as a persistent backdrop — including the mission
/// anchor the `Objective.ArriveAt` markers key on. Lets <c>BattleArena</c> project a
/// open to the same terms its mission objectives read. <b>Bases</b> null keeps the default; an empty list is an intentional empty base.
/// </summary>
public sealed record RaidLayoutParams(IReadOnlyList<string> Factions, IReadOnlyList<string> LootTables, int ExtractionPoints, int Risk, string Objective,
                                      IReadOnlyList<string>? Bases = null)
{
    /// <summary>
    /// The default raid leaves Bases null, so it keeps the default base layout rather than an
    /// intentionally empty one.
    /// </summary>
    public static readonly RaidLayoutParams Default = new(["free_corsairs"], ["derelict_common", "derelict_rare"], 3, 1, "Salvage");
}
