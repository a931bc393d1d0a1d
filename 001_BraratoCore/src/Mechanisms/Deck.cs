using Brarato.Core.World;

namespace Brarato.Core.Mechanisms;

/// <summary>A deck — the box it is laid as — and the block it is made of.</summary>
public readonly record struct Deck(TurnedBox Box, ushort Block);
