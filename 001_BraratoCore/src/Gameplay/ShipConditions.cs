using Brarato.Core.Contracts;
using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay;

/// <summary>
/// The condition ladder (DESIGN-0002.md).
/// </summary>
public static class ShipConditions
{
    /// <summary>
    /// Evaluate's damaged threshold: live module hp below this fraction of the grid's total max hp counts as damaged.
    /// </summary>
    public const float DamagedBelow = 0.75f;

    public static bool IsTerminal(ShipCondition c) => c is ShipCondition.Extracted or ShipCondition.Destroyed;

    /// <summary>
    /// "It flies, it thinks, it can burn": a pilot station that isn't gutted, thrust it actually
    /// produces, and power it actually makes.
    /// </summary>
    public static bool IsFunctional(ShipRuntime rt)
        => !rt.IsDestroyed && rt.HasPilotStation && rt.Stats.TotalThrust > 0f && rt.Stats.PowerGen > 0f;

    /// <summary>
    /// Pure condition rule for one ship's runtime, given the crew it carries. <paramref name="previous"/>
    /// is sticky: a terminal condition never goes back, and Operational is just the default seed. The
    /// DESIGN's ladder orders Extracted/Destroyed above Disabled/Abandoned inside an evaluation too, so a
    /// ship already extracted stays extracted even after it's wrecked.
    /// </summary>
    public static ShipCondition Evaluate(ShipRuntime rt, int crewAboard, ShipCondition previous = ShipCondition.Operational)
    {
        // Checked before anything else so a ship already Extracted or Destroyed keeps that
        // condition even when its runtime now reads as wrecked.
        if (IsTerminal(previous)) return previous;
        // Destroyed outranks Disabled, and Disabled outranks Abandoned, so an uncrewed wreck
        // reports Disabled rather than Abandoned.
        if (rt.IsDestroyed) return ShipCondition.Destroyed;
        if (!IsFunctional(rt)) return ShipCondition.Disabled;
        if (crewAboard <= 0) return ShipCondition.Abandoned;
        // Compares live hp against the grid's definition max hp. For example, with a total of 1000
        // the threshold is 750, so 740 live hp counts as Damaged.
        float gridHp = rt.Grid.Modules.Values.Sum(m => m.Definition.MaxHp);
        float liveHp = rt.Modules.Values.Sum(m => m.Hp);
        // A single disabled module marks the ship Damaged even when the total hp is above the
        // threshold.
        bool crippled = rt.Modules.Values.Any(m => m.Status == ModuleStatus.Disabled);
        return liveHp < gridHp * DamagedBelow || crippled
            ? ShipCondition.Damaged : ShipCondition.Operational;
    }

    /// <summary>A terminal condition never changes, and a destroyed ship can't become extracted.</summary>
    public static bool CanTransition(ShipCondition from, ShipCondition to)
        => !IsTerminal(from) && !(from == ShipCondition.Destroyed && to == ShipCondition.Extracted);

    /// <summary>The contract outcome that corresponds to a ship's condition.</summary>
    public static ShipOutcome ToOutcome(ShipCondition c) => c switch
    {
        ShipCondition.Extracted => ShipOutcome.Extracted,
        ShipCondition.Destroyed => ShipOutcome.Destroyed,
        ShipCondition.Disabled => ShipOutcome.Disabled,
        _ => ShipOutcome.Abandoned,
    };
}
