namespace Brarato.Core.Contracts;

// State of one war sector.
public sealed record WarSectorDto(
    string SectorId,
    string Name,
    Dictionary<string, float> Influence);

// Snapshot of war progress.
public sealed record WarStateDto(
    DateTimeOffset UpdatedAt,
    List<WarSectorDto> Sectors);
