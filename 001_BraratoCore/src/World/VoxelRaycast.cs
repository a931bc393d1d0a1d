using System.Numerics;

namespace Brarato.Core.World;

/// <summary>Where a ray stops, and the face it stopped on.</summary>
public readonly record struct RaycastHit(BlockPos Block, BlockPos Before, float DistanceMeters);

/// <summary>
/// Walks a straight line through the voxel grid, one half-metre cell at a time.
/// </summary>
/// <remarks>
/// Amanatides-and-Woo rather than marching fractional steps: stepping and testing in the same unit
/// means the face and the cell a strike lands on are the exact same cell, for every angle.
/// <see cref="Cast"/> takes the predicate that decides what stops it, so the same walk can stop
/// at whatever a caller cares about, not only the first solid block.
/// </remarks>
public static class VoxelRaycast
{
    /// <summary>
    /// How far in from a face's edges the corner samples in <see cref="CanSee"/> sit, as a fraction of a block.
    /// </summary>
    private const float CornerInset = 0.1f;

    /// <summary>
    /// How far inside the target's face the face samples in <see cref="CanSee"/> sit, as a fraction of a
    /// block, so they lie in the target cell rather than exactly on its border.
    /// </summary>
    private const float FaceDepth = 0.02f;

    /// <summary>
    /// Goes out from <paramref name="originMeters"/> along <paramref name="direction"/> (normalised
    /// here, so it may be any length; all zero has no path to speak of) for at most
    /// <paramref name="maxDistanceMeters"/>, and stops at the first block <paramref name="stopAt"/>
    /// says answers something (or, by default, the first one that is simply solid).
    /// </summary>
    /// <param name="stopAt">The boolean of what stops the walk, on a block's id; defaulted to "is this
    /// id solid" when unset, which is exactly what a mining caller means. Called once per cell, in
    /// nearest-first order, including the cell the ray started in.</param>
    /// <returns>Where it stopped, with the cell it was last in and how far along it got, or null if
    /// nothing in reach stopped it.</returns>
    public static RaycastHit? Cast(
        IBlockReader world,
        Vector3 originMeters,
        Vector3 direction,
        float maxDistanceMeters,
        Func<ushort, bool>? stopAt = null)
    {
        stopAt ??= world.Blocks.IsSolid;

        foreach (var (position, previous, travelled) in Walk(originMeters, direction, maxDistanceMeters))
        {
            if (stopAt(world.GetBlock(position)))
            {
                // A hit in the start cell has Before equal to Block and a distance of 0.
                return new RaycastHit(position, previous, travelled);
            }
        }

        return null;
    }

    /// <summary>
    /// Whether a straight line from <paramref name="fromMeters"/> to <paramref name="toMeters"/>
    /// passes only through blocks <paramref name="blocksSight"/> does not reject (by default, blocks
    /// that are not solid). The cell the line starts in does not count against it, nor does the
    /// target cell itself: reaching it is the point of the line.
    /// </summary>
    public static bool Clear(
        IBlockReader world, Vector3 fromMeters, Vector3 toMeters, Func<ushort, bool>? blocksSight = null)
    {
        blocksSight ??= world.Blocks.IsSolid;
        BlockPos start = BlockPos.FromMeters(fromMeters.X, fromMeters.Y, fromMeters.Z), target = BlockPos.FromMeters(toMeters.X, toMeters.Y, toMeters.Z);

        // Walks only the from-to distance; if both points are the same, nothing is walked and the
        // line counts as clear.
        foreach (var (position, _, _) in Walk(fromMeters, toMeters - fromMeters, Vector3.Distance(fromMeters, toMeters)))
        {
            // Checked before blocksSight, so a solid target does not hide itself.
            if (position == target)
            {
                return true;
            }

            if (position != start && blocksSight(world.GetBlock(position)))
            {
                return false;
            }
        }

        // Reached when the walk runs out without entering the target cell, and that is treated as
        // clear.
        return true;
    }

    /// <summary>
    /// Whether a looker with eyes at <paramref name="eyeMeters"/> can see anywhere on
    /// <paramref name="target"/>, rather than only straight at its centre.
    /// </summary>
    /// <remarks>
    /// Tries the block's centre first, which is <see cref="Clear"/>'s own question; only when that
    /// fails does it try, on each face turned toward the eye, the face's middle and four corners,
    /// each held <see cref="FaceDepth"/> inside the face and <see cref="CornerInset"/> in from its edges.
    /// </remarks>
    public static bool CanSee(
        IBlockReader world, Vector3 eyeMeters, BlockPos target, Func<ushort, bool>? blocksSight = null)
    {
        float size = 0.5f;
        Vector3 sample = new(target.X, target.Y, target.Z);
        Vector3 fractionalEye = eyeMeters / size;
        // The target's centre is its min corner plus half a cell, in metres; target (2,0,0) gives
        // (1.25, 0.25, 0.25).
        if (Clear(world, eyeMeters, (sample + new Vector3(0.5f)) * size, blocksSight))
        {
            return true;
        }

        // On each axis where the eye lies outside the target's span, try the middle and four inset
        // corners of the face turned toward the eye.
        (float u, float v)[] corners =
        [
            (0.5f, 0.5f), (CornerInset, CornerInset), (1f - CornerInset, CornerInset), (CornerInset, 1f - CornerInset), (1f - CornerInset, 1f - CornerInset),
        ];
        // At most three faces are turned toward the eye, so at most 15 more Clear calls follow the
        // centre.
        for (int axis = 0; axis < 3; axis++)
        {
            float eyeAxis = Component(fractionalEye, axis), targetAxis = Component(sample, axis);
            // With the eye within the target's span on this axis, neither face across it is turned
            // toward the eye.
            if (eyeAxis >= targetAxis && eyeAxis <= targetAxis + 1f)
            {
                continue;
            }

            // An eye below the target takes its low face, otherwise its high face; target X = 2
            // gives 2.02 or 2.98 cells.
            float faceCoordinate = eyeAxis < targetAxis ? targetAxis + FaceDepth : targetAxis + 1f - FaceDepth;
            foreach (var (u, v) in corners)
            {
                Vector3 corner = axis switch
                {
                    0 => new Vector3(faceCoordinate, sample.Y + u, sample.Z + v),
                    1 => new Vector3(sample.X + u, faceCoordinate, sample.Z + v),
                    _ => new Vector3(sample.X + u, sample.Y + v, faceCoordinate),
                };

                if (Clear(world, eyeMeters, corner * size, blocksSight))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Component of <paramref name="v"/> along the given axis: 0 X, 1 Y, otherwise Z.</summary>
    private static float Component(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };

    /// <summary>
    /// Walks the cells <paramref name="originMeters"/>' line passes through, nearest first, starting
    /// with the cell the line starts in.
    /// </summary>
    /// <returns>
    /// The cell, and the cell behind it in this walk (the same cell as itself for the first), and how
    /// far along the line this one has got, in metres.
    /// </returns>
    /// <remarks>
    /// Ends once the distance travelled passes <paramref name="maxDistanceMeters"/>. Yields nothing for
    /// a zero direction. Public so a caller with its own per-cell answer can walk the same cells.
    /// </remarks>
    public static IEnumerable<(BlockPos Position, BlockPos Previous, float TravelledMeters)> Walk(
        Vector3 originMeters, Vector3 direction, float maxDistanceMeters)
    {
        // Normalising a zero vector gives NaN, so a direction this short is walked as no path at
        // all.
        if (direction.LengthSquared() < 1e-12f)
        {
            yield break;
        }

        float size = 0.5f;
        var dir = Vector3.Normalize(direction);
        var origin = originMeters / size;
        float maxDistance = maxDistanceMeters / size;

        // Floor rather than a bare cast, so negative coordinates land in the cell below: -0.3
        // cells goes to -1, not 0.
        var current = new BlockPos((int)MathF.Floor(origin.X), (int)MathF.Floor(origin.Y), (int)MathF.Floor(origin.Z));
        int stepX = Math.Sign(dir.X), stepY = Math.Sign(dir.Y), stepZ = Math.Sign(dir.Z);

        // How far along the line whole cells are apart on each axis, and how far along it from the
        // start to each axis' first cell boundary (infinity on an axis the line doesn't move along).
        float tDeltaX = stepX != 0 ? MathF.Abs(1f / dir.X) : float.PositiveInfinity;
        float tDeltaY = stepY != 0 ? MathF.Abs(1f / dir.Y) : float.PositiveInfinity;
        float tDeltaZ = stepZ != 0 ? MathF.Abs(1f / dir.Z) : float.PositiveInfinity;
        // With origin.X = 2.3 and dir.X = 0.5, the X boundary is 0.7 cells away and 1.4 cells
        // along the line.
        float tMaxX = stepX != 0 ? DistanceToBoundary(origin.X, current.X, stepX) * tDeltaX : float.PositiveInfinity;
        float tMaxY = stepY != 0 ? DistanceToBoundary(origin.Y, current.Y, stepY) * tDeltaY : float.PositiveInfinity;
        float tMaxZ = stepZ != 0 ? DistanceToBoundary(origin.Z, current.Z, stepZ) * tDeltaZ : float.PositiveInfinity;

        var previous = current;
        float travelled = 0f;

        // Inclusive, so a cell entered exactly at the limit is still yielded. The walk is lazy, so
        // a caller that stops early computes no further cells.
        while (travelled <= maxDistance)
        {
            // travelled is where the line entered this cell, 0 for the first, not a point inside
            // it.
            yield return (current, previous, travelled * size);

            // Only one axis moves per step, so each cell shares a face with the one before it, and
            // Before names the face the ray came through.
            previous = current;

            // Step across whichever boundary comes first; on a tie the later axis steps.
            if (tMaxX < tMaxY && tMaxX < tMaxZ)
            {
                current = current.Offset(stepX, 0, 0);
                travelled = tMaxX;
                tMaxX += tDeltaX;
            }
            else if (tMaxY < tMaxZ)
            {
                current = current.Offset(0, stepY, 0);
                travelled = tMaxY;
                tMaxY += tDeltaY;
            }
            else
            {
                current = current.Offset(0, 0, stepZ);
                travelled = tMaxZ;
                tMaxZ += tDeltaZ;
            }
        }
    }

    /// <summary>Along one axis: how far, in cells, the position is from the boundary of its cell it is moving toward.</summary>
    private static float DistanceToBoundary(float position, int cell, int step) => step > 0 ? cell + 1 - position : position - cell;
}
