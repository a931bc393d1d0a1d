using System.Collections.Generic;
using System.Linq;

namespace Brarato.Game.Sim;

/// <summary>A box in the ship's XZ plane: a column seen from above, in metres.</summary>
public readonly record struct Aabb2(float MinX, float MinZ, float MaxX, float MaxZ)
{
    /// <summary>The box around the given (X, Z) points; no points give the empty box at the origin.</summary>
    public static Aabb2 FromPairs(IEnumerable<(float X, float Z)> pairs)
    {
        var list = pairs.ToList();
        if (list.Count == 0) return default;
        return new Aabb2(list.Min(p => p.X), list.Min(p => p.Z), list.Max(p => p.X), list.Max(p => p.Z));
    }
}
