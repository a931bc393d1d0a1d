using Brarato.Core.Items;

namespace Brarato.Core.Stations;

/// <summary>
/// The fractions a still has been asked to take out this run, and what has
/// been made of what was put in.
/// </summary>
public sealed record StillRun(
    IReadOnlyList<ItemAmount> In,
    IReadOnlyList<double> Cuts,
    IReadOnlyList<ItemAmount> Out,
    IReadOnlyList<string> Seen,
    double? HeldC = null,
    bool Residue = false);
