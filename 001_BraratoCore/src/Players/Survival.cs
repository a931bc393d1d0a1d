/*
 * Turns a being's activity, load and surroundings into what its Vitals lose or regain. Step burns
 * food and water at the wattage ActivityFor picked, tracks breath and applies drowning, thirst or
 * starvation damage; Exert adds the body's share of machine work. Hurt records any death, and Eat
 * and Drink refill reserves a bite or sip at a time.
 */
namespace Brarato.Core.Players;

public static class Survival
{
    const double KjPerWattHour = 3.6;
    const double SecondsPerHour = 3600;
    const double SecondsPerMinute = 60;
    const double BreathRechargeSecondsPerSecond = 3;
    const float Gravity = 9.81f;

    // What a being's body is doing this step — sets the rate food and water burn.
    public static Activity ActivityFor(PlayerInput input, PlayerBody body, bool working)
    {
        // A small dead zone keeps tiny input from counting as movement; swimming outranks walking
        // and running.
        bool moving = MathF.Abs(input.Forward) > 0.01f || MathF.Abs(input.Strafe) > 0.01f;
        if (moving && body.InWater)
            return Activity.Swimming;
        if (moving)
            return input.Run && PlayerMotion.CanRun(body.LoadKg) && body.NeedsAllowRun ? Activity.Running : Activity.Walking;

        return working ? Activity.Working : Activity.Resting;
    }

    // Metabolic work the machines did this step: the body behind what they drew from the
    // grid, in joules.
    public static void Exert(Vitals vitals, SurvivalRules rules, double effortJ)
    {
        if (vitals.State != LifeState.Alive || effortJ <= 0)
            return;

        // Kilojoules, stretched by the body time scale as in Step; water falls in proportion to
        // the food burnt.
        var kj = effortJ / 1000 * rules.BodyTimeScale;
        vitals.FoodKj = Math.Max(0, vitals.FoodKj - kj);
        vitals.WaterLitres = Math.Max(0, vitals.WaterLitres - kj * rules.WaterLitresPerKj);
    }

    // One step of everything a player consumes and suffers; returns the cause if it kills them.
    public static DeathCause Step(Vitals vitals, SurvivalRules rules, Activity activity, double carriedKg, bool headUnderWater, double seconds)
    {
        if (vitals.State == LifeState.Dead)
            return DeathCause.None;

        var hours = seconds * rules.BodyTimeScale / SecondsPerHour;
        var watts = rules.Watts.For(activity);
        if (activity != Activity.Resting)
            watts += rules.CarryWattsPerKg * carriedKg;

        // Watt-hours times 3.6 give kilojoules: 100 W over one scaled hour burns 360 kJ.
        var kj = watts * hours * KjPerWattHour;
        vitals.FoodKj = Math.Max(0, vitals.FoodKj - kj);
        vitals.WaterLitres = Math.Max(0, vitals.WaterLitres - kj * rules.WaterLitresPerKj);

        // Breath drains one second per second underwater and refills three times as fast in air,
        // up to the rule's maximum.
        vitals.BreathSeconds = headUnderWater
            ? Math.Max(0, vitals.BreathSeconds - seconds)
            : Math.Min(rules.BreathSeconds, vitals.BreathSeconds + BreathRechargeSecondsPerSecond * seconds);

        var minutes = seconds / SecondsPerMinute;
        var damage = 0.0;
        var cause = DeathCause.None;
        // Damages add up, but the cause keeps the first found: drowning, then thirst, then
        // starvation.
        if (vitals.BreathSeconds <= 0)
        {
            damage += rules.DrowningHealthLossPerSecond * seconds;
            cause = DeathCause.Drowning;
        }
        if (vitals.WaterLitres <= 0)
        {
            damage += rules.DehydratedHealthLossPerMinute * minutes;
            cause = cause == DeathCause.None ? DeathCause.Thirst : cause;
        }
        if (vitals.FoodKj <= 0)
        {
            damage += rules.StarvingHealthLossPerMinute * minutes;
            cause = cause == DeathCause.None ? DeathCause.Starvation : cause;
        }
        if (damage > 0)
            return Hurt(vitals, damage, cause) ? cause : DeathCause.None;

        // Health regrows only in a step with no damage.
        vitals.Health = Math.Min(rules.MaxHealth, vitals.Health + rules.HealthRegenPerMinute * minutes);
        return DeathCause.None;
    }

    public static bool Hurt(Vitals vitals, double amount, DeathCause cause)
    {
        // True only on the killing hit, so a death is reported once.
        if (vitals.State == LifeState.Dead || amount <= 0)
            return false;
        vitals.Health -= amount;
        if (vitals.Health > 0)
            return false;

        vitals.Health = 0;
        vitals.State = LifeState.Dead;
        vitals.CauseOfDeath = cause;
        return true;
    }

    public static double FallDamage(double impactSpeed, SurvivalRules rules)
    {
        // Heights become landing speeds by v = sqrt(2gh); with 3 m safe and 12 m lethal, about 7.7
        // and 15.3 m/s, landing at 11.5 m/s costs half of MaxHealth.
        var safeM = Math.Sqrt(2 * Gravity * rules.SafeFallMetres);
        var lethalM = Math.Sqrt(2 * Gravity * rules.LethalFallMetres);
        return impactSpeed <= safeM ? 0 : rules.MaxHealth * (impactSpeed - safeM) / (lethalM - safeM);
    }

    // Out of food or water you can't run — only walk.
    public static bool CanRun(Vitals vitals) => vitals.FoodKj > 0 && vitals.WaterLitres > 0;

    // Eats one bite of the offered food, no more than the body has room for.
    // Returns the kilograms used; the rest stays put.
    public static double Eat(Vitals vitals, SurvivalRules rules, double foodKjPerKg, double availableKg)
    {
        var room = rules.FoodReserveKj - vitals.FoodKj;
        // Takes nothing once the reserve is within 0.5% of full, or if the food gives no energy.
        if (vitals.State != LifeState.Alive || foodKjPerKg <= 0 || room < rules.FoodReserveKj * 0.005)
            return 0;

        // Smallest of bite, offer and room: 1000 kJ of room at 8000 kJ/kg with a 0.2 kg bite takes
        // 0.125 kg.
        var kg = Math.Min(Math.Min(rules.BiteKg, availableKg), room / foodKjPerKg);
        vitals.FoodKj += kg * foodKjPerKg;
        return kg;
    }

    // Drinks one sip, up to the reserve; returns the litres taken.
    public static double Drink(Vitals vitals, SurvivalRules rules)
    {
        var room = rules.WaterReserveLitres - vitals.WaterLitres;
        // Same near-full cutoff as Eat; the sip is trimmed to the room left.
        if (vitals.State != LifeState.Alive || room < rules.WaterReserveLitres * 0.005)
            return 0;

        var litres = Math.Min(rules.SipLitres, room);
        vitals.WaterLitres += litres;
        return litres;
    }

    /// <summary>
    /// Any cause without its own line, None included, reads simply as a death.
    /// </summary>
    public static string Describe(DeathCause cause) => cause switch
    {
        DeathCause.Starvation => "You starved to death.",
        DeathCause.Thirst => "You died of thirst.",
        DeathCause.Drowning => "You drowned.",
        DeathCause.Fall => "You fell to your death.",
        DeathCause.Combat => "You were killed.",
        DeathCause.Poison => "Something you ate or drank killed you.",
        DeathCause.CaveIn => "The roof came down on you.",
        DeathCause.FallingTree => "A falling tree came down on you.",
        DeathCause.Gas => "The foul air choked you.",
        DeathCause.Blast => "The gas blew up round you.",
        DeathCause.Acid => "The acid's burns killed you.",
        DeathCause.Fumes => "The sharp fumes choked you.",
        DeathCause.Creature => "Something killed you.",
        _ => "You died."
    };
}
