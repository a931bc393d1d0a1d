using Brarato.Game.Client.Space;
using Godot;
using System.Linq;

namespace Brarato.Game.Client.UI;

/// <summary>Per-client preferences that have no server side, kept in a local config file.</summary>
public static class GamePrefs
{
    const string Path = "user://game_prefs.cfg";
    static ConfigFile _cfg;
    /// <summary>
    /// The config is loaded once on first use. A missing file leaves it empty, so every Get falls
    /// back to its default.
    /// </summary>
    static ConfigFile Cfg
    {
        get
        {
            if (_cfg == null)
            {
                _cfg = new ConfigFile();
                _cfg.Load(Path);
            }
            return _cfg;
        }
    }

    /// <summary>
    /// Every key passed to Get must appear here, or First throws for an unknown key. Each default's
    /// type sets the type of the stored value, and Cat groups keys for Reset.
    /// </summary>
    public static readonly (string Key, Variant Default, string Cat)[] Defaults =
    {
        ("mute_unfocused", false, "audio"), ("output_device", "Default", "audio"),
        ("pad_sensitivity", 1.0f, "controls"), ("pad_deadzone", 0.15f, "controls"),
        ("toggle_boost", false, "controls"), ("toggle_fine_aim", false, "controls"),
        ("toggle_sprint", false, "controls"),
        ("camera_shake", 1.0f, "gameplay"), ("hud_scale", 1.0f, "gameplay"),
        ("hud_opacity", 1.0f, "gameplay"),
        ("tutorial_hints", true, "gameplay"), ("damage_numbers", true, "gameplay"),
        ("fp_hands", true, "gameplay"), ("head_bob", true, "gameplay"),
        ("colorblind", "off", "accessibility"), ("reduce_flashing", false, "accessibility"),
        ("reduce_shake", false, "accessibility"),
        ("reduce_screen_effects", false, "accessibility"),
        ("interior_lighting", -1, "graphics"),
        ("notify_duration", 1.0f, "accessibility"),
        ("region", "auto", "network"), ("show_ping", false, "network"), ("net_graph", false, "network"),
    };

    /// <summary>
    /// Values live in the "game" section; a key that was never stored returns its listed default.
    /// </summary>
    public static Variant Get(string key) => Cfg.GetValue("game", key, Defaults.First(d => d.Key == key).Default);
    /// <summary>
    /// Every Set writes the whole file to disk right away.
    /// </summary>
    public static void Set(string key, Variant v) { Cfg.SetValue("game", key, v); Cfg.Save(Path); }

    public static void Reset(string cat)
    {
        // Only keys of the given category are reset. An unknown category changes nothing but still
        // saves the file.
        foreach (var (k, d, c) in Defaults) if (c == cat) Cfg.SetValue("game", k, d);
        Cfg.Save(Path);
        // Only audio is reapplied here, so the output device goes back to "Default" at once. Other
        // categories take effect when they are next read or applied.
        if (cat == "audio") ApplyAudioDevice();
    }

    // typed views
    public static bool MuteUnfocused => Get("mute_unfocused").AsBool();
    public static string OutputDevice => Get("output_device").AsString();
    public static float PadSensitivity => Get("pad_sensitivity").AsSingle();
    public static float PadDeadzone => Get("pad_deadzone").AsSingle();
    public static bool ToggleBoost => Get("toggle_boost").AsBool();
    public static bool ToggleFineAim => Get("toggle_fine_aim").AsBool();
    public static bool ToggleSprint => Get("toggle_sprint").AsBool();
    /// <summary>
    /// Either reduce switch forces shake to 0, whatever the shake slider says.
    /// </summary>
    public static float CameraShake => Get("reduce_shake").AsBool() || ReduceScreenEffects ? 0f : Get("camera_shake").AsSingle();
    // The setting, or the command-line switch.
    public static bool ReduceScreenEffects => Get("reduce_screen_effects").AsBool()
        || Common.Args.Has("--reduce-screen-effects");
    /// <summary>FOV kick multiplier: 0 turns it off (reduce screen effects), 1 leaves it alone.</summary>
    public static float FovKickScale => ReduceScreenEffects ? 0f : 1f;
    /// <summary>First-person interior view with hands.</summary>
    public static bool FpHands => Get("fp_hands").AsBool();
    // Walking bob/sway on the interior FP view: off when either reduce switch is set.
    public static bool HeadBob => Get("head_bob").AsBool() && !ReduceScreenEffects
        && !Get("reduce_shake").AsBool();
    // Pushes the effective setting to the jump arrival effects.
    public static void ApplyScreenEffects() => JumpArrival.ReduceScreenEffects = ReduceScreenEffects;

    /// <summary>Interior lighting preset override: -1 follows the scene's own setting, 0..3 force
    /// a preset.</summary>
    public static int InteriorLighting => System.Math.Clamp(Get("interior_lighting").AsInt32(), -1, 3);
    public static void ApplyInteriorLighting() => global::Brarato.Game.Client.InteriorLighting.InteriorLook.QualityOverride = InteriorLighting;
    public static float HudScale => Get("hud_scale").AsSingle();
    public static float HudOpacity => Get("hud_opacity").AsSingle();
    public static bool TutorialHints => Get("tutorial_hints").AsBool();
    public static bool DamageNumbers => Get("damage_numbers").AsBool();
    public static string Colorblind => Get("colorblind").AsString();
    public static bool ReduceFlashing => Get("reduce_flashing").AsBool();
    public static float NotifyDuration => Get("notify_duration").AsSingle();
    public static string Region => Get("region").AsString();
    public static bool ShowPing => Get("show_ping").AsBool();
    public static bool NetGraph => Get("net_graph").AsBool();

    /// <summary>The F/H/HOSTILE tag colors for the selected colorblind mode (Okabe-Ito-style
    /// safe pairs for the common modes).</summary>
    public static (Color Friendly, Color Hostile, Color Neutral) IffColors => Colorblind switch
    {
        "protanopia" or "deuteranopia" => (new Color("3d9bff"), new Color("ffb000"), new Color("e8e8e8")),
        "tritanopia" => (new Color("00c2b8"), new Color("ff4d6d"), new Color("e8e8e8")),
        _ => (UiTheme.Blue, UiTheme.Red, new Color("e8e8e8")),
    };

    /// <summary>Applies the chosen output device; leaves the current one when the chosen device
    /// is gone.</summary>
    public static void ApplyAudioDevice()
    {
        var want = OutputDevice;
        // The stored name must exactly match an entry in the device list; otherwise the current
        // device stays.
        if (AudioServer.GetOutputDeviceList().Contains(want)) AudioServer.OutputDevice = want;
    }
}
