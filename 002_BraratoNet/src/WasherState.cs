using Brarato.Core.Items;

namespace Brarato.Net;

/// The washing bench, where you work through a <i>batch</i>: <c>wash</c> calls can add ore at any
/// time, and <c>sieve out</c> takes the water out of the rifflers (see
/// <c>Items/washerWash.md</c>).
public sealed record WasherState(string? InItem, float InKg, string? DoneItem, float DoneKg,
    float TailingsKg, float ThroughKg, float Progress, float RifflesFull, bool HasWater, float CleanedOutKg);
