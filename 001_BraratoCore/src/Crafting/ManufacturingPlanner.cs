using Brarato.Core.Content;

namespace Brarato.Core.Crafting;

/// <summary>Inputs that influence autopilot plan mode.</summary>
public sealed record PlannerOptions
{
    /// <summary>Whether stock on hand is used toward targets.</summary>
    public bool UseStockForTargets { get; init; } = true;

    /// <summary>Chosen producer per output id when an item has several producers.</summary>
    public IReadOnlyDictionary<string, string>? PreferredRecipes { get; init; }

    /// <summary>Producer recipe ids the autopilot must not use.</summary>
    public IReadOnlySet<string>? ExcludedRecipes { get; init; }

    /// <summary>
    /// Shared instance; its properties are init-only, so callers make variants with a with
    /// expression instead of changing it.
    /// </summary>
    public static readonly PlannerOptions Default = new();
}

/// <summary>One macro step in a resolved dependency plan.</summary>
public sealed record PlanStep(
    string RecipeId,
    string OutputItemId,
    int Runs,
    int OutputCount,
    IReadOnlyList<ItemAmount> Inputs,
    float Seconds,
    int Fee,
    int Depth,
    int CraftableRunsNow)
{
    /// <summary>
    /// A partial count such as 2 of 3 runs still gives false.
    /// </summary>
    public bool CanCraftNow => CraftableRunsNow >= Runs;
}
