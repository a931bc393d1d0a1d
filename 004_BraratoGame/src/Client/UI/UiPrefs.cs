using Godot;

namespace Brarato.Game.Client.UI;

/// <summary>Local, persisted UI preferences under user://.</summary>
public static class UiPrefs
{
    private const string Path = "user://ui_prefs.cfg";
    private static ConfigFile? _cfg;
    /// <summary>
    /// Loaded lazily on first use. If the file is missing, the config stays empty and callers get
    /// their defaults.
    /// </summary>
    private static ConfigFile Cfg { get { if (_cfg == null) { _cfg = new ConfigFile(); _cfg.Load(Path); } return _cfg; } }

    public static bool GetBool(string key, bool def) => (bool)Cfg.GetValue("ui", key, def);
    public static bool GetBool(string key) => GetBool(key, false);
    public static string GetString(string key, string def = "") => (string)Cfg.GetValue("ui", key, def);
    /// <summary>
    /// Every Set rewrites the whole file at once.
    /// </summary>
    public static void Set(string key, Variant v) { Cfg.SetValue("ui", key, v); Cfg.Save(Path); }
}
