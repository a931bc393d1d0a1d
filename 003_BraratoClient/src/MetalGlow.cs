using System;
using Godot;
using Brarato.Core.Items;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// The heat that shows while you work metal. There is one stepped scale:
/// dull red through yellow-white. At or below the dark threshold the metal
/// shows its own cold colour.
/// </summary>
public static class MetalGlow
{
    // At or below this the metal shows its cold colour.
    private const float DarkBelowC = 420;

    /// <summary>
    /// Bands must stay in ascending temperature order; each entry is where that colour is fully
    /// reached.
    /// </summary>
    private static readonly (float C, Color Col)[] Bands =
    {
        (565, new Color("#6b1d10")),   // dull red
        (725, new Color("#a3271a")),   // dark red
        (875, new Color("#d4471c")),   // red
        (1025, new Color("#f07a1e")),  // orange
        (1175, new Color("#f7b13a")),  // yellow
        (1325, new Color("#fde08a")),  // yellow-white
    };

    /// <summary>Glow colour for a piece of metal at a temperature.</summary>
    public static Color Colour(double celsius, Color cold)
    {
        // The first band lies above this threshold, so the divisor below is always positive.
        if (celsius <= DarkBelowC)
        {
            return cold;
        }
        var from = DarkBelowC;
        var cool = cold;
        foreach (var (c, col) in Bands)
        {
            if (celsius < c)
            {
                // Blends from the previous band towards this one; at 645°C, between 565 and 725,
                // the fraction is 80/160 = 0.5.
                return cool.Lerp(col, (float)((celsius - from) / (c - from)));
            }
            (from, cool) = (c, col);
        }
        // Anything hotter than the last band stays yellow-white.
        return cool;
    }

    /// <summary>
    /// A worked piece's surface at rest: the tempering colour when it was
    /// tempered, otherwise what the quench left. Hardened in water goes
    /// paler, in air black, otherwise darker. A piece that was never
    /// quenched keeps its cold colour.
    /// </summary>
    public static Color Surface(GameClient client, string item, double peakC)
    {
        var cold = ItemIcon.ColorOf(client, item);
        // Unknown items and pieces never quenched keep their cold colour.
        if (!(client.Items.Contains(item) && client.Items[item].Finish is { Quench: not QuenchKind.None } f))
        {
            return cold;
        }
        // A missing temper temperature counts as 0, so the peak alone decides; with no tempering
        // colour the quench colour applies.
        var tempered = HeatTreatment.TemperColour(Math.Max(peakC, f.TemperC ?? 0))
            is { } colour ? Tempered(colour) :
            f.Quench == QuenchKind.Water ? cold.Lightened(0.30f) :
            f.Quench == QuenchKind.Air ? new Color("#2a2a2c") :   // air: a blackened cold bloom
            cold.Darkened(0.35f);
        return tempered;
    }

    /// <summary>
    /// What the surface says in words: the glow words while it is still
    /// hot, the tempering colour when it was tempered, otherwise the quench.
    /// "no glow" when it was not worked this way, so the colour is never the
    /// only channel.
    /// </summary>
    public static string Words(GameClient client, SmithyPieceView piece)
    {
        // Below 480°C the surface words are used instead of glow words.
        if (piece.TemperatureC >= 480f)
        {
            return HeatTreatment.GlowWords(piece.TemperatureC);
        }
        if (!(client.Items.Contains(piece.Item)
            && client.Items[piece.Item].Finish is { Quench: not QuenchKind.None } f))
        {
            return "no glow";
        }
        // Makes the same choice as Surface, so the words and the colour agree.
        return HeatTreatment.TemperColour(Math.Max(piece.PeakC, f.TemperC ?? 0))
            ?? (f.Quench switch
            {
                QuenchKind.Water => "pale grey",
                QuenchKind.Air => "black",
                _ => "dark grey",
            });
    }

    // The tempering colours: the server's strings are the names, and an
    // unknown one falls back to a neutral grey rather than breaking the
    // paint.
    private static Color Tempered(string colour) => colour switch
    {
        "pale straw" => new Color("#e6d8a2"),
        "straw" => new Color("#d6b764"),
        "brown" => new Color("#9a6a3a"),
        "purple" => new Color("#6e4a86"),
        "blue" => new Color("#3d5ea8"),
        _ => new Color("#8c9096"),
    };
}
