using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;

namespace Brarato.Game.Sim;

/// <summary>
/// Where a starter hull's shape comes from: its content blueprint.
/// </summary>
public static class HullSources
{
    /// <summary>A copy of the content blueprint the starter shape names.</summary>
    public static Blueprint SourceBp(HullPlanHolds.StarterShape s) => GameData.Content.Blueprints[s.Id].Blueprint.Clone();

    /// <summary>
    /// The seams along the heading: cell layers (by Z, front to back) whose cross-section of
    /// occupied (X, Y) cells differs from the layer in front of them.
    /// </summary>
    public static int HeadingSeam(Blueprint bp)
    {
        var grid = new ShipGrid(bp, GameData.Modules);
        var layers = grid.Modules.Values.SelectMany(m => m.Cells)
            .GroupBy(c => c.Z).OrderBy(g => g.Key)
            .Select(g => g.Select(c => (c.X, c.Y)).ToHashSet()).ToList();
        int seams = 0;
        for (int i = 1; i < layers.Count; i++)
            if (!layers[i].SetEquals(layers[i - 1])) seams++;
        return seams;
    }
}
