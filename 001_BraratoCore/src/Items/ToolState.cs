using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>
/// The worn state of a held tool: its wear, handle fatigue, the tip radius of each end, and
/// what it has done.
/// </summary>
public sealed class ToolState
{
    public double Wear { get; set; }                                     // 0 whole → 1 gone
    public double HandleFatigue { get; set; }
    public double Looseness { get; set; }
    public double Dullness { get; set; }

    // One tip radius per end of the tool.
    public List<double> TipRadiusMm { get; } = new();
    public Dictionary<WorkKind, WorkRecord> Records { get; } = new();
    public int Sharpenings { get; set; }

    public WorkRecord RecordOf(WorkKind work)
        => Records.TryGetValue(work, out var record) ? record : Records[work] = new WorkRecord();

    /// <summary>
    /// The tip radius of each end, filling in any end not yet tracked with its radius as new.
    /// </summary>
    public IReadOnlyList<double> TipsOf(HeldTool tool)
    {
        while (TipRadiusMm.Count < tool.Ends.Count)
            TipRadiusMm.Add(tool.TipAsNewMm(TipRadiusMm.Count));
        return TipRadiusMm;
    }

    public void WornBefore(HeldTool tool, double used)
    {
        TipsOf(tool);
        Wear = Math.Clamp(used, 0, 0.99);
        for (var i = 0; i < tool.Ends.Count; i++)
            TipRadiusMm[i] = tool.TipAsNewMm(i) + Wear * ToolRules.BluntingMm(tool.Ends[i].End);
    }

    public void WearBy(HeldTool tool, Strike strike, double blows = 1)
    {
        TipsOf(tool);
        Wear += strike.Hit.Wear * blows;
        TipRadiusMm[strike.End] += strike.Hit.Wear * blows * ToolRules.BluntingMm(tool.Ends[strike.End].End);
        HandleFatigue += blows / strike.Hit.Handle.LifeBlows;
    }

    /// <summary>
    /// Strikes the block until its mass is taken off or the tool is worn out or its handle gives,
    /// wearing the tool by each blow and tallying the work; the tip is read afresh before each blow.
    /// </summary>
    public WorkTally Work(HeldTool tool, BlockType block, WorkKind work)
    {
        var tally = WorkTally.None;
        var taken = 0.0;
        // The 1e-9 slack keeps rounding from forcing one more blow. The loop also ends once the
        // tool wears out or its handle gives.
        while (taken < block.MassKg - 1e-9 && Wear < 1 && HandleFatigue < 1)
        {
            // Tips are passed in afresh each blow, so blunting from the last blow shapes the next.
            var strike = tool.HitOn(block, work, TipsOf(tool));
            WearBy(tool, strike);
            // Only the part of a blow still needed counts: a 2.5 kg block at 1 kg a blow tallies
            // the third blow at 0.5.
            tally = tally.Plus(WorkTally.OfBlow(strike.Hit,
                Math.Min(1, (block.MassKg - taken) / strike.Hit.Kg)));
            taken += strike.Hit.Kg;
        }
        // Blocks is capped at 1 because the last blow may overshoot. It stays below 1 when the
        // tool gives out first.
        return tally with { Blocks = Math.Min(1, taken / block.MassKg) };
    }

    /// <summary>Sharp: the edge hardly dulled, and every end's tip still close to its fresh radius.</summary>
    public bool IsSharp(HeldTool tool)
        => Dullness < 0.02
           && tool.Ends.Select((end, i) => (i < TipRadiusMm.Count ? TipRadiusMm[i] : tool.TipAsNewMm(i))
                                           - ToolRules.TipMm(end, used: 0)
                                           <= ToolRules.BluntingMm(end.End) / 50)
               .All(sharp => sharp);

    /// <summary>Sharp when sharp; a cast-rough edge never sharpened and barely used is as cast;
    /// anything else is blunted.</summary>
    public EdgeState EdgeOf(HeldTool tool) =>
        IsSharp(tool) ? EdgeState.Sharp
        : tool.CastRough && Sharpenings == 0
          && Dullness - tool.CastDullness < 0.02
          && tool.Ends.Select((end, i) => i >= TipRadiusMm.Count || TipRadiusMm[i] - tool.TipAsNewMm(i)
                                          <= ToolRules.BluntingMm(end.End) / 50).All(fresh => fresh)
              ? EdgeState.AsCast
              : EdgeState.Blunted;

    /// <summary>
    /// Tips return to the radius ToolRules.TipMm gives at zero use, which IsSharp measures from,
    /// not to the as-new radius.
    /// </summary>
    public void Sharpen(HeldTool tool)
    {
        TipsOf(tool);
        for (var i = 0; i < tool.Ends.Count; i++)
            TipRadiusMm[i] = ToolRules.TipMm(tool.Ends[i], used: 0);
        Dullness = 0;
        // Each sharpening costs 0.02 wear, held at 0.99 so that sharpening alone never wears the
        // tool out.
        Wear = Math.Max(Wear, Math.Min(0.99, Wear + 0.02));
        Sharpenings++;
    }
}
