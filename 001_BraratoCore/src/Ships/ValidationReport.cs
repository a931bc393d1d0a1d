/*
 * Holds a ship validation result as severity-tagged issues with optional affected slots and cells,
 * plus computed stats, and describes each thruster for torque calculations.
 */
using System.Numerics;

namespace Brarato.Core.Ships;

public sealed record ValidationIssue(IssueSeverity Severity, string Code, string Message,
    IReadOnlyList<int>? Slots = null, IReadOnlyList<Int3>? Cells = null);

public sealed record ValidationReport(bool IsValid, IReadOnlyList<ValidationIssue> Issues, ShipStats Stats)
{
    public IEnumerable<ValidationIssue> Errors => Issues.Where(i => i.Severity == IssueSeverity.Error);
    public IEnumerable<ValidationIssue> Warnings => Issues.Where(i => i.Severity == IssueSeverity.Warning);
    public bool Has(string code) => Issues.Any(i => i.Code == code);
}

/// <summary>
/// Position is relative to the centre of mass when built by ShipStatsCalculator.
/// </summary>
public record struct ThrusterInfo(int Slot, Vector3 Position, Vector3 Direction, float MaxForce)
{
    /// <summary>Torque per newton of thrust for a unit throttle.</summary>
    public Vector3 TorquePerNewton => Vector3.Cross(Position, Direction);
}
