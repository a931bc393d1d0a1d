using System;
using System.Linq;
using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>
/// Turns what's in the crucible into metal properties. A pure metal is what its element is; a mix is
/// averaged over its metals by atom count and shifted by what's dissolved in it or tucked between its atoms.
/// </summary>
public static class MetalRules
{
    /// <summary>The constant in how strong a metal is for its hardness.</summary>
    public const double StrengthPerHardness = 4.4;

    /// <summary>
    /// How unevenly strength rises with hardness: twice as hard is far more than twice as strong.
    /// </summary>
    public const double StrengthExponent = 2.55;

    /// <summary>Below this toughness a metal is brittle and its strength falls in proportion.</summary>
    public const double BrittleBelowToughness = 4;

    /// <summary>An impurity's atom must be at most this fraction of the main metal's atom to tuck in between
    /// its atoms.</summary>
    public const double TuckedInSizeRatio = 0.62;

    public const double DravonLimitPercent = 4.5;

    /// <summary>How much a dissolved metal of a different atom size hardens the main one, pressing its atom
    /// rows out of line.</summary>
    private const double SizeHardening = 40;
    /// <summary>A metal whose atom size is within this fraction of the main metal's dissolves in it; further off
    /// it stays apart and weakens the mix.</summary>
    private const double DissolvesWithin = 0.15;

    /// <summary>Small atoms harden a metal: they sit in the spaces between its atoms, stopping slip. Capped at
    /// <see cref="TuckedInHardeningCap"/>.</summary>
    private const double TuckedInHardening = 2.6;
    /// <summary>Past this a metal holds no more of an impurity between its atoms.</summary>
    private const double TuckedInHardeningCap = 0.05;
    /// <summary>Strength from hardness, cut down in proportion where toughness is below
    /// <see cref="BrittleBelowToughness"/>.</summary>
    public static double StrengthMpa(double hardness, double toughness)
        => StrengthPerHardness * Math.Pow(Math.Max(0, hardness), StrengthExponent) * Math.Min(1, toughness / BrittleBelowToughness);

    public static MetalProperties Of(Element element)
    {
        // Only the first form is read; a missing hardness or toughness counts as 1, and a missing
        // melting point falls back to the boiling point, then 0.
        ElementForm form = element.Forms[0];
        double hardness = form.Hardness ?? 1, toughness = form.Toughness ?? 1;
        return new MetalProperties(hardness, toughness, form.DensityKgM3,
            element.MeltC ?? element.BoilC ?? 0, StrengthMpa(hardness, toughness),
            form.Conductivity.Relative ?? 0, form.StiffnessGpa ?? 0);
    }

    /// <summary>
    /// Nitrogen, carbon and boron are small enough to tuck in between a metal's atoms, filling the
    /// spaces its slip has to push through. Only metals of groups B1 to B3 without a cohesion value take them up.
    /// </summary>
    public static bool TakesUpSmallAtoms(Element metal)
        => metal.Group is "B1" or "B2" or "B3" && metal.CohesionKj is null;
    public static MetalProperties Of(MetalMix mix)
    {
        // A pure mix takes its element's values as they are, with no averaging and no shifts.
        if (mix.IsPure) return Of(mix.Main);

        // Metals and what's in them, each counted by how many atoms it is: a dram of iron among a mole of
        // tin moves the hardness by the iron's atoms, not its mass.
        var atoms = mix.Parts.Select(p => (E: p.E, Amount: p.Amount / p.E.Mass)).ToList();
        double total = atoms.Sum(m => m.Amount);
        // These fractions sum to 1 over every part, metals and non-metals alike.
        var fraction = atoms.Select(m => (m.E, Amount: m.Amount / total)).ToList();
        var metals = fraction.Where(a => Bonding.IsMetal(a.E)).ToList();
        // The main metal is whichever there's most of; without any metal the mix's own main element stands in.
        Element main = metals.Count > 0 ? metals.MaxBy(a => a.Amount).E : mix.Main;
        // With a main atom of 126 pm, any non-metal of 78 pm or less counts as tucked in.
        var tuckedIn = fraction.Where(a => !Bonding.IsMetal(a.E) && a.E.RadiusPm <= TuckedInSizeRatio * main.RadiusPm).ToList();
        // Strays are the non-metals too big to tuck in.
        var strays = fraction.Where(a => !Bonding.IsMetal(a.E) && !tuckedIn.Contains(a)).ToList();
        // The floor keeps a mix with no metals from dividing by zero; averages over metals then
        // come out 0.
        double metalShare = Math.Max(1e-9, metals.Sum(a => a.Amount));

        // Average over the metals alone, weighted by each one's share of the metal atoms.
        double Share(Func<Element, double> value) =>
            metals.Sum(a => value(a.E) * a.Amount) / metalShare;

        // Metals close enough in atom size to the main one dissolve in it, and the further their size is off,
        // the more they bend its atom rows.
        double sizeDifference = metals.Where(a => a.E != main
            && Math.Abs(a.E.RadiusPm - main.RadiusPm) / main.RadiusPm <= DissolvesWithin)
            .Sum(a => Math.Pow(Math.Abs(a.E.RadiusPm - main.RadiusPm) / main.RadiusPm, 1.5) * Math.Sqrt(a.Amount));

        // The capped square root keeps this bonus at or below 2.6 × √0.05, about 0.58.
        double tuckedInHardening = TakesUpSmallAtoms(main)
            ? TuckedInHardening * Math.Sqrt(Math.Min(tuckedIn.Sum(a => a.Amount), TuckedInHardeningCap))
            : 0;
        // Hardness never goes above 10.
        double hardness = Math.Min(10,
            Share(static e => e.Forms[0].Hardness ?? 1) * (1 + SizeHardening * sizeDifference + tuckedInHardening)); // Dissolved metals and small atoms the main metal takes up both add to its hardness.
        // Small atoms past a trace make the metal brittle, strays more so, and each metal too far off in size to
        // dissolve cuts the toughness further.
        double toughness = Share(static e => e.Forms[0].Toughness ?? 1)
            * Math.Max(DissolvesWithin, 1 - 4 * Math.Max(0, tuckedIn.Sum(a => a.Amount) - 0.01))
            * Math.Max(DissolvesWithin, 1 - 5 * strays.Sum(a => a.Amount));
        // A metal with a tenth of the atoms that is too far off in size multiplies toughness by
        // 0.7. The multiplier never falls below 0.25.
        foreach (var a in metals.Where(a => a.E != main && Math.Abs(a.E.RadiusPm - main.RadiusPm) / main.RadiusPm > DissolvesWithin))
            toughness *= Math.Max(0.25, 1 - 3 * a.Amount);

        // Density from the metals by mass, each taking up its own volume
        double dense = mix.Parts.Where(p => Bonding.IsMetal(p.E)).Sum(p => p.Amount / p.E.Forms[0].DensityKgM3);
        // This is 100 over the metals' summed volume. For example, 50 of a 7870 metal and 50 of an
        // 8960 one give about 8380.
        double density = dense > 0 ? 100 / dense : mix.Main.Forms[0].DensityKgM3;
        // The tucked-in atoms lower the melting point by at most 340.
        double melt = Share(static e => e.MeltC ?? e.BoilC ?? 0) // One metal melts where it would; a mix of metals melts a little lower, and the small atoms tucked in lower it further.
            * (metals.Count > 1 ? 0.95 : 1) - 2000 * Math.Min(tuckedIn.Sum(a => a.Amount), 0.17);
        double resistance = metals.Sum(a => a.Amount / metalShare / Math.Max(0.1, a.E.Forms[0].Conductivity.Relative ?? 1));
        // Two metals at half each, rated 1 and 0.5, give 0.5 / 1.5, about 0.33.
        double conductivity = (metals.Count > 1 ? 0.5 : 1) / resistance
            * Math.Max(0.1, 1 - 3 * (tuckedIn.Sum(a => a.Amount) + strays.Sum(a => a.Amount))); // Each metal's share resists in series; unlike metals scatter each other's electrons, and impurities cut it further.
        double stiffness = Share(static e => e.Forms[0].StiffnessGpa ?? 0);
        // Hardness 5 with toughness 2 gives about 133 MPa.
        return new MetalProperties(hardness, toughness, density, melt, StrengthMpa(hardness, toughness), conductivity, stiffness);
    }
}
