namespace Brarato.Core.Research;

/// <summary>One line of an element's spectrum: wavelength in nanometres, height 0–1, and
/// the full width in nanometres.</summary>
public readonly record struct SpectralLine(double Nm, double Height, double WidthNm);
