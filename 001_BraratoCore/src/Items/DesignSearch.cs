using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>
/// ToolId is null unless a tool is named.
/// </summary>
public sealed record BestDesign(double Score, string Design, string? Blocked = null, string? ToolId = null);

/// <summary>One design tried — a head shape at some size, on a handle shape at some size, fastened some way.</summary>
public sealed record TriedDesign(
    string Name, Pattern Head, Pattern Handle, FasteningType Fastening, HeldTool Tool);

/// <summary>
/// Every one-part design it's possible to build, against the work it might be for.
/// A held tool is a finished head fitted to a handle. The search takes the ends and the
/// catalogue value of each dimension a head varies, and pairs the heads with the handles
/// that fit the material in hand.
/// </summary>
public sealed class DesignSearch
{
    /// <summary>Handle sizes tried along each dimension's range.</summary>
    public const int HandleSizes = 6;

    private const int BlocksAStep = 5;

    private readonly WorkYardstick _yardstick;
    private readonly IReadOnlyList<FasteningType> _fastenings;
    private readonly Lazy<IReadOnlyList<Candidate>> _candidates;
    private readonly Lazy<IReadOnlyList<HandleTried>> _handles;

    public DesignSearch(ItemRegistry items, BlockRegistry blocks)
    {
        _yardstick = new WorkYardstick(items, blocks);
        // Sorted most rigid first, because FastenedWith takes the first fastening that fits.
        // Reordering this would stop it returning the most rigid binding.
        _fastenings = items.Fastenings.OrderByDescending(f => ToolRules.JointRigidity(f.Joint)).ToList();
        var heads = items.Shapes
            .Where(s => s.Design is not null && s.Makes is not null && !Knapping.IsKnapped(s))
            .Select(s => (Name: items.ToolByKey(s.Makes!)?.Name ?? items.WeaponByKey(s.Makes!)?.Name ?? s.Makes!, s))
            .ToList();
        var handles = items.Shapes.Where(s => s.Handle && s.Design is { FamilyKind: PatternFamily.Bar }).ToList();
        _candidates = new Lazy<IReadOnlyList<Candidate>>(() => heads.SelectMany(k => CandidatesOf(k.Name, k.s)).ToList());
        // Handle thicknesses depend on the heads' eyes, so reading this forces the candidates to
        // be built first. Heads without an eye are dropped by OfType after Distinct.
        _handles = new Lazy<IReadOnlyList<HandleTried>>(() => HandlesOf(handles, _candidates.Value.Select(c => c.Outline.Fittings.EyeCm).Distinct().OfType<double>().ToList()));
    }

    /// <summary>How many head shapes the search tries.</summary>
    public int Heads => _candidates.Value.Count;

    /// <summary>For each kind of work, the best of the designs that can be built from the materials.</summary>
    public IReadOnlyDictionary<WorkKind, BestDesign> Search(MaterialInfo headMaterial, MaterialInfo handleMaterial, double? castRoughMm = null)
    {
        var best = new Dictionary<WorkKind, BestDesign>();
        foreach (var tried in Tried(headMaterial, handleMaterial, castRoughMm))
        {
            foreach (var work in Enum.GetValues<WorkKind>())
            {
                double working = WhenNew(tried.Tool, work, _yardstick.Of(work)).Score;
                // A strict comparison keeps the first design tried when scores tie. Work kinds no
                // design could do never get an entry.
                if (!best.TryGetValue(work, out var have) || working > have.Score)
                    best[work] = new BestDesign(working, FormattableString.Invariant(
                        $"{A(tried.Name)}: {A(tried.Head.Shape.Name)} {tried.Head.Size}, on a {tried.Handle.Shape.Name} {tried.Handle["L"]:0} cm long and {tried.Handle["D"]:0.#} cm thick, {HeldWith(tried.Fastening)}"));
            }
        }
        return best;
    }

    /// <summary>One design per head, handle and fastening that fits — what was tried.</summary>
    public IEnumerable<TriedDesign> Tried(MaterialInfo headMaterial, MaterialInfo handleMaterial, double? castRoughMm = null)
    {
        // The handles that fit the material in hand.
        var handles = _handles.Value.Where(h => h.Pattern.Shape.Classes.Contains(handleMaterial.Class)).ToList();
        foreach (var candidate in _candidates.Value.Where(c => c.Head.Shape.Classes.Contains(headMaterial.Class)))
        {
            // Head mass is rounded to the gram and floored at 1 g, so it is never zero. For
            // example, 2e-5 m³ of a 7850 kg/m³ material gives 0.157 kg.
            double kg = Math.Max(1e-3, Math.Round(candidate.Head.VolumeM3 * headMaterial.DensityKgM3, 3));
            foreach (var handle in handles)
            {
                var fastening = FastenedWith(candidate.Outline.Fittings, handle.Fit, kg);
                if (fastening is null) continue;
                var tool = HeldTool.Of(candidate.Outline, fastening.Joint, headMaterial, kg,
                    handleMaterial, handle.Pattern["L"] / 100.0, handle.Pattern["D"], castRoughMm);
                if (tool is null) continue;
                yield return new TriedDesign(
                    candidate.Name, candidate.Head, handle.Pattern, fastening, tool);
            }
        }
    }

    /// <summary>The most rigid binding the two parts fit through — what they're held with.</summary>
    public FasteningType? FastenedWith(PartFit head, PartFit handle, double headKg)
        => _fastenings.FirstOrDefault(f => Fitting.AnySize(f, head, handle, headKg));

    /// <summary>How a new tool grades on a kind of work, worn down block by block as it goes.</summary>
    public static ToolGrade WhenNew(HeldTool tool, WorkKind work, BlockType block)
    {
        var tips = tool.Ends.Select((_, i) => tool.TipAsNewMm(i)).ToList();
        var tally = WorkTally.None;
        // Four strikes, at 0, 5, 10 and 15 blocks, each standing for five blocks of work. Tips
        // blunt only between strikes.
        for (int blocks = 0; blocks < 20; blocks += BlocksAStep)
        {
            var strike = tool.HitOn(block, work, tips, 0.0);
            // Blows needed for five blocks come from the ratio of block mass to the mass each hit
            // takes. For example, a 2 kg block and 0.5 kg per hit give 5 × 2 / 0.5 = 20 blows.
            double blows = BlocksAStep * block.MassKg / strike.Hit.Kg;
            var blow = WorkTally.OfBlow(strike.Hit, 1.0);
            tally = tally.Plus(new WorkTally(BlocksAStep, blows, blows * blow.SwingSeconds,
                blows * blow.FoodKj, blows * blow.HeadWear, blow.WorstHandleMargin));
            // Only tools blunt their tips; other held kinds keep their new tips through every
            // strike.
            if (tool.Kind == HeldKind.Tool)
                tips[strike.End] += blows * strike.Hit.Wear * ToolRules.BluntingMm(tool.Ends[strike.End].End);
        }
        return ToolRules.GradeOf(work, tally);
    }

    /// <summary>
    /// The name must not be empty, since its first letter picks "a" or "an".
    /// </summary>
    private static string A(string name) => ("aeiou".Contains(char.ToLowerInvariant(name[0]), StringComparison.Ordinal) ? "an " : "a ") + name;

    private static string HeldWith(FasteningType fastening) => fastening.IsCord ? "lashed with cord" : $"held with a {fastening.Name}";

    /// <summary>
    /// One handle design per shape per size — the length along its range, and thicknesses along
    /// its range together with, for each eye a head has, one that fills the eye and one a
    /// millimetre under it.
    /// </summary>
    private static List<HandleTried> HandlesOf(IEnumerable<ShapeType> shapes, IReadOnlyList<double> eyes)
    {
        var handles = new List<HandleTried>();
        foreach (var shape in shapes)
        {
            var origin = Pattern.Plain(shape);
            var (least, most) = origin.LimitsOf("D");
            var widths = eyes
                .Select(eye => Math.Round(eye * 100 / origin["Tp"], 1))
                .SelectMany(d => new[] { d, Math.Round(d - 0.1, 1) });
            var thicknesses = Sizes((least, most), HandleSizes)
                .Concat(widths.Where(d => d >= least && d <= most)).Distinct().Order().ToList();
            // Lengths run in even steps from end to end of the range. For example, 20–45 cm at six
            // sizes gives 20, 25, 30, 35, 40 and 45. HandleSizes must stay at least 2, or the step
            // divides by zero.
            foreach (double length in Sizes(origin.LimitsOf("L"), HandleSizes))
                foreach (double thickness in thicknesses)
                {
                    var pattern = origin.With("L", length).With("D", thickness);
                    handles.Add(new HandleTried(pattern, OutlinePattern.From(pattern).Fittings));
                }
        }
        return handles;
    }

    /// <summary>Sizes along a range — its two ends and what lies between.</summary>
    private static IEnumerable<double> Sizes((double Lo, double Hi) limits, int count)
        => Enumerable.Range(0, count)
            .Select(i => Math.Round(limits.Lo + (limits.Hi - limits.Lo) * i / (count - 1), 1))
            .Distinct();

    /// <summary>
    /// Which dimensions are varied for each family of head shape — each at the ends of its range
    /// and at its catalogue value.
    /// </summary>
    private static readonly IReadOnlyDictionary<PatternFamily, string[]> Varied =
        new Dictionary<PatternFamily, string[]>
        {
            [PatternFamily.Head] = ["D", "Tp"],
            [PatternFamily.Blade] = ["P", "B"],
            [PatternFamily.Plate] = ["Tk", "Cv"],
            [PatternFamily.Bar] = ["L", "D"],
        };

    private static IEnumerable<Candidate> CandidatesOf(string name, ShapeType head)
    {
        var origin = Pattern.Plain(head);
        var patterns = new List<Pattern> { origin };
        foreach (string d in Varied.GetValueOrDefault(origin.Family, []))
        {
            var (min, max) = origin.LimitsOf(d);
            // Each varied dimension multiplies the patterns by up to three: its least, the current
            // value and its most. Two dimensions give at most nine.
            patterns = patterns.SelectMany(p => new[] { min, p[d], max }.Distinct()
                    .Select(v => p.With(d, v)))
                .DistinctBy(p => p.Key).ToList(); // values that coincide cost no more search
        }
        foreach (var pattern in patterns)
        {
            var outline = OutlinePattern.From(pattern);
            // Only outlines that pass their check and have a working end become candidates.
            if (outline.Check() is null && outline.WorkingEnds.Count > 0)
                yield return new Candidate(name, pattern, outline);
        }
    }

    private sealed record Candidate(string Name, Pattern Head, OutlinePattern Outline);

    private sealed record HandleTried(Pattern Pattern, PartFit Fit);
}
