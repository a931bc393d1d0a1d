using System.Numerics;
using System.Text.Json.Serialization;

namespace Brarato.Core.Ships;

/// <summary>
/// One painted cell on a ship's hull. Absence = not part of the hull.
/// </summary>
public readonly record struct HullCell(
    int X, int Y, int Z,
    HullCellMode Mode,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    HullCellShape Shape = HullCellShape.Full,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    byte Rot = 0)
{
    /// <summary>
    /// Computed from X, Y and Z and never written to JSON, so only the three coordinates are
    /// stored.
    /// </summary>
    [JsonIgnore] public Int3 Cell => new(X, Y, Z);
    /// <summary>True for an On cell with a non-Full shape.</summary>
    [JsonIgnore] public bool Shaped => Mode == HullCellMode.On && Shape != HullCellShape.Full;
}
