// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>A value kept between MinValue and MaxValue, snapped to Step; a change raises ValueChanged.</summary>
public partial class Range : Control
{
    public new partial class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
        public static readonly StringName Changed = "changed";
    }
    public new partial class MethodName : Control.MethodName { }
    public new partial class PropertyName : Control.PropertyName
    {
        public static readonly StringName Value = "value";
    }

    public delegate void ValueChangedEventHandler(double value);

    public event ValueChangedEventHandler? ValueChanged;
    public event Action? Changed;

    private double _value, _min, _max = 100, _step = 1, _page;

    public double MinValue { get => _min; set { _min = value; SetValueNoSignal(_value); Engine.Guard(() => Changed?.Invoke()); } }
    public double MaxValue { get => _max; set { _max = value; SetValueNoSignal(_value); Engine.Guard(() => Changed?.Invoke()); } }
    public double Step { get => _step; set { _step = value; Engine.Guard(() => Changed?.Invoke()); } }
    public double Page { get => _page; set { _page = value; SetValueNoSignal(_value); } }
    public bool Rounded { get; set; }
    public bool AllowGreater { get; set; }
    public bool AllowLesser { get; set; }
    /// <summary>
    /// Only stored: Ratio below stays linear, whereas in Godot ExpEdit makes the ratio follow a
    /// logarithmic scale.
    /// </summary>
    public bool ExpEdit { get; set; }

    public double Value
    {
        get => _value;
        set
        {
            var v = Clamp(value);
            if (v == _value) return;
            _value = v;
            QueueRedraw();
            Engine.Guard(() => ValueChanged?.Invoke(v));
        }
    }

    public double Ratio
    {
        get => _max > _min ? (_value - _min) / (_max - _min) : 0;
        set => Value = _min + value * (_max - _min);
    }

    public void SetValueNoSignal(double value)
    {
        _value = Clamp(value);
        QueueRedraw();
    }

    private double Clamp(double value)
    {
        if (_step > 0) value = Math.Round((value - _min) / _step) * _step + _min;
        if (Rounded) value = Math.Round(value);
        if (!AllowGreater && value > _max - _page) value = _max - _page;
        if (!AllowLesser && value < _min) value = _min;
        return value;
    }
}

public partial class Slider : Range
{
    public new partial class SignalName : Range.SignalName
    {
        public static readonly StringName DragStarted = "drag_started";
        public static readonly StringName DragEnded = "drag_ended";
    }
    public new partial class MethodName : Range.MethodName { }
    public new partial class PropertyName : Range.PropertyName { }

    public delegate void DragEndedEventHandler(bool valueChanged);

    public event Action? DragStarted;
    public event DragEndedEventHandler? DragEnded;

    public bool Editable { get; set; } = true;
    /// <summary>
    /// Only stored: the input handler below reads no mouse wheel and no arrow keys, while a Godot
    /// slider steps its value on both.
    /// </summary>
    public bool Scrollable { get; set; } = true;
    public int TickCount { get; set; }
    public bool TicksOnBorders { get; set; }

    public Slider() { FocusMode = FocusModeEnum.All; }

    /// <summary>Its track's stylebox, as thick as the larger of that and its grabber icon (16 px where no theme gives one).</summary>
    public override Vector2 _GetMinimumSize()
    {
        var track = GetThemeStylebox("slider").GetMinimumSize();
        var grabber = GetThemeIcon("grabber") is { } icon ? new Vector2(icon.GetWidth(), icon.GetHeight()) : new Vector2(16, 16);
        return this is VSlider ? new Vector2(Math.Max(track.X, grabber.X), track.Y) : new Vector2(track.X, Math.Max(track.Y, grabber.Y));
    }

    internal void RaiseDragStarted() => DragStarted?.Invoke();
    internal void RaiseDragEnded(bool changed) => DragEnded?.Invoke(changed);

    private bool _grabbed;
    private double _grabValue;

    /// <summary>A left press grabs the slider and moves it to the pointer; it follows the pointer until the release.</summary>
    internal override void BuiltinGuiInput(InputEvent @event)
    {
        if (!Editable) return;
        switch (@event)
        {
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } press:
                _grabbed = true;
                _grabValue = Value;
                Engine.Guard(() => DragStarted?.Invoke());
                Follow(press.Position);
                break;
            case InputEventMouseMotion motion when _grabbed:
                Follow(motion.Position);
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } when _grabbed:
                _grabbed = false;
                Engine.Guard(() => DragEnded?.Invoke(Value != _grabValue));
                break;
            default: return;
        }
        AcceptEvent();
    }

    private void Follow(Vector2 at)
    {
        var size = Size;
        Ratio = this is VSlider ? 1 - Math.Clamp(at.Y / Math.Max(1, size.Y), 0, 1) : Math.Clamp(at.X / Math.Max(1, size.X), 0, 1);
    }
}

public partial class HSlider : Slider
{
    public new partial class SignalName : Slider.SignalName { }
    public new partial class MethodName : Slider.MethodName { }
    public new partial class PropertyName : Slider.PropertyName { }
}

public partial class VSlider : Slider
{
    public new partial class SignalName : Slider.SignalName { }
    public new partial class MethodName : Slider.MethodName { }
    public new partial class PropertyName : Slider.PropertyName { }
}

public partial class ScrollBar : Range
{
    public new partial class SignalName : Range.SignalName { }
    public new partial class MethodName : Range.MethodName { }
    public new partial class PropertyName : Range.PropertyName { }

    public ScrollBar() { Step = 0; }
}

public partial class HScrollBar : ScrollBar
{
    public new partial class SignalName : ScrollBar.SignalName { }
    public new partial class MethodName : ScrollBar.MethodName { }
    public new partial class PropertyName : ScrollBar.PropertyName { }
}

public partial class VScrollBar : ScrollBar
{
    public new partial class SignalName : ScrollBar.SignalName { }
    public new partial class MethodName : ScrollBar.MethodName { }
    public new partial class PropertyName : ScrollBar.PropertyName { }
}

public partial class ProgressBar : Range
{
    public new partial class SignalName : Range.SignalName { }
    public new partial class MethodName : Range.MethodName { }
    public new partial class PropertyName : Range.PropertyName { }

    public ProgressBar() { Step = 0.01; }

    public bool ShowPercentage { get; set; } = true;
}

/// <summary>A number field: a Range with its LineEdit showing prefix, value and suffix.</summary>
public partial class SpinBox : Range
{
    public new partial class SignalName : Range.SignalName { }
    public new partial class MethodName : Range.MethodName { }
    public new partial class PropertyName : Range.PropertyName { }

    /// <summary>
    /// The LineEdit fills the whole control: there are no up and down arrow buttons and no wheel
    /// stepping, both of which a Godot SpinBox has.
    /// </summary>
    private readonly LineEdit _edit = new();

    public SpinBox()
    {
        ValueChanged += _ => ShowValue();
        _edit.TextSubmitted += Apply;
        _edit.FocusExited += Apply;
        _edit.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_edit, false, InternalMode.Front);
        ShowValue();
    }

    /// <summary>Its field's height, and room for four characters.</summary>
    public override Vector2 _GetMinimumSize() =>
        _edit.GetCombinedMinimumSize() + new Vector2(GetThemeFont("font").GetStringSize("0000", HorizontalAlignment.Left, -1, GetThemeFontSize("font_size")).X, 0);

    private string _prefix = string.Empty, _suffix = string.Empty;
    public string Prefix { get => _prefix; set { _prefix = value ?? string.Empty; ShowValue(); } }
    public string Suffix { get => _suffix; set { _suffix = value ?? string.Empty; ShowValue(); } }
    public bool Editable { get => _edit.Editable; set => _edit.Editable = value; }
    public HorizontalAlignment Alignment { get => _edit.Alignment; set => _edit.Alignment = value; }
    public bool SelectAllOnFocus { get; set; }

    public LineEdit GetLineEdit() => _edit;

    private void ShowValue()
    {
        var n = Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _edit.Text = (Prefix.Length > 0 ? Prefix + " " : "") + n + (Suffix.Length > 0 ? " " + Suffix : "");
    }

    private void Apply(string text)
    {
        var t = text.Trim();
        if (Prefix.Length > 0 && t.StartsWith(Prefix, StringComparison.Ordinal)) t = t[Prefix.Length..];
        if (Suffix.Length > 0 && t.EndsWith(Suffix, StringComparison.Ordinal)) t = t[..^Suffix.Length];
        // Only a plain number is read; Godot's SpinBox evaluates the text as an expression, so
        // input such as 2*3 works there, but here it fails to parse, leaving Value unchanged and
        // the old value shown again.
        if (double.TryParse(t.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) Value = v;
        ShowValue();
    }

    public void Apply() => Apply(_edit.Text);
}
