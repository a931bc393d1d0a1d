using System.Numerics;

namespace Brarato.Core.Ships;

/// <summary>
/// Solid-fraction predicates for refined hull cells. <paramref name="y"/>/<paramref name="z"/> are
/// the voxel's BASE-frame up / along-hull axes, so every shape's sideways axis is X.
/// </summary>
public static class HullShapes
{
    /// <summary>
    /// Tolerance so sample points lying exactly on a sloped surface still count as solid despite
    /// float rounding.
    /// </summary>
    private const float Eps = 1e-4f;

    public static bool Inside(HullCellShape shape, float x, float y, float z) => shape switch
    {
        // ramp rising along +z (50% fill)
        HullCellShape.Slope => y <= z + Eps,
        // half-height ramp (25% fill)
        HullCellShape.Wedge => y <= z * 0.5f + Eps,
        // vertical diagonal split across x/z (50% fill)
        HullCellShape.Corner45 => x <= z + Eps,
        // ramp rising towards either +x or +z (about 67% fill)
        HullCellShape.InnerCorner => y <= MathF.Max(x, z) + Eps,
        // half-height slab, for lips and decks (50% fill)
        HullCellShape.Half => y <= 0.5001f,
        // rounded corner: a quarter cylinder (78.5% fill)
        HullCellShape.Rounded => (1f - z) * (1f - z) + y * y <= 1.0001f,
        _ => true,
    };

    /// <summary>Inside-test for a shape carrying an encoded rotation: the base predicate in the
    /// cell turned by the INVERSE pose, so the result is in the cell's own frame.</summary>
    public static bool InsideRotated(HullCellShape shape, byte rot, float x, float y, float z)
    {
        // Full is solid in every pose, so the rotation step is skipped.
        if (shape == HullCellShape.Full) return true;
        // rot % 24 folds any byte into the 24 grid poses. Turning about the centre (0.5, 0.5, 0.5)
        // maps the unit cell onto itself.
        var p = GridRotation.Rotate(GridRotation.Inverse(rot % 24),
            new Vector3(x - 0.5f, y - 0.5f, z - 0.5f));
        return Inside(shape, p.X + 0.5f, p.Y + 0.5f, p.Z + 0.5f);
    }

    /// <summary>X-mirror of a rotated shape: the pose whose solid set best matches the mirror
    /// image of the source pose. Full cells keep their rotation.</summary>
    public static byte MirrorX(HullCellShape shape, byte rot)
    {
        if (shape == HullCellShape.Full) return rot;
        const int n = 5;
        byte best = rot;
        int bestScore = -1;
        // Maximise the number of sample points where pose a agrees with the mirrored source
        // over the 24 poses; an exact mirror image (score = full sample count) stops the search.
        // The first pose reaching the best score wins.
        for (byte a = 0; a < 24; a++)
        {
            int score = 0;
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                    for (int k = 0; k < n; k++)
                    {
                        // Each axis has a different offset, so no sample lies on the x = z or y =
                        // z diagonals that bound Slope and Corner45.
                        float x = (i + 0.31f) / n, y = (j + 0.53f) / n, z = (k + 0.71f) / n;
                        // 1 − x reflects the sample across the cell's x mid-plane, which gives the
                        // mirrored source.
                        if (InsideRotated(shape, a, x, y, z) == InsideRotated(shape, rot, 1f - x, y, z))
                            score++;
                    }
            // The strict > keeps the earliest pose on ties. 125 (5³) agreeing samples is an exact
            // mirror.
            if (score > bestScore) { best = a; bestScore = score; if (score == n * n * n) break; }
        }
        return best;
    }

    public static readonly HullCellShape[] All =
        [HullCellShape.Full, HullCellShape.Slope, HullCellShape.Wedge,
         HullCellShape.Corner45, HullCellShape.InnerCorner, HullCellShape.Half, HullCellShape.Rounded];

    /// <summary>Solid fraction of a rotated shape, sampled on an 8×8×8 grid.</summary>
    public static float Fill(HullCellShape shape, byte rot)
    {
        const int n = 8;
        int hit = 0;
        for (int i = 0; i < n; i++)
            for (int j = 0; j < n; j++)
                for (int k = 0; k < n; k++)
                    if (InsideRotated(shape, rot, (i + 0.5f) / n, (j + 0.5f) / n, (k + 0.5f) / n))
                        hit++;
        // With Eps, points on the diagonal count as solid, so Slope gives 288/512 = 0.5625 rather
        // than 0.5.
        return hit / (float)(n * n * n);
    }
}
