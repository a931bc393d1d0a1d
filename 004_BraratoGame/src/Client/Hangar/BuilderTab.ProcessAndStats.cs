/*
 * Runs the shipyard editor's frame loop, its placement rules, its grid and stats display, and its
 * keyboard shortcuts. Each frame, _Process either hands over to the test walk or refreshes the
 * editor views and then rebuilds the cursor tag. The tag's text and colour come from the active
 * tool or paste, any drag, and the hover reason that PlaceReason-style checks produce. UpdateStats
 * reads the current report's stats to fill the gauges, radar profile, engineering text, bill of
 * materials and issue checklist, and then gates the craft and build buttons. HandleKey offers each
 * key to the sub-handlers before falling back to its own shortcuts.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Hangar;

/// <summary>Shipyard: ghost-first 3D editor, tool rail, stats + radar + BOM,
/// drag/line/area placement, mirror, test walk.</summary>
public partial class BuilderTab : HangarTab
{
    /// <summary>
    /// Order matters: walk mode skips every editor refresh, and a tool that claims the frame stops
    /// the cursor-tag update below it.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_walk != null)
        {
            WalkProcess(delta);
            return;
        }
        FitBars();
        TickShell();
        // The preview pivot spins at 0.8 rad/s, and only while the tab is visible in the tree.
        if (_pvPivot != null && IsVisibleInTree())
            _pvPivot.RotateY((float)delta * 0.8f);
        FlashOverlay(Time.GetTicksMsec() / 1000.0);
        UpdateHoverCard();
        // A true result means a tool consumed the frame, so the tag keeps its last state.
        if (ToolsTick())
            return;
        if (_cursorTag == null)
            return;
        // In capture mode _simMouse drives both hover and tag; globally hovered
        // UI elsewhere just hides the tag.
        if (_simMouse == null && GetViewport().GuiGetHoveredControl() != null)
        {
            _cursorTag.Visible = false;
            return;
        }
        // A hovered face icon takes precedence over the placement tag; the bounds check guards an
        // index left stale after the face list shrinks.
        if (_hoverFaceIcon >= 0 && _hoverFaceIcon < _faces.Count && FacesLive)
        {
            _cursorTag.Visible = true;
            _cursorText.Text = FaceTip(_faces[_hoverFaceIcon]);
            _cursorText.AddThemeColorOverride("font_color", UiTheme.Cyan);
            PlaceTag();
            return;
        }
        // The tag shows only when the pointer is over a cell or dragging, and a module tool or
        // paste is active.
        bool set = IsVisibleInTree() && (_hoverCell != null || _drag != null)
            && (_tool != null || _pasting);
        _cursorTag.Visible = set;
        if (!set)
            return;
        // There is no module definition while pasting; a tool id that does not resolve shows as
        // "?".
        var mod = _pasting ? null : (GameData.Modules.TryGet(_tool, out var d) ? d : null);
        string what = _pasting ? "PASTE " + (_clipboard?.Count ?? 0)
            : (mod?.Name.ToUpperInvariant() ?? "?");
        // Text priority is the drag summary, then the hover reason (⚠ when it is only a warning, ✖
        // otherwise), then the ready line. In the layer tag, _layer 2 gives "L+2", -1 gives "L-1"
        // and 0 gives "L0".
        _cursorText.Text = _drag != null
            ? Loc.F("✔ {0} × {1}{2} · release to place · RMB cancel", what, DragPlanned,
                _drag.Rect ? " ▦" : "")
            : _hoverReason != null ? (_hoverWarn ? "⚠" : "✖") + " " + _hoverReason
            : $"✔ {what} · {(_pasting ? "" : OrientTag() + " · ")}L{_layer:+0;-0;0}{(_mirror ? " · SYM" : "")}"
              + " · drag = line, Shift = area";
        // Green while dragging or when nothing is in the way, amber for a warning-only reason, red
        // for a blocker.
        var col = _drag != null ? UiTheme.Green
            : _hoverReason == null ? UiTheme.Green
            : _hoverWarn ? UiTheme.Amber : UiTheme.Red;
        _cursorText.AddThemeColorOverride("font_color", col);
        // The panel is restyled every frame so its border matches the text colour.
        _cursorTag.AddThemeStyleboxOverride("panel",
            UiTheme.Box(UiTheme.Bg with { A = 0.88f }, col with { A = 0.7f }, 1, 0, 6));
        PlaceTag();
    }

    /// <summary>
    /// Places the tag 20,18 past the pointer, pushes it right of the visible left panel's edge plus
    /// 6, then clamps it inside the host. The Max(0, …) keeps the clamp range valid when the tag is
    /// wider than the host.
    /// </summary>
    void PlaceTag()
    {
        // Hug the cursor, clear of the left panel.
        var m = MouseInUi() + new Vector2(20, 18);
        var ts = _cursorTag.Size;
        var host = _ui.Size;
        var left = LeftPanel;
        if (left != null && left.IsVisibleInTree())
            m.X = Mathf.Max(m.X, left.GetGlobalRect().End.X - _ui.GlobalPosition.X + 6);
        // With a host 1000 wide, a tag 200 wide and the pointer at x 900: m.X = 920, which is
        // clamped to 800.
        _cursorTag.Position = new Vector2(
            Mathf.Clamp(m.X, 0, Mathf.Max(0, host.X - ts.X)),
            Mathf.Clamp(m.Y, 0, Mathf.Max(0, host.Y - ts.Y)));
    }

    /// <summary>First rule a click would trip (warnOnly for a floating
    /// placement; null = placeable).</summary>
    string PlaceReason(string moduleId, Int3 pos, byte rot, out bool warnOnly)
    {
        // The checks run in a fixed order (module limit, overlap, attachment) and the first
        // failure is returned; only the attachment failure sets warnOnly.
        warnOnly = false;
        // At the limit every placement is refused, before any geometry work.
        if (_bp.Modules.Count >= GameData.Modules.MaxModules)
            return $"Module limit {GameData.Modules.MaxModules}";
        // Candidate cells are taken with the rotation applied and kept in a set for quick lookups.
        var cells = ShipGeometry_Cells(GameData.Modules.Get(moduleId), pos, rot).ToHashSet();
        var near = new HashSet<Int3>();
        // A single pass both detects overlap and gathers every occupied cell. Modules whose id no
        // longer resolves are skipped, so they neither block placement nor count as attachment
        // points.
        foreach (var m in _bp.Modules)
        {
            if (!GameData.Modules.TryGet(m.ModuleId, out var d))
                continue;
            foreach (var c in ShipGeometry_Cells(d, m.Position, m.Rotation))
            {
                // Returns on the first overlapping module, naming it.
                if (cells.Contains(c))
                    return "Overlaps " + d.Name;
                near.Add(c);
            }
        }
        // Only the six face neighbours count; edge or corner contact does not attach. Because any
        // overlap has already returned, near and cells are disjoint here.
        Int3[] dirs = { new(1, 0, 0), new(-1, 0, 0), new(0, 1, 0), new(0, -1, 0), new(0, 0, 1), new(0, 0, -1) };
        // First module anchors where you touch; the rest must attach.
        if (_bp.Modules.Count > 0 && !cells.Any(c => dirs.Any(d2 => near.Contains(c + d2))))
        {   // First module/chain anchors where you touch; the rest must
            // attach — but that's a warning: you may be placing ahead of
            // work to come.
            warnOnly = true;
            return "Not attached (floating)";
        }
        // null means the placement is clean, with no warning.
        return null;
    }

    // -- view helpers ------------------------------------------------------
    static ShaderMaterial GridMaterial()
    {
        // Tactical-map style: the grid shows near the cursor and around the
        // ship; the mirror axis is highlighted.
        var sh = new Shader
        {
            Code = @"shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, blend_add, shadows_disabled;
uniform float cell = 2.5;
uniform vec3 cursor = vec3(0.0, 0.0, 0.0);
uniform float cursor_on = 0.0;
uniform vec3 ship = vec3(0.0);
uniform float ship_r = 10.0;
uniform float mirror_x = 0.0;
uniform float mirror_on = 1.0;
varying vec3 wp;
void vertex() { wp = (MODEL_MATRIX * vec4(VERTEX, 1.0)).xyz; }
void fragment() {
    vec2 g = abs(fract(wp.xz / cell + 0.5) - 0.5) / fwidth(wp.xz / cell);
    float line = 1.0 - min(min(g.x, g.y), 1.0);
    float axis = (1.0 - smoothstep(0.0, 0.08, abs(wp.x - mirror_x))) * mix(0.35, 1.0, mirror_on);
    float fc = cursor_on * (1.0 - smoothstep(3.0, 14.0, length(wp.xz - cursor.xz)));
    float fs = 1.0 - smoothstep(ship_r, ship_r + 5.0, length(wp.xz - ship.xz));
    float a = max(fc, fs * 0.28);
    ALBEDO = mix(vec3(0.25, 0.75, 1.0), vec3(0.42, 0.71, 1.0), axis);
    ALPHA = (line * 0.3 + axis * 0.2) * a;
}",
        };
        // A new Shader is built on each call. Grid lines come from distance to the nearest cell
        // edge divided by fwidth, giving lines about a pixel wide. Visibility is the larger of the
        // cursor glow (full within 3 units, gone by 14) and the ship glow (0.28 strength, fading
        // over 5 units past ship_r). The mirror axis glows within 0.08 of mirror_x and dims to
        // 0.35 when mirroring is off.
        return new ShaderMaterial { Shader = sh };
    }

    /// <summary>
    /// Does nothing unless the grid plane exists and carries a ShaderMaterial.
    /// </summary>
    void UpdateGrid()
    {
        var sm = _gridPlane?.MaterialOverride as ShaderMaterial;
        if (sm == null)
            return;
        var bb = ShipGeometry.Bounds(_bp, GameData.Modules);
        // The plane sits at the current layer's height plus 0.01; for example, layer 2 gives 2 ×
        // Cell + 0.01.
        _gridPlane.Position = new Vector3(0, _layer * ShipGeometry.Cell + 0.01f, 0);
        sm.SetShaderParameter("ship", bb.GetCenter());
        // The ship radius is half the larger horizontal extent plus 2; bounds 20 × 12 give 12.
        sm.SetShaderParameter("ship_r", Mathf.Max(bb.Size.X, bb.Size.Z) * 0.5f + 2f);
        sm.SetShaderParameter("cursor_on", _hoverCell != null || _drag != null ? 1f : 0f);
        sm.SetShaderParameter("mirror_x", MirrorX);
        sm.SetShaderParameter("mirror_on", _mirror ? 1f : 0f);
        // cursor is only written while hovering; otherwise cursor_on is 0, so the stale value does
        // not show.
        if (_hoverCell is Vector3I c)
            sm.SetShaderParameter("cursor",
                (new Vector3(c.X, c.Y, c.Z) + new Vector3(0.5f, 0, 0.5f)) * ShipGeometry.Cell);
    }

    // -- shared faces (circuit continuity across walls) --------------------

    /// <summary>Thin translucent plate plus outline on the face of a cell
    /// that points along n.</summary>
    void AddFaceMarker(Int3 cell, Int3 n)
    {
        // The world-space centre of the cell.
        var p = (new Vector3(cell.X, cell.Y, cell.Z) + new Vector3(0.5f, 0.5f, 0.5f))
            * ShipGeometry.Cell;
        var dir = new Vector3(n.X, n.Y, n.Z);
        // The plate is 0.04 thick along the normal and inset 0.2 from the cell size on the other
        // two axes.
        var thin = new Vector3(
            Mathf.Abs(n.X) > 0 ? 0.04f : ShipGeometry.Cell - 0.2f,
            Mathf.Abs(n.Y) > 0 ? 0.04f : ShipGeometry.Cell - 0.2f,
            Mathf.Abs(n.Z) > 0 ? 0.04f : ShipGeometry.Cell - 0.2f);
        // Each marker gets its own material; with no depth test it stays visible through hull
        // geometry.
        var face = GameAssets.Material(new Color(0.37f, 0.82f, 1f, 0.22f), 0, 1, 1.5f);
        face.NoDepthTest = true;
        // Offset half a cell plus 0.02 along the normal so the plate sits just outside the shared
        // face; the plate and outline are children of _ghost.
        _ghost.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = thin },
            MaterialOverride = face,
            Position = p + dir * (ShipGeometry.Cell * 0.5f + 0.02f),
        });
        _ghost.AddChild(OutlineBox(thin, new Transform3D(Basis.Identity,
            p + dir * (ShipGeometry.Cell * 0.5f + 0.02f)), new Color(0.55f, 0.92f, 1f, 1f)));
    }

    /// <summary>
    /// Most-recent-first list: removing before inserting keeps ids unique, and the tail is trimmed
    /// past 12. Re-using the third entry moves it to the front, and the list is saved as
    /// comma-joined text.
    /// </summary>
    void Remember(string id)
    {
        _recent.Remove(id);
        _recent.Insert(0, id);
        if (_recent.Count > 12)
            _recent.RemoveAt(_recent.Count - 1);
        UiPrefs.Set("builder_recent", string.Join(",", _recent));
    }

    void UpdateStats()
    {
        // Without a report the display keeps its previous values.
        if (_report == null)
            return;
        var s = _report.Stats;
        // Gauges: mass (t), forward accel, power use %, heat %.
        _rMass.Set(s.Mass / 1000f);
        _rAccel.Set(s.MaxAcceleration(Direction.Forward));
        // Both percentages fall back to 0 when there is no generation or dissipation, which avoids
        // dividing by zero.
        _rPower.Set(s.PowerGen > 0 ? 100f * s.PowerUse / s.PowerGen : 0);
        _rHeat.Set(s.HeatDissipation > 0 ? 100f * s.HeatGen / s.HeatDissipation : 0);
        // Per-axis torque divided by inertia, with each inertia component floored at 1 so a zero
        // axis cannot divide by zero.
        var tq = ShipGeometry.V(s.TorqueAuthority)
            / ShipGeometry.V(System.Numerics.Vector3.Max(s.Inertia, new System.Numerics.Vector3(1)));
        int weapons = _bp.Modules.Count(m => GameData.Modules.TryGet(m.ModuleId, out var d2) && d2.WeaponId != null);
        // Radar: deliberately broad so the card reads as a *profile*.
        _profile.Axes.Clear();
        // Each radar axis is normalised to 0–1 against a fixed ceiling: 50 m/s², a summed turn
        // rate of 9, 8 guns, 30000 HP, 2000 shield, 400 cargo. For example, 4 weapons read 0.5.
        _profile.Axes.Add(("speed", Mathf.Clamp(s.MaxAcceleration(Direction.Forward) / 50f, 0, 1)));
        _profile.Axes.Add(("agility", Mathf.Clamp((tq.X + tq.Y + tq.Z) / 9f, 0, 1)));
        _profile.Axes.Add(("guns", Mathf.Clamp(weapons / 8f, 0, 1)));
        _profile.Axes.Add(("hull", Mathf.Clamp(s.TotalMaxHp / 30000f, 0, 1)));
        _profile.Axes.Add(("shield", Mathf.Clamp(s.ShieldCapacity / 2000f, 0, 1)));
        _profile.Axes.Add(("cargo", Mathf.Clamp(s.CargoCapacity / 400f, 0, 1)));
        _profile.QueueRedraw();
        UpdateTier();
        // Chips
        foreach (var ch in _chips.GetChildren(false))
            ch.QueueFree();
        _chips.AddChild(UiTheme.Chip("modules", $"{_bp.Modules.Count}/{GameData.Modules.MaxModules}", UiTheme.Cyan));
        _chips.AddChild(UiTheme.Chip("hp", $"{s.TotalMaxHp:0}", UiTheme.Cyan));
        // Numbers
        _accel.Text = $"ACCEL m/s²  F {s.MaxAcceleration(Direction.Forward):0.0}"
            + $"  R {s.MaxAcceleration(Direction.PosZ):0.0}"
            + $"  L/R {s.MaxAcceleration(Direction.NegX):0.0}/{s.MaxAcceleration(Direction.PosX):0.0}"
            + $"  V {s.MaxAcceleration(Direction.PosY):0.0}/{s.MaxAcceleration(Direction.NegY):0.0}";
        var e = new StringBuilder();
        string[] thr = { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };
        e.Append("THRUST kN  ");
        // The labels index ThrustPerDirection in order, and the loop stops at whichever of the two
        // is shorter.
        for (int i = 0; i < 6 && i < s.ThrustPerDirection.Length; i++)
            e.Append($"{thr[i]} {s.ThrustPerDirection[i] / 1000f:0}  ");
        var com = ShipGeometry.V(s.CenterOfMass);
        // The geometric centre of the bounds (in cells) is scaled to metres, so the COM offset is
        // measured in the same units.
        var geo = (ShipGeometry.V(new System.Numerics.Vector3(s.BoundsMin.X, s.BoundsMin.Y, s.BoundsMin.Z))
                 + ShipGeometry.V(new System.Numerics.Vector3(s.BoundsMax.X, s.BoundsMax.Y, s.BoundsMax.Z))) * 0.5f
            * ShipGeometry.Cell;
        e.Append($"\nTURN rad/s²  P {tq.X:0.00}  Y {tq.Y:0.00}  R {tq.Z:0.00}");
        e.Append($"\nCOM m  ({com.X:0.0}, {com.Y:0.0}, {com.Z:0.0})  offset {com.DistanceTo(geo):0.0}");
        e.Append($"\nINERTIA t·m²  {s.Inertia.X / 1000f:0} / {s.Inertia.Y / 1000f:0} / {s.Inertia.Z / 1000f:0}");
        e.Append($"\nBATTERY {s.BatteryCapacity:0} · SHIELD {s.ShieldCapacity:0} · CARGO {s.CargoCapacity:0} m³ · HP {s.TotalMaxHp:0}");
        int powerSources = _bp.Modules.Count(m => GameData.Modules.TryGet(m.ModuleId, out var d2) && d2.PowerGen > 0);
        // Main engines exclude omni-thrust modules.
        int mainEngines = _bp.Modules.Count(m => GameData.Modules.TryGet(m.ModuleId, out var d2) && d2.Thrust > 0 && !d2.OmniThrust);
        e.Append($"\nREDUNDANCY  power sources {powerSources} · main engines {mainEngines}");
        e.Append($"\nWEAPON ARCS  {weapons} weapon(s), {(_report.Has("weapon_arc_blocked") ? "BLOCKED arcs" : "clear")}");
        _eng.Text = e.ToString();
        // BOM with a hangar-aware stock check
        foreach (var ch in _bomList.GetChildren(false))
            ch.QueueFree();
        int shortage = 0;
        // Items that are short sort first (false orders before true), then alphabetically by
        // display name.
        foreach (var (item, need) in s.BillOfMaterials.OrderBy(kv => Data.Count(kv.Key) >= kv.Value).ThenBy(kv => HangarData.ItemName(kv.Key)))
        {
            int have = Data.Count(item);
            // Counts lines that are short, not missing units.
            shortage += have < need ? 1 : 0;
            _bomList.AddChild(new BomRow
            {
                Item = HangarData.ItemName(item), Have = have, Need = need,
                CustomMinimumSize = new Vector2(0, 34),
            });
        }
        // The craft button is enabled only while something is short; otherwise it is disabled with
        // the "in stock" reason.
        UiTheme.SetEnabled(_craftB, shortage > 0, "All parts in stock");
        // Issues (the checklist doubles as the issue list)
        _issues.Clear();
        _issueTargets.Clear();
        // The positive checks appear only once the blueprint has modules.
        if (_bp.Modules.Count > 0)
        {
            if (s.CrewStations.ContainsKey(CrewStation.Pilot))
                Check("✔ Pilot station", UiTheme.Green);
            if (s.PowerGen > 0 && s.PowerBalance >= 0)
                Check($"✔ Power {s.PowerGen:0}/{s.PowerUse:0} kW", UiTheme.Green);
            if (s.HeatBalance >= 0)
                Check("✔ Heat balanced", UiTheme.Green);
            if (s.MaxAcceleration(Direction.Forward) > 0)
                Check($"✔ Forward thrust {s.MaxAcceleration(Direction.Forward):0.0} m/s²", UiTheme.Green);
        }
        // Blockers come first, drawn red with ✖; the rest are amber with ⚠. A face-specific
        // description replaces the message when one exists, and a non-empty hint is appended.
        foreach (var issue in _report.Issues.OrderByDescending(i => i.Severity))
        {
            bool err = issue.Severity == IssueSeverity.BuildBlocker;
            var hint = Hint(issue.Code, s);
            var faceDesc = FaceIssueText(issue);
            var text = (err ? "✖ " : "⚠ ") + (faceDesc ?? issue.Message)
                + (hint.Length > 0 ? " → " + hint : "");
            Check(text, err ? UiTheme.Red : UiTheme.Amber, issue.Slots, issue.Cells);
        }
        // The fix-faces button appears only for join or face-override issues.
        _fixFacesB.Visible = _report.Issues.Any(i => i.Code is "invalid_join" or "invalid_face_override");
        int errCount = _report.Errors.Count(), warnCount = _report.Warnings.Count();
        _issuesTag.Text = errCount + warnCount == 0 ? "all clear" : $"{errCount} err · {warnCount} warn";
        _issuesTag.AddThemeColorOverride("font_color",
            errCount > 0 ? UiTheme.Red : warnCount > 0 ? UiTheme.Amber : UiTheme.Green);
        // The build button and its explanation follow CanBuildShip's verdict.
        var (can, why) = CanBuildShip();
        UiTheme.SetEnabled(_buildB, can, why);
        ShowBuildWhy(can, why);
        UpdateStatusStrip(s);
    }

    /// <summary>
    /// Unknown codes map to "", which suppresses the arrow in the issue line.
    /// </summary>
    static string Hint(string code, ShipStats s) => code switch
    {
        "no_pilot_station" => "add a cockpit",
        "no_power_source" => "add a reactor",
        "power_deficit" => $"{s.PowerBalance:0} kW: add a reactor / battery",
        "heat_deficit" => "add radiators or coolers",
        "zero_thrust" => "add an engine facing aft",
        "no_forward_thrust" => "add an engine facing aft",
        "disconnected" => "attach the floating modules",
        "overlap" => "move the overlapping modules",
        "unreachable_crew_station" => "connect it with corridors",
        "weapon_arc_blocked" => "move the weapon outward",
        "thrust_torque" => "balance engines around the COM",
        "no_redundancy" => "add a second power source",
        _ => "",
    };

    /// <summary>
    /// Sub-handlers get the key first and can claim letters before the shortcuts below. Ctrl and
    /// Meta count alike.
    /// </summary>
    bool HandleKey(InputEventKey k)
    {
        bool ctrl = k.CtrlPressed || k.MetaPressed;
        if (RoomsKey(k) || DetailsKey(k) || CutawayKey(k) || ToolsKey(k))
            return true;
        if (OverlayKey(k.Keycode) || ModeKeyGate(k) || HullBrushKey(k))
            return true;
        switch (k.Keycode)
        {
            // Modifier-guarded cases come before the bare letters, so Ctrl+Z/Y/C/V and Alt+X/Y/Z
            // never reach the rotate, cutaway or mirror cases.
            case Key.Z when ctrl: Undo(); return true;
            case Key.Y when ctrl: Redo(); return true;
            case Key.C when ctrl: Copy(); return true;
            case Key.V when ctrl: Paste(); return true;
            // Ctrl+S is still consumed when saving is disabled.
            case Key.S when ctrl: if (!_save.Disabled) Save(false); return true;
            case Key.A when ctrl:
                _selection.Clear();
                foreach (var m in _bp.Modules) _selection.Add(m.Slot);
                RebuildSelection(); UpdateButtons(); return true;
            case Key.X when k.AltPressed: MirrorSelection(0); return true;
            case Key.Y when k.AltPressed: MirrorSelection(1); return true;
            case Key.Z when k.AltPressed: MirrorSelection(2); return true;
            case Key.Delete: case Key.Backspace: DeleteSelection(); return true;
            case Key.Escape:
                // Escape returns false only when nothing is active, so the caller can use it.
                if (_tool == null && !_pasting && _selection.Count == 0)
                    return false;           // nothing to dismiss — free build mode
                _pasting = false; SetTool(null); if (_selection.Count > 0) { _selection.Clear(); RebuildSelection(); } return true;
            // Falls back to the most recent tool when there is no last tool.
            case Key.B: SetTool(_lastTool ?? _recent.FirstOrDefault()); return true;  // last two tools
            case Key.Q: case Key.R: Rotate(new Int3(0, 1, 0)); return true;
            // E applies the -Y rotation three times; Q and R apply +Y once.
            case Key.E: Rotate(new Int3(0, -1, 0)); Rotate(new Int3(0, -1, 0)); Rotate(new Int3(0, -1, 0)); return true;
            case Key.T: Rotate(new Int3(1, 0, 0)); return true;
            case Key.V: case Key.Y: Rotate(new Int3(0, 0, 1)); return true;
            case Key.F: FocusSelection(); return true;
            // The test walk starts asynchronously and its task is discarded.
            case Key.G: _ = EnterTestWalk(); return true;
            case Key.Home: Screen.Stage.FrameBuilder(ShipGeometry.Bounds(_bp, GameData.Modules), false, false, 8f); return true;
            // View presets; the number keys and numpad keys share them.
            case Key.Key1: case Key.Kp1: View(Mathf.Pi, -0.05f); return true;
            case Key.Key2: case Key.Kp3: View(Mathf.Pi / 2, -0.05f); return true;
            case Key.Key3: case Key.Kp7: View(-2.35f, -1.45f); return true;
            case Key.Key4: case Key.Kp5: View(-2.35f, -0.45f); return true;
            case Key.C: SetCutaway(!_cutaway); return true;
            case Key.X:
                // The button is updated without firing its signal, then the ghost is rebuilt to
                // reflect the new mirror state.
                _mirror = !_mirror; _mirrorB.SetPressedNoSignal(_mirror); _mirrorB.QueueRedraw(); RebuildGhost();
                return true;
            case Key.Pageup: SetLayer(_layer + 1); return true;
            case Key.Pagedown: SetLayer(_layer - 1); return true;
        }
        // false leaves the key for the caller.
        return false;
    }

    /// <summary>Mouse position in the UI layer's local space (the simulated
    /// mouse when one is set).</summary>
    Vector2 MouseInUi()
    {
        // The simulated pointer is held in global coordinates, so the inverse of _ui's global
        // transform maps it into local space.
        if (_simMouse is Vector2 p)
            return _ui.GetGlobalTransform().AffineInverse() * p;
        return _ui.GetLocalMousePosition();
    }
}
