/*
 * Client-side handling of held mechanism parts. It finds the wheel the player aims at, shows a
 * tinted preview where a held part would go, and builds the words shown for E and right-click at
 * parts in the world and on carts. It turns uses into requests to the game client and sets rows of
 * rollers one at a time as the player walks along them. Update must run each frame before Use or
 * Turn, since it stores the eye position that SpaceFor reads and it clears the row once the held
 * item's kind is no longer Belt. Belt items are passed to Laying and rope items to Roping.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Godot;
using Brarato.Core;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.World;
using Brarato.Net;
using Vec3 = Godot.Vector3;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

public sealed partial class HaulingHands
{
    const float RowReachMargin = 0.3f;

    /// <summary>
    /// Light blue where the part would be held and red where not; both are translucent, since the
    /// alpha is under 1.
    /// </summary>
    static readonly Color Fits = new(0.6f, 0.85f, 1f, 0.35f), WontFit = new(1f, 0.3f, 0.25f, 0.4f);
    /// <summary>
    /// Built with the invariant culture, so the distance always reads "2" whatever the locale; it
    /// matches the four half-metre steps Held searches.
    /// </summary>
    static readonly string NotHeld = FormattableString.Invariant($"Here nothing would hold it: it needs something solid beside its pin, or a held wheel on its axle within {2f:0.#} m.");

    /// <summary>The wheel you aim at, where its face is nearer than the block you aim at.</summary>
    public RaycastHit? WheelAimed(Vector3 eye, Vector3 forward, float reach, RaycastHit? block)
    {
        // A wheel only wins if its face is nearer than the aimed block, or within reach when no
        // block is aimed at.
        var limit = block is { } b ? b.DistanceMeters : reach;
        RaycastHit? best = null;
        foreach (var (position, part) in _client.Parts)
        {
            if (!MechanismParts.Turns(part.Kind)) continue;
            // Skips turning parts whose size cannot be found, and those whose radius is no greater
            // than 0.25.
            if (SizeOf(position, part) is not { } size || size.radius <= RowEverySeconds) continue;
            // Cheap cull before the disc test: a wheel whose centre is further than reach plus its
            // radius and width cannot be hit.
            if (Vector3.Distance(eye, ToNumerics(Centre(position))) > reach + size.radius + size.width) continue;
            var facing = MechanismParts.DiscAlong(position, (int)part.Axis, size.radius, size.width, eye, forward, limit);
            if (facing is not { } meters || meters >= limit) continue;
            // Shrinking the limit to each hit means a later wheel only replaces the best one if
            // its face is nearer still.
            limit = meters;
            // Backing 1 cm off the face puts the hit's Before cell on the player's side of the
            // wheel.
            var face = eye + forward * (meters - 0.01f);
            best = new RaycastHit(position, BlockPos.FromMeters(face.X, face.Y, face.Z), meters);
        }
        return best;
    }

    readonly GameClient _client;

    readonly Godot.Node3D _preview;

    /// <summary>
    /// The body and axle are children of the preview, so they move and turn with it; the row mark
    /// stands on its own.
    /// </summary>
    readonly Godot.MeshInstance3D _body, _axle, _rowMark;

    readonly Godot.StandardMaterial3D _look;

    /// <summary>Where the row of rollers being marked begins.</summary>
    BlockPos? _rowStart;

    /// <summary>
    /// Rollers sent for the current row, shown in the hint; reset whenever the row starts, ends or
    /// is dropped.
    /// </summary>
    int _rowLaid;

    /// <summary>The rollers of the row still to set: each is set once it is within reach.</summary>
    readonly List<BlockPos> _row = new();

    /// <summary>
    /// Seconds since the last roller was sent; it only counts up while a row is pending.
    /// </summary>
    double _sinceRowSent;

    /// <summary>The reason the last use was turned back, shown before the hint.</summary>
    string _problem;

    /// <summary>A word about the part in hand that is not a failure, shown before the hint
    /// when there is no problem.</summary>
    string _note;

    /// <summary>
    /// At most one roller of a row is sent per quarter second.
    /// </summary>
    const double RowEverySeconds = 0.25;

    /// <summary>Each turning part's radius and width in metres, by item.</summary>
    readonly Dictionary<string, (double radius, double width)> _sizes = new();

    (PartKind kind, (float radius, float width)) _shown;

    /// <summary>
    /// Eye position from the last Update, read by SpaceFor to choose which side of a wheel to go.
    /// </summary>
    Vector3 _eye;

    /// <summary>
    /// Rebuilt every Update; empty when nothing is held or the held item is not a part, belt or
    /// rope.
    /// </summary>
    public string Hint { get; private set; } = "";

    /// <summary>What E does at the part aimed at, and the words for it; null where there is nothing to do.</summary>
    public System.Nullable<(MechanismUse use, string words)> Aimed(BlockPos block, string held)
    {
        // Only a part at exactly the aimed block gives a use; carried is null for an unknown item
        // key.
        if (!_client.Parts.TryGetValue(block, out var part)) return null;
        var carried = held is not null && _client.Items.Contains(held) ? _client.Items[held] : null;
        switch (part.Kind)
        {
            case PartKind.Crank:
                // Names another player who is turning the crank; the local player's own name is
                // matched without regard to case.
                var turning = part.TurnedBy.Length > 0 && !string.Equals(part.TurnedBy, _client.Name, StringComparison.OrdinalIgnoreCase)
                    ? $" ({part.TurnedBy} is turning it)" : "";
                return (MechanismUse.Crank, $"{Controls.KeyName("interact")} (hold): turn it{turning}");
            case PartKind.Box:
                var fill = FormattableString.Invariant($"{part.ContentsKg:#,0} of {2000:#,0} kg");
                return (MechanismUse.Look, carried?.PlaceAs is not null
                    ? $"Right-click: put in {carried!.Name.ToLowerInvariant()} ({fill})" : "In the box: " + fill);
            case PartKind.Ratchet:
                if (part.Raised) return (MechanismUse.Throw, $"{Controls.KeyName("interact")}: drop it onto its ratchet" +
                    "   Lifted: its wheel turns either way, and what hangs from it runs back down");
                // What the ratchet holds depends on the wheel it drives: no wheel or a plain wheel
                // is read as a belt, while a drum or a wheel turning a rope's drum is read as a
                // rope.
                var turned = MechanismParts.WheelForCrank(block, PartAt);
                var holds = turned is null ? "Its wheel turns only to carry up: let go of, a loaded belt holds"
                    : turned.Kind == PartKind.Drum ? "Its drum turns only to wind its rope in: let go of, what hangs from it holds"
                    : MechanismViews.TurnsARopesDrum(_client, turned.Position) ? "Its wheel turns only to wind its rope in: let go of, what hangs from it holds"
                    : "Its wheel turns only to carry up: let go of, a loaded belt holds";
                return (MechanismUse.Throw, $"{Controls.KeyName("interact")}: lift it off its ratchet   {holds}");
            case PartKind.Clutch:
                var cord = carried?.Rope is not null && part.Cord is null
                    ? "   Right-click: tie a pull cord to its lever" : "";
                return (MechanismUse.Throw, part.Engaged
                    ? $"{Controls.KeyName("interact")}: throw it out   In: its axle turns as one through it" + cord
                    : $"{Controls.KeyName("interact")}: throw it in   Out: its axle either side of it turns on its own" + cord);
            case PartKind.Hopper:
                var stored = FormattableString.Invariant($"{part.ContentsKg:#,0} of {2000:#,0} kg");
                var sets = carried?.PlaceAs is not null ? $"Right-click: put in {carried!.Name.ToLowerInvariant()} ({stored})" : "In the hopper: " + stored;
                // A hopper gives the Tail use only when some belt's first passage sits on the
                // wheel that the hopper feeds.
                var fed = MechanismParts.WheelForHopper(block, PartAt)?.Position;
                return (_client.Belts.Values.Any(b => b.Passages.Count > 0 && b.Passages[0].position == fed)
                    ? MechanismUse.Tail : MechanismUse.Look,
                    _client.Belts.Values.Any(b => b.Passages.Count > 0 && b.Passages[0].position == fed)
                    ? $"{Controls.KeyName("interact")}: its gate, and what the tail collects   {sets}" : sets);
        }
        // Greasing is only offered when the carried item is one of the greases.
        var need = carried is not null && MechanismParts.Greases.Contains(carried.Key)
            ? (part.Greased ? "Its pin is greased" : "Right-click: grease its pin") : "";
        // A part that is the first passage of a belt is that belt's tail, whose collect filter E
        // sets.
        var w = _client.Belts.Values.FirstOrDefault(b => b.Passages.Count > 0 && b.Passages[0].position == block);
        if (w is not null)
        {
            var collect = $"{Controls.KeyName("interact")}: what its tail collects ({CollectText(w.Collect)})";
            return (MechanismUse.Tail, need.Length > 0 ? $"{collect}   {need}" : collect);
        }
        // With no tail and no grease to offer, the part has no use here and null is returned.
        return need.Length > 0 ? (MechanismUse.Look, need) : null;
    }

    public HaulingHands(GameClient client, Godot.Node3D parent)
    {
        _client = client;
        Laying = new BeltLaying(client, parent);
        Roping = new RopeLaying(client, parent);

        // One material is shared by the body, the axle and the row mark, so the tint set in
        // ShowPart colours all three.
        _look = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            AlbedoColor = Fits
        };
        // TopLevel nodes ignore the parent's transform, so GlobalPosition places them directly in
        // world space.
        _preview = new Node3D { TopLevel = true, Visible = false };
        _body = new MeshInstance3D { MaterialOverride = _look, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        _axle = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.012f, BottomRadius = 0.012f, Height = 1.2f, RadialSegments = 6, Rings = 1 },
            MaterialOverride = _look,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        _preview.AddChild(_body);
        _preview.AddChild(_axle);
        _rowMark = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = Vec3.One * 0.15f },
            MaterialOverride = _look,
            TopLevel = true,
            Visible = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        parent.AddChild(_preview);
        parent.AddChild(_rowMark);
    }

    /// <summary>Each frame: belt and rope laying, the part's preview, the row of rollers and the hint.</summary>
    public void Update(double delta, string held, RaycastHit? target, float yaw, Vector3 eye, bool shown, CartAim? cart = null)
    {
        // Stored first, because ShowPart reaches SpaceFor, which reads it.
        _eye = eye;
        var kind = held is null ? PartKind.None : MechanismParts.KindOf(_client.Items, held);
        Laying.Update(delta, held);
        Roping.Update(delta, held, target?.Block, cart);
        // Holding anything but a Belt-kind part drops any marked start and any pending rollers.
        if (kind != PartKind.Belt)
        {
            _rowStart = null;
            _rowLaid = 0;
            _row.Clear();
        }
        // The preview shows only for a part item, while shown is true and something is aimed at;
        // otherwise ShowPart hides it.
        ShowPart(kind != PartKind.None && shown ? target : null, held, kind, yaw);
        _rowMark.Visible = _rowStart is not null || _row.Count > 0;
        if (_rowStart is { } start) _rowMark.GlobalPosition = Centre(start);
        else if (_row.Count > 0) _rowMark.GlobalPosition = Centre(_row[0]);
        // The timer runs only while a row is pending and something is held; SendRow resets it to 0
        // only when it sends a roller.
        if (held is not null && _row.Count > 0)
        {
            _sinceRowSent += delta;
            if (_sinceRowSent >= RowEverySeconds) SendRow(held, eye);
        }
        // Belt items take Laying's hint and rope items Roping's, ahead of any part hint.
        Hint = held is null ? ""
            : _client.Items.Contains(held) && _client.Items[held].Belt is not null ? Laying.Hint(held)
            : _client.Items.Contains(held) && _client.Items[held].Rope is not null ? Roping.Hint(held)
            : kind == PartKind.None ? "" : PartHint(held, kind);
    }

    /// <summary>
    /// The preview of the part in hand where it would go, turned to the axle it would take: blue where it would be
    /// held, red where not, with the reason shown before the hint. Nothing aimed at hides it.
    /// </summary>
    void ShowPart(RaycastHit? target, string held, PartKind kind, float yaw)
    {
        // Cleared every call, so a problem only shows while the aim that caused it lasts.
        _problem = null;
        if (target is not { } hit)
        {
            _preview.Visible = false;
            return;
        }
        var turns = MechanismParts.Turns(kind);
        var position = SpaceFor(kind, hit);
        // Beside a wheel on its axle it takes that axle; a crank or pawl takes its wheel's; crouching sets a
        // turning part flat; else its axle lies across the way the player faces.
        var wheel = turns && position != hit.Before && _client.Parts.TryGetValue(hit.Block, out var aimed) ? aimed : (MechanismPartMessage?)null;
        // Only parts that do not turn look for a wheel to drive; for turning parts driven stays
        // null.
        var driven = turns ? null : MechanismParts.WheelForCrank(position, PartAt);
        // Example: a crank placed beside a wheel whose axis is 2 takes axis 2, whatever the
        // player's yaw.
        var axis = wheel is { } on ? (int)on.Axis
            : kind is PartKind.Crank or PartKind.Pawl or PartKind.Ratchet && driven is not null ? driven.Axis
            : turns && Flat(position) ? 1
            : MechanismRules.AxleFor(yaw);
        // Parts that do not turn preview as a 0.5 box, and the 0.25 pair only enters the cache
        // key.
        var size = turns ? WheelSize(held) : (0.25f, 0.25f);
        // The mesh is rebuilt only when the kind or the size changes, not every frame.
        if (_shown != (kind, size))
        {
            _shown = (kind, size);
            _body.Mesh = turns
                ? new CylinderMesh { TopRadius = size.Item1, BottomRadius = size.Item1, Height = size.Item2, RadialSegments = 24, Rings = 1 }
                : new BoxMesh { Size = Vec3.One * 0.5f };
        }
        _axle.Visible = turns;
        _preview.GlobalPosition = Centre(position);
        _preview.Rotation = MechanismViews.FrameRotation(axis);
        // A crank or pawl needs a wheel to turn, a box a wheel to hang from, a hopper a wheel to feed.
        var fits = Open(position) && (turns ? Held(position, axis) : kind switch
        {
            PartKind.Crank or PartKind.Pawl or PartKind.Ratchet => driven is not null,
            PartKind.Box or PartKind.WeightBox => MechanismParts.WheelForBox(position, PartAt) is not null,
            PartKind.Hopper => MechanismParts.WheelForHopper(position, PartAt) is not null,
            _ => true,
        });
        // Only a turning part in an open space gets a reason; any other misfit shows red with no
        // words.
        if (Open(position) && turns && !Held(position, axis)) _problem = NotHeld;
        // Because the material is shared, the row mark takes this tint too.
        _look.AlbedoColor = fits ? Fits : WontFit;
        _preview.Visible = true;
    }

    /// <summary>Whether a turning part at a space would be held: something solid beside its pin, or a turning part on
    /// its axle within 2 m.</summary>
    bool Held(BlockPos space, int axis)
    {
        // Axis 0, 1 and 2 step along x, y and z.
        var (dx, dy, dz) = axis switch { 0 => (1, 0, 0), 1 => (0, 1, 0), _ => (0, 0, 1) };
        foreach (var sign in new[] { -1, 1 })
        {
            if (BlockAt(space.Offset(sign * dx, sign * dy, sign * dz)).IsSolid) return true;
            // Four steps of 0.5 each reach the 2 m named in NotHeld; a turning part only counts
            // when it is on the same axis.
            for (var k = 1; k <= 4; k++)
                if (_client.Parts.TryGetValue(space.Offset(sign * k * dx, sign * k * dy, sign * k * dz), out var part)
                    && MechanismParts.Turns(part.Kind) && part.Axis == axis) return true;
        }
        return false;
    }

    public BeltLaying Laying { get; }

    public RopeLaying Roping { get; }


    /// <summary>
    /// Acts with the held item and returns the seconds to wait before the next use, or null where
    /// the item has no use here. Belt and rope items always return 0.15; a part that cannot yet be
    /// placed returns 0.05 so that it retries soon.
    /// </summary>
    public System.Nullable<double> Use(string item, RaycastHit? target, bool fresh, CartAim? cart = null)
    {
        var carried = _client.Items[item];
        MechanismPartMessage? part = target is { } aim && _client.Parts.TryGetValue(aim.Block, out var p) ? p : null;
        // A belt only starts or extends at a roller, and only on a fresh click.
        if (carried.Belt is not null)
        {
            if (fresh && part is { Kind: PartKind.Wheel } roller)
                Laying.Click(item, roller.Position);
            return 0.15;
        }
        if (carried.Rope is not null)
        {
            // A rope ties to a cart body when the aim is not at a cart part; otherwise it goes to
            // the aimed block.
            if (fresh && cart is { Part: false } on) Roping.ClickCart(item, on.Body, on.Offset);
            else if (fresh && target is { } t) Roping.Click(item, t.Block);
            return 0.15;
        }
        if (cart is { } aimed)
        {
            // A cart with no part at the aimed offset still takes up the use when a part item is
            // held.
            if (CartPart(aimed) is not { } got)
            {
                return MechanismParts.KindOf(_client.Items, item) == PartKind.None ? null : 0.05;
            }
            // && binds tighter than ||, so fresh only limits greasing; filling a cart's box or
            // hopper repeats every 0.30 s while the button is held.
            if ((got.Kind is PartKind.Box or PartKind.Hopper) && carried.PlaceAs is not null
                || (MechanismParts.Turns(got.Kind) && MechanismParts.Greases.Contains(item)) && fresh)
            {
                _client.UseOnCart(aimed.Body, aimed.Offset, item);
                return 0.30;
            }
            return MechanismParts.KindOf(_client.Items, item) == PartKind.None ? null : 0.05;
        }
        var kind = MechanismParts.KindOf(_client.Items, item);
        if (kind != PartKind.None)
        {
            if (fresh && target is { } hit)
            {
                var position = SpaceFor(kind, hit);
                // A part is never placed where the player's own body stands; the 0.05 return tries
                // again shortly.
                if (!_client.LocalBody.Overlaps(position))
                {
                    _client.UseItem(item, position);
                    return 0.30;
                }
            }
            return 0.05;
        }
        // Filling a world box or hopper repeats while held, like filling on a cart.
        if (part is { Kind: PartKind.Box or PartKind.Hopper } box && carried.PlaceAs is not null)
        {
            _client.UseItem(item, box.Position);
            return 0.30;
        }
        // Greasing only sends on a fresh click, but still returns 0.30.
        if (part is { } wheel && MechanismParts.Turns(wheel.Kind) && MechanismParts.Greases.Contains(item))
        {
            if (fresh) _client.UseItem(item, wheel.Position);
            return 0.30;
        }
        return null;
    }


    /// <summary>
    /// The turn key: with a belt item it steps laying back, and with a Belt-kind part it marks or
    /// ends a row of rollers. Returns whether the key was used.
    /// </summary>
    public bool Turn(string held, RaycastHit? target)
    {
        if (held is null || !_client.Items.Contains(held)) return false;
        if (_client.Items[held].Belt is not null) { Laying.Back(held, target?.Block); return true; }
        RaycastHit hit;
        if (MechanismParts.KindOf(_client.Items, held) == PartKind.Belt && target is { } t) hit = t;
        else return false;
        // The first press marks the start at the space before the hit and drops any pending row;
        // the second lays the row from the mark to here.
        if (_rowStart is { } start) EndRow(start, hit.Before);
        else { _row.Clear(); _rowStart = hit.Before; _rowLaid = 0; }
        return true;
    }


    /// <summary>
    /// Lays a row between two given spaces, the same as a second turn press.
    /// </summary>
    public void LayRow(BlockPos start, BlockPos end) => EndRow(start, end);


    /// <summary>
    /// Cancels one thing per press: belt laying, then rope laying, then the row. Returns false when
    /// there was nothing to cancel.
    /// </summary>
    public bool Escape()
    {
        if (Laying.Forget() || Roping.Forget()) return true;
        if (_rowStart is null && _row.Count == 0) return false;
        _rowStart = null;
        _rowLaid = 0;
        _row.Clear();
        return true;
    }

    /// <summary>What E does at a cart's part, and the words for it; taking hold of the cart is always offered.</summary>
    public (bool, string) AtCart(CartAim cart, string held, bool standing)
    {
        var grab = Controls.KeyName("grab");
        var use = Controls.KeyName("interact");
        var hold = _client.HeldBody == cart.Body ? $"{grab}: let go" : $"{grab}: take hold of it";
        var carried = held is not null && _client.Items.Contains(held) ? _client.Items[held] : null;
        // With a rope in hand, only taking hold of the cart is offered.
        if (carried?.Rope is not null) return (false, hold);
        if (CartPart(cart) is not { } part) return (false, hold);
        switch (part.Kind)
        {
            case PartKind.Ratchet:
                return (true, part.Raised
                    ? $"{use}: drop the pawl: the wheel won't roll toward you   {hold}"
                    : $"{use}: lift the pawl   {hold}");
            case PartKind.Box:
            case PartKind.Hopper:
                var fill = carried?.PlaceAs is not null
                    ? FormattableString.Invariant($"   Right-click: fill it ({part.ContentsKg:#,0} of {2000:#,0} kg)") : "";
                // Tipping needs at least 0.5 kg in it and the player standing, and it is the only
                // case in this branch where E does something.
                var tip = part.ContentsKg >= 0.5f && standing ? $"{use}: tip it out   " : "";
                return (tip.Length > 0, tip + hold + fill);
            case PartKind.Crank:
                return (true, hold);
            default:
                var grease = carried is not null && MechanismParts.Turns(part.Kind) && MechanismParts.Greases.Contains(carried.Key)
                    ? (part.Greased ? "   Its pin is greased" : "   Right-click: grease its pin") : "";
                return (false, hold + grease);
        }
    }

    /// <summary>
    /// Only a hit marked as a part, on a known body, at a part whose kind is not None counts.
    /// </summary>
    MechanismPartMessage? CartPart(CartAim cart)
    {
        if (cart.Part && _client.Bodies.TryGetValue(cart.Body, out var body)
            && body.Parts.FirstOrDefault(p => p.Position == cart.Offset) is { Kind: not PartKind.None } part) return part;
        return null;
    }

    /// <summary>
    /// Any filter value not listed reads as "nothing".
    /// </summary>
    public static string CollectText(CollectFilter filter) => filter switch
    {
        CollectFilter.Everything => "everything",
        CollectFilter.Valuables => "ore and valuables",
        CollectFilter.Waste => "waste only",
        _ => "nothing",
    };


    /// <summary>A turning part aimed at a turning part goes beside it on its axle, where there is room;
    /// otherwise in the space before the hit.</summary>
    BlockPos SpaceFor(PartKind kind, RaycastHit hit)
    {
        // BesideOnAxle picks an open space beside the wheel on its axle, using the stored eye
        // position; if it finds none, the part goes before the hit.
        if (MechanismParts.Turns(kind) && _client.Parts.TryGetValue(hit.Block, out var wheel) && MechanismParts.Turns(wheel.Kind)
            && MechanismParts.BesideOnAxle(hit.Block, (int)wheel.Axis, _eye, Open) is { } beside) return beside;
        return hit.Before;
    }

    /// <summary>
    /// Replaces any pending row with the rollers from start to end, and clears the mark.
    /// </summary>
    void EndRow(BlockPos start, BlockPos end)
    {
        _row.Clear();
        _row.AddRange(BeltHelpers.RowOfRollers(start, end, 2));
        _rowStart = null;
        _rowLaid = 0;
        // Starting the timer full makes the next Update send the first roller at once.
        _sinceRowSent = RowEverySeconds;
    }

    void SendRow(string held, Vector3 eye)
    {
        // Drops spaces that already hold a part or a solid block, whether set by this row or
        // otherwise.
        _row.RemoveAll(p => _client.Parts.ContainsKey(p) || _client.World.IsSolid(p));
        const float reach = 4.7f;
        // The nearest pending space within 4.7 of the eye that the player's body is not in; if
        // there is none, the timer is left running and the next frame tries again.
        if (_row.Where(p => Vector3.Distance(eye, ToNumerics(Centre(p))) <= reach && !_client.LocalBody.Overlaps(p))
                .OrderBy(p => Vector3.Distance(eye, ToNumerics(Centre(p)))).Cast<BlockPos?>().FirstOrDefault() is not { } next) return;
        _client.UseItem(held, next);
        _row.Remove(next);
        _rowLaid++;
        _sinceRowSent = 0;
    }

    /// <summary>
    /// Grid steps are 0.5 apart, so (2,0,4) centres at (1.25,0.25,2.25).
    /// </summary>
    static Vec3 Centre(BlockPos position) => new Vec3(position.X + 0.5f, position.Y + 0.5f, position.Z + 0.5f) * 0.5f;

    string PartHint(string held, PartKind kind)
    {
        var use = Controls.KeyName("turn");
        var problem = (_problem ?? _note) is { } n ? n + "\n" : "";
        if (kind == PartKind.Belt && _row.Count > 0)
        {
            // Rollers carried: 7.5 kg with UnitKg 2.5 gives 3. The 1e-6 added keeps 2.9999999 from
            // flooring to 2, and the Max stops a zero UnitKg from dividing by zero.
            var left = (int)Math.Floor(_client.Inventory.Where(e => e.item == held).Sum(e => e.amount) / Math.Max(1e-6, _client.Items[held].UnitKg) + 1e-6);
            return FormattableString.Invariant($@"A row of rollers: {_rowLaid} set, {_row.Count} to go (you carry {left}). Walk along it to set the rest.   Esc: stop");
        }
        return kind switch
        {
            PartKind.Belt => problem + (_rowStart is { } mark
                ? $"A row of rollers starts at the mark: {use} again at its far end.   Esc: forget it"
                : _client.LocalBody.Crouching
                    ? "Right-click: set it lying flat, as a pulley turning a rope sideways round a corner, or at a wheel, beside it on its axle"
                    : $"Right-click: set it on a pin, its axle across the way you face, or at a wheel, beside it on its axle; crouch to set it flat, as a pulley turning a rope sideways.   {use}: start a row of rollers here"),
            PartKind.WaterWheel => problem + "Right-click: set it on a pin over a river, its axle across the way you face, or at a wheel, beside it on its axle",
            PartKind.Drum => problem + "Right-click: set it on a pin, its axle across the way you face, or at a wheel, beside it on its axle. A crank or a belt on its axle turns it; lay rope from it",
            PartKind.Clutch => problem + "Right-click: set it on a pin, its axle across the way you face, or at a wheel, beside it on its axle. Set, it's out: E at it throws it in",
            PartKind.Crank => problem + "Right-click: set it beside a wheel, on its axle",
            PartKind.Ratchet => problem + "Right-click: set it beside a wheel, on its axle: that wheel then turns only to carry its belt up",
            PartKind.Hopper => problem + "Right-click: stand it beside a belt's tail, to pour onto the belt there",
            _ => problem + "Right-click: hang it beside a wheel",
        };
    }

    static Vector3 ToNumerics(Vec3 v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Returns the radius and width in metres for the preview.
    /// </summary>
    System.ValueTuple<float, float> WheelSize(string item)
    {
        var kind = _client.Items[item];
        var pattern = kind.Pattern ?? kind.Shape ?? "";
        var outline = OutlineCache.For(_client.Items).Get(pattern);
        // Radius is half the across size: 60 cm gives 0.3 m. With no outline, the size falls back
        // to 0.25 by 0.05.
        return outline is null ? (0.25f, 0.05f) : ((float)(outline.WheelAcrossCm / 200.0), (float)(outline.WheelWidthCm / 100.0));
    }

    /// <summary>
    /// Open means block id 0, no part there and the player's body not in the space.
    /// </summary>
    bool Open(BlockPos space) => _client.World.GetBlock(space) == 0 && !_client.Parts.ContainsKey(space) && !_client.LocalBody.Overlaps(space);

    /// <summary>
    /// Crouching only lays a turning part flat when no wheel is there for a crank to drive.
    /// </summary>
    bool Flat(BlockPos space) => _client.LocalBody.Crouching && MechanismParts.WheelForCrank(space, PartAt) is null;

    BlockType BlockAt(BlockPos position) => _client.Blocks[_client.World.GetBlock(position)];

    /// <summary>
    /// Lookup passed to MechanismParts helpers; returns null where there is no part.
    /// </summary>
    MechanismPart PartAt(BlockPos position) => _client.Parts.TryGetValue(position, out var part) ? part.ToPart() : null;

    (double radius, double width)? SizeOf(BlockPos position, MechanismPartMessage part)
    {
        // Cached by item alone, so a part's position and axis do not change its size.
        if (!_sizes.TryGetValue(part.Item, out var size))
        {
            var shown = MechanismParts.Part(_client.Items, position, part.Item, (int)part.Axis, "");
            // A failed lookup is not cached, so it is tried again on the next call.
            if (shown is null) return null;
            _sizes[part.Item] = size = (shown.RadiusM, shown.WidthM);
        }
        return size;
    }
}
