using Godot;

namespace Brarato.Game.Audio;

/// <summary>
/// The background world: a few mixer layers that crossfade between loops, plus one-shots.
///   • world bed      — hangar / report → station room tone; in a raid → deep space tone.
///   • layer          — the zone tone (asteroid/nebula) when flying or on EVA.
///   • interior layer — cockpit hum when piloting; deck tone when on foot.
///   • alarms         — hull-critical (<25% HP), missile-incoming, proximity; one-shot on overheat.
///   • one-shots      — hangar PA chatter / machinery; extraction countdown ticks + hangar-bay-door on launch.
/// The site that changes the SOUNDSCAPE changes `Plan()`, not the sound. The policy is static.
/// </summary>
public sealed partial class AmbienceDirector : Node
{
    public LoopLayer Bed;
    public LoopLayer Layer;
    public LoopLayer Interior;
    public LoopLayer Alarm;
    /// <summary>
    /// Timers only count down while the hangar bed plays, so the first PA call comes after 30 s and
    /// the first machinery sound after 10 s of hangar time.
    /// </summary>
    float _paIn = 30f, _machIn = 10f;
    /// <summary>
    /// A fixed seed gives the same chatter order and gaps on every run.
    /// </summary>
    readonly System.Random _rng = new(2);
    /// <summary>
    /// -1 means extraction was unarmed last frame, so the first armed frame plays the countdown.
    /// </summary>
    float _lastLeft = -1f;
    bool _wasHot;
    AudioScreen _lastScreen;

    public override void _Ready()
    {
        Bed = LoopLayer.Make("Bed", AudioBuses.Ambience, "ambience", 4f);
        Layer = LoopLayer.Make("Layer", AudioBuses.Ambience, "ambience", 4f);
        Interior = LoopLayer.Make("Interior", AudioBuses.Ambience, "ambience", 2f);
        Alarm = LoopLayer.Make("Alarm", AudioBuses.Sfx, "sfx", 0.2f);
        foreach (Node c in new Node[] { Bed, Layer, Interior, Alarm })
            AddChild(c);
    }

    /// <summary>Pure policy: which loop each LAYER should play for this context, at what dB. "" = silence that layer.</summary>
    public static (string bed, float bedDb, string layer, string interiorName) Plan(AudioContext c)
    {
        // Hangar, calm hangar and report share one bed at -4 dB, with layer and interior silent.
        switch (c.Screen)
        {
            case AudioScreen.Hangar: case AudioScreen.HangarCalm: case AudioScreen.Report:
                return ("amb_hangar", -4, "", "");
        }
        // None, Login, or a raid whose Mode is still the enum default: every layer goes silent.
        if (c.Screen != AudioScreen.Raid || c.Mode == default) return ("", 0, "", "");
        string zone = c.Zone == AudioZone.Nebula ? "amb_space_nebula" : c.Zone == AudioZone.Asteroids ? "amb_asteroid_field" : "";
        // The default arm covers Pilot and any other mode: zone tone plus cockpit hum.
        return c.Mode switch
        {
            Client.Raid.ViewMode.Walking => ("amb_space_deep", -16, "", "amb_interior_deck"),
            Client.Raid.ViewMode.Eva => ("amb_space_deep", -4, zone, ""),
            Client.Raid.ViewMode.Dead => ("amb_space_deep", -10, "", ""),
            _ => ("amb_space_deep", -6, zone, "amb_cockpit_hum"),
        };
    }

    public void Update(AudioContext c, float dt)
    {
        var (bed, bedDb, layer, interior) = Plan(c);
        Bed.Want(bed, bedDb);
        // The zone tone is louder on EVA (-4 dB) than in the cockpit (-8 dB).
        Layer.Want(layer, c.Mode == Client.Raid.ViewMode.Eva ? -4 : -8);
        Interior.Want(interior, -8);

        // ---- alarms: priority critical > missile > proximity. Overheat is its own one-shot.
        bool flying = c.InRaid && (c.Mode == Client.Raid.ViewMode.Pilot || c.Mode == Client.Raid.ViewMode.Eva) && c.End == null;
        // Only one alarm loops at a time; below 25% hull, critical wins even with a missile
        // incoming.
        string al = !flying ? "" : c.HullFrac < 0.25f ? "alarm_hull_critical"
            : c.MissileIncoming ? "alarm_missile_incoming" : c.Proximity ? "alarm_proximity" : "";
        Alarm.Want(al, al == "alarm_proximity" ? -12f : -8f);

        Extraction(c);
        foreach (LoopLayer l in new[] { Bed, Layer, Interior, Alarm }) l.Step(dt);
        // Fires only on the frame overheat starts; _wasHot updates even when not flying, so heat
        // that began off the flight modes never sounds.
        if (flying && c.Overheated && !_wasHot)
            OneShot("sfx", "alarm_cockpit_warning", AudioBuses.Sfx, -8);
        _wasHot = c.Overheated;

        // Hangar life while the hangar bed plays.
        if (bed == "amb_hangar")
        {
            _paIn -= dt; _machIn -= dt;
            // Next PA call in 40–90 s, picking hangar_pa_1 to hangar_pa_3.
            if (_paIn <= 0f) { _paIn = 40 + (float)_rng.NextDouble() * 50; OneShot("ambience", $"hangar_pa_{1 + _rng.Next(3)}", AudioBuses.Ambience, -10); }
            // Next machinery sound in 15–40 s.
            if (_machIn <= 0f) { _machIn = 15 + (float)_rng.NextDouble() * 25; OneShot("ambience", $"hangar_machinery_{1 + _rng.Next(3)}", AudioBuses.Ambience, -12); }
        }
    }

    /// <summary>Haul-home cues: countdown when extraction arms, ticks on each whole second in the last 10s, bay-door
    /// when the screen turns from the hangar to a raid.</summary>
    void Extraction(AudioContext c)
    {
        // -1 outside a raid or once the raid has ended, so no ticks play after the end.
        float left = c.InRaid && c.End == null ? c.ExtractLeft : -1f;
        if (left >= 0f && _lastLeft < 0f) OneShot("sfx", "extraction_countdown", AudioBuses.Sfx, -6);
        else if (left >= 0f && _lastLeft >= 0f && left <= 10f && Mathf.Floor(left) < Mathf.Floor(_lastLeft))
            OneShot("sfx", "extraction_tick", AudioBuses.Sfx, -8);
        _lastLeft = left;
        // Plays once, on the first raid frame after a hangar screen; coming from Report or Login
        // gives no door.
        if (c.Screen == AudioScreen.Raid && (_lastScreen is AudioScreen.Hangar or AudioScreen.HangarCalm))
            OneShot("sfx", "hangar_bay_door", AudioBuses.Sfx, -10);
        _lastScreen = c.Screen;
    }

    void OneShot(string cat, string name, string bus, float db)
    {
        var s = AudioCatalog.Load(cat, name);
        // A missing file plays nothing.
        if (s == null) return;
        var sp = new AudioStreamPlayer { Stream = s, Bus = bus, VolumeDb = db };
        AddChild(sp);
        // Each one-shot player frees itself when done, so finished players do not pile up under
        // the director.
        sp.Finished += sp.QueueFree;
        sp.Play();
    }
}
