/*
 * Positional records carrying a finished raid's outcome: per-ship and per-player results, faction
 * war contributions, summary stats and optional objective outcomes.
 */
namespace Brarato.Core.Contracts;

public sealed record PlayerRaidResult(
    Guid PlayerId,
    PlayerOutcome Outcome,
    Guid? ExtractedOnShipId);

/// <summary>
/// PlayerId is nullable, so a contribution need not name a player; SectorId is null when omitted.
/// </summary>
public sealed record WarContribution(
    string FactionId,
    Guid? PlayerId,
    string Kind,
    int Amount,
    string? SectorId = null);

public sealed record RaidStats(
    int DurationSeconds,
    int NpcKills,
    int PlayerKills,
    int ShipsDestroyed,
    int LootValue);

/// <summary>
/// Objectives stays null and Practice false unless a caller sets them.
/// </summary>
public sealed record RaidResult(
    Guid RaidId,
    Guid ResultId,
    List<ShipRaidResult> Ships,
    List<PlayerRaidResult> Players,
    List<WarContribution> WarContributions,
    RaidStats Stats,
    List<ObjectiveOutcome>? Objectives = null,
    bool Practice = false);

public sealed record ObjectiveProgressDto(
    int NpcKills,
    Dictionary<string, int> FactionKills,
    int ObjectiveEvents,
    bool Extracted,
    int ExtractedLootValue);
