namespace Brarato.Core.Chemistry;

/// <summary>
/// The makings of glass: flux to soften the silica, and flux, lime and silica - soda-lime glass.
/// </summary>
public static class Glass
{
    /// <summary>The tag the made glass carries.</summary>
    public const string Batch = "glass_batch";

    /// <summary>The tag a pane of glass carries.</summary>
    public const string Pane = "glass_pane";

    /// <summary>Flux, as added - sodium carbonate crystals.</summary>
    public const string Flux = "Mw2DvOz3";

    /// <summary>Silica - quartz sand's crust.</summary>
    public const string Silica = "QeOz2";

    /// <summary>Soda-lime glass's softening point, in Celsius.</summary>
    public const double MeltsAtC = 1000;

    /// <summary>The fusion that makes it - <see cref="Flux"/> and <see cref="Silica"/>.</summary>
    public static Reaction Melting(Reactions reactions) =>
        reactions.Fusion(reactions.Parse(Flux), reactions.Parse(Silica))
        ?? throw new System.InvalidOperationException("Sand and white crust don't melt into glass by these elements.");

    /// <summary>The amount of flux, silica and gas that makes <paramref name="glassKg"/> of it.</summary>
    public static (double flux, double silica, double gas) Needs(Reactions reactions, double glassKg)
    {
        // Throws InvalidOperationException when these elements give no fusion.
        var reaction = Melting(reactions);
        // Products[0] is taken as the glass. With 2 kg and a molar mass of 100, moles is 2 * 1000
        // / 100 = 20.
        var moles = glassKg * MeltsAtC / reaction.Products[0].Formula.MolarMass;
        // A term's amount scales with its Moles coefficient, so Moles 1 at molar mass 50 gives 20
        // * 1 * 50 / 1000 = 1.
        double Bought(Term term) => moles * term.Moles * term.Formula.MolarMass / MeltsAtC;
        return (Bought(reaction.Reactants[0]), Bought(reaction.Reactants[1]), Bought(reaction.Products[1]));
    }
}
