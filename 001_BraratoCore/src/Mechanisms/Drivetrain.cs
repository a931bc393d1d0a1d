using System.Numerics;
using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>
/// The park's linkage as one tree: belts and squared shafts joined into one assembly keyed by its
/// root co-moving set, with the ratio of every belt and run worked out in one walk from that root.
/// </summary>
public sealed class Drivetrain
{
    const double LeastRadiusM = 0.01;

    public IReadOnlyList<Mechanism> Belts { get; }
    public IReadOnlyList<AxleLine> Lines { get; }
    public IReadOnlyList<(MechanismPart Crank, AxleLine Line, MechanismPart Foot)> Cranks { get; }
    public IReadOnlyList<(MechanismPart Pawl, AxleLine Line, MechanismPart Foot)> Pawls { get; }
    public IReadOnlyList<(MechanismPart Wheel, AxleLine Line)> WaterWheels { get; }
    public IReadOnlyList<Hoist> Hoists { get; }
    public IReadOnlyList<MechanismPart> Parts { get; }
    public (Vector3, Vector3) Bounds { get; }

    public double Cap { get; private set; } = 1;
    internal List<Joint> Joints { get; } = [];
    internal double[] LineRatio { get; private set; } = [];
    internal double[] BeltRatio { get; private set; } = [];
    internal int[] LineParent { get; private set; } = [];
    internal int[] BeltParent { get; private set; } = [];
    internal List<int>[] LineChildren { get; private set; } = [];
    internal List<int>[] BeltChildren { get; private set; } = [];
    internal double[] LineCap { get; private set; } = [];
    internal double[] BeltCap { get; private set; } = [];
    internal double[] LineRimCap { get; private set; } = [];
    internal double[] BeltRimCap { get; private set; } = [];

    /// <summary>
    /// Every assembly among the given parts: each turning part not yet met starts a walk, taken
    /// in position order.
    /// </summary>
    public static IReadOnlyList<Drivetrain> AssembleAll(
        IEnumerable<MechanismPart> parts,
        IEnumerable<Belt> belts,
        Func<BlockPos, MechanismPart?> partAt,
        Func<BlockPos, Belt?> beltOn,
        Func<BlockPos, Rope?>? ropeOn = null)
    {
        // Only belts whose id is in this set are joined into assemblies.
        var ids = belts.Select(b => b.Id).ToHashSet();
        var met = new HashSet<BlockPos>();
        var assemblies = new List<Drivetrain>();
        foreach (var part in parts.Where(p => MechanismParts.Turns(p.Kind))
                                  .OrderBy(p => p.Position.X).ThenBy(p => p.Position.Y).ThenBy(p => p.Position.Z))
        {
            // Skips parts already taken by an earlier walk, and parts that are not what partAt
            // gives at their own position.
            if (met.Contains(part.Position) || partAt(part.Position) != part) continue;
            assemblies.Add(Walk(part, ids, met, partAt, beltOn, ropeOn));
        }
        return assemblies;
    }

    /// <summary>
    /// A mechanism's own crossings, gathered rather than walked: each of its wheels is a line of
    /// its own, and its cranks and pawls are the ones it carries.
    /// </summary>
    public static Drivetrain Of(Mechanism mechanism)
    {
        // Each distinct wheel is a line of its own, so a wheel listed twice still gives one line.
        var lines = mechanism.Wheels.Distinct()
            .Select(w => new AxleLine(w.Axis, new[] { w })).ToList();
        return new Drivetrain(new[] { mechanism }, lines, mechanism.Cranks, mechanism.Pawls, null);
    }

    /// <summary>
    /// Grows the assembly out from one rotating part by what is touching it: its axle sweeps the
    /// whole run that carries it, every wheel on that run brings in the belt it carries, and every
    /// belt brings in the runs of its other wheels. Cranks, pawls and hoists are read off the runs
    /// afterwards.
    /// </summary>
    static Drivetrain Walk(
        MechanismPart start,
        HashSet<int> known,
        HashSet<BlockPos> met,
        Func<BlockPos, MechanismPart?> partAt,
        Func<BlockPos, Belt?> beltOn,
        Func<BlockPos, Rope?>? ropeOn)
    {
        var lines = new List<AxleLine>();
        var mine = new HashSet<BlockPos>();
        var belts = new List<Mechanism>();
        var tied = new HashSet<int>();
        var tooBig = false;
        var queue = new Queue<int>();
        void take(BlockPos at)
        {
            // 513 is one above the 512 tested on the next line.
            var run = MechanismParts.LineOf(at, partAt, 513);
            var fresh = run.Where(p => !met.Contains(p.Position)).ToList();
            // A run that shares any part with an assembly already walked marks this one too big.
            // Only its unclaimed parts become a new line, and a run with none adds no line.
            tooBig |= run.Count > 512 || fresh.Count < run.Count;
            if (fresh.Count == 0) return;
            foreach (var part in fresh) { met.Add(part.Position); mine.Add(part.Position); }
            lines.Add(new AxleLine(fresh[0].Axis, fresh));
            queue.Enqueue(lines.Count - 1);
        }
        take(start.Position);
        while (queue.Count > 0)
        foreach (var at in lines[queue.Dequeue()].Parts.Where(p => p.Kind == PartKind.Wheel))
        {
            var belt = beltOn(at.Position);
            Mechanism? mechanism;
            // tied lets each belt join only once per walk, and only belts in the given set are
            // joined. A belt that Mechanism.Assemble turns down is skipped.
            if (belt == null || !known.Contains(belt.Id) || !tied.Add(belt.Id)
                || (mechanism = Mechanism.Assemble(belt, partAt)) == null) continue;
            belts.Add(mechanism);
            foreach (var wheel in mechanism.Wheels.Where(w => !mine.Contains(w.Position)))
            {
                // A belt wheel already claimed by another assembly is not merged in; the assembly
                // is flagged too big instead.
                if (met.Contains(wheel.Position)) tooBig = true;
                else take(wheel.Position);
            }
        }
        var cranks = new List<(MechanismPart, MechanismPart)>();
        var pawls = new List<(MechanismPart, MechanismPart)>();
        foreach (var line in lines)
        {
            // A crank or pawl sits just past either end of the run, along the run's axis.
            var step = line.Axis == 0 ? 1 : 0;
            // -1 steps before the first part, +1 past the last.
            foreach (var (foot, sign) in new[] { (line.Parts[0], -1), (line.Parts[^1], 1) })
            {
                var at = foot.Position.Offset(sign * step, 0, sign * (1 - step));
                var mounting = partAt(at);
                // The crank must name this foot back, so one sitting between two runs joins only
                // the run it reports.
                if (mounting is { Kind: PartKind.Crank or PartKind.Pawl }
                    && MechanismParts.WheelForCrank(at, partAt) == foot)
                    (mounting.Kind == PartKind.Crank ? cranks : pawls).Add((mounting, foot));
            }
        }
        // A drum on the run hoists its rope when every pulley is a wheel turned to the rope's next axis.
        var hoists = new List<Hoist>();
        foreach (var line in lines)
        foreach (var drum in line.Parts.Where(p => p.Kind == PartKind.Drum))
        {
            var rope = ropeOn?.Invoke(drum.Position);
            if (rope is not { Path: { } path } || rope.Drum != drum.Position || rope.Axis != drum.Axis) continue;
            var wheels = rope.Pulleys.Select(partAt).ToList();
            // Pulley i must be a wheel on axis i + 1 of the path. A missing pulley fails this, as
            // does any pulley with no axis past it. A rope with no pulleys always passes.
            var turn = wheels.Select((p, i) => p is { Kind: PartKind.Wheel }
                                               && i + 1 < path.Axes.Count && p.Axis == path.Axes[i + 1]);
            if (turn.All(held => held)) hoists.Add(new Hoist(rope, drum, line, wheels.OfType<MechanismPart>().ToList()));
        }
        // Sorting by id makes the root, belt 0, the lowest id whatever order the walk found the
        // belts in.
        return new Drivetrain(belts.OrderBy(b => b.Belt.Id).ToList(), lines, cranks, pawls, tooBig, hoists);
    }

    public Belt? Root => Belts.Count > 0 ? Belts[RootBelt].Belt : null;
    public bool Jammed { get; private set; }
    public bool TooBig { get; private set; }
    internal int RootBelt => 0;
    internal bool RootIsBelt => Belts.Count > 0;

    readonly Dictionary<MechanismPart, int> _lineOf = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<MechanismPart, int> _senseOf = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<int, int> _beltIndex = [];

    Drivetrain(IReadOnlyList<Mechanism> belts, IReadOnlyList<AxleLine> lines,
        IReadOnlyList<(MechanismPart, MechanismPart)> cranks, IReadOnlyList<(MechanismPart, MechanismPart)> pawls,
        bool? tooBig, IReadOnlyList<Hoist>? hoists = null)
    {
        Belts = belts; Lines = lines; Hoists = hoists ?? [];
        for (var b = 0; b < belts.Count; b++) _beltIndex[belts[b].Belt.Id] = b;
        // A part listed on two lines maps to the later one.
        for (var i = 0; i < lines.Count; i++) foreach (var p in lines[i].Parts) _lineOf[p] = i;
        // Cranks and pawls whose foot is on no line are dropped.
        Cranks = cranks.Where(c => _lineOf.ContainsKey(c.Item2))
            .Select(c => (c.Item1, lines[_lineOf[c.Item2]], c.Item2)).ToList();
        Pawls = pawls.Where(p => _lineOf.ContainsKey(p.Item2))
            .Select(p => (p.Item1, lines[_lineOf[p.Item2]], p.Item2)).ToList();
        WaterWheels = lines.SelectMany(l => l.Parts.Where(p => p.Kind == PartKind.WaterWheel).Select(p => (p, l))).ToList();
        Parts = lines.SelectMany(l => l.Parts).Concat(Cranks.Select(c => c.Crank)).Concat(Pawls.Select(p => p.Pawl))
                     .Concat(belts.SelectMany(b => b.Boxes.Select(x => x.Item1).Concat(b.Hoppers.Select(h => h.Item1))))
                     .Distinct().ToList();
        // Of passes null, so a mechanism gathered on its own is never too big. A walked assembly
        // is too big if the walk said so or any of these counts is passed.
        TooBig = tooBig.HasValue && (tooBig.Value || Parts.Count > 512
            || belts.Count > 16
            || Cranks.Count > 8
            || WaterWheels.Count > 16
            || Hoists.Count > 8);
        Bounds = BoundsOf(belts, lines, Hoists);
        Work();
    }

    /// <summary>
    /// A line not in this assembly reads 0.
    /// </summary>
    public double RatioOf(AxleLine line) { var i = Lines.ToList().IndexOf(line); return i >= 0 ? LineRatio[i] : 0; }
    public double RatioOf(Belt belt) => _beltIndex.TryGetValue(belt.Id, out var b) ? BeltRatio[b] : 0;
    public AxleLine? LineOf(MechanismPart part) => _lineOf.TryGetValue(part, out var i) ? Lines[i] : null;

    /// <summary>1 or -1: the way a crank or safety pawl falls in this mechanism, or 0 if it is not one.</summary>
    public int SenseOf(MechanismPart crankOrPawl) => _senseOf.GetValueOrDefault(crankOrPawl);

    internal int LineIndex(MechanismPart part) => _lineOf.TryGetValue(part, out var i) ? i : -1;

    /// <summary>The box round the belts' paths, the parts on the runs and the hoisted ropes; zero when there is nothing.</summary>
    static (Vector3, Vector3) BoundsOf(IReadOnlyList<Mechanism> belts, IReadOnlyList<AxleLine> lines, IReadOnlyList<Hoist> hoists)
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var path in belts.Select(b => b.Belt.Path).OfType<BeltPath>())
        {
            min = Vector3.Min(min, path.Bounds.Item1);
            max = Vector3.Max(max, path.Bounds.Item2);
        }
        foreach (var part in lines.SelectMany(l => l.Parts))
        {
            var (x, y, z) = part.CentreM;
            // A radius under 0.25 m, or one that is not finite, still boxes 0.25 m each way: a 0.1
            // m wheel gives a 0.5 m cube.
            var reach = (float)Math.Max(double.IsFinite(part.RadiusM) ? part.RadiusM : 0, 0.25);
            var centre = new Vector3((float)x, (float)y, (float)z);
            min = Vector3.Min(min, centre - new Vector3(reach));
            max = Vector3.Max(max, centre + new Vector3(reach));
        }
        foreach (var hoist in hoists)
        {
            var tie = hoist.Rope.TieAt;
            min = Vector3.Min(min, Vector3.Min(hoist.Path.Bounds.Item1, tie));
            max = Vector3.Max(max, Vector3.Max(hoist.Path.Bounds.Item2, tie));
        }
        // When nothing was added, min stays above max, so the box is all zero.
        return min.X <= max.X ? (min, max) : (Vector3.Zero, Vector3.Zero);
    }

    /// <summary>The rim a piece turns at for each unit the root spins at.</summary>
    Dictionary<MechanismPart, double> RimsPerRootSpeed()
    {
        var rim = new Dictionary<MechanismPart, double>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < Lines.Count; i++)
            foreach (var p in Lines[i].Parts)
            {
                var radius = double.IsFinite(p.RadiusM) ? Math.Max(0, p.RadiusM) : 0;
                // Rim speed is ratio times radius: a run at ratio -2 with a 0.5 m part gives 1. A
                // non-finite or negative radius counts as 0.
                rim[p] = Math.Abs(LineRatio[i]) * radius;
            }
        foreach (var j in Joints)
        {
            var radius = double.IsFinite(j.Wheel.RadiusM) ? Math.Max(0, j.Wheel.RadiusM) : 0;
            // A wheel on a belt takes the belt's ratio rather than its run's, scaled down below
            // LeastRadiusM: radius 0.005 on a belt at ratio 2 gives rim 1. This overwrites the
            // value set above for the same wheel.
            rim[j.Wheel] = Math.Abs(BeltRatio[j.Belt])
                * (radius >= LeastRadiusM ? 1 : radius / LeastRadiusM);
        }
        return rim;
    }

    /// <summary>The run from a line outward: every piece turns together, so the run turns with its slowest one.</summary>
    double CapOfLine(int line, Dictionary<MechanismPart, double> rims)
    {
        var rim = Lines[line].Parts.Select(p => rims[p]).DefaultIfEmpty().Max();
        // A rim of 2 gives a cap of 0.5. An empty run, or one whose rims are all 0, has no cap of
        // its own.
        LineRimCap[line] = rim > 0 ? 1 / rim : double.PositiveInfinity;
        var cap = LineRimCap[line];
        foreach (var b in LineChildren[line]) cap = Math.Min(cap, CapOfBelt(Joints[b].Belt, rims));
        // The stored cap falls back to 1 when nothing limits the subtree, but the returned value
        // stays infinite so a parent's minimum is not pulled down to 1 by an unlimited child.
        LineCap[line] = double.IsFinite(cap) ? cap : 1;
        return cap;
    }

    /// <summary>The belt from a belt outward, the way <see cref="CapOfLine"/> walks a line.</summary>
    double CapOfBelt(int belt, Dictionary<MechanismPart, double> rims)
    {
        var r = Math.Abs(BeltRatio[belt]);
        BeltRimCap[belt] = r > 0 ? 1 / r : double.PositiveInfinity;
        var cap = BeltRimCap[belt];
        foreach (var l in BeltChildren[belt]) cap = Math.Min(cap, CapOfLine(Joints[l].Line, rims));
        BeltCap[belt] = double.IsFinite(cap) ? cap : 1;
        return cap;
    }

    internal sealed record Joint(int Belt, int Line, MechanismPart Wheel, int Passage, double Spin);

    /// <summary>
    /// Walks the built assembly from the root outward: each belt against the runs it drives, each
    /// run against the belts it drives. A joint that gives a second, different answer jams the
    /// drivetrain. Then the senses of cranks and pawls and the speed caps are settled.
    /// </summary>
    void Work()
    {
        int lines = Lines.Count, belts = Belts.Count;
        // NaN marks a run or belt the walk has not reached yet.
        LineRatio = Enumerable.Repeat(double.NaN, lines).ToArray();
        BeltRatio = Enumerable.Repeat(double.NaN, belts).ToArray();
        LineParent = Enumerable.Repeat(-1, lines).ToArray();
        BeltParent = Enumerable.Repeat(-1, belts).ToArray();
        LineChildren = Enumerable.Range(0, lines).Select(_ => new List<int>()).ToArray();
        BeltChildren = Enumerable.Range(0, belts).Select(_ => new List<int>()).ToArray();
        // The joints: each belt's wheel on a run, read at the passage the wheel is in.
        for (var b = 0; b < belts; b++)
        {
            var mechanism = Belts[b];
            var path = mechanism.Belt.Path;
            // A belt with no path, or with a passage count that differs from its wheel count,
            // gives no joints, so it keeps ratio 0 unless it is the root.
            if (path == null || path.Passages.Count != mechanism.Wheels.Count) continue;
            var once = new HashSet<MechanismPart>(ReferenceEqualityComparer.Instance);
            for (var i = 0; i < mechanism.Wheels.Count; i++)
            {
                var wheel = mechanism.Wheels[i];
                // A wheel listed twice on one belt joins only once, at its first passage.
                if (!once.Add(wheel)) continue;
                var line = LineIndex(wheel);
                if (line < 0) continue;
                Joints.Add(new Joint(b, line, wheel, i, path.SpinAt(i)));
            }
        }
        var jointsOf = Joints.Select((j, i) => (j, i)).Aggregate(
            (belt: Enumerable.Range(0, belts).Select(_ => new List<int>()).ToList(),
             line: Enumerable.Range(0, lines).Select(_ => new List<int>()).ToList()),
            (a, ij) => { a.belt[ij.j.Belt].Add(ij.i); a.line[ij.j.Line].Add(ij.i); return a; });
        var queue = new Queue<(bool IsBelt, int Id)>();
        // The root turns at ratio 1, and every other ratio is measured against it.
        if (belts > 0) { BeltRatio[RootBelt] = 1; queue.Enqueue((true, RootBelt)); }
        else if (lines > 0) { LineRatio[0] = 1; queue.Enqueue((false, 0)); }
        while (queue.Count > 0)
        {
            var (isBelt, id) = queue.Dequeue();
            foreach (var j in isBelt ? jointsOf.belt[id] : jointsOf.line[id])
            {
                var joint = Joints[j];
                if (isBelt)
                {
                    // Belt to run multiplies by the joint's spin: a belt at ratio 2 with spin -0.5
                    // gives the run -1. A run already holding a different value jams the assembly.
                    var ratio = BeltRatio[id] * joint.Spin;
                    if (double.IsNaN(LineRatio[joint.Line]))
                    {
                        (LineRatio[joint.Line], LineParent[joint.Line]) = (ratio, j);
                        BeltChildren[id].Add(j);
                        queue.Enqueue((false, joint.Line));
                    }
                    else if (!Same(LineRatio[joint.Line], ratio)) Jammed = true;
                    continue;
                }
                // The joint this line was reached through is not checked back against the belt
                // that set it.
                if (BeltParent[joint.Belt] == j || LineParent[id] == j) continue;
                // Run to belt divides, undoing the multiply above: a run at -1 with spin -0.5
                // gives the belt 2.
                var along = LineRatio[id] / joint.Spin;
                if (double.IsNaN(BeltRatio[joint.Belt]))
                {
                    (BeltRatio[joint.Belt], BeltParent[joint.Belt]) = (along, j);
                    LineChildren[id].Add(j);
                    queue.Enqueue((true, joint.Belt));
                }
                else if (!Same(BeltRatio[joint.Belt], along)) Jammed = true;
            }
        }
        // Anything the walk never reached ends at ratio 0 and counts as not turning.
        for (var l = 0; l < lines; l++) LineRatio[l] = double.IsNaN(LineRatio[l]) ? 0 : LineRatio[l];
        for (var b = 0; b < belts; b++) BeltRatio[b] = double.IsNaN(BeltRatio[b]) ? 0 : BeltRatio[b];
        foreach (var (crank, _, foot) in Cranks.Concat(Pawls))
        {
            // A pawl set by hand keeps its own sense on a line that no belt or hoist turns;
            // otherwise the line its foot stands on decides.
            var line = LineIndex(foot);
            _senseOf[crank] = crank != null && crank.Kind == PartKind.Pawl && crank.PawlSense != 0
                              && Joints.All(j => j.Line != line) && Hoists.All(h => LineIndex(h.Drum) != line)
                              ? Math.Sign(crank.PawlSense) : SenseOn(foot);
        }
        // A run's capacity is the speed its own rims stop at and no faster; a run with nothing to
        // stop it is cap 1 rather than infinity.
        LineCap = new double[lines];
        LineRimCap = new double[lines];
        BeltCap = new double[belts];
        BeltRimCap = new double[belts];
        // The rim each part turns at, per unit the root turns at, worked out per part once rather
        // than per query.
        var rims = RimsPerRootSpeed();
        // Caps are only written along the tree from the root; runs and belts off it keep cap 0.
        if (belts > 0) CapOfBelt(RootBelt, rims);
        else if (lines > 0) CapOfLine(0, rims);
        Cap = belts > 0 ? BeltCap[RootBelt] : lines > 0 ? LineCap[0] : 1;
    }

    /// <summary>The sense a crank or pawl turns in, read off the line its foot stands on.</summary>
    int SenseOn(MechanismPart wheel)
    {
        var line = LineIndex(wheel);
        // The hoisted load on this line — the rope already answers in this vocabulary.
        if (Hoists.Where(h => LineIndex(h.Drum) == line).OrderBy(h => Lines[line].Parts.ToList().IndexOf(h.Drum))
                  .FirstOrDefault() is { } hoist)
            return hoist.Path.WindSense;
        // A turning line takes its sense from any turning hoist, scaled by the two lines' ratios.
        if (LineRatio[line] != 0
            && Hoists.FirstOrDefault(h => LineRatio[LineIndex(h.Drum)] != 0) is { } loaded)
            return loaded.Path.WindSense * Math.Sign(LineRatio[LineIndex(loaded.Drum)]) * Math.Sign(LineRatio[line]);
        // Otherwise the spin of the nearest joint on this line, and +1 when there is none.
        var drift = Lines[line].Parts.ToList().IndexOf(wheel);
        // The nearest joint is counted by position along the run, with ties going to the earlier
        // part. A spin of 0 counts as 1.
        return Joints.Where(j => j.Line == line).OrderBy(j => Math.Abs(Lines[line].Parts.ToList().IndexOf(j.Wheel) - drift))
                     .ThenBy(j => Lines[line].Parts.ToList().IndexOf(j.Wheel)).FirstOrDefault() is not { } nearest
               || nearest.Spin >= 0
            ? 1 : -1;
    }

    /// <summary>
    /// This is a relative tolerance of one part in a million: 1 and 1.0000005 match, while 0
    /// matches only 0.
    /// </summary>
    internal static bool Same(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(Math.Abs(a), Math.Abs(b));
}
