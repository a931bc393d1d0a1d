/*
 * Stages a ship's arrival from a jump as a timed effect, started either by a direct Trigger call
 * or by the per-frame Director scan of the raid session's ship nodes, with a seen-id set ensuring
 * each ship id is started at most once. Each Arrival record ages in _Process, which hides the
 * ship's visual for a hold period, then slides it in while driving a pooled flash/ring quad pair
 * and a fading light, and finally calls Finish to restore the visual and return the pooled quads.
 * Own arrivals also feed per-frame maxima into a full-screen tunnel shader overlay, unless screen
 * effects are reduced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Game.Client.Raid;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Space
{
    /// Jump arrival staging. An arriving ship is hidden for a short hold, then slides in from behind
    /// its exit point with a stretched visual, a core flash, a shockwave ring and a short-lived light.
    /// Own arrivals additionally drive a screen-space tunnel overlay.
    public partial class JumpArrival : Node3D
    {
        private readonly List<Arrival> _active = new();
        /// <summary>
        /// Ship ids that already had an arrival started, filled by both Trigger and Director;
        /// Director also adds ids it decides to skip, so those ships never get the effect later.
        /// </summary>
        private readonly HashSet<int> _seen = new();
        /// <summary>
        /// Flash/ring quad pairs filled with four pairs in _Ready; an arrival started while the
        /// pool is empty gets no flash or ring, only the light.
        /// </summary>
        private readonly Stack<(MeshInstance3D flash, MeshInstance3D ring)> _pool = new();
        private int _warm = 2;   // keeps the overlay visible for the first two frames
        /// <summary>
        /// Fixed seed, so the overlay shake offsets follow the same sequence on every run.
        /// </summary>
        private readonly Random _rng = new Random(7);
        /// <summary>
        /// The vertex stage builds a camera-facing quad sized by the length of the model's X axis;
        /// the core variant stretches it horizontally up to 6x at t = 0, back to 1x by t = 0.5,
        /// while the ring's radius grows from 0.15 to 1.0 of the quad half-size as t goes 0 to 1.
        /// </summary>
        private static readonly string FlashShader = @"shader_type spatial;
render_mode unshaded, blend_add, depth_draw_never, cull_disabled, shadows_disabled, fog_disabled;
// t: 0..1 effect time (< 0: invisible); ring: 0 = core flash + anamorphic streak, 1 = shockwave ring
uniform float t = -1.0;
uniform float ring = 0.0;
uniform vec3 tint = vec3(0.75, 0.88, 1.0);
void vertex() {
    float s = length(MODEL_MATRIX[0].xyz);
    vec3 vp = (VIEW_MATRIX * vec4(MODEL_MATRIX[3].xyz, 1.0)).xyz;
    vec2 q = VERTEX.xy * s;
    if (ring < 0.5) { q.x *= 1.0 + 5.0 * max(0.0, 1.0 - t * 2.0); } // horizontal jump streak shrinking into the flash
    POSITION = PROJECTION_MATRIX * vec4(vp + vec3(q, 0.0), 1.0);
}
void fragment() {
    if (t < 0.0) { discard; }
    vec2 c = UV * 2.0 - 1.0;
    float r = length(c);
    vec3 col;
    if (ring > 0.5) {
        float rad = 0.15 + t * 0.85;
        float w = 0.06 + t * 0.08;
        float band = exp(-pow((r - rad) / w, 2.0));
        col = tint * band * pow(1.0 - t, 1.6) * 1.6;
    } else {
        float core = exp(-r * r * 40.0) * 3.0 + exp(-r * r * 6.0) * 0.35;
        float streak = exp(-c.y * c.y * 1600.0) * (1.0 - abs(c.x)) * 1.0;
        col = (tint * core + vec3(0.8, 0.9, 1.0) * streak) * pow(max(0.0, 1.0 - t), 2.2);
    }
    ALBEDO = col;
}";
        private Shader _flashShader;
        /// <summary>
        /// The instance most recently made ready; Trigger does nothing while this is null.
        /// </summary>
        private static JumpArrival _current;
        private sealed class Arrival
        {
            public required ShipNode Node;
            public required bool Own;
            /// <summary>
            /// Seconds since the arrival started, advanced by frame delta.
            /// </summary>
            public double T;
            public Vector3 Exit;
            public MeshInstance3D Flash;
            public MeshInstance3D Ring;
            public OmniLight3D Light;
            /// <summary>
            /// Set once the exit sound has played, so it plays exactly once per arrival.
            /// </summary>
            public bool Boomed;
        }

        /// Starts the arrival effect for a ship node unless it was already seen.
        public static void Trigger(ShipNode node, bool own)
        {
            var j = _current;
            // HashSet.Add returns false for an id already present, which makes repeated triggers
            // for the same ship a no-op.
            if (j == null || !j._seen.Add(node.Ship.Id)) return;
            j.Start(node, own);
        }

        public override void _Ready()
        {
            _current = this;
            // Must be set before the Quad calls below, because each quad's material uses this
            // shader.
            _flashShader = new Shader { Code = FlashShader };
            for (int i = 0; i < 4; i++) _pool.Push((Quad(0), Quad(1)));
            // Screen-space tunnel for own jumps on a canvas layer below the HUD (-1).
            // Opt out: --reduce-screen-effects.
            var jumpUi = new CanvasLayer { Layer = -1, Name = "JumpTunnel" };
            AddChild(jumpUi);
            _overlayMat = new ShaderMaterial { Shader = new Shader { Code = TunnelShader } };
            _overlay = new ColorRect { Material = _overlayMat, MouseFilter = Control.MouseFilterEnum.Ignore };
            _overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            jumpUi.AddChild(_overlay);
        }
        /// <summary>
        /// Only clears the static reference if it still points here, so a newer instance that
        /// became current is not detached.
        /// </summary>
        public override void _ExitTree() { if (_current == this) _current = null; }

        /// Screen-space post-process for own jumps: zoom kick, radial blur with chromatic shift,
        /// moving streaks, tunnel vignette, exit flash and shake.
        private static readonly string TunnelShader = @"shader_type canvas_item;
uniform sampler2D screen_tex : hint_screen_texture, filter_linear_mipmap;
uniform float k = 0.0;      // tunnel strength 0..1
uniform float flash = 0.0;  // white-blue exit flash
uniform float kick = 0.0;   // FOV kick (screen-space zoom out)
uniform vec2 shake = vec2(0.0);
void fragment() {
    vec2 c = SCREEN_UV - 0.5;
    vec2 uv = 0.5 + c * (1.0 - 0.07 * kick) + shake;
    vec3 acc = vec3(0.0);
    for (int i = 0; i < 8; i++) {
        float s = 1.0 - float(i) * 0.014 * k;
        acc += texture(screen_tex, 0.5 + (uv - 0.5) * s).rgb;
    }
    acc /= 8.0;
    float ca = 0.006 * (k + kick) * length(c) * 2.0;
    vec3 col = vec3(texture(screen_tex, 0.5 + (uv - 0.5) * (1.0 + ca)).r, acc.g, texture(screen_tex, 0.5 + (uv - 0.5) * (1.0 - ca)).b);
    col = mix(col, acc, 0.6 * k);
    float ang = atan(c.y, c.x);
    float id = floor(ang * 90.0);
    float lane = pow(fract(sin(id * 43.13) * 9137.7), 14.0);
    float flow = fract(length(c) * 3.0 - TIME * 4.0 + fract(sin(id) * 71.0));
    col += vec3(0.55, 0.72, 1.0) * lane * smoothstep(0.08, 0.6, length(c)) * smoothstep(0.0, 0.3, flow) * k * 0.9;
    col *= 1.0 - 0.35 * k * smoothstep(0.2, 0.75, length(c)); // tunnel vignette
    col += vec3(0.85, 0.92, 1.0) * flash;
    COLOR = vec4(col, 1.0);
}";
        private ColorRect _overlay;
        private ShaderMaterial _overlayMat;
        /// <summary>
        /// Read once when the type is initialised; it suppresses the overlay and changes which
        /// arrival Capture follows.
        /// </summary>
        public static bool ReduceScreenEffects = Args.Has("--reduce-screen-effects");

        /// <summary>
        /// ring is 0 for the core flash and 1 for the shockwave; t starts at -1 so the shader
        /// discards every fragment until an arrival drives it.
        /// </summary>
        private MeshInstance3D Quad(float ring)
        {
            var mat = new ShaderMaterial { Shader = _flashShader };
            mat.SetShaderParameter("ring", ring);
            mat.SetShaderParameter("t", -1f);
            var mi = new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = Vector2.One },
                MaterialOverride = mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                // huge custom AABB: always stays in the frustum even if its transform is far away
                CustomAabb = new Aabb(-Vector3.One * 1e6f, Vector3.One * 2e6f),
            };
            AddChild(mi);
            return mi;
        }

        private void Start(ShipNode node, bool own)
        {
            var arrival = new Arrival { Node = node, Own = own };
            var b = node.GlobalTransform.Basis.Orthonormalized();
            arrival.Exit = node.GlobalPosition - b.Z * 25f;   // in front of the nose
            // Without a pooled pair, Flash and Ring stay null and the later null checks skip them.
            if (_pool.Count > 0)
            {
                (arrival.Flash, arrival.Ring) = _pool.Pop();
            }
            arrival.Light = new OmniLight3D
            {
                LightColor = new Color(0.75f, 0.88f, 1f, 1f),   // neutral-cyan
                LightEnergy = 0f,
                OmniRange = 400f,
                ShadowEnabled = false,  // avoid shadow-cubemap allocation mid-flash
            };
            AddChild(arrival.Light);
            arrival.Light.GlobalPosition = arrival.Exit;
            if (own) GameAssets.Play2D(this, "eng_boost_start", -4f);
            _active.Add(arrival);
        }

        public override void _Process(double delta)
        {
            // While warming up the overlay also stays visible if any arrival is active; after the
            // warm-up, visibility is decided only by the block after the loop.
            if (_warm > 0) { _warm--; _overlay.Visible = _warm > 0 || _active.Count > 0; }
            Director();
            float maxK = 0, maxFlash = 0, maxKick = 0, maxShake = 0;
            // Walks backwards because Finish removes the current index from the list.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var a = _active[i];
                a.T += delta;
                // A ship node freed mid-effect ends the arrival immediately.
                if (!GodotObject.IsInstanceValid(a.Node)) { Finish(a, i); continue; }
                float hold = a.Own ? 0.9f : 0.05f;
                float twT = (float)a.T - hold;                    // >= 0: after the exit flash started
                // Arrivals end at 2.6 s for own ships (0.9 hold) and 1.75 s for others (0.05
                // hold).
                float tail = hold + 1.7f;
                if (a.Own)
                {
                    // Tunnel strength ramps to full within 0.25 s and fades across the hold
                    // boundary; for an own arrival at T = 0.5 this gives min(0.5/0.25, 1) * (1 -
                    // SmoothStep(0.8, 1.15, 0.5)) = 1 * 1 = 1.
                    maxK = Mathf.Max(maxK, Mathf.Clamp((float)a.T / 0.25f, 0f, 1f) * (1f - Mathf.SmoothStep(hold - 0.1f, hold + 0.25f, (float)a.T)));
                    // The kick rises linearly across the hold, then decays; at twT = 0.2 it is
                    // exp(-0.6), about 0.55.
                    maxKick = Mathf.Max(maxKick, twT < 0 ? Mathf.Clamp((float)a.T / hold, 0f, 1f) : Mathf.Exp(-twT * 3f));
                    maxShake = Mathf.Max(maxShake, twT < 0 ? 0.25f : Mathf.Exp(-twT * 2.5f));
                    maxFlash = Mathf.Max(maxFlash, twT < 0 ? 0f : 0.25f * Mathf.Exp(-twT * 10f));
                }

                var v = a.Node.Visual;
                if (twT < 0)
                {   // hidden phase: nothing visible (ship is at the exit point, flash still building)
                    v.Visible = false;
                }
                else
                {
                    // Cubic ease-out over 0.8 s; at twT = 0.4, u = 0.5 and ease = 0.875, so an own
                    // ship sits 140 * 0.125 = 17.5 units back along local +Z with a Z scale of
                    // 1.375.
                    float u = Mathf.Clamp(twT / 0.8f, 0f, 1f);
                    float ease = 1f - Mathf.Pow(1f - u, 3f);
                    float backOff = (a.Own ? 140f : 420f) * (1f - ease);
                    v.Visible = true;
                    v.Position = new Vector3(0, 0, backOff);
                    v.Scale = new Vector3(1, 1, 1 + (a.Own ? 3f : 7f) * (1f - ease));   // longer streak while it is far away
                }
                if (twT >= 0 && !a.Boomed)
                {
                    a.Boomed = true;
                    if (a.Own) GameAssets.Play2D(this, "jump_exit", 0f);
                    else GameAssets.Play3D(this, "jump_exit", a.Exit, -2f);
                }

                // flash core/ring: offset along the exit corridor so they do not overlap the ship
                float k = twT < 0 ? -1f : Mathf.Clamp(twT / 1.4f, 0f, 1f);
                // Own flashes sit 180 units ahead of the ship, others 20 units ahead.
                var centre = a.Node.GlobalPosition - a.Node.GlobalTransform.Basis.Orthonormalized().Z * (a.Own ? 180f : 20f);
                var cam = GetViewport().GetCamera3D();
                float dist = cam != null ? cam.GlobalPosition.DistanceTo(centre) : 300f;
                // Beyond 600 units (own) or 700 units (other) the size grows with distance, e.g.
                // 50 at 1000 units; the flash is then scaled 2x and the ring 5x.
                float size = Mathf.Max(a.Own ? 30f : 35f, dist * 0.05f);   // keeps apparent size constant with distance
                if (a.Flash != null && a.Ring != null)
                {
                    a.Flash.GlobalPosition = centre; a.Ring.GlobalPosition = centre;
                    a.Flash.Scale = Vector3.One * size * 2f;
                    a.Ring.Scale = Vector3.One * size * 5f;
                    ((ShaderMaterial)a.Flash.MaterialOverride).SetShaderParameter("t", k >= 1f ? -1f : k);
                    ((ShaderMaterial)a.Ring.MaterialOverride).SetShaderParameter("t", k >= 1f ? -1f : k);
                }
                if (a.Light != null)
                {
                    a.Light.GlobalPosition = centre;
                    // Energy is 8 at the exit moment and falls to about 1.1 after 0.5 s.
                    a.Light.LightEnergy = twT < 0 ? 0f : 8f * Mathf.Exp(-twT * 4f);
                }
                if (a.T > tail) Finish(a, i);
            }
            Capture();
            if (_overlayMat != null && _overlay != null)
            {
                // The overlay uses the strongest value of each channel across all own arrivals, so
                // overlapping jumps do not add up.
                bool active = !ReduceScreenEffects && (maxK > 0.001f || maxFlash > 0.001f || maxKick > 0.001f || maxShake > 0.001f);
                _overlay.Visible = active || _warm > 0;
                if (active)
                {
                    _overlayMat.SetShaderParameter("k", maxK);
                    _overlayMat.SetShaderParameter("flash", maxFlash);
                    _overlayMat.SetShaderParameter("kick", maxKick);
                    // The offset is in screen-UV units, so full shake moves the image by at most
                    // 0.002 in each direction.
                    float sh = maxShake * 0.004f;
                    _overlayMat.SetShaderParameter("shake", new Vector2(((float)_rng.NextDouble() - 0.5f) * sh, ((float)_rng.NextDouble() - 0.5f) * sh));
                }
            }
        }

        /// Look-dev: BRARATO_LOOKDEV_JUMPSHOTS=<prefix> writes <prefix>_start/_mid/_end.png at
        /// 0.5/1.15/2.2s (own) or 0.15/0.45/1.3s (other).
        private static readonly string ShotPrefix = Godot.OS.GetEnvironment("BRARATO_LOOKDEV_JUMPSHOTS") is { Length: > 0 } s ? s : null;
        private int _shot;
        private void Capture()
        {
            // _shot is never reset, so one run writes at most three images.
            if (ShotPrefix == null || _shot >= 3 || _active.Count == 0) return;
            // Follows an own arrival normally and another ship's arrival when screen effects are
            // reduced, falling back to the first active arrival.
            var a = _active.FirstOrDefault(x => x.Own != ReduceScreenEffects) ?? _active[0];
            double[] t = a.Own ? new[] { 0.5, 1.15, 2.2 } : new[] { 0.15, 0.45, 1.3 };
            string[] name = { "start", "mid", "end" };
            // Takes at most one shot per frame, so each later shot waits at least one more frame
            // even if its time has already passed.
            if (a.T < t[_shot]) return;
            GetViewport().GetTexture().GetImage().SavePng(ShotPrefix + "_" + name[_shot] + ".png");
            GD.Print($"[jump] frame {name[_shot]} at {a.T:0.00}s own={a.Own}");
            _shot++;
        }

        /// <summary>
        /// Resets the visual to its resting transform, hides and returns the quad pair to the pool,
        /// frees the light and drops the record; callers must pass the record's current list index.
        /// </summary>
        private void Finish(Arrival a, int index)
        {
            if (GodotObject.IsInstanceValid(a.Node))
            {
                var v = a.Node.Visual;
                v.Visible = true; v.Position = Vector3.Zero; v.Scale = Vector3.One;
            }
            if (a.Flash != null && a.Ring != null)
            {
                ((ShaderMaterial)a.Flash.MaterialOverride).SetShaderParameter("t", -1f);
                ((ShaderMaterial)a.Ring.MaterialOverride).SetShaderParameter("t", -1f);
                _pool.Push((a.Flash, a.Ring));
            }
            a.Light?.QueueFree();
            _active.RemoveAt(index);
        }

        /// Picks up ship nodes replicated while our session exists (joins, clone revive, succession).
        private void Director()
        {
            var raid = RaidSession.Current;
            if (raid == null) return;
            foreach (var (id, node) in raid.ShipNodes)
            {
                // Nodes not yet in the tree are skipped without being marked, so they are checked
                // again on later frames.
                if (_seen.Contains(id) || !node.IsInsideTree()) continue;
                _seen.Add(id);
                bool own = id == raid.C.MyShip;
                bool playerSpawn = raid.World?.Layout is RaidWorldLayout l
                    && l.PlayerSpawns.Any(p => p.DistanceSquaredTo(node.GlobalPosition) < 600f * 600f);
                if (!own && !playerSpawn && !Args.Has("--jump-all")) continue;
                Start(node, own);
            }
        }
    }
}
