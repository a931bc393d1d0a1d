using Brarato.Core.Ships;

namespace Brarato.Core.Interior;

/// Off-bridge power management. Every powered module and every habitable room belongs to one
/// of four groups, and each group can be set above or below its neutral performance. The
/// split is the trade: starve the shields to push the engines, or the other way round. An
/// official designer tool idea, now a crew decision.
public sealed class PowerRouting
{
    public const int Groups = 4;
    public const int MaxPriority = 3;
    public const int DefaultPriority = 2;
    /// watts of life support per habitable room
    public const float LifeSupportPerRoom = 2.0f;

    public int[] Priority { get; } = [DefaultPriority, DefaultPriority, DefaultPriority, DefaultPriority];
    public float[] Satisfaction { get; } = [1f, 1f, 1f, 1f];
    /// what each group is asking at once
    public float[] Demand { get; } = new float[Groups];
    /// the design denominator, set by Calibrate
    public float[] Design { get; } = [1f, 1f, 1f, 1f];

    /// refit the hull to its current module/room demand, so every group sits at neutral
    /// satisfaction once the player reaches for more than it carries
    public void Calibrate(ShipGrid grid, int rooms)
    {
        // The probe keeps default priorities and a design of 1, so its satisfaction is the raw
        // share a fresh runtime of this grid gets fed.
        var probe = new PowerRouting();
        probe.Allocate(new ShipRuntime(grid, null, null), rooms);
        // The 0.05 floor bounds the later divide. A probe share of 0.5 gives a design of 0.5, so
        // feeding half later reads as neutral 1.
        for (int g = 0; g < Groups; g++)
            Design[g] = MathF.Max(0.05f, probe.Satisfaction[g]);
    }
    /// Non-powered modules (wall grades, reactors, herring boxes) always perform.
    public static PowerGroup? GroupOf(ModuleDefinition d)
    {
        // The order settles overlap: a weapon with shield capacity counts as Weapons, and a
        // shielded thruster as Shields.
        if (d.Category == ModuleCategory.Weapon) return PowerGroup.Weapons;
        if (d.ShieldCapacity > 0f) return PowerGroup.Shields;
        if (d.Category == ModuleCategory.Propulsion) return PowerGroup.Engines;
        return null;
    }
    public void SetPriority(PowerGroup g, int priority) => Priority[(int)g] = Math.Clamp(priority, 0, MaxPriority);

    /// Work out how starved each group is after the reactor has met module demand.
    public void Allocate(ShipRuntime runtime, int rooms)
    {
        // Demand is summed with +=, so it must start at zero on every call.
        Array.Clear(Demand);
        float essential = 0;
        foreach (var m in runtime.Modules.Values.Where(m => m.IsOperational))
        {
            var g = GroupOf(m.Definition);
            if (g is { } grp) Demand[(int)grp] += m.Definition.PowerUse;
            else essential += m.Definition.PowerUse;
        }
        // Lab demand is set, not added; three rooms ask 6 watts.
        Demand[(int)PowerGroup.Lab] = LifeSupportPerRoom * rooms;
        Available = runtime.Stats.PowerGen;
        // Ungrouped modules are paid before any group, and a shortfall leaves zero rather than a
        // negative.
        float remaining = Math.Max(0f, Available - essential);
        // higher priority groups are fed first; the rest share what's left in proportion
        for (int level = MaxPriority; level >= 0; level--)
        {
            var layer = Enumerable.Range(0, Groups).Where(i => Priority[i] == level).ToList();
            if (layer.Count == 0) continue;
            if (level == 0) { foreach (var i in layer) Satisfaction[i] = 0f; continue; }
            float demand = layer.Sum(i => Demand[i]);
            // Every group on one level gets the same fraction. Demand 20 with 10 remaining gives
            // 0.5, which is then divided by Design and capped at 1. A group asking nothing reads 1
            // whenever the reactor produces anything.
            float given = MathF.Min(demand, remaining);
            // performance is relative to the group's design draw, capped at neutral
            foreach (var i in layer)
                Satisfaction[i] = MathF.Min(1f, (Demand[i] <= 0f
                    ? (Available > 0f ? 1f : 0f) : demand > 0f ? given / demand : 1f) / Design[i]);
            // Lower levels only see what this level left.
            remaining -= given;
        }
    }
    /// power the reactor is putting out this tick
    public float Available { get; private set; }
}
