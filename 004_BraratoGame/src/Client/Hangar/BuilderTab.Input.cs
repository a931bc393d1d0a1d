using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

namespace Brarato.Game.Client.Hangar;

/// <summary>Ship builder: an unlimited blueprint sandbox. Pick a part, click to place (snapping to
/// neighbours, rotating freely), select/move/delete, undo. It only edits a
/// blueprint -- more modules means heavier, costlier, slower ships everywhere it's used.</summary>
public partial class BuilderTab : HangarTab
{
    /// <summary>Where the tool should land for each of <paramref name="anchors"/> (with the tool's rotation),
    /// plus its symmetry twin. Centre modules mirror onto themselves. Twins that wouldn't fit are
    /// flagged, not dropped, so the ghost shows the asymmetry instead of hiding it. The first module
    /// on an empty hull *is* the axis: it mirrors about its own column.</summary>
    List<(PlacedModule m, bool ok)> PlanPlacements(IReadOnlyList<Int3> anchors)
    {
        var plan = new List<(PlacedModule, bool)>();
        if (_tool == null)
            return plan;
        var def = GameData.Modules.Get(_tool);
        var taken = new List<PlacedModule>(); // what this batch has placed, for the overlap test
        var seen = new HashSet<Int3>();
        void Try(Int3 p, byte r)
        {
            // Dedup is by cell only; a second request for an occupied cell is dropped whatever its
            // rotation.
            if (!seen.Add(p))
                return; // mirror twin coincides with another anchor on the axis
            var pm = new PlacedModule { ModuleId = _tool, Position = p, Rotation = r };
            // Checked here, not in CanPlace: this test counts the batch's own placements, and making
            // that read "already on board" would refuse a whole selection against itself -- no batch
            // could ever move modules into the gaps it creates.
            bool ok = CanPlace(_tool, p, r, taken)
                && _bp.Modules.Count + taken.Count < GameData.Modules.MaxModules;
            // Only accepted entries join taken, so a flagged twin never blocks a later anchor.
            if (ok)
                taken.Add(pm);
            plan.Add((pm, ok));
        }
        // twoC is twice the mirror axis, so an axis through a cell centre stays an integer. On an
        // empty hull the first anchor sets it: anchor X=3 with rotated width 2 gives 8 (axis at
        // x=4); width 1 gives 7 (the middle of cell 3).
        int twoC = _bp.Modules.Count == 0 && anchors.Count > 0
            ? 2 * anchors[0].X + BlueprintSymmetry.RotatedSize(def, _rot).X
            : _mirrorTwoC;
        foreach (var p in anchors)
        {
            Try(p, _rot);
            if (_mirror)
            {
                var (mp, mr) = BlueprintSymmetry.MirrorX(def, p, _rot, twoC);
                if (mp != p)
                    Try(mp, mr); // on the axis the twin is itself
            }
        }
        return plan;
    }

    void DeleteSelection()
    {
        if (_selection.Count == 0)
            return;
        // Push comes before any change to _bp.Modules.
        Push();
        if (_mirror)
        {
            // A mirrored deletion removes both halves; include the reflection of every selected
            // module so the symmetry pair goes together (same cell+rot before the filter runs).
            foreach (var m in _bp.Modules.Where(m => _selection.Contains(m.Slot)).ToList())
            {
                var def = GameData.Modules.Get(m.ModuleId);
                var (mp, mr) = Mirror(def, m.Position, m.Rotation);
                var twin = _bp.Modules.FirstOrDefault(o =>
                    o.ModuleId == m.ModuleId && o.Position == mp && o.Rotation == mr);
                if (twin != null)
                    _selection.Add(twin.Slot);
            }
        }
        // The twins were added to the selection above, so this one filter removes both halves of
        // each pair.
        _bp.Modules.RemoveAll(m => _selection.Contains(m.Slot));
        _selection.Clear();
        GameAssets.Play2D(this, "inventory_move");
        Changed(false);
    }

    void Copy()
    {
        // `with { }` makes a copy of each record, so later edits to the blueprint do not change
        // what gets pasted.
        _clipboard = _bp.Modules.Where(m => _selection.Contains(m.Slot)).Select(m => m with { }).ToList();
        UiToast.Show($"Copied {_clipboard.Count} module(s). Paste with Ctrl+V, then click to place.",
            UiTheme.Cyan, 3f);
        UpdateButtons();
    }

    void Paste()
    {
        if (_clipboard is not { Count: > 0 })
            return;
        // Clearing the tool sends the next click to PlacePaste instead of starting a placement
        // drag.
        _pasting = true;
        _tool = null;
        _selection.Clear();
        RebuildSelection();
        RebuildGhost();
    }

    void PlacePaste(Int3 anchor)
    {
        // Corner is the lowest X, Y and Z over the copied positions. For example, (2,0,5) and
        // (4,1,3) give (2,0,3); with anchor (10,0,0) they land at (10,0,2) and (12,1,0).
        var ox = _clipboard.Select(m => m.Position).Aggregate(Int3.Min); // keep the paste intact
        var taken = new List<PlacedModule>();
        foreach (var m in _clipboard)
        {
            var np = m.Position - ox + anchor;
            // Every member is checked before anything is added. taken holds the earlier members,
            // so the copied modules are also tested against each other. A single refusal cancels
            // the whole paste.
            if (!CanPlace(m.ModuleId, np, m.Rotation, taken))
            {
                UiToast.Show("Paste blocked: overlaps existing modules.", UiTheme.Red);
                return;
            }
            taken.Add(m with { Position = np });
        }
        // Push runs only once the whole paste has passed the check, so a blocked paste records
        // nothing.
        Push();
        _selection.Clear();
        foreach (var m in taken)
            _selection.Add(_bp.Add(m.ModuleId, m.Position, m.Rotation).Slot);
        _pasting = false; // keep the pasted result selected, like the other placement modes
        Changed(false);
    }

    void UprightHint(ModuleDefinition d, string what)
    {
        // The toast says which kind of authored constraint blocked the rotation.
        string msg = d.AllowedRotations == RotationRule.Yaw
            ? $"{d.Name}: only rotation around Y — floor must stay down ({what} blocked)"
            : $"{d.Name}: this orientation is not allowed ({what} blocked)";
        UiToast.Show(msg, UiTheme.Amber);
        GameAssets.Play2D(this, "ui_deny");
        LastHint = msg; // shown in the inspector (feedback screenshot may run before the toast renders)
    }

    /// <summary>Last rejection message — survives a screenshot that races the toast.</summary>
    public string LastHint { get; private set; }

    /// <summary>Rotates every selected module 90° about a world axis. The group is shifted back so its
    /// lowest corner stays where it was, so a two-module engine block turns in place instead of
    /// swinging loose from an arbitrary slot.</summary>
    void Rotate(Int3 axis)
    {
        // Stamps are handled first so the module paths below only ever see placed modules.
        if (StampRotate(axis))
            return;
        // axis unit vector --> which of the 24 yaw/pitch/roll steps it is.
        byte step = RotStep(axis);
        string what = axis.Y != 0 ? "Y" : axis.X != 0 ? "X" : "Z";

        if (_tool != null && !_pasting) // manual: turn the part that's about to be placed
        {
            var toolDef = GameData.Modules.Get(_tool);
            byte n = ManualRotate(axis, step);
            if (!toolDef.IsRotationAllowed(n))
            {
                UprightHint(toolDef, "Rot " + what);
                return;
            }
            SetManualRot(n);
            SetTool(_tool); // rebuilds the ghost at the same cell
            return;
        }

        var sel = _bp.Modules.Where(m => _selection.Contains(m.Slot)).ToList();
        if (sel.Count == 0)
        {
            UiToast.Show("Select a module (or pick one in the palette) to rotate it.", UiTheme.TextDim, 2f);
            return;
        }
        // A selection can mix rotation rules. Rotate happens as one batch, so we check every member
        // against the target rotation before touching any of them, and refuse the whole batch if any
        // member's rules forbid its new orientation.
        var wouldUpend = sel.FirstOrDefault(m =>
            !GameData.Modules.Get(m.ModuleId).IsRotationAllowed(GridRotation.Compose(m.Rotation, step)));
        // The whole batch is refused before Push, so a blocked rotation leaves nothing to undo and
        // changes no module.
        if (wouldUpend != null && GameData.Modules.Get(wouldUpend.ModuleId) is { } wouldUpendDef)
        {
            UprightHint(wouldUpendDef, "Rot " + what);
            return;
        }
        // Pivot on the bounding box's lower corner: the rotated group is shifted back so its lowest
        // corner lands where the old one was, and a one-module selection stays rooted where it is.
        var oldMin = new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
        var newMin = oldMin;
        var planned = new List<(PlacedModule m, Int3 cell, byte rot)>();
        foreach (var m in sel)
        {
            var def = GameData.Modules.Get(m.ModuleId);
            var cell = new Int3(int.MaxValue, int.MaxValue, int.MaxValue);
            // A rotated unit cell keeps one corner on the rotated point; its lowest corner is offset
            // by the negative components of the rotated unit diagonal.
            var inner = GridRotation.Rotate(step, new Int3(1, 1, 1));
            var o = new Int3(Math.Min(0, inner.X), Math.Min(0, inner.Y), Math.Min(0, inner.Z));
            foreach (var w in ShipGeometry_Cells(def, m.Position, m.Rotation))
            {
                oldMin = Int3.Min(oldMin, w);
                cell = Int3.Min(cell, GridRotation.Rotate(step, w) + o);
            }
            newMin = Int3.Min(newMin, cell);
            planned.Add((m, cell, GridRotation.Compose(m.Rotation, step)));
        }
        // Apply: shift the rotated set so its lowest corner lands back on `oldMin`.
        var recentre = oldMin - newMin;
        // The group turns rigidly, so only the modules outside the selection can be in the way.
        var occupied = new HashSet<Int3>(_bp.Modules
            .Where(m => !_selection.Contains(m.Slot) && GameData.Modules.TryGet(m.ModuleId, out _))
            .SelectMany(m => ShipGeometry_Cells(GameData.Modules.Get(m.ModuleId), m.Position, m.Rotation)));
        if (planned.Any(p => ShipGeometry_Cells(GameData.Modules.Get(p.m.ModuleId), p.cell + recentre, p.rot)
                .Any(occupied.Contains)))
        {
            UiToast.Show("Rotate blocked: overlaps existing modules.", UiTheme.Red);
            return;
        }
        Push();
        foreach (var (m, cell, rot) in planned)
        {
            int i = _bp.Modules.IndexOf(m);
            _bp.Modules[i] = m with { Position = cell + recentre, Rotation = rot };
        }
        GameAssets.Play2D(this, "ui_confirm");
        Changed(false);
    }

    /// <summary>Which of the 24 orientations a 90° turn about a unit (local) axis is, judged by what
    /// that unit vector becomes -- X, then Y, then Z disambiguate.</summary>
    static byte RotStep(Int3 axis)
    {
        byte step = 0;
        for (byte r = 0; r < 24; r++)
        {
            var mx = GridRotation.Rotate(r, new Int3(1, 0, 0));
            var my = GridRotation.Rotate(r, new Int3(0, 1, 0));
            // Only the axis component that is non-zero matters, not its sign, and Y is checked
            // first. If no step matches, the result is 0.
            if (axis.Y != 0 ? mx == new Int3(0, 0, -1) && my == new Int3(0, 1, 0)
                : axis.X != 0 ? mx == new Int3(1, 0, 0) && my == new Int3(0, 0, 1)
                : mx == new Int3(0, 1, 0) && my == new Int3(-1, 0, 0))
            {
                step = r;
                break;
            }
        }
        return step;
    }

    // --- picking ----------------------------------------------------------------------------------------

    (Int3 cell, Int3 normal, int slot)? Pick(Vector2 screen)
    {
        var (o, d) = Screen.Stage.Ray(screen);
        float best = float.MaxValue;
        (Int3 cell, Int3 normal, int slot)? hit = null;
        foreach (var m in _bp.Modules)
        {
            if (!GameData.Modules.TryGet(m.ModuleId, out var def))
                continue;
            foreach (var c in ShipGeometry_Cells(def, m.Position, m.Rotation))
            {
                // Cells are 2.5 units wide; cell c spans 2.5·c to 2.5·c+2.5 on each axis.
                var box = new Aabb(ShipGeometry.V(c) * 2.5f,
                    Vector3.One * 2.5f);
                // The nearest box along the ray wins; a box at an equal distance keeps the earlier
                // hit.
                if (!RayBox(o, d, box, out float t, out var normal) || t >= best)
                    continue;
                best = t;
                hit = (c, new Int3(Mathf.RoundToInt(normal.X), Mathf.RoundToInt(normal.Y), Mathf.RoundToInt(normal.Z)), m.Slot);
            }
        }
        if (hit != null)
            return hit;
        // nothing there: build on the active build layer (the floor plane for the first part)
        float py = _layer * 2.5f;
        // A ray close to parallel with the build plane never reaches it, which avoids dividing by
        // a tiny d.Y.
        if (Mathf.Abs(d.Y) > 1e-4f)
        {
            float t = (py - o.Y) / d.Y;
            // A negative t means the plane is behind the camera.
            if (t > 0)
            {
                var p = o + d * t;
                // A zero normal and slot -1 mark a plane pick rather than a module face.
                return (new Int3(Mathf.FloorToInt(p.X / 2.5f), _layer,
                    Mathf.FloorToInt(p.Z / 2.5f)), new Int3(0, 0, 0), -1);
            }
        }
        return null;
    }

    static bool RayBox(Vector3 o, Vector3 d, Aabb b, out float t, out Vector3 normal)
    {
        t = 0;
        normal = Vector3.Zero;
        float enter = float.MinValue, exit = float.MaxValue;
        for (int i = 0; i < 3; i++)
        {
            float origin = o[i], dir = d[i], min = b.Position[i], max = b.End[i];
            float t0, t1, n;
            // A ray parallel to this slab can only hit if its origin already lies between the two
            // faces.
            if (Mathf.Abs(dir) < 1e-8f)
            {
                if (origin < min || origin > max)
                    return false;
                continue;
            }
            t0 = (min - origin) / dir;
            t1 = (max - origin) / dir;
            // A ray moving toward +axis enters through the min face, whose normal points -axis.
            // The swap below flips both the times and the normal when dir is negative.
            n = -1f;
            if (t0 > t1)
                (t0, t1, n) = (t1, t0, 1f);
            if (t0 > enter)
            {
                enter = t0;
                // The normal belongs to the axis whose entry time was latest, which is the face
                // the ray actually crosses.
                normal = Vector3.Zero;
                normal[i] = n;
            }
            exit = Mathf.Min(exit, t1);
            if (enter > exit)
                return false;
        }
        t = enter;
        // Requiring enter > 0 rejects boxes behind the ray and boxes that contain its origin.
        return enter > 0;
    }

    /// <summary>Where the module would drop: the pick cell shifted a cell along the face normal, then
    /// shifted back to centre the module on that column.</summary>
    Int3 AnchorFor(string moduleId, Int3 cell, Int3 normal)
    {
        // Rotated/movable modules are no longer 1x1x1. Where the module *centres* on the
        // chosen face depends on its cell-size along the picked axis. To keep the face
        // click intuitive: along the picked normal, anchor just past the face; along the
        // other two axes, centre the module (floor-ward when that axis is even). A pick on
        // the build plane itself (no face) keeps the layer instead of centring vertically.
        var size = ShipGeometry.RotatedSize(GameData.Modules.Get(moduleId), _rot);
        var q = cell + normal;
        int Span(int at, int along, int dim)
        {
            if (along < 0)
                return at - dim + 1; // the module ends at the new cell
            if (along > 0)
                return at;           // the module starts at the new cell
            // Example: dim 1 gives at, dim 2 gives at, dim 3 gives at-1, dim 4 gives at-1.
            return at - (dim - 1) / 2; // toward -axis: floor-ward of the centre for even dims
        }
        return new Int3(Span(q.X, normal.X, size.X),
            normal == new Int3(0, 0, 0) ? q.Y : Span(q.Y, normal.Y, size.Y),
            Span(q.Z, normal.Z, size.Z));
    }

    // --- input ------------------------------------------------------------------------------------------

    public override void _UnhandledInput(InputEvent e)
    {
        if (!IsVisibleInTree())
            return;
        if (_walk != null)
        {
            WalkInput(e); // Walk mode eats everything
            return;
        }
        if (HullBrushInput(e))
            return;
        if (RoomsInput(e))
            return;
        if (DetailsInput(e))
            return;
        switch (e)
        {
            // While _simMouse is set, real mouse motion is ignored so it cannot move the hover.
            case InputEventMouseMotion mm when _simMouse == null:
                if (_drag != null)
                    DragMove(mm.Position, mm.ShiftPressed);
                else
                {
                    UpdateHover(mm.Position);
                    FaceHover(mm.Position);
                }
                break;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } b:
                GetViewport().GuiReleaseFocus(); // re-arm keyboard after a slider
                Click(b.Position, b.ShiftPressed);
                GetViewport().SetInputAsHandled();
                break;
            case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left } u when _drag != null:
                DragEnd(u.Position, u.ShiftPressed);
                GetViewport().SetInputAsHandled();
                break;
            // Right-click cancels a drag in flight.
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right } when _drag != null:
                DragCancel();
                GetViewport().SetInputAsHandled();
                break;
            // Echo events are skipped, so holding a key fires its action once.
            case InputEventKey kk when kk.Pressed && !kk.Echo:
                if (HandleKey(kk))
                    GetViewport().SetInputAsHandled();
                break;
        }
    }

    /// <summary>True while a text or number field has the keyboard. Builder keys are single
    /// letters, layer digits and brackets -- left live, typing a hull name would rotate the
    /// tool and build upward as it lands.</summary>
    bool EditingText()
    {
        var f = GetViewport().GuiGetFocusOwner();
        return f switch
        {
            LineEdit le => le.IsEditing() && le.IsVisibleInTree(),
            TextEdit te => te.IsVisibleInTree(),
            SpinBox sb => sb.GetLineEdit().IsEditing(), // the inner box has the keyboard, not the spinbox
            _ => false,
        };
    }

    // Keys are caught on _Input (tree order sees them before any focused control gets a chance to
    // swallow them as text), but mouse keeps UnhandledInput so the GUI owns its own clicks.
    public override void _Input(InputEvent e) // never while typing
    {
        if (_walk != null || !IsVisibleInTree() || e is not InputEventKey kk || !kk.Pressed || kk.Echo || EditingText())
            return;
        if (GetViewport().GuiGetHoveredControl() != null && GetViewport().GuiGetFocusOwner() == null)
            return; // a panel has the pointer (e.g. a text field); let its own GuiInput handle it
        if (HandleKey(kk))
            GetViewport().SetInputAsHandled();
    }

    /// <summary>Runs a build shortcut as if the key had arrived -- for verification screenshots
    /// and harness scripts; the real path is _Input.</summary>
    public void TestKey(Key key, bool ctrl = false, bool alt = false, bool shift = false)
    {
        var ev = new InputEventKey
        {
            Keycode = key,
            PhysicalKeycode = key,
            Pressed = true,
            CtrlPressed = ctrl,
            AltPressed = alt,
            ShiftPressed = shift,
        };
        // Pushed through the viewport, the event reaches _Input the same way a real key press
        // does.
        GetViewport().PushInput(ev);
    }

    void UpdateHover(Vector2 screen) => HoverPick(Pick(screen));

    /// <summary>Applies a pick result (or none): stamp/selection/placement hover. Split out so
    /// the verification harness can drive the ghost without a synthetic mouse.</summary>
    void HoverPick((Int3 cell, Int3 normal, int slot)? p)
    {
        // The hover slot is -1 when nothing is under the pointer.
        _hoverSlot = p?.slot ?? -1;
        if (StampHover(p))
            return;
        if (p is null || (_tool == null && !_pasting))
        {
            _hoverCell = null;
            _hoverReason = null;
            RebuildGhost();
            return;
        }
        var (cell, normal, _) = p.Value;
        if (!_pasting)
            ApplyAutoOrient(normal); // face direction picks the orientation
        // A paste anchors one cell past the face without centring, because the clipboard keeps its
        // own layout.
        _hoverAnchor = _pasting ? cell + normal : AnchorFor(_tool, cell, normal);
        _hoverCell = new Vector3I(_hoverAnchor.X, _hoverAnchor.Y, _hoverAnchor.Z);
        _hoverReason = _pasting ? null : PlaceReason(_tool, _hoverAnchor, _rot, out _hoverWarn);
        // A placement that only has a warning still counts as valid.
        _hoverValid = _pasting || _hoverReason == null || _hoverWarn;
        _hoverFace = (cell, normal);
        RebuildGhost();
    }

    void Click(Vector2 screen, bool shift)
    {
        // The hover is recomputed from the click position, so a click acts on where it landed
        // rather than on the last mouse motion.
        UpdateHover(screen);
        if (StampClick())
            return;
        if (FaceClick(shift))
            return;
        if (_pasting && _hoverCell != null)
        {
            PlacePaste(_hoverAnchor);
            return;
        }
        if (_tool != null && _hoverCell != null)
            DragBegin(_hoverAnchor, shift, screen);
        else if (_tool == null)
        {
            if (!shift)
                _selection.Clear();
            // With shift held the click toggles the module in the selection. Without shift the
            // selection was just cleared, so the module is added. A click on empty space (slot -1)
            // only clears.
            if (_hoverSlot >= 0 && !_selection.Remove(_hoverSlot))
                _selection.Add(_hoverSlot);
            RebuildSelection();
            UpdateButtons();
        }
    }
}
