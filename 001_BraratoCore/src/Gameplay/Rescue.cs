using Brarato.Core.Content;
using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay;

/// <summary>
/// Boarding a friendly hulk and bootstrapping it back to a condition that can carry itself to a gate.
/// </summary>
public static class Rescue
{
    /// <summary>Drone-range, not dock-range: small enough to demand closing the gap.</summary>
    public const float BoardRange = 30f;

    /// <summary>
    /// A module with MaxHp 200 is patched up to 60.
    /// </summary>
    public const float EmergencyHpFraction = 0.3f;

    /// <summary>Null if boarding is allowed, else a reason code.</summary>
    public static string? CanBoard(ShipCondition target, bool friendly, float distance)
    {
        if (!friendly) return "not_friendly";
        if (ShipConditions.IsTerminal(target)) return "invalid_target";
        if (distance > BoardRange) return "too_far";
        return null;
    }

    /// <summary>
    /// Restores disabled modules to <see cref="EmergencyHpFraction"/> of their max hp with a cheap field patch,
    /// priority-ordered: pilot stations → the strongest power generator (only when the ship makes no power) →
    /// one thruster (only when the ship makes no thrust, preferring the aft-kick one). Iterates in module-slot
    /// order and rolls nothing, so the result is a pure function of the hulk's state. Returns the patched slots.
    /// </summary>
    public static List<int> EmergencyRepair(ShipRuntime rt)
    {
        var repaired = new List<int>();
        void Patch(ModuleState m)
        {
            float floor = m.MaxHp * EmergencyHpFraction;
            // Hp is only ever raised. A module already at or above the floor is neither touched
            // nor reported.
            if (m.Hp < floor) { rt.Repair(m.Slot, floor - m.Hp); repaired.Add(m.Slot); }
        }
        // Sorting by slot first lets the stable LINQ sorts below break ties toward the lowest
        // slot.
        var modules = rt.Modules.Values.OrderBy(m => m.Slot).ToList();
        // Pilot stations come first because IsFunctional needs a pilot station.
        foreach (var m in modules.Where(m => m.Definition.IsPilotStation && m.Status == ModuleStatus.Disabled)) Patch(m);
        if (rt.Stats.PowerGen <= 0f)
        {
            // Only the single strongest disabled generator is patched, and only when power is
            // zero.
            var gen = modules.Where(m => m.Definition.PowerGen > 0f && m.Status == ModuleStatus.Disabled)
                .OrderByDescending(m => m.Definition.PowerGen).FirstOrDefault();
            if (gen != null) Patch(gen);
        }
        if (rt.Stats.TotalThrust <= 0f)
        {
            var thruster = modules.Where(m => m.Definition.Thrust > 0f && m.Status == ModuleStatus.Disabled)
                .OrderByDescending(m => m.Info.Forward == Direction.NegZ ? 1 : 0)   // prefer the aft-kick thruster
                .ThenByDescending(m => m.Definition.Thrust).FirstOrDefault();
            if (thruster != null) Patch(thruster);
        }
        return repaired;
    }

}
