using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay;

/// <summary>Crew comfort: out-of-combat heal and housing count. Pure.</summary>
public static class CrewComfort
{
    public const float OutOfCombatSeconds = 10f;

    /// <summary>Distributable hp recovered this tick; zero until OutOfCombatSeconds have passed since combat.</summary>
    public static float Heal(ShipStats stats, float secondsSinceCombat, float dt)
        => secondsSinceCombat >= OutOfCombatSeconds ? stats.CrewHealRate * dt : 0f;

    /// <summary>Claimed stations + free bunks housed.</summary>
    public static int Housing(ShipStats stats) => stats.CrewStations.Values.Sum() + stats.CrewCapacity;
}
