namespace Brarato.Core.Blueprints;

/// <summary>
/// The workbench's own limits — complexity, size and price.
/// </summary>
public sealed record DesignLimits
{
    public required int MaxPieces { get; init; }
    public required int MaxSize { get; init; }
    public required double BlueprintKg { get; init; }
}
