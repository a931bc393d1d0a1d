using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>An amount of a compound, in moles.</summary>
public readonly record struct Term(double Moles, Formula Formula);

/// <summary>
/// A chemical equation, balanced or not. `FreeEnergyKj` approximates the Gibbs energy of the
/// equation as written: its enthalpy minus the temperature times a fixed entropy of
/// 0.18 kJ·K⁻¹ per mole of gas produced.
///
/// `ThresholdC` is the lowest temperature, on a 5 °C grid, at which that energy is negative,
/// floored at a start temperature (by default `400 °C`).
/// </summary>
public sealed class Reaction
{
    public const double DefaultStartC = 400;

    public Reaction(string kind, IReadOnlyList<Term> reactants, IReadOnlyList<Term> products)
    {
        Kind = kind;
        Reactants = reactants;
        Products = products;
    }

    public string Kind { get; }
    public IReadOnlyList<Term> Reactants { get; }
    public IReadOnlyList<Term> Products { get; }

    /// <summary>
    /// Any term without formation data makes the enthalpy NaN. FreeEnergyKj is then never negative,
    /// so ThresholdC returns null.
    /// </summary>
    public double EnthalpyKj =>
        Sum(Products, t => Thermo.FormationKj(t.Formula) ?? double.NaN)
            - Sum(Reactants, t => Thermo.FormationKj(t.Formula) ?? double.NaN);

    /// <summary>True if every element in the equation nets to zero moles either side.</summary>
    public bool IsBalanced
    {
        get
        {
            var net = new Dictionary<int, double>();
            foreach (var (m, f) in Reactants)
            {
                foreach (var (e, c) in f.Parts)
                {
                    net[e.Number] = net.GetValueOrDefault(e.Number) + m * c;
                }
            }
            foreach (var (m, f) in Products)
            {
                foreach (var (e, c) in f.Parts)
                {
                    net[e.Number] = net.GetValueOrDefault(e.Number) - m * c;
                }
            }
            // The tolerance admits fractional coefficients such as 0.5. An element present on only
            // one side leaves a nonzero net.
            return net.Values.All(v => Math.Abs(v) < 1e-9);
        }
    }

    /// <summary>The change in moles of *gas* (products minus reactants) — the `-T·ΔS` direction.</summary>
    public double GasMolesChange(double celsius) =>
        Sum(Products, t => IsGas(t.Formula, celsius) ? 1.0 : 0)
            - Sum(Reactants, t => IsGas(t.Formula, celsius) ? 1.0 : 0);

    /// <summary>
    /// The approximate Gibbs energy of the equation as written at `celsius`: the enthalpy
    /// minus the absolute temperature times 0.18 kJ·K⁻¹ per mole of gas produced.
    /// </summary>
    public double FreeEnergyKj(double celsius) =>
        EnthalpyKj - Thermo.ToKelvin(celsius) * 0.18 * GasMolesChange(celsius);

    /// <summary>
    /// The lowest temperature (scanning from `-270 °C` up to `limitC` in 5 °C steps) at which
    /// the free energy is negative, raised to at least `startC`, or `null` if it never is.
    /// </summary>
    public double? ThresholdC(double startC = DefaultStartC, double limitC = 5000)
    {
        // The scan takes up to 1055 steps. Each step looks up every term's state, which is served
        // from the properties cache after the first step.
        for (double celsius = -270; celsius <= limitC; celsius += 5)
        {
            if (FreeEnergyKj(celsius) < 0)
            {
                // A reaction already favourable below startC reports startC. Example: negative at
                // -270 °C returns 400.
                return Math.Max(celsius, startC);
            }
        }
        return null;
    }

    public override string ToString() =>
        Terms(Reactants) + " -> " + Terms(Products);

    internal static string Terms(IEnumerable<Term> terms) =>
        string.Join(" + ", terms.Select(t =>
            (Math.Abs(t.Moles - 1) < 1e-9 ? "" : t.Moles.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " ")
            + t.Formula));

    private static bool IsGas(Formula formula, double celsius) =>
        Properties.Of(formula).StateAt(celsius) == MatterState.Gas;

    private static double Sum(IEnumerable<Term> terms, Func<Term, double> perMole) =>
        terms.Sum(t => t.Moles * perMole(t));
}
