/*
 * Holds one tool's measures immutably: required values are set once through init into readonly
 * fields, while HitsNew, HandleMargin and ChipShare are read from Fresh on every access.
 */
namespace Brarato.Core.Items;

/// <summary>Measures of a tool at work, when fresh and over its life.</summary>
public sealed record ToolEvaluation
{
    private readonly ToolHit fresh;
    private readonly double hitsPerBlock;
    private readonly double secondsPerBlock;
    private readonly double effortKjPerBlock;
    private readonly double lifeBlocks;
    private readonly double handleBlocks;

    /// <summary>
    /// If this is set to null, HitsNew, HandleMargin and ChipShare throw when read.
    /// </summary>
    public required ToolHit Fresh
    {
        get => fresh;
        init => fresh = value;
    }

    /// <summary>
    /// This is Fresh's BlockKg divided by Kg: 3 over 1.5 gives 2, and a zero Kg gives infinity or
    /// NaN rather than an exception.
    /// </summary>
    public double HitsNew => Fresh.HitsPerBlock;

    public required double HitsPerBlock
    {
        get => hitsPerBlock;
        init => hitsPerBlock = value;
    }

    public required double SecondsPerBlock
    {
        get => secondsPerBlock;
        init => secondsPerBlock = value;
    }

    public required double EffortKjPerBlock
    {
        get => effortKjPerBlock;
        init => effortKjPerBlock = value;
    }

    public required double LifeBlocks
    {
        get => lifeBlocks;
        init => lifeBlocks = value;
    }

    public double HandleMargin => Fresh.Handle.Margin;

    public required double HandleBlocks
    {
        get => handleBlocks;
        init => handleBlocks = value;
    }

    public double ChipShare => Fresh.ChipShare;
}
