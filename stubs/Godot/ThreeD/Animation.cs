// A stand-in for the Godot 4 engine (see README.md): plain C# written from the game's own calls.
namespace Godot;

/// <summary>
/// Keyed tracks over a length of time. Animations come from model files, which are not read here,
/// so an animation has no tracks.
/// </summary>
public partial class Animation : Resource
{
    public enum LoopModeEnum { None = 0, Linear = 1, Pingpong = 2 }
    public enum TrackType { Value = 0, Position3D = 1, Rotation3D = 2, Scale3D = 3, BlendShape = 4, Method = 5, Bezier = 6, Audio = 7, Animation = 8 }

    private readonly List<(TrackType Type, NodePath Path)> _tracks = new();

    public Animation() { }

    public float Length { get; set; } = 1f;
    public LoopModeEnum LoopMode { get; set; }

    public int GetTrackCount() => _tracks.Count;
    public NodePath TrackGetPath(int trackIdx) => Track(trackIdx)?.Path ?? new NodePath();
    public TrackType TrackGetType(int trackIdx) => Track(trackIdx)?.Type ?? TrackType.Value;
    /// <summary>
    /// This method and the next always give Vector3.Zero and the identity rotation, whatever the
    /// track and time, where Godot interpolates the track's keys.
    /// </summary>
    public Vector3 PositionTrackInterpolate(int trackIdx, double timeSec) => Vector3.Zero;
    public Quaternion RotationTrackInterpolate(int trackIdx, double timeSec) => Quaternion.Identity;

    private (TrackType Type, NodePath Path)? Track(int trackIdx)
    {
        if (trackIdx >= 0 && trackIdx < _tracks.Count) return _tracks[trackIdx];
        GD.PushError($"Track {trackIdx} is out of range ({_tracks.Count} tracks).");
        return null;
    }
}

/// <summary>Animations by name.</summary>
public partial class AnimationLibrary : Resource
{
    private readonly System.Collections.Generic.Dictionary<string, Animation> _animations = new();

    public AnimationLibrary() { }

    public Error AddAnimation(StringName name, Animation animation)
    {
        _animations[name.ToString()] = animation;
        return Error.Ok;
    }

    public Animation GetAnimation(StringName name) => _animations.TryGetValue(name.ToString(), out var a) ? a : null;
    public Collections.Array<StringName> GetAnimationList() => new(_animations.Keys.Select(k => new StringName(k)));
}

/// <summary>
/// Holds animation libraries (the default one under "", others as "library/animation") and moves
/// the playing animation's position on, each frame or by Advance when the callback mode is manual.
/// </summary>
public partial class AnimationMixer : Node
{
    public enum AnimationCallbackModeProcess { Physics = 0, Idle = 1, Manual = 2 }

    private readonly System.Collections.Generic.Dictionary<string, AnimationLibrary> _libraries = new();

    public bool Active { get; set; } = true;
    public NodePath RootNode { get; set; } = new("..");
    public AnimationCallbackModeProcess CallbackModeProcess { get; set; } = AnimationCallbackModeProcess.Idle;

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        if (_libraries.ContainsKey(name.ToString()))
        {
            GD.PushError($"An animation library named '{name}' is already there.");
            return Error.AlreadyInUse;
        }
        _libraries[name.ToString()] = library;
        return Error.Ok;
    }

    public bool HasAnimationLibrary(StringName name) => _libraries.ContainsKey(name.ToString());
    public AnimationLibrary GetAnimationLibrary(StringName name) => _libraries.TryGetValue(name.ToString(), out var l) ? l : null;
    public Collections.Array<StringName> GetAnimationLibraryList() => new(_libraries.Keys.Select(k => new StringName(k)));

    public bool HasAnimation(StringName name) => FindAnimation(name.ToString()) != null;

    public Animation GetAnimation(StringName name)
    {
        var animation = FindAnimation(name.ToString());
        if (animation == null) GD.PushError($"Animation not found: {name}");
        return animation;
    }

    private protected Animation? FindAnimation(string name)
    {
        int slash = name.IndexOf('/');
        var (library, animation) = slash < 0 ? ("", name) : (name[..slash], name[(slash + 1)..]);
        return _libraries.TryGetValue(library, out var l) ? l.GetAnimation(animation) : null;
    }

    /// <summary>Moves the animation on by <paramref name="delta"/> seconds.</summary>
    public void Advance(double delta) => Step(delta);

    private protected virtual void Step(double delta) { }

    public override void _Process(double delta)
    {
        if (Active && CallbackModeProcess == AnimationCallbackModeProcess.Idle) Step(delta);
    }

    public override void _PhysicsProcess(double delta)
    {
        if (Active && CallbackModeProcess == AnimationCallbackModeProcess.Physics) Step(delta);
    }
}

/// <summary>Plays one animation at a time: its position runs on with the speed, looping or stopping at the end.</summary>
public partial class AnimationPlayer : AnimationMixer
{
    private Animation? _current;
    private double _position;
    private float _speed = 1f;
    private bool _playing;

    public AnimationPlayer() { }

    public float SpeedScale { get; set; } = 1f;
    public double CurrentAnimationLength => _current?.Length ?? 0;
    public double CurrentAnimationPosition => _position;

    /// <summary>
    /// customBlend is ignored here, so switching animations is never blended as it is in Godot.
    /// </summary>
    public void Play(StringName name = default, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
    {
        var animation = name == null || name.ToString() == string.Empty ? _current : FindAnimation(name.ToString());
        if (animation == null)
        {
            GD.PushError($"Animation not found: {name}");
            return;
        }
        if (animation != _current) _position = fromEnd ? animation.Length : 0;
        _current = animation;
        _speed = customSpeed;
        _playing = true;
    }

    public void Stop(bool keepState = false)
    {
        _playing = false;
        if (!keepState) _position = 0;
    }

    public bool IsPlaying() => _playing;
    public float GetPlayingSpeed() => _playing ? _speed * SpeedScale : 0;

    /// <summary>
    /// The update and updateOnly arguments are ignored. The stub only moves the position, where
    /// Godot can also apply the animated values at once.
    /// </summary>
    public void Seek(double seconds, bool update = false, bool updateOnly = false) =>
        _position = Math.Clamp(seconds, 0, _current?.Length ?? 0);

    /// <summary>
    /// Only the playback position moves here. No track values ever reach any node, unlike Godot's
    /// player.
    /// </summary>
    private protected override void Step(double delta)
    {
        if (!_playing || _current == null) return;
        _position += delta * _speed * SpeedScale;
        double length = _current.Length;
        if (_position >= 0 && _position <= length) return;
        // Pingpong wraps round like Linear here, where Godot plays the animation back and forth.
        if (_current.LoopMode != Animation.LoopModeEnum.None && length > 0)
            _position = ((_position % length) + length) % length;
        else
        {
            _position = Math.Clamp(_position, 0, length);
            // Stopping at the end raises no animation_finished signal here, unlike Godot.
            _playing = false;
        }
    }
}
