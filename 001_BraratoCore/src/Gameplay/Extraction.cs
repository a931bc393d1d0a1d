using System.Numerics;
using Brarato.Core.Contracts;
using Brarato.Core.Ships;

namespace Brarato.Core.Gameplay;

/// <summary>
/// One ship presented to the extraction/emergency-jump rule as a plain value — the World round builds these
/// out of live <c>ShipRuntime</c>s and the cargo roll-up, so the rule here stays a pure function with no
/// World dependency.
/// </summary>
/// <remarks>
/// Position is absolute world position, not sector-relative space.
/// </remarks>
public sealed record ExtractionCandidate(
    ulong ShipId,
    Vector3 Position,
    float Mass,
    ShipCondition Condition,
    int FuelCells,        // jump_fuel_cell count in this ship's cargo+loadout roll-up — World-summed
    bool HasJumpDrive);

/// <summary>
/// FuelRequired is filled in even on rejection, so a failure still reports the cost.
/// </summary>
public sealed record ExtractionCheck(
    bool Allowed,
    string? Reason,                 // null iff Allowed
    int FuelRequired,
    int FuelAvailable,              // the ship's FuelCells
    IReadOnlyList<ulong> ShipIds);  // ship (and towed, when present) when allowed, else empty

/// <summary>
/// Fuel counts as an item (<c>jump_fuel_cell</c>) across cargo plus the loadout line (DESIGN-0002.md).
/// </summary>
public static class Extraction
{
    public const string FuelItemId = "jump_fuel_cell";

    /// <summary>
    /// Mass covered by one fuel cell: the normal cost is one cell per started
    /// <see cref="MassPerFuelCell"/> of total mass (ship plus tow).
    /// </summary>
    public const float MassPerFuelCell = 40_000f;

    /// <summary>Counts jump_fuel_cell across cargo+loadout — the single roll-up World builds once.</summary>
    public static int CountFuel(IEnumerable<ItemStack> cargo, IEnumerable<ItemStack> loadout)
        => (cargo ?? Array.Empty<ItemStack>()).Concat(loadout ?? Array.Empty<ItemStack>())
            .Where(s => s.ItemId == FuelItemId).Sum(s => s.Count);

    /// <summary>
    /// <paramref name="fuelInLoadout"/> is the hull's loadout fuel-cell count (0 when absent); it must not
    /// exceed <c>ShipStats.FuelCapacity</c>.
    /// </summary>
    public static bool LoadoutFuelFits(ShipStats stats, int fuelInLoadout)
        => fuelInLoadout <= stats.FuelCapacity;

    /// <summary>
    /// Normal = ceil(totalMass / MassPerFuelCell) (min 1), halved (min 1) when <paramref name="hasJumpDrive"/>;
    /// emergency = normal × 2 (DESIGN-0002.md § Extraction).
    /// </summary>
    public static int FuelRequired(float totalMass, bool hasJumpDrive, bool emergency)
    {
        // For 90,000 mass, ceil(2.25) gives 3 cells. Zero mass still costs 1.
        int normal = Math.Max(1, (int)MathF.Ceiling(totalMass / MassPerFuelCell));
        // Halving rounds up, so 3 becomes 2 and 1 stays 1. An emergency jump then doubles that to
        // 4.
        if (hasJumpDrive) normal = Math.Max(1, (normal + 1) / 2);
        return emergency ? normal * 2 : normal;
    }

    /// <summary>
    /// <paramref name="towed"/> is null when there is no link. Normal extraction requires position-in-gate;
    /// emergency doesn't (it accepts <paramref name="emergencyJump"/> in any in-system position) but demands
    /// a jump drive and doubles the fuel cost.
    /// </summary>
    public static ExtractionCheck Check(ExtractionCandidate ship, ExtractionCandidate? towed,
        Vector3 gateCenter, float gateRadius, bool emergencyJump = false)
    {
        // The towed ship's mass adds to the cost, but only the tower's FuelCells pay for it.
        float totalMass = ship.Mass + (towed?.Mass ?? 0f);
        int fuel = FuelRequired(totalMass, ship.HasJumpDrive, emergencyJump);
        ExtractionCheck Fail(string reason) => new(false, reason, fuel, ship.FuelCells, Array.Empty<ulong>());
        if (ship.Condition == ShipCondition.Destroyed) return Fail("destroyed");
        // Abandoned and Disabled ships land here. Destroyed got its own reason just above.
        if (ship.Condition is not (ShipCondition.Operational or ShipCondition.Damaged)) return Fail("ship_disabled");
        // An emergency jump skips both gate-position checks, including the towed ship's.
        if (emergencyJump) { if (!ship.HasJumpDrive) return Fail("no_jump_drive"); }
        else
        {
            if (Vector3.Distance(ship.Position, gateCenter) > gateRadius) return Fail("not_in_gate");
            if (towed != null && Vector3.Distance(towed.Position, gateCenter) > gateRadius) return Fail("towed_not_in_gate");
        }
        // A towed ship that is Extracted also reports "destroyed".
        if (towed != null && ShipConditions.IsTerminal(towed.Condition)) return Fail("destroyed");
        if (ship.FuelCells < fuel) return Fail("no_fuel");
        return new(true, null, fuel, ship.FuelCells, towed != null ? new[] { ship.ShipId, towed.ShipId } : new[] { ship.ShipId });
    }
}
