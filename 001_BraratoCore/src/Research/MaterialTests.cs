using Brarato.Core.Chemistry;
using Brarato.Core.Items;
using Brarato.Core.Players;
namespace Brarato.Core.Research;
/// <summary>
/// The ways a player can ask a material something, and what the answers are. Nothing here changes anything; it takes an object, a material and the world, and says what would be true.
///
/// A substance knows its density and, where it is a metal or an element with known values, its hardness, toughness and strength.
///
/// The test piece is one rod, 40 cm between the supports and 2 cm across. Density answers by weighing it. The bending numbers come from a round rod's section.
/// </summary>
public static class MaterialTests
{
    /// <summary>The span between the dummy's supports, and the thickness of the rod under test.</summary>
    public const double SpanM = 0.4, RodM = 0.02;

    /// <summary>The hammer's energy, and the height it falls from.</summary>
    public const double HammerJ = 150, HammerDropCm = 100;

    /// <summary>The joules a strike loses per toughness squared, before the strength term.</summary>
    public const double StrikeJPerToughnessSquared = 1.8;

    /// <summary>The dent a point leaves in a material tough enough to dent. It gets smaller as the material gets harder.</summary>
    public const double DentWidthMm = 8, DentExponent = -0.93;

    /// <summary>Below this toughness the material cracks under a point rather than denting.</summary>
    public const double DentCracksBelowToughness = 3;

    /// <summary>The break load as a multiple of the yield load. Wood breaks at the first value. Materials of toughness 4 and up break at one plus the second value per point of toughness past three, capped at the third. Everything else breaks at the yield.</summary>
    public const double WoodBreaksOverYield = 1.1, BreakOverYieldPerToughness = 0.15, MaxBreakOverYield = 2.5;

    /// <summary>The lasting sag a material that does not snap picks up for each whole yield load the peak load went past its limit.</summary>
    public const double BentSagMm = 9;

    /// <summary>
    /// Loads are given in kilograms. This turns them into newtons, and turns the yield load in
    /// newtons back into kilograms.
    /// </summary>
    const double Gravity = 9.81;

    /// <summary>The material in something. The first answer that exists wins: the registry's material for it as a part, then its own material, then one built from a pure element's first form when that form's hardness and toughness are known. Otherwise there is none.</summary>
    public static MaterialInfo? MaterialOf(ItemType item, ItemRegistry items)
    {
        // A registry part material beats the item's own, even when the item has one.
        var part = items.PartMaterial(item.Key);
        if (part is not null) return part;
        if (item.Material is not null) return item.Material;
        var formula = item.Formula;
        var whole = formula is not null && Substances.IsFormula(formula, items.Elements)
            ? Formula.Parse(formula, items.Elements) : null;
        // Only a formula naming one pure element goes on. A compound, or text that is not a
        // formula, gives no material.
        if (whole is not { IsElement: true }) return null;
        var element = whole.Parts[0].Element;
        var form = element.Forms[0];
        // The form may be null. Hardness and toughness are both needed to work out the strength.
        if (form?.Hardness is not { } hardness || form.Toughness is not { } toughness) return null;
        return new()
        {
            Class = Bonding.IsMetal(element) ? "metal" : "element",
            DensityKgM3 = form.DensityKgM3, Hardness = hardness, Toughness = toughness,
            StiffnessGpa = form.StiffnessGpa ?? 0,
            StrengthMpa = MetalRules.StrengthMpa(hardness, toughness),
            Look = item.Name,
        };
    }

    /// <summary>Weighed in air, then in water. The volume comes from the mass and the density, and the object loses a kilogram in water for every litre it fills.</summary>
    public static WeighReading Weigh(double kg, MaterialInfo material)
    {
        // Density divided by 1000 is kilograms per litre. The floor stops a zero density from
        // dividing by zero. For example, 7.8 kg at 7800 kg/m³ fills 1 litre.
        var litres = kg / Math.Max(0.000001, material.DensityKgM3 / 1000);
        // Water holds 1 kg a litre, so that 7.8 kg piece weighs 6.8 kg in water. A result below
        // zero means it would float.
        return new(kg, kg - litres, litres * 1000, material.DensityKgM3 / 1000);
    }

    /// <summary>How wide the dent a point leaves is, or <c>null</c> where the material cracked instead.</summary>
    public static double? DentMm(MaterialInfo material) => material.Toughness < DentCracksBelowToughness ? null
        : DentWidthMm * Math.Pow(Math.Max(0.5, material.Hardness), DentExponent);

    /// <summary>How far the rod sags under a load. The elastic part is <c>F·L³/(48·E·I)</c>, with the force at the middle and I = πd⁴/64. A material that does not snap also keeps a lasting bend once the peak load has gone past its limit.</summary>
    public static double SagMm(MaterialInfo material, double loadKg, double peakKg)
    {
        var limits = BendLimits(material);
        // The stiffness floor of 1 GPa keeps a missing stiffness (stored as 0) from dividing by
        // zero. The final ×1000 turns metres into mm. For example, 10 kg on a 200 GPa rod gives I
        // ≈ 7.85e-9 m⁴ and a sag of about 0.083 mm.
        var initialSag = loadKg * Gravity * Math.Pow(SpanM, 3)
            / (48 * Math.Max(1, material.StiffnessGpa) * 1e9 * Math.PI * Math.Pow(RodM, 4) / 64) * 1000;
        // Checking that the limit is above zero prevents a divide by zero when strength is zero. A
        // peak at 1.5 times the limit adds 0.5 × 9 = 4.5 mm.
        var bent = !limits.Stiff && peakKg > limits.Limit && limits.Limit > 0
            ? (peakKg - limits.Limit) / limits.Limit * BentSagMm : 0;
        return initialSag + bent;
    }

    /// <summary>Three things about the rod: the load at which it yields, the load at which it breaks, and whether it snaps without taking a lasting bend.</summary>
    public static (double Limit, double Break, bool Stiff) BendLimits(MaterialInfo material)
    {
        // This is the mid-span load F·L/4 on a section modulus of πd³/32. For example, 250 MPa
        // gives about 1963 N, which is about 200 kg.
        var limit = material.StrengthMpa * 1e6 * Math.PI * Math.Pow(RodM, 3) / (8 * SpanM) / Gravity;
        // Wood is tested first, so tough wood still breaks at 1.1 and snaps. At toughness 4 the
        // ratio is 1.15, and it reaches the 2.5 cap at toughness 13.
        var (over, stiff) = material.Class == "wood" ? (WoodBreaksOverYield, true)
            : material.Toughness >= 4
                ? (Math.Min(MaxBreakOverYield, 1 + BreakOverYieldPerToughness * (material.Toughness - 3)), false)
            : (1, true);
        return (limit, limit * over, stiff);
    }

    /// <summary>How far the hammer swings on after breaking the piece, or <c>null</c> where the piece took all of <see cref="HammerJ"/> and did not break. The energy the piece absorbs grows with toughness squared and with strength.</summary>
    public static double? SwingOnCm(MaterialInfo material)
    {
        // The zero floor keeps the fourth root defined. For example, toughness 5 and 400 MPa give
        // 45 × 4^0.25 ≈ 63.6 J, so the hammer swings on about 57.6 cm.
        var joulesAbsorbed = StrikeJPerToughnessSquared * material.Toughness * material.Toughness
            * Math.Pow(Math.Max(0, material.StrengthMpa) / HammerDropCm, 0.25);
        // If the piece absorbs 150 J or more, there is no swing and the result is null.
        return joulesAbsorbed >= HammerJ ? null : HammerDropCm * (1 - joulesAbsorbed / HammerJ);
    }

    /// <summary>The text of a weighing, for the client's panel.</summary>
    public static string WeighText(WeighReading r) =>
        FormattableString.Invariant($"In air: {r.InAirKg:0.00} kg\n") + (r.Floats
            ? FormattableString.Invariant($"In water: it floats. Held under, it pushes up {-r.InWaterKg:0.00} kg.\n")
            : FormattableString.Invariant($"In water: {r.InWaterKg:0.00} kg\n")) +
        FormattableString.Invariant($"Volume: {r.VolumeCm3:#,0} cm³\nDensity: {r.DensityKgPerL:0.0#} kg a litre");

    /// <summary>The text of a dent measurement.</summary>
    public static string DentText(double? mm) =>
        mm is { } d ? FormattableString.Invariant($"A dent {d:0.0} mm across.") : "It cracked under the point.";

    /// <summary>The text of a strike measurement.</summary>
    public static string StrikeText(double? cm) => cm is { } swing
        ? FormattableString.Invariant($"It broke, and the hammer swung on {swing:0} cm.")
        : "It didn't break: the hammer stopped against it.";

    /// <summary>What the dummy shows after a blow.</summary>
    public static string DummyWords(BlowOutcome outcome, bool armoured) => outcome switch
    {
        BlowOutcome.Cut => "It cut deep into the dummy.",
        BlowOutcome.Pierced => "It went into the dummy.",
        BlowOutcome.CutThroughArmor => "It cut through the plate.",
        BlowOutcome.PiercedArmor => "It went through the plate.",
        BlowOutcome.ArmorHeld => "It cut a deep notch, but didn't go through.",
        BlowOutcome.Glanced => "It glanced off.",
        BlowOutcome.ThroughArmor => "The plate dented in; the dummy rocked.",
        _ => armoured ? "The plate dented in; the dummy rocked." : "The dummy rocked.",
    };
}
