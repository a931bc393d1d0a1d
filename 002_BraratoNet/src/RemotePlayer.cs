using System;
using System.Collections.Generic;
using System.Numerics;

using Brarato.Core.Players;

namespace Brarato.Net;

/// Another player, as far as this game knows them: a small buffer of where they were, for
/// interpolation at a fixed delay.
public sealed class RemotePlayer
{
    /// <summary>
    /// At one snapshot per 3 ticks, 40 samples span 120 ticks (2 s at 60 Hz), far more than the
    /// 6-tick interpolation delay.
    /// </summary>
    private const int MaxSamples = 40;
    private readonly List<Sample> _samples = new();

    public RemotePlayer(int id, string name) { Id = id; Name = name; }

    public int Id { get; }
    public string Name { get; }
    public LifeState State { get; internal set; }
    public bool Crouching { get; internal set; }
    public bool HasPosition => _samples.Count > 0;

    /// The newest position we know, for when we have no sample to interpolate at.
    public (Vector3 Position, float Yaw, float Pitch) Latest =>
        _samples.Count > 0 ? (_samples[^1].Position, _samples[^1].Yaw, _samples[^1].Pitch)
                           : (Vector3.Zero, 0f, 0f);

    internal void Add(double serverTick, Vector3 position, float yaw, float pitch)
    {
        // Ignore old/duplicate snapshots.
        if (_samples.Count > 0 && serverTick <= _samples[^1].Tick)
            return;
        // Ticks here strictly increase, so SampleAt never divides by zero between neighbouring
        // samples.
        _samples.Add(new Sample(serverTick, position, yaw, pitch));
        // Drops the oldest samples so only the newest 40 remain.
        if (_samples.Count > MaxSamples)
            _samples.RemoveRange(0, _samples.Count - MaxSamples);
    }

    /// Position and facing at a (fractional) tick, blended between the bracketing snapshots.
    /// Facing is blended shortest-way; clamps at the newest sample if we run out (no
    /// extrapolation past the end).
    public (Vector3 Position, float Yaw, float Pitch) SampleAt(double serverTick)
    {
        if (_samples.Count == 0)
            return (Vector3.Zero, 0f, 0f);
        // Before the first sample, hold it rather than extrapolate backwards.
        if (serverTick <= _samples[0].Tick)
            return (_samples[0].Position, _samples[0].Yaw, _samples[0].Pitch);
        for (var i = 1; i < _samples.Count; i++)
        {
            if (serverTick <= _samples[i].Tick)
            {
                var a = _samples[i - 1];
                var b = _samples[i];
                // t is in (0, 1]; samples at ticks 30 and 33 with serverTick 31.5 give t = 0.5.
                var t = (float)((serverTick - a.Tick) / (b.Tick - a.Tick));
                // Pitch blends straight across, without the wrap-around that yaw gets.
                return (Vector3.Lerp(a.Position, b.Position, t), LerpAngle(a.Yaw, b.Yaw, t),
                    a.Pitch + (b.Pitch - a.Pitch) * t);
            }
        }
        var last = _samples[^1];
        return (last.Position, last.Yaw, last.Pitch);        // clamp, no extrapolation
    }

    // Shortest way around, so a player turning past halfway doesn't spin the long way.
    private static float LerpAngle(float from, float to, float t)
    {
        // IEEERemainder brings the difference into [-π, π], so a yaw change of 1.9π becomes -0.1π.
        // The result is not wrapped back into any range.
        var delta = MathF.IEEERemainder(to - from, float.Tau);
        return from + delta * t;
    }

    private readonly record struct Sample(double Tick, Vector3 Position, float Yaw, float Pitch);
}
