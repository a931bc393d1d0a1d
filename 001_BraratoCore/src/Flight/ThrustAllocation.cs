using System.Numerics;

namespace Brarato.Core.Flight;

/// <summary>What a controller commanded this tick.</summary>
/// <param name="Force">Thrust force.</param>
/// <param name="Torque">Torque.</param>
/// <param name="ThrustOutput">Equivalent thruster output.</param>
/// <param name="ThrustOutputFraction">Equivalent thruster output fraction.</param>
public readonly record struct ThrustAllocation(
    Vector3 Force,
    Vector3 Torque,
    float ThrustOutput,
    float ThrustOutputFraction);
