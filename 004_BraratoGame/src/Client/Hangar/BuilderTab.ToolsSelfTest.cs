/*
 * Adds the builder tab's tool extras: a collapsible History list over the undo/redo stacks,
 * command-line hooks that drive the array and assembly-stamp tools, an in-game self-test, a
 * hologram builder for module previews, and the hull brush with its shape row. The History list
 * draws rows from HistoryRows around a cursor, and clicking a row calls JumpHistory. The self-test
 * snapshots the blueprint, both stacks and the mirror flags before it edits anything, and restores
 * them at the end. SetHullBrush and SetBrushShape share the brush state, and both end by resyncing
 * the shape row and rebuilding the brush overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using static Brarato.Game.Client.UI.Widgets.Elements;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab
{
	private void BuildHistorySection(VBoxContainer pal)
	{
		// The section starts collapsed, and its root, body and header are kept in fields so that
		// RefreshHistory and ShowHistory can test and toggle its visibility later.
		var (root, body, head) = Elements.Section("History", "0", "builder_sec_history", open: false);
		root.Name = "HistorySection";
		_histRoot = root; _histBody = body; _histHead = head;
		// The count label is looked up by the name "Tag" anywhere under the section; if it is not
		// found, RefreshHistory returns without doing anything.
		_histTag = root.FindChild("Tag", true, false) as Label;
		_histList = new ItemList
		{
			Name = "HistoryList", SelectMode = ItemList.SelectModeEnum.Single,
			CustomMinimumSize = new Vector2(0, 132), TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
			AllowReselect = true,
			TooltipText = "Click a step to jump back or forward to it (Ctrl+Z / Ctrl+Y step one at a time)",
		};
		_histList.AddThemeFontOverride("font", UI.UiTheme.Mono);
		_histList.AddThemeFontSizeOverride("font_size", 12);
		// Only left clicks jump to a step. AllowReselect lets a click on the already selected row
		// fire again.
		_histList.ItemClicked += (i, _, btn) => { if (btn == (long)MouseButton.Left) JumpHistory((int)i); };
		body.AddChild(_histList);
		// RefreshHistory skips building rows while the body is hidden, so this header handler is
		// where the rows get filled when the section is toggled.
		head.Pressed += RefreshHistory;
		pal.AddChild(root);
	}

	/// <summary>Refresh the History section rows around the undo/redo cursor.</summary>
	private void RefreshHistory()
	{
		if (_histList == null || _histTag == null) return;
		// The tag shows the undo count over the total, e.g. 3 undo and 2 redo entries give "3/5";
		// it updates even when the rows below are not rebuilt.
		_histTag.Text = $"{_undo.Count}/{_undo.Count + _redo.Count}";
		// Rows are rebuilt only in advanced mode with the section open; otherwise the list keeps
		// its old contents.
		if (!AdvTools || _histBody?.Visible != true) return;
		var (labels, cur) = HistoryRows();
		_histList.Clear();
		for (int i = 0; i < labels.Count; i++)
		{
			// Markers, e.g. with cur = 2 of 5 rows: rows 0–1 are blank, row 2 gets ▶, rows 3–4 get
			// ↷ as redo steps. The index is right-aligned to width 3.
			string flag = i == cur ? "▶" : i > cur ? "↷" : " ";
			int idx = _histList.AddItem($"{flag}{i,3} {labels[i]}", null, true);
			_histList.SetItemTooltip(idx, i == cur ? $"{labels[i]} (current)"
				: i > cur ? $"{labels[i]} (redo: click to jump forward)"
				: $"{labels[i]} (click to jump back)");
			// Redo rows are dimmed to 70% alpha, the current row is cyan, and past rows keep the
			// default color.
			if (i > cur) _histList.SetItemCustomFgColor(idx, UI.UiTheme.TextDim with { A = 0.7f });
			else if (i == cur) _histList.SetItemCustomFgColor(idx, UI.UiTheme.Cyan);
		}
		_histList.Select(cur, true);
		_histList.EnsureCurrentIsVisible();
		// Bound the per-step label cache: it only grows, and undo truncation makes keys permanently
		// unreachable — old history branches would otherwise accumulate for the whole session.
		if (_stepLabels.Count > 400)
		{
			// The live keys are the snapshot strings still held in either stack; pruning runs only
			// past 400 entries.
			var live = new HashSet<string>(_undo.Concat(_redo));
			foreach (var k in _stepLabels.Keys.Where(k => !live.Contains(k)).ToList())
				_stepLabels.Remove(k);
		}
		// The diff label cache has no liveness test, so it is simply emptied once it passes 1000
		// entries.
		if (_diffLabels.Count > 1000) _diffLabels.Clear();
	}

	/// <summary>Dev/test + touch hook: expand/collapse the <c>History</c> section.</summary>
	public void ShowHistory(bool open)
	{
		// The header's Pressed signal is emitted only when the state differs, so the section's own
		// toggle does the opening; asking for the current state only refreshes.
		if (_histBody != null && _histHead != null && _histBody.Visible != open)
			_histHead.EmitSignal(BaseButton.SignalName.Pressed);
		RefreshHistory();
	}

	/// <summary>Tests/dev hooks: --builder-array=X,value,n / --builder-array-apply.</summary>
	private void ToolsDevHooks()
	{
		// Format is axis letter (case-insensitive), then value, then n, e.g. "+Z,3,1". An unknown
		// letter gives a null axis and missing parts give null; int.Parse throws on non-numeric
		// text.
		if (Args.Get("--builder-array") is string arr)
		{
			var p = arr.Split(',');
			var ax = Array.FindIndex(ArrayAxes, a => a.Letter.Equals(p[0], StringComparison.OrdinalIgnoreCase));
			int? axIdx = ax < 0 ? null : ax;
			int? s = p.Length > 1 ? int.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture) : null;
			int? r = p.Length > 2 ? int.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture) : null;
			OpenArray(axIdx, s, r);
			if (Args.Has("--builder-array-apply")) ApplyArray();
		}
		//  --builder-assembly=NAME -> stamp it; --builder-stamp=X,Y,Z -> anchor.
		if (Args.Get("--builder-assembly") is string asmName)
		{
			// An existing assembly with that name is reused; otherwise the current selection is
			// saved under the name. A null result skips stamping.
			var asm = _assemblies.FirstOrDefault(x => x.Name == asmName)
				?? SaveSelectionAsAssembly(asmName);
			if (asm != null)
			{
				StartStamp(asm);
				if (Args.Get("--builder-stamp") is string st)
				{
					// The anchor cell also becomes the hover cell, and a simulated mouse at 55% of
					// the visible rect gives the ghost a screen point before it is rebuilt.
					_stampAnchor = ParseCell(st);
					_hoverCell = new Vector3I(_stampAnchor.X, _stampAnchor.Y, _stampAnchor.Z);
					_simMouse = GetViewport().GetVisibleRect().Size * 0.55f;
					RebuildGhost();
					if (Args.Has("--builder-stamp-apply")) CommitStamp(_stampAnchor);
				}
			}
		}
		if (Args.Has("--builder-history-open")) ShowHistory(true);
	}

	/// <summary>
	/// Runs three groups (assembly, array, history), each with its own ok flag, log and ReportTest
	/// call. Failures are only recorded, so later steps still run, and the combined result lists
	/// each group.
	/// </summary>
	private async Task<(bool Ok, string Detail)> ToolsSelfTest()
	{
		// The blueprint is snapshotted as serialized text, and the stacks as copied lists, so the
		// restore at the end does not depend on the edits made here.
		string saved = BlueprintSerializer.Serialize(_bp);
		var undo0 = _undo.ToList(); var redo0 = _redo.ToList();
		bool mirror0 = _mirror, adv0 = _advanced; int twoC0 = _mirrorTwoC;
		var logAll = new List<string>();
		bool allOk = true;
		SetBuilderMode(true);
		SetTool(null);
		// The lowest-id module that is 1×1×1, not walkable and free to rotate is chosen, so the
		// occupancy counts and the rotated footprint are predictable.
		var def = (GameData.Modules.All
			.Where(d => d.Size == Int3.One && !d.Walkable
				&& d.AllowedRotations == RotationRule.Any)
			.OrderBy(d => d.Id)).FirstOrDefault();
		// This exit comes before any blueprint or stack change.
		if (def == null) return (false, "no 1x1x1 module");
		string id = def.Id;
		var (ok, log) = (true, new List<string>());
		void Step(string name, bool cond, string detail)
		{ if (!cond) { ok = false; log.Add($"FAIL {name}: {detail}"); } }
		ResetTestShip(id);
		_selection.UnionWith(_bp.Modules.Select(m => m.Slot));
		var asm = SaveSelectionAsAssembly("selftest_asm");
		Step("saved", asm != null && System.IO.File.Exists(asm.Path) && _assemblies.Contains(asm),
			asm?.Path ?? "null");
		if (asm != null)
		{
			// Reloading from disk and looking the assembly up by path checks that the saved file
			// round-trips with its two modules.
			LoadAssemblies();
			string path = asm.Path;
			asm = _assemblies.FirstOrDefault(x => x.Path == path);
			Step("reload", asm?.Modules?.Count == 2, $"{asm?.Modules.Count}");
		}
		if (asm != null)
		{
			StartStamp(asm);
			int before = _bp.Modules.Count, undo0n = _undo.Count;
			// The expectations are two placed, one new undo step, and a module at (1,0,3), so the
			// assembly spans +X from the anchor.
			var (placed, skipped) = CommitStamp(new Int3(0, 0, 3));
			Step("place_one_undo", placed == 2 && skipped == 0
				&& _bp.Modules.Count == before + 2 && _undo.Count == undo0n + 1
				&& CountAt(new Int3(1, 0, 3)) == 1, "");
			Step("label", HistoryRows().labels[^1].StartsWith("Place assembly", StringComparison.Ordinal), HistoryRows().labels[^1]);
			// After a 90° yaw, the 2×1×1 footprint is expected to read 1×1×2.
			StampRotate(new Int3(0, 1, 0)); // yaw 90
			var yaw = StampSize();
			Step("rotate_yaw", yaw == new Int3(1, 1, 2), $"{yaw}");
			(placed, skipped) = CommitStamp(new Int3(0, 0, 3)); // occupied spot
			Step("blocked_skipped", placed == 1 && skipped == 1, $"{placed}/{skipped}");
			// With mirroring on, four placements are expected: two at x=4 and two mirrored copies
			// at x=-4, z 6–7, still as one undo step.
			_mirror = true; _mirrorTwoC = 1;
			before = _bp.Modules.Count; undo0n = _undo.Count;
			(placed, _) = CommitStamp(new Int3(4, 0, 6));
			Step("mirrored", placed == 4
				&& CountAt(new Int3(-4, 0, 6)) == 1 && CountAt(new Int3(-4, 0, 7)) == 1
				&& _undo.Count == undo0n + 1, $"{placed}");
			_mirror = false;
			// A single Undo must remove all four, returning the module count to `before`.
			Undo(); // whole stamp = ONE step
			Step("undo_whole", _bp.Modules.Count == before, "");
			RenameAssembly(asm, "selftest_asm2");
			LoadAssemblies();
			Step("rename", _assemblies.Any(x => x.Name == "selftest_asm2"), "");
			// The stamp is cancelled before the assembly file and entry are deleted.
			CancelStamp();
			DeleteAssembly(asm);
			Step("delete", !System.IO.File.Exists(asm.Path)
				&& _assemblies.All(x => x.Name != "selftest_asm2"), "");
		}
		allOk &= ok;
		ReportTest("ui.builder_assembly", ok, string.Join(' ', log));
		logAll.Add("assembly=" + (ok ? "ok" : "FAIL"));

		var (ok2, log2) = (true, new List<string>());
		void Step2(string name, bool cond, string detail)
		{ if (!cond) { ok2 = false; log2.Add($"FAIL {name}: {detail}"); } }
		ResetTestShip(id);
		_bp.Add(id, new Int3(0, 0, 2), 0);
		Changed();
		_selection.Clear();
		_selection.UnionWith(_bp.Modules.Where(m => m.Position.Z == 0).Select(m => m.Slot));
		int n0 = _bp.Modules.Count, u0 = _undo.Count;
		OpenArray(Array.FindIndex(ArrayAxes, x => x.Letter == "+Z"), 3, 1);
		// One frame lets the array preview create its ghost nodes before they are counted.
		await Frames(1);
		int ghosts = _arrayGhost?.GetChildCount() ?? 0;
		Step2("preview", ArrayOpen && ghosts > 0, $"{ghosts} ghost nodes");
		var (arrPlaced, arrSkipped) = ApplyArray();
		// Applying is expected to place 5, skip 1 blocked copy, add one undo step and close the
		// array panel.
		Step2("one_undo", arrPlaced == 5 && arrSkipped == 1
			&& _bp.Modules.Count == n0 + 5 && _undo.Count == u0 + 1
			&& !ArrayOpen, $"{arrPlaced}/{arrSkipped}");
		Step2("label", HistoryRows().labels[^1].StartsWith("Array ×3", StringComparison.Ordinal), HistoryRows().labels[^1]);
		Undo();
		// This run uses the other _mirrorTwoC setting (-1) and expects mirrored modules at
		// (-2,0,2) and (-3,0,1).
		_mirror = true; _mirrorTwoC = -1;
		_selection.Clear();
		_selection.UnionWith(_bp.Modules.Where(m => m.Position.Z == 0).Select(m => m.Slot));
		OpenArray(Array.FindIndex(ArrayAxes, x => x.Letter == "+Z"), 2, 1);
		(arrPlaced, arrSkipped) = ApplyArray();
		Step2("mirrored", arrPlaced == 7 && arrSkipped == 1
			&& CountAt(new Int3(-2, 0, 2)) == 1 && CountAt(new Int3(-3, 0, 1)) == 1,
			$"{arrPlaced}/{arrSkipped}");
		_mirror = false;
		CloseArray();
		allOk &= ok2;
		ReportTest("ui.builder_array", ok2, string.Join(' ', log2));
		logAll.Add("array=" + (ok2 ? "ok" : "FAIL"));

		var (ok3, log3) = (true, new List<string>());
		void Step3(string name, bool cond, string detail)
		{ if (!cond) { ok3 = false; log3.Add($"FAIL {name}: {detail}"); } }
		ResetTestShip(id);
		// A Push before each edit makes it its own step, so four edits give five rows. Labels come
		// from what changed: a placement of ×4, a deletion of 3 (z 0–2 at x=5), Paint, and Hull
		// brush.
		Push();
		for (int n = 0; n < 4; n++)
			_bp.Add(id, new Int3(5, 0, n), 0);
		Changed();
		Push();
		_bp.Modules.RemoveAll(m => m.Position.X == 5 && m.Position.Z < 3);
		Changed();
		Push();
		_bp.HullPaint = new HullPaintSpec { Base = "#202830" };
		Changed();
		Push();
		_bp.HullCells = new List<HullCell> { new HullCell(0, 0, 0, HullCellMode.Remove, default, 0) };
		Changed();
		var (rows, cur) = HistoryRows();
		string modName = ModName(id);
		Step3("names", rows.Count == 5 && rows[1] == "Place " + modName + " ×4"
			&& rows[2] == "Delete 3 modules" && rows[3] == "Paint" && rows[4] == "Hull brush",
			string.Join(" | ", rows));
		string now = BlueprintSerializer.Serialize(_bp);
		bool histOpen0 = _histBody?.Visible ?? false;
		ShowHistory(true);
		await Frames(1);
		Step3("list", _histList != null && _histList.ItemCount == rows.Count && _histList.IsSelected(cur),
			$"{_histList?.ItemCount}");
		// Jumping to row 1 must give the state right after the four placements, with 1 undo and 3
		// redo entries.
		JumpHistory(1);
		Step3("jump_back", _bp.Modules.Count(m => m.Position.X == 5) == 4 && _bp.HullPaint == null
			&& _undo.Count == 1 && _redo.Count == 3, "");
		Step3("jump_rows", HistoryRows().Item2 == 1 && HistoryRows().labels.Count == 5, "");
		// Emitting ItemClicked for row 4 goes through the list's click handler, which must restore
		// the latest serialized state.
		_histList?.EmitSignal(ItemList.SignalName.ItemClicked, 4, Vector2.Zero, (long)MouseButton.Left);
		Step3("jump_forward", BlueprintSerializer.Serialize(_bp) == now && _redo.Count == 0 && _undo.Count == 4, "");
		Undo();
		Redo();
		Step3("undo_redo_after_jump", BlueprintSerializer.Serialize(_bp) == now
			&& HistoryRows().labels[^1] == "Hull brush", "");
		// The History section goes back to whatever open state it had before the test.
		ShowHistory(histOpen0);
		allOk &= ok3;
		ReportTest("ui.builder_history", ok3, string.Join(' ', log3));
		logAll.Add("history=" + (ok3 ? "ok" : "FAIL"));

		// Restore order: blueprint, both stacks, selection, mirror flags and the button (set
		// without a signal), builder mode, then Changed and FlushShell, followed by two frames to
		// settle.
		_bp = BlueprintSerializer.Deserialize(saved);
		_undo.Clear(); _undo.AddRange(undo0);
		_redo.Clear(); _redo.AddRange(redo0);
		_selection.Clear();
		_mirror = mirror0; _mirrorTwoC = twoC0;
		_mirrorB.SetPressedNoSignal(_mirror);
		SetBuilderMode(adv0);
		Changed();
		FlushShell();
		await Frames(2);
		return (allOk, string.Join(' ', logAll));
	}

	/// <summary>A hologram copy of a module's visual: every visible mesh of it, sharing one
	/// unshaded scan-line material tinted with <paramref name="col"/> (opaque tint, the shader fades it).</summary>
	private static Node3D HoloModule(ModuleDefinition d, Color col)
	{
		// The mesh and transform list is cached per module id. The first call instantiates the
		// module visual, collects its visible meshes, then frees it, and later calls reuse the
		// cached meshes.
		List<(Mesh Mesh, Transform3D Xform)> parts;
		void Walk(Node n, Transform3D t)
		{
			foreach (var child in n.GetChildren())
			{
				// Node3D children compose their transform onto the parent's; other nodes pass the
				// parent's transform through unchanged.
				var xf = child is Node3D n3 ? t * n3.Transform : t;
				// A hidden or mesh-less instance is skipped, but its children are still walked.
				if (child is MeshInstance3D mi && mi.Mesh != null && mi.Visible)
					parts.Add((mi.Mesh, xf));
				Walk(child, xf);
			}
		}
		if (!HoloCache.TryGetValue(d.Id, out parts))
		{
			parts = new List<(Mesh Mesh, Transform3D Xform)>();
			var visual = GameAssets.ModuleVisual(d.Id, ShipGeometry.Extents(d), d.Category.ToString());
			// The root counts as a part if it is itself a mesh instance, and the walk starts from
			// the root's transform so children keep their offsets.
			if (visual is MeshInstance3D top && top.Mesh != null)
				parts.Add((top.Mesh, visual.Transform));
			Walk(visual, visual.Transform);
			visual.QueueFree();
			HoloCache[d.Id] = parts;
		}
		// The shader is created once and shared, but each call makes its own material so each
		// hologram keeps its own tint.
		_holoShader ??= new Shader { Code = HoloCode };
		var mat = new ShaderMaterial { Shader = _holoShader };
		mat.SetShaderParameter("tint", col with { A = 1f });
		var holo = new Node3D { Name = "Holo_" + d.Id };
		foreach (var (mesh, xform) in parts)
			holo.AddChild(new MeshInstance3D
			{
				Mesh = mesh, Transform = xform, MaterialOverride = mat,
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			});
		return holo;
	}

	private ToolButton HullBrushButton()
	{
		// The click action is empty; the on/off state is handled by the Toggled handler,
		// SetHullBrush.
		_hullBrushB = Tool("Hull brush", "◭", "H",
			"ADVANCED. Shape the hull shell per cell (saved with the blueprint, cosmetic only).\n" +
			"Click / drag = add hull volume next to the face, Shift (or right click) = keep the hull off a cell, Alt = clear, Ctrl = reshape a brushed cell.\n" +
			"Shape row: pick Slope / Wedge / Diag / ... ; R E T Y turn the shape, [ ] cycle shapes.\n" +
			"Symmetry mirrors the brush (and the shape)",
			() => { }, toggle: true);
		_hullBrushB.Name = "HullBrush";
		_hullBrushB.Toggled += SetHullBrush;
		return _hullBrushB;
	}

	/// <summary>The shape row: one toggle button per hull cell shape.</summary>
	private HBoxContainer ShapeBar()
	{
		_shapeBar = new HBoxContainer { Name = "ShapeBar", Visible = false };
		_shapeBar.AddThemeConstantOverride("separation", 0);
		// Each ShapeInfo entry yields a toggle that selects its shape, stored in _shapeButtons
		// keyed by shape for SyncShapeBar.
		foreach (var (shape, text, tip, nice) in ShapeInfo)
		{
			var b = Tool(text, tip, "", "Shape brush: " + nice + "\nR / E yaw, T pitch, Y roll the shape, [ ] cycle", () => { SetBrushShape(shape); }, toggle: true);
			b.Name = $"Shape{shape}";
			b.CustomMinimumSize = new Vector2(42f, 50f);
			_shapeButtons[shape] = b;
			_shapeBar.AddChild(b);
		}
		SyncShapeBar();
		return _shapeBar;
	}

	private void SyncShapeBar()
	{
		foreach (var (s, b) in _shapeButtons)
		{
			// Only the button of the current shape is pressed, and no signal is sent, so its click
			// action does not run again.
			b.SetPressedNoSignal(s == _brushShape);
			b.QueueRedraw();
		}
		if (_shapeBar != null) _shapeBar.Visible = _hullBrush && BuilderAdvanced;
	}

	/// <summary>Tests/dev: select a shape (and optionally its rotation index).</summary>
	public void SetBrushShape(HullCellShape s, byte? rot = null)
	{
		_brushShape = s;
		// The rotation index wraps modulo 24, e.g. 25 becomes 1; a null rot keeps the current
		// rotation.
		if (rot.HasValue) _brushRot = (byte)(rot.Value % 24);
		SyncShapeBar();
		RebuildHullBrushOverlay();
	}

	public void SetHullBrush(bool on)
	{
		// The brush cannot turn on outside advanced mode. The stroke and hover are cleared either
		// way, and turning it on cancels pasting, the detail tool and any placement tool.
		on &= BuilderAdvanced;
		_hullBrush = on;
		_hullBrushB?.SetPressedNoSignal(on);
		_stroke = null;
		_brushHover = null;
		if (on)
		{
			_pasting = false;
			if (_detailTool) SetDetailTool(false);
			if (_tool != null) SetTool(null);
		}
		SyncShapeBar();
		RebuildHullBrushOverlay();
	}

	public bool HullBrushActive => _hullBrush;
	public (HullCellShape Shape, byte R) BrushShape => (_brushShape, _brushRot);
}
