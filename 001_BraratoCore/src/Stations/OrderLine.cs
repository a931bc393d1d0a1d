using Brarato.Core.Blueprints;

namespace Brarato.Core.Stations;

public sealed record OrderBuild(string Name, IReadOnlyList<PieceType> Pieces, IReadOnlyList<IReadOnlyList<double>> Filled);

public sealed partial record OrderLine(PieceNeed Need, string Item, BenchJobKind? Kind, int Needed, int Stored, int Carried, int Queued, string Words)
{
    /// <summary>
    /// Clamped at zero: needing 10 with 4 stored, 3 carried and 5 queued gives 0.
    /// </summary>
    public int Short => Math.Max(0, Needed - Stored - Carried - Queued);
    /// <summary>Whether the bench can make the line: it has a kind of job that gives it.</summary>
    public bool MadeHere => Kind is not null;
    public int ToQueue => MadeHere ? Short : 0;
}
