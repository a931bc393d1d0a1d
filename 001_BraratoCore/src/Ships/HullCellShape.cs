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

/// <summary>One more name for the slope, outside the enum: a tenth alias member changes the name the slope prints with.</summary>
public static class HullCellShapeNames
{
    extension(HullCellShape)
    {
        public static HullCellShape Slope45 => HullCellShape.Slope;
    }
}
