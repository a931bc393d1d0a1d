namespace Brarato.Core.Interior;

/// <summary>What a crew member works a room or component with; sent on the wire as a byte.</summary>
public enum InteriorToolKind : byte { Seal, Extinguish, Repair, Swap, Suppress, Power, Priority = Power }
