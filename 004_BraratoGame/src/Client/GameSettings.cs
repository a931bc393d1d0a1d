using System;
using System.Linq;
using Godot;
using Brarato.Game.Common;

namespace Brarato.Game.Client;

/// <summary>
/// Client settings: vehicle input actions + mouse sensitivity, persisted to
/// user://settings.cfg and applied on startup. Bindings live in the InputMap,
/// so rebinding is just replacing an action's events.
/// </summary>
public static class GameSettings
{
    private const string Path = "user://settings.cfg";
    /// <summary>
    /// Bump this whenever shipped defaults change, so Load treats older files as needing migration
    /// and IsOldDefault drops their stale bindings. Save always writes this value, so a file
    /// migrates only until it is next saved.
    /// </summary>
    private const int BindingsVersion = 5;

    /// <summary>action, display label, default key, default mouse button</summary>
    public static readonly (string Action, string Label, Key Key, MouseButton Mouse)[] Actions =
    {
        ("thrust_forward", "Thrust forward", Key.W,      MouseButton.None),
        ("thrust_back",    "Thrust back",    Key.S,      MouseButton.None),
        ("strafe_left",    "Strafe left",    Key.A,      MouseButton.None),
        ("strafe_right",   "Strafe right",   Key.D,      MouseButton.None),
        ("strafe_up",      "Strafe up",      Key.PageUp,   MouseButton.None),
        ("strafe_down",    "Strafe down",    Key.PageDown, MouseButton.None),
        ("interact",       "Interact / use", Key.E,      MouseButton.None),
        ("roll_left",      "Roll left",      Key.Q,      MouseButton.None),
        ("roll_right",     "Roll right",     Key.E,      MouseButton.None),
        ("boost",          "Boost",          Key.Shift,  MouseButton.None),
        ("fire_primary",   "Fire primary",   Key.Unknown, MouseButton.Left),
        ("fire_secondary", "Fire secondary", Key.Unknown, MouseButton.Right),
        ("gun_zoom",       "Gun zoom",       Key.Alt,   MouseButton.None),
        ("brake",          "Brake",          Key.X,     MouseButton.None),
        ("loot",           "Loot",           Key.Ctrl,  MouseButton.None),
        ("toggle_flight_mode", "Arcade / Newtonian flight", Key.Key2, MouseButton.None),
        ("toggle_rotation_assist", "Anti-wobble (rotation damping)", Key.Key3, MouseButton.None),
        ("fine_aim", "Fine aim (slows the mouse for precision)", Key.Ctrl, MouseButton.Middle),
        ("target_next",    "Next target",    Key.R,      MouseButton.None),
        ("free_look",      "Free look",      Key.Key4,   MouseButton.None),
        ("countermeasures","Countermeasures",Key.F,      MouseButton.None),
        ("toggle_hologram","Holo-map",       Key.M,      MouseButton.None),
        ("hud_config",     "HUD layout",     Key.Key1, MouseButton.None),
        ("open_map",       "World map",      Key.G,       MouseButton.None),
        ("chat",           "Chat",           Key.T,       MouseButton.None),
        ("toggle_ship_mode", "Ship / cockpit view",        Key.V,       MouseButton.None),
    };

    public static float MouseSensitivity { get; set; } = 1.5f;
    public static float MasterVolume { get; set; } = 0.8f;
    public static float Fov { get; set; } = 75f;
    public static bool Fullscreen { get; set; } = false;
    public static bool InvertY { get; set; } = false;
    // "virtual_joystick" (default) | "direct" — how mouse aim converts to rate.
    public static string MouseScheme { get; set; } = "virtual_joystick";
    // Virtual-joystick scheme tuning: rate = power-curve(clamp(dist/MaxRadius,0,1))*Sensitivity.
    // Mouse position is mapped relative to the click (centre) position directly — no
    // cursor clamping or warping — so Deadzone/MaxRadius are the tuned constants here.
    public static float VjSensitivity { get; set; } = 1.0f;  // rate multiplier
    /// <summary>
    /// Load clamps this to 0–0.15. At a width of 1920 px, 0.02 ignores about 38 px around the click
    /// point.
    /// </summary>
    public static float VjDeadzone { get; set; } = 0.02f;    // fraction of viewport width ignored
    /// <summary>
    /// Load clamps this to 0.1–0.45. At a width of 1920 px, 0.25 reaches full rate 480 px from the
    /// click point.
    /// </summary>
    public static float VjMaxRadius { get; set; } = 0.25f;   // fraction of viewport width → rate 1.0
    /// <summary>
    /// Load clamps this to 1–3.
    /// </summary>
    public static float VjExpo { get; set; } = 1.8f;         // power-curve exponent (1=linear)
    // Fine aim: scales mouse sensitivity while held (Direct scheme only). 1.0 = none,
    // 0.25 = very precise. Works well with wider Direct ranges for big ships.
    public static float FineAimScale { get; set; } = 0.35f;
    public static bool ShowHologram { get; set; } = false;
    public static bool ShipMode { get; set; } = false;   // cockpit/ship interior view
    // Builder hold-state: advanced (delta) inherit overrides vs simple (absolute target).
    public static bool BuilderAdvanced { get; set; } = false;
    /// <summary>
    /// Load clamps this to the same 0.6–2.5 range.
    /// </summary>
    public static float ChaseZoom { get; set; } = 1f;  // 0.6 (close) … 2.5 (far)
    /// <summary>
    /// Both Load and --fog-quality clamp this to 0–2.
    /// </summary>
    public static int FogQuality { get; set; } = 2;    // 0=off, 1=low, 2=full (space fog)
    public static string ApiUrl { get; set; } = Api.ApiClient.DefaultBaseUrl();
    public static string LastUser { get; set; } = "pilot";

    public static void Init()
    {
        foreach (var (action, _, key, mouse) in Actions)
        {
            // The 0.2 deadzone matters for the gamepad axis events: stick or trigger values below
            // it do not trigger the action.
            if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.2f);
            // Clears any events the action already had, so exactly one default event is present
            // before Load.
            InputMap.ActionEraseEvents(action);
            InputMap.ActionAddEvent(action, DefaultEvent(key, mouse));
        }
        // Defaults are added first so that Load only needs to overwrite what the file actually
        // holds.
        Load();
        // --fog-quality N overrides the saved/default fog quality for automated
        // per-quality rendering verification.
        var fq = Args.Get("--fog-quality");
        // This is applied after Load, so it beats the saved value. A later Save will persist it.
        if (fq != null && int.TryParse(fq, out var fqv)) FogQuality = Math.Clamp(fqv, 0, 2);
        // This must run after Load, because Load's ActionEraseEvents would wipe these events.
        // Appending after the key or mouse event also keeps events[0] as that event for EventText
        // and Save.
        AddGamepadDefaults();
        Apply();
    }

    private static void AddGamepadDefaults()
    {
        void Ax(string action, JoyAxis axis, float sign)
            => InputMap.ActionAddEvent(action,
                new InputEventJoypadMotion { Axis = axis, AxisValue = sign });
        void Bt(string action, JoyButton b)
            => InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = b });

        // Left stick = thrust/strafe; triggers = fire; A = brake.
        Ax("thrust_forward", JoyAxis.LeftY, -1);  // left stick up = push forward
        Ax("thrust_back", JoyAxis.LeftY, 1);
        Ax("strafe_left", JoyAxis.LeftX, -1);
        Ax("strafe_right", JoyAxis.LeftX, 1);
        Bt("strafe_up", JoyButton.RightShoulder);
        Bt("strafe_down", JoyButton.LeftShoulder);
        Bt("roll_left", JoyButton.X);
        Bt("roll_right", JoyButton.B);
        Bt("boost", JoyButton.LeftStick);
        Ax("fire_primary", JoyAxis.TriggerRight, 1);
        Ax("fire_secondary", JoyAxis.TriggerLeft, 1);
        Bt("gun_zoom", JoyButton.RightStick);
        Bt("brake", JoyButton.A);
        Bt("toggle_flight_mode", JoyButton.Back);
        Bt("toggle_rotation_assist", JoyButton.Y);
        Bt("target_next", JoyButton.DpadUp);
        Bt("countermeasures", JoyButton.DpadDown);
        Bt("toggle_ship_mode", JoyButton.DpadLeft);
    }

    private static InputEvent DefaultEvent(Key key, MouseButton mouse)
    {
        if (mouse != MouseButton.None)
            return new InputEventMouseButton { ButtonIndex = mouse };
        // Setting Location to Left means only the left Alt key matches this binding.
        if (key == Key.Alt)
            return new InputEventKey { PhysicalKeycode = key, Location = KeyLocation.Left };
        return new InputEventKey { PhysicalKeycode = key };
    }

    /// <summary>Human-readable binding for an action ("W", "Left Ctrl", "Mouse 1").</summary>
    public static string EventText(string action)
    {
        var events = InputMap.ActionGetEvents(action);
        // An action cleared by Rebind or a "none" entry in the file reports "(unbound)".
        if (events.Count == 0) return "(unbound)";
        return events[0] switch
        {
            InputEventKey k => OS.GetKeycodeString(k.PhysicalKeycode != Key.None
                ? k.PhysicalKeycode : k.Keycode),
            InputEventMouseButton m => $"Mouse {m.ButtonIndex}",
            _ => events[0].AsText(),
        };
    }

    /// <summary>
    /// Bind an action to a new event. If another action already holds that event,
    /// it is unbound (returned name) — prevents one-key doing two things silently.
    /// </summary>
    public static string? Rebind(string action, InputEvent ev)
    {
        string? conflict = null;
        foreach (var (a, _, _, _) in Actions)
        {
            if (a == action) continue;
            if (InputMap.ActionHasEvent(a, ev))
            {
                InputMap.ActionEraseEvent(a, ev);
                // If several actions held ev, only the last one's name is returned, although all
                // of them are unbound.
                conflict = a;
            }
        }
        // This removes every event on the action, including gamepad ones, so the action ends up
        // with only ev.
        InputMap.ActionEraseEvents(action);
        InputMap.ActionAddEvent(action, ev);
        Save();
        return conflict;
    }

    public static void ResetBindings()
    {
        foreach (var (action, _, key, mouse) in Actions)
        {
            InputMap.ActionEraseEvents(action);
            InputMap.ActionAddEvent(action, DefaultEvent(key, mouse));
        }
        AddGamepadDefaults();
        Save();
    }

    public static void Apply()
    {
        int bus = AudioServer.GetBusIndex("Master");
        // The floor avoids LinearToDb(0), which is negative infinity. For example, 0.0001 gives
        // -80 dB and the default 0.8 gives about -1.9 dB.
        AudioServer.SetBusVolumeDb(bus, Mathf.LinearToDb(Mathf.Max(MasterVolume, 0.0001f)));
    }

    public static void Save()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("general", "mouse_sensitivity", MouseSensitivity);
        cfg.SetValue("general", "master_volume", MasterVolume);
        cfg.SetValue("general", "fov", Fov);
        cfg.SetValue("general", "fullscreen", Fullscreen);
        cfg.SetValue("general", "invert_y", InvertY);
        cfg.SetValue("general", "chase_zoom", ChaseZoom);
        cfg.SetValue("general", "fog_quality", FogQuality);
        cfg.SetValue("general", "api_url", ApiUrl);
        cfg.SetValue("general", "last_user", LastUser);
        cfg.SetValue("general", "mouse_scheme", MouseScheme);
        cfg.SetValue("general", "vj_sensitivity", VjSensitivity);
        cfg.SetValue("general", "vj_deadzone", VjDeadzone);
        cfg.SetValue("general", "vj_max_radius", VjMaxRadius);
        cfg.SetValue("general", "vj_expo", VjExpo);
        cfg.SetValue("general", "show_hologram", ShowHologram);
        cfg.SetValue("general", "ship_mode", ShipMode);
        cfg.SetValue("general", "builder_advanced", BuilderAdvanced);
        cfg.SetValue("general", "bindings_version", BindingsVersion);
        foreach (var (action, _, _, _) in Actions)
        {
            var events = InputMap.ActionGetEvents(action);
            // Only the first event is stored, and gamepad events are never saved. "none" records
            // that the player cleared the action, so Load erases the defaults rather than keeping
            // them.
            if (events.Count > 0) cfg.SetValue("bindings", action, events[0]);
            else cfg.SetValue("bindings", action, "none");
        }
        // This rewrites the whole file, so any key not set above is not kept.
        cfg.Save(Path);
    }

    /// <summary>
    /// Old default bindings that the game no longer ships with. When migrating a
    /// pre-v5 settings file we drop these so the new scheme is adopted.
    /// Anything the player rebound to something else is preserved.
    /// </summary>
    private static bool IsOldDefault(string action, InputEvent ev)
    {
        switch (action)
        {
            case "fire_secondary":   // was Right / Middle Mouse
                if (ev is InputEventMouseButton mb
                    && (mb.ButtonIndex == MouseButton.Right || mb.ButtonIndex == MouseButton.Middle))
                    return true;
                break;
            case "fine_aim":         // was Right Mouse
                if (ev is InputEventMouseButton mf && mf.ButtonIndex == MouseButton.Right) return true;
                if (ev is InputEventKey ff && ff.PhysicalKeycode == Key.Alt) return true;  // brief v4 default
                break;
            case "loot":             // was Tab
                if (ev is InputEventKey ke1 && ke1.PhysicalKeycode == Key.Tab) return true;
                break;
            case "free_look":        // was Alt
                if (ev is InputEventKey ke2 && ke2.PhysicalKeycode == Key.Alt) return true;
                break;
            case "target_next":      // was R
                if (ev is InputEventKey ke3 && ke3.PhysicalKeycode == Key.R) return true;
                break;
            case "toggle_hologram":  // was H
                if (ev is InputEventKey ke4 && ke4.PhysicalKeycode == Key.H) return true;
                break;
            case "gun_zoom":         // was Shift
                if (ev is InputEventKey ke5 && ke5.PhysicalKeycode == Key.Shift) return true;
                break;
        }
        return false;
    }

    private static void Load()
    {
        var cfg = new ConfigFile();
        // If the file is missing or unreadable, every setting keeps its default.
        if (cfg.Load(Path) != Error.Ok) return;
        // Floats come back from ConfigFile as double Variants, hence the cast to double before
        // float.
        MouseSensitivity = (float)(double)cfg.GetValue("general", "mouse_sensitivity", MouseSensitivity);
        MasterVolume = (float)(double)cfg.GetValue("general", "master_volume", MasterVolume);
        Fov = (float)(double)cfg.GetValue("general", "fov", Fov);
        Fullscreen = (bool)cfg.GetValue("general", "fullscreen", Fullscreen);
        InvertY = (bool)cfg.GetValue("general", "invert_y", InvertY);
        ChaseZoom = Mathf.Clamp((float)(double)cfg.GetValue("general", "chase_zoom", ChaseZoom), 0.6f, 2.5f);
        // Out-of-range values from a hand-edited file are clamped here rather than rejected.
        FogQuality = Math.Clamp((int)cfg.GetValue("general", "fog_quality", FogQuality), 0, 2);
        // An explicit --api on the launcher command line wins over the saved
        // setting, so the API URL can be changed without deleting settings.cfg
        // (the in-client Settings field then becomes the persistent override).
        if (Args.Get("--api") == null)
            ApiUrl = (string)cfg.GetValue("general", "api_url", ApiUrl);
        LastUser = (string)cfg.GetValue("general", "last_user", LastUser);
        // Any value other than "direct" falls back to "virtual_joystick".
        MouseScheme = (string)cfg.GetValue("general", "mouse_scheme", MouseScheme) == "direct" ? "direct" : "virtual_joystick";
        VjSensitivity = Mathf.Clamp((float)(double)cfg.GetValue("general", "vj_sensitivity", VjSensitivity), 0.2f, 4f);
        VjDeadzone = Mathf.Clamp((float)(double)cfg.GetValue("general", "vj_deadzone", VjDeadzone), 0f, 0.15f);
        VjMaxRadius = Mathf.Clamp((float)(double)cfg.GetValue("general", "vj_max_radius", VjMaxRadius), 0.1f, 0.45f);
        VjExpo = Mathf.Clamp((float)(double)cfg.GetValue("general", "vj_expo", VjExpo), 1f, 3f);
        ShowHologram = (bool)cfg.GetValue("general", "show_hologram", ShowHologram);
        ShipMode = (bool)cfg.GetValue("general", "ship_mode", ShipMode);
        BuilderAdvanced = (bool)cfg.GetValue("general", "builder_advanced", BuilderAdvanced);

        int bindingsVersion = (int)cfg.GetValue("general", "bindings_version", 1);
        // Files with no bindings_version key count as version 1 and are always migrated.
        bool migrate = bindingsVersion < BindingsVersion;   // pre-v5 & v4: drop old-era defaults
        foreach (var (action, _, _, _) in Actions)
        {
            var val = cfg.HasSectionKey("bindings", action)
                ? cfg.GetValue("bindings", action, default) : default;
            // Anything that is neither an InputEvent nor "none" leaves the Init default in place.
            // Actions absent from the file also keep their defaults.
            if (val.VariantType == Variant.Type.Object
                && val.AsGodotObject() is InputEvent ev)
            {
                // Skipping leaves the default event that Init added before Load, so a dropped old
                // default becomes the current default, not an empty binding.
                if (migrate && IsOldDefault(action, ev)) continue;   // ship the new default
                InputMap.ActionEraseEvents(action);
                InputMap.ActionAddEvent(action, ev);
            }
            else if (val.VariantType == Variant.Type.String && val.AsString() == "none")
                InputMap.ActionEraseEvents(action);
        }
    }
}
