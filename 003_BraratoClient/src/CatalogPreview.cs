/*
 * Builds a small 3D preview of a blueprint inside a UI control, using a private SubViewport with
 * its own world, camera and lights. Initialize must supply the game client and chunk renderer
 * first; until then Show only updates the empty-state label. Show turns the blueprint's entries
 * into placed pieces and blocks, scales their bounding box to a set size, centres it, and hangs
 * the result under a turntable node. The turntable spins by itself in _Process and is dragged with
 * the mouse in _GuiInput, and both change the shared yaw and pitch that Turn applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core.Blueprints;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Godot;

namespace Brarato.Client;

/// <summary>A blueprint turns on its finger in a frame: the model slid to its centre, scaled to fill
/// whatever the body is wide, and carried under its own control rather than the block game's.</summary>
public partial class CatalogPreview : Control
{
    /// <summary>
    /// Radians per second of idle spin, so a full turn takes about 18 seconds.
    /// </summary>
    private const float TurnSpeed = 0.35f;
    /// <summary>
    /// Radians per pixel of mouse drag, so a 100-pixel drag turns the model 1.2 radians.
    /// </summary>
    private const float TurnPerPixel = 0.012f;

    /// <summary>How much of the body's width a model should cover.</summary>
    private const float Fill = 1.5f;

    /// <summary>
    /// The one station block that gets its own mesh from StationModels; other stations are drawn as
    /// block shapes.
    /// </summary>
    private const string ModelledBlock = "tool_bench";

    private static readonly StationPlans Plans = StationPlans.LoadDefault();

    private readonly SubViewport _viewport;
    private readonly Node3D _turntable;
    private readonly Label _empty;
    private ChunkRenderer _renderer;
    private GameClient _client;
    /// <summary>
    /// Root of the model Show built last, freed when Show is called again.
    /// </summary>
    private Node3D _shown;
    /// <summary>
    /// Key of the last blueprint passed to Show, used to skip rebuilding the same one.
    /// </summary>
    private string _shownKey;
    /// <summary>
    /// True while the left button is held for a drag, which pauses the idle spin.
    /// </summary>
    private bool _turning;
    private float _yaw = 0.7f;
    private float _pitch = 0.5f;

    public CatalogPreview()
    {
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.Drag;
        ClipContents = true;

        // The container stretches the viewport to the control's size and ignores the mouse so
        // drags reach this control.
        var container = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        container.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(container);

        _viewport = new SubViewport
        {
            OwnWorld3D = true,
            TransparentBg = true,
            Msaa3D = Viewport.Msaa.Msaa4x,
            RenderTargetUpdateMode = SubViewport.UpdateMode.WhenVisible
        };
        container.AddChild(_viewport);

        var environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.ClearColor,
            AmbientLightSource = Godot.Environment.AmbientSource.Color,
            AmbientLightColor = new Color("#b9b3a5"),
            AmbientLightEnergy = 0.55f
        };
        _viewport.AddChild(new WorldEnvironment { Environment = environment });

        _viewport.AddChild(new Camera3D
        {
            Position = new Vector3(0, 0, 3.2f),
            Fov = 34,
            Current = true
        });

        var light = new DirectionalLight3D { LightEnergy = 1.15f, LightColor = new Color("#fff3df") };
        light.RotationDegrees = new Vector3(-45, 35, 0);
        _viewport.AddChild(light);
        var fill = new DirectionalLight3D { LightEnergy = 0.4f, LightColor = new Color("#c9d4e6") };
        fill.RotationDegrees = new Vector3(-20, 210, 0);
        _viewport.AddChild(fill);

        _turntable = new Node3D();
        _viewport.AddChild(_turntable);
        // Applies the starting yaw and pitch before anything is shown.
        Turn();

        // Label over the whole frame that shows the emptyText passed to Show when there is no
        // blueprint.
        _empty = BenchStyle.Label("", 12, BenchStyle.Faint);
        _empty.HorizontalAlignment = HorizontalAlignment.Center;
        _empty.VerticalAlignment = VerticalAlignment.Center;
        _empty.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_empty);
    }

    public void Initialize(GameClient client, ChunkRenderer renderer)
    {
        _client = client;
        _renderer = renderer;
    }

    public void Show(Blueprint blueprint, string emptyText = "")
    {
        // Showing the same non-null blueprint again keeps the current model and its rotation; a
        // null blueprint always falls through so the label text is updated.
        if (blueprint?.Key == _shownKey && blueprint != null)
        {
            return;
        }
        _shown?.QueueFree();
        string key = blueprint?.Key;
        _shown = null;
        _shownKey = key;
        _empty.Text = blueprint == null ? emptyText : "";
        // Without Initialize, or with no pieces, the old model is already freed and nothing
        // replaces it.
        if (blueprint == null || _renderer == null || _client == null || blueprint.Pieces.Count == 0)
        {
            return;
        }

        // Scaling about the model's centre sweeps every part out towards the corner, so the centre is
        // pinned rather than left at blueprint-minimum + half-extent * scale.
        const float scale = 0.5f;
        var pieces = new Dictionary<BlockPos, SpacePieces>();
        var blocks = new List<(BlockPos, ushort)>();
        var dryStone = _client.Blocks.ByKey("dry_stone").Id;
        foreach (var entry in blueprint.Pieces)
        {
            var at = new BlockPos(entry.X, entry.Y, entry.Z);
            if (entry.IsPieceEntry)
            {
                var placed = entry.AsPiece(Brarato.Core.Blueprints.Catalog.CatalogParts.Plain(entry.Part ?? ""));
                var current = pieces.GetValueOrDefault(at) ?? SpacePieces.Empty;
                // A piece that would collide with one already in that space is dropped, so the
                // earlier entry wins.
                if (current.InTheWayOf(placed.Slot) == null)
                {
                    pieces[at] = current.With(placed);
                }
                continue;
            }
            var type = _client.Catalog.Piece(entry.Piece);
            if (type == null)
            {
                continue;
            }
            // Structures use their own block, and a station uses ModelledBlock only if its plan
            // uses that block. Anything else, or a block the client doesn't know, becomes
            // dry_stone.
            string block = type.Kind switch
            {
                PieceKind.Structure => type.Block,
                PieceKind.Station => Plans.All.FirstOrDefault(plan => plan.Key == type.Station)?.Block == ModelledBlock
                    ? ModelledBlock : null,
                _ => null
            };
            blocks.Add((at, block != null && _client.Blocks.Contains(block) ? _client.Blocks.ByKey(block).Id : dryStone));
        }

        var stationsWithModels = blocks
            .Where(b => _client.Blocks[b.Item2].Key == ModelledBlock && StationModels.For(ModelledBlock) != null).ToList();
        var occupied = pieces.Keys.Concat(blocks.Select(b => b.Item1)).ToHashSet();
        // A space is capped when the space directly above it is occupied, which selects the
        // station's capped mesh instead of its upper mesh.
        bool Capped(BlockPos space) => occupied.Contains(new BlockPos(space.X, space.Y + 1, space.Z));
        // Uncapped stations with an upper mesh reach into the space above them, so that space
        // counts toward the bounds.
        var upperSpaces = stationsWithModels
            .Where(m => !Capped(m.Item1) && StationModels.For(_client.Blocks[m.Item2].Key).Upper != null)
            .Select(m => new BlockPos(m.Item1.X, m.Item1.Y + 1, m.Item1.Z));
        var bounds = occupied.Concat(upperSpaces).ToList();
        // Every entry may have been skipped, for example unknown piece types, leaving nothing to
        // draw.
        if (bounds.Count == 0)
        {
            return;
        }
        var min = new Vector3(bounds.Min(s => s.X), bounds.Min(s => s.Y), bounds.Min(s => s.Z));
        // max is one past the highest space, so a single space at the origin spans 0 to 1.
        var max = new Vector3(bounds.Max(s => s.X), bounds.Max(s => s.Y), bounds.Max(s => s.Z)) + Vector3.One;
        var size = (max - min) * scale;
        // The largest side is scaled to Fill: a 4×2×2 blueprint has size 2×1×1 and gets fit 0.75.
        // Models under one unit all share fit 1.5 instead of being enlarged to fill.
        float fit = Fill / Math.Max(1f, Math.Max(size.X, Math.Max(size.Y, size.Z)));

        var scaler = new Node3D { Scale = Vector3.One * fit };
        // Moves the model so the centre of its bounds, in scaled units, sits at the turntable's
        // origin: with min 0 and max 4 on an axis, the offset is −1.
        var model = new Node3D { Position = -(min + max) * (scale / 2f) };
        scaler.AddChild(model);

        if (pieces.Count > 0)
        {
            model.AddChild(_renderer.DrawPieces([.. pieces.Select(p => (p.Key, p.Value))], 1f));
        }
        foreach (var (at, spacePieces) in pieces)
        {
            foreach (var piece in spacePieces)
            {
                // Wall pieces also get their own model from PieceViews, on top of what the
                // renderer draws.
                if (PieceSlots.KindOf(piece.Slot) == SlotKind.Wall)
                {
                    model.AddChild(PieceViews.Model(at, piece).Item1);
                }
            }
        }

        // Stations use their real models; everything else keeps the block shape.
        foreach (var (at, id) in stationsWithModels)
        {
            var stationModel = StationModels.For(_client.Blocks[id].Key);
            // Each station body stands at the centre of its space's footprint, on its floor, in
            // the same scaled units as the bounds.
            var body = new Node3D { Position = new Vector3(at.X + 0.5f, at.Y, at.Z + 0.5f) * scale };
            body.AddChild(new MeshInstance3D { Mesh = stationModel.Body });
            var upper = Capped(at) ? stationModel.Capped : stationModel.Upper;
            if (upper != null)
            {
                body.AddChild(new MeshInstance3D { Mesh = upper });
            }
            model.AddChild(body);
        }
        // Only the blocks not already drawn as station models go to the renderer as plain block
        // shapes.
        if (blocks.Count > stationsWithModels.Count)
        {
            model.AddChild(_renderer.DrawDetached([.. blocks.Except(stationsWithModels)], Vector3.Zero, 1f, false));
        }

        _turntable.AddChild(scaler);
        _shown = scaler;
    }

    public override void _Process(double delta)
    {
        // Idle spin stops during a drag and while the control is hidden.
        if (_turning || !IsVisibleInTree())
        {
            return;
        }
        _yaw += (float)delta * TurnSpeed;
        Turn();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton button)
        {
            if (button.ButtonIndex == MouseButton.Left)
            {
                // A press starts a drag and a release ends it; both events are accepted so they
                // don't reach controls underneath.
                _turning = button.Pressed;
                AcceptEvent();
            }
        }
        else if (@event is InputEventMouseMotion motion && _turning)
        {
            _yaw += motion.Relative.X * TurnPerPixel;
            // Pitch is kept between −0.2 and 1.45 radians so the model can't be flipped over the
            // top.
            _pitch = Math.Clamp(_pitch + motion.Relative.Y * TurnPerPixel, -0.2f, 1.45f);
            Turn();
            AcceptEvent();
        }
    }

    public override void _Notification(int what)
    {
        // Leaving the frame ends a drag only if the button is already up, so a drag that strays
        // outside while held keeps going.
        if (what == NotificationMouseExit && !Input.IsMouseButtonPressed(MouseButton.Left))
        {
            _turning = false;
        }
    }

    /// <summary>
    /// Yaw spins the model about its own vertical axis first, then pitch tilts it about the
    /// screen's horizontal axis.
    /// </summary>
    private void Turn() => _turntable.Basis = new Basis(Vector3.Right, _pitch) * new Basis(Vector3.Up, _yaw);
}
