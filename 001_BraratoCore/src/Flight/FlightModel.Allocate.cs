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

        var rented = ArrayPool<float>.Shared.Rent(n * 2);
        try
        {
            // u holds the throttles in [0, n), scale the column scales in [n, 2n).
            var u = rented;
            Array.Clear(u, 0, n);
            float r0 = force.X, r1 = force.Y, r2 = force.Z;
            float r3 = torque.X * cache.InvL, r4 = torque.Y * cache.InvL, r5 = torque.Z * cache.InvL;
            var forward = cache.Forward;
            for (int i = 0; i < n; i++) u[n + i] = thrustScale * (forward[i] ? boostNeg : 1f);

            var cols = cache.Columns;
            var norms = cache.Norms;
            for (int sweep = 0; sweep < AllocatorIterations; sweep++)
            {
                float biggest = 0f;
                for (int i = 0; i < n; i++)
                {
                    float sc = u[n + i];
                    float norm = norms[i] * (sc * sc);
                    if (norm <= 0f) continue;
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
            var scale = rented.AsSpan(n, n);

            Vector3 f = Vector3.Zero, t = Vector3.Zero;
            float output = 0f, rated = 0f;
            for (int i = 0; i < n; i++)
            {
                int o = i * 6;
                float a = u[i] * scale[i];
                f += new Vector3(cols[o], cols[o + 1], cols[o + 2]) * a;
                t += new Vector3(cols[o + 3], cols[o + 4], cols[o + 5]) * a;
                output += cache.MaxForce[i] * a;
                rated += cache.MaxForce[i];
            }
            t /= cache.InvL;
            for (int i = 0; i < outCount; i++) throttles[i] = u[cache.Gyros + i];
            return new ThrustAllocation(f, t, output, rated > 0f ? output / rated : 0f);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(rented);
        }
    }
}
