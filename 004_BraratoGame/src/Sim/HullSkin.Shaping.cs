/*
 * Lays shaping pieces over a voxel hull. It scans the occupied cells and their exposed faces in
 * fixed coordinate order, and for each piece it calls the supplied put callback with a mesh name,
 * a placement frame, the cells the piece fills and the cells it is built against. The passes run
 * in a fixed order and share the taken set, which the local Free test consults, so a cell claimed
 * by an earlier wedge, bridge, shoulder, prow, tail or fairing is closed to every later pass that
 * tests Free. Spine, keel, nacelle, stern-frame, barbette, cowl, belt and skirt pieces pass no
 * fill cells and claim nothing. Counts of bridges, prow rows, spine and keel runs and fairings are
 * added to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Brarato.Core;
using Brarato.Core.Ships;
using RuleFn = System.Func<Brarato.Core.Int3, bool>;

namespace Brarato.Game.Sim;

/// <summary>
/// The hull's shaping parts: wedges, bridges, prow, spine and keel, nacelles, stern frames,
/// barbettes and belts, laid over the surface the solid has where nothing covers it.
/// </summary>
public static partial class HullSkin
{
	/// <summary>
	/// Measure the hull's geometry, put its shaping parts, and tally them in <paramref name="r"/>.
	/// </summary>
	private static void Shape(
		Result r,
		List<Mod> mods,
		Dictionary<Int3, Mod> occ,
		Dictionary<(Int3, Int3), Mod> exposed,
		float C, float H,
		System.Action<string, Transform3D, (Int3, Int3)[], Int3[], Int3[]> put,
		RuleFn hull,
		Brarato.Core.Ships.HullShaping mode = Brarato.Core.Ships.HullShaping.Contour)
	{
		// Orders the two horizontal directions so the basis plus, Up, minus has a positive triple
		// product plus·(Up×minus). If plus is (1,0,0) and minus is (0,0,1), Up×minus is (1,0,0)
		// and the product is 1, so there is no swap; a plus of (-1,0,0) gives -1, and the two are
		// swapped.
		Transform3D CornerFrame(Int3 xf, Int3 all, Vector3 pos)
		{
			Vector3 plus = V(xf), minus = V(all);
			if (plus.Dot(Vector3.Up.Cross(minus)) < 0f)
			{
				Vector3 swap = minus;
				minus = plus;
				plus = swap;
			}

			return Frame(plus, Vector3.Up, minus, pos);
		}

		// Cells already filled by a shaping piece. Free rejects them, so a pass that runs earlier
		// keeps any cell it claims.
		var taken = new HashSet<Int3>();
		// Maps the free cell at the foot of each upward wedge step to that step's wall direction;
		// the outer-corner pass reads it to find steps that meet.
		var d = new Dictionary<Int3, Int3>();
		var horiz = new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 0, 1), new Int3(0, 0, -1) };

		// ---- the wedges ---------------------------------------------------------------------
		//
		// Inner corners first: a free cell over an exposed hull top, with hull on two sides at
		// right angles.
		foreach (var c in occ.Keys.Where(hull).OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z).ToList())
		{
			var above = new Int3(c.X, c.Y + 1, c.Z);
			// The cell above c must be free, c's top face must be exposed, and the cell two above
			// c must be unoccupied, so the corner piece has headroom.
			if (!Free(above) || !exposed.ContainsKey((c, new Int3(0, 1, 0))) || occ.ContainsKey(new Int3(above.X, above.Y + 1, above.Z))) continue;
			// Horizontal directions in which hull lies beside the free cell.
			var sides = horiz.Where(s => hull(above + s)).ToList();
			foreach (var a in sides)
			{
				// Picks the first other side whose XZ dot product with a is zero, i.e. a
				// perpendicular wall. The opposite side gives -1 and is passed over, so two walls
				// facing each other make no corner.
				Int3? b = sides.Cast<Int3?>().FirstOrDefault(w => w!.Value.X * a.X + w.Value.Z * a.Z == 0);
				if (b == null) continue;
				var wb = b.Value;
				taken.Add(above);
				put("hull_wedge_corner_inner_45", CornerFrame(a, wb, Centre(above)), null,
					new[] { above }, new[] { c, above + a, above + wb });
				// One inner corner per free cell.
				break;
			}
		}

		// One pitch step up or down off a wall, up to three cells long.
		foreach (var c in occ.Keys.OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z).ToList())
		{
			if (!hull(c)) continue;
			foreach (var wall in new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 0, 1), new Int3(0, 0, -1) })
			foreach (var vert in new[] { 1, -1 })
			{
				// e is the free cell in front of c's exposed face. lo is the hull cell under e for
				// an upward step (vert 1) or over it for a downward one, and its face toward e
				// must also be exposed. The cell beyond e on the other side must be empty.
				var e = c - wall;
				var lo = new Int3(e.X, e.Y - vert, e.Z);
				if (!Free(e) || !hull(lo) || occ.ContainsKey(new Int3(e.X, e.Y + vert, e.Z))
					|| !exposed.ContainsKey((c, -wall)) || !exposed.ContainsKey((lo, new Int3(0, vert, 0)))) continue;
				// Downward steps are kept on every other cell only.
				if (vert == -1 && H32(new[] { c.X, c.Y, c.Z }) % 2u != 0u) continue;
				// Tries three cells, then two, running away from the wall. Each must be free with
				// exposed hull under (or over) it, else the step stays one cell long; with cells
				// one and two out passing but the third failing, len is 2.
				var len = 1;
				foreach (var cand in new[] { 3, 2 })
				{
					var cells = Enumerable.Range(1, cand).Select(i => c - new Int3(wall.X * i, wall.Y * i, wall.Z * i)).ToList();
					if (cells.All(Free) && cells.Select(q => new Int3(q.X, q.Y - vert, q.Z)).All(q => hull(q) && exposed.ContainsKey((q, new Int3(0, vert, 0))))) { len = cand; break; }
				}
				var run = Enumerable.Range(1, len).Select(i => c - new Int3(wall.X * i, wall.Y * i, wall.Z * i)).ToArray();
				foreach (var q in run) taken.Add(q);
				// Only upward steps are recorded for the outer-corner pass.
				if (vert == 1) d[e] = wall;
				Vector3 outward = V(wall), pos = Centre(e);
				// Single-cell steps use the 45 mesh, longer ones 1x2 or 1x3.
				string ext = len == 1 ? "45" : "1x" + len;
				Transform3D pl;
				// Downward steps turn the frame over, using Down as the frame's up axis.
				if (vert != 1) pl = Frame(outward.Cross(Vector3.Down), Vector3.Down, outward, pos);
				else { var up = Vector3.Up; pl = Frame(up.Cross(outward), Vector3.Up, outward, pos); }
				// Built against c plus the hull cell under (or over) each run cell; the first of
				// those is lo itself.
				var st = new Int3[] { c, lo }.Concat(run.Select(q => new Int3(q.X, q.Y - vert, q.Z))).ToArray();
				put($"hull_wedge_{ext}", pl, null, run, st);
				// side is horizontal and lies across the run. A cap is added when the cell on
				// either side of e along it is free.
				var side = outward.Cross(Vector3.Up);
				if (new[] { 1, -1 }.Any(sign => Free(e + I(side * sign))))
					put($"hull_wedge_cap_{ext}", pl, null, null, st);
			}
		}

		// Outer corner wedges, where two upward steps on perpendicular walls meet.
		foreach (var (at, back) in d.OrderBy(kv => kv.Key.X).ThenBy(kv => kv.Key.Y).ThenBy(kv => kv.Key.Z).ToList())
		{
			foreach (var wall in horiz)
			{
				// Only walls perpendicular to the recorded step's wall are tried.
				if (wall.X * back.X + wall.Z * back.Z != 0) continue;
				var e = at - wall;
				// The steps at at and at e+back lean on two perpendicular faces of the same hull
				// cell, at+back, and e is the diagonal cell outside that convex corner. e must be
				// free, sit over hull and have nothing above it.
				if (!Free(e) || !hull(new Int3(e.X, e.Y - 1, e.Z)) || !d.TryGetValue(e + back, out var seat) || !(seat == wall)
					|| occ.ContainsKey(new Int3(e.X, e.Y + 1, e.Z))) continue;
				taken.Add(e);
				put("hull_wedge_corner_outer_45", CornerFrame(back, wall, Centre(e)), null,
					new[] { e }, new[] { new Int3(e.X, e.Y - 1, e.Z) });
			}
		}

		// ---- bridges ------------------------------------------------------------------------
		//
		// A one- or two-cell gap between two exposed hull tops is spanned.
		foreach (var c in occ.Keys.Where(hull).OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z).ToList())
		{
			// Only +X spans are tried here. The shorter gap is tried first, and break allows one
			// bridge per c.
			for (int gap = 1; gap <= 2; gap++)
			{
				var far = new Int3(c.X + gap + 1, c.Y, c.Z);
				var span = Enumerable.Range(1, gap).Select(i => new Int3(c.X + i, c.Y, c.Z)).ToArray();
				if (!hull(far) || !span.All(Free) || !exposed.ContainsKey((c, new Int3(0, 1, 0))) || !exposed.ContainsKey((far, new Int3(0, 1, 0)))) continue;
				// Spans with hull under every cell are skipped.
				if (span.All(GapFilled)) continue;
				foreach (var q in span) taken.Add(q);
				r.Gaps++;
				// Placed at the span's middle in X, at the top of c. For gap 2, x is (c.X+2)*C,
				// the border between the two span cells.
				put($"hull_bridge_s{gap}_l1",
					Frame(Vector3.Right, Vector3.Up, Vector3.Back, V((c.X + 1 + gap / 2f) * C, (c.Y + 1) * C, (c.Z + 0.5f) * C)),
					null, span, new[] { c, far });
				break;
			}
		}

		// Second bridge pass: all four horizontal directions, ending on any occupied cell, not
		// only hull.
		foreach (var c in occ.Keys.Where(hull).OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z).ToList())
		{
			foreach (var ax in new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 0, 1), new Int3(0, 0, -1) })
			{
				bool alongX = ax.X != 0;
				for (int gap = 1; gap <= 2; gap++)
				{
					var far = c + new Int3(ax.X * (gap + 1), 0, ax.Z * (gap + 1));
					var span = Enumerable.Range(1, gap).Select(i => c + new Int3(ax.X * i, 0, ax.Z * i)).ToArray();
					// Hull-to-hull spans are placed once. The pass above already did +X ones, and
					// far must lie at no smaller X and Z, which leaves only +Z. Spans ending on a
					// non-hull module run in every direction.
					if (alongX && ax.X > 0 && hull(far)) continue;
					if (!occ.ContainsKey(far)) continue;
					if (hull(far) && !(far.X >= c.X && far.Z >= c.Z)) continue;
					if (!TopExposed(c) || !TopExposed(far) || !span.All(Free)) continue;
					// Skipped when every span cell has anything occupied under it, or any span
					// cell has something above it. The first pass checks only for hull underneath
					// and nothing above.
					if (span.All(SideGapFilled) || span.Any(Blocked)) continue;
					foreach (var q in span) taken.Add(q);
					r.Gaps++;
					var mid = (Centre(c) + Centre(far)) / 2f;
					var pos = V(mid.X, (c.Y + 1) * C, mid.Z);
					// Z spans turn the same mesh a quarter turn about Up.
					var frame = alongX
						? Frame(Vector3.Right, Vector3.Up, Vector3.Back, pos)
						: Frame(Vector3.Back, Vector3.Up, Vector3.Left, pos);
					put($"hull_bridge_s{gap}_l1", frame, null, span, new[] { c, far });
					break;
				}
			}
		}

		// ---- the side shoulder --------------------------------------------------------------
		foreach (var c in occ.Keys.Where(hull).OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z).ToList())
		{
			// n is ±Z. c's face toward -n must be exposed and the cell run in front of it free.
			foreach (var n in new[] { new Int3(0, 0, 1), new Int3(0, 0, -1) })
			{
				if (!exposed.ContainsKey((c, -n))) continue;
				var run = c - n;
				if (!Free(run)) continue;
				foreach (var o in new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 1, 0), new Int3(0, -1, 0) })
				{
					var inner = run + o;
					// inner, a hull cell beside run, must show run an exposed face, and the cell
					// on run's far side from inner must not be hull. The shoulder then fills the
					// inside corner between c and inner.
					if (!hull(inner) || !exposed.ContainsKey((inner, -o)) || !Free(run) || hull(run - o)) continue;
					// rb is one cell further from c along -n, and rbb is the hull cell beside it;
					// they are tested like run and inner for a two-cell shoulder.
					var rb = run - n;
					var rbb = rb + o;
					// Two cells where the plane continues clean, 45 otherwise.
					int len = (Free(rb) && hull(rbb) && exposed.ContainsKey((rbb, -o))) ? 2 : 1;
					taken.Add(run);
					if (len == 2) taken.Add(rb);
					Vector3 out_ = -V(n), outn = V(o);
					put(
						$"hull_shoulder_{(len == 1 ? "45" : "1x2")}_w1",
						Frame(out_.Cross(outn), out_, outn, Centre(run)),
						null,
						len == 2 ? new[] { run, rb } : new[] { run },
						new[] { c, inner });
					// One shoulder per run cell and direction n.
					break;
				}
			}
		}

		// ---- the prow -----------------------------------------------------------------------
		//
		// Fore faces with nothing ahead of them, collected by row.
		int zMin = occ.Keys.Min(c => c.Z);
		// Lowest occupied Y. The chin test below needs a level under the lowest prow row that is
		// at or above it.
		int yLo = occ.Keys.Min(c => c.Y);
		var colsV = new SortedDictionary<(int, int), List<int>>();
		// A -Z exposed face counts only when no occupied cell lies in its X,Y row from zMin-1 up
		// to just before it, so only the foremost face of each row is kept. The cell ahead of it
		// must also be free.
		foreach (var (cell, _) in exposed.Keys.Where(k => k.Item2 == new Int3(0, 0, -1)).OrderBy(k => k.Item1.X))
		{
			bool ahead = false;
			for (int z = zMin - 1; z < cell.Z && !ahead; z++) ahead = occ.ContainsKey(new Int3(cell.X, cell.Y, z));
			if (ahead || !Free(new Int3(cell.X, cell.Y, cell.Z - 1))) continue;
			if (!colsV.TryGetValue((cell.Y, cell.Z), out var row)) colsV[(cell.Y, cell.Z)] = row = new List<int>();
			row.Add(cell.X);
		}

		var allX = occ.Keys.Select(c => c.X).OrderBy(a => a).ToList();
		// Median X by cell count, not by distinct column: X values 0,0,1,1,1,2 give index 3, so
		// xMid is 1.
		int xMid = allX[allX.Count / 2];
		// Z extent of each X column, from first to last cell, gaps included.
		var cols = occ.Keys.GroupBy(c => c.X)
			.ToDictionary(g => g.Key, g => g.Max(c => c.Z) - g.Min(c => c.Z) + 1);
		int maxLen = cols.Values.Max();
		// With maxLen 10, a column extent of 5 passes and 4 does not.
		var finnable = new HashSet<int>(cols.Where(Finnable).Select(kv => kv.Key));
		var spine = new List<(int y, int z, List<int> xs)>();
		foreach (var ((y, z), xs) in colsV)
		{
			xs.Sort();
			var fin = xs.Where(finnable.Contains).ToList();
			if (fin.Count == 0) continue;
			// Each row keeps only finnable X values, split by Runs; SpineRun drops single-cell
			// runs unless that cell is at xMid.
			spine.AddRange(Runs(fin).Where(SpineRun).Select(rn => (y, z, rn)));
		}

		int bowZ = spine.Count > 0 ? spine.Min(m => m.z) : int.MinValue;
		spine.RemoveAll(Covered);

		// Top and bottom prow levels; both are 0 when no row is left, and then colsV is empty, so
		// no prow, cheek or tip is placed.
		int y1 = spine.Count > 0 ? spine.Min(m => m.y) : 0;
		int y2 = spine.Count > 0 ? spine.Max(m => m.y) : 0;
		// Regrouped by (y, z), so each row's surviving runs sit in one list before being split
		// again.
		colsV = new SortedDictionary<(int, int), List<int>>(spine.GroupBy(m => (m.y, m.z)).ToDictionary(g => g.Key, g => g.SelectMany(m => m.xs).ToList()));
		// Counts surviving runs, not distinct rows.
		r.BowRows = spine.Count;
		foreach (var ((y, z), xs) in colsV)
		{
			xs.Sort();
			foreach (var rn in Runs(xs))
			{
				int start = 0;
				while (start < rn.Count)
				{
					// Contour mode cuts runs into pieces of three, other modes into twos. A
					// seven-cell run in Contour gives 3, 3 and 1.
					int cnt = Math.Min((mode == Brarato.Core.Ships.HullShaping.Contour) ? 3 : 2, rn.Count - start);
					var seg = rn.GetRange(start, cnt);
					// X centre of the segment: cells 4 to 6 give (4+6+1)/2 = 5.5 cells.
					float cx = (seg[0] + seg[seg.Count - 1] + 1) / 2f * C;
					// In Contour mode, the lowest row becomes a chin when there is more than one
					// prow level and the level under it is not below yLo. Otherwise, segments
					// shorter than three whose H32 value is a multiple of 3 become sensors. The
					// rest, and all non-Contour pieces, are plates.
					string mesh = (mode == Brarato.Core.Ships.HullShaping.Contour) && y == y1 && y2 > y1 && y - 1 >= yLo ? "chin"
							  : (mode == Brarato.Core.Ships.HullShaping.Contour) && cnt < 3 && H32(new[] { y, z, seg[0] }) % 3u == 0u ? "sensor"
							  : "plate";

					var prow = Enumerable.Range(0, cnt).Select(k => new Int3(seg[k], y, z - 1)).ToArray();
					// A segment whose cells one ahead are not all free is skipped whole, not
					// shortened.
					if (!prow.All(Free)) { start += cnt; continue; }

					put($"hull_prow_{mesh}_w{cnt}",
						Frame(Vector3.Right, Vector3.Up, Vector3.Back, V(cx, (y + 0.5f) * C, (z - 0.5f) * C)),
						null,
						prow,
						Enumerable.Range(0, cnt).Select(k => new Int3(seg[k], y, z)).ToArray());
					foreach (var cp in prow) taken.Add(cp);
					start += cnt;
				}

				// Cheeks close the run's ends where the hull continues beside it.
				foreach (var (dx, rk) in new[] { (-1, rn[0] - 1), (1, rn[^1] + 1) })
				{
					var fx = new Int3(rk, y, z);
					// Only in Contour mode, and only when the cell beside the run's end, at the
					// face's own Z, is free.
					if (mode != Brarato.Core.Ships.HullShaping.Contour || !Free(fx) || !occ.ContainsKey(new Int3(rk - dx, y, z))) continue;
					put($"hull_cheek_{(dx > 0 ? "r" : "l")}",
						Frame(Vector3.Right, Vector3.Up, Vector3.Back, Centre(fx)),
						null, new[] { fx }, new[] { new Int3(rk - dx, y, z) });
					taken.Add(fx);
				}
			}
		}

		if (colsV.Count > 0 && mode == Brarato.Core.Ships.HullShaping.Contour)
		{
			// The tip sits ahead of the foremost, highest prow row, at its middle.
			var o = colsV.Keys.OrderBy(k => k.Item2).ThenByDescending(k => k.Item1).First();
			// o is the foremost row (smallest Z), taking the highest among ties; the tip goes two
			// cells ahead of its median X.
			var om = colsV[o].OrderBy(a => a).ToList();
			int mid = om[om.Count / 2];
			var tip = new Int3(mid, o.Item1, o.Item2 - 2);
			// The tip needs the cell one ahead of that row to be taken already, as a placed prow
			// segment leaves it.
			if (Free(tip) && taken.Contains(new Int3(mid, o.Item1, o.Item2 - 1)))
			{
				taken.Add(tip);
				put("hull_prow_tip",
					Frame(Vector3.Right, Vector3.Up, Vector3.Back, Centre(tip)),
					null, new[] { tip }, new[] { new Int3(mid, o.Item1, o.Item2) });
			}
		}

		// ---- the spine and keel -------------------------------------------------------------
		var xsAll = occ.Keys.Select(c => c.X).OrderBy(a => a).ToList();
		// Same median as xMid; spine and keel run only along this one X column.
		int xc = xsAll[xsAll.Count / 2];
		foreach (bool top in new[] { true, false })
		{
			var nd = new Int3(0, top ? 1 : -1, 0);
			var col = exposed.Keys
				.Where(k => k.Item2 == nd && k.Item1.X == xc)
				.GroupBy(k => k.Item1.Y)
				.ToDictionary(g => g.Key, g => g.Select(k => k.Item1.Z).OrderBy(a => a).ToList());
			if (col.Count == 0) continue;
			// The main level is the highest top face (spine) or the lowest bottom face (keel) in
			// the column.
			int ylev = top ? col.Keys.Max() : col.Keys.Min();
			var rows = Runs(col[ylev]).ToList();
			// The longest run at that level, first among equals, gets the ridge mesh on top.
			var chosen = rows.OrderByDescending(rn => rn.Count).First();
			// The outermost surface cell of each column, off the main level.
			var steps = col
				.SelectMany(kv => kv.Value.Select(z => (kv.Key, z)))
				.GroupBy(t => t.Item2)
				.Select(g => (top ? g.Max(t => t.Item1) : g.Min(t => t.Item1), g.Key))
				.Where(t => t.Item1 != ylev)
				.GroupBy(t => t.Item1)
				.OrderBy(g => g.Key);

			// Step levels come in ascending order; each level's Z values are split into runs, then
			// into pieces of up to three.
			var pa = new List<(int, List<int>)>();
			foreach (var g in steps)
				pa.AddRange(Runs(g.Select(t => t.Item2).OrderBy(a => a).ToList()).Select(rn => (g.Key, rn)));
			foreach (var (ey, rn) in pa)
			for (int start = 0; start < rn.Count; start += 3)
			{
				var seg = rn.GetRange(start, Math.Min(3, rn.Count - start));
				// The height sits on the face: ey+1 for a top face, ey for a bottom one. Z is the
				// segment's middle, as for the prow.
				Vector3 outv = V(nd), pos = V((xc + 0.5f) * C, (ey + (top ? 1 : 0)) * C, (seg[0] + seg[seg.Count - 1] + 1) / 2f * C);
				put(
					$"hull_spine_l{seg.Count}",
					Frame(Vector3.Back, outv, Vector3.Back.Cross(outv), pos),
					null,
					null,
					seg.Select(z => new Int3(xc, ey, z)).ToArray());
			}

			foreach (var rn in rows)
			{
				// Counts every run at the main level, not the step runs.
				if (top) r.SpineRuns++; else r.KeelRuns++;
				for (int start = 0; start < rn.Count; start += 3)
				{
					var seg = rn.GetRange(start, Math.Min(3, rn.Count - start));
					Vector3 sv = V(nd), pos = V((xc + 0.5f) * C, (ylev + (top ? 1 : 0)) * C, (seg[0] + seg[seg.Count - 1] + 1) / 2f * C);
					// Keel pieces always use the spine mesh.
					string rm = top && ReferenceEquals(rn, chosen) && rn.Count >= 2 ? "ridge" : "spine";
					put(
						$"hull_{rm}_l{seg.Count}",
						Frame(Vector3.Back, sv, Vector3.Back.Cross(sv), pos),
						null,
						null,
						seg.Select(z => new Int3(xc, ylev, z)).ToArray());
				}
			}
		}

		// ---- quad placements ----------------------------------------------------------------
		var engines = mods.Where(m => m.Id.StartsWith("engine_main", StringComparison.Ordinal)).ToList();
		// Engine slots already given a nacelle, alone or paired.
		var done = new HashSet<int>();
		foreach (var m in engines)
		{
			if (done.Contains(m.Info.Slot)) continue;
			// Width in cells along X. Engines wider than 2 get no nacelle and are never added to
			// done, although the partner search runs first.
			int w = Mathf.RoundToInt((m.Hi - m.Lo).X);
			// A partner must share the Id, width, Lo.Y and Lo.Z, be unpaired, and sit exactly one
			// width away in X.
			var nb = engines.FirstOrDefault(o => o != m && o.Id == m.Id
				&& !done.Contains(o.Info.Slot)
				&& Mathf.RoundToInt((o.Hi - o.Lo).X) == w
				&& o.Lo.Y == m.Lo.Y && o.Lo.Z == m.Lo.Z
				&& System.Math.Abs(o.Lo.X - m.Lo.X) == w);
			if (w > 2) continue;
			// Nacelles sit on the engine's low-Z face.
			float rear = m.Lo.Z * C;
			// Example: two 2-wide engines with Lo.X 2 and 4 span X 2 to 6, so the pair centre is
			// 4C.
			if (nb != null)
			{
				// Pair centre = span midpoint.
				float cz = (Mathf.Min(m.Lo.X, nb.Lo.X) * C + Mathf.Max(m.Hi.X, nb.Hi.X) * C) / 2f;
				done.Add(m.Info.Slot);
				done.Add(nb.Info.Slot);
				put(
					$"hull_nacelle_{w}x{w}_pair",
					Frame(Vector3.Right, Vector3.Up, Vector3.Back, V(cz, m.Center.Y, rear)),
					null, null, new[] { m.Info.Cells[0], nb.Info.Cells[0] });
				continue;
			}

			// An unpaired engine gets a single nacelle at its own centre.
			done.Add(m.Info.Slot);
			put(
				$"hull_nacelle_{w}x{w}",
				Frame(Vector3.Right, Vector3.Up, Vector3.Back, V(m.Center.X, m.Center.Y, rear)),
				null, null, new[] { m.Info.Cells[0] });
		}

		// ---- boat tail ----------------------------------------------------------------------
		//
		// A one-cell step behind an aft face with nothing further aft of it.
		{
			// A face counts only when nothing occupies its X,Y row from just behind it to aft+1,
			// so only the rearmost face in each row can get a tail.
			int aft = occ.Keys.Max(c => c.Z);
			foreach (var (c, _) in exposed.Keys
					.Where(k => k.Item2 == new Int3(0, 0, 1))
					.OrderBy(k => k.Item1.X).ThenBy(k => k.Item1.Y).ThenBy(k => k.Item1.Z)
					.ToList())
			{
				bool behind = false;
				for (int z = c.Z + 1; z < aft + 2 && !behind; z++) { behind = occ.ContainsKey(new Int3(c.X, c.Y, z)); }
				var tail = new Int3(c.X, c.Y, c.Z + 1);
				// Faces whose H32 value is a multiple of 3 get no tail.
				if (behind || !Free(tail) || H32(new[] { c.X, c.Y, c.Z }) % 3u == 0u) continue;
				taken.Add(tail);
				put("hull_boat_tail_w1", Frame(Vector3.Right, Vector3.Up, Vector3.Back, Centre(tail)), null,
					new[] { tail }, new[] { c });
			}
		}

		// ---- stern -------------------------------------------------------------------------
		var engCells = new HashSet<Int3>(engines.SelectMany(m => m.Info.Cells));
		// Frames go on any aft face, not only the rearmost, when at least one of its four X/Y
		// neighbours at the same Z is unoccupied, so the outline of each aft surface is framed.
		// Each frame is set H in Z from the cell centre.
		foreach (var c in exposed.Keys
				.Where(k => k.Item2 == new Int3(0, 0, 1))
				.OrderBy(k => k.Item1.X).ThenBy(k => k.Item1.Y).ThenBy(k => k.Item1.Z)
				.Select(k => k.Item1)
				.ToList())
		{
			if (new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.Any(n => !occ.ContainsKey(new Int3(c.X + n.Item1, c.Y + n.Item2, c.Z))))
				put(
					"hull_stern_frame_w1",
					FaceFrame(Vector3.Back, Centre(c) + V(0f, 0f, H), 0u),
					null,
					null,
					new[] { c });
		}

		foreach (var c in engCells.OrderBy(c => c.X).ThenBy(c => c.Y).ThenBy(c => c.Z))
		{
			// A slant beside the engine block, against the hull face fore of it; two cells long
			// where the engine continues aft.
			foreach (var o in new[] { new Int3(1, 0, 0), new Int3(-1, 0, 0), new Int3(0, 1, 0), new Int3(0, -1, 0) })
			{
				var a = c - o;
				var wall = a + new Int3(0, 0, -1);
				// a is the cell beside the engine cell on the -o side. It must be free, with hull
				// one cell fore whose aft face is exposed, and with neither hull nor engine
				// further out. The fairing then fills the step between the hull's aft face and the
				// engine's side.
				if (!Free(a) || !hull(wall) || !exposed.ContainsKey((wall, new Int3(0, 0, 1))) || hull(a - o) || IsEngine(a - o)) continue;
				var up = a + new Int3(0, 0, 1);
				// Two cells long when the cell behind a is free and the engine continues beside
				// it.
				int len = Free(up) && IsEngine(up + o) ? 2 : 1;
				taken.Add(a);
				if (len == 2) taken.Add(up);
				Vector3 inn = V(0f, 0f, 1f), outv = V(o);
				put(
					$"hull_shoulder_{(len == 1 ? "45" : "1x2")}_w1",
					Frame(inn.Cross(outv), inn, outv, Centre(a)),
					null,
					len == 2 ? new[] { a, up } : new[] { a },
					new[] { wall, c });
				r.Fairings++;
			}
		}

		// ---- turret mounts ------------------------------------------------------------------

		foreach (var m in mods)
		{
			if (m.Rule.OpenFaces.GetValueOrDefault(Direction.Top) == "turret_ring")
			{
				// The module's up axis after its rotation R; down is the opposite grid direction.
				Vector3 tv = (m.R * V(0f, 1f, 0f)).Normalized();
				var down = I(-tv);
				// ui are the cells just below the module's bottom layer; a barbette is placed only
				// when every one of them is hull.
				var ui = m.Info.Cells.Where(q => !m.Info.Cells.Contains(q + down)).Select(q => q + down).ToArray();
				if (ui.Length > 0 && ui.All(hull))
				{
					Vector3 span = m.Hi - m.Lo, ptu = m.R * V(1f, 0f, 0f), ptv = m.R * V(0f, 0f, 1f);
					// Two levels where the ring is wider than 1.5 blocks; the base is scaled
					// down to match.
					float thk = Mathf.Min(Mathf.Abs(span.Dot(ptu)), Mathf.Abs(span.Dot(ptv)));
					// thk is the ring's smaller extent across the module's two cross axes, in
					// cells.
					int lv = thk > 1.5f ? 2 : 1;
					float ext = Mathf.Abs(span.Dot(tv)) * C / 2f;
					// facX works out to min(1, thk/(1.5·lv)). thk 1 gives one level at 0.67, thk 2
					// gives two levels at 0.67, and thk 3 gives two levels at full size.
					float facX = Mathf.Min(1f, thk * C / (lv * C * 1.5f));
					// Based at the module's centre moved half its height down its up axis, i.e. at
					// its bottom face; only the two cross axes are scaled.
					var tf = Frame(ptu, tv, ptv, m.Center - tv * ext);
					tf.Basis = new Basis(tf.Basis.X * facX, tf.Basis.Y, tf.Basis.Z * facX);
					put(
						$"hull_barbette_{lv}",
						tf,
						null, null,
						new[] { m.Info.Cells[0] }.Concat(ui).ToArray());
				}
			}

			if (m.Rule.OpenFaces.GetValueOrDefault(Direction.Bottom) == "window")
			{
				// Cowl size is the X width capped at 2, placed at the module's low-Z face.
				int w = Mathf.RoundToInt((m.Hi - m.Lo).X);
				put(
					$"hull_cowl_{Math.Min(w, 2)}",
					Frame(Vector3.Right, Vector3.Forward, Vector3.Up, V(m.Center.X, m.Center.Y, m.Lo.Z * C)),
					null, null,
					new[] { m.Info.Cells[0] });
			}
		}

		// ---- waist belt ---------------------------------------------------------------------
		//
		// Side faces by side, column and level; each side's belt runs on the level with the
		// most exposed cells.
		var belts = new SortedDictionary<(int, int, int), List<int>>();
		// Keyed by side, X column and level; BeltFace takes only the ±X faces of hull cells.
		foreach (var (cell, n) in exposed.Keys.Where(BeltFace))
		{
			if (!belts.TryGetValue((n.X, cell.X, cell.Y), out var zs)) belts[(n.X, cell.X, cell.Y)] = zs = new List<int>();
			zs.Add(cell.Z);
		}

		// Per side, the level whose columns have the most faces in total; a tie goes to the lower
		// Y.
		var beltLevel = belts
			.GroupBy(k => k.Key.Item1)
			.ToDictionary(g => g.Key, g => g
				.GroupBy(k => k.Key.Item3)
				.OrderByDescending(h => h.Sum(k => k.Value.Count))
				.ThenBy(h => h.Key)
				.First().Key);

		foreach (var ((dx, x, y), zs) in belts)
		{
			zs.Sort();
			Vector3 outv = V(dx, 0f, 0f);
			// Only runs on that side's belt level are used, cut into pieces of up to three.
			foreach (var rn in Runs(zs).Where(rn => y == beltLevel[dx]))
			for (int k = 0; k < rn.Count; )
			{
				int len = Math.Min(3, rn.Count - k);
				var seg = rn.GetRange(k, len);
				float cz = (seg[0] + seg[seg.Count - 1] + 1) / 2f * C;
				// The face centre, pushed out by H along the side.
				var pos = V((x + 0.5f) * C, (y + 0.5f) * C, cz) + outv * H;
				// The gunport mesh is used when any port cannon's centre lies within one cell size
				// C of the piece's Z centre.
				bool port = mods.Any(m => (m.Id is "cannon_vertical_port" or "cannon_angle_port") && Mathf.Abs(m.Center.Z - cz) < C);
				var cells = seg.Select(z => new Int3(x, y, z)).ToArray();
				put(
					$"hull_belt_{(port ? "gunport_" : string.Empty)}l{len}",
					FaceFrame(outv, pos, 0u),
					null,
					null,
					cells);
				// A sponson skirt goes under the belt when, for every cell, the cell below is hull
				// and the cell below and outside it is free.
				if (seg.All(z => Free(new Int3(x + dx, y - 1, z)))
					&& seg.All(z => hull(new Int3(x, y - 1, z))))
				{
					put(
						$"hull_sponson_skirt_l{len}",
						FaceFrame(outv, pos, 0u),
						null, null,
						cells);
				}
				k += len;
			}
		}

		// A cell no module, keep-out, opening or earlier shaping piece holds.
		bool Free(Int3 c) => !occ.ContainsKey(c) && !taken.Contains(c) && !r.KeepOut.Contains(c)
			&& !r.ShapeOpen.Contains(c) && !r.OpenFaces.Any(o => o.Item1 + o.Item2 == c);

		Vector3 Centre(Int3 c) => (V(c) + Vector3.One * 0.5f) * C;

		bool TopExposed(Int3 c) => exposed.ContainsKey((c, new Int3(0, 1, 0)));

		// A gap with hull under it is a trough the top plates already close.
		bool GapFilled(Int3 q) => hull(new Int3(q.X, q.Y - 1, q.Z));

		// Unlike GapFilled, any occupied cell underneath counts.
		bool SideGapFilled(Int3 q) => occ.ContainsKey(new Int3(q.X, q.Y - 1, q.Z));

		// A bridge lies on the gap's top, so a module over the gap blocks it.
		bool Blocked(Int3 q) => occ.ContainsKey(new Int3(q.X, q.Y + 1, q.Z));

		// Columns at least half as long as the longest carry the prow.
		bool Finnable(KeyValuePair<int, int> col) => col.Value * 2 >= maxLen;

		// A lone cell is kept only on the median column.
		bool SpineRun(List<int> rn) => rn.Count >= 2 || rn[0] == xMid;

		// A row with a module over the cells ahead of it is covered.
		bool Covered((int y, int z, List<int> xs) row) =>
			row.xs.Any(x => occ.ContainsKey(new Int3(x, row.y + 1, row.z - 1)));

		bool IsEngine(Int3 c) => engCells.Contains(c);

		bool BeltFace((Int3, Int3) face) => face.Item2.Y == 0 && face.Item2.X != 0 && hull(face.Item1);
	}
}
