namespace Brarato.Core.Flight;

using System.Numerics;
using Brarato.Core.Ships;

/// <summary>Symmetric 3×3 inertia tensor in the body frame: diagonal moments and products of inertia.</summary>
public readonly struct InertiaTensor
{
    public readonly float Xx, Yy, Zz, Xy, Xz, Yz;

    public InertiaTensor(float xx, float yy, float zz, float xy, float xz, float yz)
    {
        Xx = xx; Yy = yy; Zz = zz; Xy = xy; Xz = xz; Yz = yz;
    }

    /// <summary>Build from the stats' diagonal moments (at least 1 each) and products of inertia.</summary>
    public static InertiaTensor From(ShipStats s)
    {
        // Diagonal moments are floored at 1. Products of inertia pass through unfloored.
        var d = Vector3.Max(s.Inertia, Vector3.One * 1f);
        var p = s.InertiaProducts;
        return new InertiaTensor(d.X, d.Y, d.Z, p.X, p.Y, p.Z);
    }

    /// <summary>
    /// J·v. Symmetry lets the six stored values fill all nine entries.
    /// </summary>
    public Vector3 Transform(Vector3 v)
        => new(Xx * v.X + Xy * v.Y + Xz * v.Z, Xy * v.X + Yy * v.Y + Yz * v.Z, Xz * v.X + Yz * v.Y + Zz * v.Z);

    /// <summary>Symmetric 3×3 inverse (cofactor method); falls back to 1/diag when near-singular.</summary>
    public InertiaTensor Inverse()
    {
        // Computed in double to limit cancellation when the tensor is nearly singular.
        double a = Xx, b = Xy, c = Xz, d = Yy, e = Yz, f = Zz;
        // Cofactors. The inverse is adjugate / det and is itself symmetric, so six values suffice.
        double A = d * f - e * e, B = c * e - b * f, C = b * e - c * d;
        double D = a * f - c * c, E = b * c - a * e, F = a * d - b * b;
        double det = a * A + b * B + c * C;
        // The fallback keeps only the diagonal and drops the products of inertia.
        if (Math.Abs(det) < 1e-12) return new InertiaTensor(1f / Xx, 1f / Yy, 1f / Zz, 0f, 0f, 0f);
        double inv = 1.0 / det;
        // The constructor order is xx, yy, zz, xy, xz, yz, so B, C and E fill the product slots.
        return new InertiaTensor((float)(A * inv), (float)(D * inv), (float)(F * inv), (float)(B * inv), (float)(C * inv), (float)(E * inv));
    }
}

/// <summary>Built once per ShipStats and kept on its flight cache: allocator columns, inertia tensor and its inverse, and the largest per-direction thrust.</summary>
internal sealed class AllocatorCache
{
    public int Count, Gyros;
    public float[] Columns = Array.Empty<float>();          // count entries, each 6 floats (force, torque·InvL)
    public float[] Norms = Array.Empty<float>();            // count; squared column norms, torque rows × FlightModel.TorquePriority
    public float[] MaxForce = Array.Empty<float>();         // count; 0 for gyro columns
    public bool[] Forward = Array.Empty<bool>();
    public float InvL;                                      // 1 / effective lever arm
    public float MaxAxisThrust;                             // = ShipStats.ThrustPerDirection.Max()
    public InertiaTensor Inertia, InverseInertia;

    public static AllocatorCache For(ShipStats stats)
    {
        // Builds only when FlightCache holds no AllocatorCache; otherwise the stored one is reused
        // as is.
        if (stats.FlightCache is AllocatorCache c) return c;
        c = Build(stats);
        stats.FlightCache = c;
        return c;
    }

    private static AllocatorCache Build(ShipStats stats)
    {
        var thrusters = stats.Thrusters;
        var thrusterCount = thrusters.Count;
        var gyros = stats.GyroTorque > 0f ? 6 : 0;
        var count = thrusterCount + gyros;

        var column = new AllocatorCache();
        column.Count = count;
        column.Gyros = gyros;
        column.Columns = new float[count * 6];
        column.Norms = new float[count];
        column.MaxForce = new float[count];
        column.Forward = new bool[count];

        // Effective arm scale 1/L from the ship's radius of gyration.
        column.InvL = 1f / (stats.Mass > 0f ? MathF.Max(1f, MathF.Sqrt((stats.Inertia.X + stats.Inertia.Y + stats.Inertia.Z) / (2f * stats.Mass))) : 1f);
        column.Inertia = InertiaTensor.From(stats);
        var cache = column;
        cache.InverseInertia = cache.Inertia.Inverse();
        foreach (var m in stats.ThrustPerDirection) cache.MaxAxisThrust = MathF.Max(cache.MaxAxisThrust, m);

        for (var i = 0; i < gyros; i++)
        {
            var sign = (i & 1) == 0 ? 1f : -1f;
            // Even i is positive and odd i negative. i >> 1 picks the torque row. Gyros fill the
            // first columns, and thrusters follow.
            column.Columns[i * 6 + 3 + (i >> 1)] = sign * stats.GyroTorque * column.InvL;
        }

        for (var i = 0; i < thrusterCount; i++)
        {
            var th = thrusters[i];
            var col = gyros + i;
            var o = col * 6;
            var force = th.Direction * th.MaxForce;
            var torque = th.TorquePerNewton * th.MaxForce * column.InvL;
            column.Columns[o + 0] = force.X; column.Columns[o + 1] = force.Y; column.Columns[o + 2] = force.Z;
            column.Columns[o + 3] = torque.X; column.Columns[o + 4] = torque.Y; column.Columns[o + 5] = torque.Z;
            column.MaxForce[col] = th.MaxForce;
            column.Forward[col] = th.Direction.Z < -0.5f;
        }

        for (var i = 0; i < count; i++)
        {
            float n2 = 0f;
            for (var r = 0; r < 6; r++)
            {
                var v = column.Columns[i * 6 + r];
                n2 += v * v * (r < 3 ? 1f : FlightModel.TorquePriority);
            }
            column.Norms[i] = n2;
        }

        return column;
    }
}
