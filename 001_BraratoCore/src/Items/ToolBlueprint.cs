namespace Brarato.Core.Items;

/// <summary>A built tool, by its name and data key.</summary>
public sealed record ToolBlueprint(string Name, string Key);
