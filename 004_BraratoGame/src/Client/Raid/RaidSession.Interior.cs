/*
 * Turns stick input into pilot and on-foot controls, drives the camera's feel (FOV kick, shake,
 * speed dust and first-person arm bob), and builds and runs the walkable first-person interior of
 * the player's own ship. The interior works through a per-frame request flag: SetFirstPerson
 * raises _fpWanted and builds the shell, doors and light rig the first time for a ship.
 * EndFirstPersonFrame then either tears everything down, if nothing raised the flag since its last
 * run, or keeps it alive by rebuilding the shell, placing lights, hiding the hull near the eye and
 * animating doors. Doors live in two parallel lists, _doors and _doorLock, which are appended
 * together and cleared together so one index addresses both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Interior;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Client.InteriorLighting;
using Brarato.Game.Client.Raid.Interior;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Raid;

public partial class RaidSession : Node3D, IScreenFeedSource
{
    /// <summary>Maps the virtual-joystick cursor offset to a stick value with dead zone, outer radius and expo curve.</summary>
    public static Vector2 VjStick(Vector2 cursor)
    {
        // Worked example with a dead zone of 0.1, a max radius of 0.5 and an expo of 2: a cursor
        // of length 0.3 gives t = 0.5 and an output length of 0.25, pointing the same way as the
        // cursor.
        float len = cursor.Length();
        float dead = GameSettings.VjDeadzone;
        float max = GameSettings.VjMaxRadius;
        // The max <= dead check keeps the division below from using a zero or negative range.
        if (len <= dead || max <= dead)
            return Vector2.Zero;
        float t = Mathf.Clamp((len - dead) / (max - dead), 0f, 1f);
        return cursor / len * Mathf.Pow(t, GameSettings.VjExpo);
    }

    /// <summary>Gamepad stick with a fixed radial dead zone and the same expo curve as the virtual joystick.</summary>
    public static Vector2 PadStick(Vector2 raw)
    {
        // The length is capped at 1 so the remapped value never exceeds 1. For example, a length
        // of 0.575 maps to (0.575 - 0.15) / 0.85 = 0.5 before the expo is applied.
        float len = Mathf.Min(raw.Length(), 1f);
        if (len <= 0.15f)
            return Vector2.Zero;
        return raw.Normalized() * Mathf.Pow((len - 0.15f) / 0.85f, GameSettings.VjExpo);
    }

    /// <summary>
    /// Without the virtual joystick, Stick is not read from input here. It only drifts back toward
    /// zero at 0.35 per second, so a full deflection set elsewhere takes about 2.9 s to centre.
    /// Fine aim is forced off while a UI has focus.
    /// </summary>
    private Vector2 PilotStick(bool ui, float dt)
    {
        FineAim = !ui && Input.IsActionPressed("fine_aim");
        if (VirtualJoystick)
            Stick = VjStick(VjCursor);
        else
            Stick = Stick.MoveToward(Vector2.Zero, dt * 0.35f);
        return Stick * (FineAim ? GameSettings.FineAimScale : 1f);
    }

    /// <summary>On-foot arm pose source, created lazily under the camera.</summary>
    public FirstPersonArms FpArms { get; private set; }

    /// <summary>
    /// Creates the arms under the camera on first use, then picks a pose from the view mode.
    /// _fpWanted is read here and cleared by EndFirstPersonFrame, so this only sees requests made
    /// since that last ran. EVA shows arms even when first person was not requested.
    /// </summary>
    private void UpdateFpArms(float dt)
    {
        if (FpArms == null)
        {
            FpArms = new FirstPersonArms { Name = "FpArms" };
            Cam.AddChild(FpArms);
        }
        // Hidden is the fallback for every other mode, and for walking, station or pilot views
        // without a first-person request.
        var mode = FpArmsMode.Hidden;
        if (Mode == ViewMode.Walking && _fpWanted)
            mode = C.MyCrew.Climb > 0 ? FpArmsMode.Ladder : FpArmsMode.Walk;
        else if (Mode == ViewMode.Station && _fpWanted)
            mode = Station == CrewStation.Pilot || Station == CrewStation.Gunner ? FpArmsMode.SeatedWeapon : FpArmsMode.Seated;
        else if (Mode == ViewMode.Pilot && _fpWanted)
            mode = FpArmsMode.Seated;
        else if (Mode == ViewMode.Eva)
            mode = FpArmsMode.Eva;

        var vel = C.MyCrew.LocalVel;
        var climbY = C.MyCrew.LocalPos.Y;
        // Climb rate in m/s; the previous height is only trusted on consecutive ladder frames,
        // so the next ladder's first frame does not read a stale delta.
        var climb = _fpPrevValid && dt > 0.0001f ? (climbY - _fpPrevY) / dt : 0f;
        _fpPrevY = climbY;
        // Validity is set only for ladder frames, so any non-ladder frame makes the next climb
        // start from a rate of zero.
        _fpPrevValid = mode == FpArmsMode.Ladder;

        // The speed passed is horizontal only (X and Z), and climbing counts as grounded for the
        // pose.
        FpArms.Drive(mode, new Vector2(vel.X, vel.Z).Length(),
            C.MyCrew.Grounded || C.MyCrew.Climb > 0, climb, dt);
        // The bob is applied along the camera's own axes, after its placement for this frame.
        if (FpArms.BobOffset != Vector3.Zero)
            Cam.GlobalTransform = Cam.GlobalTransform.TranslatedLocal(FpArms.BobOffset);
    }

    private void PilotCameraFeel(float dt, Vector3 tr)
    {
        float speed = ShipGeometry.V(C.Predicted.LinearVelocity).Length();
        // The speed ratio is capped at 1.5, so speed alone adds at most 7.5 degrees and boosting
        // adds 4 more. At half the max operating speed without boost, the target is 2.5.
        float target = Mathf.Clamp(speed / GameFlight.Tuning.MaxOperatingSpeed, 0f, 1.5f) * 5f
                     + (Boosting ? 4f : 0f);
        // Player scale multiplies the FOV kick; 0 disables it.
        target *= GamePrefs.FovKickScale;
        // Frame-rate independent smoothing at 3 per second, which closes about 63% of the gap in a
        // third of a second.
        _fovExtra = Mathf.Lerp(_fovExtra, target, 1f - Mathf.Exp(-3f * dt));
        Cam.Fov = GameSettings.Fov + _fovExtra;

        // The shake impulse fires only on the frame boosting starts, not while it is held.
        if (Boosting && !_wasBoosting) AddShake(0.35f);
        _wasBoosting = Boosting;
        // engine ranges from 0 to 1.5 and only feeds the rumble floor. EngineThrottle is a
        // separate 0 to 1 value exposed for other consumers.
        float engine = Mathf.Clamp(Mathf.Abs(tr.Z) + (Boosting ? 0.5f : 0f), 0f, 1.5f);
        EngineThrottle = Mathf.Clamp(Mathf.Abs(tr.Z) * (Boosting ? 1f : 0.8f) + (Boosting ? 0.2f : 0f), 0f, 1f);
        // Engine rumble sets a shake floor only above 0.9; otherwise the shake decays.
        float coast = engine > 0.9f ? 0.06f * engine : 0f;
        // Shake decays at e^(-6 dt) but never drops below the current rumble floor.
        _shake = Mathf.Max(_shake * Mathf.Exp(-6f * dt), coast);
        if (_shake > 0.001f)
        {
            // Uses wall-clock seconds so the wobble phase does not depend on frame timing.
            float t = (float)(Time.GetTicksMsec() / 1000.0);
            // Scaled by the player's camera-shake preference.
            float s = _shake * 0.006f * GamePrefs.CameraShake;
            // Small pitch/yaw wobble from two summed sines per axis.
            var roll = new Vector3(Mathf.Sin(t * 31f) + 0.5f * Mathf.Sin(t * 57f + 1.3f),
                Mathf.Sin(t * 37f + 2.1f) + 0.5f * Mathf.Sin(t * 61f), 0f) * s;
            // Multiplying on the right rotates the camera about its own axes. Z is left at zero,
            // so the camera never rolls.
            Cam.GlobalTransform = Cam.GlobalTransform * new Transform3D(Basis.FromEuler(roll), Vector3.Zero);
        }

        UpdateShipModeView();
        // The dust node is created once on the first pilot frame and reused afterwards.
        _dust ??= AddDust();
        _dust.Update(Cam.GlobalPosition, ShipGeometry.V(C.Predicted.LinearVelocity));
    }

    private SpeedDust AddDust()
    {
        var d = new SpeedDust { Name = "SpeedDust" };
        AddChild(d);
        return d;
    }

    /// <summary>Adds camera shake, capped at 1.</summary>
    public void AddShake(float amount) => _shake = Mathf.Min(1f, _shake + amount);

    /// <summary>
    /// Every call with on = true marks this frame as wanting first person. The shell is rebuilt
    /// only when first person is off or the ship node changed. _fpOn is set even if the player's
    /// ship is missing from C.Ships, in which case no shell is built.
    /// </summary>
    private void SetFirstPerson(ShipNode own, bool on)
    {
        _fpWanted |= on;
        if (!on || (_fpOn && _fpShip == own))
            return;
        // Frees a shell left over from a previous ship before the new one replaces it.
        _shell?.QueueFree();
        _fpShip = own;
        _fpOn = true;
        if (C.Ships.TryGetValue(C.MyShip, out var ship))
        {
            _shell = InteriorShell.Build(ship.Interior);
            // The walkable cell count is stored so EndFirstPersonFrame can detect interior
            // changes.
            _shellCells = ship.Interior.Walkable.Count;
            own.AddChild(_shell);
            BuildDoors(own, ship);
            AttachInteriorRig(own, ship);
        }
    }

    /// <summary>
    /// Runs at the end of a frame. It tears down the interior when nothing requested first person
    /// since its last run, then clears the request flag for the next frame.
    /// </summary>
    private void EndFirstPersonFrame(Vector3 eyeLocal)
    {
        if (!_fpWanted && _fpOn)
        {
            _shell?.QueueFree();
            _shell = null;
            _fpOn = false;
            ClearDoors();
            _rig?.Detach();
            _rig = null;
            _fpShip?.Visual.Skin?.ShowAllChunks();
            // Lights are only hidden, not freed. PlaceInteriorLights reuses them while they are
            // still parented to the same ship node.
            foreach (var light in _fpLights)
                light.Visible = false;
        }
        _fpWanted = false;
        if (_fpOn && _fpShip != null && C.Ships.TryGetValue(C.MyShip, out var ship))
        {
            // Rebuild the shell when the walkable cell count changed.
            if (ship.Interior.Walkable.Count != _shellCells)
            {
                _shell?.QueueFree();
                _shell = InteriorShell.Build(ship.Interior);
                _shellCells = ship.Interior.Walkable.Count;
                _fpShip.AddChild(_shell);
                AttachInteriorRig(_fpShip, ship);
            }
            PlaceInteriorLights(_fpShip, ship.Interior, eyeLocal);
            // Hull skin chunks within 1.5 m of the eye are hidden so the outer hull does not block
            // the interior view.
            _fpShip.Visual.Skin?.HideAround(eyeLocal, 1.5f);
            AnimateDoors(eyeLocal);
        }
    }

    /// <summary>
    /// Returns early while the eye stays in the same cell and the lights belong to this ship node.
    /// Otherwise it creates six lights under the node if needed and moves them to the cells around
    /// the eye.
    /// </summary>
    private void PlaceInteriorLights(ShipNode n, InteriorGrid g, Vector3 eye)
    {
        var cell = InteriorGrid.CellOf(eye);
        if (cell == _fpCell && _fpLights.Count > 0 && _fpLights[0].GetParent() == n)
            return;
        _fpCell = cell;
        if (_fpLights.Count == 0 || _fpLights[0].GetParent() != n)
        {
            foreach (var old in _fpLights)
                old.QueueFree();
            _fpLights.Clear();
            // Four ceiling lights plus two red emergency lights near the floor.
            for (int i = 0; i < 6; i++)
            {
                bool emergency = i >= 4;
                var light = new OmniLight3D
                {
                    Name = emergency ? $"Emergency{i}" : $"CeilingLight{i}",
                    ShadowEnabled = false,
                    OmniRange = emergency ? 3f : 5f,
                    LightEnergy = emergency ? 0.35f : 1.1f,
                    LightColor = emergency ? new Color(1f, 0.18f, 0.12f) : new Color(1f, 0.92f, 0.8f),
                    OmniAttenuation = 1.2f,
                };
                n.AddChild(light);
                _fpLights.Add(light);
            }
        }
        // Scoring weights a level difference as 10 squared metres. A cell one level off at 1 m
        // scores 11, which loses to a same-level cell 3 m away scoring 9.
        var nearest = g.Walkable
            .OrderBy(c => Math.Abs(c.Y - cell.Y) * 10 + InteriorGrid.CellCenter(c).DistanceSquaredTo(eye))
            .Take(4)
            .ToList();
        for (int i = 0; i < _fpLights.Count; i++)
        {
            var light = _fpLights[i];
            if (i < 4)
            {
                // Ceiling lights appear only when no interior light rig is attached. They hang 2.2
                // m above the floor of each of the four nearest cells.
                light.Visible = i < nearest.Count && _rig == null;
                if (light.Visible)
                    light.Position = InteriorGrid.FloorPos(nearest[i]) + new Vector3(0f, 2.2f, 0f);
            }
            else
            {
                // Emergency lights 4 and 5 sit by the first and second nearest cells, or by the
                // eye's own cell if fewer exist. They are offset 0.9 m toward a corner and 0.15 m
                // above the floor.
                var at = nearest.Count > i - 4 ? nearest[i - 4] : cell;
                light.Visible = nearest.Count > 0;
                light.Position = InteriorGrid.FloorPos(at) + new Vector3(0.9f, 0.15f, 0.9f);
            }
        }
    }

    /// <summary>
    /// Replaces any earlier rig. Fill lights are this node's shadowless directional lights plus the
    /// ship visual's dressing lights. The rig's StateOf callback reports each room's damage-view
    /// light, bit 64 of the room flags, and the room's smoke.
    /// </summary>
    private void AttachInteriorRig(ShipNode own, ClientShip s)
    {
        _rig?.Detach();
        var fill = GetChildren().OfType<DirectionalLight3D>()
            .Where(l => !l.ShadowEnabled)
            .Cast<Light3D>()
            .Concat(InteriorLightRig.DressingLights(new Node[] { own.Visual }));
        _rig = InteriorLightRig.Attach(own, s.Grid, s.Interior, own.Visual, Cam, fill);
        var dv = GetNodeOrNull<InteriorDamageView>("InteriorDamageView");
        _rig.StateOf = room =>
        {
            // Room data is read only when the interior damage channel currently refers to this
            // ship; any other ship gets a default room.
            bool ours = C.InteriorDc.Ship == s.Id;
            var r = ours ? C.InteriorDc.Room(room) : default;
            return new RoomLightState(dv?.LightOf(s, room) ?? default, ours && ((int)r.Flags & 64) != 0, r.Smoke);
        };
    }

    /// <summary>
    /// Starts from a clean slate, then handles open seams first and doorway passages second. Kit
    /// scenes are optional: a missing trim or pillar asset just skips that piece, and a missing
    /// door kit falls back to BoxDoor.
    /// </summary>
    private void BuildDoors(ShipNode own, ClientShip s)
    {
        ClearDoors();
        // Wall positions are converted to ship-local space so they can be compared with the local
        // face points below.
        var toLocal = own.GlobalTransform.AffineInverse();
        var walls = DoorInfills.Walls(own.Visual).ToList();
        var frameScene = ResourceLoader.Exists("res://assets/interior/interior_doorframe.glb")
            ? GD.Load<PackedScene>("res://assets/interior/interior_doorframe.glb") : null;
        var leafScene = ResourceLoader.Exists("res://assets/interior/interior_door_leaf.glb")
            ? GD.Load<PackedScene>("res://assets/interior/interior_door_leaf.glb") : null;
        // Cells without a grid slot map to -1.
        Func<Int3, int> slotAt = c => s.Grid.TryGetSlotAt(c, out var slot) ? slot : -1;
        var openFaces = InteriorOpenFaces.Of(s.Interior, slotAt);
        // The hash set of (A, B) pairs lets the pillar loop check whether the neighbouring seam is
        // also open.
        var openPairs = openFaces.Select(p => (p.A, p.B)).ToHashSet();
        var trimScene = ResourceLoader.Exists("res://assets/interior/interior_seam_trim.glb")
            ? GD.Load<PackedScene>("res://assets/interior/interior_seam_trim.glb") : null;
        var pillarScene = ResourceLoader.Exists("res://assets/interior/interior_seam_pillar.glb")
            ? GD.Load<PackedScene>("res://assets/interior/interior_seam_pillar.glb") : null;

        // Open seams between cells: hide the infill walls, add a floor trim and end pillars.
        foreach (var p in openFaces)
        {
            var openFace = p.Floor + new Vector3(0f, 1.05f, 0f);
            // Any visible infill wall within 1.2 m of the point 1.05 m above the seam floor is
            // hidden and recorded so ClearDoors can show it again.
            foreach (var wall in walls.Where(w => w.Visible && (toLocal * w.GlobalPosition).DistanceTo(openFace) < 1.2f))
            {
                wall.Visible = false;
                _hiddenWalls.Add(wall);
            }
            // side runs horizontally along the seam. For a normal of +X it is (0, 0, -1).
            var side = Vector3.Up.Cross(p.Normal).Normalized();
            var basis = Basis.LookingAt(p.Normal, Vector3.Up);
            if (trimScene?.Instantiate() is Node3D trim)
            {
                trim.Name = "SeamTrim";
                own.AddChild(trim);
                _doorRoots.Add(trim);
                trim.Transform = new Transform3D(basis, p.Floor + new Vector3(0f, 0.15f, 0f));
            }
            foreach (float q in new[] { -1f, 1f })
            {
                // Steps one cell to each side along the seam. A pillar is placed only where that
                // neighbouring seam is not open, so a run of open seams gets pillars only at its
                // two ends.
                var step = new Int3(Mathf.RoundToInt(side.X * q), 0, Mathf.RoundToInt(side.Z * q));
                if (openPairs.Contains((p.A + step, p.B + step)))
                    continue;
                if (pillarScene?.Instantiate() is Node3D pillar)
                {
                    pillar.Name = "SeamPillar";
                    own.AddChild(pillar);
                    _doorRoots.Add(pillar);
                    // Pillars sit 1.25 m to either side of the seam centre.
                    pillar.Transform = new Transform3D(basis, p.Floor + new Vector3(0f, 0.15f, 0f) + side * q * 2.5f / 2f);
                }
            }
        }

        // Doorways: the kit doorframe with its two leaves, or a box door when the kit is missing.
        foreach (var p in InteriorPassages.Of(s.Interior, slotAt))
        {
            var face = p.Floor + new Vector3(0f, 1.05f, 0f);
            foreach (var wall in walls.Where(w => w.Visible && (toLocal * w.GlobalPosition).DistanceTo(face) < 1.2f))
            {
                // Diagnostic output, printed only when the BRARATO_DOOR_DIAG environment variable
                // exists.
                if (OS.HasEnvironment("BRARATO_DOOR_DIAG"))
                    GD.Print($"DOORDIAG passage {p.A}->{p.B} hides {wall.GetParent()?.GetParent()?.Name}/{wall.GetParent()?.Name}/{wall.Name} at {toLocal * wall.GlobalPosition} (face {face}), meshes {wall.FindChildren("*", "MeshInstance3D", true, false).Count}");
                wall.Visible = false;
                _hiddenWalls.Add(wall);
            }
            var frame = frameScene?.Instantiate() as Node3D;
            // Leaves are instantiated only when a frame exists, and the kit door is used only when
            // both LEAF_L and LEAF_R are found. Otherwise control falls through to BoxDoor.
            var leaves = frame != null ? leafScene?.Instantiate() as Node3D : null;
            if (leaves != null)
            {
                frame.Name = "Doorframe";
                frame.SetMeta("kit_door", true);
                own.AddChild(frame);
                _doorRoots.Add(frame);
                frame.Transform = new Transform3D(Basis.LookingAt(p.Normal, Vector3.Up), p.Floor + new Vector3(0f, 0.15f, 0f));
                frame.AddChild(leaves);
                var leafL = leaves.FindChild("LEAF_L", true, false) as Node3D;
                var leafR = leafL != null ? leaves.FindChild("LEAF_R", true, false) as Node3D : null;
                if (leafR != null)
                {
                    _doors.Add((leafL, leafR, p.Floor + new Vector3(0f, 1f, 0f), 0f));
                    // The first mesh under the frame is the one whose emissive surfaces show the
                    // lock state.
                    _doorLock.Add((p, frame.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>().FirstOrDefault(), false));
                    continue;
                }
            }
            BoxDoor(own, p);
        }
    }

    /// <summary>
    /// Builds a fallback door from two box leaves, each 0.74 m wide and 2.06 m tall, centred 0.37 m
    /// either side and raised 1.03 m so they stand on the floor. Each leaf has an emissive stripe
    /// near the edge where the two leaves meet.
    /// </summary>
    private void BoxDoor(ShipNode own, Passage p)
    {
        var mat = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.4f, 0.44f), Metallic = 0.6f, Roughness = 0.45f };
        var stripe = new StandardMaterial3D
        {
            AlbedoColor = new Color(1f, 0.65f, 0.12f),
            EmissionEnabled = true,
            Emission = new Color(1f, 0.55f, 0.1f),
            EmissionEnergyMultiplier = 0.6f,
        };
        var frame = new Node3D { Name = "Door", Position = p.Floor, Basis = Basis.LookingAt(p.Normal, Vector3.Up) };

        Node3D Leaf(float side)
        {
            var leaf = new Node3D { Position = new Vector3(side * 0.37f, 1.03f, 0f) };
            leaf.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.74f, 2.06f, 0.06f) }, MaterialOverride = mat });
            leaf.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.05f, 1.6f, 0.07f) },
                MaterialOverride = stripe,
                Position = new Vector3(-side * 0.33f, 0f, 0f),
            });
            frame.AddChild(leaf);
            return leaf;
        }

        own.AddChild(frame);
        _doorRoots.Add(frame);
        // The door centre is 1 m above the floor and the door starts closed. A null lock mesh
        // means the lock state is tracked but never shown.
        _doors.Add((Leaf(-1f), Leaf(1f), p.Floor + new Vector3(0f, 1f, 0f), 0f));
        _doorLock.Add((p, null, false));
    }

    /// <summary>
    /// Surfaces whose material name starts with FR_Emit get the LockedLight override when locked,
    /// and the override is removed when unlocked. A null frame or mesh does nothing.
    /// </summary>
    private static void SetDoorLocked(MeshInstance3D frame, bool locked)
    {
        var mesh = frame?.Mesh;
        if (mesh == null)
            return;
        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
        {
            if (mesh.SurfaceGetMaterial(i)?.ResourceName.StartsWith("FR_Emit", StringComparison.Ordinal) ?? false)
                frame.SetSurfaceOverrideMaterial(i, locked ? LockedLight : null);
        }
    }

    private void AnimateDoors(Vector3 eye)
    {
        float dt = (float)GetProcessDeltaTime();
        var grid = C.Ships.TryGetValue(C.MyShip, out var ship) ? ship.Interior : null;
        for (int i = 0; i < _doors.Count; i++)
        {
            var (left, right, center, open) = _doors[i];
            // Opening depends on distance: fully open at 1.8 m or closer, closed at 2.6 m or
            // farther. For example, 2.2 m gives 0.5.
            float want = Mathf.Clamp((2.6f - center.DistanceTo(eye)) / 0.8f, 0f, 1f);
            if (i < _doorLock.Count)
            {
                var (passage, frameMesh, wasLocked) = _doorLock[i];
                bool locked = grid?.SealedBetween(passage.A, passage.B) ?? false;
                // The material is swapped only when the lock state changes, not on every frame.
                if (locked != wasLocked)
                {
                    SetDoorLocked(frameMesh, locked);
                    _doorLock[i] = (passage, frameMesh, locked);
                }
                // A missing cue time reads as 0, so the first locked cue plays at once. Later cues
                // wait at least 3 s while the player stays within 2.2 m.
                if (locked && want > 0.5f && Time.GetTicksMsec() > _doorLockedCue.GetValueOrDefault(i))
                {
                    _doorLockedCue[i] = Time.GetTicksMsec() + 3000;
                    DoorSound(i, "door_locked", null, center);
                }
                if (locked)
                    want = 0f;
            }
            float was = open;
            // The door moves at 3 units per second, so a full open or close takes about a third of
            // a second. Sounds play only when the 0.05 or 0.95 thresholds are crossed.
            open = Mathf.MoveToward(open, want, dt * 3f);
            if (was <= 0.05f && open > 0.05f)
                DoorSound(i, "door_slide_open", "door_open", center);
            else if (was >= 0.95f && open < 0.95f)
                DoorSound(i, "door_slide_close", "door_close", center);

            // Rest positions are cached the first time a leaf is seen, so the travel offset is
            // always measured from the rest pose and never builds up.
            if (!_leafRest.TryGetValue(left, out var leftRest))
                leftRest = _leafRest[left] = left.Position;
            if (!_leafRest.TryGetValue(right, out var rightRest))
                rightRest = _leafRest[right] = right.Position;
            left.Position = leftRest + new Vector3(-LeafTravel * open, 0f, 0f);
            right.Position = rightRest + new Vector3(LeafTravel * open, 0f, 0f);
            _doors[i] = (left, right, center, open);
        }
    }

    /// <summary>
    /// Plays the named clip if its file exists, otherwise the fallback clip. A null fallback, as
    /// for the locked cue, means no sound. The pitch varies from 0.97 to 1.03 with door % 5; door 3
    /// gives 1.015.
    /// </summary>
    private void DoorSound(int door, string name, string fallback, Vector3 pos)
    {
        var pick = ResourceLoader.Exists("res://assets/audio/sfx/" + name + ".ogg") ? name : fallback;
        if (pick == null || door < 0 || GameAssets.Headless)
            return;
        var stream = GameAssets.Sfx(pick);
        if (stream == null || !IsInsideTree())
            return;
        var player = new AudioStreamPlayer3D
        {
            Stream = stream,
            VolumeDb = -4f,
            UnitSize = 4f,
            MaxDistance = 40f,
            PitchScale = 0.97f + 0.06f * (door % 5) / 4f,
        };
        AddChild(player);
        player.GlobalPosition = pos;
        // The one-shot player frees itself when the clip finishes.
        player.Finished += player.QueueFree;
        player.Play();
    }

    /// <summary>Each door's centre and how far it is open (0..1).</summary>
    public IEnumerable<(Vector3, float)> DoorStates => _doors.Select(d => (d.Item3, d.Item4));

    /// <summary>
    /// Undoes BuildDoors: shows hidden walls that still exist, frees door and seam nodes, and
    /// empties every door list and cue timer so indices start again from zero.
    /// </summary>
    private void ClearDoors()
    {
        foreach (var wall in _hiddenWalls)
        {
            if (GodotObject.IsInstanceValid(wall))
                wall.Visible = true;
        }
        _hiddenWalls.Clear();
        _leafRest.Clear();
        _doorLock.Clear();
        _doorLockedCue.Clear();
        foreach (var root in _doorRoots)
        {
            if (GodotObject.IsInstanceValid(root))
                root.QueueFree();
        }
        _doorRoots.Clear();
        _doors.Clear();
    }
}
