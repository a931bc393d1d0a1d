using System.Numerics;
using System.Runtime.CompilerServices;

namespace Brarato.Core.Ships;

/// <summary>
/// The 24 axis-aligned rotations of the module grid.
///
/// Each rotation is a signed permutation of the three axes, stored as a permutation plus
/// a sign vector so whole grid vectors rotate in three multiplies. The encoding in
/// <see cref="Build"/> is pinned by every blueprint that has ever named a rotation,
/// so it may not change.
/// </summary>
public static class GridRotation
{
    public const int Count = 24;

    // Row r takes local axis perm[r] with sign signs[r]: world[r] = signs[r] * local[perm[r]].
    // Exactly 24 combinations below have determinant +1.
    private static (int[] Perm, int[] Signs)[] Build()
    {
        // The order of these perms and of s fixes each rotation's index. Perm [0,1,2] with s = 0
        // is the identity, so rotation 0 is no turn.
        int[][] perms = [[0, 1, 2], [0, 2, 1], [1, 0, 2], [1, 2, 0], [2, 0, 1], [2, 1, 0]];
        var table = new List<(int[], int[])>(Count);
        foreach (int[] perm in perms)
        {
            // 6 permutations times 8 sign sets give 48 signed permutations; the 24 with
            // determinant -1 are mirrors and are skipped.
            for (int s = 0; s < 8; s++)
            {
                int[] signs = [(s & 4) == 0 ? 1 : -1, (s & 2) == 0 ? 1 : -1, (s & 1) == 0 ? 1 : -1];
                var m = new int[3, 3];
                for (int r = 0; r < 3; r++) m[r, perm[r]] = signs[r];

                int det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                        - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                        + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
                if (det == 1) table.Add((perm, signs));
            }
        }
        return table.ToArray();
    }

    private static readonly (int[] Perm, int[] Signs)[] Table = Build();

    // Each rotation's inverse is the one that brings a vector with distinct components back to itself.
    private static byte[] BuildInverse()
    {
        var inv = new byte[Count];
        for (byte r = 0; r < Count; r++)
        {
            for (byte c = 0; c < Count; c++)
                if (Rotate(c, Rotate(r, new Int3(1, 2, 3))) == new Int3(1, 2, 3))
                {
                    inv[r] = c;
                    break;
                }
        }
        return inv;
    }

    /// <summary>
    /// This must stay below Table. Static initializers run in text order, and BuildInverse calls
    /// Rotate, which reads Table.
    /// </summary>
    private static readonly byte[] InverseTable = BuildInverse();

    public static bool IsValid(int rotation) => rotation is >= 0 and < Count;

    /// <summary>
    /// There is no range check, so a rotation outside 0 to 23 throws when indexing Table. Example:
    /// perm [2,0,1] with all signs +1 turns (1,2,3) into (3,1,2).
    /// </summary>
    public static Int3 Rotate(int rotation, Int3 v)
    {
        (int[] perm, int[] signs) = Table[rotation];
        Span<int> c = stackalloc int[3] { v.X, v.Y, v.Z };
        return new Int3(signs[0] * c[perm[0]], signs[1] * c[perm[1]], signs[2] * c[perm[2]]);
    }

    public static Vector3 Rotate(int rotation, Vector3 v)
    {
        (int[] perm, int[] signs) = Table[rotation];
        Span<float> c = [v.X, v.Y, v.Z];
        return new Vector3(signs[0] * c[perm[0]], signs[1] * c[perm[1]], signs[2] * c[perm[2]]);
    }

    public static Direction Rotate(int rotation, Direction d) => Directions.FromInt3(Rotate(rotation, d.ToInt3()));

    /// <summary>The rotation q with q(r(v)) = v.</summary>
    public static byte Inverse(int rotation) => InverseTable[rotation];

    /// <summary>The rotation that applies <paramref name="first"/> and then <paramref name="second"/>.</summary>
    public static byte Compose(int first, int second)
    {
        // A proper rotation is fixed by where it sends X and Y, because Z is their cross product.
        Int3 x = Rotate(second, Rotate(first, new Int3(1, 0, 0)));
        Int3 y = Rotate(second, Rotate(first, new Int3(0, 1, 0)));
        for (byte r = 0; r < Count; r++)
            if (Rotate(r, new Int3(1, 0, 0)) == x && Rotate(r, new Int3(0, 1, 0)) == y) return r;
        throw new InvalidOperationException("unreachable");
    }

    /// <summary>
    /// The rotation that turns the local <see cref="Directions.Forward"/> face to
    /// <paramref name="forward"/> and local +Y to <paramref name="up"/>, the two-face form
    /// blueprints are authored in.
    /// </summary>
    public static byte FromForwardUp(Direction forward, Direction up)
    {
        // When forward and up are parallel or opposite, no rotation matches and the loop falls
        // through to the throw.
        for (byte r = 0; r < Count; r++)
            if (Rotate(r, Directions.Forward) == forward && Rotate(r, Direction.PosY) == up) return r;
        throw new ArgumentException($"forward {forward} and up {up} are not perpendicular");
    }

    /// <summary>The quaternion of a rotation.</summary>
    public static Quaternion ToQuaternion(int rotation)
    {
        // The rows are the images of the unit axes, which is the row-vector layout System.Numerics
        // transforms with.
        Vector3 x = Rotate(rotation, Vector3.UnitX), y = Rotate(rotation, Vector3.UnitY), z = Rotate(rotation, Vector3.UnitZ);
        var m = new Matrix4x4(
            x.X, x.Y, x.Z, 0,
            y.X, y.Y, y.Z, 0,
            z.X, z.Y, z.Z, 0,
            0, 0, 0, 1);
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(m));
    }

    /// <summary>A face mask rotated with its module.</summary>
    public static FaceMask RotateMask(int rotation, FaceMask local)
    {
        FaceMask world = FaceMask.None;
        foreach (Direction d in Directions.All)
            if ((local & d.ToMask()) != 0) world |= Rotate(rotation, d).ToMask();
        return world;
    }
}
