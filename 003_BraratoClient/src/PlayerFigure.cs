using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The figure, for the world and a character's card. What their hands hold, and two clocks: what they were
/// last asked to play, and what they're doing. A one-off plays over what they are, from the spot they started
/// on, not from the top, and their legs shake their shoulders off - what walking has them do, kept in step.
/// </summary>
public sealed class PlayerFigure
{
    private const string ModelPath = "res://models/player.gltf";

    /// <summary>
    /// How fast they walk, run and crouch. The feet stay with the ground; this plays the clip back as lazy
    /// as the ground reads best, so it's matched once, against the stills on level ground - those at their
    /// third second - not eyeballed. The clips mostly match: 2.78, 5.56, 1.39.
    /// </summary>
    private const float WalkSpeed = 2.78f;
    private const float StrollSpeed = 1.2f;   // The still walking less heeled over than walking - `Stroll`.
    private const float RunSpeed = 5.56f;
    private const float CrouchSpeed = 1.39f;

    /// <summary>
    /// How far a strike's start is cut off for the backlog's head in it. IDS.md moves it with the cid's mean
    /// age for a real one, since its few kill the real recorded lead: a second is too much behind the screen
    /// for it, and crops into the swing.
    /// </summary>
    public const double Lead = 0.12;

    /// <summary>What the sleeping stand still in - their bodies there - as does one pulled off by its feet.</summary>
    public const string RestPose = "Rest";

    /// <summary>
    /// What the unconscious sit still in, where they fell - the card and the target arrow's - a branch of
    /// their own not for which they wouldn't have taken the blows: that's the one thing the robbery costs
    /// them that a no is worth having badly.
    /// </summary>
    public const string RelaxedPose = "Relaxed";

    /// <summary>How long, in seconds, a carrying pose takes to ease fully in or out.</summary>
    private const float CarryEase = 0.25f;

    /// <summary>How far off the lashes are still drawn.</summary>
    private const float LashesRange = 12f;

    private static PackedScene? _scene;

    /// <summary>How their legs walk: `Walk`, or `CrouchWalk` when they're crouched.</summary>
    private readonly AnimationPlayer? _moves;
    private readonly Skeleton3D? _skeleton;
    private readonly BoneAttachment3D? _hand;
    private Grip _grip = Grip.One;
    private bool _holding;

    /// <summary>How long the current step's been showing, for easing it in.</summary>
    private double _moveFor;

    /// <summary>How long they've been where they are on, for what's overlaid.</summary>
    private double _clock;

    /// <summary>How long their feet have been off the ground, lifted or dropped without.</summary>
    private double _airborne;

    /// <summary>The deepest drop since their feet left the ground, which tells a land's weight.</summary>
    private float _fallSpeed;

    /// <summary>How long the last landed gap between a strike attempt and the one before it was.</summary>
    private double _pace;

    /// <summary>How far a one-off may move their legs: all the way standing still, none while they move.</summary>
    private float _legsStill = 1f;

    /// <summary>The loop as it is, and when it started, for what wasn't told to have started apart.</summary>
    private string _move = "";

    /// <summary>How far what the player's holding raised each bone, apiece, kept up change of step at that.</summary>
    private readonly Dictionary<string, float> _carrying = CarryShares.Keys.ToDictionary(pose => pose, _ => 0f);
    private readonly List<string> _carryOrder = CarryShares.Keys.ToList();

    /// <summary>
    /// The hand's descent into what this grip carries, apiece, as the per-bone shares are: what it's carried
    /// in one hand up to the chest stops at the upper arm, what it cradles rides both.
    /// </summary>
    private static readonly Dictionary<string, float[]> CarryShares = new()
    {
        ["Carry"] = [0.5f, 0.55f, 0.8f, 1],
        ["CarryShoulder"] = [0.9f, 0.95f, 1, 1],
        ["CarryCrouch"] = [0.6f, 0.75f, 0.9f, 1],
    };

    /// <summary>The bones they run over, in a carrying pose's order.</summary>
    private static readonly HashSet<string> Legs = ["Root", "pelvis", "thigh_l", "calf_l", "foot_l", "ball_l", "thigh_r", "calf_r", "foot_r", "ball_r"];

    private static readonly string[] CarryBones = ["clavicle_r", "upperarm_r", "lowerarm_r", "hand_r"];

    private readonly List<Overlaid> _actions = [];

    /// <summary>
    /// The model loaded under a node of its own, its meshes kept by name (the separate arms dropped), its
    /// animations driven by hand, and a hold on the right hand's `Held.R` bone where the model has one.
    /// </summary>
    public PlayerFigure()
    {
        Root = new Node3D { Name = "Figure" };
        var model = Instantiate();
        if (model == null)
        {
            // Without the model the figure stays an empty node. `_moves` and `_skeleton` are null,
            // and every animating method returns early.
            return;
        }
        Root.AddChild(model);
        var skeleton = Skeleton(model);
        var moves = Moves(model);
        _skeleton = skeleton;
        _moves = moves;
        // The meshes are listed first because the `Arms` mesh is freed while they're walked. Kept
        // meshes are keyed by node name, so for a repeated name only the last is kept.
        foreach (var mesh in Meshes(model).ToList())
        {
            if (mesh.Name == "Arms")
            {
                mesh.GetParent().RemoveChild(mesh);
                mesh.Free();
            }
            else
            {
                _meshes[mesh.Name] = mesh;
                // The imported mesh is kept so `Wear` can restore it after swapping in a trimmed
                // copy.
                _own[mesh.Name] = mesh.Mesh;
            }
        }
        if (_moves != null)
        {
            // In manual mode the clip stays put until `Advance` is called. The mixer therefore
            // writes the bones at a known point in `Animate` and `Show`, and the carry, one-off
            // and hand layers laid after it build on that pose.
            _moves.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
        }
        if (_skeleton?.FindBone("Held.R") >= 0)
        {
            _hand = new BoneAttachment3D { Name = "HeldR", BoneName = "Held.R" };
            _skeleton.AddChild(_hand);
        }
    }

    /// <summary>The figure's own node, with the model under it.</summary>
    public Node3D Root { get; }

    /// <summary>
    /// A mesh's name without its `_LOD` digit at the end - the name its levels of detail share.
    /// </summary>
    private static string Unlodded(string name) =>
        name.Length > 5 && name[^5..^1] == "_LOD" && char.IsAsciiDigit(name[^1]) ? name[..^5] : name;

    /// <summary>
    /// What's on them, hung where it reads: a slot's distance from the centre of what's there (`PlayerArmour`'s
    /// `Trim`) makes it the deepest armour on that mesh - the bodice the kilt's waist, the plate the mail's
    /// neck. The mesh is the piece's own tight copy, laid over the frame inside its margin; a mesh nothing
    /// here reaches is one to hide. The face's meshes take the model's own maps - what's worn isn't set in a
    /// world of baked light.
    /// </summary>
    public void Wear(GameClient client, IReadOnlyDictionary<string, string> worn)
    {
        // Old armour is freed on each call, so `worn` must list everything to be shown, not just a
        // change.
        foreach (var mesh in _armour.Values)
        {
            mesh.QueueFree();
        }
        _armour.Clear();

        var hides = new HashSet<string>();
        foreach (var (slot, item) in worn)
        {
            // Hiding applies even without a skeleton; only the armour meshes need one.
            hides.UnionWith(PlayerArmour.Hides(slot));
            if (_skeleton == null)
            {
                continue;
            }
            var source = PlayerArmour.SourceOf(slot);
            if (source != null && _meshes.TryGetValue(source, out var under) &&
                PlayerArmour.Wear(slot, under, _skeleton, ItemIcon.ColorOf(client, item), ItemIcon.IsMetal(client, item))
                    is { } mesh)
            {
                _skeleton.AddChild(mesh);
                _armour[slot] = mesh;
            }
        }
        // Only the first worn slot with a trim, in the dictionary's order, cuts the hair and
        // brows.
        var trim = worn.Keys.Select(slot => (slot, (Func<Vector3, float>?)PlayerArmour.Trim(slot))).FirstOrDefault(t => t.Item2 != null);
        foreach (var (name, mesh) in _meshes)
        {
            // `Hair_LOD1` and `Hair` both come to `Hair`, so hiding and trimming reach every
            // level.
            var family = Unlodded(name);
            mesh.Visible = !hides.Contains(family);
            if ((family == "Hair" || family == "Brows") && _own.TryGetValue(name, out var own))
            {
                // `_own` holds the imported mesh, so with no trim the hair and brows get their
                // uncut shape back.
                mesh.Mesh = trim.Item2 != null ? PlayerArmour.Trimming(own, trim.slot, trim.Item2) : own;
            }
        }
    }

    /// <summary>The model's own meshes, which can be taken off and put back on again, by what's worn over them.</summary>
    private readonly Dictionary<string, MeshInstance3D> _meshes = [];
    private readonly Dictionary<string, Mesh> _own = [];

    /// <summary>What's worn over the body, each on its own cut-out copy of the mesh under it (`PlayerArmour`).</summary>
    private readonly Dictionary<string, MeshInstance3D> _armour = [];

    /// <summary>When, on their own clock, the last strike was asked for - the next one's gap is measured from it.</summary>
    private double _lastStrike = -10;

    /// <summary>
    /// Play a swing for the grip they hold, cut in so that its blow lands `lead` seconds on, and played
    /// faster when the strikes come quicker than the swing.
    /// </summary>
    public void Strike(double lead = Lead)
    {
        // While a pose is shown, no swing starts and the strike clock isn't touched.
        if (_moves == null || Showing != null)
        {
            return;
        }
        var gap = _clock - _lastStrike;
        // The gap is measured on `_clock`, which only advances through `Animate`, so skipped
        // frames don't count. `_lastStrike` starts at -10, so the first strike's gap is over 2 and
        // resets the pace. After that, each new gap is averaged with the pace: gaps of 0.8 then
        // 0.6 give a pace of 0.8, then 0.7.
        _lastStrike = _clock;
        // All's a clamp on whole seconds, so a rest between - or a caption's two - can't drag the gap out:
        // no attempt comes two seconds apart, and none lands later than it does either.
        _pace = gap > 2 ? 0 : _pace <= 0 ? gap : (_pace + gap) / 2;
        var swing = _grip == Grip.Two ? "SwingTwo" : _grip == Grip.Spear ? "Thrust" : "SwingOne";
        if (!_moves.HasAnimation(swing))
        {
            return;
        }
        var animation = _moves.GetAnimation(swing);
        // `_lastStrike` and `_pace` are already updated when the repeat check below drops a press,
        // so a dropped press still counts toward the pace. `Blows` must hold every swing name
        // chosen above, or this lookup throws.
        var parry = Blows[swing];

        // One still in flight serves the second: a player who presses again just after gets that one's
        // impact, not another from its own top.
        if (_actions.LastOrDefault() is { Ending: false } last && last.Animation == animation && last.Time < parry)
        {
            return;
        }

        // Played into the complex expectation, so the real head's attempt lands where the avoid just did.
        // Faster only, at a cap - the backlog's gap can exceed the mean lead, which must roughly hold, or
        // the attempt collides with its own avoid - and never slower, or one that came in apart would land
        // later than a real one is played.
        var speed = _pace > lead ? Math.Clamp((animation.Length - parry) / (_pace - lead), 1, 2.5) : 1;
        // The blow lands `lead` seconds after this call. Starting at parry − lead × speed and
        // playing at speed leaves lead × speed of clip before the blow, which takes `lead`
        // seconds. For example, a 1.2-second SwingOne (blow at 0.533) with pace 0.7 and lead 0.12
        // gives speed 0.667 / 0.58 ≈ 1.15 and a start at about 0.395. A start that would fall
        // before 0 is clamped there, and the blow then comes sooner than `lead`.
        Begin(animation, Math.Max(0, parry - lead * speed), speed);
    }

    /// <summary>A flinch from a hit, played over what they're doing, unless a pose is showing.</summary>
    public void Flinch()
    {
        if (_moves != null && Showing == null && _moves.HasAnimation("Hurt"))
        {
            Begin(_moves.GetAnimation("Hurt"), 0, 1);
        }
    }

    /// <summary>Start a one-off `from` seconds in at `rate`, the ones already playing told to fade out.</summary>
    private void Begin(Animation animation, double from, double rate)
    {
        foreach (var action in _actions)
        {
            // Every earlier one-off fades out over 0.1 s, so only the newest runs at full weight.
            action.Ending = true;
        }
        _actions.Add(new Overlaid(animation, from, rate));
    }

    /// <summary>How they swing, which puts them in what they're carrying: held in one hand, or two.</summary>
    public enum Grip
    {
        One,
        Two,
        /// <summary>
        /// Held out long - where what's carried reaches clear - and pushed forward: the spear, its shaft a
        /// `grip` further down a `spearhead` shape than the polearm's whole length. There's no standing
        /// overhand clip, so the two-handed one's used, thrusting the shaft home rather than cutting with
        /// it; the thrust's own shoulder turn is cut off the real backlog's heads the way the others'
        /// windups are, since there's nothing before the point for those to be seen coming in.
        /// </summary>
        Spear,
    }

    /// <summary>How an item is held, by what the items know of it.</summary>
    public static Grip GripFor(GameClient client, string item) => HeldReach.GripOf(client.Items, item) switch
    {
        HeldReach.Grip.Two => Grip.Two,
        HeldReach.Grip.Spear => Grip.Spear,
        _ => Grip.One,
    };

    public void Hold(Node3D? held, Grip grip = Grip.One)
    {
        var gripping = held != null;
        _grip = grip;
        _holding = gripping;
        // The grip and the holding flag are set first, so carry and hand poses follow even with no
        // hand bone. Without one, what was passed is freed, since the figure owns it after the
        // call.
        if (_hand == null)
        {
            held?.QueueFree();
            return;
        }

        foreach (var child in _hand.GetChildren())
        {
            // Frees whatever was held before; queued, so it goes at the end of the frame.
            child.QueueFree();
        }

        if (held != null)
        {
            PlaceInHand(held, grip);
            _hand.AddChild(held);
        }
    }

    /// <summary>
    /// Held like everything else is: turned a quarter about the hand's bone, then hung off it by how far the
    /// gripping hand reaches down the shaft - set for the two-handed and the spear grips, otherwise what's
    /// held says in its own `grip` meta.
    /// </summary>
    public static void PlaceInHand(Node3D held, Grip grip)
    {
        held.Rotation = new Vector3(0, -Mathf.Pi / 2, 0);
        var reach = grip switch
        {
            Grip.Two => 0.26f,
            Grip.Spear => 0.55f,
            _ => held.HasMeta("grip") ? held.GetMeta("grip").AsSingle() : 0.06f,
        };
        // The offset is scaled by the held node's own Y scale, so a spear at scale 2 hangs 1.1
        // below the bone.
        held.Position = new Vector3(0, -reach, 0) * held.Scale.Y;
    }

    /// <summary>
    /// What they're playing, as the driver last ran it - playing rather than what it decided, so that what
    /// stops mid-clip gets started again when whatever must calls for it. A named pose's name, the built-ins'
    /// own names otherwise - `Idle`, `Stroll`, `Walk`, `Run` - which is the code's word: every clip they may
    /// play is read by it or sent their way.
    /// </summary>
    public string? Showing { get; set; }

    /// <summary>
    /// Play a swing (or `Set` the arm how it sits between swings, as a custom pose wants: its name and,
    /// after an @, the second in the clip), or go where a step from a frame's walk says: a crouch's to one
    /// of its own two, the still or the walk, `Stroll`'s shallower speed for a slow walk, `Idle` to one,
    /// `Walk` or a run for a movement, `Jump` the moment a step's clearly up and `Fall` a little later in the
    /// air, `Land` on the ground again; `Hurt` where `Strike` can't be, since one's already going for its
    /// time at a time. A crouch's and run's heads are faster than the speed they mean, and the better took
    /// it there - they're not brought back down, a default build's matching them, and the legs shaking
    /// `Crouch_Limp`'s kind of thing off would read as their health rather than the cut of a walk at it.
    /// Asleep takes the world's word: neither the input's nor the walk's.
    /// </summary>
    public void Animate(double delta, Motion motion)
    {
        // Frames with no time are skipped entirely, so no clock, pose or fade advances on them.
        if (_moves == null || delta <= 0)
        {
            return;
        }
        _clock += delta;
        if (Showing != null)
        {
            Show(Showing, delta);
            // The posed ones set their own hand: a named pose's own shape - an open `HandEmpty_L`, a vaulted
            // one's - is left where it is, and the rest and the settled pose settle theirs by the floor.
            if (_move != RestPose && _move != RelaxedPose)
            {
                OpenHands();
            }
            return;
        }
        // A clip restarts only when the move changes or a looping clip has stopped. Otherwise the
        // same clip keeps running, and only its rate changes.
        var (move, rate, blend, seek) = Choose(delta, motion);
        // Played from where it already was when it's only switching walks - `Stroll`, `Walk` and a run walk
        // with the same legs, and a change of one mid-clip is a change of pace, not a stride start - and
        // eased in from the first frame - there's no pose out of the box to blend from, but a snap reads as one.
        if (move != _move || (!_moves.IsPlaying() && Loops(move)))
        {
            // The legs' stride moves at the pace they're played at, so a change of one to the other starts the
            // same stride out of them, where the new one's saying its own pace already lays its legs - a remap
            // would be a pointless skip.
            var phase = Strides(_move) && Strides(move) && _moves.CurrentAnimationLength > 0
                ? _moves.CurrentAnimationPosition / _moves.CurrentAnimationLength
                : 0;
            // Speed is passed as 1 because the chosen rate goes through `Advance(delta * rate)`
            // instead. A change between strides keeps the fraction of the cycle: Walk at 0.5 of
            // its length starts Run at 0.5 of Run's length. `seek` is used only when no phase
            // carries over.
            _moves.Play(move, blend, 1, false);
            Loop(move);
            if (phase > 0)
            {
                _moves.Seek(phase * _moves.CurrentAnimationLength, false, false);
            }
            else if (seek > 0)
            {
                _moves.Seek(seek, false, false);
            }
            _move = move;
            _moveFor = 0;
        }
        _moveFor += delta;
        // Play always, so every track's written: Godot keeps a track a mixer hasn't touched since the last
        // pose settled, which would strand a one-off's lift on the frame it ended.
        _moves.Advance(delta * rate);
        // Neither their own weight nor what they're carrying loads their legs, so what they're doing's kept
        // out of them a while after they stop - what `P_Idle_Off_to_On` plays over the still a player comes
        // to be.
        var stock = motion.Speed < 0.4f && motion.Grounded && !motion.Crouching && !motion.Asleep &&
            _move is "Idle" or "Land";
        // Eases at 5 per second, so a figure that has just stopped lets a one-off take its legs
        // fully after 0.2 s.
        _legsStill = Mathf.MoveToward(_legsStill, stock ? 1f : 0f, (float)delta * 5);
        // Asleep carried nothing in work's movement either: a round-down's carried doll still reaches their
        // hands, and the close put hers into them for the carry. `CarryEase` keeps a little of the easing
        // the legs' own settling keeps, bounding a clip change's out-box step to a real one's shake.
        Carry(motion.Asleep ? null : CarryPose(), (float)delta / CarryEase);
        Overlay(delta);
        OpenHands();
    }

    /// <summary>The ground whose speed still has them in a stride out of one, the change of pace not a new one.</summary>
    private static bool Strides(string move) => move is "Stroll" or "Walk" or "Run";

    /// <summary>What they're carrying and how it's held right now - null when the carry's not something for their legs.</summary>
    private string? CarryPose()
    {
        if (!_holding)
        {
            return null;
        }
        if (_move == "CrouchIdle" || _move == "CrouchWalk")
        {
            return "CarryCrouch";
        }
        return _grip == Grip.Two ? "CarryShoulder" : "Carry";
    }

    /// <summary>
    /// Each carry clip set over the loop by how much it's been asked to do this frame - raised a little
    /// either way, so starting a walk doesn't jump what's being held into place and setting one down doesn't
    /// drop it.
    /// </summary>
    private void Carry(string? pose, float step)
    {
        if (_skeleton == null || _moves == null)
        {
            return;
        }
        // What's asked for comes to the front, so that what a change sets down stays overlaid on top until
        // it's fully back down: each carry's own weight, so the one nobody asked for moves faster than version order.
        if (pose != null)
        {
            var order = _carryOrder;
            if (order[^1] != pose)
            {
                // The asked-for pose moves to the end of `_carryOrder`, so it's laid last and sits
                // on top while the others ease out beneath it.
                _carryOrder.Remove(pose);
                _carryOrder.Add(pose);
            }
        }
        foreach (var each in _carryOrder)
        {
            // Each pose's weight moves by `step` per frame, toward 1 if asked for and toward 0
            // otherwise. One at 0 is skipped.
            var weight = _carrying[each] = Mathf.MoveToward(_carrying[each], each == pose ? 1f : 0f, step);
            if (weight <= 0 || !_moves.HasAnimation(each))
            {
                continue;
            }
            LayCarry(_skeleton, _moves.GetAnimation(each), CarryShares[each], weight);
        }
    }

    /// <summary>Lay a carrying pose's clips over the skeleton in rest, each bone by its share of the weight - `OpenHand`, for the arms the carry's on.</summary>
    private static void LayCarry(Skeleton3D skeleton, Animation pose, float[] shares, float weight)
    {
        foreach (var each in TracksOf(pose, skeleton))
        {
            var stage = each.Bone < 0 ? -1 : Array.IndexOf(CarryBones, skeleton.GetBoneName(each.Bone));
            // All of what it's held flows out together, like an arm carrying it is what it is: the hand's in
            // its own hold.
            if (stage >= 0 && each.Kind == Animation.TrackType.Rotation3D)
            {
                // Shares follow `CarryBones`. At full weight, Carry turns the clavicle half the
                // way to the pose, the upper arm 0.55, the forearm 0.8 and the hand fully. Only
                // rotation tracks on those four bones are used, read at time 0.
                var share = shares[stage] * weight;
                skeleton.SetBonePoseRotation(each.Bone, skeleton.GetBonePoseRotation(each.Bone).Normalized()
                    .Slerp(pose.RotationTrackInterpolate(each.Index, 0).Normalized(), share));
            }
        }
    }

    /// <summary>
    /// Open the hand - settled across a chop's follow-through, which lets go of what the footage shows empty
    /// gesture with. Laid again every frame rather than once, since the clips playing write the hands too.
    /// </summary>
    private void OpenHands()
    {
        if (_skeleton == null || _moves == null)
        {
            return;
        }
        // Where nothing's in it, the right hand settles fully open.
        if (!_holding && _moves.HasAnimation("HandEmpty_R"))
        {
            OpenHand(_skeleton, _moves.GetAnimation("HandEmpty_R"), "_r");
        }
        // What's held two-handed takes the left hand too, so an empty left hand's only where nothing reaches it.
        if (_holding && _grip != Grip.One)
        {
            return;
        }
        if (_moves.HasAnimation("HandEmpty_L"))
        {
            OpenHand(_skeleton, _moves.GetAnimation("HandEmpty_L"), "_l");
        }
    }

    /// <summary>
    /// Lay a pose's finger tracks over a skeleton in rest, settled to the floor: `Held` doesn't forbid a hand
    /// from reaching past its floor - the bore drops hers under the doll, which reaches past its own - but an
    /// empty hand lying there in the shot's just there.
    /// </summary>
    public static void OpenHand(Skeleton3D skeleton, Animation pose, string side)
    {
        Lay(skeleton, pose, 0, 1,
            bone => bone.EndsWith(side, StringComparison.Ordinal) && (bone.StartsWith("thumb_", StringComparison.Ordinal) ||
                bone.StartsWith("index_", StringComparison.Ordinal) || bone.StartsWith("middle_", StringComparison.Ordinal) ||
                bone.StartsWith("ring_", StringComparison.Ordinal) || bone.StartsWith("pinky_", StringComparison.Ordinal)));
    }

    /// <summary>Lay a pose's whole bone rows over a skeleton in rest, blended part-way - `EaseTowards`, for one of its own size.</summary>
    public static void Lay(Skeleton3D skeleton, Animation pose, double time, float weight, Func<string, bool>? only = null)
    {
        foreach (var each in TracksOf(pose, skeleton))
        {
            if (each.Bone < 0 || (only != null && !only(skeleton.GetBoneName(each.Bone))))
            {
                continue;
            }
            if (each.Kind == Animation.TrackType.Rotation3D)
            {
                skeleton.SetBonePoseRotation(each.Bone, skeleton.GetBonePoseRotation(each.Bone).Normalized()
                    .Slerp(pose.RotationTrackInterpolate(each.Index, time).Normalized(), weight));
            }
            else
            {
                skeleton.SetBonePosePosition(each.Bone, skeleton.GetBonePosePosition(each.Bone)
                    .Lerp(pose.PositionTrackInterpolate(each.Index, time), weight));
            }
        }
    }

    /// <summary>
    /// The full clip as it is, and where on it they are now - a clip flinging its bones over a skeleton
    /// rest stays as much as the pose there does, which in a different pose is where the clip's changes its
    /// spreads stem different from, and a clip's a clip the moment it isn't looping: it runs out its length
    /// and its last bones hold. They're `Idle`'s loops, this game's body knows no others.
    /// </summary>
    private (string Move, float Rate, double Blend, double Seek) Choose(double delta, Motion motion)
    {
        if (motion.Asleep)
        {
            // Sleep clears the airborne time, so waking on the ground doesn't read as a landing.
            _airborne = 0;
            // They don't breathe asleep - but still a looping clip's pose out, walking `WarmUp`.
            return ("Asleep", 1, 0.4, 0);
        }
        if (!motion.Grounded)
        {
            _airborne += delta;
            // `Rise` is upward, so `-Rise` is the downward speed, and this keeps the fastest one
            // of the time in the air.
            _fallSpeed = Math.Max(_fallSpeed, -motion.Rise);
            // A step's upward speed says they're lifted rather than on a slope - a walk up one's modest, a
            // jump's clear of it.
            if (_move == "Jump" || (_airborne < 0.3 && motion.Rise > StrollSpeed))
            {
                // Jump is picked only in the first 0.3 s airborne, with an upward speed above 1.2
                // (the `StrollSpeed` value). It is then held until it has shown for 0.35 s, after
                // which Fall takes over. It enters 0.2 s into its clip.
                if (_move != "Jump" || _moveFor < 0.35)
                {
                    return ("Jump", 1, Lead, 0.2);
                }
            }
            if (_airborne > 0.18 || _move is "Jump" or "Fall")
            {
                // Short drops under 0.18 s that weren't a jump keep the ground move, so a small
                // step down doesn't flash Fall.
                return ("Fall", 1, 0.25, 0);
            }
        }
        else
        {
            // A drop they had to notice: set it down, then the legs easing back from it mid-clip. A lift is
            // always that much.
            if (_airborne > 0.3 && _fallSpeed > 2)
            {
                // Only a fall lasting over 0.3 s at a downward speed above 2 plays Land. Both
                // counters are cleared here because later frames on the ground go through the hold
                // below instead.
                _airborne = 0;
                _fallSpeed = 0;
                return ("Land", 1, 0.1, 0);
            }
            _airborne = 0;
            _fallSpeed = 0;
            // Land is held 0.25 s if they move on faster than 1.5, and 0.55 s otherwise. After
            // that the ground moves below take over.
            if (_move == "Land" && _moveFor < (motion.Speed > 1.5f ? 0.25 : 0.55))
            {
                return ("Land", 1, 0.1, 0);
            }
        }
        // Crouching's own pair, answering the same input with the same calls: a near-still's read off the
        // position's own change of it, like their upright ones, so `InputFigure`'s crouch reads the same as
        // `Player`'s.
        if (motion.Crouching)
        {
            // A crouch walk starts above 0.35 and holds down to 0.2. Its rate is speed over 1.39,
            // clamped to 0.5–1.8.
            return motion.Speed > (_move == "CrouchWalk" ? 0.2f : 0.35f)
                ? ("CrouchWalk", Math.Clamp(motion.Speed / CrouchSpeed, 0.5f, 1.8f), 0.25, 0)
                : ("CrouchIdle", 1, 0.3, 0);
        }
        // Out of Fall or Land the blend is 0.3 s rather than 0.25.
        var settle = _move is "Fall" or "Land" ? 0.3 : 0.25;
        // A run starts above 4.4 and holds down to 3.9, so a speed hovering near one threshold
        // doesn't flip clips every frame.
        if (motion.Speed > (_move == "Run" ? 3.9f : 4.4f))
        {
            // The rate is speed over 5.56, clamped to 0.6–1.5, so a speed of 4.4 plays at about
            // 0.79.
            return ("Run", Math.Clamp(motion.Speed / RunSpeed, 0.6f, 1.5f), settle, 0);
        }
        // The plodding-bore threshold, while `Stroll` is what a slow walk plays: the same walk, at a pace the
        // model's own run keeps around.
        var slow = _moves.HasAnimation("Stroll");
        // With a `Stroll` clip, a walk starts above 2.05 and, coming from a walk or run, holds
        // down to 1.75. Without one the threshold is 0, so any speed above 0 walks.
        if (motion.Speed > (slow ? (_move is "Walk" or "Run" ? 1.75f : 2.05f) : 0f))
        {
            // The rate is speed over 2.78, clamped to 0.45–1.6, so a speed of 2.0 plays at about
            // 0.72.
            return ("Walk", Math.Clamp(motion.Speed / WalkSpeed, 0.45f, 1.6f), settle, 0);
        }
        // `Stroll`'s own stride, a little quicker than his walking - so a plodding bore's shows one more.
        if (motion.Speed > (Strides(_move) ? CarryEase : 0.45f))
        {
            // Starting needs a speed above 0.45. Once in Stroll, Walk or Run they keep moving down
            // to 0.25, the value of `CarryEase`. Stroll's rate is speed over 1.2, clamped to
            // 0.45–1.75, so a speed of 1.0 plays at about 0.83.
            return slow ? ("Stroll", Math.Clamp(motion.Speed / StrollSpeed, 0.45f, 1.75f), settle, 0)
                : ("Walk", Math.Clamp(motion.Speed / WalkSpeed, 0.45f, 1.6f), settle, 0);
        }
        return ("Idle", 1, _move is "Fall" or "Land" ? 0.35 : 0.25, 0);
    }

    /// <summary>Whether a clip wraps as itself plays - the two kicks, and a land, sit where theirs leave them.</summary>
    private static bool Loops(string move) => move is "Idle" or "Walk" or "Fall" or "Stroll" or "Run" or "CrouchIdle" or "CrouchWalk";

    /// <summary>
    /// Each one-off playing over the figure by its age and how far in it falls off at the end - and over
    /// what of the frame's posing the strike left them, as at a human's.
    /// </summary>
    private void Overlay(double delta)
    {
        if (_skeleton == null || _actions.Count == 0)
        {
            return;
        }

        // Iterates a copy, since finished entries are removed from `_actions` inside the loop.
        foreach (var action in _actions.ToList())
        {
            action.Age += delta;
            action.Time += delta * action.Rate;
            var length = action.Animation.Length;
            // Two ramps are multiplied here. One rises over the first 0.1 s of age. The other
            // falls over the last 0.15 s of real time before the clip ends, which is 0.15 × rate
            // of clip time. At rate 2 with a 1.0-second clip, clip time 0.8 gives 0.2 / 0.3 ≈
            // 0.67. Age is never 0 here, since `Animate` skips frames with no time.
            var fade = Math.Min(1, action.Age / 0.1) * Math.Clamp((length - action.Time) / (0.15 * action.Rate), 0, 1);
            if (action.Ending)
            {
                action.Fade = Math.Max(0, action.Fade - delta / 0.1);
                fade *= action.Fade;
            }

            // A clip that has run out has weight 0 from the tail ramp, so it's dropped on the
            // frame it reaches its end. One told to end goes once its `Fade`, falling by 1 every
            // 0.1 s, reaches 0, even mid-clip.
            if (fade <= 0 && (action.Ending || action.Time >= length))
            {
                _actions.Remove(action);
                continue;
            }

            var when = Math.Min(action.Time, length);
            foreach (var each in TracksOf(action.Animation, _skeleton))
            {
                // Leg tracks are scaled by `_legsStill`, so a one-off moves the legs fully only
                // while they stand. Every other bone always takes the full weight.
                var weight = (float)fade * (each.Leg ? _legsStill : 1);
                if (weight <= 0 || each.Bone < 0)
                {
                    continue;
                }
                switch (each.Kind)
                {
                    case Animation.TrackType.Position3D:
                        _skeleton.SetBonePosePosition(each.Bone, _skeleton.GetBonePosePosition(each.Bone)
                            .Lerp(action.Animation.PositionTrackInterpolate(each.Index, when), weight));
                        break;
                    case Animation.TrackType.Rotation3D:
                        _skeleton.SetBonePoseRotation(each.Bone, _skeleton.GetBonePoseRotation(each.Bone).Normalized()
                            .Slerp(action.Animation.RotationTrackInterpolate(each.Index, when).Normalized(), weight));
                        break;
                }
            }
        }
    }

    /// <summary>An animation's bone position and rotation tracks, read once and kept.</summary>
    private static Track[] TracksOf(Animation animation, Skeleton3D skeleton)
    {
        // The cache is keyed by animation only, so bone indices come from the first skeleton that
        // asked. This holds only while every skeleton passed in has that same bone order.
        if (Tracks.TryGetValue(animation, out var known))
        {
            return known;
        }
        var tracks = new List<Track>();
        for (var index = 0; index < animation.GetTrackCount(); index++)
        {
            var kind = animation.TrackGetType(index);
            if (kind is Animation.TrackType.Position3D or Animation.TrackType.Rotation3D)
            {
                var path = animation.TrackGetPath(index);
                // A track path like `Skeleton3D:bone` names its bone after the colon. With no
                // name, `FindBone("")` gives -1 and callers skip the track.
                var bone = path.GetSubNameCount() > 0 ? path.GetSubName(0).ToString() : "";
                tracks.Add(new Track(index, skeleton.FindBone(bone), kind, Legs.Contains(bone)));
            }
        }
        return Tracks[animation] = tracks.ToArray();
    }

    /// <summary>
    /// A named pose held still: the rest or the relaxed one set straight on the bones, a clip's pose played
    /// on its own - at the second after an @ where it names one - and a swing or a flinch laid over the still.
    /// </summary>
    private void Show(string shown, double delta)
    {
        var parts = shown.Split('@');
        var (name, at) = parts.Length == 2 &&
            double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var second)
            ? (parts[0], (double?)second)
            : (shown, (double?)null);
        if (name.Equals(RelaxedPose, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(RestPose, StringComparison.OrdinalIgnoreCase) || !_moves.HasAnimation(name))
        {
            // Any name that isn't a clip falls back to the rest pose.
            var pose = name.Equals(RelaxedPose, StringComparison.OrdinalIgnoreCase) ? RelaxedPose : RestPose;
            // Bones are reset and posed once, on entry. The mixer is stopped so nothing writes
            // over them while the pose holds.
            if (_move != pose)
            {
                _moves.Stop();
                _skeleton?.ResetBonePoses();
                if (pose == RelaxedPose && _skeleton != null)
                {
                    Relax(_skeleton);
                }
                _move = pose;
            }
            return;
        }
        // A swing or Hurt shown as a pose plays Idle underneath, frozen at its first frame, with
        // the blow laid over it at full weight.
        var blow = Blows.ContainsKey(name) || name == "Hurt";
        var under = blow ? "Idle" : name;
        if (_move != name)
        {
            _moves.Play(under, -1, 1, false);
            Loop(under);
            _move = name;
            _moveFor = 0;
        }
        _moveFor += delta;
        if (blow)
        {
            _moves.Seek(0, true);
        }
        else if (at is { } time)
        {
            // A time after the @ freezes the clip there, since seeking every frame keeps it from
            // advancing.
            _moves.Seek(time, true);
        }
        else
        {
            _moves.Advance(delta);
        }
        // A step of 1 snaps the carry fully in or out.
        Carry(CarryPose(), 1);
        if (blow && _skeleton != null)
        {
            var animation = _moves.GetAnimation(name);
            // Without a time the blow loops, at `_moveFor` modulo its length.
            Lay(_skeleton, animation, at ?? _moveFor % animation.Length, 1);
        }
    }

    /// <summary>The relaxed pose, from the rest one: arms hanging at the sides, fingers curled, legs eased in.</summary>
    private static void Relax(Skeleton3D skeleton)
    {
        // The right side is mirrored in X. This runs after `ResetBonePoses`, so each aim starts
        // from rest. The arm bones go upper, lower, then hand, since each aim reads its parent's
        // global pose.
        foreach (var (side, mirror) in new[] { ("l", 1f), ("r", -1f) })
        {
            Aim(skeleton, "upperarm_" + side, new Vector3(mirror * 0.17f, -1, -0.03f));
            Aim(skeleton, "lowerarm_" + side, new Vector3(mirror * 0.08f, -1, 0.17f));
            Aim(skeleton, "hand_" + side, new Vector3(mirror * 0.02f, -1, 0.1f));
            foreach (var (finger, curl) in new[] { ("index", 0.2f), ("middle", 0.28f), ("ring", 0.34f), ("pinky", 0.4f) })
            {
                for (var joint = 1; joint <= 3; joint++)
                {
                    var bone = skeleton.FindBone($"{finger}_0{joint}_{side}");
                    if (bone >= 0)
                    {
                        // First joints bend half as far: an index finger turns 0.1 rad at its
                        // first joint and 0.2 at the next two.
                        var bend = new Quaternion(Vector3.Right, curl * (joint > 1 ? 1f : 0.5f));
                        skeleton.SetBonePoseRotation(bone, skeleton.GetBonePoseRotation(bone) * bend);
                    }
                }
            }
            foreach (var (limb, lean) in new[] { ("thigh", 0.6f), ("calf", 0.6f), ("foot", 0.5f) })
            {
                var bone = skeleton.FindBone(limb + "_" + side);
                if (bone >= 0)
                {
                    // Each leg bone keeps its own direction with its sideways part scaled by 0.6
                    // or 0.5, which draws the legs in.
                    var way = skeleton.GetBoneGlobalPose(bone).Basis.Y.Normalized();
                    Aim(skeleton, limb + "_" + side, way with { X = way.X * lean });
                }
            }
        }
    }

    /// <summary>Turn a bone so that it points along `way`, in the skeleton's own space.</summary>
    private static void Aim(Skeleton3D skeleton, string name, Vector3 way)
    {
        var bone = skeleton.FindBone(name);
        if (bone < 0)
        {
            return;
        }
        var basis = skeleton.GetBoneGlobalPose(bone).Basis;
        // Treats the bone's Y axis as where it points. The arc from it to `way` is applied in
        // skeleton space, then expressed relative to the parent so it can be set as the bone's
        // local pose.
        var aimed = new Basis(new Quaternion(basis.Y.Normalized(), way.Normalized())) * basis;
        var parent = skeleton.GetBoneParent(bone);
        var above = parent >= 0 ? skeleton.GetBoneGlobalPose(parent).Basis : Basis.Identity;
        skeleton.SetBonePoseRotation(bone, (above.Inverse() * aimed).GetRotationQuaternion());
    }

    /// <summary>Set a looping move's clip to wrap.</summary>
    private void Loop(string move)
    {
        if (_moves.HasAnimation(move) && Loops(move))
        {
            _moves.GetAnimation(move).LoopMode = Animation.LoopModeEnum.Linear;
        }
    }

    /// <summary>A copy of the player's model, its meshes dressed - null if the model didn't load.</summary>
    public static Node3D? Instantiate()
    {
        if (_scene == null)
        {
            _scene = ResourceLoader.Load<PackedScene>(ModelPath, null, ResourceLoader.CacheMode.Reuse);
            // A failed load leaves `_scene` null, so the next call tries again and reports again.
            if (_scene == null)
            {
                GD.PushError("The player's model (res://models/player.gltf) didn't load.");
                return null;
            }
        }
        var model = _scene.Instantiate<Node3D>();
        foreach (var mesh in Meshes(model))
        {
            Dress(mesh);
        }
        return model;
    }

    public static IEnumerable<MeshInstance3D> Meshes(Node model) =>
        model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>();

    public static Skeleton3D? Skeleton(Node model) =>
        model.FindChildren("*", "Skeleton3D", true, false).OfType<Skeleton3D>().FirstOrDefault();

    public static AnimationPlayer? Moves(Node model) =>
        model.FindChildren("*", "AnimationPlayer", true, false).OfType<AnimationPlayer>().FirstOrDefault();

    /// <summary>
    /// A mesh's own looks in place of the imported ones, and for the strand meshes - hair, beard, brows and
    /// lashes - their share of shine, no shadow, and the distances each level of detail shows at.
    /// </summary>
    public static void Dress(MeshInstance3D mesh)
    {
        for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
        {
            var imported = mesh.Mesh.SurfaceGetMaterial(surface);
            if (imported != null && Look(imported) is { } look)
            {
                mesh.SetSurfaceOverrideMaterial(surface, look);
            }
        }
        var name = mesh.Name.ToString();
        var family = Unlodded(name);
        if (StrandShares.TryGetValue(family, out var share))
        {
            // A large LOD bias keeps the renderer's automatic simplification off these meshes, so
            // their levels switch only by the visibility ranges below.
            mesh.LodBias = 100;
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            mesh.SetInstanceShaderParameter("share", share);
            // The digit after `_LOD` picks the level. Hair_LOD2 is level 2, shown from 12 to 30
            // with margins of 1 and 2. Level 0 ends at 4, and level 3 has no end. A digit above 3
            // would index past `Ranges`.
            var level = name == family ? 0 : name[^1] - '0';
            if (family == "Lashes")
            {
                // Lashes have no levels; they stop drawing past 12 with a 1-unit fade.
                mesh.VisibilityRangeEnd = LashesRange;
                mesh.VisibilityRangeEndMargin = RangeFades[1];
            }
            else
            {
                if (level > 0)
                {
                    mesh.VisibilityRangeBegin = Ranges[level - 1];
                    mesh.VisibilityRangeBeginMargin = RangeFades[level - 1];
                }
                if (level < Ranges.Length)
                {
                    mesh.VisibilityRangeEnd = Ranges[level];
                    mesh.VisibilityRangeEndMargin = RangeFades[level];
                }
            }
            mesh.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
            return;
        }
        if (name is "EyeL" or "EyeR" or "CorneaL" or "CorneaR")
        {
            mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            mesh.LodBias = 100;
        }
    }

    /// <summary>The look for an imported material, by its name, made once and shared - null to keep the imported one.</summary>
    private static Material? Look(Material imported)
    {
        var name = imported.ResourceName;
        if (Looks.TryGetValue(name, out var known))
        {
            return known;
        }
        Material? look = name switch
        {
            "Hair" => Hair(imported),
            "Eye" => Eye(imported),
            "Cornea" => Cornea(),
            "Skin" or "Braces" or "Shirt" or "Boots" or "Trousers" => Baked(imported),
            _ => null,
        };
        // Only made looks are cached, so a name with no look is resolved again each time. Cached
        // looks are shared by every figure, so a parameter set on one changes all of them.
        if (look != null)
        {
            Looks[name] = look;
        }
        return look;
    }

    /// <summary>A copy of the imported material, its roughness map's red channel also used for ambient occlusion.</summary>
    private static Material Baked(Material imported)
    {
        if (imported is not StandardMaterial3D standard)
        {
            // A material that isn't a `StandardMaterial3D` comes back as it is, and is cached as
            // such.
            return imported;
        }
        var baked = (StandardMaterial3D)standard.Duplicate();
        if (standard.RoughnessTexture is { } roughness)
        {
            baked.AOEnabled = true;
            baked.AOTexture = roughness;
            baked.AOTextureChannel = BaseMaterial3D.TextureChannel.Red;
        }
        return baked;
    }

    /// <summary>The eye: its iris map, without a shine of its own - the cornea over it has that.</summary>
    private static Material Eye(Material imported)
    {
        var material = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code =
                    """
                    shader_type spatial;

                    uniform sampler2D iris : source_color, filter_linear_mipmap_anisotropic;

                    void fragment() {
                        ALBEDO = texture(iris, UV).rgb;
                        ROUGHNESS = 0.5;
                        SPECULAR = 0.0;
                        AO = 0.5;
                        AO_LIGHT_AFFECT = 0.0;
                    }
                    """,
            },
        };
        if (imported is BaseMaterial3D { AlbedoTexture: { } iris })
        {
            material.SetShaderParameter("iris", iris);
        }
        return material;
    }

    /// <summary>The cornea: nothing but a sharp glint of the light, added over the eye.</summary>
    private static ShaderMaterial Cornea() => new()
    {
        Shader = new Shader
        {
            Code =
                """
                shader_type spatial;
                render_mode blend_add, depth_draw_never, cull_back, fog_disabled;

                void fragment() {
                    ALBEDO = vec3(0.0);
                    SPECULAR = 0.0;
                    ROUGHNESS = 1.0;
                }

                void light() {
                    vec3 h = normalize(LIGHT + VIEW);
                    float glint = min(pow(clamp(dot(NORMAL, h), 0.0, 1.0), 900.0) * 3.0, 1.0);
                    // At most 2.2 under the stills' sun of 4.2.
                    SPECULAR_LIGHT += vec3(1.0, 0.98, 0.95) * glint * (2.2 / 4.2) * ATTENUATION * LIGHT_COLOR;
                }
                """,
        },
    };

    /// <summary>The hair: a cut-out core pass, then the soft fringe drawn after it, both off the imported atlas.</summary>
    private static ShaderMaterial Hair(Material imported)
    {
        var core = new ShaderMaterial { Shader = EdgeForms.Cutout(HairCode.Replace("PASS", "#define CORE")) };
        var fringe = new ShaderMaterial { Shader = new Shader { Code = HairCode.Replace("PASS", "#define FRINGE") } };
        core.NextPass = fringe;
        foreach (var pass in new[] { core, fringe })
        {
            if (imported is BaseMaterial3D source)
            {
                pass.SetShaderParameter("atlas", source.AlbedoTexture);
                pass.SetShaderParameter("atlas_normal", source.NormalTexture);
            }
        }
        return core;
    }

    /// <summary>
    /// A one-off pasted over the player by its age and how far in it falls off of what its legs carry, at a
    /// human's - `Fade` the weight it's down to when it's told to end.
    /// </summary>
    private sealed class Overlaid(Animation animation, double from, double rate)
    {
        public Animation Animation { get; } = animation;
        /// <summary>
        /// `Time` is clip time, advanced at `Rate`. `Age` is real time since the one-off started,
        /// and drives the fade-in.
        /// </summary>
        public double Time { get; set; } = from;
        public double Rate { get; } = rate;
        public double Age { get; set; }
        public bool Ending { get; set; }
        public double Fade { get; set; } = 1;
    }

    /// <summary>
    /// A track's index, the bone it moves, the track's kind and whether its bone's a leg's - all already
    /// resolved once, whose tracks always address the skeleton's own bones by name, for what `TracksOf`
    /// hands every poll so the per-bone ones read `Skeleton3D`'s arrays directly; `Leg` the kind of weight
    /// a still body's carried as held - their legs at ease, their arms in their gesture.
    /// </summary>
    private readonly record struct Track(int Index, int Bone, Animation.TrackType Kind, bool Leg);

    /// <summary>The position's own change of itself since the last reading - `Player.StepBy`'s.</summary>
    public readonly record struct Motion(float Speed, float Rise = 0, bool Grounded = true, bool Crouching = false, bool Asleep = false);

    /// <summary>Strike-attempt animations and how long into each one's swing the blow lands.</summary>
    private static readonly Dictionary<string, double> Blows = new()
    {
        ["SwingOne"] = 0.533,
        ["SwingTwo"] = 0.600,
        ["Thrust"] = 0.5,
    };

    private static readonly float[] Ranges = [4, 12, 30];
    private static readonly float[] RangeFades = [0.4f, 1, 2];

    /// <summary>
    /// What's there beside the subdivision model's own detail - the brows and lashes the strand model adds,
    /// and a beard its head has none of - by what share of the card's light each has, read off the maps
    /// themselves the day: `StrandShader`'s constants.
    /// </summary>
    private static readonly Dictionary<string, float> StrandShares = new()
    {
        ["Hair"] = 1,
        ["Beard"] = 0.6f,
        ["Brows"] = 0.5f,
        ["Lashes"] = 0.2f,
    };

    /// <summary>The looks made so far, by the imported material's name.</summary>
    private static readonly Dictionary<string, Material> Looks = [];

    /// <summary>Each animation's tracks, as `TracksOf` read them.</summary>
    private static readonly Dictionary<Animation, Track[]> Tracks = [];

    /// <summary>The shader the hair card's read with - see there.</summary>
    internal const string HairCode =
        """
        shader_type spatial;
        PASS
        #ifdef CORE
        render_mode cull_disabled;
        #else
        render_mode cull_disabled, blend_mix, depth_draw_never;
        #endif

        // Coverage from here up is the core's; the fringe draws below where the core's edge fades out.
        const float CUT = 0.5;
        const float FRINGE_BELOW = 0.75;

        uniform sampler2D atlas : source_color, filter_linear_mipmap_anisotropic;
        uniform sampler2D atlas_normal : hint_normal, filter_linear_mipmap_anisotropic;
        uniform float normal_depth = 0.8;
        // How much each of the atlas's smaller copies gains in coverage, from the one where a lock's strands
        // have merged (nearer, the fine single hairs of the brows and lashes are as sparse as they're drawn).
        uniform float far_coverage = 0.15;
        uniform float far_from_mip = 5.0;
        global uniform vec3 sky_sheen;
        instance uniform float share = 1.0;

        const vec3 LUMA = vec3(0.2126, 0.7152, 0.0722);

        varying vec3 strand;
        varying vec3 skin;
        varying vec3 base;
        varying float glow;
        varying float pale;

        float hash(vec2 p) {
            return fract(sin(dot(p, vec2(127.1, 311.7))) * 43758.5453);
        }

        vec3 noise3(vec2 p) {
            vec2 i = floor(p);
            vec2 f = fract(p);
            f = f * f * (3.0 - 2.0 * f);
            vec3 a = vec3(hash(i), hash(i + 17.31), hash(i + 41.97));
            vec3 b = vec3(hash(i + vec2(1.0, 0.0)), hash(i + vec2(18.31, 17.31)), hash(i + vec2(42.97, 41.97)));
            vec3 c = vec3(hash(i + vec2(0.0, 1.0)), hash(i + vec2(17.31, 18.31)), hash(i + vec2(41.97, 42.97)));
            vec3 d = vec3(hash(i + 1.0), hash(i + 18.31), hash(i + 42.97));
            return mix(mix(a, b, f.x), mix(c, d, f.x), f.y);
        }

        // The light along a strand: square to the half-way line, shifted toward its root or tip.
        float lobe(vec3 along, vec3 normal, float shift, float power, vec3 half_way) {
            float d = dot(normalize(along + normal * shift), half_way);
            return pow(sqrt(clamp(1.0 - d * d, 0.0, 1.0)), power);
        }

        void fragment() {
            vec4 picture = texture(atlas, UV);
            vec2 size = vec2(textureSize(atlas, 0));
            vec2 ddx = dFdx(UV * size);
            vec2 ddy = dFdy(UV * size);
            float mip = max(0.0, 0.5 * log2(max(dot(ddx, ddx), dot(ddy, ddy))));
            // The card's own face (the normals it carries are the head's), and how square to the eye it is.
            vec3 face = normalize(cross(dFdx(VERTEX), dFdy(VERTEX)));
            float coverage = clamp(picture.a * (1.0 + far_coverage * max(0.0, mip - far_from_mip)), 0.0, 1.0) * smoothstep(0.08, 0.34, abs(dot(face, VIEW)));
        #ifdef CORE
            ALPHA = coverage;
            ALPHA_SCISSOR_THRESHOLD = CUT;
            ALPHA_ANTIALIASING_EDGE = 0.25;
            ALPHA_TEXTURE_COORDINATE = UV * size;
        #else
            if (coverage >= FRINGE_BELOW || coverage < 0.004) {
                discard;
            }
            ALPHA = coverage;
        #endif

            base = picture.rgb * COLOR.rgb;
            ALBEDO = base;
            SPECULAR = 0.0;
            ROUGHNESS = 0.6;
            // Shaded as the head under it is, from either side of the card.
            skin = FRONT_FACING ? NORMAL : -NORMAL;
            NORMAL = skin;
            NORMAL_MAP = texture(atlas_normal, UV).rgb;
            NORMAL_MAP_DEPTH = normal_depth;

            // The strand's way from root to tip: up the atlas, against v. The binormal mostly runs along v; where a
            // card's turned over it runs against it, so its sign is taken from how v itself runs across the card.
            vec3 b = normalize(BINORMAL);
            vec3 across = dFdy(VERTEX) * dFdx(UV.x) - dFdx(VERTEX) * dFdy(UV.x);
            float det = dFdx(UV.x) * dFdy(UV.y) - dFdx(UV.y) * dFdy(UV.x);
            float way = dot(b, across) * det < 0.0 ? 1.0 : -1.0;
            strand = normalize(way * b + (noise3(UV * vec2(680.0, 200.0) + COLOR.r * 61.0) - 0.5) * 0.4 * 0.22);

            // Only the lighter strands shine, by the card's share (none on the solid pieces' tiles).
            bool solid = UV.x > 0.9214 && UV.x < 0.9380 && UV.y > 0.2495 && UV.y < 0.5005;
            float own = solid ? 0.0 : share;
            float lum = dot(base, LUMA);
            glow = clamp((lum / 0.035 - 0.45) * 1.8, 0.0, 1.5) * own;
            pale = smoothstep(0.5, 0.9, own);

            // The sky's sheen: a strand mirrors a ring of directions round itself (as far from its line as the eye
            // is, on the other side); the sheen is the share of that ring that's sky.
            vec3 up = normalize((VIEW_MATRIX * vec4(0.0, 1.0, 0.0, 0.0)).xyz);
            float tv = dot(strand, VIEW);
            float tz = dot(strand, up);
            float ring = clamp(-tv * tz / (sqrt(max(1.0 - tv * tv, 0.0)) * sqrt(max(1.0 - tz * tz, 0.0)) + 1e-4), -1.0, 1.0);
            float overhead = smoothstep(-0.5, 0.9, dot(skin, up));
            vec3 sheen = base / (lum + 0.004) * 0.6 + 0.4;
            EMISSION = sky_sheen * 0.45 * sheen * (acos(-ring) / PI) * 0.06 * overhead * glow;
        }

        void light() {
            DIFFUSE_LIGHT += max(dot(NORMAL, LIGHT), 0.0) * ATTENUATION * LIGHT_COLOR / PI;
            if (glow > 0.0) {
                vec3 h = normalize(LIGHT + VIEW);
                float lit = smoothstep(-0.15, 0.40, dot(skin, LIGHT));
                vec3 shine = vec3(1.0, 0.95, 0.88) * (lobe(strand, NORMAL, -0.10, 22.0, h) * 0.16 * pale)
                    + base * (lobe(strand, NORMAL, 0.20, 7.0, h) * 1.6);
                // As bright against the hair's own light as under the stills' sun of 4.2.
                SPECULAR_LIGHT += shine * (lit * glow / 4.2) * ATTENUATION * LIGHT_COLOR;
            }
        }
        """;
}

/// <summary>The one-handed grip under the name Projectile, as a property so the grip keeps its one name.</summary>
public static class GripNames
{
    extension(PlayerFigure.Grip)
    {
        // `Projectile` is `One` itself, not a value of its own, so switches and comparisons on
        // `Grip` treat it as `One`.
        public static PlayerFigure.Grip Projectile => PlayerFigure.Grip.One;
    }
}
