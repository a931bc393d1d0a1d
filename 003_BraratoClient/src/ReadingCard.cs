using System;
using System.Globalization;
using System.Linq;
using Brarato.Core.Elements;
using Brarato.Core.Research;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// What the spectrometer tells its holder.
/// <para>
/// While a reading is being taken, a progress bar sits just below the middle of the
/// screen. When the reading arrives, a card appears at the right edge of the screen,
/// centred vertically. It shows the title, where the reading was filed, an element's
/// numbers and the strip of lines. The card stays for twenty seconds and fades out
/// over the last three.
/// </para>
/// </summary>
public partial class ReadingCard : ThemedLayer
{
    const double ShowSeconds = 20;
    const float MostWidth = 612, LeastWidth = 360, ClearOfCentre = 80, Edge = 16;
    const int Padding = 12, BoxGap = 10;

    GameClient? _client;

    PanelContainer _bar = null!;
    ProgressBar _progress = null!;

    PanelContainer _card = null!;
    Label _title = null!, _filed = null!, _footer = null!;
    HBoxContainer _numbers = null!;
    SpectrumStrip _strip = null!;

    double _readingFor, _readingLeft, _timeLeft;
    float _fittedTo;

    public void Initialize(GameClient client)
    {
        _client = client;
        _client.ReadingStarted += Started;
        _client.ReadingArrived += Show;
        // A failed reading clears the remaining time, so the bar is hidden on the next frame.
        _client.ReadingFailed += _ => _readingLeft = 0;
    }

    public override void _Ready()
    {
        Layer = 7;

        var column = BenchStyle.Column(4);
        var label = BenchStyle.Label("Reading…", Padding, BenchStyle.Muted, false, false);
        label.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(label);
        _progress = BenchStyle.Bar();
        _progress.CustomMinimumSize = new Vector2(140, 6);
        column.AddChild(_progress);
        _bar = new PanelContainer { ThemeTypeVariation = "Plaque", MouseFilter = Control.MouseFilterEnum.Ignore };
        _bar.AddChild(column);
        _bar.Visible = false;
        AddChild(_bar);

        var body = BenchStyle.Column(BoxGap);

        // Title first and the filing answer second. When the title is long, the filing
        // answer wraps onto the next line as a whole.
        var heading = new HFlowContainer();
        heading.AddThemeConstantOverride("h_separation", BoxGap);
        heading.AddThemeConstantOverride("v_separation", 2);
        _title = BenchStyle.Label("", 15, Look.BrassBright, false, false);
        _title.ThemeTypeVariation = "Title";
        _filed = BenchStyle.Label("", Padding, BenchStyle.Muted, false, false);
        _filed.AddThemeFontOverride("font", Look.Italic);
        _filed.SizeFlagsVertical = Control.SizeFlags.ShrinkEnd;
        heading.AddChild(_title);
        heading.AddChild(_filed);
        body.AddChild(heading);

        _numbers = BenchStyle.Row(BoxGap);
        body.AddChild(_numbers);

        _strip = new SpectrumStrip { CustomMinimumSize = new Vector2(MostWidth, 96) };
        body.AddChild(_strip);
        _footer = BenchStyle.Label("", Padding, BenchStyle.Muted, false, true);
        body.AddChild(_footer);

        _card = BenchStyle.CardPanel(body);
        _card.MouseFilter = Control.MouseFilterEnum.Ignore;
        _card.Visible = false;
        AddChild(_card);
    }

    public override void _Process(double delta)
    {
        var view = GetViewport().GetVisibleRect().Size;

        // The bar stays in place for as long as the machine is running.
        if (_readingLeft > 0)
        {
            _readingLeft -= delta;
            // Progress is the fraction elapsed: a 4 s reading with 1 s left shows 0.75.
            _progress.Value = Math.Clamp(1 - _readingLeft / _readingFor, 0, 1);
            // The bar shrinks to its content before it is centred, 64 px below the middle.
            _bar.ResetSize();
            _bar.Position = new Vector2((view.X - _bar.Size.X) / 2, view.Y / 2 + 64);
        }
        _bar.Visible = _readingLeft > 0;

        if (!_card.Visible) return;
        _timeLeft -= delta;

        // Refits only when the screen width changes after the card was shown.
        if (view.X != _fittedTo) Fit(view.X);

        // The card sizes itself to what it holds, because its content never has a
        // fixed number of lines.
        var wanted = _card.GetCombinedMinimumSize().Y;
        // The card only grows to its minimum size by itself, so it has to be shrunk here when its
        // content needs less height. The half-pixel margin stops it being resized every frame over
        // rounding.
        if (_card.Size.Y > wanted + .5f) _card.Size = new Vector2(_card.Size.X, wanted);
        // The card's top is never placed above 48 px, even when the card is taller than the
        // screen.
        _card.Position = new Vector2(view.X - _card.Size.X - Edge, Math.Max(48, (view.Y - _card.Size.Y) / 2));

        // Then it fades out.
        _card.Modulate = _card.Modulate with { A = (float)Math.Clamp(_timeLeft / 3, 0, 1) };
        _card.Visible = _timeLeft > 0;
    }

    void Started(float seconds)
    {
        // Clamping to at least 0.1 s keeps the progress division from dividing by zero or a
        // negative length.
        _readingFor = Math.Max(.1, seconds);
        _readingLeft = _readingFor;
        _progress.Value = 0;
    }

    void Show(Reading reading)
    {
        // The result has arrived, so the progress bar is hidden from the next frame.
        _readingLeft = 0;
        var look = Substances.LookOf(reading.Substance, _client!.Items, _client.Blocks);
        // QueueFree removes the old boxes at the end of the frame, so the new ones are added
        // beside them until then.
        foreach (var child in _numbers.GetChildren()) child.QueueFree();
        // Only element numbers from 1 to the element count are looked up. Any other value, or a
        // non-element reading, is shown as a plain substance reading.
        var element = reading.Kind == ReadingKind.Element && reading.Element >= 1 && reading.Element <= _client.Items.Elements.All.Count
            ? _client.Items.Elements[reading.Element] : null;

        // For an element, the quoted page name is a name and not text, so it is not
        // translated.
        if (element is null)
        {
            _title.Text = "Reading: " + look.ToLowerInvariant();
            _filed.AutoTranslateMode = Node.AutoTranslateModeEnum.Inherit;
            _filed.Text = "Filed in your notebook under \"" + _client.NameOf(reading.Substance) + "\"";
        }
        else
        {
            var page = _client.Notebook.Substances.TryGetValue(reading.Substance, out var found) ? found.Name : null;

            // Without a notebook page, a block goes by its own name and anything else
            // by its element's name.
            page ??= reading.Substance.StartsWith("block:", StringComparison.Ordinal)
                ? _client.NameOf(reading.Substance) : element.Name;
            _title.Text = "Reading: " + element.Name;
            _filed.AutoTranslateMode = Node.AutoTranslateModeEnum.Disabled;
            _filed.Text = look + " · filed in your notebook under \"" + page + "\"";
        }

        _numbers.Visible = element is not null;
        if (element is not null)
        {
            var numbers = Spectrometer.Numbers(element);
            for (var i = 0; i < numbers.Count; i++)
                _numbers.AddChild(new ElementNumberBox(i + 1, numbers[i]));
        }

        _strip.Lines = reading.Lines;
        _footer.Text = reading.Kind switch
        {
            ReadingKind.Element => "Six numbers, always in this order, and its lines.",
            ReadingKind.Mixture => "No numbers: only lines, mixed together.",
            _ => "Lines of everything in it, blurred. It reads a pinch from the surface.",
        };

        Fit(GetViewport().GetVisibleRect().Size.X);
        _card.Modulate = Colors.White;
        // Zero size lets the card take the new content's minimum size rather than keep the last
        // reading's.
        _card.Size = Vector2.Zero;
        _card.Visible = true;
        _timeLeft = ShowSeconds;
    }

    /// <summary>
    /// Sets the strip's width from the screen width, within its limits, and sizes
    /// the number boxes so that six of them share that width.
    /// </summary>
    void Fit(float screenWidth)
    {
        _fittedTo = screenWidth;
        // Half the screen, less the gap from the centre, the edge margin and 24, then clamped. At
        // 1920 wide this gives 840, clamped to 612. At 1000 it gives 380. At 800 it gives 280,
        // raised to 360.
        var width = Math.Clamp(screenWidth / 2 - ClearOfCentre - Edge - 24, LeastWidth, MostWidth);
        _strip.CustomMinimumSize = new Vector2(width, 96);

        // The 50 is the five gaps of BoxGap between six boxes. At 612 each box gets floor(562 / 6)
        // = 93.
        var box = new Vector2(MathF.Floor((width - 50) / 6), ElementNumberBox.Height);
        foreach (var child in _numbers.GetChildren())
            if (child is ElementNumberBox number) number.CustomMinimumSize = box;

        _card.Size = Vector2.Zero;
    }
}

/// <summary>
/// A small fixed box that holds one of an element's six numbers. Its place among the
/// six is drawn faintly in the corner.
/// </summary>
public partial class ElementNumberBox : Control
{
    public const float Height = 62;
    const int FontSize = 21;

    static readonly StyleBoxFlat Window = Look.Flat(Look.Sunk, Look.BrassDeep, 5, 0, 0, 1);
    readonly int _place;
    readonly string _number;

    public ElementNumberBox(int place, string number)
    {
        _place = place;
        _number = number;
        // This width only holds until Fit sets the shared box width.
        CustomMinimumSize = new Vector2(92, Height);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Draw()
    {
        DrawStyleBox(Window, new Rect2(Vector2.Zero, Size));
        DrawString(Look.Engraved, new Vector2(6, 15), _place.ToString(CultureInfo.InvariantCulture),
            width: -1, fontSize: Look.Px(10), modulate: Look.Faint);

        // The figures shrink until they fit the box's width.
        var size = Look.Px(FontSize);
        while (size > 12 && Look.Figures.GetStringSize(_number, fontSize: size).X > Size.X - 8) size--;
        // Adding 0.36 of the font size to the baseline centres the figures vertically. At size 21
        // that is about 7.6 px.
        DrawString(Look.Figures, new Vector2(0, Size.Y / 2 + size * .36f), _number,
            HorizontalAlignment.Center, Size.X, size, BenchStyle.Bright);
    }
}
