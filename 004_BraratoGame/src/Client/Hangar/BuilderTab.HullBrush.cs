using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using static Brarato.Game.Sim.ShipGeometry;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    // Hull brush keys: H toggles the brush, Esc puts it down, the rest turn or pick the shape.
    private bool HullBrushKey(InputEventKey k)
    {
        bool ctrl = k.CtrlPressed || k.MetaPressed;
        if (k.Keycode == Key.H && !ctrl && !k.AltPressed)
        {
            // Hull painting is an advanced action; Simple mode only shows a hint.
            if (!BuilderAdvanced) { AdvancedOnlyHint("Hull brush"); return true; }
            SetHullBrush(!_hullBrush); return true;
        }
        if (!_hullBrush) return false;
        if (k.Keycode == Key.Escape) { SetHullBrush(false); return true; }
        // Ctrl and Alt combinations are left to other handlers while the brush is up.
        if (ctrl || k.AltPressed) return false;
        // Q/R: turn the shape about +Y, T about +X, V/Y about +Z; E turns it back about +Y.
        Int3? axis = k.Keycode switch
        {
            Key.Q or Key.R => new Int3(0, 1, 0),
            Key.T => new Int3(1, 0, 0),
            Key.V or Key.Y => new Int3(0, 0, 1),
            _ => null,
        };
        if (axis is { } ax) { TurnBrushShape(ax, 1); return true; }
        // Three quarter-turns equal one turn back.
        if (k.Keycode == Key.E) { TurnBrushShape(new Int3(0, 1, 0), 3); return true; }
        // [ / ]: step through the shapes.
        if (k.Keycode is Key.Bracketleft or Key.Bracketright)
        {
            // Adding Length - 1 and taking the modulo steps back one with wrap-around and keeps
            // the index non-negative. With 5 shapes, "[" from index 0 gives 4 % 5 = 4. A shape
            // missing from the list (IndexOf -1) lands on 0 for "]".
            int idx = Array.IndexOf(HullShapes.All, _brushShape)
                      + (k.Keycode == Key.Bracketright ? 1 : HullShapes.All.Length - 1);
            SetBrushShape(HullShapes.All[idx % HullShapes.All.Length]); return true;
        }
        return false;
    }

    // Turn the brush shape `times` quarter-turns about a module axis.
    private void TurnBrushShape(Int3 axis, int times)
    {
        for (int n = 0; n < times; n++) _brushRot = GridRotation.Compose(_brushRot, RotStep(axis));
        if (_brushShape == HullCellShape.None)
            UiToast.Show("Pick a shape (Slope, Wedge, ...) in the shape row to turn it.", UiTheme.TextDim, 2f);
        RebuildHullBrushOverlay();
    }

    // LMB paints fill cells (Shift paints preserve cells, Alt erases, Ctrl reshapes fill
    // cells already there). A right click without a drag marks one cell as preserve
    // (Alt clears it).
    private bool HullBrushInput(InputEvent e)
    {
        if (!_hullBrush) return false;
        // The brush stands down on any other mode going live (place / paste), so two tools
        // never fight over the same click.
        if (_tool != null || _pasting) { SetHullBrush(false); return false; }
        switch (e)
        {
            case InputEventMouseMotion mm:
                // One gesture keeps the shape it began with (Ctrl may come up a beat late).
                _brushReshape = _stroke == null ? mm.CtrlPressed || mm.MetaPressed : _brushReshape;
                // During a stroke the hover preview uses the stroke's mode, not the keys held now.
                BrushHover(mm.Position, _stroke is { } hs ? hs.Mode
                    : BrushMode(mm.ShiftPressed, mm.AltPressed, false));
                if (_stroke is { } st && _brushHover is { } cell)
                    BrushPaint(cell, st.Mode);
                return true;
            case InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb:
                GetViewport().GuiReleaseFocus(); // let the click read as a build gesture, not button activation
                _brushReshape = mb.CtrlPressed || mb.MetaPressed;
                BrushBegin(mb.Position, BrushMode(mb.ShiftPressed, mb.AltPressed, false));
                GetViewport().SetInputAsHandled();
                return true;
            case InputEventMouseButton { Pressed: false, ButtonIndex: MouseButton.Left }:
                if (_stroke == null) return false;
                BrushEnd();
                GetViewport().SetInputAsHandled();
                return true;
            case InputEventMouseButton { ButtonIndex: MouseButton.Right } rb:
                // A right release counts as a click only within 5 px of its press. A longer drag
                // paints nothing.
                if (rb.Pressed) _brushRightDown = rb.Position;
                else if (_brushRightDown is { } dn && dn.DistanceTo(rb.Position) < 5f)
                {
                    // A right click never reshapes, even with Ctrl held.
                    _brushReshape = false;
                    // Begin and End together make a one-cell stroke with its own undo step.
                    BrushBegin(rb.Position, rb.AltPressed ? null : HullCellMode.Preserve);
                    BrushEnd();
                }
                if (!rb.Pressed) _brushRightDown = null;
                return true;
        }
        return false;
    }

    private void BrushBegin(Vector2 screen, HullCellMode? mode)
    {
        BrushHover(screen, mode);
        // Exactly one Push per stroke, before the first paint, so one undo restores the whole
        // stroke.
        Push();
        _stroke = (mode, new HashSet<Int3>());
        if (_brushHover is { } cell) BrushPaint(cell, mode);
    }

    private void BrushEnd()
    {
        _stroke = null;
        Changed(false);
    }

    // Drive one brush stroke without input events (tests): the cells, exactly as if the
    // pointer had swept across them.
    public void TestBrushStroke(IEnumerable<Int3> cells, HullCellMode? mode)
    {
        Push();
        _stroke = (mode, new HashSet<Int3>());
        foreach (var c in cells) BrushPaint(c, mode);
        BrushEnd();
    }

    private static HullCellMode? BrushMode(bool shift, bool alt, bool right)
    {
        // Alt wins over Shift.
        if (alt) return null; // eraser
        return shift || right ? HullCellMode.Preserve : HullCellMode.FillOnly;
    }

    // Hover the cell under the pointer and redraw the brush overlay.
    private void BrushHover(Vector2 screen, HullCellMode? mode)
    {
        _brushHover = BrushTarget(screen, mode);
        _brushHoverMode = mode;
        RebuildHullBrushOverlay();
    }

    /// <summary>A hull cell's corner in engine space, before scaling by <see cref="Cell"/>.</summary>
    private static Vector3 V(Int3 c) => c.V();

    private Int3? BrushTarget(Vector2 screen, HullCellMode? mode)
    {
        const float Cell = 2.5f;
        var (origin, dir) = Screen.Stage.Ray(screen);
        Transform3D inv = Screen.Stage.BuildRoot.GlobalTransform.AffineInverse();
        Vector3 o = inv * origin;
        Vector3 d = (inv.Basis * dir).Normalized();

        var candidates = new HashSet<Int3>();
        // Ctrl-reshape only applies to Fill. Preserve and erase ignore it.
        bool reshape = _brushReshape && mode == HullCellMode.FillOnly;
        // When the mode is not Fill, every listed cell is a target. Fill cannot target preserve
        // cells, so the ray passes through them.
        if (!reshape) candidates.UnionWith(CellsOccupied()); // painting steps outward, never into a module
        foreach (var (c, prev) in _bp.HullCellMap())
            if (prev == HullCellMode.FillOnly || mode != HullCellMode.FillOnly)
                candidates.Add(c); // every listed cell is a hit target; Fill refuses Preserve cells

        float best = float.MaxValue;
        (Int3 cell, Vector3 normal)? hit = null;
        foreach (var c in candidates)
        {
            // Cell c spans [c * 2.5, (c + 1) * 2.5) on each axis. The layer fallback floors on the
            // same grid.
            var box = new Aabb(V(c) * Cell, Vector3.One * Cell);
            if (RayBox(o, d, box, out float tb, out Vector3 n) && tb < best)
            { best = tb; hit = (c, n); }
        }
        // Fill paints the neighbour across the hit face, found by rounding the face normal to a
        // unit step. Erase, preserve and reshape act on the hit cell itself.
        if (hit is { } h)
            return mode == HullCellMode.FillOnly && !reshape
                ? h.cell + new Int3(Mathf.RoundToInt(h.normal.X), Mathf.RoundToInt(h.normal.Y), Mathf.RoundToInt(h.normal.Z))
                : h.cell;
        // No hit: a reshape has no target; otherwise the pointer lands on the chosen build layer.
        if (reshape) return null;
        float yw = _layer * Cell;
        // A ray parallel to the layer plane never meets it.
        if (Mathf.Abs(d.Y) < 1e-4f) return null;
        float t = (yw - o.Y) / d.Y;
        // The layer plane is behind the ray origin.
        if (t <= 0) return null;
        Vector3 g = o + d * t;
        // Floor, not truncation, so a point at X = -0.1 falls in cell -1, not 0.
        return new Int3(Mathf.FloorToInt(g.X / Cell), _layer, Mathf.FloorToInt(g.Z / Cell));
    }

    // A cell's mirror twin across the build-column plane, with the shape's turn mirrored;
    // none for a cell on the plane itself.
    private (Int3 cell, byte rot)? MirrorTwin(Int3 c, HullCellShape shape, byte rot)
    {
        if (!_mirror) return null;
        // Worked example: with _mirrorTwoC = 1, X = 1 maps to X = -1 and X = 0 maps to itself, so
        // a cell at X = 0 gets no twin.
        var m = c with { X = _mirrorTwoC - c.X - 1 };
        return m == c ? null : (m, HullShapes.MirrorX(shape, rot));
    }

    private void BrushPaint(Int3 c, HullCellMode? mode)
    {
        if (_stroke is not { } st) return;
        // No shape means no turn.
        var rot = _brushShape == HullCellShape.None ? (byte)0 : _brushRot;
        var targets = new List<(Int3 cell, byte rot)> { (c, rot) };
        if (MirrorTwin(c, _brushShape, rot) is { } twin) targets.Add(twin);
        // HashSet.Add is false for a cell already touched this stroke, so dragging back over a
        // cell, or a twin that equals a painted cell, never repaints it. A cell counts as touched
        // even if the reshape or module filter below drops it.
        targets.RemoveAll(t => !st.Touched.Add(t.cell)); // one touch per brush gesture
        if (targets.Count == 0) return;
        var occ = CellsOccupied();
        // A reshape only changes fill cells that are already there.
        if (mode == HullCellMode.FillOnly && _brushReshape)
        {
            var map = _bp.HullCellMap();
            // A missing cell or a preserve cell is dropped.
            targets.RemoveAll(t => !map.TryGetValue(t.cell, out var prev) || prev != HullCellMode.FillOnly);
        }
        var cells = targets.Select(t => new HullCell(t.cell.X, t.cell.Y, t.cell.Z,
            mode ?? HullCellMode.Preserve, _brushShape, t.rot));
        SetHullCells(_bp, cells, clear: mode == null, occupied: occ);
        RequestShell();
        RebuildHullBrushOverlay();
    }

    private HashSet<Int3> CellsOccupied()
    {
        var o = new HashSet<Int3>();
        foreach (var m in _bp.Modules)
            if (GameData.Modules.TryGet(m.ModuleId, out var def))
                o.UnionWith(ShipGeometry_Cells(def, m.Position, m.Rotation));
        return o;
    }

    // Hull edits: set the given cells, or clear them when there is no mode.
    public static void SetHullCells(Blueprint bp, IEnumerable<Int3> cells, HullCellMode? mode, HashSet<Int3> occupied = null)
    {
        SetHullCells(bp, cells.Select(c => new HullCell(c.X, c.Y, c.Z, mode ?? HullCellMode.Preserve)), clear: mode == null, occupied);
    }

    public static void SetHullCells(Blueprint bp, IEnumerable<HullCell> cells, bool clear, HashSet<Int3> occupied = null)
    {
        var map = bp.HullCellEntries();
        foreach (var c in cells)
        {
            // Clearing ignores the occupied set and removes the cell whatever it was.
            if (clear) { map.Remove(c.Cell); continue; }
            // A fill cell never goes into a module.
            if (c.Mode == HullCellMode.FillOnly && occupied != null && occupied.Contains(c.Cell)) continue;
            // A preserve cell is just a cube: shape and turn are dropped, not stored.
            map[c.Cell] = c.Mode == HullCellMode.FillOnly && c.Shape != HullCellShape.None
                ? c : new HullCell(c.X, c.Y, c.Z, c.Mode, HullCellShape.None, 0);
        }
        // An empty map stores null, not an empty list, and the self-check tests for null. Cells
        // are kept sorted by Z, then Y, then X.
        bp.HullCells = map.Count == 0 ? null
            : map.Values.OrderBy(v => v.Z).ThenBy(v => v.Y).ThenBy(v => v.X).ToList();
    }

    // ---- Automated check (ui.builder_hull_brush) -------------------------

    private async System.Threading.Tasks.Task<(bool ok, string log)> HullBrushSelfTest()
    {
        // The blueprint, undo count, mirror and mode are saved here and restored at the end.
        var orig = BlueprintSerializer.Serialize(_bp);
        int undoBefore = _undo.Count; bool wasMirror = _mirror;
        bool wasAdv = BuilderAdvanced;
        var log = new List<string>(); bool ok = true;
        void C(string name, bool p, string d = "") { log.Add($"{name}={(p ? "ok" : "FAIL " + d)}"); ok &= p; }

        SetBuilderMode(true);
        _bp = new Blueprint { Id = Guid.NewGuid(), Name = "brushtest" };
        _bp.Add("cockpit", new Int3(0, 0, 0));
        _bp.Add("reactor_s", new Int3(0, 0, 2), 0);    // a module the brush must skip
        _bp.Add("engine_main_s", new Int3(0, 0, 3));
        DetectMirror(true);
        Changed(false);
        SetHullBrush(true);
        C("active", HullBrushActive && _tool == null && _brushRoot != null && _shapeBar != null && _shapeBar.Visible);
        // Mirror is forced on, whatever DetectMirror chose.
        _mirror = true;
        int undo0 = _undo.Count;
        SetBrushShape(HullCellShape.None, 0);
        TestBrushStroke(new[] { new Int3(1, 0, -1), new Int3(1, 0, -2) }, HullCellMode.FillOnly);
        var paint = _bp.HullCellMap();
        // Two painted cells plus two mirror twins.
        C("mirrored_on", paint.Count == 4 && paint.Values.All(v => v == HullCellMode.FillOnly)
          && paint.ContainsKey(new Int3(-1, 0, -2)), $"cells {paint.Count} twoC {_mirrorTwoC}");
        C("one_undo_step", _undo.Count == undo0 + 1);
        TestBrushStroke(new[] { new Int3(0, 0, 0) }, HullCellMode.FillOnly);
        // (0,0,0) is a cockpit cell, so the Fill cell is refused and the count stays at 4.
        C("on_module_skipped", _bp.HullCellMap().Count == 4);
        TestBrushStroke(new[] { new Int3(0, 0, 2) }, HullCellMode.Preserve);
        // Preserve cells are not blocked by modules, and X = 0 sits on the mirror plane, so no
        // twin is added.
        C("off", _bp.HullCellMap().TryGetValue(new Int3(0, 0, 2), out var was0) && was0 == HullCellMode.Preserve);
        TestBrushStroke(new[] { new Int3(1, 0, -2) }, null); // eraser: the twin rides along
        // Five cells (four fill, one preserve) minus the erased cell and its twin leaves three.
        C("clear_mirrored", _bp.HullCellMap().Count == 3 && !_bp.HullCellMap().ContainsKey(new Int3(-1, 0, -2)));
        // A shaped cell is painted the same way; R turns it about +Y and the twin
        // carries the X-mirrored turn.
        SetBrushShape(HullCellShape.Slope, 0);
        HullBrushKey(new InputEventKey { Keycode = Key.R, Pressed = true });
        C("shape_key_turns", _brushRot == RotStep(new Int3(0, 1, 0)), $"rot {_brushRot}");
        TestBrushStroke(new[] { new Int3(1, 0, -3) }, HullCellMode.FillOnly);
        var shaped = _bp.HullCellEntries();
        C("shape_mirrored", shaped.TryGetValue(new Int3(1, 0, -3), out var sc) && sc.Shape == HullCellShape.Slope && sc.Rot == _brushRot
            && shaped.TryGetValue(new Int3(-1, 0, -3), out var sc2) && sc2.Shape == HullCellShape.Slope
                && sc2.Rot == HullShapes.MirrorX(HullCellShape.Slope, _brushRot),
            $"twin rot {(shaped.TryGetValue(new Int3(-1, 0, -3), out var sc2b) ? sc2b.Rot : -1)}");
        // A reshape changes the shape of cells already there and adds none.
        int shapedN = _bp.HullCells.Count;
        SetBrushShape(HullCellShape.SlopeFlat, 0);
        _brushReshape = true;
        // (2,0,-1) and its twin hold no fill cell, so the reshape skips them and the count stays
        // unchanged.
        TestBrushStroke(new[] { new Int3(1, 0, -1), new Int3(2, 0, -1) }, HullCellMode.FillOnly);
        _brushReshape = false;
        var re = _bp.HullCellEntries();
        C("reshape", _bp.HullCells.Count == shapedN && re[new Int3(1, 0, -1)].Shape == HullCellShape.SlopeFlat
            && re[new Int3(-1, 0, -1)].Shape == HullCellShape.SlopeFlat);
        // The viewport's ship is this blueprint...
        FlushShell();
        C("shell_live", _visual.Blueprint == _bp);
        // ...and the shell build reads the cells: four on, one off, four shaped.
        var kit = HullKit.Default;
        if (kit != null)
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            var r = HullSkin.Build(_bp, GameData.Modules, null, kit, true);
            var ms = System.Diagnostics.Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            C("shell_reads_cells", r.ShellBrushOn == 4 && r.ShellBrushOff == 1 && r.ShellBrushShaped == 4,
                $"on {r.ShellBrushOn} off {r.ShellBrushOff} shaped {r.ShellBrushShaped} {ms:0} ms");
        }
        // ...and six undos take the blueprint back bit-exactly.
        for (int i = 0; i < 6; i++) Undo();
        C("undo_to_none", _bp.HullCells == null && _undo.Count == undo0, $"undo {_undo.Count - undo0}");
        SetBrushShape(HullCellShape.None, 0);
        SetHullBrush(false);
        C("inactive", !HullBrushActive && (_brushRoot == null || !_brushRoot.Visible) && _shapeBar != null && !_shapeBar.Visible);
        // Simple mode hides the hull brush (H only shows a hint); Advanced restores it.
        SetBuilderMode(false);
        HullBrushKey(new InputEventKey { Keycode = Key.H, Pressed = true });
        C("simple_hides", !HullBrushActive && _hullBrushB != null && !_hullBrushB.Visible && AdvancedControlsHidden(),
            $"brush {HullBrushActive}");
        SetBuilderMode(true);
        C("advanced_shows", _hullBrushB != null && _hullBrushB.Visible && !AdvancedControlsHidden());

        // leave it as found
        _bp = BlueprintSerializer.Deserialize(orig);
        // Drops the steps the check added and any redo steps.
        _undo.RemoveRange(undoBefore, _undo.Count - undoBefore); _redo.Clear();
        _mirror = wasMirror;
        SetBuilderMode(wasAdv);
        DetectMirror(false);
        Changed(false); FlushShell();
        await Frames(2);
        ReportTest("ui.builder_hull_brush", ok, string.Join(' ', log));
        return (ok, string.Join(' ', log));
    }

    /// <summary>
    /// onTop skips the depth test and raises the render priority so the overlay draws over
    /// geometry. Culling is off so both faces show.
    /// </summary>
    private static StandardMaterial3D BrushMat(Color c, bool onTop = false) =>
        new() { AlbedoColor = c, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha, CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                NoDepthTest = onTop, RenderPriority = onTop ? 2 : 0 };
}
