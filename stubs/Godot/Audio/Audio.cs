// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>The audio buses: names, volumes, mutes, sends and effects. Nothing is heard; bus 0 is "Master".</summary>
public static partial class AudioServer
{
    private sealed class Bus
    {
        public string Name = string.Empty;
        public float VolumeDb;
        public bool Mute;
        public string Send = string.Empty;
        public readonly List<AudioEffect> Effects = new();
    }

    private static readonly List<Bus> s_buses = new() { new Bus { Name = "Master" } };

    public static int BusCount
    {
        get => s_buses.Count;
        set
        {
            while (s_buses.Count > Math.Max(1, value)) s_buses.RemoveAt(s_buses.Count - 1);
            while (s_buses.Count < value) AddBus();
        }
    }

    /// <summary>Adds a bus (named "New Bus", "New Bus 2", ...) at a position, or at the end.</summary>
    public static void AddBus(int atPosition = -1)
    {
        var name = "New Bus";
        for (int n = 2; s_buses.Any(b => b.Name == name); n++) name = $"New Bus {n}";
        var bus = new Bus { Name = name, Send = "Master" };
        if (atPosition < 0 || atPosition > s_buses.Count) s_buses.Add(bus);
        else s_buses.Insert(atPosition, bus);
    }

    public static int GetBusIndex(StringName busName) => s_buses.FindIndex(b => b.Name == busName.ToString());

    public static void SetBusName(int busIdx, string name)
    {
        if (Get(busIdx) is { } b) b.Name = name;
    }

    public static void SetBusVolumeDb(int busIdx, float volumeDb)
    {
        if (Get(busIdx) is { } b) b.VolumeDb = volumeDb;
    }

    public static float GetBusVolumeDb(int busIdx) => Get(busIdx)?.VolumeDb ?? 0;

    public static void SetBusMute(int busIdx, bool enable)
    {
        if (Get(busIdx) is { } b) b.Mute = enable;
    }

    public static void SetBusSend(int busIdx, StringName send)
    {
        if (Get(busIdx) is { } b) b.Send = send.ToString();
    }

    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        if (Get(busIdx) is not { } b) return;
        if (atPosition < 0 || atPosition > b.Effects.Count) b.Effects.Add(effect);
        else b.Effects.Insert(atPosition, effect);
    }

    public static int GetBusEffectCount(int busIdx) => Get(busIdx)?.Effects.Count ?? 0;
    public static AudioEffect GetBusEffect(int busIdx, int effectIdx) => Get(busIdx) is { } b && effectIdx >= 0 && effectIdx < b.Effects.Count ? b.Effects[effectIdx] : null;

    /// <summary>With no sound card there is only the default device.</summary>
    public static string[] GetOutputDeviceList() => new[] { "Default" };

    public static string OutputDevice { get; set; } = "Default";

    private static Bus? Get(int busIdx)
    {
        if (busIdx >= 0 && busIdx < s_buses.Count) return s_buses[busIdx];
        GD.PushError($"Bus {busIdx} is out of range ({s_buses.Count} buses).");
        return null;
    }
}

/// <summary>Sound data.</summary>
public partial class AudioStream : Resource
{
    /// <summary>The length in seconds, 0 when unknown.</summary>
    public virtual double GetLength() => 0;

    internal virtual bool Loops => false;
}

/// <summary>PCM samples in memory.</summary>
public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum { Format8Bits = 0, Format16Bits = 1, ImaAdpcm = 2, Qoa = 3 }
    public enum LoopModeEnum { Disabled = 0, Forward = 1, PingPong = 2, Backward = 3 }

    public AudioStreamWav() { }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public FormatEnum Format { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
    public LoopModeEnum LoopMode { get; set; }
    public int LoopBegin { get; set; }
    public int LoopEnd { get; set; }

    public override double GetLength()
    {
        double bytesPerFrame = (Format switch { FormatEnum.Format16Bits => 2.0, FormatEnum.ImaAdpcm => 0.5, _ => 1.0 }) * (Stereo ? 2 : 1);
        // A QOA stream gives a length of 0 in this stub, unlike Godot, which reports the stream's
        // real length. With a length of 0, Advance stops the stream and raises Finished on the
        // first processed frame.
        return MixRate <= 0 || Format == FormatEnum.Qoa ? 0 : Data.Length / bytesPerFrame / MixRate;
    }

    internal override bool Loops => LoopMode != LoopModeEnum.Disabled;
}

public partial class AudioStreamOggVorbis : AudioStream
{
    public AudioStreamOggVorbis() { }

    public bool Loop { get; set; }

    /// <summary>
    /// This stub gives Ogg streams no length: GetLength stays 0, unlike Godot, which reports the
    /// real length. A length of 0 skips the looping branch in Advance, so any Ogg stream, looping
    /// or not, stops and raises Finished on the first _Process after Play.
    /// </summary>
    internal override bool Loops => Loop;
}

/// <summary>An effect on a bus.</summary>
public partial class AudioEffect : Resource
{
}

public partial class AudioEffectCompressor : AudioEffect
{
    public AudioEffectCompressor() { }

    public StringName Sidechain { get; set; } = new();
}

public partial class AudioEffectFilter : AudioEffect
{
    public float CutoffHz { get; set; } = 2000f;
    public float Resonance { get; set; } = 0.5f;
}

public partial class AudioEffectLowPassFilter : AudioEffectFilter
{
    public AudioEffectLowPassFilter() { }
}

/// <summary>
/// The playing state shared by the stream players: Play starts the stream, its position runs on
/// with the frames (times the pitch), and at the end of a stream that does not loop it stops and
/// raises Finished. Nothing is heard.
/// </summary>
internal sealed class Playback
{
    public double Position;
    public bool Playing;

    public void Play(AudioStream? stream, float fromPosition)
    {
        Playing = stream != null;
        Position = fromPosition;
    }

    /// <summary>Moves on; true when the stream has just ended.</summary>
    public bool Advance(AudioStream? stream, double delta, float pitch)
    {
        if (!Playing || stream == null) return false;
        // In this stub the position moves only when the owning player's _Process passes in a
        // delta. In Godot, playback is advanced by the audio mixer, not by node processing.
        Position += delta * Math.Max(0f, pitch);
        double length = stream.GetLength();
        if (stream.Loops && length > 0)
        {
            Position %= length;
            return false;
        }
        if (Position < length) return false;
        Playing = false;
        Position = 0;
        return true;
    }
}

/// <summary>Plays a stream with no position in space.</summary>
public partial class AudioStreamPlayer : Node
{
    public new partial class SignalName : Node.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    private readonly Playback _playback = new();

    public event Action? Finished;

    public AudioStreamPlayer() { }

    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public StringName Bus { get; set; } = "Master";
    public bool Autoplay { get; set; }
    public bool Playing => _playback.Playing;

    public void Play(float fromPosition = 0) => _playback.Play(Stream, fromPosition);
    public void Stop() => _playback.Playing = false;
    public float GetPlaybackPosition() => (float)_playback.Position;

    internal override void OnEnteredTree()
    {
        base.OnEnteredTree();
        if (Autoplay && !Playing) Play();
    }

    public override void _Process(double delta)
    {
        if (_playback.Advance(Stream, delta, PitchScale)) Finished?.Invoke();
    }
}

/// <summary>Plays a stream from a point in 3D space.</summary>
public partial class AudioStreamPlayer3D : Node3D
{
    public new partial class SignalName : Node3D.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public enum AttenuationModelEnum { InverseDistance = 0, InverseSquareDistance = 1, Logarithmic = 2, Disabled = 3 }
    public enum DopplerTrackingEnum { Disabled = 0, IdleStep = 1, PhysicsStep = 2 }

    private readonly Playback _playback = new();

    public event Action? Finished;

    public AudioStreamPlayer3D() { }

    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }
    public float PitchScale { get; set; } = 1f;
    public StringName Bus { get; set; } = "Master";
    public bool Autoplay { get; set; }
    public float UnitSize { get; set; } = 10f;
    public float MaxDistance { get; set; }
    public float PanningStrength { get; set; } = 1f;
    public float AttenuationFilterCutoffHz { get; set; } = 5000f;
    public AttenuationModelEnum AttenuationModel { get; set; }
    public DopplerTrackingEnum DopplerTracking { get; set; }
    public bool Playing => _playback.Playing;

    public void Play(float fromPosition = 0) => _playback.Play(Stream, fromPosition);
    public void Stop() => _playback.Playing = false;
    public float GetPlaybackPosition() => (float)_playback.Position;

    internal override void OnEnteredTree()
    {
        base.OnEnteredTree();
        if (Autoplay && !Playing) Play();
    }

    public override void _Process(double delta)
    {
        if (_playback.Advance(Stream, delta, PitchScale)) Finished?.Invoke();
    }
}
