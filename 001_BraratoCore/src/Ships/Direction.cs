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
