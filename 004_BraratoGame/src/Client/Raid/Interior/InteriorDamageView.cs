/*
 * Builds and drives the client-side interior damage presentation for the player's own ship. Each
 * frame, _Process finds the ship and its scene node and clears everything when either is missing.
 * EnsureLayout rebuilds the whole node tree under one root whenever the set of surviving module
 * slots or the ship node changes. The update methods then map the server's damage-control state
 * onto room fire, smoke, alarms and beacons, component panels, ship lamps, breaches and power,
 * while screen text refreshes every quarter second. Context picks the tool the player can use, and
 * UpdateTool sends it to the server as timed actions while held.
 */
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Audio;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Raid.Interior;

/// <summary>
/// The walk-around presentation of damage on the client: for each compartment of our ship,
/// fire glow and smoke, alarm and emergency beacon, sparking or venting service points with
/// status strips, plus the damage-control screens and the extinguisher / repair tools.
/// Everything is driven by the damage-control state the server sends; tool use is sent back
/// as actions. Nodes are built from the ship's compartments while it is viewed and torn down
/// when it is not.
/// </summary>
public partial class InteriorDamageView : Node3D
{
    /// <summary>
    /// Bound to the physical E key with a 0.2 deadzone by EnsureActions.
    /// </summary>
    public const string UseAction = "dc_use";

    public required RaidSession Session;

    /// <summary>
    /// The ship scene node the current root hangs under; a different node forces a rebuild.
    /// </summary>
    private ShipNode? _ship;
    private Node3D? _root;
    private InteriorDamageHud? _hud;
    private CpuParticles3D? _spray;
    private AudioStreamPlayer3D? _toolAudio;
    /// <summary>
    /// Ship id plus the sorted surviving slots of the current build; empty means nothing is built.
    /// </summary>
    private string _layoutKey = "";
    /// <summary>
    /// Both keyed by module slot: effects per room, and effects per non-console service point.
    /// </summary>
    private readonly Dictionary<int, RoomFx> _rooms = new();
    private readonly Dictionary<int, PointFx> _points = new();
    /// <summary>
    /// Labels of every damage-control screen; all show the same text.
    /// </summary>
    private readonly List<Label3D> _screens = new();

    private RaidClient C => Session.C;
    /// <summary>
    /// Damage-control state from the server. It covers the ship whose id is D.Ship, which may not
    /// be ours.
    /// </summary>
    private InteriorDamageClient D => Session.C.InteriorDc;
    public ServiceLayout? Layout { get; private set; }

    public static void EnsureActions()
    {
        // Returns early when the action exists, so a rebound key is kept.
        if (InputMap.HasAction(UseAction)) return;
        InputMap.AddAction(UseAction, 0.2f);
        InputMap.ActionAddEvent(UseAction, new InputEventKey { PhysicalKeycode = Key.E });
    }

    public override void _Ready()
    {
        EnsureActions();
        // Without a UI root no HUD is created, but the 3D effects still run.
        var ui = ClientApp.Instance?.UiRoot;
        if (ui == null) return;
        _hud = new InteriorDamageHud { View = this, Name = "InteriorDamageHud",
            MouseFilter = Control.MouseFilterEnum.Ignore };
        ui.AddChild(_hud);
        _hud.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
    }

    public override void _ExitTree()
    {
        // The HUD lives under the UI root, not under this node, so it is freed explicitly.
        if (_hud != null && GodotObject.IsInstanceValid(_hud)) _hud.QueueFree();
    }

    /// <summary>
    /// A ship id of 0 means no ship.
    /// </summary>
    public ClientShip? OwnShip
        => C.MyShip != 0 && C.Ships.TryGetValue(C.MyShip, out var s) ? s : null;
    public bool Walking => Session.Mode == ViewMode.Walking;

    public override void _Process(double delta)
    {
        // _time drives every flicker and pulse and advances even when nothing is shown.
        _time += delta;
        if (OwnShip is not { } s || !Session.ShipNodes.TryGetValue(s.Id, out var node))
        {
            Clear();
            return;
        }
        EnsureLayout(s, node);
        if (Layout == null || _root == null) return;

        // live is false when the damage-control state is for another ship; the update methods then
        // treat every room as undamaged.
        bool live = D.Ship == s.Id;
        UpdateRooms(s, live, (float)delta);
        UpdatePoints(s, live);
        UpdateLights(s, live);
        UpdateBreachesAndPower(s, live, (float)delta);
        _screenT -= (float)delta;
        // Screen text is rebuilt at most every 0.25 s.
        if (_screenT <= 0)
        {
            _screenT = 0.25f;
            UpdateScreens(s, live);
        }
        // The tool and the scripted shots run after the state updates, so Context sees this
        // frame's layout.
        UpdateTool(s, delta);
        DriveShots(delta);
        DriveShots2(delta);
    }

    // === Layout ===

    private void EnsureLayout(ClientShip s, ShipNode node)
    {
        // Example: ship 7 with surviving slots 5, 1 and 3 gives the key "7:1,3,5". Sorting makes
        // the key independent of dictionary order, and destroying a module changes the key and
        // rebuilds everything.
        var slots = s.Modules.Where(kv => kv.Value.status != ModuleStatus.Destroyed)
            .Select(kv => kv.Key).Order().ToList();
        string key = $"{s.Id}:{string.Join(',', slots)}";
        // Also rebuilds when the node changed or the root was freed elsewhere.
        if (key == _layoutKey && _ship == node && _root != null && GodotObject.IsInstanceValid(_root)) return;
        Clear();
        _layoutKey = key;
        _ship = node;
        Layout = new ServiceLayout(s.Grid, slots, ServiceMarkers.Of);
        _root = new Node3D { Name = "InteriorDamage" };
        node.AddChild(_root);

        // Rooms come from surviving modules only, so a destroyed module loses its effects on the
        // rebuild.
        foreach (int slot in Layout.Rooms) _rooms[slot] = MakeRoom(s, slot);
        foreach (var p in Layout.Points)
        {
            // Points sharing a slot overwrite each other in _points, so the last one is kept.
            if (p.Kind == ServiceKind.DamageControl) _screens.Add(MakeScreen(p));
            else _points[p.Slot] = MakePoint(s, p);
        }
        // Repair points without a model of their own get a fallback machine prop.
        foreach (var m in Layout.Points.Where(p => p.Kind == ServiceKind.Repair
            && ComponentRoomVisual.NeedsFallbackMachine(s.Grid.Modules[p.Slot].Definition.Id)))
            _root.AddChild(MachineProp(s.Grid.Modules[m.Slot]));

        // A single shared extinguisher spray, started and positioned by UpdateTool.
        _spray = Particles(amount: 28, color: new Color(0.92f, 0.96f, 1f, 0.55f), size: 0.18f,
            lifetime: 0.6f);
        _spray.Direction = Vector3.Forward;
        _spray.Spread = 9;
        _spray.InitialVelocityMin = 5;
        _spray.InitialVelocityMax = 7;
        _spray.Gravity = new Vector3(0, -1.5f, 0);
        _spray.Emitting = false;
        _spray.Name = "ExtinguisherSpray";
        _root.AddChild(_spray);

        _toolAudio = new AudioStreamPlayer3D { Name = "ToolAudio", Bus = "SFX", MaxDistance = 10f,
            UnitSize = 3f };
        _root.AddChild(_toolAudio);
        // Runs last because it adds panels to the root just built.
        BuildBulkheads(s);
    }

    private void Clear()
    {
        // Freeing the root takes every room, point, screen, breach and bulkhead node with it at
        // the end of the frame. The breach and bulkhead lists are not emptied here; BuildBulkheads
        // empties them on the next build, and nothing reads them while _root is null.
        if (_root != null && GodotObject.IsInstanceValid(_root)) _root.QueueFree();
        _root = null;
        _rooms.Clear();
        _points.Clear();
        _screens.Clear();
        _layoutKey = "";
        Layout = null;
    }

    private static Vector3 V(System.Numerics.Vector3 v) => ShipGeometry.V(v);

    /// <summary>Room box center (local) and size, for placing fire/smoke volumes.</summary>
    private static (Vector3 Center, Vector3 Size) RoomBox(ClientShip s, int slot)
    {
        // Cells are 2.5 m, so a module whose Min.Y is 2 gets a floor height of 5 m; X and Z come
        // from the module centre.
        var m = s.Grid.Modules[slot];
        var c = V(m.CenterMeters(2.5f));
        var size = ShipGeometry.V(m.RotatedSize) * 2.5f;
        return (new Vector3(c.X, m.Min.Y * 2.5f, c.Z), size);
    }

    // === Primitives ===

    private static GradientTexture2D? _soft;

    private static GradientTexture2D Soft()
    {
        // Built once and shared by every particle material.
        if (_soft != null) return _soft;
        var g = new Gradient();
        g.SetColor(0, new Color(1, 1, 1, 1));
        g.SetColor(1, new Color(1, 1, 1, 0));
        // White throughout, opaque at the centre, 0.55 alpha at 45% of the radius and fully
        // transparent at the edge.
        g.AddPoint(0.45f, new Color(1, 1, 1, 0.55f));
        _soft = new GradientTexture2D { Gradient = g, Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f), FillTo = new Vector2(1f, 0.5f),
            Width = 64, Height = 64 };
        return _soft;
    }

    private static CpuParticles3D Particles(int amount, Color color, float size, float lifetime,
        bool additive = false)
    {
        var m = new StandardMaterial3D { AlbedoTexture = Soft(), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            BlendMode = additive ? BaseMaterial3D.BlendModeEnum.Add : BaseMaterial3D.BlendModeEnum.Mix };
        // Returned not emitting, in local coordinates and without shadows; callers set shape,
        // direction and speeds.
        var p = new CpuParticles3D
        {
            Amount = amount, Lifetime = lifetime,
            Mesh = new QuadMesh { Size = new Vector2(size, size), Material = m },
            Color = color, LocalCoords = true, Emitting = false,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        return p;
    }

    private static AudioStreamPlayer3D Loop(string sfx, float db, float range)
    {
        var stream = AudioCatalog.Sfx(sfx);
        // Ogg streams are duplicated before Loop is set, leaving the catalog's resource unchanged;
        // other stream types play as returned. The stream may be null, which Toggle and the breach
        // code check.
        if (stream is AudioStreamOggVorbis v)
        {
            v = (AudioStreamOggVorbis)v.Duplicate();
            v.Loop = true;
            stream = v;
        }
        return new AudioStreamPlayer3D { Stream = stream, Bus = "SFX", VolumeDb = db,
            MaxDistance = range, UnitSize = 4f, Name = sfx };
    }

    // === Per-compartment envelope ===

    public static readonly Color NormalLight = new(0.8f, 0.9f, 1f, 1f);
    /// <summary>
    /// Combat amber and emergency red are shared by room beacons and ship lamps.
    /// </summary>
    public static readonly Color CombatLight = new(1f, 0.62f, 0.25f, 1f);
    public static readonly Color EmergencyLight = new(1f, 0.16f, 0.1f, 1f);
    /// <summary>
    /// Effect nodes for one room, all under a node standing at the room's floor centre.
    /// </summary>
    private sealed class RoomFx
    {
        public required Node3D Root;
        public required CpuParticles3D Fire;
        public required CpuParticles3D Smoke;
        public required OmniLight3D Glow;
        public OmniLight3D? Beacon;
        public required AudioStreamPlayer3D Alarm;
        public required AudioStreamPlayer3D Crackle;
        public Vector3 Center;
    }

    private RoomFx MakeRoom(ClientShip s, int slot)
    {
        var (pos, size) = RoomBox(s, slot);
        var room = new Node3D { Name = $"Room{slot}", Position = pos };
        _root!.AddChild(room);

        // Fire core: additive orange, filling the compartment with height.
        var fire = Particles(110, new Color(1f, 0.6f, 0.2f, 1f), 0.8f, 1f, additive: true);
        fire.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
        // Fire emits from the floor area inset 0.4 m from each wall, so a 5 m wide room gives a
        // 2.1 m half extent.
        fire.EmissionBoxExtents = new Vector3(size.X * 0.5f - 0.4f, 0.1f, size.Z * 0.5f - 0.4f);
        fire.Direction = Vector3.Up;
        fire.Spread = 15;
        // Positive gravity makes the flames accelerate upward.
        fire.Gravity = new Vector3(0, 2.5f, 0);
        fire.InitialVelocityMin = 0.4f;
        fire.InitialVelocityMax = 1.2f;
        fire.ScaleAmountMin = 0.6f;
        fire.ScaleAmountMax = 1.6f;
        fire.Position = new Vector3(0, 0.15f, 0);
        var fireGrad = new Gradient();
        fireGrad.SetColor(0, new Color(1f, 0.85f, 0.4f, 1f));
        fireGrad.SetColor(1, new Color(0.9f, 0.15f, 0.02f, 0f));
        fire.ColorRamp = fireGrad;
        room.AddChild(fire);

        // Smoke: rises and grows.
        var smoke = Particles(40, new Color(0.18f, 0.18f, 0.19f, 0.5f), 1.4f, 4f);
        smoke.EmissionShape = CpuParticles3D.EmissionShapeEnum.Box;
        smoke.EmissionBoxExtents = new Vector3(size.X * 0.45f, 0.3f, size.Z * 0.45f);
        smoke.Position = new Vector3(0, 1.4f, 0);
        smoke.Direction = Vector3.Up;
        smoke.Spread = 80;
        smoke.Gravity = new Vector3(0, 0.15f, 0);
        smoke.InitialVelocityMin = 0.1f;
        smoke.InitialVelocityMax = 0.35f;
        smoke.ScaleAmountMin = 0.8f;
        smoke.ScaleAmountMax = 2.2f;
        room.AddChild(smoke);

        var glow = new OmniLight3D
        {
            LightColor = new Color(1f, 0.5f, 0.15f, 1f), OmniRange = 8, LightEnergy = 0,
            ShadowEnabled = false, Position = new Vector3(0, 0.8f, 0), Visible = false,
        };
        room.AddChild(glow);

        // The alarm and crackle loops start stopped; UpdateRooms plays them through Toggle.
        var alarm = Loop("alarm_klaxon", -8, 14);
        alarm.Position = new Vector3(0, 2f, 0);
        room.AddChild(alarm);
        var crackle = Loop("fire_loop", -4, 10);
        crackle.Position = new Vector3(0, 0.6f, 0);
        room.AddChild(crackle);

        // Emergency beacon: pulses with its room's alarm/power state.
        var beacon = new OmniLight3D
        {
            Name = "EmergencyBeacon", LightColor = EmergencyLight,
            OmniRange = Mathf.Max(size.X, size.Z) * 0.9f + 1.5f, LightEnergy = 0,
            ShadowEnabled = false, Position = new Vector3(0, 2.1f, 0), Visible = false,
        };
        // Beacon range scales with the room: a 5 by 7.5 m room gives 7.5 × 0.9 + 1.5 = 8.25 m.
        room.AddChild(beacon);

        return new RoomFx { Root = room, Fire = fire, Smoke = smoke, Glow = glow,
            Alarm = alarm, Crackle = crackle, Center = pos + new Vector3(0, 1.1f, 0),
            Beacon = beacon };
    }

    // === Per-component envelope ===

    private sealed class PointFx
    {
        /// <summary>
        /// Holds the panel root, the status strip material recoloured each frame, the spark and
        /// vapour emitters, and the name label.
        /// </summary>
        public required Node3D Root;
        public required StandardMaterial3D Strip;
        public required CpuParticles3D Sparks;
        public required CpuParticles3D Vapor;
        public required Label3D Label;
    }

    /// <summary>
    /// Three placements. A repair point whose module has its own model sits 0.45 m out along its
    /// facing; a repair point that needs the fallback machine mounts on the face of the machine box
    /// it is serviced from; other kinds stay at the point.
    /// </summary>
    private PointFx MakePoint(ClientShip s, ServicePoint p)
    {
        var facing = ShipGeometry.V(p.Facing.ToInt3().ToVector3());
        var node = new Node3D { Name = $"Service{p.Slot}", Position = V(p.Position) };
        if (p.Kind == ServiceKind.Repair
            && !ComponentRoomVisual.NeedsFallbackMachine(s.Grid.Modules[p.Slot].Definition.Id))
        {
            node.Position = V(p.Position) + facing * 0.45f;
        }
        else if (p.Kind == ServiceKind.Repair)
        {
            // Machines (one or more cells) mount against the face they are serviced from.
            var (min, max) = ServiceLayout.MachineBox(s.Grid.Modules[p.Slot], Layout!.CellSize);
            var edge = V(p.Position);
            // On the facing axis the panel sits 1 cm outside the box; on the other axis it is
            // clamped 0.35 m inside the box edges. Example: facing XPlus with a box max X of 4
            // places it at x 4.01.
            float mx = p.Facing == Direction.XMinus ? min.X - 0.01f
                : p.Facing == Direction.XPlus ? max.X + 0.01f
                : Mathf.Clamp(edge.X, min.X + 0.35f, max.X - 0.35f);
            float mz = p.Facing == Direction.ZMinus ? min.Z - 0.01f
                : p.Facing == Direction.ZPlus ? max.Z + 0.01f
                : Mathf.Clamp(edge.Z, min.Z + 0.35f, max.Z - 0.35f);
            node.Position = new Vector3(mx, edge.Y, mz);
        }
        // Panels are thin boxes; point the inward normal (local +Z) at the compartment.
        // Vertical faces use forward as their up reference instead.
        bool vertical = p.Facing is Direction.PosY or Direction.NegY;
        if (!vertical) node.Basis = Basis.LookingAt(facing, Vector3.Up);
        else node.Basis = Basis.LookingAt(facing, Vector3.Forward);
        _root!.AddChild(node);

        var bodyMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.86f, 0.89f, 0.92f), Metallic = 0.3f, Roughness = 0.35f,
        };
        var screenMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.04f, 0.07f, 0.1f), Roughness = 0.1f,
            EmissionEnabled = true, Emission = new Color(0.25f, 0.6f, 1f),
            EmissionEnergyMultiplier = 0.4f,
        };
        var strip = new StandardMaterial3D
        {
            AlbedoColor = UiTheme.Green, EmissionEnabled = true,
            Emission = UiTheme.Green, EmissionEnergyMultiplier = 1.6f,
        };

        bool engineering = p.Kind == ServiceKind.Repair;
        // Repair points get a 12 cm deep body and others 6 cm. The body is shifted back by half
        // its depth, so its front face lies at the node origin.
        float depth = engineering ? 0.12f : 0.06f;
        node.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.62f, 0.42f, depth) }, MaterialOverride = bodyMat,
            Position = new Vector3(0, 0, -depth / 2 + (engineering ? 0 : 0)),
        });
        // Screen and strip sit a few millimetres in front of the body face, the screen 0.04 m
        // above centre and the strip near the bottom edge.
        node.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.44f, 0.24f, 0.01f) }, MaterialOverride = screenMat,
            Position = new Vector3(0, 0.04f, 0.005f),
        });
        node.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.56f, 0.03f, 0.012f) }, MaterialOverride = strip,
            Position = new Vector3(0, -0.17f, 0.006f),
        });

        // Sparks fire in bursts (0.8 explosiveness) along local +Z and fall under 9.8 m/s².
        var sparks = Particles(24, new Color(1f, 0.85f, 0.45f), 0.05f, 0.5f, additive: true);
        sparks.Direction = Vector3.Back;
        sparks.Spread = 60;
        sparks.Gravity = new Vector3(0, -9.8f, 0);
        sparks.InitialVelocityMin = 1.5f;
        sparks.InitialVelocityMax = 3.5f;
        sparks.Explosiveness = 0.8f;
        sparks.Position = new Vector3(0.2f, 0.15f, 0.05f);
        node.AddChild(sparks);
        var vapor = Particles(30, new Color(0.85f, 0.95f, 1f, 0.35f), 0.35f, 1.4f);
        vapor.Direction = Vector3.Back;
        vapor.Spread = 25;
        vapor.Gravity = new Vector3(0, 0.3f, 0);
        vapor.InitialVelocityMin = 0.8f;
        vapor.InitialVelocityMax = 1.6f;
        vapor.Position = new Vector3(-0.22f, -0.1f, 0.05f);
        node.AddChild(vapor);

        // "?" is used when the slot is missing from the grid; UpdatePoints replaces the text every
        // frame.
        string name = s.Grid.Modules.TryGetValue(p.Slot, out var m) ? m.Definition.Name : "?";
        // The label is hidden beyond 6 m and fixed to the panel rather than billboarded.
        var label = new Label3D
        {
            Text = name, FontSize = 24, PixelSize = 0.0011f, Position = new Vector3(0, 0.27f, 0.01f),
            Modulate = UiTheme.Text,
            OutlineSize = 6, OutlineModulate = new Color(0, 0, 0, 0.7f),
            VisibilityRangeEnd = 6f, Billboard = BaseMaterial3D.BillboardModeEnum.Disabled,
        };
        node.AddChild(label);
        return new PointFx { Root = node, Strip = strip, Sparks = sparks, Vapor = vapor, Label = label };
    }

    /// <summary>
    /// A generic machine standing between the floor and the ceiling, for components that
    /// have no dedicated model of their own.
    /// </summary>
    private static Node3D MachineProp(PlacedModuleInfo m)
    {
        // The node stands on the machine box floor at its XZ centre. r is half the box's X width,
        // and ceiling is the box height.
        var (amin, amax) = ServiceLayout.MachineBox(m);
        var min = ShipGeometry.V(amin);
        var max = ShipGeometry.V(amax);
        var p = new Node3D { Name = $"Machine{m.Slot}",
            Position = new Vector3((min.X + max.X) / 2, min.Y, (min.Z + max.Z) / 2) };
        float ceiling = max.Y - min.Y;
        float r = (max.X - min.X) / 2;
        var hull = new StandardMaterial3D { AlbedoColor = new Color(0.82f, 0.85f, 0.88f), Metallic = 0.4f, Roughness = 0.3f };
        var dark = new StandardMaterial3D { AlbedoColor = new Color(0.12f, 0.14f, 0.17f), Metallic = 0.6f, Roughness = 0.4f };
        var glow = new StandardMaterial3D { AlbedoColor = new Color(0.3f, 0.65f, 1f),
            EmissionEnabled = true, Emission = new Color(0.35f, 0.7f, 1f), EmissionEnergyMultiplier = 0.9f };
        // Plinth, lit core, rings and cap.
        p.AddChild(new MeshInstance3D { Mesh = new CylinderMesh
            { TopRadius = r, BottomRadius = r, Height = 0.4f, RadialSegments = 32 },
            MaterialOverride = dark, Position = new Vector3(0, 0.2f, 0) });
        p.AddChild(new MeshInstance3D { Mesh = new CylinderMesh
            { TopRadius = r * 0.62f, BottomRadius = r * 0.62f, Height = ceiling - 0.8f, RadialSegments = 32 },
            MaterialOverride = glow, Position = new Vector3(0, ceiling / 2, 0) });
        // Four rings evenly spaced from 0.6 m up to 0.6 m below the top: a 2.5 m box places them
        // at 0.6, 1.03, 1.47 and 1.9 m.
        for (int i = 0; i < 4; i++)
        {
            float y = 0.6f + (ceiling - 1.2f) * i / 3f;
            p.AddChild(new MeshInstance3D { Mesh = new TorusMesh
                { InnerRadius = r * 0.62f, OuterRadius = r * 0.92f, Rings = 24, RingSegments = 10 },
                MaterialOverride = hull, Position = new Vector3(0, y, 0) });
        }
        p.AddChild(new MeshInstance3D { Mesh = new CylinderMesh
            { TopRadius = r * 0.8f, BottomRadius = r, Height = 0.4f, RadialSegments = 32 },
            MaterialOverride = dark, Position = new Vector3(0, ceiling - 0.2f, 0) });
        p.AddChild(new OmniLight3D { LightColor = new Color(0.4f, 0.7f, 1f), LightEnergy = 0.6f,
            OmniRange = 3.5f, Position = new Vector3(0, ceiling / 2, 0), ShadowEnabled = false });
        return p;
    }

    // === Damage-control screen ===

    private Label3D MakeScreen(ServicePoint p)
    {
        var facing = ShipGeometry.V(p.Facing.ToInt3().ToVector3());
        var node = new Node3D { Name = $"DcScreen{p.Slot}",
            Position = V(p.Position) + new Vector3(0, 0.62f, 0) - facing * 0.3f,
            Basis = Basis.LookingAt(facing, Vector3.Up) };
        _root!.AddChild(node);
        var screen = new StandardMaterial3D { AlbedoColor = new Color(0.02f, 0.04f, 0.07f, 0.92f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, Roughness = 0.1f,
            EmissionEnabled = true, Emission = new Color(0.05f, 0.12f, 0.2f) };
        var body = new StandardMaterial3D { AlbedoColor = new Color(0.85f, 0.88f, 0.91f), Metallic = 0.3f,
            Roughness = 0.35f };
        // The text stands just proud of the glass.
        node.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1.06f, 0.56f, 0.05f) },
            MaterialOverride = body, Position = new Vector3(0, 0, -0.03f) });
        node.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(1f, 0.5f, 0.01f) },
            MaterialOverride = screen, Position = new Vector3(0, 0, 0) });
        var label = new Label3D
        {
            Text = "DAMAGE CONTROL", FontSize = 22, PixelSize = 0.00085f,
            Position = new Vector3(-0.47f, 0.23f, 0.012f), Modulate = UiTheme.Text,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Width = 560,
            AutowrapMode = TextServer.AutowrapMode.Off, Shaded = false, Name = "DcText",
        };
        node.AddChild(label);
        return label;
    }

    // === Applying server state ===

    private void UpdateRooms(ClientShip s, bool live, float dt)
    {
        // When not live, each room reads as default, so every effect below switches off.
        foreach (var (slot, fx) in _rooms)
        {
            var room = live ? D.Room(slot) : default;
            bool fire = (room.Flags & RoomDamageFlags.Fire) != 0;
            fx.Fire.Emitting = fire;
            fx.Fire.SpeedScale = 0.6f + room.Fire;
            // Fire 0.5 gives 1.1× speed and 1.0× scale; fire 0 gives 0.6× for both.
            fx.Fire.Scale = Vector3.One * (0.6f + 0.8f * room.Fire);
            fx.Smoke.Emitting = (room.Flags & RoomDamageFlags.Smoke) != 0;
            // Glow energy is 2 + 3 × fire, times a product of two sines that keeps the result
            // between 0.7 and 1.0 of that value.
            fx.Glow.Visible = fire;
            // The glow flickers while the fire burns.
            fx.Glow.LightEnergy = fire ? (2f + 3f * room.Fire) * (0.85f + 0.15f
                * Mathf.Sin((float)_time * 23f) * Mathf.Sin((float)_time * 7.3f)) : 0;
            // Alarm and crackle are per compartment, so the damaged section announces itself.
            bool alarm = (room.Flags & (RoomDamageFlags.Fire | RoomDamageFlags.Breach
                | RoomDamageFlags.Alarm)) != 0;
            Toggle(fx.Alarm, alarm);
            Toggle(fx.Crackle, fire);

            // The light mode comes from the room flags and from whether the ship has any battery
            // capacity.
            var mode = live ? DamageControl.Light(room.Flags, s.Stats.BatteryCapacity > 0f)
                : RoomLight.Normal;
            bool emergency = mode is RoomLight.Emergency or RoomLight.CombatAlert;
            fx.Beacon!.Visible = emergency;
            if (emergency)
            {
                // The pulse ranges from 0.1 to 1.0; the slot offsets its phase so rooms do not
                // pulse together.
                float pulse = 0.55f + 0.45f * Mathf.Sin((float)_time * 4f + slot);
                fx.Beacon.LightColor = mode == RoomLight.Emergency ? EmergencyLight : CombatLight;
                fx.Beacon.LightEnergy = (mode == RoomLight.Emergency ? 2.2f : 0.8f) * pulse
                    * ((room.Flags & RoomDamageFlags.LightsFlicker) != 0 ? Flicker(slot) : 1f);
            }
        }
    }

    private static void Toggle(AudioStreamPlayer3D a, bool on)
    {
        // A player whose stream failed to load is left silent.
        if (a.Stream == null) return;
        if (on && !a.Playing) a.Play();
        else if (!on && a.Playing) a.Stop();
    }

    /// <summary>This client's declared state for a component, falling back to the last
    /// health it saw.</summary>
    public (ComponentFlags Flags, float Fraction) ComponentState(ClientShip s, int slot)
    {
        // Live data wins. Otherwise the result is health over maximum (30 of 120 gives 0.25), 0
        // for a destroyed module, and 0 with no flags for an unknown slot.
        if (D.Ship == s.Id && D.Components.TryGetValue(slot, out var c)) return c;
        if (s.Modules.TryGetValue(slot, out var h) && s.Grid.Modules.TryGetValue(slot, out var m))
            return (ComponentFlags.None, h.status == ModuleStatus.Destroyed ? 0f : h.hp / m.Definition.MaxHp);
        return (ComponentFlags.None, 0);
    }

    private void UpdatePoints(ClientShip s, bool live)
    {
        foreach (var (slot, fx) in _points)
        {
            var (flags, frac) = ComponentState(s, slot);
            // The room of the slot's service point, or -1 when the layout has none.
            int room = Layout!.PointOf.TryGetValue(slot, out var pi) ? Layout.Points[pi].RoomSlot : -1;
            bool onFire = live && (D.Room(room).Flags & RoomDamageFlags.Fire) != 0;
            // Red means the room is on fire, the component has an electrical or coolant fault, or it is below
            // 50%. Amber means below 75% or any other flag. Otherwise it is green. For example,
            // 0.6 with no flags shows amber.
            Color color = onFire || (flags & (ComponentFlags.Destroyed | ComponentFlags.Vented)) != 0
                || frac < 0.5f ? UiTheme.Red
                : frac < 0.75f || flags != ComponentFlags.None ? UiTheme.Amber : UiTheme.Green;
            // Red blinks, darkening by 60% while sin(9t) is negative, a cycle of about 0.7 s.
            if (color == UiTheme.Red && Mathf.Sin((float)_time * 9f) < 0) color = color.Darkened(0.6f);
            fx.Strip.AlbedoColor = color;
            fx.Strip.Emission = color;
            fx.Sparks.Emitting = (flags & (ComponentFlags.Sparking | ComponentFlags.Destroyed)) != 0;
            fx.Vapor.Emitting = (flags & ComponentFlags.Vented) != 0;
            string name = s.Grid.Modules[slot].Definition.Name;
            fx.Label.Text = $"{name}  {frac * 100:0}%";
            // The label takes the status colour blended halfway toward the normal text colour.
            fx.Label.Modulate = color.Lerp(UiTheme.Text, 0.5f);
        }
    }

    /// <summary>What the compartment's battery is feeding right now.</summary>
    public RoomLight LightOf(ClientShip s, int room)
        => D.Ship == s.Id ? DamageControl.Light(D.Room(room).Flags, s.Stats.BatteryCapacity > 0f)
            : RoomLight.Normal;

    /// <summary>
    /// Retints the ship node's own visible omni lights named CeilingLight* or Emergency*, matching
    /// each light to the room it sits in.
    /// </summary>
    private void UpdateLights(ClientShip s, bool live)
    {
        if (_ship == null) return;
        // The ship's ceiling and emergency lamps follow their compartment's declared light mode.
        foreach (Node child in _ship.GetChildren())
        {
            if (child is not OmniLight3D l || !l.Visible) continue;
            string name = child.Name.ToString();
            bool lamp = name.StartsWith("CeilingLight", StringComparison.Ordinal);
            bool alarm = name.StartsWith("Emergency", StringComparison.Ordinal);
            if (!lamp && !alarm) continue;
            // The lamp's starting energy is saved in metadata the first time it is seen, so each
            // frame scales from that value instead of compounding.
            if (!l.HasMeta("dc_energy")) l.SetMeta("dc_energy", l.LightEnergy);
            float baseEnergy = (float)l.GetMeta("dc_energy");
            // Ceiling lamps are sampled 1 m below their position to pick their room; lamps outside
            // any module get slot -1.
            var cell = InteriorGrid.CellOf(l.Position - new Vector3(0, lamp ? 1f : 0f, 0));
            int slot = s.Grid.TryGetSlotAt(cell, out int sl) ? sl : -1;
            var light = live ? LightOf(s, slot) : RoomLight.Normal;
            var dr = live ? D.Room(slot) : default;
            float flutter = (dr.Flags & RoomDamageFlags.LightsFlicker) != 0 ? Flicker(slot) : 1f;
            if (lamp)
            {
                (Color tint, float scale) = light switch
                {
                    RoomLight.CombatAlert => (CombatLight, 0.8f),
                    RoomLight.Emergency => (EmergencyLight, 0.7f * flutter),
                    RoomLight.PowerOffTask => (NormalLight, 0.03f),
                    _ => (NormalLight, 1f),
                };
                l.LightColor = tint;
                // Smoke dims ceiling lamps by up to 35%: smoke 1 leaves 0.65 of the mode's energy.
                l.LightEnergy = baseEnergy * scale * (1f - 0.35f * dr.Smoke);
            }
            else
            {
                l.LightColor = EmergencyLight;
                // Emergency lamps triple in energy, with flutter, under emergency or combat alert,
                // and otherwise return to their saved energy.
                l.LightEnergy = baseEnergy * (light is RoomLight.Emergency or RoomLight.CombatAlert
                    ? 3f * flutter : 1f);
            }
        }
    }

    /// <summary>Dying-circuit flutter factor for a compartment, [0.15, 1].</summary>
    private float Flicker(int room)
    {
        // Three sines weighted 0.5, 0.3 and 0.2 keep g within [-1, 1]; the room term offsets each
        // room's phase.
        double ph = _time * 13.0 + room * 1.7;
        double g = Math.Sin(ph) * 0.5 + Math.Sin(ph * 2.71 + 1.3) * 0.3
            + Math.Sin(ph * 7.9 + 0.4) * 0.2; // [-1, 1]
        // Above 0.55 the light drops to 0.15; otherwise the factor is 0.75 + 0.25g, so g 0.2 gives
        // 0.8.
        return g > 0.55 ? 0.15f : 0.75f + 0.25f * (float)g;
    }

    private void UpdateScreens(ClientShip s, bool live)
    {
        // Builds one text and writes it to every screen.
        if (_screens.Count == 0) return;
        var lines = new List<string>();
        lines.Add($"DAMAGE CONTROL   suppression ×{(live ? D.SuppressionCharges : 0)}");
        bool noPower = false, gravityOff = false;
        if (live && Layout!.Rooms.Count > 0)
        {
            // Ship-wide lines appear only when every room has the flag; the per-room 0-G and
            // no-power tags are then left out.
            noPower = Layout.Rooms.All(rm => (D.Room(rm).Flags & RoomDamageFlags.LightsFlicker) != 0);
            gravityOff = Layout.Rooms.All(rm => (D.Room(rm).Flags & RoomDamageFlags.ZeroGravityFail) != 0);
            if (noPower || gravityOff) lines.Add("SHIP: " + (noPower ? "NO POWER (battery lights)" : "")
                + (noPower && gravityOff ? " · " : "") + (gravityOff ? "GRAVITY OFF" : ""));
        }
        foreach (int slot in Layout!.Rooms)
        {
            var room = live ? D.Room(slot) : default;
            var bits = new List<string>();
            if ((room.Flags & RoomDamageFlags.Fire) != 0) bits.Add($"FIRE {room.Fire * 100:0}%");
            // Smoke is listed only when there is no fire entry.
            if ((room.Flags & RoomDamageFlags.Smoke) != 0 && (room.Flags & RoomDamageFlags.Fire) == 0)
                bits.Add("smoke");
            if ((room.Flags & RoomDamageFlags.ElectricalArc) != 0) bits.Add("ELEC");
            if ((room.Flags & RoomDamageFlags.CoolantSpray) != 0) bits.Add("COOLANT");
            if ((room.Flags & RoomDamageFlags.Sparking) != 0) bits.Add("sparks");
            if ((room.Flags & RoomDamageFlags.Vented) != 0) bits.Add("VENTED");
            // Pressure is a fraction shown as kPa: 0.4 reads as 40 kPa.
            if ((room.Flags & RoomDamageFlags.Breach) != 0)
                bits.Add($"BREACH {room.Pressure * 101:0} kPa");
            if ((room.Flags & RoomDamageFlags.Suppressed) != 0) bits.Add("SEALED");
            if ((room.Flags & RoomDamageFlags.ZeroGravityFail) != 0 && !gravityOff) bits.Add("0-G");
            if ((room.Flags & RoomDamageFlags.LightsFlicker) != 0 && !noPower) bits.Add("no power");
            // Oxygen is shown once it drops below 90%.
            if (live && room.O2 < 0.9f) bits.Add($"O2 {room.O2 * 100:0}%");
            // The room name is padded to 18 columns; ▲ marks rooms with any fire value.
            if (bits.Count > 0) lines.Add($"{(room.Fire > 0 ? "▲" : "·")} {s.Grid.Modules[slot].Definition.Name,-18} {string.Join("  ", bits)}");
        }
        // Worst components
        var comps = _points.Keys.Select(sl => (Slot: sl, Info: ComponentState(s, sl)))
            .Where(x => x.Info.Fraction < 0.75f || x.Info.Flags != ComponentFlags.None)
            .OrderBy(x => x.Info.Fraction).Take(6).ToList();
        // Lists up to six components that are below 75% or flagged, lowest fraction first.
        if (comps.Count > 0)
        {
            lines.Add("COMPONENTS");
            lines.AddRange(comps.Select(x => $"  {s.Grid.Modules[x.Slot].Definition.Name,-18} {x.Info.Fraction * 100:0}%"
                + (x.Info.Flags != ComponentFlags.None ? "  " + x.Info.Flags.ToString().ToUpperInvariant() : "")));
        }
        // A lone header line means no room or component was flagged.
        if (lines.Count == 1) lines.Add("all compartments nominal");
        if (live) lines.AddRange(PowerScreenLines());
        // Only the first 14 lines are kept.
        string text = string.Join('\n', lines.Take(14));
        // Screens turn reddish while any room has fire or a breach.
        bool alarm = live && D.Rooms.Values.Any(r => (r.Flags & (RoomDamageFlags.Fire
            | RoomDamageFlags.Breach)) != 0);
        foreach (var label in _screens)
        {
            label.Text = text;
            label.Modulate = alarm ? new Color(1f, 0.55f, 0.45f) : UiTheme.Text;
        }
    }

    // === The tools ===

    public (InteriorToolKind Kind, int Stable, string Label)? Active { get; private set; }
    /// <summary>
    /// LocalHold counts the seconds the current target has been held; Active above holds the
    /// current tool, slot and prompt.
    /// </summary>
    public float LocalHold { get; private set; }
    /// <summary>
    /// Countdown to the next repeated tool action, sent every 0.2 s.
    /// </summary>
    private double _sendT;
    /// <summary>
    /// Seconds suppression has been held; its action goes out once, at 1 s.
    /// </summary>
    private double _suppressHold;
    private double _time;
    private float _screenT;
    /// <summary>
    /// When set, UpdateTool behaves as though the use key is held; the screenshot scripts use this.
    /// </summary>
    public bool ForceHold;

    /// <summary>
    /// Returns null unless walking on our ship while the damage state covers it. Priority order:
    /// suppression near an engineering console, then extinguishing, breach sealing, spare swaps and
    /// finally repair.
    /// </summary>
    public (InteriorToolKind, int, string)? Context()
    {
        if (OwnShip is not { } s || Layout == null || !Walking || D.Ship != s.Id) return null;
        // Near an engineering console a fire can be suppressed from afar; otherwise the
        // extinguisher needs reach.
        var hands = C.MyCrew.LocalPos + new Vector3(0, 1.2f, 0);
        var burning = D.Rooms.Where(kv => (kv.Value.Flags & RoomDamageFlags.Fire) != 0)
            .OrderByDescending(kv => kv.Value.Fire).ToList();
        // Suppression targets the hottest burning room and needs the hands within 2 m of any
        // engineering point.
        if (burning.Count > 0 && Layout.EngineeringPoints.Any(e => V(e.Position).DistanceTo(hands) <= 2f))
        {
            int slot = burning[0].Key;
            return (InteriorToolKind.Suppress, slot,
                $"Hold [E] 1 s: fire suppression in {s.Grid.Modules[slot].Definition.Name} " +
                $"(vents the room, {D.SuppressionCharges} charges)");
        }
        // Extinguishing takes the hottest room whose cells are within 3.2 m of the hands.
        foreach (var (slot, room) in burning)
            if (NearRoom(s, slot, hands, reach: 3.2f))
                return (InteriorToolKind.Extinguish, slot,
                    $"Hold [E]: extinguish {s.Grid.Modules[slot].Definition.Name}");
        if (SealOrSwapContext(s, hands, afterRepair: false) is { } duct) return duct;
        if (SealOrSwapContext(s, hands, afterRepair: true) is { } swap) return swap;
        // Service point to repair: nearest damaged one within reach.
        ServicePoint? best = null;
        float bestD = 2f;
        foreach (var p in Layout.Points.Where(p => p.Kind != ServiceKind.DamageControl))
        {
            float d = V(p.Position).DistanceTo(hands);
            var (flags, frac) = ComponentState(s, p.Slot);
            // Skips points no nearer than the best so far (starting at 2 m), components at 0.895
            // or more with no flags, and components at 0 or below. Example: a point 1.5 m away at
            // 0.6 wins over one 1.8 m away.
            if (d >= bestD || (frac >= 0.895f && flags == ComponentFlags.None) || frac <= 0) continue;
            bestD = d;
            best = p;
        }
        if (best is { } sp)
            return (InteriorToolKind.Repair, sp.Slot,
                $"Hold [E]: repair {s.Grid.Modules[sp.Slot].Definition.Name} (multitool)");
        return null;
    }

    private static bool NearRoom(ClientShip s, int room, Vector3 local, float reach)
    {
        if (!s.Grid.Modules.TryGetValue(room, out var m)) return false;
        foreach (var c in m.Cells)
        {
            // Each cell is a 2.5 m box; clamping the position into it gives the box's nearest
            // point, so the distance is 0 inside.
            var box = new Aabb(ShipGeometry.V(c) * 2.5f, Vector3.One * 2.5f);
            if (local.Clamp(box.Position, box.End).DistanceTo(local) <= reach) return true;
        }
        return false;
    }

    private void UpdateTool(ClientShip s, double delta)
    {
        // Context is evaluated only while walking and holding the tool.
        var wanted = Walking && (ForceHold || Input.IsActionPressed(UseAction)) ? Context() : null;
        if (wanted is not var (kind, slot, _))
        {
            Active = null;
            LocalHold = 0;
            _suppressHold = 0;
            if (_spray != null) _spray.Emitting = false;
            if (_toolAudio is { Playing: true }) _toolAudio?.Stop();
            return;
        }
        // A new tool or target restarts both hold timers and the tool sound; the extinguisher
        // sound is used only for extinguishing.
        if (Active is not var (oldKind, oldSlot, _) || oldKind != kind || oldSlot != slot)
        {
            LocalHold = 0;
            _suppressHold = 0;
            if (_toolAudio != null)
            {
                _toolAudio.Stream = AudioCatalog.Sfx(kind == InteriorToolKind.Extinguish
                    ? "fire_extinguish" : "repair_tool");
                _toolAudio.Play();
            }
        }
        Active = wanted;
        LocalHold += (float)delta;
        if (kind == InteriorToolKind.Suppress)
        {
            _suppressHold += delta;
            // Sends once as the hold crosses 1 s. With 16 ms frames, going from 0.992 to 1.008
            // triggers it and later frames do not.
            if (_suppressHold >= 1 && _suppressHold - delta < 1)
                C.SendAction(ActionKind.InteriorTool, (byte)kind, slot);
        }
        else
        {
            // Other tools resend every 0.2 s while held; the countdown is not reset when the
            // target changes.
            _sendT -= delta;
            if (_sendT <= 0)
            {
                _sendT = 0.2;
                C.SendAction(ActionKind.InteriorTool, (byte)kind, slot);
            }
        }
        // Local spray particle, held in front of the camera.
        if (_spray != null)
        {
            _spray.Emitting = kind == InteriorToolKind.Extinguish;
            if (_spray.Emitting && _ship != null)
            {
                // The spray sits under the ship's root, so the camera transform is taken into
                // ship-local space. The offset is 0.25 m right, 0.35 m down and 0.5 m ahead along
                // -Z.
                var t = _ship.GlobalTransform.AffineInverse() * Session.Cam.GlobalTransform;
                _spray.Transform = new Transform3D(t.Basis,
                    t.Origin + t.Basis * new Vector3(0.25f, -0.35f, -0.5f));
            }
        }
    }

    // === Marker ===

    /// <summary>The nearest burning or damaged service point, with its label and marker
    /// colour. Null when there is none.</summary>
    public (ServicePoint Point, string Label, Color Color)? MarkerTarget()
    {
        // Distance is measured from the feet, not the hands, to points whose room is on fire, that
        // carry any flag, or that are below 75%. The marker is red for fire or flags and amber for
        // low health only.
        if (OwnShip is not { } s || Layout == null || !Walking) return null;
        var feet = C.MyCrew.LocalPos;
        (ServicePoint Point, string Label, Color Color)? best = null;
        float bestD = float.MaxValue;
        foreach (var p in Layout.Points.Where(p => p.Kind != ServiceKind.DamageControl))
        {
            var (flags, frac) = ComponentState(s, p.Slot);
            bool fire = D.Ship == s.Id
                && (D.Room(p.RoomSlot).Flags & RoomDamageFlags.Fire) != 0;
            if (!(fire || flags != ComponentFlags.None || frac < 0.75f)) continue;
            float d = V(p.Position).DistanceTo(feet);
            if (d >= bestD) continue;
            bestD = d;
            string module = s.Grid.Modules[p.Slot].Definition.Name;
            best = (p, fire ? $"FIRE · {module} {d:0} m"
                : $"{module} {frac * 100:0}% · {d:0} m",
                fire || flags != ComponentFlags.None ? UiTheme.Red : UiTheme.Amber);
        }
        return best;
    }

    /// <summary>World position of a ship-local point.</summary>
    public Vector3 ShipToWorld(Vector3 local)
        => _ship is { } node ? node.GlobalTransform * local : local;
}
