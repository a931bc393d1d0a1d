using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// A complete visual preset for the interface panels: palette, grunge strength and line width.
/// </summary>
public sealed record UiLook(
    Color Bg,
    Color Panel,
    Color Line,
    Color Primary,
    Color Secondary,
    Color Text,
    Color TextDim,
    Color Accent,
    Color Warn,
    Color Danger,
    float GrungeStrength,
    float LineWidth)
{
    /// <summary>Clean holographic look built from the base theme palette.</summary>
    public static readonly UiLook Holo = new(
        UiTheme.Bg,
        UiTheme.Panel with { A = 0.88f },
        UiTheme.LineBright,
        UiTheme.Blue,
        UiTheme.Steel,
        UiTheme.Text,
        UiTheme.TextDim,
        UiTheme.Accent,
        UiTheme.Amber,
        UiTheme.Red,
        0f,
        1.5f);

    /// <summary>Dirty, high-contrast look with amber accents and a visible grunge overlay.</summary>
    public static readonly UiLook Grunge = new(
        new Color("07090b"),
        new Color(0.03f, 0.035f, 0.04f, 0.92f),
        new Color(0.88f, 0.95f, 1f, 0.7f),
        new Color("e9f6ff"),
        UiTheme.Amber,
        new Color("f2f7fb"),
        new Color("8a949e"),
        UiTheme.Amber,
        UiTheme.Amber,
        UiTheme.Red,
        0.6f,
        2.5f);
}
