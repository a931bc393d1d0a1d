namespace Brarato.Game.Sim;

/// <summary>
/// The way along the ship's slot rows, front to back, in metres.
/// </summary>
public static class RampJourney
{
    /// <summary>The Z span of slot row <paramref name="row"/>: from its front face to its back face.</summary>
    public static (float a, float b) SlotRunSpan(int row) =>
        (HullPlanHolds.SlotZFront + row * ShipGeometry.Cell, HullPlanHolds.SlotZFront + (row + 1) * ShipGeometry.Cell);
}
