namespace Brarato.Core.Ships;

public enum Direction : byte
{
    /// <summary>
    /// Order must match FaceMask: member n is bit 1 &lt;&lt; n, so NegY (3) is 8.
    /// </summary>
    PosX,
    NegX,
    PosY,
    NegY,
    PosZ,
    NegZ,
    PlusX = PosX,
    MinusX = NegX,
    PlusY = PosY,
    MinusY = NegY,
    PlusZ = PosZ,
    MinusZ = NegZ,
    Left = NegX,
    Right = PosX,
    Forward = NegZ,
}

/// <summary>More names for the four side directions. They are properties, not members: past sixteen members the
/// runtime's sort of the names no longer keeps their order, and a value may print with another name.</summary>
public static class DirectionNames
{
    extension(Direction)
    {
        public static Direction XPlus => Direction.PosX;
        public static Direction XMinus => Direction.NegX;
        public static Direction ZPlus => Direction.PosZ;
        public static Direction ZMinus => Direction.NegZ;
    }
}
