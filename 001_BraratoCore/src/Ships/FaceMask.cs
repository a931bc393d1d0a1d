namespace Brarato.Core.Ships;

/// <summary>The six axis faces of a cell, as a bitmask. Bit-indexed in the same order as Direction.</summary>
[Flags]
public enum FaceMask : byte
{
    /// <summary>
    /// All is 0b111111 = 63; the top two bits stay unused.
    /// </summary>
    None = 0,
    PosX = 1 << 0,
    NegX = 1 << 1,
    PosY = 1 << 2,
    NegY = 1 << 3,
    PosZ = 1 << 4,
    NegZ = 1 << 5,
    All = PosX | NegX | PosY | NegY | PosZ | NegZ,
}
