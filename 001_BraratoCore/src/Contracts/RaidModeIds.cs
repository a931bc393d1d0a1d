using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.Contracts;

/// <summary>
/// Canonical identifiers for the raid modes.
/// </summary>
public static class RaidModeIds
{
    public const string SoloExpedition = "solo_expedition";

    public const string Standard = "standard_extraction";
    public const string HighRisk = "high_risk_extraction";
    public const string Cooperative = "cooperative_operation";
    public const string FactionMission = "faction_mission";
    public const string WarOperation = "war_operation";

    /// <summary>
    /// Resolve accepts a raid type as a mode only if it appears here.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        SoloExpedition, Standard, HighRisk, Cooperative, FactionMission, WarOperation,
    ];

    /// <summary>
    /// Resolves the concrete mode for a raid. Falls back to the raid type when it
    /// is a known mode identifier, then <see cref="Standard"/>.
    /// </summary>
    public static string Resolve(string raidMode, string raidType)
    {
        // A non-empty mode is returned unchecked, even if absent from All.
        if (!string.IsNullOrEmpty(raidMode))
        {
            return raidMode;
        }

        // Null or unlisted raid types fall back to standard_extraction.
        return raidType is not null && All.Contains(raidType) ? raidType : Standard;
    }
}
