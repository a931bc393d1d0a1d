namespace Brarato.Client;

using System;
using System.Linq;
using System.Text.RegularExpressions;
using Godot;
using Brarato.Net;

// The heads-up display: the coordinate readout, the crosshair, the player's selection, the notice plaque, the shade
// that pulls the world back while a screen is open, and the screens themselves.
public partial class Hud : ThemedLayer
{
    public static readonly Color DeathShade = Look.OxbloodDark with { A = 0.45f };

    private const double NoticeSeconds = 3;
    private const int Inset = 16;            // The screen-edge inset for the corner readouts.
    private const float NoticeWidth = 860f;  // The widest a notice or an examine line runs before it wraps.
    private const float TitleWidth = 720f;   // The widest an overlay title runs before it wraps.

    /// <summary>
    /// The lazy first group takes the key up to the first " to ". "Press E to go to camp" gives key
    /// "E" and action "go to camp".
    /// </summary>
    private static readonly Regex KeyLine = new("^Press (.+?) to (.+)$", RegexOptions.CultureInvariant);

    private Label _info, _selected, _inventory;
    private Crosshair _crosshair;
    private PanelContainer _noticePlaque, _feelingsPlaque, _hintPlaque, _wordsPlaque;
    private Label _notice, _feelings, _hint, _lookingAt, _words;
    private VitalsGauge _gauge;
    private TextureRect _shade;            // The vignette that pulls the world dark and back.
    private ColorRect _hurt;               // The flat layer that damage tints.
    private CenterContainer _overlay;
    private VBoxContainer _overlayLines;   // The screen's rows, laid out like a form.
    private string? _overlayTitle, _overlayBody = "";   // What is showing now, so a repeat of the same frames costs nothing.
    private double _noticeTimeLeft, _hurtTimeLeft;

    public override void _Ready()
    {
        _shade = new() { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale };
        _shade.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_shade);

        // Starts fully transparent; FlashHurt sets the alpha.
        _hurt = new() { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore, Color = Look.Garnet with { A = 0 } };
        _hurt.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_hurt);

        _info = MakeLabel(14);
        _info.AddThemeColorOverride("font_color", Look.Text);
        _info.Position = new(12, 10);

        _crosshair = new Crosshair();

        _selected   = MakeLabel(18);
        _inventory  = MakeLabel(16);
        _inventory.HorizontalAlignment = HorizontalAlignment.Right;

        // The notice gets a plaque of its own, with a thin brass border.
        _notice = PlaqueText(18);
        _notice.HorizontalAlignment = HorizontalAlignment.Center;
        // A duplicate, so the border changes here leave the shared PlaqueBox alone.
        var plaqueCap = (StyleBoxFlat)Look.PlaqueBox.Duplicate();
        plaqueCap.BorderColor = Look.Brass with { A = 0.6f };
        plaqueCap.SetBorderWidthAll(1);
        plaqueCap.ContentMarginLeft = plaqueCap.ContentMarginRight = 14;
        plaqueCap.ContentMarginTop = plaqueCap.ContentMarginBottom = 5;
        _noticePlaque = Plaque(_notice);
        _noticePlaque.Visible = false;
        _noticePlaque.AddThemeStyleboxOverride("panel", plaqueCap);

        // The needs gauge, hidden until vitals arrive.
        _gauge = new VitalsGauge { Visible = false };

        // What the needs feel like, set in italic under the gauge.
        _feelings = MakeLabel(15);
        _feelings.AddThemeFontOverride("font", Look.Italic);
        _feelings.HorizontalAlignment = HorizontalAlignment.Right;
        _feelingsPlaque = Plaque(_feelings);
        _feelingsPlaque.Visible = false;

        // The interact hint, on a plaque like the notice's.
        _hint = PlaqueText(Inset);
        _hintPlaque = Plaque(_hint);

        // The hover readout: what the player is pointing at, and below it that thing's own words about its state.
        _lookingAt = MakeLabel(15);
        _lookingAt.AddThemeFontOverride("font", Look.Italic);
        _words = PlaqueText(Inset);
        _words.HorizontalAlignment = HorizontalAlignment.Center;
        _wordsPlaque = Plaque(_words);
        _wordsPlaque.Visible = false;

        _overlay = new CenterContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        var card = new PanelContainer { ThemeTypeVariation = "Frame", MouseFilter = Control.MouseFilterEnum.Ignore };
        _overlayLines = new VBoxContainer { CustomMinimumSize = new Vector2(520, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _overlayLines.AddThemeConstantOverride("separation", 8);
        card.AddChild(_overlayLines);
        _overlay.AddChild(card);

        // Children draw in the order they are added. The overlay goes last, so it covers the rest.
        // The shade and hurt layers went in first, so every readout draws over them.
        AddChild(_info);
        AddChild(_crosshair);
        AddChild(_selected);
        AddChild(_inventory);
        AddChild(_noticePlaque);
        AddChild(_gauge);
        AddChild(_feelingsPlaque);
        AddChild(_hintPlaque);
        AddChild(_lookingAt);
        AddChild(_wordsPlaque);
        AddChild(_overlay);
    }

    public void SetInfo(string text) => _info.Text = text;
    public void SetSelected(string text) => _selected.Text = text;
    public void SetInventory(string text) => _inventory.Text = text;

    // The needs and what they feel like. Null hides the gauge.
    public void SetVitals(VitalsMessage? vitals, string feelings)
    {
        _gauge.Visible = vitals != null;
        // The gauge is only updated when vitals are present; null just hides it.
        if (vitals is {} v) _gauge.Show(v);

        // The plaque is only resized when the text changes, so it shrinks back to fit.
        if (feelings != _feelings.Text) { _feelings.Text = feelings; _feelingsPlaque.ResetSize(); }
    }

    public void SetInteractHint(string text)
    {
        if (text != _hint.Text) { _hint.Text = text; _hintPlaque.ResetSize(); }
    }

    // The hover readouts: what is under the look ray (empty line = nothing) and, on its own line, that thing's own
    // words about its state (empty words hide their plaque).
    public void SetLookingAt(string text, string words = "")
    {
        if (text != _lookingAt.Text) { _lookingAt.Text = text; _lookingAt.ResetSize(); }
        if (words != _words.Text)
        {
            // The words line is the one that can be long, and a Label never wraps unless asked. Give it the notice
            // width and let it wrap when any line runs past it; short lines keep their natural width.
            float maxW = Math.Min(NoticeWidth, GetViewport().GetVisibleRect().Size.X - 96);
            var font = _words.GetThemeFont("font");
            int size = _words.GetThemeFontSize("font_size");
            // Each line is measured on its own. If any single line runs past maxW, the whole text
            // wraps at maxW.
            bool multiline = words.Split('\n').Any(line => font.GetStringSize(line, fontSize: size).X > maxW);
            _words.AutowrapMode = multiline ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
            _words.CustomMinimumSize = new Vector2(multiline ? maxW : 0, 0);
            _words.Text = words;
            _wordsPlaque.ResetSize();
        }
    }

    /// <summary>The overlay with no vignette colour.</summary>
    public void SetOverlay(string? title, string body) => SetOverlay(title, body, Colors.Transparent);

    // Null hides it; a full-screen panel, so the player can read instead of playing. `tint` colours the vignette
    // behind it.
    public void SetOverlay(string? title, string body, Color tint)
    {
        bool show = title != null;
        _crosshair.Visible = !show;          // A crosshair inside a card reads as stray drawing.
        _lookingAt.Visible = !show;
        // The crosshair and hover line are set on every call, before this early return. The
        // shade's visibility is part of the check so that a show or hide always goes through. The
        // fields start as null and "", so SetOverlay(null, "") on a fresh HUD returns at once.
        if (title == _overlayTitle && body == _overlayBody && _shade.Visible == show) return;   // Already showing this.
        _overlayTitle = title;
        _overlayBody = body;
        _shade.Visible = show;
        _overlay.Visible = show;
        if (title is null) return;

        // The outer edge of the vignette is the tint made 0.3 more opaque, capped at 1. Alpha 0.5
        // gives 0.8, and 0.9 gives 1.
        _shade.Texture = Surfaces.Vignette(tint, tint with { A = Math.Min(1f, tint.A + 0.3f) });

        // Detach before freeing: QueueFree only deletes at the end of the frame, and until then
        // the old rows would still be laid out alongside the new ones.
        foreach (var old in _overlayLines.GetChildren())
        {
            _overlayLines.RemoveChild(old);
            old.QueueFree();
        }

        var heading = new Label { Text = title, HorizontalAlignment = HorizontalAlignment.Center, AutowrapMode = TextServer.AutowrapMode.WordSmart, ThemeTypeVariation = "Bright" };
        heading.AddThemeFontOverride("font", Look.Display);
        heading.AddThemeFontSizeOverride("font_size", Look.Px(30));
        // Long titles widen the card up to TitleWidth, and anything longer wraps. The 2 pixels are
        // slack over the measured width.
        heading.CustomMinimumSize = new Vector2(Math.Min(TitleWidth, Look.Display.GetStringSize(title, fontSize: Look.Px(30)).X + 2), 0);
        _overlayLines.AddChild(heading);
        _overlayLines.AddChild(new EngravedRule(false, ornament: true));

        foreach (var line in body.Split('\n'))
            _overlayLines.AddChild(OverlayLine(line));
    }

    // One screen line becomes a row: "Press X to Y" sets the key in a keycap between the words, a line in
    // parentheses is set muted and italic; anything else is body type. An empty line is a small gap.
    private static Control OverlayLine(string line)
    {
        // An empty line becomes a 4 px spacer rather than an empty label.
        if (line.Length == 0) return new Control { CustomMinimumSize = new Vector2(0, 4), MouseFilter = Control.MouseFilterEnum.Ignore };

        var key = KeyLine.Match(line);
        if (key.Success)
        {
            var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 8);
            // A Button is used for its KeyCap look. No focus and an ignored mouse mean it is drawn
            // but can never be clicked or take keyboard focus.
            var cap = new Button { Text = key.Groups[1].Value, ThemeTypeVariation = "KeyCap", FocusMode = Control.FocusModeEnum.None, MouseFilter = Control.MouseFilterEnum.Ignore, CustomMinimumSize = new Vector2(34, 0), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
            cap.AddThemeFontSizeOverride("font_size", Look.Px(16));
            row.AddChild(OverlayText("Press"));
            row.AddChild(cap);
            row.AddChild(OverlayText("to " + key.Groups[2].Value));
            return row;
        }

        var label = OverlayText(line);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // Only a leading "(" counts; the closing one is not checked.
        if (line.StartsWith('('))
        {
            label.ThemeTypeVariation = "Muted";
            label.AddThemeFontOverride("font", Look.Italic);
        }
        return label;
    }

    private static Label OverlayText(string text)
    {
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center, MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", Look.Px(18));
        return label;
    }

    // Hurt: the flat layer flashes, harder for a larger share, and fades out in _Process.
    public void FlashHurt(float share)
    {
        _hurtTimeLeft = 0.5;
        // The alpha is 0.25 plus the share, kept within 0.25 to 0.6. A share of 0.1 gives 0.35,
        // and 0.5 or more gives 0.6.
        _hurt.Color = _hurt.Color with { A = Math.Clamp(0.25f + share, 0.25f, 0.6f) };
        _hurt.Visible = true;
    }

    public void ShowNotice(string text)
    {
        // Give the plaque the full notice width when the text runs that long, so the text wraps instead of the card
        // overflowing the viewport; single-line notices keep their natural width and the centred plaque as before.
        float maxW = Math.Min(NoticeWidth, GetViewport().GetVisibleRect().Size.X - 96);
        bool wide = _notice.GetThemeFont("font").GetStringSize(text, fontSize: _notice.GetThemeFontSize("font_size")).X > maxW;
        _notice.AutowrapMode = wide ? TextServer.AutowrapMode.WordSmart : TextServer.AutowrapMode.Off;
        _notice.CustomMinimumSize = new Vector2(wide ? maxW : 0, 0);
        _notice.Text = text;
        _noticePlaque.ResetSize();          // Shrink back to fit the new text.
        _noticePlaque.Visible = true;
        _noticeTimeLeft = NoticeSeconds;
    }

    public override void _Process(double delta)
    {
        _info.Visible = Preferences.Current.ShowReadout;
        _hintPlaque.Visible = _hint.Text.Length > 0 && !_overlay.Visible;  // The hint hides while a screen is open.
        _feelingsPlaque.Visible = _gauge.Visible && _feelings.Text.Length > 0;

        var size = GetViewport().GetVisibleRect().Size;
        // Floored to whole pixels.
        _crosshair.Position = ((size - _crosshair.Size) / 2).Floor();
        _selected.Position = new(((size.X - _selected.Size.X) / 2), size.Y - _selected.Size.Y - Inset);
        _noticePlaque.Position = new(((size.X - _noticePlaque.Size.X) / 2), size.Y - _noticePlaque.Size.Y - 150);
        _inventory.Position = new(size.X - _inventory.Size.X - 14, 10);

        _gauge.Position = new(size.X - _gauge.Size.X - Inset, 16);
        _feelingsPlaque.Position = new(size.X - _feelingsPlaque.Size.X - Inset, _gauge.Position.Y + _gauge.Size.Y + 4);
        _lookingAt.Position = new(((size.X - _lookingAt.Size.X) / 2), size.Y / 2 + 16);
        // This follows the looking-at line, which SetOverlay hides, so the words also vanish under
        // a screen.
        _wordsPlaque.Visible = _words.Text.Length > 0 && _lookingAt.Visible;
        _wordsPlaque.Position = new(((size.X - _wordsPlaque.Size.X) / 2), _lookingAt.Position.Y + _lookingAt.Size.Y + 2);

        // The hint sits below the readout lines when they are showing, so it never lands on top of them.
        float linesBelowCenter = _wordsPlaque.Visible ? _wordsPlaque.Position.Y + _wordsPlaque.Size.Y + 6 - size.Y / 2
            : _lookingAt.Text.Length > 0 ? 44 : 28;
        _hintPlaque.Position = new(((size.X - _hintPlaque.Size.X) / 2), size.Y / 2 + linesBelowCenter);

        _noticeTimeLeft -= delta;
        // The time left keeps counting down below zero; only its sign matters.
        _noticePlaque.Visible = _noticeTimeLeft > 0;

        if (_hurt.Visible)
        {
            _hurtTimeLeft -= delta;
            // Alpha falls by 1 per second, but the layer hides after 0.5 s whatever is left. From
            // 0.6 it hides at about 0.1; from 0.35 it reaches 0 at 0.35 s and stays clear until
            // then.
            _hurt.Color = _hurt.Color with { A = Math.Max(0f, _hurt.Color.A - (float)delta) };
            _hurt.Visible = _hurtTimeLeft > 0;
        }
    }

    private static Label MakeLabel(int fontSize)
    {
        var label = new Label { ThemeTypeVariation = "Hud", MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", Look.Px(fontSize));
        return label;
    }

    // A line set in brass text, to be read over the terrain.
    private static Label PlaqueText(int fontSize)
    {
        var label = new Label { MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeFontSizeOverride("font_size", Look.Px(fontSize));
        label.AddThemeColorOverride("font_color", Look.BrassText);
        return label;
    }

    // A back plate under a PlaqueText line.
    private static PanelContainer Plaque(Label text)
    {
        var plaque = new PanelContainer { ThemeTypeVariation = "Plaque", MouseFilter = Control.MouseFilterEnum.Ignore };
        plaque.AddChild(text);
        return plaque;
    }
}
