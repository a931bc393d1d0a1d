/*
 * Finds the working ends of a solid part and describes each as a WorkingEnd with a kind, position,
 * facing, tip size and angles. A thin, even slab gets two Scoop ends, one at each X extreme, both
 * carrying the dish measure from DishOf. Any other solid gets an end at each X extreme from EndAt,
 * plus Edge ends for long skinny stretches of its side and top outlines found by Runs. Runs are
 * claimed by EndAt and by Of near tapering ends, and only unclaimed runs of at least 1.0 become
 * separate edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Brarato.Core.Items;

internal static class EndMeasure
{
    /// <summary>
    /// A plate's average thickness may be at most this share of its smaller across size; 0.3 thick
    /// across 5 passes, since 0.3 &lt;= 0.5.
    /// </summary>
    private const double PlateShare = 0.10;
    /// <summary>
    /// The longest sampled span through a plate may be at most this multiple of its thickness;
    /// EndAt also reuses it as the size limit for Square ends.
    /// </summary>
    private const double PlateEvenness = 1.5;
    private const double EndEdgeCm = 0.5;
    /// <summary>
    /// Spacing of the outline walk in Runs, and the inward depth at which each step's thickness is
    /// measured.
    /// </summary>
    private const double WalkCm = 0.1;

    /// <summary>
    /// A non-positive volume gives no ends, and a plate gives only its two scoops without walking
    /// any outline.
    /// </summary>
    internal static IReadOnlyList<WorkingEnd> Of(PartGeometry solid)
    {
        if (solid.VolumeCm3 <= 0)
        {
            return [];
        }

        if (PlateOf(solid) is (var lying, var plate))
        {
            var dish = DishOf(solid, lying);
            return [ScoopAt(solid, (lying, plate), dish, -1), ScoopAt(solid, (lying, plate), dish, +1)];
        }

        var runs = Runs(solid, OutlineView.Side).Concat(Runs(solid, OutlineView.Top)).ToList();
        var ends = new List<WorkingEnd> { EndAt(solid, -1, runs), EndAt(solid, +1, runs) };
        // Only Square and Edge ends claim nearby runs, so runs beside a Narrowing end stay free to
        // become edges.
        var tapering = ends.Where(e => e.Kind is EndKind.Square or EndKind.Edge).Select(e => (double)e.At.X).ToList();

        // A run is claimed only if every one of its steps lies within 3 of a tapering end's X.
        foreach (var run in runs.Where(r => tapering.Any(x => r.Within(x - 3, x + 3))))
        {
            run.Claim();
        }
        ends.AddRange(runs.Where(r => !r.Claimed && r.Length >= 1.0)
            .Select(r => EdgeAlong(solid, r)));
        return ends;
    }

    /// <summary>
    /// Full included angle of a symmetric wedge reaching the given thickness over the given
    /// distance; thickness 1 over 1 gives 2 × atan(0.5) ≈ 53.1 degrees.
    /// </summary>
    private static double Angle(double thicknessCm, double overCm) =>
        2.0 * Math.Atan(thicknessCm / 2.0 / overCm) * 180.0 / Math.PI;

    private static double LongestSpan(List<Span> spans) => spans.Count == 0 ? 0.0 : spans.Max(s => s.Length);

    /// <summary>
    /// Classifies the low (way -1) or high (way +1) X end from one section just inside the cap and
    /// one further in.
    /// </summary>
    private static WorkingEnd EndAt(PartGeometry solid, int way, List<Run> runs)
    {
        var cap = way < 0 ? solid.XLo : solid.XHi;
        var length = solid.XHi - solid.XLo;
        // Sample distances shrink on short solids: length 0.2 gives near 0.05 and far 0.1, so both
        // samples stay inside.
        var near = Math.Min(0.10, length / 4);
        var far = Math.Min(1.0, length / 2);
        var at = solid.SectionAt(cap - way * near);
        var beyond = solid.SectionAt(cap - way * far);
        var sideAngle = Angle(beyond.Height, far);
        var topAngle = Angle(beyond.Width, far);
        var where = new Vector3((float)cap, (float)at.MidV, (float)at.MidU);
        var facing = new Vector3(way, 0, 0);
        var thick = Math.Min(at.Height, at.Width);
        var wide = Math.Max(at.Height, at.Width);
        // A section 0.1 by 0.5 is an Edge; the edge is sought in the side outline when the section
        // is taller than wide, else in the top outline.
        if (thick < 0.2 && wide >= 3.0 * thick && wide >= 0.5)
        {
            var view = at.Width < at.Height ? OutlineView.Side : OutlineView.Top;
            var mark = new Pt(cap, view == OutlineView.Side ? at.MidV : at.MidU);
            // The nearest unclaimed run of that view within EndEdgeCm is claimed so Of will not
            // report it again; with none, EdgeCm falls back to the wide size.
            var along = runs.Where(r => r.View == view && !r.Claimed && r.DistanceTo(mark) <= EndEdgeCm)
                .MinBy(r => r.DistanceTo(mark));
            along?.Claim();
            return new WorkingEnd
            {
                Kind = EndKind.Edge, At = where, Facing = facing,
                TipMm = thick * 5, AngleDegrees = view == OutlineView.Side ? topAngle : sideAngle,
                SideAngleDegrees = sideAngle, TopAngleDegrees = topAngle, EdgeCm = along?.Length ?? wide,
            };
        }
        // Other ends are Square when both section sizes are under 1.5, angled from the far
        // section's geometric mean size; larger ones are Narrowing at a flat 180 degrees.
        var square = wide < PlateEvenness;
        return new WorkingEnd
        {
            Kind = square ? EndKind.Square : EndKind.Narrowing,
            At = where, Facing = facing, TipMm = Math.Sqrt(at.Height * at.Width) * 5,
            AngleDegrees = square ? Angle(Math.Sqrt(beyond.Height * beyond.Width), far) : 180.0,
            SideAngleDegrees = sideAngle, TopAngleDegrees = topAngle,
        };
    }

    /// <summary>
    /// Turns a leftover run into an Edge placed and faced at the run's middle step.
    /// </summary>
    private static WorkingEnd EdgeAlong(PartGeometry solid, Run run)
    {
        var step = run.Middle;
        var section = solid.SectionAt(step.At.U);
        // Takes the first inward depth from 1.0 down to 0.25 that still finds material, else 0.10,
        // and measures the wedge angle over it.
        var depth = new[] { 1.0, 0.75, 0.50, 0.25 }.Select(d => d * 1.0)
            .FirstOrDefault(d => ThicknessIn(solid, run.View, step, d) > 0, 0.10);
        var angle = Angle(ThicknessIn(solid, run.View, step, depth), depth);
        var where = run.View == OutlineView.Side
            ? new Vector3((float)step.At.U, (float)step.At.V, (float)section.MidU)
            : new Vector3((float)step.At.U, (float)section.MidV, (float)step.At.V);
        var facing = run.View == OutlineView.Side
            ? new Vector3((float)step.Out.U, (float)step.Out.V, 0)
            : new Vector3((float)step.Out.U, 0, (float)step.Out.V);
        return new WorkingEnd
        {
            Kind = EndKind.Edge, At = where, Facing = facing, TipMm = step.Thickness * 5,
            AngleDegrees = angle, EndAngleDegrees = angle, EdgeCm = run.Length,
        };
    }

    /// <summary>
    /// Walks one outline in steps of about WalkCm, measures thickness just inside each, and groups
    /// consecutive skinny steps into runs.
    /// </summary>
    private static List<Run> Runs(PartGeometry solid, OutlineView view)
    {
        // With counter-clockwise corners the right-hand normal of each edge points out of the
        // outline.
        var corners = Polygons.CounterClockwise(view == OutlineView.Side ? solid.SideOutline : solid.TopOutline);
        var steps = new List<Step>();
        for (var i = 0 ; i < corners.Length ; i++)
        {
            var a = corners[i];
            var b = corners[(i + 1) % corners.Length];
            var edge = Math.Sqrt((b.U - a.U) * (b.U - a.U) + (b.V - a.V) * (b.V - a.V));
            if (edge < 1e-9)
            {
                continue;
            }
            // An edge 0.25 long becomes 3 pieces of about 0.083, each sampled at its midpoint.
            var pieces = Math.Max(1, (int)Math.Ceiling(edge / WalkCm));
            // This is the outward unit normal, stored as Out; ThicknessIn steps against it to move
            // inward.
            var inner = new Pt((b.V - a.V) / edge, -(b.U - a.U) / edge);
            for (var piece = 0 ; piece < pieces ; piece++)
            {
                var t = (piece + 0.5) / pieces;
                var step = new Step(new Pt(a.U + t * (b.U - a.U), a.V + t * (b.V - a.V)), inner, edge / pieces, 0);
                steps.Add(step with { Thickness = ThicknessIn(solid, view, step, WalkCm) });
            }
        }
        var runs = new List<Run>();
        // Starting the walk just after the first non-skinny step keeps a run that wraps past the
        // list's end in one piece.
        var skinny = steps.FindIndex(s => !IsSkinny(s));
        if (skinny < 0)
        {
            return steps.Count > 0 ? [new Run(view, steps)] : [];
        }
        List<Step>? current = null;
        // One full lap; the last step visited is that non-skinny one, which closes any run still
        // open.
        for (var pass = 1 ; pass <= steps.Count ; pass++)
        {
            var step = steps[(skinny + pass) % steps.Count];
            if (IsSkinny(step))
            {
                (current ??= []).Add(step);
            }
            else if (current is not null)
            {
                runs.Add(new Run(view, current));
                current = null;
            }
        }
        return runs;
    }

    /// <summary>
    /// Skinny means some material but under 0.20, so zero thickness never counts.
    /// </summary>
    private static bool IsSkinny(Step s) => s.Thickness > 1e-6 && s.Thickness < 0.20;

    /// <summary>
    /// Total material length along the view's cross line through a point moved depth inward; points
    /// at or beyond the X extent count as zero.
    /// </summary>
    private static double ThicknessIn(PartGeometry solid, OutlineView view, Step step, double depth)
    {
        var at = new Pt(step.At.U - step.Out.U * depth, step.At.V - step.Out.V * depth);
        if (at.U <= solid.XLo || at.U >= solid.XHi)
        {
            return 0;
        }
        var section = solid.SectionAt(at.U);
        return Spans.Length(view == OutlineView.Side ? section.AlongU(at.V) : section.AlongV(at.V));
    }

    /// <summary>
    /// Returns whether the slab lies flat, judged by top area, and its average thickness, when it
    /// passes both plate tests; otherwise null.
    /// </summary>
    private static (bool Lying, double Thickness)? PlateOf(PartGeometry solid)
    {
        var size = solid.Size;
        var flatness = solid.VolumeCm3 / Math.Max(1e-9, solid.TopAreaCm2);
        var outline = solid.VolumeCm3 / Math.Max(1e-9, solid.SideAreaCm2);
        // Volume over projected area is the mean depth through that view, and the smaller one
        // marks the thin direction.
        var lying = flatness <= outline;
        var across = lying ? Math.Min(size.X, size.Z) : Math.Min(size.X, size.Y);
        var thickness = lying ? flatness : outline;
        if (thickness > PlateShare * across)
        {
            return null;
        }
        var longest = 0.0;
        // Checks a 24 by 24 grid of lines through the thin direction, so one thick rib anywhere
        // rejects the plate.
        for (var s = 0 ; s < 24 ; s++)
        {
            var section = solid.SectionAt(solid.XLo + (s + 0.5) * (solid.XHi - solid.XLo) / 24);
            for (var k = 0 ; k < 24 && !section.IsEmpty ; k++)
            {
                longest = Math.Max(longest, lying
                    ? LongestSpan(section.AlongV(section.MinU + (k + 0.5) * section.Width / 24))
                    : LongestSpan(section.AlongU(section.MinV + (k + 0.5) * section.Height / 24)));
            }
        }
        return longest <= PlateEvenness * thickness ? (lying, thickness) : null;
    }

    private static double DishOf(PartGeometry solid, bool lying)
    {
        var centre = solid.SectionAt(solid.Centre.X);
        double lo, hi;
        if (!lying)
        {
            (lo, hi) = (centre.MinV, centre.MaxV);
        }
        else
        {
            (lo, hi) = (centre.MinU, centre.MaxU);
        }
        // Gives the midpoint between the outermost span ends on a line, the slab's middle surface,
        // or null where the line misses the solid.
        double? ThicknessAt(Section section, double across)
        {
            var spans = lying ? section.AlongV(across) : section.AlongU(across);
            return spans.Count == 0 ? null : (spans.Min(s => s.Lo) + spans.Max(s => s.Hi)) / 2;
        }
        // 41 lines set from 0.1% to 99.9% of the way between lo and hi.
        var across = Enumerable.Range(0, 41).Select(k => lo + ((hi - lo) * (0.001 + (0.998 * k) / 40)))
            .Select(a => (a, ThicknessAt(centre, a))).Where(p => p.Item2 is not null).Select(p => (p.a, p.Item2!.Value))
            .ToList();
        // Bow as a percentage of the half width: a sag of 0.2 over a width of 4 gives 0.2 / 2 ×
        // 100 = 10.
        var deflection = hi - lo > 0 ? SagCen(across) / ((hi - lo) / 2) * 100 : 0;

        var at = lying ? solid.Centre.Z : solid.Centre.Y;
        var length = solid.XHi - solid.XLo;
        var along = Enumerable.Range(0, 41).Select(k => solid.XLo + (length * (0.001 + (0.998 * k) / 40)))
            .Select(x => (x, ThicknessAt(solid.SectionAt(x), at))).Where(p => p.Item2 is not null).Select(p => (p.x, p.Item2!.Value))
            .ToList();
        // The same bow along X through the centre; the larger of the two is the dish.
        var endDeflection = length > 0 ? SagCen(along) / (length / 2) * 100 : 0;
        return Math.Max(deflection, endDeflection);
    }

    /// <summary>
    /// Largest distance, in the second coordinate, of any point from the chord through the first
    /// and last points; fewer than three points give 0.
    /// </summary>
    internal static double SagCen(List<(double, double)> line)
    {
        if (line.Count < 3)
        {
            return 0;
        }
        var (firstU, firstV) = line[0];
        var (lastU, lastV) = line[^1];
        // For (0,0), (1,0.2), (2,0) the chord is V = 0, so the result is 0.2.
        return line.Max(p => Math.Abs(p.Item2 - (firstV + ((lastV - firstV) * (p.Item1 - firstU)) / (lastU - firstU))));
    }

    /// <summary>
    /// Builds a Scoop end at one X cap of a plate, sampling sections near and far in as EndAt does.
    /// </summary>
    private static WorkingEnd ScoopAt(PartGeometry solid, (bool Lying, double Thickness) plate, double dish, int way)
    {
        var cap = way < 0 ? solid.XLo : solid.XHi;
        var length = solid.XHi - solid.XLo;
        var near = Math.Min(0.10, length / 4);
        var far = Math.Min(1.0, length / 2);
        var at = solid.SectionAt(cap - way * near);
        var beyond = solid.SectionAt(cap - way * far);
        // Material length through the thin direction at the section's middle.
        double Rim(Section s) => LongestSpan(plate.Lying ? s.AlongV(s.MidU) : s.AlongU(s.MidV));

        return new WorkingEnd
        {
            Kind = EndKind.Scoop,
            At = new Vector3((float)cap, (float)at.MidV, (float)at.MidU),
            Facing = new Vector3(way, 0, 0),
            TipMm = Rim(at) * 5, AngleDegrees = Angle(Rim(beyond), far),
            SideAngleDegrees = Angle(beyond.Height, far), TopAngleDegrees = Angle(beyond.Width, far),
            EdgeCm = plate.Lying ? at.Width : at.Height,
            WidthCm = plate.Lying ? solid.Size.Z : solid.Size.Y, LengthCm = length,
            Dish = dish, ThicknessCm = plate.Thickness,
        };
    }

    private readonly record struct Step(Pt At, Pt Out, double Length, double Thickness);

    private sealed class Run
    {
        public Run(OutlineView view, List<Step> steps)
        {
            View = view;
            Steps = steps;
            Length = Steps.Sum(s => s.Length);
        }

        public OutlineView View { get; }

        private List<Step> Steps { get; }

        public double Length { get; }

        public bool Claimed { get; private set; }

        /// <summary>
        /// First step where the walked length reaches half the run; five steps of 0.1 give the
        /// third, where 0.3 first passes 0.25.
        /// </summary>
        public Step Middle
        {
            get
            {
                var walked = 0.0;
                foreach (var step in Steps)
                {
                    walked += step.Length;
                    if (walked >= Length / 2)
                    {
                        return step;
                    }
                }
                return Steps[^1];
            }
        }

        public void Claim() => Claimed = true;

        public bool Within(double from, double to) => Steps.All(s => s.At.U >= from && s.At.U <= to);

        /// <summary>
        /// Distance from the point to the nearest step midpoint.
        /// </summary>
        public double DistanceTo(Pt point) =>
            Steps.Min(s => Math.Sqrt((s.At.U - point.U) * (s.At.U - point.U) + (s.At.V - point.V) * (s.At.V - point.V)));
    }
}
