using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>X-mirror of a blueprint's module placements: transform then snap to a grid-rotation
/// twin so sloped blocks stay axis-aligned and attachments still face their neighbours.</summary>
public static class BlueprintSymmetry
{
    /// <summary>A module's bounding extent in the given pose (rotated, absolute axes).</summary>
    public static Int3 RotatedSize(ModuleDefinition d, byte rot) =>
        GridRotation.Rotate(rot, d.Size).Abs();

    /// <summary>Mirror one module's integer position: X = 2c − X − w. Rotation is snapped to the
    /// grid rotation that matches the mirror-conjugated pose on local +x and +y. When no such
    /// rotation exists the mirrored position is returned with the input rotation.</summary>
    public static (Int3 Pos, byte Rot) MirrorX(ModuleDefinition d, Int3 pos, byte rot, int twoC)
    {
        var sz = RotatedSize(d, rot);
        // Example: twoC = 10, X = 2, width 3 spans 2..4, so the result 5 spans 5..7, each voxel
        // mirrored to 9 − x.
        var m = new Int3(twoC - pos.X - sz.X, pos.Y, pos.Z);
        // Mirror, rotate, mirror gives the reflected pose. Matching +x and +y is enough, because
        // the third axis follows from those two.
        var wantX = Mirror(GridRotation.Rotate(rot, Mirror(new Int3(1, 0, 0))));
        var wantY = Mirror(GridRotation.Rotate(rot, Mirror(new Int3(0, 1, 0))));
        for (byte c = 0; c < 24; c++)
            if (GridRotation.Rotate(c, new Int3(1, 0, 0)) == wantX && GridRotation.Rotate(c, new Int3(0, 1, 0)) == wantY)
                return (m, c);
        return (m, rot);
    }

    internal static Int3 Mirror(Int3 v) => v with { X = -v.X };

    /// <summary>Mirror axis as 2·c: the doubled centre of the first pilot station, or the doubled
    /// mid-span when there is none or when the mid-span scores more symmetric.</summary>
    public static int DetectTwoC(Blueprint bp, ModuleCatalog cat)
    {
        int lo = int.MaxValue, hi = int.MinValue;
        int? bridgeSum = null;
        foreach (var p in bp.Modules)
        {
            // Modules missing from the catalog add nothing to the span or the station search.
            if (!cat.TryGet(p.ModuleId, out var d)) continue;
            var sz = RotatedSize(d, p.Rotation);
            // hi is an exclusive end, so lo + hi is the doubled midpoint. For example, span 0..6
            // gives 6, an axis at 3.
            lo = Math.Min(lo, p.Position.X); hi = Math.Max(hi, p.Position.X + sz.X);
            // doubled centre of the station's footprint
            if (bridgeSum is null && d.IsPilotStation) bridgeSum = 2 * p.Position.X + sz.X;
        }
        // No catalogued modules gives axis 0.
        if (lo == int.MaxValue) return 0;
        int mid = lo + hi;
        if (!bridgeSum.HasValue) return mid;
        int b = bridgeSum.Value;
        if (b == mid) return b;
        // On a tie the pilot-station axis wins.
        return Symmetry(bp, cat, b) >= Symmetry(bp, cat, mid) ? b : mid;
    }

    /// <summary>Fraction of the occupied voxels whose mirror across <paramref name="twoC"/> holds
    /// the same module id — 0..1 grader for which candidate axis to trust.</summary>
    public static float Symmetry(Blueprint bp, ModuleCatalog cat, int twoC)
    {
        var cells = new Dictionary<Int3, string>();
        foreach (var p in bp.Modules)
            if (cat.TryGet(p.ModuleId, out var d))
                foreach (var v in ShipGrid.Resolve(p, d).Cells) cells[v] = p.ModuleId;
        // An empty grid counts as fully symmetric.
        if (cells.Count == 0) return 1f;
        // Voxel x fills [x, x+1], so its mirror across c is 2c − x − 1.
        int twins = cells.Count(kv => cells.TryGetValue(kv.Key with { X = twoC - kv.Key.X - 1 }, out var other) && other == kv.Value);
        return (float)twins / cells.Count;
    }
}
