namespace Brarato.Core.Items;

/// <summary>
/// Where a strike landed: the hit, the end it was struck with, and whether it landed on the handle.
/// </summary>
public sealed record Strike(ToolHit Hit, int End, bool OnHandle = false);
