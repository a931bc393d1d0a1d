/*
 * Positional records for hangar, blueprint and ship requests and responses; BlueprintDto.From is
 * the only code with logic, turning a validation report into transfer form.
 */
namespace Brarato.Core.Contracts;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Core.World;


public sealed record BlueprintSummaryDto(
    Guid Id, string Name, int Revision, int ModuleCount, bool IsValid, DateTimeOffset UpdatedAt);

public sealed record BlueprintDto(Blueprint Blueprint, bool IsValid, List<ValidationIssueDto> Issues,
                                  ShipStatsSummaryDto Stats)
{
    /// <summary>
    /// Copies the report's validity flag, rebuilds each issue with its Severity turned to text by
    /// ToString plus its code, message, slots and cells, and summarizes the report's stats.
    /// </summary>
    public static BlueprintDto From(Blueprint bp, ValidationReport report) =>
        new(bp, report.IsValid,
            report.Issues.Select(i => new ValidationIssueDto(i.Severity.ToString(), i.Code, i.Message, i.Slots, i.Cells)).ToList(),
            ShipStatsSummaryDto.From(report.Stats));
}

public sealed record SaveBlueprintRequest(string Name, List<PlacedModule> Modules, int? ExpectedRevision);

public sealed record CreateShipRequest(Guid BlueprintId, string Name);

public sealed record ShipLoadoutRequest(List<ItemStack> Ammo, List<ItemStack> Cargo);

public sealed record HangarDto(PlayerDto Player, long Credits, List<ShipDto> Ships, List<ItemStack> Inventory,
                               List<BlueprintSummaryDto> Blueprints, Dictionary<string, int> Reputation);
