using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.Blueprints;
using Brarato.Core.Circuits;
using Brarato.Core.Items;
using Brarato.Core.Mechanisms;
using Brarato.Core.Players;
using Brarato.Core.Stations;
using Brarato.Core.World;
using Brarato.Core.World.Pieces;
using Brarato.Net;
using Vector3 = System.Numerics.Vector3;

namespace Brarato.Client;

/// <summary>Walking the world: looking, building, mining, placing, eating.</summary>
public partial class PlayerController : Node3D
{
    private const float ReachMeters = 4f;
    private const float MaxPitch = 1.5f;
    private const double EatSeconds = 0.5;
    private const double MarkerSeconds = 1.0;
    private const double SetDownSeconds = 0.4;    // a hauler set down on the ground
    private const double MeterSeconds = 0.5;    // reading volts and amps
    private const double AugerSeconds = 2.05;
    private const double SwirlSeconds = 0.25;
    private const double CrankSeconds = 0.25;     // the rate a turn is sent while the crank is held
    private const float WalkArrivedM = 0.15f;  // close enough that walking has nowhere left to go

    /// <summary>The combat rules: the reach and swing time of what is held.</summary>
    private static readonly CombatRules Combat = CombatRules.LoadDefault();

    /// <summary>The station plans, looked up by block.</summary>
    private static readonly StationPlans Plans = StationPlans.LoadDefault();

    private GameClient _client = null!;
    private HeldTools? _heldTools;

    /// <summary>The thing in hand, drawn in front of the camera.</summary>
    private HeldItemView _heldView = null!;

    /// <summary>What was last sent, so the tool is named once a change of held thing rather than each frame.</summary>
    private string? _heldSent;

    /// <summary>The player under the crosshair: their id, their name, and whether they lie down.</summary>
    private (int Id, string Name, bool Lying)? _aimed;
    private Camera3D _camera = null!;
    private MeshInstance3D _highlight = null!;
    private StandardMaterial3D _highlightMaterial = null!;

    /// <summary>Horizontal look direction in radians. Pitch is clamped, yaw wraps.</summary>
    private float _yaw;
    private float _pitch;

    // ---- view feel state ----
    private float _lastFeetY;
    private float _stepEase;
    private float _eyeHeight = 1.65f;    // smoothed standing/crouching
    private float _shake;                // dies away

    /// <summary>The bearing asked for on the command line, until the spawn is read from the server. Radians.</summary>
    private float? _requestedYaw;

    /// <summary>Set once the look direction is settled, so it is not set twice.</summary>
    private bool _facingSet;

    /// <summary>How high above the body the view flies, when it flies.</summary>
    private float? _flyHeightMeters;

    /// <summary>The eye's place while flying, which the client owns rather than the server.</summary>
    private Vector3? _flyPosition;

    /// <summary>How long a scripted run lasts, and how fast it turns.</summary>
    private double _scriptedRunSeconds;
    private float _scriptedTurn;

    /// <summary>Walking forward while striking, and for how long.</summary>
    private double _scriptedMineWalkSeconds;

    /// <summary>Walking backward, and for how long.</summary>
    private double _scriptedBackSeconds;

    private double _scriptedNudgeSeconds;
    private bool _scriptedCrouch;

    /// <summary>Strikes the script has asked for, at the next frame with a block under the crosshair.</summary>
    private int _scriptedHits;

    /// <summary>Uses of the held item the script has asked for.</summary>
    private int _scriptedFills;

    // ---- continuous actions ----
    private bool _mining;
    private bool _filling;
    private bool _freshUse;          // the fill button was pressed rather than held
    private double _actionCooldown;

    // ---- interaction ----
    private RaycastHit? _target;
    private RaycastHit? _placeTarget;
    private CartAim? _cart;
    private BodyViews? _bodies;
    private (BlockPos Space, bool Horizontal, double Distance)? _movable;
    private (int Entry, int Role, BlockPos Space, float Distance, Core.World.Pieces.Piece? Piece)? _ghost;
    private BlockPos? _designRemove;
    private int? _haulerTarget;
    private Interaction? _interaction;
    private bool _interactPressed;
    private BenchScreen? _panel;
    private EconomyPanel? _economy;
    private NotebookScreen? _notebook;
    private InventoryScreen? _inventory;
    private BuildMenu? _build;
    private PauseMenu? _pause;
    private HaulerViews? _haulers;
    private TailCard? _tailCard;

    private sealed record Interaction(Use Kind, int Id, BlockPos Block, string Hint);

    private enum Use
    {
        Remains, Marker, Water, Station, Economy, Lever, Reading, Site, Hauler, Crank,
        Tail, Throw, Cord, Cart, Piece,
    }
    private Builder _builder = null!;
    private HaulingHands _hauling = null!;
    private ushort _ghostId;
    private PieceHit? _piece;
    private PieceHands? _pieceHands;
    private PieceViews _pieceViews = null!;
    private LockCard? _lockCard;
    private SignCard? _signCard;

    /// <summary>The crank being turned, and when the next turn is sent.</summary>
    private BlockPos? _cranking;
    private double _crankSent;

    /// <summary>How long the script keeps the crank turning.</summary>
    private double _scriptedCrankSeconds;

    /// <summary>A place the script walks to, for how long yet, and whether it jumps on the way.</summary>
    private Vector3? _walkTo;
    private double _walkSeconds;
    private bool _walkJumping;

    /// <summary>What the keys would do here, shown against the crosshair.</summary>
    public string InteractHint => PanelOpen || _builder.Mode != BuildMode.Normal ? ""
        : _aimed is not null ? StrikeHint
        : string.Join('\n', new[] { _interaction?.Hint ?? "", _hauling.Hint,
            _pieceHands?.Hint ?? "" }.Where(h => h.Length > 0));

    /// <summary>The standing piece under the crosshair and which slot of it. Null over anything else.</summary>
    public (BlockPos Space, PieceSlot Slot)? AimedPiece =>
        _builder.Mode != BuildMode.Normal || _aimed is not null || _ghost is not null ||
            _cart is not null || _piece is not { } held || held.Slot is not { } slot ? null : (held.Space, slot);

    public PieceHands? PieceHands => _pieceHands;

    /// <summary>What a left click would strike.</summary>
    private string StrikeHint => _aimed is not { } a ? ""
        : a.Id >= 3000000 ? $"Left-click: strike {a.Name}"
        : WorldLayout.IsInFreeZone(BlockPos.FromMeters(FeetPosition.X, FeetPosition.Y, FeetPosition.Z))
            ? a.Name + (a.Lying ? " (asleep)" : "") + ". There's no fighting in the Free Zone."
            : $"Left-click: strike {a.Name}" + (a.Lying ? " (asleep)" : "");

    /// <summary>The block under the crosshair, for anything watching.</summary>
    public RaycastHit? Target => _target;

    /// <summary>The block under the crosshair before it, for anything that puts one down.</summary>
    public RaycastHit? PlaceTarget => _placeTarget;

    /// <summary>The cart face under the crosshair, for anything that drives one.</summary>
    public CartAim? AimedCart =>
        _builder.Mode != BuildMode.Normal || _aimed is not null || _ghost is not null ? null : _cart;

    /// <summary>The space a design piece would be added at, while designing.</summary>
    public BlockPos? DesignTarget { get; private set; }

    public Vector3 FeetPosition
    {
        get
        {
            // While flying, the client's own position stands in for the body. Otherwise the
            // correction offset is added to the body's place.
            Vector3 body = _flyPosition ?? _client.LocalBody.Position + _client.CorrectionOffset;
            return body;
        }
    }

    /// <summary>The block the crosshair lands on, for anything that wants to point at ground.</summary>
    public BlockPos? AimedBlock =>
        _builder.Mode != BuildMode.Normal || _aimed is not null || _ghost is not null
            ? null
            : _target?.Block;

    /// <summary>The heading, so the local body can be turned to match.</summary>
    public float Yaw => _yaw;
    /// <summary>A field of view of its own, for when presenting needs one, or none.</summary>
    public float? FovOverride { get; set; }

    /// <summary>How wide the world is drawn, which the settings say unless overridden.</summary>
    public float FieldOfView => FovOverride ?? Preferences.Current.FieldOfView;

    /// <summary>The thing in hand, as drawn.</summary>
    public HeldItemView HeldView => _heldView;

    /// <summary>An eye height of its own, when set.</summary>
    public float? EyeOverride { get; set; }

    /// <summary>A place for the camera of its own, when set.</summary>
    public Godot.Vector3? CameraAt { get; set; }

    /// <summary>The kind in the selected slot, when there is one in it.</summary>
    public string? SelectedItem
    {
        get
        {
            string? selected = Hotbar.SelectedItem;
            // Null when the slot names an item no longer carried.
            return selected is null || !_client.Inventory.Any(e => e.Item == selected) ? null : selected;
        }
    }

    public Hotbar Hotbar { get; } = new();

    public bool InventoryOpen => _inventory?.IsOpen ?? false;

    /// <summary>True while any full-screen panel is open.</summary>
    private bool PanelOpen =>
        _panel?.IsOpen == true || _economy?.IsOpen == true || InventoryOpen ||
        _notebook?.IsOpen == true ||
        _build?.MenuOpen == true || _build?.SiteOpen == true || _build?.SaveOpen == true ||
        _pause?.IsOpen == true || _tailCard?.IsOpen == true || _lockCard?.IsOpen == true
        || _signCard?.IsOpen == true;

    /// <summary>Raised on each swing.</summary>
    public event Action? Swung;

    public void Initialize(GameClient client, float? yawDegrees, float pitchDegrees, float? flyHeightMeters)
    {
        _client = client;
        _builder = new Builder(client);
        _hauling = new HaulingHands(client, this);
        _ghostId = client.Blocks.ByKey("dry_stone").Id;
        // Converted from degrees. Null means the server's spawn bearing is used.
        _requestedYaw = yawDegrees is { } y ? Mathf.DegToRad(y) : null;
        // Not clamped here, unlike in Face.
        _pitch = Mathf.DegToRad(pitchDegrees);
        _flyHeightMeters = flyHeightMeters;
    }

    public Builder Builder => _builder;

    public HaulingHands Hauling => _hauling;

    /// <summary>Turns the view to face a point.</summary>
    public void LookAt(Vector3 point)
    {
        Vector3 eye = FeetPosition + new Vector3(0f, _eyeHeight, 0f);
        Vector3 d = point - eye;
        // Yaw zero looks down -Z, the camera's forward. A point straight ahead along -Z gives 0;
        // one along +X gives -π/2.
        _yaw = MathF.Atan2(-d.X, -d.Z);
        // Unlike Face, this is not clamped to MaxPitch; Atan2 here stays within ±π/2.
        _pitch = MathF.Atan2(d.Y, MathF.Sqrt(d.X * d.X + d.Z * d.Z));
        _facingSet = true;
    }

    public void AttachPanels(
        BenchScreen stations, EconomyPanel economy, InventoryScreen inventory, BuildMenu build,
        PauseMenu pause, HaulerViews haulers, NotebookScreen notebook)
    {
        _notebook = notebook;

        // The mouse is taken back only if no other panel is still open.
        notebook.Closed += () => CaptureMouse(!PanelOpen);
        _panel = stations;
        _economy = economy;
        _inventory = inventory;
        _build = build;
        _pause = pause;
        _haulers = haulers;
        pause.Resume += ClosePause;
    }

    /// <summary>The card for a rope's tail, taken once the view is built.</summary>
    public void AttachTailCard(TailCard card) => _tailCard = card;

    /// <summary>The renderer the hands mark cells on, and the card a lock opens into.</summary>
    public void AttachPieces(ChunkRenderer renderer, PieceViews views, LockCard lockCard, SignCard signCard)
    {
        _pieceHands = new PieceHands(_client, renderer, this);
        _pieceViews = views;
        _lockCard = lockCard;
        _signCard = signCard;
        lockCard.Opened += () =>
        {
            CaptureMouse(false);
            _mining = _filling = false;
        };
    }

    /// <summary>Opens the card for writing on a standing piece.</summary>
    public void OpenSignCard(BlockPos space, PieceSlot slot)
    {
        CloseEverything();
        _signCard?.Open(space, slot);
        CaptureMouse(false);
        _mining = _filling = false;
    }

    public void AttachBodies(BodyViews bodies)
    {
        _bodies = bodies;
        _hauling.Roping.Bodies = bodies;
    }

    public override void _Ready()
    {
        _camera = new Camera3D
        {
            Position = new Godot.Vector3(0f, 1.65f, 0f),
            Fov = Preferences.Current.FieldOfView,
            // A storm pushes the clouds tens of kilometres out: far is raised for that alone, while near stays
            // where the world is drawn.
            Near = 0.05f,
            Far = 30000f
        };
        AddChild(_camera);
        _camera.MakeCurrent();

        _heldView = new HeldItemView();
        _heldView.Initialize(_client);
        _camera.AddChild(_heldView);

        _highlightMaterial = new StandardMaterial3D
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(0.6f, 0.85f, 1f, 0.3f),
        };
        // A faint box over the block under the crosshair, a little larger than the block.
        _highlight = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = Godot.Vector3.One * 0.505f },
            MaterialOverride = _highlightMaterial,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            TopLevel = true,
            Visible = false
        };
        // Its edges drawn dark as well, so that the block is picked out rather than washed over.
        _highlight.AddChild(new MeshInstance3D
        {
            Mesh = Outline(0.504f, 0.006f),
            MaterialOverride = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                AlbedoColor = new Color(0.02f, 0.02f, 0.02f, 0.55f),
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });
        AddChild(_highlight);
    }

    /// <summary>Shakes the view, up to full strength; the shake dies away on its own.</summary>
    public void Shake(float strength)
    {
        // Max keeps a weaker shake from cutting short a stronger one still dying away.
        _shake = Math.Max(_shake, Math.Clamp(strength, 0f, 1f));
    }

    // ------------------------------------------------------------------ highlight box

    /// <summary>
    /// Twelve thin boxes along the edges of a cube, as one triangle mesh.
    /// </summary>
    private static ArrayMesh Outline(float size, float thickness)
    {
        // h and t are half the cube side and half the edge thickness. Each edge box runs the full
        // side plus the thickness, so neighbours overlap at the corners. Twelve boxes of 36
        // vertices give 432.
        float h = size / 2f, t = thickness / 2f;
        var vertices = new List<Godot.Vector3>();
        // One thin box per edge: four edges along each axis.
        foreach (int axis in new[] { 0, 1, 2 })
        foreach (float a in new[] { -h, h })
        foreach (float b in new[] { -h, h })
        {
            var from = new Godot.Vector3(-t, -t, -t); var to = new Godot.Vector3(t, t, t);
            // The two other axes, taken in turn, put the edge at one of four corners across it.
            int second = (axis + 1) % 3, third = (axis + 2) % 3;
            from[axis] = -h - t; to[axis] = h + t;
            from[second] = a - t; to[second] = a + t;
            from[third] = b - t; to[third] = b + t;
            AddBox(vertices, from, to);
        }
        var surface = new Godot.Collections.Array();
        surface.Resize((int)Mesh.ArrayType.Max);
        surface[(int)Mesh.ArrayType.Vertex] = vertices.ToArray();
        var mesh = new ArrayMesh();
        EngineMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, surface);
        return mesh;
    }

    private static void AddBox(List<Godot.Vector3> vertices, Godot.Vector3 min, Godot.Vector3 max)
    {
        // Eight corners, six quads, each as two triangles.
        Godot.Vector3 Corner(int i) => new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y,
            (i & 4) == 0 ? min.Z : max.Z);
        // Corner index bits: 1 picks max X, 2 max Y, 4 max Z. The outline's material draws both
        // sides, so the way a quad winds does not hide it.
        foreach ((int a, int b, int c, int d) in new[]
        { (0, 1, 3, 2), (4, 6, 7, 5), (0, 4, 5, 1), (2, 3, 7, 6), (0, 2, 6, 4), (1, 5, 7, 3) })
        {
            vertices.AddRange(new[] { Corner(a), Corner(b), Corner(c), Corner(a), Corner(c), Corner(d) });
        }
    }

    public void CaptureMouse(bool capture)
    {
        Input.MouseMode = capture ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
    }

    /// <summary>Hold forward, and optionally turn, for a set time.</summary>
    public void RunForward(double seconds, float turn = 0f)
    {
        _scriptedRunSeconds = seconds;
        _scriptedTurn = turn;
    }

    public void MineWhileWalking(double seconds) => _scriptedMineWalkSeconds = seconds;

    public void WalkBack(double seconds) => _scriptedBackSeconds = seconds;

    public void Nudge(double seconds) => _scriptedNudgeSeconds = seconds;

    public void Crouch(bool down) => _scriptedCrouch = down;

    public void ScriptActions(int hits, int fills)
    {
        _scriptedHits = hits;
        _scriptedFills = fills;
    }

    /// <summary>Whether anything the script asked for is still going: a run, a walk, strikes, uses or a crank.</summary>
    public bool IsRunningScript =>
        _scriptedRunSeconds > 0 || _scriptedMineWalkSeconds > 0 || _scriptedBackSeconds > 0 || _scriptedNudgeSeconds > 0
        || _scriptedHits > 0 || _scriptedFills > 0 || _walkTo is not null || _scriptedCrankSeconds > 0;

    /// <summary>Walk to a place until arrived or twenty seconds have passed.</summary>
    public void WalkTo(Vector3 place, bool jumping = false)
    {
        _walkTo = place;
        _walkSeconds = 20.0;
        _walkJumping = jumping;
    }

    /// <summary>Turn to a heading and pitch, clamped the way the mouse is.</summary>
    public void Face(float yaw, float pitch)
    {
        _yaw = yaw;
        _pitch = Math.Clamp(pitch, -MaxPitch, MaxPitch);
        _facingSet = true;
    }

    /// <summary>Presses the use key for the next frame.</summary>
    public void PressInteract()
    {
        _interactPressed = true;
    }

    /// <summary>Turns a crank until the time runs out, at the rate it is sent at.</summary>
    public void HoldCrank(BlockPos crank, double seconds)
    {
        _cranking = crank;
        _crankSent = 0;
        _scriptedCrankSeconds = seconds;
    }

    public void OpenTailCard(BlockPos tail)
    {
        CloseEverything();
        _tailCard?.Open(tail);
        CaptureMouse(!PanelOpen);
        _mining = _filling = false;
    }

    public void OpenInventory(int? container = null)
    {
        CloseEverything();
        _inventory?.Open(container);
        CaptureMouse(false);
        _mining = _filling = false;
    }

    public void CloseInventory()
    {
        _inventory?.Close();
        CaptureMouse(!PanelOpen);
    }

    public void CloseBuildPanels()
    {
        _build?.CloseAll();
        CaptureMouse(!PanelOpen);
    }

    public void OpenPause(string screen = "")
    {
        CloseEverything();
        _pause?.Open(screen);
        CaptureMouse(false);
        _mining = _filling = false;
    }

    // ------------------------------------------------------------------ input

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!_client.IsReady)
        {
            return;
        }

        // While down, every fresh key press ends in this branch, acted on or not. Other events,
        // mouse ones included, go on to the branches below.
        if (_client.State == LifeState.Down && @event is InputEventKey kd && kd.Pressed && !kd.Echo)
        {
            // While down, the keys only choose how to come back.
            if (kd.PhysicalKeycode is Key.Key1 or Key.Key2)
            {
                // The two choices while down: fade, or be found.
                _client.Respawn(kd.PhysicalKeycode == Key.Key1);
            }
            else if (kd.PhysicalKeycode == Key.Escape)
            {
                Escape();
            }
        }
        else if (@event is InputEventKey esc3 && esc3.Pressed && !esc3.Echo &&
                 esc3.PhysicalKeycode == Key.Escape)
        {
            // Escape is checked before the open-dialog branch, so it still backs out of the pause
            // menu and the save dialog. Every other event, mouse look and clicks included, is
            // swallowed while either is open.
            Escape();
        }
        else if (_pause?.IsOpen == true || _build?.SaveOpen == true)
        {
            // The dialogs keep the keyboard for the fields they hold.
        }
        else if (_builder.Mode == BuildMode.Designing && @event is InputEventKey dkey && dkey.Pressed &&
                 !dkey.Echo && dkey.PhysicalKeycode >= Key.Key1 && dkey.PhysicalKeycode <= Key.Key9)
        {
            // While designing, keys 1 to 9 pick palette entries here, clamped to the last one.
            // They never reach the hotbar case below.
            _builder.PaletteIndex = Math.Min((int)(dkey.PhysicalKeycode - Key.Key1), _builder.Palette.Count - 1);
        }
        else if (_builder.Mode == BuildMode.Designing && @event is InputEventKey dkey2 && dkey2.Pressed && !dkey2.Echo &&
                 dkey2.PhysicalKeycode == Key.Backspace)
        {
            _builder.ClearDesign();
        }
        else if (_builder.Mode == BuildMode.Designing && @event is InputEventKey dkey3 && dkey3.Pressed && !dkey3.Echo &&
                 dkey3.PhysicalKeycode is Key.Enter or Key.KpEnter && _builder.Design.Count > 0)
        {
            // Save the design under a name.
            _build?.OpenSaveDialog();
            CaptureMouse(false);
        }
        else if (_builder.Mode == BuildMode.Copying && _builder.Copied is { } copied &&
                 @event is InputEventKey ckey && ckey.Pressed && !ckey.Echo &&
                 ckey.PhysicalKeycode is Key.Enter or Key.KpEnter)
        {
            // Save the copied structure under a name.
            _build?.OpenSaveDialog(() => copied.Pieces, "", "Structure", _builder.Stop);
        }
        else if (@event.IsActionPressed("interact"))
        {
            // The use key closes an open panel.
            if (PanelOpen)
            {
                CloseEverything();
                CaptureMouse(true);
            }
            else
            {
                _interactPressed = true;
            }
        }
        else if (@event.IsActionPressed("notebook"))
        {
            if (_notebook?.IsOpen == true)
            {
                _notebook.Close();
                CaptureMouse(!PanelOpen);
            }
            else
            {
                _notebook?.Open();
                CaptureMouse(false);
                _mining = _filling = false;
            }
        }
        else if (@event.IsActionPressed("inventory"))
        {
            // The inventory panel lists everything carried and takes dragged-in items to drop.
            if (InventoryOpen)
            {
                CloseInventory();
            }
            else
            {
                OpenInventory();
            }
        }
        else if (@event.IsActionPressed("build"))
        {
            if (_build?.MenuOpen == true)
            {
                CloseBuildPanels();
            }
            else if (_builder.Mode != BuildMode.Normal)
            {
                _builder.Stop();
            }
            else
            {
                CloseEverything();
                _build?.OpenMenu();
                CaptureMouse(false);
                _mining = _filling = false;
            }
        }
        else if (@event.IsActionPressed("drop") && !PanelOpen)
        {
            // Drops whatever is in the selected slot.
            if (SelectedItem is { } drop)
            {
                _client.Drop(drop, 100000f);
            }
        }
        else if (@event.IsActionPressed("try_on") && !PanelOpen)
        {
            // Only at a block, and only while standing.
            if (_target is { } tryTarget && _client.State == LifeState.Standing)
            {
                _client.TryOn(SelectedItem ?? "", TryTarget.Use, tryTarget.Block, "");
            }
        }
        else if (@event.IsActionPressed("grab") && !PanelOpen)
        {
            Grab();
        }
        else if (@event.IsActionPressed("tip") &&
                 _client.HeldHauler is { } heldHauler)
        {
            // Toggles between tip and level by the hauler's current state. Unlike most keys here,
            // an open panel does not hold it off.
            _client.HaulerAction(heldHauler.Id,
                heldHauler.Tipping ? HaulerCommand.Level : HaulerCommand.Tip, "", 0f);
        }
        else if (@event.IsActionPressed("turn") && _builder.Mode == BuildMode.Placing)
        {
            // Turns what is being placed a quarter at a time.
            _builder.ExtraTurns = (_builder.ExtraTurns + 1) % 4;
        }
        else if (@event.IsActionPressed("turn") && !PanelOpen &&
                 _builder.Mode == BuildMode.Normal && _pieceHands?.Turn(SelectedItem) == true)
        {
            // A piece's way round, when the hands turn it.
        }
        else if (@event.IsActionPressed("turn") && !PanelOpen &&
                 _builder.Mode == BuildMode.Normal && _hauling.Turn(SelectedItem, _target))
        {
            // Or what the hauling hands turn.
        }
        else if (@event.IsActionPressed("readout"))
        {
            // Shows or hides the readout.
            Preferences.Current.ShowReadout = !Preferences.Current.ShowReadout;
            Preferences.Current.Save();
        }
        else
        switch (@event)
        {
            case InputEventMouseMotion motion when Input.MouseMode == Input.MouseModeEnum.Captured:
            {
                Preferences settings = Preferences.Current;
                _yaw -= motion.ScreenRelative.X * settings.MouseSensitivity;
                _pitch = Math.Clamp(
                    _pitch - motion.ScreenRelative.Y * settings.MouseSensitivity *
                    (settings.InvertMouse ? -1f : 1f), -MaxPitch, MaxPitch);
                break;
            }
            case InputEventMouseButton click:
            {
                // A click while the mouse is free only takes the mouse back: the left button, with
                // no panel open. It is not passed on, so clicking into the window neither strikes
                // nor uses.
                if (click.Pressed && Input.MouseMode != Input.MouseModeEnum.Captured)
                {
                    if (click.ButtonIndex == MouseButton.Left && !PanelOpen)
                    {
                        CaptureMouse(true);
                    }
                    break;
                }

                switch (click.ButtonIndex)
                {
                    case MouseButton.Left when _builder.Mode == BuildMode.Placing:
                    {
                        if (!click.Pressed || _placeTarget is not { } target)
                        {
                            break;
                        }
                        _builder.Place(target.Before, _yaw);
                        break;
                    }
                    case MouseButton.Left when _builder.Mode == BuildMode.Copying:
                    {
                        if (!click.Pressed || _target is not { } target)
                        {
                            break;
                        }
                        // Down to the post or the slab that was aimed at, when it was aimed at one.
                        _builder.CopyAt(target.Block, _piece?.Slot);
                        break;
                    }
                    case MouseButton.Left when _builder.Mode == BuildMode.Designing:
                    {
                        if (!click.Pressed || DesignTarget is not { } at)
                        {
                            break;
                        }
                        _builder.AddDesignPiece(at);
                        break;
                    }
                    case MouseButton.Left:
                    {
                        // Follows press and release, so letting go of the button stops the
                        // strikes.
                        _mining = click.Pressed;
                        break;
                    }
                    case MouseButton.Right when _builder.Mode is BuildMode.Placing or BuildMode.Copying:
                    {
                        if (click.Pressed)
                        {
                            _builder.Stop();
                        }
                        break;
                    }
                    case MouseButton.Right when _builder.Mode == BuildMode.Designing:
                    {
                        if (!click.Pressed || _designRemove is not { } away)
                        {
                            break;
                        }
                        _builder.RemoveDesignPiece(away);
                        break;
                    }
                    case MouseButton.Right:
                    {
                        _filling = click.Pressed;
                        // |= keeps a quick press counted as fresh even when it is released before
                        // the next use. Only UseSelectedItem clears it.
                        _freshUse |= click.Pressed;
                        break;
                    }
                    case MouseButton.WheelUp or MouseButton.WheelDown when click.Pressed:
                    {
                        int direction = click.ButtonIndex == MouseButton.WheelDown ? 1 : -1;
                        // Adding 9 before the modulo keeps the slot from going negative: wheel up
                        // from slot 0 gives (0 - 1 + 9) % 9 = 8.
                        Hotbar.Selected = (Hotbar.Selected + direction + 9) % 9;
                        break;
                    }
                }
                break;
            }
            case InputEventKey numberKey
                when numberKey.Pressed && !numberKey.Echo && numberKey.PhysicalKeycode >= Key.Key1 &&
                     numberKey.PhysicalKeycode <= Key.Key9:
            {
                Hotbar.Selected = (int)(numberKey.PhysicalKeycode - Key.Key1);
                break;
            }
        }
    }

    private void Escape()
    {
        _mining = _filling = false;

        // Back out one step: the pause menu, the notebook, a panel, building, then what the hands hold;
        // with nothing left, pause.
        if (_pause?.IsOpen == true)
        {
            _pause.Back();
        }
        else if (_notebook?.IsOpen == true)
        {
            _notebook.Close();
            CaptureMouse(!PanelOpen);
        }
        else if (PanelOpen)
        {
            CloseEverything();
            CaptureMouse(true);
        }
        else if (_builder.Mode != BuildMode.Normal)
        {
            _builder.Stop();
        }
        else if (!_hauling.Escape())
        {
            OpenPause();
        }
    }

    private void ClosePause()
    {
        _pause?.Close();
        CaptureMouse(true);
    }

    private void CloseEverything()
    {
        _notebook?.Close();
        _inventory?.Close();
        _panel?.Close();
        _economy?.Close();
        _build?.CloseAll();
        _pause?.Close();
        _tailCard?.Close();
        _lockCard?.Close();
        _signCard?.Close();
    }

    // ------------------------------------------------------------------ movement

    public override void _PhysicsProcess(double delta)
    {
        if (!_client.IsReady)
        {
            return;
        }

        // Set once, on the first ready frame. A bearing from the command line beats the server's
        // spawn yaw, and a LookAt or Face made before then keeps its own.
        if (!_facingSet)
        {
            _yaw = _requestedYaw ?? _client.SpawnYaw;
            _facingSet = true;
            if (_flyHeightMeters is { } h)
            {
                _flyPosition = _client.LocalBody.Position + new Vector3(0f, h, 0f);
            }
        }

        PlayerInput input;
        if (_flyPosition is { } fly)
        {
            // Flying: free of the body, so it is not walked, and not floating with it either.
            _heldView.Visible = false;

            // Brought back over the body once it has drifted more than twenty metres from it.
            if (_flyHeightMeters is { } h && Vector3.Distance(
                    _client.LocalBody.Position + new Vector3(0f, h, 0f), fly) > 20f)
            {
                // Twenty metres of drift brings the eye back to its height above the body.
                _flyPosition = _client.LocalBody.Position + new Vector3(0f, h, 0f);
            }

            // Flying: a scripted run still turns the view.
            if (_scriptedRunSeconds > 0)
            {
                _scriptedRunSeconds -= delta;
                _yaw += _scriptedTurn * (float)delta;
            }
            // Returns before Tick, so while flying no input is sent at all.
            return;
        }

        if (_walkTo is { } place)
        {
            // Toward a place, until close enough or out of time.
            Vector3 at = _client.LocalBody.Position;
            float dx = place.X - at.X, dz = place.Z - at.Z;
            _walkSeconds -= delta;
            // Only horizontal distance counts, so a place above or below is reached once standing
            // over it. After 20 s the walk ends wherever the body is.
            bool arrived = dx * dx + dz * dz < WalkArrivedM * WalkArrivedM || _walkSeconds <= 0.0;

            if (!arrived)
            {
                // Faced toward it only while there is somewhere to go: the body should not be left
                // pointing the way it last went.
                _yaw = MathF.Atan2(-dx, -dz);
            }

            _walkTo = arrived ? null : place;
            input = new PlayerInput(
                arrived ? 0f : 1f, 0f, false, _walkJumping && !arrived, _yaw, _scriptedCrouch);
        }
        else if (_scriptedRunSeconds > 0)
        {
            // Scripted runs set their own heading, not aim: it faces where it is driven.
            _scriptedRunSeconds -= delta;
            _yaw += _scriptedTurn * (float)delta;
            // Only this run sets the run flag. The crouch is not passed for scripted runs, backing
            // or nudges.
            input = new PlayerInput(1f, 0f, true, false, _yaw);
        }
        else if (_scriptedMineWalkSeconds > 0)
        {
            // Walking forward while the script strikes.
            _scriptedMineWalkSeconds -= delta;
            input = new PlayerInput(1f, 0f, false, false, _yaw);
        }
        else if (_scriptedBackSeconds > 0)
        {
            _scriptedBackSeconds -= delta;
            input = new PlayerInput(-1f, 0f, false, false, _yaw);
        }
        else if (_scriptedNudgeSeconds > 0)
        {
            // Short steps at half speed.
            _scriptedNudgeSeconds -= delta;
            input = new PlayerInput(0.5f, 0f, false, false, _yaw);
        }
        else if (PanelOpen)
        {
            // A panel stops movement, but the tick still goes out.
            input = new PlayerInput(0f, 0f, false, false, _yaw);
        }
        else
        {
            input = new PlayerInput(
                Axis("move_forward", "move_back"),
                Axis("move_right", "move_left"),
                Input.IsActionPressed("run"),
                Input.IsActionPressed("jump"),
                _yaw,
                Input.IsActionPressed("crouch") || _scriptedCrouch);
        }

        _client.Tick(input, _pitch);
    }

    // ------------------------------------------------------------------ camera and actions

    public override void _Process(double delta)
    {
        if (!_client.IsReady)
        {
            return;
        }
        _client.EaseCorrection(delta);

        Vector3 feet = FeetPosition;
        Position = new Godot.Vector3(feet.X, feet.Y, feet.Z);
        Rotation = new Godot.Vector3(0f, _yaw, 0f);
        _camera.Fov = FieldOfView;

        // View feel: a small smoothed rise per block went up, and a dying shake on a hard hit.
        float dy = feet.Y - _lastFeetY;
        // Only a rise of 0.3 to 0.55 m in one frame, about one block step, dips the view; bigger
        // jumps and falls do not. The dip is held to at most 0.5 m and eases back at 3.5 m/s, so a
        // 0.5 m step is gone in about 0.14 s.
        if (dy > 0.3f && dy < 0.55f)
        {
            _stepEase = Math.Max(_stepEase - dy, -0.5f);     // start lower, rise back to the eye
        }
        _stepEase = Mathf.MoveToward(_stepEase, 0f, (float)delta * 3.5f);
        _lastFeetY = feet.Y;

        // Falls by 2.2 a second, so a full-strength shake is gone in about 0.45 s.
        _shake = Mathf.MoveToward(_shake, 0f, (float)delta * 2.2f);
        // Squaring the strength makes weak shakes very small. Full strength gives up to ±0.06 m on
        // each axis; half strength gives ±0.015 m.
        Godot.Vector3 shakeOffset = _shake > 0f
            ? new Godot.Vector3(GD.Randf() - 0.5f, GD.Randf() - 0.5f, GD.Randf() - 0.5f) * (_shake * _shake * 0.12f)
            : Godot.Vector3.Zero;

        // Moves at 2.5 m/s between 1.65 and 1.25 m, so crouching settles in 0.16 s.
        _eyeHeight = Mathf.MoveToward(_eyeHeight, _client.LocalBody.Crouching ? 1.25f : 1.65f, (float)delta * 2.5f);
        // EyeOverride replaces only the smoothed height; the step dip and shake are still added.
        _camera.Position = new Godot.Vector3(0f, (EyeOverride ?? _eyeHeight) + _stepEase, 0f) + shakeOffset;
        if (CameraAt is { } looking)
        {
            // CameraAt replaces the whole position, shake included.
            _camera.GlobalPosition = looking;
        }
        // Pitch goes on the camera and yaw on this node, so the camera tilts about its own side
        // axis, already turned.
        _camera.Rotation = new Godot.Vector3(_pitch, 0f, 0f);

        // UpdateTarget goes first. It sets the target, piece, ghost, cart and aimed player that
        // UpdateInteraction and the hands read this frame.
        UpdateTarget();
        UpdateInteraction();
        UpdateHeld();
        (Vector3 cameraPosition, Vector3 cameraDirection) = Ray();
        _hauling.Update(delta, SelectedItem, _target, _yaw, cameraPosition,
            !PanelOpen && _builder.Mode == BuildMode.Normal && _ghost is null && _aimed is null &&
            _client.State == LifeState.Standing, AimedCart);
        _pieceHands?.Update(SelectedItem, cameraPosition, cameraDirection, _piece,
            _client.LocalBody.Crouching, !PanelOpen && _builder.Mode == BuildMode.Normal &&
            _ghost is null && _aimed is null && _cart is null && _client.State == LifeState.Standing);

        // No acting while down, or with a panel open.
        if (_client.State != LifeState.Standing || PanelOpen)
        {
            // Cleared here so a press made while down or with a panel open is not acted on later.
            _interactPressed = false;
            return;
        }

        if (_interactPressed)
        {
            _interactPressed = false;
            Interact();
        }

        // Cranking runs ahead of the cooldown check, so a swing or use in progress does not hold
        // it up. Like the rest, it stops while down or with a panel open.
        Crank(delta);

        _actionCooldown -= delta;
        if (_actionCooldown > 0)
        {
            return;
        }

        // && binds tighter than ||. Scripted hits wait while a scripted run lasts; the held button
        // and the mine-walk do not.
        if (_mining || _scriptedHits > 0 && _scriptedRunSeconds <= 0 || _scriptedMineWalkSeconds > 0)
        {
            // A held button strikes again each time the swing allows.
            WeaponStats weapon = Combat.WeaponFor(_client.Items, SelectedItem);
            if (_aimed is { } aim)
            {
                Strike(aim.Id, weapon);
            }
            else if (_target is { } t)
            {
                string? held = SelectedItem;
                string tool = held is not null && StrikesWith(held) ? held : "";
                double seconds = 0.25;
                BlockPos block = t.Block;
                byte slot = AimedPiece?.Slot is { } borne ? (byte)borne : (byte)255;

                // The next stroke can start as this one lands.
                _actionCooldown = seconds + 0.02;
                // Block, tool and slot were copied before the swing. The hit goes to what was
                // aimed at when the swing started, even if the aim moves during the 0.25 s.
                AtTheBlow(_heldView.Swing(seconds), () => _client.RequestHit(block, tool, slot));
                if (_scriptedHits > 0)
                {
                    Godot.GD.Print(FormattableString.Invariant(
                        $"Scripted hit at {Godot.Time.GetTicksMsec() / 1000.0:0.00} s on " +
                        $"{AimedAt(t.Block)?.Key ?? "?"} {t.Block}: a " +
                        $"{seconds:0.00} s swing with {(tool.Length > 0 ? tool : "bare hands")}."));
                }
            }
            else if (SelectedItem is { } unarmed && _client.Items[unarmed].Kind == ItemKind.Body)
            {
                // With nothing under the crosshair, this kind still swings.
                Strike(-1, weapon);
            }
            _scriptedHits = Math.Max(0, _scriptedHits - 1);

            return;
        }

        if (_filling || _scriptedFills > 0 && _scriptedRunSeconds <= 0)
        {
            UseSelectedItem();
            _scriptedFills = Math.Max(0, _scriptedFills - 1);
        }
    }

    private void UseSelectedItem()
    {
        // Read before the caller counts a scripted fill off, so every scripted fill counts as
        // fresh.
        bool fresh = _freshUse || _scriptedFills > 0;
        // Cleared so a held button goes on using as not fresh.
        _freshUse = false;

        if (SelectedItem is not { } toolItem)
        {
            return;
        }

        // Holding the piece key turns a ghost's Place into PlaceAgainst and is passed along with a
        // fill request.
        bool put = Input.IsActionPressed("piece");

        // A ghost of a build site under the crosshair takes the held item, placed against it when the
        // piece key is held.
        if (_ghost is { } ghost)
        {
            _client.BuildAction(ghost.Entry,
                put ? BuildCommand.PlaceAgainst : BuildCommand.Place, ghost.Role, toolItem);
            _actionCooldown = 0.27;
            return;
        }

        // The standing pieces next, with the hands' own cooldown.
        if (_pieceHands?.Use(toolItem, fresh) is { } useCooldown)
        {
            _actionCooldown = useCooldown;
            return;
        }

        if (_hauling.Use(toolItem, _target, fresh, AimedCart) is { } shapeCooldown)
        {
            _actionCooldown = shapeCooldown;
            return;
        }

        // Only after the ghost, the piece hands and the hauling hands have all declined does the
        // item itself decide. The first to claim the use ends it.
        if (_client.Items[toolItem].Vessel is { Pans: true })
        {
            UsePan(fresh);
            return;
        }

        var kind = _client.Items[toolItem].Kind;
        bool fixture = _client.Items[toolItem].Fixture != null;
        if (_client.Items[toolItem].Tool == "spectrometer")
        {
            // The reading is of the liquid aimed at, or else of the block.
            if (Analysable() is { } mine)
            {
                _client.Analyse(toolItem, mine);
                _actionCooldown = 3.0;
            }
        }
        else if (_client.Items[toolItem].Tool is "hammer" or "auger")
        {
            if (_target is { } swing)
            {
                _client.UseItem(toolItem, swing.Block);
                _actionCooldown = _client.Items[toolItem].Tool == "auger" ? AugerSeconds : 0.27;
            }
        }
        else if (toolItem == "meter")
        {
            if (_target is { } probed)
            {
                _client.UseItem(toolItem, probed.Block);
                _actionCooldown = MeterSeconds;
            }
        }
        else if (kind == ItemKind.Food)
        {
            _client.UseItem(toolItem, default);
            _actionCooldown = EatSeconds;
        }
        else if (_client.Items[toolItem].SeedOf != null)
        {
            // Planted on top of the block it is pointed at.
            if (_target is { } aim && aim.Before == aim.Block.Offset(0, 1, 0) &&
                !_client.LocalBody.Overlaps(aim.Before))
            {
                // Only when the aimed face is the block's top, so Before is the space right above
                // it, and the body does not stand in that space.
                _client.UseItem(toolItem, aim.Before);
                _actionCooldown = 0.27;
            }
        }
        else if (_client.Items[toolItem].Hauler != null || kind == ItemKind.Container)
        {
            // Set down on top of the block it is pointed at.
            if (_target is { } aim && aim.Before == aim.Block.Offset(0, 1, 0) &&
                !_client.LocalBody.Overlaps(aim.Before))
            {
                _client.UseItem(toolItem, aim.Before);
                _actionCooldown = SetDownSeconds;
            }
        }
        else if (kind == ItemKind.Vessel || fixture)
        {
            // Used on the space in front of the block it is pointed at.
            if (_target is { } placing && !_client.LocalBody.Overlaps(placing.Before))
            {
                _client.UseItem(toolItem, placing.Before);
                _actionCooldown = fixture ? 0.3 : 1.0;
            }
        }
        else if (PutsDown(toolItem))
        {
            if (_target is { } placing && !_client.LocalBody.Overlaps(PutInto(placing)))
            {
                _client.RequestFill(PutInto(placing), toolItem, put);
                _actionCooldown = 0.27;
            }
        }
    }

    /// <summary>Working a pan: washing what is in it, or, on a fresh click, showing it to the block aimed at.</summary>
    private void UsePan(bool fresh)
    {
        PanStateMessage state = _client.PanState;
        // Washing takes priority while anything unwashed is in the pan. Showing needs a fresh
        // click, so holding the button does not repeat it.
        if (!state.IsEmpty && state.Washed < 1f)
        {
            // Washing what is in the pan.
            _client.Pan(PanCommand.Wash, default, "", 0.25f);
            _actionCooldown = 0.25;
        }
        else if (fresh && _target is { } showing)
        {
            _client.Pan(PanCommand.Show, showing.Block, "", 0f);
            _actionCooldown = 0.27;
        }
    }

    /// <summary>The block to be analysed: a liquid in front of the aimed block when there is one, or else
    /// the aimed block.</summary>
    private BlockPos? Analysable()
    {
        (Vector3 eye, Vector3 look) = Ray();
        BlockRegistry blocks = _client.Blocks;
        RaycastHit? behind = VoxelRaycast.Cast(
            _client.World, eye, look, ReachMeters, id => blocks.IsSolid(id) || blocks.IsLiquid(id));
        // The cast stops at the first solid or liquid. A liquid wins only if it is nearer than the
        // aimed block, so water in front of a bed is read rather than the bed.
        if (behind is { } hit && blocks.IsLiquid(_client.World.GetBlock(hit.Block)) &&
            hit.DistanceMeters < (_target?.DistanceMeters ?? ReachMeters))
        {
            return hit.Block;
        }

        return _target?.Block;
    }

    private bool PutsDown(string item) =>
        _client.Items[item].PlaceAs != null || _client.Items[item].LaysAs != null;

    /// <summary>What each held item is as a tool, made once.</summary>
    private HeldTools HeldTools => _heldTools ??= new HeldTools(_client.Items);

    /// <summary>Whether striking with an item counts as using it as a tool: a knapped piece only with a known
    /// outline, and only while enough of it is carried.</summary>
    private bool StrikesWith(string item)
    {
        string? shape = KnappedShape(item);
        // A knapped piece whose outline is not known never counts as a tool, however much of it is
        // carried.
        if (shape != null && OutlineCache.For(_client.Items).Get(shape) == null)
        {
            return false;
        }
        // How much of it a blow needs to be carried.
        double unit = HeldTools.Of(item).Kind switch
        {
            HeldKind.KnappingStone => 1.2,
            HeldKind.KnappingHammer or HeldKind.KnappingPunch => _client.Items[item].UnitKg,
            _ => double.PositiveInfinity,
        };
        // The small slack lets float sums that land just under the unit pass. Two 0.6 kg entries
        // summing to 1.1999999 still meet 1.2.
        return _client.Inventory.Where(e => e.Item == item).Sum(e => e.Amount) >= unit - 0.001;
    }

    /// <summary>Whether what stands at a place can be moved by hand: a block that moves, such as a loose stone.</summary>
    private bool Movable(BlockPos at) => _client.Blocks[_client.World.GetBlock(at)].Moves;

    /// <summary>The outline a knapped piece takes, when the item is one.</summary>
    private string? KnappedShape(string item) =>
        _client.Items.Contains(item) && Core.Items.Knapping.IsKnapped(_client.Items, _client.Items[item])
            ? _client.Items[item].Shape
            : null;

    /// <summary>The block type at a place, counting a partial by what it was made of.</summary>
    private BlockType? AimedAt(BlockPos position)
    {
        // A partial is reported by the block it was made of, ahead of what the world holds at that
        // place.
        if (_client.Partials.TryGetValue(position, out (ushort Block, float _) partial))
        {
            return _client.Blocks[partial.Block];
        }

        // Null when the chunk holding the place is not loaded.
        return _client.World.TryGetChunk(position.Chunk) != null
            ? _client.Blocks[_client.World.GetBlock(position)]
            : null;
    }

    /// <summary>Where a thing is put down: into a partial block aimed at, or else the space in front of the block.</summary>
    private BlockPos PutInto(RaycastHit hit) =>
        _client.Partials.ContainsKey(hit.Block) ? hit.Block : hit.Before;

    /// <summary>
    /// One key for holding things: letting go of a held hauler or body, or else taking hold of the hauler,
    /// the cart face or the movable block under the crosshair.
    /// </summary>
    public void Grab()
    {
        // Letting go comes first, so the same key always lets go of a held hauler or body before
        // anything new can be taken.
        if (_client.HeldHauler is { } held)
        {
            _client.HaulerAction(held.Id, HaulerCommand.Drop, "", 0f);
        }
        else if (_client.HeldBody is not null)
        {
            _client.LetGo();
        }
        else if (_haulerTarget is { } hauler)
        {
            _client.HaulerAction(hauler, HaulerCommand.Grab, "", 0f);
        }
        else if (AimedCart is { } face)
        {
            _client.TakeHold(face.Body, face.Offset);
        }
        else if (AimedBlock is { } at && Movable(at))
        {
            _client.TakeHold(0, at);
        }
    }

    private void Interact()
    {
        if (_interaction is not { } use)
        {
            return;
        }

        switch (use.Kind)
        {
            case Use.Cart:
                _client.WorkCartPart(use.Id, use.Block);
                break;
            case Use.Remains:
                _client.Loot(use.Id);
                break;
            case Use.Marker:
                _client.PickUpRespawnPoint();
                break;
            case Use.Water:
                _client.Drink(use.Block);
                break;
            case Use.Economy:
                _client.EconomyAction(use.Block, EconomyCommand.List);
                CaptureMouse(false);
                _mining = _filling = false;
                break;
            case Use.Lever:
                _client.FlipLever(use.Block);
                break;
            case Use.Station:
                _client.StationAction(use.Block, StationCommand.List);
                CaptureMouse(false);
                _mining = _filling = false;
                break;
            case Use.Site:
                _build?.OpenSitePanel(use.Id);
                CaptureMouse(false);
                _mining = _filling = false;
                break;
            case Use.Hauler:
                OpenInventory(use.Id);
                break;
            case Use.Crank:
            {
                // Held, like the mining key: it turns while the key is held rather than once per press.
                _cranking = use.Block;
                _crankSent = 0;
                break;
            }
            case Use.Tail:
                OpenTailCard(use.Block);
                break;
            case Use.Throw:
                _client.Throw(use.Block);
                break;
            case Use.Cord:
                _client.PullCord(use.Block);
                break;
            // The guarded case must stay above the plain Piece case. Cases are tried in order, and
            // the plain one would take every piece.
            case Use.Piece when Input.IsActionPressed("piece"):
                // For piece uses, Id carries the slot, set where the interaction is built.
                PieceOwner(use.Block, (PieceSlot)(byte)use.Id);
                break;
            case Use.Piece:
                _client.TakePiece(use.Block, (PieceSlot)(byte)use.Id);
                break;
        }
    }

    /// <summary>
    /// With the piece key held: a piece that can be written on, and is unwritten or written by this player,
    /// opens its card; anything else asks the server about its owner.
    /// </summary>
    private void PieceOwner(BlockPos space, PieceSlot slot)
    {
        // No sign record at all counts as this player's own, so an unwritten piece opens the card.
        // Writer names match regardless of case.
        bool ownSign = !_client.Signs.TryGetValue((space, (byte)slot), out SignMessage sign) ||
                       string.Equals(sign.Writer, _client.Name, StringComparison.OrdinalIgnoreCase);
        if (_client.World.PiecesAt(space)?.At(slot) is { } piece &&
            Signs.CanBeWrittenOn(_client.Items, piece) && ownSign)
        {
            OpenSignCard(space, slot);
            return;
        }
        _client.PieceOwner(space, slot);
    }

    /// <summary>Turning the held crank at a steady rate; letting go stops it.</summary>
    private void Crank(double delta)
    {
        _scriptedCrankSeconds = Math.Max(0, _scriptedCrankSeconds - delta);
        // Turning stops only once the use key is up and the scripted time has run out; either one
        // keeps it going.
        if (!Input.IsActionPressed("interact") && _scriptedCrankSeconds <= 0)
        {
            _cranking = null;
            return;
        }

        _crankSent -= delta;
        // _crankSent starts at 0, so the first turn goes out at once and then one every 0.25 s.
        // Holding for one second sends four or five turns.
        if (_cranking is { } crank && _crankSent <= 0)
        {
            _client.TurnCrank(crank);
            _crankSent = CrankSeconds;
        }
    }

    private static string Reading(FixtureMessage fixture) => fixture.Kind == FixtureKind.Battery
        ? FormattableString.Invariant($"Meter: {fixture.Volts:0.00} V")
        : FormattableString.Invariant($"Meter: {fixture.Volts:0.00} V, {fixture.Amps:0.000} A");

    private void UpdateInteraction()
    {
        const float reach = ReachMeters;
        _interaction = null;
        _haulerTarget = null;
        (Vector3 eye, Vector3 look) = Ray();
        // The aimed block or cart sets the distance to beat, so remains, haulers and ghosts only
        // win when they are nearer. While a cart is aimed, _target is null, so the cart's distance
        // is the one used.
        float best = _cart?.Distance ?? _target?.DistanceMeters ?? reach;

        foreach ((int id, RemainsMessage remains) in _client.Remains)
        {
            Aabb bounds = RemainsLayout.Bounds(_client, remains);
            var low = remains.Position + new Vector3(bounds.Position.X, bounds.Position.Y, bounds.Position.Z);
            var high = remains.Position + new Vector3(bounds.End.X, bounds.End.Y, bounds.End.Z);
            float? distance = RayHitsBox(eye, look, low, high);
            if (distance is { } d && d < best)
            {
                best = d;
                _interaction = new Interaction(Use.Remains, id, default,
                    remains.Dropped
                        ? FormattableString.Invariant(
                            $"{KeyFor("interact")}: pick up what {remains.Owner} dropped ({remains.Kg:0.#} kg)")
                        : FormattableString.Invariant(
                            $"{KeyFor("interact")}: search the remains of {remains.Owner} ({remains.Kg:0} kg)"));
            }
        }

        foreach ((int id, HaulerMessage hauler) in _client.Haulers)
        {
            // A held hauler is carried, not standing in the world to be pointed at.
            if (hauler.Holder.Length > 0 || _haulers is null)
            {
                continue;
            }

            Vector3 at = _haulers.Placement(hauler).Item1;
            // A 1.1 × 0.7 × 1.1 m box whose bottom rests at the hauler's placement.
            var half = new Vector3(0.55f, 0.35f, 0.55f);
            var up = at + new Vector3(0f, 0.35f, 0f);
            float? distance = RayHitsBox(eye, look, up - half, up + half);
            if (distance is { } d && d < best)
            {
                best = d;
                _haulerTarget = id;
                string kind = (_client.Catalog.Device(hauler.Device)?.Name ?? "hauler").ToLowerInvariant();
                _interaction = new Interaction(Use.Hauler, id, default,
                    FormattableString.Invariant(
                        $"{KeyFor("interact")}: open the {kind} ({hauler.LoadKg:0} / {hauler.CapacityKg:0} kg)   " +
                        $"{KeyFor("grab")}: take the handles"));
            }
        }

        if (_ghost is { } standing && standing.Distance < best &&
            _client.BuildSites.TryGetValue(standing.Entry, out BuildSiteMessage site) &&
            _client.FindBlueprint(site.Blueprint) is { } sited)
        {
            best = standing.Distance;
            var want = _builder.Types(sited)[standing.Role];
            // The site and the part aimed at, and whether the held item can be put in.
            string? item = SelectedItem;
            // The put-in hint appears only when some need of the aimed role accepts the held item.
            string putting = item is not null &&
                             want.Needs.Any(n => n.Accepts(_client.Items[item], _client.Items))
                ? "   Right-click: put in " + _client.Items[item].Name.ToLowerInvariant() : "";
            _interaction = new Interaction(
                Use.Site, standing.Entry, standing.Space,
                $"{sited.Name}: {want.Name.ToLowerInvariant()}{putting}   " +
                $"{KeyFor("interact")}: what it needs");
        }

        // A station's block, opened with the use key.
        if (_interaction is null && _target is { } centred &&
            Plans.ByBlock(_client.Blocks[_client.World.GetBlock(centred.Block)].Key) is { } plan)
        {
            _interaction = new Interaction(Use.Station, 0, centred.Block,
                KeyFor("interact") + ": use the " + plan.Name.ToLowerInvariant());
        }

        // A deposit box or a market stall.
        if (_interaction is null && _target is { } usable &&
            _client.Blocks[_client.World.GetBlock(usable.Block)].Key is
                "deposit_box" or "deposit_box_casing" or "market_stall")
        {
            bool stall = _client.Blocks[_client.World.GetBlock(usable.Block)].Key == "market_stall";
            _interaction = new Interaction(Use.Economy, 0, usable.Block, stall
                ? KeyFor("interact") + ": trade at the market stall"
                : KeyFor("interact") + ": use the deposit box");
        }

        // From here down, the block-based uses only fill in when nothing nearer has claimed the
        // aim. They do not compare distances or move best.
        if (_interaction is null && _target is { } checking && _client.Fixtures.TryGetValue(checking.Block, out FixtureMessage fixture))
        {
            string reading = SelectedItem == "meter" ? Reading(fixture) : "";
            string flipping = fixture.Kind == FixtureKind.Lever ? KeyFor("interact") + ": flip the lever (" + (fixture.On ? "on" : "off") + ")" : "";
            if (reading.Length > 0 || flipping.Length > 0)
            {
                _interaction = new Interaction(
                    fixture.Kind == FixtureKind.Lever ? Use.Lever : Use.Reading, 0, checking.Block,
                    string.Join("   ", new[] { flipping, reading }.Where(s => s.Length > 0)));
            }
        }

        if (_interaction is null && _target is { } aimed &&
            _hauling.Aimed(aimed.Block, SelectedItem) is (MechanismUse mechanism, string hint))
        {
            _interaction = new Interaction(
                mechanism == MechanismUse.Crank ? Use.Crank :
                mechanism == MechanismUse.Tail ? Use.Tail :
                mechanism == MechanismUse.Throw ? Use.Throw : Use.Reading,
                0, aimed.Block, hint);
        }

        // A standing piece, and whether it can be moved by hand.
        if (_interaction is null && AimedPiece is { } piece)
        {
            string grab = _client.HeldHauler is null && _client.HeldBody is null &&
                          Movable(piece.Space) ? "   " + KeyFor("grab") + ": move it by hand" : "";
            _interaction = new Interaction(Use.Piece, (int)piece.Slot, piece.Space,
                PieceHint(piece.Space, piece.Slot) + grab);
        }

        if (_interaction is null && AimedCart is { } cart)
        {
            // The cart counts as still only below 0.01 in both speed and spin. That is what AtCart
            // is told as fitting.
            bool fitting = _client.Bodies.TryGetValue(cart.Body, out BodyMessage body) && body.Velocity.Length() < 0.01f && Math.Abs(body.Spin) < 0.01f;
            (bool coupling, string holding) = _hauling.AtCart(cart, SelectedItem, fitting);
            _interaction = new Interaction(
                coupling ? Use.Cart : Use.Reading, cart.Body, cart.Offset, holding);
        }

        if (_interaction is null && _client.HeldBody is not null && _client.HeldHauler is null)
        {
            _interaction = new Interaction(Use.Reading, 0, default,
                KeyFor("grab") + ": let go of the cart");
        }

        if (_interaction is null && AimedBlock is { } held && _client.HeldHauler is null && Movable(held))
        {
            _interaction = new Interaction(Use.Reading, 0, held,
                KeyFor("grab") + ": move it by hand");
        }

        // A switch's cord, aimed at along its own length, ahead of anything only to be read.
        foreach ((BlockPos at, MechanismPartMessage end) in _client.Parts
                     .Where(p => p.Value.Kind == PartKind.Switch && p.Value.Cord is not null))
        {
            if (end.Cord!.AimedAt(at, eye, look, ReachMeters) is not { } distance || distance >= best)
            {
                continue;
            }
            // A cord takes over only from nothing or from a plain reading, and only when it is
            // nearer than the last recorded best.
            if (_interaction is null || _interaction.Kind == Use.Reading)
            {
                best = (float)distance;
                _interaction = new Interaction(Use.Cord, 0, at,
                    KeyFor("interact") + ": pull the cord (the clutch is " + (end.Engaged ? "in" : "out") + ")");
            }
        }

        if (_client.RespawnPoints.TryGetValue(_client.Name, out RespawnPointMessage point))
        {
            const float pointSize = 0.5f;
            // The marker's block position is turned into metres by the same half-metre cell, which
            // gives the low corner of a 0.5 m box.
            var low = new Vector3(point.Position.X, point.Position.Y, point.Position.Z) * pointSize;
            // Unlike the block-based uses above, the marker replaces whatever was chosen once it
            // is nearer than best.
            if (RayHitsBox(eye, look, low, low + new Vector3(pointSize)) is { } reached && reached < best)
            {
                best = reached;
                string moving = point.HoursUntilMovable > 0
                    ? FormattableString.Invariant($" (it can be moved in {Math.Ceiling((double)point.HoursUntilMovable):0} h)")
                    : "";
                _interaction = new Interaction(Use.Marker, 0, point.Position,
                    KeyFor("interact") + ": pick up your respawn marker" + moving);
            }
        }

        // Raycasts on content: a gap in the protocol must not stop reporting what is there.
        BlockRegistry blocks = _client.Blocks;
        RaycastHit? hit = VoxelRaycast.Cast(
            _client.World, eye, look, reach, id => blocks.IsSolid(id) || blocks.IsLiquid(id));
        // The liquid must lie nearer than best, which is at most the aimed block's distance. Then
        // it replaces any use chosen above, a station or lever included.
        if (hit is { } liquid && blocks.IsLiquid(_client.World.GetBlock(liquid.Block)) && liquid.DistanceMeters < best)
        {
            bool filling = SelectedItem is { } carried && _client.Items.Contains(carried) &&
                           _client.Items[carried].Vessel != null;
            _interaction = new Interaction(Use.Water, 0, liquid.Block,
                KeyFor("interact") + ": " + (filling ? "take some water" : "drink"));
        }
    }

    private static string KeyFor(string action) => Controls.KeyName(action);

    /// <summary>What a piece under the crosshair says about itself, in prose.</summary>
    private string PieceHint(BlockPos space, PieceSlot slot)
    {
        if (_client.World.PiecesAt(space)?.At(slot) is not { } aimed)
        {
            return "";
        }
        string touch = KeyFor("interact");
        string both = KeyFor("piece") + "+" + KeyFor("interact");
        if (PieceSlots.KindOf(slot) == SlotKind.WallLamp)
        {
            switch (PieceLight.Holds(aimed.Light))
            {
                case LampLight.Circuit:
                    return "Its circuit lights it";
                case LampLight.Empty:
                    return "Right-click with a torch, a candle or an oil lamp: put it in the bracket";
            }
            return PieceLight.Lit(aimed.Light) ? $"{touch}: put it out" : $"{touch}: light it";
        }
        // A way in: opened, shut, and perhaps locked.
        if (Leaves.Of(_client.World, space, slot) is { } leaf)
        {
            string could = leaf.IsOpen ? "shut it" : ((int)leaf.Home.Piece.Fit & 2) != 0
                ? "lift the latch and open it" : "open it";
            string key = leaf.Locked ? $"   {both}: who its lock lets in" : "";
            return $"{touch}: {could}" + key;
        }
        return $"{touch}: take the {PieceParts.WordFor(_client.Items, aimed)} back" +
            (Signs.CanBeWrittenOn(_client.Items, aimed) ? $"   {both}: write on it" : "");
    }

    /// <summary>
    /// Where the highlight box goes and how it is turned and scaled to outline one standing piece.
    /// </summary>
    private (Godot.Vector3 Centre, Godot.Basis Turned) PieceOutline(
        BlockPos space, PieceSlot slot, Core.World.Pieces.Piece? ghost = null)
    {
        const float block = 0.5f;   // a piece's own cube side, on the mesh's grid
        Core.World.Pieces.Piece piece = ghost ?? _client.World.PiecesAt(space)?.At(slot) ?? new Core.World.Pieces.Piece(slot, "");
        var part = Core.World.Pieces.PieceParts.Of(_client.Items, piece.Part);
        (IReadOnlyList<(Vector3 Low, Vector3 High)> pieces, Core.World.Pieces.PieceSlab? slab) =
            Core.World.Pieces.PieceGeometry.AimShapes(space, piece, part);

        // A slab: a flat box laid the way it slopes.
        if (slab is { } poured)
        {
            (int ax, int ay, int az) = Core.World.Pieces.PieceSlots.Directions[Core.World.Pieces.PieceSlots.SlopeRises(slot)];
            Vector3 up = Vector3.Normalize(new Vector3(ax, 1f, az));
            Vector3 across = Vector3.Cross(up, poured.Normal);
            // From the cell's centre, moved back half the thickness along the normal.
            Vector3 centre = Core.World.Pieces.PieceGeometry.Corner(space) +
                new Vector3(block / 2f) - poured.Normal * (poured.Thickness / 2f);
            // Along the slope the slab spans a cell's diagonal, 0.5·√2 m, hence √2. Through the
            // slab the scale is the thickness over 0.5.
            var turned = new Godot.Basis(  // the cube mesh's sides: along the slope, through the slab, across
                ToGodot(up * MathF.Sqrt(2f)), ToGodot(poured.Normal * (poured.Thickness / block)),
                ToGodot(across));
            return (ToGodot(centre), turned);
        }

        // Its own shape when it has one, the whole cell otherwise.
        (Vector3 low, Vector3 high) = pieces.Count > 0 ? pieces[0]
            : (Core.World.Pieces.PieceGeometry.Corner(space),
               Core.World.Pieces.PieceGeometry.Corner(space) + new Vector3(block));
        // Scaled from the 0.5 m cube: a piece 0.5 × 0.1 × 0.5 m gives (1, 0.2, 1).
        return (ToGodot((low + high) / 2f), Godot.Basis.FromScale(ToGodot((high - low) / block)));
    }

    private static Godot.Vector3 ToGodot(Vector3 v) => new(v.X, v.Y, v.Z);

    /// <summary>Where a ray meets a box and how far along it, when it does: the slab test.</summary>
    private static float? RayHitsBox(Vector3 origin, Vector3 direction, Vector3 low, Vector3 high)
    {
        // far starts at ReachMeters, so boxes beyond reach miss. near starts at 0, so boxes behind
        // the eye miss and an eye inside a box returns 0. Example: origin (0, 0, 0), direction (1,
        // 0, 0) and a box from x 2 to 3 give 2.
        float near = 0f, far = ReachMeters;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            float lo = axis == 0 ? low.X : axis == 1 ? low.Y : low.Z;
            float hi = axis == 0 ? high.X : axis == 1 ? high.Y : high.Z;
            if (MathF.Abs(d) < 1e-6f)
            {
                // A ray parallel to this axis can only hit when the origin already lies between
                // the box's two faces on it.
                if (o < lo || o > hi)
                {
                    return null;
                }
                continue;
            }
            // Dividing by a negative direction swaps which face is met first, hence the Min and
            // Max below.
            float t1 = (lo - o) / d, t2 = (hi - o) / d;
            near = MathF.Max(near, MathF.Min(t1, t2));
            far = MathF.Min(far, MathF.Max(t1, t2));
            if (near > far)
            {
                return null;
            }
        }
        // Inside counts as a zero-length hit.
        return near;
    }

    /// <summary>The camera's origin and forward direction in metres, shared by aiming and the raycast.</summary>
    private (Vector3 Origin, Vector3 Direction) Ray()
    {
        Godot.Vector3 origin = _camera.GlobalPosition;
        Godot.Vector3 forward = -_camera.GlobalTransform.Basis.Z;
        return (new Vector3(origin.X, origin.Y, origin.Z), Vector3.Normalize(new Vector3(forward.X, forward.Y, forward.Z)));
    }

    private void UpdateTarget()
    {
        // Raycast on content, not on protocol state: a momentary gap in the connection must not be able
        // to stop the crosshair from reporting what is actually there.
        BlockRegistry blocks = _client.Blocks;
        (Vector3 eye, Vector3 look) = Ray();
        Func<ushort, bool> aimable = id =>
            blocks[id].IsDrawnWhole || (blocks[id].IsFixture && !StationModels.IsAimedThrough(blocks[id].Key));
        // A standing piece wins over a block behind it, and a fence or a lamp over the air around it.
        PieceHit? found = PieceRaycast.Cast(new PileReader(_client.World, _client.Partials), eye, look, ReachMeters,
            aimable, _client.Items);
        // _piece is kept only for a hit on a piece's slot; a plain block leaves it null.
        _target = found is { } f ? new RaycastHit(f.Space, f.Before, f.Distance) : null;
        _piece = found?.Slot is not null ? found : null;
        // A wheel the hands can work takes the aim from the block, and a cart nearer than the block takes it
        // from both.
        RaycastHit? wheel = _hauling.WheelAimed(eye, look, ReachMeters, _target);
        // A wheel replaces the aimed block unless it is that same hit, and the piece is dropped
        // with it.
        if (wheel is { } turn && (_target is null || wheel != _target))
        {
            (_target, _piece) = (turn, null);
        }
        _cart = _bodies?.Aimed(eye, look, ReachMeters) is { } face &&
                face.Distance < (_target?.DistanceMeters ?? float.MaxValue) ? face : null;
        // A cart nearer than the block clears both, so the cart alone is aimed.
        if (_cart is not null)
        {
            (_target, _piece) = (null, null);
        }

        var shapes = _builder.GhostSpaces();
        var (ghostReader, pieced) = _builder.GhostPieces();
        _ghost = null;
        // Placement aims at the world unless a drawn ghost is nearer, below.
        _placeTarget = _target;
        if (shapes.Count > 0 || pieced.Count > 0)
        {
            if (PieceRaycast.Cast(ghostReader, eye, look, ReachMeters,
                    aimable, _client.Items) is { } hit)
            {
                // Placing against a ghost only when it is nearer than the world's block, or there
                // is none.
                if (_builder.Mode == BuildMode.Placing && (_target is null || hit.Distance < _target.Value.DistanceMeters))
                {
                    // Set on the drawn wall itself supports it, so a floor can hang off the wall above it.
                    _placeTarget = new RaycastHit(hit.Space, hit.Before, hit.Distance);
                }

                // A ghost piece is looked up by space and slot. A whole-cell ghost shape is used
                // only when the hit was on no slot.
                if (hit.Slot is { } slot && pieced.TryGetValue((hit.Space, slot), out var drawn))
                {
                    _ghost = (drawn.Item1, (int)drawn.Item2.Piece.Slot, hit.Space, hit.Distance, drawn.Item2.Piece);
                }
                else if (hit.Slot is null && shapes.TryGetValue(hit.Space, out (int Entry, int Role) shape))
                {
                    _ghost = (shape.Entry, shape.Role, hit.Space, hit.Distance, null);
                }
            }
        }

        DesignTarget = null;
        _designRemove = null;
        if (_builder.Mode == BuildMode.Designing)
        {
            var existing = _builder.Design.Select(d => d.Space).ToHashSet();
            var reader = new GhostReader(_client.World, existing, _ghostId);
            // Designing casts 6 m rather than ReachMeters, against the world with the design's own
            // spaces read as _ghostId blocks.
            RaycastHit? hereDrawn = VoxelRaycast.Cast(reader, eye, look, 6f, blocks.IsSolid);
            if (hereDrawn is { } drawn)
            {
                DesignTarget = drawn.Before;
                // Right-click removal is offered only when the hit block is one of the design's
                // own.
                _designRemove = existing.Contains(drawn.Block) ? drawn.Block : null;
            }
        }

        // No player is aimed at while building.
        UpdateAimedPlayer(eye, look);
        bool copying = _builder.Mode == BuildMode.Copying;
        if (copying)
        {
            _ghost = null;   // a ghost in the way is not something to aim the copy at
        }
        // Outlined in normal building and while copying, never while a player or creature is
        // aimed.
        BlockPos? mark = (_builder.Mode == BuildMode.Normal || copying) && _aimed is null
            ? _ghost?.Space ?? _target?.Block
            : null;
        // A standing piece is outlined in its own shape, a block or a ghost with the cube, and a cart with
        // the box it stands in.
        TurnedBox? box = mark is null && _ghost is null && AimedCart is { } cart ? _bodies?.BoxOf(cart) : null;
        // Hidden while flying.
        _highlight.Visible = (mark is not null || box is not null) && _flyPosition is null;
        if (mark is not null && _ghost is null)
        {
            (BlockPos Space, PieceSlot Slot)? outlined = copying && _piece is { } held && held.Slot is { } slot
                ? (held.Space, slot)   // a copy aims down to its post or slab
                : AimedPiece;
            if (outlined is { } piece)
            {
                (Godot.Vector3 at, Godot.Basis basis) = PieceOutline(piece.Space, piece.Slot);
                _highlight.GlobalTransform = new Godot.Transform3D(basis, at);
                // A clear fill leaves only the dark edges showing; ghosts keep the pale blue fill.
                _highlightMaterial.AlbedoColor = new Color(0f, 0f, 0f, 0f);
                return;
            }
        }

        if (mark is not null && _ghost is { } ghosted && ghosted.Piece is { } ghostPiece)
        {
            (Godot.Vector3 at, Godot.Basis basis) = PieceOutline(ghosted.Space, ghostPiece.Slot, ghostPiece);
            _highlight.GlobalTransform = new Godot.Transform3D(basis, at);
            _highlightMaterial.AlbedoColor = new Color(0.6f, 0.85f, 1f, 0.3f);
            return;
        }

        if (mark is { } p)
        {
            // A block position counts half-metre cells. Adding 0.5 and halving gives the cell's
            // centre in metres, so block (4, 2, -3) is centred at (2.25, 1.25, -1.25).
            _highlight.GlobalTransform = new Godot.Transform3D(Godot.Basis.Identity, new Godot.Vector3(p.X + 0.5f, p.Y + 0.5f, p.Z + 0.5f) * 0.5f);
            _highlightMaterial.AlbedoColor = _ghost is null ? new Color(0f, 0f, 0f, 0f) : new Color(0.6f, 0.85f, 1f, 0.3f);
        }
        else if (box is { } turned)
        {
            float size = 0.5f;   // the highlight mesh's size, so its edges read the box's
            // The mesh is 0.5 m, so the scale is the full size over 0.5: a half-extent of 0.6 m
            // gives 1.2 m and a scale of 2.4.
            var extent = new Godot.Vector3(turned.Half.X, turned.Half.Y, turned.Half.Z) * (2f / size);
            _highlight.GlobalTransform = new Godot.Transform3D(
                new Godot.Basis(Godot.Vector3.Up, turned.Heading) * Godot.Basis.FromScale(extent),
                new Godot.Vector3(turned.Centre.X, turned.Centre.Y, turned.Centre.Z));
            _highlightMaterial.AlbedoColor = new Color(0f, 0f, 0f, 0f);
        }
    }

    /// <summary>The player or creature under the crosshair: anyone within the weapon's reach along the look.</summary>
    private void UpdateAimedPlayer(Vector3 eye, Vector3 forward)
    {
        _aimed = null;
        if (_builder.Mode != BuildMode.Normal)
        {
            return;
        }

        // No further than the equipped weapon's swing can reach, never behind a block in the way.
        float reach = (float)Combat.ReachM(Combat.WeaponFor(_client.Items, SelectedItem));
        // Also no further than the aimed block, so a body behind a wall is not aimed at.
        float best = Math.Min(reach, _target?.DistanceMeters ?? float.MaxValue);

        // Where a body was a few ticks ago, which is where the view shows it.
        double render = _client.EstimatedServerTick - 6;

        float lying = 0f, upright = 0f;
        BodyZone zone = default;
        foreach ((int id, RemotePlayer player) in _client.RemotePlayers)
        {
            // Players who are down are never aimed at. Asleep ones are, as a lying body.
            if (!player.HasPosition || player.State == LifeState.Down)
            {
                continue;
            }

            Vector3 at = player.SampleAt(render).Position;
            float? distance;
            if (player.State != LifeState.Asleep)
            {
                // An upright body is 1.8 m high, 1.4 m crouching, with a 0.45 m radius.
                distance = CombatRules.AimHitsBody(
                    eye, forward, at, reach, 0f, 0.45f,
                    player.Crouching ? 1.4f : 1.8f, ref upright, ref zone) ? upright : null;
            }
            else
            {
                // Asleep: aimed at as a body lying on the ground.
                distance = CombatRules.AimHitsLyingBody(eye, forward, at, reach, 0f, ref lying) ? lying : null;
            }

            // <= lets a later body at the same distance take the aim. Creatures are checked after
            // players against the same best, so a nearer creature wins.
            if (distance is { } hit && hit <= best)
            {
                best = hit;
                _aimed = (id, player.Name, player.State == LifeState.Asleep);
            }
        }

        float creatureDistance = 0f;
        foreach ((int id, RemoteCreature creature) in _client.Creatures)
        {
            // Kinds outside the known list are passed over.
            if (!creature.Motion.HasPosition || creature.Kind >= _client.CreatureKinds.Kinds.Count)
            {
                continue;
            }
            CreatureKind bearing = _client.CreatureKinds.Kinds[creature.Kind];
            Vector3 at = creature.Motion.SampleAt(render).Position;
            // The mean of width and length serves as the radius: 0.6 m wide and 1.4 m long gives
            // 1.0 m.
            float radius = (float)((bearing.WidthM + bearing.LengthM) / 2.0);
            if (CombatRules.AimHitsBody(eye, forward, at, reach, 0f, radius, (float)bearing.HeightM,
                    ref creatureDistance, ref zone) && creatureDistance <= best)
            {
                best = creatureDistance;
                // A kind named "Wolf" is shown as "the wolf".
                _aimed = (id, $"the {char.ToLowerInvariant(bearing.Name[0])}{bearing.Name[1..]}", false);
            }
        }
    }

    /// <summary>Strike whoever is under the crosshair, or at nothing.</summary>
    public void StrikeAimed() => Strike(_aimed?.Id ?? -1, Combat.WeaponFor(_client.Items, SelectedItem));

    /// <summary>
    /// One swing: the swing on screen straight away, and the hit itself when the swing reaches it.
    /// The cooldown follows the swing.
    /// </summary>
    private void Strike(int targetId, WeaponStats weapon)
    {
        double seconds = Combat.SwingSeconds(weapon);
        _actionCooldown = seconds + 0.02;
        AtTheBlow(_heldView.Swing(seconds), () =>
        {
            // _yaw and _pitch are read when the blow lands, not when the swing began. Turning
            // during the swing turns the attack with it.
            _client.Attack(targetId, _yaw, _pitch);
        });
        Swung?.Invoke();
    }

    /// <summary>Runs the hit once the swing reaches it, or at once when there is no wait or no tree.</summary>
    private void AtTheBlow(double seconds, Action hit)
    {
        // Outside the tree no timer can be made, so the hit goes at once.
        if (seconds <= 0 || !IsInsideTree())
        {
            hit();
            return;
        }
        GetTree().CreateTimer(seconds).Timeout += hit;
    }

    /// <summary>Names the held thing to the server and the view when it changes.</summary>
    private void UpdateHeld()
    {
        string wanted = SelectedItem ?? "";
        // _heldSent starts null, so the first frame always names the held thing, even when nothing
        // is held.
        if (wanted == _heldSent)
        {
            return;
        }
        _heldSent = wanted;
        _client.Hold(wanted);
        _heldView.Hold(wanted);
        if (KnappedShape(wanted) is { } shape)
        {
            // The result is not used; the lookup is made once per change of held thing.
            OutlineCache.For(_client.Items).Get(shape);
        }
    }

    /// <summary>
    /// Both keys held cancel to 0.
    /// </summary>
    private static float Axis(string positive, string negative) =>
        (Input.IsActionPressed(positive) ? 1f : 0f) - (Input.IsActionPressed(negative) ? 1f : 0f);
}

/// <summary>An aimed piece's block space under the name Block.</summary>
public static class AimedPieceNames
{
    extension((BlockPos Space, PieceSlot Slot) piece)
    {
        public BlockPos Block => piece.Space;
    }
}
