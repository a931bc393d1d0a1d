using Brarato.Core.Ships;

namespace Brarato.Core.Flight;

/// <summary>
/// One tick of power and heat: generation against demand (the battery covers a shortfall and
/// stores a surplus), weapon energy and heat, boost cost, dissipation, and the sticky overheat.
/// </summary>
public static class PowerHeatSimulation
{
    /// <summary>Boost draws this share of the ship's power use per second from the battery.</summary>
    public const float BoostPowerShare = 0.5f;

    /// <summary>Boost adds this share of the ship's heat generation per second.</summary>
    public const float BoostHeatShare = 1f;

    /// <summary>An overheated ship recovers once heat falls to this share of capacity.</summary>
    public const float RecoverFraction = 0.5f;

    /// <param name="demand">Load as a share of the ship's power use (idle about 0.6, full thrust 1).</param>
    /// <param name="heatProduced">Heat added this tick by weapons and the like.</param>
    /// <param name="powerUsed">Energy drawn this tick by weapons and the like.</param>
    public static void Step(ref PowerHeatState p, ShipStats stats, float demand, float dt, float heatProduced,
        float powerUsed, bool boost)
    {
        if (dt <= 0f) return;
        demand = Math.Max(0f, demand);
        bool boosting = boost && p.CanBoost;
        float need = stats.PowerUse * demand * dt + Math.Max(0f, powerUsed)
            + (boosting ? stats.PowerUse * BoostPowerShare * dt : 0f);
        float gen = Math.Max(0f, stats.PowerGen) * dt;
        if (gen >= need)
        {
            p.BatteryCharge = Math.Min(stats.BatteryCapacity, p.BatteryCharge + gen - need);
            p.PowerSatisfaction = 1f;
        }
        else
        {
            float draw = Math.Min(p.BatteryCharge, need - gen);
            p.BatteryCharge -= draw;
            p.PowerSatisfaction = need > 0f ? Math.Clamp((gen + draw) / need, 0f, 1f) : 1f;
        }
        p.BatteryCharge = Math.Clamp(p.BatteryCharge, 0f, Math.Max(0f, stats.BatteryCapacity));

        float heatIn = stats.HeatGen * demand * dt + Math.Max(0f, heatProduced)
            + (boosting ? stats.HeatGen * BoostHeatShare * dt : 0f);
        p.Heat = Math.Max(0f, p.Heat + heatIn - stats.HeatDissipation * dt);
        if (stats.HeatCapacity > 0f)
        {
            if (p.Heat >= stats.HeatCapacity) { p.Heat = stats.HeatCapacity; p.Overheated = true; }
            else if (p.Overheated && p.Heat <= stats.HeatCapacity * RecoverFraction) p.Overheated = false;
        }
    }
}
