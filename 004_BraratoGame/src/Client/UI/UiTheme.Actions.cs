/*
 * Builds the game's button styling and shared theme from the palette and box helpers. ActionButton
 * starts from the common Button helper, then adds per-button overrides derived from the caller's
 * accent: a monospace 14-size face, a 34-pixel minimum height, a pointing-hand cursor, role
 * metadata and one stylebox per state. Build returns a Theme that sets defaults per control type,
 * so controls get these looks without overrides of their own. Overrides set by ActionButton take
 * precedence over the theme.
 */
using Godot;

namespace Brarato.Game.Client.UI;

public static partial class UiTheme
{
    /// <summary>Star and favourite tint; the wordmark's gold.</summary>
    public static readonly Color Gold = Brand.Gold;

    /// <summary>Call-to-action button in the caller's colour: uppercase monospace on a tinted slab with a
    /// coloured border; hover brightens it, disabled greys it out.</summary>
    public static Button ActionButton(string text, Color accent, System.Action onPressed, string tooltip = null)
    {
        var b = Button(text, onPressed, tooltip);
        b.AddThemeFontOverride("font", Mono);
        b.AddThemeFontSizeOverride("font_size", 14);
        b.CustomMinimumSize = new Vector2(0, 34);
        b.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
        // Primary-role buttons get a denser fill: normal alpha 0.22 against 0.12, and hover 0.34
        // against 0.22. Pressed is 0.45 for every role.
        bool primary = RoleOf(accent) == ButtonRole.Primary;
        // Stores the role as an int under the "ui_role" meta key, so other code can read it back
        // from the node.
        b.SetMeta("ui_role", (int)RoleOf(accent));
        // The border stays at 0.8 alpha until hover, which draws it at the accent's own alpha.
        b.AddThemeStyleboxOverride("normal", Box(accent with { A = primary ? 0.22f : 0.12f }, accent with { A = 0.8f }, 1, 0, 12));
        b.AddThemeStyleboxOverride("hover", Box(accent with { A = primary ? 0.34f : 0.22f }, accent, 1, 0, 12));
        // Pressed passes 2 where every other state passes 1 in the same position.
        b.AddThemeStyleboxOverride("pressed", Box(accent with { A = 0.45f }, accent, 2, 0, 12));
        // Focus draws only an outline over a clear fill.
        b.AddThemeStyleboxOverride("focus", Box(Clear, LineBright, 1, 0, 12));
        // The disabled look ignores the accent, so every role greys out alike.
        b.AddThemeStyleboxOverride("disabled", Box(Panel with { A = 0.4f }, Border with { A = 0.4f }, 1, 0, 12));
        b.AddThemeColorOverride("font_color", Text);
        b.AddThemeColorOverride("font_hover_color", Colors.White);
        b.AddThemeColorOverride("font_pressed_color", Colors.White);
        b.AddThemeColorOverride("font_disabled_color", TextDisabled);
        return b;
    }

    /// <summary>Builds the shared theme: sans default font, flat square boxes for panels, buttons, fields,
    /// lists and popups, and the edged slab behind embedded windows.</summary>
    public static Theme Build()
    {
        // The system font tries the listed family names in order and falls back down the list when
        // one is not installed.
        var t = new Theme
        {
            DefaultFont = new SystemFont { FontNames = new[] { "Segoe UI", "Inter", "DejaVu Sans", "sans-serif" } },
            DefaultFontSize = 15,
        };
        t.SetColor("font_color", "Label", Text);
        // Panel and PanelContainer share one translucent look at PanelAlpha.
        t.SetStylebox("panel", "Panel", Box(Panel with { A = PanelAlpha }, Border, 1, 0, 10));
        t.SetStylebox("panel", "PanelContainer", Box(Panel with { A = PanelAlpha }, Border, 1, 0, 10));
        t.SetStylebox("normal", "Button", Box(PanelHi, Border, 1, 0, 10));
        t.SetStylebox("hover", "Button", Box(PanelHi.Lightened(0.06f), LineBright, 1, 0, 10));
        t.SetStylebox("pressed", "Button", Box(Accent with { A = 0.25f }, Accent, 1, 0, 10));
        t.SetStylebox("disabled", "Button", Box(Panel with { A = 0.5f }, Border with { A = 0.4f }, 1, 0, 10));
        t.SetStylebox("focus", "Button", Box(Clear, LineBright, 1, 0, 10));
        t.SetColor("font_color", "Button", Text);
        t.SetColor("font_hover_color", "Button", Colors.White);
        t.SetColor("font_disabled_color", "Button", TextDisabled);
        t.SetStylebox("normal", "LineEdit", Box(Bg, Border, 1, 0, 8));
        t.SetStylebox("focus", "LineEdit", Box(Bg, Accent, 1, 0, 8));
        t.SetColor("font_color", "LineEdit", Text);
        t.SetColor("font_placeholder_color", "LineEdit", TextDisabled);
        t.SetColor("caret_color", "LineEdit", Accent);
        t.SetStylebox("panel", "ItemList", Box(Bg with { A = 0.8f }, Border, 1, 0, 4));
        // Selection here and popup hover below use TightBox rather than Box, both filled with the
        // accent at 0.25 alpha.
        t.SetStylebox("selected", "ItemList", TightBox(Accent with { A = 0.25f }));
        t.SetColor("font_color", "ItemList", Text);
        t.SetStylebox("panel", "PopupMenu", Box(Panel, LineBright, 1, 0, 6));
        t.SetStylebox("hover", "PopupMenu", TightBox(Accent with { A = 0.25f }));
        t.SetStylebox("normal", "OptionButton", Box(PanelHi, Border, 1, 0, 10));
        t.SetStylebox("panel", "TabContainer", Box(Panel with { A = PanelAlpha }, Border, 1, 0, 8));
        t.SetStylebox("background", "ProgressBar", TightBox(Bg));
        t.SetStylebox("fill", "ProgressBar", TightBox(Accent));
        t.SetStylebox("panel", "TooltipPanel", Box(Panel, LineBright, 1, 0, 8));
        t.SetColor("font_color", "TooltipLabel", Text);
        var slab = new SlabColors { popBg = Panel };
        // Both window borders go through one slab value by reference, with popBg set to Panel.
        // Only the edge colour differs: Accent when focused and Border when not.
        t.SetStylebox("embedded_border", "Window", EdgedSlab(Accent, ref slab));
        t.SetStylebox("embedded_unfocused_border", "Window", EdgedSlab(Border, ref slab));
        t.SetConstant("separation", "VBoxContainer", 6);
        t.SetConstant("separation", "HBoxContainer", 6);
        return t;
    }
}
