// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>An input event; it is an action's when it matches one of the action's events in the InputMap.</summary>
public partial class InputEvent
{
    public new partial class SignalName : Resource.SignalName { }
    public new partial class MethodName : Resource.MethodName { }
    public new partial class PropertyName : Resource.PropertyName { }

    public const int DeviceIdEmulation = -1;

    public int Device { get; set; }

    public virtual bool IsPressed() => false;
    public bool IsReleased() => !IsPressed() && IsPressable;
    public virtual bool IsEcho() => false;
    internal virtual bool IsPressable => true;

    /// <summary>How strongly this event presses a bound event: 1 or 0 for buttons, the axis value for sticks.</summary>
    internal virtual float StrengthFor(InputEvent bound) => IsPressed() ? 1f : 0f;

    /// <summary>True when this event is the same input as <paramref name="bound"/>, an event in the InputMap.</summary>
    internal virtual bool Matches(InputEvent bound, bool exactMatch) => false;

    public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventIsAction(this, action, exactMatch);

    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsAction(action, exactMatch) && IsPressed() && (allowEcho || !IsEcho())
        && GetActionStrength(action, exactMatch) >= InputMap.ActionGetDeadzone(action);

    public bool IsActionReleased(StringName action, bool exactMatch = false) => IsAction(action, exactMatch) && !IsPressed();

    public float GetActionStrength(StringName action, bool exactMatch = false) => InputMap.EventStrength(this, action, exactMatch);

    public virtual string AsText() => GetClass();

    public virtual bool IsMatch(InputEvent @event, bool exactMatch = true) => @event != null && @event.Matches(this, exactMatch);
}

public partial class InputEventFromWindow : InputEvent
{
    public new partial class SignalName : InputEvent.SignalName { }
    public new partial class MethodName : InputEvent.MethodName { }
    public new partial class PropertyName : InputEvent.PropertyName { }

    public long WindowId { get; set; }
}

/// <summary>An event with the Shift/Ctrl/Alt/Meta state at its time.</summary>
public partial class InputEventWithModifiers : InputEventFromWindow
{
    public new partial class SignalName : InputEventFromWindow.SignalName { }
    public new partial class MethodName : InputEventFromWindow.MethodName { }
    public new partial class PropertyName : InputEventFromWindow.PropertyName { }

    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool AltPressed { get; set; }
    public bool MetaPressed { get; set; }
    public bool CommandOrControlAutoremap { get; set; }

    internal bool ModifiersMatch(InputEventWithModifiers bound, bool exact) => exact
        ? ShiftPressed == bound.ShiftPressed && CtrlPressed == bound.CtrlPressed && AltPressed == bound.AltPressed && MetaPressed == bound.MetaPressed
        : (!bound.ShiftPressed || ShiftPressed) && (!bound.CtrlPressed || CtrlPressed) && (!bound.AltPressed || AltPressed) && (!bound.MetaPressed || MetaPressed);

    protected string ModifierText() =>
        (CtrlPressed ? "Ctrl+" : "") + (AltPressed ? "Alt+" : "") + (ShiftPressed ? "Shift+" : "") + (MetaPressed ? "Meta+" : "");
}

public partial class InputEventKey : InputEventWithModifiers
{
    public new partial class SignalName : InputEventWithModifiers.SignalName { }
    public new partial class MethodName : InputEventWithModifiers.MethodName { }
    public new partial class PropertyName : InputEventWithModifiers.PropertyName { }

    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public Key KeyLabel { get; set; }
    public long Unicode { get; set; }
    public bool Echo { get; set; }
    public KeyLocation Location { get; set; }

    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;

    internal override bool Matches(InputEvent bound, bool exactMatch)
    {
        if (bound is not InputEventKey k) return false;
        // A bound key matches when its keycode equals either this event's keycode or its physical
        // keycode, and likewise for its physical keycode, unlike Godot, which compares keycode
        // with keycode and physical keycode with physical keycode.
        bool same = (k.Keycode != Key.None && (k.Keycode == Keycode || k.Keycode == PhysicalKeycode))
            || (k.PhysicalKeycode != Key.None && (k.PhysicalKeycode == PhysicalKeycode || k.PhysicalKeycode == Keycode));
        return same && ModifiersMatch(k, exactMatch);
    }

    public override string AsText() => ModifierText() + OS.GetKeycodeString(Keycode != Key.None ? Keycode : PhysicalKeycode);
}

/// <summary>A mouse event at a position (in the receiving control's space when handed to _GuiInput).</summary>
public partial class InputEventMouse : InputEventWithModifiers
{
    public new partial class SignalName : InputEventWithModifiers.SignalName { }
    public new partial class MethodName : InputEventWithModifiers.MethodName { }
    public new partial class PropertyName : InputEventWithModifiers.PropertyName { }

    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }

    /// <summary>Where it is in its viewport: its global position, or its position where that was not set.</summary>
    internal Vector2 InViewport => GlobalPosition == Vector2.Zero ? Position : GlobalPosition;
}

public partial class InputEventMouseButton : InputEventMouse
{
    public new partial class SignalName : InputEventMouse.SignalName { }
    public new partial class MethodName : InputEventMouse.MethodName { }
    public new partial class PropertyName : InputEventMouse.PropertyName { }

    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public bool Canceled { get; set; }
    public float Factor { get; set; } = 1f;

    public override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent bound, bool exactMatch) =>
        bound is InputEventMouseButton m && m.ButtonIndex == ButtonIndex && ModifiersMatch(m, exactMatch);

    public override string AsText() => ModifierText() + ButtonIndex switch
    {
        MouseButton.Left => "Left Mouse Button",
        MouseButton.Right => "Right Mouse Button",
        MouseButton.Middle => "Middle Mouse Button",
        MouseButton.WheelUp => "Mouse Wheel Up",
        MouseButton.WheelDown => "Mouse Wheel Down",
        _ => $"Mouse Button {(long)ButtonIndex}",
    };
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public new partial class SignalName : InputEventMouse.SignalName { }
    public new partial class MethodName : InputEventMouse.MethodName { }
    public new partial class PropertyName : InputEventMouse.PropertyName { }

    public Vector2 Relative { get; set; }
    public Vector2 ScreenRelative { get; set; }
    public Vector2 Velocity { get; set; }
    public Vector2 ScreenVelocity { get; set; }
    public float Pressure { get; set; }

    internal override bool IsPressable => false;
}

public partial class InputEventJoypadButton : InputEvent
{
    public new partial class SignalName : InputEvent.SignalName { }
    public new partial class MethodName : InputEvent.MethodName { }
    public new partial class PropertyName : InputEvent.PropertyName { }

    public JoyButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public float Pressure { get; set; }

    public override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent bound, bool exactMatch) => bound is InputEventJoypadButton j && j.ButtonIndex == ButtonIndex;

    public override string AsText() => $"Joypad Button {(long)ButtonIndex}";
}

/// <summary>A stick or trigger position; it matches a bound axis event of the same axis and direction.</summary>
public partial class InputEventJoypadMotion : InputEvent
{
    public new partial class SignalName : InputEvent.SignalName { }
    public new partial class MethodName : InputEvent.MethodName { }
    public new partial class PropertyName : InputEvent.PropertyName { }

    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }

    public override bool IsPressed() => Math.Abs(AxisValue) >= 0.5f;

    internal override bool Matches(InputEvent bound, bool exactMatch) =>
        bound is InputEventJoypadMotion j && j.Axis == Axis && (j.AxisValue == 0 || AxisValue == 0 || Math.Sign(j.AxisValue) == Math.Sign(AxisValue));

    internal override float StrengthFor(InputEvent bound) =>
        bound is InputEventJoypadMotion j && Math.Sign(j.AxisValue) == Math.Sign(AxisValue) ? Math.Min(1f, Math.Abs(AxisValue)) : 0f;

    public override string AsText() => $"Joypad Motion on Axis {(long)Axis} with Value {AxisValue:0.00}";
}

/// <summary>An action pressed or released directly.</summary>
public partial class InputEventAction : InputEvent
{
    public new partial class SignalName : InputEvent.SignalName { }
    public new partial class MethodName : InputEvent.MethodName { }
    public new partial class PropertyName : InputEvent.PropertyName { }

    public StringName Action { get; set; } = new();
    public bool Pressed { get; set; }
    public float Strength { get; set; } = 1f;
    public int EventIndex { get; set; } = -1;

    public override bool IsPressed() => Pressed;

    internal override bool Matches(InputEvent bound, bool exactMatch) => bound is InputEventAction a && a.Action == Action;

    internal override float StrengthFor(InputEvent bound) => Pressed ? Strength : 0f;

    public override string AsText() => $"Action \"{Action}\" {(Pressed ? "pressed" : "released")}";
}
