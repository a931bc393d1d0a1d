using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>
/// The game's visual language, in code. The theme is built at runtime and applied to the root Control;
/// every panel derives from it.
/// </summary>
public static partial class UiTheme
{
    /// <summary>Alpha of panels placed over the 3D view.</summary>
    public const float PanelAlpha = 0.88f;
    /// <summary>
    /// Lower bound applied by Fs. Label and WhyLabel pass it directly, so those sizes never change.
    /// </summary>
    public const int MinFont = 12;

    /// <summary>Glyph prepended to disabled-control reasons and error toasts.</summary>
    public const string DangerMark = "✕";
    private static Font _mono;
    private static Font _title;
    private static Theme _theme;

    /// <summary>Raised surface colour.</summary>
    public static Color Raised => PanelHi;

    /// <summary>Floor for font sizes: anything smaller than <see cref="MinFont"/> is promoted.</summary>
    public static int Fs(int size) => Mathf.Max(size, MinFont);

    /// <summary>Infer a button's role from its colour.</summary>
    public static ButtonRole RoleOf(Color c) =>
        c.IsEqualApprox(Accent) || c.IsEqualApprox(Blue) ? ButtonRole.Primary
        : c.IsEqualApprox(Amber) ? ButtonRole.Caution
        : c.IsEqualApprox(Red) ? ButtonRole.Danger
        : ButtonRole.Secondary;

    /// <summary>Monospace: telemetry, states, identifiers. Prefers Consolas, then common monospace faces;
    /// falls back to the platform default.</summary>
    public static Font Mono
    {
        get
        {
            // Created once on first read and cached. Every later caller shares the same Font
            // instance.
            return _mono ??= new SystemFont
            {
                FontNames = new[] { "Consolas", "JetBrains Mono", "DejaVu Sans Mono", "monospace" },
                Antialiasing = TextServer.FontAntialiasing.Gray,
            };
        }
    }

    /// <summary>Display sans for headings (Bahnschrift / Segoe UI / Arial fallback).</summary>
    public static Font Title
    {
        get
        {
            return _title ??= new SystemFont
            {
                FontNames = new[] { "Bahnschrift", "Segoe UI", "Arial" },
                FontWeight = 700,
            };
        }
    }

    /// <summary>The shared theme, built once on first use.</summary>
    public static Theme Theme => _theme ??= Build();

    /// <summary>Flat box with uniform corner radius and border; horizontal padding is <paramref name="pad"/>,
    /// vertical padding 0.6 of it.</summary>
    public static StyleBoxFlat Box(Color bg, Color border, int borderW = 1, int radius = 2, int pad = 8)
    {
        var s = new StyleBoxFlat { BgColor = bg, BorderColor = border,
            CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius,
            CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius };
        s.ContentMarginLeft = s.ContentMarginRight = pad;
        // Vertical padding is 0.6 of the horizontal padding. For example, pad 10 gives 10 on the
        // left and right and 6 on the top and bottom.
        s.ContentMarginTop = s.ContentMarginBottom = pad * 0.6f;
        s.SetBorderWidthAll(borderW);
        return s;
    }

    /// <summary>Plain label; size is floored by <see cref="Fs"/> and only overridden when it differs from 15.</summary>
    public static Label Label(string text, int size = 15, Color? color = null, bool upper = false)
    {
        var l = new Label { Text = upper ? text.ToUpperInvariant() : text };
        size = Fs(size);
        // A size of 15, after flooring, gets no override, so the label keeps the size from its
        // theme. Any other size is pinned per label.
        if (size != 15) l.AddThemeFontSizeOverride("font_size", size);
        if (color is { } col) l.AddThemeColorOverride("font_color", col);
        return l;
    }

    /// <summary>Heading: 18 px display face, uppercase, in the text colour.</summary>
    public static Label Header(string text)
    {
        // Label uppercases the text because upper is true. The font is then replaced with the
        // display face.
        var l = Label(text, 18, Text, upper: true);
        l.AddThemeFontOverride("font", Title);
        return l;
    }

    /// <summary>The monospace role: telemetry counters, state names, timers and identifiers.</summary>
    public static Label Data(string text, int size = 13, Color? color = null)
    {
        var l = Label(text, size, color ?? Text);
        l.AddThemeFontOverride("font", Mono);
        return l;
    }

    /// <summary>Action button. Always uppercase (padding and min-height come from the theme).</summary>
    public static Button Button(string text, System.Action onPressed, string tooltip = null)
    {
        // The button never takes keyboard focus, so clicking it leaves focus where it was. A null
        // tooltip becomes an empty string.
        var b = new Button { Text = text.ToUpperInvariant(), TooltipText = tooltip ?? string.Empty,
            FocusMode = Control.FocusModeEnum.None };
        b.Pressed += onPressed;
        return b;
    }

    /// <summary>Enables or disables a button; a disabled one shows its reason in the tooltip and in its sibling reason label, if any.</summary>
    public static void SetEnabled(BaseButton b, bool enabled, string reason = "")
    {
        b.Disabled = !enabled;
        b.TooltipText = enabled ? string.Empty : reason;
        b.MouseDefaultCursorShape = enabled ? Control.CursorShape.PointingHand : Control.CursorShape.Forbidden;
        // The reason label is found only as a sibling named after the button plus "Why". It must
        // share the button's parent, and the button must not be renamed after WhyLabel has named
        // it.
        if (b.GetParent()?.GetNodeOrNull<Label>(b.Name + "Why") is { } why)
        {
            // A disabled button with an empty reason hides the label. The label shows only when
            // there is something to say.
            why.Text = enabled || reason.Length == 0 ? string.Empty : DangerMark + " " + reason;
            why.Visible = why.Text.Length > 0;
        }
    }

    /// <summary>Reason label for <see cref="SetEnabled"/> — amber and hidden until a control is disabled.</summary>
    public static Label WhyLabel(BaseButton b)
    {
        var l = Label(string.Empty, MinFont, Amber);
        // This name is the key SetEnabled looks up. It is fixed from the button's name at the time
        // of this call.
        l.Name = b.Name + "Why";
        l.Visible = false;
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Ignoring the mouse keeps the wrapped reason text from taking clicks meant for nearby
        // controls.
        l.MouseFilter = Control.MouseFilterEnum.Ignore;
        return l;
    }

    /// <summary>Framed panel; with a border colour it gets a square box at <see cref="PanelAlpha"/> with 10 px padding.</summary>
    public static PanelContainer PanelBox(Control child, Color? border = null)
    {
        var p = new Widgets.FramePanel();
        // With no border colour the FramePanel keeps its own style. The override's border is drawn
        // at 0.7 alpha whatever alpha the caller passed.
        if (border is { } b)
            p.AddThemeStyleboxOverride("panel",
                Box(Panel with { A = PanelAlpha }, b with { A = 0.7f }, 1, 0, 10));
        p.AddChild(child);
        return p;
    }

    /// <summary>Navigation item. Normal has a transparent background, hover has a 4% text-coloured background and 1px line-bright bottom border, pressed and toggled use a 10% accent background with a 2px accent bottom border.</summary>
    public static Button NavButton(string text, System.Action onPressed, string tooltip = null)
    {
        var b = Button(text, onPressed, tooltip);
        b.ToggleMode = true;
        b.AddThemeFontOverride("font", Mono);
        b.AddThemeFontSizeOverride("font_size", 13);
        // All four boxes are square with 8 px padding, so switching state never shifts the label.
        var flat = Box(Clear, Clear, 0, 0, 8);
        var hover = Box(Text with { A = 0.04f }, LineBright, 0, 0, 8); hover.BorderWidthBottom = 1;
        var active = Box(Accent with { A = 0.1f }, Accent, 0, 0, 8); active.BorderWidthBottom = 2;
        b.AddThemeStyleboxOverride("normal", flat);
        b.AddThemeStyleboxOverride("hover", hover);
        b.AddThemeStyleboxOverride("pressed", active);
        // Hover over a toggled item keeps the active box rather than the plain hover box.
        b.AddThemeStyleboxOverride("hover_pressed", active);
        b.AddThemeColorOverride("font_color", TextDim);
        b.AddThemeColorOverride("font_pressed_color", Text);
        // Only the hovered and toggled state uses pure white. Plain pressed uses the normal text
        // colour.
        b.AddThemeColorOverride("font_hover_pressed_color", Colors.White);
        b.AddThemeColorOverride("font_hover_color", Text);
        return b;
    }

    /// <summary>Small monospace button at the minimum font size, with square normal, hover and disabled boxes.</summary>
    public static Button SmallButton(string text, System.Action onPressed, string tooltip = null)
    {
        var b = Button(text, onPressed, tooltip);
        b.AddThemeFontOverride("font", Mono);
        b.AddThemeFontSizeOverride("font_size", MinFont);
        b.AddThemeStyleboxOverride("normal", Box(Panel with { A = 0.75f }, Border, 1, 0, 8));
        b.AddThemeStyleboxOverride("hover", Box(PanelHi, LineBright, 1, 0, 8));
        b.AddThemeStyleboxOverride("disabled", Box(Panel with { A = 0.4f }, Border with { A = 0.4f }, 1, 0, 8));
        return b;
    }

    /// <summary>Key–value chip. Key is uppercase monospace in the dim text colour; value is monospace in the caller's colour.</summary>
    public static PanelContainer Chip(string key, string value, Color color)
    {
        var chip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // The chip is tinted from the caller's colour: 8% alpha fill and a 45% alpha border.
        chip.AddThemeStyleboxOverride("panel", Box(color with { A = 0.08f }, color with { A = 0.45f }, 1, 0, 6));
        var row = HBox(5);
        row.AddChild(Data(key.ToUpperInvariant(), MinFont, TextDim));
        row.AddChild(Data(value, MinFont, color));
        chip.AddChild(row);
        return chip;
    }

    /// <summary>Section header: accent tick, uppercase title, a hairline rule filling the row and an optional tag.</summary>
    public static HBoxContainer SectionHeader(string title, string tag = "")
    {
        var row = HBox(8);
        // The 3×12 tick is centred vertically and ignores the mouse, so it never takes input.
        row.AddChild(new ColorRect { Color = Accent, CustomMinimumSize = new Vector2(3, 12),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore });
        var l = Label(title.ToUpperInvariant(), 13, Text);
        l.AddThemeFontOverride("font", Title);
        row.AddChild(l);
        // The 1 px rule expands to fill the row, which pushes any tag to the far right.
        var rule = new ColorRect { Color = Border, CustomMinimumSize = new Vector2(0, 1),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddChild(rule);
        // An empty tag adds no node at all, so the rule runs to the row's end.
        if (tag.Length > 0) row.AddChild(Data(tag, MinFont, TextDim));
        return row;
    }

    /// <summary>Size available to a control: its parent's size once laid out, otherwise the viewport's.</summary>
    public static Vector2 AvailSize(Control c)
    {
        // A container that has not laid out yet reports zero: fall back to the viewport size.
        var p = c.GetParent() as Control;
        // Sizes of 1 px or less count as not yet laid out, not just exactly zero.
        return p is not null && p.Size.X > 1f ? p.Size : c.GetViewportRect().Size;
    }

    public static VBoxContainer VBox(int sep = 6)
    {
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", sep);
        return v;
    }

    public static HBoxContainer HBox(int sep = 6)
    {
        var h = new HBoxContainer();
        h.AddThemeConstantOverride("separation", sep);
        return h;
    }

    public static readonly Color Bg = new("0b0d10");
    public static readonly Color Panel = new("15181c");
    public static readonly Color PanelHi = new("1f242a");
    public static readonly Color Border = new("3a434c");
    public static readonly Color LineBright = new("5c6772");
    public static readonly Color Text = new("e6eaee");
    public static readonly Color TextDim = new("a0aab4");
    public static readonly Color TextDisabled = new("4e565e");
    public static readonly Color Accent = new("d23a2e");
    public static readonly Color AccentHover = new("e8564a");
    public static readonly Color Blue = new("6cb6ff");
    /// <summary>
    /// Cyan is the same value as Blue. RoleOf therefore makes Cyan buttons Primary, and KindOf maps
    /// Cyan to Info.
    /// </summary>
    public static readonly Color Cyan = Blue;
    public static readonly Color Violet = new("8fa8c8");
    public static readonly Color Steel = Violet;
    public static readonly Color Amber = new("f0a92e");
    public static readonly Color Red = new("ff4a3d");
    public static readonly Color Danger = Red;
    public static readonly Color Green = new("57d18a");
    public static readonly Color Success = Green;
    /// <summary>
    /// Fully transparent. It is used where a box must draw nothing but still supply its margins.
    /// </summary>
    private static readonly Color Clear = new(0, 0, 0, 0);

    private static StyleBoxFlat EdgedSlab(Color edge, ref SlabColors a)
    {
        // Square, unpadded slab with a 2px top edge, expanded 1px on the sides and bottom and 35px on top.
        var s = Box(a.popBg, edge, 1, 0, 0);
        s.ExpandMarginLeft = s.ExpandMarginRight = s.ExpandMarginBottom = 1;
        s.ExpandMarginTop = 35;
        s.BorderWidthTop = 2;
        return s;
    }

    internal static StyleBoxFlat TightBox(Color c)
    {
        // Corner radius 1 with no border or horizontal padding. Only 2 px of vertical padding is
        // kept.
        var s = Box(c, Clear, 0, 1, 0);
        s.ContentMarginTop = s.ContentMarginBottom = 2;
        return s;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct SlabColors
    {
        public Color popBg;
    }

    public enum ButtonRole { Primary, Secondary, Caution, Danger }
}
