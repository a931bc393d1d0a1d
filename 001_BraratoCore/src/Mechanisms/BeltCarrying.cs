using System;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// A lot that has left the belt: where, and with what velocity.
/// </summary>
public readonly record struct LotOff(BeltLot Lot, Vector3 Point, Vector3 Velocity);

/// <summary>What a step along the belt threw off its end, what it spilled, and whether the belt was held.</summary>
public sealed record CarryResult(
    IReadOnlyList<LotOff> Thrown, IReadOnlyList<LotOff> Spilled, bool Held)
{
    /// <summary>
    /// One shared empty result; nothing was held.
    /// </summary>
    public static readonly CarryResult Nothing = new([], [], false);
}

/// <summary>
/// What a belt does to the lots on it as it turns: how far each goes on a
/// run that slopes, what it spills or throws off, what it takes from a
/// hopper, and where lots that meet are merged.
/// </summary>
public static class BeltCarrying
{
    /// <summary>Lots of the same item within this of each other are merged into one.</summary>
    public const double MergeM = 0.05;
    public const double TailSpotM = 0.05;
    /// <summary>Lots within this of the belt's start count against the tail's room.</summary>
    public const double TailTakesM = 1.0;
    /// <summary>The share of a hopper's metered mass poured at one time.</summary>
    public const double PourEachM = 0.1;

    /// <summary>
    /// Runs what is on the belt along it for this long and returns what came off.
    /// A buried belt keeps a lot that reaches its end there instead of throwing it,
    /// and is held still while a lot moving forward would reach its end. On a run
    /// steeper than it holds on, a lot slides regardless of the belt.
    /// </summary>
    public static CarryResult Advance(Belt belt, double speed, double seconds, bool buried)
    {
        // No path, no lots, no time or a non-finite speed moves nothing.
        if (belt.Path is not { } path || belt.Lots.Count == 0 || seconds <= 0 || !double.IsFinite(speed))
            return CarryResult.Nothing;
        double slide = SlideRadians(belt);
        // Past the slide slope a lot goes at least 1.5 m/s downhill whatever the belt does: 1 m/s
        // up a 35 degree uncleated run becomes -1.5.
        double End(BeltLot lot, double beltSpeed) { double slope = path.SlopeAt(lot.S); return slope > slide ? Math.Min(beltSpeed, -1.5) : slope < -slide ? Math.Max(beltSpeed, 1.5) : beltSpeed; }
        // A buried belt is held when any lot moving forward would reach its end this step.
        bool held = buried && belt.Lots.Any(l => End(l, speed) > 0 && l.S + End(l, speed) * seconds >= path.CarryingEndM);
        // Holding stops the belt, but End still lets lots on too-steep runs slide.
        double pace = held ? 0 : speed;
        double feet = path.CarryingEndM;

        // Middles of the long carrying spans; a lot that passes one is spilled there.
        var middles = path.CarryingSpans.Where(s => s.LengthM > 2).Select(s => s.StartS + s.LengthM / 2).ToList();

        var thrown = new List<LotOff>();
        var spilled = new List<LotOff>();
        // A copy is walked because lots are removed as they go.
        foreach (var lot in belt.Lots.ToList())
        {
            double step = End(lot, pace);
            double to = lot.S + step * seconds;

            // The first crossed middle in span order is used, and a spill there comes before
            // reaching the end.
            if (middles.Where(middle => Passes(lot.S, to, middle)).Select(m => (double?)m).FirstOrDefault() is { } mid)
            {
                spilled.Add(Off(lot, path, mid, step));
                belt.Lots.Remove(lot);
            }
            else if (to >= feet && buried) lot.S = feet;
            else if (to >= feet)
            {
                // The thrown lot leaves with the point and velocity BeltThrow gives for this
                // step's speed.
                var (leaving, heading) = BeltThrow.Leaving(path, step);
                thrown.Add(new LotOff(lot, leaving, heading));
                belt.Lots.Remove(lot);
            }
            else if (to < 0) { spilled.Add(Off(lot, path, 0, step)); belt.Lots.Remove(lot); }
            else lot.S = to;
        }
        // Merged once after every lot has moved, since moves can bring lots together.
        Merge(belt);

        return new CarryResult(thrown, spilled, held);
    }

    /// <summary>Kilograms still free within half a metre of this station.</summary>
    public static double RoomAt(Belt belt, double s)
        => Math.Max(0, 150.0 - belt.Lots.Where(l => Math.Abs(l.S - s) < 0.5).Sum(l => l.Kg));

    /// <summary>
    /// Kilograms still free at the belt's tail, counting the lots within
    /// <see cref="TailTakesM"/> of it.
    /// </summary>
    public static double RoomAtTail(Belt belt)
        => Math.Max(0, 150.0 - belt.Lots.Where(l => l.S < TailTakesM).Sum(l => l.Kg));

    /// <summary>
    /// Puts a lot on the belt at this station, and merges it with what is within
    /// <see cref="MergeM"/> of it.
    /// </summary>
    public static void Add(Belt belt, double s, string item, double kg, double mineralKg)
    {
        // The negated test also turns away NaN masses.
        if (!(kg > 0) || !double.IsFinite(kg) || !double.IsFinite(s)) return;
        // Mineral mass is kept within 0 to the lot's mass; a non-finite one becomes 0.
        belt.Lots.Add(new BeltLot(item, kg, double.IsFinite(mineralKg) ? Math.Clamp(mineralKg, 0, kg) : 0, s));
        Merge(belt);
    }

    /// <summary>
    /// Pours from a hopper onto the belt at this station: a gate of 0-4
    /// meters up to 150 kg, of which at most a <see cref="PourEachM"/> share
    /// goes at once, and never more than what already lies there leaves
    /// room for. Returns the mass poured.
    /// </summary>
    public static double Pour(Belt belt, double s, MechanismPart hopper)
    {
        // Gate 0-4 maps linearly to 0-150 kg: gate 2 is 75 kg.
        double gateKg = 150.0 * Math.Clamp(hopper.Gate, 0, 4) / 4;

        // What already lies from the spot to a metre ahead of it counts
        // against the gate's mass.
        double already = belt.Lots.Where(l => l.S >= s - 1e-9 && l.S < s + 1 - 1e-6).Sum(l => l.Kg);
        // Gate 4 pours 15 kg at a time, or only 10 kg when 140 kg already lies ahead.
        double want = Math.Min(gateKg * PourEachM, Math.Max(0, gateKg - already));

        // Drawn from the hopper's parcels in order until the wanted mass is poured.
        double poured = 0;
        foreach (var (item, parcel) in hopper.Contents.Entries)
        {
            if (want - poured < 1e-6) break;
            // Counts what the hopper actually gave, which may be less than asked.
            var drawn = hopper.Contents.Remove(item, Math.Min(parcel.MassKg, want - poured));
            Add(belt, s, item, drawn.MassKg, drawn.MineralKg);
            poured += drawn.MassKg;
        }

        return poured;
    }

    /// <summary>
    /// The station along the belt whose carrying surface lies nearest under
    /// a point, at most <paramref name="belowM"/> below it and within
    /// <paramref name="acrossM"/> of it sideways, or null if there is none.
    /// </summary>
    public static double? SpotUnder(Belt belt, Vector3 point, double acrossM, double belowM)
    {
        if (belt.Path is not { } path) return null;
        double best = double.MaxValue;
        double? where = null;
        foreach (var span in path.CarryingSpans)
        {
            // On axis 0 X is the sideways offset, otherwise Z.
            double along = path.Axis == 0 ? point.X - span.Start.X : point.Z - span.Start.Z;
            if (Math.Abs(along) > acrossM) continue;
            float s1, s2, sx;
            if (path.Axis == 0) { s1 = span.Start.Z; s2 = span.End.Z; sx = point.Z; }
            else { s1 = span.Start.X; s2 = span.End.X; sx = point.X; }
            // A span with no horizontal extent is skipped so m never divides by zero.
            if (Math.Abs(s2 - s1) < 1e-6) continue;
            double m = (double)(sx - s1) / (s2 - s1);
            // Height of the point above the span's surface, interpolated at m.
            double under = point.Y - (span.Start.Y + m * (span.End.Y - span.Start.Y));
            // Only points over the span, on or above it and within belowM count; an equal height
            // keeps the earlier span.
            if (m >= 0 && m <= 1 && under >= 0 && under <= belowM && under < best)
            { best = under; where = span.StartS + m * span.LengthM; }
        }
        return where;
    }

    /// <summary>The slope a run slides past, in radians: 28 degrees, or 60 cleated.</summary>
    public static double SlideRadians(Belt belt) => (belt.Cleated ? 60.0 : 28.0) * Math.PI / 180;

    /// <summary>
    /// Whether moving from <paramref name="from"/> to <paramref name="to"/>
    /// crosses <paramref name="mark"/>, either way.
    /// </summary>
    static bool Passes(double from, double to, double mark) => from < mark && to >= mark || from > mark && to <= mark;

    /// <summary>
    /// Set 0.15 m off the surface along its normal, moving along the belt at the step's speed.
    /// </summary>
    static LotOff Off(BeltLot lot, BeltPath path, double s, double pace)
        => new(lot, path.PointAt(s) + path.NormalAt(s) * 0.15f, path.DirectionAt(s) * (float)pace);

    /// <summary>Puts two lots together that have ended up within <see cref="MergeM"/> of each other.</summary>
    static void Merge(Belt belt)
    {
        var lots = belt.Lots;
        lots.Sort((a, b) => a.S.CompareTo(b.S));
        // Walking back to front lets RemoveAt leave the unvisited lots in place, and a run of
        // close lots collapses into its first.
        for (int n = lots.Count - 1; n > 0; n--)
        {
            var toward = lots[n - 1];
            var thing = lots[n];
            // Lots of different items never merge, and a gap of exactly MergeM stays apart.
            if (toward.Item != thing.Item || thing.S - toward.S >= MergeM) continue;
            double kg = toward.Kg + thing.Kg;
            // Mass-weighted place: 10 kg at 5.00 and 30 kg at 5.04 land at 5.03.
            toward.S = kg > 0 ? (toward.S * toward.Kg + thing.S * thing.Kg) / kg : toward.S;
            toward.Kg = kg; toward.MineralKg += thing.MineralKg;
            lots.RemoveAt(n);
        }
    }
}
