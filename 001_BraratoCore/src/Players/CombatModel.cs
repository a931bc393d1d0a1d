using System.Linq;

namespace Brarato.Core.Players;

/// <summary>A weapon as combat sees it.</summary>
/// <param name="Item">Item key.</param>
/// <param name="Strike">How it tears or crushes.</param>
/// <param name="HeadKg">Mass at the business end.</param>
/// <param name="TotalKg">Mass of the whole thing.</param>
/// <param name="Hardness">Mohs of the edge or face.</param>
/// <param name="Toughness">Resistance to shock.</param>
/// <param name="ReachM">Length in metres.</param>
/// <param name="Bare">True for the noble handed kind.</param>
/// <remarks>
/// Mass at the head is what a sword swinger does not have. Only swing speed gives a sword energy,
/// which is why a hard light steel out runs a soft heavy one and why both lose to a club outright.
/// </remarks>
public readonly record struct WeaponStats(string Item, StrikeKind Strike, double HeadKg, double TotalKg,
    double Hardness, double Toughness, double ReachM, bool Bare)
{
    /// <summary>Joules put behind a swing when it connects, in place of the ones worked out from the swing. Null when unset.</summary>
    public double? EnergyOverride { get; init; }
    /// <summary>Set for a spear point. A spear cut stays narrow all the way through the flesh.</summary>
    public bool Thrust { get; init; }
    /// <summary>Multiplier on the harm one blow hurts with, by the marks it left on the way in.</summary>
    /// <remarks>
    /// Two ragged wounds a fist apart bleed far more than a clean line, and a limb that already
    /// hangs by a tendon gives up a few more edge widths for the asking.
    /// </remarks>
    public double Wounding { get; init; } = 1.0;
    /// <summary>How long the whole arc takes, overriding the speed a man would swing it at.</summary>
    public double? SwingOverride { get; init; }
    /// <summary>
    /// How good an edge this is. A whetted steel holds its bevel and cuts; a dull one does not.
    /// </summary>
    /// <remarks>
    /// A hardness test measures the material, and a chip kills the edge outright, so the edge is
    /// carried separately and worn down by use where the metal is not. Default is a fresh whetted
    /// edge.
    /// </remarks>
    public double Sharpness { get; init; } = 1.0;
    /// <summary>How far a unit's <see cref="Dullness"/> grows on one landed hit. Zero is an edge that holds.</summary>
    /// <remarks>
    /// A hard martensite edge keeps its form and needs grinding back; a soft bronze one folds over,
    /// needing a wire edge brought along once with horn.
    /// </remarks>
    public double DullingRate { get; init; } = 1.0;
    /// <summary>How dull the edge is now, 0 (whetted) to 1 (blunt).</summary>
    public double Dullness { get; init; }
}

/// <summary>Worn armour.</summary>
/// <param name="Item">Item key.</param>
/// <param name="Kg">Mass over the whole body.</param>
/// <param name="Hardness">Mohs of the surface.</param>
/// <param name="Toughness">Resistance to shock.</param>
/// <param name="DensityKgM3">Density through it.</param>
public readonly record struct ArmorStats(string Item, double Kg, double Hardness, double Toughness, double DensityKgM3)
{
    /// <summary>Multiplier on the plate's stopping power. Unset is one plate.</summary>
    public double Thickness { get; init; } = 1.0;
}

/// <summary>How a blow sits, as the test has it.</summary>
/// <param name="Outcome">Who gave way.</param>
/// <param name="EnergyJ">What was put behind it.</param>
/// <param name="Harm">What it cost.</param>
/// <param name="WeaponWear">Hardness shaved off the weapon.</param>
/// <param name="ArmorWear">Hardness shaved off the armour.</param>
public readonly record struct Blow(BlowOutcome Outcome, double EnergyJ, double Harm, double WeaponWear, double ArmorWear)
{
    /// <summary>The edge's own loss of keenness this blow, fractions of a full bevel's worth.</summary>
    /// <remarks>
    /// Reported apart from <see cref="WeaponWear"/> in case the edge degrades by a rule other than
    /// posture, and it does - see <see cref="WeaponStats.DullingRate"/>.
    /// </remarks>
    public double Dulling { get; init; }
}

/// <summary>The edge cases of fighting bare handed, which are plentiful and therefore here.</summary>
public sealed record FistRules
{
    /// <summary>Mass behind the knuckles.</summary>
    public required double HeadKg { get; init; }
    /// <summary>Mohs of what lands, and so of the knuckles.</summary>
    public required double Hardness { get; init; }
    /// <summary>How the struck surface gives.</summary>
    public required double Toughness { get; init; }
    /// <summary>The share of the strike that stays in the knuckles.</summary>
    public required double HarmShare { get; init; }
    /// <summary>How long a clenched balled fist takes to land.</summary>
    public required double SwingSeconds { get; init; }
}
