using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>
/// A number of identical bonds between two atoms, either of two kinds or of one
/// kind with itself.
/// </summary>
public readonly record struct Bond(Element A, Element B, int Count)
{
    /// <summary>Absolute electronegativity difference, the simple ionicity score.</summary>
    public double ElectronegativityGap => Math.Abs((A.Electronegativity ?? 0) - (B.Electronegativity ?? 0));
}
