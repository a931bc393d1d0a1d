using System;
using Godot;
using Brarato.Net;

namespace Brarato.Client;

/// <summary>
/// The vitals read-out: health, food and water as bars with figures, breath only while it
/// is spent. A proportional bar is the point - "Health 92" says what a bar says, slower,
/// and tells you nothing about how long you have left when you are down around seventeen.
/// </summary>
public partial class VitalsGauge : PanelContainer
{
    private sealed class Gauge
    {
        private readonly HBoxContainer _row;
        private readonly GaugeBar _bar;
        private readonly Label _reading;

        public Gauge(Container rows, string name, Color colour)
        {
            // Every part ignores the mouse, so the readout never takes clicks meant for what lies
            // under it.
            _row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            _row.AddThemeConstantOverride("separation", 6);

            var readout = new Label
            {
                Text = name,
                CustomMinimumSize = new Vector2(NameWidth, 0f),
                ThemeTypeVariation = "Muted",
                MouseFilter = MouseFilterEnum.Ignore,
            };
            // The gauge header reads in small caps, not a reused row name. ThemeTypeVariation
            // replaces the type's entire override set, so the header keeps "Muted"'s colour
            // and opts into the engraved face with a matching override instead.
            readout.AddThemeFontOverride("font", Look.Engraved);
            readout.AddThemeFontSizeOverride("font_size", Look.Px(12));

            // The fixed minimum widths keep name, bar and figure in aligned columns across every
            // row.
            _bar = new GaugeBar(colour) { CustomMinimumSize = new Vector2(BarWidth, 10f) };
            _reading = new Label
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                CustomMinimumSize = new Vector2(ReadingWidth, 0f),
                ThemeTypeVariation = "Reading",
                MouseFilter = MouseFilterEnum.Ignore,
            };
            _reading.AddThemeFontSizeOverride("font_size", Look.Px(13));

            _row.AddChild(readout);
            _row.AddChild(_bar);
            _row.AddChild(_reading);
            // Rows appear in the order gauges are built, so breath, built last, can hide without
            // moving the others.
            rows.AddChild(_row);
        }

        public bool Visible { get => _row.Visible; set => _row.Visible = value; }

        /// <summary>Where this vital reads "low", drawn as a line across the bar.</summary>
        public float? Mark { set => _bar.Mark = value; }

        /// <summary>
        /// The bar only changes when the whole-percent text changes.
        /// </summary>
        public void Show(float share, string reading)
        {
            // The station replaces this wholesale on every state, so identical figures are
            // the common case rather than the exception.
            if (reading != _reading.Text)
            {
                _reading.Text = reading;
                _bar.Value = share;
            }
        }
    }

    private const int NameWidth = 52;
    private const int BarWidth = 128;
    private const int ReadingWidth = 46;
    private const int Gap = 6;

    private readonly Gauge _health;
    private readonly Gauge _food;
    private readonly Gauge _water;
    private readonly Gauge _breath;

    public VitalsGauge()
    {
        ThemeTypeVariation = "Card";
        // SelfModulate fades only the card's own background; the rows keep full opacity.
        SelfModulate = new Color(1f, 1f, 1f, 0.85f);
        MouseFilter = MouseFilterEnum.Ignore;

        var rows = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        rows.AddThemeConstantOverride("separation", 2);
        AddChild(rows);

        _health = new Gauge(rows, "Health", Look.Health);
        _food = new Gauge(rows, "Food", Look.Food);
        _water = new Gauge(rows, "Water", Look.Water);
        _breath = new Gauge(rows, "Breath", Look.Breath);
        // Breath starts hidden and is shown only when a breath value below 1 arrives.
        _breath.Visible = false;
    }

    /// <summary>Show the vitals the server last sent for the body the player drives.</summary>
    public void Show(VitalsMessage vitals)
    {
        _health.Show(vitals.Health, Percent(vitals.Health));
        _food.Show(vitals.Food, Percent(vitals.Food));
        _water.Show(vitals.Water, Percent(vitals.Water));

        // Breath leaves with want: a row that sits full on a dry land is a line of pixels
        // that says nothing, next to three bars that do.
        bool spent = vitals.Breath < 1f;
        if (spent != _breath.Visible)
        {
            _breath.Visible = spent;
            // A fixed-width Window holds a grown body at its old size; after the hide the
            // window should come down to what the row list actually needs.
            ResetSize();
        }
        if (spent)
        {
            _breath.Show(vitals.Breath, Percent(vitals.Breath));
        }
    }

    // Always "%", never localized: the convention of a resource station, not copy to
    // translate, and a bare fraction would have to re-learn what full means everywhere.
    private static string Percent(float share) => FormattableString.Invariant($"{share * 100f:0}%");
}

/// <summary>
/// A thin bar in a recessed trough, filled to a share of its width, with an optional
/// threshold line drawn across it.
/// </summary>
public partial class GaugeBar : Control
{
    /// <summary>The recess every gauge bar sits in, shared by all bars.</summary>
    private static StyleBoxFlat? _trough;

    private readonly StyleBoxFlat _fill;

    private float _value;
    private float? _mark;

    /// <summary>
    /// Where the vital reads "low", as a share across the bar - a line, the way a
    /// read-out's horizontal scale is marked, not a needle that pretends to be a dial.
    /// </summary>
    public float? Mark
    {
        get => _mark;
        set
        {
            // Setting null removes the line; an unchanged value does not redraw.
            if (value != _mark) { _mark = value; QueueRedraw(); }
        }
    }

    public GaugeBar(Color colour)
    {
        _fill = LookTheme.BarFill(colour);
        _fill.SetCornerRadiusAll(2);
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>The filled share, 0..1. A change redraws; the same value every tick does not.</summary>
    public float Value
    {
        get => _value;
        set
        {
            // Clamping comes before the comparison, so 1.3 is stored as 1 and a later 1.0 causes
            // no redraw.
            float clamped = Math.Clamp(value, 0f, 1f);
            if (clamped != _value)
            {
                _value = clamped;
                QueueRedraw();
            }
        }
    }

    public override void _Draw()
    {
        // The trough is built on the first draw of any bar and then shared by every bar.
        _trough ??= Look.Flat(Look.Trough, Look.BrassDeep, 3, 0, 0, 1);
        DrawStyleBox(_trough, new Rect2(Vector2.Zero, Size));

        // The fill sits 1 px inside the trough on each side: a 128 px bar has 126 px to fill, so
        // 0.5 fills 63 px.
        var inner = new Rect2(Vector2.One, Size - Vector2.One * 2f);
        float width = Mathf.Round(inner.Size.X * _value);
        // A share that rounds to under one pixel draws no fill at all.
        if (width >= 1f)
        {
            var fill = inner;
            fill.Size = fill.Size with { X = width };
            DrawStyleBox(_fill, fill);
        }

        if (_mark is float mark)
        {
            // The threshold line, drawn over the fill so it reads against a full bar too.
            float x = Mathf.Round(inner.Position.X + inner.Size.X * mark);
            // The line runs 2 px beyond the bar's top and bottom edges.
            DrawRect(new Rect2(x, -2f, 1f, Size.Y + 4f), Look.Etched);
        }
    }
}
