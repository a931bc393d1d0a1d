using Brarato.Game.Client.Raid;
using Brarato.Game.Common.Net;
using Godot;
using G = Godot.Mathf;

namespace Brarato.Game.Audio;

/// <summary>Propulsion loops. Thrust follows the throttle, boost has its own loop with start
/// and stop cues, and RCS stays silent. The loops play in flight, firewall and station views and are
/// muffled in the firewall and station views.</summary>
public sealed partial class EngineAudio : Node
{
    public LoopLayer Thrust;
    public LoopLayer BoostLoop;
    public LoopLayer Rcs;
    bool _boosting;

    public override void _Ready()
    {
        Thrust = LoopLayer.Make("Thrust", "SFX", "sfx", 0.25f);
        BoostLoop = LoopLayer.Make("Boost", "SFX", "sfx", 0.3f);
        Rcs = LoopLayer.Make("Rcs", "SFX", "sfx", 0.08f);
        AddChild(Thrust);
        AddChild(BoostLoop);
        AddChild(Rcs);
    }

    /// <summary>-50..-10 dB over the throttle range.</summary>
    public static float ThrustDb(float throttle) => G.LinearToDb(G.Max(throttle, 0.01f)) - 10f;

    public void Update(AudioContext c, float dt)
    {
        // Engine loops play in the flight, walking (behind the firewall) and station views while the raid is
        // running; the station view steps them back 4 dB.
        bool flying = c.InRaid && c.End == null && c.Mode is ViewMode.Pilot or ViewMode.Walking or ViewMode.Station;
        var he = c.Mode == ViewMode.Station ? -4f : 0f;
        // Below 2% throttle the thrust loop is unwanted and fades out; at full throttle it sits at
        // -10 dB, at half about -16 dB.
        Thrust.Want(flying && c.Throttle > 0.02f ? "eng_thrust_loop" : "", ThrustDb(c.Throttle) + he);
        bool boost = flying && c.Boost;
        BoostLoop.Want(boost ? "eng_boost_loop" : "", -8f + he);
        // Cues fire only on a change while flying; leaving flight mid-boost clears the flag
        // without a stop cue.
        if (boost != _boosting && flying) OneShot(boost ? "eng_boost_start" : "eng_boost_stop", -6f);
        _boosting = boost;
        Rcs.Want("", -12f);
        var bus = c.Mode is ViewMode.Firewall or ViewMode.Station ? "SFX_Muffled" : "SFX";
        Thrust.Bus = BoostLoop.Bus = Rcs.Bus = bus;

        // Steps run after Want and the bus are set, so this tick's choices take effect now.
        Thrust.Step(dt);
        BoostLoop.Step(dt);
        Rcs.Step(dt);
        // tracks the pilot's own throttle a touch
        if (Thrust.Playing) Thrust.PitchScale = 0.9f + 0.2f * c.Throttle;
    }

    void OneShot(string name, float db)
    {
        if (AudioCatalog.Sfx(name) is not { } s) return;
        // Each cue gets its own player, freed when it finishes, so cues can overlap.
        var p = new AudioStreamPlayer { Stream = s, Bus = Thrust.Bus, VolumeDb = db };
        AddChild(p);
        p.Finished += p.QueueFree;
        p.Play();
    }
}
