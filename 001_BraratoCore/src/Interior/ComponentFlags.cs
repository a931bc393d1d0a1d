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

/// <summary>More names for the three flags. They are properties, not members: a flags value prints with the last
/// name declared for it and serialises with the first, so another member would change one of the two.</summary>
public static class ComponentFlagNames
{
    extension(ComponentFlags)
    {
        public static ComponentFlags Sparking => ComponentFlags.Sparks;
        public static ComponentFlags Destroyed => ComponentFlags.Electrical;
        public static ComponentFlags Vented => ComponentFlags.Coolant;
    }
}
