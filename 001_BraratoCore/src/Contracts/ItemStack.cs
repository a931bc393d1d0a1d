namespace Brarato.Core.Contracts;

/// <summary>
/// A count of one item as carried in manifests, results and hangar DTOs; Condition is 0..1 (1 = new).
/// </summary>
public sealed record ItemStack(string ItemId, int Count, float Condition = 1f);
