using Brarato.Core.World;
using static System.FormattableString;

namespace Brarato.Core.Items;

/// <summary>
/// What the inspection panel says about a tool: its name and weight, each kind
/// of work's grade and what that grade comes down to, and its record.
///
/// The grade is read back from the tool's records rather than stored, so a grade
/// and its breakdown can't disagree.
/// </summary>
public sealed record ToolInspection
{
    /// <summary>The tool's key.</summary>
    public required string Tool { get; init; }

    /// <summary>Its name.</summary>
    public required string Name { get; init; }

    /// <summary>Its weight and, once it has done any work, what its grade comes from.</summary>
    public required string Subtitle { get; init; }

    /// <summary>Each kind of work, in the order the kinds are declared.</summary>
    public required IReadOnlyList<WorkInspection> Works { get; init; }

    /// <summary>Its record: what it has worked, and how often it has been sharpened.</summary>
    public required string Record { get; init; }

    /// <summary>What a kind of work is called, for someone reading the game rather than the code.</summary>
    public static string TitleOf(WorkKind work) => work switch { WorkKind.Rock => "Rock and ore", WorkKind.Wood => "Wood and plants", _ => "Loose ground" };

    /// <summary>
    /// The inspection of this tool as it stands: what each kind of work's grade
    /// came to, what limits it, and how its design compares with the best known,
    /// which <paramref name="best"/> gives for each kind of work.
    /// <paramref name="toolPace"/> is how many times faster swings go than the
    /// rules' reference tempo.
    /// </summary>
    public static ToolInspection Of(string key, ItemType item, HeldTool tool, ToolState state, WorkYardstick yardstick,
        BlockRegistry blocks, string materials, Func<WorkKind, BestDesign?> best, double toolPace = 11.0)
    {
        // There is one entry for every kind of work, whether or not it has been done.
        var works = Enum.GetValues<WorkKind>().Select(work => WorkOf(key, tool, state, yardstick, work, materials, best(work), toolPace)).ToList();
        // Only kinds with blocks worked are named in the subtitle.
        var done = works.Where(w => w.Blocks > 0).Select(w => $"{Blocks(w.Blocks)} of {w.Title.ToLowerInvariant()}").ToList();
        return new ToolInspection
        {
            Tool = key,
            Name = item.Name,
            Subtitle = Invariant($"{item.UnitKg:0.#} kg. ") + (done.Count > 0
                ? "Its grade comes from what it has done: " + string.Join(", ", done) + "."
                : "It hasn't worked a block yet."),
            Works = works,
            Record = RecordOf(state, blocks, toolPace),
        };
    }

    private static WorkInspection WorkOf(string key, HeldTool tool, ToolState state, WorkYardstick yardstick,
        WorkKind work, string materials, BestDesign? best, double toolPace)
    {
        // A kind with no record yields no tally, so it counts 0 blocks and has no grade.
        var lately = state.Records.GetValueOrDefault(work);
        var done = lately?.Total.Blocks ?? 0;
        var grade = lately?.Grade(work);
        // The text names 20 blocks, so it must stay in step with the point at which Grade starts
        // returning a value.
        if (grade is null) return new WorkInspection
        {
            Work = work, Title = TitleOf(work), Blocks = done,
            Summary = $"{Number(done)} of 20 blocks of {TitleOf(work).ToLowerInvariant()} so far. " +
                      "The grade for this kind of work shows at 20.",
        };

        var block = yardstick.Of(work);
        // If lately were null, grade would be null too and the method would have returned above,
        // so lately is set here.
        var sample = lately!.Lately;
        var whenNew = lately.GradeWhenNew(work);
        return new WorkInspection
        {
            Work = work,
            Title = TitleOf(work),
            Blocks = done,
            Grade = grade,
            Summary = Invariant($"Grade {grade.Score:0} over {Blocks(done)}"),
            WhenNew = whenNew is { } wn ? Invariant($"When new: {wn.Letter} ({wn.Score:0})") : "",
            Design = best is { } b && whenNew is { } drawn
                ? b.ToolId is { } id && id == ItemRegistry.IdOf(key)
                    ? $"Design: the best known in {materials}."
                    : Invariant($"Design: {100.0 * drawn.Score / Math.Max(1e-9, b.Score):0}% of the best known in {materials}.")
                : "",
            Parts = PartsOf(work, sample, state, block, toolPace),
            Driving = DrivingOf(tool, state, work, block, sample, grade, toolPace),
        };
    }

    // The terms the grade is built from, each with what it comes to in the
    // game's own terms.
    private static List<GradeLine> PartsOf(WorkKind work, WorkTally lately, ToolState state,
        Brarato.Core.World.BlockType block, double toolPace)
    {
        var parts = ToolRules.GradeOf(work, lately);
        // The tool is spent at whichever comes first: the head's life, or the handle's life times
        // ThreeHandlesTillItBreaks. It is infinite only when both are, which reads as "it doesn't
        // wear".
        var until = Math.Min(lately.LifeBlocks, lately.HandleBlocks * ToolRules.ThreeHandlesTillItBreaks);
        var life = double.IsPositiveInfinity(until)
            ? "it doesn't wear"
            : $"about {About(until)} blocks" + (until < lately.LifeBlocks ? " before the handle gives out" : "") +
              Invariant($"; {100.0 * state.Wear:0}% worn");
        return
        [
            new("Speed", parts.Speed, Invariant($"{lately.SecondsPerBlock / toolPace:0.0#} s a block of {block.Name.ToLowerInvariant()}")),
            new("Life", parts.Life, life),
            new("Effort", parts.Effort, Invariant($"{lately.FoodKjPerBlock:0.0#} kJ of food a block")),
            new("Safety", parts.Safety, double.IsPositiveInfinity(lately.WorstHandleMargin)
                ? "no handle to break"
                : Invariant($"the handle takes {100.0 / lately.WorstHandleMargin:0}% of what would break it")),
        ];
    }

    /// <summary>
    /// The driving calculation as prose: the term that costs the grade most and
    /// what it is down to, this blow or stroke's own work, this end, how the wear
    /// splits, and the handle's margin. Built from the same ToolHit/ToolGrade
    /// numbers the grades come from, so the breakdown and the grade cannot disagree.
    /// </summary>
    private static List<DrivingLine> DrivingOf(HeldTool tool, ToolState state, WorkKind work,
        Brarato.Core.World.BlockType block, WorkTally lately, ToolGrade grade, double toolPace)
    {
        var home = state.TipsOf(tool);
        var strike = tool.HitOn(block, work, home);
        var hit = strike.Hit;
        var spec = tool.SpecFor(work, strike.End);
        // For a tool, "made" is the tip as drawn in its spec. Otherwise it is the current hit's
        // tip.
        var made = tool.Kind == HeldKind.Tool ? ToolRules.TipMm(spec) : hit.TipMm;
        // The hit is worked out again with every end at its drawn tip, so the end line can compare
        // now against new.
        var asMade = tool.HitOn(block, work, tool.Kind == HeldKind.Tool
            ? tool.Ends.Select(e => ToolRules.TipMm(e)).ToList()
            : null).Hit;
        var material = spec.HeadMaterial.Look.ToLowerInvariant();
        var scale = ToolRules.GradeScaleOf(work);
        // Each loss is weight × ln(105 / (grade + 5)), so a term graded 100 costs nothing and a
        // term graded 0 costs ln 21 ≈ 3.04 times its weight. For example, a grade of 50 costs
        // ln(105/55) ≈ 0.65 times its weight. The worst term is the largest weighted loss, not the
        // lowest grade.
        var candidates = new (string Term, double Loss)[]
        {
            ("speed", scale.Speed.Weight * Math.Log(105.0 / (grade.Speed + 5.0))),
            ("life", scale.Life.Weight * Math.Log(105.0 / (grade.Life + 5.0))),
            ("effort", scale.Effort.Weight * Math.Log(105.0 / (grade.Effort + 5.0))),
            ("safety", scale.Safety.Weight * Math.Log(105.0 / (grade.Safety + 5.0))),
        };
        var worst = candidates.MaxBy(c => c.Loss).Term;
        var why = worst switch
        {
            "speed" => SpeedLoss(hit, spec, material, block),
            "life" => LifeLoss(hit, lately, material, block),
            "effort" => Invariant($"each block takes {lately.Blows / lately.Blocks:0.#} blows, at {hit.Swing.EffortJ / 1000:0.0#} kJ of food each."),
            _ => SafetyLoss(spec, lately),
        };
        var lines = new List<DrivingLine> { new($"Biggest loss, {worst}:", why) };
        var blows = MiningRules.BlowsASwing(strike, toolPace);
        // The plural follows the value rounded to the one decimal shown, so 1.04 prints "1 blow".
        var plural = Math.Round(blows, 1) == 1.0 ? "" : "s";
        lines.Add(work == WorkKind.Loose && hit is DigStroke dig
            ? new DrivingLine("Stroke:", Invariant($"{dig.PushJ:0} J pushing the blade in, {blows:0.#} stroke{plural} to a swing."))
            : new DrivingLine("Swing:", Invariant($"{hit.Swing.EnergyJ:0} J a blow, {blows:0.#} blow{plural} to a swing.")));
        // The rough wording applies only to a cast end that has never been sharpened. After one
        // sharpening, it is compared against "when new".
        lines.Add(EndLine(hit, asMade, spec, made, material, tool.CastRoughMm is > 0 && state.Sharpenings == 0));
        lines.Add(new DrivingLine("Wear:", Invariant($"{100.0 * lately.HeadWear / lately.Blocks:0.0##}% of the head a block, {WearKind(hit, work)}.")));
        // An infinite margin means there is no handle, so no handle line is added.
        if (!double.IsPositiveInfinity(lately.WorstHandleMargin))
        {
            var takes = Invariant($"it takes {100.0 / lately.WorstHandleMargin:0}% of what would break it");
            // A margin of 2.5 or more means the handle takes 40% or less of its breaking load.
            // From 1.6 to 2.5 it takes 40–63% and tires. Below 1.6 it takes over 62.5%.
            lines.Add(new DrivingLine("Handle:", lately.WorstHandleMargin >= 2.5
                ? $"safe: {takes}."
                : lately.WorstHandleMargin >= 1.6
                    ? $"{takes}, and tires: about {About(lately.HandleBlocks)} blocks before it snaps."
                    : $"close to breaking: {takes}."));
        }
        return lines;
    }

    // The biggest lever on the speed loss, read off the ToolHit's own numbers.
    private static string SpeedLoss(ToolHit hit, ToolSpec spec, string material, Brarato.Core.World.BlockType block)
    {
        var rock = block.Name.ToLowerInvariant();
        var levers = new List<(double Share, string Description)>
        {
            (hit.Swing.EnergyJ / 150.0, Invariant($"a light swing: only {hit.Swing.EnergyJ:0} J a blow.")),
        };
        switch (hit)
        {
            case RockHit strike:
            {
                levers.Add((strike.Focus / 0.86, spec.End switch
                {
                    EndKind.Edge => Invariant($"an edge spreads the blow along its {spec.EdgeCm:0.#} cm instead of gathering it onto the rock."),
                    EndKind.Scoop => "a blade's end spreads the blow along its width instead of gathering it onto the rock.",
                    EndKind.Face => "a face spreads the blow instead of gathering it onto the rock.",
                    _ => Invariant($"the point is blunt ({strike.TipMm:0.0#} mm), so it gathers only {100.0 * strike.Focus:0}% of the blow onto the rock."),
                }));
                levers.Add((strike.Slenderness / 1.17, Invariant($"it's thick behind its tip ({spec.AngleDeg:0}°), so it doesn't go in deep.")));
                levers.Add((strike.Bite / 1.1, $"{material} is softer than {rock}: it flattens on it rather than biting in."));
                levers.Add((strike.Toughness / 0.8, $"{material} is brittle: some of each blow goes into its own cracking."));
                levers.Add((strike.Rigidity / 0.92, RigidityWhy(spec)));
                break;
            }
            case ChopHit cut:
            {
                levers.Add((cut.Edge / 0.67, spec.End switch
                {
                    EndKind.Point => "a point sticks in wood rather than parting it: it wants an edge.",
                    EndKind.Face => "a face only bruises wood: it wants an edge.",
                    EndKind.Scoop => "a blade's end only scrapes wood: it wants an axe's edge.",
                    _ => Invariant($"the edge is blunt ({cut.TipMm:0.0##} mm), so it parts the fibres poorly."),
                }));
                levers.Add((cut.Wedge / 1.12, Invariant($"it's thick behind its edge ({spec.AngleDeg:0}°), so it doesn't go in deep.")));
                levers.Add((cut.Bite / 1.1, $"{material} is hardly harder than {rock}."));
                levers.Add((cut.Toughness / 0.8, $"{material} is brittle: some of each blow goes into its own cracking."));
                levers.Add((cut.Rigidity / 0.92, RigidityWhy(spec)));
                break;
            }
            case DigStroke dig:
            {
                // Swing energy is not a lever for a digging stroke, so the list starts again.
                levers.Clear();
                // A scoop scores 1.0 here and anything else scores 0.0. A non-scoop therefore
                // names this line whenever the other shares are not negative, since ties go to
                // this earlier entry.
                levers.Add((spec.End == EndKind.Scoop ? 1.0 : 0.0, "it isn't a scoop: what it loosens comes out a handful at a time."));
                levers.Add((dig.Fill / 0.5, Invariant($"it goes in only {dig.DepthCm:0.#} cm, filling {100.0 * dig.Fill:0}% of what it holds: a sharper, thinner blade goes in deeper.")));
                levers.Add((dig.CapacityKg / 190.0, Invariant($"it holds only {dig.CapacityKg:0} kg a stroke: a wider, longer or deeper blade holds more.")));
                break;
            }
        }
        // Every share is the hit's own factor divided by a reference value, so 1.0 means on par.
        // The smallest share names the weakest lever. For example, a 75 J swing gives 75 / 150 =
        // 0.5. On a tie, MinBy keeps the earliest entry.
        return levers.MinBy(l => l.Share).Description;
    }

    private static string RigidityWhy(ToolSpec spec)
        => spec.Joint == ToolJoint.Lashed ? "the lashing gives, and wastes some of each blow."
         : spec.Handle is null ? "a hand holding it gives, and wastes some of each blow."
                               : "the handle bends, and wastes some of each blow.";

    private static string LifeLoss(ToolHit hit, WorkTally lately, string material, Brarato.Core.World.BlockType block)
    {
        // This is the same comparison the life line makes. The biggest-loss text blames the handle
        // exactly when that line says the handle gives out first.
        if (lately.HandleBlocks * ToolRules.ThreeHandlesTillItBreaks < lately.LifeBlocks)
            return $"the handle tires out first, after about {About(lately.HandleBlocks)} blocks.";
        // Break-back counts as the life loss only above 1.5. The end line already mentions it
        // above 1.0.
        if (hit is RockHit { BreakBack: > 1.5 } strike)
            return Invariant($"its tip is finer than {material} can bear in {block.Name.ToLowerInvariant()}, which needs {strike.BearsDeg:0}°: it keeps breaking back, and wears {strike.BreakBack:0.#} times as fast.");
        if (hit.ChipShare > 0.5)
            return Invariant($"{material} is brittle: {100.0 * hit.ChipShare:0}% of its wear is chipping, from blows sharper than it can take.");
        return hit switch
        {
            RockHit { Scour: > 1.0 } scoured =>
                Invariant($"{block.Name.ToLowerInvariant()}'s grains are harder than {material}, and scour it {scoured.Scour:0.#} times as fast as grains as hard as it would."),
            ChopHit => "the edge rolls over as it cuts.",
            DigStroke => "the ground's grains scour the blade.",
            _ => "a small head has little to wear before it's gone.",
        };
    }

    private static string SafetyLoss(ToolSpec spec, WorkTally lately)
        => spec.Handle is { } handle ? Invariant($"the handle takes {100.0 / lately.WorstHandleMargin:0}% of what would break it: {handle.LengthM * 100:0} cm long and {handle.DiameterCm:0.#} cm thick, under a {spec.HeadKg:0.##} kg head.")
                                     : "nothing.";

    // This end's line in the inspection pane: how fine it is now against how it
    // was made, and how well it works for it. A cast end that is still rough from
    // its mould says that too, in the present tense, since being sharpened is how
    // it comes good.
    private static DrivingLine EndLine(ToolHit hit, ToolHit asMade, ToolSpec spec, double made, string material, bool rough = false)
    {
        var label = spec.End switch { EndKind.Point => "Point:", EndKind.Edge => "Edge:", EndKind.Scoop => "Blade:", _ => "Face:" };
        // A face has no drawn fineness, so it skips the comparison and the floor check.
        if (spec.End == EndKind.Face) return new(label, Invariant($"blunt, {hit.TipMm:0} mm across: it spreads the blow."));
        // Mismatched hit kinds fall back to 1.0 over 1.0, which reads as 100%.
        var (now, drawn, does) = (hit, asMade) switch
        {
            (RockHit a, RockHit m) => (a.Focus, m.Focus, "gathers the blow"),
            (ChopHit a, ChopHit m) => (a.Edge, m.Edge, "parts the fibres"),
            (DigStroke a, DigStroke m) => (a.Cut, m.Cut, "goes in"),
            _ => (1.0, 1.0, "works"),
        };
        var how = rough
            ? Invariant($"{hit.TipMm:0.0##} mm: it came out of its mould rough, and was drawn {made:0.0##} mm. It {does} {100.0 * now / Math.Max(1e-9, drawn):0}% as well as it will once sharpened.")
            : Invariant($"{hit.TipMm:0.0##} mm, was {made:0.0##} mm. It {does} {100.0 * now / Math.Max(1e-9, drawn):0}% as well as when new.");
        // The finest this material holds an edge (and, for a point, at which it
        // sticks, which is why the point's floor is higher): a tip drawn finer
        // than that is asking more of the tool than it can give, and the line names
        // the floor so the shortfall reads as the material's limit and not the
        // player's.
        var edge = ToolRules.FinestEdgeMm(spec.HeadMaterial) * (spec.End == EndKind.Point ? 3.0 : 1.0);
        // The 1e-9 keeps a tip drawn exactly at the floor from being flagged. For example, with a
        // floor of 0.2 mm, an edge may go to 0.2 mm but a point only to 0.6 mm.
        if (spec.TipMm < edge - 1e-9) how += Invariant($" Drawn {spec.TipMm:0.0##} mm, but {material} holds no finer than {edge:0.0##} mm.");
        if (hit is RockHit { BreakBack: > 1.0 } fined) how += Invariant($" Its {spec.AngleDeg:0}° is finer than the {fined.BearsDeg:0}° {material} can bear against this rock, so it keeps breaking back.");
        return new(label, how);
    }

    private static string WearKind(ToolHit hit, WorkKind work)
    {
        // Whatever isn't chipping is the edge rolling for wood, and scouring for every other kind.
        var other = work == WorkKind.Wood ? "the edge rolling over" : "scouring";
        // The arms are tried in descending order, so exactly 0.5 reads "about half" and exactly
        // 0.9 reads "mostly chipping".
        return hit.ChipShare switch
        {
            > 0.9 => "nearly all chipping",
            > 0.6 => "mostly chipping",
            > 0.4 => $"about half chipping, half {other}",
            > 0.1 => $"mostly {other}",
            _ => $"nearly all {other}",
        };
    }

    private static string RecordOf(ToolState state, BlockRegistry blocks, double toolPace)
    {
        var sentences = new List<string>();
        // Only kinds with at least one block appear, sorted by the enum's value.
        foreach (var (work, record) in state.Records.Where(r => r.Value.Total.Blocks > 0).OrderBy(r => r.Key))
        {
            // Only the three block kinds worked most are listed.
            var done = record.ByBlock.Where(b => b.Value > 0).OrderByDescending(b => b.Value).Take(3)
                             .Select(b => $"{Number(b.Value)} of {NameOf(blocks, b.Key)}").ToList();
            var grade = record.GradeWhenNew(work);
            sentences.Add($"{TitleOf(work)}: {Blocks(record.Total.Blocks)} ({string.Join(", ", done)})" + SwingTime(record.Total.SwingSeconds, toolPace) +
                          (grade is null ? "." : Invariant($"; {grade.Letter} ({grade.Score:0}) when new.")));
        }
        if (sentences.Count == 0) sentences.Add("It hasn't worked a block yet.");
        sentences.Add(state.Sharpenings switch { 0 => "Never sharpened.", 1 => "Sharpened once.", var n => Invariant($"Sharpened {n} times.") });
        return string.Join(" ", sentences);
    }

    private static string NameOf(BlockRegistry blocks, string key) => blocks.Contains(key) ? blocks.ByKey(key).Name.ToLowerInvariant() : key;

    /// <summary>
    /// A value within 0.05 of a whole number prints as that whole number. For example, 2.96 prints
    /// "3" and 2.94 prints "2.9".
    /// </summary>
    private static string Number(double blocks) => Math.Abs(blocks - Math.Round(blocks)) < 0.05 ? Invariant($"{Math.Round(blocks):0}") : Invariant($"{blocks:0.#}");
    /// <summary>
    /// The singular follows the printed number, so 1.02 blocks reads "1 block".
    /// </summary>
    private static string Blocks(double blocks) => Number(blocks) == "1" ? "1 block" : $"{Number(blocks)} blocks";

    private static string About(double blocks)
    {
        // Anything at or above a million prints as words rather than being rounded.
        if (blocks >= 1_000_000) return "a million or more";
        // The result keeps two significant figures. For example, 12,345 gives digits = 3 and a
        // step of 1,000, so it prints "12,000". Values under 100 get a step of 1 and are rounded
        // to whole blocks.
        var digits = Math.Max(0.0, Math.Floor(Math.Log10(Math.Max(1.0, blocks))) - 1.0);
        var step = Math.Pow(10.0, digits);
        return Invariant($"{Math.Round(blocks / step) * step:#,0}");
    }

    /// <summary>
    /// How long the rules say those swings are, read back into the game's own
    /// time, since the game moves that many times faster than the rules.
    /// </summary>
    private static string SwingTime(double ruleSeconds, double toolPace)
    {
        // Rule seconds are divided by the pace to give game seconds. For example, 660 s at pace 11
        // is 60 s, or "1 minute".
        var seconds = ruleSeconds / toolPace;
        var minutes = Math.Round(seconds / 60.0);
        // Under 30 game seconds, the minutes round to 0 and seconds are shown instead. Under 0.5
        // s, nothing is added.
        return minutes >= 1 ? Invariant($", {minutes:0} minute{(minutes == 1 ? "" : "s")} of swinging")
             : seconds >= 0.5 ? Invariant($", {seconds:0} s of swinging")
             : "";
    }
}
