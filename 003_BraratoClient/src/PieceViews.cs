/*
 * Keeps 3D models in step with the client's world for two kinds of placed piece: lamp brackets and
 * the lettering on flat signs. Initialize hooks client events; chunk arrivals, column unloads and
 * piece changes add, rebuild or drop bracket models held in a dictionary keyed by space and slot,
 * while sign changes rebuild a pair of labels per sign. Each frame _Process reads fixture
 * brightness to drive lantern glow and scales candle and oil flames by a flicker curve. Lit
 * reports light positions recorded when each bracket was built, and LooksLike and WordsOn compose
 * captions from the world and item tables. Initialize must run before Lit, LooksLike or WordsOn,
 * since they read _client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;
using GodotArray = Godot.Collections.Array;

namespace Brarato.Client;

/// <summary>
/// Builds the views of placed pieces: lamp brackets and the lettering on signs. Prop models
/// are composed procedurally.
/// </summary>
[ScriptPath("res://PieceViews.cs")]
public partial class PieceViews : Node3D
{
    /// <summary>A space is half a metre across.</summary>
    private const float Size = 0.5f;

    /// <summary>Lettering is hidden further away than this.</summary>
    private const float WordsWithinM = 24f;

    /// <summary>The width the longest line of lettering is sized to fill.</summary>
    private const float WordsAcrossM = 0.44f;

    /// <summary>The world size of one font pixel.</summary>
    private const float WordsPixelM = 0.001f;

    /// <summary>A letter's width as a share of the font size.</summary>
    private const float LetterWidth = 0.6f;

    private static readonly Color Reddish = new(0.55f, 0.3f, 0.2f, 1f);

    /// <summary>
    /// Shared by all bracket hardware through Box, so a change here recolours every bracket at
    /// once.
    /// </summary>
    private static readonly StandardMaterial3D Metal = new() { AlbedoColor = Reddish, Metallic = 0.6f, Roughness = 0.45f };

    private static readonly StandardMaterial3D Wax = new() { AlbedoColor = new Color(0.16f, 0.13f, 0.11f, 1f), Roughness = 0.7f };

    /// <summary>Earthenware.</summary>
    private static readonly StandardMaterial3D Clay = new() { AlbedoColor = new Color(0.62f, 0.4f, 0.28f, 1f), Roughness = 0.9f };

    /// <summary>
    /// Unshaded and emissive, so a flame shows its colour regardless of scene lighting. One
    /// instance serves every flame mesh.
    /// </summary>
    private static readonly StandardMaterial3D Flame = new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        AlbedoColor = new Color(1f, 0.62f, 0.22f, 1f),
        EmissionEnabled = true,
        Emission = new Color(1f, 0.55f, 0.15f, 1f),
        EmissionEnergyMultiplier = 1.6f,
    };

    /// <summary>Holds each mounted model and what state it was built at, so an in-place change
    /// can be recognised without a rebuild.</summary>
    private sealed record Bracket(
        Node3D Node, LampLight Holds, bool Lit, System.Numerics.Vector3 Flame,
        StandardMaterial3D Bulb, MeshInstance3D FlameMesh);

    /// <summary>A light a bracket gives, where it sits and how bright it burns.</summary>
    public readonly record struct LitLight(System.Numerics.Vector3 At, LampLight Holds, float Brightness);

    /// <summary>
    /// One bracket per space and slot. Add overwrites an existing entry, so callers remove first or
    /// check ContainsKey.
    /// </summary>
    private readonly Dictionary<(BlockPos Space, PieceSlot Slot), Bracket> _brackets = new();
    /// <summary>
    /// Keyed by the raw slot byte the sign events deliver. Each value is a parent node holding both
    /// lettering labels.
    /// </summary>
    private readonly Dictionary<(BlockPos Space, byte Slot), Node3D> _signs = new();

    /// <summary>
    /// Stays null until Initialize assigns it.
    /// </summary>
    private GameClient _client = null!;

    /// <summary>
    /// Subscribes to the client.
    /// </summary>
    public void Initialize(GameClient client)
    {
        _client = client;
        client.ChunkArrived += OnChunkArrived;
        // The extra event arguments are ignored. Any piece change rebuilds what is needed for the
        // whole space.
        client.PiecesChanged += (space, _, _) => Refresh(space);
        client.ColumnUnloaded += OnColumnUnloaded;
        client.SignChanged += OnSignChanged;
    }

    /// <summary>
    /// The lights the brackets give: a lantern by its fixture's brightness, any other lit
    /// lamp at full strength.
    /// </summary>
    public IEnumerable<LitLight> Lit()
    {
        // Positions come from the Bracket records made in Add, not from the live nodes. A
        // lantern's own Lit flag is not consulted: a missing fixture counts as 0 brightness, and
        // anything at or below 0.01 is skipped.
        foreach (var ((space, _), bracket) in _brackets)
            if (bracket.Holds == LampLight.Lantern)
            {
                var power = _client.Fixtures.TryGetValue(space, out var f) ? f.Brightness : 0f;
                if (power > 0.01f) yield return new LitLight(bracket.Flame, bracket.Holds, power);
            }
            else if (bracket.Lit && bracket.Holds != LampLight.None)
            {
                yield return new LitLight(bracket.Flame, bracket.Holds, 1f);
            }
    }

    public override void _Process(double delta)
    {
        // Seconds since the engine started, used as the flicker clock.
        var t = (float)(Time.GetTicksMsec() / 1000.0);
        // A lantern's glow follows its fixture's brightness, and a small flame flickers.
        foreach (var ((space, _), bracket) in _brackets)
        {
            // Bulb is set only for lanterns. Brightness 0 gives black emission; at 0.5 the colour
            // lerps to (1, 0.735, 0.45) and is halved to (0.5, 0.3675, 0.225).
            if (bracket.Bulb is { } bulb)
            {
                var burn = _client.Fixtures.TryGetValue(space, out var f) ? f.Brightness : 0f;
                bulb.Emission = new Color(1f, 0.55f, 0.2f).Lerp(new Color(1f, 0.92f, 0.7f), burn) * burn;
            }
            // Space X and Z offset the flicker phase so neighbouring flames do not pulse in step.
            // Height scale is 0.85 + 0.3 × (flicker − 0.8), e.g. 0.85 at 0.8 and 0.91 at 1.0.
            if (bracket.FlameMesh is { } flame)
                flame.Scale = new Vector3(1f, 0.85f + 0.3f * (TorchModel.Flicker(t + space.X * 0.7f + space.Z) - 0.8f), 1f);
        }
    }

    /// <summary>A caption for the piece in a slot: what it is made of and how it is fitted.</summary>
    public string LooksLike(BlockPos space, PieceSlot slot)
    {
        var items = _client.Items;
        // Empty caption when the space has no pieces or the slot is empty.
        if (_client.World.PiecesAt(space)?.At(slot) is not { } piece) return "";

        if (PieceSlots.KindOf(slot) == SlotKind.Bracket)
            return PieceLight.Holds(piece.Light) switch
            {
                LampLight.Lantern => "Lamp bracket with a glass lamp",
                LampLight.None => "Lamp bracket, empty",
                // Whether the wick burns now is part of the answer.
                var lamp => $"Lamp bracket with {Lamps.Describe(lamp)}{(PieceLight.Lit(piece.Light) ? ", lit" : ", out")}",
            };

        // A door, shutter or trapdoor is described as a whole.
        if (Leaves.Of(_client.World, space, slot) is { } leaf)
        {
            var slides = leaf.Slides;
            // Leaves whose home panel faces along axis 1 are named trapdoors, any other axis a
            // door or shutter; a sliding leaf overrides both.
            var upright = PieceSlots.AxisOf(PieceSlots.FaceOf(leaf.Home.Piece.Slot)) != 1;
            var what = slides ? "Sliding door" : upright ? leaf.Home.Piece.Style == PieceStyle.Shutter ? "Shutter" : "Door" : "Trapdoor";
            var count = leaf.Panels.Count;
            // The timber word is looked up as though the home piece sat in the floor slot.
            var timber = PieceParts.WordFor(items, leaf.Home.Piece with { Slot = PieceSlot.Floor });
            var open = new List<string> { leaf.IsOpen ? "open" : "shut" };
            if ((leaf.Home.Piece.Fit & PieceFit.Latch) != 0) open.Add("latched");
            if (leaf.Locked) open.Add("locked");
            // With two panels and a word such as "board" this gives "Door of 2 boards: open,
            // latched". Any count other than 1, including 0, gets the plural "s".
            return FormattableString.Invariant($"{what} of {count} {timber}{(count == 1 ? "" : "s")}: {string.Join(", ", open)}");
        }

        // An unknown part id falls back to the raw id as the name.
        var name = items.Contains(piece.Part) ? items[piece.Part].Name : piece.Part;
        var (of, parts) = PieceParts.PartsOf(piece with { Along = 0 });
        // Mass is unit weight times part count. A material missing from the items weighs 0. For
        // example, 3 parts at 1.5 kg show "4.5 kg", and 4 kg shows "4 kg".
        var mass = (items.Contains(of) ? items[of].UnitKg : 0) * parts;

        var level = PieceSlots.KindOf(slot) switch
        {
            SlotKind.Sloped => "a sloped panel",
            SlotKind.Post => "a post",
            SlotKind.Edge when PieceSlots.EdgeAxis(slot) == 1 => "upright on an edge",
            SlotKind.Edge => "along an edge",
            _ => slot switch { PieceSlot.Floor => "a floor", PieceSlot.Ceiling => "a ceiling", _ => "a wall" },
        };

        // Segment style adds nothing; any other style is appended in lowercase parentheses.
        var style = piece.Style == PieceStyle.Segment ? "" : $" ({piece.Style.ToString().ToLowerInvariant()})";
        // Invariant formatting keeps the decimal point the same in every locale.
        return FormattableString.Invariant($"{name}{style}, {level}: {mass:0.#} kg");
    }

    /// <summary>A sign's words on one line, or nothing if it bears none.</summary>
    public string WordsOn(BlockPos space, PieceSlot slot) =>
        _client.Signs.TryGetValue((space, (byte)slot), out var sign) ? sign.Words.Replace('\n', ' ') : "";

    /// <summary>
    /// Dropping first means brackets no longer in the chunk disappear, and the rest are rebuilt
    /// from the new data.
    /// </summary>
    private void OnChunkArrived(ChunkPos position)
    {
        // Every arrival rebuilds the brackets in that chunk.
        foreach (var key in _brackets.Keys.Where(k => k.Space.Chunk == position).ToList()) Remove(key);

        var chunk = _client.World.TryGetChunk(position);
        // A missing chunk, or one without pieces, leaves the chunk with no brackets after the
        // removal above.
        if (chunk is not { HasPieces: true }) return;
        var origin = position.Origin;
        foreach (var (index, pieces) in chunk.ReadPieces())
        {
            // The index packs x in the low 32, z in the next 32 and y above 1024. For example,
            // 1057 gives x 1, y 1, z 1.
            var space = origin.Offset(index % 32, index / 1024, index / 32 % 32);
            foreach (var piece in pieces.Where(p => PieceSlots.KindOf(p.Slot) == SlotKind.Bracket)) Add(space, piece);
        }
    }

    private void OnColumnUnloaded(int x, int z)
    {
        // Matches chunk X and Z at every height, so a whole column's brackets go at once.
        foreach (var key in _brackets.Keys.Where(k => k.Space.Chunk.X == x && k.Space.Chunk.Z == z).ToList()) Remove(key);
    }

    private void Refresh(BlockPos space)
    {
        // Null when the space holds no pieces; then every bracket there is removed below.
        var chunk = _client.World.PiecesAt(space);

        // A bracket whose light is unchanged stays; any other is rebuilt.
        foreach (var key in _brackets.Keys.Where(k => k.Space == space).ToList())
            if (chunk?.At(key.Slot) is { } piece && piece.Light == PieceLight.Of(_brackets[key].Holds, _brackets[key].Lit)) continue;
            else Remove(key);

        // Adds brackets with no entry, covering both new pieces and those just removed.
        foreach (var piece in chunk?.Where(p => PieceSlots.KindOf(p.Slot) == SlotKind.Bracket) ?? Array.Empty<Piece>())
            if (!_brackets.ContainsKey((space, piece.Slot))) Add(space, piece);
    }

    private void Remove((BlockPos Space, PieceSlot Slot) key)
    {
        // Absent keys are a no-op. QueueFree defers freeing the node to the end of the frame.
        if (!_brackets.Remove(key, out var bracket)) return;
        bracket.Node.QueueFree();
    }

    private void Add(BlockPos space, Piece piece)
    {
        var (node, flame, bulb, flameMesh) = Model(space, piece);
        AddChild(node);
        // The light point is stored relative to this node, as a System.Numerics vector for
        // LitLight.
        _brackets[(space, piece.Slot)] = new Bracket(node, PieceLight.Holds(piece.Light), PieceLight.Lit(piece.Light), ToNumerics(node.Position + flame), bulb, flameMesh);
    }

    /// <summary>
    /// A bracket's model posed by its mounting, with where its light sits relative to the
    /// model, the lantern's glow material and the flame mesh.
    /// </summary>
    public static (Node3D Node, Vector3 Flame, StandardMaterial3D Bulb, MeshInstance3D FlameMesh) Model(BlockPos space, Piece piece)
    {
        // Face 3 hangs the bracket from a rod, face 2 stands it on a base, and any other face
        // mounts it on a wall arm pointing along outward.
        var face = PieceSlots.FaceOf(piece.Slot);
        var (fx, fy, fz) = PieceSlots.Directions[face];
        var outward = new Vector3(fx, fy, fz);

        // Centres the model in its half-metre space; space X 4 sits at (4 + 0.5) × 0.5 = 2.25.
        var node = new Node3D { Position = new Vector3(space.X + 0.5f, space.Y + 0.5f, space.Z + 0.5f) * Size };

        Vector3 seat;
        if (face == 3)
        {
            // Hung from above by a rod, with a cage round the seat.
            var anchorY = 0.24f;
            node.AddChild(Box(new Vector3(0.012f, 0.13f, 0.012f), new Vector3(0, anchorY - 0.065f, 0), Metal));
            node.AddChild(Box(new Vector3(0.11f, 0.012f, 0.11f), new Vector3(0, anchorY - 0.13f, 0), Metal));
            node.AddChild(Box(new Vector3(0.12f, 0.012f, 0.12f), new Vector3(0, anchorY - 0.29f, 0), Metal));
            foreach (var (dx, dz) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                node.AddChild(Box(new Vector3(0.008f, 0.16f, 0.008f), new Vector3(dx * 0.05f, anchorY - 0.21f, dz * 0.05f), Metal));
            // The seat is at −0.044, which is the top of the lower cage plate (centre −0.05, half
            // thickness 0.006).
            seat = new Vector3(0, anchorY - 0.284f, 0);
        }
        else if (face == 2)
        {
            var anchorY = -0.245f;
            node.AddChild(Box(new Vector3(0.1f, 0.01f, 0.1f), new Vector3(0, anchorY, 0), Metal));
            node.AddChild(Box(new Vector3(0.07f, 0.03f, 0.07f), new Vector3(0, anchorY + 0.02f, 0), Metal));
            // The seat is at −0.21, the pedestal's top face (centre −0.225 plus half height
            // 0.015).
            seat = new Vector3(0, anchorY + 0.035f, 0);
        }
        else
        {
            // The anchor sits 0.245 toward the mounting face, just inside the 0.25 half-space. The
            // absolute outward vector thins the wall plate to 0.01 and stretches the arm to 0.14
            // along that axis.
            var back = outward * 0.245f;
            var m = outward.Abs();
            node.AddChild(Box(new Vector3(0.08f, 0.12f, 0.08f) - m * 0.07f, back + new Vector3(0, -0.04f, 0), Metal));
            node.AddChild(Box(new Vector3(0.02f, 0.02f, 0.02f) + m * 0.12f, back - outward * 0.065f + new Vector3(0, -0.06f, 0), Metal));
            node.AddChild(Box(new Vector3(0.06f, 0.025f, 0.06f), back - outward * 0.13f + new Vector3(0, -0.055f, 0), Metal));
            seat = back - outward * 0.13f + new Vector3(0, -0.04f, 0);
        }

        // The contents are added onto the same node, so they share its pose.
        var (flameAt, bulbMaterial, flameMesh) = Light(node, PieceLight.Holds(piece.Light), PieceLight.Lit(piece.Light), seat);
        return (node, flameAt, bulbMaterial, flameMesh);
    }

    /// <summary>Whatever stands in the bracket, with where its light sits, the lantern's glow
    /// material and the flame mesh.</summary>
    private static (Vector3 Flame, StandardMaterial3D Bulb, MeshInstance3D FlameMesh) Light(Node3D root, LampLight holds, bool lit, Vector3 seat)
    {
        // A bulb material is returned only for a lantern, and a flame mesh only for a lit candle
        // or oil lamp. The torch gets neither, so _Process leaves it alone.
        switch (holds)
        {
            case LampLight.Torch:
                var torch = new TorchModel(8, 0.8f) { Position = seat, Scale = Vector3.One * 0.75f };
                root.AddChild(torch);
                return (seat + new Vector3(0, 0.375f, 0), null, null);

            case LampLight.Candle:
                root.AddChild(new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.016f, BottomRadius = 0.018f, Height = 0.09f, RadialSegments = 10, Rings = 1 },
                    MaterialOverride = Wax,
                    Position = seat + new Vector3(0, 0.045f, 0),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
                var candleTop = seat + new Vector3(0, 0.105f, 0);
                // The light point is returned even when the candle is out; only the flame mesh
                // depends on lit.
                return (candleTop, null, lit ? AddFlame(root, candleTop, 0.012f) : null);

            case LampLight.Oil:
                root.AddChild(new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = 0.045f, Height = 0.05f, RadialSegments = 12, Rings = 4 },
                    MaterialOverride = Clay,
                    Position = seat + new Vector3(0, 0.025f, 0),
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
                root.AddChild(Box(new Vector3(0.05f, 0.015f, 0.02f), seat + new Vector3(0.05f, 0.04f, 0), Clay));
                var wick = seat + new Vector3(0.07f, 0.065f, 0);
                return (wick, null, lit ? AddFlame(root, wick, 0.014f) : null);

            case LampLight.Lantern:
                // Each lantern gets its own material, because _Process writes emission per bracket
                // from that lantern's fixture.
                var glow = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.95f, 0.92f, 0.78f, 1f),
                    EmissionEnabled = true,
                    EmissionEnergyMultiplier = 2.5f,
                };
                var lampAt = seat + new Vector3(0, 0.06f, 0);
                root.AddChild(new MeshInstance3D
                {
                    Mesh = new SphereMesh { Radius = 0.05f, Height = 0.1f },
                    MaterialOverride = glow,
                    Position = lampAt,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                });
                return (lampAt, glow, null);

            // An empty bracket, or any other holding, adds nothing and puts its light at the seat.
            default:
                return (seat, null, null);
        }
    }

    /// <summary>A small flame mesh at the given point.</summary>
    private static MeshInstance3D AddFlame(Node3D root, Vector3 at, float radius)
    {
        // Height is 3.5× the radius for an elongated flame; radius 0.012 gives 0.042.
        var flame = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = radius, Height = radius * 3.5f, RadialSegments = 8, Rings = 4 },
            MaterialOverride = Flame,
            Position = at,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        root.AddChild(flame);
        return flame;
    }

    private void OnSignChanged(BlockPos space, byte slot)
    {
        // Old labels go first, so an edited or cleared sign never leaves stale words. Nothing is
        // built if the sign is gone, the byte is not a valid slot, or the slot is not flat.
        if (_signs.Remove((space, slot), out var old)) old.QueueFree();
        if (!_client.Signs.TryGetValue((space, slot), out var sign) || !PieceSlots.IsSlot(slot)
            || PieceSlots.KindOf((PieceSlot)slot) != SlotKind.Flat) return;

        var face = PieceSlots.FaceOf((PieceSlot)slot);
        var items = _client.Items;
        // The panel's own thickness places the words on its face.
        var panel = PieceParts.Panel(items, _client.World.PiecesAt(space)?.At((PieceSlot)slot)?.Part ?? "");
        // Without a known panel, a thickness of 0.04 is assumed.
        var thickness = panel is not null ? (float)panel.ThicknessM : 0.04f;
        var (fx, fy, fz) = PieceSlots.Directions[face];
        var outward = new Vector3(fx, fy, fz);
        // Moves from the space centre toward the face by half a space less half the panel, landing
        // mid-panel; 0.04 thick gives 0.23.
        var center = new Vector3(space.X + 0.5f, space.Y + 0.5f, space.Z + 0.5f) * Size
            + outward * (Size / 2 - thickness / 2);

        var node = new Node3D();
        // The longest line sets the font size.
        var columns = Math.Max(1, sign.Words.Split('\n').Max(l => l.Length));
        // For 20 columns, 0.44 / (20 × 0.6 × 0.001) ≈ 36.7, truncated to 36. Ten columns would
        // give 73 but is capped at 56; past about 45 columns the floor of 16 lets lines overrun
        // the width.
        var fontSize = Math.Clamp((int)(WordsAcrossM / (columns * LetterWidth * WordsPixelM)), 16, 56);

        // One single-sided label on each face of the panel, so each is seen only from its own
        // side.
        foreach (var facing in new[] { outward, -outward })
        {
            // Each side reads upright.
            var up = Math.Abs(facing.Y) > 0.5f ? new Vector3(0, 0, -1) : Vector3.Up;
            // The Basis takes right, up and facing as its X, Y and Z axes.
            var right = up.Cross(facing).Normalized();
            node.AddChild(new Label3D
            {
                Text = sign.Words,
                FontSize = fontSize,
                PixelSize = WordsPixelM,
                Modulate = new Color(0.07f, 0.045f, 0.03f, 1f),
                OutlineSize = 0,
                DoubleSided = false,
                Shaded = false,
                VisibilityRangeEnd = WordsWithinM,
                Position = center + facing * (thickness / 2 + 0.002f),
                Basis = new Basis(right, up, facing),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        // Recorded so the next change to this sign can free it.
        AddChild(node);
        _signs[(space, slot)] = node;
    }

    /// <summary>
    /// Every box shares its caller's material and casts no shadow.
    /// </summary>
    private static MeshInstance3D Box(Vector3 size, Vector3 position, Material material) => new()
    {
        Mesh = new BoxMesh { Size = size },
        Position = position,
        MaterialOverride = material,
        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
    };

    private static System.Numerics.Vector3 ToNumerics(Vector3 v) => new(v.X, v.Y, v.Z);
}
