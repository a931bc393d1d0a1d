using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Content;
using Brarato.Core.Loot;


namespace Brarato.Core.Gameplay
{
    /// <summary>What one beam tick yielded and the heat/energy it cost.</summary>
    public readonly record struct MiningTick(List<ItemAmount> Extracted, float Heat, float Energy, bool CargoFull, bool Depleted);

    public static class Mining
    {
        public const float MinRadius = 8f;
        public const float MaxRadius = 40f;

        /// <summary>Fraction of each remaining ore that survives when a rock is shattered
        /// by sheer damage instead of mined piece by piece.</summary>
        public const float ShatterYield = 0.3f;

        /// <summary>
        /// Generate <paramref name="count"/> asteroids inside a sphere of radius
        /// <paramref name="fieldRadius"/> around <paramref name="center"/>. Rock
        /// type is a weighted draw from <paramref name="types"/>; ore content is
        /// <c>YieldPerMeter * Radius</c>.
        /// </summary>
        public static List<Asteroid> GenerateField(IReadOnlyDictionary<string, RockType> types, ulong seed,
            int count, float fieldRadius, System.Numerics.Vector3 center = default)
        {
            // Sorting by id makes the weighted draw independent of dictionary order, so a seed
            // always maps to the same rock types.
            var typeList = types.Values.OrderBy(t => t.Id, StringComparer.Ordinal).ToList();
            int totalWeight = typeList.Sum(t => Math.Max(0, t.SpawnWeight));
            var field = new List<Asteroid>(count);
            for (int i = 0; i < count; i++)
            {
                // Per-rock sub-stream: rock i's stats never shift because count/
                // field size changed or another rock was added.
                var r = new DeterministicRng(DeterministicRng.Mix(seed, (ulong)(i + 1)));

                var pick = r.Range(0, Math.Max(0, totalWeight - 1));
                // Falls back to the first type when no weight is hit, as when all weights are
                // zero. With no types at all, this index throws.
                var type = typeList[0];
                foreach (var t in typeList)
                {
                    // Walks the cumulative weights. With weights 3 and 1, picks 0 to 2 choose the
                    // first type and 3 chooses the second.
                    if (pick < t.SpawnWeight)
                    {
                        type = t;
                        break;
                    }

                    pick -= t.SpawnWeight;
                }

                // Draw order matters: radius, distance, angle and height each consume the rock's
                // stream, so reordering them moves every rock for a seed.
                float radius = MinRadius + (float)r.NextDouble() * (MaxRadius - MinRadius);
                // Cube-root for a uniform volume density.
                float dist = fieldRadius * MathF.Cbrt((float)r.NextDouble());
                double theta = r.NextDouble() * Math.PI * 2.0;
                // A uniform cosine with a uniform angle spreads directions evenly over the sphere.
                float cosPhi = (float)(r.NextDouble() * 2.0 - 1.0);
                float sinPhi = MathF.Sqrt(1f - cosPhi * cosPhi);
                var pos = center + new System.Numerics.Vector3(
                    dist * sinPhi * MathF.Cos((float)theta),
                    dist * cosPhi * 0.3f, // flattish belt, not a sphere blob
                    dist * sinPhi * MathF.Sin((float)theta));

                // For example, YieldPerMeter 2.5 at radius 10 gives 25 units.
                int units = (int)MathF.Round(type.YieldPerMeter * radius);
                var initial = Split(type, units);
                // Remaining is a separate copy, so Initial keeps the starting content that Mine
                // compares against.
                field.Add(new Asteroid
                {
                    Index = i,
                    RockTypeId = type.Id,
                    Position = pos,
                    Radius = radius,
                    MaxHp = type.HpPerMeter * radius,
                    Hp = type.HpPerMeter * radius,
                    Initial = initial,
                    Remaining = new SortedDictionary<string, int>(initial, StringComparer.Ordinal)
                });
            }

            return field;
        }

        /// <summary>Give each ore its weighted share of the total units.</summary>
        private static SortedDictionary<string, int> Split(RockType type, int units)
        {
            var split = new SortedDictionary<string, int>(StringComparer.Ordinal);
            int totalWeight = type.Composition.Sum(c => c.Weight);
            // With no positive weight, the rock gets no ore at all.
            if (totalWeight <= 0)
                return split;
            int assigned = 0;
            // Heaviest first, ties by id, so the first entry is the one that gets the remainder.
            var ordered = type.Composition.OrderByDescending(c => c.Weight)
                .ThenBy(c => c.ItemId, StringComparer.Ordinal).ToList();
            foreach (var c in ordered)
            {
                // Integer division rounds down. 10 units at weights 2 and 1 give 6 and 3, and the
                // spare unit makes it 7 and 3.
                var n = units * c.Weight / totalWeight;
                if (n > 0)
                    split[c.ItemId] = split.GetValueOrDefault(c.ItemId) + n;
                assigned += n;
            }

            // Leftover units go to the heaviest ore so nothing is lost.
            var top = ordered.First().ItemId;
            if (units - assigned > 0)
                split[top] = split.GetValueOrDefault(top) + units - assigned;
            return split;
        }

        /// <summary>
        /// Advance mining by <paramref name="dt"/> seconds of beam time. Progress
        /// is integrated over the interval, so halving <paramref name="dt"/> never
        /// changes totals. Extraction stops at the ore that no longer fits the
        /// cargo's free volume (the beam idles; nothing else fires).
        /// </summary>
        public static MiningTick Mine(Asteroid rock, RockType type, WeaponDefinition beam, float dt,
            float cargoFreeVolume, IReadOnlyDictionary<string, ItemDefinition> items)
        {
            // Heat and energy are charged for the whole interval, even when extraction stops
            // early.
            var heat = beam.HeatPerShot * beam.FireRate * dt;
            var energy = beam.EnergyPerShot * beam.FireRate * dt;
            var extracted = new SortedDictionary<string, int>(StringComparer.Ordinal);
            bool full = false;
            if (!rock.Depleted && !rock.Shattered)
            {
                // Hardness is floored at 0.1 to keep the rate finite. MiningRate 2, Hardness 4 and
                // dt 0.5 add 0.25 progress.
                rock.Progress += beam.MiningRate / MathF.Max(0.1f, type.Hardness) * dt;
                while (rock.Progress >= 1f && !rock.Depleted)
                {
                    // Deterministic ore order: the most-concentrated remaining
                    // ore yields first, ties by id.
                    var id = rock.Remaining
                        .Where(kv => kv.Value > 0)
                        .OrderByDescending(kv => (double)kv.Value /
                                                 Math.Max(1, rock.Initial.GetValueOrDefault(kv.Key)))
                        .ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key;
                    // Ore with no item definition takes no volume and always fits.
                    float vol = items.TryGetValue(id, out var def) ? def.Volume : 0f;
                    // A small tolerance lets an ore that exactly fills the hold still fit despite
                    // float drift.
                    if (vol > cargoFreeVolume + 1e-6f)
                    {
                        full = true;
                        break;
                    }

                    cargoFreeVolume -= vol;
                    rock.Remaining[id]--;
                    rock.Progress -= 1f;
                    extracted[id] = extracted.GetValueOrDefault(id) + 1;
                }

                // Without the cap, progress held while full would release several units in one
                // burst later.
                if (rock.Depleted || full)
                    rock.Progress = MathF.Min(rock.Progress, 1f); // no banked progress past the stop
            }

            // Extracted is sorted by id, so the list order is stable.
            return new MiningTick(extracted.Select(kv => new ItemAmount(kv.Key, kv.Value)).ToList(),
                heat, energy, full, rock.Depleted);
        }

        /// <summary>
        /// Shatter a rock with weapon damage: once its hit points run out, each
        /// remaining ore keeps <see cref="ShatterYield"/> of its units (rounded down)
        /// and those survivors are returned as loot. Deterministic.
        /// </summary>
        public static List<ItemAmount> ApplyDamage(Asteroid rock, float amount)
        {
            // Non-positive damage never heals a rock.
            if (rock.Shattered || amount <= 0f)
                return new List<ItemAmount>();
            rock.Hp -= amount;
            // Hp reaching exactly zero also shatters it.
            if (rock.Hp > 0f)
                return new List<ItemAmount>();
            // Rounded down per ore, so 7 units keep 2, while 3 units keep none and are dropped.
            var survivors = rock.Remaining
                .Select(kv => new ItemAmount(kv.Key, (int)MathF.Floor(kv.Value * ShatterYield)))
                .Where(a => a.Count > 0).ToList();
            // Keys are copied first because the loop writes into the same dictionary.
            foreach (var id in rock.Remaining.Keys.ToList())
                rock.Remaining[id] = 0;
            return survivors;
        }
    }
}
