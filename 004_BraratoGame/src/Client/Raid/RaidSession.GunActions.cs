/*
 * Declares a static table of gun and camera input actions, each pairing an action name and a
 * readable label with a key and a mouse button, plus one shared glowing red material.
 */
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Godot;

namespace Brarato.Game.Client.Raid;

public partial class RaidSession : Node3D, IScreenFeedSource
{
    /// <summary>
    /// Every entry here sets MouseButton.None, leaving the key as the only input given for each
    /// action.
    /// </summary>
    public static readonly (string Action, string What, Key Key, MouseButton Mouse)[] GunActions = new[]
    {
        ("weapon_group_1", "Weapon group 1: all guns", Key.Key1, MouseButton.None),
        ("weapon_group_2", "Weapon group 2: fixed guns", Key.Key2, MouseButton.None),
        ("weapon_group_3", "Weapon group 3: turrets", Key.Key3, MouseButton.None),
        ("fire_mode", "Salvo / sequential fire", Key.Key5, MouseButton.None),
        ("gun_zoom", "Zoom / binoculars (hold)", Key.Alt, MouseButton.None),
        ("camera_view", "Third person / cockpit view", Key.F4, MouseButton.None),
        ("countermeasure_noise", "Countermeasure noise (ECM burst)", Key.Capslock, MouseButton.None),
    };

    /// <summary>
    /// Static, so a single material instance serves the whole class; emission at three times energy
    /// makes it glow far brighter than its dark red albedo.
    /// </summary>
    private static readonly StandardMaterial3D LockedLight = new()
    {
        AlbedoColor = new Color(0.5f, 0.02f, 0.02f),
        EmissionEnabled = true,
        Emission = new Color(1f, 0.08f, 0.05f),
        EmissionEnergyMultiplier = 3f,
    };
}
