/*
 * Draws the builder's 3D helper layers and handles saving and the cutaway toggle. The helper
 * layers are the placement ghost under the cursor or drag, the selection highlight, and one
 * analysis overlay built from the blueprint and the last validation report. Each Rebuild method
 * frees every child of its own root node and recreates the meshes from current state, so it can be
 * called again after any edit. Save posts a new blueprint or updates an existing one on the
 * server. The cutaway code keeps its toggle, axis buttons and saved preference in step, and hooks
 * the overlay and flag roots so nodes added later are clipped too. Cell sizes are scaled by 2.5
 * into scene units throughout.
 */
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    /// <summary>
    /// Clears the old ghost first, so an early return leaves no stale preview. A stamp preview,
    /// when StampGhost reports one, replaces the normal hover or drag ghost entirely.
    /// </summary>
    private void RebuildGhost()
    {
        if (_ghost == null) return;
        foreach (var child in _ghost.GetChildren())
            child.QueueFree();
        _ghostMats.Clear();
        UpdateGrid();
        RebuildMirrorPlane();
        if (StampGhost()) return;
        if (_hoverCell == null && _drag == null) return;

        // The face marker shows only while hovering, not dragging, and only when a face and a
        // valid slot are both known.
        if (_drag == null && _hoverFace is { } face && _hoverSlot >= 0)
            AddFaceMarker(face.Item1, face.Item2);

        var ok = new Color(0.25f, 1f, 0.55f, 0.3f);
        var bad = new Color(1f, 0.22f, 0.2f, 0.38f);
        // Hover tint is green with no reason, amber when the reason is only a warning, and red
        // when the reason is an error.
        var okCol = _hoverReason == null ? ok : _hoverWarn ? new Color(1f, 0.7f, 0.2f, 0.3f) : bad;

        List<(PlacedModule Module, Color Tint)> ghosts;
        if (_pasting)
        {
            // The clipboard is laid out from its minimum corner, which lands on the cursor anchor.
            var origin = _clipboard.Count > 0 ? _clipboard.Select(x => x.Position).Aggregate(Int3.Min) : default;
            // Example: clipboard positions (2,0,1) and (3,0,1) give origin (2,0,1); with the
            // anchor at (5,1,0) the ghosts land at (5,1,0) and (6,1,0).
            ghosts = _clipboard.Select(m => (m with { Position = m.Position - origin + _hoverAnchor }, okCol)).ToList();
        }
        else if (_drag != null)
            ghosts = PlanPlacements(DragAnchors()).Select(p => (p.Item1, p.Item2 ? ok : bad)).ToList();
        else
            ghosts = PlanPlacements([_hoverAnchor]).Select((p, i) => (p.Item1, i == 0 || p.Item2 ? okCol : bad)).ToList();

        // Counts the drag placements that are not red; it stays zero outside a drag.
        _dragPlanned = _drag != null ? ghosts.Count(g => g.Tint != bad) : 0;

        foreach (var (placed, tint) in ghosts)
        {
            var def = GameData.Modules.Get(placed.ModuleId);
            var holo = HoloModule(def, tint);
            holo.Transform = ShipGeometry.ModuleTransform(def, placed.Position, placed.Rotation);
            _ghost.AddChild(holo);
            var edge = tint;
            edge.A = 0.9f;
            // The outline is 0.1 larger than the module and nearly opaque, so its edges stay
            // readable over the translucent hologram.
            _ghost.AddChild(OutlineBox(ShipGeometry.Extents(def) + new Vector3(0.1f, 0.1f, 0.1f), holo.Transform, edge));
            // Facing arrow just past the module's front face.
            holo.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = 0f, BottomRadius = 0.35f, Height = 1f },
                MaterialOverride = GameAssets.Material(new Color(1f, 0.7f, 0.1f, 0.8f), 0.6f, 0.45f, 0f),
                Position = new Vector3(0f, 0f, -(def.Size.Z * 2.5f * 0.5f) - 0.5f),
                RotationDegrees = new Vector3(-90f, 0f, 0f),
            });
        }
    }

    /// <summary>
    /// Draws a see-through fill and a slightly larger outline for each selected module; modules
    /// whose id is not in the catalogue are skipped.
    /// </summary>
    private void RebuildSelection()
    {
        if (_selRoot == null) return;
        foreach (var child in _selRoot.GetChildren())
            child.QueueFree();
        foreach (var pm in _bp.Modules.Where(m => _selection.Contains(m.Slot)))
        {
            if (!GameData.Modules.TryGet(pm.ModuleId, out var def)) continue;
            var xf = ShipGeometry.ModuleTransform(def, pm.Position, pm.Rotation);
            var fill = GameAssets.Material(new Color(0.37f, 0.82f, 1f, 0.14f), 0f, 1f, 0.6f);
            // Depth testing is off so the selection shows through modules in front of it.
            fill.NoDepthTest = true;
            _selRoot.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = ShipGeometry.Extents(def) + new Vector3(0.15f, 0.15f, 0.15f) },
                MaterialOverride = fill,
                Transform = xf,
            });
            _selRoot.AddChild(OutlineBox(ShipGeometry.Extents(def) + new Vector3(0.18f, 0.18f, 0.18f), xf, new Color(0.55f, 0.92f, 1f)));
        }
    }

    /// <summary>
    /// Does nothing until both the overlay root and a validation report exist, because several
    /// overlays read report stats and issues.
    /// </summary>
    private void RebuildOverlay()
    {
        if (_overlayRoot == null || _report == null) return;
        foreach (var child in _overlayRoot.GetChildren())
            child.QueueFree();
        // The centre-of-mass and crew overlays hide the module models, so every rebuild shows them
        // again before drawing.
        foreach (var node in _visual.Slots.Values)
            node.Visible = true;
        if (_overlay == BuildOverlay.None || _bp.Modules.Count == 0) return;

        var grid = new ShipGrid(_bp, GameData.Modules);
        var stats = _report.Stats;
        switch (_overlay)
        {
            case BuildOverlay.Structure:
            {
                // Component 0 is tinted green and every other connected group red.
                var parts = grid.Components(grid.Modules.Keys);
                for (var i = 0; i < parts.Count; i++)
                    foreach (var slot in parts[i])
                        Tint(grid.Modules[slot], i == 0 ? new Color(0.3f, 0.9f, 0.5f, 0.3f) : new Color(1f, 0.2f, 0.2f, 0.55f));
                StructureLinks(grid, parts);
                break;
            }
            case BuildOverlay.Power:
            {
                foreach (var info in grid.Modules.Values)
                {
                    // Only modules that make or use more than 0.01 power, or hold a battery, are
                    // tinted. Net producers are green, batteries are blue, and consumers are
                    // amber. A consumer's alpha grows with its draw: net -10 gives 0.15 + 0.25 =
                    // 0.4, and net -30 would reach 0.9 but is capped at 0.6.
                    var net = info.Definition.PowerGen - info.Definition.PowerUse;
                    if (Mathf.Abs(net) > 0.01f || info.Definition.BatteryCapacity > 0f)
                        Tint(info, net > 0f
                            ? new Color(0.3f, 1f, 0.4f, 0.45f)
                            : info.Definition.BatteryCapacity > 0f
                                ? new Color(0.3f, 0.6f, 1f, 0.45f)
                                : new Color(1f, 0.65f, 0.1f, Mathf.Clamp(0.15f + -net / 40f, 0.15f, 0.6f)));
                }
                PowerLines(grid, stats);
                break;
            }
            case BuildOverlay.Thrust:
            {
                var plume = new Color(0.45f, 0.8f, 1f, 0.75f);
                foreach (var info in grid.Modules.Values.Where(m => m.Definition.Thrust > 0f))
                {
                    // The divisor is at least 1, so a ship without thrust does not divide by zero.
                    // A 0.25 share gives a plume length of 2.2 and a radius of 0.175.
                    var share = info.Definition.Thrust / Mathf.Max(stats.TotalThrust, 1f);
                    var length = 1.2f + share * 4f;
                    var radius = 0.1f + share * 0.3f;
                    var exhausts = new List<(Vector3 Pos, Vector3 Dir)>();
                    if (_visual.Slots.TryGetValue(info.Placed.Slot, out var slotNode))
                    {
                        // Exhaust markers are found in the model's scene tree, so their global
                        // transforms are converted into the overlay root's space. Each plume
                        // points along the marker's local Z.
                        var toLocal = _overlayRoot.GlobalTransform.AffineInverse();
                        foreach (var found in slotNode.FindChildren("EXHAUST_*", "", true, false))
                        {
                            if (found is Node3D marker)
                            {
                                var xf = toLocal * marker.GlobalTransform;
                                exhausts.Add((xf.Origin, xf.Basis.Z.Normalized()));
                            }
                        }
                    }
                    if (exhausts.Count == 0)
                    {
                        // No exhaust markers in the model: use the module's rear face.
                        var fwd = ShipGeometry.V(Directions.ToVector3(info.Forward)).Normalized();
                        var centre = ShipGeometry.V(info.CenterMeters(2.5f));
                        // Half the module's depth measured along its facing, so the fallback plume
                        // starts on the rear face.
                        var half = 0.5f * Mathf.Abs(ShipGeometry.V(info.RotatedSize).Dot(fwd)) * 2.5f;
                        exhausts.Add((centre - fwd * half, -fwd));
                    }
                    foreach (var (pos, dir) in exhausts)
                        Cone(pos, dir, length / Mathf.Sqrt((float)exhausts.Count), radius, plume);
                }
                NetThrust(grid, stats);
                break;
            }
            case BuildOverlay.Com:
            {
                AddMarker(ShipGeometry.V(stats.CenterOfMass), new Color(1f, 0.8f, 0.1f), 0.8f);
                // Only directional thrusters facing the ship's forward direction count toward the
                // centre of thrust.
                var mains = grid.Modules.Values
                    .Where(m => m.Definition.IsDirectionalThruster && m.Forward == Direction.Forward)
                    .ToList();
                if (mains.Count > 0)
                {
                    // Thrust-weighted average of the engine centres.
                    var centreOfThrust = mains.Aggregate(Vector3.Zero, (acc, m) => acc + ShipGeometry.V(m.CenterMeters(2.5f)) * m.Definition.Thrust)
                        / mains.Sum(m => m.Definition.Thrust);
                    AddMarker(centreOfThrust, new Color(0.3f, 0.7f, 1f), 0.6f);
                    // A 60-unit line through the centre of thrust, rotated onto the Z axis, makes
                    // any sideways offset from the centre-of-mass marker visible.
                    _overlayRoot.AddChild(new MeshInstance3D
                    {
                        Mesh = new CylinderMesh { TopRadius = 0.08f, BottomRadius = 0.08f, Height = 60f },
                        MaterialOverride = GameAssets.Material(new Color(0.3f, 0.7f, 1f, 0.5f), 0.6f, 0.45f, 0f),
                        Position = centreOfThrust,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                    });
                }
                // The models are hidden and replaced with faint boxes so the markers inside the
                // hull can be seen.
                foreach (var node in _visual.Slots.Values)
                    node.Visible = false;
                foreach (var info in grid.Modules.Values)
                    Tint(info, new Color(0.6f, 0.65f, 0.7f, 0.15f));
                break;
            }
            case BuildOverlay.Heat:
            {
                foreach (var info in grid.Modules.Values)
                {
                    var net = info.Definition.HeatGen - info.Definition.HeatDissipation;
                    if (Mathf.Abs(net) > 0.01f)
                    {
                        // Strength scales with net heat over 30, clamped to 0.2 to 1. Net +15
                        // gives k 0.5, for alpha 0.45 on a heat source or 0.375 on a cooler.
                        var k = Mathf.Clamp(Mathf.Abs(net) / 30f, 0.2f, 1f);
                        Tint(info, net > 0f
                            ? new Color(1f, 0.35f, 0.1f, 0.25f + 0.4f * k)
                            : new Color(0.3f, 0.7f, 1f, 0.2f + 0.35f * k));
                    }
                }
                break;
            }
            case BuildOverlay.Weapons:
            {
                foreach (var info in grid.Modules.Values.Where(m => m.Definition.WeaponId != null))
                {
                    var fwd = ShipGeometry.V(Directions.ToVector3(info.Forward)).Normalized();
                    // An arc is drawn red when any report issue of this code lists the weapon's
                    // slot.
                    var blocked = _report.Issues.Any(i => i.Code == "weapon_arc_blocked"
                        && i.Slots != null && i.Slots.Contains(info.Placed.Slot));
                    var range = 30f;
                    var mat = GameAssets.Material(blocked ? new Color(1f, 0.25f, 0.2f, 0.22f) : new Color(1f, 0.55f, 0.35f, 0.16f), 0f, 1f, 0.8f);
                    // Culling is off so the cone is visible from inside as well as outside.
                    mat.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                    var arc = new MeshInstance3D
                    {
                        Mesh = new CylinderMesh { TopRadius = range * 0.55f, BottomRadius = 0.2f, Height = range, RadialSegments = 24, Rings = 1 },
                        MaterialOverride = mat,
                    };
                    _overlayRoot.AddChild(arc);
                    // The cone's narrow base is at -Y; the rotation maps +Y onto the facing, and
                    // centring it 15 units out puts the narrow end at the module centre.
                    arc.Position = ShipGeometry.V(info.CenterMeters(2.5f)) + fwd * range * 0.5f;
                    arc.Basis = new Basis(new Quaternion(Vector3.Up, fwd));
                    Tint(info, blocked ? new Color(1f, 0.2f, 0.2f, 0.5f) : new Color(1f, 0.5f, 0.3f, 0.35f));
                }
                break;
            }
            case BuildOverlay.Crew:
            {
                var interior = new InteriorGrid(grid, null);
                // Collects every slot named by an unreachable crew station issue; an issue with no
                // slots adds nothing.
                var stranded = _report.Issues
                    .Where(i => i.Code == "unreachable_crew_station")
                    .SelectMany(i => i.Slots ?? Array.Empty<int>())
                    .ToHashSet();
                // Entry cells are drawn amber and other walkable cells blue, lifted 0.1 above the
                // floor position.
                foreach (var cell in interior.Walkable)
                    _overlayRoot.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(2.3f, 0.1f, 2.3f) },
                        MaterialOverride = GameAssets.Material(interior.Entries.Contains(cell) ? new Color(1f, 0.7f, 0.1f, 0.7f) : new Color(0.2f, 0.6f, 1f, 0.55f), 0.6f, 0.45f, 0f),
                        Position = InteriorGrid.FloorPos(cell) + new Vector3(0f, 0.1f, 0f),
                    });
                foreach (var seat in interior.Seats)
                    AddMarker(seat.LocalPos + new Vector3(0f, 0.9f, 0f), stranded.Contains(seat.Slot) ? UiTheme.Red : UiTheme.Cyan, 0.45f);
                // Ladders and ramps are found by an ordinal substring match on the module id.
                foreach (var info in grid.Modules.Values.Where(m => m.Definition.Id.Contains("ladder", StringComparison.Ordinal)
                                                                  || m.Definition.Id.Contains("ramp", StringComparison.Ordinal)))
                    Tint(info, new Color(0.35f, 1f, 0.75f, 0.45f));
                foreach (var node in _visual.Slots.Values)
                    node.Visible = false;
                foreach (var info in grid.Modules.Values.Where(m => !m.Definition.Walkable))
                    Tint(info, new Color(0.6f, 0.65f, 0.7f, 0.1f));
                break;
            }
        }

        // Boxes use the rotated size, so they are axis-aligned with no transform, padded by 0.1 to
        // sit just outside the module.
        void Tint(PlacedModuleInfo info, Color color) =>
            _overlayRoot.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = ShipGeometry.V(info.RotatedSize) * 2.5f + new Vector3(0.1f, 0.1f, 0.1f) },
                MaterialOverride = GameAssets.Material(color, 0.6f, 0.45f, 0f),
                Position = ShipGeometry.V(info.CenterMeters(2.5f)),
            });
    }

    /// <summary>
    /// Markers use a depth-test-free material so they stay visible through the hull.
    /// </summary>
    private void AddMarker(Vector3 p, Color c, float r) =>
        _overlayRoot.AddChild(new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = r, Height = r * 2f },
            MaterialOverride = MarkerMat(c),
            Position = p,
        });

    private static StandardMaterial3D MarkerMat(Color c)
    {
        var mat = GameAssets.Material(c, 0f, 1f, 3f);
        mat.NoDepthTest = true;
        return mat;
    }

    /// <summary>
    /// The name is trimmed into the blueprint before serializing, so the saved name and the toast
    /// text match.
    /// </summary>
    private async Task Save(bool asNew)
    {
        _bp.Name = _name.Text.Trim();
        // The serialized blueprint is parsed back into a JSON node, so it is sent as a nested
        // object rather than a string.
        var body = new JsonObject
        {
            ["name"] = _bp.Name,
            ["blueprint"] = JsonNode.Parse(BlueprintSerializer.Serialize(_bp, false)),
        };
        await Busy(asNew ? _saveAs : _save, async () =>
        {
            // Creates a new record with POST when saving as new or when no id exists yet, and
            // otherwise updates the current id with PUT.
            var res = asNew || _bpId == null
                ? await App.Api.Post("api/blueprints", body)
                : await App.Api.Put("api/blueprints/" + _bpId, body);
            // A failed request ends the save quietly, leaving the id and buttons unchanged.
            if (!res.Ok) return;
            // Keeps the old id when the response has none. After a save-as, the editor follows the
            // new copy.
            _bpId = ApiClient.Str(res.Data, new[] { "id" }) ?? _bpId;
            // The server's validity flag is read as a string and compared to "true".
            var valid = ApiClient.Str(res.Data, new[] { "isValid" }) == "true";
            UiToast.Show(valid
                    ? $"Blueprint '{_bp.Name}' saved."
                    : $"Blueprint '{_bp.Name}' saved (not valid yet: cannot be built).",
                valid ? UiTheme.Green : UiTheme.Amber, 4f);
            await Data.Refresh();
            UpdateButtons();
        });
    }

    public bool Cutaway => _cutaway;
    public double CutawayLastMs { get; private set; }
    public (int doors, int links, int walls) CutawayMarks { get; private set; }

    private Control CutawayButton()
    {
        // The tool's own callback is empty; toggling is handled by the Toggled subscription below.
        _cutB = Tool("Cutaway", "◩", "C", "Look into the ship (hull skin off). Shift+C cycles the cut: TOP (build layer cut at half height, layers above hidden), SIDE (longitudinal centre plane: decks stacked), FRONT (transverse slice, [ ] or Alt+PgUp/PgDn move it).\nGreen = door, amber = ladder / ramp, red = wall between unconnected areas",
            () => {}, true);
        _cutB.ButtonPressed = _cutaway;
        _cutB.Toggled += SetCutaway;
        var kit = UiTheme.HBox(1);
        kit.Name = "CutawayGroup";
        kit.AddChild(_cutB);
        _cutAxisBox = UiTheme.HBox(1);
        _cutAxisBox.Name = "CutAxis";
        foreach (var (a, glyph, hint) in new (CutAxis, string, string)[]
        {
            (CutAxis.Top, "T", "Cut: TOP — the build layer at half height (PgUp/PgDn = layer)"),
            (CutAxis.Longitudinal, "S", "Cut: SIDE — longitudinal, along the ship's centre plane: every deck stacked (Side view)"),
            (CutAxis.Transverse, "F", "Cut: FRONT — transverse slice across the hull ([ / ] or Alt+PgUp/PgDn move it, Front view)")})
        {
            // Each axis button's lambda captures the axis value from its own iteration.
            var axis = a;
            var b = UiTheme.NavButton(glyph, () => SetCutAxis(axis, true), hint);
            b.CustomMinimumSize = new Vector2(26, 30);
            b.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            _cutAxisButtons[axis] = b;
            _cutAxisBox.AddChild(b);
        }
        kit.AddChild(_cutAxisBox);
        // Runs after all axis buttons are registered, so they can reflect the current cutaway
        // state.
        SyncCutAxisUi();
        return kit;
    }

    public void SetCutaway(bool on)
    {
        // Returns early only when both the value and the button already agree.
        if (on == _cutaway
            // Same value still resyncs the button when its pressed state disagrees.
            && (_cutB == null || _cutB.ButtonPressed == on))
            return;
        _cutaway = on;
        // Setting the button without emitting a signal avoids re-entering this method through
        // Toggled.
        _cutB?.SetPressedNoSignal(on);
        _cutB?.QueueRedraw();
        UiPrefs.Set("builder_cutaway", on);
        SyncCutAxisUi();
        if (!on)
        {
            // Turning the cutaway off restores whatever the cut changed. Turning it on only
            // triggers a rebuild through Changed.
            RestoreCutaway();
        }
        Changed(false);
    }

    private void CutawayPreBuild()
    {
        // The hook is attached at most once, and only after both roots exist.
        if (!_cutHooked && _overlayRoot != null && _flagRoot != null)
        {
            _cutHooked = true;
            // Anything added while the cutaway is on gets clipped as it enters the tree.
            foreach (var root in new[] { _overlayRoot, _flagRoot })
                root.ChildEnteredTree += n =>
                {
                    // The check runs when each node is added, so turning the cutaway off later
                    // stops new nodes from being clipped.
                    if (_cutaway) ClipSubtree(n);
                };
        }
        // The hull skin is shown only when neither the raw view nor the cutaway is active.
        _visual.SkinEnabled = !(_rawB?.ButtonPressed ?? false) && !_cutaway;
    }
}
