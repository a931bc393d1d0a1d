using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Brarato.Core;
using Brarato.Core.Ships;
using Godot;
using GC = Godot.Color;

namespace Brarato.Game.Sim;

// Data-driven silhouette + greeble for the module hull.
public static partial class HullSkin
{
	static void ShellAppendages(Result r, List<Mod> all, HashSet<Int3> cells,
		(float[] top, float[] bot, float[] y0, float[] y1) main,
		List<(float[] top, float[] bot, float[] y0, float[] y1)> sups,
		int zc0, int n, float h, float C, float deckY)
	{
		// Cell -> owning module, for the fit checks.
		var owner = new Dictionary<Int3, Mod>();
		foreach (Mod m in all)
			foreach (Int3 c in m.Info.Cells)
				owner[c] = m;
		EnvCtx ctx = BuildEnvCtx(r, all, owner, C);
		var ks = Enumerable.Range(0, n).Where(ShellKeyStation).ToList();
		if (ks.Count < 4) return; // too few key stations to dress
		float teardrop = ks.Max(Width);
		foreach (int s in new[] { -1, 1 })
		{
			// The longest run of widest key stations carries this side's wing.
			var keys = ks.Where(ShellKeyStation).ToList();
			float best = keys.Max(Width);
			var cand = new List<(int A, int B)>();
			foreach (int w in keys.Where(x => Width(x) >= best - 0.001f))
			{
				// Key stations arrive in ascending order, so only directly adjacent stations join
				// one run.
				if (cand.Count > 0 && cand[^1].B == w - 1)
					cand[^1] = (cand[^1].A, w);
				else
					cand.Add((w, w));
			}
			// Longest run wins, and ties go to the run ending at the higher station.
			var span = cand.OrderByDescending(x => x.B - x.A).ThenByDescending(x => x.B).First();
			int zc = span.A, zcS = span.B;
			// A run under three stations is widened back to three, but never before the first key
			// station; a run (10, 11) becomes (8, 11).
			if (zcS - zc < 3) zc = Math.Max(ks[0], zcS - 3);
			// The narrowest station in the span sets the root, pulled 0.15 inward, so the wing
			// meets the hull along its whole length.
			float wOut = s * (ks.Where(x => x >= zc && x <= zcS).Min(Width) - 0.15f);
			int zm = (zc + zcS) / 2;
			// Keeps the wing at least 0.6 above the bottom and 0.4 below the top at the middle
			// station.
			float wy = Mathf.Clamp(deckY - 0.7f, main.y0[zm] + 0.6f, main.y1[zm] - 0.4f);
			// Teardrop 10 with C 2 gives 2.2, inside the clamp range of 1.2 to 3.2.
			float span0 = Mathf.Clamp(0.22f * teardrop, 0.6f * C, 1.6f * C);
			foreach (var (relSpan, wingDown) in new[] {
					(1f, 0f), (1f, -0.6f), (1f, 0.6f),
					(0.8f, 0f), (0.8f, -0.6f), (0.8f, 0.8f),
					(0.6f, 0f), (0.6f, TopKx), (0.45f, 0f) })
			{
				var wing = BuildWing(ctx, s, wOut, wy + wingDown, Z(zc), Z(zcS),
					span0 * relSpan, out string why, 1.9f);
				r.EnvNotes.Add($"shell wing {s} span {span0 * relSpan:0.0} y {wy + wingDown:0.0} z {Z(zc):0.0}-{Z(zcS):0.0}: {why ?? "ok"}");
				if (wing is null) continue;
				int zcA = Mathf.FloorToInt(Z(zc) / C);
				// The 0.01 stops an end lying exactly on a cell boundary from reaching the next
				// cell; with Z 8 and C 2 this gives cell 3, not 4.
				int zcB = Mathf.FloorToInt((Z(zcS) - 0.01f) / C);
				// Anchor on the last two cells under the wing's span.
				var wanchors = cells.Where(c => c.Z >= zcA && c.Z <= zcB).OrderBy(c => c.Z).TakeLast(2).ToArray();
				AddProc(r, "env_wing", wing,
					wanchors.Length > 0 ? wanchors : cells.Take(1).ToArray());
				r.ShellWings++;
				float wSpan = span0 * relSpan;
				float fDim = 0.78f * wSpan;
				float fX = wOut + s * wSpan * 0.62f;
				float fLead = Z(zc) + fDim * 0.62f;
				float fTail = Math.Max(fLead + TopKx, Z(zcS) - 0.2f);
				// Tall fin first, a lower one as the fallback.
				foreach (float hFrac in new[] { 1f, 0.7f })
				{
					var fin = BuildFin(
						fX, wy + wingDown + 0.12f, fLead + (fTail - fLead) * ShellGap, fTail,
						Mathf.Clamp(0.4f * C, 0.8f, 1.4f) * hFrac, s, tiltDeg: 28f, th: 0.1f);
					string whyFin = Validate(fin, ctx);
					r.EnvNotes.Add($"shell sponson fin {s} h {hFrac:0.0}: {whyFin ?? "ok"}");
					if (whyFin is null)
					{
						AddProc(r, "env_fin", fin,
							wanchors.Length > 0 ? wanchors : cells.Take(1).ToArray());
						r.ShellFins++;
						break;
					}
				}
				// Stops at the first wing that builds, whether or not a fin was added.
				break; // first wing that fits only, per side
			}
		}
		// Tail fin on the support with the longest run, tried at shrinking sizes.
		var taps = sups.OrderByDescending(t => t.top.Count(x => !float.IsNaN(x))).FirstOrDefault();
		// With no supports, FirstOrDefault gives a tuple whose arrays are null.
		if (taps.top is null) return;
		int opN = Array.FindLastIndex(taps.top, x => !float.IsNaN(x));
		int opF = Array.FindIndex(taps.top, x => !float.IsNaN(x));
		// Needs defined samples at least three stations apart; gaps between them are not checked.
		if (opN - opF < 3) return;
		float finZ = Z(opN) - 0.2f;
		float fH = Mathf.Min(1.4f * C, Z(opN) - Z(opF) - 0.5f);
		float fEdge = taps.bot[opN] - taps.top[opN];
		float fNoseW = Mathf.Clamp(0.5f * C, FlareV, 1.8f);
		foreach (int s in new[] { -1, 1 })
		foreach (var (relSpan, relH) in new[] { (0.22f, 1f), (0.22f, 0.7f), (0.32f, 1f), (0.32f, 0.7f), (0.4f, 0.8f), (0.4f, 0.5f) })
		{
			// Each side measures its fraction of the edge inward from its own border.
			float wx = s > 0 ? taps.bot[opN] - relSpan * fEdge : taps.top[opN] + relSpan * fEdge;
			var fin = BuildFin(wx, taps.y1[opN] - 0.12f, finZ - fH * relH, finZ, fNoseW * relH, s,
				tiltDeg: 22f, th: 0.13f);
			string why = Validate(fin, ctx);
			r.EnvNotes.Add($"shell fin {s} x {wx:0.0} h {fNoseW * relH:0.0}: {why ?? "ok"}");
			if (why is not null) continue;
			int zc = Mathf.FloorToInt((finZ - 0.01f) / C);
			// Takes the topmost cell, and among those the one farthest toward side s.
			var anchors = cells.Where(c => c.Z == zc).OrderByDescending(c => c.Y).ThenBy(c => c.X * -s).Take(1).ToArray();
			AddProc(r, "env_fin", fin, anchors.Length > 0 ? anchors : cells.Take(1).ToArray());
			r.ShellFins++;
			// This leaves only the size loop, so each side gets at most one tail fin.
			break;
		}

		// Stations sit every half cell from the front of layer zc0; the odd ones at the cell
		// centres with a main section are the key stations.
		bool ShellKeyStation(int k) => k % 2 == 1 && !float.IsNaN(main.top[k]) && !float.IsNaN(main.bot[k]);

		// Half the main section's width at the station.
		float Width(int k) => (main.bot[k] - main.top[k]) * 0.5f;

		float Z(int k) => zc0 * C + k * h;
	}

	// An upward face sitting just above a grille cell (or the one below it).
	static bool IsGrilleTop(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outHint,
		HashSet<Int3> grilleCells, float cs)
	{
		if (grilleCells.Count == 0) return false;
		Vector3 nrm = (b - a).Cross(d - a).Normalized();
		if (nrm.Dot(outHint) < 0f) nrm = -nrm;
		// Only faces with a steep upward normal count.
		if (nrm.Y < 0.8f) return false;
		Vector3 mid = (a + b + c + d) / 4f;
		int cx = Mathf.FloorToInt(mid.X / cs);
		int cz = Mathf.FloorToInt(mid.Z / cs);
		int cy = Mathf.FloorToInt(mid.Y / cs);
		// Checks the cell holding the face centre and the cell under it; the face must sit 0.2 to
		// 1.4 above that cell's top.
		for (int y = cy; y >= cy - 1; y--)
		{
			float above = mid.Y - (y + 1) * cs;
			if (grilleCells.Contains(new Int3(cx, y, cz)) && above > 0.2f && above < 1.4f)
				return true;
		}
		return false;
	}

	// Recessed vent in a quad: inset rim, sunken floor bands and slanted slats.
	static void EmitGrille(ProcMesh pm, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 outHint)
	{
		Vector3 nrm = (b - a).Cross(d - a).Normalized();
		if (nrm.Dot(outHint) < 0f) nrm = -nrm;
		Vector3 mid = (a + b + c + d) / 4f;
		Vector3 Inset(Vector3 p) => p + (mid - p) * 0.16f;
		Vector3 Sunk(Vector3 p) => p - nrm * 0.28f;
		Vector3 ai = Inset(a), bi = Inset(b), ci = Inset(c), di = Inset(d);
		var outer = new[] { a, b, c, d };
		var inner = new[] { ai, bi, ci, di };
		for (int k = 0; k < 4; k++)
		{
			int k1 = (k + 1) % 4;
			Quad(pm, outer[k], outer[k1], inner[k1], inner[k], 1, nrm);
			Vector3 edgeMid = (inner[k] + inner[k1]) / 2f;
			Quad(pm, inner[k], inner[k1], Sunk(inner[k1]), Sunk(inner[k]), 6, mid - edgeMid);
		}
		// u runs along the longer inner side.
		bool abLong = (bi - ai).LengthSquared() >= (di - ai).LengthSquared();
		Vector3 Surf(float u, float v) => abLong
			? ai.Lerp(bi, u).Lerp(di.Lerp(ci, u), v)
			: ai.Lerp(di, u).Lerp(bi.Lerp(ci, u), v);
		Vector3 Floor(float u, float v) => Sunk(Surf(u, v));
		foreach (var (v0, v1, mat) in new (float, float, byte)[] { (0f, ShellGap, 6), (ShellGap, 0.65f, 7), (0.65f, 1f, 6) })
			Quad(pm, Floor(0f, v0), Floor(1f, v0), Floor(1f, v1), Floor(0f, v1), mat, nrm);
		float across = (Surf(1f, 0.5f) - Surf(0f, 0.5f)).Length();
		// At least three slats, roughly one every 0.2; a width of 1.0 gives five.
		int slats = Math.Max(3, Mathf.RoundToInt(across / 0.2f));
		Vector3 along = (Surf(0.5f, 1f) - Surf(0.5f, 0f)).Normalized();
		Vector3 side = (Surf(1f, 0.5f) - Surf(0f, 0.5f)).Normalized();
		for (int t = 0; t < slats; t++)
		{
			float u = (t + 0.5f) / slats;
			Vector3 at = Surf(u, 0.5f) - nrm * 0.05f;
			// Slats lean sideways and down into the recess by 0.16.
			Vector3 tilt = (side * 0.6f - nrm * 0.8f).Normalized() * 0.16f;
			Vector3 half = along * (0.5f * (Surf(u, 1f) - Surf(u, 0f)).Length());
			Quad(pm, at - half, at + half, at + half + tilt, at - half + tilt, 6, nrm + side);
		}
	}

	// Sixteen-sided ring around an opening, with a band on every other segment.
	static ProcMesh BuildCollar(Vector3 c, Vector3 n, float rIn, float rOut, float hgt)
	{
		var pm = new ProcMesh();
		// The reference axis is picked so that it is never close to parallel with n.
		Vector3 u = Mathf.Abs(n.Y) > 0.5f ? Vector3.Right : n.Cross(Vector3.Up).Normalized();
		Vector3 v = n.Cross(u).Normalized();
		Vector3 Ring(int k, float r, float up) =>
			c + n * up + (u * Mathf.Cos(k * 6.2831855f / 16f) + v * Mathf.Sin(k * 6.2831855f / 16f)) * r;
		for (int i = 0; i < 16; i++)
		{
			int j = (i + 1) % 16;
			Vector3 outward = (Ring(i, 1f, 0f) + Ring(j, 1f, 0f)) / 2f - c;
			Quad(pm, Ring(i, rOut, 0f), Ring(j, rOut, 0f), Ring(j, rOut, hgt), Ring(i, rOut, hgt), 1, outward);
			Quad(pm, Ring(i, rOut, hgt), Ring(j, rOut, hgt), Ring(j, rIn, hgt), Ring(i, rIn, hgt), 0, n);
			Quad(pm, Ring(i, rIn, hgt), Ring(j, rIn, hgt), Ring(j, rIn, 0.02f), Ring(i, rIn, 0.02f), 1, -outward);
		}
		for (int i = 0; i < 16; i += 2)
		{
			int j = (i + 1) % 16;
			Vector3 outward = (Ring(i, 1f, 0f) + Ring(j, 1f, 0f)) / 2f - c;
			// The band sits 0.01 outside the outer wall, off its plane.
			float rb = rOut + 0.01f;
			Quad(pm, Ring(i, rb, hgt - 0.09f), Ring(j, rb, hgt - 0.09f), Ring(j, rb, hgt - 0.03f), Ring(i, rb, hgt - 0.03f), 2, outward);
		}
		return pm;
	}

	// CRC-32 of the comma-joined values.
	public static uint H32(params int[] v)
	{
		uint crc = uint.MaxValue;
		foreach (char ch in string.Join(",", v))
			crc = CrcTable[(crc ^ ch) & 0xFF] ^ (crc >> 8);
		return crc ^ uint.MaxValue;
	}

	static Vector3 V(Int3 c) => new Vector3(c.X, c.Y, c.Z);

	static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

	static Int3 I(Vector3 v) => new Int3(Mathf.RoundToInt(v.X), Mathf.RoundToInt(v.Y), Mathf.RoundToInt(v.Z));

	static Int3 Add(Int3 a, Int3 b) => a + b;

	// Basis from three axes, flipping x to keep it right-handed.
	static Transform3D Frame(Vector3 x, Vector3 y, Vector3 z, Vector3 pos)
	{
		// A negative triple product means a left-handed basis, and flipping x makes it
		// right-handed.
		if (x.Dot(y.Cross(z)) < 0f) x = -x;
		return new Transform3D(new Basis(x, y, z), pos);
	}

	// Y along the face normal; on horizontal faces the hash picks one of four headings.
	static Transform3D FaceFrame(Vector3 n, Vector3 pos, uint hv = 0u)
	{
		// On walls forward is up; on floors and ceilings the hash picks a heading, and hv 0 gives
		// +X.
		Vector3 fwd = Mathf.Abs(n.Y) < 0.5f
			? Vector3.Up
			: new[] { V(1f, 0f, 0f), V(0f, 0f, 1f), V(-1f, 0f, 0f), V(0f, 0f, -1f) }[hv % 4u];
		return Frame(n.Cross(fwd), n, fwd, pos);
	}

	static (Vector3, Vector3) FaceBasis(Vector3 n)
	{
		n = n.Normalized();
		Vector3 up = Mathf.Abs(n.Y) < FlareV ? Vector3.Up : V(0f, 0f, -1f);
		Vector3 t = up.Cross(n).Normalized();
		return (t, n.Cross(t).Normalized());
	}

	static Vector3 Arr(JsonNode node)
	{
		// Anything that is not an array reads as zero.
		if (node is not JsonArray a) return Vector3.Zero;
		return V((float)a[0].GetValue<double>(), (float)a[1].GetValue<double>(), (float)a[2].GetValue<double>());
	}

	// Chamfer scale from the hull's extent; convex edges and corners are
	// scaled by it, runs of level edges get shoulders, and pieces beside a
	// window are eased back instead.
	static void Silhouette(Result r, float c)
	{
		if (r.Occupied.Count == 0) return;
		// The +1 counts cells, so a single cell gives 1.
		int extent = Math.Max(r.Occupied.Max(q => q.X) - r.Occupied.Min(q => q.X),
			Math.Max(r.Occupied.Max(q => q.Y) - r.Occupied.Min(q => q.Y),
				r.Occupied.Max(q => q.Z) - r.Occupied.Min(q => q.Z))) + 1;
		// Extent 3 gives 1.45; extent 30 or more clamps to 2.2.
		float scale = Mathf.Clamp(1.35f + extent / 30f, 1.4f, 2.2f);
		// Length of each run of touching convex edges on one line, per piece index.
		var edges = r.Pieces.Select((p, i) => (p, i)).Where(t => t.p.Kind == "edge_convex").ToList();
		var runLen = new Dictionary<int, int>();
		// Edges share a line when the edge axis, the rounded chamfer axes and the two other origin
		// coordinates, to 0.1, all match.
		foreach (var line in edges.GroupBy(t =>
		{
			Basis bs = t.p.Xform.Basis;
			int axis = Axis(bs.X);
			Vector3 o = t.p.Xform.Origin;
			return (axis, I(bs.Y), I(bs.Z),
				Mathf.RoundToInt(o[(axis + 1) % 3] * 10f), Mathf.RoundToInt(o[(axis + 2) % 3] * 10f));
		}))
		{
			int ax = line.Key.Item1;
			var run = line.OrderBy(t => t.p.Xform.Origin[ax]).ToList();
			int start = 0;
			for (int k = 1; k <= run.Count; k++)
			{
				// A gap wider than one cell, with 1% slack, ends a run; k equal to the count
				// flushes the last run.
				if (k != run.Count && !(run[k].p.Xform.Origin[ax] - run[k - 1].p.Xform.Origin[ax] > c * 1.01f))
					continue;
				for (int q = start; q < k; q++)
					runLen[run[q].i] = k - start;
				start = k;
			}
		}
		var wins = r.Windows.Select(WindowBox).ToList();
		for (int o = 0; o < r.Pieces.Count; o++)
		{
			HullPiece p = r.Pieces[o];
			Basis u = p.Xform.Basis;
			bool nearY = NearWindow(p.Xform.Origin, u.Y);
			bool nearZ = NearWindow(p.Xform.Origin, u.Z);
			// Window easing takes priority, so eased pieces never get the hull scale or a
			// shoulder.
			if (p.Kind == "edge_convex" && (nearY || nearZ))
				r.Pieces[o] = p with { Xform = new Transform3D(new Basis(u.X, u.Y * (nearZ ? 0.6f : 1f), u.Z * (nearY ? 0.6f : 1f)), p.Xform.Origin) };
			else if (p.Kind == "corner_convex" && (nearY || nearZ || NearWindow(p.Xform.Origin, u.X)))
				r.Pieces[o] = p with { Xform = new Transform3D(u * Basis.FromScale(Vector3.One * 0.7f), p.Xform.Origin) };
			else if (p.Kind == "edge_convex")
			{
				// Shoulders need a run of at least two and a chamfer axis that is mostly vertical.
				bool shoulder = runLen.GetValueOrDefault(o) >= 2
					&& (Mathf.Abs(u.Y.Y) > 0.5f || Mathf.Abs(u.Z.Y) > 0.5f);
				float k = scale * (shoulder ? 1.35f : 1f);
				r.Pieces[o] = p with { Xform = new Transform3D(new Basis(u.X, u.Y * k, u.Z * k), p.Xform.Origin) };
				r.Shoulders += shoulder ? 1 : 0;
			}
			else if (p.Kind == "corner_convex")
				r.Pieces[o] = p with { Xform = new Transform3D(u * Basis.FromScale(Vector3.One * scale), p.Xform.Origin) };
		}
		r.ChamferScale = scale;

		// The window's face, as a box one cell deep straddling the face plane.
		(Aabb Box, Int3 N) WindowBox((Int3 C, Int3 F) w) =>
			(new Aabb((V(w.C) + V(w.F) * 0.5f) * c, Vector3.One * c).Grow(0.1f * c), w.F);

		// A piece whose chamfer axis is the normal of a window face it touches.
		bool NearWindow(Vector3 at, Vector3 axis) =>
			wins.Any(w => w.N == I(axis.Normalized()) && w.Box.HasPoint(at));
	}

	public static bool IsShapeModule(ModuleDefinition d) =>
		d.HasTag("hull_shape") || d.Id is "structure_slope" or "structure_corner";

	// Kit rule for the module; untagged modules without one use the default,
	// tagged shape modules an empty adapter.
	static HullModuleRule ShapeRule(HullKit kit, ModuleDefinition def)
	{
		if (kit.Rules.TryGetValue(def.Id, out HullModuleRule rule)) return rule;
		if (!def.HasTag("hull_shape")) return HullModuleRule.Default;
		return new HullModuleRule("adapter", new Dictionary<Direction, string>(), new List<JsonNode>());
	}
}
