using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Net; // SoundCue
using Godot;

namespace Brarato.Client;

/**
    The world's hearing. A pool of three-dimensional voices, each placed where its sound happens, so a creak of the canopy above is heard above.

    Locally known cues play from their block; cues heard OVER THE NET play where they happened — with distance, and with no local occlusion.
*/
public partial class SoundView : Node3D
{
    private const int Voices = 20;
    private readonly List<AudioStreamPlayer3D> _voices = new();
    private readonly MiningHits _hits = new();

    private GameClient _client;
    private Dictionary<string, AudioStreamWav> _sounds = new();
    private AudioStreamPlayer _wind, _night, _cave, _ward;

    /** The margin line the ward call is played for — crossed once each way, never chattered across. */
    private bool? _wasInFreeZone;
    private AudioStreamPlayer _steps;
    private Vector3 _lastStep;
    private float? _lastHealth;
    private double _sinceBreak;

    public void Initialize(GameClient client)
    {
        _client = client;
        client.ChunkArrived += (ChunkPos chunk) => this._hits.ChunkArrived(chunk, Now());
        client.ColumnUnloaded += this._hits.ColumnUnloaded;

        client.DamageChanged += delegate(BlockPos position)
        {
            // The break announces itself separately (BlockChanged).
            if (this._hits.IsHit(position, this._client.Damage.GetValueOrDefault(position), Now()))
            {
                this.PlayAtBlock(position, this.IsHard(position) ? "hit_hard" : "hit_soft", -6f);
            }
        };
        client.BlockChanged += this.OnBlockChanged;
        client.SwingSeen += this.OnSwing;
        client.TreeFell += delegate(TreeFellMessage fell)
        {
            // The long report of a felled tree, heard far off.
            this.PlayAtBlock(fell.Base, "tree_fall", 8f, 0.05f, 250f);
        };
        client.SoundHeard += this.OnSound;

        Preferences.Current.Changed += ApplyVolume;
    }

    public override void _ExitTree()
    {
        // Preferences.Current outlives this node, so the handler is removed here.
        Preferences.Current.Changed -= ApplyVolume;
    }

    public override void _Ready()
    {
        this._sounds = GameSounds.Build();

        for (int i = 0; i < Voices; i++)
        {
            var voice = new AudioStreamPlayer3D
            {
                UnitSize = 6f,
                MaxDistance = 70f,
                AttenuationFilterCutoffHz = 6000f,
            };
            this.AddChild(voice);
            this._voices.Add(voice);
        }

        this._wind = this.Ambient("wind");
        this._night = this.Ambient("night");
        this._cave = this.Ambient("cave");
        this._ward = this.Ambient("ward");
        this._steps = new AudioStreamPlayer { Stream = this._sounds["step"], VolumeDb = -20f };
        this.AddChild(this._steps);
        ApplyVolume();
    }

    /** Your own swings are heard locally (the net doesn't echo your own swing back at you). */
    public void Swing()
    {
        this.Play("swing", this.Ear(), -8f);
    }

    public override void _Process(double delta)
    {
        // Counted before the readiness check, so the break throttle keeps running while the client
        // is not ready.
        this._sinceBreak += delta;
        if (!this._client.IsReady)
        {
            return;
        }

        System.Numerics.Vector3 ear = this._client.LocalBody.Position;
        var here = new Vector3(ear.X, ear.Y, ear.Z);

        // Footfalls from ARRIVED ground movement only — the body's own steps (no prediction, no telegraph).
        if (this._client.LocalBody.OnGround && !this._client.LocalBody.InWater && (here with { Y = 0f }).DistanceTo(this._lastStep with { Y = 0f }) > 0.6f)
        {
            // Each step is pitched within ±15%.
            this._steps.PitchScale = 1f + ((float)GD.Randf() - 0.5f) * 2f * 0.15f;
            this._steps.Play();
            this._lastStep = here;
        }

        // While airborne the mark follows the body, so distance covered in a jump is not counted
        // as a step on landing.
        if (!this._client.LocalBody.OnGround)
        {
            this._lastStep = here;
        }

        // Being hurt (health fell), at the ear.
        if (this._client.Vitals is { } vitals)
        {
            // On the first reading _lastHealth is null, the lifted comparison is false, and no
            // hurt sound plays. The 0.005 margin ignores tiny changes.
            if (this._lastHealth - vitals.Health > 0.005f)
            {
                this.Play("strike_flesh", this.Ear(), -4f);
            }

            this._lastHealth = vitals.Health;
        }

        // Ambience: crossfaded by being under a canopy (HighestNaturalSolid above HEAD) and by night — never hard cut.
        // Under a canopy the overhead wind CUTS, and the cave ambience takes the front.
        BlockPos feet = BlockPos.FromMeters(ear.X, ear.Y + 1.6f, ear.Z);
        int? canopy = this._client.World.HighestNaturalSolid(feet.X, feet.Z);
        // A canopy counts only if the highest natural solid is more than 2 blocks above the head's
        // block.
        bool underCanopy = canopy is { } top && top > feet.Y + 2;
        bool night = WorldClock.IsNight(this._client.WorldSeconds, this._client.DaySeconds);
        // Wind rises with height by 1 dB per 20 m, capped at +8 dB, so at 100 m the target is -19
        // dB.
        Fade(this._wind, underCanopy ? -60f : -24f + Math.Clamp(ear.Y / 20f, 0f, 8f), delta);
        Fade(this._night, underCanopy || !night ? -60 : -22, delta);
        Fade(this._cave, underCanopy ? -16 : -60, delta);

        // The ward's low drone, swelling as the margin line nears.
        float metres = WorldLayout.MetresInsideFreeZone(ear.X, ear.Z);
        // Ward drone: -18 dB on the margin line, -27 dB at 20 m either side, silent from 40 m out.
        Fade(this._ward, underCanopy || Math.Abs(metres) >= 40f ? -60f : Mathf.Lerp(-18f, -36f, Math.Abs(metres) / 40f), delta);

        // Crossing the margin line, once each way.
        bool inside = metres > 0f;
        // The first frame only records which side the ear is on, so arriving in the world never
        // chimes.
        if (this._wasInFreeZone is { } before && before != inside)
        {
            this.Play("ward_chime", this.Ear(), -6f, 0.02f);
        }

        this._wasInFreeZone = inside;
    }

    // --- local sounds, all from the same taught records ---

    private void OnBlockChanged(BlockPos position, ushort block)
    {
        // Intermediate stages STEP the break — so a hit is suppressed for a while after a break, or each one reads as a fresh hit.
        this._hits.BlockChanged(position, Now());

        // Breaks are throttled, so a burst of changes reads as one gesture.
        BlockType type = this._client.Blocks[block];
        // At most one break sound per 0.12 s.
        if (this._sinceBreak >= 0.12)
        {
            this._sinceBreak = 0;
            this.PlayAtBlock(position, type.IsOpen ? "break" : "hit_soft", -8f);
        }
    }

    private void OnSwing(SwingMessage swing)
    {
        if (swing.PlayerId == this._client.PlayerId || !this._client.RemotePlayers.TryGetValue(swing.PlayerId, out RemotePlayer remote) || !remote.HasPosition)
        {
            return; // Your own swings are voiced locally (above).
        }

        System.Numerics.Vector3 position = remote.Latest.Position;
        Vector3 at = new Vector3(position.X, position.Y + 1.2f, position.Z);
        this.Play("swing", at, -8f);
        if (swing.Landed)
        {
            // The landing sound is the strike's own — flesh.
            this.Play("strike_flesh", at, -4f);
        }
    }

    private void OnSound(SoundMessage sound)
    {
        // Heard over the net: played where the sound happened.
        string name;
        switch (sound.Cue)
        {
            case SoundCue.Creak: name = "creak"; break;
            case SoundCue.Collapse: name = "collapse"; break;
            case SoundCue.TreeFall: name = "tree_fall"; break;
            case SoundCue.PreyCall: name = "prey_call"; break;
            case SoundCue.PredatorCall: name = "predator_call"; break;
            case SoundCue.GloamerClick: name = "gloamer_click"; break;
            case SoundCue.Slide: name = "slide"; break;
            case SoundCue.Hiss: name = "hiss"; break;
            case SoundCue.Blast: name = "blast"; break;
            case SoundCue.Squeal: name = "squeal"; break;
            case SoundCue.Strain: name = "strain"; break;
            case SoundCue.Paddles: name = "paddles"; break;
            case SoundCue.Snap: name = "snap"; break;
            case SoundCue.Clunk: name = "clunk"; break;
            case SoundCue.Gate: name = "gate"; break;
            case SoundCue.LeafSlide: name = "leaf_slide"; break;
            case SoundCue.Clatter: name = "clatter"; break;
            // Any other cue plays as a creature's hurt sound.
            default: name = "creature_hurt"; break;
        }

        int db = sound.Cue switch
        {
            SoundCue.Creak or SoundCue.Collapse or SoundCue.Slide => 4,
            SoundCue.Blast => 10,
            SoundCue.Snap => 6,
            SoundCue.Hiss or SoundCue.Strain => 0,
            SoundCue.Squeal => -2,
            SoundCue.Paddles => -8,
            _ => -4,
        };
        // Paddles carry only 40 m; every other net cue carries 70 m.
        this.Play(name, new Vector3(sound.Position.X, sound.Position.Y, sound.Position.Z), db, reach: sound.Cue == SoundCue.Paddles ? 40f : 70f);
    }

    private bool IsHard(BlockPos position)
    {
        return this._client.Blocks[this._client.World.GetBlock(position)].Hardness >= 3.0;
    }

    private void PlayAtBlock(BlockPos position, string name, float volumeDb, float variety = 0.1f, float reach = 70f)
    {
        this.Play(name, new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f, volumeDb, variety, reach);
    }

    private void Play(string name, Vector3 at, float volumeDb, float variety = 0.1f, float reach = 70f)
    {
        // An unknown sound name is dropped silently.
        if (!this._sounds.TryGetValue(name, out AudioStreamWav stream))
        {
            return;
        }

        // Don't spend a voice on sound far out of earshot.
        if (this.GetViewport().GetCamera3D() is { } camera && camera.GlobalPosition.DistanceTo(at) > reach)
        {
            return;
        }

        // Take an idle voice if there is one; otherwise steal the one with the least time left, so
        // with all 20 busy a new sound cuts the tail closest to its end.
        AudioStreamPlayer3D voice = this._voices.FirstOrDefault(v => !v.Playing) ?? this._voices.MinBy(Left);
        voice.Stream = stream;
        voice.GlobalPosition = at;
        voice.VolumeDb = volumeDb;
        voice.MaxDistance = reach;
        // Long-reach sounds such as a felled tree (reach 250) get a larger unit size, so they stay
        // loud further off.
        voice.UnitSize = reach > 70f ? 18 : 6;
        // Pitch varies by up to ±variety, so the default 0.1 gives 0.9 to 1.1.
        voice.PitchScale = 1f + ((float)GD.Randf() - 0.5f) * 2f * variety;
        voice.Play();
    }

    /** The steal victim: the most-finished voice — its tail was barely heard. */
    private static double Left(AudioStreamPlayer3D voice)
    {
        AudioStream stream = voice.Stream;
        // Left is the remaining real time, scaled by pitch: a 2 s clip at 0.5 s playing at pitch
        // 1.2 has 1.25 s left. A voice with no stream scores 0, so it is taken first. The 0.01
        // floor keeps the division finite.
        return stream is null ? 0 : (stream.GetLength() - voice.GetPlaybackPosition()) / Math.Max(0.01f, voice.PitchScale);
    }

    private static double Now()
    {
        return Time.GetTicksMsec() / 1000.0;
    }

    private Vector3 Ear()
    {
        System.Numerics.Vector3 ear = this._client.LocalBody.Position;
        return new Vector3(ear.X, ear.Y + 1.6f, ear.Z);
    }

    private AudioStreamPlayer Ambient(string name)
    {
        // Ambients loop from the start at -60 dB and are only ever faded, never started or
        // stopped.
        var player = new AudioStreamPlayer { Stream = this._sounds[name], VolumeDb = -60f, Autoplay = true };
        this.AddChild(player);
        return player;
    }

    private static void Fade(AudioStreamPlayer player, float targetDb, double delta)
    {
        // Moves at 20 dB per second, so a swell from -60 to -24 takes 1.8 s and no ambience is
        // ever cut at once.
        player.VolumeDb = Mathf.MoveToward(player.VolumeDb, targetDb, (float)(delta * 20.0));
    }

    private static void ApplyVolume()
    {
        float volume = Math.Clamp(Preferences.Current.Volume, 0f, 1f);
        // Mute at or below 0.001. The floor keeps LinearToDb off zero; 0.001 gives -60 dB.
        AudioServer.SetBusMute(0, volume <= 0.001f);
        AudioServer.SetBusVolumeDb(0, Mathf.LinearToDb(Math.Max(volume, 0.001f)));
    }
}
