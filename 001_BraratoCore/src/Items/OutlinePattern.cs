using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;

namespace Brarato.Core.Items;

/// <summary>What an outline drawing is made to.</summary>
public sealed class OutlinePattern
{
    /// <summary>Every shape's starting drawing, made once on first use.</summary>
    private static readonly ConditionalWeakTable<ShapeType, OutlinePattern> Starts = new();
    /// <summary>The three views, in the order their outlines are kept.</summary>
    private static readonly OutlineView[] Views = [OutlineView.Side, OutlineView.Top, OutlineView.End];
    /// <summary>Set at the front of a drawing's code.</summary>
    public const char Marker = '#';
    /// <summary>A drawing's coarse grid, in cm.</summary>
    public const double GridCm = 0.5;
    /// <summary>The finer grid lengths are measured on, in cm.</summary>
    public const double FineGridCm = 0.05;
    /// <summary>Farthest a point can lie from a view's middle, in cm.</summary>
    public const double ReachCm = 200.0;
    /// <summary>Most corners an outline can keep.</summary>
    public const int MaxPoints = 24;
    /// <summary>Most holes a part can have.</summary>
    public const int MaxHoles = 16;
    /// <summary>Longest a part can be, in cm.</summary>
    public const double MaxLengthCm = 200.0;
    /// <summary>Widest a part can be across the grain, in cm.</summary>
    public const double MaxAcrossCm = 60.0;
    /// <summary>Thinnest anywhere a part can be, in cm.</summary>
    public const double MinThicknessCm = 0.1;
    /// <summary>Passed to the thickness check for a part's thin tips, in cm.</summary>
    public const double ThinTipCm = 3.0;
    /// <summary>Least metal round a hole, in cm.</summary>
    public const double HoleWallCm = 0.3;
    /// <summary>Smallest and largest a hole can be across, in cm.</summary>
    public const double MinHoleCm = 0.5, MaxHoleCm = 10.0;
    /// <summary>A tang's pin hole across, in cm.</summary>
    public const double TangPinCm = 0.6;
    /// <summary>How close to a head's end a hole counts as one of its fastenings, in cm.</summary>
    public const double NearHeadEndCm = 15.0;
    /// <summary>The share of the starting top area below which a plate's thickness factor shrinks.</summary>
    private const double LeastPlateShare = 0.5;
    /// <summary>How many places along a bar its bending stiffness is sampled at.</summary>
    private const int BendingPlaces = 200;
    /// <summary>Sides of a round bar's end outline.</summary>
    private const int RoundSides = 16;
    /// <summary>Sides of a wheel's outline.</summary>
    private const int WheelSides = 24;
    /// <summary>Tolerance for rounding in the checks, in cm.</summary>
    private const double Slack = 0.01;
    /// <summary>What the pattern's code is written in: five bits a digit, and the upper half marks a continued group.</summary>
    private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-.";
    /// <summary>Longest a drawing's code is taken.</summary>
    private const int MaxKeyLength = 1024;
    /// <summary>How many steps make one unit of a coarse code.</summary>
    private const int FinePerGrid = 10;
    /// <summary>The largest step value a decoded point can have.</summary>
    private const int MaxSteps = 4000;
    /// <summary>
    /// One step is 1/20 cm, the 0.05 cm fine grid. Ten steps make the 0.5 cm coarse grid, and 4000
    /// steps make the 200 cm reach.
    /// </summary>
    private const double StepsPerCm = 20;

    /// <summary>
    /// Each outline's corners as alternating u, v step counts, in the order side, top, end. A
    /// view's value doubles as its index here.
    /// </summary>
    private readonly int[][] _steps;
    /// <summary>
    /// Centre and Across are the hole's u and v in its own view, in steps. Along is its size across
    /// in steps, at least one.
    /// </summary>
    private readonly (OutlineView View, HoleShape Shape, int Centre, int Across, int Along)[] _holes;

    /// <summary>
    /// Only Of and Decode build a drawing, and both are reached only after the shape is known to
    /// have a design, so Shape.Design is never null on an instance.
    /// </summary>
    private OutlinePattern(ShapeType shape, int[][] steps, (OutlineView, HoleShape, int, int, int)[] holes)
    {
        Shape = shape;
        _steps = steps;
        _holes = holes;
        Side = PointsOf(steps[0]);
        Top = PointsOf(steps[1]);
        End = PointsOf(steps[2]);
        Holes = holes.Select(h => new PartHole(h.Item1, new Vector2(Cm(h.Item3), Cm(h.Item4)), CmOf(h.Item5), h.Item2)).ToList();
    }

    public ShapeType Shape { get; }
    public IReadOnlyList<Vector2> Side { get; }
    public IReadOnlyList<Vector2> Top { get; }
    public IReadOnlyList<Vector2> End { get; }
    public IReadOnlyList<PartHole> Holes { get; }

    public IReadOnlyList<Vector2> this[OutlineView view] =>
        view switch { OutlineView.Side => Side, OutlineView.Top => Top, _ => End };

    private PartGeometry? _solid;
    /// <summary>
    /// A hole is cut at half its size, as a radius, and only the Round shape is cut round.
    /// </summary>
    public PartGeometry Solid => _solid ??= new PartGeometry(PtsOf(_steps[0]), PtsOf(_steps[1]), PtsOf(_steps[2]),
        _holes.Select(h => new HoleCut(h.View, CmOf(h.Centre), CmOf(h.Across), CmOf(h.Along) / 2, h.Shape == HoleShape.Round)).ToList());

    /// <summary>The part's worked ends, measured once.</summary>
    private IReadOnlyList<WorkingEnd>? _ends;
    public IReadOnlyList<WorkingEnd> WorkingEnds => _ends ??= EndMeasure.Of(Solid);

    /// <summary>The ratio of the shape's volume to its starting drawing's, which scales a drawing's volume to the material
    /// it takes.</summary>
    public double Calibration => Shape.VolumeM3 * 1_000_000 / Math.Max(1e-9, Starting(Shape).Solid.VolumeCm3);
    /// <summary>How much of this part there is, in cmÂ³.</summary>
    public double VolumeCm3 => Solid.VolumeCm3 * Calibration;
    public double VolumeM3 => VolumeCm3 / 1_000_000;

    /// <summary>The part's length, along the grain, in cm.</summary>
    public double LengthCm => Solid.Size.X;
    /// <summary>How far from its nose its mass centre is, in cm.</summary>
    public double BalanceCm => Solid.Centre.X - Solid.Min.X;
    /// <summary>Widest a part may be across: the set limit, or the starting drawing's own size across if that's larger.</summary>
    public double AcrossLimitCm { get { var s = Starting(Shape).Solid.Size; return Math.Max(MaxAcrossCm, Math.Max(s.Y, s.Z)); } }
    /// <summary>
    /// Plain whenever it writes the same body as the starting drawing, however it was built. Its
    /// Key is then the shape key alone.
    /// </summary>
    public bool IsPlain => Body == Starting(Shape).Body;

    /// <summary>Its full code: the shape's key alone for the shape's plain drawing, else the shape's key, the marker and the
    /// drawing's body.</summary>
    public string Key => IsPlain ? Shape.Key : Shape.Key + Marker + Body;
    private string? _body;
    private string Body => _body ??= Encode();

    /// <summary>Builds a drawing out of three outlines of points, and holes, in cm.</summary>
    public static OutlinePattern Of(ShapeType shape, IEnumerable<Vector2> side, IEnumerable<Vector2> top,
        IEnumerable<Vector2> end, IEnumerable<PartHole>? holes = null)
    {
        if (shape.Design is null) throw new ArgumentException($"The shape '{shape.Key}' can't be drawn.", nameof(shape));
        var holeSteps = (holes ?? Array.Empty<PartHole>()).Select(h =>
            (h.View, h.Shape, Steps(h.Centre.X), Steps(h.Centre.Y), Math.Max(1, Steps(h.SizeCm)))).ToArray();
        return new OutlinePattern(shape, [Ints(side), Ints(top), Ints(end)], holeSteps);
    }

    /// <summary>The shape's drawing at its plain pattern, made once per shape.</summary>
    public static OutlinePattern? Starting(ShapeType shape) =>
        shape.Design is null ? null : Starts.GetValue(shape, static s => Convert(Pattern.Plain(s)));

    /// <summary>The drawing of any pattern: a plain one is its shape's starting drawing.</summary>
    public static OutlinePattern From(Pattern pattern) => pattern.IsPlain ? Starting(pattern.Shape)! : Convert(pattern);

    /// <summary>A wheel's drawing: a disc of the given diameter and width, with the design's axle hole.</summary>
    public static OutlinePattern Wheel(ShapeType shape, double acrossCm, double widthCm)
    {
        var d = shape.Design;
        if (d is null || d.FamilyKind != PatternFamily.Wheel)
            throw new ArgumentException($"The shape '{shape.Key}' isn't a wheel.", nameof(shape));
        // A wheel drawn here gets only the design's axle hole.
        return Drawn(shape, Disc(acrossCm / 2, widthCm, d.HoleCm));
    }

    /// <summary>A drawing from its code, if it can be made. Null if that isn't a drawing.</summary>
    public static OutlinePattern? Parse(string key, Func<string, ShapeType?> shapes)
    {
        var pattern = Read(key, shapes);
        // A code that reads but fails the checks is refused too.
        return pattern is null || pattern.Check() is not null ? null : pattern;
    }

    /// <summary>A drawing from its code, kept as it is, unchecked. Null if that isn't a drawing.</summary>
    public static OutlinePattern? Read(string key, Func<string, ShapeType?> shapes)
    {
        // The length is checked before any parsing, which bounds the work one code can cause.
        if (key.Length > MaxKeyLength) return null;
        var i = key.IndexOf(Marker);
        // With no marker the key is a shape's key alone, standing for that shape's starting
        // drawing.
        if (i < 0) return shapes(key) is { Design: not null } s ? Starting(s) : null;
        var shape = shapes(key[..i]);
        if (shape is not { Design: not null }) return null;
        var pattern = Decode(shape, key[(i + 1)..]);
        // Only the exact code this drawing would write for itself is taken, because re-encoding
        // must give back the key unchanged. A plain drawing written out with a marker is refused,
        // and so is a fine code whose values all lie on the coarse grid.
        return pattern is { Key: var k } && k == key ? pattern : null;
    }

    /// <summary>What's wrong with the drawing, or null if it can be made.</summary>
    public string? Check() => (_problem ??= new StrongBox<string?>(Problem())).Value;

    /// <summary>What the part fits, as a phrase, or null.</summary>
    public string? FitText => (_fit ??= new StrongBox<string?>(Fit())).Value;
    /// <summary>
    /// Boxed so a null answer is cached too: no box means not yet worked out, and a box holding
    /// null means nothing wrong or no fit.
    /// </summary>
    private StrongBox<string?>? _problem;
    private StrongBox<string?>? _fit;

    /// <summary>The part's measured holes, ends and fittings, worked once per drawing.</summary>
    private PartFit? _fittings;
    public PartFit Fittings => _fittings ??= MeasureFittings();

    public double MassKg(double densityKgM3) => VolumeM3 * densityKgM3;

    /// <summary>The part's holding in relation to its shape's starting drawing, each direction's own.</summary>
    public double ThicknessFactor => Factors.Thickness;
    public double LoadFactor => Factors.Load;
    public double RollFactor => Factors.Roll;
    /// <summary>
    /// Worked out once. Families other than plate, bar and wheel keep every factor at 1.
    /// </summary>
    private (double Thickness, double Load, double Roll) Factors =>
        _factors ??= Shape.Design?.FamilyKind switch
        {
            PatternFamily.Plate => (PlateFactor(), 1.0, 1.0),
            PatternFamily.Bar => (1.0, BarFactor(), 1.0),
            PatternFamily.Wheel => (1.0, WheelFactor(), RollOf()),
            _ => (1.0, 1.0, 1.0),
        };
    private (double Thickness, double Load, double Roll)? _factors;

    private string? Problem()
    {
        foreach (var view in Views)
        {
            var steps = _steps[(int)view];
            // There are two ints per point, so fewer than six means fewer than three corners.
            if (steps.Length < 6) return "An outline keeps at least three points.";
            if (steps.Length > 2 * MaxPoints) return $"An outline can have at most {MaxPoints} points.";
            if (!IsSimple(steps)) return "The outline " + NameOf(view) + " crosses itself.";
        }
        if (_holes.Length > MaxHoles) return $"A part can have at most {MaxHoles} holes.";
        // The 1e-9 lets a size rounded from steps sit exactly on either limit.
        if (Holes.Any(h => h.SizeCm is < MinHoleCm - 1e-9 or > MaxHoleCm + 1e-9)) return "A hole is 0.5 to 10 cm across.";
        // The solid is built only after every outline has 3 to 24 corners and doesn't cross
        // itself.
        var solid = Solid;
        if (solid.VolumeCm3 <= 1e-6) return "The three views don't meet: nothing of the part is left.";
        if (solid.Size.X > MaxLengthCm + Slack) return "A part can be at most 2 m long.";
        var across = AcrossLimitCm;
        if (Math.Max(solid.Size.Y, solid.Size.Z) > across + Slack) return $"A part can be at most {across:0} cm across.";
        if (Views.Any(v => !Polygons.HasRoom(PtsOf(_steps[(int)v]), 0.04)) || !solid.KeepsThickness(MinThicknessCm - Slack, ThinTipCm))
            return "Nothing can be thinner than 1 mm.";
        if (!solid.IsOnePiece()) return "A part can't be in pieces.";
        // Each hole's walls are tested, and each pair of holes once, by looking only at the holes
        // after it.
        if (_holes.Select((h, i) => new { Hole = Holes[i], i }).Any(c =>
                !HasWalls(solid, c.Hole) || Holes.Skip(c.i + 1).Any(other => TooClose(solid, c.Hole, other))))
            return "A hole needs 3 mm of material all round it.";
        return null;
    }

    /// <summary>The part's holes, ends and fittings, measured on its solid.</summary>
    private PartFit MeasureFittings()
    {
        var solid = Solid;
        var eye = Holes.Where(h => h.View == OutlineView.Top).MaxBy(h => h.SizeCm);
        // The tang hole is the side-view hole nearest either end.
        var tang = Holes.Where(h => h.View == OutlineView.Side).MinBy(h => Math.Min(h.Centre.X - solid.XLo, solid.XHi - h.Centre.X))?.SizeCm;
        // An empty part gets no nose, cap hole or eye depth, since no section can be taken.
        if (solid.VolumeCm3 <= 1e-6) return new(eye?.SizeCm, tang, 0, null, Knapping.IsKnapped(Shape));
        var end = solid.XHi;
        // Taken 0.001 cm inside the far end rather than on it.
        double noseAcross = solid.SectionAt(end - 0.001).Height;
        // End-view holes don't count, and only holes within 15 cm of the far end are considered.
        // The nearest one wins.
        var capHole = Holes.Where(h => h.View != OutlineView.End && end - h.Centre.X <= NearHeadEndCm)
            .MinBy(h => end - h.Centre.X)?.SizeCm;
        var seated = new PartFit(eye?.SizeCm, tang, noseAcross, capHole, Knapping.IsKnapped(Shape))
        {
            EyeDepthCm = eye is not null ? solid.SectionAt(eye.Centre.X).Height : 0,
            TangCm = Shape.Design?.FamilyKind == PatternFamily.Blade ? TangCm() : null,
            AcrossFromEndCm = Shape.Design?.FamilyKind == PatternFamily.Bar ? AcrossFromEnd(solid) : [],
        };
        return seated;
    }

    /// <summary>The greatest height across the part within each step of the thinnest wall back from its end.</summary>
    private static double[] AcrossFromEnd(PartGeometry solid)
    {
        // One slot per 0.1 cm back from the far end, over at most 60 cm. A 12 cm part gets 120
        // steps and 121 slots.
        var slices = Math.Min(solid.Size.X, MaxAcrossCm) / MinThicknessCm;
        var steps = (int)Math.Ceiling(slices);
        var narrowest = new double[steps + 1];
        foreach (var (at, height) in solid.AcrossSlices)
        {
            // The 1e-9 keeps a slice on a step boundary from rounding up into the next step.
            // Slices past the last slot are dropped.
            var step = Math.Max(0, (int)Math.Ceiling((solid.XHi - at) / MinThicknessCm - 1e-9));
            if (step <= steps) narrowest[step] = Math.Max(narrowest[step], height);
        }
        // A running maximum, so each slot holds the greatest height within that distance of the
        // end.
        for (var s = 1; s <= steps; s++) narrowest[s] = Math.Max(narrowest[s], narrowest[s - 1]);
        return narrowest;
    }

    private string? Fit()
    {
        var solid = Solid;
        if (solid.VolumeCm3 <= 1e-6) return null;
        switch (Shape.Design!.FamilyKind)
        {
            case PatternFamily.Head:
            {
                var eye = Holes.Where(h => h.View == OutlineView.Top).MaxBy(h => h.SizeCm);
                return eye is not null
                    ? FormattableString.Invariant($"{(eye.Shape == HoleShape.Square ? "a square eye" : "an eye")} {eye.SizeCm:0.#} cm across, for a haft or handle that thick at its head end")
                    : null;
            }
            case PatternFamily.Bar:
            {
                var end = solid.XHi;
                double noseAcross = solid.SectionAt(end - 0.001).Height;
                // The pin hole is the side or top hole nearest the far end, at any distance.
                var hole = Holes.Where(h => h.View != OutlineView.End).MinBy(h => end - h.Centre.X);
                // Invariant formatting keeps a dot as the decimal point in every culture. A 0.6 cm
                // pin reads as 6 mm.
                return FormattableString.Invariant($"{noseAcross:0.#} cm thick at its head end")
                    + (hole is not null ? FormattableString.Invariant($", with a {hole.SizeCm * 10:0} mm pin hole") : "");
            }
            case PatternFamily.Blade:
            {
                var tang = TangCm();
                return tang is not null ? FormattableString.Invariant($"a tang {tang.Value:0.#} cm long, pinned into its handle") : null;
            }
            case PatternFamily.Wheel:
            {
                var middle = new Vector2(solid.Centre.X, solid.Centre.Y);
                // The axle hole is the side-view hole nearest the solid's centre in that view.
                var hole = Holes.Where(h => h.View == OutlineView.Side).MinBy(h => Vector2.Distance(h.Centre, middle));
                return hole is not null ? FormattableString.Invariant($"an axle hole {hole.SizeCm:0.#} cm across") : null;
            }
            default:
                return null;
        }
    }

    /// <summary>How far, in fine steps, the side view runs from a blade's pin hole before it's half as wide again as at the
    /// pin: the tang's length. Null without a pin hole or such a widening.</summary>
    private double? TangCm()
    {
        var solid = Solid;
        var pin = Holes.Where(h => h.View == OutlineView.Side).MinBy(h => Math.Min(h.Centre.X - solid.XLo, solid.XHi - h.Centre.X));
        if (pin is null) return null;
        var side = solid.SideOutline;
        // The tang is measured from whichever end the pin lies nearer.
        var fromLeft = pin.Centre.X - solid.XLo <= solid.XHi - pin.Centre.X;
        double Across(double x)
        {
            var spans = Polygons.SpansAt(side, x);
            // Width runs from the lowest edge to the highest, so gaps between spans count as
            // width.
            return spans is { Count: > 0 } ? spans[^1].Hi - spans[0].Lo : 0;
        }
        double own = Across(pin.Centre.X);
        int steps = (int)Math.Floor(solid.Size.X / FineGridCm);
        for (int s = 0; s < steps; s++)
        {
            // Samples sit at the middle of each 0.05 cm step, walking inward from that end. Places
            // up to the pin are skipped.
            var at = fromLeft ? solid.XLo + (s + 0.5) * FineGridCm : solid.XHi - (s + 0.5) * FineGridCm;
            if (fromLeft ? at <= pin.Centre.X : at >= pin.Centre.X) continue;
            // Counted from the part's end, not from the pin. With a pin 1.2 cm wide, the first
            // place 1.8 cm wide at step 60 gives 3 cm.
            if (Across(at) >= 1.5 * own) return s * FineGridCm;
        }
        return null;
    }

    /// <summary>The part's moment of inertia about an axis through a pivot, in kg·m².</summary>
    public double InertiaKgM2(double densityKgM3, Vector3 pivotCm, Vector3 axis) =>
        Solid.SecondMomentCm5(pivotCm, axis) * Calibration * densityKgM3 * 1e-10;

    /// <summary>A plate is as its thickness against its starting drawing's, shrinking once its top area falls below a share
    /// of the start's.</summary>
    private double PlateFactor()
    {
        var start = Starting(Shape)!;
        var factor = PlateCm() / Math.Max(1e-9, start.PlateCm());
        var across = Solid.TopAreaCm2 / Math.Max(1e-9, start.Solid.TopAreaCm2);
        // Capped at the factor at the thickest allowed Tk, then scaled once the top area drops
        // below half the start's. At 30 % of the start's area, the factor is multiplied by 0.6.
        return Math.Min(factor, Largest(p => p.ThicknessFactor, "Tk")) * Math.Min(1, across / LeastPlateShare);
    }

    /// <summary>A plate's thickness: the lesser of its end outline's width as a strip of that area and perimeter, and its
    /// volume over its top area.</summary>
    private double PlateCm()
    {
        var end = PtsOf(_steps[2]);
        var area = Math.Abs(Polygons.SignedArea(end));
        var perimeter = Enumerable.Range(0, end.Length).Sum(i =>
            Math.Sqrt(Math.Pow(end[i].U - end[(i + 1) % end.Length].U, 2) + Math.Pow(end[i].V - end[(i + 1) % end.Length].V, 2)));
        // This is the thickness t of a rectangle with this perimeter P and area A: t = (P − √(P² −
        // 16A)) / 4. A 10 × 1 strip gives P = 22, A = 10, t = (22 − 18) / 4 = 1. A near-round
        // outline has P² under 16A (a circle's is 4πA), and then t is P/4.
        var strip = (perimeter - Math.Sqrt(Math.Max(0, perimeter * perimeter - 16 * area))) / 4;
        // A zero top area gives 0 here, and so 0 overall.
        return Math.Min(strip, Solid.TopAreaCm2 > 0 ? Solid.VolumeCm3 / Solid.TopAreaCm2 : 0);
    }

    /// <summary>A bar is by the least stiffness across the way it bends, against its starting drawing's, shrinking once it's
    /// shorter than its shape's shortest length.</summary>
    private double BarFactor()
    {
        // The least length the shape's L may take. A 20 cm bar whose L starts at 40 is scaled by
        // 0.5.
        var ending = Pattern.Plain(Shape).LimitsOf("L").Min;
        var factor = LeastBendingCm3() / Math.Max(1e-9, Starting(Shape)!.LeastBendingCm3());
        // Capped at the factor the plain pattern reaches with D and W at their largest.
        return Math.Min(factor, Largest(p => p.LoadFactor, "D", "W")) * Math.Min(1, LengthCm / ending);
    }

    private double LeastBendingCm3()
    {
        var solid = Solid;
        // Bars longer than 6 cm skip 3 cm at each end.
        var (from, to) = solid.XHi - solid.XLo > 6 ? (solid.XLo + 3, solid.XHi - 3) : (solid.XLo, solid.XHi);
        // Even indices are u coordinates. Every side and top corner is sampled, and so are each
        // side or top hole's two edges and middle, where the section changes.
        var across = _steps[0].Where((_, i) => i % 2 == 0).Concat(_steps[1].Where((_, i) => i % 2 == 0)).Select(CmOf)
            .Concat(_holes.Where(h => h.View != OutlineView.End)
                .SelectMany(h => new[] { CmOf(h.Centre - h.Along / 2), CmOf(h.Centre), CmOf(h.Centre + h.Along / 2) }));
        // Adds 201 evenly spaced places to the ones above, keeping only those within the range.
        var steps = Enumerable.Range(0, OutlinePattern.BendingPlaces + 1).Select(i => from + (to - from) * i / (double)OutlinePattern.BendingPlaces)
            .Concat(across).Where(x => x >= from && x <= to);
        var worst = double.PositiveInfinity;
        foreach (var x in steps)
        {
            var section = solid.SectionAt(x);
            var moments = section.Moments;
            // An empty section anywhere means no stiffness at all.
            if (section.IsEmpty || moments.A <= 1e-12) return 0;
            var vCentre = moments.V / moments.A;
            var span = Math.Max(section.MaxV - vCentre, vCentre - section.MinV);
            // Takes the second moment about the section's centroid, VV − A·v̄², over the farthest
            // fibre's distance. A section 4 cm high and 2 cm wide gives (32/3) / 2 ≈ 5.33 cm³.
            worst = Math.Min(worst, span > 0 ? (moments.VV - moments.A * vCentre * vCentre) / span : 0);
        }
        return double.IsFinite(worst) ? worst : 0;
    }

    private double WheelFactor()
    {
        var start = Starting(Shape)!;
        var range = Pattern.Plain(Shape).LimitsOf("Dm");
        // The face share's ratio is capped at 1, so extra face never raises the factor but losing
        // face lowers it. The result is capped by the largest Wd and scaled down below the least
        // Dm.
        var width = WheelWidthCm / Math.Max(1e-9, start.WheelWidthCm);
        var face = FaceShare() / Math.Max(1e-9, start.FaceShare());
        return Math.Min(width * Math.Min(1, face), Largest(p => p.LoadFactor, "Wd"))
            * Math.Min(1, WheelAcrossCm / range.Min);
    }

    /// <summary>How a wheel rolls against its starting one: the square root of the starting diameter over its own, held to
    /// the range its diameter sweeps.</summary>
    private double RollOf()
    {
        var range = Pattern.Plain(Shape).LimitsOf("Dm");
        // A diameter outside the Dm range counts as the nearer end of it. A start of 60 cm and an
        // own diameter of 90 cm within range gives √(60/90) ≈ 0.82.
        return Math.Sqrt(Starting(Shape)!.WheelAcrossCm / Math.Clamp(WheelAcrossCm, range.Min, range.Max));
    }
    /// <summary>
    /// The lesser of the solid's x and y extents, the plane a wheel's side view lies in.
    /// </summary>
    public double WheelAcrossCm => Math.Min(Solid.Size.X, Solid.Size.Y);
    /// <summary>
    /// Volume over side area, the width a solid disc with that face would have.
    /// </summary>
    public double WheelWidthCm => Solid.SideAreaCm2 > 0 ? Solid.VolumeCm3 / Solid.SideAreaCm2 : 0;
    /// <summary>
    /// Compared with a full disc of that diameter. The 24-sided outline alone keeps this a little
    /// under 1, and holes bring it lower.
    /// </summary>
    private double FaceShare() => Solid.SideAreaCm2 / Math.Max(1e-9, Math.PI * WheelAcrossCm * WheelAcrossCm / 4);

    /// <summary>A factor of the shape's plain pattern with the given dimensions set to the most their ranges allow.</summary>
    private double Largest(Func<Pattern, double> factor, params string[] dimensions)
    {
        var at = Pattern.Plain(Shape);
        foreach (var d in dimensions) at = at.With(d, at.LimitsOf(d).Max);
        return factor(at);
    }

    private static string NameOf(OutlineView view) => view switch
    {
        OutlineView.Side => "from the side",
        OutlineView.Top => "from above",
        _ => "from the end",
    };

    /// <summary>Cm from a step count, and the step count nearest a number of cm, held to the reach.</summary>
    private static int Steps(double cm) => (int)double.Round(double.Clamp(cm, -ReachCm, ReachCm) * StepsPerCm, MidpointRounding.AwayFromZero);
    /// <summary>
    /// The public points are floats, while the solid works in doubles from the same steps.
    /// </summary>
    private static float Cm(int steps) => (float)CmOf(steps);
    private static double CmOf(int steps) => steps / StepsPerCm;
    private static double Snapped(double cm) => CmOf(Steps(cm));

    private static int[] Ints(IEnumerable<Vector2> points)
    {
        var steps = new List<int>();
        foreach (var p in points) { steps.Add(Steps(p.X)); steps.Add(Steps(p.Y)); }
        return steps.ToArray();
    }

    private static List<Vector2> PointsOf(int[] steps) => Enumerable.Range(0, steps.Length / 2)
        .Select(i => new Vector2(Cm(steps[2 * i]), Cm(steps[2 * i + 1]))).ToList();
    private static Pt[] PtsOf(int[] steps) => Enumerable.Range(0, steps.Length / 2)
        .Select(i => new Pt(CmOf(steps[2 * i]), CmOf(steps[2 * i + 1]))).ToArray();

    /// <summary>Whether an outline's edges touch only where consecutive ones meet: not even a shared point between two edges
    /// or a repeated corner.</summary>
    private static bool IsSimple(int[] steps)
    {
        var p = Enumerable.Range(0, steps.Length / 2).Select(i => ((long)steps[2 * i], (long)steps[2 * i + 1])).ToArray();
        var n = p.Length;
        // A repeated corner anywhere fails, even between edges the loop below doesn't compare.
        if (p.Distinct().Count() != n) return false;
        // Adjacent edges share a corner and are skipped: j starts two past i, and the last edge
        // isn't tested against the first. Any other shared point, even a touch, fails.
        for (var i = 0; i < n; i++)
            for (var j = i + 2; j < n; j++)
                if ((j + 1) % n != i && CrossOnSegments(p[i], p[(i + 1) % n], p[j], p[(j + 1) % n])) return false;
        return true;
    }

    /// <summary>Whether the metal a hole's wall needs lies all round it in its own view: a round hole sampled at 48 points,
    /// a square one along its four sides.</summary>
    private static bool HasWalls(PartGeometry solid, PartHole hole)
    {
        // The sample ring lies 3 mm past the rim, less 0.01 for rounding, so a 1 cm hole is
        // sampled 0.79 cm from its centre.
        double a = hole.Centre.X, b = hole.Centre.Y, reach = hole.SizeCm / 2 + HoleWallCm - 0.01;
        var sample = hole.Shape == HoleShape.Round
            ? Enumerable.Range(0, 48).Select(i => (a + reach * Math.Cos(i * Math.PI / 24), b + reach * Math.Sin(i * Math.PI / 24)))
            : Enumerable.Range(0, 48).Select(i => { int e = i / 12; double f = i % 12 / 6.0 - 1;
                return e switch { 0 => (a + f * reach, b - reach), 1 => (a + reach, b + f * reach),
                    2 => (a - f * reach, b + reach), _ => (a - reach, b - f * reach) }; });
        // The centre must be covered as well as the ring.
        return solid.Covers(hole.View, a, b) && sample.All(p => solid.Covers(hole.View, p.Item1, p.Item2));
    }

    /// <summary>Whether two holes are too close together: in the same view by the gap between their rims, in different views
    /// by whether they meet along the axis the views share where the part holds both.</summary>
    private static bool TooClose(PartGeometry solid, PartHole one, PartHole two)
    {
        var oneReach = one.SizeCm / 2;
        var twoReach = two.SizeCm / 2;
        // Two round 1 cm holes in the same view need centres at least 1.29 cm apart.
        var reach = oneReach + twoReach + HoleWallCm - 0.01;
        double du = one.Centre.X, dv = one.Centre.Y, aw = two.Centre.X, bw = two.Centre.Y;
        if (one.View == two.View)
        {
            var distU = Math.Abs(du - aw);
            var distancev = Math.Abs(dv - bw);
            if (one.Shape == HoleShape.Round && two.Shape == HoleShape.Round)
                return Math.Sqrt(distU * distU + distancev * distancev) < reach;
            if (one.Shape == HoleShape.Square && two.Shape == HoleShape.Square)
                return Math.Max(distU, distancev) < reach;
            // A square and a round hole: the gap from the square's edges to the round hole's centre.
            var half = one.Shape == HoleShape.Square ? oneReach : twoReach;
            // The half-width comes from whichever hole is square and the reach from the round one.
            return Gaps(half, distU, distancev) < (one.Shape == HoleShape.Round ? oneReach : twoReach) + HoleWallCm - 0.01;
        }
        (OutlineView View, double U, double V) low, high;
        // Ordered by view, so the switch below always sees side before top before end.
        if (one.View < two.View) { low = (one.View, du, dv); high = (two.View, aw, bw); }
        else { low = (two.View, aw, bw); high = (one.View, du, dv); }
        // The views map as side (x, y), top (x, z), end (z, y). The shared coordinate is compared,
        // and the meeting point takes its average, with the other two coordinates taken from each
        // view.
        var (shared, other, x, y, z) = (low.View, high.View) switch
        {
            (OutlineView.Side, OutlineView.Top) => (low.U, high.U, (low.U + high.U) / 2, low.V, high.V),
            (OutlineView.Side, _) => (low.V, high.V, low.U, (low.V + high.V) / 2, high.U),
            _ => (low.V, high.U, low.U, high.V, (low.V + high.U) / 2),
        };
        // Holes in different views clash only where the part has material at their meeting point.
        return Math.Abs(shared - other) < reach && solid.Holds(x, y, z);
    }

    /// <summary>The orientation: whether c is left of a→b.</summary>
    internal static long Cross((long X, long Y) a, (long X, long Y) b, (long X, long Y) c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>Whether p lies within segment ab (when all three are collinear).</summary>
    internal static bool OnSegment((long X, long Y) a, (long X, long Y) b, (long X, long Y) p) =>
        Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X) && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);

    /// <summary>Whether two segments share a point.</summary>
    internal static bool CrossOnSegments((long X, long Y) a, (long X, long Y) b, (long X, long Y) c, (long X, long Y) d)
    {
        var d1 = Math.Sign(Cross(a, b, c));
        var d2 = Math.Sign(Cross(a, b, d));
        var d3 = Math.Sign(Cross(c, d, a));
        var d4 = Math.Sign(Cross(c, d, b));
        // Collinear contact counts, so an endpoint lying on the other segment is a crossing.
        return (d1 * d2 < 0 && d3 * d4 < 0)
            || (d1 == 0 && OnSegment(a, b, c)) || (d2 == 0 && OnSegment(a, b, d))
            || (d3 == 0 && OnSegment(c, d, a)) || (d4 == 0 && OnSegment(c, d, b));
    }

    /// <summary>How far a point at the given offsets lies from a square of the given half-width.</summary>
    internal static double Gaps(double half, double du, double dv)
    {
        // Offsets are measured from the square's centre. Lying within the square along an axis
        // counts as no gap on that axis.
        var a = Math.Max(0, du - half);
        var b = Math.Max(0, dv - half);
        return Math.Sqrt(a * a + b * b);
    }

    /// <summary>The drawing's code: its unit, each outline's points as steps from the one before, then the holes.</summary>
    private string Encode()
    {
        var values = _steps.SelectMany(s => s).Concat(_holes.SelectMany(h => new[] { h.Centre, h.Across, h.Along }));
        // The coarse unit is used only when every point and hole value is a multiple of ten steps.
        // One off-grid value puts the whole code in single steps.
        var unit = values.All(n => n % FinePerGrid == 0) ? FinePerGrid : 1;
        var body = new System.Text.StringBuilder();
        body.Append(Digits[unit == FinePerGrid ? 0 : 1]);
        foreach (var steps in _steps)
        {
            Put(body, steps.Length / 2);
            int x = 0, y = 0;
            for (var i = 0; i < steps.Length; i += 2)
            {
                // Each point goes out as its offset from the previous one in the chosen unit. The
                // division is exact, because the unit divides every value.
                PutSigned(body, steps[i] / unit - x); PutSigned(body, steps[i + 1] / unit - y);
                x = steps[i] / unit; y = steps[i + 1] / unit;
            }
        }
        Put(body, _holes.Length);
        foreach (var (view, shape, centre, across, along) in _holes)
        {
            // Read back as view = group / 2 and shape = group % 2.
            Put(body, (int)view * 2 + (int)shape);
            PutSigned(body, centre / unit); PutSigned(body, across / unit); Put(body, along / unit);
        }
        return body.ToString();
    }

    /// <summary>Writes a value in groups of five bits, least first, each but the last marked as continued.</summary>
    private static void Put(System.Text.StringBuilder body, int value)
    {
        // Each digit holds five bits, least first. A digit from the upper half of the table (32 or
        // more) means another follows. For example, 37 is written as the digit for 5|32, then the
        // digit for 1.
        do { var g = value & 31; value >>= 5; body.Append(Digits[value > 0 ? g | 32 : g]); } while (value > 0);
    }

    /// <summary>
    /// Zigzag, so small steps of either sign stay one digit long: 0→0, −1→1, 1→2, −3→5.
    /// </summary>
    private static void PutSigned(System.Text.StringBuilder body, int value) => Put(body, value >= 0 ? value * 2 : -value * 2 - 1);

    private static OutlinePattern? Decode(ShapeType shape, string body)
    {
        int at = 0;
        long? Group()
        {
            long g = 0;
            // Reads at most five digits, 25 bits. A sixth continued digit, a character outside the
            // table or running out of body gives null.
            for (var b = 0; b < 25; b += 5)
            {
                int d = at < body.Length ? Digits.IndexOf(body[at++]) : -1;
                if (d < 0) return null;
                g |= (long)(d & 31) << b;
                if (d < 32) return g;
            }
            return null;
        }
        // Undoes the zigzag: an even group g gives g/2 and an odd one gives −(g+1)/2, so 5 gives
        // −3.
        long? Signed() => Group() is { } g ? (g & 1) == 0 ? g / 2 : -((g + 1) / 2) : null;
        int unit;
        {
            var first = Group();
            // The first digit names the unit: 0 for coarse codes counting in tens of steps (0.5
            // cm), 1 for fine codes in single steps (0.05 cm). Anything else isn't a drawing.
            unit = first == 0 ? FinePerGrid : first == 1 ? 1 : 0;
            if (unit == 0) return null;
        }
        // Refuses any position past 4000 steps, the 200 cm reach. A coarse value is scaled by ten
        // first, so 401 in a coarse code fails.
        int? Cm(long value) => Math.Abs(value * unit) > MaxSteps ? null : (int)(value * unit);
        var steps = new int[3][];
        for (var v = 0; v < steps.Length; v++)
        {
            if (Group() is not { } count || count > OutlinePattern.MaxPoints) return null;
            steps[v] = new int[2 * count];
            long x = 0, y = 0;
            for (var i = 0; i < count; i++)
            {
                // Points are kept as offsets from the one before, the first from (0, 0), so x and
                // y run as totals.
                if (Signed() is not { } du || Signed() is not { } dv || Cm(x += du) is not { } px || Cm(y += dv) is not { } py) return null;
                steps[v][2 * i] = px; steps[v][2 * i + 1] = py;
            }
        }
        if (Group() is not { } holeCount || holeCount > OutlinePattern.MaxHoles) return null;
        var holes = new (OutlineView, HoleShape, int, int, int)[holeCount];
        for (var i = 0; i < holeCount; i++)
        {
            // A hole's view and shape share one group as view × 2 + shape, so 0 to 5 covers three
            // views and two shapes.
            if (Group() is not { } axis || axis > 5) return null;
            if (Signed() is not { } centre || Signed() is not { } across || Group() is not { } along
                || Cm(centre) is not { } c || Cm(across) is not { } a || Cm(along) is not { } l || l < 1) return null;
            holes[i] = ((OutlineView)(axis / 2), (HoleShape)(axis % 2), c, a, (int)l);
        }
        // Trailing characters make the whole code fail.
        return at == body.Length ? new OutlinePattern(shape, steps, holes) : null;
    }

    /// <summary>A drawing of the three views' outlines and their holes, from a pattern.</summary>
    private static OutlinePattern Convert(Pattern pattern)
    {
        var shape = pattern.Shape;
        var drawing = pattern.Family switch
        {
            PatternFamily.Head => HeadDrawing(pattern),
            PatternFamily.Bar => BarDrawing(pattern),
            PatternFamily.Blade => BladeDrawing(pattern),
            PatternFamily.Wheel => WheelDrawing(pattern),
            _ => PlateDrawing(pattern),
        };
        return Drawn(shape, drawing);
    }

    /// <summary>Puts a drawing up, with its side and top views and their holes centred along their length.</summary>
    private static OutlinePattern Drawn(ShapeType shape, Drawing drawing)
    {
        // The middle of the least and greatest length over side and top together. Shifting by it
        // centres the part's length on zero.
        var lengths = drawing.Side.Concat(drawing.Top).Select(p => p.Item1).ToList();
        double middle = (lengths.Min() + lengths.Max()) / 2;
        // End-view holes keep their place, as that view has no length. Holes built here are always
        // round.
        var holes = drawing.Holes.Select(h => new PartHole(h.View, new((float)(h.View == OutlineView.End ? h.Item2 : h.Item2 - middle), (float)h.Item3), h.Item4, HoleShape.Round));
        return Of(shape, Tidy(drawing.Side.Select(p => (p.Item1 - middle, p.Item2))), Tidy(drawing.Top.Select(p => (p.Item1 - middle, p.Item2))), Tidy(drawing.End), holes);
    }

    /// <summary>An outline drawing's points snapped to the grid, with repeated corners and the closing one dropped.</summary>
    private static List<Vector2> Tidy(IEnumerable<(double, double)> points)
    {
        var kept = new List<Vector2>();
        foreach (var p in points)
        {
            var step = new Vector2(Cm(Steps(p.Item1)), Cm(Steps(p.Item2)));
            // Consecutive repeats after snapping are dropped, and so is a last corner equal to the
            // first, since IsSimple refuses any repeated corner.
            if (kept.Count == 0 || kept[^1] != step) kept.Add(step);
        }
        while (kept.Count > 1 && kept[0] == kept[^1]) kept.RemoveAt(kept.Count - 1);
        return kept;
    }

    /// <summary>Two outlines joined around: the upper as it is, the lower reversed and mirrored.</summary>
    private static List<(double, double)> Around(List<(double, double)> upper, List<(double, double)> lower)
    {
        var around = new List<(double, double)>();
        around.AddRange(upper);
        // The lower outline is walked back with v negated, so passing one outline twice gives a
        // shape mirrored about v = 0.
        around.AddRange(lower.AsEnumerable().Reverse().Select(p => (p.Item1, -p.Item2)));
        return around;
    }

    /// <summary>A rectangle, corner by corner.</summary>
    private static List<(double, double)> Box(double u0, double u1, double v0, double v1) => new()
    {
        (u0, v0), (u1, v0), (u1, v1), (u0, v1),
    };

    /// <summary>A regular polygon about the middle, starting on the u axis.</summary>
    private static List<(double, double)> Circle(double radius, int sides) => Enumerable.Range(0, sides)
        .Select(i => (radius * Math.Cos(i * 2 * Math.PI / sides), radius * Math.Sin(i * 2 * Math.PI / sides))).ToList();

    /// <summary>A head's drawing at its pattern: its axis along u, its flanges shaping its side and top views and its end
    /// view, with an eye through its top at its middle.</summary>
    private static Drawing HeadDrawing(Pattern p)
    {
        var length = p["L"]; var thick = p["D"]; var flanges = (int)double.Round(p["F"]);
        // A flange widens the middle 30 % to 70 % of the length to 0.85 × D from the axis,
        // matching the end view's 1.7 × D/2 tip.
        var reach = 0.85 * thick; var d = thick / 2;
        List<(double, double)> Flank(bool flanged) => flanged
            ? [(0, p.BarThickness(0) / 2), (0.2 * length, p.BarThickness(0.2) / 2), (0.3 * length, reach), (0.7 * length, reach), (0.8 * length, p.BarThickness(0.8) / 2), (length, p.BarThickness(1) / 2)]
            : new List<(double, double)> { (0, p.BarThickness(0) / 2), (0.5 * length, thick / 2), (length, p.BarThickness(1) / 2) };
        (double, double) Nose(int i) => ((i % 2 == 0 ? 1.7 : 1.05) * d, i * Math.PI / flanges);
        // This is the end view. No flanges gives a square of side D, and one flange a point at 1.7
        // × D/2. Two or more give a star of 2F corners alternating 1.7 and 1.05 × D/2, so F = 3
        // has six.
        var side = flanges switch
        {
            0 => Box(-d, d, -d, d),
            1 => new List<(double, double)> { (-d, -d), (d, -d), (d, d), (0, 1.7 * d), (-d, d) },
            _ => Enumerable.Range(0, 2 * flanges).Select(Nose).Select(s => (s.Item1 * Math.Cos(s.Item2), s.Item1 * Math.Sin(s.Item2))).ToList(),
        };
        // The side's upper flank is flanged from one flange, its lower flank and both top flanks
        // only from two.
        return new Drawing(Around(Flank(flanges >= 1), Flank(flanges >= 2)), Around(Flank(flanges >= 2), Flank(flanges >= 2)),
            side, p.Design!.HoleCm > 0 ? [(OutlineView.Top, length / 2, 0, p.Design.HoleCm)] : []);
    }

    /// <summary>A bar's drawing at its pattern: its thickness down the side view, its width down the top view, its end a
    /// round or a rectangular section, and a pin hole near its far end where the design has one.</summary>
    private static Drawing BarDrawing(Pattern p)
    {
        var length = p["L"]; var thick = p["D"]; var wide = p["W"]; var round = p["R"] >= 0.5;
        // With S set, stations crowd the first 26 % of the length. Otherwise only the two ends are
        // sampled.
        var u = p["S"] > 0 ? new[] { 0, 0.04, 0.08, 0.12, 0.16, 0.2, 0.26, 1.0 } : new[] { 0.0, 1.0 };
        var side = u.Select(t => (t * length, p.BarThickness(t) / 2)).ToList();
        var top = u.Select(t => (t * length, Width(t) / 2)).ToList();
        // A flat bar's width keeps to its thickness in the ratio W : D.
        double Width(double t) => round ? p.BarThickness(t) : wide * p.BarThickness(t) / thick;
        // A rectangular end takes the greatest width and thickness along the bar.
        var end = round ? Circle(thick / 2, RoundSides) : Box(-u.Max(Width) / 2, u.Max(Width) / 2, -u.Max(p.BarThickness) / 2, u.Max(p.BarThickness) / 2);
        var holes = new List<(OutlineView, double, double, double)>();
        // The pin sits 4 cm from the far end, or a quarter length in on bars under 16 cm: a 10 cm
        // bar has it at 7.5.
        if (p.Design!.HoleCm > 0) holes.Add((OutlineView.Side, length - Math.Min(4, length / 4), 0, p.Design.HoleCm));
        return new Drawing(Around(side, side), Around(top, top), end, holes);
    }

    /// <summary>A blade's drawing at its pattern: its edges down the side view with its tang behind, its thickness tapering
    /// down the top view, its section at the end, and its pin and spine holes.</summary>
    private static Drawing BladeDrawing(Pattern p)
    {
        var design = p.Design!;
        var tang = design.TangCm; var single = design.Edges == 1;
        var thick = p["T"]; var length = p["L"];
        // Half the side of a square of the tang's area, so 1.44 cm² gives 0.6.
        var tangReach = Math.Sqrt(design.TangAreaCm2) / 2;
        var pointStart = p.PointStart;
        IEnumerable<double> sample = Math.Abs(p["C"]) > 1e-9 ? Enumerable.Range(0, 7).Select(k => k / 6.0) : [0, 1];
        // The point's start is always a station, kept once and in order.
        var steps = sample.Append(pointStart).Distinct().Order().ToList();
        // Rise and half-width are snapped separately, so both edges land on the grid.
        var upper = steps.Select(u => (u * length, Snapped(p.BladeRise(u)) + Snapped(p.BladeWidth(u) / 2))).ToList();
        var lower = steps.Select(u => (u * length, Snapped(p.BladeRise(u)) - Snapped(p.BladeWidth(u) / 2))).ToList();
        // The tang runs back from the blade's heel.
        var side = new List<(double, double)>();
        if (tang > 0) side.AddRange([(-tang, -tangReach), (-tang, tangReach), (0, tangReach)]);
        side.AddRange(upper);
        side.AddRange(lower.AsEnumerable().Reverse());
        if (tang > 0) side.Add((0, -tangReach));
        // A double edge thins to half at the point's start, then to nothing at the tip. A
        // thickness of 1 with the point starting at 0.8 gives 0.6 there.
        double Thickness(double u) => single ? p.BladeThickness(u)
            : u <= pointStart ? thick * (1 - 0.5 * u) : thick * (1 - 0.5 * pointStart) * (1 - u) / Math.Max(1e-9, 1 - pointStart);
        // Where the top view starts to narrow: for a single edge, worked from its bevel angle; for a double edge, its point.
        var tan = Math.Tan(p["B"] * Math.PI / 360);
        // For example, with L 20, a tangent of 0.1 and thickness 1: (4 − 1) / (4 − 0.3) ≈ 0.81.
        var bevelStart = single
            ? (2 * length * tan <= thick ? 0 : (2 * length * tan - thick) / (2 * length * tan - 0.3 * thick))
            : pointStart;
        var taper = new[] { 0, bevelStart, 1 }.Distinct().Select(u => (u * length, Thickness(u) / 2)).ToList();
        // A single-edged blade with a hole keeps a spine wide enough round it.
        var hole = single ? design.HoleCm : 0;
        // Keeps 3 mm of wall plus one fine step past the rim, so a 1 cm hole needs 0.85 cm.
        var spine = hole > 0 ? Math.Max(thick / 2, hole / 2 + HoleWallCm + FineGridCm) : thick / 2;
        if (spine > thick / 2 + 1e-9)
        {
            // The spine stays full over the hole plus 1 cm, then tapers back over the spine's
            // excess width.
            var collar = hole + 1;
            var shoulder = collar + spine - Thickness(collar / length) / 2;
            var widened = new List<(double, double)> { (0, spine), (collar, spine), (shoulder, Thickness(shoulder / length) / 2) };
            widened.AddRange(taper.Where(q => q.Item1 > shoulder));
            taper = widened;
        }
        var top = new List<(double, double)>();
        if (tang > 0) top.AddRange([(-tang, -tangReach), (-tang, tangReach), (0, tangReach)]);
        top.AddRange(Around(taper, taper));
        if (tang > 0) top.Add((0, -tangReach));
        var lowest = steps.Min(u => p.BladeRise(u) - p.BladeWidth(u) / 2);
        var highest = steps.Max(u => p.BladeRise(u) + p.BladeWidth(u) / 2);
        var half = thick / 2;
        var bevel = Math.Min(p.BevelWidth(thick), (highest - lowest) / 2);
        // A single edge's end is a box as wide as its spine. A double edge's is a diamond when the
        // bevels meet, else a hexagon.
        var end = single
            ? Box(-spine, spine, lowest, highest)
            : bevel >= (highest - lowest) / 2 - 1e-9
                ? new List<(double, double)> { (0, lowest), (half, (lowest + highest) / 2), (0, highest), (-half, (lowest + highest) / 2) }
                : new List<(double, double)> { (0, lowest), (half, lowest + bevel), (half, highest - bevel), (0, highest), (-half, highest - bevel), (-half, lowest + bevel) };
        var holes = new List<(OutlineView, double, double, double)>();
        if (tang > 0 && tangReach >= 0.59) holes.Add((OutlineView.Side, -tang / 2, 0, TangPinCm));
        // The hole's near rim sits 0.5 cm in from the heel, before centring.
        if (hole > 0) holes.Add((OutlineView.Top, hole / 2 + 0.5, 0, hole));
        return new Drawing(side, top, end, holes);
    }

    /// <summary>A plate's drawing at its pattern: its corners give its top view, and its thickness, bowed by its curve, its
    /// end view.</summary>
    private static Drawing PlateDrawing(Pattern p)
    {
        var corners = p.Corners.Select(c => ((double)c.X, (double)c.Y)).ToList();
        var thick = p["Tk"]; var curve = p["Cv"];
        var z0 = corners.Min(c => c.Item2); var z1 = corners.Max(c => c.Item2);
        var width = z1 - z0;
        // A parabola, highest at mid-width by Cv % of half the width and zero at both edges, so Cv
        // 10 over 20 cm rises 1 cm. It is lowered by half the thickness.
        double Slope(double z) => Snapped(curve / 100 * width / 2 * (1 - Math.Pow(2 * (z - (z0 + z1) / 2) / Math.Max(1e-9, width), 2)) - thick / 2);
        // A bowed plate is sampled at nine places across, a flat one at its two edges.
        var stripes = curve > 0 ? Enumerable.Range(0, 9).Select(i => z0 + width * i / 8).ToList() : [z0, z1];
        var upper = stripes.Select(z => (z, Slope(z) + thick)).ToList();
        var lower = stripes.Reverse<double>().Select(z => (z, Slope(z))).ToList();
        var faces = upper.Concat(lower).ToList();
        var sign = Box(corners.Min(c => c.Item1), corners.Max(c => c.Item1), faces.Min(q => q.Item2), faces.Max(q => q.Item2));
        return new Drawing(sign, corners, faces, []);
    }

    /// <summary>A wheel's drawing at its pattern: a disc with its axle hole, and a hole between each pair of spokes where
    /// there's room for one.</summary>
    private static Drawing WheelDrawing(Pattern p)
    {
        var diameter = p["Dm"]; var width = p["Wd"]; var radius = diameter / 2;
        var drawing = Disc(radius, width, p.Design!.HoleCm);
        // This is the disc's own list, so holes added below end up in the returned drawing.
        var holes = drawing.Holes;
        var spokes = (int)double.Round(p["Sp"]);
        if (spokes >= 1)
        {
            var hub = p["Hb"] / 2; var rim = radius - p["Rm"]; var spoke = 0.25 * width;
            // The sine of half a sector's angle, held to 1 for one spoke. At radius r, r × spread
            // is the distance to a spoke's centre line.
            var spread = Math.Sin(Math.Min(Math.PI / spokes, Math.PI / 2));
            // The radius between hub and rim with the most room clear of both and of the spokes either side.
            var (reach, span) = Enumerable.Range(0, 101).Select(i => hub + (rim - hub) * i / 100.0)
                .Select(r => (r, Math.Min(Math.Min(rim - r, r - hub), r * spread - spoke) - HoleWallCm))
                .MaxBy(c => c.Item2);
            // A span of 0.25 gives a 0.5 cm hole, the least allowed, so any less room adds no
            // holes.
            if (span >= 0.25)
                for (var i = 0; i < spokes; i++)
                {
                    // Centred in its own sector between two spokes.
                    var angle = (i + 0.5) * 2 * Math.PI / spokes;
                    holes.Add((OutlineView.Side, reach * Math.Cos(angle), reach * Math.Sin(angle), Math.Min(2 * span, MaxHoleCm)));
                }
        }
        return drawing;
    }

    /// <summary>A disc's drawing: round from the side, a rectangle from above and from the end, with a hole at its middle.</summary>
    private static Drawing Disc(double radius, double width, double holeCm) =>
        new(Circle(radius, WheelSides), Box(-radius, radius, -width / 2, width / 2), Box(-width / 2, width / 2, -radius, radius),
            [(OutlineView.Side, 0, 0, holeCm)]);

    private sealed record Drawing(List<(double, double)> Side, List<(double, double)> Top, List<(double, double)> End, List<(OutlineView View, double U, double V, double Diameter)> Holes);
}
