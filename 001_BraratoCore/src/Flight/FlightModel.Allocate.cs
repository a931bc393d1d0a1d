using System.Buffers;
using System.Numerics;
using Brarato.Core.Ships;

namespace Brarato.Core.Flight;

public static partial class FlightModel
{
    /// <summary>Weight of the squared torque error against the squared force error.</summary>
    public const float TorquePriority = 100f;

    /// <summary>
    /// The thrust allocator: shares a wanted ship-frame force and torque out over the thrusters
    /// (and gyros) as throttles in 0..1, least squares over force and lever-scaled torque by
    /// projected coordinate descent (<see cref="AllocatorIterations"/> sweeps at most). Every
    /// column's strength is scaled by <paramref name="thrustScale"/>; thrusters pushing ahead also
    /// by <paramref name="boostNeg"/>. Per-thruster throttles go to <paramref name="throttles"/>.
    /// Torque rows weigh <see cref="TorquePriority"/> times the force rows, so thrust off the
    /// balance point is trimmed back rather than spinning the ship.
    /// </summary>
    public static ThrustAllocation Allocate(ShipStats stats, Vector3 force, Vector3 torque, float thrustScale,
        float boostNeg, Span<float> throttles = default)
    {
        var cache = AllocatorCache.For(stats);
        int n = cache.Count;
        int outCount = Math.Min(throttles.Length, stats.Thrusters.Count);
        thrustScale = Math.Max(0f, thrustScale);
        if (n == 0 || thrustScale <= 0f)
        {
            throttles.Slice(0, outCount).Clear();
            return default;
        }

        var rented = ArrayPool<float>.Shared.Rent(n * 3);
        try
        {
            var u = rented.AsSpan(0, n);
            var scale = rented.AsSpan(n, n);
            // each column's norm at its scale
            var scaledNorm = rented.AsSpan(2 * n, n);
            u.Clear();
            float r0 = force.X, r1 = force.Y, r2 = force.Z;
            float r3 = torque.X * cache.InvL, r4 = torque.Y * cache.InvL, r5 = torque.Z * cache.InvL;
            var forward = cache.Forward;
            var norms = cache.Norms;
            for (int i = 0; i < n; i++)
            {
                float sc = thrustScale * (forward[i] ? boostNeg : 1f);
                scale[i] = sc;
                scaledNorm[i] = norms[i] * (sc * sc);
            }

            var cols = cache.Columns;
            for (int sweep = 0; sweep < AllocatorIterations; sweep++)
            {
                float biggest = 0f;
                for (int i = 0; i < n; i++)
                {
                    float norm = scaledNorm[i];
                    if (norm <= 0f) continue;
                    float sc = scale[i];
                    int o = i * 6;
                    float dot = 0f;
                    dot += cols[o] * r0; dot += cols[o + 1] * r1; dot += cols[o + 2] * r2;
                    dot += cols[o + 3] * r3 * TorquePriority; dot += cols[o + 4] * r4 * TorquePriority;
                    dot += cols[o + 5] * r5 * TorquePriority;
                    float next = u[i] + dot * sc / norm;
                    next = next < 0f ? 0f : next > 1f ? 1f : next;
                    float delta = next - u[i];
                    if (delta == 0f) continue;
                    u[i] = next;
                    r0 -= cols[o] * sc * delta; r1 -= cols[o + 1] * sc * delta; r2 -= cols[o + 2] * sc * delta;
                    r3 -= cols[o + 3] * sc * delta; r4 -= cols[o + 4] * sc * delta; r5 -= cols[o + 5] * sc * delta;
                    biggest = MathF.Max(biggest, MathF.Abs(delta));
                }
                if (biggest < ConvergenceTolerance) break;
            }

            float fx = 0f, fy = 0f, fz = 0f, tx = 0f, ty = 0f, tz = 0f;
            float output = 0f, rated = 0f;
            var maxForce = cache.MaxForce;
            for (int i = 0; i < n; i++)
            {
                int o = i * 6;
                float a = u[i] * scale[i];
                fx += cols[o] * a; fy += cols[o + 1] * a; fz += cols[o + 2] * a;
                tx += cols[o + 3] * a; ty += cols[o + 4] * a; tz += cols[o + 5] * a;
                output += maxForce[i] * a;
                rated += maxForce[i];
            }
            Vector3 f = new(fx, fy, fz), t = new Vector3(tx, ty, tz) / cache.InvL;
            for (int i = 0; i < outCount; i++) throttles[i] = u[cache.Gyros + i];
            return new ThrustAllocation(f, t, output, rated > 0f ? output / rated : 0f);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(rented);
        }
    }
}
