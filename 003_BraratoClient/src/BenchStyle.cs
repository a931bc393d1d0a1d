using System;
using Brarato.Core.Items;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The pieces the benches are built from, each one made where it is used — so the look changes
/// here and nowhere else.
/// </summary>
public static class BenchStyle
{
    // The signs, for code that draws rather than styles a control. Plate stuff is brass — engraved
    // and in relief — so it is bright against the leather it is set into; the work and the writing
    // keep the ivory reserved for them.
    public static readonly Color Window = Look.Panel;
    /// <summary>
    /// Color is a struct, so each value is copied from Look once, when this class is first used.
    /// Later changes to Look's values won't reach these.
    /// </summary>
    public static readonly Color Card = Look.Card;
    public static readonly Color Slot = Look.Sunk;
    public static readonly Color Board = Look.Board;
    public static readonly Color Border = Look.Border;
    public static readonly Color Line = Look.Line;
    public static readonly Color Control = Look.Control;
    public static readonly Color ControlBorder = Look.ControlBorder;
    public static readonly Color Text = Look.Text;
    public static readonly Color Bright = Look.Bright;
    public static readonly Color Muted = Look.Muted;
    public static readonly Color Faint = Look.Faint;
    public static readonly Color Accent = Look.Brass;
    public static readonly Color AccentText = Look.BrassText;
    public static readonly Color AccentDim = Look.BrassDim;
    public static readonly Color Gold = Look.BrassBright;
    public static readonly Color Barred = Look.Rust;
    public static readonly Color BarredBack = Look.RustBack;
    public static readonly Color Good = Look.Verdigris;
    public static readonly Color Grid = Look.Grid;
    public static readonly Color GridMajor = Look.GridMajor;

    /// <summary>
    /// As a property, this reads Look.Figures on every use.
    /// </summary>
    public static Font Mono => Look.Figures;

    public static Label Label(string text = "", int size = 13, Color? colour = null, bool mono = false,
        bool wrap = false, bool bold = false, bool italic = false, bool fill = false)
    {
        // Labels ignore the mouse, so clicks and drags pass through to whatever is under them.
        var l = new Label { Text = text, MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        if (mono) l.ThemeTypeVariation = "Reading";
        // The size goes through Look.Px, so callers pass the nominal size, not final pixels.
        l.AddThemeFontSizeOverride("font_size", Look.Px(size));
        l.AddThemeColorOverride("font_color", colour ?? Text);
        if (wrap)
        {
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            // A wrapping label reports no useful minimum width of its own. Forty pixels keeps it
            // from collapsing in a container.
            l.CustomMinimumSize = new Vector2(40, 0);
        }
        if (bold) l.AddThemeFontOverride("font", Look.Bold);
        else if (italic) l.AddThemeFontOverride("font", Look.Italic);
        if (fill)
        {
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            l.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        }
        return l;
    }

    public static Label Heading(string text)
        => new() { Text = text, ThemeTypeVariation = "Heading", MouseFilter = Godot.Control.MouseFilterEnum.Ignore };

    /// <summary>A command. Primary is the dark brass plate, for the thing a screen is for.</summary>
    public static Button Button(string text, Action pressed, bool primary = false, int size = 13)
    {
        // Buttons never take focus, so a click doesn't keep a focus frame or capture keys
        // afterwards.
        var b = new Button { Text = text, FocusMode = Godot.Control.FocusModeEnum.None };
        b.AddThemeFontSizeOverride("font_size", Look.Px(size));
        Paint(b, primary);
        b.Pressed += pressed;
        return b;
    }

    /// <summary>Give a button its look by name, so it can be repainted later.</summary>
    public static void Paint(Button button, bool primary) => button.ThemeTypeVariation = primary
        ? "Primary"
        : "";

    /// <summary>Give a button the plain look.</summary>
    public static void Paint(Button button) => Paint(button, false);

    /// <summary>A selectable value or an item mark — one whose state changes while it keeps its name.
    /// The sign is what the thing is; the state is the plate it stands on.</summary>
    public static Button Chip(string text, ChipState state, Action pressed)
    {
        var chip = new Button { Text = text, FocusMode = Godot.Control.FocusModeEnum.None };
        // Any state not named here falls back to the plain "Chip" look.
        chip.ThemeTypeVariation = state switch
        {
            ChipState.Chosen => "ChipChosen",
            ChipState.Short => "ChipShort",
            ChipState.Barred => "ChipBarred",
            _ => "Chip",
        };
        chip.Pressed += pressed;
        return chip;
    }

    /// <summary>A page of the bench. The active page is raised; the others are cut into the plate
    /// just behind the working board, so what is in front of you reads as where you are.</summary>
    public static Button Tab(string text, bool chosen, Action pressed)
    {
        var tab = new Button { Text = text, FocusMode = Godot.Control.FocusModeEnum.None };
        tab.ThemeTypeVariation = chosen ? "TabChosen" : "Tab";
        tab.AddThemeFontSizeOverride("font_size", Look.Px(13));
        tab.Pressed += pressed;
        return tab;
    }

    /// <summary>
    /// This must use the same variation names as Tab, or a repainted tab won't match a new one.
    /// </summary>
    public static void ChooseTab(Button tab, bool chosen) => tab.ThemeTypeVariation = chosen ? "TabChosen" : "Tab";

    /// <summary>The round buttons on the control plate — raise and lower.</summary>
    public static Button Round(string text, System.Action pressed)
    {
        var b = new Button { Text = text, FocusMode = Godot.Control.FocusModeEnum.None };
        b.ThemeTypeVariation = "Round";
        // The minimum size plus shrink-centre flags keep it 28 by 28 and round, instead of being
        // stretched by its container.
        b.CustomMinimumSize = new Vector2(28, 28);
        b.SizeFlagsHorizontal = Godot.Control.SizeFlags.ShrinkCenter;
        b.SizeFlagsVertical = Godot.Control.SizeFlags.ShrinkCenter;
        b.Pressed += pressed;
        return b;
    }

    /// <summary>A flat box: back, hairline edge, a radius on the corners and padding.</summary>
    public static StyleBoxFlat Box(Color back, Color border, int radius = 6, int padX = 0, int padY = 0,
        int borderWidth = 1)
        => Look.Flat(back, border, radius, padX, padY, borderWidth);

    /// <summary>A piece of equipment off a workbench wall — the panel a readout lives in, a machine
    /// front, a window onto one.</summary>
    public static PanelContainer Panel(Color back, Color border, int radius = 6, int pad = 10, Control? child = null)
    {
        var p = new PanelContainer();
        // The same padding is used on both axes.
        p.AddThemeStyleboxOverride("panel", Box(back, border, radius, pad, pad));
        if (child != null) p.AddChild(child);
        return p;
    }

    /// <summary>Bright brass on the dark leather: where a thing is set somewhere and *is* that
    /// place — an engraved plate, sunk into the work.</summary>
    public static PanelContainer Slate(Control child, int pad = 0)
        => Panel(Board, Look.BrassDeep, 6, pad, child);

    /// <summary>
    /// Cards take their whole look from the theme variation rather than a style box override.
    /// </summary>
    public static PanelContainer CardPanel(Control? child = null) => Variant("Card", child);

    public static PanelContainer ChosenCardPanel(Control? child = null) => Variant("CardChosen", child);

    /// <summary>A place things are put into — a slot, a sack's working opening.</summary>
    public static PanelContainer InsetPanel(Control? child = null) => Variant("Inset", child);

    /// <summary>A vertical stack with the given spacing.</summary>
    public static VBoxContainer Column(int separation = 8)
    {
        var c = new VBoxContainer();
        c.AddThemeConstantOverride("separation", separation);
        return c;
    }

    public static HBoxContainer Row(int separation = 8)
    {
        var r = new HBoxContainer();
        r.AddThemeConstantOverride("separation", separation);
        return r;
    }

    public static Control Rule(bool vertical = false) => new EngravedRule(vertical);

    /// <summary>
    /// Returns the value label so the caller can update the figure. The name expands and the value
    /// stays right-aligned.
    /// </summary>
    public static (HBoxContainer Row, Label Value) Reading(string name)
    {
        var row = Row(6);
        var n = Label(name, 13, Muted);
        n.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        var v = Label(mono: true);
        v.HorizontalAlignment = HorizontalAlignment.Right;
        row.AddChild(n);
        row.AddChild(v);
        return (row, v);
    }

    /// <summary>A meter. The fill can be given another colour.</summary>
    public static ProgressBar Bar(Color? fill = null)
    {
        // With MaxValue at 1, the value is a fraction: 0.4 fills 40%. Values outside 0 to 1 are
        // clamped by the range.
        var bar = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 5), MaxValue = 1.0 };
        // Only the fill is replaced, and only when a colour is given. The background stays with
        // the theme.
        if (fill is Color f) bar.AddThemeStyleboxOverride("fill", LookTheme.BarFill(f));
        return bar;
    }

    /// <summary>A dial.</summary>
    public static HSlider Slider(double min, double max, double step)
    {
        var s = new HSlider { MinValue = min, MaxValue = max, Step = step, FocusMode = Godot.Control.FocusModeEnum.None };
        s.CustomMinimumSize = new Vector2(0, 20);
        return s;
    }

    /// <summary>A toggle — something that does or does not apply to the bench, not an action, and not
    /// a choice between exhaustive alternatives.</summary>
    public static CheckBox Check(string text, bool on, System.Action<bool> toggled)
    {
        var b = new CheckBox { Text = text, ButtonPressed = on, FocusMode = Godot.Control.FocusModeEnum.None };
        b.AddThemeFontSizeOverride("font_size", Look.Px(13));
        b.Toggled += a => toggled(a);
        return b;
    }

    /// <summary>A field to type into.</summary>
    public static LineEdit Field(string placeholder, float width = 120)
    {
        var f = new LineEdit { PlaceholderText = placeholder, CustomMinimumSize = new Vector2(width, 0) };
        f.AddThemeFontSizeOverride("font_size", Look.Px(13));
        return f;
    }

    /// <summary>A window onto some work that is longer than its tray: vertical only, with a gutter
    /// of <paramref name="gap"/> between the work and the bar.</summary>
    public static ScrollContainer Scroll(Control content, int gap = 6)
    {
        // Horizontal scrolling is off, so content must fit the width and is made to fill it.
        var s = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Godot.Control.SizeFlags.ExpandFill,
        };
        var gutter = new MarginContainer
        {
            SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill,
            MouseFilter = Godot.Control.MouseFilterEnum.Pass,
        };
        // The right margin keeps the scrollbar from covering the content, and Pass lets wheel and
        // drag events reach the scroll container.
        gutter.AddThemeConstantOverride("margin_right", gap);
        content.SizeFlagsHorizontal = Godot.Control.SizeFlags.ExpandFill;
        gutter.AddChild(content);
        s.AddChild(gutter);
        return s;
    }

    public static string Kg(double kg)
    {
        // Below 0.1 kg the mass shows in whole grams: 0.05 becomes "50 g", and 0.0996 becomes "100
        // g". Negative values land here too.
        if (kg < 0.1) return FormattableString.Invariant($"{kg * 1000:0} g");
        // Rounded to two places first: 2.346 becomes "2.35 kg", 2.5 becomes "2.5 kg", and 9.996
        // becomes "10 kg".
        if (kg < 10) return FormattableString.Invariant($"{Math.Round(kg, 2):0.##} kg");
        // One decimal at most: 123.46 becomes "123.5 kg". From 1000 up, MassText decides the
        // format.
        if (kg < 1000) return FormattableString.Invariant($"{kg:0.#} kg");
        return MassText.Of(kg);
    }

    /// <summary>How long something takes, to a tenth of a second below ten seconds.</summary>
    public static string Seconds(double seconds)
        => seconds < 9.95
            ? FormattableString.Invariant($"{Math.Max(0.1, seconds):0.0} s")
            : FormattableString.Invariant($"{seconds:0} s");

    /// <summary>
    /// Under a minute, the tenths format is used. Values of 9.95 and up print whole seconds, so
    /// 9.94 gives "9.9 s" and 9.95 gives "10 s" rather than "10.0 s". Anything under 0.1, including
    /// zero and negatives, shows "0.1 s".
    /// </summary>
    public static string Duration(double seconds)
    {
        if (seconds < 60) return Seconds(seconds);
        // Math.Round rounds halves to even, so 150 s gives "2 min". 3570 s rounds to 60 and shows
        // "60 min", not "1 h".
        if (seconds < 3600) return FormattableString.Invariant($"{Math.Max(1, Math.Round(seconds / 60)):0} min");

        // Rounded to whole minutes before splitting: 5400 s gives "1 h 30 min" and 7200 s gives "2
        // h".
        int whole = (int)Math.Round(seconds / 60);
        return whole % 60 == 0
            ? FormattableString.Invariant($"{whole / 60} h")
            : FormattableString.Invariant($"{whole / 60} h {whole % 60} min");
    }

    private static PanelContainer Variant(string variation, Control? child)
    {
        var p = new PanelContainer { ThemeTypeVariation = variation };
        if (child != null) p.AddChild(child);
        return p;
    }
}

/// <summary>BenchStyle's Button and Label under the other names their callers give the options:
/// highlighted and dark for primary, font and fontSize for size, color for colour, autowrap and soft for wrap.</summary>
public static class BenchStyleNames
{
    extension(BenchStyle)
    {
        public static Button Button(string text, Action pressed, bool highlighted = false, int size = 13)
            => BenchStyle.Button(text, pressed, highlighted, size);

        public static Button Button(string text, Action pressed, int fontSize = 13, bool dark = false)
            => BenchStyle.Button(text, pressed, dark, fontSize);

        public static Button Button(string text, Action pressed, int font) => BenchStyle.Button(text, pressed, size: font);

        public static Label Label(string text = "", int size = 13, Color? color = null, bool mono = false,
            bool wrap = false, bool bold = false, bool italic = false, bool fill = false)
            => BenchStyle.Label(text, size, color, mono, wrap, bold, italic, fill);

        public static Label Label(string text, int size, Color? colour, bool autowrap) => BenchStyle.Label(text, size, colour, wrap: autowrap);

        public static Label Label(string text, int size, Color? colour, bool soft, bool bold = false)
            => BenchStyle.Label(text, size, colour, wrap: soft, bold: bold);
    }
}
