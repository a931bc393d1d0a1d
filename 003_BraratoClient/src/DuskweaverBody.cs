using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Brarato.Core.Players;

namespace Brarato.Client;

/// <summary>The duskweaver — a spider, loaded from a glTF: her coat groomed into fur, her eyes shining through a
/// shader of their own, the rest in plain materials; looping moves, a held strike, a death, and blinking lids
/// with a glow at each.</summary>
internal sealed class DuskweaverBody : CreatureBody
{
    private const string ModelPath = "res://models/duskweaver.gltf";

    private static PackedScene _scene;
    private static ShellFur.Coat _coat;

    private const float WalkSpeed = 1.8f, RunSpeed = 11f, ClimbSpeed = 1.5f;
    /// <summary>Where in the strike the bite lands.</summary>
    private const double BiteAt = 55d / 100;
    /// <summary>Where the hold begins; from here the strike cycles until it no longer is.</summary>
    private const double HoldFrom = 60d / 100;
    /// <summary>Where a fresh strike begins.</summary>
    private const double StrikeFrom = 0.30000000000000004;
    private const double HoldsSeconds = 1.5d;
    private const float IdleShine = 0.4f, WatchShine = 1.1f;
    private const float IdleHalo = 0.12f, WatchHalo = 0.6f;
    private const float LidClosed = 0.7f;
    private static GradientTexture2D _haloTexture;
    private readonly AnimationPlayer _moves;
    private readonly Skeleton3D _skeleton;
    private readonly StandardMaterial3D _halo;
    private float _speed, _rising, _stare;
    private double _spell;
    private bool _restless;
    private bool _flinch, _dead;
    /// <summary>Whether the last frame was in a strike — a fresh one begins partway in, and one still going on
    /// is carried through rather than restarted.</summary>
    private bool _wasStriking;
    private Vector3? _lastAt;

    /// <summary>What's playing.</summary>
    private string _move = "";
    /// <summary>
    /// Infinite until the first strike, so no hold is running before one.
    /// </summary>
    private double _sinceBite = double.PositiveInfinity;
    /// <summary>The next blink — somewhere between one and four seconds off at first.</summary>
    private double _nextBlink = 1f + GD.Randf() * 3f;
    private double _blinkLeft, _blinkLength = 1.0d;

    /// <summary>The coat surfaces, found by their material's name, which take the coat's material for the
    /// distance each frame.</summary>
    private readonly List<(MeshInstance3D Into, int Surface)> _furred = [];
    /// <summary>The meshes with an eye surface, whose shine is set each frame.</summary>
    private readonly List<MeshInstance3D> _eyes = [];
    /// <summary>The lid bones, by their names.</summary>
    private readonly List<int> _lids = [];
    private readonly Random _random = new();
    /// <summary>The eye's shader: the iris texture, glossy, with a shine out through the pupil and faintly
    /// through the iris, strongest seen face on, set per instance.</summary>
    private const string EyeSource =
        """
        shader_type spatial;

        uniform sampler2D iris : source_color, filter_linear_mipmap;
        uniform vec3 shine_colour : source_color = vec3(0.706, 0.8, 0.227);
        instance uniform float shine = 0.4;

        void fragment() {
            vec3 c = texture(iris, UV).rgb;
            ALBEDO = c;
            ROUGHNESS = 0.05;
            SPECULAR = 0.7;
            CLEARCOAT = 1.0;
            CLEARCOAT_ROUGHNESS = 0.03;
            // The shine comes back off the eye's lining, out through the pupil and faintly through the iris,
            // strongest seen face on.
            float pupil = 1.0 - smoothstep(0.004, 0.03, dot(c, vec3(0.2126, 0.7152, 0.0722)));
            float facing = clamp(dot(NORMAL, VIEW), 0.0, 1.0);
            EMISSION = shine_colour * shine * (pupil + 0.12 * (1.0 - pupil)) * (0.3 + 0.7 * facing * facing);
        }
        """;
    private static readonly Color Shine = new("#B4CC3A");
    private static ShaderMaterial _eye;

    public DuskweaverBody(CreatureLook look)
    {
        // The halo is made before the load check, because Eyes writes to it every frame even when
        // the model never loaded.
        _halo = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            AlbedoTexture = _haloTexture ??= HaloTexture(),
            AlbedoColor = Shine with { A = IdleHalo }
        };
        if (_scene is null)
        {
            _scene = ResourceLoader.Load<PackedScene>(ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
            // A failed load leaves _scene null so the next body tries again. This body has no
            // moves, skeleton or coat, which Animate checks for.
            if (_scene is null)
            {
                GD.PushError($"The duskweaver's model ({ModelPath}) didn't load.");
                return;
            }
        }
        _coat ??= new ShellFur.Coat(new (string, Variant)[]
        {
            ("groomed", true),
            ("strands_per_m", 480f),
            ("locks_per_m", 46f),
            ("lock_lengths", 4f),
            ("matting", 0.55f),
            ("depth_share", 0.5f),
            ("lie", 0.85f),
            ("under_colour", new Color(0.19f, 0.17f, 0.21f, 1f)),
            ("skin_colour", new Color(0.05f, 0.045f, 0.05f, 1f))
        });

        var body = _scene.Instantiate<Node3D>();
        Body.AddChild(body);
        // The coat is groomed and furred, the eyes take the shining shader, every other material its plain copy.
        foreach (var node in body.FindChildren("*", "MeshInstance3D", recursive: true, owned: false)
                     .OfType<MeshInstance3D>())
        {
            if (node.Mesh is not ArrayMesh shape) continue;
            // The index is found on the imported mesh. The loop below reads node.Mesh, which may
            // by then be the groomed one.
            var coat = Enumerable.Range(0, shape.GetSurfaceCount())
                .FirstOrDefault(s => shape.SurfaceGetMaterial(s)?.ResourceName == "Coat", -1);
            if (coat >= 0) node.Mesh = ShellFur.Groomed(shape, coat);
            for (var surface = 0; surface < node.Mesh.GetSurfaceCount(); surface++)
            {
                var material = node.Mesh.SurfaceGetMaterial(surface);
                switch (material?.ResourceName)
                {
                    case "Coat":
                        node.SetSurfaceOverrideMaterial(surface, _coat.Far);
                        _furred.Add((node, surface));
                        break;
                    case "Eye":
                        node.SetSurfaceOverrideMaterial(surface, Eye(material));
                        node.SetInstanceShaderParameter("shine", IdleShine);
                        _eyes.Add(node);
                        break;
                    case { } name:
                        node.SetSurfaceOverrideMaterial(surface, Plain(name, material));
                        break;
                }
            }
        }

        _skeleton = body.FindChildren("*", "Skeleton3D", recursive: true, owned: false)
            .OfType<Skeleton3D>().FirstOrDefault();
        _moves = body.FindChildren("*", "AnimationPlayer", recursive: true, owned: false)
            .OfType<AnimationPlayer>().FirstOrDefault();
        if (_moves is not null)
        {
            // In manual mode the player moves only through Advance and Seek. That is why every
            // path, dead or shown included, must call one of them each frame, and why rate is
            // applied by scaling delta.
            _moves.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
            foreach (var name in new[] { "Idle", "Idle2", "Watch", "Walk", "Run", "Climb", "Descend" })
                if (_moves.HasAnimation(name))
                    _moves.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;
        }
        if (_skeleton is not null)
        {
            _lids.AddRange(new[] { "Lid.L", "Lid.R" }.Select(_skeleton.FindBone).Where(bone => bone >= 0));
            Halos(_skeleton);
        }
    }

    public override void Flinch() => _flinch = true;

    /// <summary>Plays her death once through and stays there; false where the model has none.</summary>
    public override bool Die()
    {
        if (_moves is null || !_moves.HasAnimation("Death")) return false;
        _dead = true;
        _moves.Play("Death", customBlend: 0.15d);
        _move = "Death";
        return true;
    }

    public override void Animate(double delta, float speed, bool striking, bool watching)
    {
        // The coat material is picked by camera distance, the same for every furred surface.
        if (_coat is not null && Root.GetViewport()?.GetCamera3D() is { } eye)
        {
            var coat = _coat.At(eye.GlobalPosition.DistanceTo(Root.GlobalPosition));
            foreach (var (part, surface) in _furred)
                if (part.GetSurfaceOverrideMaterial(surface) != coat)
                    part.SetSurfaceOverrideMaterial(surface, coat); // only when it changes
        }
        // The eyes are tended before the check for moves, so they still shine and blink without an
        // animation player.
        Eyes(delta, watching && !_dead);
        if (_moves is null) return;
        if (_dead)
        {
            OpenLids();
            _moves.Advance(delta);
            Blink();
            return;
        }
        // A shown name that the model lacks makes Shown false, and the frame carries on as usual.
        if (Showing is { } shown && Shown(shown, delta)) return;

        var at = Root.GlobalPosition;
        // This is the vertical speed from the last frame's position: a rise of 0.05 over 0.02 s is
        // 2.5 m/s. It is zero on the first frame or when delta is zero.
        var climb = _lastAt is { } was && delta > 0 ? (float)((at.Y - was.Y) / delta) : 0f;
        _lastAt = at;
        // Speed counts the vertical part too, so only the level share drives walk and run. A speed
        // of 5 with a climb of 3 gives 4. The clamp keeps a climb faster than speed from taking
        // the root of a negative number.
        var glide = MathF.Sqrt(Math.Max(0f, speed * speed - climb * climb));
        _speed = Ease(_speed, glide, delta, 3f);
        _rising = Ease(_rising, climb, delta, 8f);
        _sinceBite = striking ? 0d : _sinceBite + delta;
        var start = striking && !_wasStriking;
        _wasStriking = striking;

        string next;
        var rate = 1f;
        // The bar is at least 1.2 and rises with the level pace. At a pace of 2 it is 3.
        if (Math.Abs(_rising) > Math.Max(1.2f, ClimbSpeed * _speed)) // climbing or descending
        {
            next = _rising > 0f ? "Climb" : "Descend";
            // Rising at 3 m/s plays the climb at 3 / 1.5 = 2 times, within 0.6 to 3.5.
            rate = Math.Clamp(Math.Abs(_rising) / ClimbSpeed, 0.6f, 3.5f);
        }
        else if (start || (_move == "Strike" && _sinceBite < HoldsSeconds)) next = "Strike";
        else if (_move == "Hurt" && _moves!.IsPlaying()) next = "Hurt";
        else if (_flinch && _speed < 3f) next = "Hurt";
        else if (_speed > (_move == "Run" ? 3.6f : 4.5f))
        {
            next = "Run";
            rate = Math.Clamp(_speed / RunSpeed, 0.45f, 1.4f);
        }
        else if (_speed > (_move == "Walk" ? 0.12f : 0.25f))
        {
            next = "Walk";
            rate = Math.Clamp(_speed / WalkSpeed, 0.5f, 2.4f);
        }
        else if (watching) next = "Watch";
        else
        {
            _spell -= delta;
            if (_spell <= 0d || _move is not ("Idle" or "Idle2"))
            {
                // A spell that ends while idling swaps Idle for Idle2 or back. Coming into idle
                // from any other move draws afresh, restless one time in three or so.
                _restless = _move is ("Idle" or "Idle2") ? !_restless : _random.NextDouble() < 0.35;
                // A restless spell lasts 4 to 8 s, a still one 5 to 14 s.
                _spell = _restless ? 4d + _random.NextDouble() * 4d : 5d + _random.NextDouble() * 9d;
            }
            next = _restless ? "Idle2" : "Idle";
        }
        // A flinch is spent on the frame after it, used or not. One that lands while faster than
        // 3, climbing or striking is dropped.
        _flinch = false;
        // A finished move, such as Hurt at its end, is started again or replaced, since it no
        // longer plays.
        if (next != _move || !_moves.IsPlaying())
        {
            _moves.Play(next, customBlend: next is "Strike" or "Hurt" ? 0.12d : 0.3d);
            // A fresh strike starts partway in.
            if (next == "Strike" && _move != "Strike") _moves.Seek(StrikeFrom, update: true);
            _move = next;
        }
        // Turned about while descending.
        Body.Rotation = new Vector3(0f, next == "Descend" ? (float)Math.PI : 0f, 0f);
        // Lids go back to rest before the pose is advanced, and Blink turns them after. Without
        // this reset the blink's extra turn would pile up frame on frame wherever the animation
        // doesn't key the lids.
        OpenLids();
        if (next == "Strike")
        {
            // Held at the bite, cycling: past its last frame it starts over from the hold.
            var loop = _moves.CurrentAnimationLength;
            var ahead = _moves.CurrentAnimationPosition + delta;
            if (ahead >= loop) _moves.Seek(HoldFrom + (ahead - loop), update: true);
            else _moves.Advance(delta);
        }
        else _moves.Advance(delta * rate);
        Blink();
    }

    /// <summary>Plays the animation named in <paramref name="shown"/>, at the second after its '@' if one is
    /// given; false where the model has no such animation.</summary>
    private bool Shown(string shown, double delta)
    {
        var parts = shown.Split('@');
        var name = parts[0];
        if (_moves is null || !_moves.HasAnimation(name)) return false;
        if (_move != name)
        {
            _moves.Play(name, customBlend: 0d);
            _move = name;
        }
        OpenLids();
        // Seeking to the same second every frame holds that pose.
        if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            _moves.Seek(seconds, update: true);
        else
        {
            // Where no second is given it plays on, looping — but her death plays through only once.
            var loop = _moves.CurrentAnimationLength;
            var ahead = _moves.CurrentAnimationPosition + delta;
            // Death is only ever advanced, never wrapped, so it stays at its end.
            if (ahead < loop || name == "Death") _moves.Advance(delta);
            else _moves.Seek(ahead - loop, update: true);
        }
        Blink();
        return true;
    }

    /// <summary>The eyes' shine and the halos' glow, brighter as she watches, with blinks — slower and rarer
    /// while watching — and dark once she's dead.</summary>
    private void Eyes(double delta, bool watching)
    {
        _stare = Ease(_stare, watching ? 1f : 0f, delta, 3f);
        _nextBlink -= delta;
        if (_nextBlink <= 0d && !_dead)
        {
            // Both are set so the blink starts with the ratio at 1, fully open.
            _blinkLength = _blinkLeft = watching ? 0.45d : 0.15d; // a quick blink, and a slower one to stare
            _nextBlink = watching ? 6f + GD.Randf() * 5f : 2f + GD.Randf() * 4f;
        }
        var open = Open();
        var glow = Mathf.Lerp(IdleShine, WatchShine, _stare) * (_dead ? 0f : 1f);
        foreach (var eye in _eyes) eye.SetInstanceShaderParameter("shine", glow);
        // The halos dim with the lids, fading through each blink.
        _halo.AlbedoColor = Shine with { A = Mathf.Lerp(IdleHalo, WatchHalo, _stare) * open * (_dead ? 0f : 1f) };
        if (_blinkLeft > 0d) _blinkLeft -= delta;
    }

    /// <summary>How open her lids are just now — a blink's V from its edges to its middle and back, closed by
    /// <see cref="LidClosed"/> at most, and shut when dead. A floor to the lowest of it.</summary>
    private float Open()
    {
        if (_dead) return 0f;
        if (_blinkLeft <= 0d) return 1f;
        // The ratio runs from 1 to 0 over the blink, so twice it minus one runs from 1 to -1, and
        // its absolute value goes 1, 0, 1. At the middle it is 0, raised to the 0.05 floor.
        return Math.Max(0.05f, Mathf.Abs((float)(_blinkLeft / _blinkLength) * 2f - 1f));
    }
    /// <summary>The lid bones back to their rest rotation, before the frame's pose and blink. None where there's
    /// no skeleton.</summary>
    private void OpenLids()
    {
        if (_skeleton is null) return;
        foreach (var lid in _lids)
            _skeleton.SetBonePoseRotation(lid, _skeleton.GetBoneRest(lid).Basis.GetRotationQuaternion());
    }

    /// <summary>Her lids come down over the present pose, after the frame is advanced, by how far the blink is
    /// along. None where there's no skeleton.</summary>
    private void Blink()
    {
        if (_skeleton is null) return;
        // This is in radians. At the 0.05 floor it is (1 - 0.05) * 0.7 = 0.665. When dead, Open is
        // 0 and the lids turn the full 0.7.
        var half = (1f - Open()) * LidClosed;
        if (half <= 0f) return;
        foreach (var lid in _lids)
            _skeleton.SetBonePoseRotation(lid,
                _skeleton.GetBonePoseRotation(lid) * new Quaternion(Vector3.Right, half));
    }

    /// <summary>A small glowing quad at each lid, riding her head bone, casting no shadow.</summary>
    private void Halos(Skeleton3D skeleton)
    {
        var head = skeleton.FindBone("Head");
        if (head < 0) return;
        var mount = new BoneAttachment3D { BoneName = "Head" }; // the head turning turns them with it
        skeleton.AddChild(mount);
        var rest = skeleton.GetBoneGlobalRest(head);
        // Forward in model space, turned into the head bone's frame so the offset holds whatever
        // way the bone points.
        var face = rest.Basis.Inverse() * (Vector3.Forward * 0.035f); // a little forward of the lids
        foreach (var lid in _lids)
        {
            // The lid's rest origin, expressed relative to the head bone, since the halos hang off
            // the head's attachment.
            var open = rest.AffineInverse() * skeleton.GetBoneGlobalRest(lid).Origin;
            mount.AddChild(new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = new Vector2(0.22f, 0.22f) },
                MaterialOverride = _halo,
                Position = open + face,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            });
        }
    }

    /// <summary>The eyes' shared shader material, with the imported material's albedo texture as its iris.</summary>
    private static ShaderMaterial Eye(Material imported)
    {
        // The material is shared, so only the first eye material seen gives the iris. Each mesh's
        // glow differs through the per-instance shine.
        if (_eye is not null) return _eye;
        _eye = new ShaderMaterial { Shader = new Shader { Code = EyeSource } };
        if (imported is BaseMaterial3D { AlbedoTexture: { } iris }) _eye.SetShaderParameter("iris", iris);
        return _eye;
    }

    /// <summary>The halos' texture — a white radial gradient fading out to its edge.</summary>
    private static GradientTexture2D HaloTexture() => new()
    {
        Width = 64, Height = 64, Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(0.5f, 0f),
        Gradient = new Gradient
        {
            Offsets = [0f, 0.18f, 1f],
            Colors = [Colors.White, new Color(1f, 1f, 1f, 0.3f), new Color(1f, 1f, 1f, 0f)]
        }
    };

    private static Material Plain(string name, Material imported)
    {
        // Copies are kept by name and made once. A material that isn't a BaseMaterial3D is kept as
        // it came.
        if (_plain.TryGetValue(name, out var material)) return material;
        if (imported is not BaseMaterial3D copy) return _plain[name] = imported;
        // The imported material is duplicated, so the tuning leaves the imported one as it is.
        copy = (BaseMaterial3D)imported.Duplicate();
        (copy.Roughness, copy.MetallicSpecular) = name switch
        {
            "Nose" => (0.42f, 0.5f),
            "Pad" => (0.85f, 0.3f),   // matt, and still a sole
            "Mouth" => (0.3f, 0.6f),  // wet
            "Teeth" => (0.3f, 0.5f),
            "Claw" => (0.35f, 0.5f),
            _ => (copy.Roughness, copy.MetallicSpecular)
        };
        return _plain[name] = copy;
    }
    private static readonly Dictionary<string, Material> _plain = [];

}

/// <summary>The frillstag — a deer loaded from a GLB: her coat and velvet in fur chosen by distance, hooves and
/// the rest in materials of their own, four looping moves, and a gore or a kick when she strikes.</summary>
internal sealed class FrillstagBody : CreatureBody
{
    private const string ModelPath = "res://models/frillstag.glb";

    private static PackedScene _scene;
    private static StandardMaterial3D _hoof;

    /// <summary>Every surface that is neither fur nor hoof — her eyes and nose — dark and glossy.</summary>
    private static StandardMaterial3D _eye;

    private const float WalkSpeed = 1f, RunSpeed = 7f;

    /// <summary>What plays her moves — Idle, Graze, Walk and Run by her pace, Gore or Kick when she strikes.</summary>
    private readonly AnimationPlayer _moves;
    private float _speed;
    private double _spell;
    private bool _browsing;

    /// <summary>Her coat and velvet, found by material name, which take the fur for the distance each frame.</summary>
    private readonly List<MeshInstance3D> _furred = [];
    private readonly Random _random = new();

    /// <summary>What's playing — "" until the first frame asks for one.</summary>
    private string _move = "";

    public FrillstagBody(CreatureLook look)
    {
        if (_scene is null)
        {
            _scene = ResourceLoader.Load<PackedScene>(ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
            if (_scene is null)
            {
                GD.PushError($"The frillstag's model ({ModelPath}) didn't load.");
                return;
            }

            _hoof = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.19f, 0.18f, 0.16f, 1f),
                Roughness = 0.75f, MetallicSpecular = 0.2f // worn horn, not the imported plain material
            };
            _eye = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.05f, 0.035f, 0.025f, 1f), Roughness = 0.12f, MetallicSpecular = 0.7f
            };
        }

        var body = _scene.Instantiate<Node3D>();
        Body.AddChild(body);
        // Coat and velvet take the fur; hooves and everything else their own materials.
        foreach (var node in body.FindChildren("*", "MeshInstance3D", recursive: true, owned: false)
                     .OfType<MeshInstance3D>())
        {
            // Only the first surface's material decides, and the override covers every surface of
            // the mesh.
            var name = node.Mesh.SurfaceGetMaterial(0)?.ResourceName ?? "";
            if (name is "Coat" or "Velvet")
            {
                node.MaterialOverride = ShellFur.Far;
                _furred.Add(node);
            }
            else node.MaterialOverride = name == "Hoof" ? _hoof : _eye;
        }

        _moves = body.FindChildren("*", "AnimationPlayer", recursive: true, owned: false)
            .OfType<AnimationPlayer>().FirstOrDefault();
        if (_moves is not null)
            foreach (var name in new[] { "Idle", "Walk", "Run", "Graze" })
                if (_moves.HasAnimation(name))
                    _moves.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;
    }

    public override void Animate(double delta, float speed, bool striking, bool watching)
    {
        if (Root.GetViewport()?.GetCamera3D() is { } eye)
        {
            var coat = ShellFur.At(eye.GlobalPosition.DistanceTo(Root.GlobalPosition));
            foreach (var part in _furred)
                if (part.MaterialOverride != coat) part.MaterialOverride = coat; // only when it changes
        }

        if (_moves is null) return;
        // A pose is shown only for "name@seconds" that parses to a known animation. Anything else
        // falls to normal play, where the speed scale is set again.
        if (Showing is { } shown && shown.Split('@') is { Length: 2 } parts
            && _moves.HasAnimation(parts[0])
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
        {
            if (_move != parts[0])
            {
                _moves.Play(parts[0], customBlend: -1d); // an instant cut to the pose, not a fade to it
                _move = parts[0];
            }
            _moves.Seek(seconds, update: true);
            // This freezes the player at the sought second, since here it runs by itself rather
            // than by Advance.
            _moves.SpeedScale = 0f;
            return;
        }
        _speed = Ease(_speed, speed, delta, 3f);
        string next;
        float rate = 1f;
        if (striking)
        {
            // A gore or kick already playing is carried through; otherwise a kick from behind, a gore from the front.
            next = _move is "Gore" or "Kick" && _moves.IsPlaying() ? _move
                : Behind() ? "Kick" : "Gore";
            rate = 1f;
        }
        else if (_speed > (_move == "Run" ? 2.6f : 3.2f))
        {
            next = "Run";
            rate = Math.Clamp(_speed / RunSpeed, 0.55f, 1.5f);
        }
        else if (_speed > (_move == "Walk" ? 0.12f : 0.25f))
        {
            next = "Walk";
            rate = Math.Clamp(_speed / WalkSpeed, 0.6f, 2.6f);
        }
        else // idle or grazing — a spell at a time on either
        {
            _spell -= delta;
            if (_spell <= 0d || _move is not ("Idle" or "Graze"))
            {
                // A spell ending in idle swaps Idle and Graze. Coming in from another move grazes
                // four times in ten.
                _browsing = _move is "Idle" or "Graze" ? !_browsing : _random.NextDouble() < 0.4;
                _spell = _browsing ? 5d + _random.NextDouble() * 8d : 4d + _random.NextDouble() * 10d;
            }
            next = _browsing ? "Graze" : "Idle";
        }

        if (next != _move || !_moves.IsPlaying())
        {
            _moves.Play(next, customBlend: next is "Gore" or "Kick" ? 0.15d : 0.35d);
            _move = next;
        }
        _moves.SpeedScale = rate;
    }

    /// <summary>Whether the camera is close behind her, so that a strike is a kick rather than a gore.</summary>
    private bool Behind()
    {
        var eye = Root.GetViewport()?.GetCamera3D();
        if (eye is null) return false;
        var away = eye.GlobalPosition - Root.GlobalPosition;
        away.Y = 0f; // level — the height doesn't count
        // In Godot a node faces along its negative Z.
        var facing = -Root.GlobalTransform.Basis.Z;
        // The camera must be within 4 m and more than about 107° from where she faces, since the
        // cosine is below -0.3. Straight behind gives -1.
        return away.Length() < 4f && facing.Dot(away.Normalized()) < -0.3f;
    }
}
