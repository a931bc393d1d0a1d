namespace Brarato.Core.Interior;

/// <summary>Live per-room problems.</summary>
[Flags]
public enum ComponentFlags : byte
{
    /// <summary>
    /// Single-bit values combine; the byte backing leaves room for five more.
    /// </summary>
    None = 0,
    Sparks = 1 << 0,    // electrical damage
    Electrical = 1 << 1,// no local power
    Coolant = 1 << 2,   // coolant lost
}
