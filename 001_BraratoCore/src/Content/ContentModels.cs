using System.Collections.Generic;

namespace Brarato.Core.Content;

/// <summary>A (resource-id, count) pair used by recipes.</summary>
public sealed record ItemAmount(string ItemId, int Count);

public sealed record RecipeDefinition
{
    public required string Id { get; init; }
    public required string OutputItemId { get; init; }
    /// <summary>
    /// Defaults to one output item per craft when left unset.
    /// </summary>
    public int OutputCount { get; init; } = 1;
    /// <summary>
    /// Defaults to a shared empty array, so an unset recipe consumes no inputs.
    /// </summary>
    public IReadOnlyList<ItemAmount> Inputs { get; init; } = System.Array.Empty<ItemAmount>();
    /// <summary>Crafting time in seconds.</summary>
    public float CraftSeconds { get; init; }
    /// <summary>Where the recipe can be crafted; 'fabricator' by default.</summary>
    public string Station { get; init; } = "fabricator";
    public int Fee { get; init; }
}
