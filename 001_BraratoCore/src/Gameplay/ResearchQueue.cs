/*
 * Records for a research unlock and its credit, time and item cost.
 */
namespace Brarato.Core.Gameplay;

public sealed record ResearchUnlock(UnlockKind Kind, string? Id = null, int Amount = 0);

public sealed record ResearchCost(int Credits, float Seconds, IReadOnlyList<Content.ItemAmount> Items);
