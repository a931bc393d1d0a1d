/*
 * Places, edits and deletes cosmetic hull details on the blueprint, and handles drag-building of
 * module rows and rectangles and mirror-mode detection. Screen rays are moved into the hull
 * visual's local space and hit the hull skin, or the nearest module box when the skin is
 * unavailable. Detail edits call Push first, apply the change (and its mirrored twin's, when
 * TwinIndex finds one), then call TagStep and DetailsChanged to refresh the visuals, bar, overlay
 * and buttons. The overlay redraws a hover ghost and rings around the selected detail and its
 * twin. When the skin commits a rebuild, stored details are re-cast onto the new surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using Brarato.Game.Common;
using Brarato.Game.Sim;

namespace Brarato.Game.Client.Hangar;

public partial class BuilderTab : HangarTab {
	/// <summary>
	/// The twin index is taken before f runs, while detail i still holds its old values. The
	/// partner is then replaced by Twin of the edited detail. If Twin returns null, the partner is
	/// left unchanged.
	/// </summary>
	private void EditDetail(int i, Func<HullDetail, HullDetail> f, string label) {
		List<HullDetail> list = _bp.HullDetails;
		int? twin = TwinIndex(i);
		Push();
		list[i] = f(list[i]);
		if (twin is int t) { var tw = Twin(list[i]); if (tw != null) list[t] = tw; }
		TagStep(label);
		DetailsChanged();
	}

	/// <summary>
	/// Indices are removed in descending order so the first removal cannot shift the second; for
	/// i=2 and twin=5, index 5 goes first, then 2. The -1 used for a missing twin is filtered out.
	/// An emptied list is stored as null, and the selection is cleared because the index no longer
	/// points at anything.
	/// </summary>
	private void DeleteDetail(int i) {
		List<HullDetail> list = _bp.HullDetails;
		int? twin = TwinIndex(i);
		Push();
		foreach (int idx in new[] { i, twin ?? -1 }.Where(k => k >= 0).OrderDescending()) list.RemoveAt(idx);
		if (list.Count == 0) _bp.HullDetails = null;
		_detailSel = null;
		TagStep("Details: delete");
		DetailsChanged();
	}

	private void DetailsChanged() {
		_visual.RebuildDetails();
		SyncDetailBar();
		RebuildDetailOverlay();
		UpdateButtons();
		ToolsChanged();
	}

	/// <summary>
	/// Rounds to three decimals (MathF.Round rounds half to even), so 1.23456 becomes 1.235. Adding
	/// 0f turns a negative zero into positive zero; for example, -0.0004 rounds to -0, and adding
	/// 0f makes it 0.
	/// </summary>
	private static float R3(float v) => MathF.Round(v * 1000) / 1000 + 0f;

	/// <summary>
	/// The affine inverse brings the camera ray into the hull visual's local frame, so hits are in
	/// the same coordinates as stored details. The direction is renormalized because the basis may
	/// scale it. The local ray is also returned for picking.
	/// </summary>
	private (Vector3 Pos, Vector3 Normal)? DetailRay(Vector2 screen, out (Vector3 Origin, Vector3 Dir) ray) {
		var (from, dir) = Screen.Stage.Ray(screen);
		Transform3D inv = _visual.GlobalTransform.AffineInverse();
		from = inv * from;
		dir = (inv.Basis * dir).Normalized();
		ray = (from, dir);
		return SurfaceHit(from, dir);
	}

	/// <summary>
	/// The skin wins whenever it exists, is visible, is enabled and reports a hit within 600 units.
	/// Otherwise the closest module box hit with t under 600 is returned. Modules whose id has no
	/// definition are skipped. Null means nothing was hit.
	/// </summary>
	public (Vector3 Pos, Vector3 Normal)? SurfaceHit(Vector3 from, Vector3 dir) {
		HullSkinView skin = _visual.Skin;
		if (skin != null && skin.Visible && _visual.SkinEnabled && skin.Raycast(from, dir, 600f, out Vector3 p, out Vector3 n))
			return (p, n);
		float best = 600f;
		(Vector3 Pos, Vector3 Normal)? hit = null;
		foreach (PlacedModule pm in _bp.Modules) {
			if (!GameData.Modules.TryGet(pm.ModuleId, out ModuleDefinition def)) continue;
			Aabb box = ShipGeometry.ModuleBox(def, pm.Position, pm.Rotation);
			if (!BoxHit(from, dir, box, out float t, out Vector3 nn) || t >= best) continue;
			best = t;
			hit = (from + dir * t, nn);
		}
		return hit;
	}

	/// <summary>
	/// Because tMin starts at 0, boxes behind the origin miss. A ray starting inside the box never
	/// raises tMin, so axis stays -1 and no hit is reported. The normal points against the entry
	/// direction; for o.x=-5, d=(1,0,0) and box x in [0,2], t is 5 and n is (-1,0,0).
	/// </summary>
	private static bool BoxHit(Vector3 o, Vector3 d, Aabb box, out float t, out Vector3 n) {
		// slab method, tracking which axis and direction entered last
		t = 0f; n = Vector3.Up;
		float tMin = 0f, tMax = float.MaxValue;
		int axis = -1; float sign = 1f;
		for (int i = 0; i < 3; i++) {
			// On an axis the ray runs parallel to, it can only hit if the origin already lies
			// between that axis's slab faces.
			if (Mathf.Abs(d[i]) < 1e-9f) { if (o[i] < box.Position[i] || o[i] > box.End[i]) return false; continue; }
			float t1 = (box.Position[i] - o[i]) / d[i], t2 = (box.End[i] - o[i]) / d[i], s = -1f;
			if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
			if (t1 > tMin) { tMin = t1; axis = i; sign = s; }
			tMax = Mathf.Min(tMax, t2);
			if (tMin > tMax) return false;
		}
		if (axis < 0) return false;
		t = tMin; n = Vector3.Zero; n[axis] = sign;
		return true;
	}

	/// <summary>
	/// A detail counts as picked when it lies within 0.35+0.35*Scale of the ray or of the surface
	/// point; at Scale 1 that is 0.7. Among matches, the one with the smallest distance along the
	/// ray wins. Surface matches can have a negative along value and then win first.
	/// </summary>
	private int? PickDetail(Vector3 from, Vector3 dir, Vector3? surface) {
		List<HullDetail> list = _bp.HullDetails;
		if (list == null) return null;
		int? best = null;
		float bestT = float.MaxValue;
		for (int i = 0; i < list.Count; i++) {
			Vector3 p = new(list[i].X, list[i].Y, list[i].Z);
			float along = (p - from).Dot(dir);
			float grab = 0.35f + 0.35f * list[i].Scale;
			bool hit = (along > 0 && (from + dir * along).DistanceTo(p) < grab)
				|| (surface is Vector3 s && s.DistanceTo(p) < grab);
			if (hit && along < bestT) { bestT = along; best = i; }
		}
		return best;
	}

	/// <summary>
	/// Reuses one overlay root and frees its old children on every call. The root follows
	/// _visual.Transform so that hull-local detail coordinates line up.
	/// </summary>
	private void RebuildDetailOverlay() {
		void AddGhost(HullDetail d) {
			// Dishes are previewed as a flat box rather than their own mesh.
			if (d.Kind == HullDetailKind.Dish) {
				_detailRoot.AddChild(new MeshInstance3D {
					Mesh = new BoxMesh { Size = new Vector3(0.8f, 0.04f, 0.6f) },
					MaterialOverride = _detailGhostMat,
					Transform = HullDetailsView.Xform(d),
				});
				return;
			}
			_detailRoot.AddChild(new MeshInstance3D {
				Mesh = HullDetailsView.MeshOf(d.Kind),
				MaterialOverride = _detailGhostMat,
				Transform = HullDetailsView.Xform(d),
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			});
		}
		// The ring uses the detail transform with Scale forced to 1, so only the radius grows:
		// Scale 2 gives an inner radius of 0.9 and an outer radius of 0.96. The ring is lifted
		// 0.05 along the detail's up axis. Alpha below 1 selects the fainter material used for the
		// twin.
		void AddRing(HullDetail d, float alpha) {
			// floor ring (scale-independent) framing the affected area
			Transform3D t = HullDetailsView.Xform(d with { Scale = 1f });
			float r = 0.3f + 0.3f * d.Scale;
			_detailRoot.AddChild(new MeshInstance3D {
				Mesh = new TorusMesh { InnerRadius = r, OuterRadius = r + 0.06f, Rings = 24, RingSegments = 6 },
				MaterialOverride = alpha < 1f ? BrushMat(new Color(0.87f, 0.63f, 0.27f, 0.4f), true) : _detailSelMat,
				Transform = t with { Origin = t.Origin + t.Basis.Y * 0.05f },
				CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
			});
		}
		// The root is recreated if it was freed along with the stage.
		if (_detailRoot == null || !GodotObject.IsInstanceValid(_detailRoot)) {
			_detailRoot = new Node3D { Name = "DetailOverlay" };
			Screen.Stage.BuildRoot.AddChild(_detailRoot);
		}
		foreach (Node leftover in _detailRoot.GetChildren()) leftover.QueueFree();
		_detailRoot.Visible = _detailTool;
		// With the tool off, the root stays hidden and empty.
		if (!_detailTool) return;
		_detailRoot.Transform = _visual.Transform;
		// Both materials are created lazily once and then reused across rebuilds.
		_detailGhostMat ??= BrushMat(new Color(0.42f, 0.71f, 1f, 0.45f), false);
		_detailSelMat ??= BrushMat(new Color(0.87f, 0.63f, 0.27f, 0.85f), true);
		// The ghost is shown only while hovering a surface with no press in progress. It is built
		// from the current kind, spin and scale, and is mirrored when mirror mode has a twin.
		if (_detailHit is (Vector3 pos, Vector3 nrm) && _detailDown == null) {
			var o = new HullDetail { Kind = _detailKind, X = pos.X, Y = pos.Y, Z = pos.Z,
				NX = nrm.X, NY = nrm.Y, NZ = nrm.Z, Spin = _detailSpin, Scale = _detailScale };
			AddGhost(o);
			if (_mirror && Twin(o) is HullDetail tw) AddGhost(tw);
		}
		// Bounds-checks the selection, since the list may have shrunk or been nulled.
		if (_detailSel is int si && _bp.HullDetails is { } all && si < all.Count) {
			AddRing(all[si], 1f);
			if (TwinIndex(si) is int ti) AddRing(all[ti], 0.5f);
		}
	}

	private void SyncAdvancedCosmetics() {
		// Drops a stale selection index before the bar and overlay read it.
		if (_detailSel is int i && (_bp.HullDetails == null || i >= _bp.HullDetails.Count)) _detailSel = null;
		SyncDetailBar();
		RebuildDetailOverlay();
		SyncHullSliders();
		HookDetailResnap();
		SyncPaintPlus();
	}

	// Scriptable dev path for the details tool. --builder-detail-tool=<kind> enters the tool after
	// a short delay; --builder-detail-hover=x,y (viewport fractions) positions the ghost without a real mouse.
	private void DetailsDevHooks() {
		// Does nothing unless one of the three flags is present. The work runs once, 2.6 seconds
		// later, and is skipped if this tab has been freed or hidden by then.
		if (Args.Get("--builder-tuning") == null && Args.Get("--builder-detail-tool") == null
			&& !Args.Has("--builder-autodetail")) return;
		GetTree().CreateTimer(2.6).Timeout += () => {
			if (!GodotObject.IsInstanceValid(this) || !IsVisibleInTree()) return;
			SetBuilderMode(true);
			if (Args.Get("--builder-tuning") is string tune) {
				HullTuningSpec spec = HullTuningSpec.Default;
				// The tuning flag is a comma list of key=value pairs parsed with invariant
				// culture. Entries without exactly one '=' or without a parseable number are
				// skipped, and keys are trimmed and lowercased.
				foreach (string part in tune.Split(',', StringSplitOptions.RemoveEmptyEntries)) {
					var kv = part.Split('=');
					if (kv.Length == 2 && float.TryParse(kv[1], System.Globalization.NumberStyles.Float,
							System.Globalization.CultureInfo.InvariantCulture, out float v))
						spec = With(spec, kv[0].Trim().ToLowerInvariant(), v);
				}
				SetTuning(spec, "Shape (dev)"); FlushShell();
			}
			// Clears the existing details before AutoDecorate, then logs the serialized result.
			if (Args.Has("--builder-autodetail")) { FlushShell(); _bp.HullDetails = null; AutoDecorate();
				Log.Info("builder", "AUTODETAIL " + BraratoJsonDetails()); }
			if (Args.Get("--builder-detail-tool") is string kindName
				&& Enum.TryParse(kindName, true, out HullDetailKind kind)) {
				SetDetailTool(true); SetDetailKind(kind);
				if (Args.Get("--builder-detail-hover") is string hp) {
					var part = hp.Split(','); Vector2 s = GetViewport().GetVisibleRect().Size;
					Vector2 screen = new Vector2(s.X * float.Parse(part[0],
						System.Globalization.CultureInfo.InvariantCulture),
						s.Y * float.Parse(part[1], System.Globalization.CultureInfo.InvariantCulture));
					_detailHit = DetailRay(screen, out _);
					RebuildDetailOverlay();
					Log.Info("builder", $"sim detail hover {screen} hit=" + (_detailHit is (var p, _) ? (Vector3?)p : null));
				}
			}
		};
	}

	/// <summary>
	/// A null detail list serializes as an empty list.
	/// </summary>
	private string BraratoJsonDetails() => BraratoJson.Serialize(_bp.HullDetails ?? new List<HullDetail>());

	/// <summary>Decorates the current committed hull through the mirrored placement path.
	/// Exercised by --builder-autodetail.</summary>
	public void AutoDecorate() {
		// Mirror mode is forced on so each placement also produces its twin, and the previous mode
		// is restored at the end. A plan row whose cast misses is skipped. Scale, spin and color
		// are reset afterwards, but the kind keeps the last row's value.
		Aabb b = ShipGeometry.Bounds(_bp, GameData.Modules);
		float prevX = MirrorX;
		bool wasMirror = _mirror;
		_mirror = true;
		// [kind, depth-frac, x offset from the axis (<0 = fraction of half width), cast from the side, scale, spin, color]
		var plan = new[] {
			(HullDetailKind.Greeble, 0.58f, 1.10f, false, 1.6f, 0f, HullDetailColor.Accent),
			(HullDetailKind.Greeble, 0.66f, 0.50f, false, 1.2f, 0f, HullDetailColor.Secondary),
			(HullDetailKind.Vent, 0.71f, 1.9f, false, 1.3f, 0f, HullDetailColor.Accent),
			(HullDetailKind.Fin, 0.47f, 2.2f, false, 1.4f, 0f, HullDetailColor.Accent),
			(HullDetailKind.Fin, 0.40f, 3.0f, false, 1.2f, 90f, HullDetailColor.Secondary),
			(HullDetailKind.Fin, 0.62f, 3.2f, false, 1.3f, 0f, HullDetailColor.Secondary),
			(HullDetailKind.Fin, 0.83f, 1.4f, false, 1.1f, 90f, HullDetailColor.Secondary),
			(HullDetailKind.Barrel, 0.76f, 2.6f, false, 1.4f, 0f, HullDetailColor.Secondary),
			(HullDetailKind.Barrel, 0.52f, 1.0f, false, 1.2f, 90f, HullDetailColor.Secondary),
			(HullDetailKind.Dish, 0.88f, -0.8f, false, 1.6f, 0f, HullDetailColor.Trim),
			(HullDetailKind.Barrel, 0.30f, 0.9f, false, 1.0f, 0f, HullDetailColor.Trim),
			(HullDetailKind.Antenna, 0.18f, 0f, true, 1.2f, 0f, HullDetailColor.Secondary),
			(HullDetailKind.Antenna, 0.86f, 0f, true, 1.2f, 0f, HullDetailColor.Secondary),
			(HullDetailKind.Antenna, 0.08f, 0.6f, false, 1.1f, 0f, HullDetailColor.Secondary),
		};
		foreach (var p in plan) {
			// The depth fraction runs along the bounds' Z extent; with Position.Z=-10 and
			// Size.Z=20, 0.5 gives z=0.
			float z = b.Position.Z + p.Item2 * b.Size.Z;
			// Side casts start 20 beyond the +X extent at 45% of the height and aim at -X. Top
			// casts start 20 above the hull at the axis plus an offset; a negative offset is a
			// fraction of half the width, so -0.8 with width 10 gives 4.
			Vector3 from = p.Item4
				? new Vector3(prevX + b.Size.X + 20f, b.Position.Y + 0.45f * b.Size.Y, z)
				: new Vector3(prevX + (p.Item3 < 0
					? -p.Item3 * b.Size.X / 2f
					: p.Item3), b.End.Y + 20f, z);
			(Vector3 Pos, Vector3 Normal)? hit = SurfaceHit(from, p.Item4 ? Vector3.Left : Vector3.Down);
			if (hit == null) continue;
			(Vector3 pos, Vector3 nrm) = hit.Value;
			(_detailKind, _detailScale, _detailSpin, _detailColor) = (p.Item1, p.Item5, p.Item6, p.Item7);
			PlaceDetail(pos, nrm);
		}
		_detailScale = 1f; _detailSpin = 0f; _detailColor = null;
		_mirror = wasMirror;
	}
	/// <summary>
	/// Number of details moved by the most recent ResnapDetails call.
	/// </summary>
	public int DetailsResnapped { get; private set; }

	/// <summary>
	/// Subscribes once per skin instance. The handler is deferred, and is skipped while a module
	/// drag or a detail press is active.
	/// </summary>
	private void HookDetailResnap() {
		HullSkinView skin = _visual?.Skin;
		if (skin == null || skin == _resnapHooked) return;
		_resnapHooked = skin;
		skin.Committed += r => Godot.Callable.From(() => {
			if (GodotObject.IsInstanceValid(this) && _drag == null && _detailDown == null) ResnapDetails(r);
		}).CallDeferred();
	}

	/// <summary>After the hull shell is rebuilt, re-casts each detail along its stored normal onto
	/// the new surface and moves it there when the surface shifted noticeably.</summary>
	private void ResnapDetails(HullSkin.Result r) {
		DetailsResnapped = 0;
		List<HullDetail> list = _bp.HullDetails;
		// Skips resnapping when the visual currently shows a different blueprint.
		if (list == null || list.Count == 0 || _visual.Blueprint != _bp) return;
		for (int i = 0; i < list.Count; i++) {
			HullDetail d = list[i].Sanitized();
			var p = new Vector3(d.X, d.Y, d.Z);
			var n = new Vector3(d.NX, d.NY, d.NZ);
			// Casts from 1.6 outside the detail back along its normal for 3.2 units, covering
			// surfaces that moved up to 1.6 either way.
			if (!HullSkinView.Raycast(r, p + n * 1.6f, -n, 3.2f, out Vector3 op, out Vector3 on)) continue;
			if (op.DistanceTo(p) < 0.03f) continue;
			// The new normal is kept only if it is within about 60 degrees of the old one (dot
			// above 0.5); otherwise the old normal stays.
			Vector3 keep = on.Dot(n) > 0.5f ? on : n;
			list[i] = list[i] with { X = R3(op.X), Y = R3(op.Y), Z = R3(op.Z), NX = R3(keep.X), NY = R3(keep.Y), NZ = R3(keep.Z) };
			DetailsResnapped++;
		}
		if (DetailsResnapped > 0) {
			_visual.RebuildDetails();
			RebuildDetailOverlay();
		}
	}

	// ---- drag building: a row, column or rectangle of pieces from an anchor ----
	public int DragPlanned => _drag == null ? 0 : _dragPlanned;

	/// <summary>
	/// Origin is the cell first hit under the cursor. Later moves apply the cursor's offset from it
	/// to Start, so the anchor cell itself never jumps.
	/// </summary>
	private void DragBegin(Int3 anchor, bool rect, Vector2? screen = null) {
		_drag = new DragState { Start = anchor, End = anchor, Rect = rect, Screen = screen };
		if (screen is Vector2 s) _drag.Origin = DragPoint(s);
		RebuildGhost();
	}

	private void DragMove(Vector2 screen, bool rect) {
		if (_drag == null) return;
		_drag.Rect = rect;
		// Movement under 8 pixels from the press point collapses the drag to a single anchor.
		if (_drag.Screen is Vector2 origin && origin.DistanceTo(screen) < 8f) { _drag.End = _drag.Start; RebuildGhost(); return; }
		if (DragPoint(screen) is not Int3 p) { RebuildGhost(); return; }
		_drag.End = _drag.Origin is Int3 o ? _drag.Start + new Int3(p.X - o.X, 0, p.Z - o.Z) : p;
		RebuildGhost();
	}

	private void DragEnd(Vector2 screen, bool rect) {
		DragMove(screen, rect);
		DragCommit();
		UpdateHover(screen);
	}

	private int DragCommit() {
		if (_drag == null) return 0;
		List<Int3> anchors = DragAnchors();
		// The drag is cleared before committing, so the RebuildGhost that follows sees no drag in
		// progress.
		_drag = null;
		int placed = CommitPlacements(anchors);
		RebuildGhost();
		return placed;
	}

	private void DragCancel() { _drag = null; RebuildGhost(); }

	/// <summary>Cell under the cursor at the drag's level.</summary>
	private Int3? DragPoint(Vector2 screen) {
		// Intersects the ray with the horizontal plane at mid-height of the drag level, y =
		// (Start.Y + 0.5) * 2.5; level 2 gives 6.25. The cell is shifted by (size - 1) / 2 so the
		// footprint centers on the cursor; a size of 3 shifts by 1. Parallel rays and planes
		// behind the camera return null.
		if (_drag == null || _tool == null) return null;
		(Vector3 origin, Vector3 dir) = Screen.Stage.Ray(screen);
		Transform3D inv = Screen.Stage.BuildRoot.GlobalTransform.AffineInverse();
		origin = inv * origin; dir = inv.Basis * dir;
		float y = (_drag.Start.Y + 0.5f) * 2.5f;
		if (Mathf.Abs(dir.Y) < 0.0001f) return null;
		float t = (y - origin.Y) / dir.Y;
		if (t <= 0) return null;
		Vector3 hit = origin + dir * t;
		Int3 size = ShipGeometry.RotatedSize(GameData.Modules.Get(_tool), _rot);
		return new Int3(Mathf.FloorToInt(hit.X / 2.5f) - (size.X - 1) / 2, _drag.Start.Y,
			Mathf.FloorToInt(hit.Z / 2.5f) - (size.Z - 1) / 2);
	}

	/// <summary>Anchors from start toward end in whole footprints; without Rect only the dominant
	/// axis is kept.</summary>
	private List<Int3> DragAnchors() {
		var result = new List<Int3>();
		if (_drag == null || _tool == null) return result;
		Int3 size = ShipGeometry.RotatedSize(GameData.Modules.Get(_tool), _rot);
		int dx = _drag.End.X - _drag.Start.X, dz = _drag.End.Z - _drag.Start.Z;
		// Integer division drops partial footprints toward zero: dx=5 with size.X=2 gives nx=2, so
		// anchors fall at offsets 0, 2 and 4.
		int nx = dx / Math.Max(1, size.X), nz = dz / Math.Max(1, size.Z);
		int sx = Math.Sign(nx), sz = Math.Sign(nz);
		if (!_drag.Rect) {
			// Outside rectangle mode, only the axis with the larger raw delta is kept; on a tie, X
			// wins.
			if (Math.Abs(dx) >= Math.Abs(dz)) nz = 0; else nx = 0;
		}
		for (int i = 0; i <= Math.Abs(nx); i++) {
			for (int j = 0; j <= Math.Abs(nz); j++) {
				// Start is always the first anchor, and the list stops at MaxDragAnchors.
				if (result.Count >= MaxDragAnchors) return result;
				result.Add(_drag.Start + new Int3(sx * i * size.X, 0, sz * j * size.Z));
			}
		}
		return result;
	}

	// ---- mirroring ----
	private void DetectMirror(bool setMode) {
		_mirrorTwoC = BlueprintSymmetry.DetectTwoC(_bp, GameData.Modules);
		// Mirror mode is switched on for an empty blueprint, or when the symmetry score reaches
		// 0.55. The button is updated without firing its signal.
		if (setMode) _mirror = _bp.Modules.Count == 0 || BlueprintSymmetry.Symmetry(_bp, GameData.Modules, _mirrorTwoC) >= 0.55f;
		if (_mirrorB != null) { _mirrorB.SetPressedNoSignal(_mirror); _mirrorB.QueueRedraw(); }
	}

	/// <summary>World X of the mirror axis.</summary>
	private float MirrorX => _mirrorTwoC * 0.5f * 2.5f;
}
