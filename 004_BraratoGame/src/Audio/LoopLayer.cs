using Godot;
using G = Godot.Mathf;

namespace Brarato.Game.Audio;

/// <summary>A seamless loop that fades to silence, then swaps its sample and fades up.
/// Set Want (and the level you want it to sit at) every tick; Step handles the transition
/// and stops playback once a faded-out layer is done, so a silent layer costs nothing.</summary>
public sealed partial class LoopLayer : AudioStreamPlayer
{
    /// <summary>Time for a full fade-out or a full fade-in, in seconds.</summary>
    public float FadeSeconds = 2f;
    string _want = "", _category = "ambience";
    float _wantDb = -80f;            // level at full fade-in, in dB
    float _gain;                     // 0 silent .. 1 full, this layer's own level

    public static LoopLayer Make(string name, string bus, string category, float fade) =>
        new() { Name = name, Bus = bus, _category = category, FadeSeconds = fade, VolumeDb = -80 };

    public string Current => AudioCatalog.NameOf(Stream);
    public float Gain => _gain;

    public void Want(string name, float db = 0) { _want = name; _wantDb = db; }

    public void Step(float dt)
    {
        // Anything but the wanted sample fades out first; once silent, the wanted sample is
        // loaded and fades in. No sample for the wanted name counts as silence.
        bool cur = _want != "" && _want == Current;
        float target = cur ? 1f : 0f;
        // Gain moves dt/FadeSeconds per step; a 0.25 s fade at dt 0.05 takes five steps.
        _gain = G.MoveToward(_gain, target, dt / G.Max(FadeSeconds, 0.01f));
        if (!cur && _gain <= 0f)
        {
            if (Playing) Stop();
            Stream = null;
            // A name that fails to load leaves the layer silent, and the load is tried again every
            // step.
            if (_want != "" && AudioCatalog.Load(_category, _want) is { } s)
            { Stream = s; Play(); }
        }
        // Zero gain is pinned to -80 dB; gain 0.5 sits about 6 dB under the wanted level.
        VolumeDb = _gain <= 0f ? -80f : G.LinearToDb(_gain) + _wantDb;
    }
}
