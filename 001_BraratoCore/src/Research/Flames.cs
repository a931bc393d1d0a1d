using Brarato.Core.Elements;
using Brarato.Core.Items;

namespace Brarato.Core.Research;

/// The flame colours of compositions and elements.
public static class Flames
{
    /// The answer for a composition that shows no flame colour.
    public const string NoColour = "no colour";

    /// An element's colour when *it* is the burning thing, or null when
    /// it doesn't colour a flame.
    public static string? ColourOf(Element e) => e.ColorsFlame ? Word(e.BrightestLineNm) : null;

    /// What a fuel's flame looks like.
    public static string FlameOf(Composition c, ItemType item)
    {
        // A flame-colouring share always wins, and equal shares go to the lower element number.
        // Only a fuel without one falls back to the symbol checks; anything else gets NoColour.
        var tint = TintOf(c);
        return tint is not null ? tint :
            item.Kind == ItemKind.Fuel && c.Shares.Any(s => s.Element.Symbol == "Dv")
                ? (c.Shares.Any(s => s.Element.Symbol == "Av") ? "yellow, smoky" : "a faint blue over glowing coals")
                : NoColour;
    }

    /// The colour a body gets when this composition is what's burning — its
    /// strongest flame-colouring share's tint, null if there isn't one.
    public static string? TintOf(Composition c) =>
        c.Shares.Where(s => s.Element.ColorsFlame)
            .OrderByDescending(s => s.Share).ThenBy(s => s.Element.Number)
            .Select(s => ColourOf(s.Element)).FirstOrDefault();

    /// An element's burn, the glow being the colour its flame would be.
    public static string WhenBurning(Element e) => e.Traits.Contains("burnsBrightly") ? "blinding white"
        : ColourOf(e) ?? NoColour;

    /// <summary>
    /// Each bound is exclusive: 589 nm is "yellow", and exactly 450 nm is "blue". Anything from 660
    /// up, and NaN, is "crimson".
    /// </summary>
    public static string Word(double nm) => nm switch
    {
        < 450 => "violet",
        < 490 => "blue",
        < 505 => "blue-green",
        < 560 => "green",
        < 575 => "yellow-green",
        < 595 => "yellow",
        < 620 => "orange",
        < 640 => "orange-red",
        < 660 => "red",
        _ => "crimson",
    };
}
