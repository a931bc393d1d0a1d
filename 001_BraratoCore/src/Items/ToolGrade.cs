namespace Brarato.Core.Items;

/// <summary>How one trait is rated: its weight in the overall score, and its poor and good edges.
/// </summary>
public readonly record struct GradePart(
    double Weight,
    double Poor,
    double Good);

/// <summary>One rating per trade-off at the rock.</summary>
public sealed record GradeScale(
    GradePart Speed,
    GradePart Life,
    GradePart Effort,
    GradePart Safety);

/// <summary>A tool's grade on each trade-off at the rock, and a score over them.</summary>
public sealed record ToolGrade(
    double Score,
    string Letter,
    double Speed,
    double Life,
    double Effort,
    double Safety);
