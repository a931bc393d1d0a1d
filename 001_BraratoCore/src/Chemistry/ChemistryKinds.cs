/*
 * Chemistry classifications as plain enums; only CompoundClass gives some of its values a second
 * name.
 */
namespace Brarato.Core.Chemistry;

public enum CompoundClass
{
    Element,
    Alloy,
    SaltLike,
    MetalCompound,
    Network,
    Molecular,
    Chain,
    /// <summary>
    /// These four reuse earlier values, so parsing either name gives one value and ToString may
    /// return either name.
    /// </summary>
    Ionic = SaltLike,
    Mixed = MetalCompound,
    HighElements = Network,
    Covalent = Molecular,
}

public enum RadicalKind
{
    Oxide,
    Hydroxide,
    Carbonate,
    Halide,
    Sulfate,
    Nitrate,
    Phosphate,
    Peroxide,
    Superoxide,
    Anion,
    Anhydride,
}

public enum SolubilityClass
{
    None,
    Acid,
    SaltMetalHalide,
    Nitrate,
    SaltMetalSulfateOrCarbonate,
    SaltMetalHydroxide,
    MetalSalt,
    EarthHydroxide,
    EarthSulfate,
}
