namespace Brarato.Game.Client.Hangar;

using System;
using System.Collections.Generic;
using System.Linq;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Core.World;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using Godot;
using Colors = Godot.Colors;

public partial class BuilderTab : HangarTab {
	/// <summary>Plain sentence for a face defect, or null for any other row: kind, what the face is next to, and the fix.</summary>
	private string FaceIssueText(ValidationIssue issue) {
		// Only two-cell face rows get this text. Every other row returns null so the caller keeps
		// its own wording.
		if ((issue.Code != "invalid_join" && issue.Code != "invalid_face_override") || issue.Cells == null || issue.Cells.Count != 2) {
			return null;
		}
		Int3 step = issue.Cells[1] - issue.Cells[0];
		Direction dir = Directions.All.FirstOrDefault(x => Directions.ToInt3(x) == step);
		// A join carries no mode; an override uses the last stored mode on this face.
		FaceMode mode = issue.Code == "invalid_join" ? FaceMode.Connected : _bp.FaceOverrides.Where(o => {
			var own = FaceEdits.Key(o.Cell, o.Face);
			var wanted = FaceEdits.Key(issue.Cells[0], dir);
			return own == wanted;
		}).Select(o => o.Mode).DefaultIfEmpty(FaceMode.Connected).Last();
		string Name(PlacedModuleInfo m) => Loc.T(m.Definition.Name);
		// Check the face on a fresh grid of the blueprint's modules.
		PlacedModuleInfo a = null, b = null;
		// A fresh grid is built so the check sees the blueprint's current modules.
		string problem = FaceEdits.Problem(new ShipGrid(_bp.Modules, GameData.Modules), issue.Cells[0], dir, mode, ref a, ref b);
		string kind = mode switch { FaceMode.Door => Loc.T("A door"), FaceMode.Wall => Loc.T("A wall"), _ => Loc.T("A connection") };
		if (problem == "no door slot" && a != null && b != null) {
			return Loc.F("Door between {0} and {1}: there is no door frame on this side. Click the face button to pick Wall or Connected.", Name(a), Name(b)) + " " + Loc.T("Click to show it · fix: Remove invalid connections");
		}
		// Happens when a blueprint only stores one side of the face, or a module moved off it; the sensible repair is to stop claiming the face has an opening, so spell that out too.
		string why = a == null || b == null
			? (a ?? b) != null
				? Loc.F("{0} next to {1} no longer leads anywhere: the room behind it was moved or removed.", kind, Name(a ?? b))
				: Loc.F("{0} is left on an empty spot: both rooms were moved or removed.", kind)
			: a.Slot == b.Slot
				? Loc.F("{0} inside {1} has no effect.", kind, Name(a))
				: Loc.F("{0} between {1} and {2} no longer connects two rooms (one of them is not a walkable room).", kind, Name(a), Name(b));
		return why + " " + Loc.T("Click to show it · fix: Remove invalid connections");
	}
	/// <summary>Select the modules behind an Issues row, highlight its cells and frame them.</summary>
	public void ShowIssue(int row) {
		// Out-of-range rows, such as -1 after a deselect, are ignored.
		if (row < 0 || row >= _issueTargets.Count) {
			return;
		}
		(IReadOnlyList<int> slots, IReadOnlyList<Int3> cells) = _issueTargets[row];
		_selection.Clear();
		// Slots no longer present in the blueprint are skipped, so a stale row selects only what
		// still exists.
		foreach (int s in slots.Where(s => _bp.Modules.Any(m => m.Slot == s))) {
			_selection.Add(s);
		}
		RebuildSelection();
		UpdateButtons();
		// Highlights use every slot and cell of the row, even those that could not be selected.
		HighlightSlots(slots, cells);
		if (_selection.Count > 0) {
			FocusSelection();
		} else if (cells.Count > 0) {
			// Floor and props are not module parts, but their cells are what the row points at: frame that box instead.
			Vector3 min = InteriorGrid.CellCenter(cells[0]), max = min;
			foreach (Int3 c in cells) {
				Vector3 p = InteriorGrid.CellCenter(c);
				min = min.Min(p);
				max = max.Max(p);
			}
			const float Half = 1.25f;
			// The box runs from the lowest to the highest cell centre, widened by Half on every
			// side. For a single cell it is 2.5 units wide and centred on that cell.
			Screen.Stage.FrameBuilder(new Aabb(min - Vector3.One * Half, max - min + Vector3.One * (Half * 2)), false, true, 8f);
		}
	}
	/// <summary>The Issues list as shown.</summary>
	public IReadOnlyList<string> IssueRows {
		get {
			var rows = new List<string>();
			// Copied into a new list, so callers hold a snapshot and not the live control.
			rows.AddRange(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(0, _issues.ItemCount), i => _issues.GetItemText(i)));
			return rows;
		}
	}
	/// <summary>Open the Ship Builder, make one face, push/delete/undo across two edits (records failures). Restores the blueprint and view afterwards.</summary>
	public async System.Threading.Tasks.Task<(bool ok, string report)> FacesSelfTest() {
		// The blueprint, undo depth, mode and mirror are saved first and restored at the end.
		string saved = BlueprintSerializer.Serialize(_bp);
		List<string> log = [];
		int undo0 = _undo.Count;
		bool adv0 = BuilderAdvanced, mirror0 = _mirror;
		bool ok = true;
		void T(string name, bool pass, string info = "") {
			ok &= pass;
			log.Add((! pass ? "FAIL " : "pass ") + name + (info == "" ? "" : " (" + info + ")"));
		}
		SetBuilderMode(true);
		SetTool(null);
		// Mirror is turned off so the one-edit check does not depend on the player's mirror
		// setting.
		_mirror = false;
		_bp = new Blueprint { Id = Guid.NewGuid(), Name = "facestest" };
		_bp.Add("cockpit", new Int3(0, 0, -2));
		_bp.Add("corridor", new Int3(0, 0, 0));
		_bp.Add("corridor", new Int3(0, 0, 1));
		_bp.Add("corridor", new Int3(0, 0, 2));
		var quarters = _bp.Add("crew_quarters", new Int3(1, 0, 0), GridRotation.FromForwardUp(Direction.PosX, Direction.PosY));
		_bp.Add("reactor_s", new Int3(0, 0, 3));
		_bp.Add("engine_main_s", new Int3(0, 0, 4));
		Changed(false);
		await Frames(2);
		// Use crew quarters' seam between (1,0,0) and (2,0,0).
		int face = _faces.FindIndex(f => (f.From.Position.X == 1 && f.To.Position.X == 2) || (f.From.Position.X == 2 && f.To.Position.X == 1));
		T("faces", face >= 0, $"{_faces.Count} faces");
		if (face >= 0) {
			SharedFace f = _faces[face];
			// FaceClick acts on the hovered face icon, so a hover is set for the click and then
			// cleared.
			_hoverFaceIcon = face;
			FaceClick(false);
			_hoverFaceIcon = -1;
			// One click must add exactly one edit, and it must lie on this face.
			int added = _bp.FaceOverrides.Count + _bp.Joins.Count;
			bool onFace = _bp.FaceOverrides.All(o => Same(f, o.Cell, o.Face)) && _bp.Joins.All(j => Same(f, j.Cell, j.Face));
			T("one_click_one_face", added == 1 && onFace, $"{added} edits");
			// Pushed before the delete so the following Undo brings the face edit back.
			Push();
			// Deleting the quarters must prune the edit on its face.
			_bp.Modules.RemoveAll(m => m.Slot == quarters.Slot);
			Changed(false);
			T("delete_prunes", _bp.FaceOverrides.Count + _bp.Joins.Count == 0 && ! FaceIssueRows(), $"{_bp.FaceOverrides.Count}+{_bp.Joins.Count}");
			Undo();
			T("undo_restores", _bp.FaceOverrides.Count + _bp.Joins.Count == 1);
		}
		// A face edit with no room on either side and a join off the engine must both be dropped on load.
		Blueprint forged = _bp.Clone();
		forged.FaceOverrides.Add(new FaceOverride(new Int3(-5, 0, 0), Direction.PosX, FaceMode.Connected));  // open space on both sides
		forged.Joins.Add(new RoomJoin(new Int3(0, 0, 4), Direction.PosZ));  // join on the engine
		// Round-trip through the serializer, as a Load would.
		_bp = BlueprintSerializer.Deserialize(BlueprintSerializer.Serialize(forged));
		Changed(false);
		T("load_prunes", ! _bp.FaceOverrides.Any(o => o.Cell == new Int3(-5, 0, 0)) && _bp.Joins.Count == 0 && ! FaceIssueRows());
		// The same defect without a load: validate directly, so nothing prunes it first.
		_bp.FaceOverrides.Add(new FaceOverride(new Int3(0, 0, 2), Direction.NegX, FaceMode.Connected));
		_report = ShipValidator.Validate(_bp, GameData.Modules);
		UpdateStats();
		// The row is found by its fix suffix. The result is -1 when no row has it.
		int bad = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Range(0, _issues.ItemCount), i => _issues.GetItemText(i).Contains(Loc.T("Click to show it · fix: Remove invalid connections"), StringComparison.Ordinal), -1);
		string txt = bad >= 0 ? _issues.GetItemText(bad) : "";
		// Plain text: no raw grid coordinates, no enum names, and the room named.
		T("plain_text", bad >= 0 && ! txt.Contains("(0,", StringComparison.Ordinal) && ! txt.Contains("NegX", StringComparison.Ordinal) && txt.Contains("Corridor", StringComparison.OrdinalIgnoreCase), txt);
		T("fix_button", _fixFacesB.Visible);
		// Clicking the row must select the corridor and highlight the face itself.
		if (bad >= 0) {
			_issues.Select(bad);
			// ItemList.Select does not emit ItemSelected, so the signal is sent by hand as a click
			// would.
			_issues.EmitSignal(ItemList.SignalName.ItemSelected, bad);
			await Frames(1);
			T("click_highlights_face", _issueHl is { } hl && hl.GetNodeOrNull("IssueFace") != null && _selection.Count == 1 && IssueHighlightCount >= 3, $"sel {_selection.Count} hl {IssueHighlightCount}");
		}
		// A module far off the hull: its row must point at that module and select it on click.
		var floating = _bp.Add("reactor_s", new Int3(8, 0, 8));
		_bp.FaceOverrides.Clear();  // drop the face edit above so it adds no unrelated issue
		Changed(false);
		int offAt = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Range(0, _issueTargets.Count), i => _issueTargets[i].Item1.Contains(floating.Slot), -1);
		if (offAt >= 0) {
			_issues.EmitSignal(ItemList.SignalName.ItemSelected, offAt);
			await Frames(1);
		}
		T("click_selects_module", offAt >= 0 && _selection.SetEquals([floating.Slot]) && IssueHighlightCount >= 1, $"row {offAt} sel {string.Join(",", _selection)}");
		// Press the fix button as a player would.
		_fixFacesB.EmitSignal(BaseButton.SignalName.Pressed);
		_bp = BlueprintSerializer.Deserialize(saved);
		// Undo is trimmed back to its starting depth and redo is cleared, so the test leaves no
		// steps behind.
		_undo.RemoveRange(undo0, _undo.Count - undo0);
		_redo.Clear();
		_selection.Clear();
		_mirror = mirror0;
		SetBuilderMode(adv0);
		Changed(false);
		FlushShell();
		await Frames(2);
		return (ok, string.Join(' ', log));
	}
	/// <summary>Whether the last validation report holds any face defect.</summary>
	private bool FaceIssueRows() {
		return _report != null && _report.Issues.Any(i => i.Code == "invalid_join" || i.Code == "invalid_face_override");
	}
	/// <summary>Pro-only palette sections (Assembly and History). Everyday mode sees neither.</summary>
	private void BuildToolSections(VBoxContainer pal) {
		BuildAssemblySection(pal);
		BuildHistorySection(pal);
		RegisterAdvanced(_asmRoot, _histRoot);
	}
	/// <summary>Refreshes the history list, and the array preview while it is open, after a change.</summary>
	private void ToolsChanged() {
		RefreshHistory();
		if (ArrayOpen) {
			PreviewArray();
		}
	}
	/// <summary>Pro-only keys: Ctrl+D opens the array, Ctrl+Shift+A saves the selection as an assembly, Escape cancels stamp and array, Enter applies the array. False when pro mode is off, so everyday mode's keys are untouched.</summary>
	private bool ToolsKey(InputEventKey k) {
		if (!AdvTools) {
			return false;
		}
		// Meta is accepted too, so Command works like Ctrl.
		bool mod = k.CtrlPressed || k.MetaPressed;
		switch (k.Keycode) {
			case Key.D when mod:
				OpenArray();
				return true;
			case Key.A when mod && k.ShiftPressed:
				SaveSelectionAsAssembly();
				return true;
			// Escape is only claimed while a stamp or the array is active. Otherwise it falls
			// through to the everyday handlers.
			case Key.Escape when StampActive || ArrayOpen:
				CancelStamp();
				CloseArray();
				return true;
			case Key.Enter or Key.KpEnter:
				// Enter is passed on when the array is closed.
				if (ArrayOpen) { ApplyArray(); return true; }
				return false;
			default:
				return false;
		}
	}
	/// <summary>Names the latest undo step, keyed by the snapshot before it and checked against the current state.</summary>
	private void TagStep(string label) {
		if (_undo.Count == 0) {
			return;
		}
		string now = BlueprintSerializer.Serialize(_bp);
		// Keyed by the snapshot before the step, storing the length and hash of the state after
		// it, so StepLabel can tell whether that snapshot still leads to the same state.
		_stepLabels[_undo[^1]] = (label, now.GetHashCode(), now.Length);
	}
	/// <summary>The whole history in time order: the undo snapshots, the current state (its index in current), then the redo snapshots.</summary>
	private List<string> Timeline(out int current) {
		var timeline = new List<string>(_undo.Count + _redo.Count + 1);
		timeline.AddRange(_undo);
		current = timeline.Count;
		timeline.Add(BlueprintSerializer.Serialize(_bp));
		// _redo keeps the next step last, so it is walked backwards to keep the timeline in time
		// order.
		for (int i = _redo.Count - 1; i >= 0; i--) {  // redo keeps the next step last
			timeline.Add(_redo[i]);
		}
		return timeline;
	}
	/// <summary>A label for each history row, and the index of the current row.</summary>
	public (List<string> labels, int current) HistoryRows() {
		List<string> tl = Timeline(out int at);
		// Row 0 has no step before it. Once the undo list holds 200 or more snapshots, it is
		// labelled as the oldest kept state rather than Start.
		var labels = new List<string> { _undo.Count >= 200 ? "Oldest kept state" : "Start" };
		for (int i = 1; i < tl.Count; i++) {
			// Row i describes the step from snapshot i-1 to snapshot i.
			labels.Add(StepLabel(tl[i - 1], tl[i]));
		}
		return (labels, at);
	}
	/// <summary>Label for the step from snapshot a to b: the tagged label if it still matches, else a cached diff label.</summary>
	private string StepLabel(string a, string b) {
		// The tag counts only while the next snapshot still matches what was tagged. If history
		// was rewritten from this point, the label falls back to a diff.
		if (_stepLabels.TryGetValue(a, out var known) && known.Item3 == b.Length && known.Item2 == b.GetHashCode()) {
			return known.Item1;
		}
		// Diff labels are cached by the length and hash of both snapshots, so repeated refreshes
		// skip deserializing the same pair again.
		var key = (a.Length, a.GetHashCode(), b.Length, b.GetHashCode());
		if (_diffLabels.TryGetValue(key, out string cached)) {
			return cached;
		}
		try {
			cached = DiffLabel(BlueprintSerializer.Deserialize(a), BlueprintSerializer.Deserialize(b));
		} catch (Exception) {
			// A snapshot that fails to deserialize still gets a row with a generic label instead
			// of breaking the whole list.
			cached = "Edit";
		}
		_diffLabels[key] = cached;
		return cached;
	}
	/// <summary>Display name of a module id, or the id itself when it is unknown.</summary>
	private static string ModName(string id) {
		return GameData.Modules.TryGet(id, out ModuleDefinition m) ? m.Name : id;
	}
	/// <summary>Headline for the change from blueprint a to blueprint b, used to label history rows.</summary>
	public static string DiffLabel(Blueprint a, Blueprint b) {
		// A different Id means a whole other design was loaded, so no module diff is attempted.
		if (a.Id != b.Id) {
			return "Load design";
		}
		var before = new Dictionary<(string, Int3, byte), int>();
		foreach (PlacedModule m in a.Modules) {
			// Counts rather than a set, so two identical modules in a are each matched against one
			// module in b.
			before[(m.ModuleId, m.Position, m.Rotation)] = before.GetValueOrDefault((m.ModuleId, m.Position, m.Rotation)) + 1;
		}
		var added = new List<PlacedModule>();
		foreach (PlacedModule m in b.Modules) {
			var key = (m.ModuleId, m.Position, m.Rotation);
			if (before.GetValueOrDefault(key) > 0) {
				before[key]--;
			} else {
				added.Add(m);
			}
		}
		// Unmatched counts are removals; each key is repeated by its count so duplicates are
		// counted separately.
		List<string> removed = [.. before.Where(kv => kv.Value > 0).SelectMany(kv => Enumerable.Repeat(kv.Key.Item1, kv.Value))];
		if (added.Count > 0 && removed.Count == 0) {
			List<IGrouping<string, PlacedModule>> kinds = [.. added.GroupBy(m => m.ModuleId).OrderByDescending(g => g.Count())];
			if (kinds.Count == 1) {
				return added.Count == 1 ? "Place " + ModName(kinds[0].Key) : $"Place {ModName(kinds[0].Key)} ×{added.Count}";
			}
			string list = string.Join(", ", kinds.Take(2).Select(g => g.Count() > 1 ? $"{ModName(g.Key)} ×{g.Count()}" : ModName(g.Key)));
			return $"Place {added.Count} modules ({list}{(kinds.Count > 2 ? ", …" : string.Empty)})";
		}
		if (removed.Count > 0 && added.Count == 0) {
			return removed.Count == 1 ? "Delete " + ModName(removed[0]) : $"Delete {removed.Count} modules";
		}
		if (added.Count > 0) {
			// The same module kinds in and out is a move or rotation; anything else is a replacement.
			return added.Select(m => m.ModuleId).Order().SequenceEqual(removed.Order())
				? $"Move / rotate {added.Count} module{(added.Count == 1 ? string.Empty : "s")}"
				: $"Replace {removed.Count} → {added.Count} modules";
		}
		// Module changes are checked first, then the first differing field names the step. A step
		// that changes several fields shows only the first.
		if (a.HullPaint != b.HullPaint) {
			return "Paint";
		}
		// A null list and an empty list count as equal here.
		if (!(a.HullCells ?? []).SequenceEqual(b.HullCells ?? [])) {
			return "Hull brush";
		}
		if (!a.FaceOverrides.SequenceEqual(b.FaceOverrides) || !a.Joins.SequenceEqual(b.Joins)) {
			return "Doors / walls";
		}
		if (a.HullShaping != b.HullShaping) {
			return "Hull style";
		}
		if (!(a.Props ?? []).SequenceEqual(b.Props ?? [])) {
			return "Room props";
		}
		if (!(a.Windows ?? []).SequenceEqual(b.Windows ?? [])) {
			return "Windows";
		}
		if (!(a.RoomLighting ?? []).SequenceEqual(b.RoomLighting ?? [])) {
			return "Room light";
		}
		return a.Name != b.Name ? "Rename" : "Edit";
	}
	/// <summary>Jump back or forward several steps at once instead of clicking Undo/Redo once per step: every intermediate snapshot moves onto the matching stack, so no history is lost. The current position is derived from the lists' lengths: _undo holds everything before _bp, then _bp, then _redo with the next step last.</summary>
	public void JumpHistory(int target) {
		List<string> tl = Timeline(out int at);
		if (target < 0 || target >= tl.Count || target == at) {
			return;
		}
		_undo.Clear();
		// Everything before the target becomes undo history. With 5 entries, current at 2 and
		// target 4, _undo gets entries 0–3, _redo ends empty and _bp becomes entry 4.
		_undo.AddRange(tl.Take(target));
		_redo.Clear();
		// The undone snapshots, farthest first, so the nearest sits last where Redo takes it.
		for (int i = tl.Count - 1; i > target; i--) {
			_redo.Add(tl[i]);
		}
		_bp = BlueprintSerializer.Deserialize(tl[target]);
		_selection.Clear();
		DetectMirror(false);
		Changed(false);
		GameAssets.Play2D(this, "ui_confirm");
	}
}
