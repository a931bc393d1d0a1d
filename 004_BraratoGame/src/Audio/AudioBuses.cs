using System.Collections.Generic;
using Godot;

namespace Brarato.Game.Audio;

/// <summary>
/// The mixer: Master → Music (ducked under SFX) / Ambience / SFX / UI / Voice, created at runtime so exported builds need no
/// editor-saved bus resource. An extra SFX_Muffled bus sends into SFX through a 450 Hz low-pass.
/// </summary>
public static class AudioBuses
{
    public const string Master = "Master", Music = "Music", Ambience = "Ambience", Sfx = "SFX", Ui = "UI", Voice = "Voice";
    public const string SfxMuffled = "SFX_Muffled";
    /// <summary>
    /// Master is never created or given a volume here; only these five are.
    /// </summary>
    public static readonly string[] Mixer = { Music, Ambience, Sfx, Ui, Voice };
    const string CfgPath = "user://audio.cfg";
    public const float UiDefault = 0.25f;   // quiet by default
    // Config defaults version: configs older than v2 load the UI default once.
    const int DefaultsVersion = 2;
    /// <summary>
    /// Used when there is no config file or a key is missing.
    /// </summary>
    static readonly Dictionary<string, float> Volumes = new()
    {
        [Music] = 0.8f, [Ambience] = 0.9f, [Sfx] = 1f, [Ui] = UiDefault, [Voice] = 1f,
    };

    /// <summary>
    /// Safe to call repeatedly: a bus is added only when its name is absent, appended last and then
    /// named.
    /// </summary>
    public static void Ensure()
    {
        foreach (var b in Mixer)
            if (AudioServer.GetBusIndex(b) < 0) { AudioServer.AddBus(); int i = AudioServer.BusCount - 1; AudioServer.SetBusName(i, b); AudioServer.SetBusSend(i, Master); }
        // Music ducks under SFX: a compressor on Music keyed by the SFX bus.
        int music = AudioServer.GetBusIndex(Music);
        if (AudioServer.GetBusEffectCount(music) == 0) AudioServer.AddBusEffect(music, new AudioEffectCompressor { Sidechain = Sfx });
        // Runs after the loop so SFX exists to send into; the SFX volume therefore also scales
        // muffled sounds.
        if (AudioServer.GetBusIndex(SfxMuffled) < 0)
        {
            AudioServer.AddBus(); int i = AudioServer.BusCount - 1;
            AudioServer.SetBusName(i, SfxMuffled); AudioServer.SetBusSend(i, Sfx);
            AudioServer.AddBusEffect(i, new AudioEffectLowPassFilter { CutoffHz = 450, Resonance = 0.6f });
            // +3 dB make-up gain on the muffled bus.
            AudioServer.SetBusVolumeDb(i, 3f);
        }
    }

    public static float GetVolume(string bus) => Volumes.GetValueOrDefault(bus, 1f);
    public static void SetVolume(string bus, float linear, bool save = true)
    {
        // Clamped to 0..1; a bus not yet in the mixer keeps only the stored value.
        Volumes[bus] = Mathf.Clamp(linear, 0, 1); Apply(bus);
        if (save) Save();
    }
    public static void Load()
    {
        var cfg = new ConfigFile();
        // With no readable file, the defaults are still applied below.
        if (cfg.Load(CfgPath) == Error.Ok)
        {
            int ver = (int)cfg.GetValue("audio", "defaults_version", 1);       // configs predating the version ship v1
            // Only changes the in-memory copy; the next Save writes version 2, which stops this
            // rerunning.
            if (ver < DefaultsVersion) cfg.SetValue("audio", "ui_volume", UiDefault);   // one-time migration to quieter UI
            // The key is the lower-cased bus name, e.g. "ui_volume"; a missing key keeps the
            // current value.
            foreach (var b in Mixer) Volumes[b] = Mathf.Clamp((float)cfg.GetValue("audio", b.ToLowerInvariant() + "_volume", Volumes[b]), 0, 1);
        }
        foreach (var b in Mixer) Apply(b);
    }
    public static void Save()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("audio", "defaults_version", DefaultsVersion);
        foreach (var b in Mixer) cfg.SetValue("audio", b.ToLowerInvariant() + "_volume", Volumes[b]);
        cfg.Save(CfgPath);
    }
    static void Apply(string bus)
    {
        int i = AudioServer.GetBusIndex(bus);
        // The floor maps 0 to -80 dB, since LinearToDb(0) would be negative infinity.
        if (i >= 0) AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Max(Volumes[bus], 0.0001f)));
    }
}
