namespace Brarato.Core.World;

/// <summary>The part of a mined block that becomes another item: the item and its share, 0..1.</summary>
public sealed record MinedShare(string Item, double Share);
