using System.Collections.Concurrent;
using System.Globalization;
using Brarato.Core.Circuits;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using Godot;
using Vector3 = Godot.Vector3;
using SimVector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>
/// Laying a rope: right-click a drum set on its pin, then right-click each pulley in turn standing
/// or lying flat, and then what to tie the end to; or right-click a clutch and then the edge to hang
/// a pull cord over. The client draws what the server would say it cost and whether it would go;
/// the server checks again and lays it.
/// </summary>
public sealed partial class RopeLaying
{
    private const string FoundersPart = "That's the Founders' work: it can't be taken.";

    /// <summary>The width of the preview line, in metres.</summary>
    private const float PreviewWidth = 0.05f;

    /// <summary>How often the readout is rebuilt while a line is up, even with the same aim.</summary>
    private const double RedrawSeconds = 0.5;

    private const double RedrawCartSeconds = 0.1;

    /// <summary>Slack for floating-point rounding.</summary>
    private const double Epsilon = 1e-6;

    private readonly GameClient _client;
    private readonly ImmediateMesh _mesh = new();
    private readonly MeshInstance3D _line;

    /// <summary>The drum (or clutch) the line starts from. Null when none is being laid.</summary>
    private BlockPos? _drum;

    /// <summary>Whether the line being laid is a pull cord from a clutch's lever rather than a
    /// rope -- told apart by what was clicked first.</summary>
    private bool _cord;

    private readonly List<BlockPos> _pulleys = new();

    /// <summary>The item the laying is for, so the pins are forgotten when the rope's switched.</summary>
    private string _item = "";

    /// <summary>Whether the line changed since the readout was last built.</summary>
    private bool _changed = true;

    private Preview? _preview;

    private BlockPos? _aimed;

    /// <summary>The block or body part the readout was last drawn for: the line runs on from it.</summary>
    private CartAim? _aimedCart;

    private double _sinceDrawn;

    public RopeLaying(GameClient client, Node parent)
    {
        _client = client;
        // TopLevel makes the mesh ignore the parent's transform, so the vertices are world
        // positions.
        _line = new MeshInstance3D
        {
            Mesh = _mesh,
            TopLevel = true,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _line.MaterialOverride = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            // Over the world, the way outlines are: you can see to plan across.
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            NoDepthTest = true,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        parent.AddChild(_line);
    }

    /// <summary>The views of the bodies in the world.</summary>
    public BodyViews? Bodies { get; set; }

    /// <summary>The drum the line is being laid from, if one is.</summary>
    public BlockPos? Drum => _drum;

    /// <summary>The pulleys laid so far, in order.</summary>
    public IReadOnlyList<BlockPos> Pulleys => _pulleys;

    /// <summary>
    /// Right-clicking a block with a set in hand: a drum, or a clutch with no cord yet, starts
    /// laying; a wheel is added to the way as a pulley; anything else ties the end there, if it
    /// would go.
    /// </summary>
    /// <param name="item">The set in hand.</param>
    /// <param name="block">The block aimed at.</param>
    public void Click(string item, BlockPos block)
    {
        // A different set in hand drops the pins, which belonged to the other item.
        if (item != _item)
        {
            _item = item;
            _drum = null;
            _pulleys.Clear();
        }

        // Forces Update to rebuild the readout on the next frame whatever the aim.
        _changed = true;
        MechanismPartMessage? part = _client.Parts.TryGetValue(block, out MechanismPartMessage found) ? found : null;
        // A clutch that already has a cord does not start a cord; it is handled below like any
        // other block.
        if ((part is { Kind: PartKind.Drum } or { Kind: PartKind.Clutch, Cord: null }))
        {
            _drum = block;
            // Cord or rope is fixed by this first click and holds until the laying ends.
            _cord = part.Value.Kind == PartKind.Clutch;
            _pulleys.Clear();
            return;
        }

        if (_drum is not { } drumAt)
        {
            return;
        }

        if (_cord)
        {
            Preview? pull = WorkCord(block);
            // Nothing is sent while there is a problem; the line stays up so the player can try
            // another edge.
            if (pull?.Problem is not null)
            {
                _aimed = block;
                return;
            }

            _client.LayRope(item, drumAt, Array.Empty<BlockPos>(), block, 0, byte.MaxValue);
            // The line is dropped as soon as the request is sent, without waiting for an answer.
            _drum = null;
            return;
        }

        if (part is { Kind: PartKind.Wheel })
        {
            // A pulley: added to the way, once.
            if (!_pulleys.Contains(block) && _pulleys.Count < 16)
            {
                _pulleys.Add(block);
            }

            return;
        }

        Preview? ground = Work(block, null);
        if (ground?.Problem is not null)
        {
            _aimed = block;
            return;
        }

        _client.LayRope(item, drumAt, _pulleys.ToArray(), block, 0, byte.MaxValue);
        _drum = null;
        _pulleys.Clear();
    }

    /// <summary>Right-clicking a block of a cart with a set in hand while a rope is being laid:
    /// ties the end there, if it would go.</summary>
    public void ClickCart(string item, int body, BlockPos offset)
    {
        if (item != _item)
        {
            _item = item;
            _drum = null;
            _pulleys.Clear();
        }

        _changed = true;
        // Pull cords are never tied to a cart.
        if (_drum is not { } drumAt || _cord)
        {
            return;
        }

        CartAim seat = new(body, offset);
        Preview? preview = Work(null, seat);
        if (preview?.Problem is not null)
        {
            _aimedCart = seat;
            return;
        }

        _client.LayRope(item, drumAt, _pulleys.ToArray(), offset, body, byte.MaxValue);
        _drum = null;
        _pulleys.Clear();
    }

    /// <summary>Forgets the line being laid (Escape). True if there was one to forget.</summary>
    public bool Forget()
    {
        if (_drum is null)
        {
            return false;
        }

        _drum = null;
        _pulleys.Clear();
        _changed = true;
        _aimedCart = null;
        return true;
    }

    /// <summary>The prompt over the view.</summary>
    public string Hint(string item)
    {
        // With pins from another item, the hint reads as if nothing were being laid.
        if (_drum is null || item != _item)
        {
            int carried = Carried(item);
            return string.Create(CultureInfo.InvariantCulture,
                $"Right-click a drum set on its pin to lay the rope from it, or a clutch to tie a pull cord to its lever (you carry {carried} {(carried == 1 ? "length" : "lengths")}).");
        }

        if (_cord)
        {
            Preview? cordPreview = _preview;
            string cordReadout = cordPreview is null
                ? "A pull cord from the clutch's lever"
                : cordPreview.Problem is { } cordProblem
                    ? $"A pull cord from the clutch's lever. {cordProblem}"
                    : cordPreview.Needed > 0
                        ? string.Create(CultureInfo.InvariantCulture,
                            $"A pull cord from the clutch's lever: about {cordPreview.OutM:0} m, hanging {cordPreview.CordAt!.DropM:0} m down, {Lengths(cordPreview.Needed)} (you carry {cordPreview.Carried})")
                        : "A pull cord from the clutch's lever";
            return cordReadout
                + "\nRight-click the edge to lay it over (a wheel will do as a guide): it hangs down the side away from the clutch."
                + "   Esc: start again";
        }

        string through = _pulleys.Count switch
        {
            0 => "Laying a rope from the drum",
            1 => "Laying a rope from the drum over 1 pulley",
            _ => string.Create(CultureInfo.InvariantCulture, $"Laying a rope from the drum over {_pulleys.Count} pulleys"),
        };
        Preview? preview = _preview;
        string readout = preview is null
            ? through
            : preview.Problem is { } problem
                ? through + ". " + problem
                : preview.Needed > 0
                    ? through + string.Create(CultureInfo.InvariantCulture,
                        $": about {preview.OutM:0} m out, {Lengths(preview.Needed)} (you carry {preview.Carried})")
                      + (preview.WontLift is null ? "" : ".\n" + preview.WontLift)
                    : through;
        return readout + "\nRight-click pulleys in turn, standing or lying flat, then what to tie it to (a block of a cart will do).   Esc: start again";
    }

    /// <summary>Called every frame: the line, and now and then a new reading of what it would cost.</summary>
    /// <param name="aimed">The block under the crosshair, for the rebuild after a new aim.</param>
    /// <param name="cart">The block or body part under the crosshair, if not a world block.</param>
    public void Update(double delta, string held, BlockPos? aimed, CartAim? cart = null)
    {
        bool shown = held is not null
            && held == _item
            && _drum is not null
            && _client.Items.Contains(held)
            && _client.Items[held].Rope is not null;
        _line.Visible = shown;
        if (!shown)
        {
            // Dropping the readout makes Hint fall back to its plain text while the line is
            // hidden.
            _preview = null;
            return;
        }

        // Distance is zeroed so that two aims at the same body and offset compare equal; otherwise
        // every small change in distance would count as a new aim and force a rebuild.
        CartAim? onCart = cart is { Part: true } aimedPart ? aimedPart with { Distance = 0f } : null;
        _sinceDrawn += delta;
        // Rebuilt on any change, every 0.5 s aiming at blocks, or every 0.1 s aiming at a cart.
        bool stale = _changed
            || aimed != _aimed
            || onCart != _aimedCart
            || _sinceDrawn >= (onCart is null ? RedrawSeconds : RedrawCartSeconds);
        if (!stale)
        {
            return;
        }

        // On a cart no world block is an end, so Draw won't count one as a pin.
        BlockPos? line = onCart is null ? aimed : null;
        _changed = false;
        _sinceDrawn = 0;
        _aimed = line;
        _aimedCart = onCart;
        _preview = _cord ? WorkCord(aimed) : Work(_aimed, onCart);
        Draw(_preview);
    }

    /// <summary>The readout for the rope laid from the drum over the pulleys so far and tied to
    /// <paramref name="end"/>, or to a block of a cart: where it runs and ties on, how much is paid
    /// out, how many lengths against what's carried, and what stops it.</summary>
    private Preview Work(BlockPos? end, CartAim? onCart)
    {
        // Needed is 0, so Hint shows the plain line with no cost.
        Preview none = new(null, null, null, 0, 0, 0, null);
        if (_drum is not { } drumAt
            || !_client.Items.Contains(_item)
            || _client.Items[_item] is not { Rope: not null } ropeItem)
        {
            return none;
        }

        if (!_client.Parts.TryGetValue(drumAt, out MechanismPartMessage drum) || drum.Kind != PartKind.Drum)
        {
            return none with { Problem = "A rope is laid from a drum set on its pin." };
        }

        if (Roped(drumAt))
        {
            return none with { Problem = "That drum already carries a rope." };
        }

        List<(BlockPos, double, int)> pulleys = new();
        foreach (BlockPos pulley in _pulleys)
        {
            if (!_client.Parts.TryGetValue(pulley, out MechanismPartMessage wheel) || wheel.Kind != PartKind.Wheel)
            {
                return none with { Problem = "A pulley on the way has gone: start again." };
            }

            if (Roped(pulley))
            {
                return none with { Problem = "Something already runs over a pulley on the way." };
            }

            pulleys.Add((pulley, wheel.RadiusCm / 100d, wheel.Axis));
        }

        TurnedBox tie;
        string? wontLift = null;
        HashSet<BlockPos> own = [drumAt, .. _pulleys];
        if (onCart is { } seat)
        {
            if ((Bodies?.DrawnBoxOf(seat.Body, seat.Offset)) is not { } box)
            {
                return none;
            }

            tie = box;
        }
        else if (end is { } block && block != drumAt && !_pulleys.Contains(block)
                 && !(_client.Parts.TryGetValue(block, out MechanismPartMessage next) && next.Kind == PartKind.Wheel))
        {
            // What the rope would lift: refused outright where it can't tie at all.
            BodyPlan plan = BodyFinder.Find(block, BlockAt, PartAt,
                p => _client.Ropes.Values.Any(r => r.TieBody == 0 && r.Tie == p), _ => false);
            if (plan.Refusal == BodyFinder.Unmoving)
            {
                return none with { Problem = plan.Refusal };
            }

            wontLift = plan.Refusal;
            tie = TurnedBox.OfCell(block);
            own.Add(block);
        }
        else
        {
            // Nothing aimed at, or a pin of its own, or a wheel that would be the next pulley: the
            // pins are joined as they stand.
            return none;
        }

        Rope rope = new(0, ropeItem, "");
        if (!rope.Lay((drumAt, drum.RadiusCm / 100d, drum.Axis), pulleys, tie))
        {
            return none with { Problem = "The rope can't be laid that way: the pulleys are too close, or it would wrap too far round one." };
        }

        int needed = rope.LengthsFor(rope.OutM);
        int carried = Carried(_item);
        string? problem = rope.Path.RunsIntoTheGround(_client.World.IsSolid, rope.TieAt, own) is not null
            ? "The rope would run through something solid on its way: lay it over a pulley clear of it."
            : needed > carried
                ? $"That takes {Lengths(needed)} of rope; you carry {carried}."
                : null;
        return new Preview(rope.Path, rope.TieAt, problem, rope.OutM, needed, carried, wontLift);
    }

    /// <summary>The readout for a clutch's pull cord dangling from the lever with none on yet, laid
    /// over <paramref name="over"/>: how long, and how many lengths against what's carried.</summary>
    private Preview WorkCord(BlockPos? over)
    {
        // Needed is 0, so Hint shows the plain line with no cost.
        Preview none = new(null, null, null, 0, 0, 0, null);
        if (_drum is not { } claw
            || !_client.Items.Contains(_item)
            || _client.Items[_item] is not { Rope: { } line })
        {
            return none;
        }

        // The clutch has gone, or already has a cord on its lever.
        if (!_client.Parts.TryGetValue(claw, out MechanismPartMessage gripPart)
            || gripPart.Kind != PartKind.Clutch
            || gripPart.Cord is not null)
        {
            return none with { Problem = "A pull cord is tied to a clutch's lever with no cord on it." };
        }

        if (over is not { } edge)
        {
            return none;
        }

        // A pull cord has to go over some solid edge or a wheel, not the clutch itself.
        if (edge == claw
            || (!_client.World.IsSolid(edge)
                && (!_client.Parts.TryGetValue(edge, out MechanismPartMessage onPart) || onPart.Kind != PartKind.Wheel)))
        {
            return none with { Problem = "A pull cord is laid over the edge of something solid, or over a wheel." };
        }

        SimVector3 standing = _client.LocalBody.Position;
        // Only refused when the player is more than 8 m from both ends.
        if (SimVector3.Distance(Centre3(claw), standing) > 8
            && SimVector3.Distance(Centre3(edge), standing) > 8)
        {
            return none with { Problem = "Stand nearer the clutch, or what you're laying it over, to lay it." };
        }

        (int Away, int Down, double OutM)? hung = PullCord.Hang(claw, edge,
            p => _client.World.IsSolid(p) || _client.World.TryGetChunk(p.Chunk) is null);
        if (hung is not { } hang)
        {
            return none with { Problem = "It wouldn't hang down there: lay it over an edge with open space beyond it." };
        }

        PullCord cord = new(edge, hang.Away, hang.Down, 0, _item, hang.OutM);
        double lengthM = cord.LengthM(claw);
        int needed = PullCord.LengthsFor(lengthM, line.LengthM);
        int carried = Carried(_item);
        // Too few lengths is a problem, so Click won't send it.
        return new Preview(null, null, needed > carried
                ? $"That takes {Lengths(needed)} of rope; you carry {carried}."
                : null, lengthM, needed, carried, null)
        {
            CordAt = cord,
        };
    }

    /// <summary>The readout: the rope as it goes, or a pull cord as it hangs, with what it costs.</summary>
    private sealed record Preview(
        RopePath? Path, SimVector3? TieAt, string? Problem, double OutM, int Needed, int Carried,
        string? WontLift)
    {
        public PullCord? CordAt { get; init; }
    }

    private void Draw(Preview? preview)
    {
        _mesh.ClearSurfaces();
        _mesh.SurfaceBegin(Mesh.PrimitiveType.Triangles);
        // The rope's own pins don't count as blocking where the line passes through them. _drum is
        // set here because Update only draws when it is.
        HashSet<BlockPos> points = _pulleys.Append(_drum!.Value).ToHashSet();
        if (_cord)
        {
            Vector3 lever = ToGodot(PullCord.Lever(_drum.Value));
            Color state = preview?.Problem is null ? Clear : Blocked;
            if (preview?.CordAt is { } cordAt)
            {
                Piece(lever, ToGodot(cordAt.Edge), state);
                Piece(ToGodot(cordAt.Edge), ToGodot(cordAt.End), state);
            }
            else
            {
                // With no hang worked out yet, a short stub up from the lever still shows where
                // the cord starts.
                Piece(lever, lever + Vector3.Up * 0.25f, state);
            }

            _mesh.SurfaceEnd();
            return;
        }

        if (preview is { Path: { } path, TieAt: { } aim })
        {
            // The block aimed at is an end of the line, not something it runs through.
            if (_aimed is { } overAt)
            {
                points.Add(overAt);
            }

            IReadOnlyList<SimVector3> line = path.Line(aim, RedrawCartSeconds);
            for (int i = 1; i < line.Count; i++)
            {
                // Each stretch is cut into pieces at most 0.1 long, so each piece's middle falls
                // in one block and only the part inside a solid block goes red. A stretch of 0.35
                // gives ceil(3.5) = 4 pieces.
                int pieces = Math.Max(1, (int)Math.Ceiling(SimVector3.Distance(line[i - 1], line[i]) / RedrawCartSeconds));
                for (int j = 0; j < pieces; j++)
                {
                    SimVector3 from = SimVector3.Lerp(line[i - 1], line[i], (float)j / pieces);
                    SimVector3 to = SimVector3.Lerp(line[i - 1], line[i], (float)(j + 1) / pieces);
                    SimVector3 middle = (from + to) / 2;
                    BlockPos at = BlockPos.FromMeters(middle.X, middle.Y, middle.Z);
                    // Any problem turns the line red; a blocked run only where it passes through
                    // solid blocks that aren't its own pins.
                    bool blocked = preview.Problem is { } problem
                        && (!problem.StartsWith("The rope would run", StringComparison.Ordinal)
                            || (!points.Contains(at) && _client.World.IsSolid(at)));
                    Piece(ToGodot(from), ToGodot(to), blocked ? Blocked : Clear);
                }
            }

            _mesh.SurfaceEnd();
            return;
        }

        // With no path to draw, straight lines join the pins in order; a lone drum gets a short
        // upright mark half a metre tall.
        List<BlockPos> pins = [_drum!.Value, .. _pulleys];
        Color lineColour = preview is null || preview.Problem is null ? Clear : Blocked;
        for (int i = 1; i < pins.Count; i++)
        {
            Piece(Centre(pins[i - 1]), Centre(pins[i]), lineColour);
        }

        if (pins.Count == 1)
        {
            Piece(Centre(pins[0]) - Vector3.Up * 0.25f, Centre(pins[0]) + Vector3.Up * 0.25f, lineColour);
        }

        _mesh.SurfaceEnd();
    }

    /// <summary>Quads from <paramref name="from"/> to <paramref name="to"/> turned to face the eye,
    /// double-sided so it's never culled.</summary>
    private void Piece(Vector3 from, Vector3 to, Color colour)
    {
        Vector3 direction = to - from;
        // A zero-length piece has no direction to build a side from, so it is skipped.
        if (direction.LengthSquared() < 1e-8f)
        {
            return;
        }

        SimVector3 eye = _client.LocalBody.EyePosition;
        Vector3 towards = (from + to) / 2 - ToGodot(eye);
        // The side is square to both the line and the view, so the strip faces the eye. Looking
        // straight along the line makes it nearly zero, hence the fixed sideways fallback.
        Vector3 side = direction.Cross(towards);
        side = side.LengthSquared() > 1e-8f ? side.Normalized() * (PreviewWidth / 2) : Vector3.Right * (PreviewWidth / 2);
        // Two triangles make one quad; the colour is set before each vertex because it applies to
        // the next vertex added.
        Vector3[] corners = [from - side, from + side, to + side, from - side, to + side, to - side];
        foreach (Vector3 corner in corners)
        {
            _mesh.SurfaceSetColor(colour);
            _mesh.SurfaceAddVertex(corner);
        }
    }

    /// <summary>Whether a crank or handle beside the wheel drives it, read the way the rules do
    /// from replicated parts.</summary>
    private bool Hung(BlockPos wheel)
    {
        return Fixture.Directions.Select(d => wheel.Offset(d.Item1, d.Item2, d.Item3)).Any(p =>
        {
            if (!_client.Parts.TryGetValue(p, out MechanismPartMessage onPart)
                || onPart.Kind is not (PartKind.Crank or PartKind.Handle)
                || MechanismParts.WheelForCrank(p, PartAt) is not { } drivenPart)
            {
                return false;
            }

            // A crank beside the wheel may drive a different wheel, so it only counts when the
            // wheel it drives is this one.
            return drivenPart.Position == wheel;
        });
    }

    /// <summary>Whether anything already runs over the wheel: a belt passing it, or a rope from
    /// or over it.</summary>
    private bool Roped(BlockPos wheel)
    {
        return _client.Belts.Values.Any(b => b.Passages.Any(p => p.Item1 == wheel))
            || _client.Ropes.Values.Any(r => r.Drum == wheel || r.Pulleys.Any(p => p.Item1 == wheel));
    }

    /// <summary>The lengths of an item the player carries, whole.</summary>
    private int Carried(string item)
    {
        // With no weight per length the count is 0, which also avoids a division by zero.
        if (!_client.Items.Contains(item) || _client.Items[item].UnitKg <= 0)
        {
            return 0;
        }

        // Sums every inventory entry of the item. The epsilon stops rounding from losing a whole
        // length: 4.5 kg at 1.5 kg a length may come out as 2.9999999, which would floor to 2
        // without it.
        return (int)Math.Floor(_client.Inventory.Where(e => e.Item1 == item).Sum(e => e.Item2) / _client.Items[item].UnitKg + Epsilon);
    }

    private BlockType BlockAt(BlockPos position) => _client.Blocks[_client.World.GetBlock(position)];

    /// <summary>The part at a position, as the rules read it.</summary>
    private MechanismPart? PartAt(BlockPos position)
        => _client.Parts.TryGetValue(position, out MechanismPartMessage part) ? part.ToPart() : null;

    private static string Lengths(int count) => count == 1 ? "1 length" : string.Create(CultureInfo.InvariantCulture, $"{count} lengths");

    /// <summary>
    /// Blocks are taken as half a metre on a side: block (3, 0, 0) gives (1.75, 0.25, 0.25).
    /// Centre3 must scale the same way or the distance checks and the drawn line would disagree.
    /// </summary>
    private static Vector3 Centre(BlockPos position) => new Vector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f;

    /// <summary>The centre of a block in the sim's own space (metres), for the distance checks.</summary>
    private static SimVector3 Centre3(BlockPos position)
        => new SimVector3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f;

    private static Vector3 ToGodot(SimVector3 v) => new(v.X, v.Y, v.Z);

    private static readonly Color Clear = new(0.95f, 0.88f, 0.7f, 0.8f);
    private static readonly Color Blocked = new(1f, 0.28f, 0.22f, 0.85f);
}
