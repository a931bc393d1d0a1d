// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
using Godot.Collections;

namespace Godot;

/// <summary>The actions, each a list of input events, and a dead zone.</summary>
public static class InputMap
{
    internal sealed class ActionEntry
    {
        public float Deadzone;
        public readonly List<InputEvent> Events = new();
    }

    private static readonly System.Collections.Generic.Dictionary<string, ActionEntry> s_actions = new();

    internal static ActionEntry? Find(StringName action) =>
        action != null && s_actions.TryGetValue(action.ToString(), out var a) ? a : null;

    public static bool HasAction(StringName action) => Find(action) != null;

    public static void AddAction(StringName action, float deadzone = 0.2f)
    {
        if (!HasAction(action)) s_actions[action.ToString()] = new ActionEntry { Deadzone = deadzone };
    }

    public static void EraseAction(StringName action)
    {
        s_actions.Remove(action.ToString());
        Input.Forget(action.ToString());
    }

    public static Array<StringName> GetActions() => new(s_actions.Keys.Select(k => new StringName(k)));

    /// <summary>
    /// An action that is not in the map gives 0.5 here with no error, unlike Godot, which reports
    /// an error and returns 0.
    /// </summary>
    public static float ActionGetDeadzone(StringName action) => Find(action)?.Deadzone ?? 0.5f;

    public static void ActionSetDeadzone(StringName action, float deadzone)
    {
        if (Find(action) is { } a) a.Deadzone = deadzone;
    }

    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        var a = Find(action);
        if (a == null)
        {
            GD.PushError($"Request for nonexistent InputMap action '{action}'.");
            return;
        }
        if (@event != null && !a.Events.Any(e => @event.Matches(e, true))) a.Events.Add(@event);
    }

    public static void ActionEraseEvent(StringName action, InputEvent @event)
    {
        if (Find(action) is { } a && @event != null) a.Events.RemoveAll(e => e == @event || @event.Matches(e, true));
    }

    public static void ActionEraseEvents(StringName action) => Find(action)?.Events.Clear();

    public static Array<InputEvent> ActionGetEvents(StringName action) => new(Find(action)?.Events ?? new List<InputEvent>());

    public static bool ActionHasEvent(StringName action, InputEvent @event) =>
        @event != null && Find(action) is { } a && a.Events.Any(e => e == @event || @event.Matches(e, true));

    /// <summary>True when <paramref name="event"/> is one of the action's events (or an action event naming it).</summary>
    public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false)
    {
        if (@event is InputEventAction ia) return ia.Action == action;
        return Find(action) is { } a && a.Events.Any(e => @event.Matches(e, exactMatch));
    }

    internal static float EventStrength(InputEvent @event, StringName action, bool exactMatch)
    {
        if (@event is InputEventAction ia) return ia.Action == action && ia.Pressed ? ia.Strength : 0f;
        if (Find(action) is not { } a) return 0f;
        float best = 0f;
        foreach (var e in a.Events)
            if (@event.Matches(e, exactMatch)) best = Math.Max(best, @event.StrengthFor(e));
        return best;
    }

    internal static IEnumerable<string> ActionsOf(InputEvent @event) =>
        s_actions.Keys.Where(name => EventIsAction(@event, name)).ToList();

    /// <summary>
    /// Does nothing in this stub, so no actions come from the project settings, unlike Godot, which
    /// loads them from there.
    /// </summary>
    public static void LoadFromProjectSettings() { }
}

/// <summary>The input state: keys, buttons, sticks and actions as the parsed events left them.</summary>
public static class Input
{
    public enum MouseModeEnum { Visible = 0, Hidden = 1, Captured = 2, Confined = 3, ConfinedHidden = 4 }
    public enum CursorShape { Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8 }

    private sealed class ActionState
    {
        public bool Pressed;
        public float Strength;
        public ulong PressedFrame = ulong.MaxValue;
        public ulong ReleasedFrame = ulong.MaxValue;
    }

    private static readonly HashSet<Key> s_keys = new();
    private static readonly HashSet<Key> s_physicalKeys = new();
    private static readonly HashSet<MouseButton> s_mouseButtons = new();
    private static readonly HashSet<(int, JoyButton)> s_joyButtons = new();
    private static readonly System.Collections.Generic.Dictionary<(int, JoyAxis), float> s_joyAxes = new();
    private static readonly System.Collections.Generic.Dictionary<string, ActionState> s_actions = new();
    private static Vector2 s_lastMouseVelocity;

    public static MouseModeEnum MouseMode { get; set; }

    public static bool UseAccumulatedInput { get; set; } = true;

    internal static void Forget(string action) => s_actions.Remove(action);

    private static ActionState State(string action)
    {
        if (!s_actions.TryGetValue(action, out var s)) s_actions[action] = s = new ActionState();
        return s;
    }

    private static ulong Frame => Engine.GetProcessFrames();

    /// <summary>Records <paramref name="event"/> in the input state and delivers it to the running tree.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        if (@event == null) return;
        Record(@event);
        if (Engine.GetMainLoop() is SceneTree tree) tree.Root.PushInput(@event);
    }

    private static void Record(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventKey k:
                Toggle(s_keys, k.Keycode, k.Pressed);
                Toggle(s_physicalKeys, k.PhysicalKeycode, k.Pressed);
                if (k.Echo) return;
                break;
            case InputEventMouseButton mb:
                Toggle(s_mouseButtons, mb.ButtonIndex, mb.Pressed);
                break;
            case InputEventMouseMotion mm:
                s_lastMouseVelocity = mm.Velocity;
                break;
            case InputEventJoypadButton jb:
                if (jb.Pressed) s_joyButtons.Add((jb.Device, jb.ButtonIndex)); else s_joyButtons.Remove((jb.Device, jb.ButtonIndex));
                break;
            case InputEventJoypadMotion jm:
                s_joyAxes[(jm.Device, jm.Axis)] = jm.AxisValue;
                break;
        }
        foreach (var action in InputMap.ActionsOf(@event))
        {
            float strength = @event.GetActionStrength(action);
            bool pressed = strength >= InputMap.ActionGetDeadzone(action) && (@event.IsPressed() || @event is InputEventJoypadMotion);
            Set(action, pressed, pressed ? strength : 0f);
        }
    }

    private static void Toggle<T>(HashSet<T> set, T value, bool on)
    {
        if (on) set.Add(value); else set.Remove(value);
    }

    private static void Set(string action, bool pressed, float strength)
    {
        var s = State(action);
        if (pressed && !s.Pressed) s.PressedFrame = Frame;
        if (!pressed && s.Pressed) s.ReleasedFrame = Frame;
        s.Pressed = pressed;
        s.Strength = strength;
    }

    public static void ActionPress(StringName action, float strength = 1f) => Set(action.ToString(), true, strength);
    public static void ActionRelease(StringName action) => Set(action.ToString(), false, 0f);

    /// <summary>
    /// exactMatch is ignored here and in the other action queries below, unlike Godot, which uses
    /// it.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) =>
        s_actions.TryGetValue(action.ToString(), out var s) && s.Pressed;

    /// <summary>True in the frame that follows the press being parsed, the frame that handles it (also for a tap released at once).</summary>
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) =>
        s_actions.TryGetValue(action.ToString(), out var s) && s.PressedFrame != ulong.MaxValue && Frame == s.PressedFrame + 1;

    public static bool IsActionJustReleased(StringName action, bool exactMatch = false) =>
        s_actions.TryGetValue(action.ToString(), out var s) && s.ReleasedFrame != ulong.MaxValue && Frame == s.ReleasedFrame + 1;

    public static float GetActionStrength(StringName action, bool exactMatch = false) =>
        s_actions.TryGetValue(action.ToString(), out var s) && s.Pressed ? s.Strength : 0f;

    /// <summary>
    /// Gives the same value as GetActionStrength here, unlike Godot, whose raw strength skips the
    /// dead zone.
    /// </summary>
    public static float GetActionRawStrength(StringName action, bool exactMatch = false) => GetActionStrength(action, exactMatch);

    public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
        GetActionStrength(positiveAction) - GetActionStrength(negativeAction);

    /// <summary>
    /// The deadzone argument is ignored in this stub, unlike Godot, which applies it.
    /// </summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
    {
        var v = new Vector2(GetAxis(negativeX, positiveX), GetAxis(negativeY, positiveY));
        return v.Length() > 1f ? v.Normalized() : v;
    }

    /// <summary>
    /// Each of these two checks both key sets here, unlike Godot, which checks only the set named.
    /// </summary>
    public static bool IsKeyPressed(Key keycode) => s_keys.Contains(keycode) || s_physicalKeys.Contains(keycode);
    public static bool IsPhysicalKeyPressed(Key keycode) => s_physicalKeys.Contains(keycode) || s_keys.Contains(keycode);
    public static bool IsMouseButtonPressed(MouseButton button) => s_mouseButtons.Contains(button);
    public static bool IsJoyButtonPressed(int device, JoyButton button) => s_joyButtons.Contains((device, button));
    public static float GetJoyAxis(int device, JoyAxis axis) => s_joyAxes.TryGetValue((device, axis), out var v) ? v : 0f;
    /// <summary>
    /// Always empty in this stub, unlike Godot, which lists the connected joypads.
    /// </summary>
    public static Array<int> GetConnectedJoypads() => new();
    public static Vector2 GetLastMouseVelocity() => s_lastMouseVelocity;

    public static MouseButtonMask GetMouseButtonMask()
    {
        MouseButtonMask mask = 0;
        foreach (var b in s_mouseButtons)
            if (b is >= MouseButton.Left and <= MouseButton.Middle) mask |= (MouseButtonMask)(1L << ((int)b - 1));
        return mask;
    }

    public static bool IsAnythingPressed() =>
        s_keys.Count > 0 || s_physicalKeys.Count > 0 || s_mouseButtons.Count > 0 || s_joyButtons.Count > 0 || s_actions.Values.Any(a => a.Pressed);

    public static void WarpMouse(Vector2 position)
    {
        if (Engine.GetMainLoop() is SceneTree tree) tree.Root.WarpMouse(position);
    }

    /// <summary>
    /// These four do nothing in this stub, unlike Godot.
    /// </summary>
    public static void FlushBufferedEvents() { }
    public static void SetDefaultCursorShape(CursorShape shape = CursorShape.Arrow) { }
    public static void StartJoyVibration(int device, float weakMagnitude, float strongMagnitude, float duration = 0) { }
    public static void StopJoyVibration(int device) { }
}
