namespace Brarato.Core.Chemistry;

/// <summary>The checked compounds, key reactions and problems of a check, with the number of pairs checked.</summary>
public sealed record CheckReport(
    IReadOnlyList<CheckedCompound> Compounds, IReadOnlyList<string> KeyReactions,
    IReadOnlyList<string> Problems, int PairsChecked);
