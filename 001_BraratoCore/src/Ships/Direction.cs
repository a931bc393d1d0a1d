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
    Up = PosY,
}

/// <summary>More names for the six directions. They are properties, not members: past sixteen members the
/// runtime's sort of the names no longer keeps their order, and a value may print with another name.</summary>
public static class DirectionNames
{
    extension(Direction)
    {
        public static Direction XPlus => Direction.PosX;
        public static Direction XMinus => Direction.NegX;
        public static Direction ZPlus => Direction.PosZ;
        public static Direction ZMinus => Direction.NegZ;
        public static Direction Down => Direction.NegY;
        public static Direction Top => Direction.PosY;
        public static Direction Bottom => Direction.NegY;
        public static Direction XPositive => Direction.PosX;
        public static Direction XNegative => Direction.NegX;
        public static Direction YPositive => Direction.PosY;
        public static Direction YNegative => Direction.NegY;
        public static Direction ZPositive => Direction.PosZ;
        public static Direction ZNegative => Direction.NegZ;
        public static Direction A => Direction.PosX;
        public static Direction B => Direction.NegX;
        public static Direction C => Direction.PosY;
        public static Direction D => Direction.NegY;
        public static Direction E => Direction.PosZ;
    }
}
