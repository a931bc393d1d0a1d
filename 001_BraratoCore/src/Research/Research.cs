/*
 * Positional records hold research data: experiments at a station with inputs, outputs,
 * observations, steps and cuts; named procedures; and titled note pages, each stamped with world
 * seconds.
 */
using Brarato.Core.Items;
using Brarato.Core.Stations;

namespace Brarato.Core.Research;

public sealed record Experiment(
    int Id,
    double WorldSeconds,
    string Station,
    IReadOnlyList<ItemAmount> In,
    IReadOnlyList<ItemAmount> Out,
    string Conditions,
    IReadOnlyList<string> Seen,
    IReadOnlyList<ProcedureStep> Steps,
    IReadOnlyList<double> Cuts)
{
    /// <summary>
    /// True when at least one step or one cut was recorded; false only when both lists are empty.
    /// </summary>
    public bool CanRepeat => Steps.Count > 0 || Cuts.Count > 0;
}

public sealed record Procedure(
    int Id,
    string Name,
    string Station,
    IReadOnlyList<ProcedureStep> Steps,
    IReadOnlyList<double> Cuts,
    double WorldSeconds);

public sealed record NotePage(int Id, string Title, string Text, double WorldSeconds);
