/*
 * Defines the data records the core exposes at its contract boundary: a ship's identity, status,
 * per-module hit points and item lists, validation issues, and a flattened stats summary. The
 * summary is built from ShipStats by one factory method.
 */
using Brarato.Core.Ships;
using System.Text.Json.Serialization;

namespace Brarato.Core.Contracts;

public sealed record ShipDto(
    Guid Id,
    Guid OwnerId,
    string Name,
    Guid BlueprintId,
    int BlueprintRevision,
    ShipStatus Status,
    Dictionary<int, float> ModuleHp,
    List<ItemStack> Cargo,
    List<ItemStack> Ammo);

/// <summary>
/// Cells defaults to null when omitted, so an issue may reference only slots.
/// </summary>
public sealed record ValidationIssueDto(
    string Severity,
    string Code,
    string Message,
    IReadOnlyList<int> Slots,
    IReadOnlyList<Int3>? Cells = null);

/// <summary>
/// Server->client projection of ShipStats.
/// </summary>
public sealed record ShipStatsSummaryDto(
    float Mass,
    float ForwardThrust,
    float ForwardAcceleration,
    float PowerGen,
    float PowerUse,
    float HeatGen,
    float HeatDissipation,
    float CargoCapacity,
    float ShieldCapacity,
    Dictionary<CrewStation, int> CrewStations,
    Dictionary<string, int> BillOfMaterials)
{
    /// <summary>
    /// Forward means Direction.NegZ for both thrust and acceleration. The two dictionaries are
    /// assigned by reference, so the summary shares them with the source ShipStats.
    /// </summary>
    public static ShipStatsSummaryDto From(ShipStats s) => new(
        Mass: s.Mass,
        ForwardThrust: s.Thrust(Direction.NegZ),
        ForwardAcceleration: s.MaxAcceleration(Direction.NegZ),
        PowerGen: s.PowerGen,
        PowerUse: s.PowerUse,
        HeatGen: s.HeatGen,
        HeatDissipation: s.HeatDissipation,
        CargoCapacity: s.CargoCapacity,
        ShieldCapacity: s.ShieldCapacity,
        CrewStations: s.CrewStations,
        BillOfMaterials: s.BillOfMaterials);
}
