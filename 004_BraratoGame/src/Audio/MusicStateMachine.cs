/*
 * Chooses a music state from an AudioContext and plays its track by crossfading between two
 * AudioStreamPlayer decks, with a separate player for victory and failure stingers. Update maps
 * the context to a state with Desired, holds off dropping to a lower Rank for Hold seconds, calls
 * Enter on a change, then advances the fades with Step. Enter picks a track and dB offset and
 * hands them to Switch, which fades the active deck out and starts the other deck from silence.
 * While a stinger plays, Switch stores new tracks as pending, and Step starts them once the
 * stinger's length has run out. _Ready must run before Update or Step, because it creates the
 * players they use.
 */
using System;
using System.Linq;
using Godot;

namespace Brarato.Game.Audio;

public sealed partial class MusicStateMachine : Node
{
    /// <summary>
    /// Fade is the seconds for a full 0-to-1 gain ramp, and Hold is the seconds of calm needed
    /// before the music may drop a rank.
    /// </summary>
    public const float Fade = 3f, CalmDelay = 8f, Hold = 4f;

    private readonly AudioStreamPlayer[] _deck = new AudioStreamPlayer[2];
    /// <summary>
    /// Each array is indexed by deck: _gain is the linear ramp position, _target is 0 or 1, and
    /// _offsetDb is added after the fade curve.
    /// </summary>
    private readonly float[] _gain = new float[2], _target = new float[2], _offsetDb = new float[2];
    private int _active;

    private AudioStreamPlayer _stinger;
    private float _stingerLeft, _calm;
    private string _lastExplore = "";
    /// <summary>
    /// This is the track that Switch deferred while a stinger was playing. Only the most recent
    /// request is kept.
    /// </summary>
    private string _pendingTrack; private float _pendingOffset;

    /// <summary>
    /// The seed is fixed, so track choices repeat in the same order on every run.
    /// </summary>
    private readonly Random _rng = new(1);

    public MusicState State { get; private set; }
    public string CurrentTrack { get; private set; }
    public string LastStinger { get; private set; }

    public override void _Ready()
    {
        for (int i = 0; i < 2; i++)
        {
            // Decks start at -80 dB and stay silent until Step raises a deck that has a target
            // above zero.
            _deck[i] = new AudioStreamPlayer { Name = $"Deck{i}", Bus = "Music", VolumeDb = -80f };
            AddChild(_deck[i]);
        }
        _stinger = new AudioStreamPlayer { Name = "Stinger", Bus = "Music", VolumeDb = -2f };
        AddChild(_stinger);
    }

    // Extraction > CombatHigh > CombatLow > Tension > Explore; all other states are unranked.
    public static int Rank(MusicState s) => s switch { MusicState.Explore => 0, MusicState.Tension => 1, MusicState.CombatLow => 2, MusicState.CombatHigh => 3, MusicState.Extraction => 4, _ => -1 };

    public static MusicState Desired(AudioContext c)
    {
        switch (c.Screen)
        {
            case AudioScreen.Login:
            case AudioScreen.Hangar:    return MusicState.HangarMenu;
            case AudioScreen.HangarCalm:
            case AudioScreen.Report:    return MusicState.HangarCalm;
            case AudioScreen.Raid:
                // Checks run in order, so a raid end outranks death and extraction. For example,
                // SinceCombat 10, NearestHostile 1000 and not locking gives CombatLow.
                if (c.End is { } e) return e == Common.Net.EndReason.Extracted ? MusicState.Victory : MusicState.Failure;
                if (c.Mode == Client.Raid.ViewMode.Dead) return MusicState.Silent;
                if (c.Extracting) return MusicState.Extraction;
                if (c.SinceCombat < 8f || c.NearestHostile < 600f) return MusicState.CombatHigh;
                if (c.NearestHostile < 1500f || c.Locking) return MusicState.CombatLow;
                if (c.NearestHostile < 3500f) return MusicState.Tension;
                return MusicState.Explore;
            default: return MusicState.Silent;
        }
    }

    public void Update(AudioContext c, float dt)
    {
        var want = Desired(c);
        // Unranked states give -1, which skips the hysteresis and resets _calm.
        int rw = Rank(want), rh = Rank(State);
        // Hysteresis: never drop a level in under 4 s of calm.
        if (rw >= 0 && rh >= 0 && rw < rh && State != MusicState.Extraction)
        {
            // For example, wanting Explore while in CombatHigh keeps CombatHigh until 4 s of calm
            // have built up. Leaving Extraction for a lower rank happens at once.
            _calm += dt;
            if (_calm < Hold) want = State;
        }
        else _calm = 0f;

        if (want != State) Enter(want, c);
        Step(dt);
    }

    private void Enter(MusicState s, AudioContext c)
    {
        var prev = State; State = s; _calm = 0f;
        switch (s)
        {
            case MusicState.Victory:
            case MusicState.Failure:
                PlayStinger(s == MusicState.Victory ? "stinger_victory" : "stinger_failure");
                // A null track gets past the stinger deferral, so the current music starts fading
                // out under the stinger.
                Switch(null, 0f);
                break;
            case MusicState.Silent:
                Switch(null, 0f);
                break;
            case MusicState.HangarMenu:
                Switch("mus_hangar_title", -6f);
                break;
            case MusicState.HangarCalm:
                Switch("mus_hangar_calm", -6f);
                break;
            case MusicState.Tension:
                Switch("mus_explore_tension", -6f);
                break;
            case MusicState.CombatLow:
                Switch("mus_combat_low", -5f);
                break;
            case MusicState.CombatHigh:
                if (prev != MusicState.CombatHigh)
                    Switch(_rng.Next(3) == 0 ? "mus_combat_alt" : "mus_combat_main", -4f);
                break;
            case MusicState.Extraction:
                Switch("mus_extraction_tension", -4f);
                break;
            case MusicState.Explore:
                // "Graveyard" variant while a wreck is near.
                string next;
                if (c.WreckNear) next = "mus_explore_graveyard";
                else
                {
                    // The last explore pick, including the graveyard track, is left out so that
                    // consecutive picks differ.
                    var opts = AudioCatalog.ExploreTracks.Where(t => t != _lastExplore).ToArray();
                    next = opts[_rng.Next(opts.Length)];
                }
                _lastExplore = next;
                Switch(next, -6f);
                break;
        }
    }

    private void PlayStinger(string name)
    {
        var s = AudioCatalog.Music(name);
        if (s is null) return;
        LastStinger = name;
        _stinger.Stream = s; _stinger.Play();
        // This is the length in seconds. Step counts it down, and new tracks are deferred until it
        // reaches zero.
        _stingerLeft = (float)s.GetLength();
    }

    private void Switch(string track, float offsetDb)
    {
        // Asking for the track that is already playing or fading in does nothing, so it does not
        // restart.
        if (track is not null && track == CurrentTrack && _target[_active] > 0f) return;
        if (_stingerLeft > 0f && track is not null) { _pendingTrack = track; _pendingOffset = offsetDb; return; }
        _pendingTrack = null;
        _target[_active] = 0f;                       // the outgoing deck fades out…
        CurrentTrack = track;
        var s = track is null ? null : AudioCatalog.Music(track);
        // For silence or a missing stream, only the fade-out happens and _active does not change.
        if (s is null) return;

        // The other deck may still be fading out. Stop cuts it off before it is reused.
        _active = 1 - _active;
        var p = _deck[_active];
        p.Stop(); p.Stream = s;
        _gain[_active] = 0f; _target[_active] = 1f; _offsetDb[_active] = offsetDb;
        p.VolumeDb = -80f;
        p.Play();                                    // …while this one fades in from mute.
    }

    /// <summary>Runs both crossfades and drives the stinger lock. Test seam.</summary>
    public void Step(float dt)
    {
        if (_stingerLeft > 0f)
        {
            _stingerLeft -= dt;
            // The pending track starts on the same step that the stinger runs out.
            if (_stingerLeft <= 0f && _pendingTrack is { } pend) Switch(pend, _pendingOffset);
        }
        for (int i = 0; i < 2; i++)
        {
            // With dt 0.5, the gain moves 0.5/3, about 0.167, so a full fade takes 3 s.
            _gain[i] = Mathf.MoveToward(_gain[i], _target[i], dt / Fade);
            var p = _deck[i];
            if (_gain[i] <= 0f && _target[i] <= 0f)
            {
                if (p.Playing) p.Stop();
                continue;
            }
            // Equal-power law: fading-in g and fading-out (1-g) always sum to unity power.
            float g = _target[i] > 0f ? Mathf.Sin(_gain[i] * Mathf.Pi * .5f) : Mathf.Cos((1f - _gain[i]) * Mathf.Pi * .5f);
            // The 1e-4 floor avoids the log of zero and bottoms out at -80 dB.
            p.VolumeDb = Mathf.LinearToDb(Mathf.Max(g, 1e-4f)) + _offsetDb[i];
        }
    }

    /// <summary>Gain of a deck playing <paramref name="track"/> (0 when absent). Test seam.</summary>
    public float GainOf(string track)
    {
        // Only decks that are playing count. Their streams are matched by catalog name, and the
        // first match is returned.
        for (int i = 0; i < 2; i++)
            if (AudioCatalog.NameOf(_deck[i].Stream) == track && _deck[i].Playing) return _gain[i];
        return 0f;
    }

    public AudioStreamPlayer ActiveDeck => _deck[_active];
    public AudioStreamPlayer StingerPlayer => _stinger;
    public bool StingerPlaying => _stingerLeft > 0f;
}
