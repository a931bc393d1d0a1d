/*
 * Draws the mechanism parts and belts held by a GameClient, animates them each frame, and
 * describes parts in words for someone looking at them. Initialize subscribes to the client's
 * PartChanged and BeltChanged events. A part change frees and rebuilds that part's nodes, unless
 * only a water wheel's spin or water changed; it also clears the cached lines, remaps every crank
 * and pawl to its wheel, and rebuilds neighbouring hoppers and weight boxes. A belt change
 * rebuilds the belt only when its item, axis or route differ; otherwise it refreshes its lots,
 * travel and speed ease. _Process then advances each belt, turns every spinning part by its line's
 * spin, and draws lumps in flight; parts are built with materials made in _Ready, so that must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Circuits;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
namespace Brarato.Client;
/// <summary>
/// Builds and turns the mechanism parts and belts the server has sent down.
/// </summary>
public partial class MechanismViews : Node3D
{
    /// <summary>
    /// The side of one block in drawn units, since Centre halves block coordinates; pins, spindles
    /// and crank shafts are sized from it.
    /// </summary>
    private const float Size = 0.5f;
    /// <summary>
    /// A belt's drawn thickness, also used as the smallest wheel radius and width and as several
    /// small offsets between stacked pieces.
    /// </summary>
    private const float BeltThickM = 0.02f;
    /// <summary>
    /// Metres of path between cleats; Run puts cleat i at i × 0.5 m plus the distance the belt has
    /// travelled.
    /// </summary>
    private const double CleatEveryM = 0.5;
    /// <summary>
    /// Seconds over which a shown belt speed or water-wheel spin moves linearly from its old value
    /// to a newly sent one.
    /// </summary>
    private const double EaseSeconds = 0.25;
    /// <summary>
    /// A falling lump is dropped once it is this old; a flight that ends sooner holds the lump at
    /// its landing point until then.
    /// </summary>
    private const double FallSeconds = 1.0;
    public const float DrumFlangeM = 0.05f;
    /// <summary>
    /// Bulk density used to size a lump from its mass: LumpSide takes the cube root of kg / 1600,
    /// so 1.6 kg gives 0.001 m³ and a 0.1 m side.
    /// </summary>
    private const double LumpKgPerM3 = 1_600.0;
    /// <summary>
    /// The art name WheelArt returns for a metal wheel, which ArtPart dresses in the item's metal.
    /// </summary>
    private const string MetalWheel = "metal_wheel";
    /// <summary>
    /// Wooden wheels that have art: diameter in cm, width in cm and spoke count. WheelArt picks one
    /// when an item's size is within 1 cm across and 0.6 cm wide, and its spokes are none or equal.
    /// </summary>
    private static readonly (string Kind, double Across, double Wide, int Spokes)[]
        MadeWheels =
    [
        ("plank_wheel", 50, 5.1, 0),
        ("roller", 30, 50, 0),
        ("big_pulley", 150, 20, 8),
    ];
    /// <summary>
    /// LumpSide clamps every lump's side to this range; BiggestLump also spaces the battens round a
    /// drum.
    /// </summary>
    private const float SmallestLump = 0.05f;
    private const float BiggestLump = 0.3f;
    // One whole turn in radians.
    private const double LoneTurn = 2 * Math.PI;
    /// <summary>
    /// Arc length between water-wheel paddles: a 2 m radius gives round(12.57 / 0.8) = 16 paddles,
    /// with at least 6 for small wheels.
    /// </summary>
    private const float PaddleEveryM = 0.8f;
    /// <summary>
    /// Spokes drawn on each side of a water wheel.
    /// </summary>
    private const int PaddleWheelSpokes = 8;
    /// <summary>
    /// Radial depth of a water wheel's rim pieces; also the least water-wheel width and the extra
    /// length given to pins.
    /// </summary>
    private const float RimDeepM = 0.1f;
    /// <summary>
    /// Thickness of a water wheel's rim pieces across the wheel.
    /// </summary>
    private const float RimThickM = 0.05f;
    // Below this many turns a minute a water wheel reads as still.
    private const double StillTurnsAMinute = 0.05;
    /// <summary>
    /// Point in the clutch lever's own frame where its pull cord starts; ArtPart turns it into root
    /// space with ItemArt.PointIn.
    /// </summary>
    private static readonly Vector3 LeverEnd = new(0, 0.01f, -0.46f);
    /// <summary>
    /// Point on the weight box art where the rod up to its wheel starts.
    /// </summary>
    private static readonly Vector3 BoxRing = new(0, 0.415f, 0);
    /// <summary>
    /// Yaw in radians given to a raised pawl's tongue in its art.
    /// </summary>
    private const float PawlLift = 0.45f;
    /// <summary>
    /// How far a disengaged clutch's slider backs off along the axle.
    /// </summary>
    private const float ClutchSlideM = 0.07f;
    /// <summary>
    /// Radians a disengaged clutch's lever swings about its X axis.
    /// </summary>
    private const float ClutchThrow = 0.314f;
    /// <summary>
    /// Rise of a hopper's gate when wide open; gate steps 0 to 4 lift it in quarters, so Gate 2
    /// lifts it 0.04 m.
    /// </summary>
    private const float HopperGateM = 0.08f;
    /// <summary>
    /// Set by Initialize; every lookup of parts, belts, ropes, items and world goes through it.
    /// </summary>
    private GameClient _client = null!;
    /// <summary>
    /// The drawn part at each block; its Root is a child of this node and is freed when the part is
    /// rebuilt or removed.
    /// </summary>
    private readonly Dictionary<BlockPos, PartView> _parts = new();
    /// <summary>
    /// Accumulated turn of each spinning part in radians, kept when a part is rebuilt so a redrawn
    /// wheel carries on from its angle; removed only when the part goes away.
    /// </summary>
    private readonly Dictionary<BlockPos, double> _angles = new();
    /// <summary>
    /// Eased spin of each water wheel, kept only while the client holds a water wheel at that
    /// block.
    /// </summary>
    private readonly Dictionary<BlockPos, WaterSpin> _water = new();
    /// <summary>
    /// Cache from each block to its whole line; every member maps to the same list instance, and
    /// any part change clears it.
    /// </summary>
    private readonly Dictionary<BlockPos, IReadOnlyList<BlockPos>> _lines = new();
    /// <summary>
    /// The drawn belts, by belt id.
    /// </summary>
    private readonly Dictionary<int, BeltView> _belts = new();
    /// <summary>
    /// Which belt passes each wheel block; when two belts pass the same block, the one laid last
    /// holds the entry.
    /// </summary>
    private readonly Dictionary<BlockPos, int> _beltOf = new();
    /// <summary>
    /// Each crank or pawl mapped to the wheel beside it, rebuilt in full on every part change; one
    /// with no wheel has no entry.
    /// </summary>
    private readonly Dictionary<BlockPos, BlockPos> _crankWheel = new();
    /// <summary>
    /// Item colours looked up once and kept for the life of this view.
    /// </summary>
    private readonly Dictionary<string, Color> _colours = new();
    /// <summary>
    /// Lumps thrown or spilled from belts, each drawn until FallSeconds old.
    /// </summary>
    private readonly List<Falling> _falling = [];
    private Material _wood = null!;
    private Material _woodBothSides = null!;
    private Material _darkWood = null!;
    private Material _pin = null!;
    private Material _hide = null!;
    private Material _cord = null!;
    /// <summary>
    /// One material for every lump; its colour comes from each instance's colour set on the
    /// multimesh.
    /// </summary>
    private StandardMaterial3D _lumps = null!;
    /// <summary>
    /// One multimesh holding every falling lump, whichever belt it came from.
    /// </summary>
    private MultiMeshInstance3D _fallen = null!;
    /// <summary>
    /// Root is added under this view; Spinner is the child Turn rotates, null for hoppers and
    /// weight boxes. Message is the part as last drawn, and Sense is -1 for a crank or pawl whose
    /// art is turned a half-turn, so its spin still shows the right way.
    /// </summary>
    private sealed record PartView(
        Node3D Root, Node3D? Spinner, PartKind Kind,
        MechanismPartMessage Message, float Sense = 1f);
    /// <summary>
    /// Keeps the client and listens for its part and belt changes; nothing here stops listening.
    /// </summary>
    public void Initialize(GameClient client)
    {
        // Set before the handlers are attached, since both read the client's parts and belts.
        _client = client;
        client.PartChanged += OnPartChanged;
        client.BeltChanged += OnBeltChanged;
    }
    /// <summary>
    /// Makes the materials every Build and BuildBelt call uses, and the shared falling-lump
    /// multimesh.
    /// </summary>
    public override void _Ready()
    {
        _wood = MadeUpLooks.Wood(MadeUpLooks.Timber.Light);
        _woodBothSides = MadeUpLooks.Wood(MadeUpLooks.Timber.Planks, true);
        _darkWood = MadeUpLooks.Wood(MadeUpLooks.Timber.Dark);
        _pin = MadeUpLooks.Wood(MadeUpLooks.Timber.Pale);
        _hide = MadeUpLooks.Hide(true);
        _cord = MadeUpLooks.Cord();
        // Lumps take their colour from per-instance colours and have no shine.
        _lumps = new StandardMaterial3D
        {
            VertexColorUseAsAlbedo = true,
            Roughness = 1,
        };
        _fallen = Lumps();
        AddChild(_fallen);
    }
    /// <summary>The rope viewer, already built.</summary>
    public RopeViews? Ropes { get; set; }
    /// <summary>
    /// Belts run first, so lumps thrown this frame are aged and drawn this frame, and the eased
    /// belt speeds read by LineSpin are current when parts turn.
    /// </summary>
    public override void _Process(double delta)
    {
        foreach (var (_, view) in _belts)
        {
            Run(view, delta);
        }
        Turn(delta);
        DrawFalling(delta);
    }
    /// <summary>
    /// What someone standing at a block would see of it, in the words they would say it.
    /// </summary>
    public string? LooksLike(BlockPos block)
    {
        // Null when the client holds no part at the block.
        if (!_client.Parts.TryGetValue(block, out var part)) return null;
        // NameOf falls back to the raw item id when the item list lacks it.
        var what = NameOf(part.Item);
        // The greased mark is appended after the pin wording for every kind that mentions a pin.
        var greased = part.Greased ? ", greased" : "";
        // Water-wheel spin is radians a second, turned into turns a minute by × 60 / 2π, so 0.5
        // gives "turning 4.8 times a minute" and below 0.05 reads still. A dip under 0.5 cm reads
        // as out of the water and water under 0.05 m/s as still. A pawl's words follow the wheel
        // WheelForCrank finds: a drum, a raised tongue, or a wheel whose lines reach a roped drum.
        // Any gate step other than 0 to 3 reads wide open, and contents under 0.5 kg read empty.
        return part.Kind switch
        {
            PartKind.Wheel when part.Axis == 1 =>
                what + ", lying flat on a wooden pin" + greased +
                    (Ropes?.RunsOver(block) == true ? ": a rope runs round it" : ""),
            PartKind.Wheel => what + ", on a wooden pin" + greased +
                // A belt's role wins; only a wheel on no belt is said to carry a rope.
                (_beltOf.TryGetValue(block, out var belt) && _belts.TryGetValue(belt, out var run)
                    ? RoleOf(run, block)
                    : Ropes?.RunsOver(block) == true ? ": a rope runs over it" : ""),
            PartKind.Drum =>
                what + ", on a wooden pin" + greased + (Ropes?.OnDrum(block) is (var off, var wound)
                    ? FormattableString.Invariant($": {off:0.0} m of rope out, {wound:0.0} m wound on it")
                    : ""),
            // Its spin in turns a minute, then the water it hangs in.
            PartKind.WaterWheel when Math.Abs(part.Spin) * 60f / LoneTurn is var turns =>
                $"{what}, on a wooden pin{greased}: " +
                    (turns >= StillTurnsAMinute
                        ? FormattableString.Invariant($"turning {turns:0.0} times a minute") : "still") + ", " +
                    (part.DipCm < 0.5f ? "its paddles don't reach the water"
                        : part.WaterMps < 0.05f ? "its paddles in still water"
                        : FormattableString.Invariant(
                            $"its paddles {part.DipCm:0} cm deep in water running {part.WaterMps:0.0} m/s")),
            PartKind.Crank => part.TurnedBy.Length > 0 ? what + ", turned by " + part.TurnedBy : what,
            PartKind.Pawl => MechanismParts.WheelForCrank(block, PartAt) switch
            {
                { Kind: PartKind.Drum } when part.Raised => what + ", lifted off its ratchet: its drum turns either way",
                { Kind: PartKind.Drum } => what + ": its drum turns only to wind its rope in",
                { } when part.Raised => what + ", lifted off its ratchet: its wheel turns either way",
                { } wheel when TurnsARopesDrum(_client, wheel.Position) =>
                    what + ": its wheel turns only to wind its rope in",
                _ => what + ": its wheel turns only to carry up",
            },
            PartKind.Clutch =>
                what + (part.Engaged ? ", in: its axle turns as one through it" :
                    ", out: its axle either side of it turns on its own") +
                (part.Cord is { } cord
                    ? FormattableString.Invariant($"; a pull cord hangs {cord.DropM:0.0} m from its lever")
                    : ""),
            PartKind.Hopper when (part.Gate switch
                {
                    0 => "its gate shut",
                    1 => "its gate a quarter open",
                    2 => "its gate half open",
                    3 => "its gate three quarters open",
                    _ => "its gate wide open",
                }) is var gate =>
                part.ContentsKg < 0.5f ? what + ", empty, " + gate
                    : FormattableString.Invariant(
                        $"{what} with {part.ContentsKg:#,0} kg of {NameOf(part.ContentsItem).ToLowerInvariant()} in it, {gate}"),
            _ => part.ContentsKg < 0.5f ? what + ", empty"
                : FormattableString.Invariant(
                    $"{what} with {part.ContentsKg:#,0} kg of {NameOf(part.ContentsItem).ToLowerInvariant()} in it"),
        };
    }
    /// <summary>
    /// The same words for a part standing on a cart, which says whose it is.
    /// </summary>
    public string LooksLikeOnCart(MechanismPartMessage part, string on = "a cart")
    {
        // Built from the message alone, with no belts, ropes or spin consulted; on names what the
        // part stands on.
        var what = NameOf(part.Item);
        var pin = part.Greased ? ", greased" : "";
        // Unlike LooksLike, a pawl here never looks at what its wheel drives, and only hoppers and
        // weight boxes report contents.
        return part.Kind switch
        {
            PartKind.Wheel when part.Axis == 1 => $"{what}, lying flat on a wooden pin{pin}, on {on}",
            PartKind.Wheel or PartKind.Drum or PartKind.WaterWheel or PartKind.Clutch =>
                $"{what}, on a wooden pin{pin}, on {on}",
            PartKind.Pawl => what +
                (part.Raised ? " on " + on + ", lifted off its ratchet: its wheel rolls either way"
                    : " on " + on + ", dropped onto its ratchet: its wheel rolls only one way"),
            PartKind.Hopper or PartKind.WeightBox =>
                part.ContentsKg < 0.5f ? $"{what} on {on}, empty"
                    : FormattableString.Invariant(
                        $"{what} on {on} with {part.ContentsKg:#,0} kg of {NameOf(part.ContentsItem).ToLowerInvariant()} in it"),
            _ => $"{what}, on {on}",
        };
    }

    /// <summary>
    /// The route of a belt this view was sent, or null when it knows no such belt.
    /// </summary>
    public BeltPath? PathOf(int belt) => _belts.TryGetValue(belt, out var view) ? view.Belt.Path : null;
    /// <summary>
    /// Runs on every part change the client reports, including removals.
    /// </summary>
    private void OnPartChanged(BlockPos position)
    {
        // False when the part was removed; the rest of the method then frees its drawing and drops
        // its angle.
        var sent = _client.Parts.TryGetValue(position, out var part);
        // A water wheel's spin eases from where it is drawn toward the new number; a wheel that
        // changed in nothing but its spin keeps its drawing.
        if (sent && part.Kind == PartKind.WaterWheel)
        {
            // An existing ease restarts from the speed now drawn; a new water wheel starts with
            // nothing left to ease, so the next Turn shows its target at once.
            if (_water.TryGetValue(position, out var spin))
            {
                // From 1.0 toward 2.0 rad/s, the shown spin is 1.5 after 0.125 s and 2.0 after
                // 0.25 s.
                spin.From = spin.Shown;
                spin.Left = EaseSeconds;
                spin.Target = part.Spin;
            }
            else
            {
                _water[position] = new WaterSpin { Target = part.Spin };
            }
            // When only spin, dip or water speed changed, the message is swapped in and the
            // drawing, line cache and crank map stay as they are.
            if (_parts.TryGetValue(position, out var laid) && Unchanged(laid.Message, part))
            {
                _parts[position] = laid with { Message = part };
                return;
            }
        }
        else
        {
            // Any part that is not a water wheel drops its eased spin, so LineSpin never reads a
            // stale one.
            _water.Remove(position);
        }
        // QueueFree defers deletion to the end of the frame, so the old nodes may still exist
        // briefly beside the new ones.
        if (_parts.Remove(position, out var old)) old.Root.QueueFree();
        // The lines this part was on may have changed, so every line is read again.
        _lines.Clear();
        if (sent)
        {
            // Build reads neighbours through PartAt, so a crank, hopper or weight box is drawn
            // toward whatever wheel the client holds now.
            var view = Build(part, PartAt);
            AddChild(view.Root);
            _parts[position] = view;
        }
        else
        {
            // Kept for a rebuilt part so its wheel keeps turning from where it was.
            _angles.Remove(position);
        }
        // Rebuilt from every crank and pawl the client holds, since any change may add or take
        // away the wheel one stands beside.
        _crankWheel.Clear();
        foreach (var crank in _client.Parts
            .Where(p => p.Value.Kind is PartKind.Crank or PartKind.Pawl)
            .Select(p => p.Key))
        {
            // A crank or pawl with no wheel beside it gets no entry, so Turn leaves it still.
            if (MechanismParts.WheelForCrank(crank, PartAt) is { } wheel)
                _crankWheel[crank] = wheel.Position;
        }
        // Hoppers and weight boxes next to the changed block are built again, toward whatever wheel is there now.
        foreach (var (dx, dy, dz) in Fixture.Directions)
        {
            // Each of the directions Fixture lists, one block away.
            var neighbour = position.Offset(dx, dy, dz);
            // Only neighbours already drawn are rebuilt, since Remove must succeed; their angles
            // are untouched because hoppers and weight boxes do not turn.
            if (_client.Parts.TryGetValue(neighbour, out var adjacent)
                && adjacent.Kind is PartKind.Hopper or PartKind.WeightBox
                && _parts.Remove(neighbour, out var laid))
            {
                laid.Root.QueueFree();
                var view = Build(adjacent, PartAt);
                AddChild(view.Root);
                _parts[neighbour] = view;
            }
        }
    }
    /// <summary>
    /// Runs on every belt change the client reports, including removals.
    /// </summary>
    private void OnBeltChanged(int id)
    {
        // A belt the client no longer holds is freed and its wheels unmapped.
        if (!_client.Belts.TryGetValue(id, out var message))
        {
            if (_belts.Remove(id, out var gone))
            {
                gone.Root.QueueFree();
                Unmap(id);
            }
            return;
        }
        var exists = _belts.TryGetValue(id, out var view);
        // Nodes are rebuilt only when item, axis or passages differ; speed, lots and travel
        // updates reuse the drawing.
        if (!exists || !view!.Matches(message))
        {
            if (view is not null)
            {
                view.Root.QueueFree();
                Unmap(id);
            }
            // Null for an unknown item, an item that is no belt, or a route Belt.Lay refuses; the
            // old drawing is already freed, so nothing is drawn.
            view = BuildBelt(message);
            if (view is null)
            {
                // Drops the stale entry; its wheels were unmapped above.
                _belts.Remove(id);
                return;
            }
            _belts[id] = view;
            AddChild(view.Root);
            // Claims each wheel the belt passes, replacing another belt's claim on the same block.
            foreach (var (pos, _) in message.Passages) _beltOf[pos] = id;
        }
        // The newest message is kept every time, so Run eases toward its speed.
        view.Message = message;
        // Lots are replaced wholesale with the sent ones, so what Run moved since the last message
        // is dropped.
        view.Belt.Lots.Clear();
        foreach (var (item, s, v) in message.Lots)
        {
            view.Belt.Lots.Add(new BeltLot(item, s, 0, v));
        }
        // Every update eases the shown speed toward the new one.
        view.EaseFrom = view.Shown;
        // Every message restarts the speed ease from the speed now drawn.
        view.EaseLeft = EaseSeconds;
        // Travel snaps to the sent value, so cleats and art jump by however far the local count
        // had drifted.
        view.Travelled = message.Travelled;
    }
    /// <summary>
    /// Removes every wheel claim held by one belt.
    /// </summary>
    private void Unmap(int id)
    {
        // Keys are copied to a list first so removing them does not change the dictionary while it
        // is enumerated.
        foreach (var position in _beltOf.Where(b => b.Value == id).Select(b => b.Key).ToList())
        {
            _beltOf.Remove(position);
        }
    }
    /// <summary>
    /// Advances one belt by a frame: eases its speed, moves its lots, places its art or cleats, and
    /// draws its lots.
    /// </summary>
    private void Run(BeltView view, double delta)
    {
        var target = (double)view.Message.SpeedMps;
        view.EaseLeft = Math.Max(0, view.EaseLeft - delta);
        // Linear ease: from 0 toward 2 m/s with 0.1 s left, shown is 0 + 2 × (1 − 0.1 / 0.25) =
        // 1.2 m/s.
        view.Shown = view.EaseLeft > 0
            ? view.EaseFrom + (target - view.EaseFrom) * (1 - view.EaseLeft / EaseSeconds)
            : target;
        // Travel grows by the shown speed between messages so cleats and art keep moving.
        view.Travelled += view.Shown * delta;
        // Lots are moved at the shown speed; every lot the result reports as thrown or spilled
        // becomes a falling lump.
        var result = BeltCarrying.Advance(view.Belt, view.Shown, delta, view.Message.Has(4));
        foreach (var off in result.Thrown.Concat(result.Spilled)) Fall(off);
        var path = view.Belt.Path;
        // Art is placed at the current travel; the camera position is null when there is no
        // viewport or camera.
        view.Art?.Place(path, view.Travelled, GetViewport()?.GetCamera3D()?.GlobalPosition);
        // Cleats exist only for a cleated belt drawn without art of its own.
        if (view.Cleats is { } cleats)
        {
            for (int i = 0, n = cleats.Multimesh.InstanceCount; i < n; i++)
            {
                // Cleat i sits i × 0.5 m along the path plus the distance travelled.
                double s = i * CleatEveryM + view.Travelled;
                var forward = ToGodot(path.DirectionAt(s));
                var up = ToGodot(path.NormalAt(s));
                // Columns are the belt's direction, its normal and their cross, so the box's long
                // Z side lies across the belt; it is lifted 0.035 m off the path.
                var basis = new Basis(forward, up, forward.Cross(up));
                cleats.Multimesh.SetInstanceTransform(i,
                    new Transform3D(basis, ToGodot(path.PointAt(s)) + up * 0.035f));
            }
        }
        var lots = view.Belt.Lots;
        var lotMulti = view.Lots.Multimesh;
        // Capacity grows to at least the lot count, doubling each time, so 17 lots on 16 slots
        // gives 32; it never shrinks, and every visible instance is set again below.
        if (lotMulti.InstanceCount < lots.Count)
        {
            lotMulti.InstanceCount = Math.Max(lots.Count, lotMulti.InstanceCount * 2);
        }
        // Only as many instances as there are lots are drawn.
        lotMulti.VisibleInstanceCount = lots.Count;
        for (int i = 0; i < lots.Count; i++)
        {
            var lot = lots[i];
            // Side from mass, 0.05 to 0.3 m.
            var side = LumpSide(lot.Kg);
            var forward = ToGodot(path.DirectionAt(lot.S));
            var up = ToGodot(path.NormalAt(lot.S));
            // Each lump is yawed i × 1.7 rad about the belt's normal so neighbours differ, then
            // flattened to 0.8 of its height. Since the sphere has radius 0.5, its half-height is
            // 0.4 × side, which the lift below uses to rest it on the belt's top.
            var basis = new Basis(up, i * 1.7f) * new Basis(forward, up, forward.Cross(up))
                * Basis.FromScale(new Vector3(side, side * 0.8f, side));
            lotMulti.SetInstanceTransform(i,
                new Transform3D(basis, ToGodot(path.PointAt(lot.S)) + up * (BeltThickM + side * 0.4f)));
            lotMulti.SetInstanceColor(i, ColourOf(lot.Item));
        }
    }
    /// <summary>
    /// Turns every spinning part by its line's spin, then sets each crank or pawl to the angle of
    /// its wheel.
    /// </summary>
    private void Turn(double delta)
    {
        // A water wheel's spin eases toward its latest value.
        foreach (var eased in _water.Values)
        {
            // The same linear ease as belt speeds, over EaseSeconds.
            eased.Left = Math.Max(0, eased.Left - delta);
            eased.Shown = eased.Left > 0
                ? eased.From + (eased.Target - eased.From) * (1 - eased.Left / EaseSeconds)
                : eased.Target;
        }
        // The wheels of cranks someone is turning.
        var known = _crankWheel
            .Where(c => _client.Parts.TryGetValue(c.Key, out var crank) && crank.TurnedBy.Length > 0)
            .Select(c => c.Value).ToHashSet();
        // Each line's spin, keyed by its first block; every member of a line shares one cached
        // list, so each member finds the same key.
        var turned = new Dictionary<BlockPos, double>();
        foreach (var (position, view) in _parts)
        {
            // Turns decides which kinds spin; the others are skipped.
            if (!MechanismParts.Turns(view.Kind)) continue;
            var line = LineAt(position);
            // A line keeps one spin, so it is worked out once.
            if (!turned.TryGetValue(line[0], out var spin))
            {
                spin = LineSpin(line, known);
                turned[line[0]] = spin;
            }
            // Angle grows by spin × delta and is wrapped to one turn; C#'s % keeps the sign, so a
            // reverse spin stays between −2π and 0.
            var angle = (_angles.GetValueOrDefault(position) + spin * delta) % LoneTurn;
            _angles[position] = angle;
            // The spinner turns about the frame's local Y, which FrameRotation has stood on the
            // axle; Sense flips turned-round crank and pawl art.
            view.Spinner!.Rotation = new Vector3(0, (float)angle * view.Sense, 0);
        }
        // A crank or pawl turns with the wheel it stands beside.
        foreach (var (position, wheelPosition) in _crankWheel)
        {
            // A crank or pawl whose drawing is missing is skipped.
            if (!_parts.TryGetValue(position, out var view)) continue;
            var wheel = view.Spinner;
            if (wheel is null) continue;
            // Copied from its wheel rather than accumulated, so it never drifts from it; a wheel
            // with no angle yet reads 0.
            var wheelAngle = _angles.GetValueOrDefault(wheelPosition);
            wheel.Rotation = new Vector3(0, (float)wheelAngle * view.Sense, 0);
        }
    }
    /// <summary>One line's spin: a water wheel's, else a rope's, else a belt's, else a crank's.</summary>
    private double LineSpin(IReadOnlyList<BlockPos> line, HashSet<BlockPos> turned)
    {
        // The first water wheel in line order decides, using its eased spin.
        foreach (var part in line)
        {
            if (_water.TryGetValue(part, out var water)) return water.Shown;
        }
        foreach (var part in line)
        {
            // Then the first part a rope reports a spin for.
            if (Ropes?.SpinOf(part) is { } spun) return spun;
        }
        // True when someone is turning a crank on a wheel in this line.
        bool jammed = line.Any(turned.Contains);
        double? absorbed = null;
        foreach (var part in line)
        {
            // The belt's spin factor is radians per metre of belt for this wheel, from SpinOf.
            if (_beltOf.TryGetValue(part, out var id) && _belts.TryGetValue(id, out var belt)
                && belt.Spin.TryGetValue(part, out var perturn))
            {
                // A belt whose message lacks flag 1 decides at once from its shown speed. The
                // first flagged belt's spin is kept but can still be overtaken by a later
                // unflagged one; when jammed, the flagged spin comes from DriveRimMps instead of
                // the shown speed.
                if (!belt.Message.Has(1)) return belt.Shown * perturn;
                double ring = jammed ? belt.Message.DriveRimMps * perturn : belt.Shown * perturn;
                absorbed ??= ring;
            }
        }
        if (absorbed is not null) return absorbed.Value;
        // A cranked line with nothing else driving it turns at 2π rad/s, one turn a second; any
        // other line is still.
        return jammed ? 2 * Math.PI : 0;
    }
    /// <summary>
    /// The line through a block, found once through MechanismParts.LineOf up to 512 parts.
    /// </summary>
    private IReadOnlyList<BlockPos> LineAt(BlockPos position)
    {
        if (!_lines.TryGetValue(position, out var line))
        {
            var found = new List<BlockPos>();
            found.AddRange(MechanismParts.LineOf(position, PartAt, 512).Select(p => p.Position));
            line = found;
            // A block LineOf returns nothing for is its own one-part line.
            if (line.Count == 0) line = new[] { position };
            // Every member is stored against the same list so later lookups anywhere on the line
            // hit the cache.
            foreach (var part in line) _lines[part] = line;
        }
        return line;
    }
    /// <summary>
    /// Two parts the same in everything but their spin and the water they hang in.
    /// </summary>
    private static bool Unchanged(MechanismPartMessage drawn, MechanismPartMessage told)
    {
        // Records compare by value, so clearing the three fields in both leaves a comparison of
        // everything else.
        var current = drawn with { Spin = 0, DipCm = 0, WaterMps = 0 };
        var next = told with { Spin = 0, DipCm = 0, WaterMps = 0 };
        return current == next;
    }
    /// <summary>
    /// Starts a lump falling from where the belt let it go.
    /// </summary>
    private void Fall(LotOff off)
    {
        // Traces the flight against solid blocks to find how long it lasts.
        var trace = BeltThrow.Trace(off.Point, off.Velocity, Solid);
        // Flight time is capped at FallSeconds, the time the lump is kept.
        _falling.Add(new Falling(ToGodot(off.Point), ToGodot(off.Velocity), Math.Min(trace.Seconds, FallSeconds),
            LumpSide(off.Lot.Kg), ColourOf(off.Lot.Item)));
    }
    /// <summary>
    /// Ages each lump, drops the old ones, and draws the rest along their flight paths.
    /// </summary>
    private void DrawFalling(double delta)
    {
        foreach (var item in _falling) item.Age += delta;
        // Removed before drawing, so a lump is never drawn at or past FallSeconds.
        _falling.RemoveAll(item => item.Age >= FallSeconds);
        var multi = _fallen.Multimesh;
        // Same doubling growth as a belt's lots.
        if (multi.InstanceCount < _falling.Count)
        {
            multi.InstanceCount = Math.Max(_falling.Count, multi.InstanceCount * 2);
        }
        multi.VisibleInstanceCount = _falling.Count;
        var gravity = new Vector3(0, -9.81f, 0);
        for (int i = 0; i < _falling.Count; i++)
        {
            var lot = _falling[i];
            // A lump stops where its flight ends.
            float age = (float)Math.Min(lot.Age, lot.Seconds);
            // Projectile motion from the throw point: with velocity (2, 0, 0) and age 0.5 s, the
            // lump is 1 m along and 1.23 m lower.
            var position = lot.From + lot.Velocity * age + gravity * (age * age / 2);
            // Each lump spins about world up at 4 rad/s while shown, offset by 1.3 rad per index.
            var basis = new Basis(Vector3.Up, i * 1.3f + (float)lot.Age * 4) *
                Basis.FromScale(new Vector3(lot.Side, lot.Side * 0.8f, lot.Side));
            multi.SetInstanceTransform(i, new Transform3D(basis, position));
            multi.SetInstanceColor(i, lot.Colour);
        }
    }
    /// <summary>
    /// Passed to BeltThrow.Trace as the world's solid test.
    /// </summary>
    private bool Solid(BlockPos position) => _client.World.IsSolid(position);
    /// <summary>Whether the wheel reaches a drum with a rope on it, through its lines and the belts between them.</summary>
    public static bool TurnsARopesDrum(GameClient client, BlockPos wheel)
    {
        // The wheel is marked seen before it is queued so no block is queued twice.
        var seen = new HashSet<BlockPos> { wheel };
        var brarato = new Queue<BlockPos>([wheel]);
        // Stops once more than 512 blocks have been seen; the check happens before each line is
        // read, so a line can push it past.
        while (brarato.Count > 0 && seen.Count <= 512)
        {
            foreach (var part in MechanismParts.LineOf(brarato.Dequeue(), position =>
                client.Parts.TryGetValue(position, out var message) ? message.ToPart() : null, 512))
            {
                // A drum counts only when some rope the client holds names it as its drum.
                if (part.Kind == PartKind.Drum && client.Ropes.Values.Any(r => r.Drum == part.Position))
                    return true;
                // Every wheel of every belt passing this part, the part itself included, is queued
                // once.
                foreach (var next in client.Belts.Values
                    .Where(b => b.Passages.Any(p => p.Item1 == part.Position))
                    .SelectMany(b => b.Passages.Select(p => p.Item1)))
                {
                    if (seen.Add(next)) brarato.Enqueue(next);
                }
            }
        }
        return false;
    }
    /// <summary>
    /// The client's part at a block in the core form the MechanismParts queries take, or null.
    /// </summary>
    private MechanismPart? PartAt(BlockPos position) =>
        _client.Parts.TryGetValue(position, out var part) ? part.ToPart() : null;
    /// <summary>
    /// The first passage is the tail and the one at HeadIndex the head; a wheel that is both reads
    /// as the tail.
    /// </summary>
    private static string RoleOf(BeltView belt, BlockPos wheel)
    {
        var path = belt.Belt.Path;
        if (path.Passages[0].Item1 == wheel) return ": a belt's tail";
        if (path.Passages[path.HeadIndex].Item1 == wheel) return ": a belt's head";
        return ": under a belt";
    }

    /// <summary>
    /// A mechanism part's drawing and the node that turns with it.
    /// </summary>
    public (Node3D Root, Node3D? Spinner) BuildPart(MechanismPartMessage part, Func<BlockPos, MechanismPart?> partAt)
    {
        // Shares Build with this view, so art, materials and fallbacks are the same as for parts
        // drawn here.
        var view = Build(part, partAt);
        return (view.Root, view.Spinner);
    }

    /// <summary>
    /// The turn that stands a part's frame on its axis.
    /// </summary>
    public static Vector3 FrameRotation(int axis) => axis switch
    {
        0 => new Vector3(0, 0, -Mathf.Pi / 2),
        1 => Vector3.Zero,
        _ => new Vector3(Mathf.Pi / 2, 0, 0),
    };

    /// <summary>
    /// Draws one part from its message. Drawn art is tried first, and the hand-built meshes below
    /// are used only when the part has no art name or its art fails to load.
    /// </summary>
    private PartView Build(MechanismPartMessage part, Func<BlockPos, MechanismPart?> partAt)
    {
        // Every piece hangs under a root at the block's centre, so freeing the root frees the
        // part.
        var root = new Node3D { Position = Centre(part.Position) };
        var axle = AxleVector(part.Axis);
        // Stands the frame's local Y on the axle: −90° about Z turns Y onto X, and +90° about X
        // turns Y onto +Z.
        var frame = new Node3D { Rotation = FrameRotation(part.Axis) };
        root.AddChild(frame);
        // A part with art of its own is drawn from it.
        var art = ArtPart(part, partAt, root, frame);
        if (art is not null) return art;
        switch (part.Kind)
        {
            case PartKind.Wheel:
            {
                // Centimetres to metres, with at least a belt's thickness so a zero size still
                // draws.
                var radius = Math.Max(BeltThickM, part.RadiusCm / 100f);
                var wide = MathF.Max(BeltThickM, part.WidthCm / 100f);
                // An unknown item or one with no material is drawn as wood.
                var madeOf = _client.Items.Contains(part.Item) ? _client.Items[part.Item].MadeOf ?? "wood" : "wood";
                Material treadMat;
                Material lumpsMat;
                if (madeOf != "wood")
                {
                    treadMat = MadeUpLooks.Of(_client, madeOf, false, MadeUpLooks.Timber.Light);
                    lumpsMat = MadeUpLooks.Of(_client, madeOf, false, MadeUpLooks.Timber.Dark);
                }
                else
                {
                    treadMat = _wood;
                    lumpsMat = _darkWood;
                }
                // The pin stays still, spanning the wheel's width plus RimDeepM and at least one
                // block.
                frame.AddChild(Cylinder(BeltThickM, Math.Max(wide + RimDeepM, Size), _pin, Vector3.Zero));
                // The tread and its marks turn together; the pin stays still.
                var spinner = new Node3D();
                frame.AddChild(spinner);
                const int segments = 24;
                spinner.AddChild(Cylinder(radius, wide, treadMat, Vector3.Zero, segments));
                // A darker band 4 mm proud of the tread, no wider than 6 cm, so the turning shows.
                spinner.AddChild(Cylinder(radius + 0.004f,
                    Math.Min(wide * 0.3f, 0.06f), lumpsMat, Vector3.Zero, segments));
                foreach (float side in new[] { -1f, 1f })
                {
                    float at = side * (wide / 2 + 0.002f);
                    // Two crossed bars on each face, 2 mm outside it, also there to show the turn.
                    spinner.AddChild(Box(new Vector3(radius * 1.84f, 0.004f, Math.Max(0.015f, radius * 0.12f)),
                        new Vector3(0, at, 0), lumpsMat));
                    spinner.AddChild(Box(new Vector3(Math.Max(0.015f, radius * 0.12f), 0.004f, radius * 1.84f),
                        new Vector3(0, at, 0), lumpsMat));
                }
                return new PartView(root, spinner, part.Kind, part);
            }
            case PartKind.Drum:
            {
                // At least 5 cm in radius and 10 cm wide; the rims stand 5 cm above the barrel.
                // Battens are spaced about BiggestLump apart, at least 8: r = 0.75 m gives
                // round(4.71 / 0.3) = 16.
                float r = Math.Max(0.05f, part.RadiusCm / 100f);
                float w = Math.Max(RimDeepM, part.WidthCm / 100f);
                float rim = r + 0.05f;
                int lumpCount = Math.Max(8, (int)MathF.Round(2 * MathF.PI * r / BiggestLump));
                frame.AddChild(Cylinder(0.025f, Math.Max(w + RimDeepM, Size), _pin, Vector3.Zero));
                var spinner = new Node3D();
                frame.AddChild(spinner);
                // The rope winds onto the band between the two rims.
                spinner.AddChild(Cylinder(r, w - 0.04f, _wood, Vector3.Zero, Math.Max(20, lumpCount)));
                for (int i = 0; i < lumpCount; i++)
                {
                    float angle = i * 2 * MathF.PI / lumpCount;
                    spinner.AddChild(Plank(new Vector3(0.008f, w - 0.08f, BeltThickM),
                        new Vector3(Mathf.Cos(angle) * r, 0, Mathf.Sin(angle) * r), angle, _darkWood));
                }
                foreach (float sign in new[] { -1f, 1f })
                {
                    // The rims are inset by a belt's thickness from the drum's faces, with crossed
                    // bars just inside each.
                    float y = sign * (w / 2 - BeltThickM);
                    spinner.AddChild(Cylinder(rim, 0.04f, _darkWood, new Vector3(0, y, 0), Math.Max(20, lumpCount)));
                    float inward = y + sign * 0.021f;
                    spinner.AddChild(Box(new Vector3(rim * 1.8f, 0.004f, 0.03f),
                        new Vector3(0, inward, 0), _wood));
                    spinner.AddChild(Box(new Vector3(0.03f, 0.004f, rim * 1.8f),
                        new Vector3(0, inward, 0), _wood));
                }
                return new PartView(root, spinner, part.Kind, part);
            }
            case PartKind.WaterWheel:
            {
                // At least 0.3 m radius and 0.1 m wide; paddle depth is clamped between 5 cm and
                // 80% of the radius.
                var radius = Math.Max(0.3f, part.RadiusCm / 100f);
                var wide = Math.Max(RimDeepM, part.WidthCm / 100f);
                var paddle = Math.Clamp(PaddleOf(part.Item), 0.05f, radius * 0.8f);
                frame.AddChild(Cylinder(0.035f, Math.Max(wide + RimDeepM, Size), _pin, Vector3.Zero));
                var spinner = new Node3D();
                frame.AddChild(spinner);
                spinner.AddChild(Cylinder(0.12f, wide * 0.8f, _darkWood, Vector3.Zero, 12));
                int paddles = Math.Max(6, (int)Math.Round(2 * MathF.PI * radius / PaddleEveryM));
                // Chord under one paddle step, 2r·sin(π/n), plus a belt's thickness so
                // neighbouring rim pieces overlap: r = 2, n = 16 gives 0.80 m.
                float rimPiece = 2 * radius * Mathf.Sin(Mathf.Pi / paddles) + BeltThickM;
                // A rim and its spokes on either side.
                foreach (float side in new[] { -1f, 1f })
                {
                    float y = side * ((wide - RimThickM) / 2);
                    for (int i = 0; i < paddles; i++)
                    {
                        // Rim pieces sit half a step between paddles, centred at the inner rim's
                        // apothem.
                        float angle = (i + 0.5f) * 2 * MathF.PI / paddles;
                        float reach = (radius - RimThickM) * Mathf.Cos(Mathf.Pi / paddles);
                        spinner.AddChild(Plank(new Vector3(rimPiece, RimThickM, RimDeepM),
                            new Vector3(Mathf.Cos(angle) * reach, y, Mathf.Sin(angle) * reach),
                            angle + Mathf.Pi / 2, _darkWood));
                    }
                    for (int i = 0; i < PaddleWheelSpokes; i++)
                    {
                        float angle = i * 2 * MathF.PI / PaddleWheelSpokes;
                        // Spokes run from RimDeepM out to RimDeepM short of the radius, centred on
                        // that span.
                        float length = radius - RimDeepM - RimDeepM;
                        float at = RimDeepM + length / 2;
                        spinner.AddChild(Plank(new Vector3(length, 0.04f, 0.06f),
                            new Vector3(Mathf.Cos(angle) * at, y, Mathf.Sin(angle) * at), angle, _wood));
                    }
                }
                for (int i = 0; i < paddles; i++)
                {
                    float angle = i * 2 * MathF.PI / paddles;
                    // Each paddle's outer edge meets the wheel's radius.
                    float at = radius - paddle / 2;
                    spinner.AddChild(Plank(new Vector3(paddle, wide, 0.03f),
                        new Vector3(Mathf.Cos(angle) * at, 0, Mathf.Sin(angle) * at), angle, _wood));
                }
                return new PartView(root, spinner, part.Kind, part);
            }
            case PartKind.Crank:
            {
                // Sign of the wheel's offset along the axle: +1 or −1 by side, 0 when level, −1
                // when no wheel is found. The spindle is shifted a quarter block that way and the
                // grip drawn the other way.
                var wheel = MechanismParts.WheelForCrank(part.Position, partAt);
                var toward = wheel is null ? -1 : MathF.Sign(
                    (wheel.Position.X - part.Position.X) * axle.X + (wheel.Position.Z - part.Position.Z) * axle.Z);
                // The spindle, the handle's arm, and its grip.
                var shaft = new Node3D();
                frame.AddChild(shaft);
                shaft.AddChild(Cylinder(0.025f, Size / 2, _pin, new Vector3(0, toward * Size / 4, 0)));
                shaft.AddChild(Box(new Vector3(0.22f, 0.04f, 0.06f),
                    new Vector3(0.1f, 0, 0), _wood));
                shaft.AddChild(Cylinder(0.022f, 0.16f, _darkWood,
                    new Vector3(0.2f, -toward * 0.08f, 0)));
                return new PartView(root, shaft, part.Kind, part);
            }
            case PartKind.Pawl:
            {
                // The same side test as a crank.
                var wheel = MechanismParts.WheelForCrank(part.Position, partAt);
                var toward = wheel is null
                    ? -1
                    : MathF.Sign((wheel.Position.X - part.Position.X) * axle.X
                        + (wheel.Position.Z - part.Position.Z) * axle.Z);
                // The toothed ratchet turns; the tongue and its pin stay put.
                var ratchet = new Node3D();
                frame.AddChild(ratchet);
                ratchet.AddChild(Cylinder(0.025f, Size / 2, _pin, new Vector3(0, toward * Size / 4, 0)));
                ratchet.AddChild(Cylinder(0.11f, 0.05f, _darkWood, Vector3.Zero, 16));
                // Ten teeth, each skewed 0.5 rad so the ratchet reads one-way.
                for (int i = 0; i < 10; i++)
                {
                    float angle = i * 2 * MathF.PI / 10;
                    ratchet.AddChild(Plank(new Vector3(0.03f, 0.05f, 0.025f),
                        new Vector3(Mathf.Cos(angle) * 0.12f, 0, Mathf.Sin(angle) * 0.12f), angle - 0.5f, _darkWood));
                }
                var tongue = Box(new Vector3(0.05f, 0.03f, 0.16f), new Vector3(0.14f, -toward * 0.05f, 0.08f), _wood);
                // A raised tongue is moved out and swung 0.7 rad off the teeth.
                if (part.Raised)
                {
                    tongue.Position = new Vector3(0.21f, -toward * 0.05f, 0.11f);
                    tongue.Rotation = new Vector3(0, 0.7f, 0);
                }
                frame.AddChild(tongue);
                frame.AddChild(Cylinder(0.015f, 0.08f, _pin, new Vector3(0.15f, -toward * 0.05f, 0.15f)));
                return new PartView(root, ratchet, part.Kind, part);
            }
            case PartKind.Clutch:
            {
                // At least 5 cm in radius; the halves sit 1 cm apart when in and 8 cm when out.
                var radius = Math.Max(0.05f, part.RadiusCm / 100f);
                const float plate = 0.15f;
                var gap = part.Engaged ? 0.01f : 0.08f;
                frame.AddChild(Cylinder(0.025f, 0.6f, _pin, Vector3.Zero));
                var spinner = new Node3D();
                frame.AddChild(spinner);
                // Two halves, apart when it is out.
                spinner.AddChild(Cylinder(radius, plate, _wood, new Vector3(0, -(plate / 2) - 0.01f, 0), 20));
                spinner.AddChild(Cylinder(radius, plate, _wood, new Vector3(0, plate / 2 + gap, 0), 20));
                spinner.AddChild(Cylinder(radius * 0.5f, 0.04f, _darkWood,
                    new Vector3(0, plate + gap + BeltThickM, 0), 12));
                for (int i = 0; i < 4; i++)
                {
                    float angle = i * 2 * MathF.PI / 4;
                    spinner.AddChild(Box(new Vector3(0.05f, 0.05f, 0.05f),
                        new Vector3(Mathf.Cos(angle) * radius * 0.6f, 0.015f, Mathf.Sin(angle) * radius * 0.6f),
                        _darkWood));
                }
                // Collar and lever are placed in root space along the world axle, since the rod is
                // added to the root rather than the frame.
                var collar = axle * (plate + gap + BeltThickM);
                // The lever stands 0.25 m up and moves from 2 cm to 16 cm along the axle when the
                // clutch is out.
                var lever = new Vector3(0, 0.25f, 0) + axle * (part.Engaged ? BeltThickM : 0.16f);
                root.AddChild(Rod(collar, lever, 0.015f, _darkWood));
                // The pull cord runs from the lever to its edge, then down to its end.
                if (part.Cord is { } cord)
                {
                    // The cord's points are in world space, so the block centre is taken off to
                    // place them under the root.
                    var centre = Centre(part.Position);
                    var edge = ToGodot(cord.Edge) - centre;
                    var end = ToGodot(cord.End) - centre;
                    root.AddChild(Rod(lever, edge, 0.01f, _cord));
                    root.AddChild(Rod(edge, end, 0.01f, _cord));
                }
                return new PartView(root, spinner, part.Kind, part);
            }
            // Multiplying by √2 turns a half-side into a corner radius, so four radial segments
            // turned 45° give a square funnel 0.48 m across at the top.
            case PartKind.Hopper:
            {
                const float top = 0.24f;
                const float bottom = 0.1f;
                const float height = 0.4f;
                // A square funnel, open at the top.
                root.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh
                    {
                        TopRadius = top * 1.4142135f,
                        BottomRadius = bottom * 1.4142135f,
                        Height = height,
                        RadialSegments = 4,
                        Rings = 1,
                        CapTop = false,
                    },
                    MaterialOverride = _woodBothSides,
                    Rotation = new Vector3(0, Mathf.Pi / 4, 0),
                    Position = new Vector3(0, 0.03f, 0),
                });
                // Full at 2000 kg, so 1000 kg fills it halfway.
                var fill = Math.Clamp(part.ContentsKg / 2000f, 0f, 1f);
                if (fill > 0.001f)
                {
                    var rise = height * fill;
                    // The load's side follows the funnel's taper at its level: at half full, 2 ×
                    // (0.1 + 0.07) × 0.92 = 0.31 m.
                    var side = 2 * (bottom + (top - bottom) * fill) * 0.92f;
                    var load = new StandardMaterial3D { AlbedoColor = ColourOf(part.ContentsItem), Roughness = 1 };
                    root.AddChild(Box(new Vector3(side, BeltThickM, side),
                        new Vector3(0, 0.03f - height / 2 + rise, 0), load));
                }
                // A spout toward its wheel, with a gate that rises as it opens.
                var wheel = MechanismParts.WheelForHopper(part.Position, partAt);
                // The spout and gate are drawn only when a wheel is found for the hopper.
                if (wheel is not null)
                {
                    var toWheel = Centre(wheel.Position) - root.Position;
                    // The spout points 0.2 m horizontally toward the wheel.
                    var spout = new Vector3(toWheel.X, 0, toWheel.Z).Normalized() * 0.2f;
                    root.AddChild(Rod(new Vector3(0, -height / 2, 0),
                        spout + new Vector3(0, -height / 2 - BeltThickM, 0), 0.05f, _wood));
                    // Gate steps are clamped to 0..4 and lift the gate in quarters of HopperGateM.
                    var open = Math.Clamp((int)part.Gate, 0, 4) / 4f;
                    root.AddChild(Box(new Vector3(0.12f, BeltThickM, 0.12f),
                        new Vector3(spout.X * 0.5f, -height / 2 + BeltThickM + open * HopperGateM, spout.Z * 0.5f),
                        _darkWood));
                }
                return new PartView(root, null, part.Kind, part);
            }
            // An open box: a floor and four walls.
            default: // WeightBox
            {
                const float width = 0.44f;
                const float height = 0.34f;
                const float wall = 0.03f;
                root.AddChild(Box(new Vector3(width, wall, width), new Vector3(0, -height / 2, 0), _wood));
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    var size = dx != 0 ? new Vector3(wall, height, width) : new Vector3(width, height, wall);
                    root.AddChild(Box(size, new Vector3(dx * (width - wall) / 2, 0, dz * (width - wall) / 2), _wood));
                }
                // Same 2000 kg full mark as a hopper; the load's depth fills the inner height,
                // 0.31 m, in proportion.
                var fill = Math.Clamp(part.ContentsKg / 2000f, 0f, 1f);
                if (fill > 0.001f)
                {
                    var depth = (height - wall) * fill;
                    var load = new StandardMaterial3D { AlbedoColor = ColourOf(part.ContentsItem), Roughness = 1 };
                    root.AddChild(Box(new Vector3(width - 2 * wall, depth, width - 2 * wall),
                        new Vector3(0, -height / 2 + wall / 2 + depth / 2, 0), load));
                }
                // A rod up to the wheel it hangs from.
                var wheel = MechanismParts.WheelForBox(part.Position, partAt);
                if (wheel is not null)
                {
                    root.AddChild(Rod(new Vector3(0, height / 2, 0), Centre(wheel.Position) - root.Position,
                        0.012f, _darkWood));
                }
                return new PartView(root, null, part.Kind, part);
            }
        }
    }
    /// <summary>
    /// A part drawn from its own art, or null when it has none.
    /// </summary>
    private PartView? ArtPart(MechanismPartMessage part, Func<BlockPos, MechanismPart?> partAt, Node3D root, Node3D frame)
    {
        var kind = ArtOf(part);
        if (kind is null) return null;
        var art = ItemArt.Instantiate(kind, true);
        if (art is null) return null;
        switch (part.Kind)
        {
            // A metal wheel is dressed in its metal and borrows the plank wheel's pin.
            case PartKind.Wheel when kind == MetalWheel:
            {
                // The item's material dresses the metal wheel; a missing material is passed as
                // empty.
                ItemLooks.Dress(art, kind, new ItemLooks.Materials(_client.Items[part.Item].MadeOf ?? "", "", ""));
                frame.AddChild(art);
                // The plank wheel is loaded only to take its Pin node; the rest is freed at once
                // because it is never added to the scene.
                var plank = ItemArt.Instantiate("plank_wheel", true);
                if (plank is not null)
                {
                    if (ItemArt.Part(plank, "Pin") is { } pin)
                    {
                        // The pin must leave its old parent before it can be added to the frame.
                        pin.GetParent().RemoveChild(pin);
                        frame.AddChild(pin);
                    }
                    plank.Free();
                }
                // The metal art's Wheel node is what Turn rotates.
                return new PartView(root, ItemArt.Part(art, "Wheel"), part.Kind, part);
            }
            case PartKind.Wheel:
            case PartKind.Drum:
            case PartKind.WaterWheel:
                frame.AddChild(art);
                // These arts turn by their Spinner node.
                return new PartView(root, ItemArt.Part(art, "Spinner"), part.Kind, part);
            // Turned a half-turn when its wheel lies the other way.
            case PartKind.Crank:
            case PartKind.Pawl:
            {
                // When the wheel lies on the positive side, the art is turned a half-turn about Z
                // and Sense set to −1, so its spin still follows its wheel.
                int toward = Toward(part, partAt);
                if (toward > 0) art.Rotation = new Vector3(0, 0, Mathf.Pi);
                frame.AddChild(art);
                if (part.Kind == PartKind.Pawl && part.Raised && ItemArt.Part(art, "Tongue") is { } tongue)
                    tongue.Rotation = new Vector3(0, PawlLift, 0);
                return new PartView(root, ItemArt.Part(art, "Spinner"), part.Kind, part, toward > 0 ? -1 : 1);
            }
            case PartKind.Clutch:
            {
                // Art along axis 0 is turned a quarter turn about the frame's Y.
                if (part.Axis is 0) art.Rotation = new Vector3(0, Mathf.Pi / 2, 0);
                frame.AddChild(art);
                var lever = ItemArt.Part(art, "Lever");
                // Out: the slider backs off and the lever swings over.
                if (!part.Engaged)
                {
                    // Out, the slider backs off along the frame's Y and the lever swings by
                    // ClutchThrow.
                    if (ItemArt.Part(art, "Slider") is { } slid) slid.Position += new Vector3(0, ClutchSlideM, 0);
                    if (lever is not null) lever.Rotation = new Vector3(ClutchThrow, 0, 0);
                }
                // The pull cord runs from the lever's end to its edge, then down to its end.
                if (part.Cord is { } cord && lever is not null)
                {
                    var centre = Centre(part.Position);
                    // Read after the lever has swung, so the cord starts at where the lever's end
                    // now is.
                    var from = ItemArt.PointIn(lever, root, LeverEnd);
                    var edge = ToGodot(cord.Edge) - centre;
                    var end = ToGodot(cord.End) - centre;
                    root.AddChild(Rod(from, edge, 0.01f, _cord));
                    root.AddChild(Rod(edge, end, 0.01f, _cord));
                }
                return new PartView(root, ItemArt.Part(art, "Spinner"), part.Kind, part);
            }
            case PartKind.Hopper:
            {
                root.AddChild(art);
                // Faced toward its wheel.
                var wheel = MechanismParts.WheelForHopper(part.Position, partAt);
                if (wheel is not null)
                {
                    var toWheel = Centre(wheel.Position) - root.Position;
                    // Yaws the art so its local +X faces the wheel across the ground.
                    art.Rotation = new Vector3(0, Mathf.Atan2(-toWheel.Z, toWheel.X), 0);
                }
                var open = Math.Clamp((int)part.Gate, 0, 4) / 4f;
                if (ItemArt.Part(art, "Gate") is { } gate)
                {
                    gate.Position += new Vector3(0, open * HopperGateM, 0);
                }
                // Same fill and taper as the hand-built hopper, placed inside the art.
                var fill = Math.Clamp(part.ContentsKg / 2000f, 0f, 1f);
                if (fill > 0.001f)
                {
                    const float top = 0.24f;
                    const float bottom = 0.1f;
                    const float height = 0.4f;
                    var side = 2 * (bottom + (top - bottom) * fill) * 0.92f;
                    var load = new StandardMaterial3D { AlbedoColor = ColourOf(part.ContentsItem), Roughness = 1 };
                    root.AddChild(Box(new Vector3(side, BeltThickM, side),
                        new Vector3(0, 0.03f - height / 2 + height * fill, 0), load));
                }
                return new PartView(root, null, part.Kind, part);
            }
            default: // WeightBox
            {
                root.AddChild(art);
                const float width = 0.44f;
                const float height = 0.34f;
                const float wall = 0.03f;
                var fill = Math.Clamp(part.ContentsKg / 2000f, 0f, 1f);
                if (fill > 0.001f)
                {
                    var depth = (height - wall) * fill;
                    var load = new StandardMaterial3D { AlbedoColor = ColourOf(part.ContentsItem), Roughness = 1 };
                    root.AddChild(Box(new Vector3(width - 2 * wall, depth, width - 2 * wall),
                        new Vector3(0, -height / 2 + wall / 2 + depth / 2, 0), load));
                }
                var wheel = MechanismParts.WheelForBox(part.Position, partAt);
                if (wheel is not null)
                {
                    // The rod starts at the ring on the box's art and ends at the wheel's centre.
                    root.AddChild(Rod(BoxRing, Centre(wheel.Position) - root.Position, 0.012f, _darkWood));
                }
                return new PartView(root, null, part.Kind, part);
            }
        }
    }
    /// <summary>The name of the art this part is drawn from, or null when it has none.</summary>
    private string? ArtOf(MechanismPartMessage part) => part.Kind switch
    {
        PartKind.Wheel => WheelArt(part),
        PartKind.Drum => part.Item switch
        {
            "drum" => "drum_40cm",
            "drum_1_5m" => "drum_150cm",
            "drum_3m" => "drum_300cm",
            _ => null,
        },
        PartKind.WaterWheel => part.Item is "water_wheel_2m" or "water_wheel_3m" or "water_wheel_4m"
            ? part.Item : null,
        PartKind.Crank => "crank",
        PartKind.Pawl => "pawl",
        PartKind.Clutch => "clutch",
        PartKind.Hopper => "hopper",
        PartKind.WeightBox => "weight_box",
        _ => null,
    };
    /// <summary>
    /// The art of a wooden wheel whose size matches one of the made wheels, MetalWheel for a metal
    /// wheel of the plank wheel's size, or null.
    /// </summary>
    private string? WheelArt(MechanismPartMessage part)
    {
        // Only items with a material can match; the size comes from the part message, not the
        // item.
        if (_client.Items.Contains(part.Item) && _client.Items[part.Item].MadeOf is { } madeOf)
        {
            var across = part.RadiusCm * 2;
            var wide = part.WidthCm;
            // Spoke count from the item's pattern entry "Sp", rounded; none when the item has no
            // pattern or no entry.
            var spokes = _client.Items.PatternOf(part.Item)?["Sp"] is { } count ? (int)Math.Round(count) : 0;
            if (madeOf != "wood")
            {
                // A metal wheel matches only the plank wheel's size, 50 ± 1 cm across and 5.1 ±
                // 0.6 cm wide, with no spokes.
                return ItemIcon.IsMetal(_client, madeOf)
                    && Math.Abs(across - 50) <= 1 && Math.Abs(wide - 5.1) <= 0.6 && spokes == 0
                    ? MetalWheel : null;
            }
            foreach (var (name, refAcross, refWide, refSpokes) in MadeWheels)
            {
                // Radius 75 cm, width 20 cm and Sp 8 gives big_pulley; a wheel with no spokes
                // matches any listed entry of its size.
                if (Math.Abs(across - refAcross) <= 1 && Math.Abs(wide - refWide) <= 0.6
                    && (spokes == 0 || spokes == refSpokes)) return name;
            }
        }
        return null;
    }
    /// <summary>Which side of the part (-1, 0, +1) along its axle its wheel stands, or -1 when no wheel is there.</summary>
    private static int Toward(MechanismPartMessage part, Func<BlockPos, MechanismPart?> partAt)
    {
        // The same side test Build uses for cranks and pawls, shared by ArtPart.
        var axle = AxleVector(part.Axis);
        var wheel = MechanismParts.WheelForCrank(part.Position, partAt);
        return wheel is null ? -1 : Math.Sign(
            (wheel.Position.X - part.Position.X) * axle.X + (wheel.Position.Z - part.Position.Z) * axle.Z);
    }
    /// <summary>
    /// Lays a belt's route from its message and draws it; null when the item is unknown, is not a
    /// belt, or the route cannot be laid.
    /// </summary>
    private BeltView? BuildBelt(BeltMessage message)
    {
        if (!_client.Items.Contains(message.Item) || _client.Items[message.Item] is not { Belt: { } info } type)
            return null;
        // A Belt model carries the route and lots for BeltCarrying and the path functions.
        var belt = new Belt(message.Id, type, message.Owner) { Lengths = message.Lengths };
        // Passage distances are widened to double for Lay; false means the route cannot be laid.
        if (!belt.Lay(message.Axis, [.. message.Passages.Select(p => (p.Item1, (double)p.Item2))])) return null;
        var path = belt.Path;
        // Belt width from centimetres to metres.
        var width = (float)(info.WidthCm / 100d);
        var root = new Node3D();
        // Belt art is built under root; null means the belt has none.
        var art = BeltArt.Build(info.Cleated, path, AxleVector(message.Axis), width, root);
        // Without art of its own the belt is a plain strip of hide.
        if (art is null)
        {
            root.AddChild(new MeshInstance3D
            {
                Mesh = Strip(path, AxleVector(message.Axis), width),
                MaterialOverride = _hide,
            });
        }
        MultiMeshInstance3D? cleats = null;
        // Cleats are placed every 0.5 m of path, rounded down, at least 1: a 3.2 m belt gets 6.
        if (info.Cleated && art is null)
        {
            cleats = new MultiMeshInstance3D
            {
                Multimesh = new MultiMesh
                {
                    TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                    Mesh = new BoxMesh { Size = new Vector3(0.04f, 0.03f, width * 0.96f) },
                    InstanceCount = Math.Max(1, (int)Math.Floor(path.LengthM / CleatEveryM)),
                },
                MaterialOverride = _wood,
            };
            root.AddChild(cleats);
        }
        var lots = Lumps();
        root.AddChild(lots);
        // Spin factors are worked out once per route, since they depend only on the path and axle.
        return new BeltView(message, belt, root, cleats, lots, SpinOf(path, message.Axis)) { Art = art };
    }
    /// <summary>
    /// Each wheel's spin per metre of belt travel, from the arc that wraps it most: the cross of
    /// its centre-to-belt offset and the belt's direction, along the axle.
    /// </summary>
    private static Dictionary<BlockPos, double> SpinOf(BeltPath path, int axis)
    {
        // Spin is angular speed over linear speed, ω = (r × v) · axle / |r|², with v a unit
        // direction.
        var spin = new Dictionary<BlockPos, double>();
        var axle = ToNumerics(AxleVector(axis));
        // Sorted by wrap so the arc wrapping a wheel most sets its factor; later arcs on the same
        // wheel are skipped.
        foreach (var arc in path.Arcs.OrderByDescending(a => a.Wrap))
        {
            var wheel = path.Passages[arc.Passage].Item1;
            if (spin.ContainsKey(wheel)) continue;
            // Read at the arc's midpoint: 0.25 m out with the direction square to it gives ±4 rad
            // per metre, its sign the turning sense.
            var s = arc.StartS + arc.LengthM / 2;
            var outward = path.PointAt(s) - ToNumerics(Centre(wheel));
            var forward = path.DirectionAt(s);
            var lengthSquared = outward.LengthSquared();
            // An offset shorter than 1e-4 m gives 0 rather than dividing by almost nothing.
            spin[wheel] = lengthSquared > 1e-8
                ? System.Numerics.Vector3.Dot(System.Numerics.Vector3.Cross(outward, forward), axle) / lengthSquared
                : 0f;
        }
        return spin;
    }
    /// <summary>
    /// Block coordinates to drawn space at half a metre per block: block (2, 0, 0) has its centre
    /// at (1.25, 0.25, 0.25).
    /// </summary>
    private static Vector3 Centre(BlockPos position) => new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f;
    /// <summary>
    /// Axis 0 is +X, 1 is +Y and any other value is +Z, matching FrameRotation.
    /// </summary>
    private static Vector3 AxleVector(int axis) => axis switch
    {
        0 => Vector3.Right,
        1 => Vector3.Up,
        _ => Vector3.Back,
    };
    /// <summary>
    /// Converts the System.Numerics vectors used by the belt path into Godot vectors.
    /// </summary>
    private static Vector3 ToGodot(System.Numerics.Vector3 v) => new(v.X, v.Y, v.Z);
    /// <summary>
    /// Converts Godot vectors into the System.Numerics vectors the belt path works in.
    /// </summary>
    private static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.X, v.Y, v.Z);
    /// <summary>A belt's strip mesh along its path, cut finer round the arcs.</summary>
    private static ArrayMesh Strip(BeltPath path, Vector3 axle, float width)
    {
        // Cut points along the path: each segment's start, then the arc after it split into
        // sections.
        var cuts = new List<double>();
        for (int i = 0; i < path.Segments.Count; i++)
        {
            cuts.Add(path.Segments[i].StartS);
            // The arc after segment i is arc i + 1, wrapping back to arc 0 after the last.
            var arc = path.Arcs[(i + 1) % path.Arcs.Count];
            // Eight sections per quarter turn of wrap, so a half wrap gives 16; an arc that lifts
            // off or has no wrap gets one.
            var sections = arc.LiftsOff || arc.Wrap <= 0 ? 1
                : Math.Max(1, (int)Math.Ceiling(arc.Wrap / (Math.PI / 2) * 8));
            for (int j = 0; j < sections; j++)
            {
                cuts.Add(arc.StartS + arc.LengthM * j / sections);
            }
        }
        cuts.Add(path.LengthM);
        // Sorted so the strip follows the path in order; near-equal cuts are skipped below.
        cuts.Sort();
        var half = axle * (width / 2);
        var surface = new SurfaceTool();
        surface.Begin(Mesh.PrimitiveType.Triangles);
        for (int i = 1; i < cuts.Count; i++)
        {
            if (cuts[i] - cuts[i - 1] < 1e-6) continue;
            var from = ToGodot(path.PointAt(cuts[i - 1]));
            var to = ToGodot(path.PointAt(cuts[i]));
            var up1 = ToGodot(path.NormalAt(cuts[i - 1]));
            var up2 = ToGodot(path.NormalAt(cuts[i]));
            var top1 = from + up1 * BeltThickM;
            var top2 = to + up2 * BeltThickM;
            // Four faces per span: top, bottom, and the two edges half the width each side along
            // the axle.
            Quad(surface, top1 - half, top1 + half, top2 + half, top2 - half, up1, up2);
            Quad(surface, from + half, from - half, to - half, to + half, -up1, -up2);
            Quad(surface, from + half, top1 + half, top2 + half, to + half, axle, axle);
            Quad(surface, top1 - half, from - half, to - half, top2 - half, -axle, -axle);
        }
        // Commit builds the mesh from every vertex added since Begin.
        return surface.Commit()!;
    }
    /// <summary>
    /// Two triangles a-b-c and a-c-d; a and b take the first normal and c and d the second, shading
    /// across curves.
    /// </summary>
    private static void Quad(SurfaceTool surface, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
        Vector3 normalA, Vector3 normalB)
    {
        foreach (var (v, n) in new[] { (a, normalA), (b, normalA), (c, normalB), (a, normalA), (c, normalB), (d, normalB) })
        {
            surface.SetNormal(n);
            surface.AddVertex(v);
        }
    }
    /// <summary>
    /// A low-poly unit-wide sphere scaled per instance to each lump's side, with room for 16 to
    /// start and none shown.
    /// </summary>
    private MultiMeshInstance3D Lumps()
    {
        var lots = new MultiMeshInstance3D
        {
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseColors = true,
                Mesh = new SphereMesh { Radius = 0.5f, Height = 1, RadialSegments = 6, Rings = 3 },
                InstanceCount = 16,
                VisibleInstanceCount = 0,
            },
        };
        lots.MaterialOverride = _lumps;
        // Lumps cast no shadows.
        lots.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return lots;
    }
    /// <summary>
    /// Side of a cube of the lot's mass at LumpKgPerM3: 0.1 kg gives 0.04 m, clamped to 0.05; 50 kg
    /// gives 0.315 m, clamped to 0.3.
    /// </summary>
    private static float LumpSide(double kg) =>
        Math.Clamp((float)Math.Cbrt(Math.Max(0, kg) / LumpKgPerM3), SmallestLump, BiggestLump);
    /// <summary>
    /// Colours are looked up through ItemIcon once per item and kept.
    /// </summary>
    private Color ColourOf(string item)
    {
        if (!_colours.TryGetValue(item, out var colour))
        {
            colour = ItemIcon.ColorOf(_client, item);
            _colours[item] = colour;
        }
        return colour;
    }
    /// <summary>
    /// The item's display name, or the raw id when the item is unknown.
    /// </summary>
    private string NameOf(string item) =>
        _client.Items.Contains(item) ? _client.Items[item].Name : item;
    /// <summary>
    /// CylinderMesh stands along local Y, so a cylinder added to the frame runs along the part's
    /// axle.
    /// </summary>
    private static MeshInstance3D Cylinder(float radius, float length, Material material, Vector3 position,
        int segments = 10)
    {
        return new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = radius,
                BottomRadius = radius,
                Height = length,
                RadialSegments = segments,
                Rings = 1,
            },
            Position = position,
            MaterialOverride = material,
        };
    }
    /// <summary>
    /// A box of the given size at a position, with no rotation.
    /// </summary>
    private static MeshInstance3D Box(Vector3 size, Vector3 position, Material material)
    {
        return new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = size },
            Position = position,
            MaterialOverride = material,
        };
    }
    /// <summary>
    /// Yawing by −angle turns the box's X side onto (cos angle, 0, sin angle), the radius at that
    /// angle in the frame's XZ plane.
    /// </summary>
    private static MeshInstance3D Plank(Vector3 size, Vector3 position, float angle, Material material) =>
        new()
        {
            Mesh = new BoxMesh { Size = size },
            Position = position,
            Rotation = new Vector3(0, -angle, 0),
            MaterialOverride = material,
        };
    /// <summary>A water wheel's paddle depth: from the item's entry when it has one, 0.5 m otherwise.</summary>
    private float PaddleOf(string item) =>
        _client.Items.Contains(item) && _client.Items[item].WaterWheel is { } sized
            ? (float)sized.PaddleM : 0.5f;
    /// <summary>A cylinder standing between the two points.</summary>
    private static MeshInstance3D Rod(Vector3 from, Vector3 to, float radius, Material material)
    {
        // A cylinder from one point to another, used for rods, spouts and pull cords.
        var span = to - from;
        var length = span.Length();
        // A zero-length rod is given an upward direction so the basis below stays valid.
        var along = length > 0.0001f ? span / length : Vector3.Up;
        // A helper axis far from parallel to the rod keeps the cross product from collapsing.
        var side = Mathf.Abs(along.Dot(Vector3.Right)) < 0.9f ? Vector3.Right : Vector3.Forward;
        var across = side.Cross(along).Normalized();
        // Centred at the midpoint and at least 1 cm long.
        var rod = Cylinder(radius, Math.Max(length, 0.01f), material, (from + to) / 2, segments: 6);
        // The basis puts the cylinder's Y along the rod.
        rod.Basis = new Basis(across, along, across.Cross(along));
        return rod;
    }
    /// <summary>
    /// Target is the sent spin in radians a second, Shown the spin drawn, From where the ease began
    /// and Left the seconds of easing remaining.
    /// </summary>
    private sealed class WaterSpin
    {
        public double Target { get; set; }
        public double Shown { get; set; }
        public double From { get; set; }
        public double Left { get; set; }
    }
    /// <summary>
    /// A lump's throw point, velocity, flight time, size, colour and age, all fixed but the age.
    /// </summary>
    private sealed class Falling
    {
        public Falling(Vector3 from, Vector3 velocity, double seconds, float side, Color colour)
        {
            From = from;
            Velocity = velocity;
            Seconds = seconds;
            Side = side;
            Colour = colour;
        }
        public Vector3 From { get; }
        public Vector3 Velocity { get; }
        public double Seconds { get; }
        public float Side { get; }
        public Color Colour { get; }
        public double Age { get; set; }
    }
    /// <summary>
    /// A drawn belt: Shown is its eased speed in metres a second, Travelled the distance its cleats
    /// and art have moved, and Spin its radians per metre for each wheel.
    /// </summary>
    private sealed class BeltView
    {
        public BeltView(BeltMessage message, Belt belt, Node3D root, MultiMeshInstance3D? cleats,
            MultiMeshInstance3D lots, Dictionary<BlockPos, double> spin)
        {
            Message = message;
            Belt = belt;
            Root = root;
            Cleats = cleats;
            Lots = lots;
            Spin = spin;
        }
        public BeltMessage Message { get; set; }
        public Belt Belt { get; }
        public Node3D Root { get; }
        public MultiMeshInstance3D? Cleats { get; }
        public MultiMeshInstance3D Lots { get; }
        public Dictionary<BlockPos, double> Spin { get; }
        public BeltArt? Art { get; init; }
        public double Shown { get; set; }
        public double EaseFrom { get; set; }
        public double EaseLeft { get; set; }
        public double Travelled { get; set; }
        /// <summary>Whether another message lays the same belt along the same route.</summary>
        public bool Matches(BeltMessage other) =>
            other.Item == Message.Item && other.Axis == Message.Axis && other.Passages.SequenceEqual(Message.Passages);
    }
}
