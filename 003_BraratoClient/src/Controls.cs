using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Brarato.Client;

/// <summary>Every action the game reacts to, with the key it defaults to. Actions are created in code rather than written into project.godot, and their names stay in
/// English whatever language the game is shown in: they are how the game itself talks about an input.</summary>
public static class Controls
{
    public const string Forward = "move_forward";
    public const string Back = "move_back";
    public const string Left = "move_left";
    public const string Right = "move_right";
    public const string Run = "run";
    public const string Jump = "jump";
    public const string Crouch = "crouch";
    public const string Interact = "interact";
    public const string Inventory = "inventory";
    public const string Drop = "drop";
    public const string Build = "build";
    public const string Grab = "grab";
    public const string Tip = "tip";
    public const string Turn = "turn";
    public const string Readout = "readout";
    public const string Piece = "piece";
    public const string Notebook = "notebook";
    public const string TryOn = "try_on";

    /// <summary>
    /// Apply binds every entry here and nothing else, so an action left out of this list never
    /// reaches the InputMap and KeyName names it "?".
    /// </summary>
    public static readonly IReadOnlyList<(string Action, string Label, Key Default)> All = new[]
    {
        (Forward, "Move forward", Key.W),
        (Back, "Move back", Key.S),
        (Left, "Move left", Key.A),
        (Right, "Move right", Key.D),
        (Run, "Run", Key.Shift),
        (Jump, "Jump or swim up", Key.Space),
        (Crouch, "Crouch (hold): into tunnels a block lower", Key.C),
        (Interact, "Use, search, drink, open", Key.E),
        (Inventory, "Inventory", Key.Tab),
        (Drop, "Drop what's in your hands", Key.Q),
        (Build, "Build menu", Key.B),
        (Notebook, "Notebook", Key.N),
        (TryOn, "Scratch what you aim at with what's in your hands", Key.G),
        (Grab, "Take or let go of a wheelbarrow or a cart", Key.F),
        (Tip, "Tip a wheelbarrow out", Key.T),
        (Turn, "Turn a blueprint, or lay a row of rollers or a belt", Key.R),
        (Piece, "Hold with right click: put in a piece, not a whole block", Key.Ctrl),
        (Readout, "Developer readout", Key.F3),
    };

    /// <summary>
    /// A binding missing from the dictionary gives that action its default key. Entries for actions
    /// not in All are ignored. Safe to call again after the player rebinds.
    /// </summary>
    public static void Apply(IReadOnlyDictionary<string, Key> bindings)
    {
        foreach (var (action, _, fallback) in All)
        {
            // The action is only added when it is missing, so a second Apply reuses the existing
            // one.
            if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.2f);
            // Erasing first makes a rebind replace the old key instead of leaving both keys
            // working.
            InputMap.ActionEraseEvents(action);
            // The binding is by physical key position, so the default keys keep their places on
            // any layout; NameOf turns the position back into what the player's layout prints on
            // it.
            InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = bindings.GetValueOrDefault(action, fallback) });
        }
    }

    /// <summary>What an action is bound to, in the player's keyboard layout, for the screens that name a control; "?" when the action
    /// has no key.</summary>
    public static string KeyName(string action)
    {
        // Only the first key event is named. Events that are not keys are skipped.
        var physical = InputMap.HasAction(action)
            ? InputMap.ActionGetEvents(action).OfType<InputEventKey>().Select(k => k.PhysicalKeycode).FirstOrDefault()
            : Key.None;
        return physical != Key.None ? NameOf(physical) : "?";
    }

    /// <summary>What a physical key types on the player's keyboard layout, with the physical key's own name where the layout gives none.</summary>
    public static string NameOf(Key physical)
    {
        // Key.None means the layout maps nothing to this position.
        var logical = DisplayServer.KeyboardGetKeycodeFromPhysical(physical);
        return OS.GetKeycodeString(logical == Key.None ? physical : logical);
    }
}
