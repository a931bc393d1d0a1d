using System;
using Godot;

namespace Brarato.Client;

/// <summary>
/// Shared building blocks for the client's screens: a window frame with a brass bevel and
/// its own engraved header, one button style everywhere, and the two sizes of title the
/// game uses. Centralising them is what makes the front end feel like one thing rather
/// than each screen's own invention.
/// </summary>
public static class Ui
{
    /// <summary>A line of body text in the project's parchment ink.</summary>
    public static Label Label(int size, string text = "")
    {
        // Look.Px is applied to every size set here, so callers pass the size before it is scaled.
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", Look.Px(size));
        return label;
    }

    /// <summary>A section title, in brass.</summary>
    public static Label Title(string text, int size = 22)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", Look.Px(size));
        label.ThemeTypeVariation = "Title";
        return label;
    }

    /// <summary>
    /// A title inside a brass plate: beveled relief, burnished text, tinted down per
    /// region. This is the treatment a screen or a panel earns, not every label.
    /// </summary>
    public static Nameplate Nameplate(string text, int size = 22) => new(text, size);

    /// <summary>The one button shape the whole client uses.</summary>
    public static Button Button(string text, Action pressed, int size = 15)
    {
        // FocusMode None keeps the button from taking keyboard focus, so it responds to pointer
        // presses only.
        var button = new Button { Text = text, FocusMode = Control.FocusModeEnum.None };
        button.AddThemeFontSizeOverride("font_size", Look.Px(size));
        button.Pressed += pressed;
        return button;
    }

    /// <summary>
    /// The frame box, rendered from the art with its own modulation. Alpha reaches here as a
    /// parameter because a screen fades by putting the whole panel in a transparent holder;
    /// the box itself is never invisible.
    /// </summary>
    public static StyleBox Panel(float alpha = 1f)
    {
        // Full opacity hands back the shared Look.FrameBox itself, so a caller must never edit the
        // box it gets.
        if (alpha >= 1f)
        {
            return Look.FrameBox;
        }
        // Below full, each call makes its own copy; an alpha of 0 still returns a box, just a
        // fully transparent one.
        var box = (StyleBoxTexture)Look.FrameBox.Duplicate();
        box.ModulateColor = new Color(1f, 1f, 1f, alpha);
        return box;
    }

    /// <summary>
    /// A window: a panel framed in brass that owns its own header. Screens build their
    /// content into the returned column instead of repeating the same frame and title.
    /// </summary>
    public static (PanelContainer Panel, VBoxContainer Body) Window(int separation = 8)
    {
        // The body is the panel's only child, and the caller still has to add the panel to a tree.
        var panel = new PanelContainer { ThemeTypeVariation = "Frame" };
        var body = new VBoxContainer();
        body.AddThemeConstantOverride("separation", separation);
        panel.AddChild(body);
        return (panel, body);
    }
}
