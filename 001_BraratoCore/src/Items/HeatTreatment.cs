using System;
using System.Linq;
using Brarato.Core.Chemistry;
using Brarato.Core.Elements;

namespace Brarato.Core.Items;

/// <summary>
/// What heating a worked piece of metal back up and dousing it does to it — steel is the one that remembers.
/// Carbon and nothing much else sit in its crystal grid, so stained to the right band it drinks a quench: the
/// blade bites, and everything it bought is paid for in brittleness, while low furnace work gathers the flaw and
/// seam that can shake it to pieces years later. Everything else — copper, black iron, brass — is soft the way it
/// came out of the mould, and what it picks up is a matter of how badly it was cast, not of how it is treated
/// after. Temper answers to the colour the glow passes through on its way down and nothing else: heat it again to
/// the same temperature a hundred times, it does nothing.
/// </summary>
public static class HeatTreatment
{
    /// <summary>Below this much Dravon the steel is mild and heat treating it does nothing an anvil had not.</summary>
    public const double SteelMinDravonPercent = 0.3;

    /// <summary>Above this it chips the moment heat is put to it, and the piece is wasted.</summary>
    public const double SteelMaxDravonPercent = 2.0;

    /// <summary>At this share quenched the steel has given all the hardness it has to give — a higher carbon band
    /// buys only what pushing past it costs.</summary>
    public const double FullHardeningDravonPercent = 0.8;

    /// <summary>The ceiling a quench on that carbon reaches, Mohs units — above Quartz.</summary>
    public const double HardestQuenched = 7.5;

    /// <summary>The toughness a severity of one gives up at full carbon, as a share of what the steel had — a
    /// strength paid partly in fragility is the whole bargain of it.</summary>
    public const double QuenchToughnessLoss = 0.7;

    /// <summary>The toughness a flaw — a cold letting or a poured seam — gives up.</summary>
    public const double FlawToughnessLoss = 1.0;

    /// <summary>The hardness a cold hammering forges over everything a soft steel was.</summary>
    public const double ColdHardening = 0.5;

    /// <summary>And the toughness the cold hammering costs.</summary>
    public const double ColdToughnessLoss = 1.0;

    /// <summary>The working range, as a share of what it takes to melt the metal (in °C above absolute zero, the
    /// form the glow uses) — the bottom of what it takes to hold it.</summary>
    public const double WorkingLowShare = 0.55;

    /// <summary>And short of the top of it, which is where it breaks.</summary>
    public const double WorkingHighShare = 0.9;

    /// <summary>The span above 150°C over which tempering takes back all the hardness a quench gave, in °C.</summary>
    public const double TemperSpanC = 450.0;

    /// <summary>And how fast the toughness the quench cost comes back as the temper rises above 150°C, in °C.</summary>
    public const double TemperToughnessC = 50.0;

    /// <summary>
    /// Melt shares are taken on the absolute scale, then converted back to °C. A 1500°C melt is
    /// 1773.15 above absolute zero, which gives a working band of about 702°C to 1323°C.
    /// </summary>
    private const double AbsoluteZeroC = -273.15;
    private const string Dravon = "Dv";

    /// <summary>How harshly a quench bites — straight water is the reference, brine harsher and oil gentler.</summary>
    public static double Severity(QuenchKind quench) => quench switch
    {
        QuenchKind.Water => 1.0,
        QuenchKind.Brine => 1.25,
        QuenchKind.Oil => 0.65,
        _ => 0.0,
    };

    /// <summary>
    /// True when <paramref name="mix"/> is steel worth quenching — iron with the carbon band's share of a smith's
    /// alloy in it; anything outside it is returned as made, and a quench on it does literally nothing.
    /// </summary>
    public static bool Hardens(MetalMix? mix)
    {
        // The lead is the first metal in the mix's part order. With a null mix or no metal part at
        // all, lead comes out null and the method answers false.
        Element? lead = mix?.Parts.FirstOrDefault(p => Bonding.IsMetal(p.element)).element;
        if (lead is null || !MetalRules.TakesUpSmallAtoms(lead)) return false;
        // A non-null lead could only have come from mix, so the null-forgiving use holds here.
        double dravon = mix!.PercentOf(Dravon);
        // Both ends of the band count as steel, so 0.3% and 2.0% exactly still harden.
        return dravon >= SteelMinDravonPercent && dravon <= SteelMaxDravonPercent;
    }

    /// <summary>
    /// The band, in °C, to heat a piece of metal to for shaping — a band rather than an exact glow, so working it
    /// needs watching rather than guessing, and reaching higher than it leaves a temper colour that no amount of
    /// tapping writes over. The bottom is what it takes to hold the metal, the top is what it takes before it
    /// breaks up.
    /// </summary>
    public static (double Lowest, double Highest) WorkingHeat(double meltC)
        => (WorkingLowShare * (meltC - AbsoluteZeroC) + AbsoluteZeroC,
            WorkingHighShare * (meltC - AbsoluteZeroC) + AbsoluteZeroC);

    /// <summary>
    /// The same metal as it came out of its own billet, then treated — what reheating it and putting it in the
    /// tank does to it — without changing what it is, so every use and value derived from it is unaffected.
    /// </summary>
    public static MaterialInfo Apply(MaterialInfo material, MetalMix? mix, CastFinish? finish)
    {
        // With no finish the material comes back untouched, even when it is hardenable steel.
        if (finish is null) return material;
        // Cold work goes through Retuned, so strength is recomputed. A flaw costs 1.5 toughness,
        // floored at 1, and leaves hardness and StrengthMpa as they were. Any other soundness is
        // handed to Casting.AsCast.
        MaterialInfo worked = finish.Soundness switch
        {
            Soundness.Sound => finish.ColdWorked
                ? Retuned(material, material.Hardness + ColdHardening, material.Toughness - ColdToughnessLoss)
                : material,
            Soundness.ColdShut or Soundness.Seamed =>
                material with { Toughness = Math.Max(1.0, material.Toughness - 0.5 - FlawToughnessLoss) },
            _ => Casting.AsCast(material),
        };
        // Any quench starts from the cast or worked result, never from the raw material.
        if (finish.Quench == QuenchKind.None || !Hardens(mix)) return worked;
        double hardness = worked.Hardness;
        double toughness = worked.Toughness;
        // Mix is non-null here because Hardens returned true. Water at 0.6% Dv gives 1.0 × 0.75 =
        // 0.75. Brine at 0.8% gives 1.25, which is capped to 1. Oil at 0.8% gives 0.65.
        double bite = Math.Min(1.0, Severity(finish.Quench) * Math.Min(1.0, mix!.PercentOf(Dravon) / FullHardeningDravonPercent));
        // Hardness moves toward the ceiling by the bite fraction: 4 with a bite of 0.75 becomes 4
        // + 0.75 × 3.5 = 6.625. A piece already above 7.5 gains nothing.
        double quenchedHardness = hardness + bite * Math.Max(0.0, HardestQuenched - hardness);
        // Toughness 5 with a bite of 0.75 becomes 5 × (1 − 0.525) = 2.375.
        double quenchedToughness = toughness * (1.0 - QuenchToughnessLoss * bite);
        if (finish.TemperC is not int temperC) return Retuned(worked, quenchedHardness, quenchedToughness);
        // The share of quench hardness kept after tempering. It is 1 at 150°C or below, 0.5 at
        // 375°C, and 0 from 600°C up.
        double kept = Math.Clamp(1.0 - (temperC - 150) / TemperSpanC, 0.0, 1.0);
        // Tempering blends back toward the pre-quench values. At 250°C the toughness lost is
        // scaled by e^−2 ≈ 0.135, so 5 and 2.375 give about 4.65.
        return Retuned(worked, hardness + kept * (quenchedHardness - hardness),
            toughness - (toughness - quenchedToughness) * Math.Exp(-Math.Max(0, temperC - 150) / TemperToughnessC));
    }

    /// <summary>
    /// What the glow books the heat as — the nearest of a handful of colours, since guessing an exact temperature
    /// off a colour is honest none of the time and pretty much all of it up here.
    /// </summary>
    public static string GlowWords(double celsius) => celsius switch
    {
        < 480 => "dark",
        < 650 => "dull red",
        < 800 => "cherry red",
        < 950 => "bright red",
        < 1100 => "orange",
        < 1250 => "yellow",
        _ => "yellow-white",
    };

    /// <summary>
    /// The steel's temper colour at a heat — pale straw and on down to grey; nothing at all below 200°C.
    /// </summary>
    public static string? TemperColour(double celsius) => celsius switch
    {
        < 200 => null,
        < 230 => "pale straw",
        < 250 => "straw",
        < 270 => "brown",
        < 290 => "purple",
        < 320 => "blue",
        _ => "grey",
    };

    /// <summary>
    /// A metal's hardness capped at what Mohs' scale reaches — its strength is not a unit that knows where that
    /// stops, so it is intercepted before the scale is asked rather than clamped after it has scored the metal.
    /// </summary>
    private static MaterialInfo Retuned(MaterialInfo material, double hardness, double toughness)
    {
        // Hardness is capped at 10 and toughness floored at 1. Strength is then derived from those
        // two values, so the three always agree.
        double score = Math.Min(10.0, hardness);
        double strongest = Math.Max(1.0, toughness);
        return material with { Hardness = score, Toughness = strongest, StrengthMpa = MetalRules.StrengthMpa(score, strongest) };
    }
}
