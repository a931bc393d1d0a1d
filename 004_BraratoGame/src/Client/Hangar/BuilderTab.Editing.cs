/*
 * Validates and commits module placements, optionally mirrored across the X plane, keeps a bounded
 * undo/redo stack of serialized blueprints, loads designs from the server list or from template
 * files, and refreshes every builder view after an edit. Each edit follows the same order: Push
 * snapshots the current blueprint, _bp is mutated or replaced, then Changed reconciles faces,
 * revalidates and rebuilds overlays, selection, flags, ghost and buttons. OnShown creates the
 * stage nodes once, loads the last template entry when the builder opens empty, and arms
 * command-line dev hooks on timers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.Api;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
    /// <summary>
    /// Validates a batch of placements, each against the design AND the pieces planned before it. Checking against the
    /// design alone is what let a piece and its own mirror image approve each other. <c>twoCOverride</c> replaces the
    /// mirror plane for this plan only.
    /// </summary>
    List<(PlacedModule Module, bool Ok)> PlanModules(IEnumerable<PlacedModule> wanted, int? twoCOverride = null)
    {
        // plan records every attempt with its verdict, placed holds only approved pieces so later
        // candidates are checked against them, and seen drops repeats by id, position and
        // rotation.
        var plan = new List<(PlacedModule Module, bool Ok)>();
        var placed = new List<PlacedModule>();
        var seen = new HashSet<(string, Int3, byte)>();

        void Try(PlacedModule pm)
        {
            // A repeat is skipped outright, not recorded as blocked, so a mirror landing exactly
            // on an original is not tried twice.
            if (!seen.Add((pm.ModuleId, pm.Position, pm.Rotation))) return;
            // The cap counts pieces already approved in this plan: with MaxModules 100 and 98 in
            // the design, the first two approved pieces pass (98 and 99 are below 100) and every
            // later one is blocked.
            var ok = CanPlace(pm.ModuleId, pm.Position, pm.Rotation, placed) && _bp.Modules.Count + placed.Count < GameData.Modules.MaxModules;
            if (ok) placed.Add(pm);
            plan.Add((pm, ok));
        }
        var wantedList = wanted.ToList();
        var mirrorProbe = twoCOverride ?? _mirrorTwoC;
        // Originals are all tried before any mirror image, so an original wins any overlap with a
        // mirrored piece.
        foreach (var pm in wantedList) Try(pm);
        if (_mirror)
            foreach (var pm in wantedList)
            {
                var (p, r) = BlueprintSymmetry.MirrorX(GameData.Modules.Get(pm.ModuleId), pm.Position, pm.Rotation, mirrorProbe);
                // A piece whose mirror keeps its position sits on the plane and is not doubled;
                // only the position is compared here.
                if (p != pm.Position) Try(pm with { Position = p, Rotation = r });
            }
        return plan;
    }

    (int Placed, int Blocked) CommitPlan(List<(PlacedModule Module, bool Ok)> plan, string label) => CommitPlan(plan, label, false);

    /// <summary>
    /// One undo step for everything placed, and one selection holding all of it.
    /// </summary>
    (int Placed, int Blocked) CommitPlan(List<(PlacedModule Module, bool Ok)> plan, string label, bool select, IEnumerable<int> keepSelected = null)
    {
        var ok = plan.Where(p => p.Ok).Select(p => p.Module).ToList();
        // With nothing placeable, nothing is pushed to undo; the toast reports how many were
        // blocked.
        if (ok.Count == 0)
        {
            GameAssets.Play2D(this, "ui_deny");
            UiToast.Show($"{label}: nothing fits here ({plan.Count} blocked).", UiTheme.Red, 3);
            return (0, plan.Count);
        }
        // Evaluated before adding: true when the design was empty or this batch brings the first
        // pilot station.
        var firstPilot = _bp.Modules.Count == 0 || (!HasPilot() && ok.Any(m => GameData.Modules.Get(m.ModuleId).IsPilotStation));
        // One snapshot for the whole batch, taken before any mutation, so a single undo removes
        // every piece.
        Push();
        // The selection becomes keepSelected plus the slots created below; slots are only known
        // after _bp.Add returns.
        if (select) { _selection.Clear(); _selection.UnionWith(keepSelected ?? []); }
        foreach (var pm in ok)
        {
            var placed = _bp.Add(pm.ModuleId, pm.Position, pm.Rotation);
            if (select) _selection.Add(placed.Slot);
        }
        if (firstPilot) DetectMirror(false);   // mirror a pilot's chair only when it proved to be exactly mirrored
        // A count suffix is added unless the label already has one or only one piece was placed,
        // e.g. "Paste" with 5 pieces becomes "Paste · 5".
        TagStep(label.Contains('·') || ok.Count == 1 ? label : $"{label} · {ok.Count}");
        GameAssets.Play2D(this, "console_tap");
        Changed(false);
        // Returns placed and blocked counts; blocked includes every rejected attempt, mirrors too.
        return (ok.Count, plan.Count - ok.Count);
    }

    public override bool OwnsStage => true;

    /// <summary>
    /// Each call gets a fresh Guid, so two new designs never share an id.
    /// </summary>
    static Blueprint NewBlueprint() => new() { Id = Guid.NewGuid(), Name = "New design" };

    void FillTemplates()
    {
        // The dropdown may not be built yet; the list is then left as it was.
        if (_templates == null) return;
        _templates.Clear();
        // _templateList runs parallel to the dropdown: each entry is display name, a factory that
        // builds the blueprint, and the server id (null for file templates).
        _templateList.Clear();
        // The server's saved designs come first.
        if (Screen is { } sc)
            foreach (var b in Data.Blueprints)
            {
                var view = b;   // no async/lambda capture of a foreach variable
                // The factory is deferred; the blueprint is only parsed when LoadTemplate calls
                // it.
                _templateList.Add(($"My: {ApiClient.Str(b, "name")}", () => ShipsTab.ShipBlueprint(view), ApiClient.Str(b, "id")));
            }
        var dir = Path.Combine(GameData.Dir, "blueprints");
        if (Directory.Exists(dir))
            foreach (var file in Directory.GetFiles(dir, "*.json").Order())
                _templateList.Add(($"Template: {Path.GetFileNameWithoutExtension(file)}", () => ShipsTab.ShipBlueprint(JsonNode.Parse(File.ReadAllText(file))), null));
        // Dropdown indices equal list indices, which LoadTemplate relies on to look up the chosen
        // entry.
        foreach (var (name, _, _) in _templateList) _templates.AddItem(name);
    }

    void LoadTemplate()
    {
        // Covers both no selection (-1) and a stale index left after the list was rebuilt shorter.
        if (_templates.Selected < 0 || _templates.Selected >= _templateList.Count)
        {
            UiToast.Show("Nothing selected.", UiTheme.Amber);
            return;
        }
        var (name, make, id) = _templateList[_templates.Selected];
        var bp = make();
        // A factory returning null leaves the current design and undo stack untouched.
        if (bp == null) { UiToast.Show($"Could not read {name}.", UiTheme.Red); return; }
        // Snapshot taken only after the new blueprint parsed, so undo returns to the design that
        // was open.
        Push();
        _bp = bp;
        _bpId = id;  // a board design keeps its id, a template starts a fresh one
        // A file template gets its own Guid and the file name as its design name, e.g. "Template:
        // Scout" becomes "Scout".
        if (id == null) { _bp.Id = Guid.NewGuid(); _bp.Name = name.Replace("Template: ", ""); }
        _name.Text = _bp.Name;
        DetectMirror(true);
        Changed(false);
    }

    /// <summary>From the shipyard board: open a server blueprint for editing.</summary>
    public void Open(JsonNode bpView)
    {
        var bp = ShipsTab.ShipBlueprint(bpView);
        if (bp == null) return;
        Screen.ShowTab<BuilderTab>();
        Push();
        _bp = bp;
        _bpId = ApiClient.Str(bpView, "id");
        // The server's name wins, falling back to the name the parsed blueprint carried; it is
        // written to both the blueprint and the name box.
        _name.Text = _bp.Name = ApiClient.Str(bpView, "name") ?? bp.Name;
        DetectMirror(true);
        Changed(false);
    }

    void Push()
    {
        // Snapshots are serialized strings, so later edits to _bp cannot alter them.
        _undo.Add(BlueprintSerializer.Serialize(_bp));
        // At most 200 steps are kept; the oldest is dropped first.
        if (_undo.Count > 200) _undo.RemoveAt(0);
        // Any new edit invalidates the redo branch.
        _redo.Clear();
    }

    void Undo()
    {
        if (_undo.Count == 0) return;
        // The current state moves to redo before the last undo snapshot replaces it; Redo mirrors
        // this, and neither clears the other stack.
        _redo.Add(BlueprintSerializer.Serialize(_bp));
        _bp = BlueprintSerializer.Deserialize(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
        DetectMirror(false);  // select the mirror tool only when the restored first pilot proves it
        Changed(false);
    }

    void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Add(BlueprintSerializer.Serialize(_bp));
        _bp = BlueprintSerializer.Deserialize(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
        DetectMirror(false);  // select the mirror tool only when the restored first pilot proves it
        Changed(false);
    }

    void Changed(bool pushUndo = false)
    {
        ReconcileFaceEdits();
        HighlightSlots([]); // everything re-tints to its base color
        // Drops selected slots that no longer exist, for example after an undo removed those
        // modules.
        _selection.RemoveWhere(s => _bp.Modules.All(m => m.Slot != s));
        RequestShell();
        RebuildFaces();
        if (IsVisibleInTree()) Screen.Stage.EnsureBay(ShipGeometry.Bounds(_bp, GameData.Modules));
        // Validation runs before the stats, flags and buttons below, which all read _report.
        _report = ShipValidator.Validate(_bp, GameData.Modules);
        // The dropdown must mirror the ACTUAL shaping, never what was last chosen by hand.
        if (_hullStyle != null && _hullStyle.Selected != (int)_bp.HullShaping) _hullStyle.Select((int)_bp.HullShaping);
        SyncPaintUi();
        UpdateStats();
        if (!_shellPending) RebuildOverlay();  // mid-shell the result is stale garbage; the awaiter rebuilds it
        RebuildSelection();
        RebuildFlags();
        RebuildGhost();
        RebuildHullBrushOverlay();
        SyncAdvancedCosmetics();
        UpdateButtons();
        AutoFrame();
        ToolsChanged();
        RoomsChanged();
    }

    /// <summary>
    /// A ship that outgrows the camera grows OUT of the frame every edit.
    /// Re-framed on serious growth — and NOT on every keystroke.
    /// </summary>
    void AutoFrame()
    {
        var b = ShipGeometry.Bounds(_bp, GameData.Modules);
        // Reframes when the module count moved by 8 or more, or the bounds diagonal grew past 130%
        // or shrank below 70% of the framed one: a framed diagonal of 10 reframes above 13 or
        // below 7.
        var reframe = Mathf.Abs(_bp.Modules.Count - _framedCount) >= 8 || b.Size.Length() > _framedSize.Length() * 1.3f
            || b.Size.Length() < _framedSize.Length() * 0.7f;
        if (reframe && IsVisibleInTree()) Screen.Stage.FrameBuilder(b, false, true);
        // The baseline is updated on any reframe, even when the tab is hidden and the camera did
        // not move, and on first use when nothing has been framed.
        if (reframe || _framedCount == 0)
        {
            _framedSize = b.Size;
            _framedCount = _bp.Modules.Count;
        }
    }

    /// <summary>
    /// Validation flags: red ghost boxes around modules that are in the way, so the
    /// player sees WHICH ones instead of a single sentence in the stats panel.
    /// </summary>
    void RebuildFlags()
    {
        if (_flagRoot == null || _report == null) return;
        // Old boxes are freed before new ones are added, so flags never accumulate across edits.
        foreach (var c in _flagRoot.GetChildren(false)) c.QueueFree();
        // Only error issues mark modules; an issue without slots contributes nothing.
        var slots = _report.Errors.SelectMany(i => i.Slots ?? []).ToHashSet();
        foreach (var pm in _bp.Modules)
        {
            if (!slots.Contains(pm.Slot)) continue;
            // Modules whose definition is unknown get no box.
            if (!GameData.Modules.TryGet(pm.ModuleId, out var def)) continue;
            var mat = GameAssets.Material(new Color(1.0f, 0.15f, 0.12f, 0.35f), 0, 1f, 1.5f);
            // Drawn without depth test so flags show through the hull around them.
            mat.NoDepthTest = true;
            _flagRoot.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = ShipGeometry.Extents(def) + new Vector3(0.2f, 0.2f, 0.2f) },
                MaterialOverride = mat,
                Transform = ShipGeometry.ModuleTransform(def, pm.Position, pm.Rotation)
            });
        }
    }

    void UpdateButtons()
    {
        UiTheme.SetEnabled(_undoB, _undo.Count > 0, "Nothing to undo");
        UiTheme.SetEnabled(_redoB, _redo.Count > 0, "Nothing to redo");
        UiTheme.SetEnabled(_delB, _selection.Count > 0, "Select modules first");
        UiTheme.SetEnabled(_copyB, _selection.Count > 0, "Select modules first");
        UiTheme.SetEnabled(_pasteB, _clipboard is { Count: > 0 }, "Clipboard is empty");
        // An empty design is reported before a blank name; an empty reason means both save buttons
        // are enabled.
        var saveWhy = _bp.Modules.Count == 0 ? "Design is empty" : _name.Text.Trim().Length == 0 ? "Enter a name" : "";
        UiTheme.SetEnabled(_save, saveWhy.Length == 0, saveWhy);
        UiTheme.SetEnabled(_saveAs, saveWhy.Length == 0, saveWhy);
        // A design with a known server id is updated in place rather than saved as new.
        _save.Text = _bpId == null ? "Save" : "Save (update)";
        if (_buildB != null && _report != null)
        {
            // Only evaluated once both the build button and a validation report exist.
            var (canBuild, reason) = CanBuildShip();
            UiTheme.SetEnabled(_buildB, canBuild, reason);
            ShowBuildWhy(canBuild, reason);
        }
    }

    Int3 Cell(Vector3I v) => new(v.X, v.Y, v.Z);

    bool CanPlace(string moduleId, Int3 pos, byte rot, IEnumerable<PlacedModule> extra = null)
    {
        var def = GameData.Modules.Get(moduleId);
        // Occupancy is rebuilt on every call from the whole design plus the extra pieces; pieces
        // with unknown definitions occupy nothing.
        var occupied = new HashSet<Int3>();
        foreach (var pm in _bp.Modules.Concat(extra ?? []))
            if (GameData.Modules.TryGet(pm.ModuleId, out var other))
                foreach (var c in ShipGeometry_Cells(other, pm.Position, pm.Rotation)) occupied.Add(c);
        // The count check here ignores extra; PlanModules adds its own check including pieces
        // planned so far.
        return ShipGeometry_Cells(def, pos, rot).All(c => !occupied.Contains(c)) && _bp.Modules.Count < GameData.Modules.MaxModules;
    }

    /// <summary>
    /// Cells come from the same grid resolution the ship uses, so rotation is applied identically.
    /// </summary>
    static IReadOnlyList<Int3> ShipGeometry_Cells(ModuleDefinition d, Int3 pos, byte rot) =>
        ShipGrid.Resolve(new PlacedModule { ModuleId = d.Id, Position = pos, Rotation = rot }, d).Cells;

    (Int3, byte) Mirror(ModuleDefinition d, Int3 pos) => Mirror(d, pos, 0);
    (Int3, byte) Mirror(ModuleDefinition d, Int3 pos, byte rot) => BlueprintSymmetry.MirrorX(d, pos, rot, _mirrorTwoC);

    /// <summary>
    /// Reflects a module through the plane at 0 on the given axis (0 = X, 1 = Y, otherwise Z): the position flips with
    /// the module's rotated size, and the rotation is the one of the 24 that matches the reflected right and up axes.
    /// </summary>
    static (Int3, byte) Mirror(ModuleDefinition d, Int3 pos, byte rot, int axis)
    {
        Int3 Reflect(Int3 v)
        {
            if (axis == 0) v = v with { X = -v.X };
            else if (axis == 1) v = v with { Y = -v.Y };
            else v = v with { Z = -v.Z };
            return v;
        }
        // With axis 0, pos.X 2 and rotated size X 3 the module spans cells 2 to 4; p.X becomes -5,
        // spanning -5 to -3, the exact reflection of those cells.
        var size = ShipGeometry.RotatedSize(d, rot);
        var p = pos;
        if (axis == 0) p = p with { X = -(pos.X + size.X) };
        else if (axis == 1) p = p with { Y = -(pos.Y + size.Y) };
        else p = p with { Z = -(pos.Z + size.Z) };
        // Reflect, rotate, reflect again gives where the mirrored module's right and up axes must
        // point.
        var right = Reflect(GridRotation.Rotate(rot, Reflect(new Int3(1, 0, 0))));
        var up = Reflect(GridRotation.Rotate(rot, Reflect(new Int3(0, 1, 0))));
        // Searches all 24 grid rotations for one matching both axes; if none matches, the original
        // rotation is kept.
        for (byte r = 0; r < 24; r++)
            if (GridRotation.Rotate(r, new Int3(1, 0, 0)) == right && GridRotation.Rotate(r, new Int3(0, 1, 0)) == up)
                return (p, r);
        return (p, rot);
    }

    void Place(Int3 pos)
    {
        // Without a chosen module tool a click places nothing.
        if (_tool == null) return;
        CommitPlacements([pos]);
    }

    int CommitPlacements(IReadOnlyList<Int3> anchors)
    {
        // Keeps only the approved placements; unlike CommitPlan there is no toast, selection or
        // step label.
        var ok = PlanPlacements(anchors).Where(p => p.Item2).Select(p => p.Item1).ToList();
        if (ok.Count == 0)
        {
            GameAssets.Play2D(this, "ui_deny");
            return 0;
        }
        // Same first-pilot test as CommitPlan, evaluated before any piece is added.
        var firstPilot = _bp.Modules.Count == 0 || (!HasPilot() && ok.Any(m => GameData.Modules.Get(m.ModuleId).IsPilotStation));
        Push();
        foreach (var pm in ok) _bp.Add(pm.ModuleId, pm.Position, pm.Rotation);
        if (firstPilot) DetectMirror(false);
        // The tool is remembered only after a successful placement.
        Remember(_tool);
        GameAssets.Play2D(this, "console_tap");
        Changed(false);
        return ok.Count;
    }

    bool HasPilot() => _bp.Modules.Any(m => GameData.Modules.TryGet(m.ModuleId, out var def) && def.IsPilotStation);

    public override void OnShown()
    {
        TakeResumeDraft();
        var stage = Screen.Stage;
        stage.ShowPreview(false);
        // Nodes are created once, or again if the previous visual was freed with its stage.
        if (_visual == null || !GodotObject.IsInstanceValid(_visual))
        {
            _visual = new ShipVisual { Name = "Edit" };
            stage.BuildRoot.AddChild(_visual);
            _ghost = new Node3D { Name = "Ghost" };
            stage.BuildRoot.AddChild(_ghost);
            _overlayRoot = new Node3D { Name = "Overlay" };
            stage.BuildRoot.AddChild(_overlayRoot);
            _selRoot = new Node3D { Name = "Selection" };
            stage.BuildRoot.AddChild(_selRoot);
            _flagRoot = new Node3D { Name = "Flags" };
            stage.BuildRoot.AddChild(_flagRoot);
            _gridPlane = new MeshInstance3D
            {
                Mesh = new PlaneMesh { Size = new Vector2(320, 320) },
                MaterialOverride = GridMaterial(),
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
            };
            stage.BuildRoot.AddChild(_gridPlane);
        }
        stage.BuildRoot.Visible = true;
        stage.SetBuildFocus(true);
        stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules), true);
        // No board design came to edit: start on a real ship, not a block of corridor.
        if (_bp.Modules.Count == 0 && _undo.Count == 0 && _templateList.Count == 0) FillTemplates();
        if (_bp.Modules.Count == 0 && _undo.Count == 0 && _templateList.Count > 0)
        {
            _templates.Select(_templateList.Count - 1);
            LoadTemplate();
            // LoadTemplate pushed a snapshot; clearing undo keeps the empty starting state out of
            // history.
            _undo.Clear(); // template loading is not an undoable edit
            stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules), true);
        }
        Changed();                 // nothing pushed to undo
        // Rebuilt again after the first pass so the dropdown reflects current data.
        FillTemplates();
        // The delayed reframe only happens if no edit was pushed during the 0.8 seconds.
        var undo0 = _undo.Count;
        GetTree().CreateTimer(0.8f).Timeout += () =>
        {
            // The timer outlives this tab: reading IsVisibleInTree on a freed tab is an engine error.
            if (GodotObject.IsInstanceValid(this) && IsVisibleInTree() && _undo.Count == undo0) stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules), false, true);
        };
        if (Args.Get("--builder-overlay") == null) SetOverlay(BuildOverlay.None); // default: no overlay
        // An overlay name is matched case-insensitively; an unknown name leaves the overlay
        // unchanged.
        if (Args.Get("--builder-overlay") is { } bo && Enum.TryParse<BuildOverlay>(bo, true, out var ov)) SetOverlay(ov);
        if (Args.Has("--builder-details"))
            OpenDetails();
        if (Args.Get("--builder-hover") is { } hv)
            GetTree().CreateTimer(1.5f).Timeout += () =>
            {
                // The hover argument gives viewport fractions, e.g. "0.5,0.5" is the screen
                // centre.
                var f = hv.Split(',');
                var sz = GetViewport().GetVisibleRect().Size;
                var pt = new Vector2(sz.X * float.Parse(f[0], CultureInfo.InvariantCulture), sz.Y * float.Parse(f[1], CultureInfo.InvariantCulture));
                SetTool(Args.Get("--builder-tool"));
                // Applies the given number of quarter-turn rotations about the up axis before
                // hovering.
                for (var i = 0; i < Args.GetFloat("--builder-rot", 0); i++) Rotate(new Int3(0, 1, 0));
                if (Args.Has("--builder-sym")) { _mirror = true; _mirrorB.SetPressedNoSignal(true); }
                _simMouse = pt;
                UpdateHover(pt);
                Log.Info("builder", $"sim hover {pt} slot={_hoverSlot} cell={_hoverCell} reason={_hoverReason}");
            };
        ModeDevHooks();
        DetailsDevHooks();
        // Dev hooks run once, 1.6 seconds after showing, only if any of these arguments is present
        // and the tab is still alive and visible.
        if (Args.Has("--builder-walk") || Args.Has("--builder-selftest") || Args.Get("--builder-template") != null
            || Args.Get("--builder-add") is { } || Args.Has("--builder-new") || Args.Get("--builder-face") is { } || Args.Get("--builder-keys") is { } || Args.Get("--builder-select") is { })
            GetTree().CreateTimer(1.6f).Timeout += () => { if (GodotObject.IsInstanceValid(this) && IsVisibleInTree()) DevHooks(); };
    }

    public override void OnHidden()
    {
        // Undoes the stage state OnShown set: build focus off, build root hidden, the ship preview
        // shown again.
        ExitTestWalk();
        Screen.Stage.SetBuildFocus(false);
        _cursorTag.Visible = false;
        Screen.Stage.BuildRoot.Visible = false;
        Screen.Stage.ShowPreview(true);
    }

    /// <summary>
    /// New server data can change both the module palette and the saved design list.
    /// </summary>
    public override void OnDataChanged() { FillPalette(); FillTemplates(); }
}
