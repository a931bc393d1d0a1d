using Brarato.Core.Elements;

namespace Brarato.Core.Chemistry;

/// <summary>How a salt appears dry and wet: the colour of its giver's ions, set where the data is, and white where it is left.
/// </summary>
public static class SaltColours
{
    public const string White = "white";

    /// <summary>
    /// A giver with no salt colour in the data shows white.
    /// </summary>
    public static string Of(Salt salt) => salt.Giver.SaltColour ?? White;

    /// <summary>The hex colour shown for a salt colour, dry or dissolved; grey for a colour not listed.</summary>
    public static string Rgb(string colour, bool dissolved) => colour switch
    {
        "blue-green" => dissolved ? "#5BB8C4" : "#2E9C9C",
        "pale green" => dissolved ? "#C8E2B4" : "#B9D7A3",
        "green" => dissolved ? "#7DBB82" : "#4C9A57",
        White => dissolved ? "#B9D3E0" : "#ECEAE2",
        _ => dissolved ? "#AEB8BE" : "#9A9A9A",
    };
}
