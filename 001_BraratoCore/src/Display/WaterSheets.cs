/*
 * Builds a waterfall's sheet mesh. It first samples the plunge's parabola into fall times, one
 * each RowEvery metres of arc, then draws the streaks of thicker water from noise seeded by the
 * fall's middle, so one position always gives the same sheet. Rows of Across vertices follow: root
 * rows behind the crest, then one row per fall time. Normals and triangles are then derived from
 * that grid. The nested helpers read the streaks and seed captured from Fall, so they work only
 * inside it.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Brarato.Core.Display;

/// <summary>
/// Parallel per-vertex arrays: index i in Positions, Normals, Uvs, Custom and White describes the
/// same vertex, and Indices lists triangles over them.
/// </summary>
public sealed record WaterSurface(Vector3[] Positions, Vector3[] Normals, Vector2[] Uvs, Vector4[] Custom, int[] Indices)
{
    public float[] White { get; init; } = Array.Empty<float>();
    public bool IsEmpty => Indices.Length == 0;
}

/// <summary>
/// Builds the falling sheet of a <see cref="Waterfall"/>: a few rows of roots behind the crest,
/// then rows down the plunge's arc, with streaks of thicker water across it.
/// </summary>
public static class WaterSheets
{
    /// <summary>
    /// Base outward speed of the plunge, in metres per second; Outward scales it per point across.
    /// </summary>
    public const float Throw = 0.8f;

    public const float Back = 2f;

    public const float Lift = 0.03f;

    public const float Under = 0.4f;

    public const float Wander = 0.35f;

    public const float Spread = 0.5f;

    public const float BrinkWander = 0.35f;

    public const float LipDip = 0.3f;

    public const float LipDipMost = 1.6f;

    public const float ThrowSpread = 0.5f;

    public const float Margin = 1.6f;

    public const float SpillIn = 0.6f;

    /// <summary>Downward acceleration, in metres per second squared.</summary>
    private const float Gravity = 9.8f;

    public const float StreamEvery = 2.1f,
        StreamSpread = 1.2f;

    public const float StreamDrift = 0.5f;

    /// <summary>Vertices across every row of the sheet.</summary>
    private const int Across = 57;

    /// <summary>Arc length between two rows down the plunge.</summary>
    private const float RowEvery = 0.4f;

    public static WaterSurface Fall(Waterfall fall)
    {
        var back = new Vector3(fall.Facing.X, 0, fall.Facing.Y);
        var right = Vector3.Cross(back, Vector3.UnitY);
        // The sheet starts Lift above the fall's height and is traced down through bottom + Lift
        // metres, so it ends Under below zero.
        var top = fall.Height + Lift;
        var bottom = fall.Height + Under;

        // The plunge's own trace: a row every RowEvery metres of arc, and one where it lands.
        var drops = new List<float> { 0f };
        float elapsed = 0, distance = 0, lastOut = 0, lastY = top;
        // Time to fall bottom + Lift metres from rest; for a Height of 5 that is sqrt(2 × 5.43 /
        // 9.8), about 1.05 s.
        var landing = MathF.Sqrt(2f * (bottom + Lift) / Gravity);
        while (elapsed < landing)
        {
            elapsed = Math.Min(landing, elapsed + 0.01f);
            var outward = Throw * elapsed;
            var y = top - 0.5f * Gravity * elapsed * elapsed;
            distance += MathF.Sqrt((outward - lastOut) * (outward - lastOut) + (y - lastY) * (y - lastY));
            lastOut = outward;
            lastY = y;
            // drops starts with one entry, so the first new row comes at 0.4 m of arc and the next
            // at 0.8 m; the final step is clamped to landing, so the last row lands exactly.
            if (distance >= RowEvery * drops.Count || elapsed >= landing)
                drops.Add(elapsed);
        }

        // Eight root rows, at reach −2 to −0.25 in steps of 0.25.
        var roots = (int)MathF.Ceiling(2f / 0.25f);
        var rows = roots + drops.Count;
        var seed = Hash((int)MathF.Round(fall.Middle.X * 2), (int)MathF.Round(fall.Middle.Z * 2));

        // The streaks of thicker water across the sheet, one of them the main one.
        var span = 2f * fall.HalfWidth;
        // A sheet 6 m wide with noise 0.5 gives round(6 / 2.1 × 1.0) = 3 streaks.
        var count = Math.Clamp((int)MathF.Round(span / StreamEvery * (0.7f + 0.6f * Noise(1))), 1, 6);
        var streams = new (float Centre, float Half, float Strength, float Drift, float Dip, Vector4 Wobble)[count];
        // The 0.999 keeps the index below count when the noise is exactly 1.
        var main = (int)(Noise(2) * count * 0.999f);
        for (var index = 0; index < count; index++)
        {
            var slot = span / count;
            // The main streak gets weight 0.6 to 0.75 and the others 0.2 to 0.55; with slot 2, a
            // weight of 0.675 gives half 0.675 and strength 0.805.
            var weight = index == main ? 0.6f + 0.15f * Noise(10 + index) : 0.2f + 0.35f * Noise(10 + index);
            var half = Math.Max(0.18f, 0.5f * weight * slot);
            // Each streak sits in its own equal slot, nudged sideways by at most the room its
            // width leaves in that slot.
            var centre = -fall.HalfWidth + slot * (index + 0.5f) + (slot - 2f * half) * 0.5f * (2f * Noise(20 + index) - 1f);
            var strength = 0.4f + 0.6f * weight;
            var dip = (0.3f + 1.3f * Noise(40 + index)) * (0.5f + 0.5f * strength);
            // X and Y are the sway's size and wavelength; Z and W are the swell's size and
            // wavelength, as Foam reads them.
            var wobble = new Vector4(0.15f + 0.3f * Noise(50 + index), 5f + 6f * Noise(60 + index),
                0.06f + 0.08f * Noise(70 + index), 6f + 6f * Noise(80 + index));
            streams[index] = (Math.Clamp(centre, -fall.HalfWidth + half, fall.HalfWidth - half), half, strength,
                StreamDrift * (2f * Noise(30 + index) - 1f), dip, wobble);
        }

        var positions = new Vector3[rows * Across];
        var uvs = new Vector2[positions.Length];
        var custom = new Vector4[positions.Length];
        var white = new float[positions.Length];
        var travelled = new float[Across];
        var previous = new Vector3[Across];

        // Rows outward: the roots behind the crest first, then down the plunge.
        for (var row = 0; row < rows; row++)
        {
            // Share of the fall already covered, 0 for roots; for a Height of 5 at 0.5 s this is
            // 1.225 / 5 = 0.245.
            var advance = row < roots ? 0f : Math.Clamp(0.5f * Gravity * drops[row - roots] * drops[row - roots]
                                                        / Math.Max(fall.Height, 0.5f), 0f, 1f);
            var along = row < roots ? -2f + row * 2f / roots : RowEvery * (row - roots);
            // Each side widens by up to 0.5 m as the water falls, plus its own wander.
            var left = fall.HalfWidth + 0.5f * advance + Edge(along, advance, 0);
            var rightHalf = fall.HalfWidth + 0.5f * advance + Edge(along, advance, 1);
            for (var column = 0; column < Across; column++)
            {
                // Columns run 1.6 m past each edge; the clamped edge gives those outer columns the
                // edge's crest shape while they keep their own u.
                var u = -left - 1.6f + (left + rightHalf + 3.2f) * column / (Across - 1f);
                var edge = Math.Clamp(u, -left, rightHalf);
                var forward = Brink(edge);
                var collar = Collar(edge);
                var outward = Outward(edge);

                Vector3 position;
                float reach;
                if (row < roots)
                {
                    reach = -2f + row * 2f / roots;
                    // Root rows sink between 0.6 and 1.0 times the streak dip, deepest just behind
                    // the crest.
                    var depth = SpillIn + 0.4f * SmoothStep(-0.6f, 0f, reach);
                    position = back * (forward + reach) + Vector3.UnitY * (top + collar * depth)
                               + right * u;
                }
                else
                {
                    var seconds = drops[row - roots];
                    // The dip carries down the whole plunge unscaled, and points with more foam
                    // are thrown further out.
                    position = back * (forward + outward * seconds) + Vector3.UnitY * (top + collar - 0.5f * Gravity * seconds * seconds)
                               + right * u;
                    // reach becomes arc length walked down this column, starting at 0 on the first
                    // plunge row.
                    travelled[column] += row == roots ? 0f : Vector3.Distance(position, previous[column]);
                    reach = travelled[column];
                }
                previous[column] = position;

                var i = row * Across + column;
                positions[i] = position;
                uvs[i] = new Vector2(u, reach);
                // Y ramps from 0 at reach −2 to 1 by reach −0.4 and stays 1 on the plunge.
                custom[i] = new Vector4(u < 0 ? left : rightHalf, reach >= 0 ? 1f : Math.Clamp((reach + 2f) / 1.6f, 0f, 1f),
                    fall.Top, fall.Height);
                white[i] = row < roots ? Foam(u, 0f, 0f) : Foam(u, advance, reach);
            }
        }

        // Normals from the grid's own neighbours, one-sided at its borders.
        var normals = new Vector3[positions.Length];
        for (var row = 0; row < rows; row++)
            for (var column = 0; column < Across; column++)
            {
                var down = positions[Math.Min(rows - 1, row + 1) * Across + column] - positions[Math.Max(0, row - 1) * Across + column];
                var across = positions[row * Across + Math.Min(Across - 1, column + 1)] - positions[row * Across + Math.Max(0, column - 1)];
                var normal = Vector3.Cross(across, down);
                // A degenerate cross product falls back to the facing direction.
                normals[row * Across + column] = normal.LengthSquared() > 1e-10f ? Vector3.Normalize(normal) : back;
            }

        var indices = new List<int>((rows - 1) * (Across - 1) * 6);
        for (var band = 0; band + 1 < rows; band++)
            for (var column = 0; column + 1 < Across; column++)
            {
                var lowLeft = band * Across + column;
                var lowRight = band * Across + column + 1;
                var highRight = (band + 1) * Across + column + 1;
                var highLeft = (band + 1) * Across + column;
                // Two triangles per grid cell, wound the same way in every cell.
                indices.AddRange(new[] { lowLeft, highRight, lowRight, lowLeft, highLeft, highRight });
            }

        return new WaterSurface(positions, normals, uvs, custom, indices.ToArray())
        {
            White = white,
        };

        // The weights sum to 1, so Wave stays within −1 to 1.
        static float Wave(float s, float phase) =>
            0.55f * MathF.Sin(s * 0.83f + phase) + 0.3f * MathF.Sin(s * 1.9f + phase * 2.7f)
            + 0.15f * MathF.Sin(s * 4.1f + phase * 5.3f);

        // How white the water is at this point across: the strongest streak that covers it.
        float Foam(float at, float falling, float s = 0f)
        {
            var most = 0f;
            for (var index = 0; index < streams.Length; index++)
            {
                var (centre, half, strength, drift, _, wobble) = streams[index];
                var below = Math.Max(s, 0f);
                var sway = wobble.X * MathF.Sin(below * MathF.Tau / wobble.Y + index * 2.3f + seed) * SmoothStep(0f, 3f, below);
                var swell = 1f + wobble.Z * MathF.Sin(below * MathF.Tau / wobble.W + index * 4.1f + seed * 1.7f) * SmoothStep(0f, 2f, below);
                // The streak widens by a factor of 1 + 1.2 × falling⁴, reaching 2.2 times as wide
                // at the bottom; its sway and swell ease in over the first metres of reach.
                var off = MathF.Abs(at - (centre + drift * falling + sway))
                          / (half * swell * (1f + StreamSpread * falling * falling * falling * falling));
                // Full strength within 0.45 half-widths of the centre, none past 1.3; overlapping
                // streaks take the larger value rather than adding.
                most = Math.Max(most, strength * (1f - SmoothStep(0.45f, 1.3f, off)));
            }
            return most;
        }

        // How far the streaks dip the crest down.
        float Collar(float at)
        {
            var most = 0f;
            foreach (var (centre, half, _, _, dip, _) in streams)
                most = Math.Max(most, dip * (1f - SmoothStep(0.6f, 1.4f, MathF.Abs(at - centre) / half)));
            return -most;
        }

        float Brink(float at) => 0.35f * Wave(at * 2.2f, seed + 2.1f);

        // Foam 0 throws at 0.4 m/s and foam 1 at 1.2 m/s.
        float Outward(float at) => Throw * (1f + ThrowSpread * (2f * Foam(at, 0f, 0f) - 1f));

        // Each salt shifts both hash inputs, giving a separate value from 0 to 1 for the same
        // fall.
        float Noise(int salt) =>
            Hash((int)MathF.Round(fall.Middle.X * 2f) + salt * 7919, (int)MathF.Round(fall.Middle.Z * 2f) - salt * 104729)
            / (MathF.PI * 2f);

        // The wander of one side edge of the sheet, pulled in near the crest.
        float Edge(float s, float falling, int which)
        {
            var phase = seed + which * 7.31f;
            // Up to 0.6 m of inward pull at the crest, gone once a quarter-to-third of the fall is
            // covered.
            var pull = 0.6f * (0.5f + 0.5f * MathF.Sin(phase * 3.1f)) * (1f - SmoothStep(0f, 0.3f, falling));
            return 0.35f * (1f + (1f - falling)) * Wave(s, phase) - pull;
        }
    }

    private static float SmoothStep(float from, float to, float value)
    {
        var t = Math.Clamp((value - from) / (to - from), 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    private static float Hash(int x, int z)
    {
        var h = (uint)(x * 73856093 ^ z * 19349663);
        h = (h ^ (h >> 13)) * 1540483477u;
        h ^= h >> 15;
        // Scaled to 0 to 2π, so Noise divides by 2π to reach 0 to 1.
        return (h / (float)uint.MaxValue) * MathF.PI * 2f;
    }
}
