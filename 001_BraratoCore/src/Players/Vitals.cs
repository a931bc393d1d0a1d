/*
 * Holds one being's health, food, water, breath and life state, which Survival reads and changes
 * each step.
 */
namespace Brarato.Core.Players;

// A living being's condition. CauseOfDeath survives the death so the respawn screen can
// say how.
public sealed class Vitals
{
    public LifeState State { get; set; }
    public double Health { get; set; }
    public double FoodKj { get; set; }
    public double WaterLitres { get; set; }
    public double BreathSeconds { get; set; }
    public DeathCause CauseOfDeath { get; set; }

    public static Vitals Full(SurvivalRules rules)
    {
        var vitals = new Vitals();
        vitals.Restore(rules);
        return vitals;
    }

    /// <summary>
    /// Revives in place: sets Alive, fills every reserve to its rule maximum and clears the
    /// recorded cause; Full uses it for a fresh set.
    /// </summary>
    public void Restore(SurvivalRules rules)
    {
        State = LifeState.Alive;
        Health = rules.MaxHealth;
        FoodKj = rules.FoodReserveKj;
        WaterLitres = rules.WaterReserveLitres;
        BreathSeconds = rules.BreathSeconds;
        CauseOfDeath = DeathCause.None;
    }
}
