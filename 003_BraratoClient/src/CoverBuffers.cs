using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Display;

namespace Brarato.Client;

/// Grass and herb ground cover, laid out as one instance buffer per group — a group
/// being kind, variant and, where the kind uses them, a cell. Each instance takes
/// twenty floats: three rows of the basis with the position in their fourth column,
/// then the scale (three values) and the card cut, then rank, tone, sway phase and reach.
///
/// Where a variant has a far version, every instance also goes into the far group — or
/// the kind's card group where the far version's card cut is below one — with its reach
/// negated.
public sealed class CoverBuffers
{
    /// Floats per instance.
    public const int Stride = 20;

    private CoverBuffers(List<Group> groups)
    {
        Groups = groups;
    }

    public IReadOnlyList<Group> Groups { get; }

    /// Groups the cover by cluster key, sorts each group's instances by rank and fills
    /// its buffer; null when there is no cover.
    public static CoverBuffers? From(List<CoverInstance> cover)
    {
        if (cover.Count == 0)
            return null;
        // Each instance yields one or two entries, so twice the count avoids regrowth.
        var keyed = new List<(int Key, CoverInstance Instance, float Rank, float Reach)>(cover.Count * 2);
        foreach (var i in cover)
        {
            var look   = GroundCover.Looks[i.Kind];
            // The near entry, then, where the variant has a far version, a second entry
            // in the far or card group with its reach negated.
            keyed.Add((ClusterKey(i.Kind, i.Variant, i), i, look.ReachOf((int)i.Variant), CardCut(i.Kind, i.Variant)));
            var far   = look.FarVersionOf((int)i.Variant);
            if (far < 0)
                continue;
            var cut = CardCut(i.Kind, far);
            // The far entry reuses the near variant's reach, negated, but takes the card cut of
            // the far version.
            keyed.Add((ClusterKey(i.Kind, cut < 1f ? GroundCover.CardVariant(i.Kind) : far, i), i, -look.ReachOf((int)i.Variant), cut));
        }

        var groups = new List<Group>();
        // Ordering by key puts groups in kind, then variant, then cell order.
        foreach (var g in keyed.GroupBy(d => d.Key).OrderBy(g => g.Key))
        {
            // The ordering is stable, so instances with equal Rank keep their insertion order.
            var look = g.OrderBy(d => d.Instance.Rank).ToArray();
            var buffer = new float[look.Length * Stride];
            var ranks  = new float[look.Length];
            for (var j = 0; j < look.Length; j++)
            {
                // The third tuple field holds the reach (negated for far entries) and the fourth
                // the card cut, whatever the tuple's field names say.
                var (_, instance, rank, cut) = look[j];
                var (tangent, bitangent, normal) = GroundCover.Basis(instance);
                // Instance j starts at j*20, e.g. instance 3 at float 60.
                var b = j * Stride;

                // The basis as rows, the instance's position in the fourth column.
                buffer[b]      = tangent.X;   buffer[b + 1]  = bitangent.X;   buffer[b + 2]  = normal.X;   buffer[b + 3]  = instance.Position.X;
                buffer[b + 4]  = tangent.Y;   buffer[b + 5]  = bitangent.Y;   buffer[b + 6]  = normal.Y;   buffer[b + 7]  = instance.Position.Y;
                buffer[b + 8]  = tangent.Z;   buffer[b + 9]  = bitangent.Z;   buffer[b + 10] = normal.Z;   buffer[b + 11] = instance.Position.Z;

                // A scale spread over 0.92..1.08 from the yaw, with a slight wobble between
                // its three values, then the card cut; then rank, tone, sway phase and reach.
                var scaleSpread = 0.92f + 0.16f * Fract(instance.Yaw * 7.3f);
                var scaleWobble = 0.04f * (Fract(instance.Yaw * 13.1f) - 0.5f);
                buffer[b + 12] = scaleSpread * (1f + scaleWobble); buffer[b + 13] = scaleSpread; buffer[b + 14] = scaleSpread * (1f - scaleWobble); buffer[b + 15] = cut;
                // The sway phase always lies in [0, 1).
                buffer[b + 16] = instance.Rank;      buffer[b + 17] = instance.Tone; buffer[b + 18] = Fract(instance.Yaw * 3.7f); buffer[b + 19] = rank;
                ranks[j]       = instance.Rank;
            }

            // Variant is read from bits 8 to 15 and the cell from the low byte minus one, so
            // non-cell groups get -1. This is the group's variant, which for far entries is the
            // far or card variant rather than the instance's own.
            groups.Add(new Group(look[0].Instance.Kind, (byte)(g.Key >> 8 & 0xFF), (g.Key & 0xFF) - 1, buffer, ranks));
        }
        return new CoverBuffers(groups);
    }

    /// The fractional part of v.
    internal static float Fract(float v) => v - MathF.Floor(v);

    /// A variant's card cut: a quarter of its card value, or 1 where it has no card.
    internal static float CardCut(CoverKind kind, int variant)
    {
        var card = GroundCover.CardOf(kind, variant);
        // A negative card value means no card. A card of 2 gives a cut of 0.5, and only values
        // below 4 give a cut below 1.
        return card < 0? 1f : card / 4f;
    }

    /// Kind and variant in the upper bits; for kinds laid out in cells, the low byte
    /// holds 1 plus the index of the position's cell in a 4 by 4 grid of 4-unit cells,
    /// else 0.
    internal static int ClusterKey(CoverKind kind, int variant, CoverInstance at) =>
        GroundCover.InCells(kind, variant)? (int)kind << 16 | variant << 8 | 1 + Math.Clamp((int)(at.Position.X / 4f), 0, 3) + 4 * Math.Clamp((int)(at.Position.Z / 4f), 0, 3): 
            (int)kind << 16 | variant << 8;

    /// One group's instance buffer with the ranks of its instances in buffer order;
    /// Cell is -1 for groups not laid out in cells.
    public sealed record Group(CoverKind Kind, byte Variant, int Cell, float[] Buffer, float[] Ranks);
}
