using System;
using System.Collections.Generic;
using Godot;

namespace Brarato.Game.Client.Raid;

/// One tick of the local cockpit's tone situation.
public readonly record struct LockToneInput(
    bool Seated, bool Fresh, int Missiles,
    int Marked, int LockTarget, byte LockState, float LockProgress,
    int LockingMe, bool LockedOnMe,
    int Incoming, float NearestIncoming);

/// The pilot-hearing policy of the lock/incoming missile tones: what loops,
/// how hot, what one-shot cues fire on a tick.
public sealed class LockToneLogic
{
    public float SeekPitch { get; private set; } = 1f;
    public float SeekDb { get; private set; } = -18f;
    public float LockedDb { get; private set; } = -8f;
    /// True while the circular warning plays (at WarningInterval).
    public bool WarningActive { get; private set; }
    public float WarningInterval { get; private set; }
    public bool SeekLoop { get; private set; }
    public bool LockedLoop { get; private set; }
    /// One-shot placements cued this tick: (asset id, db).
    public readonly List<(string Asset, float Db)> Cues = new();

    /// Seconds the locked tone stays muted after a launch, so the launch cue
    /// plays over silence.
    public const float MuteAfterLaunch = 1.5f;
    public const float LockedLoudSeconds = 0.6f;
    public const float LockedQuietAfter = 8.0f;

    private int _lastMissiles = -1;
    private float _warnT;
    private float _lockedFor;
    private float _mute;
    private byte _lastState;
    private bool _hadIncoming;

    public void Step(in LockToneInput i, float dt)
    {
        Cues.Clear();
        bool live = i.Seated && i.Fresh;
        // An empty rack cannot acquire, and only a lock on the marked target
        // counts.
        bool canLock = live && i.Missiles > 0
                       && i.Marked != 0 && i.LockTarget == i.Marked;
        // Any state outside a valid lock on the marked target reads as 0, so every tone below goes
        // quiet.
        byte state = canLock ? i.LockState : (byte)0;

        // Launch = the missile count just dropped; the locked loop stays
        // silent under the launch cues.
        if (live && _lastMissiles >= 0 && i.Missiles < _lastMissiles)
            _mute = MuteAfterLaunch;
        // The -1 sentinel keeps a reseat with fewer missiles from counting as a launch.
        _lastMissiles = live ? i.Missiles : -1;
        _mute = MathF.Max(0f, _mute - dt);

        // --- searching: ramps with the lock progress -------------------
        float p = Math.Clamp(i.LockProgress, 0f, 1f);
        SeekLoop = state == 1;
        // Pitch rises from 1 to 1.6 as progress goes from 0 to 1.
        SeekPitch = 1f + LockedLoudSeconds * p;
        SeekDb = Mathf.Lerp(-18f, -9f, p);

        // --- locked: steady loud, tapering after a few seconds ---------
        _lockedFor = state == 2 ? (_lastState == 2 ? _lockedFor + dt : 0f) : 0f;
        LockedLoop = state == 2 && _mute <= 0f;
        // Volume is -8 dB for the first 0.6 s of a lock, -16 dB until 8 s, then -22 dB.
        LockedDb = _lockedFor < LockedLoudSeconds ? -8
                 : _lockedFor < LockedQuietAfter ? -16 : -22;

        // --- deny: a held lock turning into a denied one ---------------
        if (canLock && state == (byte)3 && _lastState == (byte)2)
            Cues.Add(("ui_deny", -10));
        // The gated state is stored, so a lock lost because the target changed gives no deny cue.
        _lastState = state;

        // --- incoming: per-missile circular warning -------------------
        int incoming = live ? i.Incoming : 0;
        int ownLocks = live ? i.LockingMe : 0;
        float interval = 0f;
        float warnDb = -12f;
        // Inbound missiles take priority over locks on this pilot.
        if (incoming > 0)
        {
            // Faster and louder as the nearest closes (250 m floor, 3 km far).
            float closeness = Mathf.Clamp((i.NearestIncoming - 250f) / 2750f, 0f, 1f);
            // A missile at 1625 m gives closeness 0.5, a 0.27 s interval and -5.5 dB.
            interval = Mathf.Lerp(0.09f, 0.45f, closeness);
            warnDb = Mathf.Lerp(-3f, -8f, closeness);
        }
        else if (ownLocks > 0)
        {
            // Being locked beats faster and louder than being tracked.
            interval = i.LockedOnMe ? 0.5f : 1.1f;
            warnDb = i.LockedOnMe ? -9 : -13;
        }
        WarningInterval = interval;
        WarningActive = interval > 0f;
        if (WarningActive)
        {
            // The Min makes a shorter interval take effect at once. A timer reset to 0 while
            // silent makes the first beep fire on the activating tick.
            _warnT = Mathf.Min(_warnT - dt, interval);
            if (_warnT <= 0f)
            {
                _warnT = interval;
                Cues.Add(("missile_lock_acquired", warnDb));
            }
        }
        else _warnT = 0f;

        // The last inbound timing out entirely is the alarm's release cue.
        if (_hadIncoming && incoming == 0 && live)
            Cues.Add(("alarm_end", -14));
        // Leaving the seat zeroes incoming without a release cue, since that cue requires live.
        _hadIncoming = incoming > 0;
    }
}
