/*
 * Immutable records describe materials, integer ranges with per-value shares, and tool and weapon
 * kinds; MaterialInfo derives its flags from class, hardness and toughness, and ChainRange.Shares
 * turns bands or a Min..Max span into per-integer shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brarato.Core.Items
{
    public sealed record MaterialInfo
    {
        public const double ColdHardnessMax = 3.5;
        public const double ColdToughnessMin = 4.0;

        public required string Class { get; init; }
        public double DensityKgM3 { get; init; }
        public double StrengthMpa { get; init; }
        public double Hardness { get; init; }
        public double? GrainHardness { get; init; }
        /// <summary>
        /// Falls back to Hardness when no separate grain value is set.
        /// </summary>
        public double Grains => GrainHardness ?? Hardness;
        public double Toughness { get; init; }
        public double StiffnessGpa { get; init; }
        public double? FinestEdgeMm { get; init; }
        public required string Look { get; init; }
        /// <summary>
        /// Non-metals always qualify; a metal needs Hardness at most 3.5 and Toughness at least
        /// 4.0.
        /// </summary>
        public bool WorkableCold => Class != "metal" || (Hardness <= ColdHardnessMax && Toughness >= ColdToughnessMin);
        public bool PartsAreCast => Class == "metal";
    }

    // range from: min -> max
    public sealed record ChainRange
    {
        public required int Min { get; init; }
        public required int Max { get; init; }
        public int? Peak { get; init; }
        public IReadOnlyList<(int From, int To, double Weight)>? Bands { get; init; }
        public IReadOnlyList<(int Key, double Share)> Shares()
        {
            if (Bands != null)
            {
                var list = new List<(int, double)>();
                // Each band's weight is split evenly over its integers, so band (1, 4, 0.8) gives
                // keys 1 to 4 a share of 0.2 each; Min, Max and Peak are not used on this path.
                list.AddRange(Bands.SelectMany(b => Enumerable.Range(b.From, b.To - b.From + 1).Select(n => (n, b.Weight / (b.To - b.From + 1)))));
                return new AddOnList<(int Key, double Share)>(list);
            }
            // Without Peak every key weighs 1; with Peak a key six steps away weighs 0.5 against
            // the peak's 1.
            var openEnded = Enumerable.Range(Min, Max - Min + 1)
                .Select(n => (Key: n, Weight: Peak == null ? 1.0 : 1.0 / (1.0 + Math.Pow((n - (int)Peak) / 6.0, 2))))
                .ToList();
            var total = openEnded.Sum(w => w.Weight);
            // Dividing by the total makes the shares sum to 1; Min 0, Max 2 and no Peak give 1/3
            // each.
            return openEnded.Select(w => (w.Key, w.Weight / total)).ToList();
        }
    }

    public sealed record ToolType
    {
        public required string Key { get; init; }
        public required string Name { get; init; }
        public required string Works { get; init; }
    }

    public sealed record WeaponType
    {
        public required string Key { get; init; }
        public required string Name { get; init; }
        public required string Strike { get; init; }
    }
}
