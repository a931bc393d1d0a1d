/*
 * Adds hull-breach effects, hidden bulkhead panels, power-priority hotkeys, the engineering-screen
 * power rows, the seal and swap tool contexts and two scripted screenshot runs to the interior
 * damage view. BuildBulkheads runs from EnsureLayout on each rebuild, registering the hotkeys and
 * resetting breach and bulkhead state. UpdateBreachesAndPower runs every frame from _Process: it
 * creates vent, hiss and hole nodes when a room becomes breached and frees them when it clears.
 * Context calls SealOrSwapContext twice, first for breaches and then for spare-part swaps.
 * DriveShots and DriveShots2 are frame-driven state machines that act only when their command-line
 * argument is set; each walks the crew, holds the tool through ForceHold, saves screenshots and
 * quits.
 */
using System.IO;
using Brarato.Core;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Game.Sim;
using Godot;
using Brarato.Game.Common;
using Brarato.Core.Items;
using Brarato.Game.Common.Net;
using Brarato.Game.Server;

using Brarato.Game.Client.Raid.Interior;
using Brarato.Game.Client.UI;

namespace Brarato.Game.Client.Raid.Interior;

/// <summary>Breach and power presentation for the interior damage view: hull breaches with
/// decompression particles, bulkhead panels, the engineering screen's power rows, the
/// seal and swap contexts and the screenshot scenarios.</summary>
public partial class InteriorDamageView
{
    // Breach and bulkhead FX state.
    private readonly Dictionary<int, (CpuParticles3D Venting, AudioStreamPlayer3D Rush)> _breaches = new();
    /// <summary>
    /// One entry per passage: the hidden panel node and the two cells the passage joins.
    /// </summary>
    private readonly List<(Node3D Door, Int3 A, Int3 B)> _bulkheads = new();
    /// <summary>
    /// The interior grid whose gravity and drift callbacks were last handed to CrewGravity. It is
    /// compared by reference, so registration repeats only when the ship's interior object changes.
    /// </summary>
    private InteriorGrid? _gravityGrid;

    /// <summary>
    /// The four arrays are parallel. Index i pairs an input action with a display name and a
    /// default key, and the same index is cast to PowerGroup when a hotkey fires.
    /// </summary>
    public static readonly string[] PowerActions =
        { "dc_power_weapons", "dc_power_shields", "dc_power_engines", "dc_power_life" };
    public static readonly string[] PowerNames = { "Weapons", "Shields", "Engines", "Life support" };
    private static readonly Key[] PowerKeys = { Key.F5, Key.F6, Key.F7, Key.F8 };

    /// <summary>Registers the power hotkeys the first time a view is built: F5 to F8, in PowerActions
    /// order. An action the player already has (rebound or loaded) is left as it is.</summary>
    private static void EnsurePowerActions()
    {
        for (int i = 0; i < PowerActions.Length; i++)
        {
            // Existing actions are skipped, so the repeated calls (one per layout rebuild) never
            // add duplicate key events.
            if (InputMap.HasAction(PowerActions[i])) continue;
            InputMap.AddAction(PowerActions[i]);
            InputMap.ActionAddEvent(PowerActions[i], new InputEventKey { PhysicalKeycode = PowerKeys[i] });
        }
    }

    /// <summary>
    /// Resets per-build breach and bulkhead state, then places one hidden door panel under the new
    /// root for each inter-module passage. It must run after _root exists, because every panel is
    /// added to it.
    /// </summary>
    private void BuildBulkheads(ClientShip s)
    {
        EnsurePowerActions();
        // The old vent and hiss nodes were children of the previous root, which Clear already
        // queued for freeing, so only the references are dropped here.
        _breaches.Clear();
        _bulkheads.Clear();
        // Bulkheads: a door panel across every passage between modules.
        var passageMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.75f, 0.12f, 0.1f, 0.85f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            EmissionEnabled = true, Emission = new Color(1f, 0.15f, 0.1f), EmissionEnergyMultiplier = 0.8f,
            Metallic = 0.5f, Roughness = 0.4f,
        };
        // The slot lookup returns -1 for cells that belong to no module, and InteriorPassages.Of
        // receives that as the cell owner.
        foreach (var p in InteriorPassages.Of(s.Interior, c =>
            s.Grid.TryGetSlotAt(c, out int sl) ? sl : -1))
        {
            // The panel is 1.3 m wide, 2.15 m tall and 8 cm thick, centred 1.2 m above the passage
            // floor point, and is created hidden.
            var door = new MeshInstance3D
            {
                Name = "Bulkhead", Mesh = new BoxMesh { Size = new Vector3(1.3f, 2.15f, 0.08f) },
                MaterialOverride = passageMat, Visible = false,
                // Panel faces along the passage normal, standing on the shared face.
                Transform = new Transform3D(Basis.LookingAt(p.Normal, Vector3.Up),
                    p.Floor + new Vector3(0, 1.2f, 0))
            };
            _root!.AddChild(door);
            _bulkheads.Add((door, p.A, p.B));
        }
    }

    /// <summary>
    /// Runs every frame. It refreshes the crew gravity callbacks when the interior changes, keeps
    /// one vent per breached room in step with server state, keeps bulkheads hidden and turns power
    /// hotkeys into priority actions.
    /// </summary>
    private void UpdateBreachesAndPower(ClientShip s, bool live, float dt)
    {
        if (_root == null) return;
        // Gravity off in a room: float the crew up off the deck; a breach pulls them along.
        if (!ReferenceEquals(_gravityGrid, s.Interior))
        {
            _gravityGrid = s.Interior;
            // Gravity scale per crew position, with the room taken from the cell 0.3 m above the
            // feet. The scale is 0 when that room reports ZeroGravityFail on the ship the damage
            // state covers, otherwise 1.
            CrewGravity.Register(s.Interior, feet =>
                D.Ship == s.Id && s.Grid.TryGetSlotAt(InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0)), out int sl)
                && (D.Room(sl).Flags & RoomDamageFlags.ZeroGravityFail) != 0 ? 0f : 1f);
            // Drift is zero unless the damage state covers this ship, the crew stands in a module,
            // and that room has both a positive Breach value and the Breach flag. In that case
            // BreachDrift.Of computes the pull from breach size, pressure and breach point.
            CrewGravity.RegisterDrift(s.Interior, feet =>
                D.Ship != s.Id || !s.Grid.TryGetSlotAt(InteriorGrid.CellOf(feet + new Vector3(0, 0.3f, 0)), out int sl)
                || D.Room(sl) is not { Breach: > 0f } rd || (rd.Flags & RoomDamageFlags.Breach) == 0 ? Vector3.Zero
                : BreachDrift.Of(rd.Breach, rd.Pressure, rd.BreachPoint, feet));
        }
        // Breach vents: escaping atmosphere and hiss.
        foreach (var roomSlot in Layout!.Rooms)
        {
            // When not live, the default room value carries no flags, so every existing vent is
            // removed by the branch below.
            var r = live ? D.Room(roomSlot) : default;
            bool breached = r.Breach > 0 && (r.Flags & RoomDamageFlags.Breach) != 0;
            if (breached && !_breaches.ContainsKey(roomSlot))
            {
                // Created once per breach: 48 pale particles emitted from a 1.2 m sphere set 1.6 m
                // back along the breach face normal from the breach point.
                var vent = Particles(48, new Color(0.85f, 0.9f, 1f, 0.45f), 0.3f, 0.7f);
                var normal = ShipGeometry.V(r.BreachFace.ToInt3().ToVector3());
                // Near-vertical normals (|Y| > 0.9) use Forward as the up reference, so LookingAt
                // is never given an up vector parallel to the look direction.
                vent.Transform = new Transform3D(Basis.LookingAt(normal,
                    Mathf.Abs(normal.Y) > 0.9f ? Vector3.Forward : Vector3.Up), r.BreachPoint - normal * 1.6f);
                vent.Direction = Vector3.Forward;
                vent.Spread = 35;
                vent.InitialVelocityMin = 3;
                vent.InitialVelocityMax = 7;
                vent.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
                vent.EmissionSphereRadius = 1.2f;
                vent.Emitting = true;
                _root.AddChild(vent);
                // Whistling decompression: one hole, one hiss.
                var rush = Loop("decompression_loop", -2f, 14);
                // The hiss loop sits at the breach point and is audible to 14 m at -2 dB.
                rush.Position = r.BreachPoint;
                _root.AddChild(rush);
                // Loop can return a player with no stream, so playback is skipped in that case.
                if (rush.Stream != null) rush.Play();
                // The breached panel itself: a dark hole through the hull with a glowing rim.
                var hole = new MeshInstance3D
                {
                    Mesh = new CylinderMesh { TopRadius = 0.3f + 0.25f * r.Breach,
                        BottomRadius = 0.3f + 0.25f * r.Breach, Height = 0.04f, RadialSegments = 9 },
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.005f, 0.005f, 0.01f), ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    },
                    Transform = new Transform3D(Basis.LookingAt(normal,
                        Mathf.Abs(normal.Y) > 0.9f ? Vector3.Forward : Vector3.Up) * Basis.FromEuler(
                            new Vector3(Mathf.Pi / 2, 0, 0)), r.BreachPoint - normal * 0.06f),
                };
                // The hole is parented to the hiss player, which already sits at the breach point.
                // Its origin is therefore reset to a local offset 6 cm back along the normal,
                // keeping the basis from the initializer.
                hole.Transform = new Transform3D(hole.Transform.Basis, -(normal * 0.06f));
                rush.AddChild(hole);
                // Hole and rim radii are fixed at creation from the Breach value at that moment.
                // Breach 1 gives a 0.55 m hole and a rim from 0.53 m to 0.61 m.
                hole.AddChild(new MeshInstance3D { Mesh = new TorusMesh
                    { InnerRadius = 0.28f + 0.25f * r.Breach, OuterRadius = 0.36f + 0.25f * r.Breach,
                        Rings = 9, RingSegments = 6 },
                    MaterialOverride = new StandardMaterial3D
                    { AlbedoColor = new Color(0.25f, 0.1f, 0.05f), EmissionEnabled = true,
                        Emission = new Color(1f, 0.4f, 0.1f), EmissionEnergyMultiplier = 1.4f,
                        Roughness = 0.8f } });
                // Only the vent and the hiss are tracked; the hole and rim are children of the
                // hiss and are freed with it.
                _breaches[roomSlot] = (vent, rush);
            }
            else if ((!breached || !live) && _breaches.Remove(roomSlot, out var dead))
            {
                dead.Venting.QueueFree();
                dead.Rush.QueueFree();
            }
            else if (breached && _breaches.TryGetValue(roomSlot, out var live2))
            {
                // Pressure scales the vent's playback speed: pressure 1 gives 1.3×, an emptied
                // room 0.3×.
                live2.Venting.SpeedScale = 0.3f + r.Pressure; // blowdown
            }
        }
        // Bulkhead panels stay hidden.
        foreach (var (door, a, b) in _bulkheads)
        {
            s.Grid.TryGetSlotAt(a, out _);
            s.Grid.TryGetSlotAt(b, out _);
            door.Visible = false;
        }
        // Power-priority hotkeys at a live engineering sub-console.
        if (Walking && live && NearEngineering())
        {
            // Works only while walking, live, and within 2 m of an engineering point. Each press
            // cycles that group's priority through 0 to 3 and sends it: 2 becomes 3, and 3 wraps
            // to 0.
            for (int i = 0; i < PowerActions.Length; i++)
                if (Input.IsActionJustPressed(PowerActions[i]))
                    SetPowerPriority((PowerGroup)(byte)i, (D.PowerPriority[i] + 1) % 4);
        }
    }

    /// <summary>
    /// Measures from 1.2 m above the crew's feet, the same hand height Context uses, to each
    /// engineering point; true when any is within 2 m.
    /// </summary>
    public bool NearEngineering()
        => Layout != null && Layout.EngineeringPoints.Any(
            e => V(e.Position).DistanceTo(C.MyCrew.LocalPos + new Vector3(0, 1.2f, 0)) <= 2f);

    /// <summary>
    /// The group travels as the integer argument, and the priority in the X component of the vector
    /// argument.
    /// </summary>
    public void SetPowerPriority(PowerGroup g, int priority)
        => C.SendAction(ActionKind.InteriorTool, (byte)InteriorToolKind.Power, (int)g,
            new Vector3(priority, 0, 0));

    // === Contexts: breach seal, swap ===

    private (InteriorToolKind, int, string)? SealOrSwapContext(ClientShip s, Vector3 hands, bool afterRepair)
    {
        // Before repairs, only breaches within 2.4 m of the hands count, and the first one in
        // D.Rooms order is returned rather than the nearest. After repairs, spare-part swaps are
        // looked for instead.
        if (!afterRepair)
        {
            // Breach first: sealing outranks a fire sharing the air.
            foreach (var (slot, room) in D.Rooms)
            {
                if (room.Breach <= 0 || room.BreachPoint.DistanceTo(hands) > 2.4f) continue;
                return (InteriorToolKind.Seal, slot,
                    $"Hold [E]: seal the breach in {s.Grid.Modules[slot].Definition.Name} " +
                    "(polymer / repair kit)");
            }
            return null;
        }
        // After repairs: a destroyed or damaged component with a spare in the cargo hold.
        var layout = new ServiceLayout(s.Grid, null, ServiceMarkers.Of); // all declared service points, live or not
        // Destroyed modules are absent from the view's own Layout, which is built from surviving
        // slots, so a separate layout is built here. Damage-control consoles are skipped.
        foreach (var p in layout.Points.Where(p => p.Kind != ServiceKind.DamageControl))
        {
            if (V(p.Position).DistanceTo(hands) > 2f) continue;
            var m = s.Grid.Modules[p.Slot].Definition;
            // A module with no health entry counts as destroyed. Loose means more than half a hit
            // point below maximum, for example 99.4 of 100.
            bool dead = !s.Modules.TryGetValue(p.Slot, out var h) || h.status == ModuleStatus.Destroyed;
            bool loose = !dead && h.hp < m.MaxHp - 0.5f;
            bool has = C.Cargo.GetValueOrDefault(m.ItemId) > 0;
            // Example: a module at 60 of 100, with its spare and repair materials in cargo, gets
            // no swap here, leaving it to the repair context in Context. Without materials, the
            // swap is offered.
            bool materials = DamageControl.PickMaterials(C.Cargo) != null;
            // A damaged component is only swapped when there are no repair materials.
            if (has && (dead || (loose && !materials)))
                return (InteriorToolKind.Swap, p.Slot,
                    $"Hold [E] 6 s: install a spare {m.Name} from the cargo hold");
        }
        return null;
    }

    // === Power screen rows ===

    private IEnumerable<string> PowerScreenLines()
    {
        // Header row: available power, then for each group the first three letters of its name,
        // its priority and its satisfaction. Weapons at priority 2 and 0.5 satisfaction reads "WEA
        // p2 50%".
        yield return $"POWER {D.PowerAvailable:0}  " + string.Join("  ",
            Enumerable.Range(0, 4).Select(i =>
                $"{PowerNames[i][0..3].ToUpperInvariant()} p{D.PowerPriority[i]} {D.PowerSatisfaction[i] * 100:0}%"));
        yield return "[1] weapons [2] shields [3] engines [4] life support";
    }

    // === Shot scenarios (--dev-interior-shots=<dir>) ===

    private double _shotT = -1;
    /// <summary>
    /// Current state of DriveShots. _shotT above stays -1 until the script's first active frame,
    /// then counts seconds.
    /// </summary>
    private int _shotStep;
    /// <summary>
    /// Path follower shared by both scripts, stepped at 2.4 m/s while walking.
    /// </summary>
    private InteriorWalker? _walker;
    /// <summary>
    /// Point that both scripts turn the camera toward each frame.
    /// </summary>
    private Vector3 _lookAt;
    /// <summary>
    /// Script time at which DriveShots takes its emergency-lighting shot.
    /// </summary>
    private double _emergencyAt;
    /// <summary>
    /// DriveShots2 clock, -1 until its first active frame.
    /// </summary>
    private double _s2T = -1;
    /// <summary>
    /// Deadline for the timed waits in DriveShots2.
    /// </summary>
    private double _s2Until;
    private int _s2Step;

    /// <summary>
    /// Output directory for the first script; null when the argument is absent, which disables the
    /// script.
    /// </summary>
    private string? ShotDir => Args.Get("--dev-interior-shots");
    /// <summary>
    /// At most one step of the switch fires per frame, when its guard holds, so steps wait on time,
    /// walking state or server-reported damage. Without a repair service point the script does
    /// nothing.
    /// </summary>
    private void DriveShots(double delta)
    {
        if (ShotDir is not { } dir || !C.Welcomed || OwnShip is not { } s || Layout == null) return;
        if (_shotT < 0) { _shotT = 0; Directory.CreateDirectory(dir); }
        _shotT += delta;
        // Targets the first repair point in layout order.
        var target = Layout.Points.Where(p => p.Kind == ServiceKind.Repair)
            .Select(p => (ServicePoint?)p).FirstOrDefault();
        if (target is not { } sp) return;
        // The room centre is lifted to 0.6 m above that room's storey floor, at 2.5 m per storey.
        var center = V(s.Grid.Modules[sp.Slot].CenterMeters(2.5f));
        center.Y = sp.RoomCell.Y * 2.5f + 0.6f;
        var outward = -ShipGeometry.V(sp.Facing.ToInt3().ToVector3());
        float floorY = sp.RoomCell.Y * 2.5f + 0.02f;
        // door is 0.45 m out from the point at floor level; panel is 0.6 m out, where the crew
        // stands to repair.
        var door = new Vector3(sp.Position.X, floorY, sp.Position.Z) + outward * 0.45f;
        var panel = new Vector3(sp.Position.X, floorY, sp.Position.Z) + outward * 0.6f;
        // Velocity is zeroed so normal movement does not fight the scripted position.
        if (_walker is { Done: false } && Walking)
        {
            C.MyCrew.LocalPos = _walker.Step(C.MyCrew.LocalPos, (float)delta * 2.4f);
            C.MyCrew.LocalVel = Vector3.Zero;
        }
        // Face the subject once walking: scripted shots can't wait for the mouse.
        if (Walking)
        {
            var d = _lookAt - (C.MyCrew.LocalPos + new Vector3(0, 1.6f, 0));
            // Yaw comes from the direction to the look target, with -Z as forward; pitch is
            // clamped to ±0.35 rad.
            Session.LookYaw = Mathf.Atan2(-d.X, -d.Z);
            Session.LookPitch = Mathf.Clamp(Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length()), -0.35f, 0.35f);
        }
        var room = D.Room(sp.RoomSlot);
        switch (_shotStep)
        {
            // Steps 0 and 1 press and then release leave_seat, at 1.5 s and 2.4 s.
            case 0 when _shotT > 1.5:
                Input.ParseInputEvent(new InputEventAction { Action = "leave_seat", Pressed = true, Strength = 1 });
                _shotStep++;
                break;
            case 1 when _shotT > 2.4:
                Input.ParseInputEvent(new InputEventAction { Action = "leave_seat", Pressed = false });
                _shotStep++;
                break;
            case 2 when Walking:
                // Walk the crew to the component room door.
                _walker = new InteriorWalker(s.Interior);
                bool planned = _walker.Plan(C.MyCrew.LocalPos, door);
                GD.Print("SHOTS walk to the component room door: " + (planned ? "planned" : "NO PATH"));
                // Aims 0.9 m above the room centre and 1.2 m to one side, perpendicular to the
                // outward direction.
                _lookAt = center + new Vector3(0, 0.9f, 0) + new Vector3(-outward.Z, 0, outward.X) * 1.2f;
                _shotStep++;
                break;
            // Waits until the walk is done and the room's fire exceeds 0.45. ForceHold then makes
            // UpdateTool behave as if E were held.
            case 3 when _walker!.Done && (room.Flags & RoomDamageFlags.Fire) != 0 && room.Fire > 0.45f:
                Shot(dir, "interior_fire");
                ForceHold = true;
                _shotStep++;
                break;
            // The time guard always holds by now, so the step simply waits for the Fire flag to
            // clear.
            case 4 when _shotT > 0 && (room.Flags & RoomDamageFlags.Fire) == 0:
                Shot(dir, "interior_extinguished");
                ForceHold = false;
                _walker!.Plan(C.MyCrew.LocalPos, panel);
                // Looks at the service point's effect node, or at the raw point if no node was
                // built.
                _lookAt = _points.TryGetValue(sp.Slot, out var fx)
                    ? fx.Root.Position + new Vector3(0, 0.1f, 0) : V(sp.Position);
                _shotStep++;
                break;
            case 5 when _walker!.Done:
                ForceHold = true;
                _shotStep++;
                break;
            // Shoots once the repair tool is active and past 40% progress.
            case 6 when D.OwnTool == InteriorToolKind.Repair && D.OwnProgress > 0.4f:
                Shot(dir, "interior_repair");
                _shotStep++;
                break;
            // Moves on when no tool is active, the component reaches 0.89, or 70 s have passed.
            case 7 when Active == null || D.Components.GetValueOrDefault(sp.Slot).Item2 >= 0.89f || _shotT > 70:
                ForceHold = false;
                _walker!.Plan(C.MyCrew.LocalPos, door);
                _lookAt = center + new Vector3(0, 0.9f, 0) + new Vector3(-outward.Z, 0, outward.X) * 1.2f;
                _shotStep++;
                break;
            // Waits for flickering lights in the room, then takes the shot 1.5 s later and quits
            // with code 0.
            case 8 when _walker!.Done && (room.Flags & RoomDamageFlags.LightsFlicker) != 0:
                _walker.Plan(C.MyCrew.LocalPos, door);
                _shotT = Math.Min(_shotT, 1e6);
                _shotStep++;
                _emergencyAt = _shotT + 1.5;
                break;
            case 9 when _shotT > _emergencyAt:
                Shot(dir, "interior_emergency");
                GD.Print("SHOTS done");
                GetTree().Quit(0);
                break;
        }
    }

    /// <summary>
    /// Saves the current viewport as dir/name.png. It then logs the time, camera direction, pitch,
    /// crew position and view mode, every room with any flag, and each room's light mode.
    /// </summary>
    private void Shot(string dir, string name)
    {
        string path = Path.Combine(dir, name + ".png");
        GetViewport().GetTexture().GetImage().SavePng(path);
        var s = OwnShip;
        string rooms = string.Join(" ", D.Rooms.Where(kv => kv.Value.Flags != RoomDamageFlags.None)
            .Select(kv => $"{kv.Key}:{kv.Value.Flags}/f{kv.Value.Fire:0.00}/o{kv.Value.O2:0.00}"));
        GD.Print($"SHOTS {name}: {path} t={_shotT:0.0} cam fwd {-Session.Cam.GlobalBasis.Z} pitch {Session.LookPitch:0.00} feet {C.MyCrew.LocalPos} mode={Session.Mode} rooms {rooms} light={(s == null ? "?" : string.Join(",", Layout!.Rooms.Select(rm => $"{rm}:{LightOf(s, rm)}")))}");
    }

    /// <summary>
    /// Same aim as in DriveShots, from an eye point 1.6 m above the feet, but with a wider ±0.5 rad
    /// pitch clamp.
    /// </summary>
    private void LookAtLocal(Vector3 target)
    {
        var d = target - (C.MyCrew.LocalPos + new Vector3(0, 1.6f, 0));
        Session.LookYaw = Mathf.Atan2(-d.X, -d.Z);
        Session.LookPitch = Mathf.Clamp(Mathf.Atan2(d.Y, new Vector2(d.X, d.Z).Length()), -0.5f, 0.5f);
    }

    /// <summary>
    /// Second script, enabled by --dev-interior-shots2. It follows the room next to the module with
    /// id cooler through breach, seal, swap, engineering power changes and zero gravity; without
    /// that module it does nothing.
    /// </summary>
    private void DriveShots2(double delta)
    {
        if (Args.Get("--dev-interior-shots2") is not { } dir || !C.Welcomed || OwnShip is not { } s || Layout == null) return;
        if (_s2T < 0) { _s2T = 0; Directory.CreateDirectory(dir); }
        _s2T += delta;
        var severing = s.Bp.Modules.FirstOrDefault(m => m.ModuleId == "cooler");
        if (severing == null) return;
        // The watched room is the module occupying the cell one step in +X from the cooler's first
        // cell, or -1 if that cell is empty.
        var c0 = s.Grid.Modules[severing.Slot].Cells[0];
        var corrode = c0 + new Int3(1, 0, 0);
        int exposed = s.Grid.TryGetSlotAt(corrode, out int e) ? e : -1;
        var room = D.Room(exposed);
        if (_walker is { Done: false } && Walking)
            C.MyCrew.LocalPos = _walker.Step(C.MyCrew.LocalPos, (float)delta * 2.4f);
        // Face the subject once walking: scripted shots can't wait for the mouse.
        if (Walking && _s2Step >= 2) LookAtLocal(_lookAt);
        switch (_s2Step)
        {
            case 0 when _s2T > 1.5:
                Input.ParseInputEvent(new InputEventAction { Action = "leave_seat", Pressed = true, Strength = 1 });
                _s2Step++;
                break;
            case 1 when _s2T > 2.4:
                Input.ParseInputEvent(new InputEventAction { Action = "leave_seat", Pressed = false });
                _s2Step++;
                break;
            case 2 when Walking:
                _walker = new InteriorWalker(s.Interior);
                // Walk target: 1 m in +X from that cell's floor position, 2 cm up.
                _walker.Plan(C.MyCrew.LocalPos, InteriorGrid.FloorPos(corrode) + new Vector3(1f, 0.02f, 0));
                _lookAt = InteriorGrid.CellCenter(c0) + new Vector3(0, -0.2f, 0);
                _s2Step++;
                break;
            // Once the breach appears, waits 1.5 s before the breach shot.
            case 3 when _walker!.Done && (room.Flags & RoomDamageFlags.Breach) != 0:
                _s2Until = _s2T + 1.5;
                _s2Step++;
                break;
            case 4 when _s2T > _s2Until:
                Shot(dir, "interior_breach");
                // Then walks to 1.3 m in +X of the breach point at the crew's current height,
                // faces the breach and holds the tool to seal it.
                _walker!.Plan(C.MyCrew.LocalPos, new Vector3(room.BreachPoint.X + 1.3f,
                    C.MyCrew.LocalPos.Y, room.BreachPoint.Z));
                _lookAt = room.BreachPoint;
                ForceHold = true;
                _s2Step++;
                break;
            case 5 when D.OwnTool == InteriorToolKind.Seal && D.OwnProgress > 0.45f:
                Shot(dir, "interior_seal");
                _s2Step++;
                break;
            // Once sealed, releases the tool for 1 s, which clears Active and the hold timer in
            // UpdateTool, then holds again for the swap.
            case 6 when (room.Flags & RoomDamageFlags.Breach) == 0:
                ForceHold = false;
                _s2Until = _s2T + 1.0;
                _s2Step++;
                break;
            case 7 when _s2T > _s2Until:
                ForceHold = true;
                _s2Step++;
                break;
            case 8 when D.OwnTool == InteriorToolKind.Swap && D.OwnProgress > 0.5f:
                Shot(dir, "interior_swap");
                _s2Step++;
                break;
            // Waits until the cooler's module has a health entry and is not destroyed.
            case 9 when s.Modules.TryGetValue(severing.Slot, out var mh) && mh.status != ModuleStatus.Destroyed:
                // Restored: walk back to the engineering console.
                ForceHold = false;
                var eng = Layout.EngineeringPoints.First();
                var f = ShipGeometry.V(eng.Facing.ToInt3().ToVector3());
                // Stands 0.85 m back along the first engineering point's facing and looks 0.62 m
                // above it.
                _walker!.Plan(C.MyCrew.LocalPos, V(eng.Position) - f * 0.85f);
                _lookAt = V(eng.Position) + new Vector3(0, 0.62f, 0);
                _s2Step++;
                break;
            case 10 when _walker!.Done:
                // Sets engines to priority 3 and weapons to 1 before the engineering shot.
                SetPowerPriority(PowerGroup.Engines, 3);
                SetPowerPriority(PowerGroup.Weapons, 1);
                _s2Until = _s2T + 1.5; _s2Step++;
                break;
            case 11 when _s2T > _s2Until:
                // Zeroing _screenT makes _Process refresh the damage-control screens on the next
                // frame; the shot follows 0.4 s later.
                _screenT = 0; _s2Until = _s2T + 0.4; _s2Step++;
                break;
            case 12 when _s2T > _s2Until:
                Shot(dir, "interior_engineering");
                _s2Step++;
                break;
            // Waits until the room at the crew's position reports zero gravity. It then looks 3 m
            // out along the console's facing from eye height and holds strafe_up for 1.2 s.
            case 13 when s.Grid.TryGetSlotAt(InteriorGrid.CellOf(C.MyCrew.LocalPos + new Vector3(0, 0.3f, 0)), out int zgRoom2) && (D.Room(zgRoom2).Flags & RoomDamageFlags.ZeroGravityFail) != 0:
                _lookAt = C.MyCrew.LocalPos + new Vector3(0, 1.6f, 0)
                    - ShipGeometry.V(Layout.EngineeringPoints.First().Facing.ToInt3().ToVector3()) * -3f;
                Input.ParseInputEvent(new InputEventAction { Action = "strafe_up", Pressed = true, Strength = 1 });
                _s2Until = _s2T + 1.2;
                _s2Step++;
                break;
            case 14 when _s2T > _s2Until:
                Input.ParseInputEvent(new InputEventAction { Action = "strafe_up", Pressed = false });
                Shot(dir, "interior_zero_g");
                // The deck value floors the height to its 2.5 m storey, so feet at 3.4 m report
                // deck 2.5.
                GD.Print($"SHOTS2 zero-g feet height {C.MyCrew.LocalPos.Y:0.00} m above deck {Mathf.Floor(C.MyCrew.LocalPos.Y / 2.5f) * 2.5f:0.0}");
                GD.Print("SHOTS2 done");
                GetTree().Quit(0);
                break;
        }
    }
}
