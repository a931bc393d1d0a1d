/*
 * Draws the raid HUD overlay each frame from the client state and the camera. It draws toasts, the
 * damage vignette, the hit marker, the reticle and the velocity markers, then contacts, gates,
 * base markers and grouped cargo. Screen-space markers share a `labels` list of occupied
 * rectangles, so a label that would overlap a visible panel or an earlier label is dropped.
 * Targets that are off-screen or behind the camera are queued into `_edges` by `EdgeArrow` during
 * the pass. `FlushEdges` then merges those per screen sector, spreads them apart, draws them and
 * clears the queue. `LootDropCue` plays a sound for containers the first time they are seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core.Ships;
using Brarato.Game.Client.UI;
using Brarato.Game.Common;
using Brarato.Game.Sim;
using static Brarato.Game.Client.UI.Widgets;

namespace Brarato.Game.Client.Raid;

public partial class RaidHud : Control
{
    /// <summary>
    /// The id is added to `_knownContainers` before the other checks run, so each container can cue
    /// at most once. Containers present on the first call are only recorded, because
    /// `_containersSeeded` is still false. Distant ones are recorded without sound.
    /// </summary>
    private void LootDropCue(RaidClient c) {
		var me = Session.EyeWorld();
		foreach (var cc in c.Containers.Values)
			if (_knownContainers.Add(cc.Id) && _containersSeeded && cc.Pos.DistanceTo(me) < 1500) GameAssets.Play3D(Session, "loot_drop", cc.Pos, -2f);
		_containersSeeded = true;
	}

	public override void _Draw()
	{
		var c = Session.C;
		// Clearing here drops arrows left over when an earlier frame returned before `FlushEdges`,
		// for example in walking mode.
		_edges.Clear();
		DrawToasts(GetThemeDefaultFont());
		if (!c.Welcomed) return;

		var cam = Session.Cam;
		Vector2 center = Size / 2;
		DrawCam = cam.GlobalTransform;
		// `_drawDt` is consumed and reset, so elapsed time counts once. Damage fades 1.8 times
		// faster than the hit marker: a value of 1 is gone in about 0.56 s.
		_hitMarker = Mathf.Max(0, _hitMarker - _drawDt);
		_damage = Mathf.Max(0, _damage - _drawDt * 1.8f);
		float dt = _drawDt;
		_drawDt = 0;

		// damage vignette
		if (_damage > 0) {
			// Alpha and band width both scale with `_damage`. At 0.5 the bands are 20 px wide with
			// alpha 0.08.
			Color red = new(0.9f, 0.1f, 0.05f, 0.16f * _damage);
			float band = 40f * _damage;
			DrawRect(new Rect2(0, 0, Size.X, band), red);
			DrawRect(new Rect2(0, Size.Y - band, Size.X, band), red);
			DrawRect(new Rect2(0, 0, band, Size.Y), red);
			DrawRect(new Rect2(Size.X - band, 0, band, Size.Y), red);
		}
		if (_hitMarker > 0 && !(Session.GunControlActive && c.Gun.Valid)) {
			// The alpha is `_hitMarker` times 4, so the marker stays fully opaque until the timer
			// drops below 0.25.
			Color hm = new(1f, 0.95f, 0.6f, _hitMarker * 4f);
			foreach (var d in (Vector2[])[new(1,1), new(-1,1), new(1,-1), new(-1,-1)])
				DrawLine(center + d * 14, center + d * 26, hm, 3);
		}

		// flight reticle
		var font = GetThemeDefaultFont();
		Vector3 me = Session.EyeWorld();
		if (!Session.GunControlActive) {
			DrawArc(center, 10, 0, Mathf.Tau, 24, new Color(UiTheme.Cyan, 0.7f), 1.5f);
			DrawLine(center + new Vector2(-18, 0), center + new Vector2(-12, 0), UiTheme.Cyan, 1.5f);
			DrawLine(center + new Vector2(12, 0), center + new Vector2(18, 0), UiTheme.Cyan, 1.5f);
		}
		if (Session.Mode == ViewMode.Pilot) {
			DrawStickAndConvergence(c, center, cam);
			// flight (prograde) + retrograde markers, Newtonian
			Vector3 vel = c.Predicted.LinearVelocity.V();
			// Skipped when the speed is 1 m/s or less, where the velocity direction is not
			// meaningful.
			if (vel.LengthSquared() > 1 && (ShowFlightData || Session.View == PilotView.Cockpit))
			{
				Vector3 camPos = cam.GlobalPosition;
				Vector3 vd = vel.Normalized();
				// Points 2000 units from the camera along and against the velocity. Only their
				// screen positions matter, so the markers show direction regardless of distance.
				Vector3 prograde = camPos + vd * 2_000f, retro = camPos - vd * 2_000f;
				if (!cam.IsPositionBehind(prograde))
				{
					var pp = cam.UnprojectPosition(prograde);
					DrawArc(pp, 7, 0, Mathf.Tau, 20, UiTheme.Green, 1.5f, true);
					DrawLine(pp + new Vector2(-15, 0), pp + new Vector2(-7, 0), UiTheme.Green, 1.5f);
					DrawLine(pp + new Vector2(7, 0), pp + new Vector2(15, 0), UiTheme.Green, 1.5f);
					DrawLine(pp + new Vector2(0, -7), pp + new Vector2(0, -13), UiTheme.Green, 1.5f);
				}
				if (!cam.IsPositionBehind(retro))
				{
					var rp = cam.UnprojectPosition(retro);
					DrawArc(rp, 7, 0, Mathf.Tau, 20, UiTheme.Amber, 1.5f, true);
					DrawLine(rp + new Vector2(-5, -5), rp + new Vector2(5, 5), UiTheme.Amber, 1.5f);
					DrawLine(rp + new Vector2(-5, 5), rp + new Vector2(5, -5), UiTheme.Amber, 1.5f);
				}
			}
		}

		// v3: center spaces and edge rails
		if (Session.Mode is ViewMode.Base or ViewMode.Season) { DrawV3(c, center, cam); if (Session.GunControlActive) DrawGunnery(c, center, cam, dt); } // gunners aim from the turret in the base/system region
		DrawEvaAndAlerts(c, center);
		DrawCountermeasures(c, center);

		// the rest no longer applies once you're on foot
		if (Session.Mode == ViewMode.Walking) return;

		// contact markers
		var labels = new List<(Rect2 Rect, int Count)>();
		// Visible panels are seeded as occupied rectangles so contact labels avoid them. A Count
		// of -1 marks an entry that has no "+N" badge.
		foreach (Control p in new Control[] { _contactsPanel, _sysPanel, _radar.GetParent<Control>(), _strip })
			if (p.Visible) labels.Add((p.GetGlobalRect(), -1));
		if (Session.Mode is ViewMode.Base or ViewMode.Season) foreach (var r in V3Rects(center)) labels.Add((r, -1));
		int drawnLabels = 0;
		// Draws the symbol whenever the point is in front of the camera. The label is drawn only
		// within 6000 units and only if its rectangle overlaps no occupied rectangle, so earlier
		// calls win label space.
		void Marker(Vector3 world, Color col, string label, float size, bool sqr = false) {
			if (cam.IsPositionBehind(world)) return;
			Vector2 sp = cam.UnprojectPosition(world);
			float d = world.DistanceTo(me);
			// `v` is the on-screen direction of the camera's right axis. The label is pushed
			// opposite to it by 20 px plus half its width times |v.X|.
			Vector2 v = (cam.UnprojectPosition(world + cam.GlobalTransform.Basis.X) - sp).Normalized();
			Vector2 labelSpot = sp - v * (20 + font.GetStringSize(label, HorizontalAlignment.Left, -1, 12).X * 0.5f * Mathf.Abs(v.X)) - new Vector2(font.GetStringSize(label, HorizontalAlignment.Left, -1, 12).X * 0.5f, -4);
			labelSpot.X = Mathf.Clamp(labelSpot.X, 4, Size.X - font.GetStringSize(label, HorizontalAlignment.Left, -1, 12).X - 4);
			labelSpot.Y = Mathf.Clamp(labelSpot.Y, 14, Size.Y - 4);
			Rect2 lr = new(labelSpot - new Vector2(0, 11), font.GetStringSize(label, HorizontalAlignment.Left, -1, 12) + new Vector2(6, 6));
			var col2 = col; col2.A = 0.85f;
			if (sqr) DrawRect(new Rect2(sp - new Vector2(size / 2, size / 2), new Vector2(size, size)), col2, false, 1.8f);
			else DrawArc(sp, size, 0, Mathf.Tau, 20, col2, 1.8f, true);
			if (d < 6000) {
				if (labels.Any(r => r.Rect.Intersects(lr.Grow(1)))) return;
				labels.Add((lr, -1));
				DrawString(font, labelSpot, label, HorizontalAlignment.Left, -1, 12, col);
			}
		}
		DrawContacts(c, cam, me, font, Marker);

		// gates in active systems
		if (Session.World is { } w) foreach (var gg in w.Layout.Gates)
		{
			// A gate behind the camera gets (-1,-1), which forces the off-screen branch and an
			// edge arrow.
			Vector2 sp = cam.IsPositionBehind(gg.Pos) ? new(-1, -1) : cam.UnprojectPosition(gg.Pos);
			if (sp.X < 0 || sp.Y < 0 || sp.X > Size.X || sp.Y > Size.Y)
				EdgeArrow(cam, gg.Pos, UiTheme.Cyan, gg.Pos.DistanceTo(me) / 1000f);
			else Marker(gg.Pos, UiTheme.Cyan, $"{gg.Name} {gg.Pos.DistanceTo(me) / 1000f:0.0} km", 6, true);
		}
		BaseView.DrawMarkers(Session, me, Marker);

		// containers: merge nearby ones into one "Cargo ×N" marker
		var groups = new List<(Vector2 Sp, Vector3 World, float Dist, int Count)>();
		// Containers are sorted nearest first, so each group keeps its nearest member's position
		// and distance.
		foreach (var cc in c.Containers.Values.OrderBy(cc => cc.Pos.DistanceTo(me)))
		{
			float d = cc.Pos.DistanceTo(me);
			// Containers beyond 1200 units are skipped unless they are the current tractor target.
			if (d > 1_200 && cc.Id != c.Own.Tractor) continue;
			if (cam.IsPositionBehind(cc.Pos)) continue;
			Vector2 sp = cam.UnprojectPosition(cc.Pos);
			// Containers within 60 px on screen join a group. Three close ones show as "Cargo ×3 ·
			// 0.8 km".
			int gi = groups.FindIndex(x => x.Sp.DistanceTo(sp) < 60);
			if (gi >= 0) groups[gi] = (groups[gi].Sp, groups[gi].World, groups[gi].Dist, groups[gi].Count + 1);
			else groups.Add((sp, cc.Pos, d, 1));
		}
		foreach (var (sp, world, d, count) in groups) Marker(world, UiTheme.Amber, count > 1 ? $"Cargo ×{count} · {d / 1000f:0.0} km" : $"Cargo {d:0} m", 5);
		foreach (var l in labels.Where(l => l.Count > 0)) DrawString(font, l.Rect.End + new Vector2(4, -2), $"+{l.Count}", HorizontalAlignment.Left, -1, 12, UiTheme.TextDim);

		FlushEdges();
	}

	// helpers
	private static float Priority(ClientShip s, float d) => (s.Debris ? 0 : s.Npc ? 2 : 1) * 100_000 - d;

		private void DrawContacts(RaidClient c, Camera3D cam, Vector3 me, Font font, Action<Vector3, Color, string, float, bool> marker)
		{
			c.Ships.TryGetValue(c.MyShip, out var own);
			var groups = new List<(Vector2 Sp, ClientShip S, float D, List<ClientShip> Members)>();
			var screenSize = Size;

			var raids = new List<(ClientShip S, Vector3 World, float D)>();
			foreach (var s in c.Ships.Values)
			{
				// The own ship and ships without a scene node are skipped.
				if (s.Id == c.MyShip || Session.ShipNodes.TryGetValue(s.Id, out var sn) == false) continue;
				var world = sn.Transform * s.Com;
				raids.Add((s, world, world.DistanceTo(me)));
			}
			// Ships are processed highest priority first, so each group is anchored on its most
			// important member.
			foreach (var (s, world, d) in raids.OrderByDescending(v => Priority(v.S, v.D)))
			{
				bool isLocked = s.Id == c.Own.Lock;
				bool behind = cam.IsPositionBehind(world);
				Vector2 p = behind ? Vector2.Zero : cam.UnprojectPosition(world);

				if (behind || !(p.X >= 0 && p.Y >= 0 && p.X <= screenSize.X && p.Y <= screenSize.Y))
				{
					// Only NPC non-debris ships within 5 km, or the locked ship, get an edge
					// arrow. Other off-screen ships are not shown.
					if (s.Npc && !s.Debris && d < 5_000 || isLocked)
						EdgeArrow(cam, world, isLocked ? UiTheme.Amber : FactionColor(s), d / 1000f);
				}
				else if (!isLocked)
				{
					// A ship joins a group when it has the same faction and NPC flag and is within
					// 36 px of the anchor. Locked ships never group; they get the bracket below.
					int gi = groups.FindIndex(x => x.S.Faction == s.Faction && x.S.Npc == s.Npc && x.Sp.DistanceTo(p) < 36);
					if (gi >= 0) groups[gi].Members.Add(s);
					else groups.Add((p, s, d, [s]));
				}
			}
			foreach (var (sp, s, d, members) in groups)
			{
				// Rebuilds a world point at depth `d` behind the anchor's screen spot so `Marker`
				// can reproject it. Beyond 6 km the label is empty.
				Vector3 world = cam.ProjectPosition(sp, d);
				string label = d < 6_000 ? members.Count > 1 ? $"{s.Name} ×{members.Count}  {d / 1000f:0.0} km" : $"{s.Name}  {d:0} m" : string.Empty;
				marker(world, FactionColor(s), label, members.Count > 1 ? 12 : 9, false);
			}

			if (c.Own.Lock != 0 && c.Ships.TryGetValue(c.Own.Lock, out var tgt) && Session.ShipNodes.TryGetValue(tgt.Id, out var tn))
			{
				var world = tn.Transform * tgt.Com;
				if (cam.IsPositionBehind(world)) return;
				Vector2 sp = cam.UnprojectPosition(world);
				float d = world.DistanceTo(me);

				var bounds = ShipGeometry.Bounds(tgt.Bp, GameData.Modules);
				Vector3 size = bounds.Size;
				// The bracket half-size is half the bounding diagonal over distance, times screen
				// height times 1.2, clamped to 16–140 px. For example, a 40-unit diagonal at 500
				// on a 1080 px screen gives about 52 px.
				float box = Mathf.Clamp(size.Length() * 0.5f / Mathf.Max(d, 1f) * screenSize.Y * 1.2f, 16f, 140f);
				var amber = UiTheme.Amber;
				foreach (var q in new[] { new Vector2(-1, -1), new Vector2(1, -1), new Vector2(-1, 1), new Vector2(1, 1) })
				{
					var c2 = sp + q * box;
					DrawLine(c2, c2 - new Vector2(q.X * box * 0.4f, 0), amber, 2, true);
					DrawLine(c2, c2 - new Vector2(0, q.Y * box * 0.4f), amber, 2, true);
				}
				if (Session.GunControlActive) return;
				// closure along LOS
				Vector3 rel = tgt.Latest.Vel - (own?.Latest.Vel ?? Vector3.Zero), los = world - me;
				// Closure is positive while the range shrinks and is shown as ▼.
				float closure = -rel.Dot(los.Normalized()), hull = 0, max = 0;
				foreach (var (slot, (hp, status)) in tgt.Modules)
				{
					// `max` sums MaxHp over modules with a known definition. `hull` sums hp of
					// modules that are not destroyed. The bar is empty when `max` is 0.
					float m = GameData.Modules.TryGet(tgt.Bp.Modules.FirstOrDefault(m => m.Slot == slot)?.ModuleId ?? "", out var def) ? def.MaxHp : 0;
					max += m; hull += status == ModuleStatus.Destroyed ? 0 : hp;
				}
				string info = $"{d:0} m  {(closure >= 0 ? "▼" : "▲")}{Mathf.Abs(closure):0} m/s";
				float panelWidth = Mathf.Max(130f, Mathf.Max(font.GetStringSize(tgt.Name, HorizontalAlignment.Left, -1, 13).X, Mono.GetStringSize(info, HorizontalAlignment.Left, -1, 12).X));

				var infoPanel = sp + new Vector2(box + 6, -box);
				// The panel flips to the left of the bracket if it would run past the right edge.
				if (infoPanel.X + panelWidth > Size.X - 6) infoPanel.X = sp.X - box - 6 - panelWidth;

				infoPanel.X = Mathf.Clamp(infoPanel.X, 6f, Mathf.Max(6f, Size.X - panelWidth - 6f));
				infoPanel.Y = Mathf.Clamp(infoPanel.Y, 6f, Mathf.Max(6f, Size.Y - 40f - 6f));

				DrawString(font, infoPanel + new Vector2(0, 10), tgt.Name, HorizontalAlignment.Left, panelWidth, 13, amber);
				DrawString(Mono, infoPanel + new Vector2(0, 24), info, HorizontalAlignment.Left, -1, 12, UiTheme.Text);

				DrawRect(new(infoPanel + new Vector2(0, 30), new(90f, 5f)), new(1f, 1f, 1f, 0.15f));
				DrawRect(new(infoPanel + new Vector2(0, 30), new(90f * (max > 0 ? hull / max : 0), 5)), UiTheme.Red);
				DrawString(Mono, infoPanel + new Vector2(94, 36), "hull", HorizontalAlignment.Left, -1, 12, UiTheme.TextDim);

				// Uses the fastest projectile speed among the own ship's weapons. It is 0 with no
				// weapons or no own ship, and then no lead marker is drawn.
				float speed = own?.Bp.Modules.Select(m => GameData.Modules.Get(m.ModuleId).WeaponId).Where(x => x != null).Select(x => GameData.Content.Weapons.TryGetValue(x, out var WD) ? WD.ProjectileSpeed : 0f).DefaultIfEmpty(0).Max() ?? 0;
				if (speed > 0)
				{
					// The lead point advances the target by relative velocity times flight time.
					// At 1000 range and a speed of 500, that is 2 s ahead.
					Vector3 lead = world + rel * (d / speed);
					if (!cam.IsPositionBehind(lead))
					{
						Vector2 lp = cam.UnprojectPosition(lead);
						DrawArc(lp, 6, 0, Mathf.Tau, 16, UiTheme.Red, 2, true);
						DrawLine(sp, lp, new Color(UiTheme.Red, 0.35f), 1, true);
					}
				}
			}
		}
	private void EdgeArrow(Camera3D cam, Vector3 world, Color col, float km)
		{
			Vector3 o = cam.GlobalTransform.AffineInverse() * world; // camera space; -Z ahead
			// Y is negated because screen Y grows downward while camera-space Y points up.
			var dir = new Vector2(o.X, -o.Y);
			// A target straight ahead or behind has no lateral direction, so the arrow defaults to
			// pointing down.
			if (dir.LengthSquared() < 1e-4f) dir = Vector2.Down;
			dir = dir.Normalized();
			Vector2 c = Size / 2, half = Size / 2 - new Vector2(40, 40);
			// Scales `dir` to reach the rectangle inset by 40 px. With a 1920×1080 screen and dir
			// (0.6,0.8), the axis limits are 1533 and 625, so the arrow sits on the bottom rail.
			float t = Mathf.Min(Mathf.Abs(half.X / Mathf.Max(Mathf.Abs(dir.X), 1e-4f)), Mathf.Abs(half.Y / Mathf.Max(Mathf.Abs(dir.Y), 1e-4f)));
			_edges.Add((c + dir * t, dir, col, km, 1));
		}
		/// <summary>
		/// Splits the screen border into 24 sectors: the nearest edge (top 0, right 1, bottom 2,
		/// left 3) times 6, plus which sixth along that edge.
		/// </summary>
		private int Sector(Vector2 p) { float L = p.X, R = Size.X - p.X, T = p.Y, B = Size.Y - p.Y, m = Mathf.Min(Mathf.Min(L, R), Mathf.Min(T, B)); int s = m == T ? 0 : m == R ? 1 : m == B ? 2 : 3; float f = s is 0 or 2 ? p.X / Size.X : p.Y / Size.Y; return s * 6 + Mathf.Clamp((int)(f * 6), 0, 5); }
		private void FlushEdges()
		{
			var merged = new List<(Vector2 Pos, Vector2 Dir, Color Col, float Km, int Count)>();
			// Arrows are sorted by distance, so a merged arrow keeps the nearest member's position
			// and km.
			foreach (var e in _edges.OrderBy(e => e.Km))
			{
				int gi = merged.FindIndex(m => m.Col == e.Col && Sector(m.Pos) == Sector(e.Pos));
				if (gi >= 0) merged[gi] = (merged[gi].Pos, merged[gi].Dir, merged[gi].Col, merged[gi].Km, merged[gi].Count + 1);
				else merged.Add(e);
			}
		var placed = new List<Vector2>();
		// Outside pilot mode, arrows are also nudged out of the V3 centre rectangles, each grown
		// by 8 px.
		var v3Zones = Session.Mode == ViewMode.Pilot ? [] : V3Rects(Size / 2).Select(r => r.Grow(8)).ToList();
			foreach (var (pos, dir, col, km, n) in merged)
			{
				Vector2 p = pos;
				// Arrows within 45 px of the left or right rail are nudged vertically; others are
				// nudged horizontally.
				bool horiz = Mathf.Abs(pos.X - Size.X / 2) > Size.X / 2 - 45;
				// Offsets alternate +26, -26, +52, -52 px and so on, for up to 15 tries until the
				// spot is clear.
				for (int i = 1; i < 16 && (placed.Any(q => q.DistanceTo(p) < 26) || v3Zones.Any(r => r.HasPoint(p))); i++)
				{ float off = 26 * ((i + 1) / 2) * (i % 2 == 0 ? -1 : 1); p = pos + (horiz ? new Vector2(0, off) : new Vector2(off, 0)); }
				placed.Add(p);
				// A faint leader line links a nudged arrow back to its true edge point.
				if (p != pos) DrawLine(pos, p, col with { A = 0.35f });
				var perp = new Vector2(-dir.Y, dir.X);
				DrawColoredPolygon([p + dir * 12, p - dir * 6 + perp * 7, p - dir * 6 - perp * 7], col with { A = 0.85f });
				string s = n > 1 ? $"{km:0.0} km ×{n}" : $"{km:0.0} km";
				float w = Mono.GetStringSize(s, HorizontalAlignment.Left, -1, 12).X;
				Vector2 at = p - dir * (20 + w * 0.5f * Mathf.Abs(dir.X)) - new Vector2(w * 0.5f, -4);
				at.X = Mathf.Clamp(at.X, 4, Size.X - w - 4); at.Y = Mathf.Clamp(at.Y, 14, Size.Y - 4);
				DrawString(Mono, at, s, HorizontalAlignment.Left, -1, 12, col);
			}
			_edges.Clear();
		}
}
