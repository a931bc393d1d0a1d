using Brarato.Core.Ships;

namespace Brarato.Core.Interior;

public static class ComponentSwap
{
    public const float SwapSeconds = 6.0f;
    public const string ScrapItem = "salvage_hull_fragment";

    /// Why a swap can't happen, or null if it can.
    public static string? Check(ShipGrid grid, ShipRuntime runtime, int slot,
        IReadOnlyDictionary<string, int> cargo)
    {
        if (!grid.Modules.TryGetValue(slot, out var placed)) return "no_slot";
        var def = placed.Definition;
        if (ServiceLayout.Access(def) == ComponentAccess.None) return "not_serviceable";
        if (cargo.GetValueOrDefault(def.ItemId) <= 0) return "no_spare";
        // Hp within 0.5 of max counts as intact and refuses the swap.
        if (runtime.Modules.TryGetValue(slot, out var live) && live.Hp >= live.MaxHp - 0.5f)
            return "intact";
        return null;
    }

    /// Do the swap. Returns the new runtime for an emptied or destroyed slot, the same
    /// runtime with restored hull for a paper swap, or null if it can't be done.
    public static ShipRuntime? Install(ShipGrid grid, ShipRuntime runtime, int slot,
        IDictionary<string, int> cargo, out string? reason)
    {
        // The cargo is copied because IDictionary does not implement IReadOnlyDictionary.
        reason = Check(grid, runtime, slot, new Dictionary<string, int>(cargo));
        if (reason != null) return null;
        var def = grid.Modules[slot].Definition;
        if (runtime.Modules.TryGetValue(slot, out var live))
        {
            // paper swap: the hull comes back, the old part goes to scrap
            runtime.Repair(slot, live.MaxHp);
            Take(cargo, def.ItemId);
            cargo[ScrapItem] = (cargo.TryGetValue(ScrapItem, out var scrap) ? scrap : 0) + 1;
            return runtime;
        }
        // emptied slot: rebuild with the module back in it
        var hp = runtime.SnapshotHp();
        hp[slot] = def.MaxHp;
        var alive = runtime.Modules.Keys.Append(slot);
        var rebuilt = new ShipRuntime(grid, hp, alive);
        // the module may not connect to the rest of the grid — refuse
        if (!rebuilt.Modules.ContainsKey(slot) || rebuilt.Modules.Count != runtime.Modules.Count + 1)
        { reason = "not_attached"; return null; }
        RestoreShield(rebuilt, runtime.ShieldHp);
        // The spare leaves cargo only after the rebuild is accepted.
        Take(cargo, def.ItemId);
        return rebuilt;
    }

    /// Bring the rebuilt runtime's shield back down to what it was before the swap.
    private static void RestoreShield(ShipRuntime rt, float shieldHp)
    {
        float gap = rt.ShieldHp - shieldHp;
        // This only ever lowers the shield, and a rebuild at or below the old value is left alone.
        if (gap <= 0.001f) return;
        // shields are one pool: take the excess off as energy damage on any module
        int any = rt.Modules.Keys.First();
        rt.ApplyDamage(any, gap / ShipRuntime.ShieldMultiplier(DamageType.Energy), DamageType.Energy);
    }

    private static void Take(IDictionary<string, int> cargo, string item)
    {
        cargo[item]--;
        // Keys drop out at zero, and Check reads a missing key as no spare.
        if (cargo[item] <= 0) cargo.Remove(item);
    }
}
