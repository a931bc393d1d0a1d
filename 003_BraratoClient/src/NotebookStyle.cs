/*
 * Gives the notebook's paper pages their look: fixed ink, rule and card colours, fonts taken from
 * Look, one shared paper theme, and small factories that build styled labels, buttons, index
 * entries, fields, note boxes, head-and-value rows, pasted cards and rule lines. Most factories
 * build on BenchStyle's boxes, labels and rows, and some build on each other: Mono on Label, Tab
 * on Entry. NotebookStyleNames adds a static Entry overload that passes its int on as the font
 * size.
 */
using Godot;
using System;

namespace Brarato.Client;

/// <summary>The notebook's own kit: dark ink on paper, in the paper faces, beside BenchStyle's brass.</summary>
public static class NotebookStyle
{
    public static readonly Color Ink = new("#2a1e12");
    public static readonly Color Ink2 = new("#5e4a33");
    /// <summary>
    /// Rule is a brown at alpha 0.55; Dotted halves that alpha to 0.275.
    /// </summary>
    public static readonly Color Rule = new(new Color("#8a7352"), 0.55f);
    public static readonly Color Card = new("#efe4c8");
    public static readonly Color CardBorder = new("#b59d74");
    /// <summary>
    /// Chosen is half transparent: it is the plate behind a selected entry and is mixed 30% into
    /// Card for a button's hover.
    /// </summary>
    public static readonly Color Chosen = new(new Color("#8a6a36"), 0.5f);

    public static Font Bold => Look.PaperBold;
    public static Font Italic => Look.PaperItalic;
    /// <summary>
    /// Hand returns the same font as Italic.
    /// </summary>
    public static Font Hand => Look.PaperItalic;

    static Theme? _paperTheme;
    /// <summary>
    /// The theme is built on the first read and kept in _paperTheme, so every later read gets the
    /// same Theme object.
    /// </summary>
    public static Theme PaperTheme => _paperTheme ??= PaperThemeBuild();

    static Theme PaperThemeBuild()
    {
        var theme = new Theme { DefaultFont = Look.Paper };
        // Only font_color is set, and only for these four control types; everything else keeps
        // Godot's defaults.
        theme.SetColor("font_color", "Label", Ink);
        theme.SetColor("font_color", "Button", Ink);
        theme.SetColor("font_color", "LineEdit", Ink);
        theme.SetColor("font_color", "TextEdit", Ink);
        return theme;
    }

    public static Label Label(string text, int size = 16, Color? colour = null, Font? font = null, bool wrap = false)
    {
        // A null colour falls back to Ink; a given font is laid over the label after BenchStyle
        // has built it.
        Label label = BenchStyle.Label(text, size, colour ?? Ink, wrap: wrap);
        if (font != null) label.AddThemeFontOverride("font", font);
        return label;
    }

    public static Label Mono(string text, int size = 14, Color? colour = null)
    {
        // Mono passes no font to Label and then sets BenchStyle.Mono itself.
        Label label = Label(text, size, colour);
        label.AddThemeFontOverride("font", BenchStyle.Mono);
        return label;
    }

    public static Button Button(string text, Action pressed, int size = 16)
    {
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        button.AddThemeFontSizeOverride("font_size", Look.Px(size));
        button.AddThemeColorOverride("font_color", Ink);
        button.AddThemeStyleboxOverride("normal", BenchStyle.Box(Card, CardBorder, 3, 8, 3));
        // Lerp mixes alpha too: Card's 1 and Chosen's 0.5 at 0.3 give a hover face of alpha 0.85.
        button.AddThemeStyleboxOverride("hover", BenchStyle.Box(Card.Lerp(Chosen, 0.3f), CardBorder, 3, 8, 3));
        button.Pressed += pressed;
        return button;
    }

    /// <summary>A line of the index: flat text, raised when it is the one open.</summary>
    public static Button Entry(string text, Action pressed, bool selected = false, int font = 16, bool flat = true)
    {
        var entry = new Button { Text = text, Flat = flat, FocusMode = Control.FocusModeEnum.None, Alignment = HorizontalAlignment.Left };
        entry.AddThemeFontSizeOverride("font_size", Look.Px(font));
        entry.AddThemeColorOverride("font_color", Ink);
        // Only the selected entry gets a plate; the others keep the flat look set above.
        if (selected) entry.AddThemeStyleboxOverride("normal", BenchStyle.Box(Chosen, Colors.Transparent, 3, 6, 2));
        entry.Pressed += pressed;
        return entry;
    }

    public static Button Tab(string text, bool chosen, Action pressed)
    {
        // Tabs are entries at size 15, and the chosen tab is also written in bold.
        Button tab = Entry(text, pressed, chosen, 15);
        if (chosen) tab.AddThemeFontOverride("font", Bold);
        return tab;
    }

    public static LineEdit Field(string placeholder, float width = 0f, int size = 16)
    {
        var field = new LineEdit { PlaceholderText = placeholder, CustomMinimumSize = new Vector2(width, 0f) };
        field.AddThemeFontSizeOverride("font_size", Look.Px(size));
        field.AddThemeColorOverride("font_color", Ink);
        return field;
    }

    /// <summary>A name written on the page: no box, only a rule under it.</summary>
    public static LineEdit Underlined(string text, int size = 16, Font? bold = null)
    {
        var field = new LineEdit { Text = text };
        field.AddThemeFontSizeOverride("font_size", Look.Px(size));
        field.AddThemeColorOverride("font_color", Ink);
        if (bold != null) field.AddThemeFontOverride("font", bold);
        // The same Box call as the buttons, with a transparent face and Rule in the border's
        // place.
        field.AddThemeStyleboxOverride("normal", BenchStyle.Box(Colors.Transparent, Rule, 0, 2, 2));
        return field;
    }

    public static TextEdit Notes(float minHeight = 90f)
    {
        var notes = new TextEdit { CustomMinimumSize = new Vector2(0f, minHeight) };
        notes.AddThemeColorOverride("font_color", Ink);
        notes.AddThemeFontOverride("font", Hand);
        return notes;
    }

    public static HBoxContainer Row(string head, string text, float headWidth)
    {
        HBoxContainer row = BenchStyle.Row(8);
        Label label = Label(head, 15, Ink2, Italic);
        // Rows given the same headWidth line their values up in one column.
        label.CustomMinimumSize = new Vector2(headWidth, 0f);
        row.AddChild(label);
        Label value = Label(text, 15, wrap: true);
        // The value takes the rest of the row's width and wraps within it.
        value.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(value);
        return row;
    }

    /// <summary>A picture stuck onto the page: a card edge around it.</summary>
    public static PanelContainer Pasted(Control picture)
    {
        var card = new PanelContainer();
        card.AddThemeStyleboxOverride("panel", BenchStyle.Box(Card, CardBorder, 2, 4, 4));
        card.AddChild(picture);
        return card;
    }

    public static Control Solid() => new ColorRect
    {
        Color = Rule, CustomMinimumSize = new Vector2(0f, 1f), MouseFilter = Control.MouseFilterEnum.Ignore,
    };

    public static Control Dotted() => new ColorRect
    {
        Color = new Color(Rule, Rule.A * 0.5f), CustomMinimumSize = new Vector2(0f, 1f), MouseFilter = Control.MouseFilterEnum.Ignore,
    };
}

/// <summary>NotebookStyle.Entry with its font size named small.</summary>
public static class NotebookStyleNames
{
    extension(NotebookStyle)
    {
        // A call such as Entry(text, pressed, 14) cannot bind an int to NotebookStyle.Entry's bool
        // selected, so it lands here and sets only the font size.
        public static Button Entry(string text, Action pressed, int small) => NotebookStyle.Entry(text, pressed, font: small);
    }
}
