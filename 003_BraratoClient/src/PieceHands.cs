using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Brarato.Core.World;
using Brarato.Core.World.Meshing;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>
/// Setting pieces by hand: a pale ghost where a right click would put the held part, fitting or light,
/// green when it fits and red when it won't, with a hint that says what the click would do.
/// </summary>
public sealed class PieceHands {
    private static readonly Color Fits = new(0.45f, 0.95f, 0.5f, 0.38f);
    private static readonly Color WontFit = new(1f, 0.3f, 0.25f, 0.42f);

    private readonly GameClient _client;
    private readonly ChunkRenderer _renderer;
    private readonly Node3D _ghost;
    private readonly MeshInstance3D _mesh;
    private readonly StandardMaterial3D _look;

    public PieceHands(GameClient client, ChunkRenderer renderer, Node3D parent) {
        _client = client;
        _renderer = renderer;
        // It has to read against a lit wall and against the dark, so the box is flat - no light on it -
        // and see-through in the middle so the wall behind can still be seen.
        _look = new StandardMaterial3D {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled, AlbedoColor = Fits, NoDepthTest = false };
        // TopLevel keeps the ghost free of the parent's transform, so GlobalPosition below is a
        // world position.
        _ghost = new Node3D { TopLevel = true, Visible = false };
        _mesh = new MeshInstance3D { MaterialOverride = _look, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        _ghost.AddChild(_mesh);
        parent.AddChild(_ghost);
    }

    /// <summary>What a click would do, or why it can't. Empty when nothing of it is held.</summary>
    public string Hint { get; private set; } = "";

    /// <summary>What is being set, and where. Null when nothing of it is held.</summary>
    public (BlockPos Space, Piece Piece)? Ghost => _ghost.Visible ? _shown : null;

    /// <summary>Said while it is held: a piece of a panel or a lock, which is set rather than used.</summary>
    public bool Takes(string item) => item != null && _client.Items.Contains(item)
        && (PieceParts.Of(_client.Items, item) != null || item is "hinge" or "runner" or "latch" or "lock" or "lamp_fitting" || IsLight(item));

    /// Fits what is in hand: a part of a panel is held against the wall under the cursor, hinges or a lock
    /// against the face that has the panel on it.
    public void Update(string held, Vector3 eye, Vector3 forward, PieceHit? aimed, bool crouching, bool shown) {
        _use = null;                            // set afresh below; a field, so the hint and the click agree
        Hint = "";
        if (!shown || held == null || !Takes(held)) {
            _ghost.Visible = false;
            return;
        }
        var part = PieceParts.Of(_client.Items, held);
        if (part != null) { Part(held, part, eye, forward, crouching); return; }
        _ghost.Visible = false;                 // so a click never acts on a thing that is no longer shown
        if (held == "lamp_fitting") { Bracket(eye, forward); return; }
        if (IsLight(held)) { Light(held, aimed); return; }
        if (aimed is { Slot: { } slot } hit && PieceSlots.KindOf(slot) == SlotKind.Face) { Fitting(held, hit.Space, slot, hit.Point, eye); return; }
        Hint = held == "hinge" ? "Aim at the edge of a panel to hang its leaf on it."
             : held == "runner" ? "Aim at a panel over a track to hang it sliding."
             : "Aim at a door or gate to fit it.";
    }

    /// <summary>A click with the item in hand. Null when this does not take it; otherwise the pause before the next use.</summary>
    public double? Use(string item, bool fresh) {
        if (!Takes(item)) return null;
        // A held light with no bracket under the aim leaves the click unclaimed, so it can go on
        // to whatever else handles that item.
        if (_use == null && IsLight(item)) return null;
        // A fresh press acts and waits 0.3 s before the next use. A held or idle press still
        // claims the click, waiting only 0.05 s, so nothing else acts on it.
        if (fresh && _use is { } use) {
            use();
            return 0.3;
        }
        return 0.05;
    }

    /// <summary>Turns the shown part to its next way round. False when no part is shown.</summary>
    public bool Turn(string held) {
        // Only a panel part that is currently shown can be turned. Update resets the count when
        // the aim moves to another space.
        if (held == null || !_ghost.Visible || PieceParts.Of(_client.Items, held) == null) return false;
        _turn++;
        return true;
    }

    /// <summary>
    /// ooze_lamp is taken as a light whatever LightOf gives for it, so it reaches Light and can
    /// fill an oil lamp.
    /// </summary>
    private static bool IsLight(string item) => Lamps.LightOf(item) != LampLight.Bare || item == "ooze_lamp";

    /// A part of a panel or a post, set where the aim puts it, turned as many times as asked.
    private void Part(string held, PiecePart part, Vector3 eye, Vector3 forward, bool crouching) {
        var items = _client.Items;
        var world = _client.World;
        var aim = PieceAim.Aim(world, eye, forward, 5f, held, items, crouching, 0);
        if (aim is null) {
            _ghost.Visible = false;
            Hint = "Aim at a face or an edge to set the " + PieceParts.WordFor(items, new Piece(part is MemberPart
                ? PieceSlot.Middle : PieceSlot.Floor, held, PieceStyle.Plain)) + ".";
            return;
        }
        // The turn starts over whenever the aim moves to another space.
        if (_turnedIn != aim.Value.Item1) {
            _turnedIn = aim.Value.Item1;
            _turn = 0;
        }
        // This second aim uses the counted turn. The first was made at turn 0 only to learn the
        // space, so the turn could be reset before use.
        var (space, piece, ways) = PieceAim.Aim(world, eye, forward, 5f, held, items, crouching, _turn).Value;
        double now = Godot.Time.GetTicksMsec() / 1000.0;
        // CanSet runs again when the space or piece changes, or at most every CheckEvery (0.25 s)
        // while the aim holds still. That way a body stepping into the space turns the ghost red
        // within a quarter second.
        if (_checked is not { } last || last.Block != space || last.Piece != piece || now - last.At > CheckEvery)
            _checked = (space, piece, now, PieceRules.CanSet(world, space, piece, items, Occupied));
        // The rules answer comes first, then what is short in the pack. The piece fits only when
        // both are null.
        string block = _checked.Value.Answer ?? Carried(held, piece);
        Show(space, piece, block == null);
        string part_title = PieceParts.WordFor(items, piece with { Slot = part is MemberPart ? PieceSlot.Middle : PieceSlot.Floor });
        var (word, need) = PieceParts.FasteningsToSet(items, piece);
        string how = $"{need} {(word == "rivet" ? "rivets" : "pegs")}";
        // A sloped panel in a cell takes two of the part besides its fastenings.
        string set = PieceSlots.KindOf(piece.Slot) == SlotKind.Cell ? $"2 {part_title}s, {how}" : how;
        string turnable = ways.Count > 1
            ? $"   {Controls.KeyName("turn")}: another way ({ways.ToList().IndexOf(piece) + 1} of {ways.Count})" : "";
        if (block != null) { Hint = block + turnable; return; }
        Hint = $"Right-click: set the {part_title} {As(piece.Slot)} ({set}){turnable}";
        int way = piece.Length > 1 && piece.Along == 0 ? 1 : 0;
        _use = () => _client.SetPiece(held, space, piece.Slot, way);
    }

    private static string As(PieceSlot slot) => PieceSlots.KindOf(slot) switch {
        SlotKind.Cell => "as a sloped panel",
        SlotKind.Post => "as a post",
        SlotKind.Edge => PieceSlots.EdgeAxis(slot) == 1 ? "upright on this edge" : "along this edge",
        _ => slot == PieceSlot.Floor ? "as a floor" : slot == PieceSlot.Ceiling ? "as a ceiling" : "as a wall",
    };

    /// What is short for setting the piece: the parts first, then the fastenings. Null when enough is carried.
    private string Carried(string held, Piece piece) {
        var items = _client.Items;
        var (part, have) = PieceParts.PartsOf(piece with { Along = 0 });
        int carried = Count(part);
        if (carried < have) {
            return $"It takes {have} {PieceParts.WordFor(items, piece with { Slot = PieceSlot.Floor })}s: you carry {carried}.";
        }
        var (kind, group) = PieceParts.FasteningsToSet(items, piece);
        int have_group = _client.Inventory.Where(e => PieceParts.IsFastening(items, e.Name, kind)).Sum(e => Count(e.Name));
        return have_group >= group ? null : $"It takes {group} {(kind == "rivet" ? "rivets" : "pegs")} to fasten: you carry {have_group}.";
    }

    private int Count(string item) {
        var items = _client.Items;
        float kg = _client.Inventory.Where(e => e.Name == item).Sum(e => e.Count);
        // The inventory counts kilograms, so whole pieces are the floor of kg over UnitKg. The
        // 1e-6 keeps 0.9 kg of 0.3 kg pieces at 3 where the float quotient comes out as 2.9999999.
        // An unknown item or a zero UnitKg counts as none rather than dividing by zero.
        return items.Contains(item) && items[item].UnitKg > 0 ? (int)Math.Floor(kg / items[item].UnitKg + 1e-6) : 0;
    }

    /// Whether any of the boxes is over a body. Like a block, a panel cannot arrive inside anyone -
    /// whether standing on it or just where you are stood.
    private bool Occupied(IReadOnlyList<(Vector3 Min, Vector3 Max)> boxes) {
        var bodies = new List<(Vector3 Min, Vector3 Max)>();
        // Half of a 0.45 body width, so each body box is 0.45 across in X and Z, from the feet
        // upward.
        const float r = 0.45f / 2;
        var p = _client.LocalBody.Position;
        bodies.Add((p - new Vector3(r, 0, r), p + new Vector3(r, _client.LocalBody.CurrentHeight, r)));
        foreach (var pl in _client.RemotePlayers.Values.Where(r => r.HasPosition)) {
            var at = pl.Latest.Item1;
            // Remote players are given a fixed 1.8 height. Only the local body has its current
            // height.
            bodies.Add((at - new Vector3(r, 0, r), at + new Vector3(r, 1.8f, r)));
        }
        // Strict comparisons let boxes that only touch pass, so a panel set flush under the feet
        // is not counted as inside the body.
        return boxes.Any(box => bodies.Any(body => box.Min.X < body.Max.X && box.Max.X > body.Min.X
            && box.Min.Y < body.Max.Y && box.Max.Y > body.Min.Y && box.Min.Z < body.Max.Z && box.Max.Z > body.Min.Z));
    }

    /// What the ghost shows now, so its mesh is built again only when that changes.
    private (BlockPos Space, Piece Piece)? _shown;
    private BlockPos? _turnedIn;
    private int _turn;

    private void Show(BlockPos space, Piece piece, bool fits) {
        _look.AlbedoColor = fits ? Fits : WontFit;
        _ghost.Visible = true;
        // The colour is updated every frame, but the mesh is rebuilt only when the space or piece
        // differs from the last one shown.
        if (_shown == (space, piece)) return;
        _shown = (space, piece);
        // The whole run is meshed as it would be in the world, about its first space.
        var run = PieceRules.RunOf(space, piece).ToList();
        var start = run[0].Space;
        var member = new List<(BlockPos, SpacePieces)>(run.Count);
        foreach (var r in run)
            member.Add((new BlockPos(r.Space.X - start.X, r.Space.Y - start.Y, r.Space.Z - start.Z), SpacePieces.Of(new[] { r.Piece })));
        var opaque = new MeshData();
        var clear = new MeshData();
        PieceMesher.BuildSpaces(member, _client.Items, _renderer.PieceLayers, 1f, opaque, clear);
        // One mesh for the ghost: the clear faces go in with the rest.
        int offset = opaque.Positions.Count;
        opaque.Positions.AddRange(clear.Positions);
        opaque.Normals.AddRange(clear.Normals);
        opaque.Colors.AddRange(clear.Colors);
        opaque.Uvs.AddRange(clear.Uvs);
        opaque.Extras.AddRange(clear.Extras);
        opaque.Indices.AddRange(clear.Indices.Select(i => i + offset));
        // When nothing meshes this is null and the ghost, though visible, draws nothing.
        _mesh.Mesh = SurfaceArrays.From(opaque)?.ToArrayMesh();
        _ghost.GlobalPosition = new Godot.Vector3(start.X, start.Y, start.Z) * 0.5f;
    }

    /// A plain box for the ghost: a bracket, an edge, or the panel a fitting goes on.
    private void ShowBox((Vector3 Min, Vector3 Max) box, bool fits) {
        _look.AlbedoColor = fits ? Fits : WontFit;
        // Clearing _shown makes the next Show rebuild its mesh over this box. It also makes Ghost
        // report nothing while a box is shown.
        _shown = null;
        var size = box.Max - box.Min;
        // The box grows 0.005 on every side, so its faces do not lie in the same planes as the
        // surfaces it outlines.
        _mesh.Mesh = new BoxMesh { Size = new Godot.Vector3(size.X, size.Y, size.Z) + Godot.Vector3.One * 0.01f };
        var at = (box.Min + box.Max) / 2;
        _ghost.GlobalPosition = new Godot.Vector3(at.X, at.Y, at.Z);
        _ghost.Visible = true;
    }

    private const double CheckEvery = 0.25;
    private Action _use;

    /// The last CanSet answer, with when it was got: asked again a few times a second, or at once when
    /// what would be set changes.
    private (BlockPos Block, Piece Piece, double At, string Answer)? _checked;

    /// Somewhere a lamp might go, ahead of where the eye is: the nearest fitting that is not already fit.
    private void Bracket(Vector3 eye, Vector3 forward) {
        var at = PieceAim.Fitting(_client.World, eye, forward, 5f, _client.Items);
        if (at is null) { Hint = "Aim at a wall, a post or a beam to fix the lamp bracket to."; return; }
        string block = Lamps.CanSet(_client.World, at.Value.Item1, at.Value.Item2);
        ShowBox(PieceGeometry.AimShapes(at.Value.Item1,
            new Piece(at.Value.Item2, "lamp_fitting", PieceStyle.Plain), null).Item1[0], block == null);
        if (block != null) { Hint = block; return; }
        string where = PieceSlots.FaceOf(at.Value.Item2) switch { 2 => "on this", 3 => "under this", _ => "against this" };
        Hint = "Right-click: fix the lamp bracket " + where;
        _use = () => _client.SetPiece("lamp_fitting", at.Value.Item1, at.Value.Item2, 0);
    }

    /// An oil lamp is filled from the jar; any other light goes into an empty bracket. Said from the
    /// fitting under the cursor.
    private void Light(string held, PieceHit? aimed) {
        // With no bracket aimed at, there is no hint and _use stays null, so Use leaves the click
        // unclaimed.
        if (aimed is not { Slot: { } slot } hit || PieceSlots.KindOf(slot) != SlotKind.Light
            || _client.World.PiecesAt(hit.Space)?.At(slot) is not { Part: "lamp_fitting" } piece) return;
        var lit = PieceLight.Holds(piece.Light);
        if (held == "ooze_lamp") {
            Hint = lit == LampLight.OilLamp ? "Right-click: fill the oil lamp" : "Only an oil lamp takes oil.";
        } else if (lit != LampLight.Bare) {
            Hint = "It already holds " + Lamps.Describe(lit) + ".";
            _use = () => { };                   // acted on; sets nothing
            return;
        } else {
            Hint = "Right-click: put " + Lamps.Describe(Lamps.LightOf(held)) + " in the bracket";
        }
        _use = () => _client.SetPiece(held, hit.Space, slot, 0);
    }

    /// Hinges, runners or a lock go to the face under the cursor: the leaves on it are named in the hint,
    /// so it is always clear which panel a click would hang.
    private void Fitting(string held, BlockPos space, PieceSlot slot, Vector3 point, Vector3 eye) {
        var world = _client.World;
        Leaf leaf;
        string title;
        switch (held) {
            case "hinge": {
                    int edge = PieceAim.NearestEdge(space, slot, point);
                    (leaf, title) = Leaves.Hang(world, space, slot, edge, Leaves.AwayFrom(space, slot, eye));
                    // The edge index from NearestEdge picks one of the edges of the face the slot
                    // lies on.
                    ShowBox(EdgeBox(space, PieceSlots.EdgesOf(PieceSlots.FaceOf(slot))[edge]), leaf != null);
                    if (leaf == null) { Hint = title; return; }
                    string count = leaf.Hinges == 1 ? "a pair of hinges" : $"{leaf.Hinges} pairs of hinges";
                    Hint = $"Right-click: hang it on this edge ({count}; a leaf of {leaf.Panels.Count}, swinging away from you)";
                    _use = () => _client.SetPiece("hinge", space, slot, edge);
                    return;
                }
            case "runner": {
                    int way = PieceAim.WayToward(space, slot, point);
                    (leaf, title) = Leaves.HangOnRunners(world, space, slot, way);
                    ShowBox(PieceGeometry.Boxes(space, world.PiecesAt(space).At(slot)!.Value, _client.Items)[0], leaf != null);
                    if (leaf == null) { Hint = title; return; }
                    Hint = $"Right-click: hang it on runners, sliding this way (a leaf of {leaf.Panels.Count})";
                    _use = () => _client.SetPiece("runner", space, slot, way);
                    return;
                }
            default: {
                    var lock_ = held == "lock";
                    var want = lock_ ? PieceFit.Locks : PieceFit.Latches;
                    leaf = Leaves.Of(world, space, slot);
                    ShowBox(PieceGeometry.Boxes(space, world.PiecesAt(space).At(slot)!.Value, _client.Items)[0],
                        leaf != null && (leaf.Home.Piece.Fit & want) == PieceFit.None);
                    Hint = leaf == null ? "Hang it on hinges first."
                        : (leaf.Home.Piece.Fit & want) != PieceFit.None ? (lock_ ? "It already has a lock." : "It already has a latch.")
                        : lock_ ? "Right-click: fit the lock (only you, and those you name, can open it)" : "Right-click: fit the latch";
                    if (leaf != null && (leaf.Home.Piece.Fit & want) == PieceFit.None)
                        _use = () => _client.SetPiece(held, space, slot, 0);
                    return;
                }
        }
    }

    /// A thin box along the edge, so the edge the hinges would go on can be seen.
    private static (Vector3 Min, Vector3 Max) EdgeBox(BlockPos space, PieceSlot edge) {
        const float size = 0.5f;
        // This starts as the whole half-unit cube of the space, then is flattened to 0.03 across
        // each of the two faces that meet at the edge. What is left is a thin bar 0.5 long along
        // the edge.
        var lo = PieceGeometry.Corner(space);
        var min = lo;
        var max = lo + new Vector3(size);
        var (a, b) = PieceSlots.FacesOf(edge);
        foreach (int f in new[] { a, b }) {
            int axis = PieceSlots.AxisOf(f);
            // For a high face the plane is the far side of the cube. On a high X face the bar
            // spans lo.X + 0.485 to lo.X + 0.515.
            float face = Get(lo, axis) + (PieceSlots.IsHigh(f) ? size : 0);
            Set(ref min, axis, face - 0.015f);
            Set(ref max, axis, face + 0.015f);
        }
        return (min, max);
    }

    private static float Get(Vector3 v, int axis) => axis switch { 0 => v.X, 1 => v.Y, _ => v.Z };
    private static void Set(ref Vector3 v, int axis, float value) { switch (axis) { case 0: v.X = value; break; case 1: v.Y = value; break; default: v.Z = value; break; } }
}
