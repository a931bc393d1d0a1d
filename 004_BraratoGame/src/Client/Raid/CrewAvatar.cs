/*
 * Puts an animated humanoid body on a node, or a gold capsule if the body scene is missing. When
 * the body loads, it finds or adds an AnimationPlayer and attaches one shared clip library under
 * the name "crew", built once from separate animation files. Each frame it estimates velocity from
 * the change in position and picks a clip: seated, floating, climbing, or walk, run and sprint by
 * speed. Outside code sets Seated, SeatClip and Floating. Ladder get-on and get-off clips play
 * once and hold off other clip choices until a set time has passed.
 */
using Godot;
using Brarato.Game.Common;

namespace Brarato.Game.Client.Raid;

/// <summary>
/// Met un humanoïde animé (pack Mixamo, assets/characters/crew/) sur le bonhomme
/// du joueur. Animation pilotée par la vitesse réelle : idle / marche / course / sprint,
/// échelle, assis et apesanteur, avec transitions douces.
///
/// On rejoue les clips du pack sur l'AnimationPlayer du modèle ; sans modèle,
/// une capsule dorée le remplace.
/// </summary>
public partial class CrewAvatar : Node3D
{
    private const string BodyPath = "res://assets/characters/crew/crew.glb";
    /// <summary>
    /// Shared by every avatar and filled by the first call to Library().
    /// </summary>
    private static AnimationLibrary _lib;
    private AnimationPlayer _anim;
    private Vector3 _lastPos;
    private string _current = "";
    public bool Seated;
    public string SeatClip = "sit_pilot";
    public string CurrentClip => _current;
    /// <summary>
    /// Returns 0 when there is no player or no "crew" library.
    /// </summary>
    public int ClipCount => _anim?.HasAnimationLibrary("crew") == true ? _anim.GetAnimationLibrary("crew").GetAnimationList().Count : 0;

    public bool Floating;
    private static readonly string[] Clips = { "idle", "walk", "run", "sit_pilot", "sit_typing", "jump_fall", "strafe_left", "strafe_right", "walk_back", "climb", "ladder_climb", "ladder_get_on_bottom", "ladder_get_off_top", "sprint", "eva_float", "interact_button", "interact_door", "interact_pickup" };

    public bool HasBody { get; private set; }

    public override void _Ready()
    {
        if (ResourceLoader.Exists(BodyPath))
        {
            var scene = ResourceLoader.Load<PackedScene>(BodyPath)?.Instantiate() as Node3D;
            if (scene != null)
            {
                HasBody = true;
                AddChild(scene);
                scene.RotationDegrees = new Vector3(0, 180f, 0); // Mixamo +Z → notre -Z
                _anim = FindPlayer(scene);
                if (_anim == null)
                {
                    _anim = new AnimationPlayer { Name = "Anim" };
                    scene.AddChild(_anim);
                }
                // Sets the player's root to the model, so clip track paths resolve from the model
                // root.
                _anim.RootNode = _anim.GetPathTo(scene);
                var lib = Library();
                // Adds nothing if the model's player already has a "crew" library.
                if (lib != null && !_anim.HasAnimationLibrary("crew"))
                {
                    _anim.AddAnimationLibrary("crew", lib);
                }
                return;
            }
        }
        // Fallback : capsule dorée.
        AddChild(new MeshInstance3D
        {
            Mesh = new CapsuleMesh { Radius = 0.3f, Height = 1.8f },
            Position = new Vector3(0, 0.9f, 0),
            MaterialOverride = GameAssets.Material(new Color("c9a14a"), 0.6f, 0.45f),
        });
    }

    /// <summary>
    /// Depth-first search that returns the first AnimationPlayer found, which can be the node
    /// itself.
    /// </summary>
    private static AnimationPlayer FindPlayer(Node n)
    {
        if (n is AnimationPlayer ap) return ap;
        foreach (var c in n.GetChildren())
        {
            var r = FindPlayer(c);
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>Le pack de clips Mixamo (FBX) chargé une fois.</summary>
    public static AnimationLibrary Library()
    {
        // After the first call the cached library is returned as is, so clips whose files were
        // missing are not loaded later.
        if (_lib != null) return _lib;
        _lib = new AnimationLibrary();
        foreach (var clip in Clips)
        {
            var path = $"res://assets/characters/animations/{clip}.fbx";
            if (!ResourceLoader.Exists(path))
            {
                continue;
            }
            var pack = ResourceLoader.Load<PackedScene>(path)?.Instantiate();
            if (pack == null)
            {
                continue;
            }
            var ap = FindPlayer(pack);
            if (ap != null)
            {
                foreach (var libName in ap.GetAnimationLibraryList())
                {
                    var l = (string)libName;
                    foreach (var animName in ap.GetAnimationLibrary(l).GetAnimationList())
                    {
                        // Takes only the first animation of the first library in each file and
                        // stores a copy under the clip's name, so the loaded scene can be freed
                        // afterwards.
                        var anim = (Animation)ap.GetAnimationLibrary(l).GetAnimation(animName).Duplicate();
                        // One-shot clips play once and every other clip loops.
                        anim.LoopMode = (clip == "jump_fall" || clip == "ladder_get_on_bottom" || clip == "ladder_get_off_top" || clip == "interact_button" || clip == "interact_door" || clip == "interact_pickup") ? Animation.LoopModeEnum.None : Animation.LoopModeEnum.Linear;
                        _lib.AddAnimation(clip, anim);
                        break;
                    }
                    break;
                }
            }
            pack.Free();
        }
        return _lib;
    }

    private bool _wasClimbing;
    private float _lastVy;
    private double _oneShotUntil;

    public override void _Process(double delta)
    {
        if (_anim == null)
        {
            return;
        }
        var vel = (Position - _lastPos) / Mathf.Max((float)delta, 0.0001f);
        var speed = vel.Length();
        _lastPos = Position;
        // Counts as climbing when vertical speed is above 0.4 and horizontal speed is below 0.6.
        // For example, a velocity of (0.2, 1.0, 0.1) gives a horizontal speed of about 0.22, so it
        // counts as climbing.
        var climbing = !Seated && !Floating && Mathf.Abs(vel.Y) > 0.4f
                        && new Vector2(vel.X, vel.Z).Length() < 0.6f;
        var t = Time.GetTicksMsec() / 1000.0;
        // Starting to climb upward plays the get-on clip at 2.5x speed and blocks clip selection
        // for 0.812 s.
        if (climbing && !_wasClimbing && vel.Y > 0)
        {
            if (Play("ladder_get_on_bottom", 2.5f)) _oneShotUntil = t + 0.812;
        }
        else if (!climbing && _wasClimbing && _lastVy > 0)
        {
            if (Play("ladder_get_off_top", 4.0f)) _oneShotUntil = t + 1.0;
        }
        _wasClimbing = climbing;
        // Keeps the last vertical speed seen while climbing, so that when climbing stops the code
        // can tell whether the climb ended going up.
        _lastVy = climbing ? vel.Y : _lastVy;
        if (t < _oneShotUntil) return;
        // Checked in order of priority. With no sprint clip, a speed of 5 picks "run".
        var want = Seated ? SeatClip
            : (Floating && _anim.HasAnimation("crew/eva_float")) ? "eva_float"
            : climbing ? (_anim.HasAnimation("crew/climb") ? "climb" : (_anim.HasAnimation("crew/ladder_climb") ? "ladder_climb" : "walk"))
            : speed > 4.6f && _anim.HasAnimation("crew/sprint") ? "sprint"
            : speed > 4.0f ? "run"
            : speed > 0.4f ? "walk" : "idle";
        // Climb playback speed takes the sign of the vertical velocity and the size of vy/1.6,
        // clamped to 0.5–1.6. For example, vy = −0.8 gives −0.5, which plays the clip backward
        // from its end.
        var spd = want is "ladder_climb" or "climb"
            ? Mathf.Sign(vel.Y) * Mathf.Clamp(Mathf.Abs(vel.Y) / 1.6f, 0.5f, 1.6f)
            : 1f;

        // Restarts the clip when the wanted clip changes or when the climbing direction flips.
        if (want != _current || ((want == "ladder_climb" || want == "climb") && Mathf.Sign(_anim.GetPlayingSpeed()) != Mathf.Sign(spd)))
        {
            // If the clip is missing, the current clip keeps playing and the choice is retried the
            // next frame.
            if (_anim.HasAnimation("crew/" + want))
            {
                _current = want;
                _anim.Play("crew/" + want, customBlend: 0.25, customSpeed: spd, fromEnd: spd < 0);
            }
        }
    }

    /// <summary>
    /// Returns false when the clip is missing, so no block time is set. Because it sets _current,
    /// the normal clip blends back in once the block time ends.
    /// </summary>
    private bool Play(string clip, float speed)
    {
        if (_anim == null || !_anim.HasAnimation("crew/" + clip))
        {
            return false;
        }
        _current = clip;
        _anim.Play("crew/" + clip, customBlend: 0.15, customSpeed: speed, fromEnd: false);
        return true;
    }
}
