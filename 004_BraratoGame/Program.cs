// The engine's part of starting the ship-raid game, done by Godot from project.godot; here it runs on
// stubs/Godot (see README.md): the tree, the autoloads, the input actions
// the code checks but never adds, the main scene, frames until Quit.
using Godot;
using Brarato.Game.Audio;
using Brarato.Game.Client.UI;

Brarato.Game.Boot.InputActions.Add();

var tree = new SceneTree();
return tree.Run(() => new Brarato.Game.Boot.Main { Name = "Main" },
    new DisplayBoot { Name = "DisplayBoot" },
    new AudioDirector { Name = "AudioDirector" });

namespace Brarato.Game.Boot
{
    /// <summary>The input actions project.godot would declare: the ones the code checks but never adds.</summary>
    public static class InputActions
    {
        public static void Add()
        {
            foreach (var action in new[]
            {
                "interact", "leave_seat", "tractor", "extract", "pause_menu", "map", "fire_mode", "recenter_stick",
                "sensor_ping", "camera_view", "countermeasure_noise", "toggle_contacts",
                "weapon_group_1", "weapon_group_2", "weapon_group_3", "ui_accept", "ui_cancel",
            })
                if (!InputMap.HasAction(action)) InputMap.AddAction(action);
            InputMap.ActionAddEvent("ui_accept", new InputEventKey { Keycode = Key.Enter });
            InputMap.ActionAddEvent("ui_cancel", new InputEventKey { Keycode = Key.Escape });
            InputMap.ActionAddEvent("pause_menu", new InputEventKey { Keycode = Key.Escape });
            // The keys the code names: the gun table's (RaidSession.GunActions) and Y, which the flight script presses to recenter the stick.
            foreach (var (action, _, key, _) in Brarato.Game.Client.Raid.RaidSession.GunActions)
                if (InputMap.HasAction(action)) InputMap.ActionAddEvent(action, new InputEventKey { Keycode = key });
            InputMap.ActionAddEvent("recenter_stick", new InputEventKey { Keycode = Key.Y });
            InputMap.ActionAddEvent("extract", new InputEventKey { Keycode = Key.J });
            InputMap.ActionAddEvent("leave_seat", new InputEventKey { Keycode = Key.B });
            InputMap.ActionAddEvent("tractor", new InputEventKey { Keycode = Key.C });
            InputMap.ActionAddEvent("map", new InputEventKey { Keycode = Key.L });
            InputMap.ActionAddEvent("sensor_ping", new InputEventKey { Keycode = Key.Z });
            InputMap.ActionAddEvent("toggle_contacts", new InputEventKey { Keycode = Key.I });
        }
    }
}
