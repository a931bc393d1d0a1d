/*
 * Builds and drives a creature's look from an imported model, and runs once per frame through
 * Animate. The constructor swaps the imported surface materials for shared shader materials keyed
 * by surface name, and collects the hair meshes, the eyes and the neck and head bones. Each frame,
 * Animate derives velocity from the root's movement and picks an animation, advancing it by hand.
 * It then turns the head toward the camera with Follow and springs the hair with Swing. Materials,
 * the scene and the deepened hair mesh are static caches, so every instance shares what the first
 * one built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brarato.Core.Display;
using Brarato.Core.Players;
using Godot;

namespace Brarato.Client;

/// <summary>
/// The Veilwatcher: a tall figure with long black hair that sways as it moves, and eyes that shine red in the dark.
/// While it watches, it turns its head toward the viewer. A faint halo over its eyes shows at night, brighter while
/// it watches.
/// </summary>
internal sealed class VeilwatcherBody : CreatureBody
{
    private const string ModelPath = "res://models/veilwatcher.gltf";
    private const string ThicknessPath = "res://models/veilwatcher_thickness.png";

    private const float WalkSpeed = 0.9f;       // metres a second, the step the model is keyed to
    private const float BackSpeed = 0.6f;       // and its slower step backwards
    private const float RunSpeed = 3.2f;
    private const float MostTurn = 1.2f;        // ~69°: how far the head turns to watch, either way
    private const float MostTilt = 0.5f;        // ~29°
    private const float IdleHalo = 0.3f;        // the halo's light, at rest
    private const float WatchHalo = 0.6f;       // and while it watches

    /// <summary>
    /// Shared GLSL pasted into every hair shader. swing fades displacement with model height: 1 at
    /// height 0, 0 at 1.15 and above, so at 0.575 it is 0.5^1.4 ≈ 0.38. stir adds a small sine
    /// ripple that drifts with world position and time.
    /// </summary>
    private const string Sway = """
        instance uniform vec3 lag = vec3(0.0);

        // Last frame's lag. Smoothed over frames, the engine works out how far each point moved by drawing it a second time
        // with last frame's time and places; a value set from the game each frame would be this frame's in both, so in that
        // run (its time before this frame's, see FrameClock) the lag is last frame's too, and the swing leaves no trail.
        instance uniform vec3 lag_prev = vec3(0.0);
        global uniform float frame_time;

        vec3 lag_at(float time) {
            return time < frame_time - 0.001 ? lag_prev : lag;
        }

        float swing(float height) {
            return pow(clamp((1.15 - height) / 1.15, 0.0, 1.0), 1.4);
        }

        vec3 stir(vec3 world, float time) {
            float s = sin(time * 0.9 + world.x * 1.3 + world.z * 0.7) * 0.012 + sin(time * 1.7 + world.z * 2.1) * 0.006;
            return vec3(s, 0.0, s * 0.6);
        }
        """;

    /// <summary>
    /// Halo colour; only its alpha changes, in the constructor and in Animate.
    /// </summary>
    private static readonly Color Shine = new(1f, 0.12f, 0.06f, 1f);

    /// <summary>
    /// Static caches, filled on first use and shared by every instance afterwards.
    /// </summary>
    private static GradientTexture2D? _haloTexture;
    private static PackedScene? _scene;
    private static Material? _skin;
    private static ArrayMesh? _deepHair;
    private static ShaderMaterial? _hair, _hairBase, _eye;

    // What Animate needs, found once on the instantiated scene.
    private readonly AnimationPlayer? _moves;
    private readonly Skeleton3D? _skeleton;
    private readonly StandardMaterial3D _halo;
    /// <summary>
    /// Same index as _cloak; Cloak adds to both lists together, so they stay parallel.
    /// </summary>
    private readonly List<MeshInstance3D> _cloak = [];   // the swinging hair meshes, told their lag every frame
    private readonly List<Vector3> _cloakLag = [];       // and each one's lag as set last frame: the shader turns the two into how far each point moved
    private readonly List<MeshInstance3D> _eyes = [];
    /// <summary>
    /// -1 when a bone isn't found; Rest, Follow and the neck and head loop skip negative indices.
    /// </summary>
    private readonly int _neck = -1, _head = -1;
    private readonly Random _random = new();
    /// <summary>
    /// Empty at first, so the first Animate always differs and plays something.
    /// </summary>
    private string _move = "";

    // How it's moving, derived per frame from its own position.
    private Vector3? _lastAt;
    private Vector3 _velocity, _lastVelocity;   // smoothed, and the frame before it, for the hair's swing
    private Vector3 _lag, _lagSpin;             // the hair's own lag and its speed, spring-damped
    private float _stare, _turn, _tilt;         // how hard it's staring; how far the head's been turned from rest, sideways and up-or-down
    private double _spell;                      // seconds left on the current idle
    private bool _tilting;
    private bool _flinch;

    public VeilwatcherBody(CreatureLook look)
    {
        // Each instance has its own halo material, so one creature's stare and facing don't change
        // another's glow.
        var halo = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            AlbedoTexture = _haloTexture ??= HaloTexture(),
        };
        halo.AlbedoColor = Shine with { A = IdleHalo };
        _halo = halo;

        _scene ??= ResourceLoader.Load<PackedScene>(ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        // On failure the body stays empty and _moves stays null, so Animate returns at once.
        if (_scene is null)
        {
            GD.PushError($"The Veilwatcher's model ({ModelPath}) didn't load.");
            return;
        }

        var part = _scene.Instantiate<Node3D>();
        Body.AddChild(part);
        var meshes = part.FindChildren("*", "MeshInstance3D", recursive: true, owned: false).OfType<MeshInstance3D>().ToList();

        // Finds the first mesh whose first surface is HairBase; HairShading.Deepened is given it
        // as the second mesh with its transform.
        var skin = meshes.FirstOrDefault(m => m.Mesh?.GetSurfaceCount() > 0 && m.Mesh.SurfaceGetMaterial(0)?.ResourceName == "HairBase");
        foreach (var mesh in meshes)
            for (var surface = 0; surface < mesh.Mesh.GetSurfaceCount(); surface++)
            {
                var imported = mesh.Mesh.SurfaceGetMaterial(surface);
                switch (imported?.ResourceName)
                {
                    case "Skin":
                        mesh.SetSurfaceOverrideMaterial(surface, Skin(imported));
                        break;
                    case "Hair":
                        // The deepened mesh is built once, from the first instance's hair, and
                        // reused by every later instance. Hair(imported) here creates the shared
                        // hair material, so binormal_to_tip is set before any mesh uses it.
                        if (HairShading.Tried && surface == 0 && skin is not null)
                        {
                            if (_deepHair is null)
                            {
                                var (deepened, toTip) = HairShading.Deepened(mesh.Mesh, mesh.Transform, skin.Mesh, skin.Transform);
                                _deepHair = deepened;
                                Hair(imported).SetShaderParameter("binormal_to_tip", toTip);
                            }
                            mesh.Mesh = _deepHair;
                        }
                        mesh.SetSurfaceOverrideMaterial(surface, Hair(imported));
                        // Casts shadows only when HairShading.Tried.
                        Cloak(mesh, shadows: HairShading.Tried);
                        break;
                    case "HairBase":
                        mesh.SetSurfaceOverrideMaterial(surface, HairBase());
                        Cloak(mesh, shadows: true);
                        break;
                    case "Eye":
                        mesh.SetSurfaceOverrideMaterial(surface, Eye(imported));
                        // Eyes must be collected before Halos runs below, since it places one glow
                        // per eye.
                        _eyes.Add(mesh);
                        break;
                }
            }

        _skeleton = part.FindChildren("*", "Skeleton3D", recursive: true, owned: false).OfType<Skeleton3D>().FirstOrDefault();
        _moves = part.FindChildren("*", "AnimationPlayer", recursive: true, owned: false).OfType<AnimationPlayer>().FirstOrDefault();
        if (_moves is not null)
        {
            // Manual mode means the animation moves only through the Advance and Seek calls in
            // Animate.
            _moves.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
            // Hurt isn't looped, so it ends by itself and IsPlaying turns false, which lets
            // Animate leave Hurt.
            foreach (var name in new[] { "Idle", "Idle2", "Watch", "Walk", "Back", "Run" })
                if (_moves.HasAnimation(name)) _moves.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;
        }
        if (_skeleton is not null)
        {
            _neck = _skeleton.FindBone("Neck");
            _head = _skeleton.FindBone("Head");
            Halos(_skeleton);
        }
    }

    public override void Flinch() => _flinch = true;

    /// <summary>
    /// Picks and advances the animation, then layers head turning and hair swing on top of the
    /// animated pose.
    /// </summary>
    public override void Animate(double delta, float speed, bool striking, bool watching)
    {
        if (_moves is null || delta <= 0) return;

        // How it's moving: its position's change this frame, smoothed, and whether that is backwards.
        var at = Root.GlobalPosition;
        // On the first frame there is no previous position, so the raw velocity is zero.
        var velocity = _lastAt is { } last ? (at - last) / (float)delta : Vector3.Zero;
        _lastAt = at;
        _lastVelocity = _velocity;
        // Vertical motion is dropped, then smoothed. Moving 0.03 m in 0.016 s gives 1.875 m/s raw,
        // and the lerp factor is min(1, 0.048), so the smoothed value moves about 5% of the way.
        _velocity = _velocity.Lerp(velocity with { Y = 0f }, (float)Math.Min(1d, delta * 3d));
        var pace = _velocity.Length();
        var facing = (-Root.GlobalBasis.Z) with { Y = 0f };
        // Backing means the velocity points more than about 114° from facing (cosine below -0.4)
        // while moving faster than 0.05 m/s.
        var backing = pace > 0.05f && facing.LengthSquared() > 1e-6f && _velocity.Dot(facing.Normalized()) < -0.4f * pace;

        _stare = Ease(_stare, watching ? 1f : 0f, delta, 2f);
        foreach (var eye in _eyes)
            eye.SetInstanceShaderParameter("stare", _stare);

        // The halo shows from the front only, and only in the dark.
        var seen = 1f;
        var camera = Root.GetViewport()?.GetCamera3D();
        if (camera is not null && facing.LengthSquared() > 1e-6f)
        {
            var toCamera = (camera.GlobalPosition - Root.GlobalPosition) with { Y = 0f };
            var looking = facing.Normalized().Rotated(Vector3.Up, _turn);
            seen = toCamera.LengthSquared() > 0.0001f ? Mathf.SmoothStep(0.15f, 0.6f, looking.Dot(toCamera.Normalized())) : 1f;
        }
        // With stare 1, seen 1 and Dark 0.5, the alpha is 0.6 × 1 × 0.5 = 0.3.
        _halo.AlbedoColor = Shine with { A = Mathf.Lerp(IdleHalo, WatchHalo, _stare) * seen * Mathf.SmoothStep(0.2f, 0.8f, Dark) };

        var rate = 1f;
        var showing = Showing;
        string move;
        // Choice in order of priority: a forced animation from Showing (its name is the part
        // before '@'), an unfinished Hurt, a fresh flinch unless running, run, walk or back,
        // watch, then idle.
        if (showing is not null && _moves.HasAnimation(showing.Split('@')[0]))
            move = showing.Split('@')[0];
        else if (_move == "Hurt" && _moves.IsPlaying())
            move = "Hurt";
        else if (_flinch && pace < 2f)
            move = "Hurt";
        else if (pace > (_move == "Run" ? 1.5f : 1.9f))
        {
            move = "Run";
            // Playback is scaled to the speed the model is keyed to, so 3.2 m/s plays at 1× and
            // 1.0 m/s is clamped up to 0.5×.
            rate = Math.Clamp(pace / RunSpeed, 0.5f, 1.5f);
        }
        else if (pace > (_move is "Walk" or "Back" ? 0.1f : 0.2f))
        {
            move = backing ? "Back" : "Walk";
            rate = Math.Clamp(pace / (backing ? BackSpeed : WalkSpeed), 0.5f, 2.2f);
        }
        else if (watching)
            move = "Watch";
        else
        {
            // Idling: now and then it switches between its two idles, the tilting one for a few seconds only.
            _spell -= delta;
            // On entering idle from any other move, there is a 30% chance it starts with the
            // tilting idle. After that it alternates: Idle2 runs 5 s, and Idle runs 8 to 20 s.
            if (_spell <= 0 || _move is not ("Idle" or "Idle2"))
            {
                _tilting = _move is "Idle" or "Idle2" ? !_tilting : _random.NextDouble() < 0.3;
                _spell = _tilting ? 5d : 8d + _random.NextDouble() * 12d;
            }
            move = _tilting ? "Idle2" : "Idle";
        }
        // Cleared every frame, so a Flinch counts only in the next Animate.
        _flinch = false;

        // It restarts when the move changes, or when a non-looping clip has stopped. A finished
        // Hurt is not replayed, so next frame the choice falls through to movement.
        if (move != _move || !_moves.IsPlaying() && move != "Hurt")
        {
            _moves.Play(move, move == "Hurt" ? 0.1 : 0.4);
            _move = move;
        }

        // Neck and head go back to rest before advancing, because Follow multiplies its twist onto
        // the current pose; if the clip doesn't key these bones, the twist would otherwise pile up
        // frame after frame.
        Rest(_neck);
        Rest(_head);
        var parts = Showing?.Split('@');
        // A Showing of the form "name@seconds" freezes the clip at that time, parsed with the
        // invariant culture so '.' is always the decimal mark.
        if (parts is { Length: 2 } && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var time))
            _moves.Seek(time, true);
        else
            _moves.Advance(delta * rate);

        // The head follows only while watching and the move is Watch or Back; otherwise Follow
        // eases it back.
        Follow(delta, watching && move is "Watch" or "Back");
        Swing(delta);
    }

    // A small glow in front of each eye, carried by the head bone.
    private void Halos(Skeleton3D skeleton)
    {
        var head = skeleton.FindBone("Head");
        if (head < 0) return;

        // The attachment follows the Head bone, so the glows move with the head's animation and
        // with Follow's twist.
        var attachment = new BoneAttachment3D { BoneName = "Head" };
        skeleton.AddChild(attachment);
        var rest = skeleton.GetBoneGlobalRest(head);
        // 0.1 along world forward, turned into the head bone's rest frame, so each glow sits just
        // in front of its eye.
        var ahead = rest.Basis.Inverse() * (Vector3.Forward * 0.1f);
        foreach (var eye in _eyes)
        {
            var glow = new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = new Vector2(0.045f, 0.045f) },
                MaterialOverride = _halo,
                Position = rest.AffineInverse() * eye.GetAabb().GetCenter() + ahead,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            attachment.AddChild(glow);
        }
    }

    /// <summary>
    /// A radial white fade reaching the texture's edge: fully opaque at the centre, 0.3 alpha at
    /// 15% of the radius, transparent at the rim.
    /// </summary>
    private static GradientTexture2D HaloTexture() => new()
    {
        Width = 64,
        Height = 64,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(0.5f, 0f),
        Gradient = new Gradient
        {
            Offsets = [0f, 0.15f, 1f],
            Colors = [Colors.White, new Color(1f, 1f, 1f, 0.3f), new Color(1f, 1f, 1f, 0f)],
        },
    };

    private void Cloak(MeshInstance3D mesh, bool shadows)
    {
        mesh.CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off;
        // A high LOD bias keeps the detailed mesh at distance, so the swaying hair doesn't
        // simplify.
        mesh.LodBias = 100f;
        // Both lags start at zero, so the first frame shows no motion trail.
        mesh.SetInstanceShaderParameter("lag", Vector3.Zero);
        mesh.SetInstanceShaderParameter("lag_prev", Vector3.Zero);
        _cloak.Add(mesh);
        _cloakLag.Add(Vector3.Zero);
    }

    private void Rest(int bone)
    {
        // Sets the pose rotation straight to the rest rotation; the animation or Follow then
        // builds on it.
        if (_skeleton is not null && bone >= 0)
            _skeleton.SetBonePoseRotation(bone, _skeleton.GetBoneRest(bone).Basis.GetRotationQuaternion());
    }

    // Turns the neck and head toward the camera while it watches, and eases them back otherwise.
    private void Follow(double delta, bool watching)
    {
        // Without a skeleton, a head bone or a camera, nothing turns, and _turn and _tilt keep
        // their last values.
        if (_skeleton is null || _head < 0 || Root.GetViewport()?.GetCamera3D() is not { } camera) return;

        var head = _skeleton.GlobalTransform * _skeleton.GetBoneGlobalPose(_head).Origin;
        var toCamera = camera.GlobalPosition - head;
        var flat = toCamera with { Y = 0f };
        var facing = (-Root.GlobalBasis.Z) with { Y = 0f };
        float turn = 0f, tilt = 0f;
        if (watching && flat.LengthSquared() > 0.0001f && facing.LengthSquared() > 1e-6f)
        {
            // turn is the signed yaw from facing to the camera, up to ±1.2 rad; tilt is the
            // camera's elevation from the head, up to ±0.5 rad.
            turn = Math.Clamp(facing.Normalized().SignedAngleTo(flat.Normalized(), Vector3.Up), -MostTurn, MostTurn);
            tilt = Math.Clamp(MathF.Atan2(toCamera.Y, flat.Length()), -MostTilt, MostTilt);
        }
        // When not watching, the targets are zero, so this eases the head back to the animated
        // pose.
        _turn = Ease(_turn, turn, delta, 2.5f);
        _tilt = Ease(_tilt, tilt, delta, 2.5f);
        // Once both are near zero the bones are left as Rest and the animation set them.
        if (Math.Abs(_turn) < 0.001f && Math.Abs(_tilt) < 0.001f) return;

        // side is horizontal and square to the camera direction, the axis the head nods about.
        var side = flat.LengthSquared() > 0.0001f ? flat.Normalized().Cross(Vector3.Up) : Vector3.Right;
        // Neck takes 40% of the turn and head 60%, so a 1.0 rad turn splits 0.4 and 0.6.
        foreach (var (bone, share) in new[] { (_neck, 0.4f), (_head, 0.6f) })
        {
            if (bone < 0) continue;
            // Maps world axes into the bone's frame, because the twist is multiplied onto the
            // bone's local pose rotation.
            var toBone = (_skeleton.GlobalBasis * _skeleton.GetBoneGlobalPose(bone).Basis).Orthonormalized().Inverse();
            var twist = new Quaternion((toBone * Vector3.Up).Normalized(), _turn * share)
                * new Quaternion((toBone * side).Normalized(), _tilt * share);
            _skeleton.SetBonePoseRotation(bone, _skeleton.GetBonePoseRotation(bone) * twist);
        }
    }

    // The hair trails behind the body's motion on a damped spring, handed to each hair mesh in its own space.
    private void Swing(double delta)
    {
        // Capping the step at 0.05 s keeps the spring stable through a frame hitch.
        var step = (float)Math.Min(delta, 0.05);
        var shove = (_velocity - _lastVelocity) / step;
        // The hair trails opposite to velocity and to acceleration. Walking steadily at 1 m/s
        // gives a lag of 0.07 m behind, capped at 0.3 m in length.
        var target = -_velocity * 0.07f - shove * 0.03f;
        if (target.Length() > 0.3f)
            target = target.Normalized() * 0.3f;
        // Spring with stiffness 28 and damping 5, stepped velocity first, then position. Its
        // damping ratio is about 0.47, so the hair overshoots a little before settling.
        _lagSpin += (28f * (target - _lag) - 5f * _lagSpin) * step;
        _lag += _lagSpin * step;
        for (var i = 0; i < _cloak.Count; i++)
        {
            // The world lag goes into each mesh's own axes, with scale removed, since the shader
            // adds it to model-space vertices.
            var lag = _cloak[i].GlobalBasis.Orthonormalized().Inverse() * _lag;
            // Last frame's value goes in as lag_prev so the shader can tell how far each point
            // moved.
            _cloak[i].SetInstanceShaderParameter("lag_prev", _cloakLag[i]);
            _cloak[i].SetInstanceShaderParameter("lag", lag);
            _cloakLag[i] = lag;
        }
    }

    private static Material Skin(Material imported)
    {
        // The first imported skin seen is the one every instance shares.
        if (_skin is not null) return _skin;
        // Non-standard materials are used unchanged.
        if (imported is not BaseMaterial3D basic) return _skin = imported;

        // A duplicate, so the imported resource itself stays unmodified.
        var skin = (BaseMaterial3D)basic.Duplicate();
        skin.SubsurfScatterEnabled = true;
        skin.SubsurfScatterSkinMode = true;
        skin.SubsurfScatterStrength = 0.35f;
        var thickness = ResourceLoader.Load<Texture2D>(ThicknessPath, cacheMode: ResourceLoader.CacheMode.Reuse);
        // Light passes through only where the thickness texture loaded; without it the skin still
        // scatters, just without transmittance.
        if (thickness is not null)
        {
            skin.SubsurfScatterTransmittanceEnabled = true;
            skin.SubsurfScatterTransmittanceTexture = thickness;
            skin.SubsurfScatterTransmittanceColor = new Color(0.9f, 0.35f, 0.28f, 1f);
            skin.SubsurfScatterTransmittanceDepth = 0.08f;
            skin.SubsurfScatterTransmittanceBoost = 0.2f;
        }
        return _skin = skin;
    }

    private static ShaderMaterial Hair(Material imported)
    {
        if (_hair is not null) return _hair;

        // The shader is chosen once by HairShading.Tried and shared by every instance;
        // EdgeForms.Made is given the code builder for each CutoutEdges form.
        _hair = new ShaderMaterial { Shader = EdgeForms.Made(HairShading.Tried ? ShadedHairCode : (Func<CutoutEdges, string>)HairCode) };
        if (imported is BaseMaterial3D { AlbedoTexture: { } strands })
            _hair.SetShaderParameter("strands", strands);
        return _hair;
    }

    /// <summary>
    /// A template: FORM becomes WHOLE or BLENDED, and CARD_CUT is filled in only where WHOLE uses
    /// it. WHOLE cuts alpha against a threshold; BLENDED keeps alpha with a depth prepass. Fragment
    /// alpha is raised 1.4×, so 0.5 becomes 0.7 and anything from about 0.71 up is opaque. Diffuse
    /// wraps past the terminator, reaching zero at n·l = -0.4. The highlight follows the strand
    /// direction and is tinted 70% toward the light's luminance.
    /// </summary>
    internal static string HairCode(CutoutEdges form) => ("""
        shader_type spatial;
        #define FORM
        #ifdef WHOLE
        render_mode cull_disabled;
        global uniform float frame_dither;
        #else
        render_mode cull_disabled, depth_prepass_alpha;
        #endif

        uniform sampler2D strands : source_color, filter_linear_mipmap_anisotropic;
        """ + Sway + """

        varying vec3 strand;
        varying float gloss;

        void vertex() {
            vec3 world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
            // Its tips stir a little more than the mass of it.
            float tip = 1.0 + 0.6 * (1.0 - UV.y);
            VERTEX += (lag_at(TIME) + stir(world, TIME) * tip) * swing(VERTEX.y);
            strand = normalize((MODELVIEW_MATRIX * vec4(BINORMAL, 0.0)).xyz);
        }

        void fragment() {
            vec4 picture = texture(strands, UV);
            // A little denser than the picture, so a lock's body stays whole and only its edges and tips go soft.
            ALPHA = clamp(picture.a * 1.4, 0.0, 1.0);
        #ifdef WHOLE
        CARD_CUT
            ALPHA_SCISSOR_THRESHOLD = card_cut;
        #endif
            // Black, the picture's darker and lighter strands only varying it a little, and shining more or less from
            // strand to strand, so its locks show in the light.
            float shade = smoothstep(0.015, 0.055, dot(picture.rgb, vec3(0.333)));
            ALBEDO = vec3(0.008, 0.008, 0.009) * (0.7 + 0.6 * shade);
            gloss = 0.35 + 1.3 * shade;
            // Shaded as the hull under it is, from either side of the card.
            if (!FRONT_FACING) {
                NORMAL = -NORMAL;
            }
        }

        void light() {
            float ndl = dot(NORMAL, LIGHT);
            DIFFUSE_LIGHT += clamp((ndl + 0.4) / 1.4, 0.0, 1.0) * ATTENUATION * LIGHT_COLOR / PI;
            // Greasy black hair's shine runs along the strand, a fine bright one and a broader one, nearly the light's
            // own white rather than its colour.
            vec3 hv = normalize(LIGHT + VIEW);
            float th = dot(strand, hv);
            float s = sqrt(max(1.0 - th * th, 0.0));
            float shine = (pow(s, 90.0) * 0.22 + pow(s, 16.0) * 0.06) * gloss;
            vec3 white = vec3(dot(LIGHT_COLOR, vec3(0.2126, 0.7152, 0.0722)));
            SPECULAR_LIGHT += shine * clamp(ndl * 2.0 + 0.3, 0.0, 1.0) * ATTENUATION * mix(LIGHT_COLOR, white, 0.7) / PI;
        }
        """)
        .Replace("#define FORM", form == CutoutEdges.Whole ? "#define WHOLE" : "#define BLENDED", StringComparison.Ordinal)
        .Replace("CARD_CUT", """
                vec2 cut_texel = UV * vec2(textureSize(strands, 0));
                float cut_footprint = max(length(dFdx(cut_texel)), length(dFdy(cut_texel)));
                vec2 cut_cell = floor(cut_texel / exp2(ceil(log2(max(cut_footprint, 1e-3)))));
                vec3 cut_p = fract(vec3(cut_cell, 17.0) * vec3(0.1031, 0.1030, 0.0973));
                cut_p += dot(cut_p, cut_p.yxz + 33.33);
                float card_cut = mix(0.3, 0.7, fract(fract((cut_p.x + cut_p.y) * cut_p.z) + frame_dither / 5.588238 * 0.618034));
            """, StringComparison.Ordinal);

    /// <summary>
    /// Passes the same vertex sway as HairCode, tip factor included, to HairShading.Code along with
    /// Sway.
    /// </summary>
    internal static string ShadedHairCode(CutoutEdges form) => HairShading.Code(form, Sway, """
        vec3 world = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz;
        // Its tips stir a little more than the mass of it.
        float tips = 1.0 + 0.6 * (1.0 - UV.y);
        VERTEX += (lag_at(TIME) + stir(world, TIME) * tips) * swing(VERTEX.y);
        """);

    /// <summary>
    /// The opaque inner hull under the hair cards. It sways the same way but without the tip
    /// factor, and is rougher when HairShading.Tried.
    /// </summary>
    private static ShaderMaterial HairBase()
    {
        if (_hairBase is not null) return _hairBase;

        // The fragment function is opened in this string and closed by the final "}" after the
        // roughness lines.
        var code = "shader_type spatial;" + Sway + """

            void vertex() {
                VERTEX += (lag_at(TIME) + stir((MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz, TIME)) * swing(VERTEX.y);
            }

            void fragment() {
                ALBEDO = vec3(0.012, 0.010, 0.010);
            """
            + (HairShading.Tried ? "    ROUGHNESS = 1.0;\n    SPECULAR = 0.05;" : "    ROUGHNESS = 0.8;")
            + "}";
        return _hairBase = new ShaderMaterial { Shader = new Shader { Code = code } };
    }

    /// <summary>
    /// Red eyeshine: emission scales with stare and with how squarely the eye faces the viewer.
    /// With stare 1 facing straight on it is 1.5 × shine; with stare 0 edge-on it is 0.21 × shine.
    /// </summary>
    private static ShaderMaterial Eye(Material imported)
    {
        if (_eye is not null) return _eye;

        _eye = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = """
                    shader_type spatial;

                    uniform sampler2D iris : source_color, filter_linear_mipmap;
                    uniform vec3 shine = vec3(1.0, 0.045, 0.02);
                    instance uniform float stare = 0.0;

                    void fragment() {
                        ALBEDO = texture(iris, UV).rgb;
                        ROUGHNESS = 0.1;
                        float facing = clamp(dot(NORMAL, VIEW), 0.0, 1.0);
                        EMISSION = shine * (0.6 + 0.9 * stare) * (0.35 + 0.65 * facing * facing);
                    }

                    void light() {
                        DIFFUSE_LIGHT += max(dot(NORMAL, LIGHT), 0.0) * ATTENUATION * LIGHT_COLOR / PI;
                        vec3 h = normalize(LIGHT + VIEW);
                        SPECULAR_LIGHT += pow(max(dot(NORMAL, h), 0.0), 220.0) * 0.6 * ATTENUATION * LIGHT_COLOR;
                        if (!LIGHT_IS_DIRECTIONAL) {
                            float back = pow(clamp(dot(LIGHT, VIEW), 0.0, 1.0), 6.0);
                            SPECULAR_LIGHT += shine * back * (1.2 + stare) * ATTENUATION * LIGHT_COLOR;
                        }
                    }
                    """,
            },
        };
        // Uses the imported albedo as the iris picture, if there is one.
        if (imported is BaseMaterial3D { AlbedoTexture: { } iris })
            _eye.SetShaderParameter("iris", iris);
        return _eye;
    }
}
