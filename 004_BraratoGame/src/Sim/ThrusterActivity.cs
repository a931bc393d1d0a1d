using Brarato.Core.Flight;
using Brarato.Core.Ships;
using Godot;
using System;

namespace Brarato.Game.Sim;

/// <summary>One signed sample of every ship thruster's firing level — what the hull render
/// paints as its hot gradient. Packed 8 nibbles in
/// <see cref="Direction"/> order, so a value is a few-bit equality test and the samples cross
/// thread boundaries without allocating.</summary>
public readonly record struct ThrusterActivity(uint Packed)
{
    /// <summary>0..1 firing level for one nibble — direction faces for 0–5, main drive for 6, rotation for 7.</summary>
    public float Level(int nibble) => (Packed >> nibble * 4 & 0xF) / 15f;

    public float Toward(Direction d) => Level((int)d);

    public float Main => Level(6);
    public float Rotation => Level(7);

    /// <summary>The ship's resolved per-thruster throttles against that same spec's max
    /// forces, binned onto the six faces by thrust direction.</summary>
    public static ThrusterActivity FromThrottles(ReadOnlySpan<float> throttles, ShipStats stats, in FlightTelemetry t)
    {
        // Six solver faces in Direction order (±X, ±Y, ±Z); the main-drive bin reads
        // index 5 (Forward).
        Span<float> used = stackalloc float[6], max = stackalloc float[6];
        // This order must match Direction. Index 5 is Forward (-Z), which is the face the main
        // drive reads.
        Godot.Vector3[] faces = { Godot.Vector3.Right, Godot.Vector3.Left, Godot.Vector3.Up, Godot.Vector3.Down, Godot.Vector3.Back, Godot.Vector3.Forward };
        for (int i = 0; i < stats.Thrusters.Count && i < throttles.Length; i++)
        {
            var th = stats.Thrusters[i];
            Godot.Vector3 d = new(th.Direction.X, th.Direction.Y, th.Direction.Z);
            for (int f = 0; f < 6; f++)
            {
                float toward = d.Dot(faces[f]);
                // Only thrusters within 60° of a face count, weighted by alignment, so a diagonal
                // thruster can land in two faces.
                if (toward > 0.5f) { used[f] += throttles[i] * th.MaxForce * toward; max[f] += th.MaxForce * toward; }
            }
        }

        uint packed = 0;
        void Put(int nibble, float level)
            => packed |= (uint)(Godot.Mathf.Clamp(Godot.Mathf.RoundToInt(level * 15), 0, 15) << (nibble * 4));
        for (int i = 0; i < 6; i++) Put(i, max[i] > 0 ? used[i] / max[i] : 0);
        // Boosting forces the main drive to full regardless of throttle.
        Put(6, t.Boosting ? 1 : max[5] > 0 ? used[5] / max[5] : 0);
        // Angular acceleration saturates at 3. For example, 1.2 gives 0.4, which packs as 6.
        Put(7, new Godot.Vector3(t.AngularAcceleration.X, t.AngularAcceleration.Y, t.AngularAcceleration.Z).Length() / 3f);
        return new(packed);
    }

    /// <summary>Ship-local acceleration per face, normalised by <see cref="ShipStats.MaxAcceleration"/>.</summary>
    public static ThrusterActivity From(in FlightTelemetry t, Basis shipBasis, ShipStats stats)
    {
        Godot.Vector3 world = new(t.LinearAccelerationWorld.X, t.LinearAccelerationWorld.Y, t.LinearAccelerationWorld.Z);
        // Orthonormalized so any scale in the basis does not distort the world-to-local mapping.
        Godot.Vector3 local = shipBasis.Orthonormalized().Inverse() * world;
        uint packed = 0;
        void Put(int nibble, float level)
            => packed |= (uint)(Godot.Mathf.Clamp(Godot.Mathf.RoundToInt(level * 15), 0, 15) << (nibble * 4));
        // A face whose max acceleration is at or below 0.01 reads 0 instead of dividing by a
        // near-zero value.
        float L(float value, Direction d) => stats.MaxAcceleration(d) > 0.01f ? value / stats.MaxAcceleration(d) : 0f;
        Put(0, L(Godot.Mathf.Max(local.X, 0), Direction.XPositive));
        Put(1, L(Godot.Mathf.Max(-local.X, 0), Direction.XNegative));
        Put(2, L(Godot.Mathf.Max(local.Y, 0), Direction.YPositive));
        Put(3, L(Godot.Mathf.Max(-local.Y, 0), Direction.YNegative));
        Put(4, L(Godot.Mathf.Max(local.Z, 0), Direction.ZPositive));
        // -Z is forward, so the main drive shares this value.
        float main = L(Godot.Mathf.Max(-local.Z, 0), Direction.ZNegative);
        Put(5, main);
        Put(6, t.Boosting ? 1 : main);
        Godot.Vector3 angular = new(t.AngularAcceleration.X, t.AngularAcceleration.Y, t.AngularAcceleration.Z);
        Put(7, angular.Length() / 3f);
        return new(packed);
    }
}
