/*
 * Room-editing side of the hangar builder: it edits props, window overrides and room lighting on
 * the blueprint `_bp`. Most edits call Push() for undo and finish with Changed(). In mirror mode
 * an edit is repeated on the RoomDecor.MirrorX twin, using `_mirrorTwoC`, and a blueprint list
 * that becomes empty is set back to null. A command-line hook and a self test drive the same
 * methods; the self test restores the blueprint and undo stack from a serialized snapshot when it
 * ends. Seam trims and corner pillars are then instantiated under `_walk` along open interior wall
 * faces.
 */
using System.Text.Json;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using static Brarato.Game.Client.UI.Widgets;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab
{
	// removes one room prop and, in mirror mode, its mirrored copy, as a single undo step
	public void RemoveProp(int index)
	{
		// A missing list or an out-of-range index returns before Push, so no empty undo step is
		// recorded.
		var pr = _bp.Props; if (pr == null || index < 0 || index >= pr.Count) return;
		Push();
		var p = pr[index]; pr.RemoveAt(index);
		if (_mirror)
		{
			var m = RoomDecor.MirrorX(p, _mirrorTwoC);
			// The twin must have the same Id and Y and sit within 0.1 of the mirrored horizontal
			// position; yaw is not compared. Because the original is already removed, a prop on
			// the mirror line cannot match itself.
			int j = pr.FindIndex(q => q.Id == p.Id && q.Y == p.Y
				&& Mathf.Abs(q.Position().x - m.Position().x) < 0.1f && Mathf.Abs(q.Position().z - m.Position().z) < 0.1f);
			if (j >= 0) pr.RemoveAt(j);
		}
		// Null rather than an empty list; the self test's undo_all check relies on this.
		if (pr.Count == 0) _bp.Props = null;
		// Hover and carry indices are cleared because removal shifts the indices of later props.
		_rmHoverProp = _carry = -1;
		GameAssets.Play2D(this, "ui_click"); Changed();
	}

	/// <summary>
	/// on=true or false forces the face's window; null only drops the override. Set stores an
	/// override only when the value differs from the room default (module id in
	/// DefaultWindowRooms). For example, false on a default-window room adds an entry, and true
	/// afterwards removes it and adds nothing.
	/// </summary>
	public void ToggleWindow(Int3 cell, Direction face, bool? on) // null: remove override
	{
		// The grid is rebuilt from the current blueprint so slot and exterior-face lookups see the
		// latest modules.
		_rmGrid = new ShipGrid(_bp, GameData.Modules);
		Push(); Set(cell, face);
		if (_mirror) { var m = RoomDecor.MirrorX(new WindowOverride(cell.X, cell.Y, cell.Z, face, true), _mirrorTwoC);
			// The mirrored face is set only if it lies in another cell and is an exterior face of
			// the grid.
			if (m.Cell != cell && _rmGrid != null && RoomDecor.ExteriorFaces(_rmGrid).Any(f => f.Cell == m.Cell && f.Face == m.Face)) Set(m.Cell, m.Face); }
		GameAssets.Play2D(this, "ui_click"); Changed();
		void Set(Int3 c, Direction d)
		{
			_bp.Windows ??= new(); _bp.Windows.RemoveAll(w => w.Cell == c && w.Face == d);
			bool def = _rmGrid != null && _rmGrid.TryGetSlotAt(c, out int s)
				&& RoomDecor.DefaultWindowRooms.Contains(_rmGrid.Modules[s].Definition.Id);
			if (on is {} w) { if (w != def) _bp.Windows.Add(new(c.X, c.Y, c.Z, d, w)); }
			if (_bp.Windows.Count == 0) _bp.Windows = null;
		}
	}

	/// <summary>
	/// push=false skips the undo snapshot, so repeated calls can share one undo step.
	/// </summary>
	public void SetRoomLight(Int3 cell, string hex, RoomBrightness? brightness, bool push = true)
	{
		_rmGrid = new ShipGrid(_bp, GameData.Modules);
		if (push) Push();
		Set(cell);
		if (_mirror)
		{	// mirrored rooms: the sibling room gets the same light
			var m = RoomDecor.MirrorX(cell, _mirrorTwoC);
			int a = _rmGrid.Rooms.RoomIdOf(m);
			// The sibling is lit only when the mirrored cell belongs to a room other than this
			// one; a room spanning the mirror line keeps a single entry.
			if (a >= 0 && a != _rmGrid.Rooms.RoomIdOf(cell)) Set(m);
		}
		Changed();
		void Set(Int3 c)
		{
			// Cells outside any room are ignored.
			int id = _rmGrid.Rooms.RoomIdOf(c); if (id < 0) return;
			_bp.RoomLighting ??= new();
			// Any entry on any cell of the same room is removed first, so each room keeps at most
			// one entry, keyed by the cell passed. A null hex therefore clears the room's light,
			// and a null brightness becomes Normal.
			_bp.RoomLighting.RemoveAll(s => _rmGrid.Rooms.RoomIdOf(s.Cell) == id);
			if (hex != null) _bp.RoomLighting.Add(new(c.X, c.Y, c.Z, hex, brightness ?? RoomBrightness.Normal));
			if (_bp.RoomLighting.Count == 0) _bp.RoomLighting = null;
		}
	}

	private void SetSelectedRoomLight(string hex, RoomBrightness? br, bool push)
	{ if (_roomSel is {} c) SetRoomLight(c, hex, br, push); }

	private void ResetSelectedRoomLight()
	{
		// Returns without Push when nothing is selected, no grid is built or no lighting exists,
		// so no undo step is recorded.
		if (_roomSel is not {} c || _rmGrid == null || _bp.RoomLighting == null) return;
		Push();
		int id = _rmGrid.Rooms.RoomIdOf(c);
		var ids = new HashSet<int> { id };
		if (_mirror) ids.Add(_rmGrid.Rooms.RoomIdOf(RoomDecor.MirrorX(c, _mirrorTwoC)));
		_bp.RoomLighting.RemoveAll(s => ids.Contains(_rmGrid.Rooms.RoomIdOf(s.Cell)));
		if (_bp.RoomLighting.Count == 0) _bp.RoomLighting = null;
		Changed();
	}

	/// <summary>
	/// On resume the panel reappears only if rooms mode is on.
	/// </summary>
	private void RoomsSuspend(bool suspend)
	{ if (_roomsRoot != null) _roomsRoot.Visible = !suspend; if (_roomsPanel != null) _roomsPanel.Visible = _roomsOn && !suspend; }
	private void RoomsDevHooks()
	{
		// Hooks run only with --builder-rooms; an integer value also selects the layer.
		if (!Args.Has("--builder-rooms")) return;
		SetBuilderMode(true);
		if (int.TryParse(Args.Get("--builder-rooms"), out int l)) SetLayer(l);
		SetRoomsMode(true);
		// The value is read as "x,z,..." and selects the room cell on the current layer. At least
		// three parts are required, and parsing uses the invariant culture.
		if (Args.Get("--builder-room-light") is {} rl && rl.Split(',') is { Length: >= 3 } lv)
		{ _roomSel = new Int3(int.Parse(lv[0], System.Globalization.CultureInfo.InvariantCulture), _layer,
			int.Parse(lv[1], System.Globalization.CultureInfo.InvariantCulture)); RoomsChanged(); }
		if (Args.Get("--builder-prop") is {} spec && spec.Split('@') is { Length: 2 } kv
			&& kv[1].Split(',') is { Length: >= 2 } xy)
		{
			var c = System.Globalization.CultureInfo.InvariantCulture;
			_propYaw = xy.Length > 2 ? int.Parse(xy[2], c) : 0;
			ArmProp(kv[0]);
			_rmFloor = (float.Parse(xy[0], c), float.Parse(xy[1], c));
			_simMouse = Vector2.Zero;
			UpdatePropCandidate();
			RebuildPropGhost();
			SyncRoomsPanel();
			Log.Info("builder", $"sim prop {_ghostProp} why={_ghostWhy ?? "ok"}");
		}
	}
	// first floor spot in the cell (0.25 steps) where the prop candidate is accepted, after `skip` hits, or null;
	// wall: the snapped prop must also sit flush
	private (float, float)? FreeSpot(Int3 cell, bool wall, int skip = 0)
	{
		// Samples a TileFontSize by TileFontSize grid inside the cell's 2.5-unit square, starting
		// 0.125 in with 0.25 steps. For cell X=1, n=0 gives x=2.625 and n=1 gives 2.875. On a null
		// result `_rmFloor` and the candidate are left at the last sample.
		for (int n = 0; n < TileFontSize; n++) for (int m = 0; m < TileFontSize; m++)
		{
			_rmFloor = (cell.X * 2.5f + 0.125f + n * 0.25f, cell.Z * 2.5f + 0.125f + m * 0.25f);
			UpdatePropCandidate();
			// For walls the spot is snapped to 0.05 and RoomDecor.Snap, with tolerance 0.9, must
			// report Snapped.
			if (_ghostWhy != null || _ghostProp is not {} gp || wall
				&& !RoomDecor.Snap(_rmCtx.Rooms, PropCatalog.All.First(d => d.Id == gp.Id), _layer, Mathf.Snapped(_rmFloor.Value.Item1, 0.05f),
					Mathf.Snapped(_rmFloor.Value.Item2, 0.05f), _propYaw, 0.9f).Snapped) continue;
			// Only accepted spots count toward skip, so skip=2 returns the third accepted spot.
			if (skip-- > 0) continue;
			return _rmFloor;
		}
		return null;
	}

	private async Task<(bool ok, string msg)> RoomsSelfTest()
	{
		string snap = BlueprintSerializer.Serialize(_bp, false);
		int undo0 = _undo.Count;
		// Blueprint, undo count, mirror, cutaway and layer are captured here and restored at the
		// end; Expect ANDs every check into ok.
		bool mir = _mirror, cut = _cutaway; int l0 = _layer;
		var log = new List<string>(); bool ok = true;
		void Expect(string what, bool c, string d) { ok &= c; log.Add($"{what} {(c ? "ok" : $"FAIL {d}")}"); }
		// closed builder: the rooms key does nothing and the rooms button stays hidden
		SetBuilderMode(false);
		RoomsKey(new InputEventKey { Keycode = Key.I, Pressed = true });
		Expect("simple_hides", !_roomsOn && _roomsB is { Visible: false }, "");
		SetBuilderMode(true);
		// reference ship on layer 0: cockpit, corridor spine with crew quarters on both sides, reactor and engine aft
		_bp = new Blueprint { Id = Guid.NewGuid(), Name = "roomstest" };
		_bp.Add("cockpit", new(0, 0, -2));
		for (int i = 0; i < 3; i++) _bp.Add("corridor", new(0, 0, i));
		_bp.Add("crew_quarters", new(1, 0, 0), GridRotation.FromForwardUp(Direction.PosX, Direction.PosY));
		_bp.Add("crew_quarters", new(-1, 0, 0), GridRotation.FromForwardUp(Direction.NegX, Direction.PosY));
		_bp.Add("reactor_s", new(0, 0, 3));
		_bp.Add("engine_main_s", new(0, 0, 4));
		DetectMirror(true); _mirror = true; SetLayer(0); Changed();
		RoomsKey(new InputEventKey { Keycode = Key.I, Pressed = true });
		Expect("open", _roomsOn && _cutaway && _roomsPanel is { Visible: true } && _rmFaces.Count > 0, $"faces {_rmFaces.Count} twoC {_mirrorTwoC}");
		var rg = new ShipGrid(_bp, GameData.Modules);
		foreach (var rm in rg.Rooms.Rooms) Log.Info("builder", $"rooms selftest room {rm.Id} {rm.Type} {string.Join(' ', rm.Cells)}");

		// exterior face marker on the +X crew quarters: toggling its window also sets the mirrored twin
		int fp0 = _undo.Count;
		// Shared < 0 marks an exterior face; X > 0 picks the +X crew quarters.
		var f = _rmFaces.Where(f => f.Shared < 0 && f.Cell.X > 0).Select(f => (RoomFaceMark?)f).FirstOrDefault();
		if (f is {} fm)
		{
			bool on = WindowOn(fm); ToggleWindow(fm.Cell, fm.Dir, !on);
			var wm = RoomDecor.WindowMap(_bp);
			// Two overrides (original plus twin) and exactly one undo step are expected.
			Expect("window_toggle", RoomDecor.HasWindow(wm, fm.Module.Definition.Id, fm.Cell, fm.Dir) == !on
				&& _bp.Windows is { Count: 2 } && _undo.Count == fp0 + 1, $"{fm.Cell} {fm.Dir} {on}->{!on} overrides {_bp.Windows?.Count ?? 0}");
		}
		else Expect("window_toggle", false, "no exterior face marker");

		// prop flow in the +X crew quarters: a prop in the door zone is rejected, a free spot places it with its mirror twin
		var rc = new ShipGrid(_bp, GameData.Modules);
		var stb = rc.Rooms.Rooms.First(r => r.Type == "crew_quarters" && r.Cells.All(c => c.X > 0));
		var door = rc.Rooms.Doors.First(d => stb.Cells.Contains(d.Cell) || stb.Cells.Contains(d.Cell + Directions.ToInt3(d.Face)));
		var near = stb.Cells.Contains(door.Cell) ? door.Cell : door.Cell + Directions.ToInt3(door.Face);
		RoomsChanged();
		var o = stb.Cells.First(c => c != near);
		// The centre of cell o, used as the fallback when FreeSpot finds nothing.
		float q = (o.X + 0.5f) * 2.5f, z = (o.Z + 0.5f) * 2.5f;
		// The crate sits 0.9 into the door-adjacent cell from its low-X edge; the rejected
		// PlaceProp must add neither a prop nor an undo step.
		ArmProp("crate"); _rmFloor = (near.X * 2.5f + 0.9f, (near.Z + 0.5f) * 2.5f); UpdatePropCandidate();
		bool overlap = _ghostWhy != null; int q0 = _undo.Count; PlaceProp();
		Expect("door_zone_rejected", overlap && (_bp.Props?.Count ?? 0) == 0 && _undo.Count == q0, _ghostWhy ?? "accepted");
		// The search runs at yaw 45, but the placed candidate is recomputed at yaw 0.
		ArmProp("plant"); _propYaw = 45; _rmFloor = FreeSpot(o, false, 2) ?? (q, z); _propYaw = 0; UpdatePropCandidate();
		string msg = _ghostWhy; PlaceProp();
		Expect("place_mirrored", _bp.Props is { Count: 2 } && _undo.Count == q0 + 1 && _bp.Props.Any(p => p.X < 0), msg ?? $"props {_bp.Props?.Count ?? 0}");
		// wall snap: a locker on a flush spot turns to a right angle
		ArmProp("locker"); _propYaw = 0; _rmFloor = FreeSpot(o, true) ?? (q, z); UpdatePropCandidate();
		Expect("wall_snap", _ghostProp is { } g && g.Yaw % 90 == 0 && _ghostWhy == null, $"{_ghostProp} {_ghostWhy}"); PlaceProp();
		// turn and move the +X plant through the hover tools
		ArmProp(null);
		int count = _bp.Props?.Count ?? 0;
		_rmHoverProp = _bp.Props?.FindIndex(p => p.Id == "plant" && p.X > 0) ?? -1;
		// With no +X plant the test restores state and returns early without ReportTest.
		if (_rmHoverProp < 0)
		{
			_bp = BlueprintSerializer.Deserialize(snap); _undo.RemoveRange(undo0, _undo.Count - undo0);
			SetRoomsMode(false); Changed();
			return (false, string.Join(' ', log));
		}
		short yaw0 = _bp.Props[_rmHoverProp].Yaw;
		RoomsKey(new InputEventKey { Keycode = Key.R, Pressed = true });
		// R turns the hovered prop by 45 modulo 360, so 315 becomes 0.
		Expect("turn", _bp.Props[_rmHoverProp].Yaw == (yaw0 + 45) % 360, "");
		_rmHoverFace = -1;
		// With no hovered face the click picks the hovered prop up; PlaceProp then drops it, and
		// the prop count must stay the same.
		RoomsClick(false, false);
		var (mx, mz) = FreeSpot(o, false, 4) ?? (q, z);
		_rmFloor = (mx, mz); UpdatePropCandidate();
		string why = _ghostWhy; PlaceProp();
		Expect("move", _carry < 0 && _bp.Props.Count == count
			&& _bp.Props.Any(p => p.Id == "plant" && Mathf.Abs(p.Position().x - mx) < 0.1f && Mathf.Abs(p.Position().z - mz) < 0.1f),
			why + " " + string.Join(' ', _bp.Props));
		// room light on the room and its mirrored sibling
		SetRoomLight(o, "#FFD6A0", RoomBrightness.Bright);
		// Two lighting entries are expected: one for this room and one for its mirrored sibling.
		Expect("room_light", RoomDecor.LightOf(_bp, new ShipGrid(_bp, GameData.Modules).Rooms, o) is { Brightness: RoomBrightness.Bright }
			&& _bp.RoomLighting is { Count: 2 }, "");
		// every placed prop shows up in the generated interior dressing
		int dressed = InteriorDressing.Generate(_bp, GameData.Modules, null, _ => Array.Empty<Vector3>(), null).Pieces
			.Count(pc => InteriorProps.Is(pc.Name));
		// The count of interior-prop pieces must equal the number of blueprint props.
		Expect("dressing", dressed == _bp.Props.Count, $"{dressed}/{_bp.Props.Count}");
		// delete key removes both mirror copies
		_rmHoverProp = _bp.Props.FindIndex(p => p.Id == "locker" && p.X > 0);
		var la = _bp.Props.Count;
		RoomsKey(new InputEventKey { Keycode = Key.Delete, Pressed = true });
		Expect("delete_mirrored", (_bp.Props?.Count ?? 0) == la - 2, $"{la}->{_bp.Props?.Count ?? 0}");
		// Undoing every step since the window toggle must bring all three lists back to null.
		int total = _undo.Count - fp0; for (int i = 0; i < total; i++) Undo();
		Expect("undo_all", _bp.Props == null && _bp.Windows == null && _bp.RoomLighting == null, $"{total} steps");
		RoomsKey(new InputEventKey { Keycode = Key.Escape, Pressed = true });
		Expect("close", !_roomsOn && _roomsPanel is { Visible: false }, "");
		// The snapshot and undo trimming restore the editor; the redo stack is cleared too.
		_bp = BlueprintSerializer.Deserialize(snap); _undo.RemoveRange(undo0, _undo.Count - undo0); _redo.Clear();
		_mirror = mir; SetCutaway(cut); SetLayer(l0); DetectMirror(false); Changed(); FlushShell();
		await Frames(2);
		ReportTest("ui.builder_rooms", ok, string.Join(' ', log));
		return (ok, string.Join(' ', log));
	}
	// wall trims + corner pillars along every open wall face
	private void BuildSeamTrims(ShipGrid grid, InteriorGrid g)
	{
		// The trim scene is required, while pillars are skipped if their scene is missing.
		if (_walk == null || !ResourceLoader.Exists(SeamTrimPath)) return;
		var trim = GD.Load<PackedScene>(SeamTrimPath);
		var pillarScene = ResourceLoader.Exists(SeamPillarPath) ? GD.Load<PackedScene>(SeamPillarPath) : null;
		var faces = InteriorOpenFaces.Of(g, c => grid.TryGetSlotAt(c, out int s) ? s : -1)
			.Where(p => Mathf.Abs(p.Normal.Y) < 0.9f).ToList();
		var open = faces.Select(p => (p.A, p.B)).ToHashSet();
		foreach (var p in faces)
		{
			var basis = Basis.LookingAt(p.Normal, Vector3.Up);
			// Trims sit 0.15 above the face's floor point.
			var at = p.Floor + new Vector3(0, 0.15f, 0);
			if (trim.Instantiate() is Node3D t) { t.Name = "SeamTrim"; _walk.AddChild(t); t.Transform = new Transform3D(basis, at); }
			var side = Vector3.Up.Cross(p.Normal).Normalized();
			foreach (float sign in new[] { -1f, 1f })
			{   // a corner actually exists only when the adjacent face on this side is sealed
				// e is a one-cell step along the wall. If the face shifted by e is also open, the
				// wall continues and no pillar is placed; otherwise the pillar goes half a cell
				// (1.25) to that side.
				var e = new Int3(Mathf.RoundToInt(side.X * sign), 0, Mathf.RoundToInt(side.Z * sign));
				if (open.Contains((p.A + e, p.B + e))) continue;
				if (pillarScene?.Instantiate() is Node3D c) { c.Name = "SeamPillar"; _walk.AddChild(c);
					c.Transform = new Transform3D(basis, at + side * sign * 2.5f / 2); }
			}
		}
	}
}
