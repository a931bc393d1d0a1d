using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// A pile's contents laid out for the world. One place, because showing a pile in the world and
/// measuring it for a click must not disagree.
/// </summary>
public static class RemainsLayout
{
    /// <summary>
    /// Drawing and click bounds both go through Contents and PileLooks, so they cannot disagree.
    /// </summary>
    public static (List<PileLooks.PlacedBlock> Blocks, List<PileLooks.PlacedThing> Things) Of(
        GameClient client, RemainsMessage remains)
    {
        var contents = Contents(remains);
        return PileLooks.Layout(contents, client.Items, client.Blocks);
    }

    public static Godot.Aabb Bounds(GameClient client, RemainsMessage remains)
    {
        // Converts corners to position plus size, e.g. min (-1,0,-1) and max (1,2,1) give position
        // (-1,0,-1) and size (2,2,2).
        var (min, max) = PileLooks.Bounds(Contents(remains), client.Items, client.Blocks);
        return new Godot.Aabb(new Godot.Vector3(min.X, min.Y, min.Z),
            new Godot.Vector3(max.X - min.X, max.Y - min.Y, max.Z - min.Z));
    }

    /// <summary>
    /// Null contents count as an empty pile. Counts are widened to double.
    /// </summary>
    private static List<(string Type, double Count)> Contents(RemainsMessage remains) =>
        [.. (remains.Contents ?? []).Select(c => (c.Type, (double)c.Count))];
}
