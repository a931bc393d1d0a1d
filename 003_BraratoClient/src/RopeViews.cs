/*
 * Draws every rope the game client reports as a cord mesh plus a wound band on its drum.
 * OnRopeChanged rebuilds a rope's nodes when its item, axis, drum or pulleys change, and otherwise
 * only swaps in the new message. Each frame, _Process eases the shown speed and calls Draw. Draw
 * lays a local Rope once it can, relays it when a body-tied end drifts, and rebuilds meshes only
 * when something visible moved. A wheel map from drum and pulley blocks to ropes is rebuilt after
 * every change and answers the spin and drum queries. Initialize supplies the client and body
 * views that every later step reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client
{
    /// <summary>
    /// Draws each rope as a round cord along its laid path, sagging where it has slack,
    /// and as a band of wound cord on its drum.
    /// </summary>
    public partial class RopeViews : Node3D
    {
        /// <summary>
        /// Length of the speed ease. At 0.1 s into it, EaseLeft is 0.15, so Shown has moved 1 -
        /// 0.15/0.25 = 40% of the way from EaseFrom to the new speed.
        /// </summary>
        private const double EaseSeconds = 0.25;
        /// <summary>
        /// Edge of one block in world units. Block positions are scaled by it for tie boxes and
        /// drum centres, and the drum barrel is this less 0.1.
        /// </summary>
        private static readonly float Size = 0.5f;
        private const double RoundEveryM = 0.04;
        /// <summary>
        /// Faces around the cord. Each path segment emits this many quads of two triangles, so 12
        /// triangles per segment.
        /// </summary>
        private const int Sides = 6;
        /// <summary>
        /// Hanging slack at or below this is drawn as a straight last leg; above it the leg is
        /// replaced by a sag curve.
        /// </summary>
        private const double SlackM = 0.05;
        /// <summary>
        /// Pieces in the sag curve, giving 17 points.
        /// </summary>
        private const int SlackPieces = 16;
        /// <summary>
        /// Caps the band's extra radius, and is also the smallest fraction of the barrel length the
        /// band covers.
        /// </summary>
        private const float MostWoundM = 0.05f;
        /// <summary>
        /// How far a body-tied end must move from where the rope was last laid before Draw relays
        /// it; compared squared.
        /// </summary>
        private const float RelayM = 0.02f;

        /// <summary>
        /// Views keyed by rope id. Entries are added, replaced and removed only in OnRopeChanged.
        /// </summary>
        private readonly Dictionary<int, RopeView> _ropes = new();

        // Each drum and pulley block, to the rope over it and its place along that rope (0 for the drum).
        private readonly Dictionary<BlockPos, (RopeView Rope, int Outward)> _wheels = new();
        private GameClient _client = null!;
        private BodyViews _bodies = null!;
        private Godot.Material _fibre = null!;

        /// <summary>
        /// Texture repeat factors shared by the cord's UVs and the band's uv_scale, so both scale
        /// the fibre picture alike.
        /// </summary>
        private const float PictureAlong = 10.995575f;
        private const float PictureRound = 0.42857143f;
        /// <summary>
        /// Grey level for the rope shader's albedo, converted from linear to sRGB.
        /// </summary>
        private const float RopeTone = 0.66f;

        /// <summary>
        /// Subscribing here is what feeds OnRopeChanged; no rope is drawn before this runs.
        /// </summary>
        public void Initialize(GameClient client, BodyViews bodies)
        {
            _client = client;
            _bodies = bodies;
            client.RopeChanged += OnRopeChanged;
        }

        public override void _Ready()
        {
            // Prefers the rope coil item's material with vertex tint off and a fixed grey.
            // Otherwise it falls back to a plain fibre-coloured material that draws back faces.
            if (ItemArt.LookOf("rope_coil", "Rope", Vector2.One) is { } look)
            {
                look.SetShaderParameter("vertex_tint", false);
                look.SetShaderParameter("albedo_colour",
                    new Color(RopeTone, RopeTone, RopeTone).LinearToSrgb());
                _fibre = look;
            }
            else _fibre = new StandardMaterial3D
            {
                AlbedoColor = ItemIcon.Fibre,
                Roughness = 1f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
        }

        /// <summary>How fast a wheel's rope turns it right now, or null when no laid rope runs over it.</summary>
        public double? SpinOf(BlockPos wheel)
        {
            // Null when the block isn't mapped or the rope isn't laid yet. The spin is the eased
            // shown speed times the path's spin factor at this wheel's place.
            if (!_wheels.TryGetValue(wheel, out var entry) || entry.Rope.Rope?.Path is not { } path)
                return null;
            return entry.Rope.Shown * path.SpinAt(entry.Outward);
        }

        /// <summary>True when the block is a pulley some rope runs over.</summary>
        public bool RunsOver(BlockPos wheel) => _wheels.TryGetValue(wheel, out var entry) && entry.Outward > 0;

        /// <summary>
        /// For a drum block, the cord let out right now and the cord still wound on it; null otherwise.
        /// </summary>
        public (double Outward, double Width)? OnDrum(BlockPos drum)
        {
            // Only the drum entry (place 0) answers; pulleys give null. Wound cord is the total
            // less what is out now, never below zero.
            if (!_wheels.TryGetValue(drum, out var entry) || entry.Outward != 0) return null;
            var outward = OutNow(entry.Rope);
            return (outward, Math.Max(0, Total(entry.Rope.Message) - outward));
        }

        public override void _Process(double delta)
        {
            foreach (var view in _ropes.Values)
            {
                // EaseLeft counts down to zero. While it is positive, Shown blends linearly from
                // EaseFrom; after that it equals the message speed. Draw runs for every view but
                // returns early when nothing visible changed.
                view.EaseLeft = Math.Max(0, view.EaseLeft - delta);
                view.Shown = view.EaseLeft > 0
                    ? view.EaseFrom + (view.Message.SpeedMps - view.EaseFrom) * (1 - view.EaseLeft / EaseSeconds)
                    : view.Message.SpeedMps;
                Draw(view);
            }
        }

        private void OnRopeChanged(int id)
        {
            // A rope missing from the client has been removed. Its node is freed and the wheels
            // are remapped so its drum and pulleys stop answering.
            if (!_client.Ropes.TryGetValue(id, out var message))
            {
                if (_ropes.Remove(id, out var gone))
                {
                    gone.Root.QueueFree();
                    Map();
                }

                return;
            }

            // The laid Rope and the band's placement depend on item, axis, drum and pulleys, so a
            // change in any of them builds a fresh view. A fresh view has Rope null, so Draw lays
            // it anew.
            if (!_ropes.TryGetValue(id, out var view) || !view.Matches(message))
            {
                view?.Root.QueueFree();
                var root = new Node3D { Name = $"Rope_{id}" };
                var mesh = new ImmediateMesh();
                root.AddChild(new MeshInstance3D { Mesh = mesh, MaterialOverride = _fibre });
                // The band sits at the drum centre, with its cylinder axis along x for Axis 0 and
                // along z otherwise. A shader material is duplicated so each band's uv_scale can
                // differ; a plain material is shared.
                var band = new MeshInstance3D
                {
                    Mesh = new CylinderMesh { RadialSegments = 32, Rings = 1 },
                    MaterialOverride = _fibre is ShaderMaterial look ? (Godot.Material)look.Duplicate() : _fibre,
                    Position = Centre(message.Drum),
                    Rotation = message.Axis == 0 ? new Godot.Vector3(0, 0, -Mathf.Pi / 2) : new Godot.Vector3(Mathf.Pi / 2, 0, 0),
                    Visible = false,
                };
                root.AddChild(band);
                AddChild(root);
                view = new RopeView(message, root, mesh, band);
                _ropes[id] = view;
            }

            view.Message = message;
            // Arrival time in seconds; OutNow extrapolates the cord let out from it.
            view.Told = Time.GetTicksMsec() / 1000.0;
            // The ease starts from the speed shown now.
            view.EaseFrom = view.Shown;
            view.EaseLeft = EaseSeconds;
            // Forces the next Draw to rebuild the meshes even if tie, slack and wound look
            // unchanged.
            view.Dirty = true;
            Map();
        }

        private void Map()
        {
            _wheels.Clear();
            // Ordering by id means a block shared by two ropes maps to the lowest-id rope, since
            // TryAdd keeps the first. The drum gets place 0 and pulley i gets i + 1.
            foreach (var view in _ropes.Values.OrderBy(v => v.Message.Id))
            {
                _wheels.TryAdd(view.Message.Drum, (view, 0));
                for (var i = 0; i < view.Message.Pulleys.Count; i++)
                    _wheels.TryAdd(view.Message.Pulleys[i].Item1, (view, i + 1));
            }
        }

        private void Draw(RopeView view)
        {
            var message = view.Message;
            // Laying waits until the item is known and has rope info and the tie box resolves.
            // Until then the root is hidden and the attempt repeats every frame.
            if (view.Rope == null)
            {
                if (!_client.Items.Contains(message.Item) || _client.Items[message.Item].Rope is null
                    || TieBox(message) is not { } start)
                {
                    view.Root.Visible = false;
                    return;
                }

                var rope = new Rope(message.Id, _client.Items[message.Item], message.Owner)
                {
                    Lengths = message.Lengths,
                };
                // A failed Lay leaves Rope null, so the view stays hidden and laying is retried
                // next frame.
                if (!rope.Lay(DrumOf(message), PulleysOf(message), start))
                {
                    view.Root.Visible = false;
                    return;
                }

                view.Rope = rope;
                view.TieAt = rope.TieAt;
                view.RelaidAt = rope.TieAt;
                view.Dirty = true;
            }

            view.Root.Visible = true;
            var info = view.Rope.Info;
            var thick = (float)Math.Max(0.005, info.ThicknessCm / 100d);

            var box = TieBox(message);
            // Only body-tied ends with a box relay, and only after moving more than RelayM since
            // the last lay. If Relay fails, RelaidAt stays put and it retries next frame.
            if (box.HasValue && message.TieBody != 0
                && Vector3.DistanceSquared(view.TieAt, view.RelaidAt) > RelayM * RelayM
                && view.Rope.Relay(DrumOf(message), PulleysOf(message), view.TieAt))
            {
                view.RelaidAt = view.TieAt;
                view.Dirty = true;
            }

            var path = view.Rope.Path;
            // The tie point follows the path's departure point onto the tie box, or is that
            // departure point alone when there is no box.
            view.TieAt = box is { } tie
                ? RopePath.TieOn(tie, path.DepartureToward(view.TieAt))
                : path.DepartureToward(view.TieAt);
            var coiled = OutNow(view);
            var carried = path.DepartureToward(view.TieAt);
            // Hang is the cord out beyond the in-plane path and the straight last leg. For
            // example, 3 m out, 2.4 m in plane and a 0.5 m leg leave 0.1 m of hang. With no box
            // there is no hang.
            var hang = box.HasValue
                ? Math.Max(0, coiled - path.InPlaneM - Vector3.Distance(carried, view.TieAt))
                : 0;
            var wound = Math.Max(0, Total(message) - coiled);

            // Skips the rebuild unless the tie moved over 1 mm, or the slack or wound cord changed
            // by 1 cm or more.
            if (!view.Dirty && Vector3.DistanceSquared(view.TieAt, view.DrawnTie) < 0.000001f
                && Math.Abs(hang - view.DrawnSlack) < 0.01 && Math.Abs(wound - view.DrawnWound) < 0.01)
                return;
            view.Dirty = false;
            (view.DrawnTie, view.DrawnSlack, view.DrawnWound) = (view.TieAt, hang, wound);

            var cord = path.Line(view.TieAt, RoundEveryM).ToList();

            // The tie point is dropped and the sag from the carried point takes the last leg's
            // place; Skip(1) drops the sag's start point.
            if (hang > SlackM)
            {
                cord.RemoveAt(cord.Count - 1);
                cord.AddRange(Sagging(carried, view.TieAt, hang).Skip(1));
            }
            Cord(view.Mesh, cord, thick / 2);
            Band(view, (float)message.DrumRadiusM, thick, wound);
        }

        /// <summary>
        /// A parabolic sag between two points for the given slack, pulled down off the chord;
        /// just the two points where the chord is too short or too steep to sag.
        /// </summary>
        private static List<Vector3> Sagging(Vector3 from, Vector3 to, double slackM)
        {
            var chord = to - from;
            var span = chord.Length();
            var down = new Vector3(0, -1, 0);
            // This is straight down with the chord's component removed. Its length is 1 for a
            // level chord and falls toward 0 as the chord turns vertical. Below 0.2, which is
            // within about 11.5° of vertical, no sag is drawn.
            var off = span > 0.0001f ? down - chord * (Vector3.Dot(down, chord) / (span * span)) : Vector3.Zero;
            if (span < 0.0001f || off.Length() < 0.2f)
                return new List<Vector3> { from, to };
            // This is the peak dip of a shallow parabola whose extra arc length equals the slack,
            // capped at span + slack. Dividing by the length of off makes the dip along off
            // exactly that. For a 2 m span with 0.3 m slack it is √0.225 ≈ 0.47 m at the midpoint.
            var height = (float)Math.Min(Math.Sqrt(3 * span * slackM / 8), span + slackM) / off.Length();
            var dip = new List<Vector3>();
            for (var i = 0; i <= SlackPieces; i++)
            {
                var u = (float)i / SlackPieces;
                dip.Add(from + chord * u + off * (4 * height * u * (1 - u)));
            }
            return dip;
        }

        private void Cord(ImmediateMesh mesh, IReadOnlyList<Vector3> points, float radius)
        {
            mesh.ClearSurfaces();
            if (points.Count < 2)
                return;

            mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles, _fibre);
            // The texture's x coordinate runs along the cord as distance over this repeat length.
            // Since took carries over between segments, the picture does not restart at each
            // joint.
            var round = PictureAlong * radius * 2;
            var took = 0f;
            for (var i = 1; i < points.Count; i++)
            {
                var a = ToGodot(points[i - 1]);
                var b = ToGodot(points[i]);
                var leg = b - a;
                // Skips near-zero segments, which would have no direction to normalize.
                if (leg.LengthSquared() < 0.00000001f)
                    continue;
                var axis = leg.Normalized();
                // Any reference not parallel to the segment works. Up is swapped for Right when
                // the segment lies within about 26° of vertical.
                var right = Mathf.Abs(axis.Dot(Godot.Vector3.Up)) < 0.9f ? axis.Cross(Godot.Vector3.Up).Normalized() : axis.Cross(Godot.Vector3.Right).Normalized();
                var up = axis.Cross(right);
                var v0 = took / round;
                var v1 = (took + leg.Length()) / round;
                took += leg.Length();
                for (var k = 0; k < Sides; k++)
                {
                    var angle = k * (Mathf.Pi * 2) / Sides;
                    var angle2 = (k + 1) * (Mathf.Pi * 2) / Sides;
                    var o = right * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    var o2 = right * Mathf.Cos(angle2) + up * Mathf.Sin(angle2);
                    var u0 = k * PictureRound / Sides;
                    var u1 = (k + 1) * PictureRound / Sides;

                    // Two triangles per side between ring a and ring b. Normals point straight out
                    // from the axis, and the tangent runs along it.
                    foreach (var (position, normal, uv) in new[]
                    {
                        (a + o * radius, o, new Vector2(v0, u0)),
                        (b + o * radius, o, new Vector2(v1, u0)),
                        (b + o2 * radius, o2, new Vector2(v1, u1)),
                        (a + o * radius, o, new Vector2(v0, u0)),
                        (b + o2 * radius, o2, new Vector2(v1, u1)),
                        (a + o2 * radius, o2, new Vector2(v0, u1)),
                    })
                    {
                        mesh.SurfaceSetNormal(normal);
                        mesh.SurfaceSetTangent(new Plane(axis, 1f));
                        mesh.SurfaceSetUV(uv);
                        mesh.SurfaceAddVertex(position);
                    }
                }
            }
            mesh.SurfaceEnd();
        }

        private static void Band(RopeView view, float drumRadius, float thick, double wound)
        {
            // One layer holds barrel/thick wraps, each the circumference at the cord's centre.
            // With a 0.4 barrel, 1 cm cord and 0.1 m drum radius, that is 40 × 2π × 0.105 ≈ 26.4 m
            // per layer, so turns counts layers.
            var barrel = Size - 0.1f;
            var perTurn = barrel / thick * (Mathf.Pi * 2) * (drumRadius + thick / 2);
            var turns = perTurn > 0 ? (float)(wound / perTurn) : 0;
            view.Band.Visible = wound > 0.01 && drumRadius > 0;
            if (!view.Band.Visible)
                return;

            var cylinder = (CylinderMesh)view.Band.Mesh;
            // The radius grows one cord thickness per layer, counting at least one, and by at most
            // 5 cm. Height is the layer fraction of the barrel, clamped between 0.05 and the full
            // barrel.
            var radius = drumRadius + Math.Min(MostWoundM, thick * Math.Max(1, turns));
            (cylinder.TopRadius, cylinder.BottomRadius) = (radius, radius);
            cylinder.Height = barrel * Math.Clamp(turns, MostWoundM, 1);
            if (view.Band.MaterialOverride is ShaderMaterial shader)
                shader.SetShaderParameter("uv_scale",
                    new Vector2((Mathf.Pi * 2) * radius / (PictureAlong * thick), cylinder.Height / thick * PictureRound));
        }

        /// <summary>
        /// The cord let out right now: the message's length moved on at its speed since it
        /// arrived, clamped to the whole rope.
        /// </summary>
        private static double OutNow(RopeView view)
        {
            // A positive speed draws cord in. With 5 m out at 0.5 m/s and 2 s elapsed, 4 m is out,
            // clamped to between zero and the whole rope.
            var since = Math.Max(0, Time.GetTicksMsec() / 1000.0 - view.Told);
            return Math.Clamp(view.Message.OutM - view.Message.SpeedMps * since, 0, Total(view.Message));
        }

        /// <summary>
        /// Whole rope length: cord out plus cord wound in the message.
        /// </summary>
        private static double Total(RopeMessage message) => message.OutM + message.WoundM;

        private TurnedBox? TieBox(RopeMessage message)
        {
            // TieBody 0 means a world block, whose box is that block's cube. Otherwise the body's
            // drawn box is preferred, then its predicted pose; with neither, the result is null.
            if (message.TieBody == 0)
            {
                var block = new Vector3(message.Tie.X, message.Tie.Y, message.Tie.Z) * Size;
                return TurnedBox.Of((block, block + new Vector3(Size)));
            }

            if (_bodies.DrawnBoxOf(message.TieBody, message.Tie) is { } live)
                return live;

            if (_client.PoseAt(message.TieBody, _client.PredictedTick) is not { } pose)
                return null;
            var (position, turns) = pose;
            // The box centre is the block's centre turned by the body's rotation and offset by its
            // position; the half extent is half a block.
            return new TurnedBox(position + TurnedBox.Turn((new Vector3(message.Tie.X, message.Tie.Y, message.Tie.Z) + new Vector3(0.5f)) * Size, turns),
                new Vector3(Size / 2), turns);
        }

        /// <summary>
        /// Shapes the drum as the tuple that Rope.Lay and Relay take.
        /// </summary>
        private static (BlockPos At, double R, int Axis) DrumOf(RopeMessage message) =>
            (message.Drum, (double)message.DrumRadiusM, message.Axis);

        private static List<(BlockPos At, double R, int Axis)> PulleysOf(RopeMessage message) =>
            message.Pulleys.Select(p => (p.Item1, (double)p.Item2, (int)p.Item3)).ToList();

        private static Godot.Vector3 Centre(BlockPos position) =>
            new Godot.Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * Size;

        private static Godot.Vector3 ToGodot(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);

        /// <summary>
        /// Per-rope draw state. Message and Told drive extrapolation, Shown, EaseFrom and EaseLeft
        /// drive the speed ease, TieAt and RelaidAt drive relaying, and the Drawn fields drive the
        /// skip check in Draw.
        /// </summary>
        private sealed class RopeView
        {
            public RopeView(RopeMessage message, Node3D root, ImmediateMesh mesh, MeshInstance3D band)
            {
                Message = message;
                Root = root;
                Mesh = mesh;
                Band = band;
                Dirty = true;
            }

            public RopeMessage Message { get; set; }
            public double Told { get; set; }
            public Node3D Root { get; }
            public ImmediateMesh Mesh { get; }
            public MeshInstance3D Band { get; }
            public Rope? Rope { get; set; }
            public double Shown { get; set; }
            public double EaseFrom { get; set; }
            public double EaseLeft { get; set; }
            public Vector3 TieAt { get; set; }
            public Vector3 RelaidAt { get; set; }
            public bool Dirty { get; set; }
            public Vector3 DrawnTie { get; set; }
            public double DrawnSlack { get; set; }
            public double DrawnWound { get; set; }

            /// <summary>Whether a new message keeps the same item, axis, drum and pulleys, so this view can stay.</summary>
            public bool Matches(RopeMessage other) => other.Item == Message.Item
                && other.Axis == Message.Axis
                && other.Drum == Message.Drum
                && other.Pulleys.SequenceEqual(Message.Pulleys);
        }
    }
}
