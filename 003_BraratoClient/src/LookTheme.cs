using Godot;

namespace Brarato.Client;

public static class LookTheme
{
    public const int RoundSize = 28; // px, the minimum a round control needs to read as one

    public static Theme Build()
    {
        // Any type or variation that sets no font or size of its own falls back to this font at
        // 15.
        Theme theme = new() { DefaultFont = Look.Body, DefaultFontSize = 15 };
        Labels(theme);
        Buttons(theme);
        Toggles(theme);
        Fields(theme);
        Bars(theme);
        Panels(theme);
        Menus(theme);
        return theme;
    }

    // ------------------------------------------------------------------------
    // Labels and text fields
    // ------------------------------------------------------------------------

    private static void Labels(Theme theme)
    {
        theme.SetColor("font_color", "Label", Look.Text);
        // A transparent shadow colour means no Label draws a shadow unless a variation such as Hud
        // sets its own.
        theme.SetColor("font_shadow_color", "Label", Colors.Transparent);
        theme.SetColor("font_outline_color", "Label", Colors.Black);
        theme.SetConstant("line_spacing", "Label", 1);

        Variation(theme, "Title", "Label");
        theme.SetFont("font", "Title", Look.Title);
        theme.SetFontSize("font_size", "Title", Look.Px(17));
        theme.SetColor("font_color", "Title", Look.BrassBright);

        Variation(theme, "Heading", "Label");
        theme.SetFont("font", "Heading", Look.Heading);
        theme.SetFontSize("font_size", "Heading", Look.Px(11));
        theme.SetColor("font_color", "Heading", Look.Etched);

        // These variations change colour only, and keep the Label font and size.
        foreach ((string name, Color colour) in new[]
        {
            ("Bright", Look.Bright), ("Muted", Look.Muted), ("Faint", Look.Faint),
            ("Warning", Look.Rust),
        })
        {
            Variation(theme, name, "Label");
            theme.SetColor("font_color", name, colour);
        }

        Variation(theme, "Reading", "Label");
        theme.SetFont("font", "Reading", Look.Figures);

        // The paper face in ink, for the entries that sit on the parchment rather than on the dark.
        // A variation rather than an override of Entry, so both compose at once.
        Variation(theme, "OnPaper", "Label");
        theme.SetFont("font", "OnPaper", Look.Paper);
        theme.SetFontSize("font_size", "OnPaper", 16);
        theme.SetColor("font_color", "OnPaper", Look.Ink);

        // Numbers on the dial. The shadow is what keeps them readable at a glance.
        Variation(theme, "Hud", "Label");
        theme.SetColor("font_color", "Hud", Look.Bright);
        theme.SetColor("font_shadow_color", "Hud", new Color(0, 0, 0, 0.8f));
        theme.SetConstant("shadow_offset_x", "Hud", 1);
        theme.SetConstant("shadow_offset_y", "Hud", 1);
        // The shadow is spread 4 px around each glyph, not just offset, so the figures stand off
        // any background.
        theme.SetConstant("shadow_outline_size", "Hud", 4);

        // TooltipLabel is the class behind the text, separate from the panel around it, so the
        // paper face is given to it directly.
        theme.SetFont("font", "TooltipLabel", Look.Paper);
        theme.SetFontSize("font_size", "TooltipLabel", 15);
        theme.SetColor("font_color", "TooltipLabel", Look.Ink);
        // These are cleared explicitly so the Label shadow and outline settings do not carry onto
        // tooltip text.
        theme.SetColor("font_shadow_color", "TooltipLabel", Colors.Transparent);
        theme.SetColor("font_outline_color", "TooltipLabel", Colors.Transparent);
        theme.SetConstant("outline_size", "TooltipLabel", 0);
        theme.SetConstant("line_spacing", "TooltipLabel", 1);
        StyleBoxFlat popup = Look.Shadowed(Look.Flat(Look.TooltipPaper, Look.PaperEdge,
            corners: 3, margin: 9, vertical: 6, border: 1), 4, 0.35f);
        theme.SetStylebox("panel", "TooltipPanel", popup);
    }

    // ------------------------------------------------------------------------
    // Buttons
    // ------------------------------------------------------------------------

    private static void Buttons(Theme theme)
    {
        StyleBoxFlat plane = Look.Flat(Look.Control, Look.ControlBorder, margin: 10, vertical: 5);
        plane.ShadowColor = new Color(0, 0, 0, 0.5f);
        plane.ShadowSize = 1;
        plane.ShadowOffset = new Vector2(0, 1);

        // Duplicate, so recolouring the lit face does not also recolour plane, which stays the
        // normal and base face.
        StyleBoxFlat lit = (StyleBoxFlat)plane.Duplicate();
        lit.BgColor = new Color("#35291f");
        lit.BorderColor = Look.Brass;

        StyleBoxFlat pressed = Look.Flat(new Color("#1a140f"), Look.Brass, margin: 10, vertical: 5);
        pressed.ContentMarginTop = 6;       // pressing the control physically moves it down
        pressed.ContentMarginBottom = 4;

        // The disabled face halves the fill alpha and softens the edge, so the button fades
        // without changing shape.
        StyleBoxFlat inert = Look.Flat(Look.Control with { A = 0.5f},
                                       new Color("#4a3a2a") with { A = 0.6f }, margin: 10, vertical: 5);

        Button(theme, "Button", plane, lit, pressed, inert,
               Look.Text, Look.Bright, Look.BrassText, Look.Text with { A = 0.4f });

        Variation(theme, "Primary", "Button");
        StyleBoxFlat brass = Look.Flat(Look.BrassDim, Look.BrassDeep, corners: 3, margin: 12, vertical: 5);
        // Primary's disabled face is a flat brass box, not a texture, so a disabled Primary loses
        // the plate's emboss.
        Button(theme, "Primary", Plate(Surfaces.Plate), Plate(Surfaces.PlateHover), Plate(Surfaces.PlatePressed, true),
               brass, Look.InkOnBrass, Look.InkOnBrass, Look.InkOnBrass, Look.BrassText with { A = 0.45f });
        theme.SetFont("font", "Primary", Look.Bold);

        // A classification chip is one of a vocabulary the player learns over a hundred jumps by
        // looking at it, so the strings it arrives as are the strings it must display.
        Chip(theme, "Chip", new Color("#241b14"), new Color("#5b4a35"), Look.Text, lit: true);
        Chip(theme, "ChipChosen", Look.BrassDim, Look.Brass, Look.BrassText, lit: true);
        Chip(theme, "ChipShort", Colors.Transparent, new Color("#4a3d2d"), Look.Faint, lit: true);
        Chip(theme, "ChipBarred", Look.RustBack, Look.RustBorder, Look.Rust, lit: false);

        // A tab is a piece of furniture the chosen screen sits behind. The chosen one is raised,
        // carries the brass it shares with every other control you can endanger, and keeps the
        // instrument's own corners where the rest are fillets. Every state carries every property
        // Button names, or the unnamed one falls back to the base class's answer, which is the
        // control standing next to it treating it as unrelated furniture.
        Variation(theme, "Tab", "Button");
        StyleBoxFlat tab = Look.Flat(Colors.Transparent, Colors.Transparent, corners: 0, margin: 14, vertical: 7, border: 0);
        StyleBoxFlat tabLit = Look.Flat(Colors.Transparent, Look.BrassDeep, corners: 0, margin: 14, vertical: 7, border: 0);
        // The box is built with no border, so only this 2 px bottom line shows, as an underline in
        // BrassDeep.
        tabLit.BorderWidthBottom = 2;
        // Hover and pressed share the underlined face, and disabled falls back to the bare tab.
        Button(theme, "Tab", tab, tabLit, tabLit, tab,
            Look.Muted, Look.Bright, Look.Bright, Look.Muted with { A = 0.5f });

        Variation(theme, "TabChosen", "Button");
        StyleBoxFlat tabUp = Look.Flat(Look.Card, Look.Border, corners: 5, margin: 14, vertical: 7);
        tabUp.BorderWidthBottom = 0;
        tabUp.BorderWidthTop = 2;
        // squared is the same object as tabUp, not a copy, so squaring its bottom corners also
        // squares tabUp's. The Duplicate taken from tabUp afterwards therefore carries the squared
        // corners too.
        StyleBoxFlat squared = tabUp;
        squared.CornerRadiusBottomLeft = squared.CornerRadiusBottomRight = 0;   // the panel's base, which it touches
        // This must follow the corner change above. Duplicating first would leave the lit face
        // with rounded bottom corners.
        StyleBoxFlat tabUpLit = (StyleBoxFlat)tabUp.Duplicate();
        tabUpLit.BorderColor = Look.Brass;
        // These are set on the duplicate only, so the side borders and brass never reach tabUp.
        tabUpLit.BorderWidthLeft = tabUpLit.BorderWidthRight = 1;
        // All four states share one box, so the chosen tab does not react to hover or press.
        Button(theme, "TabChosen", tabUpLit, tabUpLit, tabUpLit, tabUpLit,
            Look.Bright, Look.Bright, Look.Bright, Look.Bright);

        // A link the player can follow rather than a control.
        Variation(theme, "Link", "Button");
        StyleBoxFlat link = Look.Flat(Colors.Transparent, Colors.Transparent, corners: 0, margin: 2, vertical: 2, border: 0);
        Button(theme, "Link", link, link, link, link,
            Look.Brass, Look.BrassBright, Look.BrassBright, Look.Brass with { A = 0.45f });

        // A key you can strike: a sunken cap with a heavier bottom edge.
        Variation(theme, "KeyCap", "Button");
        StyleBoxFlat key = Look.Flat(Look.Sunk, Look.ControlBorder, corners: 4, margin: 10, vertical: 4);
        key.BorderWidthBottom = 2;
        StyleBoxFlat keyLit = (StyleBoxFlat)key.Duplicate();
        keyLit.BorderColor = Look.Brass;
        // Pressing a KeyCap swaps the sunken cap for the brass plate, with InkOnBrass text to read
        // on it.
        Button(theme, "KeyCap", key, keyLit, Plate(Surfaces.Plate), key,
               Look.Text, Look.Bright, Look.InkOnBrass, Look.Text with { A = 0.4f });
        theme.SetFont("font", "KeyCap", Look.Bold);

        // A roundel button is a full disk, with its own lit and pressed faces.
        Variation(theme, "Round", "Button");
        Button(theme, "Round",
               Roundel(Surfaces.Round), Roundel(Surfaces.RoundLit), Roundel(Surfaces.RoundPressed), Roundel(Surfaces.Round),
               Look.Bright, Look.BrassShine, Look.BrassText, Look.Bright with { A = 0.4f });
        theme.SetFontSize("font_size", "Round", 18);

        // A line of entry on the paper: a flat fill keeps its word crisp.
        Variation(theme, "Entry", "Button");
        // Entry's disabled face reuses the resting box, so a disabled entry differs only in its
        // Ink2 text.
        StyleBoxFlat entry = Look.Flat(Colors.Transparent, Colors.Transparent, corners: 4, margin: 8, vertical: 4, border: 0);
        Button(theme, "Entry", entry,
               Look.Flat(Look.Ink with { A = 0.07f }, Colors.Transparent, corners: 4, margin: 8, vertical: 4, border: 0),
               Look.Flat(Look.Ink with { A = 0.14f }, Colors.Transparent, corners: 4, margin: 8, vertical: 4, border: 0), entry,
               Look.Ink, Look.Ink, Look.Ink, Look.Ink2);
        theme.SetFont("font", "Entry", Look.Paper);
        theme.SetFontSize("font_size", "Entry", 18);
    }

    // ------------------------------------------------------------------------
    // Check boxes and check buttons
    //
    // The empty style is present in every state. Left absent, a check box
    // falls back to an inherited style and draws a panel behind itself.
    //
    // Godot exposes a separate property per state: a check box's tick is
    // "checked", and the name can answer icon or stylebox by its type.
    // ------------------------------------------------------------------------

    private static void Toggles(Theme theme)
    {
        StyleBoxEmpty none = new()
        {
            ContentMarginLeft = 0,
            ContentMarginRight = 0,
            ContentMarginTop = 1,
            ContentMarginBottom = 1,
        };

        // A check box and a check button are the same control in every way save
        // which side the tick stands, and the second's mirrored glyph carries
        // the extra "_mirrored" answer.
        foreach (string type in new[] { "CheckBox", "CheckButton" })
        {
            // `focus` stays empty: keyboard focus otherwise draws Godot's
            // stock hairline, which belongs to no menu here.
            foreach (string state in new[]
            {
                "normal", "hover", "pressed", "hover_pressed", "disabled", "focus",
            })
                theme.SetStylebox(state, type, none);

            theme.SetColor("font_color", type, Look.Text);
            theme.SetColor("font_hover_color", type, Look.Bright);
            theme.SetColor("font_pressed_color", type, Look.Text);
            theme.SetColor("font_hover_pressed_color", type, Look.Bright);
            theme.SetColor("font_focus_color", type, Look.Text);
            theme.SetColor("font_disabled_color", type, Look.Text with { A = 0.4f });
            theme.SetConstant("h_separation", type, 8);

            // Each rule names both of a state's answers, or the one it misses
            // falls back to Godot's stock asset, which is the glyph this theme
            // exists to replace.
            string[] sides = type == "CheckButton" ? new[] { "", "_mirrored" } : new[] { "" };
            foreach (string side in sides)
            {
                theme.SetIcon($"checked{side}", type, Surfaces.CheckOn);
                theme.SetIcon($"unchecked{side}", type, Surfaces.CheckOff);
                theme.SetIcon($"checked_disabled{side}", type, Surfaces.CheckOnDisabled);
                theme.SetIcon($"unchecked_disabled{side}", type, Surfaces.CheckOffDisabled);
            }
        }

        // A radio box draws whatever `checked` and `unchecked` answer.
        theme.SetIcon("radio_checked", "CheckBox", Surfaces.CheckOn);
        theme.SetIcon("radio_unchecked", "CheckBox", Surfaces.CheckOff);
    }

    // ------------------------------------------------------------------------
    // Fields and bars
    // ------------------------------------------------------------------------

    private static void Fields(Theme theme)
    {
        StyleBoxFlat line = Look.Flat(Look.Sunk, new Color("#5b4630"),
                                      corners: 3, margin: 8, vertical: 4);
        StyleBoxFlat focused = Look.Flat(Look.Sunk, Look.Brass,
                                         corners: 3, margin: 8, vertical: 4);
        StyleBoxFlat display = Look.Flat(Look.Panel, Look.Line, corners: 3, margin: 8, vertical: 4);

        foreach (string type in new[] { "LineEdit", "TextEdit" })
        {
            theme.SetStylebox("normal", type, line);
            theme.SetStylebox("focus", type, focused);
            theme.SetStylebox("read_only", type, display);
            theme.SetColor("font_color", type, Look.Text);
            theme.SetColor("font_placeholder_color", type, Look.Faint);
            theme.SetColor("font_selected_color", type, Look.Bright);
            theme.SetColor("caret_color", type, Look.BrassBright);
            theme.SetColor("selection_color", type, Look.ControlBorder with { A = 0.8f });
        }
        // LineEdit and TextEdit name their read-only text colour differently, so each is set
        // outside the loop.
        theme.SetColor("font_uneditable_color", "LineEdit", Look.Muted);
        theme.SetColor("font_readonly_color", "TextEdit", Look.Muted);
        theme.SetColor("background_color", "TextEdit", Colors.Transparent);   // drawn by the stylebox
        theme.SetConstant("line_spacing", "TextEdit", 2);

        theme.SetStylebox("slider", "HSlider", Look.Flat(Look.Sunk, Look.Line,
            corners: 3, margin: 0, vertical: 3));
        theme.SetStylebox("grabber_area", "HSlider", Look.Flat(Look.BrassDeep, Look.BrassDeep,
            corners: 3, margin: 0, vertical: 3));
        theme.SetStylebox("grabber_area_highlight", "HSlider", Look.Flat(Look.Brass, Look.Brass,
            corners: 3, margin: 0, vertical: 3));
        theme.SetIcon("grabber", "HSlider", Surfaces.Knob);
        theme.SetIcon("grabber_highlight", "HSlider", Surfaces.KnobLit);
        theme.SetIcon("grabber_disabled", "HSlider", Surfaces.KnobDisabled);
    }

    private static void Bars(Theme theme)
    {
        theme.SetStylebox("background", "ProgressBar", Look.Flat(
            Look.Sunk, Look.Line, corners: 3, margin: 0, vertical: 0));
        theme.SetStylebox("fill", "ProgressBar", BarFill(Look.Brass));
        theme.SetColor("font_color", "ProgressBar", Look.Text);

        // A scroll bar gets the same brass as every other grabber rather than the engine's own.
        foreach (string type in new[] { "VScrollBar", "HScrollBar" })
        {
            theme.SetStylebox("scroll", type, Look.Flat(Look.Sunk with { A = 0.6f }, Colors.Transparent, corners: 3, margin: 4, vertical: 4, border: 0));
            theme.SetStylebox("scroll_focus", type, Look.Flat(Look.Sunk with { A = 0.6f }, Colors.Transparent, corners: 3, margin: 4, vertical: 4, border: 0));
            theme.SetStylebox("grabber", type, Look.Flat(Look.BrassDeep, Colors.Transparent, corners: 3, margin: 4, vertical: 4, border: 0));
            theme.SetStylebox("grabber_highlight", type, Look.Flat(Look.Brass, Colors.Transparent, corners: 3, margin: 4, vertical: 4, border: 0));
            theme.SetStylebox("grabber_pressed", type, Look.Flat(Look.BrassBright, Colors.Transparent, corners: 3, margin: 4, vertical: 4, border: 0));
        }
    }

    /// <summary>
    /// This is public so other code can build fills in colours other than brass with the same
    /// highlight.
    /// </summary>
    public static StyleBoxFlat BarFill(Color colour)
    {
        // The border is the fill colour lightened by 45%. Only the 1 px top edge is given a width,
        // so it reads as a highlight line.
        StyleBoxFlat fill = Look.Flat(colour, colour.Lightened(0.45f), corners: 3, margin: 0, vertical: 0, border: 0);
        fill.BorderWidthTop = 1;
        return fill;
    }

    // ------------------------------------------------------------------------
    // Panels and menus
    // ------------------------------------------------------------------------

    private static void Panels(Theme theme)
    {
        // The base class gets the card box, so any plain PanelContainer already looks like a card,
        // the same as the "Card" variation.
        theme.SetStylebox("panel", "PanelContainer", Look.CardBox);

        foreach ((string name, StyleBox box) in new[]
        {
            ("Frame", Look.FrameBox),
            ("Card", Look.CardBox),
            ("CardChosen", Look.CardChosenBox),
            ("Inset", Look.InsetBox),
            ("Paper", Look.PaperBox),
            ("PaperCard", Look.Flat(Look.ParchmentCard, new Color("#6b5f4a"), corners: 3, margin: 10, vertical: 8)),
            ("Plaque", Look.PlaqueBox),
            ("Picker", Look.PickerBox),
            ("Slot", Look.SlotBox),
            ("SlotChosen", Look.SlotChosenBox),
            ("Header", Header()),
        })
        {
            // Each name is a PanelContainer variation, so a node picks it by its theme type
            // variation, not by class.
            Variation(theme, name, "PanelContainer");
            theme.SetStylebox("panel", name, box);
        }
    }

    private static void Menus(Theme theme)
    {
        // A raised card in a brass-deep line with a drop shadow that stands it off the body
        // beneath it, and the brass of the chosen entry every other control wears.
        StyleBoxFlat menu = Look.Shadowed(Look.Flat(Look.Card, Look.BrassDeep,
                                                    corners: 4, margin: 6, vertical: 6), 6, 0.4f);
        theme.SetStylebox("panel", "PopupMenu", menu);
        theme.SetStylebox("hover", "PopupMenu", Look.Flat(Look.BrassDim, Colors.Transparent,
            corners: 3, margin: 0, vertical: 0, border: 0));
        theme.SetStylebox("separator", "PopupMenu", new StyleBoxLine { Color = Look.Line, Thickness = 1 });
        theme.SetColor("font_color", "PopupMenu", Look.Text);
        theme.SetColor("font_hover_color", "PopupMenu", Look.BrassText);
        theme.SetColor("font_disabled_color", "PopupMenu", Look.Text with { A = 0.4f });
        theme.SetFontSize("font_size", "PopupMenu", Look.Px(13));
        theme.SetConstant("v_separation", "PopupMenu", 6);
        theme.SetConstant("item_start_padding", "PopupMenu", 10);
        theme.SetConstant("item_end_padding", "PopupMenu", 10);

        // A `PopupPanel` wears the same face as the menu.
        theme.SetStylebox("panel", "PopupPanel", menu);

        // Embedded windows wear the frame casing, expanded outward so the content sits inside it.
        StyleBoxTexture recess = (StyleBoxTexture)Look.FrameBox.Duplicate();
        recess.ExpandMarginLeft = recess.ExpandMarginRight = recess.ExpandMarginBottom = 27;
        // The top expands further than the other sides, so the casing also wraps the 32 px title
        // bar that sits above the content.
        recess.ExpandMarginTop = 53;
        theme.SetStylebox("embedded_border", "Window", recess);
        // The same casing is used whether or not the window has focus, so focus changes nothing
        // about its frame.
        theme.SetStylebox("embedded_unfocused_border", "Window", recess);
        theme.SetFont("title_font", "Window", Look.Title);
        theme.SetFontSize("title_font_size", "Window", Look.Px(15));
        theme.SetColor("title_color", "Window", Look.BrassBright);
        theme.SetConstant("title_height", "Window", 32);
        theme.SetIcon("close", "Window", Surfaces.Close);
        theme.SetIcon("close_pressed", "Window", Surfaces.CloseLit);
        theme.SetConstant("close_h_offset", "Window", 20);
        theme.SetConstant("close_v_offset", "Window", 24);
        theme.SetStylebox("panel", "AcceptDialog", Look.Flat(Look.Panel, Look.Panel,
            corners: 0, margin: 8, vertical: 8, border: 0));
    }

    private static void Variation(Theme theme, string name, string of)
    {
        theme.SetTypeVariation(name, of);
    }

    /// <summary>
    /// Every state Button draws is given here, so no variation falls back to the base class's face
    /// for a state it left out.
    /// </summary>
    private static void Button(Theme theme, string type,
        StyleBox normal, StyleBox hover, StyleBox pressed, StyleBox disabled,
        Color text, Color hoverText, Color pressedText, Color disabledText)
    {
        theme.SetStylebox("normal", type, normal);
        theme.SetStylebox("hover", type, hover);
        theme.SetStylebox("pressed", type, pressed);
        // hover_pressed reuses pressed, so a held button under the pointer keeps its pressed face
        // instead of falling back to hover.
        theme.SetStylebox("hover_pressed", type, pressed);
        theme.SetStylebox("disabled", type, disabled);
        theme.SetStylebox("focus", type, new StyleBoxEmpty());   // keyboard focus otherwise draws Godot's stock outline
        theme.SetColor("font_color", type, text);
        theme.SetColor("font_hover_color", type, hoverText);
        theme.SetColor("font_pressed_color", type, pressedText);
        // This matches the stylebox above: held under the pointer, the text keeps the pressed
        // colour.
        theme.SetColor("font_hover_pressed_color", type, pressedText);
        theme.SetColor("font_focus_color", type, text);
        theme.SetColor("font_disabled_color", type, disabledText);
    }

    private static StyleBoxTexture Plate(Godot.Texture2D texture, bool pressed = false)
    {
        StyleBoxTexture box = new StyleBoxTexture();
        box.Texture = texture;

        // Fixed, so that padding never changes with the content inside: a button's width
        // changes with its text, so a list of buttons would otherwise run with ragged edges.
        // A pressed plate sets its label a pixel lower, so it reads as physically pressed.
        box.ContentMarginLeft = box.ContentMarginRight = 12;
        // Top 6 plus bottom 4 keeps the same 10 px total as 5 plus 5. The plate keeps its height
        // and only the label drops a pixel.
        box.ContentMarginTop = pressed ? 6 : 5;
        box.ContentMarginBottom = pressed ? 4 : 5;

        // Six pixels is the source's own slice, which holds both its edges and its emboss.
        box.SetTextureMarginAll(6);
        return box;
    }

    private static StyleBoxTexture Roundel(Godot.Texture2D texture)
    {
        StyleBoxTexture box = new StyleBoxTexture();
        box.Texture = texture;
        // With no side or top padding, the glyph centres on the disk. The single bottom pixel
        // shifts it up by half a pixel.
        box.ContentMarginLeft = box.ContentMarginRight = box.ContentMarginTop = 0;
        box.ContentMarginBottom = 1;
        // The two 13 px corner slices take 26 px of each axis. At RoundSize (28) only 2 px stretch
        // between them, so the disk keeps its curve.
        box.SetTextureMarginAll(13);
        return box;
    }

    // The header is a stone slab with its rivets, tiled across the casing.
    private static StyleBoxTexture Header()
    {
        StyleBoxTexture box = new StyleBoxTexture
        {
            Texture = Surfaces.Header,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Tile,
        };

        // Sixteen, so the title keeps clear of the edges; a header's clear space reads as its own gutter.
        box.ContentMarginLeft = box.ContentMarginRight = 16;
        box.ContentMarginTop = 0;
        box.ContentMarginBottom = 1;
        return box;
    }

    private static void Chip(Theme theme, string name, Color face, Color edge, Color text, bool lit)
    {
        Variation(theme, name, "Button");
        StyleBoxFlat down = Look.Flat(face, edge, corners: 12, margin: 9, vertical: 3);
        StyleBoxFlat up = lit
            ? Look.Flat(face.A > 0 ? face.Lightened(0.06f) : face, Look.Brass, corners: 12, margin: 9, vertical: 3)
            : down;
        StyleBoxFlat inert = Look.Flat(
            face with { A = face.A * 0.4f }, edge with { A = 0.4f },
            corners: 12, margin: 9, vertical: 3);

        // One box serves hover and pressed, so a chip looks the same whether pointed at or held.
        Button(theme, name, down, up, up, inert,
               text, text, text, text with { A = 0.4f });
        theme.SetFontSize("font_size", name, Look.Px(12));
    }
}
