using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>Draws the moving bodies the server tells of (carts, sledges and loads hanging from
/// ropes). Each is posed at the predicted tick and eased over small corrections, so motion stays
/// smooth between the server's updates.</summary>
public partial class BodyViews : Node3D
{
    /// <summary>Seconds a removed body's drawing stays before it is freed, for bodies flagged
    /// <see cref="Falling"/>.</summary>
    private const double KeptSeconds = 0.5;
    /// <summary>Time constant over which a correction's offset fades, so what is drawn catches up
    /// with what is told: smoothing a slip, not a leap.</summary>
    private const double GlideSeconds = 0.08;
    /// <summary>Largest slip corrected gradually; more than this snaps.</summary>
    private const float GlideAtMostM = 1f;
    /// <summary>Largest turn corrected gradually; more than this snaps.</summary>
    private const float GlideAtMostRadians = 0.5f;
    /// <summary>Time constant over which wheels ease to the speed the body's motion gives them.</summary>
    private const double RollEaseSeconds = 0.15;
    /// <summary>Speed a wheel counts as standing: arrival is never told exactly at zero.</summary>
    private const float StandingMps = 0.05f;
    /// <summary>Blocks per side of a draw group: a whole draw is one mesh to triangulate, so a
    /// large body is cut into pieces small enough to triangulate one at a time.</summary>
    private const int GroupBlocks = 28;
    /// <summary>Daylight change that relights a body already drawn: roughly what moving in the sun
    /// changes it by.</summary>
    private const float RelightAt = 0.2f;
    /// <summary>Seconds between looks at the daylight over a drawn body.</summary>
    private const double LookSeconds = 1;
    /// <summary>Size of a block in world units.</summary>
    private static readonly float Size = 0.5f;

    /// <summary>Seconds after which a pending drawing replaces the shown one even if not all of its
    /// detached meshes are filled yet.</summary>
    private const double SwapSeconds = 1;

    /// <summary>How far above the top of a piece the feet may be and still count as standing on it.</summary>
    private const float RiderAboveM = 0.1f;
    /// <summary>How far below the top of a piece the feet may be and still count as standing on it.</summary>
    private const float RiderBelowM = 0.05f;

    /// <summary>Body flag whose removal keeps the drawing a moment and that stops wheels rolling.</summary>
    private const byte Falling = 1;
    /// <summary>Body flag of a body someone holds.</summary>
    private const byte Held = 2;

    private readonly Dictionary<int, BodyView> _bodies = new();
    /// <summary>Drawings of removed bodies, kept a while before they are freed.</summary>
    private readonly List<(Node3D Node, double TimeLeft)> _going = new();

    private GameClient _client = null!;
    private ChunkRenderer _renderer = null!;
    private MechanismViews _mechanisms = null!;

    public void Initialize(GameClient client, ChunkRenderer renderer, MechanismViews mechanisms)
    {
        _client = client;
        _renderer = renderer;
        _mechanisms = mechanisms;
        client.BodyChanged += OnBodyChanged;
        client.BodyMoved += OnBodyMoved;
    }

    /// <summary>A body's drawn place, if any: where what is showing it is.</summary>
    public Vector3? DrawnAt(int id) => _bodies.TryGetValue(id, out var view) ? view.Drawn : null;

    /// <summary>A body's drawn pose, if any: where and which way what is showing it is.</summary>
    public (Vector3 Place, float Heading)? DrawnPose(int id)
    {
        if (!_bodies.TryGetValue(id, out var view))
        {
            return null;
        }
        return (view.Drawn, view.DrawnHeading);
    }

    /// <summary>The drawn box of a block carried by a body, if the body is known here.</summary>
    public TurnedBox? DrawnBoxOf(int id, BlockPos offset) =>
        _bodies.TryGetValue(id, out var view) ? Posed(view).TurnedBoxOf(offset) : null;

    /// <summary>How far the body under a standing place has carried it from the given tick to the
    /// predicted one, with what is left of its drawn correction: what moves a rider along with the
    /// body beneath.</summary>
    public Vector3 RideShift(Vector3 feet, double tick)
    {
        // The first body the feet stand on is taken, with bodies tried in dictionary order.
        foreach (var view in _bodies.Values)
        {
            // Whether the feet stand on it is judged at the given tick.
            var (place, heading) = GameClient.PoseAt(view.Told, tick);
            // Stands leaves the shared shape posed at this tick. Posed sets it back to the drawn
            // pose before aims or boxes use it.
            if (!Stands(feet, view, place, heading))
            {
                continue;
            }
            var (pose, headed) = GameClient.PoseAt(view.Told, _client.PredictedTick);
            // The feet are carried from the body's pose at the given tick to its drawn pose at the
            // predicted one, and the feet are then taken away to leave the shift. A body that has
            // not moved gives zero.
            return MovingBody.Carried(feet, place, heading, pose + view.Offset, headed + view.HeadingOffset) - feet;
        }
        return Vector3.Zero;
    }

    /// <summary>The nearest block in reach among bodies, if a body is what an aim meets first.</summary>
    /// <param name="eye">Where the aim starts, in metres.</param>
    /// <param name="forward">The unit direction it points.</param>
    /// <param name="reach">How far to look, in metres.</param>
    public CartAim? Aimed(Vector3 eye, Vector3 forward, float reach)
    {
        CartAim? best = null;
        var reachLeft = reach;
        foreach (var (id, view) in _bodies)
        {
            var shape = Posed(view);
            var (box, highest) = shape.Bounds;
            // This is the point of the body's bounds nearest the eye. A body whose bounds lie
            // beyond the reach left is skipped before the finer test.
            if (Vector3.Distance(eye, Vector3.Clamp(eye, box, highest)) > reachLeft)
            {
                continue;
            }
            if (shape.Aimed(eye, forward, reachLeft) is { } hit)
            {
                // The reach shrinks to this hit, so later bodies are searched only as far as it.
                reachLeft = hit.Item3;
                best = new CartAim(id, hit.Item1, hit.Item2, hit.Item3);
            }
        }
        return best;
    }

    /// <summary>Where an aimed block stands as drawn: the aimed part's own box where a part fills
    /// it, else the block's.</summary>
    public TurnedBox? BoxOf(CartAim aim)
    {
        if (!_bodies.TryGetValue(aim.Body, out var view))
        {
            return null;
        }
        var shape = Posed(view);
        // With no part at the offset, FirstOrDefault gives a default pair whose part is null, and
        // the block's own box is used.
        var part = aim.Part ? shape.Parts.FirstOrDefault(p => p.Item1 == aim.Offset).Item2 : null;
        return part is null ? shape.TurnedBoxOf(aim.Offset) : shape.TurnedBoxOf(aim.Offset, part);
    }

    /// <summary>What aiming at a block carried by a body reads as: the means named, along with the
    /// body's weight and whether it moves or stands. Empty when the body is not known here.</summary>
    public string LooksLike(CartAim aim)
    {
        if (!_bodies.TryGetValue(aim.Body, out var view))
        {
            return "";
        }
        var told = view.Told;
        var shape = Posed(view);
        // This is the same test that makes a wheel roll in Draw: only wheels on axis 0 or 2 run.
        var running = told.Parts.Any(p => p.Kind == PartKind.Wheel && p.Axis is 0 or 2);
        // Tied to a rope with nothing under it, a body without running wheels hangs.
        var hanging = !running
            && _client.Ropes.Values.Any(r => r.TieBody == aim.Body)
            && !CartMotion.GroundOf(shape, _client.World, _client.Blocks, 0, null, _client.Items).Supported;
        var means = running ? "a cart" : hanging ? "what hangs from a rope" : "a sledge";
        if (aim.Part)
        {
            var part = told.Parts.FirstOrDefault(p => p.Position == aim.Offset);
            // Kind None is the default that a missing part yields, so an aim at an empty offset
            // reads as nothing.
            if (part.Kind == PartKind.None)
            {
                return "";
            }
            return _mechanisms.LooksLikeOnCart(part, means);
        }
        if (!told.Pieces.Any(p => p.Offset == aim.Offset))
        {
            return "";
        }
        var id = told.Pieces.First(p => p.Offset == aim.Offset).Block;
        // The level speed at the aimed block's middle, spin included, so a turning body reads
        // faster at its ends. A falling or held body reads zero.
        var speed = Moving(told) ? Level(LocalVelocity(told, Middle(aim.Offset))).Length() : 0;
        var holder = told.Holder;
        // Names match regardless of case.
        var holding = holder is { Length: > 0 }
            ? string.Equals(holder, _client.Name, System.StringComparison.OrdinalIgnoreCase) ? "held by you" : "held by " + holder
            : null;
        var moving = speed >= StandingMps
            ? FormattableString.Invariant($"{(running ? "rolling" : hanging ? "moving" : "sliding")} {speed:0.0} m/s")
            : hanging ? "still" : "standing";
        // A held body that stands shows only who holds it.
        var state = holding is null ? moving : speed >= StandingMps ? $"{holding}, {moving}" : holding;
        // Invariant formatting keeps "." and "," the same under any culture. #,0 shows 1234.6 kg
        // as "1,235".
        return FormattableString.Invariant(
            $"{_client.Blocks[id].Name}, part of {means}: {MassOf(told):#,0} kg, {state}");
    }

    public override void _Process(double delta)
    {
        var tick = _client.PredictedTick;
        // An exponential fade keeps smoothing the same at any frame rate. At 60 frames a second
        // delta is about 0.0167, so fade is about 0.81, and an offset falls to about 37% after
        // GlideSeconds.
        var fade = (float)System.Math.Exp(-delta / GlideSeconds);
        // The share of the gap to a wheel's target speed closed this frame: about 0.105 at 60
        // frames a second.
        var ease = 1 - System.Math.Exp(-delta / RollEaseSeconds);
        foreach (var view in _bodies.Values)
        {
            view.Offset *= fade;
            view.HeadingOffset *= fade;
            // Drawn at the predicted pose plus what is left of the last correction.
            var (place, heading) = GameClient.PoseAt(view.Told, tick);
            (view.Drawn, view.DrawnHeading) = (place + view.Offset, MovingBody.Wrap(heading + view.HeadingOffset));
            view.Root.Position = ToGodot(view.Drawn);
            view.Root.Rotation = new Godot.Vector3(0, view.DrawnHeading, 0);
            Roll(view, delta, ease);
            // The daylight over a drawn body: read now and then, and relight when it has moved past
            // what showed, so a body standing in the sun settles and one moved indoors darkens.
            view.SinceLooked += delta;
            // No new look while a drawing is pending, so a relight cannot free a drawing that is
            // still waiting to swap. SinceLooked keeps counting, so the look comes on the first
            // frame after the swap.
            if (view.SinceLooked >= LookSeconds && view.Pending is null)
            {
                view.SinceLooked = 0;
                var daylight = DaylightAt(view);
                if (System.Math.Abs(daylight - view.Daylight) > RelightAt)
                {
                    Draw(view, daylight);
                }
            }
            // A pending drawing replaces the shown one once all its detached meshes are filled, or
            // after SwapSeconds.
            if (view.Pending is { } pending)
            {
                pending.Age += delta;
                // All is true on an empty list, so a drawing with no detached meshes swaps on the
                // next frame.
                if (pending.Age >= SwapSeconds || pending.Detached.All(node => node.GetChildCount() > 0))
                {
                    view.Shown?.Node.QueueFree();
                    pending.Node.Visible = true;
                    (view.Shown, view.Pending) = (pending, null);
                }
            }
        }
        // Walked backwards so RemoveAt does not shift an entry still to be visited.
        for (var i = _going.Count - 1; i >= 0; i--)
        {
            var (node, left) = _going[i];
            // Freed on the frame its time runs out, without waiting one more frame at zero.
            if (left - delta <= 0)
            {
                node.QueueFree();
                _going.RemoveAt(i);
                continue;
            }
            _going[i] = (node, left - delta);
        }
    }

    private void OnBodyChanged(int id)
    {
        if (!_client.Bodies.TryGetValue(id, out var told))
        {
            if (_bodies.Remove(id, out var view))
            {
                // Told is the last telling kept here, since the server's is gone by now.
                if (view.Told.Has(Falling))
                {
                    // Its drawing stays a moment before it is freed.
                    _going.Add((view.Root, KeptSeconds));
                }
                else
                {
                    // A body not falling is freed at once.
                    view.Root.QueueFree();
                }
            }
            return;
        }
        if (!_bodies.TryGetValue(id, out var shown))
        {
            var root = new Node3D { Name = $"Body_{id}" };
            AddChild(root);
            var (place, faces) = GameClient.PoseAt(told, _client.PredictedTick);
            // Drawn and DrawnHeading are set before DaylightAt reads them. A new body starts with
            // no offset.
            shown = new BodyView(root, told) { Drawn = place, DrawnHeading = faces, Shape = ShapeOf(told) };
            root.Position = ToGodot(shown.Drawn);
            root.Rotation = new Godot.Vector3(0, faces, 0);
            _bodies[id] = shown;
            Draw(shown, DaylightAt(shown));
            return;
        }
        // Compared before Glide, because Glide stores the new telling as Told; compared afterwards
        // the two would always match and a changed body would never be redrawn.
        var sameMake = SameMake(shown.Told, told);
        Glide(shown, told);
        if (!sameMake)
        {
            shown.Shape = ShapeOf(told);
            // Redrawn at the daylight of the last drawing. The next look relights it if that
            // daylight has moved on.
            Draw(shown, shown.Daylight);
        }
    }

    /// <summary>A body's motion was told anew: glide onto it.</summary>
    private void OnBodyMoved(int id)
    {
        if (_bodies.TryGetValue(id, out var view) && _client.Bodies.TryGetValue(id, out var told))
        {
            Glide(view, told);
        }
    }

    /// <summary>Takes a new telling of a body while what is drawn stays where it was: the difference
    /// is kept as an offset that fades, and a slip or turn too large snaps instead.</summary>
    private void Glide(BodyView view, BodyMessage told)
    {
        var tick = _client.PredictedTick;
        var (before, wasFacing) = GameClient.PoseAt(view.Told, tick);
        var (then, nowFaces) = GameClient.PoseAt(told, tick);
        // The drawn place was before plus Offset, so keeping it where it is under the new telling
        // needs an offset of before + Offset - then. Drawn at x = 3.2, with the old pose at 3.0
        // and the new one at 2.9, the offset becomes 0.3, which then fades.
        var slip = view.Offset + before - then;
        // The wrapped difference keeps a turn across the ±π seam short: a heading going from just
        // under π to just over -π glides a small way rather than nearly a full circle.
        var turn = view.HeadingOffset + MovingBody.Wrap(wasFacing - nowFaces);
        // A slip over GlideAtMostM, or one with a NaN or infinite part, snaps to the new pose.
        // Summing the parts lets one finiteness test cover all three.
        view.Offset = slip.Length() <= GlideAtMostM && float.IsFinite(slip.X + slip.Y + slip.Z) ? slip : Vector3.Zero;
        view.HeadingOffset = System.Math.Abs(turn) <= GlideAtMostRadians && float.IsFinite(turn) ? turn : 0;
        // Told is replaced only after both poses are worked out, since the old pose is read from
        // the previous telling.
        view.Told = told;
    }

    /// <summary>Turns what is drawn of a body's wheels and the cranks and arms riding on them: each
    /// wheel eases over <see cref="RollEaseSeconds"/> toward the speed the body's motion gives it
    /// where it touches the ground, and its angle carries on from wherever it is.</summary>
    private void Roll(BodyView view, double delta, double ease)
    {
        var drawing = view.Shown;
        if (drawing is null || drawing.Wheels.Count == 0)
        {
            return;
        }
        var moving = Moving(view.Told);
        foreach (var wheel in drawing.Wheels)
        {
            // In radians per second: the speed along the way the wheel rolls, divided by its
            // radius. At 2 m/s a 0.5 m wheel turns at 4 rad/s. Wheels of 0.01 m radius or less are
            // left still rather than divided by.
            var speed = moving && wheel.RadiusM > 0.01f
                ? Vector3.Dot(LocalVelocity(view.Told, Middle(wheel.Offset)), MechanismParts.RollsWay(wheel.Axis)) / wheel.RadiusM
                : 0f;
            var rate = view.Rates.GetValueOrDefault(wheel.Offset);
            // A wheel first seen starts at rate zero and speeds up over RollEaseSeconds.
            rate += (speed - rate) * ease;
            view.Rates[wheel.Offset] = rate;
            // C#'s % keeps the sign, so the angle stays within one turn either way and keeps its
            // precision over long runs.
            var angle = (view.Angles.GetValueOrDefault(wheel.Offset) + rate * delta) % System.Math.Tau;
            view.Angles[wheel.Offset] = angle;
            wheel.Spinner.Rotation = new Godot.Vector3(0, (float)angle, 0);
        }
        foreach (var (rider, offset) in drawing.Riders)
        {
            // Cranks and arms take their wheel's angle as it stands this frame. A wheel not yet
            // turned gives zero.
            rider.Rotation = new Godot.Vector3(0, (float)view.Angles.GetValueOrDefault(offset), 0);
        }
    }

    /// <summary>Draws a body's blocks, pieces, models, parts and heaps into a fresh root under the
    /// body's own, at the given daylight. The first drawing shows at once; a later one waits hidden
    /// as pending until it replaces the shown one.</summary>
    private void Draw(BodyView view, float daylight)
    {
        // Only one drawing waits at a time, and an earlier pending one is freed unseen.
        view.Pending?.Node.QueueFree();
        var told = view.Told;
        // Hidden unless nothing is shown yet, so a redraw never appears alongside the drawing it
        // replaces.
        var root = new Node3D { Visible = view.Shown is null };
        var detached = new List<Node3D>();
        // Plain blocks are drawn in groups at most GroupBlocks a side, each its own detached mesh,
        // so each is small enough to triangulate on its own.
        var cover = told.Pieces.Where(p => !_client.Blocks[p.Block].Modelled).ToList();
        var blocks = cover.Select(p => (p.Offset, p.Block)).ToList();
        if (blocks.Count > 0)
        {
            // Group keys are counted from the lowest offset on each axis so they are never
            // negative. Integer division truncates toward zero, so counted from the offsets
            // themselves, -27 through 27 would all share group 0. With X from -30 to 30, low is
            // -30: X from -30 to -3 falls in group 0, -2 to 25 in group 1, and 26 to 30 in group
            // 2.
            var low = blocks.Min(p => p.Item1.X);
            var bottom = blocks.Min(p => p.Item1.Y);
            var nearest = blocks.Min(p => p.Item1.Z);
            foreach (var group in blocks.GroupBy(p => ((p.Item1.X - low) / GroupBlocks,
                (p.Item1.Y - bottom) / GroupBlocks, (p.Item1.Z - nearest) / GroupBlocks)))
            {
                var node = _renderer.DrawDetached(group.Select(p => (p.Item1, p.Item2)).ToList(), Godot.Vector3.Zero, daylight);
                root.AddChild(node);
                detached.Add(node);
            }
        }
        var pieces = told.Pieces
            .Select(p => (p.Offset, Spread: told.PiecesAt(p.Offset)))
            .Where(p => p.Spread is { Count: > 0 })
            .Select(p => (p.Offset, p.Spread!)).ToList();
        if (pieces.Count > 0)
        {
            root.AddChild(_renderer.DrawPieces(pieces, daylight));
        }
        // Modelled blocks are drawn from their station model, capped where a block stands over them
        // and with their upper part where none does.
        foreach (var (offset, id) in told.Pieces.Where(p => _client.Blocks[p.Block].Modelled))
        {
            if (StationModels.For(_client.Blocks[id].Key) is not { } model)
            {
                continue;
            }
            // At the block's horizontal middle and its bottom, in metres.
            var place = new Node3D { Position = new Godot.Vector3(offset.X + 0.5f, offset.Y, offset.Z + 0.5f) * Size };
            place.AddChild(new MeshInstance3D { Mesh = model.Body });
            var roofed = told.Pieces.Any(p => p.Offset == offset.Offset(0, 1, 0));
            if (roofed && model.Capped is { } capped)
            {
                place.AddChild(new MeshInstance3D { Mesh = capped });
            }
            else if (!roofed && model.Upper is { } upper)
            {
                place.AddChild(new MeshInstance3D { Mesh = upper });
            }
            root.AddChild(place);
        }
        MechanismPart? PartAt(BlockPos at)
        {
            var found = told.Parts.FirstOrDefault(p => p.Position == at);
            // A part of kind None stands for no part at that place.
            return found.Kind == PartKind.None ? null : found.ToPart();
        }
        var wheels = new List<RollingWheel>();
        var riders = new List<(Node3D Node, BlockPos Offset)>();
        foreach (var part in told.Parts)
        {
            var (node, spinner) = _mechanisms.BuildPart(part, PartAt);
            root.AddChild(node);
            if (spinner is not null)
            {
                // Only wheels on axis 0 or 2 roll with the body. Other spinners turn only as
                // cranks or arms riding a wheel, and any other is left unturned here.
                if (part.Kind == PartKind.Wheel && part.Axis is 0 or 2)
                {
                    wheels.Add(new RollingWheel(part.Position, part.Axis, part.RadiusCm / 100f, spinner));
                }
                else if (part.Kind is PartKind.Crank or PartKind.Arm
                    && MechanismParts.WheelForCrank(part.Position, PartAt) is { } wheel)
                {
                    riders.Add((spinner, wheel.Position));
                }
            }
        }
        // (8.5, 8, 8.5) blocks is the horizontal middle and the bottom of the block drawn at (8,
        // 8, 8).
        var heapCentre = new Godot.Vector3(8.5f, 8f, 8.5f) * Size;
        foreach (var (offset, id, units) in told.Heaps)
        {
            var heap = new Node3D
            {
                Position = new Godot.Vector3(offset.X + 0.5f, offset.Y, offset.Z + 0.5f) * Size,
                Scale = Godot.Vector3.One * System.Math.Max(0.35f, System.MathF.Cbrt(units))
            };
            var node = _renderer.DrawDetached([(new BlockPos(8, 8, 8), id)], heapCentre, daylight);
            heap.AddChild(node);
            root.AddChild(heap);
            detached.Add(node);
        }
        view.Root.AddChild(root);
        // Daylight records the newest drawing even while it is pending, so later looks compare
        // against what is about to show.
        view.Daylight = daylight;
        var drawn = new Drawing(root, detached, wheels, riders);
        if (view.Shown is null)
        {
            view.Shown = drawn;
        }
        else
        {
            view.Pending = drawn;
        }
    }

    /// <summary>The daylight just over the top of a body, at the middle of its blocks as drawn; full
    /// when it has no blocks.</summary>
    private float DaylightAt(BodyView view)
    {
        var pieces = view.Told.Pieces;
        if (pieces.Count == 0)
        {
            return 1;
        }
        // Average X and Z plus a half is the middle of the blocks across. The highest Y plus 1.5
        // is the middle of the block just above the top: a top at Y = 3 gives 4.5 blocks, or 2.25
        // m.
        var middle = new Vector3((float)pieces.Average(p => p.Offset.X) + 0.5f, pieces.Max(p => p.Offset.Y) + 1.5f, (float)pieces.Average(p => p.Offset.Z) + 0.5f) * Size;
        // Turned by the drawn heading and moved to the drawn place, so the light is read where the
        // body shows.
        var aloft = view.Drawn + TurnedBox.Turn(middle, view.DrawnHeading);
        return PartialFillViews.Daylight(_client, BlockPos.FromMeters(aloft.X, aloft.Y, aloft.Z));
    }

    private double MassOf(BodyMessage told)
    {
        var items = _client.Items;
        var pieces = told.Pieces.Sum(p =>
            _client.Blocks[p.Block].MassKg +
            (told.PiecesAt(p.Offset) is { } spread ? spread.Sum(piece => PieceParts.MassKg(items, piece)) : 0));
        // An item missing from the list adds nothing beyond the part's contents.
        var parts = told.Parts.Sum(p => (items.Contains(p.Item) ? items[p.Item].UnitKg : 0) + p.ContentsKg);
        // A heap weighs its block's mass times the share of the block it fills.
        var heaps = told.Heaps.Sum(h => _client.Blocks[h.Block].MassKg * h.Fraction);
        return pieces + parts + heaps;
    }

    /// <summary>The body's collision shape, made from what was told of it: its pieces and its parts.</summary>
    private MovingBody ShapeOf(BodyMessage told)
    {
        var shape = new MovingBody(told.Id, "");
        shape.Pieces.AddRange(told.Pieces.Select(p =>
            told.PiecesAt(p.Offset) is { } spread ? BodyPiece.OfPieces(p.Offset, spread, _client.Items) : new BodyPiece(p.Offset, p.Block)));
        foreach (var part in told.Parts.Where(p => p.Kind != PartKind.None))
        {
            var current = part.ToPart();
            // Told in centimetres, kept in metres: 45 cm becomes 0.45.
            current.RadiusM = part.RadiusCm / 100d;
            current.WidthM = part.WidthCm / 100d;
            shape.Parts.Add((part.Position, current));
        }
        return shape;
    }

    /// <summary>The body's shape set to its drawn pose.</summary>
    private static MovingBody Posed(BodyView view)
    {
        // This sets the one shared shape in place, so what it returns holds only until the next
        // Posed or Stands call moves it.
        view.Shape.Position = view.Drawn;
        view.Shape.Heading = view.DrawnHeading;
        return view.Shape;
    }

    /// <summary>
    /// Falling and held bodies count as still whatever their velocity, so their wheels stop and
    /// their speed reads zero.
    /// </summary>
    private static bool Moving(BodyMessage told) =>
        !told.Has(Falling) && !told.Has(Held) && (told.Velocity != Vector3.Zero || told.Spin != 0);

    /// <summary>The body's velocity at a point of its own, in its own frame: its velocity turned into
    /// that frame plus what its spin adds there.</summary>
    private static Vector3 LocalVelocity(BodyMessage told, Vector3 local) =>
        TurnedBox.Turn(told.Velocity, -told.Heading) + told.Spin * new Vector3(local.Z, 0, -local.X);

    /// <summary>
    /// Vector3 is a struct, so the caller's vector is unchanged.
    /// </summary>
    private static Vector3 Level(Vector3 v) { v.Y = 0; return v; }

    /// <summary>
    /// A block's middle in metres: offset (1, 0, 2) gives (0.75, 0.25, 1.25).
    /// </summary>
    private static Vector3 Middle(BlockPos offset) => (new Vector3(offset.X, offset.Y, offset.Z) + new Vector3(0.5f)) * Size;

    /// <summary>Whether two tellings of a body are of the same blocks, parts and heaps, wherever it is.</summary>
    private static bool SameMake(BodyMessage drawn, BodyMessage told) =>
        drawn.Pieces.SequenceEqual(told.Pieces) && drawn.Parts.SequenceEqual(told.Parts)
        && drawn.Heaps.SequenceEqual(told.Heaps);

    /// <summary>Whether feet stand on one of a body's pieces with the body at the given pose: at the
    /// piece's top, from <see cref="RiderBelowM"/> below to <see cref="RiderAboveM"/> above it, and
    /// overlapping it across.</summary>
    private static bool Stands(Vector3 feet, BodyView view, Vector3 place, float heading)
    {
        // Half the width of the square of feet tested against each piece, which is 0.45 m across.
        var across = 0.225f;
        var shape = view.Shape;
        (shape.Position, shape.Heading) = (place, heading);
        foreach (var box in view.Shape.TurnedPieceBoxes)
        {
            var (boxLow, boxHigh) = box.Bounds;
            // From RiderBelowM under a piece's top to RiderAboveM over it. With a top at 1.0 m,
            // feet from 0.95 to 1.1 m count.
            if (feet.Y >= boxHigh.Y - RiderBelowM && feet.Y <= boxHigh.Y + RiderAboveM
                && box.Overlaps(TurnedBox.Of((new Vector3(feet.X - across, boxLow.Y, feet.Z - across),
                    new Vector3(feet.X + across, boxHigh.Y, feet.Z + across))), 0f))
            {
                return true;
            }
        }
        return false;
    }

    private static Godot.Vector3 ToGodot(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>A wheel that rolls along the ground, drawn spinning about its axle.</summary>
    private sealed record RollingWheel(BlockPos Offset, int Axis, float RadiusM, Node3D Spinner);

    /// <summary>One thing a body is drawn as, on its own, held until it takes its place.</summary>
    private sealed class Drawing(Node3D node, List<Node3D> detached, List<RollingWheel> wheels,
        List<(Node3D Node, BlockPos Offset)> riders)
    {
        public Node3D Node { get; } = node;
        /// <summary>Detached meshes whose filling the swap waits for.</summary>
        public List<Node3D> Detached { get; } = detached;
        public List<RollingWheel> Wheels { get; } = wheels;
        /// <summary>Cranks and arms turned with a wheel, each with that wheel's offset.</summary>
        public List<(Node3D Node, BlockPos Offset)> Riders { get; } = riders;
        public double Age { get; set; }
    }

    /// <summary>What is drawn of a body and what is followed of it.</summary>
    private sealed class BodyView(Node3D root, BodyMessage told)
    {
        public Node3D Root { get; } = root;
        /// <summary>What the server last said of the body.</summary>
        public BodyMessage Told { get; set; } = told;
        /// <summary>The part yet to be worked off of a correction of the place or the facing.</summary>
        public Vector3 Offset { get; set; }
        public float HeadingOffset { get; set; }
        /// <summary>Where the body is drawn, and which way it faces, now.</summary>
        public Vector3 Drawn { get; set; }
        public float DrawnHeading { get; set; }
        /// <summary>The body's shape: what rides are worked from and aims are judged by.</summary>
        public MovingBody Shape { get; set; } = null!;
        /// <summary>Where its wheels have turned to, keyed by their place in the body's own measure.</summary>
        public Dictionary<BlockPos, double> Angles { get; } = new();
        /// <summary>The turn speed each wheel is at, eased toward what the motion gives it.</summary>
        public Dictionary<BlockPos, double> Rates { get; } = new();
        /// <summary>The daylight the drawing was made at, and how long since it was last consulted.</summary>
        public float Daylight { get; set; } = 1;
        public double SinceLooked { get; set; }
        /// <summary>The drawing on screen, and at most one more being made ready to replace it.</summary>
        public Drawing? Shown { get; set; }
        public Drawing? Pending { get; set; }
    }
}
