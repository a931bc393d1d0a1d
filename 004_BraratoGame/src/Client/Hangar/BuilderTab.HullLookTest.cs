/*
 * Holds small predicate and lambda helpers for the builder, plus a self-test that drives hull
 * details, shape sliders and paint through the tab's own editing methods and checks the results.
 * The test first snapshots the blueprint as serialized text, the undo count, the mirror flag and
 * the advanced-mode flag. It then runs three sections, each with its own log and ok flag, reported
 * through ReportTest and folded into one summary. Each visual change is followed by FlushShell and
 * a wait of a few frames, so that raycasts and counts see the rebuilt shell. At the end the
 * snapshot is deserialized back, undo is cut to the mark, redo is cleared and the flags are
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;

using HullPaint = Brarato.Game.Sim.HullPaint;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    /// <summary>Shortens text until it fits the width with a trailing ellipsis.</summary>
    private static string Ellipsize(string s, float max, Func<string, float> width)
    {
        // Text that already fits is returned as is, with no ellipsis added.
        if (width(s) <= max) return s;
        // Drops one character at a time until the text plus "…" fits. With width as a character
        // count and max 4, "abcdef" shrinks to "abc…". It stops at one character, so the result
        // can still be wider than max.
        while (s.Length > 1 && width(s + "…") > max)
            s = s.Substring(0, s.Length - 1);
        // Trailing spaces are trimmed so the ellipsis never follows a gap.
        return s.TrimEnd() + "…";
    }

    /// <summary>Fits line i of a block: lines wider than the limit are cut short.</summary>
    private static Func<string, int, string> LineFitter(List<string> lines, float max, Func<string, float> width)
        => (l, i) => i == lines.Count - 1 ? Ellipsize(l, max, width)
            : l.Length > 0 && width(l) > max ? Ellipsize(l, max, width) : l;

    /// <summary>With nothing selected every module counts.</summary>
    private bool InSelection(PlacedModule m) => _selection.Count == 0 || _selection.Contains(m.Slot);

    /// <summary>True for modules whose mirrored facing is not allowed.</summary>
    private static Func<PlacedModule, bool> MirrorBlocked(int axis) => m =>
    {
        var def = GameData.Modules.Get(m.ModuleId);
        // Item2 of the Mirror tuple is the mirrored rotation. The module is blocked when its
        // definition rejects that rotation.
        return !def.IsRotationAllowed((int)Mirror(def, m.Position, m.Rotation, axis).Item2);
    };

    /// <summary>
    /// List.Contains scans the list on every call and relies on PlacedModule equality.
    /// </summary>
    private static Func<PlacedModule, bool> NotIn(List<PlacedModule> mods) => m => !mods.Contains(m);

    /// <summary>Slot at a cell, or -1 when empty.</summary>
    private static Func<Int3, int> SlotLookup(ShipGrid grid)
        => c => grid.TryGetSlotAt(c, out var slot) ? slot : -1;

    /// <summary>Visible nodes lying close to a face, in local space.</summary>
    private static Func<Node3D, bool> NearFace(Transform3D toLocal, Vector3 face)
        => w => w.Visible && (toLocal * w.GlobalPosition).DistanceTo(face) < 1.2f;

    // Two leaf halves meeting down a seam.
    private Node3D MakeLeaf(StandardMaterial3D mat, StandardMaterial3D stripe, Node3D frame, float side)
    {
        // side picks the half. 0.37 is half the 0.74 leaf width, so the leaves meet at x 0. 1.03
        // is half the 2.06 height, so the bottom edge sits at y 0.
        var leaf = new Node3D { Position = new Vector3(side * 0.37f, 1.03f, 0f) };
        leaf.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.74f, 2.06f, 0.06f) },
            MaterialOverride = mat,
        });
        // Offsetting by -side*0.33 puts the stripe by the seam. With side 1 the leaf is centred at
        // 0.37, so the stripe lands at 0.04.
        leaf.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(0.05f, 1.6f, 0.07f) },
            MaterialOverride = stripe,
            Position = new Vector3(-side * 0.33f, 0f, 0f),
        });
        frame.AddChild(leaf);
        // Stores the starting position in _leafRest, keyed by the leaf node.
        _leafRest[leaf] = leaf.Position;
        return leaf;
    }

    /// <summary>True for an "x,y,z,side" key naming the given face.</summary>
    private static Func<string, bool> KeyMatches(SharedFace f) => s =>
    {
        // The key must split into exactly four parts, such as "1,0,-2,Up". The first three are
        // rejoined for ParseCell, and the fourth must parse as a Direction.
        var p = s.Split(',');
        if (p.Length != 4) return false;
        var cell = ParseCell(string.Join(',', p.Take(3)));
        return Enum.TryParse<Direction>(p[3], out var side) && Same(f, cell, side);
    };

    private static Func<SharedFace, bool> FaceIs(Int3 c, Direction d) => f => Same(f, c, d);

    /// <summary>How far a point sits from the preferred viewing distance.</summary>
    private static Func<Vector3, float> EyeDistanceError(Vector3 eye)
        => p => Mathf.Abs(p.DistanceTo(eye) - 3.6f);

    /// <summary>Adds a "name=ok" or "name=FAIL(info)" entry and folds the pass into ok.</summary>
    private static void LogCheck(List<string> log, ref bool ok, string name, bool pass, string info = "")
    {
        // `&=` makes one failed check keep ok false from then on.
        ok &= pass;
        // Produces entries such as "drawn=ok" or "drawn=FAIL(surfaces 5)".
        log.Add(name + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : string.Empty));
    }

    private static Func<PlacedModule, bool> SlotIs(int slot) => m => m.Slot == slot;

    private static Func<PlacedModule, bool> SlotIsNot(int slot) => m => m.Slot != slot;

    private static Func<PlacedModule, bool> SameSlot(PlacedModule room) => m => m.Slot == room.Slot;

    /// <summary>
    /// Only forwards to TestBuilderHullLook.
    /// </summary>
    public Task<(bool Ok, string Info)> CosmeticsSelfTest() => TestBuilderHullLook();

    /// <summary>
    /// Smoke test for hull details, shape sliders and paint
    /// (ui.builder_details, ui.builder_hull_sliders, ui.builder_paint_plus).
    /// The ship and undo history are restored afterwards.
    /// </summary>
    public async Task<(bool Ok, string Info)> TestBuilderHullLook()
    {
        // Serializing up front lets the ship be rebuilt exactly at the end. undoMark is the number
        // of undo entries to keep.
        var saved = BlueprintSerializer.Serialize(_bp, false);
        var undoMark = _undo.Count;
        var mirror = _mirror;
        var advanced = BuilderAdvanced;
        var summary = new List<string>();
        var allOk = true;
        // The active tool and cutaway are cleared so they cannot intercept the test's actions. The
        // cutaway state is restored at the end.
        SetTool(null);
        var cutaway = _cutaway;
        if (cutaway) SetCutaway(false);
        // _mirror is set both before and after DetectMirror(false), so mirroring stays on whatever
        // the detection decides.
        SetBuilderMode(true, false);
        _mirror = true;
        DetectMirror(false);
        _mirror = true;
        FlushShell();
        await Frames(2);

        var log = new List<string>();
        var ok = true;

        // Captures log and ok. Because log is reassigned for each section, later calls write into
        // that section's list.
        void Check(string name, bool pass, string info = "")
        {
            ok &= pass;
            log.Add(name + "=" + (pass ? "ok" : "FAIL") + (info.Length > 0 ? "(" + info + ")" : string.Empty));
        }

        // Details: place mirrored, tune, move, hide with their module, delete, undo.
        var before = _bp.HullDetails?.Count ?? 0;
        SetDetailTool(true);
        Check("active", DetailToolActive && _detailBar is { Visible: true } && !HullBrushActive);

        var box = ShipGeometry.Bounds(_bp, GameData.Modules);
        var mid = MirrorX;
        // The probe starts 1.6 to the right of the mirror plane and 20 above the top, at mid
        // depth, and is cast straight down.
        var probe = new Vector3(mid + 1.6f, box.End.Y + 20f, box.GetCenter().Z);
        var hit = SurfaceHit(probe, Vector3.Down);
        var skin = _visual.Skin;
        // The skin raycast result only goes into the info text and does not affect the pass.
        var shell = skin != null && skin.Raycast(probe, Vector3.Down, 600f, out _, out _);
        // A pass needs an upward-facing normal (Y above 0.3) and a hit point above the bottom of
        // the bounds.
        Check("surface_hit", hit.HasValue && hit.Value.Item2.Y > 0.3f && hit.Value.Item1.Y > box.Position.Y,
            hit.HasValue ? $"y {hit.Value.Item1.Y:0.00} n {hit.Value.Item2.Y:0.00} shell {shell}" : "none");

        if (hit is { } at)
        {
            var undoBefore = _undo.Count;
            // Kind, spin and scale are reset so the key presses below lead to known expected
            // values.
            SetDetailKind(default);
            _detailSpin = 0f;
            _detailScale = 1f;
            PlaceDetail(at.Item1, at.Item2);
            var details = _bp.HullDetails;
            // A mirrored placement appends two entries, the last being the mirror copy. With mid 0
            // and left.X 1.6, right.X must be -1.6 and the normal's X must be negated.
            var left = details[details.Count - 2];
            var right = details[details.Count - 1];
            Check("mirrored_place", details.Count == before + 2 && Mathf.IsEqualApprox(right.X, 2f * mid - left.X, 0.01f) && Mathf.IsEqualApprox(right.NX, -left.NX, 0.01f),
                $"n {details.Count} x {left.X:0.00}/{right.X:0.00}");
            // Both halves of one placement must share a single undo entry.
            Check("one_undo_step", _undo.Count == undoBefore + 1);
            var drawn = _visual.Details;
            // Draw surfaces may not exceed two per detail kind plus one per spot lamp.
            Check("drawn", drawn != null && drawn.Counts.GetValueOrDefault(default(HullDetailKind)) >= 2
                && drawn.DrawSurfaces <= 2 * drawn.Counts.Count + drawn.Counts.GetValueOrDefault(HullDetailKind.SpotLamp),
                $"surfaces {_visual.Details?.DrawSurfaces}");

            // Selects the left half. After R, ] and N the check expects spin 15 on it and -15 on
            // its partner, scale 1.1 on both, and a shared non-default colour.
            var idx = details.Count - 2;
            _detailSel = idx;
            DetailsKey(new InputEventKey { Keycode = Key.R, Pressed = true });
            DetailsKey(new InputEventKey { Keycode = Key.Bracketright, Pressed = true });
            DetailsKey(new InputEventKey { Keycode = Key.N, Pressed = true });
            details = _bp.HullDetails;
            Check("spin_scale_colour_mirrored", details[idx].Spin == 15f && details[idx + 1].Spin == -15f
                && Mathf.IsEqualApprox(details[idx].Scale, 1.1f) && Mathf.IsEqualApprox(details[idx + 1].Scale, 1.1f)
                && details[idx].Color != default && details[idx + 1].Color == details[idx].Color,
                $"spin {details[idx].Spin}/{details[idx + 1].Spin} scale {details[idx].Scale:0.00} col {details[idx].Color}");

            // A second probe, shifted 0.6 in X and 1.5 in Z. Push records an undo entry before the
            // move, and the undo loop below takes it back.
            if (SurfaceHit(probe + new Vector3(0.6f, 0f, 1.5f), Vector3.Down) is { } moved)
            {
                Push();
                MoveDetail(idx, moved.Item1, moved.Item2);
                details = _bp.HullDetails;
                Check("move_mirrored", Mathf.IsEqualApprox(details[idx + 1].Z, details[idx].Z, 0.01f)
                    && Mathf.IsEqualApprox(details[idx + 1].X, 2f * mid - details[idx].X, 0.01f));
            }

            // A detail goes with the module it is anchored on.
            var cells = HullDetailsView.CellSlots(_bp, GameData.Modules);
            // The preview is built with every slot except the detail's anchor slot, so at least
            // one detail must end up hidden. If the anchor is -1, the check fails.
            var slot = HullDetailsView.AnchorSlot(details[idx], cells);
            var view = new HullDetailsView();
            view.Build(_bp, GameData.Modules, _bp.Modules.Select(m => m.Slot).Where(s => s != slot).ToHashSet(), HullPaint.Default);
            Check("vanishes_with_module", slot >= 0 && view.Hidden >= 1, $"slot {slot} hidden {view.Hidden}");
            // The throwaway view is never added to the tree, so it is freed explicitly.
            view.Free();

            _detailSel = idx;
            DetailsKey(new InputEventKey { Keycode = Key.Delete, Pressed = true });
            // Deleting one half must remove both and clear the selection.
            Check("delete_mirrored", (_bp.HullDetails?.Count ?? 0) == before && !_detailSel.HasValue);
            // Counts every undo entry added since placement, including the placement, the Push and
            // the delete, and undoes all of them.
            var steps = _undo.Count - undoBefore;
            for (var i = 0; i < steps; i++)
                Undo();
            Check("undo_to_before", (_bp.HullDetails?.Count ?? 0) == before, $"{steps} steps");
        }

        SetBuilderMode(false, false);
        // In simple mode, pressing J must not reactivate the tool, and all advanced widgets must
        // stay hidden.
        DetailsKey(new InputEventKey { Keycode = Key.J, Pressed = true });
        Check("simple_hides", !DetailToolActive && _detailB is { Visible: false } && _paintPlus is { Visible: false } && _sliderBox is { Visible: false });
        SetBuilderMode(true, false);
        ReportTest("ui.builder_details", ok, string.Join(' ', log));
        summary.Add($"details={(ok ? "ok" : "FAIL")}[{string.Join(' ', log)}]");
        allOk &= ok;

        // Shape sliders.
        log = new List<string>();
        ok = true;
        var kit = HullKit.Default;
        // With no kit the section logs "no_kit" and still reports ok.
        if (kit != null)
        {
            // Null tuning is the baseline. In MeasureHull's tuple, Item1 is the bounds, Item2 is
            // compared as a count, and Item3 is printed as milliseconds.
            _bp.HullTuning = null;
            var start = MeasureHull(_bp, kit);
            var sliderUndo = _undo.Count;
            // Setting the slider value must write the tuning and add exactly one undo entry.
            _sliders["prow"].Item1.Value = 2d;
            var tuning = _bp.HullTuning;
            Check("slider_sets", tuning != null && tuning.Prow == 2f && _undo.Count == sliderUndo + 1, $"undo {_undo.Count - sliderUndo}");
            var longer = MeasureHull(_bp, kit);
            // A longer prow must move the front of the bounds more than 0.5 toward negative Z.
            Check("prow_longer", longer.Item1.Position.Z < start.Item1.Position.Z - 0.5f,
                $"front {start.Item1.Position.Z:0.0} -> {longer.Item1.Position.Z:0.0}");

            // Variants are measured on a clone, so _bp and the undo history are untouched.
            var copy = _bp.Clone();
            copy.HullTuning = new HullTuningSpec { Panels = 0f };
            var noPanels = MeasureHull(copy, kit);
            copy.HullTuning = new HullTuningSpec { Step = 2f };
            var stepped = MeasureHull(copy, kit);
            copy.HullTuning = new HullTuningSpec { Taper = 0f, Chamfer = 0.3f };
            var blunt = MeasureHull(copy, kit);
            Check("panels_zero", noPanels.Item2 < start.Item2, $"{start.Item2} -> {noPanels.Item2}");
            Check("step_taller", stepped.Item1.End.Y >= start.Item1.End.Y, $"{start.Item1.End.Y:0.00} -> {stepped.Item1.End.Y:0.00}");
            Check("taper_blunt_wider", blunt.Item1.Size.X >= start.Item1.Size.X - 0.01f, $"{start.Item1.Size.X:0.0} -> {blunt.Item1.Size.X:0.0}");

            var plain = _bp.Clone();
            plain.HullTuning = HullTuningSpec.Default;
            var same = MeasureHull(plain, kit);
            // The default spec must build the same hull as null tuning.
            Check("default_identical", same.Item2 == start.Item2 && same.Item1.IsEqualApprox(start.Item1));

            // Returning the prow slider to 1 must clear the tuning back to null.
            _sliders["prow"].Item1.Value = 1d;
            Check("back_to_null", _bp.HullTuning == null);
            Undo();
            Undo();
            Check("undo", _bp.HullTuning == null && _undo.Count == sliderUndo, $"rebuild {start.Item3:0}/{longer.Item3:0} ms");
            FlushShell();
            await Frames(2);

            // Details resnap onto the reshaped shell.
            var hullBox = ShipGeometry.Bounds(_bp, GameData.Modules);
            if (SurfaceHit(new Vector3(MirrorX + 0.4f, hullBox.End.Y + 20f, hullBox.Position.Z + 0.5f * hullBox.Size.Z), Vector3.Down) is { } spot)
            {
                var keepMirror = _mirror;
                // Mirroring is switched off so exactly one detail is placed, and the last index is
                // that detail.
                _mirror = false;
                SetDetailKind(HullDetailKind.Hazard);
                PlaceDetail(spot.Item1, spot.Item2);
                _mirror = keepMirror;
                var list = _bp.HullDetails;
                var last = list.Count - 1;
                // Lifting the detail 0.6 off the surface means it only passes if it is resnapped.
                list[last] = list[last] with { Y = list[last].Y + 0.6f };
                SetTuning(new HullTuningSpec { Chamfer = 0.4f, Step = 2f }, "Shape");
                FlushShell();
                await Frames(3);

                var detail = _bp.HullDetails[_bp.HullDetails.Count - 1];
                var detailPos = new Vector3(detail.X, detail.Y, detail.Z);
                var detailNormal = new Vector3(detail.NX, detail.NY, detail.NZ);
                var shellSkin = _visual.Skin;
                // Casts from one unit out along the detail's normal back toward it. The hit must
                // lie within 0.05 of the detail.
                var onShell = shellSkin != null && shellSkin.Raycast(detailPos + detailNormal, -detailNormal, 2f, out var surface, out _)
                    && surface.DistanceTo(detailPos) < 0.05f;
                Check("details_follow_shell", onShell && DetailsResnapped >= 1,
                    $"resnapped {DetailsResnapped}, y {spot.Item1.Y:0.00} -> {detail.Y:0.00}");
                // Two undo steps are taken here. Any remaining entries are dropped by the final
                // restore.
                Undo();
                Undo();
                FlushShell();
                await Frames(2);
            }
        }
        else
        {
            log.Add("no_kit");
        }

        ReportTest("ui.builder_hull_sliders", ok, string.Join(' ', log));
        summary.Add($"sliders={(ok ? "ok" : "FAIL")}[{string.Join(' ', log)}]");
        allOk &= ok;

        // Paint zones, colours and decals.
        log = new List<string>();
        ok = true;
        var paintUndo = _undo.Count;
        // All these livery fields are applied in one SetLivery call, so they must form a single
        // undo entry.
        SetLivery(Livery with
        {
            Zones = HullPaintZones.Spine | HullPaintZones.Engines,
            Secondary = "#3A3D42",
            Glow = "#6CB6FF",
            Nav = "#2BFF6A",
            DecalName = "SELFTEST",
            HullNumber = "42",
        });
        FlushShell();
        await Frames(3);

        var paint = _visual.Skin?.Paint ?? HullPaint.Default;
        // The nav colour is compared against the same hex parsed again, and the frame's Y must
        // exceed its X.
        Check("skin_paint", paint.Zoned && paint.Secondary.HasValue && paint.Nav.IsEqualApprox(new Color("2bff6a")) && paint.Frame.Y > paint.Frame.X,
            $"frame {paint.Frame}");
        Check("zone_chips", _zoneChips[HullPaintZones.Spine].ButtonPressed && _zoneChips[HullPaintZones.Engines].ButtonPressed
            && !_zoneChips[HullPaintZones.Belly].ButtonPressed);
        // Expects at least two labels, one for each of the two text fields set above.
        Check("decals", _visual.DecalCount >= 2, $"{_visual.DecalCount} labels");
        Check("one_undo_step", _undo.Count == paintUndo + 1);
        Undo();
        // After undo, the zones and decal name must be null and the spine chip released.
        Check("undo", _bp.HullPaint?.Zones == null && _bp.HullPaint?.DecalName == null && !_zoneChips[HullPaintZones.Spine].ButtonPressed);
        ReportTest("ui.builder_paint_plus", ok, string.Join(' ', log));
        summary.Add($"paint_plus={(ok ? "ok" : "FAIL")}[{string.Join(' ', log)}]");
        allOk &= ok;

        // Put the ship and the editor back the way they were.
        SetDetailTool(false);
        if (cutaway) SetCutaway(true);
        // Restores the ship from the snapshot rather than relying on undo, because some edits,
        // such as the direct list write, bypass the history.
        _bp = BlueprintSerializer.Deserialize(saved);
        // Drops every undo entry the test added beyond the mark, and clears redo so none of them
        // can be replayed.
        _undo.RemoveRange(undoMark, _undo.Count - undoMark);
        _redo.Clear();
        _mirror = mirror;
        // Restores the mode and mirror detection, then refreshes and flushes so the editor shows
        // the restored ship.
        SetBuilderMode(advanced, false);
        DetectMirror(false);
        Changed(false);
        FlushShell();
        await Frames(2);

        // The summary joins each section's result and its full log.
        return (allOk, string.Join(' ', summary));
    }
}
