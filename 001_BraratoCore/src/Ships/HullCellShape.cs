namespace Brarato.Core.Ships;

public enum HullCellShape : byte
{
    /// <summary>
    /// Implicit byte values 0–6 in order; append new shapes to keep numbers.
    /// </summary>
    Full,
    Slope,
    Wedge,
    Corner45,
    InnerCorner,
    Half,
    Rounded,
    Slope45 = Slope,
    None = Full,
    SlopeFlat = Slope,
    TriH = Wedge,
    PlaneV = Corner45,
    Diag = Corner45,
    Inner = InnerCorner,
    HalfBlock = Half,
    QuadRound = Rounded,
    Round = Rounded,
}
