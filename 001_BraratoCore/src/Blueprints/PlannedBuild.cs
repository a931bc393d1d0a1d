using System.Collections.Generic;
using Brarato.Core.World;

namespace Brarato.Core.Blueprints;

/// <summary>
/// A blueprint asked for at a particular block and turn, with which of its
/// entries have been placed.
/// </summary>
public sealed record PlannedBuild(int Id, Blueprint Blueprint, BlockPos Origin, int Turns, IReadOnlyList<bool> Placed)
{
    /// <summary>
    /// Worked out once at construction rather than on each read.
    /// </summary>
    public IReadOnlyList<BlockPos> Spaces { get; } = Blueprint.Spaces(Origin, Turns);

    /// <summary>
    /// An entry beyond the end of Placed counts as not placed.
    /// </summary>
    public bool IsPlaced(int entry) => entry < Placed.Count && Placed[entry];
}
