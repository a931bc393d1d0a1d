namespace Brarato.Core.Flight;

/// <summary>
/// The flight-mode enum's projection onto the existing flight-assist model —
/// <see cref="FlightMode.Coupled"/> maps to <see cref="FlightAssist.Cruise"/>, every other mode to
/// <see cref="FlightAssist.Dampers"/>; a convention, not a new dynamics mode. (DESIGN-0002.md, Flight physics.)
/// </summary>
public static class FlightModes
{
    /// <summary>
    /// Only Coupled maps to Cruise. Every other value, including any added later, falls through to
    /// Dampers.
    /// </summary>
    public static FlightAssist ToAssist(this FlightMode mode)
        => mode == FlightMode.Coupled ? FlightAssist.Cruise : FlightAssist.Dampers;
}
