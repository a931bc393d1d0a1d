using System.Collections.Generic;

namespace Brarato.Core.Items;

/// <summary>
/// A tool's sheet: what it's made of, what it's worth, and what using it costs.
/// </summary>
public sealed record WorkInspection
{
    /// <summary>
    /// Every required member must be set in the initializer; Grade, WhenNew, Design and the lists
    /// may be left out.
    /// </summary>
    public required WorkKind Work { get; init; }
    /// <summary>"Chopping Axe": the bench says axe; the game says chopping axe.</summary>
    public required string Title { get; init; }
    /// <summary>The routine its work takes: block turns.</summary>
    public required double Blocks { get; init; }
    /// <summary>The tool's grade; null when the tool has none.</summary>
    public ToolGrade? Grade { get; init; }
    /// <summary>The grade in short, as the sheet states it.</summary>
    public required string Summary { get; init; }
    /// <summary>What the routine costs the tool. Empty when the routine is free.</summary>
    public string WhenNew { get; init; } = "";
    /// <summary>
    /// Left unset, this is empty rather than null, as WhenNew is and as Parts and Driving are with
    /// empty lists.
    /// </summary>
    public string Design { get; init; } = "";
    /// <summary>Every part it was pitched from.</summary>
    public IReadOnlyList<GradeLine> Parts { get; init; } = System.Array.Empty<GradeLine>();
    /// <summary>What the grade brings to the routine. Empty for routines the tool doesn't
    /// drive.</summary>
    public IReadOnlyList<DrivingLine> Driving { get; init; } = System.Array.Empty<DrivingLine>();
}

/// <summary>One part's share of the grade: its name, its score and its value.</summary>
public sealed record GradeLine(string Name, double Score, string Value);

/// <summary>
/// One reading of what the grade brings to the routine: <paramref name="Head"/> is
/// the column label, <paramref name="Text"/> what it says.
/// </summary>
public sealed record DrivingLine(string Head, string Text);
