using System;
using System.Linq;
using Brarato.Core.Players;
using Godot;

namespace Brarato.Client
{
    /// The Gloamer rigged and animated.
    ///
    /// Its idles, walk, run, attack, hurt and death come from the model; its two flaps are swung by its own
    /// motion over whatever pose the animation gives them.
    internal sealed class GloamerBody : CreatureBody
    {
        private const string ModelPath = "res://models/gloamer.glb";
        /// Distance through the part, for the Subsurface Scattering a Thickness map drives.
        private const string ThicknessPath = "res://models/gloamer_thickness.png";
        private const float WalkSpeed = 1.3f;
        private const float RunSpeed = 5.5f;

        /// <summary>
        /// Loaded once for every Gloamer; if it fails to load it stays null, and the next Gloamer
        /// tries again.
        /// </summary>
        private static PackedScene? _scene;
        /// Shared by every Gloamer: the importer's own skin material with Subsurface Scattering turned on and the Thickness map wired in.
        private static Material? _skin;
        /// Shared by every Gloamer: a glossy, clear-coated eye on the importer's albedo.
        private static StandardMaterial3D? _eye;
        /// The beard and the eyebrows: one material for all of them, shared by every Gloamer.
        private static ShaderMaterial? _hair;
        private readonly AnimationPlayer? _moves;
        private readonly Skeleton3D? _skeleton;
        /// Its speed, eased.
        private float _speed;
        private float _lastSpeed;
        /// How fast the speed is changing, after it.
        private float _surge;
        private double _spell;
        private bool _sniffing;
        /// <summary>
        /// Set by Flinch and cleared on every Animate, so a flinch only counts on the next frame.
        /// </summary>
        private bool _flinch;
        /// <summary>
        /// Never cleared: once dead, Animate only advances the death.
        /// </summary>
        private bool _dead;
        /// Its FlapFront and FlapBack bones.
        private readonly Flap[] _flaps = System.Array.Empty<Flap>();
        private readonly Random _random = new Random();
        /// <summary>
        /// Empty at first, so the first Animate always starts a move.
        /// </summary>
        private string _move = "";

        public GloamerBody(CreatureLook look)
        {
            if (_scene == null)
            {
                _scene = ResourceLoader.Load<PackedScene>(ModelPath, cacheMode: ResourceLoader.CacheMode.Reuse);
                if (_scene == null)
                {
                    GD.PushError($"The Gloamer's model ({ModelPath}) didn't load.");
                    // The body stays empty: with no player or skeleton, Animate does nothing, Die
                    // returns false and Hold frees what it is given.
                    return;
                }
            }

            var model = _scene.Instantiate<Node3D>();
            Body.AddChild(model);

            // The imported materials are swapped, by name, for ones every Gloamer shares.
            foreach (var mesh in model.FindChildren("*", "MeshInstance3D", recursive: true, owned: false).OfType<MeshInstance3D>())
            {
                // Only the first surface's material is read to pick a replacement; a name not
                // listed here keeps its imported materials.
                var wears = mesh.Mesh.SurfaceGetMaterial(0);
                switch (wears?.ResourceName)
                {
                    case "Skin":
                        // The first Gloamer's imported skin is the one every later Gloamer gets.
                        mesh.MaterialOverride = Skin(wears);
                        break;
                    case "Hair":
                        mesh.MaterialOverride = Hair();
                        // The hair stays out of shadow altogether rather than throwing one.
                        mesh.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
                        break;
                    case "Eye":
                        mesh.MaterialOverride = Eye(wears);
                        break;
                }
            }

            _skeleton = model.FindChildren("*", "Skeleton3D", recursive: true, owned: false).OfType<Skeleton3D>().FirstOrDefault();
            _moves = model.FindChildren("*", "AnimationPlayer", recursive: true, owned: false).OfType<AnimationPlayer>().FirstOrDefault();
            if (_moves != null)
            {
                // Manual: the animation moves only on Advance, so Animate sets its pace and can
                // put the flaps back at rest before the mix.
                _moves.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Manual;
                // Only these loop; Attack, Hurt and Death play once, so IsPlaying turns false at
                // their end.
                foreach (var repeats in new[] { "Idle", "Idle2", "Walk", "Run" })
                {
                    if (_moves.HasAnimation(repeats)) _moves.GetAnimation(repeats).LoopMode = Animation.LoopModeEnum.Linear;
                }
            }

            if (_skeleton != null)
            {
                // A flap bone the rig lacks is left out, not kept as null.
                _flaps = new[] { "FlapFront", "FlapBack" }.Select(name => Flap.Of(_skeleton, name)).OfType<Flap>().ToArray();
            }
        }

        public override void Hold(Node3D held)
        {
            // Without the hand bone the held node is freed, so the caller must not use it after
            // this.
            if (_skeleton == null || _skeleton.FindBone("Weapon.R") < 0)
            {
                held.QueueFree();
                return;
            }

            var hand = new BoneAttachment3D { BoneName = "Weapon.R" };
            _skeleton.AddChild(hand);
            hand.AddChild(held);
        }

        public override void Flinch() => _flinch = true;

        public override bool Die()
        {
            // False tells the caller no death could be played.
            if (_moves == null || !_moves.HasAnimation("Death")) return false;
            _dead = true;
            _moves.Play("Death", customBlend: 0.15);
            _move = "Death";
            return true;
        }

        public override void Animate(double delta, float speed, bool striking, bool watching)
        {
            if (_moves == null) return;
            if (_dead)
            {
                // Nothing is chosen and the flaps are neither rested nor swung after death.
                _moves.Advance(delta);
                return;
            }

            _speed = Ease(_speed, speed, delta);
            string wants;
            var pace = 1f;
            // In order of priority: Attack over Hurt over Run over Walk over Idle.
            if (striking) wants = "Attack";
            else if (_move == "Hurt" && _moves.IsPlaying()) wants = "Hurt";
            else if (_flinch && _speed < 2f) wants = "Hurt";
            else if (_speed > (_move == "Run" ? 2.2f : 2.8f))
            {
                wants = "Run";
                // At 5.5 the run plays at its own pace; 2.8 gives about 0.51 and 11 is held to
                // 1.6.
                pace = Math.Clamp(_speed / RunSpeed, 0.5f, 1.6f);
            }
            else if (_speed > (_move == "Walk" ? 0.12f : 0.25f))
            {
                wants = "Walk";
                // At 1.3 the walk plays at its own pace; 0.25 is held to 0.6 and 3.0 to 2.2.
                pace = Math.Clamp(_speed / WalkSpeed, 0.6f, 2.2f);
            }
            else
            {
                _spell -= delta;
                // A new spell starts when the last runs out or when it comes back to idle from
                // another move.
                if (_spell <= 0 || _move is not "Idle" and not "Idle2")
                {
                    // From idle it alternates between sniffing and not; coming from another move
                    // it sniffs three times in ten. Watching never sniffs.
                    _sniffing = !watching && (_move is "Idle" or "Idle2" ? !_sniffing : _random.NextDouble() < 0.3);
                    // Sniffing lasts 4 to 8 s, plain idling 6 to 16 s.
                    _spell = _sniffing ? 4 + _random.NextDouble() * 4 : 6 + _random.NextDouble() * 10;
                }
                // Watching is checked again so a sniff stops at once when it starts watching
                // mid-spell.
                wants = _sniffing && !watching ? "Idle2" : "Idle";
            }
            _flinch = false;

            // A finished one-shot is started again, so Attack repeats while striking stays true.
            if (wants != _move || !_moves.IsPlaying())
            {
                _moves.Play(wants, customBlend: wants is "Attack" or "Hurt" ? 0.12 : 0.3);
                _move = wants;
            }
            // The flaps are put back at rest before the mix, so a blend that doesn't key them keeps no swing from the frame before.
            if (_skeleton != null) foreach (var flap in _flaps) flap.Rest(_skeleton);
            // After the rest, so the mix lays its pose over the rest and the swing goes over that.
            _moves.Advance(delta * pace);
            Swing(delta);
        }

        /// Swings the flaps by its speed and the change in it, over the pose the animation gave them.
        private void Swing(double delta)
        {
            // A zero or negative delta would divide by zero in the rate of change below.
            if (_skeleton == null || _flaps.Length == 0 || delta <= 0) return;
            // A long frame is stepped as 0.05 s, so a stall can't kick the springs; a 0.2 s frame
            // counts as 0.05.
            var dt = (float)Math.Min(delta, 0.05);
            _surge = Ease(_surge, (_speed - _lastSpeed) / dt, delta, 8);
            _lastSpeed = _speed;
            // Radians behind the rest pose: at 5.5 with no change in speed, 0.2475. Braking makes
            // the surge negative and swings the flaps forward, down to -0.35; the most backward is
            // 0.5.
            var backward = Math.Clamp(0.045f * _speed + 0.05f * _surge, -0.35f, 0.5f);
            foreach (var flap in _flaps) flap.Swing(_skeleton, backward, dt);
        }

        /// The importer's own material, edited once for every Gloamer: Subsurface Scattering on (skin mode) and the Thickness map wired in.
        private static Material Skin(Material imported)
        {
            if (_skin != null) return _skin;
            // Anything other than a BaseMaterial3D is kept as imported.
            if (imported is not BaseMaterial3D skin) return _skin = imported;

            // Edited on a copy, so the imported material itself is left as loaded.
            var colour = (BaseMaterial3D)skin.Duplicate();
            colour.SubsurfScatterEnabled = true;
            colour.SubsurfScatterSkinMode = true;
            colour.SubsurfScatterStrength = 0.4f;
            var thickness = ResourceLoader.Load<Texture2D>(ThicknessPath, cacheMode: ResourceLoader.CacheMode.Reuse);
            // Without the Thickness map the skin still scatters, only without light through thin
            // parts.
            if (thickness != null)
            {
                colour.SubsurfScatterTransmittanceEnabled = true;
                colour.SubsurfScatterTransmittanceTexture = thickness;
                colour.SubsurfScatterTransmittanceColor = new Color(0.95f, 0.42f, 0.32f, 1f); // Light through a thin part: warm red.
                colour.SubsurfScatterTransmittanceDepth = 0.08f;
                colour.SubsurfScatterTransmittanceBoost = 0.25f;
            }
            return _skin = colour;
        }

        /// The eyes: the importer's own albedo, glossy and clear-coated, one material for every Gloamer.
        private static StandardMaterial3D Eye(Material imported)
        {
            if (_eye != null) return _eye;
            // When the import gives no BaseMaterial3D, a pale grey-blue is used instead.
            var colour = (imported as BaseMaterial3D)?.AlbedoColor ?? new Color(0.7f, 0.74f, 0.78f, 1f);
            return _eye = new StandardMaterial3D
            {
                AlbedoColor = colour,
                Roughness = 0.05f,
                MetallicSpecular = 0.8f,
                ClearcoatEnabled = true,
                Clearcoat = 1f,
                ClearcoatRoughness = 0.02f,
            };
        }

        /// The hair: ribbons drawn as strands that taper from root to tip, widened to stay unbroken far off, with a shine
        /// that runs along each strand. One material for every Gloamer.
        private static ShaderMaterial Hair() => _hair ??= new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = @"shader_type spatial;
render_mode cull_disabled;

uniform vec3 root_colour : source_color = vec3(0.02, 0.018, 0.017);
uniform vec3 tip_colour : source_color = vec3(0.055, 0.048, 0.042);

varying vec3 strand;

void vertex() {
    strand = normalize((MODELVIEW_MATRIX * vec4(BINORMAL, 0.0)).xyz);
    // Each ribbon is widened by about a pixel and a half on the screen, so one thinner than a pixel
    // further off is still drawn as an unbroken line, not a scatter of dots.
    float depth = max(-(MODELVIEW_MATRIX * vec4(VERTEX, 1.0)).z, 0.01);
    float pixel = depth * 2.0 / (PROJECTION_MATRIX[1][1] * VIEWPORT_SIZE.y);
    float scale = max(length(MODEL_MATRIX[0].xyz), 1e-4);
    VERTEX += normalize(TANGENT) * sign(UV.x - 0.5) * pixel * 0.75 / scale;
}

void fragment() {
    // Full width at the root, a fine point at the tip; a strand too thin to show its taper fills its
    // ribbon. Blender's glTF export flips v, so in Godot v is 1 at the root and 0 at the tip (as the
    // Veilwatcher's cards): along runs 0 at the root to 1 at the tip. (Before, read as UV.y, each lock
    // was full width and root-coloured at its tip and pointed at the scalp; the modeling agent found it,
    // 2026-11-06.)
    float along = 1.0 - UV.y;
    float across = abs(UV.x - 0.5) * 2.0;
    float width = mix(mix(1.0, 0.2, along), 1.0, smoothstep(0.25, 0.8, fwidth(across)));
    float aa = fwidth(across) * 1.5 + 1e-4;
    ALPHA = 1.0 - smoothstep(width - aa, width + aa, across);
    ALPHA_SCISSOR_THRESHOLD = 0.5;
    ALBEDO = mix(root_colour, tip_colour, along);
    ROUGHNESS = 0.5;
    SPECULAR = 0.2;
}

void light() {
    float ndl = dot(NORMAL, LIGHT);
    DIFFUSE_LIGHT += clamp((ndl + 0.5) / 1.5, 0.0, 1.0) * ATTENUATION * LIGHT_COLOR / PI;
    // Hair's shine runs along the strand: a fine white one and a broader one in the hair's colour.
    vec3 hv = normalize(LIGHT + VIEW);
    float th = dot(strand, hv);
    float s = sqrt(max(1.0 - th * th, 0.0));
    float shine = pow(s, 80.0) * 0.08 + pow(s, 16.0) * 0.03;
    SPECULAR_LIGHT += shine * clamp(ndl * 2.0 + 0.3, 0.0, 1.0) * ATTENUATION * LIGHT_COLOR / PI;
}",
            },
        };

        /// One flap: found by bone name, swung from the pose it has at rest.
        private sealed class Flap
        {
            private readonly int _bone;
            /// 1 or -1, by which way the bone faces at rest, so the swing always goes behind the creature.
            private readonly float _backward;
            /// <summary>
            /// The swing in radians, with _spin its rate.
            /// </summary>
            private float _angle;
            private float _spin;

            private Flap(int bone, float backward)
            {
                _bone = bone;
                _backward = backward;
            }

            public static Flap? Of(Skeleton3D skeleton, string name)
            {
                var bone = skeleton.FindBone(name);
                if (bone < 0) return null;
                // Which way it hangs at rest, in the model's own bones, so this holds against any rig.
                var basis = skeleton.GetBoneGlobalRest(bone).Basis;
                // The bone's Z is compared with Vector3.Back, (0, 0, 1).
                return new Flap(bone, basis.Z.Dot(Vector3.Back) >= 0 ? 1 : -1);
            }

            public void Rest(Skeleton3D skeleton) => skeleton.SetBonePoseRotation(_bone, skeleton.GetBoneRest(_bone).Basis.GetRotationQuaternion());

            public void Swing(Skeleton3D skeleton, float back, float dt)
            {
                // A damped spring with stiffness 70 and damping 7, stepped semi-implicitly (rate
                // first, then angle). Its damping ratio is about 0.42, so the flap overshoots and
                // sways for a while, about 0.83 s a swing.
                _spin += (70 * (back - _angle) - 7 * _spin) * dt;
                _angle += _spin * dt;
                var pose = skeleton.GetBonePoseRotation(_bone);
                // Multiplied on the right, so the swing turns about the bone's own X, over the
                // pose the animation left.
                skeleton.SetBonePoseRotation(_bone, pose * new Quaternion(Vector3.Right, _angle * _backward));
            }
        }
    }
}
