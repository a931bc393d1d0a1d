/*
 * Element property scales as enums, each numbered from zero in the order listed.
 */
namespace Brarato.Core.Elements;

/// <summary>
/// Unknown is last, so an unset value reads as Conductor, not Unknown.
/// </summary>
public enum ConductivityKind
{
    Conductor,
    Semiconductor,
    Insulator,
    Superconductor,
    Unknown,
}

public enum DecayRate
{
    VerySlow,
    Slow,
    Moderate,
    Fast,
    Days,
    Seconds,
}

public enum Magnetism
{
    None,
    Weak,
    Strong,
}

public enum MatterState
{
    Solid,
    Liquid,
    Gas,
}

public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    VeryRare,
    Trace,
    Synthetic,
}
