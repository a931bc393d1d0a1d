/*
 * Builds and runs a first-person walk through the blueprint being edited, and reads command-line
 * hooks that drive the builder without user input. BuildDoors walks InteriorPassages for the
 * blueprint. For each side doorway it hides overlapping infill walls and places a frame-and-leaf
 * door, or a two-slab fallback, under the _walk root. It records each door's leaves, anchor point
 * and normal in _doors and _doorNormals. Each frame, WalkProcess feeds keyboard and mouse state
 * into the shared CrewMotor, positions the camera and drives the arms. It then slides every door's
 * leaves open as the eye nears its anchor and refreshes the prompt built by WalkPromptText.
 * DevHooks parses arguments in a fixed order, so templates and modules exist before joins, face
 * choices, selection and the walk are applied.
 */
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Raid;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Key = Godot.Key;

namespace Brarato.Game.Client.Hangar;

/// <summary>
/// The first-person test walk of the builder: a real CrewMotor walker over the
/// blueprint's own doorways, room by room. Exists to feel where a hull wants its
/// doors and to prove every room is reachable through what was actually placed,
/// joins and all. Entirely client-side.
/// </summary>
public partial class BuilderTab
{
    void BuildDoors(ShipGrid grid, InteriorGrid g)
    {
        // The door lists are emptied before each rebuild; _leafRest and _walkHiddenWalls are not
        // touched here. Without a _walk root the method returns with both lists empty, and
        // WalkProcess then has no doors to animate.
        _doors.Clear();
        _doorNormals.Clear();
        if (_walk == null) return;
        var mat = new StandardMaterial3D { AlbedoColor = new Color(0.36f, 0.4f, 0.44f), Metallic = 0.6f, Roughness = 0.45f };
        var stripe = new StandardMaterial3D { AlbedoColor = new Color(1f, 0.65f, 0.12f), EmissionEnabled = true,
            Emission = new Color(1f, 0.55f, 0.1f), EmissionEnergyMultiplier = 0.6f };
        foreach (var d in InteriorPassages.Of(g, SlotLookup(grid)))
        {
            // Passages whose normal is mostly vertical (|Y| > 0.9) are floor or ceiling openings,
            // so they get no sliding door.
            if (MathF.Abs(d.Normal.Y) > 0.9f) continue;
            // Only an infill wall that actually overlaps the doorway drops out.
            var face = d.Floor + new Vector3(0, 1.05f, 0);
            // Infill positions are brought into _walk's local space so they can be compared with
            // the doorway point, which sits 1.05 above the passage floor. An infill is hidden only
            // if it lies within 0.5 on Z, 1.1 on X and 0.65 on Y of that point.
            var toLocal = _walk!.GlobalTransform.AffineInverse();
            foreach (var infill in DoorInfills.Walls(_visual!).Where(n => n.Visible &&
                    toLocal * n.GlobalPosition - face is { } p &&
                    MathF.Abs(p.Z) < 0.5f && MathF.Abs(p.X) < 1.1f && MathF.Abs(p.Y) < 0.65f)
                .ToList())
            {
                // Hidden walls are remembered in _walkHiddenWalls so they can be found again
                // later.
                infill.Visible = false;
                _walkHiddenWalls.Add(infill);
            }
            // The proper two-part doorway: a fixed frame and a sliding leaf,
            // opening when the crew reaches it (raid-style). Either part
            // missing falls back to the plain slab pair.
            if (DoorFrameScene?.Instantiate() is Node3D frame && DoorLeafScene?.Instantiate() is Node3D leafScene)
            {
                frame.Name = "Doorframe";
                _walk!.AddChild(frame);
                // The frame faces along the passage normal and sits 0.15 above the floor.
                frame.Transform = new Transform3D(Basis.LookingAt(d.Normal, Vector3.Up),
                    d.Floor + new Vector3(0, 0.15f, 0));
                frame.AddChild(leafScene);
                var left = leafScene.FindChild("LEAF_L", true, false) as Node3D;
                var right = leafScene.FindChild("LEAF_R", true, false) as Node3D;
                if (left != null && right != null)
                {
                    // Each leaf's authored position is stored as its closed rest pose, and
                    // WalkProcess slides it sideways from there. If either LEAF_L or LEAF_R is
                    // missing, the frame stays in place and the slab fallback below is also added.
                    _leafRest[left] = left.Position;
                    _leafRest[right] = right.Position;
                    // The anchor sits 1.0 above the doorway floor, and WalkProcess measures the
                    // camera's distance to this point.
                    _doors.Add((left, right, d.Floor + new Vector3(0, 1.0f, 0)));
                    _doorNormals.Add(d.Normal);
                    continue;
                }
            }

            // Fallback: plain two-slab pair at the doorway
            var pair = new Node3D { Name = "Door", Position = d.Floor, Basis = Basis.LookingAt(d.Normal, Vector3.Up) };
            _walk!.AddChild(pair);
            // MakeLeaf builds one slab on each side of the pair, with -1 and 1 as the side
            // arguments. No rest pose is stored for these slabs.
            _doors.Add((MakeLeaf(mat, stripe, pair, -1f),
                MakeLeaf(mat, stripe, pair, 1f),
                d.Floor + new Vector3(0, 1.0f, 0)));
            _doorNormals.Add(d.Normal);
        }
    }

    void BuildWalkHud()
    {
        // K returns the bound key text for an input action, so the hints follow the player's own
        // bindings.
        static string K(string e) => GameSettings.EventText(e);

        // A full-screen layer with MouseFilter set to Ignore lets clicks pass through to whatever
        // is below it.
        var tier = new Control { Name = "TestWalkHud", MouseFilter = Control.MouseFilterEnum.Ignore };
        tier.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(tier);
        _walkHud = tier;
        var stack = UiTheme.VBox(4);
        stack.MouseFilter = Control.MouseFilterEnum.Ignore;
        var card = UiTheme.PanelBox(stack);
        card.Name = "TestWalkCard";
        card.Position = new Vector2(24, 76);
        tier.AddChild(card);
        stack.AddChild(UiTheme.SectionHeader("Test walk", "builder · client only"));
        stack.AddChild(UiTheme.Data(Loc.F("{0} move   {1} sprint   {2} jump", K("thrust_forward") + $"{K("strafe_left")}{K("thrust_back")}{K("strafe_right")}", K("boost"), K("strafe_up")), 12,
            UiTheme.Text));
        stack.AddChild(UiTheme.Data(Loc.F("Mouse look   {0} ladder / hatch   Esc back to the builder", K("interact")), 12, UiTheme.Text));
        // Only the first four unreachable room names are listed. With six, for example, four names
        // are shown followed by " …", while the count still reads 6.
        if (WalkUnreachable.Count > 0)
            stack.AddChild(UiTheme.Data(Loc.F("⚠ Unreachable rooms ({0}): ", WalkUnreachable.Count) + string.Join(", ", WalkUnreachable.Take(4)) + (WalkUnreachable.Count > 4 ? " …" : ""),
                12, UiTheme.Amber));
        else
            stack.AddChild(UiTheme.Data("✔ All rooms reachable from here", 12, UiTheme.Green));
        var aim = new ColorRect { Color = new Color(1, 1, 1, 0.7f), Size = new Vector2(4, 4), MouseFilter = Control.MouseFilterEnum.Ignore };
        aim.SetAnchorsPreset(Control.LayoutPreset.Center);
        // Shifting the 4x4 dot by half its size centres it exactly on the screen centre.
        aim.Position -= new Vector2(2, 2);
        tier.AddChild(aim);
        _walkPrompt = UiTheme.Label(string.Empty, 16, UiTheme.Cyan);
        _walkPrompt.Name = "TestWalkPrompt";
        _walkPrompt.HorizontalAlignment = HorizontalAlignment.Center;
        _walkPrompt.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.CenterBottom);
        // These offsets put the prompt in a band 120 to 150 pixels above the bottom edge, growing
        // both ways as its text changes length.
        _walkPrompt.OffsetTop = -150;
        _walkPrompt.OffsetBottom = -120;
        _walkPrompt.GrowHorizontal = Control.GrowDirection.Both;
        tier.AddChild(_walkPrompt);
    }

    void WalkInput(InputEvent e)
    {
        switch (e)
        {
            // Mouse look works while the cursor is captured, or while the right button is held.
            case InputEventMouseMotion motion when Input.MouseMode == Input.MouseModeEnum.Captured
                                                || motion.ButtonMask.HasFlag(MouseButtonMask.Right):
                var look = GameSettings.MouseSensitivity * (GameSettings.InvertY ? -1 : 1);
                // Only pitch takes the invert-Y sign; yaw always uses the raw sensitivity.
                _walkYaw -= motion.Relative.X * GameSettings.MouseSensitivity;
                // Pitch is held within ±1.45 rad, about ±83°, so the view never flips over the
                // vertical.
                _walkPitch = Mathf.Clamp(_walkPitch - motion.Relative.Y * look, -1.45f, 1.45f);
                break;
            case InputEventKey k when k.Pressed && !k.Echo && k.Keycode == Key.Escape:
                ExitTestWalk();
                break;
            case InputEventKey actKey when actKey.Pressed && !actKey.Echo && actKey.IsAction("interact"):
                WalkInteract();
                break;
        }
        // Every event is marked handled during the walk, including ones that matched no case, so
        // builder controls cannot react underneath.
        GetViewport().SetInputAsHandled();
    }

    void WalkInteract()
    {
        if (_walkGrid == null) return;
        WalkLinks(out var up, out var down);
        // A station seat within 2.4 takes priority over climbing, and the walk only reports that
        // the seat is reachable.
        if (_walkGrid.SeatNear(_crew.LocalPos, 2.4f) is var nearSeat && nearSeat.HasValue)
        {
            _walkArms?.Interact("button");
            UiToast.Show($"{nearSeat.Value.Station} station: reachable ✔ (stations are not usable in a test walk)", UiTheme.Green, 2f);
            return;
        }
        if (up || down)
        {
            // The hatch sound plays whenever a link exists, whatever TryClimb does.
            CrewMotor.TryClimb(ref _crew, _walkGrid, up);
            GameAssets.Play2D(this, "hatch_open");
        }
    }

    // The prompt shown over the walk.
    string WalkPromptText()
    {
        var use = GameSettings.EventText("interact");
        // The prompt checks in order: a nearby seat, then the airlock entry, then climb links. Up
        // wins over down when both exist.
        if (_walkGrid!.SeatNear(_crew.LocalPos, 2.4f) is { } navHere)
            return Loc.F("[{0}] {1} station", use, navHere.Station);
        if (_walkGrid.NearEntry(_crew.LocalPos))
            return Loc.T("Airlock — exit is disabled in the test walk");
        WalkLinks(out var up, out var down);
        if (!up && !down) return string.Empty;
        return up ? Loc.F("[{0}] Climb up", use) : Loc.F("[{0}] Climb down", use);
    }

    void WalkLinks(out bool up, out bool down)
    {
        // The cell is sampled 0.3 above the feet, so a crew member standing on a floor boundary
        // counts as inside the room above it.
        var cell = InteriorGrid.CellOf(_crew.LocalPos + new Vector3(0, 0.3f, 0));
        up = _walkGrid!.Connected(cell, cell + new Int3(0, 1, 0));
        down = _walkGrid.Connected(cell, cell + new Int3(0, -1, 0));
    }

    void WalkProcess(double delta)
    {
        if (_walkGrid == null || _walkCam == null) return;
        // WASD is the text's to type while a text field owns the keyboard.
        var typing = GetViewport().GuiGetFocusOwner() is LineEdit or TextEdit;
        // While a LineEdit or TextEdit has focus, both move axes and jump read zero. Sprint is
        // still read.
        float Axis(string neg, string pos) => typing
            ? 0f : Input.GetActionStrength(pos) - Input.GetActionStrength(neg);
        var input = new CrewInput
        {
            Move = _autoWalk > 0 ? new Vector2(0f, 1f) : new Vector2(Axis("strafe_left", "strafe_right"), Axis("thrust_back", "thrust_forward")),
            Yaw = _walkYaw,
            Pitch = _walkPitch,
            Jump = !typing && Input.IsActionJustPressed("strafe_up"),
            Sprint = Input.IsActionPressed("boost"),
        };
        // The step is capped at 0.05 s, so a 0.2 s frame hitch advances the sim by only 0.05 s.
        CrewMotor.Step(ref _crew, input, _walkGrid, MathF.Min((float)delta, 0.05f));
        UpdateWalkCamera();
        if (_walkArms != null)
        {
            // Speed and vertical velocity come from the sim.
            var dt = System.Math.Max((float)delta, 0.0001f);
            // Climb speed is the change in Y since the last frame divided by dt. It is zero unless
            // climbing.
            var climbV = _crew.Climb > 0 ? (_crew.LocalPos.Y - _walkPrevY) / dt : 0f;
            _walkPrevY = _crew.LocalPos.Y;
            var mode = _crew.Climb > 0 ? FpArmsMode.Ladder : FpArmsMode.Walk;
            // --fp-arms-mode forces the arms animation mode, matched case-insensitively. Forcing
            // Ladder also fakes a climb speed of 1.2.
            if (Args.Get("--fp-arms-mode") is { } forced && System.Enum.TryParse(forced, true, out FpArmsMode f))
            {
                mode = f;
                climbV = f == FpArmsMode.Ladder ? 1.2f : climbV;
            }
            if (Args.Has("--fp-arms-interact"))
                _walkArms.HoldReach("button");
            _walkArms.Drive(mode, new Vector2(_crew.LocalVel.X, _crew.LocalVel.Z).Length(),
                _crew.Grounded || _crew.Climb > 0, climbV, dt);
            // UpdateWalkCamera has just rebuilt the transform, so the bob is added fresh each
            // frame and does not accumulate.
            if (_walkArms.BobOffset != Vector3.Zero)
                _walkCam.Transform = _walkCam.Transform.TranslatedLocal(_walkArms.BobOffset);
        }
        var eye = _walkCam.Position;
        _autoWalk = System.Math.Max(0, _autoWalk - delta);
        // While _doorsFrozen is set, an empty list is iterated, so no leaf moves.
        foreach (var (left, right, anchor) in _doorsFrozen ? new List<(Node3D, Node3D, Vector3)>() : _doors)
        {
            // Opening fraction: at a distance of 1.8 or less, t is 1 (fully open); at 2.2, t is
            // 0.5; at 2.6 or more, t is 0.
            var t = Mathf.Clamp((2.6f - anchor.DistanceTo(eye)) / 0.8f, 0f, 1f);
            // A leaf with no stored rest pose uses its current position as the rest.
            var hl = _leafRest.GetValueOrDefault(left, left.Position);
            var hr = _leafRest.GetValueOrDefault(right, right.Position);
            // The easing rate is eight times delta, capped at 1. At 60 fps each frame closes about
            // 13% of the remaining gap.
            var rate = System.Math.Min(1f, (float)delta * 8f);
            left.Position = left.Position.Lerp(hl + new Vector3(-LeafTravel * t, 0, 0), rate);
            right.Position = right.Position.Lerp(hr + new Vector3(LeafTravel * t, 0, 0), rate);
        }

        if (_walkPrompt != null)
            _walkPrompt.Text = WalkPromptText();
    }

    void UpdateWalkCamera()
    {
        if (_walkCam == null || _walkGrid == null) return;
        var head = _crew.LocalPos;
        // The eye sits 1.6 above the feet. InteriorView.ClampEye receives the crew's cell and a
        // 0.35 margin.
        var eye = InteriorView.ClampEye(_walkGrid, InteriorGrid.CellOf(head + new Vector3(0, 0.3f, 0)), head + new Vector3(0, 1.6f, 0), 0.35f);
        // Yaw turns about world up and pitch about the yawed right axis, so looking up never rolls
        // the view.
        _walkCam.Transform = new Transform3D(new Basis(Vector3.Up, _walkYaw) * new Basis(Vector3.Right, _walkPitch), eye);
    }

    static Int3 ParseCell(string s)
    {
        // "3, -1, 2" parses as (3,-1,2) using invariant culture. Extra parts are ignored, and
        // fewer than three parts throws.
        var p = s.Split(',').Select(x => int.Parse(x.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return new Int3(p[0], p[1], p[2]);
    }

    // === Dev hooks ===
    void DevHooks()
    {
        // Open a real template in the builder, e.g. --builder-template Vector
        if (Args.Get("--builder-template") is { } tpl)
            for (int i = 0; i < _templates.ItemCount; i++)
                if (_templates.GetItemText(i).Contains(tpl, StringComparison.OrdinalIgnoreCase))
                {
                    // The first template whose name contains the argument, ignoring case, is
                    // loaded and framed.
                    _templates.Select(i);
                    LoadTemplate();
                    Screen!.Stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules), true, false, 8f);
                    break;
                }
        if (Args.Has("--builder-new"))
        {
            _bp = NewBlueprint();
            DetectMirror(true);
        }
        // Add modules programmatically: --builder-add "module_id@X,Y,Z,Rot;..."
        if (Args.Get("--builder-add") is { } add)
        {
            // Each entry looks like "m@1,0,2,3", which places module m at cell (1,0,2) with
            // rotation 3. Without a fourth number the rotation is 0.
            foreach (var part in add.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('@');
                var f = kv[1].Split(',');
                _bp.Add(kv[0], ParseCell(string.Join(',', f.Take(3))), f.Length > 3 ? byte.Parse(f[3], System.Globalization.CultureInfo.InvariantCulture) : (byte)0);
            }
            Changed();
            // Framing waits 1.2 s so the mirrored modules exist before the bounds are measured.
            GetTree().CreateTimer(1.2).Timeout += () => Screen!.Stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules), false, false, 8f); // after mirror materializes
        }
        // Bend the grid: --builder-join "X,Y,Z,Right;..." adds joins
        if (Args.Get("--builder-join") is { } joins)
        {
            CollectFaces();
            // The value "all" joins every join-capable face. Otherwise a face is joined only if it
            // matches an "X,Y,Z,Direction" entry.
            foreach (var f in _faces.Where(IsJoinFace))
                if (joins == "all" || joins.Split(';').Any(s => s.Split(',') is { Length: 4 } a
                        && ParseCell(string.Join(',', a.Take(3))) is var jc && Enum.TryParse<Direction>(a[3], out var jd) && Same(f, jc, jd)))
                {
                    _bp.Joins.Add(new RoomJoin(f.Cell, f.Dir));
                }
            Changed();
        }
        // Force per-face choices: --builder-face "X,Y,Z,Right,Open|Closed;..."
        if (Args.Get("--builder-face") is { } faces)
        {
            CollectFaces();
            foreach (var part in faces.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split(',');
                var c = ParseCell(string.Join(',', f.Take(3)));
                if (!Enum.TryParse<Direction>(f[3], out var d)) continue;
                var face = _faces.FirstOrDefault(x => Same(x, c, d));
                // A face whose two slots are equal is skipped, because there is nothing between
                // them to open or close.
                if (face.SlotA == face.SlotB)
                {
                    continue;
                }
                // An unparsable mode passes null to SetChoice.
                SetChoice(face, !Enum.TryParse<FaceMode>(f[4], out var mode) ? null : mode);
            }
            Changed();
        }

        if (Args.Get("--builder-select") is { } selAt)
        {
            // Selecting clears the active tool first, so the selection is not competing with a
            // placement tool.
            if (SlotAt(ParseCell(selAt)) is { } slot)
            {
                SetTool(null);
                _selection.Clear();
                _selection.Add(slot);
                RebuildSelection();
            }
        }

        if (Args.Get("--builder-keys") is { } keys)
            foreach (var k in keys.Split(','))
                TestKey(Enum.Parse<Key>(k, true), false, false, false);

        // Test-walk: put a crew member onto the blueprint with the same
        // CrewMotor the raids use and let them stand up and look around
        if (Args.Has("--builder-walk"))
        {
            // "--builder-walk 2,0,1" starts the walk on cell (2,0,1)'s floor, raised 0.02. A value
            // without a comma passes null to EnterTestWalk.
            var walkAt = Args.Get("--builder-walk") is { } wc && wc.Contains(',')
                ? InteriorGrid.FloorPos(ParseCell(wc)) + new Vector3(0, 0.02f, 0) : (Vector3?)null;
            EnterTestWalk(walkAt, Mathf.DegToRad(Args.GetFloat("--builder-walk-yaw", 0f)));
            // Pitch is assigned after EnterTestWalk returns.
            _walkPitch = Mathf.DegToRad(Args.GetFloat("--builder-walk-pitch", 0f));
            if (Args.Get("--builder-walk-door") is { } wdoor && _doors.Count > 0 && _walkGrid != null)
            {
                PlaceAtDoor(opening: wdoor == "opening");
            }
            else if (Args.Has("--builder-walk-face-door") && _doors.Count > 0)
            {
                // Stand so the camera faces a doorway: picks the door whose
                // distance from the eye is closest to 3.6 and turns toward it.
                // Client-only.
                var eye = _crew.LocalPos + new Vector3(0, 1.6f, 0);
                // With doors at distances 2, 4 and 7 from the eye, the one at 4 is chosen.
                var target = _doors.Select(d => d.Anchor).OrderBy(p => Mathf.Abs(p.DistanceTo(eye) - 3.6f)).First();
                var toTarget = target - eye; toTarget.Y = 0;
                // The forward direction is -Z, so a target straight ahead along -Z gives a yaw of
                // 0.
                _walkYaw = Mathf.Atan2(-toTarget.X, -toTarget.Z);
                Log.Info("builder", $"walk: {_doors.Count} doors, facing {target}");
            }
            if (Args.Has("--fp-arms-autowalk"))
                _autoWalk = Args.GetFloat("--fp-arms-autowalk", 30f);
            // The camera is refreshed here so the first rendered frame already shows the adjusted
            // yaw and pitch.
            UpdateWalkCamera();
        }
        RoomsDevHooks();
        ToolsDevHooks();

        if (Args.Has("--builder-selftest"))
        {
            Log.Info("builder", "selftest start");
            // The self-test is not awaited. Its exception, if any, is printed from the
            // continuation through the inner exception.
            SelfTest().ContinueWith(t =>
            {
                var agg = t.Exception;
                if (agg != null) Godot.GD.PrintErr("BUILDER SELFTEST EXCEPTION " + agg.InnerException);
            });
        }
    }

    // Slot occupying a world cell, if any
    int? SlotAt(Int3 cell)
    {
        // Modules are scanned in order and the first one whose cells contain the cell wins.
        // Modules with an unknown id are skipped.
        foreach (var pm in _bp.Modules)
            if (GameData.Modules.TryGet(pm.ModuleId, out var d) && ShipGeometry_Cells(d, pm.Position, pm.Rotation).Contains(cell))
                return pm.Slot;
        return null;
    }

    async Task Frames(int n)
    {
        // Awaits n process frames in a row; with n of zero or less it returns at once.
        for (int i = 0; i < n; i++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }
}
