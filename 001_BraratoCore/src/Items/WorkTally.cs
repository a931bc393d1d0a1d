using Brarato.Core.World;

namespace Brarato.Core.Items;

/// <summary>
/// Work a tool has done: blocks taken, blows struck, seconds swung, food spent, head wear, and the
/// thinnest handle margin met.
/// </summary>
public sealed record WorkTally(double Blocks, double Blows, double SwingSeconds, double FoodKj, double HeadWear,
    double WorstHandleMargin)
{
    public static WorkTally None { get; } = new(0, 0, 0, 0, 0, double.PositiveInfinity);

    /// <summary>One blow, or the <paramref name="share"/> of it that was needed.</summary>
    public static WorkTally OfBlow(ToolHit hit, double share) =>
        new(0, share, share * hit.Swing.Seconds, share * hit.Swing.EffortJ / 1000.0, share * hit.Wear, hit.Handle.Margin);

    public WorkTally Plus(WorkTally other) =>
        new(Blocks + other.Blocks, Blows + other.Blows, SwingSeconds + other.SwingSeconds, FoodKj + other.FoodKj,
            HeadWear + other.HeadWear, Math.Min(WorstHandleMargin, other.WorstHandleMargin));

    public double SecondsPerBlock => SwingSeconds / Blocks;

    public double FoodKjPerBlock => FoodKj / Blocks;

    /// <summary>Blocks until the head is worn away, at this rate of wear.</summary>
    public double LifeBlocks => HeadWear > 0 ? Blocks / HeadWear : double.PositiveInfinity;

    /// <summary>Blocks until the handle gives, at the thinnest margin met.</summary>
    public double HandleBlocks => Blows > 0
        ? Math.Pow(WorstHandleMargin, ToolRules.FatiguePower) * Blocks / Blows
        : double.PositiveInfinity;
}

/// <summary>What a tool has done at one kind of work: all of it, the latest blocks, and the blocks it was done on.</summary>
public sealed class WorkRecord
{
    /// <summary>The blocks a grade is drawn from.</summary>
    public const double GradedBlocks = 20;

    private readonly Queue<WorkTally> _recent = new();
    private WorkTally _first = WorkTally.None;

    public WorkTally Total { get; private set; } = WorkTally.None;

    /// <summary>The latest work, at least <see cref="GradedBlocks"/> blocks of it once there is that much.</summary>
    public WorkTally Lately { get; private set; } = WorkTally.None;

    /// <summary>Blocks worked, by block key.</summary>
    public Dictionary<string, double> ByBlock { get; } = new();

    public void Add(string block, WorkTally tally)
    {
        Total = Total.Plus(tally);
        ByBlock[block] = ByBlock.GetValueOrDefault(block) + tally.Blocks;
        if (_first.Blocks < GradedBlocks) _first = _first.Plus(tally);

        _recent.Enqueue(tally);
        while (_recent.Count > 1 && _recent.Skip(1).Sum(t => t.Blocks) >= GradedBlocks) _recent.Dequeue();
        Lately = _recent.Aggregate(WorkTally.None, (sum, t) => sum.Plus(t));
    }

    /// <summary>The grade of the latest work, once <see cref="GradedBlocks"/> blocks are done.</summary>
    public ToolGrade? Grade(WorkKind work) => Total.Blocks >= GradedBlocks ? ToolRules.GradeOf(work, Lately) : null;

    /// <summary>The grade of the first <see cref="GradedBlocks"/> blocks, while the tool was new.</summary>
    public ToolGrade? GradeWhenNew(WorkKind work) => _first.Blocks >= GradedBlocks ? ToolRules.GradeOf(work, _first) : null;
}

/// <summary>The block each kind of work is measured against.</summary>
public sealed class WorkYardstick
{
    private readonly Dictionary<WorkKind, BlockType> _blocks = new();

    public WorkYardstick(ItemRegistry items, BlockRegistry blocks)
    {
        foreach (var block in blocks.All)
        {
            if (ToolRules.WorkOf(block) is { } work && !_blocks.ContainsKey(work)) _blocks[work] = block;
        }
    }

    /// <summary>The first block in the registry that asks for this work.</summary>
    public BlockType Of(WorkKind work) =>
        _blocks.GetValueOrDefault(work) ?? throw new InvalidOperationException($"No block asks for {work} work.");
}
