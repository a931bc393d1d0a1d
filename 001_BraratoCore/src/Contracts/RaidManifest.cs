/*
 * Immutable raid setup: seed, region, players, ships, time limit, and optional difficulty, mode
 * and practice flag.
 */
using System;
using System.Collections.Generic;

namespace Brarato.Core.Contracts;

public sealed record RaidManifest(
    Guid RaidId,
    string RaidType,
    long Seed,
    string Region,
    List<ManifestPlayer> Players,
    List<ManifestShip> Ships,
    DateTimeOffset CreatedAt,
    int MaxDurationMinutes,
    float Difficulty = 0.5f,
    string RaidMode = null,
    bool Practice = false)
{
    /// <summary>
    /// Recomputed on each read: a non-empty RaidMode wins; otherwise RaidType if known, else
    /// standard_extraction.
    /// </summary>
    public string EffectiveRaidMode => RaidModeIds.Resolve(RaidMode, RaidType);
}
