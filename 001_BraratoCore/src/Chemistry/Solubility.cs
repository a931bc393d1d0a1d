using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>How much a salt dissolves, in kilograms of salt to a kilogram of water, for what kind of salt it is. It is a working model, not a chart.
/// Water is left out.
/// </summary>
public sealed class Solubility
{
    /// <summary>A salt dissolved at least this much in a kilogram of water stays in it; less is set out as a residue.
    /// </summary>
    public const double SparinglyKgPerKg = 0.01;

    /// <summary>
    /// Low is the limit at 20 C and High the limit at 100 C. LimitKgPerKg interpolates between
    /// them. Acid and None have no entry.
    /// </summary>
    private static readonly Dictionary<SolubilityClass, (double Low, double High)> Limits = new()
    {
        [SolubilityClass.SaltMetalHalide] = (0.36, 0.39),
        [SolubilityClass.Nitrate] = (0.32, 2.4),
        [SolubilityClass.SaltMetalSulfateOrCarbonate] = (0.20, 0.45),
        [SolubilityClass.SaltMetalHydroxide] = (1.1, 3.4),
        [SolubilityClass.MetalSalt] = (0.21, 0.75),
        [SolubilityClass.EarthHydroxide] = (0.0017, 0.0017),
        [SolubilityClass.EarthSulfate] = (0.0020, 0.0020),
    };

    public Solubility(Salts salts) => Salts = salts;

    public Salts Salts { get; }

    /// <summary>Which solubility class a formula is in, or <see cref="SolubilityClass.None"/> if it reads as none of them. A formula of two metals
    /// with no radical reads as no salt at all.
    /// </summary>
    public SolubilityClass ClassOf(Formula formula)
    {
        var salt = Salts.Parse(formula);
        if (salt is null) return SolubilityClass.None;
        if (salt.IsAcid) return SolubilityClass.Acid;
        // A giver that is not a metal (Av) and not an acid is in no class.
        if (!Bonding.IsMetal(salt.Giver)) return SolubilityClass.None;
        var radical = salt.Radical.Kind;
        // A Vk halide of a group 2 or other metal falls to None, which has no limit, so it
        // settles. Group 1 Vk halides are still SaltMetalHalide.
        var caustic = radical == RadicalKind.Halide && salt.Radical.Formula.Parts[0].Element.Symbol == "Vk";
        return salt.Giver.MainGroup switch
        {
            1 => radical switch
            {
                RadicalKind.Halide => SolubilityClass.SaltMetalHalide,
                RadicalKind.Nitrate => SolubilityClass.Nitrate,
                RadicalKind.Carbonate or RadicalKind.Sulfate => SolubilityClass.SaltMetalSulfateOrCarbonate,
                RadicalKind.Hydroxide => SolubilityClass.SaltMetalHydroxide,
                _ => SolubilityClass.None,
            },
            2 => radical switch
            {
                RadicalKind.Nitrate => SolubilityClass.Nitrate,
                RadicalKind.Halide when !caustic => SolubilityClass.MetalSalt,
                RadicalKind.Hydroxide => SolubilityClass.EarthHydroxide,
                RadicalKind.Sulfate => SolubilityClass.EarthSulfate,
                _ => SolubilityClass.None,
            },
            _ => radical switch
            {
                RadicalKind.Halide when !caustic => SolubilityClass.MetalSalt,
                RadicalKind.Sulfate or RadicalKind.Nitrate => SolubilityClass.MetalSalt,
                _ => SolubilityClass.None,
            },
        };
    }

    /// <summary>How much of a salt the water takes at this temperature; infinity for an acid, which takes any, and zero where none comes into the model.</summary>
    public double LimitKgPerKg(Formula formula, double celsius)
    {
        var cls = ClassOf(formula);
        if (cls == SolubilityClass.Acid) return double.PositiveInfinity;
        if (!Limits.TryGetValue(cls, out var limit)) return 0d;
        // Example: at 60 C the fraction is 0.5, so a group 1 halide gets 0.36 + 0.03 × 0.5 =
        // 0.375. Below 20 C the 20 C value holds, and above 100 C the 100 C value. A NaN
        // temperature passes through Clamp, and the next line turns it into the 20 C value.
        var fraction = Math.Clamp((celsius - 20d) / 80d, 0d, 1d);
        return limit.Low + (limit.High - limit.Low) * (double.IsFinite(fraction) ? fraction : 0d);
    }

    /// <summary>True if a kilogram of boiling water takes at least <see cref="SparinglyKgPerKg"/> of the salt.</summary>
    public bool Dissolves(Formula formula) => LimitKgPerKg(formula, 100d) >= SparinglyKgPerKg;

    /// <summary>True if a kilogram of water takes less than <see cref="SparinglyKgPerKg"/> at this temperature, so the salt sets out as a residue.
    /// Water itself never settles.
    /// </summary>
    public bool Settles(Formula formula, double celsius) => !formula.Equals(Salts.Water) && LimitKgPerKg(formula, celsius) < SparinglyKgPerKg;
}
