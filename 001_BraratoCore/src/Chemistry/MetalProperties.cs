namespace Brarato.Core.Chemistry;

/// <summary>
/// A metal's materials properties: hardness, toughness, density, melting point, strength,
/// conductivity and stiffness.
/// </summary>
public sealed record MetalProperties(double Hardness, double Toughness, double DensityKgM3, double MeltC,
    double StrengthMpa, double ConductivityRelative, double StiffnessGpa);
